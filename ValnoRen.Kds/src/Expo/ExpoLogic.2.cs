using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Expo;

/// <summary>
/// The expedite board's pure decisions — what becomes a handoff row, which lane a row sits
/// in, how rows order and filter. No IO, no clock, no platform types.
/// </summary>
public static class ExpoLogic {
    /// <summary>
    /// Presumably the number of items named in Composition before the rest go to ExtraItems.
    /// </summary>
    public const int CompositionLimit = 4;

    /// <summary>The aggregator delivery sources.</summary>
    public static readonly IReadOnlySet<string> AggregatorSources = new HashSet<string> {
        "glovo", "wolt", "yandexeda", "deliveroo",
    };

    /// <summary>The statuses that mean the kitchen is DONE with the order — a ready or awaiting-pickup food line IS the handoff.</summary>
    public static readonly IReadOnlySet<string> HandoffStatuses =
        new HashSet<string> { "ready", "awaiting_pickup" };

    /// <summary>Whether a source is an aggregator family.</summary>
    public static bool IsAggregator(string? source) =>
        !string.IsNullOrWhiteSpace(source) && AggregatorSources.Contains(source);

    /// <summary>
    /// Whether this order is the restaurant's OWN courier — own-route delivery — as opposed to
    /// an aggregator family, a pickup (no courier at all), or dine-in.
    /// </summary>
    public static bool IsOwnDelivery(string? source, string? orderType) =>
        !IsAggregator(source) && orderType == "delivery";

    /// <summary>
    /// Whether the restaurant still owes this order a courier: an own delivery in
    /// <c>delivering</c> with no <c>CourierPickedUpAt</c> is still waiting on a runner.
    /// An aggregator is never an own-route order, so it is excluded.
    /// </summary>
    public static bool IsAwaitingCourierPickup(OrderSummary order) =>
        IsOwnDelivery(order.Source, order.OrderType)
        && order.Status == "delivering"
        && string.IsNullOrWhiteSpace(order.CourierPickedUpAt);

    /// <summary>Which row a capture belongs in — aggregator outranks the courier's faces.</summary>
    public static ExpoChannel ChannelOf(string? source, string? courierName) =>
        source switch {
            "glovo" => ExpoChannel.Glovo,
            "wolt" => ExpoChannel.Wolt,
            "yandexeda" => ExpoChannel.YandexEda,
            _ when !string.IsNullOrWhiteSpace(courierName) => ExpoChannel.OwnCourier,
            _ => ExpoChannel.None,
        };

    /// <summary>The board's three lanes, from the type the server holds.</summary>
    public static ExpoGroup GroupOf(string orderType) =>
        orderType switch {
            "pickup" => ExpoGroup.Pickup,
            "delivery" => ExpoGroup.Courier,
            _ => ExpoGroup.Hall,
        };

    /// <summary>Whether every kitchen food line is ready.</summary>
    public static bool AllItemsReady(IReadOnlyList<OrderItem> items) =>
        KitchenLogic.Aggregate(items) == KitchenAggregate.Ready;

    /// <summary>
    /// Whether an order is a handoff row — not handed over, and either a ready delivery or
    /// pickup, a delivery still awaiting its courier, or, when <paramref name="detailAllReady"/>
    /// holds, an open or handoff-status order.
    /// </summary>
    public static bool IsExpoOrder(OrderSummary order, bool detailAllReady, bool guestBeforeAcceptance = false) {
        // A handed-over order never reappears, whatever its status.
        if (order.HandedOver) return false;
        var status = order.Status;
        var isHandoffStatus = HandoffStatuses.Contains(status)
                              && order.OrderType is "delivery" or "pickup";
        // Ready or awaiting-pickup counts on its own only for delivery and pickup; a dine-in order
        // also needs detailAllReady.
        if (isHandoffStatus) return true;
        // Own-route delivery stays on the board after moving to delivering, until a courier pickup
        // time is set.
        if (IsAwaitingCourierPickup(order)) return true; // still waiting on a courier
        if (!detailAllReady) return false;
        // With every item ready, any open status qualifies; which statuses count open depends on
        // guestBeforeAcceptance.
        var openOrderStatus = KitchenLogic.OpenOrderStatuses(guestBeforeAcceptance).Contains(status)
                              || HandoffStatuses.Contains(status);
        return openOrderStatus;
    }

    /// <summary>Whether a header needs its order detail — a handoff status not yet handed over.</summary>
    public static bool NeedsExpoDetail(OrderSummary order) =>
        !order.HandedOver && HandoffStatuses.Contains(order.Status);

    /// <summary>The courier's ETA in milliseconds, parsed from its ISO text.</summary>
    public static long? EtaMs(string? courierEta) => KitchenLogic.ParseIsoMillis(courierEta);

    /// <summary>
    /// The Expo's verb for a row — what Enter triggers in the focused group. Hall is the
    /// physical act (bring it to the pass); courier goes by the provider contract.
    /// </summary>
    public static ExpoHandoff HandoffActionFor(ExpoGroup group, string? source) {
        // Hall is checked first, so a dine-in order from an aggregator source still gets
        // ServeItems.
        if (group == ExpoGroup.Hall) return ExpoHandoff.ServeItems;
        // Only own-route couriers get StartDelivering; aggregators and Pickup get MarkHandedOver.
        return group == ExpoGroup.Courier && !IsAggregator(source)
            ? ExpoHandoff.StartDelivering
            : ExpoHandoff.MarkHandedOver;
    }

    /// <summary>
    /// Arrived always rises; then ETA ascending — missing/invalid ETAs land behind any real
    /// arrival, below any real ETA — then ready-since ascending (if two couriers report the
    /// exact same ETA, the one who has been here longer goes first).
    /// </summary>
    public static IReadOnlyList<ExpoEntry> SortQueue(IEnumerable<ExpoEntry> entries) =>
        entries.OrderBy(e => !e.CourierArrived)
            .ThenBy(e => e.CourierEtaMs ?? long.MaxValue)
            .ThenBy(e => e.ReadyAtMs ?? long.MaxValue)
            .ToList();

    /// <summary>A lane's slice of the queue — null is the home view (everything, still in rank order).</summary>
    public static IReadOnlyList<ExpoEntry> FilterQueue(IReadOnlyList<ExpoEntry> entries, ExpoGroup? group) =>
        group is { } g ? entries.Where(e => e.Group == g).ToList() : entries;

    /// <summary>Per-lane counts for the header — only lanes with rows appear.</summary>
    public static IReadOnlyDictionary<ExpoGroup, int> GroupCounts(IEnumerable<ExpoEntry> entries) =>
        entries.GroupBy(e => e.Group).ToDictionary(g => g.Key, g => g.Count());
}
