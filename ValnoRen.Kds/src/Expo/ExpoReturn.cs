using System.Collections.Generic;

namespace ValnoRen.Expo;

/// <summary>The holder block of an order: who currently holds it and since when.
/// An empty record means the order is free.</summary>
/// <param name="State">holder state</param>
/// <param name="HolderSub">subject of the holder</param>
/// <param name="HolderName">display name of the holder</param>
/// <param name="PickedUpAt">pick-up instant</param>
/// <param name="Since">last event instant</param>
/// <param name="AttemptId">attempt id</param>
/// <param name="ReturnId">return id</param>
/// <param name="Reason">why the order is held</param>
public sealed record ExpoCustody(
    string State, string HolderSub, string HolderName,
    string PickedUpAt, string Since, string AttemptId, string ReturnId, string Reason);

/// <summary>Fields mirrored from the order, used to decide whether a return is
/// in progress and whether the order was cancelled.</summary>
public sealed record ExpoReturnCanon(
    string Status, string CourierSub, string CourierName, string TakenAt,
    string PickedUpAt, string DeliveredAt, string BlockHolderSub, string BlockTakenAt,
    string Phase, string OpenReturnId, string OpenReturnReason,
    IReadOnlyList<IReadOnlyList<string>> History)
{
    /// <summary>
    /// Bound holds only when a courier is set and the order's holder block names that same courier
    /// with the same take instant, so a block left by an earlier take of the order does not count.
    /// </summary>
    private bool Bound =>
        CourierSub.Length > 0 && BlockHolderSub == CourierSub && BlockTakenAt == TakenAt;

    /// <summary>
    /// Null unless the block is bound and the phase is "returning"; any other phase hides the open
    /// return id.
    /// </summary>
    public string? ReturnId => Bound && Phase == "returning" ? OpenReturnId : null;

    /// <summary>Return work to act on: held by a courier, picked up, not
    /// delivered, returning, delivering or cancelled, and bound to an open
    /// return.</summary>
    public bool ReturnWork =>
        CourierSub.Length > 0 && PickedUpAt.Length > 0 && DeliveredAt.Length == 0
        && (Status.ToLowerInvariant() is "returning" or "delivering"
            || ExpoReturns.CustodyCancelled.Contains(Status.ToLowerInvariant()))
        && ReturnId is not null;

    /// <summary>
    /// Status is lower-cased before the lookup, so the cancelled check ignores case, as ReturnWork
    /// does.
    /// </summary>
    public bool Cancelled => ExpoReturns.CustodyCancelled.Contains(Status.ToLowerInvariant());
}

/// <summary>Input of the receive step: puts a returned order back as
/// available again.</summary>
public sealed record ExpoReceiveCommand(
    string Id, string HolderSub, string TakenAt, string ReturnId);
