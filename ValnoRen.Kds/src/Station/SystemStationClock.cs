using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>
/// Часы машины: стенные из ОС, монотонные и <c>boot_id</c> — из <see cref="OsBootClock"/>.
/// </summary>
public sealed class SystemStationClock : IStationClock
{
    public static readonly SystemStationClock Instance = new();

    public long WallMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Monotonic time and boot id come from the same source, so an anchor is valid only while
    /// BootId is unchanged.
    /// </summary>
    public long MonoMs() => OsBootClock.MonoMs();

    public string BootId() => OsBootClock.BootId();
}
