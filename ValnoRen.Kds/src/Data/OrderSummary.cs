using System.Collections.Generic;
using Garvora.Core.Orders;
using ValnoRen.Kitchen;

namespace ValnoRen.Data;

/// <summary>
/// A mirrored <c>orders/{orderId}</c> row (explicit fields only — never a JSON blob).
/// The four additive columns (<see cref="NoAlcohol"/>, <see cref="Channel"/>,
/// <see cref="CustomerName"/>, <see cref="VirtualBrand"/>) may be left empty by legacy rows.
/// The pickup courier fields reuse the shared
/// <see cref="Garvora.Core.Orders.OrderHandoffExtras"/> shape.
/// </summary>
public sealed record OrderSummary
{
    /// <summary>
    /// Initializers run after this constructor, so these values are only defaults that an object
    /// initializer may override; OrderId is still required. Value equality compares ItemIds and
    /// Handoff with their own Equals, so two summaries holding equal items in different list
    /// instances are not equal unless the list type compares by content.
    /// </summary>
    public OrderSummary()
    {
        // Empty string rather than null when no location is given.
        LocationId = "";
        Status = "new";
        // Starts as an empty list, so a row built without items can be enumerated without a null
        // check.
        ItemIds = [];
        Handoff = OrderHandoffExtras.Empty;
    }

    /// <summary>The order's UUID.</summary>
    public required string OrderId { get; init; }
    public int OrderNumber { get; init; }
    public string LocationId { get; init; }
    public string Status { get; init; }
    public string? SessionStart { get; init; }
    public string? UpdatedAt { get; init; }
    public string? QrCode { get; init; }
    public string? QrCodeName { get; init; }
    /// <summary>
    /// Stored separately from ItemIds; nothing here keeps it equal to ItemIds.Count.
    /// </summary>
    public int ItemsCount { get; init; }
    /// <summary>Item-id references of the order's items.</summary>
    public IReadOnlyList<ItemIdRef> ItemIds { get; init; }
    public string? Source { get; init; }
    public string? OrderType { get; init; }
    public string? WaiterName { get; init; }
    /// <summary>Language of the ordering UI / staff device; empty ⇒ not stated.</summary>
    public string? InterfaceLanguage { get; init; }
    /// <summary>Bare table name as the order row carries it (internal/staff identifier, e.g. "T3").</summary>
    public string? TableLabel { get; init; }
    /// <summary>The tab note: the order's <c>Note</c>.</summary>
    public string? TabName { get; init; }
    public string? Channel { get; init; }
    /// <summary>Guest allergy/intolerance flag.</summary>
    public GuestAllergy GuestAllergy { get; init; }
    /// <summary>Shift-leader kitchen note.</summary>
    public string? StaffNote { get; init; }
    /// <summary>Guest declared alcohol-free.</summary>
    public bool NoAlcohol { get; init; }
    public string? VirtualBrand { get; init; }
    /// <summary>Guest name.</summary>
    public string? CustomerName { get; init; }
    /// <summary>Driver for pickup hand-off.</summary>
    public string? CourierName { get; init; }
    /// <summary>Driver for pickup hand-off.</summary>
    public string? CourierPhone { get; init; }
    /// <summary>Courier ETA label; display only.</summary>
    public string? CourierEta { get; init; }
    public string? CourierArrivedAt { get; init; }
    public string? CourierPickedUpAt { get; init; }
    /// <summary>Set when staff completes pickup hand-off. False until the handoff is recorded.</summary>
    public bool HandedOver { get; init; }
    /// <summary>Effective placed-at epoch-ms; null for migrated/fixture rows.</summary>
    public string? PlacedAt { get; init; }
    /// <summary>As-stated schedule; null when the guest did not schedule.</summary>
    public string? ScheduledFor { get; init; }
    /// <summary>Promise-based ETA in minutes; null when not available.</summary>
    public int? EtaMinutes { get; init; }
    /// <summary>Promised ready-at anchor; display only.</summary>
    public string? PromisedReadyAt { get; init; }
    /// <summary>A still-open guest draft.</summary>
    public bool GuestDraft { get; init; }
    /// <summary>
    /// Defaults to the shared OrderHandoffExtras.Empty instance.
    /// </summary>
    public OrderHandoffExtras Handoff { get; init; }
}
