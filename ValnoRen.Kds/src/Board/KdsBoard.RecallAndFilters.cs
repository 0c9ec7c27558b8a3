/*
 * Handles the kitchen board's recall, bump-undo, filter, preset and sound actions. Each action
 * replaces the immutable UI state through Set, and most also persist the change through _d.Prefs
 * and then call Rebuild. Recall paths take an order's detail from the _details cache or fetch it,
 * build a ticket and pass item state changes to SendTransitions. SendTransitions patches the
 * cached detail and summary status optimistically and marks each change in _pending. It then sends
 * one batch request and rolls back on failure, parks the operation as unconfirmed when delivery is
 * pending, or re-reads the order to verify it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Canon;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Voice;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Undo напоминания bumped — в пульт только с prevBumpedAt из UpdateItemsBatchAsync.</summary>
    private void ShowBumpUndo(Ticket ticket)
    {
        // Cancelling the earlier timer means only the latest bump's banner can auto-dismiss; a
        // timer that was still waiting exits through the cancellation catch without touching the
        // UI.
        _bumpUndoTimer?.Cancel();
        var cts = _bumpUndoTimer = new CancellationTokenSource();
        // The entry stamps the current clock along with the ticket's identity; UndoBump later
        // recalls the whole order from exactly this entry.
        var undoEntry = new RecallEntry(ticket.OrderId, ticket.LocationId, ticket.HeaderNo, ticket.TableName, _d.Now());
        Set(_ui with { BumpUndo = undoEntry });
        Launch(async () =>
        {
            try { await _d.Delay(TimeSpan.FromMilliseconds(BumpUndoMs), cts.Token); }
            catch (OperationCanceledException) { return; }
            // The banner is cleared only if it still holds this entry, so an undo shown by a later
            // bump is not dismissed by this older timer.
            if (_ui.BumpUndo == undoEntry) Set(_ui with { BumpUndo = null });
        });
    }

    /// <summary>Отмена bump (UI — отдельная фаза).</summary>
    public void UndoBump()
    {
        // With no banner showing, there is nothing to undo and the call does nothing.
        var undo = _ui.BumpUndo;
        if (undo is null) return;
        // The timer is stopped before the banner is hidden and the order is recalled through the
        // same path as a manual recall.
        _bumpUndoTimer?.Cancel();
        Set(_ui with { BumpUndo = null });
        RecallTicket(undo);
    }

    /// <summary>
    /// Заказы, доступные для призыва: со статусом, допускающим призыв, с учётом фильтра локации;
    /// объединяются с призываемыми позициями ленты.
    /// </summary>
    private IReadOnlyList<RecallEntry> RecallEntries(string? locationFilter,
        IReadOnlyList<RecallEntry> railRecallable)
    {
        // Keeps summary orders whose status allows recall and that match the filter, where a null
        // filter admits every location; header number and bumped time use cached detail when
        // present, otherwise null detail values are passed.
        var orderRecall = _orders
            .Where(o => Recall.IsRecallableOrderStatus(o.Status)
                && (locationFilter is null || o.LocationId == locationFilter))
            .Select(o =>
            {
                _details.TryGetValue(o.OrderId, out var detail);
                return new RecallEntry(o.OrderId, o.LocationId, HeaderNo(o, detail),
                    o.QrCodeName, Recall.BumpedAt(detail?.Items, detail?.UpdatedAt, o.UpdatedAt, o.SessionStart));
            })
            .ToList();
        // Order-derived entries are merged with the rail's recallable entries against the current
        // clock.
        return Recall.Merge(orderRecall, railRecallable, _d.Now());
    }

    /// <summary>Локальный патч статуса summary-заказа: список пересоздаётся.</summary>
    private void PatchOrderStatus(string orderId, string status) =>
        _orders = _orders.Select(o => o.OrderId == orderId ? o with { Status = status } : o).ToList();

    /// <summary>Полная деталь через тот же IOrderRepository.FetchOrderDetailsAsync (1:1 с API-слоя).</summary>
    public void RecallTicket(RecallEntry entry)
    {
        // A cached detail recalls synchronously; otherwise the fetch runs in the background, and a
        // failure only logs and shows the save-error toast, so nothing is recalled.
        if (_details.TryGetValue(entry.OrderId, out var cached)) { RecallFromDetail(entry, cached); return; }
        Launch(async () =>
        {
            OrderFile d;
            try { d = await _d.Orders.FetchOrderDetailsAsync(DomainFor(entry.LocationId), entry.OrderId); }
            catch (Exception ex)
            {
                _d.Log?.Warn("kds", "recall fetchOrderDetails " + entry.OrderId + ": " + ex.Message);
                ShowToast(_d.Texts.SaveError);
                return;
            }
            // The fetched detail is cached and passed to CanonSeen before recalling, so later
            // recalls of the same order skip the fetch.
            _details[entry.OrderId] = d;
            CanonSeen(entry.OrderId);
            RecallFromDetail(entry, d);
        });
    }

    /// <summary>«Приготовить сейчас»: заказ переносится в конец списка (хранится не более 200).</summary>
    public void FireNow(string orderId)
    {
        // Remove then Add moves an existing id to the end; with 200 ids stored, firing a new one
        // makes 201, and the loop drops index 0, the oldest.
        _firedNow.Remove(orderId);
        _firedNow.Add(orderId);
        while (_firedNow.Count > 200) _firedNow.RemoveAt(0);
        Rebuild();
    }

    /// <summary>Линии призыва по станциям для детали заказа.</summary>
    private IReadOnlyList<RecallStationLine> RecallLinesOf(string orderId, OrderFile detail) =>
        RecallLines.StationLines(detail.Items, i => new RecallSrcItem(i.LineId, i.ItemId, i.Quantity, null, i.SoldByWeight ?? false),
            new RecallProjection(this, orderId, _d.Now()));

    /// <summary>
    /// Деталь заказа для призыва: из кэша или загрузкой (с CanonSeen). On lookup failure shows save error
    /// and clears active recall view.
    /// </summary>
    private void WithRecallDetail(RecallEntry entry, Action<OrderFile> then)
    {
        // Same cache-or-fetch flow as RecallTicket, but the caller supplies what runs once the
        // detail is available.
        if (_details.TryGetValue(entry.OrderId, out var cached)) { then(cached); return; }
        Launch(async () =>
        {
            OrderFile d;
            try { d = await _d.Orders.FetchOrderDetailsAsync(DomainFor(entry.LocationId), entry.OrderId); }
            catch (Exception ex)
            {
                _d.Log?.Warn("kds", "recall view fetchOrderDetails " + entry.OrderId + ": " + ex.Message);
                ShowToast(_d.Texts.SaveError);
                // The view is closed only while it still shows this order, so a view opened for
                // another order during the fetch stays open.
                if (_ui.RecallView?.OrderId == entry.OrderId) Set(_ui with { RecallView = null });
                return;
            }
            _details[entry.OrderId] = d;
            CanonSeen(entry.OrderId);
            then(d);
        });
    }

    /// <summary>Показ/скрытие позиций призываемого заказа.</summary>
    public void ToggleRecallView(RecallEntry entry)
    {
        // A second toggle on the same order closes the view; otherwise it opens at once with null
        // lines as a loading state.
        if (_ui.RecallView?.OrderId == entry.OrderId) { Set(_ui with { RecallView = null }); return; }
        Set(_ui with { RecallView = new RecallView(entry.OrderId, null) });
        WithRecallDetail(entry, detail =>
        {
            // The user may have closed or switched the view while the detail was loading, in which
            // case the result is dropped.
            if (_ui.RecallView?.OrderId != entry.OrderId) return;
            Set(_ui with { RecallView = new RecallView(entry.OrderId, RecallLinesOf(entry.OrderId, detail)) });
        });
    }

    /// <summary>
    /// Возврат выбранных линий заказа в работу («preparing») через SendTransitions;
    /// если возвращать нечего — тост.
    /// </summary>
    public void RecallLine(RecallEntry entry, string key, string nothingToast)
    {
        WithRecallDetail(entry, detail =>
        {
            // Only the lines selected by key are sent, each turned back into a ticket item with
            // target state "preparing".
            var target = RecallLines.Targets(RecallLinesOf(entry.OrderId, detail), key);
            if (target.Count == 0) { ShowToast(nothingToast); return; }
            SendTransitions(RecallTicketOf(entry, detail),
                target.Select(l => (RecallLines.AsTicketItem(l), "preparing")).ToList());
        });
    }

    /// <summary>Тикет призыва над свежей деталью — общий для призыва коридора и линий.</summary>
    private Ticket RecallTicketOf(RecallEntry entry, OrderFile detail) => new()
    {
        OrderId = entry.OrderId, LocationId = entry.LocationId, Domain = DomainFor(entry.LocationId),
        HeaderNo = entry.HeaderNo, TableName = entry.TableName,
        OrderType = detail.OrderType ?? "dine-in", Source = detail.Source, CreatedAt = detail.CreatedAt,
        Notes = detail.Notes, Status = detail.Status ?? "in_progress",
    };

    /// <summary>Призыв всего заказа: переходы RecallTransitions по детали отправляются через SendTransitions.</summary>
    private void RecallFromDetail(RecallEntry entry, OrderFile detail)
    {
        // Builds the same ticket fields and defaults as RecallTicketOf.
        var ticket = new Ticket
        {
            OrderId = entry.OrderId, LocationId = entry.LocationId, Domain = DomainFor(entry.LocationId),
            HeaderNo = entry.HeaderNo, TableName = entry.TableName,
            OrderType = detail.OrderType ?? "dine-in", Source = detail.Source,
            CreatedAt = detail.CreatedAt, Notes = detail.Notes, Status = detail.Status ?? "in_progress",
        };
        // The transitions for the whole order come from KitchenLogic.RecallTransitions over the
        // detail.
        SendTransitions(ticket, KitchenLogic.RecallTransitions(detail));
    }

    /// <summary>
    /// Единый путь отправок: группировка по строке+ключу, последнее значение wins, статусы позиций
    /// и статус заказа в одном batch-запросе, оптимистичный UI с откатом при ошибке.
    /// </summary>
    private bool SendTransitions(Ticket ticket, IReadOnlyList<(TicketItem Item, string State)> rawChanges)
    {
        // Группируем по строке+ключу, «последнее значение wins».
        var byKey = new Dictionary<string, (TicketItem Item, string State)>();
        // The list keeps first-seen key order while the dictionary keeps the last state: A→ready,
        // B→ready, A→preparing yields [A→preparing, B→ready].
        var order = new List<string>();
        foreach (var (item, state) in rawChanges)
        {
            var k = PendingKeyOf(ticket.OrderId, item);
            if (!byKey.ContainsKey(k)) order.Add(k);
            byKey[k] = (item, state);
        }
        var changes = order.Select(k => byKey[k]).ToList();
        // Nothing is sent when no change remains or the detail is not cached, because the cached
        // detail is the snapshot used for both the optimistic patch and the rollback.
        if (changes.Count == 0) return false;
        if (!_details.TryGetValue(ticket.OrderId, out var previous)) return false;
        // В режиме станции гейт может задержать отправку; она повторится после его снятия.
        if (_ui.StationMode && _d.CookGate(() => SendTransitions(ticket, rawChanges))) return false;

        // A change counts as positive unless its state is cancelled or rejected; this flag feeds
        // the order-status decision below.
        var hasPositive = changes.Any(c => c.State is not ("cancelled" or "rejected"));
        // Группировка по строке: состояния участников комбо по member_key, иначе — состояние всей строки.
        var byLine = new Dictionary<string, LineChange>();
        var lines = new List<string>();
        foreach (var (item, state) in changes)
        {
            // A LineChange is created on the first change for a line, and the lines list preserves
            // that first-seen order.
            if (!byLine.TryGetValue(item.LineKey, out var line)) { line = new LineChange(item); byLine[item.LineKey] = line; lines.Add(item.LineKey); }
            if (item.MemberKey is { } mk)
            {
                // A member key replaces any earlier state for that combo member; a change without
                // one sets the whole line's next state.
                line.Members.RemoveAll(p => p.Key == mk);
                line.Members.Add(new KeyValuePair<string, string>(mk, state));
            }
            else line.Next = state;
        }

        var ts = _d.Now();
        // One timestamp serves both the ReadyAt stamp and the _pending entries.
        var readyAt = KdsSignalBodies.IsoMillis(DateTimeOffset.FromUnixTimeMilliseconds(ts));
        var items = previous.Items.ToList();
        var itemChanges = new List<ItemChange>();
        foreach (var line in lines.Select(k => byLine[k]))
        {
            var item = line.Item;
            // When the index is out of range, the local item is left unpatched, but the change is
            // still queued for the server.
            var old = item.Index >= 0 && item.Index < items.Count ? items[item.Index] : null;
            if (line.Next is string single)
            {
                if (old is not null)
                {
                    // A whole-line state derives the legacy Locked and Completed flags and clears
                    // combo members; ReadyAt is stamped only on the first move to "ready", keeping
                    // any earlier stamp.
                    var (l, c) = ComboMembers.LegacyFlagsOf(single);
                    items[item.Index] = old with
                    {
                        WorkflowStatus = single, Locked = l, Completed = c, ComboMembers = null,
                        ReadyAt = single == "ready" && old.ReadyAt is null ? readyAt : old.ReadyAt,
                    };
                }
                itemChanges.Add(new ItemChange(item.LineId, item.Index, single, null, null));
            }
            else
            {
                // The item's own combo member keys are used when it has any; otherwise only the
                // keys being changed are used.
                var chKeys = item.ComboMemberKeys.Count > 0 ? item.ComboMemberKeys : line.Members.Select(p => p.Key).ToList();
                var memberStates = line.Members.ToDictionary(p => p.Key, p => p.Value);
                if (old is not null)
                {
                    var applied = ComboMembers.Apply(old, chKeys, memberStates);
                    var (l, c) = ComboMembers.LegacyFlagsOf(applied.WorkflowStatus);
                    items[item.Index] = old with
                    {
                        ComboMembers = ComboMembers.ToJson(applied.Members), WorkflowStatus = applied.WorkflowStatus,
                        Locked = l, Completed = c,
                        ReadyAt = applied.WorkflowStatus == "ready" && old.ReadyAt is null ? readyAt : old.ReadyAt,
                    };
                }
                // The server change carries member states and the key list with a null whole-line
                // state.
                itemChanges.Add(new ItemChange(item.LineId, item.Index, null,
                    line.Members.ToDictionary(p => p.Key, p => p.Value), chKeys));
            }
        }
        // Pending marks use the same key as the grouping, so rollback and confirmation remove
        // exactly these entries.
        foreach (var (item, state) in changes)
            _pending[PendingKeyOf(ticket.OrderId, item)] = (state, ts);

        // The next order status is computed from the already-patched items; null means the order
        // status stays, and none is sent in the batch.
        var nextStatus = KitchenLogic.OrderStatusAfterBump(previous.Status, items, hasPositive);
        _details[ticket.OrderId] = previous with { Items = items, Status = nextStatus ?? previous.Status };
        // The summary status is captured before patching so that a failed send can restore it.
        var previousSummaryStatus = _orders.FirstOrDefault(o => o.OrderId == ticket.OrderId)?.Status;
        if (nextStatus is not null) PatchOrderStatus(ticket.OrderId, nextStatus);
        Rebuild();

        // Строки и статус заказа — одним batch-запросом.
        Launch(async () =>
        {
            var batch = await _actions.UpdateItemsBatchAsync(ticket.Domain, ticket.OrderId,
                itemChanges, nextStatus);
            // On failure, pending marks are removed and the detail returns to the snapshot; the
            // summary status is restored only if it was changed and existed before.
            if (!batch.Success)
            {
                foreach (var (item, _) in changes) _pending.Remove(PendingKeyOf(ticket.OrderId, item));
                _details[ticket.OrderId] = previous;
                if (nextStatus is not null && previousSummaryStatus is not null)
                    PatchOrderStatus(ticket.OrderId, previousSummaryStatus);
                Rebuild();
                ShowToast(_d.Texts.SaveError);
                return;
            }
            // Pending delivery with an operation id is tracked by that id together with the
            // snapshot, and verification is skipped.
            if (batch.DeliveryStatus == "pending" && batch.OperationId is { } opId)
            {
                // Доставка отложена: канон-проверку не запускаем, держим как неподтверждённый bump
                // до результата операции.
                _unconfirmedBumps[opId] = new UnconfirmedBump(ticket, changes, previous);
                PublishUnconfirmed();
            }
            else await ConfirmTransitionsAsync(ticket, changes, previous);
        });
        // True means the optimistic update was applied and a send launched; false means nothing
        // was sent now, including when the station gate defers it.
        return true;
    }

    /// <summary>Канон-проверка отправленных переходов по свежей детали заказа (задержки — из CanonVerifyDelaysMs).</summary>
    private async Task ConfirmTransitionsAsync(Ticket ticket,
        IReadOnlyList<(TicketItem Item, string State)> changes, OrderFile previous)
    {
        // Each transition pairs the kitchen state from the pre-send snapshot with the requested
        // state, per line and optional member.
        var transitions = changes
            .Select(c =>
            {
                // The previous kitchen state comes from the pre-send snapshot. It is Queued when the
                // index is out of range.
                var prev = c.Item.Index >= 0 && c.Item.Index < previous.Items.Count
                    ? KitchenLogic.KitchenStateOf(previous.Items[c.Item.Index], c.Item.MemberKey)
                    : KitchenState.Queued;
                return new LineTransition(c.Item.LineId, c.Item.Index, prev,
                    KitchenLogic.ToKitchenState(c.State), c.Item.MemberKey);
            })
            .ToList();
        OrderFile? lastFresh = null;
        // The probe returns null when the fetch fails so the next attempt can try again, and each
        // successful read is kept in lastFresh for a possible rollback.
        var res = await CanonConfirm.AwaitAsync(
            async () =>
            {
                OrderFile fresh;
                try { fresh = await _d.Orders.FetchOrderDetailsAsync(ticket.Domain, ticket.OrderId); }
                catch (Exception) { return null; } // статус неизвестен — следующий заход
                lastFresh = fresh;
                return KitchenLogic.BumpCanonVerdict(fresh, transitions);
            },
            _d.CanonVerifyDelaysMs, (ms, ct) => _d.Delay(TimeSpan.FromMilliseconds(ms), ct));
        // An undecided result keeps the optimistic state and only records the order as
        // unconfirmed.
        if (res == CanonOutcome.Unknown)
        {
            _canonUnknownOrders.Add(ticket.OrderId);
            PublishUnconfirmed();
            return;
        }
        // Only an explicit False rolls back; any other non-Unknown outcome leaves the optimistic
        // state in place.
        if (res != CanonOutcome.False) return; // подтвердилось
        _d.Log?.Warn("kds", "bump " + ticket.OrderId + " не подтверждён каноном — откат оптимистичной отметки");
        foreach (var (item, _) in changes) _pending.Remove(PendingKeyOf(ticket.OrderId, item));
        // The latest server detail replaces the optimistic one when a read succeeded; otherwise
        // only the pending marks are dropped.
        if (lastFresh is not null) _details[ticket.OrderId] = lastFresh;
        Rebuild();
        ShowToast(_d.Texts.SaveNotConfirmed);
    }

    /// <summary>
    /// Sets and persists the location filter, where null means every location, then rebinds the LAN
    /// link and rebuilds.
    /// </summary>
    public void SetLocationFilter(string? id)
    {
        Set(_ui with { LocationFilter = id });
        _d.Prefs.SaveLocationFilter(id);
        BindLan();
        Rebuild();
    }

    /// <summary>
    /// Manual station edits are ignored while a preset lock is active.
    /// </summary>
    public void ToggleStation(string id)
    {
        if (_ui.LockedPresetId is not null) return;
        var s = new HashSet<string>(_ui.StationIds);
        // Add returns false when the id is already present, which turns the call into a removal.
        if (!s.Add(id)) s.Remove(id);
        Set(_ui with { StationIds = s });
        _d.Prefs.SaveStationIds(s);
        RememberStationHorizon();
        Rebuild();
    }
    public void ClearStations()
    {
        // Also blocked by a preset lock; it saves an empty station list.
        if (_ui.LockedPresetId is not null) return;
        Set(_ui with { StationIds = new HashSet<string>() });
        _d.Prefs.SaveStationIds(Array.Empty<string>());
        RememberStationHorizon();
        Rebuild();
    }
    /// <summary>
    /// Records every current station id as known, both in the UI state and in prefs, after each
    /// manual change or unlock.
    /// </summary>
    private void RememberStationHorizon()
    {
        var known = StationFilter.Universe(_ui.Stations.Select(s => s.Id));
        Set(_ui with { StationKnown = known });
        _d.Prefs.SaveStationKnown(known);
    }

    /// <summary>Привязка к пресету станции: станции и локация берутся из пресета.</summary>
    public void LockToPreset(KdsStationPreset preset) { ApplyPresetFilters(preset); Rebuild(); }

    /// <summary>
    /// Unlocking keeps the preset's station and location choices and only drops the lock itself.
    /// </summary>
    public void UnlockPreset()
    {
        Set(_ui with { LockedPresetId = null, LockedPresetName = null });
        _d.Prefs.SaveStationLock(null, null);
        RememberStationHorizon();
        Rebuild();
    }

    private void ApplyPresetFilters(KdsStationPreset preset)
    {
        var ids = preset.CategoryIds.ToHashSet();
        // The preset's location is used only if it is among the known locations; otherwise the
        // current filter stays.
        var loc = preset.LocationId is { } pl && _ui.Locations.Any(l => l.Id == pl) ? pl : _ui.LocationFilter;
        // When everything already matches, the method returns early, which lets ReconcileLock call
        // it repeatedly without extra saves or LAN rebinds.
        if (_ui.LockedPresetId == preset.Id && _ui.LockedPresetName == preset.Name
            && _ui.StationIds.SetEquals(ids) && _ui.LocationFilter == loc) return;
        Set(_ui with { StationIds = ids, LocationFilter = loc, LockedPresetId = preset.Id, LockedPresetName = preset.Name });
        _d.Prefs.SaveStationIds(ids);
        _d.Prefs.SaveLocationFilter(loc);
        _d.Prefs.SaveStationLock(preset.Id, preset.Name);
        BindLan();
    }

    /// <summary>
    /// Сверка блокировки с пресетами: пресет найден — применить; пресеты ещё не загружены — ждать;
    /// пресет удалён — снять блокировку и станции, показать тост.
    /// </summary>
    private void ReconcileLock()
    {
        // Runs only while a lock is set.
        var lockId = _ui.LockedPresetId;
        if (lockId is null) return;
        var preset = _ui.Presets.FirstOrDefault(p => p.Id == lockId);
        if (preset is not null) { ApplyPresetFilters(preset); return; }
        // Until presets have loaded, a missing preset keeps the lock in place.
        if (!_presetsLoaded) return;
        // A removed preset clears the lock and station ids but leaves the location filter
        // unchanged.
        Set(_ui with { LockedPresetId = null, LockedPresetName = null, StationIds = new HashSet<string>() });
        _d.Prefs.SaveStationLock(null, null);
        _d.Prefs.SaveStationIds(Array.Empty<string>());
        ShowToast(_d.Texts.UnknownStationPreset);
    }

    /// <summary>Применение и сохранение настроек отображения.</summary>
    public void UpdateSettings(KdsSettings settings) { Set(_ui with { Settings = settings }); _d.Prefs.SaveSettings(settings); }

    /// <summary>Присвоение целиком + зажимать громкость (slider).</summary>
    public void SetSoundPrefs(KitchenSoundPrefs prefs)
    {
        // Volume is clamped to 0–100, so 130 is stored as 100 and −5 as 0.
        var s = prefs with { Volume = Math.Clamp(prefs.Volume, 0, 100) };
        Set(_ui with { Sound = s });
        _d.Prefs.SaveSoundPrefs(s);
        _d.ApplySound?.Invoke(s); // применение звука на стороне хоста
    }

    /// <summary>Пробный бип при ненулевой громкости.</summary>
    public void PreviewBeep()
    {
        // The repeat beep is preferred when the host supplies one; with volume 0 no preview plays.
        if (_ui.Sound.Volume > 0) (_d.RepeatBeep ?? _d.Beep)();
    }

    /// <summary>
    /// Один тик звука (вызывает хост-таймер): бип по расписанию кольца и отдельный сигнал
    /// опоздавших заказов.
    /// </summary>
    public void SoundTick(long nowMs, bool hasUnstarted, IReadOnlyCollection<string> lateIds)
    {
        // Reads _ui once so both checks use the same state; _late.Update is evaluated before the
        // sound conditions, so late tracking still advances while sound is off.
        var ui = _ui;
        if (_ring.ShouldRing(nowMs, ui.SoundOn, ui.Sound, hasUnstarted)) (_d.RepeatBeep ?? _d.Beep)();
        // Сигнал опоздания — только при включённом звуке, late-alert и ненулевой громкости.
        if (_late.Update(lateIds) && ui.SoundOn && ui.Sound.LateAlert && ui.Sound.Volume > 0) _d.LateBeep?.Invoke();
    }

    public void ToggleSound()
    {
        // Flips and persists the sound-on flag; volume and other sound prefs are not touched.
        var on = !_ui.SoundOn;
        Set(_ui with { SoundOn = on });
        _d.Prefs.SaveSound(on);
    }

    /// <summary>
    /// Clearing the bound flag first makes BindLan bind again instead of treating the link as
    /// already set up.
    /// </summary>
    public void RebindLan() { _lanBound = false; BindLan(); }
}
