using Garvora.Core.Json;
using System.Text.Json.Nodes;

namespace ValnoRen.Data;

/// <summary>
/// Serializable representation of <c>orders/{id}.json</c> on the shop Drive. Wire format stays
/// canonical — only .NET member names use PascalCase, so OrderFile binds to the wire format in both
/// directions and serializes identically to every other Garvora implementation.
/// </summary>
public sealed record OrderFile : WireModel
{
    /// <summary>
    /// Canonical Shop-assigned order id (lowercase UUID).
    /// </summary>
    public string OrderId { get; set; }

    /// <summary>
    /// Human-facing ticket number; <see cref="OrderId"/> stays the stable id across edits.
    /// </summary>
    public int? OrderNumber { get; set; }

    /// <summary>
    /// Location catalog key (raw table or F8).
    /// </summary>
    public string LocationId { get; set; }

    /// <summary>
    /// Line items (<see cref="OrderItem"/>), posting snapshot compatible.
    /// </summary>
    public List<OrderItem> Items { get; set; } = [];

    /// <summary>
    /// Creation time (ISO 8601 / RFC 3339, UTC).
    /// </summary>
    public string CreatedAt { get; set; }

    /// <summary>
    /// Last-edit time (ISO 8601 / RFC 3339, UTC); local stamps are Shop clock. Absent/null means same as CreatedAt.
    /// </summary>
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// se.garvora.order.status.v1 ({ open, posted, cancelled }). Absent means open, so V1 peers ignore this.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Pickup / delivery / dine-in / waiter / Glovo / Wolt channel token.
    /// </summary>
    public string? OrderType { get; set; }

    /// <summary>
    /// Human label (“Glovo”, “Wolt”).
    /// </summary>
    public string? OrderTypeName { get; set; }

    /// <summary>
    /// Operator QR label.
    /// </summary>
    public string? QrCodeName { get; set; }

    /// <summary>
    /// Order-level notes.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// QR / waiter / Glovo / Wolt / local.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// The app that created the order (<c>kiosk</c>, <c>client</c>, <c>glovo</c>, …); read by the channel badge.
    /// </summary>
    public string? CreatedVia { get; set; }

    /// <summary>
    /// Sales channel token (<c>marketplace</c>, <c>embed</c>, …); read by the channel badge.
    /// </summary>
    public string? Channel { get; set; }

    /// <summary>
    /// Marketplace refs. Null on non-marketplace orders.
    /// </summary>
    public GlovoRef? Glovo { get; set; }

    /// <summary>
    /// Wolt order refs (wolt#NNN id/ref, VIRTUAL-ORDER) for posting/sync.
    /// </summary>
    public WoltRef? Wolt { get; set; }

    /// <summary>
    /// Waiter identity when placed from v2 app; ABSENT when placed from direct QR, so V1 peers ignore it.
    /// Canonical Shop posting echoes <c>waiterSub</c> onto the receipt.
    /// </summary>
    public WaiterRef? Waiter { get; set; }

    /// <summary>
    /// se.garvora.order.placedAt.v1 — when the guest sent this order (ISO 8601 UTC). Independent of createdAt:
    /// on synced orders createdAt is when the file landed on the Shop's Drive, so the kitchen ticket uses
    /// PlacedAt for its clock (age, times). Absent when placed offline/unknown, so V1 peers ignore it.
    /// </summary>
    public string? PlacedAt { get; set; }

    /// <summary>
    /// se.garvora.order.promisedReadyAt.v1 — the guest-picked pickup/delivery ETA (ISO 8601 UTC). Absent for
    /// dine-in/waiter orders, or when the guest skipped the picker ("ASAP"), so V1 peers ignore it.
    /// </summary>
    public string? PromisedReadyAt { get; set; }

    /// <summary>
    /// se.garvora.order.kitchenRush.v1 — kitchen at-a-glance "as soon as possible", operator-set and reversible
    /// by just toggling it off. Absent or false = normal.
    /// </summary>
    public bool? KitchenRush { get; set; }

    /// <summary>
    /// se.garvora.order.kitchenPriority.v1 — manual kitchen/expo priority, 0..10 (0 normal/absent; "10" the big
    /// red one). Each point ages the order Kds.PriorityStep past its PlacedAt: lifts its urgency, floats it up
    /// the queue, and on the expo board swaps places with its juniors (each order keeps its own time). Kitchen-
    /// own like <see cref="KitchenRush"/>/<see cref="KitchenPinned"/>. Absent/0 = normal, so V1 peers ignore it.
    /// </summary>
    public int? KitchenPriority { get; set; }

    /// <summary>
    /// se.garvora.order.kitchenPinned.v1 — kitchen "keep visible" on the expo board: the one order stays (at the
    /// bottom) with a distinct style until unpinned — a deliberate, committed hold-on. Absent/false = off.
    /// </summary>
    public bool? KitchenPinned { get; set; }

    /// <summary>
    /// se.garvora.order.kitchenFireAt.v1 — kitchen "cook this one, park the rest": finite (ECMA DateTime round-
    /// trip); while <c>now &lt; fireAt</c> the KDS parks the order out of the active queue until its kitchen
    /// timer passes. Timer only — never prints/advances an order (it later goes through the same governed
    /// cook-by-schedule trigger as every auto-fire). Absent = not parked. Open to further values/types, hence
    /// JsonNode (the LocationsFile theme precedent).
    /// </summary>
    public JsonNode? KitchenFireAt { get; set; }

    /// <summary>
    /// se.garvora.order.kitchenReprint.v1 — publish-and-reconcile kitchen reprint request.
    /// </summary>
    public KitchenReprintRef? KitchenReprint { get; set; }

    /// <summary>
    /// se.garvora.order.cutlery.v1 — guest cutlery request (single categorical: ask|left-out|in-bag).
    /// Absent when nothing applies. If the ordered menu exposes a matching theme table, the KDS prints the
    /// tag and writes a pack line on expedite; unknown values are preserved and ignored.
    /// </summary>
    public JsonNode? Cutlery { get; set; }

    /// <summary>
    /// se.garvora.order.pickup.v1 - to-go personal data (name, phone) for pickup/delivery; guest's own enabled
    /// fields only.
    /// </summary>
    public JsonNode? Pickup { get; set; }

    /// <summary>
    /// se.garvora.order.pickupShelf.v1 — optional "put it on the pickup shelf" expo instruction, the preset
    /// <c>{ enabled, shelf, occupiedBy? }</c>. Kitchen instruction — the kitchen lives off it: Files &amp; Parts
    /// runs read it for the ticket's put-on chip, a non-empty
    /// <c>occupiedBy</c> reads as full, and the kitchen sets or clears <c>occupiedBy</c> directly on the stored
    /// order JSON. Absent = no shelf instruction, so V1 peers ignore it.
    /// </summary>
    public JsonNode? PickupShelf { get; set; }

    /// <summary>
    /// Staff note for the kitchen, kept raw (read through <c>KdsOrderFlags.Text</c>).
    /// </summary>
    public JsonNode? StaffNote { get; set; }

    /// <summary>
    /// "No alcohol" service directive, kept raw (read through <c>KdsOrderFlags.True</c>).
    /// </summary>
    public JsonNode? NoAlcohol { get; set; }

    /// <summary>
    /// Virtual brand the order was sold under, kept raw (read through <c>KdsOrderFlags.BrandName</c>).
    /// </summary>
    public JsonNode? VirtualBrand { get; set; }

    /// <summary>
    /// Kitchen ↔ waiter messages of the order's chain, kept raw (read through <c>KitchenMsgs.Of</c>).
    /// </summary>
    public JsonNode? KitchenMsgs { get; set; }

    /// <summary>
    /// Handoff extras combined from <see cref="Cutlery"/>, <see cref="Pickup"/> and <see cref="PickupShelf"/>;
    /// not serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Garvora.Core.Orders.OrderHandoffExtras Handoff =>
        Garvora.Core.Orders.OrderHandoff.FromOrderFields(Cutlery, Pickup, PickupShelf);
}
