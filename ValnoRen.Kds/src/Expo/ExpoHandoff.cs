/*
 * Three handoff actions for expo: start delivering, mark handed over, serve items.
 */
namespace ValnoRen.Expo;

public enum ExpoHandoff
{
    StartDelivering,
    MarkHandedOver,
    ServeItems,
}
