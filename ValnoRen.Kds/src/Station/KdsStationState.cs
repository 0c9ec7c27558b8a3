using System.Collections.Generic;

namespace ValnoRen.Station;

/// <summary>
/// The KDS station's CURRENT verifier state, owned by the station
/// itself (it reads its own certificate + key straight off the encrypted
/// disk). Nothing here comes from the BFF: the certificate verifies
/// offline under the pinned Garvora account key, and its <c>iss</c> scope and
/// certificate-key binding are the checks. Immutable, replaced wholesale.
///
/// This is the &quot;station logs its last known KDS trust state&quot;
/// surface: refused or degraded
/// decisions are recorded here, and the device surfaces them in local
/// settings without acting as authority.
/// </summary>
public sealed record KdsStationState
{
    /// <summary>
    /// Explicit version field. Read-side gates must fail
    /// closed on missing/wrong version instead of trusting constructor defaults.
    /// </summary>
    public int V { get; init; } = 1;
    /// <summary>Certificate scope taken at activation.</summary>
    public string Iss { get; init; } = "";
    /// <summary>Certificate scope taken at activation.</summary>
    public string Brand { get; init; } = "";
    /// <summary>Certificate scope taken at activation.</summary>
    public string OwnerId { get; init; } = "";
    /// <summary>Certificate scope taken at activation.</summary>
    public string LocationId { get; init; } = "";
    /// <summary>Certificate scope taken at activation.</summary>
    public string InstallationId { get; init; } = "";
    /// <summary>Pinned certificate-key thumbprint (must equal the loaded key's).</summary>
    public string DeviceJkt { get; init; } = "";
    /// <summary>Certificate device epoch — never moves for this credential.</summary>
    public long DeviceEpoch { get; init; }

    /// <summary>The signed station certificate (public).</summary>
    public string Certificate { get; init; } = "";
    /// <summary>The signed trust document the station currently obeys.</summary>
    public string Trust { get; init; } = "";
    /// <summary>Document id of the active trust document.</summary>
    public long TrustVersion { get; init; }
    /// <summary>The synced revocation list (public thumbprints only).</summary>
    public IReadOnlyList<string> Revocations { get; init; } = [];
    /// <summary>Document id of the revocation list carried in <see cref="Trust"/>.</summary>
    public long RevocationsVersion { get; init; }

    /// <summary>Matching signed label (identity only).</summary>
    public string Label { get; init; } = "";
    /// <summary>Key-protection level of the loaded key (non-authoritative).</summary>
    public string KeyLevel { get; init; } = "";
    /// <summary>Last successful trust refresh (ms) — last-known, never live truth.</summary>
    public long RefreshedAtMs { get; init; }
    /// <summary>Last refresh attempt (ms).</summary>
    public long RefreshTriedAtMs { get; init; }
    /// <summary>Sanitized reason for the last resync failure (client-only).</summary>
    public string LastError { get; init; } = "";

    /// <summary>
    /// Terminal authenticated no-cert refusal from trust resync,
    /// persisted so a zero/invalid body cannot silently extend the old lease.
    /// </summary>
    public bool Refused { get; init; }

    /// <summary>
    /// Self-revocation timestamp (ms); zero when the station has not revoked itself.
    /// </summary>
    public long SelfRevokedAtMs { get; init; }

    /// <summary>
    /// Opaque mint response cached for operator display (operator/location/installation
    /// labels). Identity only — never authority.
    /// </summary>
    public string PlaceJson { get; init; } = "";

    /// <summary>Persisted station clock state.</summary>
    public KdsClockState Clock { get; init; } = new();
}
