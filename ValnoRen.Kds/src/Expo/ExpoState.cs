/*
 * Data records: a receive phase with an optional code, and a return entry whose SinceMs and
 * ReturnId may be null.
 */
namespace ValnoRen.Expo;

public sealed record ExpoReceiveState(ExpoReceivePhase Phase, string? Code = null);

public sealed record ExpoReturnEntry(
    string OrderId,
    string LocationId,
    string Domain,
    string HeaderNo,
    string CourierName,
    string HolderSub,
    string Reason,
    bool Cancelled,
    long? SinceMs,
    string? ReturnId = null);
