/*
 * Builds the kitchen display's object graph and runs human sign-in and sign-out against it. Create
 * wires auth first, then a session-bound local copy and the station runtime. Next comes sync,
 * whose journal transport picks the human or station path from a shared flag. LAN is added only
 * when the sync engine opened, and last come the cook controller and the board, whose callbacks
 * reach the board through a reference filled in after it is built. OnSignedInAsync belongs right
 * after SignInAsync. SignOutAsync clears the flag before tearing state down.
 */
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Auth.UI;
using Garvora.Core.Canon;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using ValnoRen.Board;
using ValnoRen.Repo;
using ValnoRen.Station;
using ValnoRen.Strings;
using ValnoRen.Platform;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace ValnoRen;

/// <summary>KDS объектный корень: вход человека → локальная копия, sync, LAN, станция и доска заказов.</summary>
public sealed class KdsHost : IAsyncDisposable
{
    /// <summary>
    /// One writer is shared by every host. Its HttpClient has an infinite timeout, so a canon write
    /// is not cut off by HttpClient's default 100-second limit.
    /// </summary>
    private static readonly LocationCanonClient CanonWriter = new(new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan });

    /// <summary>
    /// The same instance is captured by the sync transport factory and the station signer in
    /// Create. Flipping it changes what they read on their next call, and volatile makes writes
    /// from one thread visible to readers on others.
    /// </summary>
    private readonly HumanFlag _human;

    /// <summary>
    /// Private, so instances come only from Create, which builds and links the dependencies in the
    /// needed order.
    /// </summary>
    private KdsHost(AuthServices auth, SyncRuntime sync, LanRuntime? lan, KdsBoard board, KdsLiveSocket socket, KdsPrefs prefs,
        SessionLocalCopy copy, KdsStationRuntime station, HumanFlag human, ICoreLog log)
    {
        Station = station;
        _human = human;
        Copy = copy;
        Auth = auth;
        Sync = sync;
        Lan = lan;
        Board = board;
        Socket = socket;
        Prefs = prefs;
        Log = log;
    }

    public AuthServices Auth { get; }
    public SyncRuntime Sync { get; }
    public LanRuntime? Lan { get; }
    public KdsBoard Board { get; }
    public KdsLiveSocket Socket { get; }
    public KdsPrefs Prefs { get; }
    public ICoreLog Log { get; }

    /// <summary>Локальная копия, привязанная к сеансу человека.</summary>
    public SessionLocalCopy Copy { get; }

    /// <summary>Роль-хост «станция» (вторичный корень рядом с человеком).</summary>
    public KdsStationRuntime Station { get; }

    /// <summary>Общий для человеческого и станционного транспортов журнала флаг «человек вошёл».</summary>
    public sealed class HumanFlag { public volatile bool On; }

    /// <summary>Контроллер кухонного канона (см. <see cref="KdsCookController"/>).</summary>
    public KdsCookController Cooks { get; private init; } = null!;

    /// <summary>
    /// Reads and writes go straight to the shared flag. Within this class only SignOutAsync writes
    /// it, setting it to false.
    /// </summary>
    public bool HumanSignedIn { get => _human.On; set => _human.On = value; }

    /// <summary>Вход человека → обратная связь: копия, S3, sync, LAN. Звать сразу после <c>SignInAsync</c>.</summary>
    public async Task OnSignedInAsync()
    {
        // A failed bind is logged with its message only and swallowed, so sync below is still told
        // about the new identity.
        try { await Copy.BindCurrentAsync(); }
        catch (Exception e) { Log.Warn("local-copy", "привязка копии: " + e.Message); }
        // Runs after the bind attempt whether it succeeded or not.
        await Sync.OnIdentityChangedAsync();
    }

    public static KdsHost Create(AppDataLayout layout, ICoreLog log)
    {
        // auth первым: хранилище, секреты и сессии нужны остальным.
        var auth = GarvoraAuthApp.Create("Kds", Program.Social, log);
        // The copy is opened under the app data layout and then attached to the session manager,
        // so it follows the signed-in identity.
        var copy = LocalCopyRuntime.Port(LocalCopyRuntime.Open(layout, log: log), auth.Sessions, log);
        var storage = new CopyingStorage(auth.Storage, copy);

        var station = KdsStationRuntime.Create(auth, log);

        // HumanFlag — создателю sync (транспорт журнала собирается внутри), затем LAN.
        var human = new HumanFlag();
        // The factory closure reads human.On on every call rather than once, so the choice between
        // the human transport and KdsStationTransport over station.Feed follows the flag live.
        var sync = new SyncRuntime("kds", layout, auth.Storage, auth.Sessions, AppVersion(), null, null, null, null, null, null, null, 6000,
            signals => new HumanOrStationTransport(() => human.On, signals, new KdsStationTransport(station.Feed)));

        // Only set when the journal opened. The signer reads the current station and the flag
        // lazily, not at construction.
        if (sync.Journal is { } journal)
            journal.StationSigner = new KdsStationSigner(() => station.Station, () => human.On);

        // Stays null when the engine did not open. The onRevoked callback captures this variable,
        // and its null check covers a revocation that fires before the assignment below.
        LanRuntime? lan = null;
        if (sync.Engine is not null)
        {
            var grants = new OfflineGrantClient(
                new SecretOfflineGrantStore(auth.Secrets, "offline-grant"),
                () => new ValueTask<string>(auth.Sessions.Brand.ApiBase),
                async () => await auth.Sessions.CurrentIdTokenAsync(),
                () => sync.InstallationId,
                http: null,
                onRevoked: async () => { if (lan is not null) await lan.RevokedAsync(); });
            // The active station is passed as a delegate, so LAN always sees station.Station as it
            // is at call time.
            lan = new LanRuntime("kds", sync.InstallationId, sync.Journal!, sync.Transport!, auth.Sessions, grants,
                LanRuntime.ReplicaDirOf(layout), registry: LanRuntime.RegistryFor(auth.Sessions), activeStation: () => station.Station);
        }
        else log.Warn("sync", "журнал команд не открылся: " + sync.OpenError);

        // Null until the board is built below. The lambdas use ?. and == true, so before then
        // station mode reads as false instead of throwing.
        KdsBoard? boardRef = null;
        // The refresh callback passes true to RefreshIfDueAsync each time the controller asks for
        // it.
        var cooks = new KdsCookController(() => station.Station, () => boardRef?.Ui.StationMode == true,
            async () => await station.RefreshIfDueAsync(true));

        // The account resolves station and station mode per call, so repositories built on it see
        // mode changes without being rebuilt.
        var account = new KdsStationAccount(auth.Sessions, () => station.Station, () => boardRef?.Ui.StationMode == true);
        var liveList = OrdersRepository.CreateLiveList(storage, account, new SessionOrdersListAuth(auth.Sessions), auth.Cache, auth.Http, log);
        var socket = KdsLiveSocket.ForSession(auth.Sessions, null, log);
        var prefs = new KdsPrefs(Path.Combine(layout.Root, "kds-prefs.json"));
        // One sound for every board alert: the volume the board applies is the one each tone plays at.
        var sound = new KitchenSound();

        // Every board sound (Beep, LateBeep, VoidBeep) comes from one KitchenSound instance.
        // ApplySound sets its volume, so the level the board applies is the one each alert plays
        // at.
        var board = new KdsBoard(new KdsBoardDeps
        {
            Orders = new OrdersRepository(storage, account, liveList),
            Locations = new LocationsRepository(storage, account, auth.StaffScope),
            Menu = new KitchenMenuRepository(storage, account),
            Settings = new KdsSettingsRepository(storage, account),
            Sink = sync.Signals,
            Prefs = prefs,
            Engine = sync.Engine,
            Lan = lan,
            Socket = socket,
            MySub = async () => await auth.Sessions.CurrentUserSubAsync(),
            CloudWsEnabled = () => auth.Sessions.CloudWsEnabled,
            Beep = sound.Beep,
            LateBeep = sound.LateAlert,
            VoidBeep = sound.VoidAlert,
            ApplySound = p => sound.Volume = p.Volume,
            Locale = () => GarvoraLanguage.Current,
            Texts = Texts(),
            Log = log,
            // станция принимает канал (фид) и кухонный снимок; догоняющее исполнение — только пока активна станция.
            StationFeed = station.Feed,
            StationActive = () => station.Station is { Active: true },
            CookGate = cooks.Gate,
            WriteLocationCanon = async (canon, loc, patch, op) =>
            {
                // Read on each write, so the current brand's API base is used.
                var api = auth.Sessions.Brand.ApiBase;
                // Свежайший токен на КАЖДУЮ попытку записи.
                var tok = await auth.Sessions.CurrentIdTokenAsync();
                // Goes through the shared static writer and returns its result to the board
                // unchanged.
                return await CanonWriter.WriteAsync(api, tok, canon, loc, patch, op);
            },
            // Последний ок снимок канала.
            StationSnapshot = new FileKdsStationSnapshot(
                Path.Combine(layout.Root, "kds-station-feed.json"),
                () => station.Station?.Binding is { } b
                    ? FileKdsStationSnapshot.KeyOf(b.Brand, b.OwnerId, b.InstallationId) : null),
        });
        // Closes the late binding, so the station-mode lambdas handed to cooks and account now
        // read the real board UI.
        boardRef = board;

        // Cooks is set through its init accessor because the controller is created before the
        // host.
        return new KdsHost(auth, sync, lan, board, socket, prefs, copy, station, human, log)
        {
            Cooks = cooks,
        };
    }

    /// <summary>
    /// Returns a new set on each call. StationHandoffSignIn is resolved from the language current
    /// at build time, while StationSetOn stays a function of the station name.
    /// </summary>
    public static KdsTexts Texts() => new()
    {
        SaveError = KdsStrings.SaveError,
        SaveNotConfirmed = KdsStrings.SaveNotConfirmed,
        DeletedItem = KdsStrings.DeletedItem,
        HandedOverToast = KdsStrings.HandedOverToast,
        UnknownStationPreset = KdsStrings.UnknownStationPreset,
        ErrorNetwork = KdsStrings.ErrorNetwork,
        StaffNoLocations = UiStrings.StaffNoLocations,
        StaffLocationsFailed = UiStrings.StaffLocationsFailed,
        LifecycleSelfReceive = KdsStrings.LifecycleSelfReceive,
        LifecycleReadError = KdsStrings.LifecycleReadError,
        LifecycleDialogStale = KdsStrings.LifecycleDialogStale,
        LifecycleStatePending = KdsStrings.LifecycleStatePending,
        StationHandoffSignIn = KdsStationLabels.Of(GarvoraLanguage.Current).HandoffSignIn,
        StationSetOn = name => KdsStrings.WinStationSetOn(name),
        StationSetOff = KdsStrings.WinStationSetOff,
        StationSetForbidden = KdsStrings.WinStationSetForbidden,
        StationSetFailed = KdsStrings.WinStationSetFailed,
        PinnedBump = KdsStrings.WinPinnedBump,
        StopListFailed = KdsStrings.StopListFailed,
        ActionStationSignIn = KdsStrings.ReasonStationSignIn,
        ActionReprintNoKdsPrinter = KdsStrings.ReasonReprintNoKdsPrinter,
        ReprintNothing = KdsStrings.InfoReprintNothing,
    };

    /// <summary>Версия приложения для метаданных.</summary>
    public static string AppVersion() =>
        typeof(KdsHost).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>Выход человека: доска сбрасывается, LAN останавливается, копия очищается, sync узнаёт о смене личности.</summary>
    public async Task SignOutAsync()
    {
        // Cleared first, so the transport and signer stop taking the human path before the board
        // and LAN are torn down.
        HumanSignedIn = false;
        await Board.OnSignedOutAsync();
        // revoke: false stops LAN without revoking, unlike the onRevoked path, which calls
        // RevokedAsync.
        if (Lan is not null) await Lan.StopAsync(revoke: false);
        await Auth.Gateway.SignOutAsync();
        // The local copy is purged only after the gateway sign-out has completed.
        Copy.Copy.PurgeAll();
        // Sync is notified last, once the board, LAN, session and copy reflect the signed-out
        // state.
        await Sync.OnIdentityChangedAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // The station is released first, then the board, then LAN (again without revoking), and
        // sync last.
        await Station.DisposeAsync();
        await Board.DisposeAsync();
        if (Lan is not null) await Lan.StopAsync(revoke: false);
        Sync.Dispose();
    }
}
