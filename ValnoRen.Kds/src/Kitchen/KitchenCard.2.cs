/*
 * Enumerations for card aggregate status, item state, why a station is off, and urgency level.
 */
namespace ValnoRen.Kitchen;

public enum KitchenAggregate
{
    Working,
    Ready,
    Empty,
}

public enum KitchenState { Queued, Preparing, Ready, Done, Cancelled }

public enum StationOffReason { Schedule, Set }

public enum Urgency { Fresh, Warn, Late }
