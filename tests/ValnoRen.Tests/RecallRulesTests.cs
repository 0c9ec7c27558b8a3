/*
 * Covers the recall list. Only ready orders can be called back, and the bump time is read from
 * line readyAt stamps or from fallback times. Merging keeps entries newest first, within 12 hours
 * and under a limit, and recall sends ready lines back to preparing. Times are epoch milliseconds
 * from a noon T0.
 */
using Garvora.Core.Json;
using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Tests;

/// <summary>Which orders can be called back, when they were bumped, and how the recall list stays bounded.</summary>
public sealed class RecallRulesTests
{
    private const long Min = 60_000, Hour = 60 * Min;
    private static readonly long T0 = DateTimeOffset.Parse("2025-03-01T12:00:00Z").ToUnixTimeMilliseconds();

    /// <summary>
    /// A line whose only field that matters here is readyAt.
    /// </summary>
    private static OrderItem Item(string? readyAt) => new() { ItemId = "i", ReadyAt = readyAt };

    private static RecallEntry E(string id, long bumpedAt, string header = "#1") => new(id, "L1", header, null, bumpedAt);

    [Fact]
    public void OnlyReadyOrdersAreRecallable()
    {
        Assert.True(Recall.IsRecallableOrderStatus("ready"));
        Assert.False(Recall.IsRecallableOrderStatus("in_progress"));
        Assert.False(Recall.IsRecallableOrderStatus("paid"));
    }

    [Fact]
    public void BumpedAt_LatestReadyAt_ElseFirstValidFallback_ElseZero()
    {
        // The latest valid readyAt wins (12:03). An unparsable readyAt falls through to the
        // fallbacks, where the blank one is skipped and the first valid one (12:05) is used.
        // Nothing valid gives 0.
        Assert.Equal(T0 + 3 * Min, Recall.BumpedAt([Item("2025-03-01T12:03:00Z"), Item("2025-03-01T12:01:00Z"), Item(null)]));
        Assert.Equal(T0 + 5 * Min, Recall.BumpedAt([Item("bad")], "", "2025-03-01T12:05:00Z", "2025-03-01T12:09:00Z"));
        Assert.Equal(0, Recall.BumpedAt([Item(null)]));
    }

    [Fact]
    public void Merge_LaterRecordWins_NewestFirst_DropsExpiredAndUnstamped_BoundsToLimit()
    {
        // An entry exactly 12 hours old survives, while one 13 hours old is dropped.
        IReadOnlyList<RecallEntry> earlier = [E("expired", T0 - 13 * Hour), E("a", T0 - 10 * Min), E("b", T0 - 20 * Min), E("edge", T0 - 12 * Hour)];
        IReadOnlyList<RecallEntry> later = [E("a", T0 - Min, "#2"), E("unstamped", 0)];
        // Order a appears in both lists, and the later copy with header #2 and a newer time
        // replaces the earlier one. A zero bump time is discarded.
        var merged = Recall.Merge(earlier, later, T0);
        Assert.Equal(["a", "b", "edge"], merged.Select(e => e.OrderId));
        Assert.Equal("#2", merged[0].HeaderNo);
        Assert.Equal(["a", "b"], Recall.Merge(earlier, later, T0, limit: 2).Select(e => e.OrderId));
    }

    [Fact]
    public void RecallTransitions_SendOnlyReadyLinesBackToPreparing_KeyedByIdOrPosition()
    {
        var order = GarvoraJson.Deserialize<OrderFile>("""
            { "orderId": "o", "locationId": "L1", "createdAt": "2025-03-01T12:00:00Z",
              "items": [ { "lineId": "a", "itemId": "x", "workflowStatus": "ready" },
                         { "lineId": "b", "itemId": "y", "workflowStatus": "preparing" },
                         { "itemId": "z", "workflowStatus": "ready" } ] }
            """);
        var t = KitchenLogic.RecallTransitions(order);
        // Only ready lines a and z move, and preparing b stays. Line z has no lineId, so it is
        // keyed by position as idx-2.
        Assert.Equal([("a", 0), ("idx-2", 2)], t.Select(x => (x.Line.Key, x.Line.Index)));
        Assert.All(t, x => Assert.Equal("preparing", x.Target));
    }
}
