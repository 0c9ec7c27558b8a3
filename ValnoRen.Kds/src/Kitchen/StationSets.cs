using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoRen.Data;
using Garvora.Sync;

namespace ValnoRen.Kitchen;

/// <summary>Station SETS — station plus schedule plus look plus which stations are open right now.</summary>
public static class StationSets {
    /// <summary>
    /// An allow-list entry that matches no category. An empty allow-list means "no
    /// restriction", so a closed station filters to this instead. A category id is a fresh
    /// uuid, so the sentinel cannot collide.
    /// </summary>
    public const string ClosedSentinel = "__kds_station_closed__";

    /// <summary>
    /// Expects "H:MM" or "HH:MM" text; a missing colon or a non-numeric part throws rather than
    /// defaulting. "09:30" gives 570.
    /// </summary>
    private static int MinutesOf(string hhmm) {
        var parts = hhmm.Split(':');
        return int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) * 60
               + int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>ISO weekday of a moment — Mon=1…Sun=7, the KDS's own <see cref="KdsStationSchedule.Days"/> encoding.</summary>
    public static int IsoWeekday(DateTime at) => at.DayOfWeek == System.DayOfWeek.Sunday ? 7 : (int)at.DayOfWeek;

    /// <summary>
    /// Whether a schedule says open at a moment. A wrapping window (22:00–02:00) opens on
    /// the day it STARTS: Friday 23:00–01:00 still serves at 00:30 Saturday. A blank
    /// schedule is always open.
    /// </summary>
    public static bool ScheduleOpen(KdsStationSchedule? schedule, DateTime at) {
        // A null schedule means always open, so a station without one is never closed by time.
        if (schedule is null) return true;
        // From equal to To falls through to the wrapping branches and is open all day: every
        // minute is either at or after From, or before To.
        var fromMinutes = MinutesOf(schedule.From);
        var toMinutes = MinutesOf(schedule.To);
        var now = at.Hour * 60 + at.Minute;
        var weekday = IsoWeekday(at);

        bool DayOk(int day) => schedule.Days.Count == 0 || schedule.Days.Contains(day);

        // Plain window: To is exclusive, so 09:00–17:00 is closed at 17:00 exactly.
        if (fromMinutes < toMinutes) return DayOk(weekday) && now >= fromMinutes && now < toMinutes;
        // Wrapping window, evening part: the start day itself must be allowed.
        if (now >= fromMinutes) return DayOk(weekday);
        // Wrapping window, after-midnight part: the day checked is yesterday, with Monday mapping
        // back to Sunday (1 becomes 7), so the window counts against the day it started.
        if (now < toMinutes) return DayOk(weekday == 1 ? 7 : weekday - 1);
        return false;
    }

    /// <summary>Same kitchen OR unscoped on either side.</summary>
    private static bool SameKitchen(string? locId, string? locationId) =>
        string.IsNullOrEmpty(locId) || string.IsNullOrEmpty(locationId) || locId == locationId;

    /// <summary>The active set for a kitchen — its own, else this not-yet-migrated tablet's one unscoped set.</summary>
    public static KdsStationSet? ActiveSet(IReadOnlyList<KdsStationSet> sets, string? locationId) {
        // A kitchen's own active set wins; only when it has none does the tablet fall back to an
        // unscoped set.
        if (!string.IsNullOrEmpty(locationId)) {
            var fromKitchen = sets.FirstOrDefault(s => s.Active && s.LocationId == locationId);
            if (fromKitchen is not null) return fromKitchen;
        }
        // Also the only path when no location is given; if several unscoped sets are active, the
        // first in list order wins.
        return sets.FirstOrDefault(s => s.Active && string.IsNullOrEmpty(s.LocationId));
    }

    /// <summary>Which of a kitchen's presets are open right now — and why the rest are not.</summary>
    public static StationActivity Activity(IReadOnlyList<KdsStationPreset> presets, IReadOnlyList<KdsStationSet> sets,
        string? locationId, DateTime at) {
        // No active set means no set restriction: stations are then judged by schedule alone.
        var set = ActiveSet(sets, locationId);
        var inSet = set is null ? null : new HashSet<string>(set.StationIds);
        var open = new List<KdsStationPreset>();
        var off = new Dictionary<string, StationOffReason>();
        foreach (var station in presets) {
            // A station from another kitchen is passed through as open, neither set- nor
            // schedule-checked, since this kitchen's set and clock do not govern it.
            if (!SameKitchen(station.LocationId, locationId)) open.Add(station);
            else if (inSet is not null && !inSet.Contains(station.Id)) off[station.Id] = StationOffReason.Set;
            else if (!ScheduleOpen(station.Schedule, at)) off[station.Id] = StationOffReason.Schedule;
            else open.Add(station);
        }
        // Off holds one reason per station; a set exclusion is recorded ahead of a schedule
        // closure, so Set wins when both would apply.
        return new StationActivity(open, off, set);
    }

    /// <summary>An override over a look — null fields are silence, the look keeps its value.</summary>
    public static KdsAppearance ApplyOverride(KdsAppearance b, KdsAppearanceOverride? ov) {
        // No override means the look is returned as is, with no clamp applied.
        if (ov is null) return b;
        var a = KdsInfoProfiles.ApplyOverride(b, ov.InfoProfile) with {
            Theme = ov.Theme ?? b.Theme,
            Columns = ov.Columns ?? b.Columns,
            FontScale = ov.FontScale ?? b.FontScale,
            Density = ov.Density ?? b.Density,
            WarnMin = ov.WarnMin ?? b.WarnMin,
            LateMin = ov.LateMin ?? b.LateMin,
        };
        // Late must never come before warn: warn 10 with late 5 becomes late 10. The clamp runs
        // after each layer, so the station layer sees an already consistent look.
        return a.LateMin >= a.WarnMin ? a : a with { LateMin = a.WarnMin };
    }

    /// <summary>How a tablet looks — the look, then the set's, then the station's.</summary>
    public static KdsAppearance Effective(KdsAppearance b, KdsStationSet? set, KdsStationPreset? preset) =>
        ApplyOverride(ApplyOverride(b, set?.Appearance), preset?.Appearance);

    /// <summary>
    /// The filter as the board should hear it this instant — an OPEN station filters to its
    /// categories, a CLOSED one to nothing. Derived on read, never stored.
    /// </summary>
    public static LockedStationFilter LockedNow(KdsStationPreset device, StationActivity activity,
        IReadOnlyList<string> categoryIds) =>
        activity.Off.ContainsKey(device.Id)
            ? new LockedStationFilter(
                new OrderedSet([ClosedSentinel]), new OrderedSet(categoryIds))
            : StationFilter.Locked(device, activity.Active, categoryIds);

    /// <summary>
    /// A schedule as a short label — "every day" for no days, a range for three or more
    /// consecutive days, else the days listed, followed by the time window.
    /// </summary>
    public static string ScheduleLabel(KdsStationSchedule schedule, IReadOnlyList<string> dayNames, string everyDay) {
        // Day numbers are ISO, Mon=1…Sun=7, and index dayNames from zero, so dayNames needs seven
        // entries in Monday-first order.
        var days = schedule.Days;
        string daysText;
        // A range is used only when days are listed in ascending consecutive order: [1,2,3] gives
        // "Mon–Wed". Two days, or an unsorted or gapped list, are listed one by one.
        if (days.Count == 0) daysText = everyDay;
        else if (days.Count > 2 && days.Zip(days.Skip(1)).All(p => p.Second == p.First + 1))
            daysText = dayNames[days[0] - 1] + "–" + dayNames[days[days.Count - 1] - 1];
        else daysText = string.Join(", ", days.Select(x => dayNames[x - 1]));
        // From and To are shown as stored, not reformatted.
        return $"{daysText} {schedule.From}–{schedule.To}";
    }
}
