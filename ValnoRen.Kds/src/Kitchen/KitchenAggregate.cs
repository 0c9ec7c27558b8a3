/*
 * Aggregate kitchen status of an order: working, ready, or empty.
 */
namespace ValnoRen.Kitchen;

public enum KitchenAggregate { Working, Ready, Empty }
