/*
 * Records for a locked filter's selected and known category ids, and for active, off and set
 * station data.
 */
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

public sealed record LockedStationFilter(IReadOnlySet<string> Selected, IReadOnlySet<string> Known);

public sealed record StationActivity(
    IReadOnlyList<KdsStationPreset> Active,
    IReadOnlyDictionary<string, StationOffReason> Off,
    KdsStationSet Set);
