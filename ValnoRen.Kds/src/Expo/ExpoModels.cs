/*
 * Enumerations for the expo screen: order channel, pickup group, handoff action and the phases of
 * a receive request.
 */
namespace ValnoRen.Expo;

public enum ExpoChannel { Glovo, Wolt, YandexEda, OwnCourier, Own }

public enum ExpoGroup { Pickup, Courier, Hall }

public enum ExpoHandoff { StartDelivering, MarkHandedOver, ServeItems }

public enum ExpoReceivePhase { Sending, Waiting, Unconfirmed, Unknown, Rejected }
