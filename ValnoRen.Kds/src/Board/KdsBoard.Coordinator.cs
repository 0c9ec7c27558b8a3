using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Signal;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Repo;

namespace ValnoRen.Board;

/// <summary>
/// Coordinator partial: **سكة المطبخ** — بناء التذاكر واللوحات
/// (all-day، التحضير، الجاهز) من الطلبات.
/// </summary>
public sealed partial class KdsBoard : System.IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the whole board from the current orders in one pass. The first Set must come before
    /// the ticket loop, because hold release reads Appearance.HoldLeadMin from the appearance
    /// resolved there.
    /// </summary>
    internal void Rebuild()
    {
        var locationFilter = _ui.LocationFilter;
        // The preset the user logged in to.
        var lockedId = _ui.LockedPresetId;
        // A locked id with no matching preset leaves lockedPreset null, which takes the middle
        // branch below rather than the unlocked one.
        var lockedPreset = lockedId is null ? null : _ui.Presets.FirstOrDefault(p => p.Id == lockedId);
        // Effective reading of the clock across set time windows + the off-switch.
        var activity = StationActivityNow();
        _stationOff = activity.Off;
        // Why off (station schedule vs manual) travels into the view-model as-is.
        var stationOff = lockedPreset is not null && activity.Off.TryGetValue(lockedPreset.Id, out var offReason)
            ? offReason
            : (Kitchen.StationOffReason?)null;
        // The locked station's designs resolve from the set that is actually
        // switched on right now (schedule windows first, else pinned).
        Set(_ui with
        {
            Appearance = Kitchen.StationSets.Effective(_ui.BaseAppearance, activity.Set, lockedPreset),
            ActiveSetName = activity.Set?.Name,
            SetSwitch = SetSwitchNow(activity),
            StationOff = stationOff,
            // Why the door is closed: the weekly schedule vs a manual
            // off-switch — so the screen words the reopen action honestly
            // ("reopens at HH:MM" vs "Switch on").
            StationOffSchedule = stationOff == Kitchen.StationOffReason.Schedule ? lockedPreset?.Schedule : null,
        });
        // The locked preset's selection is the station filter
        // (`StationSets.LockedNow`), not a second config.
        IReadOnlySet<string> stationIds;
        IReadOnlySet<string> stationKnown;
        if (lockedPreset is not null)
        {
            // LockedNow is given every station id on the menu, so the preset's selection can be
            // read against the whole menu.
            var scope = Kitchen.StationSets.LockedNow(lockedPreset, activity,
                [.. _menuIndex.Stations.Select(s => s.Id)]);
            stationIds = scope.Selected;
            stationKnown = scope.Known;
        }
        else if (lockedId is not null)
        {
            // The locked preset is not among the presets: the stored selection is kept, but with
            // an empty known set.
            stationIds = _ui.StationIds;
            stationKnown = new HashSet<string>();
        }
        else
        {
            stationIds = _ui.StationIds;
            stationKnown = _ui.StationKnown;
        }
        // An empty selection means no narrowing at all, not an empty board.
        var stationFiltered = stationIds.Count > 0;
        // The recall list is later narrowed by this same scope, so it is kept from this pass.
        _recallStation = (stationFiltered, stationIds, stationKnown);
        // LAN tickets whose chain isn't already among the known orders join
        // the board; `NotInCanon` compares the envelope chain id.
        var merged = Repo.LanTickets.NotInCanon(
            _journalPatches, _orders.Select(o => o.OrderId), LocationOfDomain);
        foreach (var m in merged)
        {
            // TryAdd keeps a detail already held for the order; a LAN file only fills a gap.
            if (m.File is not null) _details.TryAdd(m.Summary.OrderId, m.File);
        }
        var mergedSummaries = _orders.Concat(merged.Select(m => m.Summary));
        var open = mergedSummaries.Where(o => IsOpenFor(o, null)).ToList();
        var recall = new List<Kitchen.RecallEntry>();
        var preview = new List<Kitchen.Ticket>();
        foreach (var order in open)
        {
            // The location filter drops the order before any detail or overlay work is done for
            // it.
            if (locationFilter is not null && order.LocationId != locationFilter) continue;
            _details.TryGetValue(order.OrderId, out var detail);
            // Local kitchen actions the server hasn't reflected yet stay
            // applied to the card.
            if (!_actionOverlay.IsEmpty)
            {
                // The overlay is applied per pass and never written back into _details, so each
                // rebuild starts from the server copy.
                detail = _actionOverlay.Apply(order.OrderId, detail, _d.Now());
            }
            var placedIso = detail?.PlacedAt ?? order.PlacedAt;
            var anchorIso = detail?.CreatedAt ?? order.SessionStart ?? order.UpdatedAt;
            // Timer anchor of the order (placed / created moment).
            var orderAnchorMs = Kitchen.LineFlags.OrderAnchorMs(placedIso, anchorIso);
            var items = detail is not null ? BuildTicketItems(order.OrderId, detail, orderAnchorMs) : new List<Kitchen.TicketItem>();
            var ticketItems = stationFiltered
                // Only a station selection narrows the lines; none selected
                // shows everything.
                ? items.Where(i => Kitchen.StationFilter.KeepsItem(i.CategoryId, stationIds, stationKnown)).ToList()
                : items;
            // A ticket with nothing left for this station is not an order card
            // here; one with a ready line goes to the recall list instead.
            if (detail is not null && !Kitchen.KitchenLogic.KeepsTicketOnRail(ticketItems))
            {
                // The order leaves the rail either way. Only one with a ready line lands in
                // recall; the others vanish from this screen.
                if (ticketItems.Any(i => i.State == Kitchen.KitchenState.Ready))
                    recall.Add(new Kitchen.RecallEntry(order.OrderId, order.LocationId, HeaderNo(order, detail),
                        order.QrCodeName, Kitchen.Recall.BumpedAt(detail.Items, [detail.UpdatedAt, order.UpdatedAt, order.SessionStart])));
                continue;
            }
            // Without a detail there are no lines to test against the station, so a filtered
            // screen hides the loading card instead of guessing.
            if (detail is null && stationFiltered) continue;
            // Journal patches are keyed by the upper-cased order id.
            _journalPatches.TryGetValue(order.OrderId.ToUpperInvariant(), out var jp);
            preview.Add(new Kitchen.Ticket
            {
                OrderId = order.OrderId,
                LocationId = order.LocationId,
                Domain = DomainFor(order.LocationId),
                HeaderNo = HeaderNo(order, detail),
                TableName = order.QrCodeName,
                WaiterName = detail?.Waiter?.Name ?? order.WaiterName,
                OrderType = detail?.OrderType ?? order.OrderType ?? "dine-in",
                Source = order.Source ?? detail?.Source,
                CreatedVia = detail?.CreatedVia,
                // The sales channel of this order; the summary's value leads.
                Channel = order.Channel ?? detail?.Channel,
                TableLabel = order.TableLabel,
                TabName = order.TabName,
                // The guest's food allergy.
                GuestAllergy = order.GuestAllergy,
                // Service directives (the staff note, the alcohol ban, the
                // virtual brand): the summary's value first, else the detail's.
                StaffNote = order.StaffNote ?? Kitchen.KdsOrderFlags.Text(detail?.StaffNote),
                NoAlcohol = order.NoAlcohol || Kitchen.KdsOrderFlags.True(detail?.NoAlcohol),
                VirtualBrand = order.VirtualBrand ?? Kitchen.KdsOrderFlags.BrandName(detail?.VirtualBrand),
                // The sales channel's name; blank → none.
                OrderTypeName = detail?.OrderTypeName is { } otn && !string.IsNullOrWhiteSpace(otn) ? otn : null,
                CreatedAt = detail?.CreatedAt ?? order.SessionStart ?? order.UpdatedAt,
                Notes = detail?.Notes,
                // Pending journal patches rebase over the server status.
                Status = Garvora.Sync.OrderOverlay.RebaseStatus(detail?.Status ?? order.Status, jp),
                Items = ticketItems,
                Loading = detail is null,
                PlacedAt = detail?.PlacedAt ?? order.PlacedAt,
                DeadlineMs = Kitchen.KitchenLogic.KdsTicketDeadlineMs(
                    detail?.PromisedReadyAt ?? order.PromisedReadyAt, order.ScheduledFor, order.EtaMinutes,
                    detail?.PlacedAt ?? order.PlacedAt,
                    detail?.CreatedAt ?? order.SessionStart ?? order.UpdatedAt),
                AnchorMs = Kitchen.LineFlags.TicketAnchorMs(ticketItems, orderAnchorMs),
                Rush = detail?.KitchenRush == true,
                Priority = Kitchen.LineFlags.NormalizeKitchenPriority(detail?.KitchenPriority),
                Pinned = detail?.KitchenPinned == true,
                HoldReleaseMs = Kitchen.KitchenTiming.HoldReleaseMs(
                    order.ScheduledFor,
                    Kitchen.KitchenLogic.KdsTicketDeadlineMs(
                        detail?.PromisedReadyAt ?? order.PromisedReadyAt, order.ScheduledFor, order.EtaMinutes,
                        detail?.PlacedAt ?? order.PlacedAt,
                        detail?.CreatedAt ?? order.SessionStart ?? order.UpdatedAt),
                    ticketItems,
                    _ui.Appearance.HoldLeadMin),
                FireAt = Kitchen.KitchenTiming.SanitizeKitchenFireAt(detail?.KitchenFireAt),
                // A reprint counts from the first one; an unreadable `At`
                // gives none.
                ReprintAtMs = detail?.KitchenReprint is { N: >= 1 } rp ? Kitchen.KitchenLogic.ParseIsoMillis(rp.At) : null,
                Handoff = (detail?.Handoff ?? Garvora.Core.Orders.OrderHandoffExtras.Empty).OverlaidWith(order.Handoff),
                KitchenMsgs = KitchenMsgsFor(detail),
            });
        }
        // Same oldest-first arrival with one relief valve: the orders being
        // cooked right now float above (ties keep the arrival order).
        var firedNow = _firedNow.ToHashSet();
        // OrderBy is stable, so tickets with equal anchors keep their arrival order. A ticket with
        // no anchor sorts last through long.MaxValue.
        var tickets = preview.Select(t => Kitchen.Upcoming.WithFiredNow(t, firedNow))
            .OrderBy(t => t.AgeAnchorMs ?? long.MaxValue).ToList();
        // «**All to prepare**»: aggregates every item now in «being
        // prepared» across the **filtered** ticket set — orders the filter
        // keeps out don't contribute.
        var allDayEntries = new Dictionary<string, Kitchen.AllDayEntry>();
        var allDayOrder = new List<string>();
        // Read once, so every held-future check in this pass judges against the same moment.
        var buildNow = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // wall-clock for upcoming/future holds
        foreach (var ticket in tickets)
            foreach (var item in ticket.Items)
            {
                // **Held future:** a not-yet-firing upcoming ticket is NEVER
                // «being prepared» — its cooking lines feed neither the all-day
                // shelf nor (via the `waiting` prep lines below) the category
                // counters/cards.
                if (Kitchen.KitchenTiming.IsHeldFuture(ticket, buildNow)) continue;
                // Shelf membership IS «being prepared» = cooking now.
                if (!Kitchen.KitchenLogic.IsCookingNow(item)) continue;
                // allDayOrder keeps first-seen order, and the stable sort below leaves ties in it.
                // Example: A has 2 Burger and B has 1 Fries and 1 Burger, which gives Burger 3
                // then Fries 1. SoldByWeight comes from the last line seen.
                if (!allDayEntries.TryGetValue(item.ItemId, out var existing)) allDayOrder.Add(item.ItemId);
                allDayEntries[item.ItemId] = new Kitchen.AllDayEntry(
                    item.Name, (existing?.Qty ?? 0) + item.Quantity, item.SoldByWeight);
            }
        var allDay = allDayOrder.Select(k => allDayEntries[k]).OrderByDescending(e => e.Qty).ToList();
        // Category board: this station's lines with their add-ons; the ones
        // cooking now count as prepared.
        var prepLines = tickets.SelectMany(ticket =>
        {
            // Held future: this station lets it sit — its line counts "waiting",
            // so the category counters/cards stay empty of it.
            var waiting = Kitchen.KitchenTiming.IsHeldFuture(ticket, buildNow);
            // Every line is emitted, held or not; only the Open flag separates cooking lines from
            // waiting ones.
            return ticket.Items.Select(i => new Kitchen.PrepLine(
                i.ItemId, i.Quantity,
                              // `IsCookingNow` reads the prepared mark alone,
                              // exactly like the all-day shelf.
                              !waiting && Kitchen.KitchenLogic.IsCookingNow(i), i.AddonIds));
        }).ToList();
        var cards = new Dictionary<string, Kitchen.KitchenCard>(StringComparer.Ordinal);
        // Cards are looked up only for items with an open line; an item with no card is left out
        // of the map.
        foreach (var itemId in prepLines.Where(l => l.Open).Select(l => l.ItemId).Distinct())
        {
            var card = KitchenCardOf(itemId);
            if (card is not null) cards[itemId] = card;
        }
        var prepCounters = Kitchen.KitchenCards.Counters(prepLines, cards, _d.Locale());
        // Expo (pass board): every order awaiting its final placement, within
        // the location filter. In Expo mode this IS Cooking; elsewhere empty.
        var expoQueue = _ui.Mode == KdsMode.Expo ? BuildExpoQueue(locationFilter) : System.Array.Empty<ExpoEntry>();
        // Expo returns queue: every order currently in expo's custody, whether
        // ready on the shelf or already placed — not narrowed by station.
        var custody = _d.Orders.Custody;
        // An order with no custody record is passed with the default value.
        var expoReturns = _ui.Mode == KdsMode.Expo
            ? Expo.ExpoReturns.Entries(_orders.Select(o => (o, custody.GetValueOrDefault(o.OrderId))), DomainFor, locationFilter)
            : System.Array.Empty<Expo.ExpoReturnEntry>();
        // A RecallView whose order still has a detail gets fresh lines; otherwise the old view is
        // kept as it is.
        Set(_ui with
        {
            Tickets = tickets,
            VoidAlerts = TrackVoidAlerts(tickets),
            Recall = RecallEntries(locationFilter, recall),
            RecallView = _ui.RecallView is { } rv && _details.TryGetValue(rv.OrderId, out var rvFile)
                ? rv with { Lines = RecallLinesOf(rv.OrderId, rvFile) } : _ui.RecallView,
            AllDay = allDay,
            PrepCounters = prepCounters,
            // Always the whole menu's stations — the station filter belongs to
            // ORDERS, not the item-name search.
            Stations = _menuIndex.Stations,
            ExpoQueue = expoQueue,
            ExpoReturns = expoReturns,
        });
        // Kitchen pings the floor: fresh kitchen→waiter messages
        // flash + toast on this board. (Expo is not a floor-bound client.)
        if (_ui.Mode != KdsMode.Expo) DetectKitchenMsgs(tickets);
        RefreshLiveDrafts();
        RefreshServing();
        RebuildStopList();
        if (_ui.Mode == KdsMode.Expo) DetectExpoAlerts(expoQueue);
    }

    // Labels of the kitchen↔waiter messages in the current locale.
    private Kitchen.KitchenMsgLabels KitchenMsgTexts => Kitchen.KitchenMsgLabels.For(_d.Locale());

    /// <summary>One chain's kitchen messages for this station, with the read
    /// receipts this station just sent **echoed instantly** until the server
    /// confirms them.</summary>
    private IReadOnlyList<Kitchen.KitchenMsg> KitchenMsgsFor(OrderFile? detail)
    {
        // Only messages for the locked preset are kept, then local read echoes are laid over them.
        var stored = Kitchen.KitchenMsgs.ForStation(Kitchen.KitchenMsgs.Of(detail?.KitchenMsgs), _ui.LockedPresetId);
        // With no local echoes pending, the stored list is returned unchanged.
        if (_kitchenMsgReadLocal.Count == 0) return stored;
        var now = _d.Now();
        return [.. stored.Select(m =>
        {
            // Messages this screen has not just marked read pass through untouched.
            if (!_kitchenMsgReadLocal.TryGetValue(m.Id, out var at)) return m;
            // Stop echoing once the server confirmed (no longer unread) or the
            // hold time ran out.
            if (!m.Unread || now - at > KitchenMsgReadHoldMs) { _kitchenMsgReadLocal.Remove(m.Id); return m; }
            // The echo stamps ReadAt in round-trip format from the local mark time, with the
            // preset name or the generic reader.
            return m with { ReadAt = System.DateTimeOffset.FromUnixTimeMilliseconds(at).ToString("O"), ReadBy = _ui.LockedPresetName ?? KitchenMsgTexts.Reader };
        })];
    }

    /// <summary>Fresh kitchen→waiter messages flash their orders on the
    /// board; the newest one is shown as a toast.</summary>
    private void DetectKitchenMsgs(IReadOnlyList<Kitchen.Ticket> tickets)
    {
        // The watcher decides what counts as fresh, so a message flashes only once across
        // rebuilds.
        var fresh = _kitchenMsgWatcher.Fresh(tickets.Select(t => (t.OrderId, t.KitchenMsgs)));
        if (fresh.Count == 0) return;
        Flash(fresh.Select(f => f.Group).ToHashSet());
        // Every fresh order flashes, but only the last fresh entry becomes the toast.
        var (orderId, m) = fresh[^1];
        var ticket = tickets.FirstOrDefault(t => t.OrderId == orderId);
        // The table name leads, then the header number, then an empty string.
        var header = string.IsNullOrWhiteSpace(ticket?.TableName) ? ticket?.HeaderNo ?? "" : ticket.TableName!;
        ShowToast("💬 " + header + ": " + m.Text);
    }

    /// <summary>Marks an unread kitchen→waiter message «<paramref name="m"/>»
    /// on this chain as read: in station mode through the kitchen's
    /// own gate, echoed on this screen at once, then posted with this
    /// station's name as the reader (the generic «kitchen» when no preset is
    /// locked).</summary>
    public void MarkKitchenMsgRead(Kitchen.Ticket ticket, Kitchen.KitchenMsg m)
    {
        // An already read message, or one whose post is still in flight, is never posted twice.
        if (!m.Unread || _ui.KitchenMsgPending.Contains(m.Id)) return;
        // In station mode the gate may hold the read back; it is marked once the cook's PIN unlocks.
        if (_ui.StationMode && _d.CookGate(() => MarkKitchenMsgRead(ticket, m))) return;
        // Instant echo: «read it» reads instantly on this screen too —
        // the watcher and `_ui` know the truth before the server confirms.
        var now = _d.Now();
        // UTC with milliseconds and a literal Z, under the invariant culture, so the stamp does
        // not depend on the device locale.
        var at = System.DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var reader = _ui.LockedPresetName ?? KitchenMsgTexts.Reader;
        // The echo and the pending mark are set before Rebuild so the rebuilt ticket already shows
        // the message as read.
        _kitchenMsgReadLocal[m.Id] = now;
        Set(_ui with { KitchenMsgPending = _ui.KitchenMsgPending.Append(m.Id).ToHashSet() });
        Rebuild();
        var payload = Kitchen.KitchenMsgs.ReadPayload(m.Id, at, _ui.LockedPresetId, reader);
        // The local echo entry stays after the post. It is dropped only when the server shows the
        // message read or the hold time runs out.
        Launch(async () =>
        {
            // The pending mark is cleared in finally, so a failed post frees the message to be
            // marked again.
            try { await PostPatch(ticket.OrderId, payload); }
            finally { _ui = _ui with { KitchenMsgPending = _ui.KitchenMsgPending.Where(id => id != m.Id).ToHashSet() }; Rebuild(); }
        });
    }

    /// <summary>Posts an order patch (a read receipt, ticket flags, a course fire) as the same
    /// <c>order.update</c> signal every board write sends, to the domain of the order's ticket.</summary>
    private async Task PostPatch(string orderId, System.Text.Json.Nodes.JsonObject payload)
    {
        if (_ui.Tickets.FirstOrDefault(t => t.OrderId == orderId)?.Domain is not { } domain) return;
        var r = await _d.Sink.SubmitAsync(new SignalCommand(new SignalTarget.Order(domain, orderId, "update"),
            "order.update", payload, null, LocationOfDomain(domain)), default);
        if (!r.Success) _d.Log?.Warn("kds", $"order.update {orderId}: {r.Error}");
    }

    /// <summary>The first four item names of an order, with each line's
    /// real unit count before its name — `3× Burger`, just `Burger` for a
    /// single. The decimal quantity word survives (`2.5 kg Mixed grill`).
    /// Catalogue removals show the «deleted item» text.
    /// </summary>
    private IReadOnlyList<string> CompositionOf(OrderSummary order) =>
        order.ItemIds.Take(4).Select(CompositionText).ToList();

    /// <summary>
    /// A quantity of 1 or less shows the name alone. Above 1 the formatted count comes first, so a
    /// quantity of 3 gives "3× Burger".
    /// </summary>
    private string CompositionText(ItemIdRef r)
    {
        var name = _menuIndex.Items.TryGetValue(r.Id, out var item) ? item.Name : _d.Texts.DeletedItem;
        // Every count reads as a unit count (`3× Burger`, just `Burger`
        // for a single); only a genuinely fractional word survives (`2.5 kg`).
        return r.Qty > 1 ? Kitchen.LineFlags.FormatQty(r.Qty) + "× " + name : name;
    }
}
