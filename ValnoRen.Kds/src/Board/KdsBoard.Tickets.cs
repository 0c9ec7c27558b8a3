using Garvora.Core.Staff;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using Garvora.Sync;

namespace ValnoRen.Board;

/// <summary>
/// State helpers — building the kitchen tickets, item metadata fetch and the
/// location lookups.
/// </summary>
public sealed partial class KdsBoard
{
    /// <summary>Fetches kitchen metadata for every ordered item and combo member
    /// that is known to the menu index and neither loaded nor already in flight.</summary>
    private void EnsureItemMeta()
    {
        EnsureKitchenProducts();
        // Member ids come only from metadata already loaded, so a combo's members are requested on
        // a later call, after the combo's own metadata has arrived.
        var needed = _details.Values.SelectMany(d => d.Items).Select(i => i.ItemId)
            .Concat(_itemMeta.Values.SelectMany(m => m.ComboItems).Select(c => c.ItemId))
            .Distinct()
            .Where(id => !_itemMeta.ContainsKey(id) && !_metaFetching.Contains(id)
                         && _menuIndex.Items.ContainsKey(id))
            .ToList();
        FetchItemMetas(needed);
    }

    /// <summary>Fire the per-item metadata fetches; results land in <see cref="_itemMeta"/>
    /// and the board is rebuilt.</summary>
    private void FetchItemMetas(IReadOnlyList<string> needed)
    {
        foreach (var itemId in needed)
        {
            // Marking the id as in flight before launching keeps overlapping calls from fetching
            // the same item twice.
            _metaFetching.Add(itemId);
            Launch(async () =>
            {
                try
                {
                    // On failure nothing is stored and the in-flight mark is still cleared, so a
                    // later call requests the item again.
                    _itemMeta[itemId] = await _d.Menu.FetchItemMetaAsync(itemId, _d.Locale());
                    Rebuild();
                }
                catch (Exception ex) { _d.Log?.Warn("kds", $"fetchItemMeta {itemId}: {ex.Message}"); }
                finally
                {
                    _metaFetching.Remove(itemId);
                    // done either way: an item whose metadata never resolved must not
                    // stall its order's serving timer
                    RefreshServing();
                }
            });
        }
    }

    /// <summary>Location id → its S3 folder (the order feed's directory).</summary>
    private string DomainFor(string locationId)
        => _ui.Locations.FirstOrDefault(l => l.Id == locationId)?.S3Prefix ?? locationId.ToUpperInvariant();

    /// <summary>S3 folder → location id — the same index backwards. Null when no
    /// known location owns the folder.</summary>
    private string? LocationOfDomain(string domain)
        => _ui.Locations.FirstOrDefault(l => string.Equals(l.S3Prefix, domain, StringComparison.OrdinalIgnoreCase))?.Id;

    /// <summary>The venue's guest-orders-before-acceptance switch for a location.</summary>
    private bool GuestBeforeAcceptanceFor(string locationId,
        IReadOnlyList<LocationInfo>? locs = null)
        => (locs ?? _ui.Locations).FirstOrDefault(l => l.Id == locationId)?.GuestOrdersBeforeAcceptance == true;

    /// <summary>"Open" — single home: <see cref="KitchenLogic.IsKitchenOpenOrder"/>.</summary>
    private bool IsOpenFor(OrderSummary order,
        IReadOnlyList<LocationInfo>? locs = null)
        => KitchenLogic.IsKitchenOpenOrder(order,
            GuestBeforeAcceptanceFor(order.LocationId, locs), _d.Now());

    /// <summary>Staff-facing text for an empty or failed location directory; null otherwise.</summary>
    private string? NoticeText(StaffLocationsEmpty notice) => notice switch
    {
        StaffLocationsEmpty.Empty => _d.Texts.StaffNoLocations,
        StaffLocationsEmpty.LoadFailed => _d.Texts.StaffLocationsFailed,
        _ => null,
    };

    /// <summary>Item-level stage key: the line, or one combo member of it, so a
    /// member can change stage independently.</summary>
    private static string PendingKeyOf(string orderId, string lineKey, string? memberKey)
        => memberKey == null ? $"{orderId}:{lineKey}" : $"{orderId}:{lineKey}#{memberKey}";

    private static string PendingKeyOf(string orderId, TicketItem item)
        => PendingKeyOf(orderId, item.LineKey, item.MemberKey);

    /// <summary>Per-member stage over the fetched detail: our own pending overlay
    /// first (member key, then line key; dropped once echoed or after a minute),
    /// then the journal patch for the line, rebased onto the item's status.</summary>
    private KitchenState OverlaidState(string orderId, string lineKey, OrderItem item, string? memberKey, long now)
    {
        var state = KitchenLogic.KitchenStateOf(item, memberKey);
        // The member's own key is tried before the whole-line key, so a tap on one combo member
        // wins over a tap on the full line.
        var keys = memberKey != null ? new[] { PendingKeyOf(orderId, lineKey, memberKey), PendingKeyOf(orderId, lineKey, null) }
                                     : new[] { PendingKeyOf(orderId, lineKey, null) };
        KitchenState? pendingState = null;
        foreach (var key in keys)
        {
            if (!_pending.TryGetValue(key, out var pending)) continue;
            var mine = KitchenLogic.ToKitchenState(pending.Status);
            // A pending tap is dropped once the fetched status already matches it (the echo has
            // arrived) or once it is older than 60_000 ms, so a tap that never lands stops masking
            // the real stage after a minute.
            if (mine == state || now - pending.At > PendingTtlMs) { _pending.Remove(key); continue; }
            state = mine;
            pendingState = mine;
            break;
        }
        // The journal patch applies only when no pending tap is in force. Patches are keyed by the
        // upper-cased order id, and the patch is ignored when rebasing leaves the status
        // unchanged.
        if (pendingState == null && _journalPatches.TryGetValue(orderId.ToUpperInvariant(), out var patch)
            && patch.Lines.TryGetValue(lineKey, out var workflowStatus)
            && OrderOverlay.RebaseLine(item.WorkflowStatus, workflowStatus) is { } adjusted
            && adjusted != item.WorkflowStatus)
        {
            state = KitchenLogic.ToKitchenState(adjusted);
        }
        return state;
    }

    private IReadOnlyList<string> AllergenNames(ItemRef? r)
    {
        if (r is null) return Array.Empty<string>();
        var locale = _d.Locale();
        return r.Allergens.Select(c => LineFlags.AllergenFlagName(c, locale)).ToList();
    }

    /// <summary>One kitchen line per physical dish — a combo is split into its
    /// member products, each with its own stage key; the line's options and note
    /// go on the first member only.</summary>
    private List<TicketItem> BuildTicketItems(string orderId, OrderFile detail, long? orderAnchor)
    {
        var now = _d.Now();
        // Line ids are observed before the loop so that SeenAt can answer for lines in this same
        // pass.
        _lineSeen.Observe(orderId,
            detail.Items.Where(i => i.LineId != null).Select(i => i.LineId!).ToList(), now);
        var result = new List<TicketItem>();
        for (var index = 0; index < detail.Items.Count; index++)
        {
            var i = detail.Items[index];
            // Lines without a LineId get a positional key such as "idx-3". Their stage key
            // therefore follows the line's position, and they have no seen time (0).
            var lineKey = i.LineId ?? $"idx-{index}";
            _menuIndex.Items.TryGetValue(i.ItemId, out var r);
            var state = OverlaidState(orderId, lineKey, i, null, now);
            var seenAt = i.LineId != null ? _lineSeen.SeenAt(orderId, lineKey) : 0;
            var anchor = LineFlags.LineAnchorMs(orderAnchor, i.FiredAt, seenAt, i.AddedAt);
            var addOn = LineFlags.LineIsAddOn(orderAnchor, seenAt, i.AddedAt);
            _itemMeta.TryGetValue(i.ItemId, out var meta);
            var options = LineFlags.LineOptions(i, meta, _d.Locale());
            // Falls back from the menu name to the ordered name, then to the deleted-item text.
            var product = r?.Name ?? i.ItemName ?? _d.Texts.DeletedItem;
            var note = string.IsNullOrWhiteSpace(i.Note) ? null : i.Note!.Trim();
            var held = i.Held == true;
            // A held line is never shown as prep-ahead.
            var prepAhead = i.PrepAhead == true && !held;
            // A missing, zero or negative course counts as course 1.
            var course = i.Course is > 0 ? i.Course!.Value : 1;
            // The member's ItemId is its stage key, so two members with the same ItemId share one
            // stage. The Key uses the member's position instead, for example "L7:m1".
            if (meta is { ComboItems: { Count: > 0 } combo })
            {
                var memberKeys = combo.Select(m => m.ItemId).ToList();
                for (var m = 0; m < combo.Count; m++)
                {
                    var member = combo[m];
                    _menuIndex.Items.TryGetValue(member.ItemId, out var mr);
                    // Member quantity is line quantity times member quantity: 2 combos with a
                    // member of 3 give 6.
                    result.Add(new TicketItem
                    {
                        Key = $"{lineKey}:m{m}", LineKey = lineKey, LineId = i.LineId, Index = index,
                        ItemId = member.ItemId, Name = mr?.Name ?? _d.Texts.DeletedItem,
                        Quantity = i.Quantity * member.Quantity, SoldByWeight = false,
                        Options = m == 0 ? options : Array.Empty<string>(),
                        State = OverlaidState(orderId, lineKey, i, member.ItemId, now),
                        MemberKey = member.ItemId, ComboMemberKeys = memberKeys,
                        CookingTime = mr?.CookingTime,
                        CategoryId = mr?.CategoryId,
                        ComboOf = product,
                        // the note belongs to the ticket, not to each of its parts
                        Note = m == 0 ? note : null,
                        Held = held, Course = course,
                        Allergens = AllergenNames(mr),
                        AllergenCodes = mr?.Allergens ?? Array.Empty<string>(),
                        AnchorMs = anchor,
                        AddOn = addOn,
                        PrepAhead = prepAhead,
                    });
                }
                // A combo line is emitted only as its members, never as a line of its own.
                continue;
            }
            result.Add(new TicketItem
            {
                Key = lineKey, LineKey = lineKey, LineId = i.LineId, Index = index,
                ItemId = i.ItemId, Name = product, Quantity = i.Quantity,
                SoldByWeight = i.SoldByWeight == true,
                Options = options, State = state,
                CookingTime = r?.CookingTime, CategoryId = r?.CategoryId,
                Note = note, Held = held, Course = course,
                Allergens = AllergenNames(r), AllergenCodes = r?.Allergens ?? Array.Empty<string>(),
                AnchorMs = anchor,
                AddOn = addOn,
                AddonIds = i.Addons ?? [],
                PrepAhead = prepAhead,
            });
        }
        return result;
    }
}
