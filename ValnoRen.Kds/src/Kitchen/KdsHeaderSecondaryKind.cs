/*
 * Kinds of secondary header label on a card: number or order type.
 */
namespace ValnoRen.Kitchen;

public enum KdsHeaderSecondaryKind { Number, OrderType }
