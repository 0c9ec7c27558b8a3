/*
 * Holds one location's station sets, the active set id, the closed names and a busy flag, and
 * compares them by contents.
 */
namespace ValnoRen.Board;

using System.Linq;
using ValnoRen.Data;

public sealed record KdsSetSwitch(
    string? LocationId,
    IReadOnlyList<KdsStationSet> Sets,
    string? ActiveId,
    IReadOnlyList<string> ClosedNames,
    bool Busy)
{
    /// <summary>
    /// Compares both lists element by element with SequenceEqual, so two switches built from
    /// different list instances with the same items are equal.
    /// </summary>
    public bool Equals(KdsSetSwitch? o) =>
        o is not null
        && LocationId == o.LocationId
        && Sets.SequenceEqual(o.Sets)
        && ActiveId == o.ActiveId
        && ClosedNames.SequenceEqual(o.ClosedNames)
        && Busy == o.Busy;

    /// <summary>
    /// Hashes only the scalar fields, which stays consistent with Equals because equal switches
    /// always share them.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LocationId, ActiveId, Busy);
}
