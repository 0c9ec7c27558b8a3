// Stand-in: the hardware (CNG) station key store. No hardware key exists here: Open finds none, Create refuses
// with StationRefusedException("key_unavailable"), Delete has nothing to remove. Jwk thumbprints are real.
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>Public EC key (P-256) of a station key.</summary>
public sealed record Jwk(string Kty, string Crv, string X, string Y)
{
    /// <summary>RFC 7638 thumbprint, base64url.</summary>
    public string Thumbprint()
    {
        var canon = $"{{\"crv\":\"{Crv}\",\"kty\":\"{Kty}\",\"x\":\"{X}\",\"y\":\"{Y}\"}}";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(canon))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

/// <summary>A station's own signing key.</summary>
public interface IStationKey
{
    Jwk Jwk { get; }
    /// <summary>Protection level: hardware / software / unknown.</summary>
    string Level { get; }
}

public interface IStationKeyStore
{
    IStationKey? Open(string name);
    IStationKey Create(string name);
    void Delete(string name);
}

public sealed class CngStationKeys : IStationKeyStore
{
    public IStationKey? Open(string name) => null;
    public IStationKey Create(string name) => throw new StationRefusedException("key_unavailable");
    public void Delete(string name) { }
}

/// <summary>Signs journal commands as the station: null leaves a command as it is (the human path); a refusal throws
/// <see cref="StationRefusedException"/>.</summary>
public interface IStationCommandSigner
{
    StationSigned? Sign(string type, string targetKind, string targetId, string payloadJson, long seq, string operationId,
        IReadOnlyList<string>? deps = null, string? baseVersion = null);
}
