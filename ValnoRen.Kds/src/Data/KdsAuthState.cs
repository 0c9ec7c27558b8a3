/*
 * Keeps the kitchen display's sign-in state as an immutable record: the tokens, the last identity,
 * the verification time, a failed-attempt count, an owner id and the permission and access-policy
 * objects. Every constructor argument is optional, so an empty state is just new KdsAuthState().
 */
using Garvora.Auth;

namespace ValnoRen.Data;

public sealed record KdsAuthState
{
    public KdsAuthState(
        string? ucodeToken = null,
        string? cashierUcodeToken = null,
        string? lastIdentity = null,
        DateTimeOffset? ucodeVerifiedAt = null,
        int failedAttempts = 0,
        string? ownerId = null,
        PermissionClaims? permissions = null,
        AccessSegmentsPolicy? segmentsPolicy = null)
    {
        this.ucodeToken = ucodeToken;
        this.cashierUcodeToken = cashierUcodeToken;
        this.lastIdentity = lastIdentity;
        this.ucodeVerifiedAt = ucodeVerifiedAt;
        this.failedAttempts = failedAttempts;
        this.ownerId = ownerId;
        this.permissions = permissions;
        this.segmentsPolicy = segmentsPolicy;
    }

    public string? ucodeToken { get; init; }
    public string? cashierUcodeToken { get; init; }
    public string? lastIdentity { get; init; }
    public DateTimeOffset? ucodeVerifiedAt { get; init; }
    public int failedAttempts { get; init; }
    public string? ownerId { get; init; }
    public PermissionClaims? permissions { get; init; }
    public AccessSegmentsPolicy? segmentsPolicy { get; init; }

    /// <summary>
    /// Replaces the synthesized ToString, which would print every property value, so that logs show
    /// only whether secrets are present. ownerId becomes one bullet per character, e.g. "ab12"
    /// prints as "••••", which leaves its length visible.
    /// </summary>
    public override string ToString() =>
        $"KdsAuthState {{ has_ucodeToken = {ucodeToken is not null}, has_cashierUcodeToken = {cashierUcodeToken is not null}, has_lastIdentity = {lastIdentity is not null}, ucodeVerifiedAt = {ucodeVerifiedAt?.ToString() ?? "null"}, failedAttempts = {failedAttempts}, ownerId = {(ownerId is not null ? new string('•', ownerId.Length) : "null")}, has_permissions = {permissions is not null}, has_segmentsPolicy = {segmentsPolicy is not null} }}";
}
