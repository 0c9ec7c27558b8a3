/*
 * Builds the Expo handoff queue from ready orders and runs the board's actions: handing orders
 * over, returning them to the kitchen, accepting guest returns, and ticket, course and item
 * actions. Most actions follow one pattern. A local change is made first, either by hiding the
 * order in `_hiddenExpoIds` or by adding an overlay in `_actionOverlay`, and `Rebuild` redraws at
 * once. The server call then runs inside `Launch`. On success the board reloads or reconciles with
 * the canon; on failure it undoes the local change and shows a toast. `DetectExpoAlerts` keeps the
 * previous queue snapshots so it can chime only for orders that are new since the last call.
 */
using System.Text.Json;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;

namespace ValnoRen.Board;

/// <summary>Живая доска заказов KDS.</summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Снимок готового заказа (полная очередь, по запросу): какие его вещи содержат аллергены гостя.</summary>
    IReadOnlyList<ExpoAllergyMatch> AllergyMatchesOf(OrderSummary order)
    {
        // A guest with no allergy yields an empty list, and no menu lookup is done.
        if (!KdsGuestAllergy.Has(order.GuestAllergy)) return [];
        var matches = new List<ExpoAllergyMatch>();
        foreach (var item in order.ItemIds)
        {
            // An item missing from the menu index gets an empty allergen list, so it can never
            // produce a match.
            var allergens = _menuIndex.Items.TryGetValue(item.Id, out var menu) ? menu.Allergens : [];
            // Every line is evaluated as Ready in OnGuestAllergy mode, and only lines whose Match
            // is non-empty are added to the result.
            var view = KdsGuestAllergy.LineView(KitchenState.Ready, allergens, order.GuestAllergy, KdsDishAllergensMode.OnGuestAllergy);
            if (view.Match.Count > 0) matches.Add(new ExpoAllergyMatch(item.Id, CompositionText(item), view.Match));
        }
        return matches;
    }

    /// <summary>Очередь выдачи: готовые заказы, отфильтрованные по точке и без скрытых, отсортированные.</summary>
    IReadOnlyList<ExpoEntry> BuildExpoQueue(string? locationFilter)
    {
        // When an order's detail is not loaded yet, the "all items ready" argument is false. The
        // location's guest-before-acceptance setting also goes into the Expo decision.
        var ready = _orders.Where(o =>
            ExpoLogic.IsExpoOrder(o, _details.TryGetValue(o.OrderId, out var f) && ExpoLogic.AllItemsReady(f!.Items), GuestBeforeAcceptanceFor(o.LocationId))).ToList();
        // Скрытые, которых уже нет среди готовых, — забыть.
        if (_hiddenExpoIds.Count > 0)
        {
            // Pruning is checked against the full ready list, before the location filter. A hidden
            // order from another location therefore stays hidden until it actually leaves the
            // ready set.
            var ids = ready.Select(c => c.OrderId).ToHashSet();
            _hiddenExpoIds.RemoveWhere(id => !ids.Contains(id));
        }
        var queue = new List<ExpoEntry>();
        foreach (var o in ready)
        {
            // A null filter keeps orders from every location.
            if (locationFilter is not null && o.LocationId != locationFilter) continue;
            if (_hiddenExpoIds.Contains(o.OrderId)) continue; // уже выдан (пропадёт после reload)
            _details.TryGetValue(o.OrderId, out var f);
            // Order type is taken from the detail first, then the summary, then defaults to
            // "dine-in". Source on the next lines uses the reverse order: summary first, then
            // detail.
            var orderType = f?.OrderType ?? o.OrderType ?? "dine-in";
            var group = ExpoLogic.GroupOf(orderType);
            var source = o.Source ?? f?.Source;
            var matches = AllergyMatchesOf(o);
            queue.Add(new ExpoEntry
            {
                OrderId = o.OrderId, LocationId = o.LocationId, Domain = DomainFor(o.LocationId),
                HeaderNo = HeaderNo(o, f),
                OrderType = orderType, Group = group,
                Channel = ExpoLogic.ChannelOf(source, o.CourierName, f?.CreatedVia, o.Channel ?? f?.Channel, orderType),
                Handoff = ExpoLogic.HandoffActionFor(group, source),
                CustomerName = o.CustomerName,
                TableName = o.QrCodeName,
                WaiterName = f?.Waiter?.Name ?? o.WaiterName,
                CourierName = o.CourierName, CourierPhone = o.CourierPhone,
                CourierEtaMs = ExpoLogic.EtaMs(o.CourierEta),
                CourierArrived = !string.IsNullOrWhiteSpace(o.CourierArrivedAt),
                ReadyAtMs = KitchenLogic.ParseIsoMillis(o.UpdatedAt),
                Composition = CompositionOf(o),
                ExtraItems = ExpoLogic.ExtraItems(o.ItemIds, matches),
                GuestAllergy = o.GuestAllergy,
                AllergyMatches = matches,
                DetailLoaded = f is not null,
                HandoffExtras = (f?.Handoff ?? Garvora.Core.Orders.OrderHandoffExtras.Empty).OverlaidWith(o.Handoff),
            });
        }
        // Entries are appended in `_orders` order, and the final order comes from
        // `ExpoLogic.SortQueue`.
        return ExpoLogic.SortQueue(queue);
    }

    /// <summary>Все алёрты Expo (порт syncExpoAlerts): запомнить очередь/«пришёл», звук+вспышка только по новым
    /// (после первого захода/переключения не звонит — иначе при каждом входе анонсировались бы все сразу).</summary>
    void DetectExpoAlerts(IReadOnlyList<ExpoEntry> queue)
    {
        // Snapshots are taken on every call, armed or not, so the next call always compares
        // against the latest queue.
        var ids = queue.Select(e => e.OrderId).ToHashSet();
        var arrived = queue.Where(e => e.SomeoneArrived).Select(e => e.OrderId).ToHashSet();
        var knownIds = _knownExpoIds;
        var knownArrived = _knownArrivedIds;
        // The stored sets are replaced before the arming check. Orders already visible at the
        // moment of arming therefore count as known and never chime.
        _knownExpoIds = ids;
        _knownArrivedIds = arrived;
        if (!_expoAlarmArmed)
        {
            // Ждём настоящую загрузку: первая синхронизация прошла и детали догружены.
            if (_ui.LastSyncAt is not null && _detailFetching.Count == 0) _expoAlarmArmed = true;
            return;
        }
        // The known sets are null right after `SetMode` resets them, and then nothing is
        // announced.
        if (knownIds is null || knownArrived is null) return;
        // An order counts as fresh if it is newly queued or newly arrived. Example: known {A},
        // known arrived {}; now ids {A,B}, arrived {A} gives fresh {B,A}.
        var fresh = ids.Where(i => !knownIds.Contains(i)).Concat(arrived.Where(i => !knownArrived.Contains(i))).ToHashSet();
        if (fresh.Count == 0) return;
        Flash(fresh);
    }

    void Flash(IReadOnlySet<string> fresh)
    {
        // The beep needs both the global sound switch and the new-order chime setting.
        if (_ui.SoundOn && _ui.Sound.NewChime) _d.Beep();
        Set(_ui with { FlashIds = _ui.FlashIds.Union(fresh).ToHashSet() });
        Launch(async () =>
        {
            // The timer ignores cancellation, so the flash is always cleared after FlashMs.
            await _d.Delay(TimeSpan.FromMilliseconds(FlashMs), CancellationToken.None);
            // Only this call's ids are removed, read from the current `_ui`. Ids flashed by a
            // later call keep flashing until their own timer ends.
            Set(_ui with { FlashIds = _ui.FlashIds.Except(fresh).ToHashSet() });
        });
    }

    /// <summary>Гость вернулся (экран возврата): принять возврат. В станционном режиме — только тост о входе.</summary>
    public void ReceiveReturn(ExpoReturnEntry entry)
    {
        // In station mode the return is not accepted here; only the sign-in toast is shown.
        if (_ui.StationMode)
        {
            ShowToast(_d.Texts.StationHandoffSignIn);
            return;
        }
        ReceiveReturnCore(entry);
    }

    /// <summary>Тело приёма — без станционного гейта.</summary>
    void ReceiveReturnCore(ExpoReturnEntry entry)
    {
        Launch(async () =>
        {
            ExpoReturnCanon? canon;
            // A network failure still produces a plan, with a null canon. The command id comes
            // from the current time.
            try { canon = await _d.Orders.FetchReturnCanonAsync(entry.Domain, entry.OrderId, CancellationToken.None); }
            catch (Exception) { canon = null; /* сеть упала — план без канона */ }
            // План на свежем каноне до отправки.
            switch (ExpoReturns.Plan(entry, canon, _ui.MySub, ExpoReturns.CommandId(_d.Now())))
            {
                // The refusal codes "self" and "read" have their own texts, and any other code
                // shows the stale-dialog text.
                case ExpoReceivePlan.Refuse r:
                    ShowToast(r.Code switch
                    {
                        "self" => _d.Texts.LifecycleSelfReceive,
                        "read" => _d.Texts.LifecycleReadError,
                        _ => _d.Texts.LifecycleDialogStale,
                    });
                    break;
                case ExpoReceivePlan.Send send:
                    // The submit result goes through the same outcome handling as "check again".
                    await AfterReceiveAsync(await _receiver.SubmitAsync(entry.Domain, entry.OrderId, send.Cmd, _d.CanonVerifyDelaysMs));
                    break;
            }
        });
    }

    /// <summary>«Проверить снова» на «Ждём ответ сервера»: итог разбирается так же, как у прямого приёма.</summary>
    public void RecheckReturn(ExpoReturnEntry entry)
    {
        // "Check again" calls the receiver again for the same order id and passes its outcome to
        // `AfterReceiveAsync`.
        Launch(async () => await AfterReceiveAsync(await _receiver.RecheckAsync(entry.OrderId)));
    }

    /// <summary>
    /// Dismissing only affects the receiver's state for this order; the board is not reloaded.
    /// </summary>
    public void DismissReturn(ExpoReturnEntry entry) => _receiver.Dismiss(entry.OrderId);

    /// <summary>Исход приёма → текст (прямой приём и «Проверить снова» делят один итог).</summary>
    async Task AfterReceiveAsync(ExpoReceiveCommands.Outcome outcome)
    {
        // Busy and Changed only show a toast. Confirmed and Rejected reload the board. Any other
        // outcome does nothing.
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

    /// <summary>Шлюз станционного режима: вне его — <c>false</c>; выдача не позициями сразу уходит в
    /// <see cref="HandOff"/> и возвращает <c>true</c>; выдача позициями решается входом повара.</summary>
    public bool HandOffGate(ExpoEntry entry, Action afterGate)
    {
        // Outside station mode the gate does not apply, and the caller proceeds itself.
        if (!_ui.StationMode) return false;
        // In station mode `HandOff` responds to such an entry with the sign-in toast only.
        if (entry.Handoff != ExpoHandoff.ServeItems) { HandOff(entry); return true; }
        // The result is whatever `CookGate` returns for the caller's continuation.
        return _d.CookGate(afterGate);
    }

    /// <summary>Передача заказа: оптимистично скрыть из очереди и отправить действие выдачи; успех — тост и
    /// перечитывание доски, отказ — вернуть в очередь и тост ошибки.</summary>
    public void HandOff(ExpoEntry entry)
    {
        // Guards run in order: the station check for non-item handoffs, then the detail
        // requirement, then the cook sign-in gate.
        if (_ui.StationMode && entry.Handoff != ExpoHandoff.ServeItems) { ShowToast(_d.Texts.StationHandoffSignIn); return; }
        _details.TryGetValue(entry.OrderId, out var detail);
        // Serving by items needs the loaded lines. Without a loaded detail the tap is silently
        // ignored.
        if (entry.Handoff == ExpoHandoff.ServeItems && detail is null) return;
        // When `CookGate` returns true, the handoff stops here. The lambda it is given calls
        // `HandOff` again with the same entry.
        if (_ui.StationMode && _d.CookGate(() => HandOff(entry))) return; // сначала вход
        // The order is hidden before the request is sent, so the card disappears immediately.
        _hiddenExpoIds.Add(entry.OrderId);
        Rebuild();
        Launch(async () =>
        {
            // StartDelivering and MarkHandedOver map to their own actions; every other handoff
            // serves the ready items.
            var r = entry.Handoff switch
            {
                ExpoHandoff.StartDelivering => await _actions.StartDeliveringAsync(entry.Domain, entry.OrderId),
                ExpoHandoff.MarkHandedOver => await _actions.MarkHandedOverAsync(entry.Domain, entry.OrderId),
                _ => await ServeReadyItemsAsync(entry, detail),
            };
            if (r.Success)
            {
                ShowToast(_d.Texts.HandedOverToast);
                await LoadOrdersAsync();
            }
            else
            {
                // On failure the order is un-hidden and shown again, followed by an error toast.
                _hiddenExpoIds.Remove(entry.OrderId);
                Rebuild();
                ShowToast(_d.Texts.SaveError);
            }
        });
    }

    Task<SignalResult> ServeReadyItemsAsync(ExpoEntry entry, OrderFile? detail)
    {
        // A missing detail becomes a failed result, which makes `HandOff` restore the card.
        if (detail is null) return Task.FromResult(new SignalResult(false, "failed", null, "no order detail", null));
        // Each Ready line keeps its position index in the item list and is marked "served". LineId
        // is assumed to be non-null.
        var changes = detail.Items
            .Select((item, index) => (item, index))
            .Where(p => KitchenLogic.ToKitchenState(p.item) == KitchenState.Ready)
            .Select(p => new ItemChange(p.item.LineId!, p.index, "served"))
            .ToList();
        // With no Ready lines the result is success and no request is sent, so `HandOff` still
        // shows its toast and reloads.
        if (changes.Count == 0) return Task.FromResult(new SignalResult(true, "success", null, null, null));
        return _actions.UpdateItemsBatchAsync(entry.Domain, entry.OrderId, changes, null);
    }

    /// <summary>Вернуть готовые позиции в работу (<c>preparing</c>).</summary>
    public void ReturnToKitchen(ExpoEntry entry)
    {
        // Without a loaded detail the ready lines are unknown, so nothing happens.
        if (!_details.TryGetValue(entry.OrderId, out var detail)) return;
        var changes = detail.Items
            .Select((item, index) => (item, index))
            .Where(p => KitchenLogic.ToKitchenState(p.item) == KitchenState.Ready)
            .Select(p => new ItemChange(p.item.LineId!, p.index, "preparing"))
            .ToList();
        if (changes.Count == 0) return;
        _hiddenExpoIds.Add(entry.OrderId);
        Rebuild();
        Launch(async () =>
        {
            // The same batch call as serving, but with target "preparing" and the order status
            // "in_progress".
            var r = await _actions.UpdateItemsBatchAsync(entry.Domain, entry.OrderId, changes, "in_progress");
            if (r.Success)
                await LoadOrdersAsync();
            else
            {
                _hiddenExpoIds.Remove(entry.OrderId);
                Rebuild();
                ShowToast(_d.Texts.SaveError);
            }
        });
    }

    public void SetExpoFilter(ExpoGroup? group) => Set(_ui with { ExpoFilter = group });

    /// <summary>Скрыть плашку схемы выдачи (запоминается в prefs).</summary>
    public void DismissSchemeNotice()
    {
        // A second dismissal neither writes prefs again nor updates the UI.
        if (_ui.SchemeNoticeDismissed) return;
        _d.Prefs.SaveSchemeNoticeDismissed();
        Set(_ui with { SchemeNoticeDismissed = true });
    }

    /// <summary>Переключить режим (сохраняется в prefs): сбрасывает очередь выдачи, вспышки и Expo-дедуп,
    /// подгружает детали.</summary>
    public void SetMode(KdsMode mode)
    {
        if (_ui.Mode == mode) return;
        _d.Prefs.SaveMode(mode);
        // Changing to the same mode returns earlier, so the queue and flashes are cleared only on
        // a real change.
        Set(_ui with { Mode = mode, ExpoQueue = [], FlashIds = new HashSet<string>() });
        // «всплывшие» после переключения не пищат
        (_knownExpoIds, _knownArrivedIds, _expoAlarmArmed) = (null, null, false);
        EnsureDetails();
        Rebuild();
    }

    /// <summary>
    /// Delivery sources show their own code without "#". For example, source "glovo" with an
    /// OrderCode returns that code. Otherwise the number comes from the detail, then from a
    /// positive summary number, then "—". Summary number 42 gives "#42".
    /// </summary>
    static string HeaderNo(OrderSummary order, OrderFile? detail)
    {
        var glovo = detail?.Glovo?.OrderCode;
        var wolt = detail?.Wolt?.WoltOrderNumber;
        if (order.Source == "glovo" && glovo is not null) return glovo;
        if (order.Source == "wolt" && wolt is not null) return wolt;
        var n = detail?.OrderNumber is { } d
            ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : order.OrderNumber > 0 ? order.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
        return "#" + n;
    }

    /// <summary>Пояснение заблокированного действия (кнопка остаётся live — клик здесь).</summary>
    public void ExplainBlocked(KdsActionBlock block) => ShowToast(_d.Texts.ActionReason(block));

    /// <summary>Действие по чеку КДС-флагами: проверка блокировки, оптимистичный оверлей, сверка каноном.</summary>
    public void TicketAction(Ticket ticket, KdsTicketAction action)
    {
        // A blocked action is only explained; no overlay is added and nothing is sent.
        if (KdsTicketActions.Block(action, _ui.ActionContext, ticket.LocationId) is { } block)
        {
            ExplainBlocked(block);
            return;
        }
        if (!_details.TryGetValue(ticket.OrderId, out var detail)) return;
        var now = _d.Now();
        // The patch is built from the flags with pending overlays applied, so a second tap builds
        // on the first one's optimistic state.
        var overlaid = _actionOverlay.Apply(ticket.OrderId, detail, now) ?? detail;
        // Повтор без печатных позиций — только тост.
        if (action == KdsTicketAction.Reprint && !KdsTicketActions.HasReprintLines(overlaid.Items))
        {
            ShowToast(_d.Texts.ReprintNothing);
            return;
        }
        // When no preset is locked, the name "KDS" is used.
        var patch = KdsTicketActions.PatchFor(action, KdsTicketActions.FlagsOf(overlaid), now, _ui.LockedPresetName ?? "KDS");
        _actionOverlay.PutFlags(ticket.OrderId, patch, now);
        Rebuild();
        var payload = KdsTicketActions.FlagsPayload(patch, now);
        // The post runs before confirmation. The drop callback removes exactly this patch from the
        // overlay.
        Launch(async () => { await PostPatch(ticket.OrderId, payload); await ConfirmActionAsync(ticket, f => KdsTicketActions.FlagsConfirmed(patch, f), () => _actionOverlay.DropFlags(ticket.OrderId, patch), "действие по чеку"); });
    }

    /// <summary>Пуск курса: проверка блокировки, оптимистичный оверлей, сверка каноном.</summary>
    public void FireCourse(Ticket ticket, int course)
    {
        if (KdsTicketActions.FireBlock(_ui.ActionContext) is { } block)
        {
            ExplainBlocked(block);
            return;
        }
        if (!_details.TryGetValue(ticket.OrderId, out var detail)) return;
        // A null payload means the course has nothing to fire, so the tap is ignored.
        var payload = KdsTicketActions.FirePayload(detail.Items, course);
        if (payload is null) return;
        var now = _d.Now();
        _actionOverlay.PutFired(ticket.OrderId, course, now);
        Rebuild();
        Launch(async () => { await PostPatch(ticket.OrderId, payload); await ConfirmActionAsync(ticket, f => KdsTicketActions.FireConfirmed(course, f), () => _actionOverlay.DropFired(ticket.OrderId, course), "пуск блюду"); });
    }

    /// <summary>Сверка оптимистичного действия с каноном: при отзыве — ничего не трогаем; иначе свежая
    /// детализация, снятие оверлея и перерисовка; если не подтвердилось — лог и тост.</summary>
    async Task ConfirmActionAsync(Ticket ticket, Func<OrderFile, bool> confirmed, Action drop, string what)
    {
        OrderFile? lastFresh = null;
        // `CanonConfirm` polls with the configured delays. A failed fetch returns null rather than
        // a verdict, and the last successful fetch is kept.
        var verdict = await CanonConfirm.AwaitAsync(
            async () =>
            {
                OrderFile fresh;
                try { fresh = await _d.Orders.FetchOrderDetailsAsync(ticket.Domain, ticket.OrderId); }
                catch (Exception) { return null; }
                lastFresh = fresh;
                return confirmed(fresh) ? CanonVerdict.Confirmed : CanonVerdict.Pending;
            },
            _d.CanonVerifyDelaysMs, (ms, ct) => _d.Delay(TimeSpan.FromMilliseconds(ms), ct));
        // On Revoked the overlay and details are left untouched.
        if (verdict == CanonOutcome.Revoked) return;
        // The latest fetched detail is stored even when it does not confirm the action.
        if (lastFresh is not null) _details[ticket.OrderId] = lastFresh;
        // The overlay is dropped on both Confirmed and Timeout. On Timeout this leaves the
        // canonical state on screen, which undoes the optimistic change.
        drop();
        Rebuild();
        if (verdict != CanonOutcome.Timeout) return;
        _d.Log?.Warn("kds", $"{what} не подтверждён каноном — откат");
        ShowToast(_d.Texts.SaveNotConfirmed);
    }

    /// <summary>Перевести одну позицию по цепочке состояний (тап по бейджу). Оптимистично.</summary>
    public void AdvanceItem(Ticket ticket, TicketItem item)
    {
        // When a state has no tap transition, the tap does nothing.
        var target = KitchenLogic.TapTransition(item.State);
        if (target is not null) SendTransitions(ticket, [(item, target)]);
    }

    /// <summary>Приготовить все новые позиции чека (тап по «… / N» итогу).</summary>
    public void StartAll(Ticket ticket)
        => SendTransitions(ticket, ticket.Items
            .Where(i => i.State == KitchenState.Queued && !i.Held)
            .Select(i => (i, "preparing")).ToList());

    /// <summary>A bump refused because the ticket is pinned is told on a toast.</summary>
    public void PinnedBumpBlocked(Ticket ticket) => ShowToast(_d.Texts.PinnedBump);

    /// <summary>Закрыть чек целиком: всё «готовится» → готово одним пакетом.</summary>
    public void BumpTicket(Ticket ticket)
    {
        // A pinned ticket is not bumped; the pinned toast comes from `PinnedBumpBlocked`.
        if (ticket.Pinned) return;
        var cooking = ticket.Items.Where(KitchenLogic.IsCookingNow).Select(i => (i, "ready")).ToList();
        if (cooking.Count == 0) return;
        // Undo is offered only when `SendTransitions` reports that the transitions were sent.
        if (SendTransitions(ticket, cooking)) ShowBumpUndo(ticket);
    }
}
