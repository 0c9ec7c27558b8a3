using Garvora.Core.Orders;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Sync;

namespace ValnoRen.Board;

public sealed partial class KdsBoard
{
    internal void Rebuild()
    {
        IReadOnlySet<string> stationIds;
        IReadOnlySet<string> stationKnown;
        var locationFilter = _ui.LocationFilter;
        var lockedId = _ui.LockedPresetId;
        var locked = lockedId == null ? null : _ui.Presets.FirstOrDefault(p => p.Id == lockedId);
        var activity = StationActivityNow();
        // Termination state is sync-applied overlay state, ticking outside
        // sync rebuilds too so an OFF window opening shows at once.
        _stationOff = activity.Off;
        // The OFF reason applies only when a preset is locked; an unlocked board never shows a
        // station as off.
        StationOffReason? offReason = locked is not null
            && activity.Off.TryGetValue(locked.Id, out var off) ? off : null;
        // The overlay is set before the station filter is chosen, so the locked filter below reads
        // the same activity snapshot.
        Set(_ui with
        {
            // The appearance shown = base + the active set overlay,
            // so a mode switch repaints this exact render path
            // (LAN-free, offline-capable).
            Appearance = StationSets.Effective(_ui.BaseAppearance, activity.Set, locked),
            ActiveSetName = activity.Set?.Name,
            SetSwitch = SetSwitchNow(activity),
            StationOff = offReason,
            StationOffSchedule = offReason == StationOffReason.Schedule ? locked?.Schedule : null,
        });

        if (locked is not null)
        {
            var lockedFilter = StationSets.LockedNow(
                locked, activity,
                _menuIndex.Stations.Select(s => s.Id).ToList());
            stationIds = lockedFilter.Selected;
            stationKnown = lockedFilter.Known;
        }
        else if (lockedId != null)
        {
            // Anchored but not configured yet: explicit empty lock –
            // the cook assigns a station in admin rather than
            // inheriting the anchor-confirm moment's set.
            stationIds = _ui.StationIds;
            // An empty known set means the filter has no station it recognizes.
            stationKnown = new HashSet<string>();
        }
        else
        {
            stationIds = _ui.StationIds;
            stationKnown = _ui.StationKnown;
        }
        // An empty selection means no station filter at all: every item of every ticket is kept.
        var locationFiltered = stationIds.Count > 0;

        // Journal entries whose order is not in the canon list yet are
        // synthesized into summaries so the kitchen board shows them.
        IReadOnlyList<LanTickets.Synth> pending = LanTickets.NotInCanon(
            _journalPatches, _orders.Select(o => o.OrderId), LocationOfDomain);
        foreach (var synthesized in pending)
        {
            // Only attached when no detail exists yet; TryAdd never replaces a detail that already
            // arrived.
            var file = synthesized.File; // only synthesized entries carry a file
            if (file is not null) _details.TryAdd(synthesized.Summary.OrderId, file);
        }
        // Synthesized summaries join the canon list before the open check, so both go through the
        // same IsOpenFor rule.
        var summaries = _orders.Concat(pending.Select(t => t.Summary)).Where(o => IsOpenFor(o, null)).ToList();

        var recallSources = new List<RecallEntry>();
        var tickets = new List<Ticket>();
        foreach (var summary in summaries)
        {
            if (locationFilter != null && summary.LocationId != locationFilter) continue;
            _details.TryGetValue(summary.OrderId, out var detail);
            // Age anchor: no list start stamp exists ⇒ placement time is the
            // only honest anchor — never the state-driven UpdatedAt.
            var orderPlaced = detail?.PlacedAt ?? summary.PlacedAt;
            // Creation falls back to session start, then to UpdatedAt, so the anchor always has
            // some moment.
            var orderCreated = detail?.CreatedAt ?? summary.SessionStart ?? summary.UpdatedAt;
            var anchorMs = LineFlags.OrderAnchorMs(orderPlaced, orderCreated);
            var stationItems = detail is null
                ? []
                : BuildTicketItems(summary.OrderId, detail, anchorMs);
            var items = locationFiltered
                ? stationItems.Where(i => StationFilter.KeepsItem(i.CategoryId, stationIds, stationKnown)).ToList()
                : stationItems;
            // Tickets whose detail has not arrived yet still render
            // (Loading), unless a station filter needs the items to decide.
            if (detail is not null && !KitchenLogic.KeepsTicketOnRail(items))
            {
                // A ticket that leaves the rail with at least one Ready item becomes a recall
                // source instead of a ticket; the bump moment falls back through detail, then
                // summary, then session start.
                if (items.Any(i => i.State == KitchenState.Ready))
                    recallSources.Add(new(
                        summary.OrderId, summary.LocationId, HeaderNo(summary, detail),
                        summary.QrCodeName,
                        Recall.BumpedAt(detail.Items, [detail.UpdatedAt, summary.UpdatedAt, summary.SessionStart])));
                // Tickets with loaded detail that fail the rail check are never rendered, whether
                // or not they fed recall.
                continue;
            }
            // Without detail there are no items, so a station filter cannot decide; such tickets
            // are skipped only when filtering, and shown as Loading otherwise.
            if (detail is null && locationFiltered) continue;
            // Journal patches are keyed by upper-case order id, so the lookup upper-cases to
            // match.
            _journalPatches.TryGetValue(summary.OrderId.ToUpperInvariant(), out var jp);
            tickets.Add(new Ticket
            {
                OrderId = summary.OrderId,
                LocationId = summary.LocationId,
                Domain = DomainFor(summary.LocationId),
                HeaderNo = HeaderNo(summary, detail),
                TableName = summary.QrCodeName,
                WaiterName = detail?.Waiter?.Name ?? summary.WaiterName,
                OrderType = detail?.OrderType ?? summary.OrderType ?? "dine-in",
                Source = summary.Source ?? detail?.Source,
                OrderTypeName = detail?.OrderTypeName is { } ottName && !string.IsNullOrWhiteSpace(ottName) ? ottName : null,
                CreatedAt = detail?.CreatedAt ?? summary.SessionStart ?? summary.UpdatedAt,
                Notes = detail?.Notes,
                Status = OrderOverlay.RebaseStatus(detail?.Status ?? summary.Status, jp),
                Items = items,
                Loading = detail is null, // detail not arrived yet — an explicit overlay state
                PlacedAt = detail?.PlacedAt ?? summary.PlacedAt,
                DeadlineMs = KitchenLogic.KdsTicketDeadlineMs(
                    detail?.PromisedReadyAt ?? summary.PromisedReadyAt, summary.ScheduledFor, summary.EtaMinutes,
                    detail?.PlacedAt ?? summary.PlacedAt, detail?.CreatedAt ?? summary.SessionStart ?? summary.UpdatedAt),
                AnchorMs = LineFlags.TicketAnchorMs(items, anchorMs),
                Rush = detail?.KitchenRush == true,
                Priority = LineFlags.NormalizeKitchenPriority(detail?.KitchenPriority),
                Pinned = detail?.KitchenPinned == true,
                HoldReleaseMs = KitchenTiming.HoldReleaseMs(
                    summary.ScheduledFor,
                    KitchenLogic.KdsTicketDeadlineMs(
                        detail?.PromisedReadyAt ?? summary.PromisedReadyAt, summary.ScheduledFor, summary.EtaMinutes,
                        detail?.PlacedAt ?? summary.PlacedAt, detail?.CreatedAt ?? summary.SessionStart ?? summary.UpdatedAt),
                    items, _ui.Appearance.HoldLeadMin),
                FireAt = KitchenTiming.SanitizeKitchenFireAt(detail?.KitchenFireAt),
                ReprintAtMs = detail?.KitchenReprint is { N: >= 1 } rp
                    ? KitchenLogic.ParseIsoMillis(rp.At) : null,
                // Detail first; the summary's handoff extras are laid over it.
                Handoff = (detail?.Handoff ?? OrderHandoffExtras.Empty).OverlaidWith(summary.Handoff),
            });
        }
        // Tickets with no age anchor get long.MaxValue, so they sort after every anchored ticket
        // instead of being dropped.
        var ordered = tickets.OrderBy(t => t.AgeAnchorMs ?? long.MaxValue).ToList();

        // All-day: the kitchen-wide sum, one row per requested item.
        var sumByItem = new Dictionary<string, AllDayEntry>();
        var sumOrder = new List<string>();
        var buildNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var t in ordered)
            foreach (var i in t.Items)
                // Same held-back rule as the prep math below: a HELD
                // follow-up's portions are not cooking yet, so they stay
                // out of the kitchen-wide all-day sum until their fire.
                if (!KitchenTiming.IsHeldFuture(t, buildNow) && KitchenLogic.IsCookingNow(i))
                {
                    // sumOrder records first-seen order so rows with equal quantity keep the age
                    // order of the tickets; the final sort only ranks by quantity.
                    if (!sumByItem.TryGetValue(i.ItemId, out var add)) sumOrder.Add(i.ItemId);
                    // An existing entry is replaced with the added quantity. The name and weight
                    // flag of the first ticket seen are overwritten by later ones for the same
                    // ItemId.
                    sumByItem[i.ItemId] = new AllDayEntry(
                        i.Name,
                        (add?.Qty ?? 0d) + i.Quantity,
                        i.SoldByWeight);
                }
        // Per-cook pick-list: one line per ticket item, with the same
        // held-back rule as the sum above.
        var prepLines = ordered.SelectMany(ticket =>
        {
            // Computed once per ticket, so every line of a held follow-up is marked not open,
            // matching the all-day sum.
            var waiting = KitchenTiming.IsHeldFuture(ticket, buildNow);
            return ticket.Items.Select(i => new PrepLine(
                i.ItemId, i.Quantity, !waiting && KitchenLogic.IsCookingNow(i), i.AddonIds));
        }).ToList();
        // Kitchen cards for the prep counters, built once per distinct
        // open item.
        var cardItemIds = prepLines.Where(l => l.Open).Select(l => l.ItemId).Distinct();
        var cardProduceCache = new Dictionary<string, KitchenCard>(StringComparer.Ordinal);
        foreach (var id in cardItemIds)
            if (KitchenCardOf(id) is { } card) cardProduceCache[id] = card;
        var prepCounters = KitchenCards.Counters(prepLines, cardProduceCache, _d.Locale());
        // The expo queue and returns are only built in Expo mode; other modes publish empty lists.
        var expoQueue = _ui.Mode == KdsMode.Expo ? BuildExpoQueue(locationFilter) : [];
        // Ready-but-unhanded returns for the Expo section, from the
        // custody records of the summary tier.
        var custody = _d.Orders.Custody;
        var expoReturns = _ui.Mode == KdsMode.Expo
            ? ExpoReturns.Entries(
                _orders.Select(o => (o, custody.GetValueOrDefault(o.OrderId))),
                DomainFor, locationFilter)
            : [];

        Set(_ui with
        {
            Tickets = ordered,
            Recall = RecallEntries(locationFilter, recallSources),
            AllDay = sumOrder.Select(k => sumByItem[k])
                .OrderByDescending(e => e.Qty).ToList(),
            PrepCounters = prepCounters,
            Stations = _menuIndex.Stations,
            ExpoQueue = expoQueue,
            ExpoReturns = expoReturns,
        });
        // These refreshes run after the second Set so they read the new tickets.
        RefreshLiveDrafts();
        RefreshServing();
        // Alerts compare against the queue of the previous rebuild, so they run only after the
        // queue is final.
        if (_ui.Mode == KdsMode.Expo) DetectExpoAlerts(expoQueue);
    }

    /// Up to four item lines of an order by menu name, the quantity
    /// prefixed when above one.
    IReadOnlyList<string> CompositionOf(OrderSummary order)
        => [.. order.ItemIds.Take(4).Select(r =>
            {
                // Items no longer in the menu index show the deleted-item text instead of failing.
                string name = _menuIndex.Items.TryGetValue(r.Id, out var product)
                    ? product.Name : _d.Texts.DeletedItem;
                // A quantity of one is shown with no prefix, e.g. 2 × Soup but just Soup.
                return r.Qty > 1 ? $"{LineFlags.FormatQty(r.Qty)}× {name}" : name;
            })];

    IReadOnlyList<ExpoEntry> BuildExpoQueue(string? locationFilter)
    {
        // Eligibility comes off the summary tier; loaded detail tells
        // whether all items are ready.
        var candidates = _orders.Where(o =>
        {
            // Without detail, all-ready is passed as false, so eligibility then rests on the
            // summary alone.
            var hasDetail = _details.TryGetValue(o.OrderId, out var d);
            return ExpoLogic.IsExpoOrder(
                o,
                hasDetail && ExpoLogic.AllItemsReady(d!.Items),
                GuestBeforeAcceptanceFor(o.LocationId, null));
        }).ToList();
        // Dismissal is pure UI: a hidden id is dropped once its order is
        // no longer eligible.
        if (_hiddenExpoIds.Count > 0)
        {
            var eligible = candidates.Select(c => c.OrderId).ToHashSet();
            // Hidden ids are pruned against all candidates before the location filter, so
            // switching the location does not reveal dismissed orders.
            _hiddenExpoIds.RemoveWhere(id => !eligible.Contains(id));
        }
        // Capacity is the upper bound; filtered and hidden orders make the list shorter.
        var entries = new List<ExpoEntry>(candidates.Count);
        foreach (var o in candidates)
        {
            if (locationFilter != null && o.LocationId != locationFilter) continue;
            if (_hiddenExpoIds.Contains(o.OrderId)) continue;
            _details.TryGetValue(o.OrderId, out var d);
            var otype = d?.OrderType ?? o.OrderType ?? "dine-in";
            var group = ExpoLogic.GroupOf(otype);
            entries.Add(new ExpoEntry
            {
                OrderId = o.OrderId,
                LocationId = o.LocationId,
                Domain = DomainFor(o.LocationId),
                HeaderNo = HeaderNo(o, d),
                OrderType = otype,
                Group = group,
                Channel = ExpoLogic.ChannelOf(o.Source ?? d?.Source, o.CourierName),
                // One policy for the handoff action (see ExpoLogic.HandoffActionFor).
                Handoff = ExpoLogic.HandoffActionFor(group, o.Source ?? d?.Source),
                CustomerName = o.CustomerName,
                TableName = o.QrCodeName,
                WaiterName = d?.Waiter?.Name ?? o.WaiterName,
                CourierName = o.CourierName,
                CourierPhone = o.CourierPhone,
                // Server-derived moments (untrusted device/courier clocks).
                CourierEtaMs = ExpoLogic.EtaMs(o.CourierEta),
                CourierArrived = !string.IsNullOrWhiteSpace(o.CourierArrivedAt),
                ReadyAtMs = KitchenLogic.ParseIsoMillis(o.UpdatedAt),
                Composition = CompositionOf(o),
                ExtraItems = Math.Max(o.ItemIds.Count - 4, 0),
                DetailLoaded = d is not null,
                HandoffExtras = (d?.Handoff ?? OrderHandoffExtras.Empty).OverlaidWith(o.Handoff),
            });
        }
        return ExpoLogic.SortQueue(entries);
    }

    void DetectExpoAlerts(IReadOnlyList<ExpoEntry> queue)
    {
        // ANY queue composition change alerts, not arrivals alone.
        var ids = queue.Select(e => e.OrderId).ToHashSet();
        var arrived = queue.Where(e => e.SomeoneArrived).Select(e => e.OrderId).ToHashSet();
        // The previous sets are captured before being replaced, so the next pass always diffs
        // against this one, even while not armed.
        var knownIds = _knownExpoIds;
        var knownArrived = _knownArrivedIds;
        _knownExpoIds = ids;
        _knownArrivedIds = arrived;
        // The first armed pass only records state and returns, so orders present at boot never
        // beep.
        if (!_expoAlarmArmed)
        {
            // Arm once post-boot settles: no detail fetch still pending
            // (their versions would otherwise ring the tail of boot) and
            // a first sync pass landed.
            if (_ui.LastSyncAt is not null && _detailFetching.Count == 0)
                _expoAlarmArmed = true;
            return;
        }
        // Defensive: with no prior snapshot nothing counts as fresh.
        if (knownIds is null || knownArrived is null) return;
        // A fresh id is either new to the queue or newly arrived, so a courier arriving on a known
        // order alerts too.
        var fresh = ids.Where(i => !knownIds.Contains(i))
            .Concat(arrived.Where(i => !knownArrived.Contains(i))).ToHashSet();
        if (fresh.Count == 0) return;
        Flash(fresh);
    }

    /// Beep (when sound is on) + flash a set of fresh ids, cleared
    /// on its own clock — shared by new-mix and arrival detection.
    void Flash(IReadOnlySet<string> fresh)
    {
        // The flash happens even when sound is off.
        if (_ui.SoundOn) _d.Beep();
        Set(_ui with
        {
            FlashIds = _ui.FlashIds.Union(fresh).ToHashSet(),
        });
        // Only the ids of this call are removed after FlashMs; ids added by an overlapping flash
        // stay until their own timer.
        Launch(async () =>
        {
            // Not cancellable, so the clear always runs, even if the queue changed meanwhile.
            await _d.Delay(TimeSpan.FromMilliseconds(FlashMs), CancellationToken.None);
            Set(_ui with
            {
                FlashIds = _ui.FlashIds.Except(fresh).ToHashSet(),
            });
        });
    }

    /// Hand an Expo-return entry to the receive path: refetch the truth
    /// first (a hit may be minutes stale), plan the receipt, then either
    /// toast the refusal or submit the command and handle its outcome.
    public void ReceiveReturn(ExpoReturnEntry entry)
    {
        // View-only station routing: the handoff mutation the pocket
        // surface must never fire blind — no sign-in, no keyless
        // mutation (advisory-only context).
        if (_ui.StationMode)
        {
            // Station mode refuses before any fetch, so no network call is made.
            ShowToast(_d.Texts.StationHandoffSignIn);
            return;
        }
        ReceiveReturnCore(entry);
    }
    void ReceiveReturnCore(ExpoReturnEntry entry)
        => Launch(async () =>
        {
            ExpoReturnCanon? canon;
            // Any fetch failure becomes a null canon and is left to Plan to refuse; it is never
            // thrown out of the launched task.
            try { canon = await _d.Orders.FetchReturnCanonAsync(entry.Domain, entry.OrderId); }
            catch (Exception) { canon = null; }
            switch (ExpoReturns.Plan(entry, canon, _ui.MySub, ExpoReturns.CommandId(_d.Now())))
            {
                case ExpoReceivePlan.Refuse r:
                    // Unknown refusal codes fall back to the stale-dialog text.
                    ShowToast(r.Code switch
                    {
                        "self" => _d.Texts.LifecycleSelfReceive,
                        "read" => _d.Texts.LifecycleReadError,
                        _ => _d.Texts.LifecycleDialogStale,
                    });
                    break;
                case ExpoReceivePlan.Send send:
                {
                    // The command id comes from the clock at plan time, and the verify delays are
                    // passed so the receiver can re-check the server after submitting.
                    var outcome = await _receiver.SubmitAsync(
                        entry.Domain, entry.OrderId, send.Cmd, _d.CanonVerifyDelaysMs);
                    await AfterReceiveAsync(outcome);
                    break;
                }
            }
        });
}
