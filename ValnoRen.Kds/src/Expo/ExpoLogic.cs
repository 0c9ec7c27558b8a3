/*
 * Classifies orders for the Expo handoff screen. It decides which orders join the lane, which
 * channel and group each shows under, and which handoff action applies. It also orders, filters
 * and counts the queue. ExpoEntry is the display row these functions fill and sort. ExpoLogic
 * keeps only constant sets, so its functions can be called in any order. Item readiness and open
 * statuses come from Kitchen.KitchenLogic.
 */
using Garvora.Core.Orders;

namespace ValnoRen.Expo;

public sealed record ExpoAllergyMatch(
    string ItemId,
    string Text,
    IReadOnlyList<string> Codes);

public sealed record ExpoEntry
{
    public required string OrderId { get; init; }
    public required string LocationId { get; init; }
    public required string Domain { get; init; }
    public required string HeaderNo { get; init; }
    /// <summary>"dine-in" / "pickup" / "delivery" — 原始值。</summary>
    public string OrderType { get; init; } = "dine-in";
    public ExpoGroup Group { get; init; }
    public ExpoChannel Channel { get; init; }
    public ExpoHandoff Handoff { get; init; }
    public string? CustomerName { get; init; }
    public string? TableName { get; init; }
    public string? WaiterName { get; init; }
    public string? CourierName { get; init; }
    public string? CourierPhone { get; init; }
    /// <summary>外送員預計送達的絕對毫秒時間戳。</summary>
    public long? CourierEtaMs { get; init; }
    /// <summary>外送員已到櫃台。</summary>
    public bool CourierArrived { get; init; }
    public long? ReadyAtMs { get; init; }
    public IReadOnlyList<string> Composition { get; init; } = Array.Empty<string>();
    public int ExtraItems { get; init; }
    public Kitchen.GuestAllergy GuestAllergy { get; init; }
    public IReadOnlyList<ExpoAllergyMatch> AllergyMatches { get; init; } = Array.Empty<ExpoAllergyMatch>();
    public bool DetailLoaded { get; init; }
    public OrderHandoffExtras HandoffExtras { get; init; } = OrderHandoffExtras.Empty;
    /// <summary>
    /// Yields false when Curbside is null, so only a curbside record marked Arrived counts.
    /// </summary>
    public bool GuestArrived => HandoffExtras.Curbside?.Arrived == true;

    /// <summary>外送員或在店客到櫃台。</summary>
    public bool SomeoneArrived => CourierArrived || GuestArrived;
}
/// <summary>Pure classification/logic for the Expo screen.</summary>
public static class ExpoLogic
{
    /// <summary>
    /// The number of items shown in the composition; ExtraItems counts what lies past it.
    /// </summary>
    public const int CompositionLimit = 4;

    /// <summary>
    /// Skips the first CompositionLimit items and counts the rest, except those already listed as
    /// allergy matches. For example, with ids a..f and a match on f, skipping 4 leaves e and f, and
    /// f is shown, so the result is 1.
    /// </summary>
    public static int ExtraItems(
        IReadOnlyList<Data.ItemIdRef> itemIds,
        IReadOnlyList<ExpoAllergyMatch> matches)
    {
        var shown = matches.Select(m => m.ItemId).ToHashSet(StringComparer.Ordinal);
        return itemIds.Skip(CompositionLimit).Count(r => !shown.Contains(r.Id));
    }

    /// <summary>
    /// Uses the default case-sensitive comparer with no trimming, so IsAggregator("Glovo") is
    /// false, while ChannelOf trims and lowercases before matching the same names.
    /// </summary>
    public static readonly IReadOnlySet<string> AggregatorSources = new HashSet<string>
    {
        "glovo",
        "wolt",
        "yandexeda",
        "deliveroo",
    };

    public static readonly IReadOnlySet<string> HandoffStatuses =
        new HashSet<string>(StringComparer.Ordinal) { "ready", "awaiting_pickup" };

    public static bool IsAggregator(string? source) =>
        !string.IsNullOrWhiteSpace(source) && AggregatorSources.Contains(source);

    public static bool IsOwnDelivery(string? source, string orderType) =>
        !IsAggregator(source) && orderType == "delivery";

    /// <summary>
    /// Own (non-aggregator) delivery orders already set to delivering but with no courier pickup
    /// time stay in the Expo lane until the courier collects them.
    /// </summary>
    public static bool IsAwaitingCourierPickup(Data.OrderSummary order) =>
        IsOwnDelivery(order.Source, order.OrderType)
        && order.Status == "delivering"
        && string.IsNullOrWhiteSpace(order.CourierPickedUpAt);

    /// <summary>
    /// Precedence is: a known aggregator source, then any non-blank courier name as OwnCourier,
    /// then the KdsOrderChannel class. For example, source " Wolt " gives Wolt, and source null
    /// with a courier name gives OwnCourier.
    /// </summary>
    public static ExpoChannel ChannelOf(string? source, string? courierName, string? createdVia = null,
        string? channel = null, string? orderType = null)
    {
        switch (source?.Trim().ToLowerInvariant())
        {
            case "glovo":
                return ExpoChannel.Glovo;
            case "wolt":
                return ExpoChannel.Wolt;
            case "yandexeda":
                return ExpoChannel.YandexEda;
            case "deliveroo":
                return ExpoChannel.Deliveroo;
        }

        if (!string.IsNullOrWhiteSpace(courierName))
        {
            return ExpoChannel.OwnCourier;
        }

        return Kitchen.KdsOrderChannel.Of(source, createdVia, channel, orderType).Class switch
        {
            Kitchen.KdsOrderChannelClass.Web => ExpoChannel.Own,
            Kitchen.KdsOrderChannelClass.Kiosk => ExpoChannel.Kiosk,
            Kitchen.KdsOrderChannelClass.Qr => ExpoChannel.Qr,
            Kitchen.KdsOrderChannelClass.Phone => ExpoChannel.Phone,
            Kitchen.KdsOrderChannelClass.Aggregator => ExpoChannel.Marketplace,
            _ => ExpoChannel.None,
        };
    }

    /// <summary>
    /// Any other value, including "dine-in" or an unknown type, falls into Hall.
    /// </summary>
    public static ExpoGroup GroupOf(string orderType) => orderType switch
    {
        "pickup" => ExpoGroup.Pickup,
        "delivery" => ExpoGroup.Courier,
        _ => ExpoGroup.Hall,
    };

    /// <summary>The kitchen's ready rule (KitchenLogic.Aggregate) over the
    /// order detail's items.</summary>
    public static bool AllItemsReady(IReadOnlyList<Data.OrderItem> items) =>
        Kitchen.KitchenLogic.Aggregate(items) == Kitchen.KitchenAggregate.Ready;

    /// <summary>Lane membership for one order.</summary>
    public static bool IsExpoOrder(Data.OrderSummary order, bool detailAllReady,
        bool guestBeforeAcceptance = false)
    {
        // Handed-over orders never appear, whatever their status or readiness.
        if (order.HandedOver)
        {
            return false;
        }

        var status = order.Status;

        // Pickup and delivery orders in a handoff status join without checking item readiness.
        if (HandoffStatuses.Contains(status) && order.OrderType is "delivery" or "pickup")
        {
            return true;
        }

        if (IsAwaitingCourierPickup(order))
        {
            return true;
        }

        // Every other order must have all detail items ready per the kitchen aggregate.
        if (!detailAllReady)
        {
            return false;
        }

        // guestBeforeAcceptance is passed through to widen or narrow the open status set. Dine-in
        // orders in "ready" qualify only through this branch.
        return Kitchen.KitchenLogic.OpenOrderStatuses(guestBeforeAcceptance).Contains(status)
               || HandoffStatuses.Contains(status);
    }

    /// <summary>
    /// Detail is needed only for orders that are not handed over and sit in a handoff status.
    /// </summary>
    public static bool NeedsExpoDetail(Data.OrderSummary order) =>
        !order.HandedOver
        && HandoffStatuses.Contains(order.Status);

    /// <summary>Parses the courier ETA (ISO) to millis; null on garbage.</summary>
    public static long? EtaMs(string? courierEta) =>
        Kitchen.KitchenLogic.ParseIsoMillis(courierEta);

    /// <summary>
    /// Hall gives ServeItems, and own delivery gives StartDelivering. Pickup and aggregator courier
    /// orders give MarkHandedOver.
    /// </summary>
    public static ExpoHandoff HandoffActionFor(ExpoGroup group, string? source)
    {
        if (group == ExpoGroup.Hall)
        {
            return ExpoHandoff.ServeItems;
        }

        if (group == ExpoGroup.Courier && !IsAggregator(source))
        {
            return ExpoHandoff.StartDelivering;
        }

        return ExpoHandoff.MarkHandedOver;
    }

    /// <summary>Queue order: arrived first, then ETA ascending, then
    /// ReadyAt ascending (oldest waiting first).</summary>
    public static IReadOnlyList<ExpoEntry> SortQueue(IEnumerable<ExpoEntry> entries) =>
        entries.OrderBy(e => !e.CourierArrived)
            .ThenBy(e => e.CourierEtaMs ?? long.MaxValue)
            .ThenBy(e => e.ReadyAtMs ?? long.MaxValue)
            .ToList();

    /// <summary>Client-side lane narrowing. Total count still comes from
    /// <see cref="GroupCounts"/>.</summary>
    public static IReadOnlyList<ExpoEntry> FilterQueue(IReadOnlyList<ExpoEntry> entries, ExpoGroup? group) =>
        group is null ? entries : entries.Where(e => e.Group == group).ToList();

    /// <summary>
    /// Groups with no entries are absent from the dictionary, so callers must handle a missing key
    /// as zero.
    /// </summary>
    public static IReadOnlyDictionary<ExpoGroup, int> GroupCounts(IEnumerable<ExpoEntry> entries) =>
        entries.GroupBy(e => e.Group).ToDictionary(g => g.Key, g => g.Count());
}
