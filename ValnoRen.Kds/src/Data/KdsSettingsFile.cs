using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoRen.Data;

/// <summary>A station's operating-day window. <paramref name="Days"/> are .NET <c>DayOfWeek</c>
/// values (<c>0</c> = Sunday … <c>6</c> = Saturday); <paramref name="From"/>/<paramref name="To"/>
/// are <c>HH:mm</c> wall-clock times in <b>restaurant</b> time. A window wrapping midnight (e.g.
/// 16:00–02:00) has <c>To</c> earlier than <c>From</c>.</summary>
public sealed record KdsStationSchedule(IReadOnlyList<int> Days, string From, string To) {
    /// <summary>
    /// Days is compared element by element in order, since a record's default equality would
    /// compare list references; the same days listed in another order count as different.
    /// </summary>
    public bool Equals(KdsStationSchedule? o) => o is not null && Days.SequenceEqual(o.Days)
        && From == o.From && To == o.To;
    /// <summary>
    /// Only Days.Count enters the hash, so schedules that are equal by content always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(From, To, Days.Count);
}

/// <summary>A named grouping of stations that one monitor renders as a single KDS (multi-station
/// fusion), with an independent appearance override. Members are KdsStationPreset *ids* (stable across renames).</summary>
public sealed record KdsStationSet(string Id, string Name, string LocationId,
    IReadOnlyList<string> StationIds, bool Active, KdsAppearanceOverride Appearance) {
    /// <summary>
    /// StationIds is compared in order, and Appearance by its record value equality, so two loads
    /// of the same file compare equal.
    /// </summary>
    public bool Equals(KdsStationSet? o) => o is not null && Id == o.Id && Name == o.Name && LocationId == o.LocationId
        && StationIds.SequenceEqual(o.StationIds) && Active == o.Active && Appearance == o.Appearance;
    /// <summary>
    /// StationIds and Appearance stay out of the hash, which keeps it consistent with the
    /// content-based Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, LocationId, Active);
}

/// <summary>The KDS's local settings file (<c>settings.json</c>) — the global appearance and this
/// KDS's station presets. Defaults cover a missing or partial file.</summary>
public sealed record KdsSettingsFile(KdsAppearance Appearance,
    IReadOnlyList<KdsStationPreset> Stations) {

    /// <summary>
    /// Empty has no station presets, and its StationSets keeps the initializer's empty list.
    /// </summary>
    public static readonly KdsSettingsFile Empty = new(KdsAppearance.Default, []);
    /// <summary>Named station sets (combinations). Empty until one is defined; then exactly one set is active.</summary>
    public IReadOnlyList<KdsStationSet> StationSets { get; init; } = [];
    /// <summary>Locations with a reprint-capable KDS printer (<c>stationPrinters</c>); the empty key stands for a row without a location.</summary>
    public IReadOnlySet<string> KdsPrinterLocations { get; init; } = new HashSet<string>();
}
