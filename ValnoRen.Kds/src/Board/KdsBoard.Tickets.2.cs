using Garvora.Core.Staff;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Sync;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Kitchen metas for every item on the loaded tickets and every known combo member,
    /// skipping those already cached, already in flight, or missing from the menu index.</summary>
    private void EnsureItemMeta()
    {
        // Re-read the kitchen products before the scan.
        EnsureKitchenProducts();
        // Member ids come from metas already cached, so members of a combo are only requested
        // after that combo's own meta has arrived.
        var needed = _details.Values.SelectMany(d => d.Items).Select(i => i.ItemId)
            .Concat(_itemMeta.Values.SelectMany(m => m.ComboItems).Select(c => c.ItemId))
            .Distinct(StringComparer.Ordinal)
            .Where(id => !_itemMeta.ContainsKey(id) && !_metaFetching.Contains(id) && _menuIndex.Items.ContainsKey(id))
            .ToList();
        FetchItemMetas(needed);
    }

    /// <summary>Start one metas GET per item — the in-flight guard keeps repeated passes from
    /// requesting the same item twice; a finished fetch (failed or not) clears it.</summary>
    private void FetchItemMetas(IReadOnlyList<string> needed)
    {
        foreach (var itemId in needed)
        {
            // Marked before the launch so a pass that runs while this fetch is pending skips the
            // item.
            _metaFetching.Add(itemId);
            Launch(async () =>
            {
                // A stored meta can add combo members, so the rebuild lets the next scan fetch
                // their metas too.
                try { _itemMeta[itemId] = await _d.Menu.FetchItemMetaAsync(itemId, _d.Locale()); Rebuild(); }
                catch (Exception e) { _d.Log?.Warn("kds", "fetchItemMeta " + itemId + ": " + e.Message); }
                finally { _metaFetching.Remove(itemId); RefreshServing(); }
            });
        }
    }

    /// <summary>The board domain for a signed-in location — its presigned-GET prefix (`s3Prefix`),
    /// uppercased when the fetched list is stale/missing.</summary>
    private string DomainFor(string locationId)
        => _ui.Locations.FirstOrDefault(l => l.Id == locationId)?.S3Prefix ?? locationId.ToUpperInvariant();

    /// <summary>The location id whose board domain is <paramref name="domain"/> — for resolving a
    /// pushEvent's published <c>domain</c> (stale lists fall back to no match → null).</summary>
    private string? LocationOfDomain(string domain)
        => _ui.Locations.FirstOrDefault(l => string.Equals(l.S3Prefix, domain, StringComparison.OrdinalIgnoreCase))?.Id;

    /// <summary>
    /// Unknown locations count as false.
    /// </summary>
    private bool GuestBeforeAcceptanceFor(string locationId, IReadOnlyList<LocationInfo>? locs = null)
        => (locs ?? _ui.Locations).FirstOrDefault(l => l.Id == locationId)?.GuestOrdersBeforeAcceptance == true;

    /// <summary>Kitchen-open under the order's location rule.</summary>
    private bool IsOpenFor(OrderSummary order, IReadOnlyList<LocationInfo>? locs = null)
        => KitchenLogic.IsKitchenOpenOrder(order, GuestBeforeAcceptanceFor(order.LocationId, locs), _d.Now());

    /// <summary>
    /// Other notice values show no text.
    /// </summary>
    private string? NoticeText(StaffLocationsEmpty notice) => notice switch
    {
        StaffLocationsEmpty.Empty => _d.Texts.StaffNoLocations,
        StaffLocationsEmpty.Failed => _d.Texts.StaffLocationsFailed,
        _ => null,
    };

    // --- Optimistic line state ---

    /// <summary>The pending key for one ticket — per combo member (workflow is per member), per line otherwise.</summary>
    private static string PendingKeyOf(string orderId, string lineKey, string? memberKey) => memberKey != null ? $"{orderId}:{lineKey}#{memberKey}" : $"{orderId}:{lineKey}";
    /// <summary>
    /// Members are keyed by item id, so two members with the same id share one pending key.
    /// </summary>
    private static string PendingKeyOf(string orderId, TicketItem item) => PendingKeyOf(orderId, item.LineKey, item.MemberKey);

    /// <summary>A line's kitchen state overlaid with any just-tapped state, cleared once the line's
    /// own state confirms it (or 60s on). Without an active tap, the journal's patch for the line
    /// rebases the state.</summary>
    private KitchenState OverlaidState(string orderId, string lineKey, OrderItem item, string? memberKey, long now)
    {
        var state = KitchenLogic.KitchenStateOf(item, memberKey);
        // For a combo member, try the member's key first, then the line's own.
        var keys = memberKey != null
            ? new[] { PendingKeyOf(orderId, lineKey, memberKey), PendingKeyOf(orderId, lineKey, null) }
            : new[] { PendingKeyOf(orderId, lineKey, null) };
        KitchenState? pending = null;
        foreach (var key in keys)
        {
            if (!_pending.TryGetValue(key, out var p)) continue;
            var pendingState = KitchenLogic.ToKitchenState(p.State);
            // A pending tap is dropped once the line's own state has caught up with it or after 60
            // seconds; otherwise it wins and the loop stops, so a member's tap hides the
            // line-level one.
            if (pendingState == state || now - p.At > 60_000) _pending.Remove(key);
            else { state = pendingState; pending = pendingState; break; }
        }
        // Without an active tap, the journal's line patch rebases the state.
        if (pending == null && _journalPatches.TryGetValue(orderId.ToUpperInvariant(), out var patch) && patch.Lines.TryGetValue(lineKey, out var overlay))
        {
            // Only applied when no tap is active; a null or unchanged rebase leaves the item's own
            // state.
            var rebased = OrderOverlay.RebaseLine(item.WorkflowStatus, overlay);
            if (rebased != null && rebased != item.WorkflowStatus) state = KitchenLogic.ToKitchenState(rebased);
        }
        return state;
    }

    private IReadOnlyList<string> AllergenNames(ItemRef? r)
    {
        if (r == null) return Array.Empty<string>();
        var locale = _d.Locale();
        // Each allergen code is turned into a flag name for the current locale.
        return ((IEnumerable<string>)r.Allergens).Select(c => LineFlags.AllergenFlagName(c, locale)).ToList();
    }

    private List<TicketItem> BuildTicketItems(string orderId, OrderFile detail, long? orderAnchor)
    {
        var now = _d.Now();
        // Records the current line ids before any anchor is read, so a line appearing now gets its
        // first-seen stamp in this pass.
        _lineSeen.Observe(orderId, detail.Items.Where(i => i.LineId != null).Select(i => i.LineId!).ToList(), now);
        var ticketItems = new List<TicketItem>();
        for (var idx = 0; idx < detail.Items.Count; idx++)
        {
            var it = detail.Items[idx];
            // Lines without an id take a positional key such as "idx-3"; that key moves if lines
            // are reordered, so any pending tap or patch keyed on it follows the position.
            var key = it.LineId ?? "idx-" + idx;
            _menuIndex.Items.TryGetValue(it.ItemId, out var r);
            var lineState = OverlaidState(orderId, key, it, null, now);
            // The line's first stamp ever from the line-seen journal; lines without an id count 0.
            var lineSeen = it.LineId != null ? _lineSeen.SeenAt(orderId, key) : 0L;
            var lineAnchor = LineFlags.LineAnchorMs(orderAnchor, it.FiredAt, lineSeen, it.AddedAt);
            var lineIsAddon = LineFlags.LineIsAddOn(orderAnchor, lineSeen, it.AddedAt);
            _itemMeta.TryGetValue(it.ItemId, out var meta);
            var opts = LineFlags.LineOptions(it, meta, _d.Locale());
            var name = r?.Name ?? it.ItemName ?? _d.Texts.DeletedItem;
            var note = string.IsNullOrWhiteSpace(it.Note) ? null : it.Note.Trim();
            var heldLine = it.Held == true;
            // A held line is never shown as prep-ahead.
            var ahead = it.PrepAhead == true && !heldLine;
            // A missing, zero or negative course counts as course 1.
            var course = it.Course is > 0 ? it.Course.Value : 1;
            var hc = meta;
            // The combo split needs the kitchen meta; until it is fetched, a combo line shows as
            // one plain row.
            if (hc != null && hc.ComboItems is { Count: > 0 })
            {
                // A combo line → one row per member; ComboMemberKeys lists all of the combo's members.
                var memberKeys = hc.ComboItems.Select(m => m.ItemId).ToList();
                for (var ci = 0; ci < hc.ComboItems.Count; ci++)
                {
                    var cm = hc.ComboItems[ci];
                    _menuIndex.Items.TryGetValue(cm.ItemId, out var cr);
                    ticketItems.Add(new TicketItem
                    {
                        Key = key + ":m" + ci, LineKey = key, LineId = it.LineId, Index = idx, ItemId = cm.ItemId,
                        Name = cr?.Name ?? _d.Texts.DeletedItem, Quantity = it.Quantity * cm.Quantity, SoldByWeight = false,
                        Options = ci == 0 ? opts : Array.Empty<string>(),
                        State = OverlaidState(orderId, key, it, cm.ItemId, now), MemberKey = cm.ItemId,
                        ComboMemberKeys = memberKeys,
                        CookingTime = cr?.CookingTime, CategoryId = cr?.CategoryId, ComboOf = name, Note = ci == 0 ? note : null, Held = heldLine, Course = course,
                        Allergens = AllergenNames(cr), AnchorMs = lineAnchor, AddOn = lineIsAddon, PrepAhead = ahead,
                    });
                }
            }
            else ticketItems.Add(new TicketItem { Key = key, LineKey = key, LineId = it.LineId, Index = idx, ItemId = it.ItemId, Name = name, Quantity = it.Quantity, SoldByWeight = it.SoldByWeight == true, Options = opts, State = lineState, CookingTime = r?.CookingTime, CategoryId = r?.CategoryId, Note = note, Held = heldLine, Course = course, Allergens = AllergenNames(r), AnchorMs = lineAnchor, AddOn = lineIsAddon, AddonIds = it.Addons ?? Array.Empty<string>(), PrepAhead = ahead });
        }
        return ticketItems;
    }
}
