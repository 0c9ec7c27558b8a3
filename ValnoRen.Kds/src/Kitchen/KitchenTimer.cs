/*
 * Defines the enumerations for kitchen states, station-off reasons and urgency levels.
 */
namespace ValnoRen.Kitchen;

public enum KitchenState { Queued, Preparing, Ready, Done, Cancelled }

public enum StationOffReason { Schedule, Set }

public enum Urgency { Fresh, Warn, Late }
