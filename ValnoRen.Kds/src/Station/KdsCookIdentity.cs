/*
 * Holds the station's cook-identity view state and the closed set of reasons a cook action can be
 * rejected.
 */
namespace ValnoRen.Station;

/// <summary>Aşçı kimliği ve zorunluluk modu.</summary>
public sealed record KdsCookView {
    public bool Enabled { get; init; }
    public bool Required { get; init; }
    public KdsCookSession? Session { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null when not set.
    /// </summary>
    public IReadOnlyList<KdsCook> Cooks { get; init; } = Array.Empty<KdsCook>();
    public int IdleMinutes { get; init; } = KdsCooks.DefaultIdleMinutes;
    public bool Transitional => Enabled && !Required; // etkin ama zorunlu değil
}

/// <summary>Aşçı işlemi red nedeni.</summary>
public abstract record KdsCookError {
    public sealed record Wrong : KdsCookError;
    /// <summary>
    /// Unlike Wrong, Delayed and Locked carry an UntilSec time in seconds.
    /// </summary>
    public sealed record Delayed(long UntilSec) : KdsCookError;
    public sealed record Locked(long UntilSec) : KdsCookError;
}
