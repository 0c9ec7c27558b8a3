/*
 * Runs each kitchen board job against a whole host on a temporary data folder. Every test seeds
 * the account's documents and order files through the harness before the host starts, waits with
 * Until for the board to finish loading, calls the board method a rail control calls, and then
 * checks both the in-memory KdsUi and the order JSON on disk. Writes land asynchronously, so
 * stored values are polled rather than read once. The helpers at the end build order edits
 * (Placed, Hold), look up tickets and lines, and read stored workflow states. ReReadAsync waits
 * out the first canon check before refreshing, so a re-read shows what stayed stored.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Json;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Tests;

/// <summary>
/// Kitchen board jobs, each driven through the board method its control on the rail calls
/// (KitchenView / TicketCardView), checked on the board state and on the stored order documents.
/// </summary>
[Collection("host")]
public sealed class KitchenJobTests
{
    /// <summary>
    /// The placed times are chosen around warnMin 3 and lateMin 8: ages of 1, 5 and 12 minutes fall
    /// below the warning, between the warning and late, and past late.
    /// </summary>
    [Fact]
    public Task Rail_ShowsOpenOrdersInTheSavedSortOrder_WithUrgencyBannerPrepBandAndToast() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            // Sort order and thresholds sit under "appearance" in the kitchen settings document,
            // which is where the board's Appearance is read from.
            h.PutData("kds-settings.json", new JsonObject { ["appearance"] = new JsonObject { ["sortOrder"] = "newest", ["warnMin"] = 3, ["lateMin"] = 8 } });
            // The menu item, its component list and the product with kdsCounter set together give
            // the pizza a prep counter entry.
            h.PutData("menu-items.json", JsonNode.Parse("""{"menu-items":{"item-p":{"id":"item-p","type":"item","name":"Pizza"}}}""")!);
            h.PutData("menu-items/item-p.menu-item.json", new JsonObject { ["components"] = new JsonArray(new JsonObject { ["productId"] = "dough", ["quantity"] = 0.25 }) });
            h.PutData("inventory/products.json", JsonNode.Parse("""{"products":{"dough":{"name":"Dough","unit":"kg","kdsCounter":true}}}""")!);
            // The Placed edit goes to the order document only, because PutOrder runs its edit on
            // the document; the list entry keeps its one-minute-old stamps.
            h.PutOrder("late", "in_progress", Placed(12), ("p", "Pizza", "preparing"));
            h.PutOrder("warn", "new", Placed(5), ("s", "Soup", "queued"));
            h.PutOrder("fresh", "new", Placed(1), ("t", "Tea", "queued"));
        });
        // Settings, tickets, each ticket's fetch and the prep counters arrive separately, so all
        // four are awaited before anything is asserted.
        var ui = await h.Until(ui => ui.Appearance.SortOrder == KdsSortOrder.Newest && ui.Tickets.Count == 3
            && ui.Tickets.All(t => !t.Loading) && ui.PrepCounters.Count > 0);
        // Time is read after loading so that every urgency below is measured from the same
        // instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Newest first puts fresh (1 min), then warn (5 min), then late (12 min).
        var rail = KitchenLogic.SortTicketsForDisplay(ui.Tickets, ui.Appearance.SortOrder);
        Assert.Equal(["fresh", "warn", "late"], rail.Select(t => t.OrderId));
        var (warn, late) = (KitchenLogic.EffectiveWarnMin(ui.Settings, ui.Appearance), KitchenLogic.EffectiveLateMin(ui.Settings, ui.Appearance));
        Assert.Equal([Urgency.Fresh, Urgency.Warn, Urgency.Late], rail.Select(t => KitchenLogic.TicketUrgency(now, t, warn, late)));
        // The banner has nothing to say: fresh cloud data, no error.
        Assert.Null(ui.Error);
        Assert.Equal(KdsFeedSource.Cloud, ui.Source);
        // Staleness is judged against a threshold that depends on whether the feed is live.
        Assert.False(LineFlags.IsDataStale(now, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed)));
        // Prep band: a quarter of dough for the pizza being cooked.
        var prep = Assert.Single(ui.PrepCounters);
        // 0.25 is one pizza of quantity 1 times the 0.25 dough in its component.
        Assert.Equal(("Dough", 0.25), (prep.Name, prep.Qty));

        // A waiter's note arriving on an order shows as the toast.
        h.EditOrder("warn", d => d["kitchenMsgs"] = new JsonObject { ["m1"] = new JsonObject { ["text"] = "No onions", ["at"] = DateTimeOffset.UtcNow.ToString("O") } });
        // EditOrder only writes files; RefreshOrders makes the board read them, and the newer
        // updatedAt stamp is what tells it the order changed.
        h.Board.RefreshOrders();
        // The toast numbers the order #2 because PutOrder numbers by list size: "late" is written
        // first as 1, "warn" second as 2.
        await h.Until(ui => ui.Toast == "💬 #2: No onions");
    });

    [Fact]
    public Task TapLine_AdvancesItsState_SentAsOrderUpdate_AndKeptAfterTheReRead() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
            h.PutOrder("o1", "new", ("l1", "Steak", "queued"), ("l2", "Fries", "preparing"), ("l3", "Salad", "cancelled")));
        var t = await Loaded(h, "o1");
        // A cancelled line has no next state: its tap sends nothing.
        h.Board.AdvanceItem(t, Line(t, "l3"));
        h.Board.AdvanceItem(t, Line(t, "l1"));
        // The board shows the new state at once, before the write lands, which is why the stored
        // file is polled further down.
        Assert.Equal(KitchenState.Preparing, Line(Ticket(h.Ui, "o1"), "l1").State);
        // The ticket is looked up again for each tap so the call gets the board's current ticket
        // rather than the one taken before the first tap.
        h.Board.AdvanceItem(Ticket(h.Ui, "o1"), Line(Ticket(h.Ui, "o1"), "l2"));
        Assert.Equal(KitchenState.Ready, Line(Ticket(h.Ui, "o1"), "l2").State);
        await h.Until(_ => Stored(h, "o1", "l1") == "preparing" && Stored(h, "o1", "l2") == "ready");
        Assert.Equal("cancelled", Stored(h, "o1", "l3"));
        // Starting a line also moves the order's status from new to in_progress.
        Assert.Equal("in_progress", (string?)h.ReadOrder("o1")["status"]);

        var after = await ReReadAsync(h);
        // All three states survive the re-read, so nothing the taps wrote was rolled back.
        Assert.Equal([KitchenState.Preparing, KitchenState.Ready, KitchenState.Cancelled], Ticket(after, "o1").Items.Select(i => i.State));
        Assert.Null(after.Toast);
    });

    [Fact]
    public Task StartAll_PutsEveryQueuedLineThatIsNotHeldIntoPreparing() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            // Hold marks l3 as held in course 2, so StartAll must skip it even though it is
            // queued.
            h.PutOrder("o1", "new", Hold("l3"), ("l1", "Steak", "queued"), ("l2", "Fries", "queued"), ("l3", "Cake", "queued"));
            h.PutOrder("o2", "new", Hold("l1"), ("l1", "Pie", "queued"));
        });
        await h.Until(ui => ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading));
        // Only a held line waits here: there is nothing to start.
        h.Board.StartAll(Ticket(h.Ui, "o2"));
        // Only l1 and l2 start; held l3 stays queued on the board and on disk.
        h.Board.StartAll(Ticket(h.Ui, "o1"));
        Assert.Equal([KitchenState.Preparing, KitchenState.Preparing, KitchenState.Queued], Ticket(h.Ui, "o1").Items.Select(i => i.State));
        await h.Until(_ => Stored(h, "o1", "l1") == "preparing" && Stored(h, "o1", "l2") == "preparing");
        Assert.Equal(("queued", "queued"), (Stored(h, "o1", "l3"), Stored(h, "o2", "l1")));
        // o2's status stays new because none of its lines started.
        Assert.Equal(("in_progress", "new"), ((string?)h.ReadOrder("o1")["status"], (string?)h.ReadOrder("o2")["status"]));
    });

    [Fact]
    public Task Bump_AsksTheConfirmTheSettingsWant_AndUndoWithinItsWindowBringsTheTicketBack() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            h.PutData("kds-settings.json", new JsonObject { ["appearance"] = new JsonObject { ["bumpRequiresConfirm"] = true } });
            h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing"), ("l2", "Fries", "queued"));
            // kitchenPinned is set on the order document, which is what the board reads as Pinned.
            h.PutOrder("pin", "in_progress", d => d["kitchenPinned"] = true, ("l1", "Pie", "preparing"));
        });
        var ui = await h.Until(ui => ui.Appearance.BumpRequiresConfirm && ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading));
        // A pinned ticket is not bumped.
        h.Board.BumpTicket(Ticket(ui, "pin"));
        // The bumped ticket leaves the rail at once, while the pinned one stays.
        h.Board.BumpTicket(Ticket(ui, "o1"));
        Assert.Equal(["pin"], h.Ui.Tickets.Select(t => t.OrderId));
        Assert.Equal("o1", h.Ui.BumpUndo?.OrderId);
        // Bump stores every line as ready, the queued fries included.
        await h.Until(_ => Stored(h, "o1", "l1") == "ready" && Stored(h, "o1", "l2") == "ready");
        Assert.Equal(("ready", "preparing"), ((string?)h.ReadOrder("o1")["status"], Stored(h, "pin", "l1")));

        // Undo once the bump's first canon check has run (an undo before it reads as someone else's change): the re-read
        // keeps the ticket bumped, in recall, and the undo window (8 s) is still open.
        var after = await ReReadAsync(h);
        Assert.Equal(["pin"], after.Tickets.Select(t => t.OrderId));
        Assert.Equal("o1", Assert.Single(after.Recall).OrderId);
        Assert.Null(after.Toast);
        Assert.NotNull(h.Ui.BumpUndo);
        // UndoBump clears the undo offer at once, before its write lands.
        h.Board.UndoBump();
        Assert.Null(h.Ui.BumpUndo);
        // Both lines come back as preparing, even l2, which was queued before the bump.
        await h.Until(_ => Stored(h, "o1", "l1") == "preparing" && Stored(h, "o1", "l2") == "preparing");
        await h.Until(ui => ui.Tickets.Any(t => t.OrderId == "o1"));
        Assert.Equal("in_progress", (string?)h.ReadOrder("o1")["status"]);
    });

    [Fact]
    public Task Retry_AfterALoadError_LoadsTheTickets() => KdsHostHarness.OnUiThread(async () =>
    {
        // An array in place of the orders-list object makes the first load end in an error.
        await using var h = await KdsHostHarness.StartAsync(h => WriteList(h, "[]"));
        // StartAsync has already waited for loading to end, so the error is in place here.
        Assert.NotNull(h.Ui.Error);
        Assert.Empty(h.Ui.Tickets);
        // Retrying before anything is mended just shows the error again.
        h.Board.RetryLoad();
        // RetryLoad sets loading and clears the error straight away; the new error arrives only
        // when the load ends.
        Assert.True(h.Ui.Loading);
        Assert.Null(h.Ui.Error);
        await h.Until(ui => !ui.Loading && ui.Error is not null);

        // The list must be an object again before PutOrder, because PutOrder reads an existing
        // list as an object to add to it.
        WriteList(h, "{}");
        h.PutOrder("o1", "new", ("l1", "Soup", "queued"));
        h.Board.RetryLoad();
        var ui = await h.Until(ui => !ui.Loading && ui.Tickets.Count == 1);
        Assert.Null(ui.Error);
    });

    [Fact]
    public Task TicketMenu_RushPinPriorityReprint_AreStoredSoTheCanonCheckConfirmsThem() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            // The double-dollar raw string keeps single braces as JSON and interpolates Loc with
            // double braces; a printer of source kds at this location fills KdsPrinterLocations.
            h.PutData("kds-settings.json", JsonNode.Parse($$"""{"stationPrinters":[{"stationId":"p1","source":"kds","locationId":"{{KdsHostHarness.Loc}}"}]}""")!);
            h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing"));
            h.PutOrder("held", "new", Hold("l1"), ("l1", "Cake", "queued"));
        });
        await h.Until(ui => ui.KdsPrinterLocations.Count > 0 && ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading));
        // Nothing but held lines: a reprint has nothing to print.
        h.Board.TicketAction(Ticket(h.Ui, "held"), KdsTicketAction.Reprint);
        Assert.Equal(KdsHost.Texts().ReprintNothing, h.Ui.Toast);

        // Each action is sent once, ending with rush and pin on, priority 1 and a reprint
        // requested.
        foreach (var action in KdsTicketActions.All) h.Board.TicketAction(Ticket(h.Ui, "o1"), action);
        var t = Ticket(h.Ui, "o1");
        Assert.Equal((true, true, 1, true), (t.Rush, t.Pinned, t.Priority, t.ReprintAtMs is not null));
        // The expected patch mirrors what the four actions sent, so FlagsConfirmed can compare it
        // with the stored document.
        var sent = new KdsFlagPatch(true, 1, true, new KitchenReprintRef { N = 1 });
        await h.Until(_ => KdsTicketActions.FlagsConfirmed(sent, StoredFile(h, "o1")));
        // The refused reprint wrote nothing to the held order.
        Assert.Null(h.ReadOrder("held")["kitchenReprint"]);

        var after = Ticket(await ReReadAsync(h), "o1");
        Assert.Equal((true, true, 1, true), (after.Rush, after.Pinned, after.Priority, after.ReprintAtMs is not null));
        Assert.NotEqual(KdsHost.Texts().SaveNotConfirmed, h.Ui.Toast);
    });

    [Fact]
    public Task FireHeldCourse_ReleasesItsLinesInTheStoredOrder() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
            h.PutOrder("o1", "in_progress", Hold("l2", "l3"), ("l1", "Soup", "preparing"), ("l2", "Steak", "queued"), ("l3", "Fries", "queued")));
        var t = await Loaded(h, "o1");
        Assert.Equal([false, true, true], t.Items.Select(i => i.Held));
        // Course 3 holds nothing: firing it sends nothing.
        h.Board.FireCourse(t, 3);
        // Firing course 2 releases both held lines on the board at once.
        h.Board.FireCourse(t, 2);
        Assert.All(Ticket(h.Ui, "o1").Items, i => Assert.False(i.Held));
        await h.Until(_ => KdsTicketActions.FireConfirmed(2, StoredFile(h, "o1")));
        // Firing changes only the hold: l2 and l3 keep their queued workflow status.
        Assert.Equal(["preparing", "queued", "queued"], h.ReadOrder("o1")["items"]!.AsArray().Select(i => (string?)i!["workflowStatus"]));

        var after = Ticket(await ReReadAsync(h), "o1");
        Assert.All(after.Items, i => Assert.False(i.Held));
        Assert.Null(h.Ui.Toast);
    });

    // ---- helpers ----

    private static Action<JsonObject> Placed(int minutesAgo) => d =>
    {
        // Both placedAt and createdAt get the same past time, so the ticket's age comes out the
        // same whichever one is read.
        var at = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToString("O");
        (d["placedAt"], d["createdAt"]) = (at, at);
    };

    /// <summary>Holds the named lines back as course 2.</summary>
    private static Action<JsonObject> Hold(params string[] lines) => d =>
    {
        // Lines are matched by lineId; OfType skips any entry of items that is not an object.
        foreach (var l in d["items"]!.AsArray().OfType<JsonObject>().Where(l => lines.Contains((string?)l["lineId"])))
            (l["held"], l["course"]) = (true, 2);
    };

    /// <summary>
    /// Single throws when the order is missing or listed twice, which fails the test.
    /// </summary>
    private static Ticket Ticket(KdsUi ui, string id) => ui.Tickets.Single(t => t.OrderId == id);

    private static TicketItem Line(Ticket t, string lineId) => t.Items.Single(i => i.LineId == lineId);

    /// <summary>
    /// Waits until this order's own fetch has finished, not just until it appears.
    /// </summary>
    private static async Task<Ticket> Loaded(KdsHostHarness h, string id) =>
        Ticket(await h.Until(ui => ui.Tickets.Any(t => t.OrderId == id && !t.Loading)), id);

    private static string? Stored(KdsHostHarness h, string id, string lineId) =>
        (string?)h.ReadOrder(id)["items"]!.AsArray().Single(i => (string?)i!["lineId"] == lineId)!["workflowStatus"];

    /// <summary>
    /// Reads the stored order as the typed OrderFile the confirm checks take.
    /// </summary>
    private static OrderFile StoredFile(KdsHostHarness h, string id) => GarvoraJson.Deserialize<OrderFile>(h.ReadOrder(id).ToJsonString());

    /// <summary>
    /// Writes raw text so the list can hold JSON of the wrong shape.
    /// </summary>
    private static void WriteList(KdsHostHarness h, string text) =>
        File.WriteAllText(Path.Combine(h.Root, "data", "users", KdsHostHarness.Email, "orders.user.json"), text);

    /// <summary>
    /// Lets the first canon check of the writes run (it would roll back what it does not find stored),
    /// then has the board read the orders again from the data folder.
    /// </summary>
    private static async Task<KdsUi> ReReadAsync(KdsHostHarness h)
    {
        // The extra 500 ms is margin past the first canon check's delay.
        await Task.Delay((int)CanonConfirm.DefaultDelaysMs[0] + 500);
        // LastSyncAt is captured so the wait below needs a sync newer than this one.
        var synced = h.Ui.LastSyncAt;
        h.Board.RefreshOrders();
        return await h.Until(ui => ui.LastSyncAt > synced && ui.Tickets.All(t => !t.Loading));
    }
}
