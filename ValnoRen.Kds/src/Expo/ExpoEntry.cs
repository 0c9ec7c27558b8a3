using Garvora.Core.Orders;
using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Expo;

/// <summary>One row of the expedite queue — one order, whole, with everything the row shows.</summary>
public sealed record ExpoEntry {
    /// <summary>
    /// The identity of the row; HeaderNo is only for display.
    /// </summary>
    public required string OrderId { get; init; }
    public required string LocationId { get; init; }
    public required string Domain { get; init; }

    /// <summary>The kitchen's human reference — "K#0042", what the cook and the runner speak. Copy, not a key.</summary>
    public required string HeaderNo { get; init; }
    /// <summary>
    /// Defaults to dine-in, which puts a row without a type in the Hall lane.
    /// </summary>
    public string OrderType { get; init; } = "dine-in";
    public ExpoGroup Group { get; init; }
    public ExpoChannel Channel { get; init; }
    public ExpoHandoff Handoff { get; init; }

    public string? CustomerName { get; init; }
    /// <summary>Carried for the row's strip.</summary>
    public string? TableName { get; init; }
    public string? WaiterName { get; init; }
    public string? CourierName { get; init; }
    public string? CourierPhone { get; init; }
    /// <summary>
    /// Epoch milliseconds; null means no ETA or one that would not parse, and such a row sorts
    /// after every real ETA.
    /// </summary>
    public long? CourierEtaMs { get; init; }
    /// <summary>
    /// Set true when the courier is here; the queue sort uses it as its first key.
    /// </summary>
    public bool CourierArrived { get; init; }

    /// <summary>When the order became a handoff.</summary>
    public long? ReadyAtMs { get; init; }

    /// <summary>Named item names, expanded sub-lines already joined ("Burger × 1 + Fries").</summary>
    public IReadOnlyList<string> Composition { get; init; } = [];

    /// <summary>Items the composition summary could not name — "+N more".</summary>
    public int ExtraItems { get; init; }

    /// <summary>Whether this row's items are really fetched.</summary>
    public bool DetailLoaded { get; init; }
    /// <summary>The handoff extras this order carries; empty by default.</summary>
    public OrderHandoffExtras HandoffExtras { get; init; } = OrderHandoffExtras.Empty;
    /// <summary>Whether the customer is at the door right now.</summary>
    public bool GuestArrived => HandoffExtras.Curbside?.Arrived ?? false;
    /// <summary>Whether the courier or the customer has arrived.</summary>
    public bool SomeoneArrived => CourierArrived || GuestArrived;
}
