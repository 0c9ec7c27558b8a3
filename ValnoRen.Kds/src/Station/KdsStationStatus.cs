namespace ValnoRen.Station;

/// <summary>
/// A STATUS VIEW of the station's current certificate/trust
/// state — report only, never authority. It carries no secrets: booleans,
/// the label, the imprinted scope, and sanitized diagnostics.
///
/// Fields:
/// <list type="bullet">
/// <item><b>Provisioned</b>: a KDS certificate and key are present — the installation holds a credential.</item>
/// <item><b>Active</b>: the station is active.</item>
/// <item><b>Revoked</b>: persisted fail-closed lock.</item>
/// <item><b>Refused</b>: a prior trust resync returned an authenticated no-cert refusal, so the station fails closed.</item>
/// <item><b>KeyPresent</b> / <b>KeyLost</b>: loaded key / key permanently lost; reactivation is required.</item>
/// <item><b>KeyLevel</b>: hardware-backed / software / unknown (non-authoritative).</item>
/// <item><b>Label</b>, Brand, OwnerId, LocationId, InstallationId: the imprinted certificate identity.</item>
/// <item><b>DeviceEpoch</b>: certificate epoch.</item>
/// <item><b>CertExpSec</b>: certificate expiry in Unix seconds (0 when not recorded).</item>
/// <item><b>RefreshedAtMs</b>: last successful trust refresh (Unix ms).</item>
/// <item><b>LastError</b>: sanitized reason for the last resync failure, or empty.</item>
/// <item><b>ClockUncertain</b>: OS-clock regression evidence, empty when none.</item>
/// <item><b>TrustedNowSec</b>: trusted current time in Unix seconds for certificate expiry checks; 0 when unknown.</item>
/// </list>
/// </summary>
public sealed record KdsStationStatus(
    bool Provisioned,
    bool Active,
    bool Revoked,
    bool Refused,
    bool KeyPresent,
    bool KeyLost,
    string KeyLevel,
    string Label,
    string Brand,
    string OwnerId,
    string LocationId,
    string InstallationId,
    long DeviceEpoch,
    long CertExpSec,
    long RefreshedAtMs,
    string LastError,
    string ClockUncertain,
    long TrustedNowSec = 0)
{
    /// <summary>
    /// Expiry pre-warning bound (14 days): a certificate expiring within it
    /// reads as expiring soon.
    /// </summary>
    public const long CertWarnSec = 14L * 24 * 3600;

    /// <summary>CertExpSec elapsed, measured on the trusted clock.</summary>
    public bool CertExpired =>
        CertExpSec > 0 && TrustedNowSec > 0 && TrustedNowSec >= CertExpSec;

    /// <summary>CertExpSec within <see cref="CertWarnSec"/> on the trusted clock (not yet expired).</summary>
    public bool CertExpiring =>
        CertExpSec > 0 && TrustedNowSec > 0 && !CertExpired && (CertExpSec - TrustedNowSec) < CertWarnSec;
}
