/*
 * Hosts the KDS station on Windows: it builds a KdsStation over two secret-store namespaces and
 * CNG keys, and leaves Station null if that fails. It registers the station with the cloud and
 * runs a background loop that refreshes every five minutes. One HttpClient is shared by the feed
 * and every cloud client, and DisposeAsync disposes it after cancelling the loop. Brand and place
 * are read again from the station's stored binding and place JSON on every access, and station
 * changes are re-raised through Changed.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.Core.Support;
using ValnoRen.Data;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>Станция KDS: хранилище ключей, регистрация в облаке, периодическое обновление и фид выдачи.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class KdsStationRuntime : IAsyncDisposable
{
    /// <summary>
    /// Re-raised from the station's own Changed; with no station it is never raised.
    /// </summary>
    public event Action? Changed;

    /// <summary>Период обновления станции.</summary>
    public const int TickMs = 5 * 60 * 1000;

    private readonly AuthServices _auth;
    private readonly ICoreLog _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Non-null once Start has run, and it doubles as the guard against starting a second loop.
    /// </summary>
    private CancellationTokenSource? _loop;

    private KdsStationRuntime(AuthServices auth, KdsStation? station, ICoreLog log)
    {
        _auth = auth;
        Station = station;
        _log = log;
        if (station is not null)
        {
            station.Changed += () => Changed?.Invoke();
        }
        // The feed receives getters, so each call sees the current station and API base; an
        // inactive station yields null.
        Feed = new KdsStationFeed(_http,
            () => Station is { Active: true } active ? active : null,
            () => Brand?.ApiBase);
    }

    /// <summary>Фид выдачи станции.</summary>
    public KdsStationFeed Feed { get; }

    /// <summary>Null — зашифрованное хранилище ключей недоступно.</summary>
    public KdsStation? Station { get; }

    public static KdsStationRuntime Create(AuthServices auth, ICoreLog log)
    {
        KdsStation? station = null;
        // Failures here, for example an unavailable encrypted store, are only logged, and Station
        // stays null for callers to check.
        try
        {
            station = new KdsStation(new SecretKdsStationStore(auth.Secrets, "kds-station"), new CngStationKeys(),
                cooks: new SecretKdsStationStore(auth.Secrets, "kds-cooks"));
        }
        catch (Exception e)
        {
            log.Warn("station", $"станция KDS недоступна: {e.Message}");
        }

        return new KdsStationRuntime(auth, station, log);
    }

    public KdsStationPlace? Place => KdsStationPlace.Decode(Station?.State.PlaceJson);

    public BrandInfo? Brand => Brands.ByDomain(Station?.Binding?.Brand);

    /// <summary>Зашифрованное хранилище может быть недоступно — тогда null.</summary>
    public KdsStationStatus? Status()
    {
        // Null both when there is no station and when the station throws.
        try
        {
            return Station?.Status();
        }
        catch (Exception e)
        {
            _log.Warn("station", $"статус станции: {e.Message}");
            return null;
        }
    }

    /// <summary>Доска доступна, когда станция активна и известны локация и бренд.</summary>
    public bool CanHoldBoard => Station is { Active: true } && Place is not null && Brand is not null;

    /// <summary>Совпадают ли учётка и бренд зарегистрированной станции с указанными.</summary>
    public bool SameAccount(string ownerId, string brand)
    {
        var status = Status();
        return status is { Provisioned: true } && status.OwnerId == ownerId && status.Brand == brand;
    }

    /// <summary>
    /// A new client is built per call. The API base comes from the explicit brand, then the
    /// station's bound brand, then the session brand. The token getter returns null on any failure
    /// instead of throwing.
    /// </summary>
    private StationCloudClient Cloud(BrandInfo? brand) => new(_http,
        () => ValueTask.FromResult((brand ?? Brand ?? _auth.Sessions.Brand).ApiBase), async () =>
        {
            try
            {
                return await _auth.Sessions.CurrentIdTokenAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        });

    /// <summary>Регистрация станции в облаке для локации. После успеха — обновление сразу,
    /// не ждём тика.</summary>
    public async Task<KdsStationStatus> RegisterAsync(LocationInfo location, string installationId,
        string name, CancellationToken ct = default)
    {
        // Without a station, registration fails with code 0 and "key_store_unavailable".
        var st = Station ?? throw new StationCloudException(0, "key_store_unavailable");
        var brand = _auth.Sessions.Brand;
        var iss = brand.Circuit is BrandCircuit.YandexCloud ? "garvora:yc" : "garvora:aws";
        var place = KdsStationPlace.Encode(KdsStationPlace.Of(location));
        var status = await Task.Run(() => st.RegisterAsync(Cloud(brand), iss, brand.Domain, location.Id,
            installationId, name, place, ct), ct).ConfigureAwait(false);
        // If the refresh after a successful registration fails, it is only logged and the
        // registration status is still returned.
        try
        {
            await Task.Run(() => st.RefreshAsync(Cloud(brand), ct), ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Warn("station", $"обновление после регистрации: {e.Message}");
        }
        Feed.Reset();
        return status;
    }

    /// <summary>Обновляет сохранённые признаки локации станции по свежему списку локаций.</summary>
    public void RememberPlace(IReadOnlyList<LocationInfo> locations)
    {
        if (Station?.Binding is not { } binding)
        {
            return;
        }
        // The place is left unchanged when the bound location is absent from the fresh list.
        var location = locations.FirstOrDefault(l => l.Id == binding.LocationId);
        if (location is null)
        {
            return;
        }
        var encoded = KdsStationPlace.Encode(KdsStationPlace.Of(location));
        // Writes only when the encoding differs, so unchanged data is not stored again.
        if (encoded != Station.State.PlaceJson)
        {
            Station.SetPlace(encoded);
        }
    }

    /// <summary>Одно обновление, если оно нужно. Таймер зовёт раз
    /// в <see cref="TickMs"/>; <paramref name="force"/> — ручное (регистрация).</summary>
    public async Task<KdsRefreshOutcome?> RefreshIfDueAsync(bool force = false, CancellationToken ct = default)
    {
        if (Station is not { } station)
        {
            return null;
        }
        // When the refresh is neither forced nor due, only the self-revocation check runs.
        if (!force && !station.RefreshDue())
        {
            station.CheckSelfRevoked();
            return null;
        }
        var outcome = await station.RefreshAsync(Cloud(null), ct).ConfigureAwait(false);
        if (outcome != KdsRefreshOutcome.NotDue)
        {
            _log.Info("station", $"обновление станции: {outcome}");
        }
        return outcome;
    }

    /// <summary>Таймер обновления: раз в <see cref="TickMs"/>. Ручной путь
    /// идёт через <see cref="RefreshIfDueAsync"/>.</summary>
    public void Start()
    {
        if (_loop is not null || Station is null)
        {
            return;
        }
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        // The first refresh runs immediately and each later one waits TickMs; errors are logged
        // and the loop goes on, while cancellation during a refresh or a wait ends it.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await RefreshIfDueAsync(ct: ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    _log.Warn("station", $"тик станции: {e.Message}");
                }
                try
                {
                    await Task.Delay(TickMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, ct);
    }

    /// <summary>
    /// Maps exceptions to short codes; any other message is cut to 60 characters, so a
    /// 100-character message keeps its first 60.
    /// </summary>
    public static string ErrorCode(Exception e) => e switch
    {
        StationCloudException se => se.Code,
        StationRefusedException re => re.Code,
        IOException or HttpRequestException => "network",
        _ => e.Message.Length > 60 ? e.Message[..60] : e.Message,
    };

    public ValueTask DisposeAsync()
    {
        // The loop is cancelled before the shared HttpClient is disposed.
        _loop?.Cancel();
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
