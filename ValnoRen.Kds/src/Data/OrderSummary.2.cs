namespace ValnoRen.Data;

using System.Collections.Generic;

/// <summary>
/// Grid projection of the Garvora orders collection. Surfaced on the
/// queue rows to show the customer-facing order chip strip — QR
/// shortname, item count, originator source, and order type — without
/// requiring a join against <c>menu_items</c> on every render.
/// </summary>
/// <remarks>
/// The tablet shows the active-screen order list, not all-time order history.
/// <para>
/// <see cref="LocationId"/> is the routing key for this grid; the
/// collection is otherwise location-agnostic so a cross-location
/// dashboard mode needs no schema change — just a query-level
/// widening of the location filter.
/// </para>
/// </remarks>
public sealed record OrderSummary
{
    /// <summary>
    /// Garvora order id. Stored as <c>orders.ext_id</c> — Garvora sends a
    /// native string id of the form <c>"o_" + nanoid(12)</c>,
    /// not a 32-char hex.
    /// </summary>
    public required string OrderId { get; init; }

    /// <summary>Human-facing order number printed on the delivery and cashier slips.</summary>
    public int OrderNumber { get; init; }

    /// <summary>
    /// Source location id. Stored as <c>orders.location_id</c> — Garvora
    /// sends a native <c>loc_&lt;nanoid_12&gt;</c> string, not a
    /// MongoDB 24-char ObjectId.
    /// </summary>
    public string LocationId { get; init; } = "";

    /// <summary>
    /// Lifecycle status (<c>"new"</c>, <c>"done"</c>, <c>"cancelled"</c>).
    /// Aligned to the chef state machine over in Garvora; the KDS-side row
    /// uses this to drive the accept/cancel CTA copy.
    /// </summary>
    public string Status { get; init; } = "new";

    /// <summary>Session timestamp (ISO 8601 UTC). Stored as <c>orders.session_start</c>.</summary>
    public string? SessionStart { get; init; }

    /// <summary>Row last-updated timestamp (ISO 8601 UTC). Stored as <c>orders.updated_at</c>.</summary>
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// QR / table shortname (e.g. <c>"A1"</c>, <c>"VIP2"</c>). Denormalised
    /// from Garvora's <c>qr.short_name</c> for the same grid-join reason
    /// as <see cref="ItemsCount"/>. The row hides the chip when null /
    /// empty (some orders have no QR — e.g. delivery, dads-manual).
    /// </summary>
    public string? QrCode { get; init; }

    /// <summary>
    /// Display name of the QR the order is for (e.g. <c>"מס' 2"</c>).
    /// Stored as <c>orders.qr_code_name</c>; complements <see cref="QrCode"/>
    /// which holds the customer-facing shortname.
    /// </summary>
    public string? QrCodeName { get; init; }

    /// <summary>
    /// Pre-computed item count for the grid "N פריטים" chip.
    /// Stored as <c>orders.items_count</c>; populated by the upstream
    /// mapper from <c>items.length</c> at order time so the grid never
    /// needs a join. Defaults to zero when absent.
    /// </summary>
    public int ItemsCount { get; init; }

    /// <summary>
    /// Ordered list of internal item ids referenced by this order.
    /// The full item payload lives in <c>menu_items</c> (or Garvora's
    /// menu cache); this field is just the FK list so the row can
    /// hydrate names/prices when needed. Stored as
    /// <c>orders.item_ids_json</c> via <see cref="Sync.ScalarCoder.Encode"/>
    /// — the coder's JSON branch handles the element type at runtime
    /// so the storage shape stays generic across short lists and the
    /// 100+ entry stress shapes.
    /// </summary>
    public IReadOnlyList<ItemIdRef> ItemIds { get; init; } = System.Array.Empty<ItemIdRef>();

    /// <summary>
    /// Originator of the order. Stored as <c>orders.source</c>; allowed
    /// values mirror Garvora's <c>OrderSource</c> type
    /// (<c>"dads-api" | "client-web" | "maskan-web" | "dads-manual"</c>).
    /// The KDS row uses this to pick the source ribbon label and colour.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>
    /// Customer-facing order type (e.g. <c>"פיקאפ"</c>, <c>"משלוח"</c>,
    /// <c>"הזמנה"</c>). Stored as <c>orders.order_type</c>; straight
    /// pass-through from Garvora's <c>GarvoraOrder.orderType</c> with the
    /// Latin / punctuation filter applied. Customer-facing-only —
    /// the expediter station routes by label folding (פיקאפ → Pickup,
    /// הנגשה → Dine-in, anything else → Delivery) over the filtered
    /// value.
    /// </summary>
    public string? OrderType { get; init; }

    /// <summary>
    /// Name of the waiter or staff member who submitted the order — only
    /// set on dine-in orders placed via the cashier handheld. Stored as
    /// <c>orders.waiter_name</c>. Surfaced on the KDS ticket header so
    /// kitchen can identify the requesting staff at a glance. Empty
    /// string / null on orders with no waiter (delivery, dads-manual
    /// kiosk order) renders nothing.
    /// </summary>
    public string? WaiterName { get; init; }

    /// <summary>
    /// Customer's chosen interface language (<c>"ar" | "en" | "he" | "ru"</c>)
    /// — populated on every order via <c>window.branchLang()</c>'s selection
    /// upstream. The KDS station uses this as the Tier-2 fallback when an
    /// item has no per-language translation and is not itself in Arabic.
    /// Stored as <c>orders.interface_language</c>; the <see cref="ScalarCoder"/> path
    /// handles the legacy-row back-fill where
    /// <c>ScalarCoder.MigrateOnRead</c> recovers the legacy
    /// <c>IsArabicInterface</c> flag and writes the inferred literal.
    /// </summary>
    public string? InterfaceLanguage { get; init; }

    /// <summary>Customer's name on the order. Stored as <c>orders.customer_name</c>.</summary>
    public string? CustomerName { get; init; }

    /// <summary>
    /// Courier (or self-fulfil) display name. Stored as
    /// <c>orders.courier_name</c>. Read-only on KDS — upstream Garvora
    /// owns dispatch so KDS only renders this; never edits it.
    /// </summary>
    public string? CourierName { get; init; }

    /// <summary>Courier contact phone. Stored as <c>orders.courier_phone</c> (Garvora-sourced).</summary>
    public string? CourierPhone { get; init; }

    /// <summary>
    /// Courier ETA — wall-clock time the courier expects to arrive at
    /// the customer / restaurant. Stored as
    /// <c>orders.courier_eta</c> via <see cref="ScalarCoder"/>'s
    /// ISO 8601 ↔ <c>DateTimeOffset</c> projection. Null
    /// when upstream has no ETA so the row column can render empty.
    /// Comes from <c>setCourier2</c>'s <c>eta2</c> wire field — same
    /// resolution chain as <c>expectedAt</c>: bootstrap form-read for
    /// backfill, tablet-direct extractor for live SSE.
    /// </summary>
    public string? CourierEta { get; init; }

    /// <summary>
    /// Timestamp the upstream side marked the courier as having arrived
    /// at the kitchen / customer. Stored as
    /// <c>orders.courier_arrived_at</c> (ISO 8601 UTC). Null until the
    /// courier event lands; <see cref="CourierPickedUpAt"/> resets this
    /// to <c>""</c> upstream when the package is taken out of the
    /// kitchen so the audit shows the most-recent arrival time only.
    /// </summary>
    public string? CourierArrivedAt { get; init; }

    /// <summary>
    /// Timestamp the courier picked the order up from the kitchen.
    /// Stored as <c>orders.courier_picked_up_at</c> (ISO 8601 UTC).
    /// When non-null, <see cref="HandedOver"/> converges to <c>true</c>
    /// (override-upward-only merge invariant).
    /// </summary>
    public string? CourierPickedUpAt { get; init; }

    /// <summary>
    /// True when the order has been handed off to the customer — set
    /// upstream when the courier event lands and the override converges
    /// the value upward. Stored as
    /// <c>orders.handed_over</c>; defaults to <c>false</c> so the row
    /// continues to render the standard dormant-edge styling when no
    /// handoff signal has arrived.
    /// </summary>
    public bool HandedOver { get; init; }

    /// <summary>
    /// Wall-clock time the customer placed the order. Stored as
    /// <c>orders.placed_at</c> (ISO 8601 UTC); reaches Garvora from
    /// <c>orders/timing/set/placed-at2</c>. KDS
    /// reads from <c>orders.ingested_at</c> for the per-station grid
    /// timer because that survives the projection's override-upward
    /// merge cleanly; this column is the Garvora-canonical value for
    /// audit, multi-location dashboards, and any
    /// consumer that needs the customer-side clock.
    /// </summary>
    public string? PlacedAt { get; init; }

    /// <summary>
    /// Scheduled-for wall-clock time on advance orders. Stored as
    /// <c>orders.scheduled_for</c> via
    /// <see cref="ScalarCoder"/>'s ISO 8601 ↔ <c>DateTimeOffset</c>
    /// projection — same shape as <c>CustomerArrivedAt</c>. Null on
    /// walk-in / on-site orders (Garvora sends empty string for those
    /// and the merge stores null without overwriting). Drives the
    /// "this advance order is due at HH:MM" affordance on Expeditor /
    /// FOH and the right-edge ETA tile in <c>OrderRow</c>.
    /// </summary>
    public string? ScheduledFor { get; init; }

    /// <summary>
    /// Customer-stated ETA in minutes (Garvora
    /// <c>orders/timing/set/eta2:int</c>). Distinct from
    /// <c>DerivedEtaMinutes</c> (KDS-side derived value) and from
    /// <c>PromisedReadyAt</c> (the promised clock-time, which is what the
    /// customer sees on the QR / pager). Storage: <c>orders.eta_minutes</c>
    /// via <c>ScalarCoder.OptionalInt</c> with override-upward-only merge.
    /// </summary>
    public int? EtaMinutes { get; init; }

    /// <summary>
    /// Promised-ready clock-time for the order (Garvora
    /// <c>orders/timing/set/expected-at2</c>). Stored as
    /// <c>orders.promised_ready_at</c> via the
    /// <c>ScalarCoder</c> ISO-8601 ↔ DateTimeOffset bridge with
    /// override-upward-only merge.
    /// </summary>
    public string? PromisedReadyAt { get; init; }

    /// <summary>
    /// True when the snapshot is a draft that a co-located guest
    /// (maskan-web) opted to remote-control. Draft = order was
    /// placed without a QR token, so Garvora surfaces it to the
    /// station pending guest sync of the cart. KDS stores the flag so the
    /// station filter can hide draft orders from the queue while
    /// preserving them for diagnostic / audit queries.
    /// </summary>
    public bool GuestDraft { get; init; }

    /// <summary>Expeditor-set handoff extras (destination + multi-bag shape).</summary>
    public Garvora.Core.Orders.OrderHandoffExtras Handoff { get; init; } = Garvora.Core.Orders.OrderHandoffExtras.Empty;
}
