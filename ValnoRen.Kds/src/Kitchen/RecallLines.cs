using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// One item line as a station would show it.
/// </summary>
/// <param name="Index">Position in the bumped order's item list.</param>
/// <param name="Key">Line key: <see cref="LineId"/>, else the position token <c>idx-{i}</c>,
/// suffixed <c>:m{n}</c> for combo members.</param>
/// <param name="LineKey">The parent line's key, shared with its combo members.</param>
/// <param name="LineId">Stable line token; null for rows that carry none.</param>
/// <param name="ItemId">The specific item produced for this line.</param>
/// <param name="MemberKey">Member item id for combo rows; null for loose lines.</param>
/// <param name="ComboMemberKeys">Sibling member item ids for combo rows (empty otherwise).</param>
/// <param name="Name">Display name.</param>
/// <param name="Quantity">Effective rendered quantity (combo = header qty x member qty).</param>
/// <param name="SoldByWeight">Whether the source line is sold by weight.</param>
/// <param name="State">Effective station state at the point of recall.</param>
/// <param name="Recallable">State == ready.</param>
public sealed record RecallStationLine(
    int Index, string Key, string? LineKey, string? LineId, string ItemId, string? MemberKey,
    IReadOnlyList<string> ComboMemberKeys, string Name, double Quantity, bool SoldByWeight,
    KitchenState State, bool Recallable);

/// <summary>
/// The platform's source line shape, projected into the neutral form the shared
/// <see cref="RecallLines"/> algorithm knows.
/// </summary>
/// <param name="LineId">Stable line token; null for rows that carry none (the
/// index token stands in).</param>
/// <param name="ItemId">The specific item.</param>
/// <param name="Quantity">Base quantity; <c>0</c> or less renders as 1.</param>
/// <param name="ParentLineId">Non-null marks a combo child row riding under its combo row.</param>
/// <param name="SoldByWeight">Whether the source line is sold by weight.</param>
public sealed record RecallSrcItem(
    string? LineId, string ItemId, double Quantity, string? ParentLineId = null, bool SoldByWeight = false);

/// <summary>
/// One recall view: the order the recall action routes to and its lines.
/// </summary>
/// <param name="OrderId">The order the action routes to.</param>
/// <param name="Lines">The station lines, in item order.</param>
public sealed record RecallView(string OrderId, IReadOnlyList<RecallStationLine> Lines);

/// <summary>
/// The combo-/weight-aware recall station-lines algorithm: rows mirror the kitchen's
/// one-parent rule (parent rows + frozen member rows).
/// </summary>
public static class RecallLines
{
    /// <summary>
    /// Station lines of a bumped entry: parent rows + combo member rows, filtered through
    /// the platform's category predicate, Cancelled excluded. State is the platform's
    /// effective state at the point of recall; Recallable is State == Ready.
    /// </summary>
    public static IReadOnlyList<RecallStationLine> StationLines<TItem>(
        IReadOnlyList<TItem> items, Func<TItem, RecallSrcItem> src, IRecallProjection<TItem> p)
    {
        var lines = new List<RecallStationLine>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var s = src(item);
            // Child rows are skipped because their members are rendered from the parent through
            // ComboMembersOf. Keeping them would show each member twice.
            if (s.ParentLineId != null) continue;
            // i counts every item, including skipped child rows, so an index token stays tied to
            // the item's position in the full list.
            var key = s.LineId ?? "idx-" + i;
            // A quantity of 0 or less renders as 1.
            var q = s.Quantity > 0 ? s.Quantity : 1;
            var members = p.ComboMembersOf(item);
            if (members.Count > 0)
            {
                // Sibling keys are taken before the category filter, so they still name members
                // this station drops.
                var memberKeys = members.Select(m => m.ItemId).ToList();
                for (var mi = 0; mi < members.Count; mi++)
                {
                    var m = members[mi];
                    // The category is checked per member, not per parent, so a station can show
                    // only some members of a combo.
                    if (!p.KeepsCategory(p.CategoryOf(m.ItemId))) continue;
                    var ms = p.StateOf(item, i, m.ItemId);
                    if (ms == KitchenState.Cancelled) continue;
                    // The suffix uses the index in the full member list, so dropped members leave
                    // gaps, such as :m0 then :m2. A header qty of 2 with a member qty of 3 gives
                    // 6. Member rows are never marked sold by weight.
                    lines.Add(new RecallStationLine(i, key + ":m" + mi, key, s.LineId, m.ItemId, m.ItemId,
                        memberKeys, p.NameOf(item, m.ItemId), q * (m.Quantity > 0 ? m.Quantity : 1), false, ms, ms == KitchenState.Ready));
                }
            }
            else if (p.KeepsCategory(p.CategoryOf(s.ItemId)))
            {
                var state = p.StateOf(item, i, null);
                // Cancelled lines are left out entirely, not shown as non-recallable.
                if (state == KitchenState.Cancelled) continue;
                lines.Add(new RecallStationLine(i, key, key, s.LineId, s.ItemId, null,
                    [], p.NameOf(item, null), q, s.SoldByWeight, state, state == KitchenState.Ready));
            }
        }
        // Lines follow item order, with members in member order under their parent.
        return lines;
    }

    /// <summary>
    /// The recallable subset of <paramref name="lines"/> (optionally one key).
    /// </summary>
    public static IReadOnlyList<RecallStationLine> Targets(IReadOnlyList<RecallStationLine> lines, string? key = null)
        => lines.Where(l => l.Recallable && (key == null || l.Key == key)).ToList();

    /// <summary>
    /// The recalled line's <see cref="TicketItem"/> twin - what a station tile shows for
    /// the same line.
    /// </summary>
    public static TicketItem AsTicketItem(RecallStationLine line) => new()
    {
        Key = line.Key, LineKey = line.LineKey, LineId = line.LineId, Index = line.Index,
        ItemId = line.ItemId ?? "",
        Name = line.Name, Quantity = line.Quantity, SoldByWeight = line.SoldByWeight,
        State = line.State, MemberKey = line.MemberKey, ComboMemberKeys = line.ComboMemberKeys,
    };
}
