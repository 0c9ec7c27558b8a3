namespace Garvora.Sync.Autonomy;

/// <summary>One PIN try at <see cref="NowSec"/> (epoch seconds) for a person, and whether the PIN matched.</summary>
public sealed record PinAttempt(long NowSec, string Sub, bool Ok);

/// <summary>Wrong tries of one person in a row, and until when (epoch seconds) they wait or stand locked.</summary>
public sealed record PinCounterEntry(int Misses, long NextAllowedSec, long LockedUntilSec);

/// <summary>Persisted form of <see cref="PinCounter"/>.</summary>
public sealed record PinCounterState
{
    public Dictionary<string, PinCounterEntry> People { get; init; } = new();
}

/// <summary>PIN try counter per person: the first misses are free, further misses wait a doubling delay,
/// and from <see cref="LockAfter"/> misses on each miss locks the person for <see cref="LockSec"/>. A match resets it.</summary>
public sealed class PinCounter
{
    public const int FreeMisses = 3;
    public const int LockAfter = 10;
    public const long DelaySec = 30;
    public const long MaxDelaySec = 300;
    public const long LockSec = 900;

    private Dictionary<string, PinCounterEntry> _people = new(StringComparer.Ordinal);

    public void Restore(PinCounterState state) => _people = new(state.People, StringComparer.Ordinal);

    public PinCounterState Snapshot() => new() { People = new(_people, StringComparer.Ordinal) };

    /// <summary>("locked" | "delayed", until sec) while the person may not try, else null.</summary>
    public (string, long)? Blocked(long nowSec, string sub)
    {
        if (!_people.TryGetValue(sub, out var e)) return null;
        if (e.LockedUntilSec > nowSec) return ("locked", e.LockedUntilSec);
        if (e.NextAllowedSec > nowSec) return ("delayed", e.NextAllowedSec);
        return null;
    }

    /// <summary>"ok", "mismatch", "delayed" (wait until <see cref="NextAllowedOf"/>), "locked"
    /// (until <see cref="LockedUntilOf"/>); a try made while blocked does not count.</summary>
    public string Attempt(PinAttempt a)
    {
        if (Blocked(a.NowSec, a.Sub) is { } b) return b.Item1;
        if (a.Ok) { _people.Remove(a.Sub); return "ok"; }
        var misses = (_people.TryGetValue(a.Sub, out var e) ? e.Misses : 0) + 1;
        if (misses >= LockAfter)
        {
            _people[a.Sub] = new PinCounterEntry(misses, 0, a.NowSec + LockSec);
            return "locked";
        }
        if (misses > FreeMisses)
        {
            var delay = Math.Min(MaxDelaySec, DelaySec << Math.Min(misses - FreeMisses - 1, 10));
            _people[a.Sub] = new PinCounterEntry(misses, a.NowSec + delay, 0);
            return "delayed";
        }
        _people[a.Sub] = new PinCounterEntry(misses, 0, 0);
        return "mismatch";
    }

    public long NextAllowedOf(string sub) => _people.TryGetValue(sub, out var e) ? e.NextAllowedSec : 0;

    public long LockedUntilOf(string sub) => _people.TryGetValue(sub, out var e) ? e.LockedUntilSec : 0;
}
