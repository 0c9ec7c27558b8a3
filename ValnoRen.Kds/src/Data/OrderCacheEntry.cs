using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary>
/// One row of <c>cachedStoreOrders</c> — a compact order cached by the
/// Organisation app for the KDS. Mirrors the row the Organisation writes via
/// <c>orderCache.upsertOrdersBatch</c> (<c>sync/types.ts</c> <c>CachedStoreOrder</c>):
/// the same shape serves both the live and the archived cache, so the KDS reads
/// this cache only, never <c>syncData</c>. Present by the Organisation's
/// contract; ignore silently whatever is unknown.
/// </summary>
/// <remarks>
/// Nullable properties use <c>WhenWritingNull</c> (not
/// <c>WhenWritingDefault</c>) so the wire omits absent fields.
/// </remarks>
public sealed record OrderCacheEntry : WireModel
{
    /// <summary>Guest interface language — visual hint only, never affects cooks.</summary>
    [JsonPropertyName("interfaceLanguage")]
    [JsonPropertyOrder(1)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InterfaceLanguage { get; set; }

    /// <summary>Guest session start, epoch-ms as a decimal string; read for filtering only.</summary>
    [JsonPropertyName("sessionStart")]
    [JsonPropertyOrder(2)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionStart { get; set; }

    /// <summary>Row revision, epoch-ms as a decimal string; the cache's change-detection read.</summary>
    [JsonPropertyName("updatedAt")]
    [JsonPropertyOrder(3)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UpdatedAt { get; set; }

    /// <summary>Order timestamp, epoch-ms as a decimal string.</summary>
    [JsonPropertyName("timestamp")]
    [JsonPropertyOrder(4)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Timestamp { get; set; }

    /// <summary>The physical device that placed the order.</summary>
    [JsonPropertyName("locationId")]
    [JsonPropertyOrder(5)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocationId { get; set; }

    /// <summary>The per-location incremental order number (free-form text field).</summary>
    [JsonPropertyName("orderNumber")]
    [JsonPropertyOrder(6)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderNumber { get; set; }

    /// <summary>Lines on the order.</summary>
    [JsonPropertyName("itemsCount")]
    [JsonPropertyOrder(7)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ItemsCount { get; set; }

    /// <summary>The reference set the decision reads (same shape as session itemIds).</summary>
    [JsonPropertyName("itemIds")]
    [JsonPropertyOrder(8)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ItemIdRef>? ItemIds { get; set; }

    /// <summary>The QR's <c>&lt;menuSlug&gt;/table/&lt;id&gt;</c> path; the fractional-unit boundary.</summary>
    [JsonPropertyName("qrCode")]
    [JsonPropertyOrder(9)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? QrCode { get; set; }

    /// <summary>Human seat label, buyer-set and untrusted (<c>qrCodeName</c>).</summary>
    [JsonPropertyName("qrCodeName")]
    [JsonPropertyOrder(10)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? QrCodeName { get; set; }

    /// <summary>
    /// Free text rather than an enum, so a status this build does not know still deserialises and
    /// round-trips instead of failing the row.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonPropertyOrder(11)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; set; }

    /// <summary>Origin (<c>guest</c>, <c>holder</c>, …); explicit, never inferred.</summary>
    [JsonPropertyName("source")]
    [JsonPropertyOrder(12)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; set; }

    /// <summary>
    /// Free text like Status; unknown order types pass through unchanged.
    /// </summary>
    [JsonPropertyName("orderType")]
    [JsonPropertyOrder(13)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderType { get; set; }

    /// <summary>
    /// Only null is omitted; an empty string is still written as "".
    /// </summary>
    [JsonPropertyName("waiterName")]
    [JsonPropertyOrder(14)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WaiterName { get; set; }

    /// <summary>
    /// Only null is omitted; an empty label is written as "".
    /// </summary>
    [JsonPropertyName("tableLabel")]
    [JsonPropertyOrder(15)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TableLabel { get; set; }

    /// <summary>
    /// Only null is omitted; an empty name is written as "".
    /// </summary>
    [JsonPropertyName("tabName")]
    [JsonPropertyOrder(16)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TabName { get; set; }

    /// <summary>Pickup self-service channel — waiter-facing only, ignored.</summary>
    [JsonPropertyName("channel")]
    [JsonPropertyOrder(17)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Channel { get; set; }

    /// <summary>
    /// Held as an untyped node, so this type imposes no schema and any JSON shape loads. A JSON
    /// null reads as a null node and is then omitted on write, so null and absent end up the same.
    /// </summary>
    [JsonPropertyName("guestAllergy")]
    [JsonPropertyOrder(18)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? GuestAllergy { get; set; }

    /// <summary>
    /// Untyped node like GuestAllergy; whatever shape was read is written back unchanged.
    /// </summary>
    [JsonPropertyName("staffNote")]
    [JsonPropertyOrder(19)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? StaffNote { get; set; }

    /// <summary>
    /// Typed as a node rather than bool?, so a non-boolean value is kept instead of failing
    /// deserialisation of the whole row.
    /// </summary>
    [JsonPropertyName("noAlcohol")]
    [JsonPropertyOrder(20)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? NoAlcohol { get; set; }

    /// <summary>
    /// Untyped node; absent and JSON null both come back as null and are omitted when written.
    /// </summary>
    [JsonPropertyName("virtualBrand")]
    [JsonPropertyOrder(21)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? VirtualBrand { get; set; }

    /// <summary>
    /// Only null is omitted; an empty name is written as "".
    /// </summary>
    [JsonPropertyName("customerName")]
    [JsonPropertyOrder(22)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomerName { get; set; }

    /// <summary>
    /// Plain text with no format check here; only null is omitted.
    /// </summary>
    [JsonPropertyName("courierName")]
    [JsonPropertyOrder(23)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CourierName { get; set; }

    /// <summary>
    /// Kept as text, so this type applies no phone format check and any string loads.
    /// </summary>
    [JsonPropertyName("courierPhone")]
    [JsonPropertyOrder(24)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CourierPhone { get; set; }

    /// <summary>Courier arrival ETA, epoch-ms as a decimal string.</summary>
    [JsonPropertyName("courierEta")]
    [JsonPropertyOrder(25)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CourierEta { get; set; }

    /// <summary>
    /// Kept as text and never parsed here, so a value that is not a number still loads and is
    /// written back as read.
    /// </summary>
    [JsonPropertyName("courierArrivedAt")]
    [JsonPropertyOrder(26)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CourierArrivedAt { get; set; }

    /// <summary>
    /// Kept as text like CourierArrivedAt and never parsed here.
    /// </summary>
    [JsonPropertyName("courierPickedUpAt")]
    [JsonPropertyOrder(27)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CourierPickedUpAt { get; set; }

    /// <summary>
    /// Three states. Null means the key was absent and stays off the wire, while false is written
    /// out, so false and absent are not interchangeable.
    /// </summary>
    [JsonPropertyName("handedOver")]
    [JsonPropertyOrder(28)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HandedOver { get; set; }

    /// <summary>The timing columns: rows carry placedAt too, with the same verbatim-display rule.</summary>
    [JsonPropertyName("placedAt")]
    [JsonPropertyOrder(29)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlacedAt { get; set; }

    /// <summary>Recorded only: the KDS never builds a prep-start clock (not even for a dated slot).</summary>
    [JsonPropertyName("scheduledFor")]
    [JsonPropertyOrder(30)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScheduledFor { get; set; }

    /// <summary>
    /// The cache copy: minutes (a JSON number), a future delivery ETA or a
    /// pickup promise, derived only from a past or current placedAt. Present on
    /// kitchen rows too; the KDS never reads it for pacing.
    /// </summary>
    [JsonPropertyName("etaMinutes")]
    [JsonPropertyOrder(31)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EtaMinutes { get; set; }

    /// <summary>Promised ready time, epoch-ms as a decimal string.</summary>
    [JsonPropertyName("promisedReadyAt")]
    [JsonPropertyOrder(32)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PromisedReadyAt { get; set; }

    /// <summary>A parked guest cart; the printer logic ignores the key.</summary>
    [JsonPropertyName("guestDraft")]
    [JsonPropertyOrder(33)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GuestDraft { get; set; }

    /// <summary>Departed takeaway controls: present plus no live session = departed.</summary>
    [JsonPropertyName("cutlery")]
    [JsonPropertyOrder(34)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? Cutlery { get; set; }

    /// <inheritdoc cref="Cutlery"/>
    [JsonPropertyName("curbside")]
    [JsonPropertyOrder(35)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? Curbside { get; set; }

    /// <inheritdoc cref="Cutlery"/>
    [JsonPropertyName("pickupShelf")]
    [JsonPropertyOrder(36)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonNode? PickupShelf { get; set; }
}

/// <summary>
/// One entry of an <see cref="OrderCacheEntry"/> item-id set: a canonical
/// reference plus the fractional quantity and separate-from flag stamped
/// guest-side by the buyer's own menu.
/// </summary>
public sealed record ItemIdRef : WireModel
{
    /// <summary>What <c>fractionalUnits</c> reads, compared canonicalised.</summary>
    [JsonPropertyName("id")]
    [JsonPropertyOrder(1)]
    public required string Id { get; set; }

    /// <summary>Ordered quantity when the selling unit is fractional; otherwise absent.</summary>
    [JsonPropertyName("qty")]
    [JsonPropertyOrder(2)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double Qty { get; set; } = 1;

    /// <summary>
    /// Only null drops "s"; an empty string is still written. Qty above behaves differently:
    /// WhenWritingDefault drops it at 0, and an absent qty reads back as the initializer's 1, so a
    /// quantity of 0 does not survive a round trip.
    /// </summary>
    [JsonPropertyName("s")]
    [JsonPropertyOrder(3)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? S { get; set; }
}
