/*
 * Runs the repositories, device prefs, cook PIN sessions and station status text against a fresh
 * temporary folder laid out like the app's data folder. InitializeAsync signs an owner in, opens
 * and binds the local copy runtime, and wraps file storage in it. It then builds a station with no
 * keys and an account that reads the station state and mode through closures. Tests write JSON
 * under an owner's data path with Put and read it back through a repository built new for each
 * call.
 */
using System.Text.Json;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Auth.Session;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;

namespace ValnoRen.Tests;

/// <summary>The repositories over a temp data folder (wired as KdsHost wires them), the device prefs file,
/// the cook sign-in rules and the status lines of a station.</summary>
public sealed class RepoStationTests : IAsyncLifetime
{
    /// <summary>
    /// Account ids that become data-folder names for the signed-in owner and for the station owner.
    /// </summary>
    private const string Owner = "owner@cafe.test", StationOwner = "station@cafe.test";
    /// <summary>
    /// A fixed epoch-millisecond instant used as now by the open-order and cook tests.
    /// </summary>
    private const long T0 = 1_700_000_000_000;
    /// <summary>
    /// Web defaults give camelCase property names, the form used for the station record and cook
    /// state written here.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each test instance gets its own temp root, which DisposeAsync deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kds-repo-").FullName;
    private SessionManager _sessions = null!;
    private CopyingStorage _storage = null!;
    private KdsStation _station = null!;
    /// <summary>
    /// The account reads this through a closure, so a test can turn station mode on after the
    /// account is built.
    /// </summary>
    private bool _stationMode;
    private IKdsAccount _account = null!;

    public async Task InitializeAsync()
    {
        var brand = Brands.Local(_root);
        _sessions = new SessionManager(Path.Combine(_root, "session.json"), brand);
        await new AuthGateway(_sessions).SignInAsync(Owner, "any");
        var log = new FileCoreLog(Path.Combine(_root, "log.txt"));
        // The copy runtime is bound before the storage wrapper is built on top of it.
        var copy = LocalCopyRuntime.Port(LocalCopyRuntime.Open(new AppDataLayout(_root), log), _sessions, log);
        await copy.BindCurrentAsync();
        _storage = new CopyingStorage(new FileS3Storage(_root, brand.OrdersPublicBase), copy);
        // An empty key store with no record, so the station stays inactive until a test replaces
        // it.
        _station = Station(new CngStationKeys());
        _account = new KdsStationAccount(_sessions, () => _station, () => _stationMode);
    }

    public Task DisposeAsync() => Task.Run(() => Directory.Delete(_root, true));

    /// <summary>
    /// A new repository and cache on every call, so a later call cannot reuse an earlier call's
    /// in-memory list.
    /// </summary>
    private OrdersRepository Orders() => new(_storage, _account,
        OrdersRepository.CreateLiveList(_storage, _account, new SessionOrdersListAuth(_sessions), new SwrCache()));
    private LocationsRepository Locations() => new(_storage, _account);
    private KitchenMenuRepository Menu() => new(_storage, _account);
    private KdsSettingsRepository Settings() => new(_storage, _account);

    /// <summary>
    /// Owner data lives under data/users/&lt;owner&gt;/ inside the temp root.
    /// </summary>
    private string DataPath(string rel, string owner = Owner) => Path.Combine(_root, "data", "users", owner, rel);

    private void Put(string rel, string json, string owner = Owner) => Write(DataPath(rel, owner), json);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    // ── repositories ────────────────────────────────────────────────────────

    [Fact]
    public async Task Orders_ListIsReadFromTheAccountsAggregate_OpenFollowsTheLocationsGuestSwitch()
    {
        // loc1 turns the guest switch on in its location profile; loc2 has no profile.
        Put("userprofile.json", """{ "locations": { "loc1": { "name": "Cafe" }, "loc2": { "name": "Bar" } } }""");
        Put("locations/loc1/profile.location.json", """{ "settings": { "guestOrdersBeforeAcceptance": true } }""");
        Put("orders.user.json", """
            { "a": { "orderNumber": 42, "locationId": "loc1", "status": "new", "itemIds": [ { "id": "i1", "qty": 1.5 }, { "id": "i2" } ] },
              "b": { "orderNumber": "7", "locationId": "loc1", "status": "placed", "itemsCount": 1 },
              "c": { "locationId": "loc2", "status": "placed", "itemsCount": 1 },
              "d": { "locationId": "loc2", "itemsCount": 2 },
              "e": { "locationId": "loc2", "status": "delivering", "itemsCount": 1, "courierCustody":
                     { "state": "unavailable", "holderSub": "u9", "pickedUpAt": "2025-01-01T10:00:00Z", "attemptId": "t1" } } }
            """);
        var repo = Orders();
        var orders = (await repo.FetchOrdersAsync()).ToDictionary(o => o.OrderId);
        Assert.Equal((42, 3), (orders["a"].OrderNumber, orders["a"].ItemsCount)); // 1.5 + 1 items round up
        // A string order number is parsed as 7, and a missing status reads as new.
        Assert.Equal((7, "new"), (orders["b"].OrderNumber, orders["d"].Status));
        // Only e carries courier custody, so it is the only key in the custody map.
        Assert.Equal(["e"], repo.Custody.Keys);

        var locations = await Locations().FetchUserLocationsAsync();
        // Order a is new. Order b is placed at loc1, where the switch is on. Order c is placed at
        // loc2, where it is off, so it is excluded. Order d defaults to new, and delivering e is
        // not open.
        var open = orders.Values.Where(o => KitchenLogic.IsKitchenOpenOrder(o,
            locations.Single(l => l.Id == o.LocationId).GuestOrdersBeforeAcceptance, T0)).Select(o => o.OrderId).Order();
        Assert.Equal(["a", "b", "d"], open);
    }

    [Fact]
    public async Task Orders_MissingAggregateIsNoOrders_APeekServesTheLastFetchedListFromDisk()
    {
        // With no aggregate file the list is empty rather than an error.
        Assert.Empty(await Orders().FetchOrdersAsync());
        Put("orders.user.json", """{ "a": { "status": "new", "itemsCount": 1 } }""");
        await Orders().FetchOrdersAsync();
        // Even with the source file deleted, the peek still returns the list from the previous
        // fetch.
        File.Delete(DataPath("orders.user.json"));
        Assert.Equal("a", Assert.Single((await Orders().PeekOrdersAsync())!).OrderId);
    }

    [Fact]
    public async Task Orders_DocumentIsReadFromTheUpperCasedDomainFolder()
    {
        // The file sits in an upper-cased domain folder under an upper-cased id, yet lower-case
        // and mixed-case arguments both find it.
        Write(Path.Combine(_root, "orders", "CAFE-ONE", "AB12.order.json"),
            """{ "orderId": "ab12", "locationId": "loc1", "createdAt": "2025-01-01T10:00:00Z", "items": [ { "itemId": "i1", "quantity": 2 } ] }""");
        var doc = await Orders().FetchOrderDetailsAsync("cafe-one", "ab12");
        Assert.Equal(("ab12", 2.0), (doc.OrderId, Assert.Single(doc.Items).Quantity));
        Assert.Equal("ab12", (await Orders().PeekOrderDetailsAsync("Cafe-One", "Ab12"))?.OrderId);
    }

    [Fact]
    public async Task Locations_NameCurrencyAndDomainFolderFromTheLocationProfile_ElseFromTheOwnersEntry()
    {
        Assert.Empty(await Locations().FetchUserLocationsAsync());
        // loc1's own profile overrides the owner's entry, and loc2 has only the owner's entry.
        // loc3 has neither, so its id serves as both name and folder.
        Put("userprofile.json", """{ "locations": { "loc1": { "name": "Old", "domainName": "old" }, "loc2": { "name": "Bar", "domainName": "bar-two" }, "loc3": {} } }""");
        Put("locations/loc1/profile.location.json",
            """{ "name": "Cafe One", "domainName": "cafe-one", "settings": { "currency": "USD", "guestOrdersBeforeAcceptance": "yes" } }""");
        var locations = await Locations().FetchUserLocationsAsync();
        // Domain folders are upper-cased, and currency falls back to GEL when no profile gives
        // one. A peek afterwards returns the same list.
        Assert.Equal([new LocationInfo("loc1", "Cafe One", "CAFE-ONE", "USD"), new LocationInfo("loc2", "Bar", "BAR-TWO", "GEL"),
            new LocationInfo("loc3", "loc3", "LOC3", "GEL")], locations);
        Assert.Equal(locations, (await Locations().PeekUserLocationsAsync())!);
    }

    [Fact]
    public async Task Menu_IndexFromTheStoredMenu_StationsSortedWithItems_ItemsJoinedToTheirCategory()
    {
        // With no stored menu, the shared Empty index instance comes back.
        Assert.Same(MenuIndex.Empty, await Menu().FetchMenuIndexAsync("ru"));
        Put("menu-items.json", """
            { "menu-items": {
              "g1": { "type": "group", "id": "g1", "name": "Grill", "sortOrder": 2 },
              "g2": { "type": "group", "id": "g2", "name": "Bar", "nameTranslations": { "ru": "Бар" }, "sortOrder": 1 },
              "g3": { "type": "group", "id": "g3", "name": "Empty", "sortOrder": 0 },
              "g4": { "type": "group", "id": "g4", "name": "Old", "status": "archived" },
              "i1": { "type": "item", "id": "i1", "name": "Steak", "categoryId": "g1", "cookingTime": "12", "tags": [ "gluten_free", 5, "zz" ] },
              "i2": { "type": "item", "id": "i2", "name": "Mojito", "categoryId": "g2", "stoplist": true,
                      "stoplistByLocation": { "loc1": { "until": "2025-01-02" }, "loc2": {} }, "locationPrices": { "loc1": 1, "loc2": 2 } },
              "i3": { "type": "item", "id": "i3", "name": "Bread" },
              "i4": { "type": "item", "id": "i4", "name": "Soup", "categoryId": "g4" } } }
            """);
        var menu = await Menu().FetchMenuIndexAsync("ru");
        // Groups with items become stations, ordered by sortOrder and named with the translation
        // for the requested language. g3 has no items and is dropped. Archived g4 still appears
        // because Soup points to it, and the dash-named uncategorized station comes last.
        Assert.Equal([("g2", "Бар"), ("g1", "Grill"), ("g4", "Old"), (KitchenMenuRepository.UncategorizedId, "—")],
            menu.Stations.Select(s => (s.Id, s.Name)));
        var steak = menu.Items["i1"];
        // The string cookingTime is parsed to 12. Only gluten_free survives of the tags, so the
        // number and zz are dropped.
        Assert.Equal(("Grill", 12, false), (steak.CategoryName, steak.CookingTime, steak.Archived));
        Assert.Equal(["gluten_free"], steak.Allergens);
        var mojito = menu.Items["i2"];
        Assert.True(mojito.Stoplist);
        // Each per-location stoplist entry keeps its until value or null.
        Assert.Equal(new Dictionary<string, string?> { ["loc1"] = "2025-01-02", ["loc2"] = null }, mojito.StoplistByLocation);
        Assert.Equal(["loc1", "loc2"], mojito.LocationIds);
        // Bread has no category, so it lands under the uncategorized id. Soup's group is archived,
        // so the item reads as Archived.
        Assert.Equal(KitchenMenuRepository.UncategorizedId, menu.Items["i3"].CategoryId);
        Assert.True(menu.Items["i4"].Archived);
    }

    [Fact]
    public async Task Menu_ItemMetaFromTheItemsOwnDocument_MissingItemIsEmpty()
    {
        // A missing item document gives empty meta on fetch but null on peek.
        Assert.Empty((await Menu().FetchItemMetaAsync("i9", "ru")).Variants);
        Assert.Null(await Menu().PeekItemMetaAsync("i9", "ru"));
        Put("menu-items/i9.menu-item.json", """
            { "variantGroups": [ { "variants": [ { "id": "v1", "name": "Small", "nameTranslations": { "ru": "Малый" } }, { "id": "v2" } ] } ],
              "addons": [ { "id": "a1", "name": "Cheese" } ],
              "modifiers": [ { "id": "m1", "options": [ { "id": "o1", "name": "Rare" } ] }, { "options": [ { "id": "o2", "name": "Lost" } ] } ],
              "comboItems": [ { "itemId": "i1", "quantity": 2 }, { "itemId": "i9" }, { "itemId": "i2", "quantity": 0 }, { "itemId": "i3" } ] }
            """);
        var meta = await Menu().FetchItemMetaAsync("i9", "ru");
        // Variant names use the requested translation, then the plain name, then the id. Modifier
        // options are keyed modifierId:optionId, and options under a modifier without an id are
        // dropped. Combo members skip the item itself and a zero quantity, and a missing quantity
        // becomes 1.
        Assert.Equal(new Dictionary<string, string> { ["v1"] = "Малый", ["v2"] = "v2" }, meta.Variants);
        Assert.Equal(new Dictionary<string, string> { ["a1"] = "Cheese" }, meta.Addons);
        Assert.Equal(new Dictionary<string, string> { ["m1:o1"] = "Rare" }, meta.Modifiers);
        Assert.Equal([new ComboMember("i1", 2), new ComboMember("i3", 1)], meta.ComboItems);
    }

    [Fact]
    public async Task KdsSettings_ReadFromTheAccountsFile_MissingFileIsNull()
    {
        Assert.Null(await Settings().FetchAsync());
        Assert.Null(await Settings().FetchRootAsync());
        // s1's name is trimmed and its category ids deduplicated with blanks removed. s2 has an
        // empty name and is dropped.
        Put("kds-settings.json", """{ "stations": [ { "id": "s1", "name": " Grill ", "categoryIds": [ "g1", "g1", " " ], "locationId": "loc1" }, { "id": "s2", "name": "" } ] }""");
        var preset = Assert.Single((await Settings().FetchAsync())!.Stations);
        Assert.Equal(new KdsStationPreset("s1", "Grill", ["g1"], "loc1"), preset);
        // FetchRootAsync also exposes the raw JSON root beside the parsed presets.
        Assert.NotNull((await Settings().FetchRootAsync())!.Value.Root?["stations"]);
        Assert.Equal(preset, Assert.Single((await Settings().PeekAsync())!.Stations));
    }

    [Fact]
    public async Task StationAccount_InStationModeWithAnActiveStation_ReadsTheStationOwnersFolder()
    {
        // The same file holds a different name per owner, so the name read back shows whose folder
        // was used.
        Put("kds-settings.json", """{ "stations": [ { "id": "s", "name": "Session" } ] }""");
        Put("kds-settings.json", """{ "stations": [ { "id": "s", "name": "Station" } ] }""", StationOwner);
        // A record with its key on board makes the station active. With station mode still off,
        // the session owner's file is read.
        _station = Station(new OneKey(Key), Record());
        Assert.Equal("Session", (await Settings().FetchAsync())!.Stations[0].Name);
        _stationMode = true;
        Assert.Equal("Station", (await Settings().FetchAsync())!.Stations[0].Name);
    }

    // ── device prefs ────────────────────────────────────────────────────────

    [Fact]
    public void Prefs_WhatTheUserChangesSurvivesANewInstance_NullsRemoveTheirKeys()
    {
        var path = Path.Combine(_root, "kds-prefs.json");
        var prefs = new KdsPrefs(path);
        // These non-default values must all come back unchanged through a second instance.
        var settings = new KdsSettings { WarnMinOverride = 7, HideDoneOverride = true, KioskMode = true, Brightness = 0.5f };
        prefs.SaveSettings(settings);
        prefs.SaveSound(false);
        // Volume 150 is read back as 100.
        prefs.SaveSoundPrefs(new KitchenSoundPrefs { NewChime = false, LateAlert = true, Volume = 150, RingMode = KitchenRingMode.Continuous });
        prefs.SaveLocationFilter("loc1");
        prefs.SaveStationIds(["g1", "g2"]);
        prefs.SaveStationKnown(["g1", "g2", "g3"]);
        prefs.SaveStationLock("p1", "Grill");
        prefs.SaveSchemeNoticeDismissed();
        prefs.SaveMode(KdsMode.Expo);

        // A second instance over the same file loads what the first one saved.
        var again = new KdsPrefs(path);
        var p = again.Load();
        Assert.Equal(settings, p.Settings);
        Assert.Equal(new KitchenSoundPrefs { NewChime = false, LateAlert = true, Volume = 100, RingMode = KitchenRingMode.Continuous }, p.Sound);
        Assert.Equal((false, "loc1", "p1", "Grill", true, KdsMode.Expo),
            (p.SoundOn, p.LocationFilter, p.PresetId, p.PresetName, p.SchemeNoticeDismissed, again.Mode));
        Assert.Equal(["g1", "g2"], p.StationIds.Order());
        Assert.Equal(["g1", "g2", "g3"], p.StationKnown.Order());

        // Nulls and default settings remove their keys: preset id, name, location filter and the
        // warn override read back null, brightness reads -1, and the station_preset key leaves the
        // file. The first instance's Load sees these changes made through the second. Mode and the
        // sound-off flag stay as saved.
        again.SaveStationLock(null, null);
        again.SaveLocationFilter(null);
        again.SaveSettings(new KdsSettings());
        p = prefs.Load();
        Assert.Equal<object?[]>([null, null, null, null, -1f], [p.PresetId, p.PresetName, p.LocationFilter, p.Settings.WarnMinOverride, p.Settings.Brightness]);
        Assert.DoesNotContain("station_preset", File.ReadAllText(path));
        Assert.Equal((KdsMode.Expo, false), (prefs.Mode, p.SoundOn));
    }

    // ── cook identity and PIN ───────────────────────────────────────────────

    private static KdsCooks Cooks(KdsCooksState state, MemoryKdsStationStore? store = null)
    {
        // Seeds the store with the serialized state, so each KdsCooks starts from that saved JSON.
        // The final delegate returns null.
        store ??= new MemoryKdsStationStore();
        store.Save(JsonSerializer.Serialize(state, Web));
        return new KdsCooks(store, SystemStationClock.Instance, () => null);
    }

    /// <summary>
    /// One PIN entry for u1, plus the given session and idle minutes.
    /// </summary>
    private static KdsCooksState WithPin(KdsCookSession? session = null, int idle = 10) =>
        new() { Pins = new() { ["u1"] = "pkg" }, Session = session, IdleMinutes = idle };

    /// <summary>
    /// A cook session that starts and was last active at T0.
    /// </summary>
    private static readonly KdsCookSession Ana = new("u1", 1, "Ana", T0, T0);

    [Fact]
    public void Cooks_RequiredOnlyOnceAPinIsInstalled_SessionEndsOnIdleOrClockRollback_AndTheEndIsSaved()
    {
        // With no PIN installed, no cook is ever required.
        Assert.False(Cooks(new KdsCooksState()).NeedsCook(T0));
        var store = new MemoryKdsStationStore();
        var cooks = Cooks(WithPin(Ana), store);
        // With a PIN and 10 idle minutes, the session still holds one millisecond before 10
        // minutes. At exactly 10 minutes Current is null, and a new instance on the same store
        // also needs a cook, so the ended session was saved.
        Assert.Equal((true, false), (cooks.Required, cooks.NeedsCook(T0 + 10 * 60_000 - 1)));
        Assert.Null(cooks.Current(T0 + 10 * 60_000));
        Assert.True(new KdsCooks(store, SystemStationClock.Instance, () => null).NeedsCook(T0));
        // A now earlier than the last activity by more than SkewMs ends the session. Idle 0 turns
        // the timeout off, so a day later the session still stands.
        Assert.Null(Cooks(WithPin(Ana)).Current(T0 - KdsCooks.SkewMs - 1));
        Assert.Equal(Ana, Cooks(WithPin(Ana, idle: 0)).Current(T0 + 86_400_000));
    }

    [Fact]
    public void Cooks_ActivityIsSavedEveryFifteenSeconds_IdleKnobClampsToADay_SignOutEndsTheSession()
    {
        var cooks = Cooks(WithPin(Ana));
        // A touch within TouchGranularityMs of the last saved activity is ignored. A touch exactly
        // at the granularity moves LastActivityMs.
        cooks.Touch(T0 + KdsCooks.TouchGranularityMs - 1);
        Assert.Equal(T0, cooks.State.Session!.LastActivityMs);
        cooks.Touch(T0 + KdsCooks.TouchGranularityMs);
        Assert.Equal(T0 + KdsCooks.TouchGranularityMs, cooks.State.Session!.LastActivityMs);
        // SetIdleMinutes clamps to the range 0 to 1440, one day.
        cooks.SetIdleMinutes(5000);
        Assert.Equal(24 * 60, cooks.State.IdleMinutes);
        cooks.SetIdleMinutes(-5);
        Assert.Equal(0, cooks.State.IdleMinutes);
        cooks.SignOut();
        Assert.True(cooks.NeedsCook(T0));
    }

    [Fact]
    public void Cooks_UnlockChecksTheFormatFirst_WithoutStationTrustTheCookIsUnknown_AndNoTryIsCounted()
    {
        var store = new MemoryKdsStationStore();
        var cooks = Cooks(WithPin(), store);
        // 12a4 fails the format check first. A well-formed 1234 gives Unknown here, and the
        // store's JSON is unchanged, so no failed try was recorded.
        Assert.IsType<KdsCookUnlock.Format>(cooks.Unlock("u1", "12a4", T0));
        var before = store.Json;
        Assert.IsType<KdsCookUnlock.Unknown>(cooks.Unlock("u1", "1234", T0));
        Assert.Equal(before, store.Json);
    }

    // ── station status lines ────────────────────────────────────────────────

    [Fact]
    public async Task StationErrors_ReadInTheScreensLanguage_WithoutAnActiveStationTheAccountStaysTheSessions()
    {
        // ErrorText maps the ChooseLocation code to its label, and wraps any other code after the
        // localized failure prefix.
        var ru = KdsStationLabels.Of("ru-RU");
        Assert.Equal((ru.ChooseLocation, "Не удалось: network"),
            (KdsStationLines.ErrorText(KdsStationLines.ChooseLocation, ru), KdsStationLines.ErrorText("network", ru)));
        // Station mode with no active station leaves the account on the session owner.
        _stationMode = true;
        Assert.Equal(Owner, await _account.OwnerIdAsync());
    }

    [Fact]
    public void StationRecordWithoutItsKeyOnBoard_IsNotActive_ReadsAsKeyLost_AndShowsNoActiveLine()
    {
        var en = KdsStationLabels.Of("en");
        // The record names a key the empty store lacks, so it reads as provisioned but not active,
        // with the key missing and lost, and it yields no status lines.
        var lost = Station(new CngStationKeys(), Record()).Status();
        Assert.Equal((true, false, false, true), (lost.Provisioned, lost.Active, lost.KeyPresent, lost.KeyLost));
        Assert.Empty(KdsStationLines.Of(new KdsStationView(lost, "Cafe"), en));
        var onBoard = Station(new OneKey(Key), Record()).Status();
        // With the key present, the lines give the location name and the key level.
        Assert.Equal(["Works without sign-in · Cafe", "Key: software"], KdsStationLines.Of(new KdsStationView(onBoard, "Cafe"), en).Select(l => l.Text));
    }

    // The station as KdsStationRuntime builds it: a record and cooks in the secret store, keys from the key store.
    private KdsStation Station(IStationKeyStore keys, KdsStationState? record = null)
    {
        // The record and the cook state live under separate names in one secret store inside the
        // temp root.
        var secrets = new FileSecretStore(Path.Combine(_root, "secrets"));
        if (record is not null) secrets.Write("kds-station", JsonSerializer.Serialize(record, Web));
        return new KdsStation(new SecretKdsStationStore(secrets, "kds-station"), keys, cooks: new SecretKdsStationStore(secrets, "kds-cooks"));
    }

    /// <summary>
    /// A fixed P-256 key at software level; Record stores its thumbprint as DeviceJkt, which is
    /// what ties the record to this key.
    /// </summary>
    private static readonly IStationKey Key = new TestKey(new Jwk("EC", "P-256", "x", "y"), "software");

    /// <summary>
    /// The owner is StationOwner, so an active station in station mode reads that owner's folder.
    /// </summary>
    private static KdsStationState Record() => new()
    {
        Iss = "garvora:aws", Brand = "local", OwnerId = StationOwner, LocationId = "loc1", InstallationId = "inst-1",
        DeviceJkt = Key.Jwk.Thumbprint(), Certificate = "cert",
    };

    private sealed record TestKey(Jwk Jwk, string Level) : IStationKey;

    /// <summary>
    /// A key store that returns the same key for any name and ignores deletes.
    /// </summary>
    private sealed class OneKey(IStationKey key) : IStationKeyStore
    {
        public IStationKey? Open(string name) => key;
        public IStationKey Create(string name) => key;
        public void Delete(string name) { }
    }
}
