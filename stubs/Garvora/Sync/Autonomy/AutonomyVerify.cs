// Stand-in: the brand-signed station documents (trust bundle, device certificate, revocations, kitchen roster,
// PIN packages, bridge time frames, station command signatures). Only the station cloud issues them, and the
// station cloud is a stand-in that never registers a station, so every signed document and signature is refused
// with the code's own refusal (AutonomyException / StationRefusedException, code "unsupported"); no device is
// revoked, and a PIN check refuses with "pin_mismatch". Parsing helpers and Pin.IsFormat are real.
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

public static class AutonomyDocs
{
    /// <summary>Reads the keys of a trust bundle: <c>[{kid, notAfter?}]</c>.</summary>
    public static TrustSet ParseTrustKeys(JsonArray keys)
    {
        var d = new Dictionary<string, TrustKey>(StringComparer.Ordinal);
        foreach (var k in keys.OfType<JsonObject>())
        {
            var kid = k["kid"] is JsonValue v && v.TryGetValue(out string? s) ? s : throw new AutonomyException("bad_kid");
            d[kid] = new TrustKey(kid, k["notAfter"] is JsonValue n && n.TryGetValue(out long na) ? na : 0);
        }
        return new TrustSet(d);
    }

    public static void VerifyDoc(string kind, string token, TrustSet trust, DocContext ctx) => throw new AutonomyException("unsupported");
    public static DeviceCert VerifyDeviceCert(string token, TrustSet trust, DocContext ctx) => throw new AutonomyException("unsupported");
    public static AutonomyRevocation VerifyRevocation(string token, TrustSet trust, DocContext ctx) => throw new AutonomyException("unsupported");
}

/// <summary>The verified revocation ledger. No revocation token verifies here, so none names a device.</summary>
public sealed class StationRevocations
{
    public StationRevocations(IReadOnlyList<string> tokens, TrustSet trust, DocContext ctx) { }

    public bool IsDeviceRevoked(string locationId, string installationId, long deviceEpoch) => false;
}

public static class AutonomyKitchenRoster
{
    public static KitchenRoster Verify(string token, TrustSet trust, DocContext ctx) => throw new AutonomyException("unsupported");
}

public sealed record PinPerson(string Kind, string Id);
public sealed record PinPackage(PinPerson Person, long Generation);

public static class Pin
{
    /// <summary>A cook PIN is four ASCII digits.</summary>
    public static bool IsFormat(string? pin) => pin is { Length: 4 } && pin.All(char.IsAsciiDigit);

    public static PinPackage VerifyPackage(string json, TrustSet trust, DocContext ctx) => throw new AutonomyException("unsupported");

    /// <summary>No package ever verifies, so no PIN can match one.</summary>
    public static void Check(PinPackage package, string pin) => throw new AutonomyException("pin_mismatch");
}

public static class StationCommands
{
    public static string CloudPop(IStationKey key, string challenge, string ownerId, string brand, string locationId,
        string installationId, long nowSec) => throw new StationRefusedException("unsupported");

    public static JsonObject KitchenPayload(string doc) =>
        JsonNode.Parse(doc) as JsonObject ?? throw new StationRefusedException("kitchen_field_forbidden");

    public static StationPacket Sign(IStationKey key, StationBinding binding, string certificate, StationCommandSpec spec) =>
        throw new StationRefusedException("unsupported");
}

public static class StationCommandVerifier
{
    public static StationCommandResult Verify(StationPacket packet, StationCommandContext ctx) => new(false, "unsupported", null);
}

public static class BridgeTimeFrame
{
    public static (JsonObject? Body, string Error) Verify(string frame, string publicKey, string nonce) => (null, "unsupported");

    public static (ClockReference? Reference, string Error) ToReference(JsonObject body, string installationId, long deviceEpoch, long rttMs) =>
        (null, "unsupported");
}
