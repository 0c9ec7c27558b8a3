using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Session;
using ValnoRen.Data;
using ValnoRen.Repo;
using Garvora.Sync.Autonomy;
namespace ValnoRen.Station;
/// <summary>
/// View of this terminal's station need: nothing while signed in as a human (the
/// workstation is managed there), the prepare action until it is provisioned and
/// activated, status after — with the trust held and where.
/// </summary>
public sealed record KdsStationView(
    KdsStationStatus Status,
    string PlaceName = "",
    bool CanPrepare = false,
    bool Busy = false,
    string? Error = null);
/// <summary>Wireable strings + the pure line builder.</summary>
public static class KdsStationLines
{
    public const string ChooseLocation = "choose_location";
    public enum Tone
    {
        Ok,
        Warn,
        Bad,
        Muted
    }
    public sealed record Line(string Text, Tone Tone, string Tag);
    public static IReadOnlyList<Line> Of(KdsStationView v, KdsStationLabels l,
        Func<long, string>? date = null)
    {
        date ??= DefaultDate;
        KdsStationStatus st = v.Status;
        // An absent or unprovisioned status yields this single line; later lines about the key or
        // certificate are meaningless before provisioning.
        if (st is null || !st.Provisioned)
        {
            return [new Line(l.NotProvisioned, Tone.Muted, "kds-station-not-provisioned")];
        }
        List<Line> output = [];
        // Revoked takes precedence over refused, and either hides the active line, so at most one
        // state line appears.
        if (st.Revoked)
        {
            output.Add(new Line(l.Revoked, Tone.Bad, "kds-station-revoked"));
        }
        else if (st.Refused)
        {
            output.Add(new Line(l.Refused, Tone.Bad, "kds-station-refused"));
        }
        else if (st.Active)
        {
            // A blank place name falls back to the raw location id so the active line never shows
            // an empty location.
            output.Add(new Line(l.Active.Replace("{location}",
                v.PlaceName.Length > 0 ? v.PlaceName : st.LocationId),
                Tone.Ok, "kds-station-active"));
        }
        // The clock warning is suppressed once revoked, since the revoked line already marks the
        // station unusable.
        if (st.ClockUncertain.Length > 0 && !st.Revoked)
        {
            output.Add(new Line(l.Clock, Tone.Warn, "kds-station-clock"));
        }
        if (st.KeyPresent)
        {
            output.Add(new Line(l.Key.Replace("{level}", st.KeyLevel), Tone.Muted,
                "kds-station-key-level"));
        }
        // A zero expiry means no certificate date is known, so no line is shown; expired wins over
        // expiring when choosing the tone.
        if (st.CertExpSec > 0 && !st.Revoked)
        {
            output.Add(new Line(l.CertUntil.Replace("{date}", date(st.CertExpSec)),
                st.CertExpired ? Tone.Bad : st.CertExpiring ? Tone.Warn : Tone.Muted,
                "kds-station-cert-exp"));
        }
        return output;
    }
    public static string ErrorText(string code, KdsStationLabels l)
        => code == ChooseLocation ? l.ChooseLocation : l.Failed.Replace("{code}", code);
    /// <summary>
    /// The action for the current state; always offered once revoked/refused so a
    /// re-grant can happen, idempotent otherwise.
    /// </summary>
    public static bool PrepareNeeded(KdsStationStatus? st)
        => st is null || !st.Provisioned || st.Revoked || st.Refused;
    private static string DefaultDate(long sec)
        => DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("d");
}
/// <summary>
/// Where the station's location's config catalogue lives, since prepare has no
/// human signed in by contract (KdsConfigBackend, KdsPlace).
/// </summary>
public sealed record KdsStationPlace(
    string LocationId,
    string DisplayName = "",
    string S3Prefix = "",
    string Currency = "",
    bool GuestOrdersBeforeAcceptance = false)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Prefix/display demote to the code when blank, as <c>PlacePicker</c> offers.</summary>
    public LocationInfo ToLocation() => new(LocationId,
        DisplayName.Length > 0 ? DisplayName : LocationId,
        S3Prefix.Length > 0 ? S3Prefix : LocationId.ToUpperInvariant(),
        Currency, GuestOrdersBeforeAcceptance);
    public static KdsStationPlace Of(LocationInfo l) => new(l.Id, l.DisplayName, l.S3Prefix,
        l.Currency, l.GuestOrdersBeforeAcceptance);
    public static string Encode(KdsStationPlace p) => JsonSerializer.Serialize(p, Json);
    public static KdsStationPlace? Decode(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }
        try
        {
            KdsStationPlace? p = JsonSerializer.Deserialize<KdsStationPlace>(s, Json);
            // A decoded place without a location id is treated as absent, since every other field
            // derives from that id.
            return p is { LocationId.Length: > 0 } ? p : null;
        }
        catch (JsonException)
        {
            // Corrupt stored text reads as no chosen place instead of failing the caller.
            return null;
        }
    }
}
/// <summary>
/// The account identity in use: the station trust's owner and brand while in station
/// mode with an active station, the signed-in session's otherwise.
/// </summary>
public sealed class KdsStationAccount : IKdsAccount
{
    private readonly Func<KdsStation?> _station;
    private readonly Func<bool> _stationMode;
    private readonly IKdsAccount _session;
    public KdsStationAccount(ISessionProviding sessions,
        Func<KdsStation?> station, Func<bool> stationMode)
    {
        _station = station;
        _stationMode = stationMode;
        _session = KdsAccount.Of(sessions);
    }
    public Task<string> OwnerIdAsync(CancellationToken ct = default)
    {
        return Binding() is { } b
            ? Task.FromResult(b.OwnerId)
            : _session.OwnerIdAsync(ct);
    }
    public Task<BrandInfo> BrandAsync(CancellationToken ct = default)
    {
        // A station brand domain that Brands.ByDomain does not resolve falls through to the
        // session's brand rather than returning null.
        return Binding() is { } b && Brands.ByDomain(b.Brand) is { } brand
            ? Task.FromResult(brand)
            : _session.BrandAsync(ct);
    }
    /// <summary>
    /// Station identity applies only when station mode is on and the station is active; any other
    /// state falls back to the signed-in session.
    /// </summary>
    private StationBinding? Binding()
        => _stationMode() && _station() is { Active: true } s ? s.Binding : null;
}
/// <summary>The terminal's own-trust command signer.</summary>
public sealed class KdsStationSigner : IStationCommandSigner
{
    private readonly Func<KdsStation?> _station;
    private readonly Func<bool>? _humanSignedIn;
    public KdsStationSigner(Func<KdsStation?> station, Func<bool>? humanSignedIn = null)
    {
        _station = station;
        _humanSignedIn = humanSignedIn;
    }
    /// <summary>
    /// The command signed as this station; null (left to the human path) while a human is signed
    /// in, without an active station, or when the payload is no kitchen gesture. The station's
    /// refusals (revoked, key_lost, no_right, cook_required, …) surface as StationRefusedException.
    /// </summary>
    public StationSigned? Sign(string type, string targetKind, string targetId, string payloadJson, long seq,
        string operationId, IReadOnlyList<string>? deps = null, string? baseVersion = null)
    {
        if (_humanSignedIn?.Invoke() == true || _station() is not { Active: true } s
            || KdsKitchenFields.DocOf(payloadJson) is not { } doc)
        {
            return null;
        }
        return s.Sign(new KdsKitchenCommand(type, targetKind, targetId, doc, seq, operationId, deps, baseVersion));
    }
}
/// <summary>
/// Last decoded authoritative aggregate in one small file, the cloud etag alongside
/// (the fallback names it in-band). Delta pagination makes memory snapshots
/// incomplete; every save is authoritative, so the file always is. Name, age and
/// acceptance come from the cache at startup — this or the API only ever replaces
/// them. The RAM aggregate stays the screens' own.
/// </summary>
public sealed class FileKdsStationSnapshot : IKdsStationSnapshot
{
    private readonly string _path;
    private readonly System.Func<string?> _key;
    private readonly System.Func<long> _now;
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// Key = the current trust-bound list path (brand/owner/installation; during a
    /// rotation overlap each holds its own), so a key-generation switch can never
    /// present another catalogue's snapshot. <c>now</c> is injectable so tests need
    /// no wall-clock timing.
    /// </summary>
    public FileKdsStationSnapshot(string path, System.Func<string?> key,
        System.Func<long>? now = null)
    {
        _path = path;
        _key = key;
        // Times are Unix milliseconds, so the saved "at" field and FetchedAt share that unit, e.g.
        // 1000 for one second after the epoch.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
    public static string KeyOf(string brand, string ownerId, string installationId)
        => $"station/{brand}/{ownerId}/{installationId}";
    /// <summary>
    /// Temp + rename under the lock; failures escape only to the bridge's fire-
    /// and-forget caller, which logs and leaves the previous file intact.
    /// </summary>
    public async Task SaveAsync(string? etag, string aggregate)
    {
        // With no current key there is nothing to bind the snapshot to, so the save is dropped
        // instead of writing an entry no later peek could match.
        if (_key() is not { } k)
        {
            return;
        }
        JsonObject o = new()
        {
            ["key"] = k,
            ["etag"] = etag,
            ["at"] = _now(),
            ["orders"] = aggregate,
        };
        // One semaphore serialises saves and peeks so a peek never reads the temporary file
        // mid-rename.
        await _io.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, o.ToJsonString()).ConfigureAwait(false);
            // The rename replaces the file in one step, so a reader under the lock sees either the
            // old snapshot or the new one, never a half-written file.
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _io.Release();
        }
    }
    public async Task<(string Json, string? Etag, long FetchedAt)?> PeekAsync()
    {
        if (_key() is not { } k)
        {
            return null;
        }
        await _io.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            // A file that is unreadable, not a JSON object, from another key, or missing its
            // orders yields null rather than a snapshot from a different trust binding or a
            // partial write.
            if ((JsonNode.Parse(await File.ReadAllTextAsync(_path).ConfigureAwait(false))
                    as JsonObject) is not { } o
                || o["key"]?.GetValue<string>() != k
                || o["orders"]?.GetValue<string>() is not { } orders)
            {
                return null;
            }
            // A missing etag stays null, and a missing timestamp reads as 0.
            return (orders, o["etag"]?.GetValue<string>(), o["at"]?.GetValue<long>() ?? 0);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            _io.Release();
        }
    }
}
