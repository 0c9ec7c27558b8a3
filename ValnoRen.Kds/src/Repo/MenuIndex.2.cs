using System.Collections.Generic;
using ValnoRen.Data;

namespace ValnoRen.Repo;

/// <summary>
/// Station <c>{id, name}</c> plus an item <c>id → {name, station}</c> lookup.
/// </summary>
public sealed record MenuIndex(IReadOnlyList<StationInfo> Stations, IReadOnlyDictionary<string, ItemRef> Items)
{
    /// <summary>
    /// Uses ordinal comparison, so item ids are case-sensitive.
    /// </summary>
    public static readonly MenuIndex Empty =
        new([], new Dictionary<string, ItemRef>(System.StringComparer.Ordinal));
}
