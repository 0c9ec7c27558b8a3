namespace Garvora.Sync.Autonomy;

/// <summary>A station document, token or PIN package failed to verify; <see cref="Code"/> names why.</summary>
public sealed class AutonomyException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>The station refuses to act (not provisioned, revoked, no key, no right ...).</summary>
public sealed class StationRefusedException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>The station cloud answered with an error; status 0 means no HTTP answer at all.</summary>
public sealed class StationCloudException(int status, string code) : Exception($"{status} {code}")
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
