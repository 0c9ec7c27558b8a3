/*
 * Drives the kitchen board's settings, mode, sound, void-alert, kitchen-message, load-error and
 * stop-list jobs through a started KdsHostHarness on the UI thread, seeding data files before
 * start where a test needs them. Each test calls h.Board and then checks h.Ui and the stored JSON
 * files. Board calls change UI state at once, but loads and stored writes land later, so tests
 * await h.Until for those. The "host" collection keeps these tests from running in parallel with
 * other tests in that collection.
 */
using System.Text.Json.Nodes;
using ValnoRen.Board;
using ValnoRen.Kitchen;
using ValnoRen.Repo;

namespace ValnoRen.Tests;

/// <summary>The settings drawer, mode, account settings, sound, alerts, messages, banners and stop-list jobs, through the host as Program joins it.</summary>
[Collection("host")]
public sealed class SettingsJobTests
{
    /// <summary>The stored stop flag of the soup: its own document and its node of the menu profile.</summary>
    private static (bool?, bool?) Stopped(KdsHostHarness h) =>
        ((bool?)h.ReadData("menu-items/soup.menu-item.json")["stoplist"], (bool?)h.ReadData("menu-items.json")["menu-items"]?["soup"]?["stoplist"]);

    /// <summary>
    /// Waits until the order's ticket has finished loading and holds at least one item, so later
    /// edits are compared against a loaded ticket.
    /// </summary>
    private static Task<KdsUi> Loaded(KdsHostHarness h, string id) =>
        h.Until(ui => ui.Tickets.Any(t => t.OrderId == id && !t.Loading && t.Items.Count > 0));

    [Fact]
    public Task ModePicker_FirstRunHasNoMode_PickingExpoIsSavedOnce() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync();
        // With no prefs stored yet, the board starts without a mode.
        Assert.Null(h.Ui.Mode);
        h.Board.SetMode(KdsMode.Expo);
        Assert.Equal(KdsMode.Expo, h.Ui.Mode);
        // A fresh KdsPrefs read from the file shows the mode was persisted, not only held in
        // memory.
        Assert.Equal(KdsMode.Expo, new KdsPrefs(h.PrefsPath).Mode);

        // Deleting the file and setting the same mode again leaves no file, so an unchanged mode
        // is not written a second time.
        File.Delete(h.PrefsPath);
        h.Board.SetMode(KdsMode.Expo);
        Assert.False(File.Exists(h.PrefsPath));
    });

    [Fact]
    public Task SettingsDrawer_MinutesHideDoneKioskBrightness_AreSaved_InheritDropsTheOverride() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync();
        // The second update sets WarnMinOverride back to null, so only that override is dropped
        // and the others stay.
        h.Board.UpdateSettings(h.Ui.Settings with { WarnMinOverride = 12, LateMinOverride = 25, HideDoneOverride = true, KioskMode = true, Brightness = 0.5f });
        h.Board.UpdateSettings(h.Ui.Settings with { WarnMinOverride = null });
        var s = h.Ui.Settings;
        Assert.Equal((null, 25, true, true, 0.5f), (s.WarnMinOverride, s.LateMinOverride, s.HideDoneOverride, s.KioskMode, s.Brightness));
        // With no override, the effective warn minutes fall back to the account appearance value.
        Assert.Equal(h.Ui.Appearance.WarnMin, KitchenLogic.EffectiveWarnMin(s, h.Ui.Appearance));
        var p = h.ReadPrefs();
        // A dropped override is removed from the prefs file rather than stored as null.
        Assert.False(p.ContainsKey("warn_min_override"));
        // Brightness comes back as a JSON number read as double; 0.5 is exact in both float and
        // double.
        Assert.Equal((25, true, true, 0.5), ((int)p["late_min_override"]!, (bool)p["hide_done_override"]!, (bool)p["kiosk_mode"]!, (double)p["brightness"]!));
    });

    [Fact]
    public Task AccountSettings_AppearancePresetsAndSetsLoad_SchemeNoticeDismissesOnThisDevice() => KdsHostHarness.OnUiThread(async () =>
    {
        // The second station has only an id, and the single-preset check below shows it yields no
        // preset; infoSchemeNotice "pending" is what raises the scheme notice.
        await using var h = await KdsHostHarness.StartAsync(h => h.PutData("kds-settings.json", JsonNode.Parse("""
            { "appearance": { "warnMin": 7, "infoSchemeNotice": "pending", "infoSchemePrev": { "showWaiter": true } },
              "stations": [ { "id": "grill", "name": "Grill", "categoryIds": [ "hot" ] }, { "id": "nameless" } ],
              "stationSets": [ { "id": "day", "name": "Day", "stationIds": [ "grill" ] } ] }
            """)!));
        var ui = await h.Until(ui => ui.Presets.Count > 0);
        Assert.Equal(7, ui.Appearance.WarnMin);
        Assert.Equal("Grill", Assert.Single(ui.Presets).Name);
        Assert.Equal("Day", Assert.Single(ui.StationSets).Name);
        Assert.True(ui.SchemeNotice);

        h.Board.DismissSchemeNotice();
        // A repeated dismiss leaves the notice dismissed.
        h.Board.DismissSchemeNotice();
        Assert.False(h.Ui.SchemeNotice);
        // The dismissal is kept in this device's prefs, not in the account settings.
        Assert.True((bool)h.ReadPrefs()["info_scheme_notice_dismissed_v1"]!);
    });

    [Fact]
    public Task Sound_ToggleAndPrefsAreSaved_NewOrderFlashes() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "new", ("l1", "Soup", "queued")));
        await Loaded(h, "o1");
        h.Board.ToggleSound();
        Assert.False(h.Ui.SoundOn);
        Assert.False((bool)h.ReadPrefs()["sound_on"]!);
        // Sound goes back on before the sound-pref and flash checks.
        h.Board.ToggleSound();

        h.Board.SetSoundPrefs(h.Ui.Sound with { Volume = 130, LateAlert = true, RingMode = KitchenRingMode.Continuous });
        // A volume of 130 is capped at 100, both in the UI and in the stored prefs.
        Assert.Equal(100, h.Ui.Sound.Volume);
        Assert.Equal((100, "continuous"), ((int)h.ReadPrefs()["sound_volume"]!, (string)h.ReadPrefs()["sound_ring_mode"]!));

        h.PutOrder("o2", "new", ("l1", "Tea", "queued"));
        h.Board.RefreshOrders();
        await h.Until(ui => ui.FlashIds.Contains("o2"));
        // Only the order that arrived after loading flashes; o1 was already on the board.
        Assert.DoesNotContain("o1", h.Ui.FlashIds);
    });

    [Fact]
    public Task VoidAlert_ACancelledOrderAlerts_AckClearsIt() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "new", ("l1", "Soup", "queued")));
        await Loaded(h, "o1");
        // Both edits set the status to cancelled.
        h.EditOrder("o1", d => d["status"] = "cancelled", e => e["status"] = "cancelled");
        h.Board.RefreshOrders();
        var alert = Assert.Single((await h.Until(ui => ui.VoidAlerts.Count > 0)).VoidAlerts);
        Assert.True(alert.WholeOrder);
        Assert.Equal(("o1", "Soup"), (alert.OrderId, Assert.Single(alert.Lines).Name));

        // Acking an unknown id changes nothing.
        h.Board.AckVoidAlert("no-such-alert");
        Assert.Single(h.Ui.VoidAlerts);
        h.Board.AckVoidAlert(alert.Id);
        Assert.Empty(h.Ui.VoidAlerts);

        // A line without a line id that leaves a still-open order alerts as removed.
        h.PutOrder("o2", "new", d => { foreach (var i in d["items"]!.AsArray()) i!.AsObject().Remove("lineId"); },
            ("l1", "Soup", "queued"), ("l2", "Bread", "queued"));
        h.Board.RefreshOrders();
        await Loaded(h, "o2");
        // Drops Bread, the second line; without line ids the order stays open, so the alert covers
        // that line and not the whole order.
        h.EditOrder("o2", d => d["items"]!.AsArray().RemoveAt(1));
        h.Board.RefreshOrders();
        var removed = Assert.Single((await h.Until(ui => ui.VoidAlerts.Count > 0)).VoidAlerts);
        Assert.Equal(("o2", false, new VoidAlertLine("Bread", 1, 0)), (removed.OrderId, removed.WholeOrder, Assert.Single(removed.Lines)));
    });

    [Fact]
    public Task KitchenMessage_ArrivalToastsAndFlashes_MarkReadIsStoredOnThatMessage() => KdsHostHarness.OnUiThread(async () =>
    {
        // m1 is seeded as already read by Ann.
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "new",
            d => d["kitchenMsgs"] = new JsonObject { ["m1"] = new JsonObject { ["text"] = "Old note", ["at"] = "2026-01-01T10:00:00Z", ["readAt"] = "2026-01-01T10:01:00Z", ["readBy"] = "Ann" } },
            ("l1", "Soup", "queued")));
        await Loaded(h, "o1");
        h.EditOrder("o1", d => d["kitchenMsgs"]!["m2"] = new JsonObject { ["text"] = "No onions", ["at"] = "2026-01-01T11:00:00Z", ["byName"] = "Bob" });
        h.Board.RefreshOrders();
        // Only the newly arrived m2 raises a toast.
        var ui = await h.Until(ui => ui.Toast?.Contains("No onions") == true);
        Assert.Contains("o1", ui.FlashIds);

        var ticket = ui.Tickets.Single(t => t.OrderId == "o1");
        // Marking m1 again must not replace its reader, which is checked below against the stored
        // document.
        h.Board.MarkKitchenMsgRead(ticket, ticket.KitchenMsgs.Single(m => m.Id == "m1"));
        h.Board.MarkKitchenMsgRead(ticket, ticket.KitchenMsgs.Single(m => m.Id == "m2"));
        // The UI shows the read time at once; the stored write is awaited on the next line.
        Assert.NotNull(h.Ui.Tickets.Single(t => t.OrderId == "o1").KitchenMsgs.Single(m => m.Id == "m2").ReadAt);
        await h.Until(_ => h.ReadOrder("o1")["kitchenMsgs"]!["m2"]!["readAt"] is not null);
        var msgs = h.ReadOrder("o1")["kitchenMsgs"]!;
        Assert.Equal("Ann", (string?)msgs["m1"]!["readBy"]);
        // No kitchenMsgOp field is left on the stored order after the write.
        Assert.Null(h.ReadOrder("o1")["kitchenMsgOp"]);
    });

    [Fact]
    public Task Banners_LoadErrorKeepsTheRail_RetryClearsIt() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "new", ("l1", "Soup", "queued")));
        await Loaded(h, "o1");
        // Keeps the list text so it can be restored after the file is corrupted.
        var list = h.ReadData("orders.user.json").ToJsonString();
        File.WriteAllText(Path.Combine(h.Root, "data", "users", KdsHostHarness.Email, "orders.user.json"), "{ broken");
        h.Board.RefreshOrders();
        // The load error is shown while the ticket already on the board stays.
        Assert.Single((await h.Until(ui => ui.Error is not null)).Tickets);
        h.PutData("orders.user.json", JsonNode.Parse(list)!);
        h.Board.RetryLoad();
        // Retrying after the restore clears the error and ends loading.
        await h.Until(ui => ui.Error is null && !ui.Loading);
    });

    [Fact]
    public Task StopList_StopAndRestoreAnItem_TheStoredMenuItemFollows() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h =>
        {
            // The menu holds one group and two items; the wait below for two stop rows shows the
            // group is not listed.
            h.PutData("menu-items.json", JsonNode.Parse("""
                { "menu-items": { "hot": { "id": "hot", "type": "group", "name": "Hot" },
                                  "soup": { "id": "soup", "type": "item", "name": "Soup", "categoryId": "hot" },
                                  "tea": { "id": "tea", "type": "item", "name": "Tea", "categoryId": "hot" } } }
                """)!);
            // Only soup has its own item document, and it starts with no stoplist field.
            h.PutData("menu-items/soup.menu-item.json", new JsonObject { ["id"] = "soup", ["name"] = "Soup" });
        });
        h.Board.OpenStopList();
        // Waits until the stop list is writable and both rows are loaded.
        var ui = await h.Until(ui => ui.StopWritable && ui.StopRows.Count == 2);
        Assert.Empty(KdsStopList.Search(ui.StopRows, "zzz"));
        var soup = Assert.Single(KdsStopList.Search(ui.StopRows, "sou"));

        h.Board.SetStop(soup, true);
        // The row and the out count change at once, before storage catches up.
        Assert.Equal((true, 1), (h.Ui.StopRows.Single(r => r.Id == "soup").Out, h.Ui.StopOutCount));
        // The stop flag must reach both the item document and the menu profile node.
        await h.Until(_ => Stopped(h) == (true, true));
        // Stopping also leaves an update file in the menu-items folder.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(h.Root, "data", "users", KdsHostHarness.Email, "menu-items"), "*.menu-item.update.json"));

        h.Board.SetStop(h.Ui.StopRows.Single(r => r.Id == "soup"), false);
        Assert.Equal(0, h.Ui.StopOutCount);
        // Restoring clears the flag in both stored places.
        await h.Until(_ => Stopped(h) == (false, false));
    });
}
