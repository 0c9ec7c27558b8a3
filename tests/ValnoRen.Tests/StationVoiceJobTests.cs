using System.Text.Json;
using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;
using Garvora.Voice;
using ValnoRen.Kitchen;
using ValnoRen.Station;
using ValnoRen.Voice;

namespace ValnoRen.Tests;

/// <summary>Station and voice jobs on the host as Program joins it: the station screen of this machine, station mode,
/// the cook gate, and a voice intent through the handler the voice host builds.</summary>
[Collection("host")]
public sealed class StationVoiceJobTests
{
    private const long T0 = 1_700_000_000_000;

    [Fact]
    public Task StationScreen_UnprovisionedStationShowsNotPrepared_AndOffersPrepare() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync();
        await h.Host.SignOutAsync();
        var station = h.Host.Station;
        var labels = KdsStationLabels.Of("en");
        // Nobody signed in and no station to hold the board: Program shows the sign-in view with the station chip.
        Assert.False(station.CanHoldBoard);
        Assert.Equal([new KdsStationLines.Line(labels.NotProvisioned, KdsStationLines.Tone.Muted, "kds-station-not-provisioned")],
            KdsStationLines.Of(new KdsStationView(station.Status()!, "", true), labels));
        Assert.True(KdsStationLines.PrepareNeeded(station.Status()));
    });

    [Fact]
    public Task StationMode_HoldsTheBoardWithoutAPerson_GivesWayToTheNextSignIn() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync();
        await h.Host.SignOutAsync();
        // Station mode as Program enters it for a station that can hold the board.
        await h.Board.OnStationModeAsync(new KdsStationPlace(KdsHostHarness.Loc, "Cafe").ToLocation());
        Assert.True(h.Ui.StationMode);
        Assert.Equal(KdsHostHarness.Loc, h.Ui.LocationFilter);
        Assert.Null(h.Ui.MySub);
        // No active station: the feed tick reads no cloud, so no snapshot is kept.
        Assert.False(File.Exists(Path.Combine(h.Root, "kds-station-feed.json")));

        await h.SignInAsync();
        Assert.False(h.Ui.StationMode);
        Assert.Equal(KdsHostHarness.Email, h.Ui.MySub);
    });

    [Fact]
    public Task CookGate_WithACookOnTheTapRuns_AfterTheIdleLockItWaitsForTheCook_CancelOrCookSignOutDropsIt() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "new", ("l1", "Soup", "queued"), ("l2", "Tea", "queued")));
        var station = ActiveStation(h.Root);
        var now = T0 + 60_000;
        var cooks = new KdsCookController(() => station, () => true, nowMs: () => now);
        var labels = KdsCookLabels.Of("en");
        cooks.Publish();
        Assert.Equal("👨\u200D🍳 Cook: Ana", KdsCookText.Chip(cooks.View, labels));
        var changes = 0;
        cooks.Changed += () => changes++;
        var ticket = (await h.Until(ui => ui.Tickets.Count == 1 && !ui.Tickets[0].Loading)).Tickets[0];
        // The board's gated send: the gate holds it, or the board sends at once.
        void Tap(TicketItem item)
        {
            if (!cooks.Gate(() => h.Board.AdvanceItem(ticket, item))) h.Board.AdvanceItem(ticket, item);
        }

        Tap(ticket.Items[0]);
        Assert.Equal(KitchenState.Preparing, h.Ui.Tickets[0].Items[0].State);
        Assert.Equal(0, changes);

        now += KdsCooks.DefaultIdleMinutes * 60_000;
        Tap(ticket.Items[1]);
        Assert.Equal(new KdsCookPrompt(), cooks.Prompt);
        Assert.True(changes > 0);
        Assert.Equal("🔒 " + labels.ViewOnly, KdsCookText.Chip(cooks.View, labels));
        Assert.Equal(KitchenState.Queued, h.Ui.Tickets[0].Items[1].State);
        // A person at the screen (not station mode) is never asked for a cook.
        Assert.False(new KdsCookController(() => station, () => false, nowMs: () => now).Gate(() => { }));

        cooks.Cancel();
        Assert.Null(cooks.Prompt);
        Tap(ticket.Items[1]);
        cooks.SignOut();
        Assert.Null(cooks.Prompt);
        Assert.Equal(KitchenState.Queued, h.Ui.Tickets[0].Items[1].State);
    });

    [Fact]
    public Task Voice_BumpByOrderNumber_SendsTheTicketToRecall_TheStoredOrderIsReady() => KdsHostHarness.OnUiThread(async () =>
    {
        await using var h = await KdsHostHarness.StartAsync(h => h.PutOrder("o1", "in_progress", ("l1", "Steak", "preparing")));
        // The handler as KdsVoiceHost builds it, over the host's board.
        var voice = new KdsVoiceHandler(h.Board, KdsVoiceHost.Words, _ => Task.CompletedTask);
        await h.Until(ui => ui.Tickets.Count == 1 && !ui.Tickets[0].Loading);
        Assert.IsType<VoiceOutcome.Ok>(await voice.HandleAsync(new VoiceCommand("app_intent", "bump", "order:1")));
        await h.Until(ui => ui.Tickets.Count == 0 && ui.Recall.Count == 1);
        await h.Until(_ => (string?)h.ReadOrder("o1")["status"] == "ready");
        Assert.Equal("ready", Stored(h, "o1", "l1"));
    });

    private static string? Stored(KdsHostHarness h, string order, string line) =>
        (string?)h.ReadOrder(order)["items"]!.AsArray().Single(i => (string?)i!["lineId"] == line)!["workflowStatus"];

    /// <summary>A station as KdsStationRuntime builds it, once provisioned with its key on board: a cook PIN is installed
    /// and Ana signed in at <see cref="T0"/> (idle lock 10 minutes).</summary>
    private static KdsStation ActiveStation(string root)
    {
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var secrets = new FileSecretStore(Path.Combine(root, "test-station"));
        secrets.Write("kds-station", JsonSerializer.Serialize(new KdsStationState
        {
            Iss = "garvora:aws", Brand = "local", OwnerId = KdsHostHarness.Email, LocationId = KdsHostHarness.Loc,
            InstallationId = "inst-1", DeviceJkt = Key.Jwk.Thumbprint(), Certificate = "cert",
        }, web));
        secrets.Write("kds-cooks", JsonSerializer.Serialize(new KdsCooksState
        {
            Pins = new() { ["u1"] = "pkg" }, Session = new KdsCookSession("u1", 1, "Ana", T0, T0),
        }, web));
        return new KdsStation(new SecretKdsStationStore(secrets, "kds-station"), new OneKey(),
            cooks: new SecretKdsStationStore(secrets, "kds-cooks"));
    }

    private static readonly IStationKey Key = new TestKey(new Jwk("EC", "P-256", "x", "y"), "software");

    private sealed record TestKey(Jwk Jwk, string Level) : IStationKey;

    private sealed class OneKey : IStationKeyStore
    {
        public IStationKey? Open(string name) => Key;
        public IStationKey Create(string name) => Key;
        public void Delete(string name) { }
    }
}
