/*
 * Holds the kitchen display's state as an immutable KdsUi value that is only ever replaced through
 * Set, which raises Changed, alongside private caches of orders, details, cards and pending
 * statuses. Handlers for the journal engine, the LAN link and the web socket are routed through
 * OnContext, so they run on the synchronization context captured when the board was constructed.
 * Background work goes through Launch, which wraps it in Guard and records the task so IdleAsync
 * and ActiveWork can track it. Sign-in, sign-out and station mode swap between live jobs and a
 * station loop. That loop ticks every FlashMs and reads orders from the bridge or the station
 * cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Sync;
using Patch = Garvora.Sync.OrderOverlay.Patch;

namespace ValnoRen.Board;

/// <summary>
/// Владелец экрана: состояние и фоновые задачи.
/// Писать везде Set(_ui with {..}), не мутировать _ui.
/// </summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    private const long WsCoalesceMs = 400;
    private const long WsTrailingReadMs = 3500;
    /// <summary>
    /// FlashMs doubles as the station loop period (10 s) and the flash length given to the ring
    /// scheduler.
    /// </summary>
    private const long FlashMs = 10_000;
    private const long ToastMs = 5_000;
    private const long PendingTtlMs = 60_000;
    private const long BumpUndoMs = 8_000;
    private const long StopRefreshMs = 8_000;
    private readonly KdsBoardDeps _d;
    private readonly OrderActionsRepository _actions;
    private readonly ExpoReceiveCommands _receiver;
    private readonly SynchronizationContext? _ctx;
    private readonly List<Task> _launched = [];
    private KdsUi _ui;
    private IReadOnlyList<OrderSummary> _orders = Array.Empty<OrderSummary>();
    private readonly Dictionary<string, OrderFile> _details = new();
    private readonly Dictionary<string, ItemKitchenMeta> _itemMeta = new();
    private readonly List<string> _firedNow = [];
    private (bool Active, IReadOnlySet<string> Ids, IReadOnlySet<string> KnownIds) _recallStation
        = (false, new HashSet<string>(), new HashSet<string>());
    private MenuIndex _menuIndex = MenuIndex.Empty;
    private readonly HashSet<string> _detailFetching = new();
    private readonly HashSet<string> _metaFetching = new();
    private IReadOnlyDictionary<string, KcProduct> _kitchenProducts
        = new Dictionary<string, KcProduct>();
    private long _kitchenProductsAt;
    private bool _kitchenProductsLoading;
    private readonly Dictionary<string, (KitchenCard? Card, string Etag, long At)> _stationCards = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Status, long At)> _pending = new();
    private IReadOnlyDictionary<string, Patch> _journalPatches = new Dictionary<string, Patch>();
    private IReadOnlySet<string>? _knownOpenIds;
    private readonly HashSet<string> _hiddenExpoIds = new();
    private IReadOnlySet<string>? _knownArrivedIds;
    private IReadOnlySet<string>? _knownExpoIds;
    private bool _expoAlarmArmed;
    private bool _menuLoaded;
    private Dictionary<string, (bool Unavailable, long At)> _stopOverrides = new(StringComparer.Ordinal);
    private CancellationTokenSource? _stopRefresh;
    private CancellationTokenSource? _bumpUndoTimer;
    private Dictionary<string, VoidSnapTicket>? _voidSnapshot;
    private string? _voidSnapshotScope;
    private bool _settingsLoaded;
    private bool _presetsLoaded;
    private bool _screenHidden;
    private readonly KdsLineSeen _lineSeen = new(400);
    private CatchUpState _catchUp = new(false, false);
    private string? _lanBoundTo;
    private bool _lanBound;
    private string? _bridgeTag;
    private IReadOnlySet<string>? _bridgeIncluded;
    private readonly Dictionary<string, UnconfirmedBump> _unconfirmedBumps = new(StringComparer.Ordinal);
    private readonly KdsActionOverlay _actionOverlay = new(KitchenMsgReadHoldMs);
    private readonly HashSet<string> _canonUnknownOrders = new();
    private CancellationTokenSource? _live;

    // --- живые черновики
    private IReadOnlyDictionary<string, KdsLiveDraftEntry> _liveDraftMap
        = new Dictionary<string, KdsLiveDraftEntry>(StringComparer.Ordinal);
    private bool _liveDraftPruning;
    private bool _wsSignal;
    private readonly HashSet<string> _wsDirtyOrderIds = new();
    private CancellationTokenSource? _wsTrailing;
    private Task? _wsCoalescer;
    private TaskCompletionSource<bool>? _wsWake;
    /// <summary>
    /// Stamped synchronously by StationTick, even when the launched tick then returns early because
    /// one is already running.
    /// </summary>
    private long _ordersAttemptAt;
    private bool _ordersLastFailed;
    private CancellationTokenSource? _pollNap;
    public const int StationTickMs = 10_000;
    private string? _stationFeedEtag;
    private readonly Dictionary<string, string> _stationDocEtags = new(StringComparer.Ordinal);
    /// <summary>
    /// Last known state of the station cloud feed (Up, Down or Disabled), set only by
    /// ApplyStationCloudAsync and read by KdsStationFeed.SourceOf on each tick.
    /// </summary>
    private KdsStationFeed.Cloud _stationCloud;
    /// <summary>
    /// Earliest Now() value at which the tick's default branch tries the cloud again; reset to 0
    /// after a successful read.
    /// </summary>
    private long _stationCloudRetryAt;
    /// <summary>
    /// Re-entrancy flag: a tick launched while another is still awaiting returns at once instead of
    /// running a second read.
    /// </summary>
    private bool _stationTicking;
    private bool _settingsApplied;
    private long _settingsFetchedAt;
    /// <summary>
    /// Sent as the conditional tag for the kds-settings document, or an empty tag when none is
    /// held.
    /// </summary>
    private string? _stationSettingsEtag;
    private IReadOnlyDictionary<string, StationOffReason> _stationOff
        = new Dictionary<string, StationOffReason>();
    private (string LocationId, string? SetId)? _setOverride;
    private bool _setSwitchBusy;
    public const long StationClockMs = 60_000;
    public const long KitchenCardsTtlMs = 300_000;
    private readonly LanOrderDocReader _docReader;
    private readonly Dictionary<string, (JsonObject Source, IReadOnlyDictionary<string, KcProduct> Products, KitchenCard Card)> _builtCards = new(StringComparer.Ordinal);
    private readonly KitchenMsgWatcher _kitchenMsgWatcher = new();
    private readonly Dictionary<string, long> _kitchenMsgReadLocal = new(StringComparer.Ordinal);
    private const long KitchenMsgReadHoldMs = 90_000;
    private readonly KitchenRingScheduler _ring = new(FlashMs);
    private readonly LateAlertTracker _late = new();

    /// <summary>
    /// Captures SynchronizationContext.Current, so the board must be created on the thread that
    /// owns the UI; created elsewhere, OnContext runs every action inline.
    /// </summary>
    public KdsBoard(KdsBoardDeps deps)
    {
        _d = deps;
        _ctx = SynchronizationContext.Current;
        _actions = new OrderActionsRepository(deps.Sink, domain => LocationOfDomain(domain));
        _receiver = new ExpoReceiveCommands(
            async (domain, orderId) =>
            {
                // Any fetch failure becomes null for the receiver rather than an exception.
                try { return await _d.Orders.FetchReturnCanonAsync(domain, orderId); }
                catch (Exception) { return null; }
            },
            // с журналом — команда уходит через движок и ждёт исхода;
            // без журнала — прямой сигнал возврата
            async (domain, orderId, cmd) =>
            {
                var engine = _d.Engine;
                if (engine is not null)
                {
                    var loc = LocationOfDomain(domain);
                    var result = await CommandAwait.SubmitAndAwaitAsync(
                        engine,
                        ExpoReturns.Request(domain, orderId, cmd, loc, null),
                        4_000);
                    return ExpoReturns.JournalRefusal(result);
                }
                // With no engine, the return is sent directly through the actions repository and
                // its success flag and error are turned into a refusal.
                var r = await _actions.ReceiveReturnAsync(domain, orderId, ExpoReturns.Signal(cmd));
                return ExpoReturns.RefusalOf(r.Success, r.Error);
            });

        // Preferences are loaded once here to seed the UI; Mode comes from the prefs object itself
        // rather than from the loaded value.
        var prefs = deps.Prefs.Load();
        _ui = new KdsUi
        {
            Mode = deps.Prefs.Mode,
            Settings = prefs.Settings,
            SoundOn = prefs.SoundOn,
            Sound = prefs.Sound,
            LocationFilter = prefs.LocationFilter,
            StationIds = prefs.StationIds,
            StationKnown = prefs.StationKnown,
            LockedPresetId = prefs.PresetId,
            LockedPresetName = prefs.PresetName,
            SchemeNoticeDismissed = prefs.SchemeNoticeDismissed
        };
        // The saved sound is applied immediately so playback matches the UI before any user
        // action.
        deps.ApplySound?.Invoke(prefs.Sound);
        _receiver.StatesChanged += states => OnContext(() => Set(_ui with
        {
            ExpoReceive = states
        }));

        var engine = deps.Engine;
        if (engine is not null)
            engine.Journal.StatusChanged += _ => OnContext(() => Launch(OnJournalChangedAsync));
        var lan = deps.Lan;
        if (lan is not null)
        {
            lan.Changed += () => OnContext(OnLanChanged);
            lan.KdsDraftReceived += d => OnContext(() => OnLiveDraftFrame(d));
        }
        // The reader is built before being handed to the orders repository, so order document
        // reads go through the bridge snapshot, with cloud slowness and delay taken from deps.
        _docReader = new LanOrderDocReader(BridgeDocsSnapshot, deps.Now,
            deps.CloudSlowMs, deps.Delay);
        deps.Orders.DocReader = _docReader.ReadAsync;
        var socket = deps.Socket;
        if (socket is not null)
        {
            socket.MessageReceived += m => OnContext(() => HandleWs(m));
            socket.StateChanged += s => OnContext(() => OnSocketState(s));
        }
    }

    public KdsUi Ui => _ui;

    public event Action<KdsUi>? Changed;

    /// <summary>Состояние реального сокета — для бейджа соединения.</summary>
    public WsState SocketState => _d.Socket?.State ?? WsState.Disconnected;

    public event Action<WsState>? SocketStateChanged;

    /// <summary>
    /// Replaces the state first, then notifies synchronously, so handlers reading Ui already see
    /// the new value.
    /// </summary>
    private void Set(KdsUi next)
    {
        _ui = next;
        Changed?.Invoke(next);
    }

    /// <summary>Возврат на контекст захода: реплика и коллекции живут там; из
    /// фонового потока — Post (та же очередь, порядок владельца сохранён).</summary>
    private void OnContext(Action action)
    {
        // Runs inline when there is no captured context or the caller is already on it; otherwise
        // Post queues the action, so it runs later and in posting order.
        if (_ctx is null || SynchronizationContext.Current == _ctx) { action(); return; }
        _ctx.Post(_ => action(), null);
    }

    private void Launch(Func<Task> work)
    {
        // Guard starts running synchronously up to its first await, so the work's opening steps
        // happen inside the Launch call.
        var t = Guard(work);
        lock (_launched)
        {
            // Completed tasks are pruned on every launch to keep the list from growing.
            _launched.RemoveAll(x => x.IsCompleted);
            _launched.Add(t);
        }
    }

    private async Task Guard(Func<Task> work)
    {
        // Cancellation is the normal way loops stop and is ignored; other errors are logged by
        // message only and never rethrown, so callers of Launch never see a failure.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { _d.Log?.Warn("kds", "board: " + e.Message); }
    }

    /// <summary>Кто из Launch ещё идёт.</summary>
    internal int ActiveWork { get { lock (_launched) { _launched.RemoveAll(x => x.IsCompleted); return _launched.Count; } } }

    internal async Task IdleAsync()
    {
        // Loops because awaited work can launch more, for example a station tick launching
        // RefreshJournalPatchesAsync. It returns only when a fresh snapshot finds nothing running,
        // so it waits on the station loop until that loop is cancelled.
        while (true)
        {
            Task[] pending;
            lock (_launched) { _launched.RemoveAll(x => x.IsCompleted); pending = [.._launched]; }
            if (pending.Length == 0) return;
            await Task.WhenAll(pending);
        }
    }

    public async Task OnSignedInAsync()
    {
        LeaveStationMode();
        StopLiveJobs();
        string? sub = null;
        // If the subject lookup fails, MySub is set to null and sign-in continues.
        try { sub = await _d.MySub(); } catch (Exception) { }
        Set(_ui with { MySub = sub });
        bool ws;
        // If the check throws, the web socket is assumed enabled.
        try { ws = _d.CloudWsEnabled(); } catch (Exception) { ws = true; }
        StartLiveJobs(ws);
    }

    public async Task OnSignedOutAsync()
    {
        // Journal patches and receiver states are dropped before jobs stop, so no later render
        // mixes the old account's data in.
        _journalPatches = new Dictionary<string, Patch>();
        _receiver.ClearAll();
        StopLiveJobs();
        var socket = _d.Socket;
        if (socket is not null) await socket.DisconnectAsync();
        _orders = Array.Empty<OrderSummary>();
        _details.Clear();
        _itemMeta.Clear();
        _builtCards.Clear();
        _stationCards.Clear();
        _kitchenProducts = new Dictionary<string, KcProduct>();
        _kitchenProductsAt = 0;
        _pending.Clear();
        _hiddenExpoIds.Clear();
        _knownArrivedIds = null;
        _knownExpoIds = null;
        _expoAlarmArmed = false;
        _knownOpenIds = null;
        _ordersLastFailed = false;
        _menuLoaded = false;
        _settingsLoaded = false;
        _presetsLoaded = false;
        _setOverride = null;
        _setSwitchBusy = false;
        _unconfirmedBumps.Clear();
        _canonUnknownOrders.Clear();
        // A fresh KdsUi keeps only preference-like fields such as settings, sound, location
        // filter, stations, locked preset, mode, expo filter and scheme notice; everything else
        // returns to its default.
        Set(new KdsUi { Settings = _ui.Settings, SoundOn = _ui.SoundOn, LocationFilter = _ui.LocationFilter, StationIds = _ui.StationIds, LockedPresetId = _ui.LockedPresetId, LockedPresetName = _ui.LockedPresetName, Mode = _ui.Mode, ExpoFilter = _ui.ExpoFilter, Sound = _ui.Sound, StationKnown = _ui.StationKnown, SchemeNoticeDismissed = _ui.SchemeNoticeDismissed });
    }

    // --- станция ---

    public async Task OnStationModeAsync(LocationInfo place)
    {
        // The socket is disconnected because station mode reads orders only through the tick loop.
        StopLiveJobs();
        var socket = _d.Socket;
        if (socket is not null) await socket.DisconnectAsync();
        _ordersLastFailed = true;
        // Locations narrow to the single place and the filter is set to its id; LeaveStationMode
        // later restores the filter from prefs.
        Set(_ui with
        {
            StationMode = true, MySub = null, LiveFeed = false,
            Locations = [place],
            LocationsNotice = StaffLocationsEmpty.Named,
            LocationFilter = place.Id, Loading = false, Error = null
        });
        // Cached orders are used only when the board is empty: first the station snapshot, then
        // the repository's aged orders.
        if (_orders.Count == 0)
        {
            try
            {
                var snap = _d.StationSnapshot is { } sstore ? await sstore.PeekAsync() : null;
                if (snap is not null)
                {
                    _orders = OrdersRepository.ParseAggregate(snap.Value.Json);
                    // The snapshot's tag is kept, but ApplyStationCloudAsync sends it only while
                    // the UI source is Cloud.
                    _stationFeedEtag = snap.Value.Etag;
                    if (snap.Value.FetchedAt > 0)
                        Set(_ui with { LastSyncAt = snap.Value.FetchedAt });
                }
                else
                {
                    var aged = await _d.Orders.PeekOrdersAgedAsync();
                    if (aged is { } old)
                    {
                        _orders = old.Orders;
                        if (old.FetchedAtMs > 0) Set(_ui with { LastSyncAt = old.FetchedAtMs });
                    }
                }
            }
            catch (Exception) { }
        }
        // Clearing the flag makes BindLan bind again for the station.
        _lanBound = false;
        BindLan();
        // Both station loops share this token, so cancelling it stops them together.
        _live = new CancellationTokenSource();
        var ct = _live.Token;
        Launch(() => StationLoopAsync(ct));
        Launch(() => StationClockAsync(ct));
        // Rendering right away shows any seeded orders without waiting for the first tick.
        Rebuild();
    }

    public void LeaveStationMode()
    {
        // A no-op outside station mode, so sign-in can call it unconditionally.
        if (!_ui.StationMode) return;
        StopLiveJobs();
        _ordersLastFailed = false;
        // место восстановлено из prefs
        Set(_ui with { StationMode = false, LocationFilter = _d.Prefs.Load().LocationFilter });
    }

    /// <summary>Цикл станции: тик раз в FlashMs, пока не отменён.</summary>
    private async Task StationLoopAsync(CancellationToken ct)
    {
        // The first tick runs immediately, then each later one after a FlashMs (10 s) delay.
        while (!ct.IsCancellationRequested)
        {
            StationTick();
            await _d.Delay(TimeSpan.FromMilliseconds(FlashMs), ct);
        }
    }

    /// <summary>Один запуск тика: момент попытки отмечается сразу при запуске.</summary>
    private void StationTick()
    {
        _ordersAttemptAt = _d.Now();
        Launch(StationTickAsync);
    }

    private async Task StationTickAsync()
    {
        // The flag is checked and set before the first await, so a tick launched while this one
        // awaits sees it and returns.
        if (_stationTicking) return;
        _stationTicking = true;
        try
        {
            var bridge = BridgeSnapshot();
            var cloud = StationActiveSafe();
            // Chooses the feed from whether a bridge exists and is stale, whether the cloud is
            // active, the last cloud state and whether any orders are held.
            var source = KdsStationFeed.SourceOf(
                bridge is not null, bridge?.Meta.Stale == true,
                cloud, _stationCloud, _orders.Count > 0);
            switch (source)
            {
                case KdsStationFeed.Source.Bridge:
                    ApplyBridgeFeed(_ui.Locations, null, true);
                    break;
                case KdsStationFeed.Source.CloudStation:
                    // If the cloud read fails and a bridge exists, the bridge feed is applied in
                    // the same tick.
                    if (!await ApplyStationCloudAsync() && bridge is not null)
                        // облако не ответило — лента моста
                        ApplyBridgeFeed(_ui.Locations, null, true);
                    break;
                default:
                    // The cloud is tried only once its retry time has passed. For example, after a
                    // 503 with no Retry-After it is skipped for 300000 ms and the bridge is used
                    // instead.
                    var station = cloud && _d.Now() >= _stationCloudRetryAt;
                    if (station)
                        station = await ApplyStationCloudAsync();
                    if (!station && bridge is not null)
                        ApplyBridgeFeed(_ui.Locations, null, true);
                    break;
            }
            // Whichever source was used, missing details are fetched and journal patches refreshed
            // in the background.
            EnsureDetails();
            Launch(RefreshJournalPatchesAsync);
        }
        finally { _stationTicking = false; }
    }

    private bool StationActiveSafe()
    {
        // A missing feed, or StationActive throwing, both count as inactive.
        try { return _d.StationFeed is not null && _d.StationActive(); }
        catch (Exception) { return false; }
    }

    private async Task<bool> ApplyStationCloudAsync()
    {
        var feed = _d.StationFeed;
        if (feed is null || !_ui.StationMode) return false;
        // A tag is sent only for a non-empty list that came from the cloud; otherwise the tag is
        // empty, because one left from a bridge-fed list would not describe what is on screen.
        var etag = _stationFeedEtag is { } tag && _orders.Count > 0 && _ui.Source == KdsFeedSource.Cloud ? tag : "";
        Dictionary<string, string> req = new(StringComparer.Ordinal) {["orders-open"] = etag};
        // Settings ride along at most once per 55 s, with their own conditional tag.
        var wantSettings = _d.Now() - _settingsFetchedAt >= 55_000;
        if (wantSettings) req["kds-settings"] = _stationSettingsEtag ?? "";
        KdsStationRead read;
        try { read = await feed.ReadAsync(req, null); }
        catch (KdsStationFeedException e)
        {
            // An error code of kds_station_disabled or an HTTP 503 means Disabled; any other
            // failure means Down.
            _stationCloud = e.Code == "kds_station_disabled" || e.Status == 503
                ? KdsStationFeed.Cloud.Disabled : KdsStationFeed.Cloud.Down;
            // The server's Retry-After wins (20 s gives 20000 ms). Otherwise Disabled waits
            // KitchenCardsTtlMs (300000), status 0 waits 30000 and any other status waits 60000.
            _stationCloudRetryAt = _d.Now() + (e.RetryAfterSec > 0 ? e.RetryAfterSec * 1000L
                : _stationCloud == KdsStationFeed.Cloud.Disabled ? KitchenCardsTtlMs
                : e.Status == 0 ? 30_000 : 60_000);
            _d.Log?.Info("kds", $"облако станции: {e.Status} {e.Code}");
            return false;
        }
        // Station mode may have been left during the request; the result is then discarded.
        if (!_ui.StationMode) return false; // ушли, пока шла сеть
        // настройки приехали с выдачей
        if (wantSettings) ApplyStationSettingsDoc(read);
        // A missing or failed orders document marks the cloud Down for 60 s, even though settings
        // may already have been applied above.
        if (!read.Docs.TryGetValue("orders-open", out var doc)
            || doc.Error is not null)
        {
            _stationCloud = KdsStationFeed.Cloud.Down;
            _stationCloudRetryAt = _d.Now() + 60_000;
            return false;
        }
        _stationCloud = KdsStationFeed.Cloud.Up;
        _stationCloudRetryAt = 0;
        var now = _d.Now();
        // Not modified: held orders stay as they are and only the sync time and the other station
        // documents are refreshed.
        if (doc.NotModified)
        {
            Set(_ui with { Loading = false, Error = null, LastSyncAt = now });
            await StationCloudDocsAsync(feed);
            return true;
        }
        // With no orders array it returns false, but the cloud state has already been set to Up.
        if (doc.Data?["orders"] is not JsonArray orders) return false;
        // Only object entries are aggregated into the shape that ParseAggregate also reads from
        // the saved snapshot.
        var raw = LanFeedFallback.Aggregate(
            [.. orders.OfType<JsonObject>()]);
        IReadOnlyList<OrderSummary> list;
        try { list = OrdersRepository.ParseAggregate(raw); }
        catch (Exception e)
        {
            _d.Log?.Warn("kds", "лента облака станции: " + e.Message);
            return false;
        }
        // New tickets are detected before _orders is replaced, so the comparison is against the
        // previous list, limited to orders open for the current locations.
        DetectNewTickets(list.Where(o => IsOpenFor(o, _ui.Locations))
            .Select(o => o.OrderId).ToHashSet());
        _orders = list;
        _stationFeedEtag = doc.Etag;
        // лента перешла с моста на облако — связка моста сбрасывается
        var wasBridge = _ui.Source == KdsFeedSource.Bridge;
        _bridgeTag = null;
        _bridgeIncluded = null;
        Set(_ui with
        {
            Loading = false, Error = null, LastSyncAt = now,
            Source = KdsFeedSource.Cloud,
            BridgeName = null, BridgeCloudReachable = false
        });
        if (wasBridge) Launch(RefreshJournalPatchesAsync);
        if (_d.StationSnapshot is { } store)
        {
            // Saving the etag and raw feed lets the next OnStationModeAsync seed from it; a save
            // failure is only logged.
            try { await store.SaveAsync(doc.Etag, raw); }
            catch (Exception e) { _d.Log?.Warn("kds", "снимок станции: " + e.Message); }
        }
        ReconcileLock();
        await StationCloudDocsAsync(feed);
        // Rebuild runs last so the render reflects the new orders, the lock reconciliation and the
        // other documents.
        Rebuild();
        return true;
    }
}
