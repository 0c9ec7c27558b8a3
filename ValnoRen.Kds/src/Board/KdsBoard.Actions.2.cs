using System.Globalization;
using Garvora.Core.Models;
using Garvora.Core.Support;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using O = ValnoRen.Data.OrderSummary;
using D = ValnoRen.Data.OrderFile;
using I = ValnoRen.Data.OrderItem;

namespace ValnoRen.Board;


public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Tried-but-not-confirmed receive reports ("Try again").</summary>
    public void RecheckReturn(ExpoReturnEntry entry) =>
        Launch(async () => await AfterReceiveAsync(await _receiver.RecheckAsync(entry.OrderId)));

    public void DismissReturn(ExpoReturnEntry entry) => _receiver.Dismiss(entry.OrderId);

    /// Shared tail of the receive/receive-all flows: Confirmed/Rejected end with a refresh (so
    /// the read result or the tablet's change shows); Busy/Changed only tell the user to retry.
    private async Task AfterReceiveAsync(ExpoReceiveCommands.Outcome outcome)
    {
        switch (outcome)
        {
            case ExpoReceiveCommands.Outcome.Busy:
                ShowToast(_d.Texts.LifecycleStatePending);
                break;
            case ExpoReceiveCommands.Outcome.Changed:
                ShowToast(_d.Texts.LifecycleDialogStale);
                break;
            case ExpoReceiveCommands.Outcome.Confirmed:
            case ExpoReceiveCommands.Outcome.Rejected:
                await LoadOrdersAsync();
                break;
        }
    }

    public void HandOff(ExpoEntry entry)
    {
        // On a station only serving ready items is allowed without signing in; courier and
        // handover handoffs are refused with a sign-in hint.
        if (_ui.StationMode && entry.Handoff != ExpoHandoff.ServeItems) {
            ShowToast(_d.Texts.StationHandoffSignIn);
            return;
        }
        _details.TryGetValue(entry.OrderId, out var detail);
        // Serving needs the loaded item list to know which lines are ready; with no detail the tap
        // does nothing and the card stays.
        if (entry.Handoff == ExpoHandoff.ServeItems && detail == null) {
            return;
        }
        // The cook unlock IS the return confirmation — ask before letting the handoff go out.
        if (_ui.StationMode && _d.CookGate(() => HandOff(entry))) {
            return;
        }
        // Handed-over or on-a-courier orders leave this queue; a failed send brings the card back.
        _hiddenExpoIds.Add(entry.OrderId);
        Rebuild();
        Launch(async () =>
        {
            var result = entry.Handoff switch
            {
                ExpoHandoff.StartDelivering => await _actions.StartDeliveringAsync(entry.Domain, entry.OrderId),
                ExpoHandoff.MarkHandedOver => await _actions.MarkHandedOverAsync(entry.Domain, entry.OrderId),
                _ => await ServeReadyItemsAsync(entry, detail),
            };
            if (result.Success)
            {
                ShowToast(_d.Texts.HandedOverToast);
                await LoadOrdersAsync();
            }
            else
            {
                _hiddenExpoIds.Remove(entry.OrderId);
                Rebuild();
                ShowToast(_d.Texts.SaveError);
            }
        });
    }

    private async Task<SignalResult> ServeReadyItemsAsync(ExpoEntry entry, D? detail)
    {
        if (detail == null) {
            return new SignalResult(false, "failed", null, "no order detail", null);
        }
        var changes = detail.Items
            .Select((item, index) => (item, index))
            .Where(p => KitchenLogic.ToKitchenState(p.item) == KitchenState.Ready)
            .Select(p => new ItemChange(p.item.LineId, p.index, "served", null, null))
            .ToList();
        // Nothing ready to serve counts as success, so the handoff toast shows and the list
        // reloads without sending an empty batch.
        if (changes.Count == 0) {
            return new SignalResult(true, "success", null, null, null);
        }
        return await _actions.UpdateItemsBatchAsync(entry.Domain, entry.OrderId, changes, null);
    }

    public void ReturnToKitchen(ExpoEntry entry)
    {
        if (!_details.TryGetValue(entry.OrderId, out var detail)) {
            return;
        }
        var changes = detail.Items
            .Select((item, index) => (item, index))
            .Where(p => KitchenLogic.ToKitchenState(p.item) == KitchenState.Ready)
            .Select(p => new ItemChange(p.item.LineId, p.index, "preparing", null, null))
            .ToList();
        // With no ready items there is nothing to send back, so the card is not hidden either.
        if (changes.Count == 0) {
            return;
        }
        _hiddenExpoIds.Add(entry.OrderId);
        Rebuild();
        Launch(async () =>
        {
            var result = await _actions.UpdateItemsBatchAsync(
                entry.Domain, entry.OrderId, changes, "in_progress");
            if (result.Success) {
                await LoadOrdersAsync();
            } else {
                _hiddenExpoIds.Remove(entry.OrderId);
                Rebuild();
                ShowToast(_d.Texts.SaveError);
            }
        });
    }

    public void SetExpoFilter(ExpoGroup? group) => Set(_ui with { ExpoFilter = group });

    public void SetMode(KdsMode mode)
    {
        if (_ui.Mode == mode) {
            return;
        }
        _d.Prefs.SaveMode(mode);
        // Clearing the expo queue and flash ids keeps the previous screen's cards and highlights
        // off the new mode until Rebuild refills them.
        Set(_ui with { Mode = mode, ExpoQueue = Array.Empty<ExpoEntry>(), FlashIds = new HashSet<string>() });
        // A mode change re-anchors the expo alarm: jumping displays (cook → expo or back) must
        // never ring over the backlog the new screen already shows.
        _knownExpoIds = null;
        _knownArrivedIds = null;
        _expoAlarmArmed = false;
        EnsureDetails();
        Rebuild();
    }

    /// <summary>Number shown on a ticket's header and in the recall rail.</summary>
    private static string HeaderNo(O order, D? detail)
    {
        var glovoCode = detail?.Glovo?.OrderCode;
        var woltNumber = detail?.Wolt?.WoltOrderNumber;
        // A delivery platform's own code is used only when the order came from that platform and
        // the code is present; otherwise the internal number is shown.
        if (order.Source == "glovo" && glovoCode != null) {
            return glovoCode;
        }
        if (order.Source == "wolt" && woltNumber != null) {
            return woltNumber;
        }
        // An order number of zero or less in the summary counts as absent, so "#—" shows instead
        // of "#0".
        var number = detail?.OrderNumber ?? (order.OrderNumber > 0 ? order.OrderNumber : (int?)null);
        return "#" + (number is { } n ? n.ToString(CultureInfo.InvariantCulture) : "—");
    }

    // ───────── Commands — fire-and-forget behind every tap/gesture ─────────

    /// Advance one item by exactly one step of the single cooking line.
    public void AdvanceItem(Ticket ticket, TicketItem item)
    {
        // A state with no tap transition, for example a finished item, makes the tap do nothing.
        if (KitchenLogic.TapTransition(item.State) is not { } next) {
            return;
        }
        SendTransitions(ticket, [ (item, next) ]);
    }

    /// Start (cooking starts) every queued item still breathing — the "path open" gesture.
    public void StartAll(Ticket ticket) =>
        SendTransitions(
            ticket,
            ticket.Items
                .Where(i => i.State == KitchenState.Queued && !i.Held)
                .Select(i => (i, "preparing"))
                .ToList());

    /// Move every item that is cooking now straight to "ready".
    public void BumpTicket(Ticket ticket)
    {
        if (ticket.Pinned) {
            return; // "do not touch this one yet" — a stray swipe never advances it
        }
        var changes = ticket.Items
            .Where(KitchenLogic.IsCookingNow)
            .Select(i => (i, "ready"))
            .ToList();
        if (changes.Count == 0) {
            return;
        }
        SendTransitions(ticket, changes);
    }

    // ───────── Recall — the surviving-state mirror ─────────

    private IReadOnlyList<RecallEntry> RecallEntries(string? locationFilter, IReadOnlyList<RecallEntry> railRecallable) =>
        Recall.Merge(
            _orders
                .Where(o => Recall.IsRecallableOrderStatus(o.Status) && (locationFilter == null || o.LocationId == locationFilter))
                .Select(o =>
                {
                    _details.TryGetValue(o.OrderId, out var d);
                    return new RecallEntry(o.OrderId, o.LocationId, HeaderNo(o, d), o.QrCodeName,
                        Recall.BumpedAt(d?.Items, [d?.UpdatedAt, o.UpdatedAt, o.SessionStart]));
                })
                .ToList(),
            railRecallable, _d.Now(), 12, 43200000L);

    /// Splice an order's loaded status change into the summary list (filters/badges follow).
    private void PatchOrderStatus(string orderId, string status) =>
        _orders = _orders.Select(o => o.OrderId == orderId ? o with { Status = status } : o).ToList();

    public void RecallTicket(RecallEntry entry)
    {
        if (_details.TryGetValue(entry.OrderId, out var d)) {
            RecallFromDetail(entry, d);
            return;
        }
        Launch(async () =>
        {
            D detail;
            try {
                detail = await _d.Orders.FetchOrderDetailsAsync(DomainFor(entry.LocationId), entry.OrderId);
            }
            catch (Exception e) {
                _d.Log?.Warn("kds", $"recall fetchOrderDetails {entry.OrderId}: {e.Message}");
                ShowToast(_d.Texts.SaveError);
                return;
            }
            // fetchOrderDetails bypasses LoadOrdersAsync's in-flight map patch: patch the cache
            // here and mark it as processed storage state before recalling from it.
            _details[entry.OrderId] = detail;
            CanonSeen(entry.OrderId);
            RecallFromDetail(entry, detail);
        });
    }

    private void RecallFromDetail(RecallEntry entry, D detail)
    {
        var ticket = new Ticket
        {
            OrderId = entry.OrderId,
            LocationId = entry.LocationId,
            Domain = DomainFor(entry.LocationId),
            HeaderNo = entry.HeaderNo,
            TableName = entry.TableName,
            OrderType = detail.OrderType ?? "dine-in",
            Source = detail.Source,
            CreatedAt = detail.CreatedAt,
            Notes = detail.Notes,
            Status = detail.Status ?? "in_progress",
        };
        SendTransitions(ticket, KitchenLogic.RecallTransitions(detail));
    }

    // ───────── Transition send — optimistic kitchen status + order status ─────────

    /// <summary>
    /// Send one transition per affected LINE (distinct keys — two containers of the same recipe
    /// are two lines, two transitions): patch the loaded matching items, settle the order status
    /// (→ "ready_for_handoff" for a fully ready card with nothing still cooking — stays
    /// "in_progress" when something is), then ONE atomic updateItems.
    /// </summary>
    private void SendTransitions(Ticket ticket, IReadOnlyList<(TicketItem, string)> rawChanges)
    {
        var byKey = new Dictionary<string, (TicketItem, string)>();
        var keys = new List<string>();
        foreach (var (item, status) in rawChanges) {
            var k = PendingKeyOf(ticket.OrderId, item);
            if (!byKey.ContainsKey(k)) {
                keys.Add(k);
            }
            // Duplicates collapse by pending key but keep their first-seen position in keys, so
            // the send order follows the first tap, not the last.
            byKey[k] = (item, status); // last write wins per key
        }
        var changes = keys.Select(k => byKey[k]).ToList();
        if (changes.Count == 0) {
            return;
        }
        // The station gate is checked only after the order detail is known to be loaded, so a
        // sign-in prompt never opens for a send that would be dropped anyway.
        if (!_details.TryGetValue(ticket.OrderId, out var previous)) {
            return; // nothing loaded to patch: only a canonical refresh could even tell whether this order status moves
        }
        // A tile tap on a station is a cook action — the cook unlock IS the return
        // confirmation, so the send waits for sign-in.
        if (_ui.StationMode && _d.CookGate(() => SendTransitions(ticket, rawChanges))) {
            return;
        }

        // Both statuses count as returning: the flag reaches OrderStatusAfterBump, which may
        // settle the order status differently when any change sends an item back.
        static bool IsReturning(string s) => s is "cancelled" or "rejected";
        var anyReturning = changes.Any(c => IsReturning(c.Item2));
        var byLine = new Dictionary<string, LineChange>();
        var lineKeys = new List<string>();
        foreach (var (item, status) in changes) {
            if (!byLine.TryGetValue(item.LineKey, out var lc)) {
                lc = new LineChange(item);
                byLine[item.LineKey] = lc;
                lineKeys.Add(item.LineKey);
            }
            // A member-scoped change is recorded per member, so several members of one combo line
            // become one item change carrying all their statuses.
            if (item.MemberKey is var mk && mk != null) {
                lc.Members.RemoveAll(p => p.Key == mk); // re-bump of the same member: one change, latest status
                lc.Members.Add(new KeyValuePair<string, string>(mk, status));
            } else {
                // When one line gets both a whole-item status and member statuses, the whole-item
                // status wins below and the member entries are not sent.
                lc.Next = status;
            }
        }
        var now = _d.Now();
        var nowIso = KdsSignalBodies.IsoMillis(DateTimeOffset.FromUnixTimeMilliseconds(now));
        var replaced = previous.Items.ToList();
        var itemChanges = new List<ItemChange>();
        foreach (var lc in lineKeys.Select(k => byLine[k])) {
            var item = lc.Item;
            // An index outside the loaded items leaves the local copy unpatched, but the change is
            // still sent to the server by line id and index.
            var stored = item.Index >= 0 && item.Index < replaced.Count ? replaced[item.Index] : null;
            var next = lc.Next;
            if (next != null) {
                // A transition on the whole item (no member scope) — the single-line shape, or a
                // jump of an empty combo header (bump/StartAll: the header bump re-packages the
                // item meal-wide).
                if (stored != null) {
                    var (locked, completed) = ComboMembers.LegacyFlagsOf(next);
                    replaced[item.Index] = stored with {
                        WorkflowStatus = next, Locked = locked, Completed = completed,
                        ComboMembers = null,
                        ReadyAt = next == "ready" && stored.ReadyAt == null ? nowIso : stored.ReadyAt,
                    };
                }
                itemChanges.Add(new ItemChange(item.LineId, item.Index, Status: next));
            } else {
                // A combo-member transition: advance just the member(s) and let composition
                // decide the overall status (a mixed item shows "preparing", not the member's
                // own status).
                var memberKeys = item.ComboMemberKeys.Count > 0
                    ? item.ComboMemberKeys
                    : lc.Members.Select(p => p.Key).ToList();
                var encoded = lc.Members.ToDictionary(p => p.Key, p => p.Value);
                if (stored != null) {
                    var applied = ComboMembers.Apply(stored, memberKeys, encoded);
                    var (locked, completed) = ComboMembers.LegacyFlagsOf(applied.WorkflowStatus);
                    replaced[item.Index] = stored with {
                        ComboMembers = ComboMembers.ToJson(applied.Members),
                        WorkflowStatus = applied.WorkflowStatus,
                        Locked = locked,
                        Completed = completed,
                        ReadyAt = applied.WorkflowStatus == "ready" && stored.ReadyAt == null ? nowIso : stored.ReadyAt,
                    };
                }
                itemChanges.Add(new ItemChange(item.LineId, item.Index, MemberStatuses: encoded, ComboMemberKeys: memberKeys));
            }
        }
        // Pending entries are keyed per raw change, not per line, so each member keeps its own
        // pending status and timestamp until confirmed or rolled back.
        foreach (var (item, status) in changes) {
            _pending[PendingKeyOf(ticket.OrderId, item)] = (status, now);
        }
        // A null result means the order status does not move. It is then neither overlaid locally
        // nor sent with the batch.
        var nextStatus = KitchenLogic.OrderStatusAfterBump(previous.Status, replaced, anyReturning);
        _details[ticket.OrderId] = previous with {
            Items = replaced,
            Status = nextStatus ?? previous.Status,
        };
        // Snapshot the summary's status too: the overlaid order_status is included in the
        // signal below, so a failed send must restore BOTH.
        var previousSummaryStatus = _orders.FirstOrDefault(o => o.OrderId == ticket.OrderId)?.Status;
        if (nextStatus != null) {
            PatchOrderStatus(ticket.OrderId, nextStatus);
        }
        Rebuild();

        Launch(async () =>
        {
            var result = await _actions.UpdateItemsBatchAsync(
                ticket.Domain, ticket.OrderId, itemChanges, nextStatus);
            if (!result.Success)
            {
                foreach (var (item, _) in changes) {
                    _pending.Remove(PendingKeyOf(ticket.OrderId, item));
                }
                // Rollback restores the whole detail snapshot taken before the patch. Any other
                // local change to this order made while the send was in flight is discarded with
                // it.
                _details[ticket.OrderId] = previous;
                // The summary status is restored only when this send actually changed it and the
                // order was present in the summary list.
                if (nextStatus != null && previousSummaryStatus != null) {
                    PatchOrderStatus(ticket.OrderId, previousSummaryStatus);
                }
                Rebuild();
                ShowToast(_d.Texts.SaveError);
                return;
            }
            // Pending delivery: the verb ran but nothing was delivered and the body isn't
            // stored — wait for the operation's truth instead of confirming now.
            if (result.DeliveryStatus == "pending" && result.OperationId is { } op) {
                // The bump stays applied on screen and keeps its pending entries; the previous
                // snapshot is kept so the operation's final result can still confirm or roll it
                // back.
                _unconfirmedBumps[op] = new UnconfirmedBump(ticket, changes, previous);
                PublishUnconfirmed();
                return;
            }
            await ConfirmTransitionsAsync(ticket, changes, previous);
        });
    }
}
