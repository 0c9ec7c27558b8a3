using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

/// <summary>What a station document must be bound to when it is checked.</summary>
public sealed record DocContext(string Iss, string Brand, string OwnerId, string LocationId, long NowSec, long StoredVersion, string Role);

/// <summary>The scope a station certificate was issued for.</summary>
public sealed record StationBinding(string Iss, string Brand, string OwnerId, string LocationId, string InstallationId, long DeviceEpoch)
{
    public DocContext DocContext(long nowSec, string role) => new(Iss, Brand, OwnerId, LocationId, nowSec, 0, role);
}

/// <summary>One brand signing key of a trust bundle; <see cref="NotAfter"/> is epoch seconds, 0 for none.</summary>
public sealed record TrustKey(string Kid, long NotAfter);

/// <summary>The brand keys a station trusts, by key id.</summary>
public sealed class TrustSet(IReadOnlyDictionary<string, TrustKey> keys)
{
    public static TrustSet Empty { get; } = new(new Dictionary<string, TrustKey>());
    public IReadOnlyDictionary<string, TrustKey> Keys { get; } = keys;
    public bool IsEmpty => Keys.Count == 0;
}

public sealed record DeviceCert(string Jkt, string InstallationId, long DeviceEpoch);
public sealed record AutonomyRevocation(long Version);
public sealed record RevocationInput(string Token);

public sealed record StationKitchenDocs(string Roster, IReadOnlyDictionary<string, string> Pins);

/// <summary>What the station cloud hands a station on registration.</summary>
public sealed record StationDocs(string Trust, string Certificate, IReadOnlyList<string> Revocations, long RevocationsVersion, StationKitchenDocs? Kitchen);

public sealed record RosterPerson(string Sub, string Name, long Generation, long PinVersion);

/// <summary>A verified kitchen roster.</summary>
public sealed class KitchenRoster(long version, IReadOnlyList<RosterPerson> people)
{
    public long Version { get; } = version;
    public IReadOnlyList<RosterPerson> People { get; } = people;
    public RosterPerson? Person(string sub) => People.FirstOrDefault(p => p.Sub == sub);
}

/// <summary>The cook acting on a station command.</summary>
public sealed record StationOperator(string Sub, long Generation);

/// <summary>A signed command envelope ready for the journal, stamped on guarded time.</summary>
public sealed record StationSigned(string Envelope, long StampMs);

/// <param name="Aux">the callers always pass 0; its meaning is not shown by them.</param>
public sealed record StationCommandSpec(string OperationId, string Type, string TargetKind, string TargetId, long Seq, long StampMs,
    JsonObject Payload, IReadOnlyList<string>? Deps, string? BaseVersion, long RevocationsVersion, long Aux,
    StationOperator? Operator, long RosterVersion);

/// <summary>A v2 (station-signed) command envelope.</summary>
public sealed record StationPacket(JsonObject Envelope);

public sealed record StationCommandContext(TrustSet Trust, DocContext Doc, long NowMs, IReadOnlyList<RevocationInput> Revocations);
public sealed record StationCommandResult(bool Ok, string? Code, StationOperator? Operator);

public static class StationRoles
{
    /// <summary>Command types a kitchen station may sign: the kitchen order update.</summary>
    public static IReadOnlySet<string> KitchenTypes { get; } = new HashSet<string>(StringComparer.Ordinal) { "order.update" };
}

/// <summary>Reads the payload of a compact JWS (header.payload.signature) without checking it.</summary>
public static class JwsParser
{
    public static JsonObject PayloadOf(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) throw new AutonomyException("malformed");
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64))) as JsonObject
                ?? throw new AutonomyException("malformed");
        }
        catch (Exception e) when (e is FormatException or JsonException) { throw new AutonomyException("malformed"); }
    }
}

/// <summary>Typed field getters that refuse with <see cref="AutonomyException"/>.</summary>
public static class JsonFields
{
    public static JsonArray Arr(JsonObject o, string name) =>
        o[name] as JsonArray ?? throw new AutonomyException("bad_" + name);

    public static long Num(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out long n) ? n : throw new AutonomyException("bad_" + name);
}

/// <summary>v2 wire form of station-signed commands: <c>{"v":2,...}</c>. v1 envelopes never look like it.</summary>
public static class V2Wire
{
    public static string Encode(StationPacket packet) => packet.Envelope.ToJsonString();

    public static bool LooksLike(string? envelopeJson)
    {
        if (string.IsNullOrEmpty(envelopeJson)) return false;
        try
        {
            return JsonNode.Parse(envelopeJson) is JsonObject o && o["v"] is JsonValue v && v.TryGetValue(out int n) && n == 2;
        }
        catch (JsonException) { return false; }
    }
}
