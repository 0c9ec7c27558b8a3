/*
 * Six context kinds a card header may show, such as channel or waiter.
 */
namespace ValnoRen.Kitchen;

public enum KdsHeaderContext { Channel, Brand, Shelf, Curbside, Cutlery, Waiter }
