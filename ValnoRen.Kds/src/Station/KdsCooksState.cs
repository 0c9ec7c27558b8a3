/*
 * Records persisted or returned by `KdsCooks`: the JSON state it saves through its store, the
 * active session, and the signature-free cook view that `Cooks` returns.
 */
using System.Collections.Generic;
using System.Text.Json;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

public sealed record KdsCook(string Sub, string Name, long Generation, bool HasPin);

public sealed record KdsCookSession(
    string Sub, long Generation, string Name, long StartedAtMs, long LastActivityMs);

public sealed record KdsCooksState
{
    public int V { get; init; } = 1;
    /// <summary>
    /// Raw roster document, verified again on each use. An empty string means no roster.
    /// </summary>
    public string Roster { get; init; } = "";
    public long RosterVersion { get; init; }
    /// <summary>
    /// Maps each sub to its verified pin package JSON.
    /// </summary>
    public Dictionary<string, string> Pins { get; init; } = new();
    public PinCounterState Counter { get; init; } = new();
    public KdsCookSession? Session { get; init; }
    public int IdleMinutes { get; init; } = KdsCooks.DefaultIdleMinutes;
}
