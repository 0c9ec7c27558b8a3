using System.Text.Json.Nodes;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Strings;

namespace ValnoRen.Tests;

/// <summary>The expo jobs, each from the call its control makes (ExpoView / ExpoCards) to the board's state and the stored documents.</summary>
[Collection("host")]
public sealed class ExpoJobTests
{
    [Fact]
    public Task ExpoQueue_HoldsTheReadyOrdersByGroup_TheChipsFilterIt_AndTheReturnsRowShowsACourierReturn() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            Put(h, "h1", "ready", "dine-in");
            Put(h, "p1", "ready", "pickup");
            Put(h, "d1", "ready", "delivery", e => e["courierName"] = "Ivan");
            Put(h, "k1", "in_progress", "dine-in", state: "preparing");
            PutReturn(h, "r1");
        });
        await h.Until(ui => ui.Tickets.Count > 0);
        Assert.Empty(h.Ui.ExpoQueue);   // the kitchen screen holds no expo queue

        h.Board.SetMode(KdsMode.Expo);
        var ui = await h.Until(ui => ui.ExpoQueue.Count == 3 && ui.ExpoReturns.Count == 1);
        Assert.Equal(["d1", "h1", "p1"], ui.ExpoQueue.Select(e => e.OrderId).Order());
        var byId = ui.ExpoQueue.ToDictionary(e => e.OrderId);
        Assert.Equal((ExpoGroup.Hall, ExpoHandoff.ServeItems), (byId["h1"].Group, byId["h1"].Handoff));
        Assert.Equal((ExpoGroup.Pickup, ExpoHandoff.MarkHandedOver), (byId["p1"].Group, byId["p1"].Handoff));
        Assert.Equal((ExpoGroup.Courier, ExpoHandoff.StartDelivering, ExpoChannel.OwnCourier), (byId["d1"].Group, byId["d1"].Handoff, byId["d1"].Channel));
        var ret = Assert.Single(ui.ExpoReturns);
        Assert.Equal(("r1", "courier-7", "ret1", "Ivan"), (ret.OrderId, ret.HolderSub, ret.ReturnId, ret.CourierName));

        h.Board.SetExpoFilter(ExpoGroup.Pickup);   // the "expo-filter-pickup" chip
        ui = h.Ui;
        Assert.Equal("p1", Assert.Single(ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter)).OrderId);
        Assert.Equal(1, ExpoLogic.GroupCounts(ui.ExpoQueue)[ExpoGroup.Courier]);
        h.Board.SetExpoFilter(null);               // "expo-filter-all"
        Assert.Equal(3, ExpoLogic.FilterQueue(h.Ui.ExpoQueue, h.Ui.ExpoFilter).Count);
    });

    [Fact]
    public Task HandOff_ByChannel_IsAppliedToTheStoredOrders_AndTheOrdersLeaveTheQueue() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            Put(h, "h1", "ready", "dine-in");
            Put(h, "p1", "ready", "pickup");
            Put(h, "d1", "ready", "delivery", e => e["courierName"] = "Ivan");
        });
        h.Board.SetMode(KdsMode.Expo);
        var queue = (await h.Until(ui => ui.ExpoQueue.Count == 3 && ui.ExpoQueue.All(e => e.DetailLoaded))).ExpoQueue;
        foreach (var e in queue) h.Board.HandOff(e);   // "expo-handoff-{id}"
        Assert.Empty(h.Ui.ExpoQueue);

        await h.Until(ui => ui.Toast == KdsStrings.HandedOverToast && Drained(h) && Entry(h, "d1")["status"]?.ToString() == "delivering"
            && Entry(h, "p1")["handedOver"]?.GetValue<bool>() == true && Line(h, "h1") == "served");
        var d1 = h.ReadOrder("d1");
        Assert.Equal("delivering", (string?)d1["status"]);
        Assert.NotNull(d1["courier"]?["pickedUpAt"]);
        Assert.Equal((string?)d1["courier"]!["pickedUpAt"], (string?)Entry(h, "d1")["courierPickedUpAt"]);
        Assert.True((bool?)h.ReadOrder("p1")["handedOver"]);

        var synced = h.Ui.LastSyncAt;
        h.Board.RefreshOrders();
        await h.Until(ui => ui.LastSyncAt != synced);
        Assert.Empty(h.Ui.ExpoQueue);
    });

    [Fact]
    public Task ReturnToKitchen_PutsTheReadyLinesBackToPreparing_AndTheTicketBackOnTheLine() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => Put(h, "h1", "ready", "dine-in"));
        h.Board.SetMode(KdsMode.Expo);
        var entry = Assert.Single((await h.Until(ui => ui.ExpoQueue.Count == 1 && ui.ExpoQueue[0].DetailLoaded)).ExpoQueue);
        h.Board.ReturnToKitchen(entry);   // "expo-return-{id}" → confirm "expo-return-confirm"
        Assert.Empty(h.Ui.ExpoQueue);

        await h.Until(_ => Drained(h) && Line(h, "h1") == "preparing");
        Assert.Equal("in_progress", (string?)h.ReadOrder("h1")["status"]);
        Assert.Equal("in_progress", (string?)Entry(h, "h1")["status"]);
        h.Board.RefreshOrders();   // the next poll
        await h.Until(ui => ui.Tickets.Any(t => t.OrderId == "h1" && t.Items[0].State == KitchenState.Preparing) && ui.UnconfirmedOrderIds.Count == 0);

        // The same card once more (the board now holds the stored order): nothing of it is ready, so nothing is sent.
        var stamp = (string?)h.ReadOrder("h1")["updatedAt"];
        h.Board.ReturnToKitchen(entry);
        await Task.Yield();
        Assert.True(Drained(h));
        Assert.Equal(stamp, (string?)h.ReadOrder("h1")["updatedAt"]);
        Assert.Null(h.Ui.Toast);
        Assert.Empty(h.Ui.ExpoQueue);
    });

    [Fact]
    public Task ReceiveReturn_GoesThroughTheJournal_AndIsConfirmedByTheReturnInTheStoredOrder() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => PutReturn(h, "r1"));
        h.Board.SetMode(KdsMode.Expo);
        var row = Assert.Single((await h.Until(ui => ui.ExpoReturns.Count == 1)).ExpoReturns);
        h.Board.RecheckReturn(row);   // nothing to recheck yet
        h.Board.DismissReturn(row);   // nothing to dismiss yet
        Assert.Empty(h.Ui.ExpoReceive);

        h.Board.ReceiveReturn(row);   // "expo-receive-return-{id}" → confirm "expo-receive-confirm"
        await h.Until(ui => ui.ExpoReceive.GetValueOrDefault("r1")?.Phase == ExpoReceivePhase.Waiting);
        Assert.True(Drained(h));   // the journal delivered the command ...
        var lifecycle = h.ReadOrder("r1")["courierLifecycle"]!.AsObject();
        Assert.Null(lifecycle["return"]);   // ... and the stored order closed the return into its history
        var closed = Assert.Single(lifecycle["history"]!.AsArray())!;
        Assert.Equal(("ret1", "courier-7"), ((string?)closed["id"], (string?)closed["holderSub"]));
        Assert.False(Entry(h, "r1").ContainsKey("courierCustody"));

        h.Board.DismissReturn(row);   // a command in flight stays
        h.Board.ReceiveReturn(row);   // the return is no longer open: refused with the stale text, nothing sent
        await h.Until(ui => ui.Toast == KdsStrings.LifecycleDialogStale);
        Assert.Equal(ExpoReceivePhase.Waiting, h.Ui.ExpoReceive["r1"].Phase);

        // The first confirmation read (5 s after the send) finds our receive in the history.
        await h.Until(ui => ui.ExpoReceive.Count == 0 && ui.ExpoReturns.Count == 0, 10_000);
        Assert.Single(h.ReadOrder("r1")["courierLifecycle"]!["history"]!.AsArray());
    });

    [Fact]
    public Task ExpoArrival_FlashesAnOrderThatBecomesReady_NotOneAlreadyOnThePassWhenExpoOpens() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync();
        h.Board.SetMode(KdsMode.Expo);   // an empty pass after the first sync: the alert is armed

        Put(h, "h1", "ready", "dine-in");   // the kitchen bumped h1
        h.Board.RefreshOrders();           // the next poll
        var ui = await h.Until(ui => ui.ExpoQueue.Count == 1);
        Assert.Equal(["h1"], ui.FlashIds);   // the flash; the beep (KitchenSound) has no sound device here

        h.Board.SetMode(KdsMode.Kitchen);
        h.Board.SetMode(KdsMode.Expo);   // opening expo again announces nothing already on the pass
        await h.Until(ui => ui.ExpoQueue.Count == 1);
        h.Board.RefreshOrders();
        var synced = h.Ui.LastSyncAt;
        await h.Until(ui => ui.LastSyncAt != synced);
        Assert.Empty(h.Ui.FlashIds);
    });

    // ── helpers ─────────────────────────────────────────────────────────────

    private static bool Drained(KdsHostHarness h) => h.Host.Sync.Journal!.Status() is { Pending: 0, Rejected: 0, Quarantined: 0 };

    /// <summary>The order's entry in the stored orders list.</summary>
    private static JsonObject Entry(KdsHostHarness h, string id) => h.ReadData("orders.user.json")[id]!.AsObject();

    /// <summary>The stored workflow status of the order's one line.</summary>
    private static string? Line(KdsHostHarness h, string id) => (string?)h.ReadOrder(id)["items"]![0]!["workflowStatus"];

    private static string Iso(int minutesAgo) => DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToString("O");

    /// <summary>One order of one line, of the given type, in the list and as a document.</summary>
    private static void Put(KdsHostHarness h, string id, string status, string type, Action<JsonObject>? list = null,
        Action<JsonObject>? doc = null, string state = "ready")
    {
        h.PutOrder(id, status, d => { d["orderType"] = type; doc?.Invoke(d); }, ("l1", "Dish " + id, state));
        var all = h.ReadData("orders.user.json");
        var e = all[id]!.AsObject();
        e["orderType"] = type;
        list?.Invoke(e);
        h.PutData("orders.user.json", all);
    }

    /// <summary>A delivery order a courier brings back: the list's custody and the document's courier lifecycle.</summary>
    private static void PutReturn(KdsHostHarness h, string id)
    {
        string taken = Iso(30), picked = Iso(25);
        Put(h, id, "returning", "delivery",
            e => e["courierCustody"] = new JsonObject
            {
                ["state"] = "returning", ["holderSub"] = "courier-7", ["holderName"] = "Ivan", ["pickedUpAt"] = picked,
                ["since"] = Iso(5), ["returnId"] = "ret1", ["reason"] = "customer_absent",
            },
            d =>
            {
                d["courier"] = new JsonObject { ["sub"] = "courier-7", ["name"] = "Ivan", ["takenAt"] = taken, ["pickedUpAt"] = picked };
                d["courierLifecycle"] = new JsonObject
                {
                    ["holderSub"] = "courier-7", ["takenAt"] = taken, ["phase"] = "returning",
                    ["return"] = new JsonObject { ["id"] = "ret1", ["reason"] = "customer_absent" }, ["history"] = new JsonArray(),
                };
            });
    }
}
