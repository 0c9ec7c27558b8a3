/*
 * Five phases of a receive: sending, waiting, unconfirmed, unknown and rejected.
 */
namespace ValnoRen.Expo;

public enum ExpoReceivePhase { Sending, Waiting, Unconfirmed, Unknown, Rejected }
