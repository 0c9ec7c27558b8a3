/*
 * Starts kitchen jobs from their panels, shell and key map through the board methods those
 * controls call, on a whole host over a temporary data folder. The async tests seed documents
 * before start, wait for the board to load, call the board and check KdsUi and the stored
 * documents; the key test instead calls the keymap and rail math directly, with no host. Filter
 * and preset choices are checked in the prefs file and then on a second host started on the same
 * folder, which uses its own sign-in steps and its own polling helper, because the harness's Until
 * reads only the first host's board.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using ValnoRen.Kitchen;
using ValnoRen.Logic;
using ValnoRen.Strings;
using ValnoRen.Ui;

namespace ValnoRen.Tests;

/// <summary>
/// Kitchen jobs from the control that starts them (KitchenView, Panels, KdsShell, the key map) through the
/// board method it calls, asserted on the board's state and on the stored documents.
/// </summary>
[Collection("host")]
public sealed class KitchenPanelJobTests
{
    /// <summary>
    /// Item ids follow PutOrder's "item-" plus lineId, so line l1 (Steak) falls in the grill group
    /// and l2 (Tea) in the bar group.
    /// </summary>
    private static readonly JsonObject Menu = new()
    {
        ["items"] = new JsonArray(
            new JsonObject { ["id"] = "cat-grill", ["type"] = "group", ["name"] = "Grill" },
            new JsonObject { ["id"] = "cat-bar", ["type"] = "group", ["name"] = "Bar" },
            new JsonObject { ["id"] = "item-l1", ["type"] = "item", ["name"] = "Steak", ["categoryId"] = "cat-grill" },
            new JsonObject { ["id"] = "item-l2", ["type"] = "item", ["name"] = "Tea", ["categoryId"] = "cat-bar" }),
    };

    [Fact]
    public Task DishCard_OpensFromTheStoredMenuItem_AndCloses() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            h.PutOrder("o1", "new", ("l1", "Borscht", "queued"), ("l2", "Bread", "queued"));
            // Only item-l1 gets a card file; item-l2 has none, for the empty case below.
            h.PutData("menu-items/item-l1.menu-item.json", new JsonObject { ["id"] = "item-l1", ["description"] = "Beet soup", ["cookingTime"] = 12 });
        });
        var items = (await h.Until(ui => ui.Tickets.Count == 1 && !ui.Tickets[0].Loading)).Tickets[0].Items;

        h.Board.OpenServing(items[0]);
        // The card loads asynchronously after OpenServing, so the wait is for Card to be filled.
        var card = (await h.Until(ui => ui.Serving is { Card: not null })).Serving!;
        Assert.Equal(("item-l1", "Borscht", "Beet soup", 12), (card.ItemId, card.Name, card.Card.Description, card.Card.CookingTime));
        h.Board.CloseServing();
        Assert.Null(h.Ui.Serving);

        // A dish with no card in the folder opens empty and stops loading.
        h.Board.OpenServing(items[1]);
        var none = (await h.Until(ui => ui.Serving is { Loading: false })).Serving!;
        Assert.Equal("item-l2", none.ItemId);
        Assert.Null(none.Card);
    });

    [Fact]
    public Task FireNow_ReleasesAHeldUpcomingOrder() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing"));
            h.PutOrder("o2", "in_progress", ("l1", "Steak", "preparing"));
            // scheduledFor is set on the list entry, two hours ahead, which makes o2 a held future
            // order.
            EditListed(h, "o2", o => o["scheduledFor"] = DateTimeOffset.UtcNow.AddHours(2).ToString("O"));
        });
        var ui = await h.Until(ui => ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading));
        var held = ui.Tickets.Single(t => t.OrderId == "o2");
        Assert.True(KitchenTiming.IsHeldFuture(held, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // The held future order's steak is not counted, leaving o1's single steak.
        Assert.Equal(1, Assert.Single(ui.AllDay).Qty);

        h.Board.FireNow("ghost");   // an order that is not on the board changes nothing
        Assert.Equal(1, Assert.Single(h.Ui.AllDay).Qty);

        h.Board.FireNow("o2");
        Assert.Null(h.Ui.Tickets.Single(t => t.OrderId == "o2").HoldReleaseMs);
        // Once released, o2 drops its hold time and its steak joins the count: 1 becomes 2.
        Assert.Equal(2, Assert.Single(h.Ui.AllDay).Qty);
    });

    [Fact]
    public void KitchenKeys_ResolveThroughTheKeymap()
    {
        // Key names as System.Windows.Input.Key prints them; KitchenView.HandleKey passes key.ToString().
        KdsKeyAction? Key(string name, int selected, bool panel = false) =>
            KdsKeymap.Resolve(KdsKeymap.CodeFromKeyName(name), 3, selected, 2, panel);
        // D2 selects index 1, so digit keys select zero-based from the key's digit minus one.
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Select, 1), Key("D2", -1));
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Select, 2), Key("NumPad3", 0));
        // Down from 0 gives 2 and Left from 1 gives 0: a step of two per row and one per column.
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Select, 2), Key("Down", 0));
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Select, 0), Key("Left", 1));
        foreach (var bump in new[] { "Return", "Space", "B" }) Assert.Equal(KdsKeyKind.Bump, Key(bump, 0)?.Kind);
        Assert.Equal([KdsKeyKind.Start, KdsKeyKind.Rush, KdsKeyKind.Priority, KdsKeyKind.Pin],
            new[] { "S", "U", "P", "L" }.Select(k => Key(k, 0)!.Kind));
        // Panel keys work with nothing selected, unlike the ticket keys.
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Panel, Panel: "recall"), Key("R", -1));
        Assert.Equal(new KdsKeyAction(KdsKeyKind.Panel, Panel: "allday"), Key("A", -1));
        // Escape closes an open panel and clears otherwise; with nothing selected and no panel it
        // does nothing.
        Assert.Equal(KdsKeyKind.Close, Key("Escape", 0, panel: true)?.Kind);
        Assert.Equal(KdsKeyKind.Clear, Key("Escape", 0)?.Kind);
        Assert.Null(Key("Escape", -1));
        Assert.Null(Key("S", -1));   // a ticket key with nothing selected does nothing
        // ↑/↓ step by the columns the rail's width holds (RailPanel.ColumnsFor, also on the expo pass): two of 340 in 700.
        Assert.Equal(2, RailMath.ColumnsFor(700, 0, 340, RailPanel.Spacing));
    }

    [Fact]
    public Task LocationAndStationFilters_AndThePresetLock_AreSavedAndRestoredOnTheNextStart() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            // Replaces the default profile so the account has two locations.
            h.PutData("userprofile.json", new JsonObject { ["locations"] = new JsonObject
            {
                [KdsHostHarness.Loc] = new JsonObject { ["name"] = "Cafe" }, ["loc2"] = new JsonObject { ["name"] = "Deli" },
            } });
            // loc2 shares the domain, so its orders are read from the same orders folder.
            h.PutData("locations/loc2/profile.location.json", new JsonObject { ["name"] = "Deli", ["domainName"] = KdsHostHarness.Domain });
            h.PutData("menu-items.json", Menu);
            // Each of the two stations covers one category at this location, and each becomes one
            // preset.
            h.PutData("kds-settings.json", new JsonObject { ["stations"] = new JsonArray(
                new JsonObject { ["id"] = "bar", ["name"] = "Bar", ["categoryIds"] = new JsonArray("cat-bar"), ["locationId"] = KdsHostHarness.Loc },
                new JsonObject { ["id"] = "grill", ["name"] = "Grill", ["categoryIds"] = new JsonArray("cat-grill"), ["locationId"] = KdsHostHarness.Loc }) });
            h.PutOrder("o1", "new", ("l1", "Steak", "queued"), ("l2", "Tea", "queued"));
            // loc2 is set on both the document and the list entry so both agree.
            h.PutOrder("o2", "new", o => o["locationId"] = "loc2", ("l1", "Steak", "queued"));
            EditListed(h, "o2", o => o["locationId"] = "loc2");
        });
        var ui = await h.Until(ui => ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading) && ui.Stations.Count == 2 && ui.Presets.Count == 2);

        h.Board.SetLocationFilter("loc2");
        Assert.Equal("o2", Assert.Single(h.Ui.Tickets).OrderId);
        // The filter is written to the prefs file at once.
        Assert.Equal("loc2", (string?)h.ReadPrefs()["location_filter"]);
        h.Board.SetLocationFilter(null);
        Assert.Equal(2, h.Ui.Tickets.Count);

        h.Board.ToggleStation("cat-bar");
        // ToggleStation takes a category id; only the Tea line is in cat-bar, so o2, which has
        // only a steak, drops off.
        Assert.Equal("Tea", Assert.Single(Assert.Single(h.Ui.Tickets).Items).Name);
        Assert.Equal("cat-bar", (string?)h.ReadPrefs()["station_ids"]);
        h.Board.ClearStations();
        Assert.Equal(2, h.Ui.Tickets.Count);
        // Clearing stores an empty string rather than removing the key.
        Assert.Equal("", (string?)h.ReadPrefs()["station_ids"]);

        // Presets[0] is the bar station, as the assertions below show.
        h.Board.LockToPreset(ui.Presets[0]);
        h.Board.ToggleStation("cat-grill");   // station chips are off while a preset is locked
        Assert.Equal(("bar", KdsHostHarness.Loc), (h.Ui.LockedPresetId, h.Ui.LocationFilter));
        Assert.Equal(["cat-bar"], h.Ui.StationIds);
        Assert.Equal("bar", (string?)h.ReadPrefs()["station_preset_id"]);

        // The next start on the same folder comes up locked to the same preset.
        await h.Host.DisposeAsync();
        // The first host is disposed before the second starts, so only one host uses the folder at
        // a time.
        await using var next = await StartAgainAsync(h);
        // The wait covers both the presets loading and the restored lock filtering the ticket to
        // its Tea line.
        var restored = await Until(next, u => u.Presets.Count == 2 && u.Tickets is [{ Items: [{ Name: "Tea" }] }]);
        Assert.Equal(("bar", "Bar", KdsHostHarness.Loc), (restored.LockedPresetId, restored.LockedPresetName, restored.LocationFilter));
        next.Board.UnlockPreset();
        Assert.Null(next.Board.Ui.LockedPresetId);
        // Unlocking removes the preset key entirely.
        Assert.False(h.ReadPrefs().ContainsKey("station_preset_id"));
    });

    [Fact]
    public Task SwitchStationSet_WritesTheSettingsCanon_AndTheStationClosedBannerFollows() => KdsHostHarness.OnUiThread(async () =>
    {
        // Local time is used because the schedule is written as local HH:mm.
        var now = DateTime.Now;
        await using var h = await KdsHostHarness.StartAsync(h => h.PutData("kds-settings.json", new JsonObject
        {
            ["stations"] = new JsonArray(
                new JsonObject { ["id"] = "grill", ["name"] = "Grill", ["categoryIds"] = new JsonArray("cat-grill"), ["locationId"] = KdsHostHarness.Loc },
                new JsonObject
                {
                    ["id"] = "bar", ["name"] = "Bar", ["categoryIds"] = new JsonArray("cat-bar"), ["locationId"] = KdsHostHarness.Loc,
                    // Open one hour, starting two hours from now: closed now.
                    ["schedule"] = new JsonObject { ["from"] = now.AddHours(2).ToString("HH:mm"), ["to"] = now.AddHours(3).ToString("HH:mm") },
                }),
            ["stationSets"] = new JsonArray(
                new JsonObject { ["id"] = "day", ["name"] = "Day", ["locationId"] = KdsHostHarness.Loc, ["stationIds"] = new JsonArray("grill", "bar"), ["active"] = true },
                new JsonObject { ["id"] = "night", ["name"] = "Night", ["locationId"] = KdsHostHarness.Loc, ["stationIds"] = new JsonArray("bar"), ["active"] = false }),
        }));
        var ui = await h.Until(ui => ui.Presets.Count == 2);
        h.Board.LockToPreset(ui.Presets.Single(p => p.Id == "grill"));
        // Day is active and holds the grill, so the grill is not off.
        Assert.Equal(("Day", "day", null), (h.Ui.ActiveSetName, h.Ui.SetSwitch?.ActiveId, h.Ui.StationOff));

        h.Board.SwitchStationSet("night");
        ui = await h.Until(ui => ui.SetSwitch is { Busy: false, ActiveId: "night" } && ui.Toast == KdsStrings.WinStationSetOn("Night"));
        // Night holds only the bar, so the locked grill is off for the set.
        Assert.Equal(("Night", StationOffReason.Set), (ui.ActiveSetName, ui.StationOff));
        var stored = h.ReadData("kds-settings.json")["stationSets"]!.AsArray();
        // The switch flips the stored active flags of both sets.
        Assert.Equal([false, true], stored.Select(s => (bool)s!["active"]!));

        h.Board.SwitchStationSet("ghost");   // a set this kitchen does not have is refused before any write
        Assert.Equal("night", h.Ui.SetSwitch?.ActiveId);

        // The bar is in the night set but its schedule keeps it closed now.
        h.Board.LockToPreset(ui.Presets.Single(p => p.Id == "bar"));
        Assert.Equal(StationOffReason.Schedule, h.Ui.StationOff);
        // The schedule reported is the bar's, starting two hours from now.
        Assert.Equal(now.AddHours(2).ToString("HH:mm"), h.Ui.StationOffSchedule?.From);
    });

    [Fact]
    public Task AllDay_CountsTheLinesCookingNowAcrossTickets() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            h.PutOrder("o1", "in_progress", ("l1", "Burger", "queued"), ("l2", "Fries", "preparing"));
            h.PutOrder("o2", "in_progress", ("l1", "Burger", "preparing"), ("l3", "Soda", "ready"));
        });
        var ui = await h.Until(ui => ui.Tickets.Count == 2 && ui.Tickets.All(t => !t.Loading));
        // The ready soda is not cooking any more, so it is not counted.
        Assert.Equal([("Burger", 2.0), ("Fries", 1.0)], ui.AllDay.Select(e => (e.Name, e.Qty)));

        h.Board.BumpTicket(ui.Tickets.Single(t => t.OrderId == "o2"));
        // Bumping o2 takes its burger out of the count.
        Assert.Equal([("Burger", 1.0), ("Fries", 1.0)], h.Ui.AllDay.Select(e => (e.Name, e.Qty)));
    });

    [Fact]
    public Task Recall_BringsABumpedOrderBack_TheViewListsItsLines_AndOneLineCanComeBackAlone() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing"), ("l2", "Fries", "preparing")));
        h.Board.BumpTicket(Assert.Single((await h.Until(ui => ui.Tickets.Count == 1 && !ui.Tickets[0].Loading)).Tickets));
        var entry = Assert.Single((await h.Until(ui => ui.Recall.Count == 1)).Recall);
        // The bump stores both lines as ready before the recall steps.
        await h.Until(_ => Lines(h, "o1").All(s => s == "ready"));

        h.Board.ToggleRecallView(entry);
        // The view's lines load asynchronously after the toggle.
        var view = (await h.Until(ui => ui.RecallView?.Lines is { Count: 2 })).RecallView!;
        Assert.All(view.Lines, l => Assert.True(l.Recallable));

        // The label passed in is the toast shown when the line has nothing to recall.
        var nothing = FutureRecallLabels.Current.RecallNothing;
        h.Board.RecallLine(entry, "l1", nothing);
        // Only l1 goes back to preparing; l2 stays ready.
        await h.Until(_ => Lines(h, "o1").SequenceEqual(["preparing", "ready"]));
        Assert.Equal("Steak", Assert.Single(Assert.Single(h.Ui.Tickets).Items, i => i.State == KitchenState.Preparing).Name);
        h.Board.RecallLine(entry, "l1", nothing);   // that line is cooking again: nothing to recall
        Assert.Equal(nothing, h.Ui.Toast);

        h.Board.RecallTicket(entry);
        // Recalling the whole ticket puts every line back to preparing and the order back to
        // in_progress.
        await h.Until(_ => Lines(h, "o1").All(s => s == "preparing"));
        Assert.Equal("in_progress", (string?)h.ReadOrder("o1")["status"]);
    });

    /// <summary>
    /// ToList takes a single snapshot of the file for each call.
    /// </summary>
    private static IEnumerable<string?> Lines(KdsHostHarness h, string id) =>
        h.ReadOrder(id)["items"]!.AsArray().Select(i => (string?)i!["workflowStatus"]).ToList();

    /// <summary>Edits an order's entry in the orders list.</summary>
    private static void EditListed(KdsHostHarness h, string id, Action<JsonObject> edit)
    {
        var list = h.ReadData("orders.user.json");
        edit(list[id]!.AsObject());
        h.PutData("orders.user.json", list);
    }

    /// <summary>A second host on the harness's folder, joined and signed in as Program does.</summary>
    private static async Task<KdsHost> StartAgainAsync(KdsHostHarness h)
    {
        // A separate log file keeps the second host off the first host's log.
        var host = KdsHost.Create(new AppDataLayout(h.Root), new FileCoreLog(Path.Combine(h.Root, "kds-2.log")));
        // Same steps as the harness's SignInAsync, but without waiting for loading; the callers'
        // Until does that waiting.
        await host.Auth.Gateway.SignInAsync(KdsHostHarness.Email, "any password");
        await host.OnSignedInAsync();
        host.HumanSignedIn = true;
        await host.Board.OnSignedInAsync();
        return host;
    }

    /// <summary>
    /// The harness's Until reads the first host's board, so the second host needs its own poll,
    /// with the same five-second limit.
    /// </summary>
    private static async Task<Board.KdsUi> Until(KdsHost host, Func<Board.KdsUi, bool> done)
    {
        var until = Environment.TickCount64 + 5000;
        while (!done(host.Board.Ui))
        {
            if (Environment.TickCount64 > until) throw new TimeoutException("board never reached the expected state");
            await Task.Delay(20);
        }
        return host.Board.Ui;
    }
}
