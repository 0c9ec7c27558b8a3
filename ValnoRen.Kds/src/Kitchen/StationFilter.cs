/*
 * Works out which categories a display pinned to a station shows. Locked turns the device preset,
 * all presets and the category list into Selected and Known sets, and KeepsItem tests each item's
 * category against them. Categories no same-location preset covers go to fallback stations, or
 * stay visible on every screen when there is none.
 */
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>Stations link to KDS categories; a screen can be pinned to a station.</summary>
public static class StationFilter
{
    public const string FallbackOnlySentinel = "__kds_fallback_only__";

    private static bool FilterKnowsCategory(string categoryId, IReadOnlySet<string> selected, IReadOnlySet<string> known)
    {
        return known.Count > 0 ? known.Contains(categoryId) : selected.Contains(categoryId);
    }

    /// <summary>
    /// Drops an item only when its category is known to the filter but not selected; an empty
    /// selection, an empty category and unknown categories all pass. Example: Selected {grill},
    /// Known {grill, bar}: bar is dropped, dessert kept. With Known empty, every item is kept.
    /// </summary>
    public static bool KeepsItem(string categoryId, IReadOnlySet<string> selected, IReadOnlySet<string> known)
    {
        if (selected.Count == 0)
        {
            return true;
        }
        if (string.IsNullOrEmpty(categoryId))
        {
            return true;
        }
        if (selected.Contains(categoryId))
        {
            return true;
        }
        return !FilterKnowsCategory(categoryId, selected, known);
    }

    public static IReadOnlySet<string> Universe(IEnumerable<string> categoryIds) => new OrderedSet(categoryIds);

    /// <summary>
    /// An empty location on either side matches every kitchen.
    /// </summary>
    private static bool SameKitchen(KdsStationPreset p, string locationId)
        => string.IsNullOrEmpty(p.LocationId) || string.IsNullOrEmpty(locationId) || p.LocationId == locationId;

    public static IReadOnlyList<string> UncoveredCategories(
        IReadOnlyList<KdsStationPreset> presets, IReadOnlyList<string> categoryIds, string locationId)
    {
        var sameKitchen = presets.Where(p => SameKitchen(p, locationId)).ToList();
        // A same-kitchen non-fallback preset with no categories takes everything, so nothing is
        // uncovered.
        if (sameKitchen.Any(p => p.CategoryIds.Count == 0 && !p.Fallback))
        {
            return [];
        }
        var covered = sameKitchen.SelectMany(p => p.CategoryIds).ToHashSet();
        return categoryIds.Distinct().Where(c => !covered.Contains(c)).ToList();
    }

    public static LockedStationFilter Locked(
        KdsStationPreset device, IReadOnlyList<KdsStationPreset> presets, IReadOnlyList<string> categoryIds)
    {
        var universe = new OrderedSet(categoryIds);
        var baseSelected = new OrderedSet(device.CategoryIds);
        // No categories and no fallback give an empty selection, which KeepsItem treats as showing
        // everything.
        if (baseSelected.Count == 0 && !device.Fallback)
        {
            return new LockedStationFilter(new OrderedSet([]), universe);
        }

        // The device joins the scope when absent, so its own categories count as covered.
        var scope = presets.Any(p => p.Id == device.Id)
            ? presets
            : presets.Append(device).ToList();
        var gap = UncoveredCategories(scope, universe.ToList(), device.LocationId);

        if (device.Fallback)
        {
            var extended = new OrderedSet(baseSelected.Concat(gap));
            // The sentinel keeps Selected non-empty, so every listed category is dropped and only
            // items with empty or unlisted categories show.
            return new LockedStationFilter(
                extended.Count == 0 ? new OrderedSet([FallbackOnlySentinel]) : extended,
                universe);
        }

        var anyFallback = scope.Any(p => p.Fallback && SameKitchen(p, device.LocationId));
        if (anyFallback)
        {
            return new LockedStationFilter(baseSelected, universe);
        }

        var gapSet = gap.ToHashSet();
        // With no fallback, uncovered categories leave Known and so pass on this screen. Example:
        // universe {a,b,c}, device {a}, other preset {b}: gap {c}, so item c is kept and b
        // dropped.
        return new LockedStationFilter(baseSelected, new OrderedSet(universe.Where(c => !gapSet.Contains(c))));
    }
}

public sealed class OrderedSet : IReadOnlySet<string>
{
    private readonly List<string> _items = new();
    private readonly HashSet<string> _set = new();

    public OrderedSet(IEnumerable<string> items)
    {
        foreach (var x in items)
        {
            // Add returns false for duplicates, so the list holds only first occurrences and stays
            // in step with the set.
            if (_set.Add(x))
            {
                _items.Add(x);
            }
        }
    }

    public int Count => _items.Count;
    public bool Contains(string item) => _set.Contains(item);
    public IEnumerator<string> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public bool IsProperSubsetOf(IEnumerable<string> other) => ((ISet<string>)_set).IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<string> other) => ((ISet<string>)_set).IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<string> other) => ((ISet<string>)_set).IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<string> other) => ((ISet<string>)_set).IsSupersetOf(other);
    public bool Overlaps(IEnumerable<string> other) => ((ISet<string>)_set).Overlaps(other);
    public bool SetEquals(IEnumerable<string> other) => ((ISet<string>)_set).SetEquals(other);
}
