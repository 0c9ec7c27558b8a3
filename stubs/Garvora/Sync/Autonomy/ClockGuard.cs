namespace Garvora.Sync.Autonomy;

/// <summary>One reading of the machine clocks: wall (epoch ms), monotonic ms since boot, and the boot id.</summary>
public sealed record ClockObs(long WallMs, long MonoMs, string BootId);

/// <summary>A reference time <see cref="RefMs"/> taken at <see cref="MonoMs"/> of boot <see cref="BootId"/>;
/// <see cref="OffsetMs"/> = local wall minus reference at that moment.</summary>
public sealed record ClockAnchor(long RefMs, long MonoMs, string BootId, string Source, long OffsetMs);

/// <summary>The guard's persisted state: high water of trusted time handed out, and the last anchor.</summary>
public sealed record ClockGuardState(long HwmMs, ClockAnchor? Anchor);

/// <summary>A time told by someone else (cloud, bridge, peer): reference ms, round trip ms, status ("ok").</summary>
public sealed record ClockReference(string Source, long RefMs, long RttMs, string Status);

/// <summary>Status is "ok" or the clock-regression evidence; stamps never fall to or below the high water.</summary>
public sealed record ClockVerdict(string Status, long TrustedNowMs, long HwmMs, long StampMs);

public static class ClockStatuses
{
    public const string Ok = "ok";
    /// <summary>The wall clock reads more than the skew before the anchored reference or time already handed out.</summary>
    public const string WallBehind = "wall_behind";

    /// <summary>"" when the clock is trusted, else the evidence code.</summary>
    public static string Uncertain(string status) => status == Ok ? "" : status;
}

/// <summary>Trusted time for a station: the anchored reference projected on the monotonic clock while the
/// machine has not rebooted, else the wall clock; never below the high water.</summary>
public static class ClockGuard
{
    public const long SkewMs = 120_000;

    public static ClockVerdict Assess(ClockGuardState state, ClockObs obs)
    {
        long? projected = state.Anchor is { } a && a.BootId == obs.BootId && obs.MonoMs >= a.MonoMs
            ? a.RefMs + (obs.MonoMs - a.MonoMs) : null;
        var basis = projected ?? obs.WallMs;
        var status = obs.WallMs < Math.Max(basis, state.HwmMs) - SkewMs ? ClockStatuses.WallBehind : ClockStatuses.Ok;
        var now = Math.Max(basis, state.HwmMs);
        return new ClockVerdict(status, now, now, Math.Max(state.HwmMs + 1, basis));
    }

    /// <summary>Anchors on a reference; "" when applied, else the reject code and the state unchanged.
    /// The high water never moves back.</summary>
    public static (ClockGuardState State, string Code) Apply(ClockGuardState state, ClockObs obs, ClockReference r)
    {
        if (r.Status != ClockStatuses.Ok || r.RefMs <= 0 || r.RttMs < 0) return (state, "bad_reference");
        var refNow = r.RefMs + r.RttMs / 2;
        var anchor = new ClockAnchor(refNow, obs.MonoMs, obs.BootId, r.Source, obs.WallMs - refNow);
        return (new ClockGuardState(Math.Max(state.HwmMs, refNow), anchor), "");
    }
}

/// <summary>The machine's monotonic clock and an id of the current boot.</summary>
public static class OsBootClock
{
    private static readonly Lazy<string> Boot = new(() =>
    {
        try
        {
            if (File.Exists("/proc/sys/kernel/random/boot_id")) return File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim();
        }
        catch (IOException) { }
        // boot moment to the minute; read once so it holds for this process
        var boot = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;
        return "boot-" + boot / 60_000;
    });

    public static long MonoMs() => Environment.TickCount64;

    public static string BootId() => Boot.Value;
}
