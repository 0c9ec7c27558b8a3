using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>The KDS station's authed cloud feed. It answers the cloud's challenge with the station's
/// proof of possession, holds the resulting cloud session, and over it reads the station's documents,
/// reads operation receipts and sends commands for the station's own location.</summary>
public sealed class KdsStationFeed : IKdsStationFeed {
    /// <summary>the cloud route prefix, joined to the API base</summary>
    public const string Path = "/bridge/edge/kds";

    /// <summary>the cloud's session-header name, carried verbatim</summary>
    public const string SessionHeader = "X-Kds-Session";

    /// <summary>renew the cloud session this many seconds BEFORE its own expiry</summary>
    public const long RenewBeforeSec = 60;

    /// <summary>KDS document kinds</summary>
    public const string KindOrdersOpen = "orders-open";
    public const string KindKdsSettings = "kds-settings";

    public const int MaxDocs = 50;
    public const int MaxItems = 50;
    public const int MaxBatch = 32;

    /// <summary>403 codes that mean the request cannot be served yet, so the caller waits</summary>
    private static readonly HashSet<string> WaitCodes =
        new(StringComparer.Ordinal) { "station_unknown", "device_role", "kds_station_disabled" };

    /// <summary>codes by which the cloud refused the path itself</summary>
    private static readonly HashSet<string> PathCodes =
        new(StringComparer.Ordinal)
        {
            "actor_unproven", "forbidden", "unknown_route", "route_unavailable",
        };

    public sealed record Outcome(string Kind, string? Code = null, string? ReceiptState = null);

    /// <summary>the four sources, as shown on the wire</summary>
    public enum Source { Bridge, CloudStation, Cache, None }

    /// <summary>what the host can say about the cloud reaching this device right now</summary>
    public enum Cloud { Up, Down, Disabled }

    /// <summary>precedence is the order: a live bridge; else the active station with the cloud up; else a
    /// present (stale) bridge; else the keyed cache of an active station.</summary>
    public static Source SourceOf(
        bool bridgePresent, bool bridgeStale, bool stationActive, Cloud cloud, bool cache)
    {
        // A bridge that is present and not stale wins outright. A stale bridge still beats the
        // cache but yields to an active station whose cloud is up. The cache counts only for an
        // active station.
        if (bridgePresent && !bridgeStale) return Source.Bridge;
        if (stationActive && cloud == Cloud.Up) return Source.CloudStation;
        if (bridgePresent) return Source.Bridge;
        if (cache && stationActive) return Source.Cache;
        return Source.None;
    }

    /// <summary>the wire word for the source.</summary>
    public static string WireOf(Source s) => s switch
    {
        Source.Bridge => "bridge",
        Source.CloudStation => "cloud-station",
        Source.Cache => "cache",
        _ => "none"
    };

    /// <summary>
    /// Anything other than `up` or `disabled`, including null, is treated as the cloud being down.
    /// </summary>
    public static Cloud CloudOf(string? wire) => wire switch
    {
        "up" => Cloud.Up,
        "disabled" => Cloud.Disabled,
        _ => Cloud.Down
    };

    /// <summary>Classify the answer to one command off the HTTP status and the cloud's own codes.</summary>
    public static Outcome ResultOf(int httpStatus, string? httpCode, JsonObject? result)
    {
        // A 401 here means the session was refused, and the caller should renew it.
        if (httpStatus == 401) return new("renew");
        // A 403 whose code is not a wait code counts as a path refusal. A missing code is reported
        // as `forbidden`.
        if (httpStatus == 403)
            return WaitCodes.Contains(httpCode ?? "")
                ? new("wait", httpCode)
                : new("path", httpCode ?? "forbidden");
        // Any other non-200 status becomes a retry, with a code such as `http_503` when the cloud
        // sent none.
        if (httpStatus != 200) return new("retry", httpCode ?? $"http_{httpStatus}");
        if (result is null) return new("retry", "bad_response");
        var code = Str(result, "code");
        switch (Str(result, "state"))
        {
            case "accepted": return new("stored");
            case "duplicate":
                // a duplicate with a settled receipt reports that receipt's state
                var receiptState = Str(result["receipt"] as JsonObject, "state");
                // A duplicate whose earlier receipt has settled reports that settled state. A
                // missing or pending receipt falls through to `in_progress` or `stored`.
                if (receiptState is not null && receiptState != "pending")
                    return new("receipt", ReceiptState: receiptState);
                return code == "in_progress" ? new("in_progress") : new("stored");
            case "rejected":
                // a refused path is held for an operator unless the cloud already holds it
                return PathCodes.Contains(code ?? "")
                       && !(result["hold"] is JsonValue h && h.TryGetValue(out bool held) && held)
                    ? new("path", code)
                    : new("rejected", code);
            case "retry":
                return new("retry", code);
            default:
                return new("retry", "bad_response");
        }
    }

    /// <summary>
    /// ExpSec is the cloud's expiry in Unix seconds. Inst and Epoch record the binding the session
    /// was minted for.
    /// </summary>
    private sealed record Session(string Token, long ExpSec, string Inst, long Epoch);

    private HttpClient http;
    private Func<KdsStation?> station;
    private Func<string?> apiBase;
    private readonly Func<long> _now;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private volatile Session? _session;

    public KdsStationFeed(HttpClient http, Func<KdsStation?> station, Func<string?> apiBase,
        Func<long>? nowMs = null)
    {
        this.http = http; this.station = station; this.apiBase = apiBase;
        // The clock is in milliseconds, and session checks divide it by 1000 to get seconds.
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Forget the held cloud session.</summary>
    public void Reset() => _session = null;

    /// <summary>Read this station's documents in ONE batch.</summary>
    /// <param name="kinds">KDS kind → ETag this cache already holds</param>
    /// <param name="orders">per-order ETags, sent only when there are any</param>
    public async Task<KdsStationRead> ReadAsync(
        IReadOnlyDictionary<string, string> kinds,
        IReadOnlyDictionary<string, string>? orders = null,
        CancellationToken ct = default)
    {
        var body = await AuthedAsync("docs/read", () =>
        {
            var k = new JsonObject();
            foreach (var (kind, e) in kinds) k[kind] = e;
            var o = new JsonObject { ["kinds"] = k };
            // The `orders` map is omitted entirely when empty or null, instead of being sent as an
            // empty object.
            if (orders is { Count: > 0 })
            {
                var om = new JsonObject();
                foreach (var (key, e) in orders) om[key] = e;
                o["orders"] = om;
            }
            return o;
        }, ct).ConfigureAwait(false);
        return new KdsStationRead(DocsOf(body["docs"]), DocsOf(body["orders"]), Str(body, "generatedAt"));
    }

    /// <summary>Read specific items by key in one batch.</summary>
    public async Task<IReadOnlyDictionary<string, KdsStationDoc>> ReadItemsAsync(
        IReadOnlyDictionary<string, string> items, CancellationToken ct = default)
    {
        // `kinds` is sent empty, so this read asks only for the listed items.
        var body = await AuthedAsync("docs/read", () => new JsonObject
        {
            ["kinds"] = new JsonObject(),
            ["items"] = ObjOf(items)
        }, ct).ConfigureAwait(false);
        return DocsOf(body["items"]);
    }

    /// <summary>Send these commands for the station's own location and return the cloud's per-command
    /// results. A missing binding, a transport error or a refused session throws.</summary>
    public async Task<IReadOnlyList<JsonObject>> SendCommandsAsync(
        IReadOnlyList<JsonObject> commands, CancellationToken ct = default)
    {
        // The location is resolved before any network call, so an unbound station fails with
        // `not_provisioned` without contacting the cloud.
        var loc = Active()?.Binding?.LocationId
                  ?? throw new KdsStationFeedException(-1, "not_provisioned", 0, false);
        var body = await AuthedAsync("commands", () =>
        {
            var arr = new JsonArray();
            // Each command is cloned because a JsonNode that already has a parent cannot be added
            // to another array. This also leaves the caller's objects untouched.
            foreach (var c in commands) arr.Add(c.DeepClone());
            return new JsonObject { ["locationId"] = loc, ["commands"] = arr };
        }, ct).ConfigureAwait(false);
        // A missing or non-array `results` gives an empty list, and non-object entries are
        // dropped.
        return (body["results"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
    }

    /// <summary>Read the operation receipts for these proposals, keyed by <c>operationId</c>. A value
    /// present with <c>null</c> means the result carried no receipt object.</summary>
    public async Task<IReadOnlyDictionary<string, JsonObject?>> ReadOpsAsync(
        IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        var body = await AuthedAsync("ops/read", () =>
        {
            var arr = new JsonArray();
            foreach (var id in ids) arr.Add(id);
            return new JsonObject { ["operationIds"] = arr };
        }, ct).ConfigureAwait(false);
        var outcome = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
        foreach (var r in (body["results"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var id = Str(r, "operationId");
            // An id that appears more than once keeps its last result. Results without a string
            // `operationId` are skipped.
            if (id is not null) outcome[id] = r["receipt"] as JsonObject;
        }
        return outcome;
    }

    private KdsStation? Active()
    {
        // Any exception from the station provider is treated as no station, which callers turn
        // into `not_provisioned`.
        try { return station(); }
        catch (Exception) { return null; }
    }

    /// <summary>POST with the cloud session on the header, renewing the session once on a 401.</summary>
    private async Task<JsonObject> AuthedAsync(string path, Func<JsonObject> body, CancellationToken ct)
    {
        var session = await CurrentSessionAsync(false, ct).ConfigureAwait(false);
        // The body factory is called again for the retry, so each POST serialises a freshly built
        // object.
        try { return await PostAsync(path, body(), session.Token, ct).ConfigureAwait(false); }
        catch (KdsStationFeedException e) when (e.Status == 401)
        {
            // Only one renewal is tried. A second 401 propagates to the caller.
            var renewed = await CurrentSessionAsync(true, ct).ConfigureAwait(false);
            return await PostAsync(path, body(), renewed.Token, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Reuse a valid cloud session; otherwise answer the challenge, PoP it, and take a new one.
    /// The lock keeps the whole exchange single.</summary>
    private async Task<Session> CurrentSessionAsync(bool renew, CancellationToken ct)
    {
        // The exchange runs under the semaphore, so concurrent callers share one challenge and
        // session instead of racing to mint several.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var st = Active() ?? throw new KdsStationFeedException(-1, "not_provisioned", 0, false);
            var b0 = st.Binding ?? throw new KdsStationFeedException(-1, "not_provisioned", 0, false);
            var cached = _session;
            // The session is reused only for the same installation and device epoch, and only
            // until 60 s before it expires. For example, with ExpSec 1000 it is reused up to
            // second 939 and renewed from second 940 on.
            if (!renew && cached is not null && cached.Inst == b0.InstallationId
                && cached.Epoch == b0.DeviceEpoch
                && _now() / 1000 < cached.ExpSec - RenewBeforeSec) return cached;
            // The held session is dropped before the exchange, so a failed challenge or session
            // step leaves nothing stale behind.
            _session = null;
            var challenge = Str(await PostAsync("challenge", new JsonObject
            {
                ["brand"] = b0.Brand, ["ownerId"] = b0.OwnerId,
                ["locationId"] = b0.LocationId, ["installationId"] = b0.InstallationId
            }, null, ct).ConfigureAwait(false), "challenge")
                ?? throw new KdsStationFeedException(200, "bad_response", 0, false);
            string pop;
            // A station refusal becomes a feed exception carrying the station's own code, with
            // status -1.
            try { pop = st.CloudPop(challenge); }
            catch (StationRefusedException e) { throw new KdsStationFeedException(-1, e.Code, 0, false); }
            var minted = await PostAsync("session", new JsonObject { ["pop"] = pop }, null, ct)
                .ConfigureAwait(false);
            var tok = Str(minted, "session")
                      ?? throw new KdsStationFeedException(200, "bad_response", 0, false);
            // Without a numeric `exp`, the session is given five minutes from now, for example
            // 1700000000 becomes 1700000300.
            long exp = minted["exp"] is JsonValue ev && ev.TryGetValue(out long e2)
                ? e2 : _now() / 1000 + 300;
            return _session = new Session(tok, exp, b0.InstallationId, b0.DeviceEpoch);
        }
        finally { _mutex.Release(); }
    }

    private async Task<JsonObject> PostAsync(string path, JsonObject body, string? token, CancellationToken ct)
    {
        var @base = apiBase()?.TrimEnd('/') ?? throw new KdsStationFeedException(-1, "no_api_base", 0, false);
        using var req = new HttpRequestMessage(HttpMethod.Post, @base + Path + "/" + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        if (token is not null) req.Headers.TryAddWithoutValidation(SessionHeader, token);
        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // the caller's cancellation passes through
        catch (HttpRequestException e)                                                  // DNS / connect failures count as network
        {
            // Only socket, name-resolution and connection failures set the network flag. Other
            // transport errors and timeouts leave it false.
            var network = e.InnerException is SocketException
                || e.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError;
            throw new KdsStationFeedException(0, "network: " + e.Message, 0, network);
        }
        catch (TaskCanceledException e)                                                 // request timeout
        { throw new KdsStationFeedException(0, "network: timeout " + e.Message, 0, false); }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonObject? json = null;
            // Unparseable or non-object bodies leave json null. An error status then falls back to
            // `http_<status>`, and a success status becomes `bad_response`.
            try { json = JsonNode.Parse(text) as JsonObject; } catch { }
            int status = (int)resp.StatusCode;
            if (status is < 200 or > 299)
            {
                // Only the delta form of Retry-After is read. A date form or a missing header
                // gives 0.
                long retry = resp.Headers.RetryAfter?.Delta is { } d ? (long)d.TotalSeconds : 0;
                throw new KdsStationFeedException(status, (json is null ? null : Str(json, "error")) ?? $"http_{status}", retry, false);
            }
            return json ?? throw new KdsStationFeedException(status, "bad_response", 0, false);
        }
    }

    private static JsonObject ObjOf(IReadOnlyDictionary<string, string> m)
    {
        var o = new JsonObject();
        foreach (var (k, v) in m) o[k] = v;
        return o;
    }

    /// <summary>kind → document; an entry that is not an object is ignored.</summary>
    private static IReadOnlyDictionary<string, KdsStationDoc> DocsOf(JsonNode? n)
    {
        var d = new Dictionary<string, KdsStationDoc>(StringComparer.Ordinal);
        // A missing or non-object section yields an empty map rather than failing the read.
        if (n is not JsonObject o) return d;
        foreach (var (kind, v) in o)
            if (v is JsonObject row)
                d[kind] = new KdsStationDoc(
                    Str(row, "etag"),
                    row["notModified"] is JsonValue nm && nm.TryGetValue(out bool b) && b,
                    row["data"]?.DeepClone(),
                    Str(row, "error"));
        return d;
    }

    /// <summary>the string value of a field, or <c>null</c> when it is absent or not a string.</summary>
    internal static string? Str(JsonObject? o, string k)
        => o?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
