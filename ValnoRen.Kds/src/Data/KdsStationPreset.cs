namespace ValnoRen.Data;

/// <summary>
/// A named station preset as the kitchen UI needs it: which categories to show and, optionally,
/// which location's orders it's POS-scoped to (per-restaurant policy can force this). The manager fills
/// the CategoryIds/LocationId knobs its preset editor exposes; a preset set with no
/// ManagerManaged:Preset:* entries is the single "Normal" fallback, synthesized by the plugin.
/// </summary>
public sealed record KdsStationPreset(string Id, string Name, IReadOnlyList<string> CategoryIds,
    string? LocationId = null, string? CreatedAt = null, bool Fallback = false)
{
    /// <summary>
    /// The manager's per-preset appearance overlay: a sparse row over the operator's
    /// whole-restaurant presentation, applied (and reverted) around this preset's board.
    /// <c>null</c> reads as empty, matching <c>KdsPreferences.PresetAppearanceFor</c>.
    /// </summary>
    public KdsAppearanceOverride? Appearance { get; init; }

    /// <summary>
    /// The admin-authored schedule + offline window for this preset (<c>StationSchedule</c> wire object).
    /// Absent = always open and always online — the single "Normal" fallback, and every station that
    /// doesn't schedule.
    /// </summary>
    public KdsStationSchedule? Schedule { get; init; }

    // Categories compare by content, not by list reference.
    public bool Equals(KdsStationPreset? o) =>
        o is not null && Id == o.Id && Name == o.Name && CategoryIds.SequenceEqual(o.CategoryIds) &&
        LocationId == o.LocationId && CreatedAt == o.CreatedAt && Fallback == o.Fallback &&
        Appearance == o.Appearance && Schedule == o.Schedule;

    /// <summary>
    /// Hashes only scalar fields that Equals also compares, so content-equal presets with different
    /// list instances still share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, LocationId, Fallback);
}
