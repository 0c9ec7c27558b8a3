/*
 * Starts KdsHostHarness on a dedicated UI thread with a two-group menu and three orders, then
 * drives KdsVoiceHandler with VoiceCommand values and checks the board's Ui, the spoken text, the
 * stored order documents and the sync engine's journal. Other tests build OrderActionsRepository
 * over a recording sink and compare the order.update bodies it sends. The overlay tests put rows
 * straight into the journal to watch pending changes laid over ticket lines until they are stored
 * or refused. Because board effects arrive asynchronously, the Until and Delivered helpers poll
 * for them.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Sync;
using Garvora.Voice;
using ValnoRen.Board;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Voice;

namespace ValnoRen.Tests;

/// <summary>
/// Voice intents on the host's board (<see cref="KdsHostHarness"/>, over the data folder), the
/// <c>order.update</c> bodies the board sends, and pending journal rows laid over ticket lines.
/// </summary>
[Collection("host")]
public sealed class BoardVoiceTests : IAsyncLifetime
{
    /// <summary>
    /// Loc and Domain match the harness, so hand-written documents and journal rows address the
    /// same location and domain as the host.
    /// </summary>
    private const string Loc = KdsHostHarness.Loc, Domain = KdsHostHarness.Domain;
    /// <summary>
    /// Taken once per test instance, so every Iso timestamp counts back from the same moment and
    /// "40 minutes ago" stays stable across the setup.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Every board and voice call goes through _window.Run, so the board is always touched from the
    /// one thread the harness started on.
    /// </summary>
    private readonly KdsHostHarness.UiThread _window = new();
    /// <summary>
    /// Filled by the speak callback given to the handler, in the order the announcements are made.
    /// </summary>
    private readonly List<string> _spoken = [];
    /// <summary>
    /// Set in InitializeAsync; xUnit calls it before each test.
    /// </summary>
    private KdsHostHarness _h = null!;
    private KdsVoiceHandler _voice = null!;

    private KdsUi Ui => _h.Ui;

    /// <summary>
    /// Assumes the host started sync, so the engine is present.
    /// </summary>
    private SyncEngine Engine => _h.Host.Sync.Engine!;

    public async Task InitializeAsync()
    {
        // The setup callback writes the data files before the host reads them.
        _h = await _window.Run(() => KdsHostHarness.StartAsync(h =>
        {
            // The two groups give the two stations awaited below; each item's categoryId names its
            // group.
            h.PutData("menu-items.json", JsonNode.Parse("""
                {"menu-items":{
                  "grill":{"id":"grill","type":"group","name":"Grill","sortOrder":1},
                  "cold":{"id":"cold","type":"group","name":"Cold bar","sortOrder":2},
                  "burger":{"id":"burger","type":"item","name":"Burger","categoryId":"grill"},
                  "fries":{"id":"fries","type":"item","name":"Fries","categoryId":"grill"},
                  "salad":{"id":"salad","type":"item","name":"Green salad","categoryId":"cold"},
                  "lemonade":{"id":"lemonade","type":"item","name":"Lemonade","categoryId":"cold"}}}
                """)!);
            // #12 waits 40 min (late), #14 came in 2 min ago, #9 was bumped 5 min ago.
            h.PutData("orders.user.json", JsonNode.Parse($$$"""
                {"ord-a":{"locationId":"{{{Loc}}}","orderNumber":12,"status":"in_progress","itemIds":[{"id":"burger","qty":2},{"id":"salad"},{"id":"fries","s":"cancelled"}],"updatedAt":"{{{Iso(40)}}}"},
                 "ord-b":{"locationId":"{{{Loc}}}","orderNumber":14,"status":"new","itemIds":[{"id":"burger"},{"id":"lemonade"}],"updatedAt":"{{{Iso(2)}}}"},
                 "ord-c":{"locationId":"{{{Loc}}}","orderNumber":9,"status":"ready","itemIds":[{"id":"fries","s":"ready"}],"updatedAt":"{{{Iso(5)}}}"}}
                """)!);
            // Order writes the full document for each order, whose line ids the journal rows and
            // the Stored helper address; a3 (the fries) is cancelled.
            Order(h, "ord-a", 12, "in_progress", 40, """[{"lineId":"a1","itemId":"burger","quantity":2,"workflowStatus":"new"},{"lineId":"a2","itemId":"salad","workflowStatus":"preparing"},{"lineId":"a3","itemId":"fries","workflowStatus":"cancelled"}]""");
            Order(h, "ord-b", 14, "new", 2, """[{"lineId":"b1","itemId":"burger","workflowStatus":"new"},{"lineId":"b2","itemId":"lemonade","workflowStatus":"new"}]""");
            // Ord-c is ready, so it appears in the recall list rather than among the cooking
            // tickets.
            Order(h, "ord-c", 9, "ready", 5, $$"""[{"lineId":"c1","itemId":"fries","workflowStatus":"ready","readyAt":"{{Iso(5)}}"}]""");
        }));
        // The handler as KdsVoiceHost builds it, over the host's board.
        _voice = new KdsVoiceHandler(_h.Board, KdsVoiceHost.Words, text => { _spoken.Add(text); return Task.CompletedTask; });
        // Waits for both cooking tickets (#12 and #14) and #9 in recall, with every line's details
        // loaded.
        await Until(() => Ui.Stations.Count == 2 && Ui.Recall.Count == 1 && Ui.Tickets.Count == 2
            && Ui.Tickets.All(t => !t.Loading && t.Items.All(i => i.CategoryId is not null)), "board loaded");
    }

    public async Task DisposeAsync()
    {
        // The harness is disposed on the thread it was started on, and the thread wrapper after
        // it.
        await _window.Run(async () => { await _h.DisposeAsync(); return 0; });
        _window.Dispose();
    }

    // ---- voice intents → board ----

    [Fact]
    public async Task Voice_OnlyAppIntentsWithAMatchingTicketAndAKnownIntentAreHandled()
    {
        // Cases in order: a command that is not an app intent, an app intent with no intent, a
        // bump aimed at an item on no ticket, and an unknown intent. None of them moves a ticket
        // or journals a row.
        Assert.IsType<VoiceOutcome.NotSupported>(await _window.Run(() => _voice.HandleAsync(new VoiceCommand("navigate"))));
        Assert.IsType<VoiceOutcome.Failed>(await Say(null));
        Assert.IsType<VoiceOutcome.Failed>(await Say("bump", "item:pizza"));
        Assert.IsType<VoiceOutcome.NotSupported>(await Say("reprint"));
        Assert.Equal(["#12", "#14"], Ui.Tickets.Select(t => t.HeaderNo));
        Assert.Equal(0, Engine.Journal.Status().Pending);
    }

    [Fact]
    public async Task Voice_RecallBringsTheLastBumpedOrderBackToCooking_ThenHasNothingLeftToRecall()
    {
        // #9 was bumped 5 minutes ago and is the only order in recall.
        Assert.Equal("#9", Ui.Recall[0].HeaderNo);
        Assert.IsType<VoiceOutcome.Ok>(await Say("recall"));
        // Recall moves the fries line back to Preparing and empties the recall list.
        await Until(() => State("9", "Fries") == KitchenState.Preparing && Ui.Recall.Count == 0, "#9 back on the rail");
        // The change also reaches the stored document, and the order's status goes from ready to
        // in_progress.
        await Delivered(() => Stored("ord-c", "c1") == "preparing");
        Assert.Equal("in_progress", (string?)_h.ReadOrder("ord-c")["status"]);
        // With nothing left in recall, the same intent fails.
        Assert.IsType<VoiceOutcome.Failed>(await Say("recall"));
    }

    [Fact]
    public async Task Voice_TogglesFlipSoundAndTheShownDoneLines_AndStayInThePrefs()
    {
        // These are the defaults the two toggles flip.
        Assert.True(Ui.SoundOn);
        Assert.False(Ui.Appearance.HideDone);
        await Say("toggle_sound");
        await Say("toggle_hide_done");
        Assert.False(Ui.SoundOn);
        Assert.True(Ui.Settings.HideDoneOverride);
        // A fresh KdsPrefs reads the prefs file, so these asserts show both toggles were written
        // to disk, not only to the Ui.
        var saved = new KdsPrefs(_h.PrefsPath).Load();
        Assert.False(saved.SoundOn);
        Assert.True(saved.Settings.HideDoneOverride);
    }

    [Fact]
    public async Task Voice_FilterStationLeavesOnlyTheNamedStation_UnknownFails_ClearShowsAll()
    {
        // Grill is selected first; afterwards only "cold" remains, so filtering replaces the
        // selection rather than adding to it.
        await _window.Run(() => _h.Board.ToggleStation("grill"));
        Assert.IsType<VoiceOutcome.Ok>(await Say("filter_station", value: "cold"));
        Assert.Equal(["cold"], Ui.StationIds);
        // Only the cold-bar lines remain, across both tickets.
        Assert.Equal(["Green salad", "Lemonade"], Lines());
        // An unknown station fails and leaves the filter as it was.
        Assert.IsType<VoiceOutcome.Failed>(await Say("filter_station", value: "pastry"));
        Assert.Equal(["cold"], Ui.StationIds);
        await Say("clear_stations");
        Assert.Empty(Ui.StationIds);
        // After clearing, every line shows in ticket order, the cancelled fries on #12 included.
        Assert.Equal(["Burger", "Green salad", "Fries", "Burger", "Lemonade"], Lines());
    }

    [Fact]
    public async Task Voice_CountFindAndReadSpeakWhatTheBoardShows()
    {
        // The expected speech traced: only #12 (40 min) is late; #12 and #14 are open; the burger
        // is on both. With no target, read_ticket speaks #12 with its quantity "2 Burger". With
        // "lemon", only the Lemonade line of #14 is spoken.
        await Say("count", "late");
        await Say("count", "all");
        await Say("find_item", value: "burger");
        // The only fries on the rail are cancelled, so they are not found; reading the whole ticket names them.
        await Say("find_item", value: "fries");
        await Say("read_ticket");
        await Say("read_ticket", "order:14", "lemon");
        Assert.Equal(["late: 1", "open orders: 2", "Burger: order 12, order 14", "fries: Not found",
            "order 12: 2 Burger, Green salad, Fries", "order 14: Lemonade"], _spoken);
    }

    [Fact]
    public async Task Voice_ItemReadyAdvancesTheNamedLine_FailsWhenTheTicketHasNoSuchLine()
    {
        // "salad" matches the line named "Green salad" on #12; the burger on the same ticket stays
        // queued.
        Assert.IsType<VoiceOutcome.Ok>(await Say("item_ready", "order:12", "salad"));
        Assert.Equal(KitchenState.Ready, State("12", "Green salad"));
        Assert.Equal(KitchenState.Queued, State("12", "Burger"));
        // Delivered also waits for the journal to empty, so the stored line is read only after the
        // row has gone out.
        await Delivered(() => Stored("ord-a", "a2") == "ready");
        // #12 has no lemonade line, so the intent fails.
        Assert.IsType<VoiceOutcome.Failed>(await Say("item_ready", "order:12", "lemonade"));
    }

    [Fact]
    public async Task Voice_StartFiresEveryNewLineOfTheNewestTicket()
    {
        // "newest" picks #14 (2 minutes old over #12's 40); all its new lines start, and #12 is
        // untouched.
        Assert.IsType<VoiceOutcome.Ok>(await Say("start", "newest"));
        Assert.All(Ui.Tickets.Single(t => t.HeaderNo == "#14").Items, i => Assert.Equal(KitchenState.Preparing, i.State));
        Assert.Equal(KitchenState.Queued, State("12", "Burger"));
        await Delivered(() => Stored("ord-b", "b1") == "preparing" && Stored("ord-b", "b2") == "preparing");
        // Starting lines of a new order also moves the stored order to in_progress.
        Assert.Equal("in_progress", (string?)_h.ReadOrder("ord-b")["status"]);
    }

    // ---- order.update bodies ----

    [Fact]
    public async Task Actions_ItemBatchNamesLinesByIdElseIndex_ComboMembersReplaceTheLineStatus_EmptyBatchSendsNothing()
    {
        // No sync engine here: the sink only records what the repository submits.
        var sink = new SentSignals();
        // The lookup gives a location only for "HARBOR", and it is carried as the signal's
        // LocationId.
        var actions = new OrderActionsRepository(sink, domain => domain == "HARBOR" ? "L1" : null);
        // An empty batch still reports success but submits nothing.
        Assert.True((await actions.UpdateItemsBatchAsync("HARBOR", "ord-a", [])).Success);
        Assert.Empty(sink.All);

        // Traced against the body below: a line id is sent as lineId, and with no id the index is
        // sent; a null status becomes "new" with locked and completed false, while "served" gives
        // both true. With combo members, comboMembers and comboMemberKeys replace workflowStatus
        // and the flags. The final argument becomes the top-level "status".
        await actions.UpdateItemsBatchAsync("HARBOR", "ord-a", [
            new ItemChange("a1", 0, "served"),
            new ItemChange(null, 1, null),
            new ItemChange("a3", 2, "ready", new Dictionary<string, string> { ["m1"] = "ready" }, ["m1", "m2"]),
        ], "in_progress");
        var sent = Assert.Single(sink.All);
        Assert.Equal((new SignalTarget.Order("HARBOR", "ord-a", "update"), "order.update", "L1"), (sent.Target, sent.Type, sent.LocationId));
        Assert.Equal("""
            {"itemChanges":[{"lineId":"a1","workflowStatus":"served","locked":true,"completed":true},{"index":1,"workflowStatus":"new","locked":false,"completed":false},{"lineId":"a3","comboMembers":{"m1":{"workflowStatus":"ready"}},"comboMemberKeys":["m1","m2"]}],"status":"in_progress"}
            """, sent.Payload.ToJsonString());
    }

    [Fact]
    public async Task Actions_HandOverDeliveryAndStatusCarryTheClocksTime()
    {
        var sink = new SentSignals();
        // The clock is fixed at a +02:00 offset, and no location lookup is given.
        var actions = new OrderActionsRepository(sink, null, new FixedClock(DateTimeOffset.Parse("2025-03-01T14:05:09.250+02:00")));
        await actions.MarkHandedOverAsync("HARBOR", "ord-a");
        await actions.StartDeliveringAsync("HARBOR", "ord-a");
        await actions.SetOrderStatusAsync("HARBOR", "ord-a", "paid");
        await actions.SetOrderStatusAsync("HARBOR", "ord-a", "cancelled");
        await actions.SetOrderStatusAsync("HARBOR", "ord-a", "served");
        // The clock's time in UTC with milliseconds: 14:05:09.250+02:00 becomes 12:05:09.250Z.
        const string at = "2025-03-01T12:05:09.250Z";
        Assert.Equal([
            $$"""{"handedOver":true,"handedOverAt":"{{at}}"}""",
            $$$"""{"status":"delivering","courier":{"pickedUpAt":"{{{at}}}"}}""",
            $$"""{"status":"paid","paidAt":"{{at}}"}""",
            $$"""{"status":"cancelled","cancelledAt":"{{at}}"}""",
            """{"status":"served"}""",
        ], sink.All.Select(c => c.Payload.ToJsonString()));
        // Without a lookup, no signal carries a location.
        Assert.All(sink.All, c => Assert.Null(c.LocationId));
    }

    [Fact]
    public async Task Actions_ReceiveReturnSendsOnlyALoneLifecycleCommand_AsACopy()
    {
        var sink = new SentSignals();
        // The lookup always throws; the send below still goes out.
        var actions = new OrderActionsRepository(sink, _ => throw new InvalidOperationException("no locations"));
        var body = new JsonObject { ["courierLifecycleCmd"] = new JsonObject { ["type"] = "receive_return", ["id"] = "r1" } };
        // A body with any key beside courierLifecycleCmd is refused with ArgumentException before
        // anything is submitted.
        await Assert.ThrowsAsync<ArgumentException>(() => actions.ReceiveReturnAsync("HARBOR", "ord-a",
            new JsonObject { ["courierLifecycleCmd"] = new JsonObject(), ["status"] = "served" }));
        Assert.Empty(sink.All);

        await actions.ReceiveReturnAsync("HARBOR", "ord-a", body);
        // The body is changed after the send, yet the payload below still holds "r1", so the sent
        // payload is a copy.
        body["courierLifecycleCmd"]!["id"] = "changed later";
        var sent = Assert.Single(sink.All);
        Assert.Equal("""{"courierLifecycleCmd":{"type":"receive_return","id":"r1"}}""", sent.Payload.ToJsonString());
        // A failing location lookup still sends, without a location.
        Assert.Null(sent.LocationId);
    }

    // ---- pending journal rows over ticket lines ----

    [Fact]
    public async Task Overlay_PendingRowShowsItsLineState_UntilTheStoredOrderCarriesIt()
    {
        // Pend's row sets the burger ready before it is delivered: the ticket shows Ready and the
        // order is listed as unconfirmed while the stored line is still "new".
        await Pend(new ItemChange("a1", 0, "ready"));
        await Until(() => State("12", "Burger") == KitchenState.Ready && Ui.UnconfirmedOrderIds.Contains("ord-a"), "overlay shown");
        Assert.Equal("new", Stored("ord-a", "a1"));

        // Kick makes the engine deliver now instead of after its wait.
        Engine.Kick();
        await Delivered(() => Stored("ord-a", "a1") == "ready");
        // After a refresh the stored order carries Ready itself, so the order leaves the
        // unconfirmed set while the burger stays Ready.
        await _window.Run(_h.Board.RefreshOrders);
        await Until(() => State("12", "Burger") == KitchenState.Ready && !Ui.UnconfirmedOrderIds.Contains("ord-a"), "canon shown");
    }

    [Fact]
    public async Task Overlay_LeavesACancelledLineCancelled_AndDropsWhenTheRowIsRefused()
    {
        // "zz" is no line of the order, so the server refuses the whole row.
        await Pend(new ItemChange("a3", 2, "preparing"), new ItemChange("a1", 0, "ready"), new ItemChange("zz", 9, "ready"));
        // The overlay sets the burger ready, but the cancelled fries stay cancelled despite the
        // row's "preparing".
        await Until(() => State("12", "Burger") == KitchenState.Ready, "overlay shown");
        Assert.Equal(KitchenState.Cancelled, State("12", "Fries"));

        Engine.Kick();
        // Once the row is refused, the overlay goes: the burger falls back to its stored Queued
        // state.
        await Until(() => Engine.Journal.Status().Rejected == 1 && State("12", "Burger") == KitchenState.Queued
            && !Ui.UnconfirmedOrderIds.Contains("ord-a"), "refused row no longer laid over");
        Assert.Equal("new", Stored("ord-a", "a1"));
    }

    // ---- wiring ----

    private string Iso(int minutesAgo) => KdsSignalBodies.IsoMillis(_now.AddMinutes(-minutesAgo));

    /// <summary>
    /// Writes the order's own document at the harness's order path, creating its folder; createdAt
    /// and updatedAt are both set minutesAgo back.
    /// </summary>
    private void Order(KdsHostHarness h, string id, int number, string status, int minutesAgo, string items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(h.OrderPath(id))!);
        File.WriteAllText(h.OrderPath(id),
            $$$"""{"orderId":"{{{id}}}","orderNumber":{{{number}}},"locationId":"{{{Loc}}}","createdAt":"{{{Iso(minutesAgo)}}}","updatedAt":"{{{Iso(minutesAgo)}}}","status":"{{{status}}}","items":{{{items}}} }""");
    }

    /// <summary>
    /// Reads the stored status of the line with that lineId; First throws if the document has no
    /// such line.
    /// </summary>
    private string? Stored(string id, string lineId) =>
        (string?)_h.ReadOrder(id)["items"]!.AsArray().First(l => (string?)l!["lineId"] == lineId)!["workflowStatus"];

    /// <summary>
    /// Null when no ticket has the header "#" + no or the ticket has no line of that name; the
    /// first match wins.
    /// </summary>
    private KitchenState? State(string no, string name) =>
        Ui.Tickets.FirstOrDefault(t => t.HeaderNo == "#" + no)?.Items.FirstOrDefault(i => i.Name == name)?.State;

    /// <summary>
    /// Every shown line name, ticket by ticket in board order.
    /// </summary>
    private IEnumerable<string> Lines() => Ui.Tickets.SelectMany(t => t.Items).Select(i => i.Name);

    /// <summary>
    /// Wraps an app intent in a VoiceCommand and runs it on the UI thread, as KdsVoiceHost's
    /// handler would be called.
    /// </summary>
    private Task<VoiceOutcome> Say(string? intent, string? target = null, string? value = null) =>
        _window.Run(() => _voice.HandleAsync(new VoiceCommand("app_intent", intent, target, value)));

    /// <summary>
    /// A row as the board's sink journals it, put straight into the journal just after the engine has looked at it:
    /// the engine looks again after its six-second wait or when kicked, so the row stays pending until then.
    /// </summary>
    private async Task Pend(params ItemChange[] changes)
    {
        // The delay gives the kicked pass time to finish before the row is appended, so that pass
        // does not deliver it.
        Engine.Kick();
        await Task.Delay(300);
        // The body is built with KdsSignalBodies.ItemChangeJson, and the row is stamped with the
        // test's _now in Unix milliseconds.
        await Engine.Journal.AppendAsync(SignalRoutes.Request(new SignalCommand(
            new SignalTarget.Order(Domain, "ord-a", "update"), "order.update",
            new JsonObject { ["itemChanges"] = new JsonArray(changes.Select(c => (JsonNode)KdsSignalBodies.ItemChangeJson(c)).ToArray()) },
            null, Loc)), _now.ToUnixTimeMilliseconds());
    }

    /// <summary>Waits until the journal has delivered every row and the stored order shows it.</summary>
    private Task Delivered(Func<bool> stored) => Until(() => Engine.Journal.Status().Pending == 0 && stored(), "stored order updated");

    /// <summary>
    /// Polls up to 200 times at 50 ms, about ten seconds, then asserts one last check so a timeout
    /// fails with the given text.
    /// </summary>
    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), what);
    }

    /// <summary>
    /// Records every command and answers success, so the tests can read back exactly what the
    /// repository submitted.
    /// </summary>
    private sealed class SentSignals : ISignalCommandSink
    {
        public List<SignalCommand> All { get; } = [];

        public Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
        { All.Add(command); return Task.FromResult(new SignalResult(true, "success")); }
    }

    /// <summary>
    /// Only GetUtcNow is overridden, and it always returns the same instant.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset at) : TimeProvider { public override DateTimeOffset GetUtcNow() => at; }
}
