/*
 * Calls ExpoLogic's static rules and ExpoReturns directly, with no host. The cases cover the
 * delivery channel, the lane and handoff, which orders show on the pass, sorting, lane filters and
 * counts, and the plan and verdict for receiving a courier return. O and E build minimal orders
 * and entries, and Canon parses a returning order document into the form the return rules read.
 */
using System.Text.Json.Nodes;
using ValnoRen.Data;
using ValnoRen.Expo;
using static ValnoRen.Expo.ExpoLogic;

namespace ValnoRen.Tests;

/// <summary>The expo pass: which orders show, in which lane and order, how each is handed off, and courier returns.</summary>
public sealed class ExpoRulesTests
{
    /// <summary>
    /// Only the fields the rules read are set; OrderId is always "o".
    /// </summary>
    private static OrderSummary O(string status, string orderType, string? source = null, bool handedOver = false,
        string? pickedUpAt = null) =>
        new() { OrderId = "o", Status = status, OrderType = orderType, Source = source, HandedOver = handedOver, CourierPickedUpAt = pickedUpAt };

    /// <summary>
    /// Only the lane, courier arrival, courier ETA and ready time vary; the other fields are fixed.
    /// </summary>
    private static ExpoEntry E(string id, ExpoGroup group = ExpoGroup.Hall, bool arrived = false, long? eta = null, long? ready = null) =>
        new() { OrderId = id, LocationId = "L1", Domain = "d", HeaderNo = id, Group = group, CourierArrived = arrived, CourierEtaMs = eta, ReadyAtMs = ready };

    /// <summary>
    /// Order of precedence from the rows: source, then courier name, then the two channel fields. "
    /// Glovo " still maps to Glovo despite its spaces and capital, an unrecognised source is a
    /// marketplace, and a blank courier name counts as none.
    /// </summary>
    [Theory]
    [InlineData(" Glovo ", "Ann", null, null, ExpoChannel.Glovo)] // a known aggregator beats a courier name
    [InlineData(null, "Ann", null, null, ExpoChannel.OwnCourier)]
    [InlineData("phone", null, null, null, ExpoChannel.Phone)]
    [InlineData("ubereats", null, null, null, ExpoChannel.Marketplace)] // any other source is a marketplace
    [InlineData(null, null, "kiosk", null, ExpoChannel.Kiosk)]
    [InlineData(null, null, null, "embed", ExpoChannel.Own)]
    [InlineData(null, " ", null, null, ExpoChannel.None)]
    public void ChannelOf_AggregatorThenCourierThenOrderChannel(string? source, string? courier, string? via, string? channel, ExpoChannel expected) =>
        Assert.Equal(expected, ChannelOf(source, courier, via, channel));

    [Fact]
    public void Lane_AndHandoff_FollowOrderTypeAndWhoseCourier()
    {
        Assert.Equal(ExpoGroup.Pickup, GroupOf("pickup"));
        Assert.Equal(ExpoGroup.Courier, GroupOf("delivery"));
        Assert.Equal(ExpoGroup.Hall, GroupOf("dine-in"));
        // Hall orders are served item by item even with an aggregator source.
        Assert.Equal(ExpoHandoff.ServeItems, HandoffActionFor(ExpoGroup.Hall, "glovo"));
        // A courier order with no source (own courier) starts delivering; an aggregator's courier
        // is only marked handed over, like pickup.
        Assert.Equal(ExpoHandoff.StartDelivering, HandoffActionFor(ExpoGroup.Courier, null));
        Assert.Equal(ExpoHandoff.MarkHandedOver, HandoffActionFor(ExpoGroup.Courier, "wolt"));
        Assert.Equal(ExpoHandoff.MarkHandedOver, HandoffActionFor(ExpoGroup.Pickup, null));
    }

    [Fact]
    public void IsExpoOrder_HandoffStatusesShowToGoOrders_OthersNeedAllItemsReady()
    {
        // A handed-over pickup order is hidden even when the flag is true.
        Assert.False(IsExpoOrder(O("ready", "pickup", handedOver: true), true));
        Assert.True(IsExpoOrder(O("awaiting_pickup", "delivery"), false));
        // For dine-in orders the second argument decides: "ready" alone is not enough when it is
        // false.
        Assert.False(IsExpoOrder(O("ready", "dine-in"), false));
        Assert.True(IsExpoOrder(O("ready", "dine-in"), true));
        // A delivering order stays only until the own courier has a pickedUpAt, and never for an
        // aggregator source.
        Assert.True(IsExpoOrder(O("delivering", "delivery"), false)); // own courier has not picked it up yet
        Assert.False(IsExpoOrder(O("delivering", "delivery", pickedUpAt: "2025-03-01T12:00:00Z"), false));
        Assert.False(IsExpoOrder(O("delivering", "delivery", source: "glovo"), false));
        Assert.True(IsExpoOrder(O("in_progress", "dine-in"), true));
        // "paid" never shows; "placed" shows only with guestBeforeAcceptance.
        Assert.False(IsExpoOrder(O("paid", "dine-in"), true));
        Assert.False(IsExpoOrder(O("placed", "dine-in"), true));
        Assert.True(IsExpoOrder(O("placed", "dine-in"), true, guestBeforeAcceptance: true));
    }

    [Fact]
    public void SortQueue_ArrivedFirst_ThenEta_ThenLongestWaiting_UnknownsLast()
    {
        // Traced: "arrived" comes first despite ready 9. The two ETA-5 entries tie and the earlier
        // ready time (0) leads. "noEta" has only a ready time, and "none" has neither, so it comes
        // last.
        var sorted = SortQueue([E("eta5late", eta: 5, ready: 1), E("none"), E("noEta", ready: 2), E("eta5early", eta: 5, ready: 0),
            E("arrived", arrived: true, ready: 9)]);
        Assert.Equal(["arrived", "eta5early", "eta5late", "noEta", "none"], sorted.Select(e => e.OrderId));
    }

    [Fact]
    public void FilterAndCount_ByLane_EmptyLanesAbsent()
    {
        IReadOnlyList<ExpoEntry> all = [E("h1"), E("c1", ExpoGroup.Courier), E("h2")];
        // With no filter the same list instance comes back, not a copy.
        Assert.Same(all, FilterQueue(all, null));
        Assert.Equal(["h1", "h2"], FilterQueue(all, ExpoGroup.Hall).Select(e => e.OrderId));
        var counts = GroupCounts(all);
        Assert.Equal(2, counts[ExpoGroup.Hall]);
        Assert.Equal(1, counts[ExpoGroup.Courier]);
        // A lane with no entries has no key, not a zero count.
        Assert.False(counts.ContainsKey(ExpoGroup.Pickup));
    }

    /// <summary>
    /// blockHolder sets only courierLifecycle.holderSub; courier.sub stays "c1", so any other value
    /// leaves the two out of step.
    /// </summary>
    private static ExpoReturnCanon Canon(string blockHolder = "c1") => ExpoReturns.Canon(JsonNode.Parse($$"""
        { "status": "returning", "courier": { "sub": "c1", "takenAt": "t1", "pickedUpAt": "p1" },
          "courierLifecycle": { "holderSub": "{{blockHolder}}", "takenAt": "t1", "phase": "returning",
                                "return": { "id": "r1" }, "history": [] } }
        """)!.AsObject());

    /// <summary>
    /// The row's holder is "c1", and returnId is the last argument.
    /// </summary>
    private static ExpoReturnEntry Row(string? returnId = "r1") =>
        new("o", "L1", "d", "#1", "Bo", "c1", "closed", false, null, returnId);

    [Fact]
    public void PlanReceive_SendsOnlyForTheLiveReturnOfAnotherHolder()
    {
        // It sends when the row's return id matches the open return and the caller is not the
        // holder; the command carries the command id, holder, takenAt and return id.
        var send = Assert.IsType<ExpoReceivePlan.Send>(ExpoReturns.Plan(Row(), Canon(), "me", "cmd1"));
        Assert.Equal(new ExpoReceiveCommand("cmd1", "c1", "t1", "r1"), send.Cmd);
        // Refusals traced: the holder receiving their own return gives "self"; no document gives
        // "read"; a row naming return "r0" while "r1" is open gives "changed". So does a lifecycle
        // holder that differs from the courier.
        Assert.Equal(new ExpoReceivePlan.Refuse("self"), ExpoReturns.Plan(Row(), Canon(), "c1", "cmd1"));
        Assert.Equal(new ExpoReceivePlan.Refuse("read"), ExpoReturns.Plan(Row(), null!, "me", "cmd1"));
        Assert.Equal(new ExpoReceivePlan.Refuse("changed"), ExpoReturns.Plan(Row("r0"), Canon(), "me", "cmd1"));
        Assert.Equal(new ExpoReceivePlan.Refuse("changed"), ExpoReturns.Plan(Row(), Canon(blockHolder: "old"), "me", "cmd1"));
    }

    [Fact]
    public void ReceiveVerdict_ConfirmsOnlyOurOwnId_RejectsWhenTheReturnMovedOn()
    {
        var cmd = new ExpoReceiveCommand("cmd1", "c1", "t1", "r1");
        var canon = Canon();
        // A history entry lists the return id, holder, takenAt and the receive command's id.
        IReadOnlyList<string> H(string receiveId) => ["r1", "c1", "t1", receiveId];
        // An open return with empty history is still pending.
        Assert.IsType<ExpoReceiveVerdict.Pending>(ExpoReturns.Verdict(cmd, canon));
        Assert.IsType<ExpoReceiveVerdict.Confirmed>(ExpoReturns.Verdict(cmd, canon with { History = [H("cmd1")] }));
        // The return closed under another id means someone else received it.
        Assert.Equal(new ExpoReceiveVerdict.Rejected("no_open_return"), ExpoReturns.Verdict(cmd, canon with { History = [H("other")] }));
        // A changed courier or a delivery time overrides the history check.
        Assert.Equal(new ExpoReceiveVerdict.Rejected("stale_assignment"), ExpoReturns.Verdict(cmd, canon with { CourierSub = "c2" }));
        Assert.Equal(new ExpoReceiveVerdict.Rejected("order_closed"), ExpoReturns.Verdict(cmd, canon with { DeliveredAt = "d1" }));
        // In these two cases the refusal is the text after "courier_lifecycle_", or "write_failed"
        // when nothing follows it.
        Assert.Equal("not_holder", ExpoReturns.RefusalOf(false, "courier_lifecycle_not_holder"));
        Assert.Equal("write_failed", ExpoReturns.RefusalOf(false, "courier_lifecycle_"));
    }
}
