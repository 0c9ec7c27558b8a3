/*
 * Immutable state of the station-set switcher for one location, holding the available sets, the
 * active set id, closed names and a busy flag.
 */
using ValnoRen.Data;
using System.Linq;

namespace ValnoRen.Board;

public sealed record KdsSetSwitch(
    string LocationId,
    IReadOnlyList<KdsStationSet> Sets,
    string? ActiveId,
    IReadOnlyList<string> ClosedNames,
    bool Busy)
{
    /// <summary>
    /// Compares both lists element by element because the generated record equality would call the
    /// lists' own Equals, which is reference identity for ordinary lists.
    /// </summary>
    public bool Equals(KdsSetSwitch? o)
        => o is not null && LocationId == o.LocationId && Sets.SequenceEqual(o.Sets)
           && ActiveId == o.ActiveId && ClosedNames.SequenceEqual(o.ClosedNames) && Busy == o.Busy;
    /// <summary>
    /// Hashes only the scalar fields, which stays consistent with Equals because equal switches
    /// always share these three values.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LocationId, ActiveId, Busy);
}
