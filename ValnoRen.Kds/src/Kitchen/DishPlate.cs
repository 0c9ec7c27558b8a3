/*
 * Two plate options for a dish on the screen: none or neutral.
 */
namespace ValnoRen.Kitchen;

public enum DishPlate { None, Neutral }
