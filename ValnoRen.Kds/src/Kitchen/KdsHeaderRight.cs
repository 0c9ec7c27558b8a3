/*
 * What a card header's right side shows: the menu, ETA or timer.
 */
namespace ValnoRen.Kitchen;

public enum KdsHeaderRight { Menu, Eta, Timer }
