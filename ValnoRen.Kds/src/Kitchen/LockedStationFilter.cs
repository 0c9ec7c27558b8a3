namespace ValnoRen.Kitchen;

/// <summary>
/// The locked-station-mode interpretation of the selected station slugs.
/// <see cref="Selected"/> is the selection as persisted; <see cref="Known"/> is the set of
/// slugs in the loaded catalog.
/// </summary>
public sealed record LockedStationFilter(IReadOnlySet<string> Selected, IReadOnlySet<string> Known);
