/*
 * Keeps the kitchen display board's state as one `KdsUi` snapshot and publishes every replacement
 * through `Changed`. The constructor wires journal, LAN and socket events so they are handled on
 * the `SynchronizationContext` captured at construction. Background work is started through
 * `Launch`, which logs failures and tracks the task so `IdleAsync` can wait for it. Sign-in,
 * sign-out and station mode switch between live jobs and reset cached data. In station mode a loop
 * ticks every 10 seconds, picks the bridge or the cloud station feed, and applies cloud order
 * lists with etags and a saved snapshot.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Sync;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    private const long WsCoalesceMs = 400L;
    private const long WsTrailingReadMs = 3500L;
    private const long FlashMs = 10000L;
    private const long ToastMs = 5000L;
    private const long PendingTtlMs = 60000L;
    public const int StationTickMs = 10000;
    public const long StationClockMs = 60000L;
    /// <summary>
    /// Also used as the retry delay after the station cloud reports itself disabled: 300000 ms, or
    /// five minutes.
    /// </summary>
    public const long KitchenCardsTtlMs = 300000L;

    private readonly KdsBoardDeps _d;
    public KdsUi Ui => _ui; public event Action<KdsUi>? Changed;
    public WsState SocketState => _d.Socket?.State ?? WsState.Closed;
    public event Action<WsState>? SocketStateChanged;
    /// <summary>
    /// Every state change goes through here, so subscribers always receive the exact snapshot that
    /// was just stored.
    /// </summary>
    private void Set(KdsUi next) { _ui = next; Changed?.Invoke(next); }
    private void OnContext(Action a)
    {
        // With no captured context, or when already on it, the action runs inline; otherwise it is
        // posted and runs later, so the caller does not wait for it.
        if (_ctx == null || SynchronizationContext.Current == _ctx) a();
        else _ctx.Post(_ => a(), null);
    }

    private readonly OrderActionsRepository _actions;
    private readonly ExpoReceiveCommands _receiver;
    private readonly SynchronizationContext? _ctx;

    private KdsUi _ui;
    private IReadOnlyList<OrderSummary> _orders = Array.Empty<OrderSummary>();
    private readonly Dictionary<string, OrderFile> _details = new();
    private readonly Dictionary<string, ItemKitchenMeta> _itemMeta = new();
    private MenuIndex _menuIndex = MenuIndex.Empty;
    private readonly HashSet<string> _detailFetching = new();
    private readonly HashSet<string> _metaFetching = new();
    private IReadOnlyDictionary<string, KcProduct> _kitchenProducts = new Dictionary<string, KcProduct>();
    private long _kitchenProductsAt;
    private bool _kitchenProductsLoading;
    private readonly Dictionary<string, (KitchenCard, string, long)> _stationCards = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string, long)> _pending = new();
    private IReadOnlyDictionary<string, OrderOverlay.Patch> _journalPatches = new Dictionary<string, OrderOverlay.Patch>();
    private IReadOnlySet<string>? _knownOpenIds;
    private readonly HashSet<string> _hiddenExpoIds = new();
    private IReadOnlySet<string>? _knownArrivedIds;
    private IReadOnlySet<string>? _knownExpoIds;
    private bool _expoAlarmArmed;
    private bool _menuLoaded;
    private bool _settingsLoaded;
    private bool _presetsLoaded;
    private bool _screenHidden;
    private readonly KdsLineSeen _lineSeen = new(400);
    private CatchUpState _catchUp = new(false, false);
    private string? _lanBoundTo;
    private bool _lanBound;
    private string? _bridgeTag;
    private IReadOnlySet<string>? _bridgeIncluded;
    private readonly Dictionary<string, UnconfirmedBump> _unconfirmedBumps = new();
    private readonly HashSet<string> _canonUnknownOrders = new();
    private CancellationTokenSource? _live;
    private IReadOnlyDictionary<string, KdsLiveDraftEntry> _liveDraftMap = new Dictionary<string, KdsLiveDraftEntry>(StringComparer.Ordinal);
    private bool _liveDraftPruning;
    private bool _wsSignal;
    private readonly HashSet<string> _wsDirtyOrderIds = new();
    private CancellationTokenSource? _wsTrailing;
    private Task? _wsCoalescer;
    private TaskCompletionSource<bool>? _wsWake;
    private long _ordersAttemptAt;
    private bool _ordersLastFailed;
    private CancellationTokenSource? _pollNap;
    private string? _stationFeedEtag;
    private readonly Dictionary<string, string> _stationDocEtags = new(StringComparer.Ordinal);
    private KdsStationFeed.Cloud _stationCloud;
    private long _stationCloudRetryAt;
    private bool _stationTicking;
    private bool _settingsApplied;
    private long _settingsFetchedAt;
    private string? _stationSettingsEtag;
    private IReadOnlyDictionary<string, StationOffReason> _stationOff = new Dictionary<string, StationOffReason>();
    private (string, string)? _setOverride;
    private bool _setSwitchBusy;
    private readonly LanOrderDocReader _docReader;
    private readonly Dictionary<string, (JsonObject, IReadOnlyDictionary<string, KcProduct>, KitchenCard)> _builtCards = new(StringComparer.Ordinal);

    /// <summary>
    /// Tracked background tasks; every read and write of the list happens under a lock on the list
    /// itself.
    /// </summary>
    private readonly List<Task> _launched = new();
    private void Launch(Func<Task> work)
    {
        var t = Guard(work);
        // Completed tasks are pruned on each add so the list holds only work still running.
        lock (_launched) { _launched.RemoveAll(t => t.IsCompleted); _launched.Add(t); }
    }
    private async Task Guard(Func<Task> work)
    {
        // Cancellation ends the work silently; any other exception is logged as a warning with its
        // message only and never reaches the caller of `Launch`.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _d.Log?.Warn("kds", "board: " + ex.Message); }
    }

    /// <summary>Сколько фоновых работ ещё не отработало (нет в обойме — 0).</summary>
    internal int ActiveWork { get { lock (_launched) { _launched.RemoveAll(t => t.IsCompleted); return _launched.Count; } } }
    /// <summary>Ждёт, пока вся текущая фоновая работа стола отработает.</summary>
    internal async Task IdleAsync()
    {
        // Loops because awaited work can launch more, as `StationTickAsync` does with
        // `RefreshJournalPatchesAsync`; it returns only when a fresh snapshot finds nothing
        // running.
        while (true)
        {
            Task[] snapshot;
            lock (_launched) { _launched.RemoveAll(t => t.IsCompleted); snapshot = _launched.ToArray(); }
            if (snapshot.Length == 0) return;
            await Task.WhenAll(snapshot);
        }
    }

    public KdsBoard(KdsBoardDeps deps)
    {
        _d = deps;
        // Event handlers below are marshalled to whatever context is current here, so the board
        // should be built on the thread that owns the UI; with no context they run on the raising
        // thread.
        _ctx = SynchronizationContext.Current;
        _actions = new OrderActionsRepository(deps.Sink, LocationOfDomain);
        _receiver = new ExpoReceiveCommands(
            cloudFetch: async (domain, orderId) => {
                // Any fetch failure is reported to the receiver as a null result.
                try { return await _d.Orders.FetchReturnCanonAsync(domain, orderId); }
                catch (Exception) { return null; }
            },
            commit: async (domain, orderId, cmd) => {
                // With a journal engine the return is submitted and awaited for up to 4000 ms;
                // without one it goes straight to the actions repository. Both paths yield a
                // refusal value.
                if (_d.Engine is { } journal)
                {
                    var location = LocationOfDomain(domain);
                    return ExpoReturns.JournalRefusal(await CommandAwait.SubmitAndAwaitAsync(journal,
                        ExpoReturns.Request(domain, orderId, cmd, location), 4000L));
                }
                var result = await _actions.ReceiveReturnAsync(domain, orderId, ExpoReturns.Signal(cmd));
                return ExpoReturns.RefusalOf(result.Success, result.Error);
            });
        // Saved preferences seed the first snapshot, so filters, sound and the locked preset
        // survive restarts.
        var p = deps.Prefs.Load();
        _ui = new KdsUi
        {
            Mode = deps.Prefs.Mode,
            Settings = p.Settings,
            SoundOn = p.SoundOn,
            LocationFilter = p.LocationFilter,
            StationIds = p.StationIds,
            StationKnown = p.StationKnown,
            LockedPresetId = p.PresetId,
            LockedPresetName = p.PresetName,
        };
        _receiver.StatesChanged += states => OnContext(() => Set(_ui with { ExpoReceive = states }));
        if (deps.Engine is { } engine)
            engine.Journal.StatusChanged += _ => OnContext(() => Launch(OnJournalChangedAsync));
        if (deps.Lan is { } lan)
        {
            lan.Changed += () => OnContext(OnLanChanged);
            lan.KdsDraftReceived += (System.Text.Json.Nodes.JsonObject parse) => OnContext(() => OnLiveDraftFrame(parse));
        }
        _docReader = new LanOrderDocReader(bridgeDocs: BridgeDocsSnapshot,
                                           now: _d.Now, cloudSlowMs: _d.CloudSlowMs, delay: _d.Delay);
        _d.Orders.DocReader = _docReader.ReadAsync;
        if (_d.Socket is { } s)
        {
            s.MessageReceived += m => OnContext(() => HandleWs(m));
            s.StateChanged += st => OnContext(() => OnSocketState    (st));
        }
    }

    // ---------------- переходы ---------------------------------------------

    public async Task OnSignedInAsync()
    {
        // Station mode is left first, so its loops and location override do not outlive a
        // signed-in session.
        LeaveStationMode();
        StopLiveJobs();
        string? sub = null;
        // A failed subject lookup leaves `MySub` null instead of blocking sign-in.
        try { sub = await _d.MySub(); } catch (Exception) { }
        Set(_ui with { MySub = sub });
        bool wantCloudStream;
        try { wantCloudStream = _d.CloudWsEnabled(); }
        catch (Exception) { wantCloudStream = true; }
        StartLiveJobs(wantCloudStream);
    }

    public async Task OnSignedOutAsync()
    {
        _journalPatches = new Dictionary<string, OrderOverlay.Patch>();
        _receiver.ClearAll();
        StopLiveJobs();
        if (_d.Socket is { } s) await s.DisconnectAsync();
        _orders = Array.Empty<OrderSummary>();
        _details.Clear(); _itemMeta.Clear(); _builtCards.Clear(); _stationCards.Clear();
        _kitchenProducts = new Dictionary<string, KcProduct>(); _kitchenProductsAt = 0;
        _pending.Clear();
        _hiddenExpoIds.Clear(); _knownArrivedIds = null; _knownExpoIds = null; _expoAlarmArmed = false; _knownOpenIds = null;
        _ordersLastFailed = false;
        _menuLoaded = _settingsLoaded = _presetsLoaded = false;
        _unconfirmedBumps.Clear();
        _canonUnknownOrders.Clear();
        _setOverride = null; _setSwitchBusy = false;
        // A fresh snapshot keeps only user choices: settings, sound, location filter, station ids,
        // locked preset, mode and expo filter.
        Set(new KdsUi { Settings = _ui.Settings, SoundOn = _ui.SoundOn, LocationFilter = _ui.LocationFilter,
            StationIds = _ui.StationIds, LockedPresetId = _ui.LockedPresetId, LockedPresetName = _ui.LockedPresetName,
            Mode = _ui.Mode, ExpoFilter = _ui.ExpoFilter });
    }

    public async Task OnStationModeAsync(LocationInfo place)
    {
        StopLiveJobs();
        if (_d.Socket is { } s) await s.DisconnectAsync();
        _ordersLastFailed = true;
        // The given place becomes the only location and the active filter.
        Set(_ui with { StationMode = true, MySub = null, LiveFeed = false,
            Locations = new Loaded<LocationInfo>(place), LocationsNotice = StaffLocationsEmpty.Ok,
            LocationFilter = place.Id, Loading = false, Error = null });
        // Seeds the list only when nothing is in memory: first from the stored station snapshot
        // with its etag and time, otherwise from the repository's aged copy. Errors are ignored so
        // station mode still starts.
        if (_orders.Count == 0)
        {
            try
            {
                if (_d.StationSnapshot is { } snapStore
                        && await snapStore.PeekAsync() is (var viewDoc, var viewTag, var viewAt))
                {
                    _orders = OrdersRepository.ParseAggregate(viewDoc);
                    _stationFeedEtag = viewTag;
                    if (viewAt > 0) Set(_ui with { LastSyncAt = viewAt });
                }
                else
                {
                    var peek = await _d.Orders.PeekOrdersAgedAsync();
                    if (peek is (var viewOrders, var agedAt))
                    {
                        _orders = viewOrders;
                        if (agedAt > 0) Set(_ui with { LastSyncAt = agedAt });
                    }
                }
            }
            catch (Exception) { }
        }

        _lanBound = false; BindLan();
        // Both station loops share this token, so cancelling `_live` ends them together.
        _live = new CancellationTokenSource();
        var ct = _live.Token;
        Launch(() => StationLoopAsync(ct));
        Launch(() => StationClockAsync(ct));
        Rebuild();
    }

    public void LeaveStationMode()
    {
        // Does nothing outside station mode; on leaving, the location filter is restored from
        // preferences because station mode overwrote it with the place id.
        if (!_ui.StationMode) return;
        StopLiveJobs();
        _ordersLastFailed = false;
        Set(_ui with { StationMode = false, LocationFilter = _d.Prefs.Load().LocationFilter });
    }

    private async Task StationLoopAsync(CancellationToken ct)
    {
        // The first tick runs immediately, then one starts every 10000 ms until the token is
        // cancelled.
        while (!ct.IsCancellationRequested)
        {
            StationTick();
            await _d.Delay(TimeSpan.FromMilliseconds(StationTickMs), ct);
        }
    }

    private void StationTick()
    {
        // The attempt time is recorded and the tick is launched without awaiting, so a slow read
        // never delays the loop's schedule.
        _ordersAttemptAt = _d.Now();
        Launch(StationTickAsync);
    }

    private async Task StationTickAsync()
    {
        // A tick that arrives while the previous one is still awaiting is dropped. The flag is set
        // before the first await, so a second launch on the same context sees it.
        if (_stationTicking) return;
        _stationTicking = true;
        try
        {
        var lanSnap = BridgeSnapshot();
        var stationLive = StationActiveSafe();
        // Chooses the source from bridge presence and staleness, station liveness, the remembered
        // cloud state and whether any orders are held.
        var feedSrc = KdsStationFeed.SourceOf(lanSnap is not null, lanSnap?.Meta.Stale ?? false,
                                              stationLive, _stationCloud, _orders.Count > 0);
        if (feedSrc == KdsStationFeed.Source.Bridge)
        {
            ApplyBridgeFeed(_ui.Locations, meta: null, stationMode: true);
        }
        else if (feedSrc == KdsStationFeed.Source.CloudStation)
        {
            // If the cloud read fails, a bridge snapshot, when present, is used for this tick.
            if (!await ApplyStationCloudAsync() && lanSnap is not null)
                ApplyBridgeFeed(_ui.Locations, meta: null, stationMode: true);
        }
        else
        {
            // The cloud is tried only when the station is live and the retry time has passed; for
            // example, after a network error sets the retry 30000 ms ahead, about three ticks fall
            // back to the bridge.
            var cloudApplied = stationLive && !(_d.Now() < _stationCloudRetryAt);
            if (cloudApplied)
                cloudApplied = await ApplyStationCloudAsync();
            if (!cloudApplied && lanSnap is not null)
                ApplyBridgeFeed(_ui.Locations, meta: null, stationMode: true);
        }

        // Runs whichever source was used, so details and journal patches follow the latest list.
        EnsureDetails();
        Launch(RefreshJournalPatchesAsync);
        }
        finally { _stationTicking = false; }
    }

    private bool StationActiveSafe()
    {
        // A throwing liveness check counts as inactive.
        try { return _d.StationFeed is not null && _d.StationActive(); }
        catch (Exception) { return false; }
    }

    private async Task<bool> ApplyStationCloudAsync()
    {
        var feed = _d.StationFeed;
        if (feed is null || !_ui.StationMode) return false;
        string? etag = _stationFeedEtag;
        // The stored etag is reused only when the current non-empty list came from the cloud, so a
        // list from the bridge or a local snapshot is never validated against a cloud tag.
        string openEtag = etag is not null && _orders.Count > 0 && _ui.Source == KdsFeedSource.Cloud
            ? etag : "";
        var depsN = new Dictionary<string, string>
        {
            ["orders-open"] = openEtag,
        };
        // Settings ride along at most once per 55000 ms; fetched at t=0, a tick at 50000 skips
        // them and one at 60000 includes them.
        bool wantSettings = _d.Now() - _settingsFetchedAt >= 55_000L;
        if (wantSettings) depsN["kds-settings"] = _stationSettingsEtag ?? "";
        KdsStationRead read;
        try
        {
            read = await feed.ReadAsync(depsN);
        }
        catch (KdsStationFeedException e)
        {
            // A disabled code or HTTP 503 marks the cloud disabled; any other failure marks it
            // down.
            _stationCloud = e.Code == "kds_station_disabled" || e.Status == 503
                ? KdsStationFeed.Cloud.Disabled
                : KdsStationFeed.Cloud.Down;
            // A server retry-after, in seconds, wins: 12 gives 12000 ms. Otherwise disabled waits
            // 300000 ms, status 0 waits 30000 ms, and any other status waits 60000 ms.
            _stationCloudRetryAt = _d.Now() + (e.RetryAfterSec > 0 ? e.RetryAfterSec * 1000L
                : _stationCloud == KdsStationFeed.Cloud.Disabled ? KitchenCardsTtlMs : e.Status == 0 ? 30_000L : 60_000L);
            _d.Log?.Info("kds", $"облако станции: {e.Status} {e.Code}");
            return false;
        }
        // The read awaited, so station mode may have been left meanwhile; the result is then
        // discarded.
        if (!_ui.StationMode) return false;
        if (wantSettings) ApplyStationSettingsDoc(read);
        // A missing or failed orders document counts as the cloud being down, retried after 60000
        // ms.
        if (!read.Docs.TryGetValue("orders-open", out var openDoc) || openDoc.Error is not null)
        {
            _stationCloud = KdsStationFeed.Cloud.Down;
            _stationCloudRetryAt = _d.Now() + 60_000L;
            return false;
        }
        _stationCloud = KdsStationFeed.Cloud.Up;
        _stationCloudRetryAt = 0;
        var now = _d.Now();
        // The list is unchanged, so only the sync time moves and the other station documents are
        // still read.
        if (openDoc.NotModified)
        {
            Set(_ui with { Loading = false, Error = null, LastSyncAt = now });
            await StationCloudDocsAsync(feed);
            return true;
        }
        var arr = openDoc.Data?["orders"] as JsonArray;
        if (arr is null) return false;
        // Rebuilds the same aggregate text that `ParseAggregate` reads, which is also what the
        // snapshot stores and what station mode parses on start.
        string payload = LanFeedFallback.Aggregate(arr.OfType<JsonObject>().ToList());
        IReadOnlyList<OrderSummary> built;
        try { built = OrdersRepository.ParseAggregate(payload); }
        catch (Exception e)
        {
            _d.Log?.Warn("kds", "лента облака станции: " + e.Message);
            return false;
        }
        // New tickets are detected against the open orders for the current locations before
        // `_orders` is replaced.
        DetectNewTickets(built.Where(o => IsOpenFor(o, _ui.Locations)).Select(o => o.OrderId).ToHashSet());
        _orders = built;
        _stationFeedEtag = openDoc.Etag;
        // Moving off the bridge clears its tag and included set, and journal patches are refreshed
        // for the new source.
        bool wasBridge = _ui.Source == KdsFeedSource.Bridge;
        _bridgeTag = null;
        _bridgeIncluded = null;
        Set(_ui with { Loading = false, Error = null, LastSyncAt = now,
                       Source = KdsFeedSource.Cloud, BridgeName = null,
                       BridgeCloudReachable = false });
        if (wasBridge)
            Launch(RefreshJournalPatchesAsync);
        if (_d.StationSnapshot is { } station)
        {
            // Saving the snapshot is best effort; a failure is only logged and the fresh list
            // stays applied.
            try { await station.SaveAsync(openDoc.Etag, payload); }
            catch (Exception e)
            { _d.Log?.Warn("kds", "снимок станции: " + e.Message); }
        }
        ReconcileLock();
        // Other station documents are read before `Rebuild`, so the rebuilt board uses them as
        // well.
        await StationCloudDocsAsync(feed);
        Rebuild();
        return true;
    }
}
