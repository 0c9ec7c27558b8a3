namespace ValnoRen.Kitchen;
using System;
using System.Collections.Generic;
using Garvora.Core.Pos;
using Garvora.Core.Orders;

/// <summary>
/// One order's slice destined for THIS station, shaped by
/// <c>KitchenStationCache.ToTickets</c>. Rendering (<c>Kitchen.Order</c>)
/// and the rush badge consume this. <see cref="Source"/> is the routing
/// channel (the BACKEND vocabulary) — kept distinct from
/// <see cref="CreatedVia"/>, the origin device.
///
/// <para>Faithful mirror of the subset the web KDS grid actually renders +
/// time/bump logic needs from a kitchen_cache row. Immutable data only.</para>
/// </summary>
public sealed record Ticket
{
    /// <summary>The order's id (used to fetch the full order for OPEN).</summary>
    public required string OrderId { get; init; }

    /// <summary>The order's home location. Persisted on the recall entry so
    /// restore-offline can find the row and the deeplink target stays the
    /// order's home branch.</summary>
    public required string LocationId { get; init; }

    /// <summary>
    /// Required members must be set in every object initializer, so the compiler rejects a Ticket
    /// built without Domain or HeaderNo. A recall entry carries HeaderNo and TableName alongside
    /// the order and location ids.
    /// </summary>
    public required string Domain { get; init; }
    public required string HeaderNo { get; init; }
    public string? TableName { get; init; }
    public string? WaiterName { get; init; }
    /// <summary>
    /// Defaults to "dine-in" when the builder leaves it unset. OrderTypeName has no default and
    /// stays null in that case.
    /// </summary>
    public string OrderType { get; init; } = "dine-in";
    public string? OrderTypeName { get; init; }
    public string? Source { get; init; }
    public string? CreatedVia { get; init; }
    public string? Channel { get; init; }
    public string? TableLabel { get; init; }
    public string? TabName { get; init; }
    public GuestAllergy? GuestAllergy { get; init; }
    public string? StaffNote { get; init; }
    public bool NoAlcohol { get; init; }
    public string? VirtualBrand { get; init; }
    /// <summary>
    /// Kept as text. When PlacedAt is null this becomes AnchorAt, and AgeAnchorMs parses it only
    /// when AnchorMs is also null. Changing its format can therefore move the age clock of tickets
    /// that lack PlacedAt and AnchorMs.
    /// </summary>
    public string? CreatedAt { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// An unset status reads as "new". A ticket shaped without a status string is treated like a
    /// freshly arrived order.
    /// </summary>
    public string Status { get; init; } = "new";
    /// <summary>
    /// Defaults to a shared empty array, so consumers can iterate without a null check. Record
    /// equality compares this list by reference, not by contents. Two tickets holding equal items
    /// in different list instances are therefore unequal, while a with-copy shares the same list
    /// instance.
    /// </summary>
    public IReadOnlyList<TicketItem> Items { get; init; } = Array.Empty<TicketItem>();
    public bool Loading { get; init; }

    /// <summary>
    /// Source-of-truth moment the order entered OPEN (backend PlacedAt,
    /// stamped at placement / first merge rebuild). Null for outbox-queued
    /// (offline) tickets, whose snappy local card must be timed from when it
    /// appeared here.</summary>
    public string? PlacedAt { get; init; }

    /// <summary>
    /// Soft due moment (backend DeadlineAt) as epoch-ms. Null ⇒ no deadline.
    /// </summary>
    public long? DeadlineMs { get; init; }

    /// <summary>
    /// Exact epoch-ms of the backend's authoritative age-clock anchor
    /// (PlacedAt, else CreatedAt) — the tablet stamps the ticket's age runner
    /// from THIS, falling back to its own arrival clock. Null for outbox-offline
    /// tickets (no backend truth → arrival clock, per the contract).
    /// </summary>
    public long? AnchorMs { get; init; }
    /// <summary>
    /// Independent of Priority. Nothing in this record derives one from the other, so a rush ticket
    /// can still carry Priority 0.
    /// </summary>
    public bool Rush { get; init; }

    /// <summary>
    /// Sort rank: 0 normal ≥1 above it, larger = queue jump
    /// (rule 1, via Garvora.Core.Kitchen.OrderPriority.IsPrioritized == Priority ≥ 1).
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Deliberate hold — host-tap "Pin first" or the backend-driven auto-hold
    /// (released ≤ 10 min BEFORE the fire target).
    /// </summary>
    public bool Pinned { get; init; }

    /// <summary>
    /// <para>Epoch-ms when rule 3 RELEASES the hold (pin clearance). Set by
    /// the station cache on a successful pin and — crucially — hydrated from
    /// the snapshot's <c>holdReleaseAt</c> so the web app's fullscreen-entry
    /// HYDRATE keeps the held state. Null when unpinned.</para>
    ///
    /// <para>Not sort state: the held PARTITION is pinned-first regardless of
    /// time. This only gates WHEN the ticket's fire group releases.</para>
    /// </summary>
    public long? HoldReleaseMs { get; init; }

    /// <summary>
    /// <para>Auto-hold fire targets from the snapshot's <c>fireAt</c>: dish id
    /// → epoch-ms of the batch fire slot (<c>max(order_time, due) − prep</c>),
    /// computed once by the BACKEND's <c>computeFireTargetsBySort</c> and
    /// re-hydrated fullscreen-entry-intact like <see cref="HoldReleaseMs"/>.
    /// Empty ⇒ unknown / no hold. An item is auto-held while it needs cooking
    /// AND its target is still future (legacy parity: <c>!ok &amp;&amp;
    /// f.queueReleaseMs &amp;&amp; t.now &lt; f.queueReleaseMs</c> — neither a
    /// backend nor a client pin).</para>
    ///
    /// <para>Mutable <see cref="Dictionary{TKey,TValue}"/> by design: the
    /// device stamps it from its personal-dish bookkeeping after pull/merge,
    /// exactly as legacy mutates the shared pending object in place. Unknown
    /// dish ⇒ the legacy <c>t.sortedAt + 30 min</c> fallback (applied
    /// device-side in <c>MergeEngine.FireTargetMsOf</c>).</para>
    /// </summary>
    public IReadOnlyDictionary<int, long> FireAt { get; init; }
        = new Dictionary<int, long>();

    /// <summary>
    /// TTL-bound local-reprint instant (epoch-ms) from the snapshot's
    /// <c>kitchenTickets[].reprintAt</c> (null ⇒ printing off / no TTL). A
    /// frequently-refreshed ticket otherwise re-fires the once-per-order print
    /// on EVERY refresh — the "printer spam". <c>MergeEngine.LocalPrinting</c>
    /// defers a re-print until past this instant, and once past it REFRESHES the
    /// clock (locally + back to the backend via the status cache →
    /// sync-widget-updates) so the next reprint is a full TTL later.
    /// Hydrated fullscreen-entry-intact like the other clocks.
    /// </summary>
    public long? ReprintAtMs { get; init; }

    /// <summary>
    /// Recognized order-tagging fields, transported here so the KDS's
    /// Order Details matches the web app. These are NOT plain passive
    /// rows: the deeplink path re-hydrates the full web order for the
    /// Order Details dialog, and stamping here keeps that dialog's
    /// rendering **identical to what it was when those fields rode the
    /// read path's own model** (no behavior delta was allowed in the
    /// read rewrite, and the full-model deeplink fetch doesn't go
    /// through the cache's Order adapter — it wouldn't otherwise carry
    /// these). <see cref="OrderHandoffExtras.Empty"/> on the cache
    /// match-miss / queue-return paths, whose consumers never read the
    /// dialog.
    /// </summary>
    public OrderHandoffExtras Handoff { get; init; } = OrderHandoffExtras.Empty;

    /// <summary>
    /// The web app's typed kitchen-message timestamps for THIS order,
    /// transported from the kitchen_cache row's <c>kitchenMsgs</c>
    /// snapshot (the app's order_chat silent-displayed/unabsorbed/
    /// consumedAt fields — the "comment not pushed to kitchen" protocol).
    /// Empty when the backend row had none.
    ///
    /// Faithful mirror of the slice the web KDS reads
    /// (KitchenOrderDisplay.svelte): <c>silentDisplayed</c> (cleared-ts
    /// per-role markers; the kitchen's key is <c>"kitchen"</c>) and
    /// <c>silentUnabsorbed</c> (unclear-ts markers, same key) on a
    /// bubble that still has EITHER marker → the red "comment not
    /// pushed to kitchen" card dot; a timestamped bubble takes
    /// precedence over a legacy plain <c>silent</c> row.
    /// </summary>
    public IReadOnlyList<KitchenMsg> KitchenMsgs { get; init; } =
        Array.Empty<KitchenMsg>();

    /// <summary>
    /// PlacedAt ?? CreatedAt: the authoritative anchor of the tablet ageClock
    /// (web app "kitchen_age_clock_backend_source"). Null for outbox-queued
    /// (offline) tickets — those are timed from arrival by contract.
    /// </summary>
    public string? AnchorAt => PlacedAt ?? CreatedAt;

    /// <summary>
    /// The exact same anchor instant as <see cref="AnchorAt"/> — what the
    /// tablet's ageClock actually stamps a ticket from. Carried as epoch-ms
    /// (<see cref="AnchorMs"/>) where known, falling back to parsing
    /// <see cref="AnchorAt"/>'s text. Null for outbox-queued (no anchor)
    /// tickets, whose clocks count from arrival.
    /// </summary>
    public long? AgeAnchorMs => AnchorMs ?? KitchenLogic.ParseIsoMillis(AnchorAt);
}
