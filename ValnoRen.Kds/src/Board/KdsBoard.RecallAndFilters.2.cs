using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Net;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Sync;

namespace ValnoRen.Board;

/// <summary>
/// Экран кухни: состояние UI, фильтры станций и локаций, живые черновики,
/// состояние сокета и подтверждение отметок каноном.
/// </summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    private async Task ConfirmTransitionsAsync(Ticket ticket, IReadOnlyList<(TicketItem, string)> changes,
        OrderFile previous)
    {
        // Переходы строк: состояние до (из прежнего снимка) → целевое.
        var transitions = changes.Select(c =>
        {
            // When the line's index falls outside the previous snapshot, its earlier state is
            // taken as Queued.
            var before = c.Item1.Index >= 0 && c.Item1.Index < previous.Items.Count
                ? KitchenLogic.KitchenStateOf(previous.Items[c.Item1.Index], c.Item1.MemberKey)
                : KitchenState.Queued;
            return new LineTransition(c.Item1.LineId, c.Item1.Index, before,
                KitchenLogic.ToKitchenState(c.Item2), c.Item1.MemberKey);
        }).ToList();

        // Последний полученный снимок заказа — для отката.
        OrderFile? lastFresh = null;
        var outcome = await CanonConfirm.AwaitAsync(async () =>
        {
            OrderFile? fresh;
            try { fresh = await _d.Orders.FetchOrderDetailsAsync(ticket.Domain, ticket.OrderId); }
            catch { return null; }
            lastFresh = fresh;
            return KitchenLogic.BumpCanonVerdict(fresh, transitions);
        }, _d.CanonVerifyDelaysMs, (ms, ct) => _d.Delay(TimeSpan.FromMilliseconds(ms), ct));

        // No verdict in time: the optimistic mark stays on screen, and the order is only listed as
        // unconfirmed.
        if (outcome == CanonOutcome.Pending)
        {
            // Канон не ответил: заказ помечается как неподтверждённый.
            _canonUnknownOrders.Add(ticket.OrderId);
            PublishUnconfirmed();
            return;
        }
        // Only an explicit NotConfirmed rolls back. Every other outcome leaves the mark as it is.
        if (outcome != CanonOutcome.NotConfirmed) return; // Подтверждено: отметка уже на месте.

        _d.Log?.Warn("kds", $"bump {ticket.OrderId} не подтверждён каноном — откат оптимистичной отметки");
        // Dropping the pending entries removes the optimistic overlay for exactly the lines in
        // this bump.
        foreach (var (item, _) in changes)
            _pending.Remove(PendingKeyOf(ticket.OrderId, item));
        // The cached order is replaced by the last server snapshot, so Rebuild shows the server's
        // state. Without a snapshot the old details stay.
        if (lastFresh is not null) _details[ticket.OrderId] = lastFresh;
        Rebuild();
        ShowToast(_d.Texts.SaveNotConfirmed);
    }

    public void SetLocationFilter(string? id)
    {
        Set(_ui with { LocationFilter = id });
        _d.Prefs.SaveLocationFilter(id);
        BindLan();
        Rebuild();
    }

    public void ToggleStation(string id)
    {
        // While a preset is locked, manual station changes are ignored.
        if (_ui.LockedPresetId is not null) return;
        var next = new HashSet<string>(_ui.StationIds);
        // Add returns false for an id already present, so the call toggles it.
        if (!next.Add(id)) next.Remove(id);
        Set(_ui with { StationIds = next });
        _d.Prefs.SaveStationIds(next);
        RememberStationHorizon();
        Rebuild();
    }

    public void ClearStations()
    {
        // While a preset is locked, clearing stations is ignored too.
        if (_ui.LockedPresetId is not null) return;
        Set(_ui with { StationIds = new HashSet<string>() });
        _d.Prefs.SaveStationIds(Array.Empty<string>());
        RememberStationHorizon();
        Rebuild();
    }

    /// <summary>
    /// Запомнить множество уже известных станций (горизонт) и сохранить его.
    /// </summary>
    private void RememberStationHorizon()
    {
        var universe = StationFilter.Universe(_ui.Stations.Select(s => s.Id));
        Set(_ui with { StationKnown = universe });
        _d.Prefs.SaveStationKnown(universe);
    }

    /// <summary>
    /// Закрепить экран за пресетом станций: фильтры станций и локации берутся из пресета.
    /// </summary>
    public void LockToPreset(KdsStationPreset preset)
    {
        ApplyPresetFilters(preset);
        Rebuild();
    }

    /// <summary>
    /// Снять закрепление пресета.
    /// </summary>
    public void UnlockPreset()
    {
        Set(_ui with { LockedPresetId = null, LockedPresetName = null });
        _d.Prefs.SaveStationLock(null, null);
        RememberStationHorizon();
        Rebuild();
    }

    /// <summary>
    /// Применить фильтры пресета (общий для <see cref="LockToPreset"/> и сверки закрепления).
    /// Локация пресета берётся, только если она известна экрану; иначе остаётся текущий фильтр.
    /// </summary>
    private void ApplyPresetFilters(KdsStationPreset preset)
    {
        var ids = preset.CategoryIds.ToHashSet();
        var pl = preset.LocationId;
        // An unknown preset location keeps the current filter rather than pointing the screen at a
        // location it cannot show.
        var location = pl is not null && _ui.Locations.Any(l => l.Id == pl)
            ? pl
            : _ui.LocationFilter;
        var s = _ui;
        // Nothing changed: returning here avoids rewriting prefs and rebinding LAN on every
        // reconcile.
        if (s.LockedPresetId == preset.Id && s.LockedPresetName == preset.Name
            && s.StationIds.SetEquals(ids) && s.LocationFilter == location)
            return;
        // The UI state is set first, because BindLan reads the new LocationFilter.
        Set(_ui with { StationIds = ids, LocationFilter = location, LockedPresetId = preset.Id, LockedPresetName = preset.Name });
        _d.Prefs.SaveStationIds(ids);
        _d.Prefs.SaveLocationFilter(location);
        _d.Prefs.SaveStationLock(preset.Id, preset.Name);
        BindLan();
    }

    /// <summary>
    /// Сверка закрепления со списком пресетов: пресет найден — применить его фильтры;
    /// пресет удалён — снять закрепление.
    /// </summary>
    private void ReconcileLock()
    {
        var id = _ui.LockedPresetId;
        if (id is null) return;
        var preset = _ui.Presets.FirstOrDefault(p => p.Id == id);
        if (preset is not null) { ApplyPresetFilters(preset); return; }
        // Before the presets load, a missing preset may just be unloaded, so the lock is kept.
        if (!_presetsLoaded) return; // список ещё не загружен — закрепление сохраняется.
        // The lock and the station selection are cleared together. The location filter is left
        // untouched.
        Set(_ui with { LockedPresetId = null, LockedPresetName = null, StationIds = new HashSet<string>() });
        _d.Prefs.SaveStationLock(null, null);
        _d.Prefs.SaveStationIds(Array.Empty<string>());
        ShowToast(_d.Texts.UnknownStationPreset);
    }

    public void UpdateSettings(KdsSettings settings)
    {
        Set(_ui with { Settings = settings });
        _d.Prefs.SaveSettings(settings);
    }

    public void ToggleSound()
    {
        var on = !_ui.SoundOn;
        Set(_ui with { SoundOn = on });
        _d.Prefs.SaveSound(on);
    }

    /// <summary>Принудительно перепривязать LAN к активной локации.</summary>
    public void RebindLan()
    {
        // Resetting the flag makes BindLan skip its same-target check and bind again.
        _lanBound = false;
        BindLan();
    }

    private void BindLan()
    {
        var lan = _d.Lan;
        if (lan is null) return;
        // LAN держится на активной локации; без фильтра — на первой известной.
        var target = _ui.LocationFilter ?? _ui.Locations.FirstOrDefault()?.Id;
        // Повторная привязка к той же локации не перезапускается.
        if (_lanBound && target == _lanBoundTo) return;
        _lanBound = true;
        _lanBoundTo = target;
        Launch(() => lan.BindAsync(target));
    }

    /// <summary>Сообщение сокета: кадр черновика — в карту черновиков;
    /// сообщение о заказе — пометить заказ и разбудить обновление.</summary>
    private void HandleWs(WsMessage msg)
    {
        if (msg.Type == "kds:draft")
        {
            OnLiveDraftFrame(msg.Data);
            return;
        }
        // Order messages are ignored until live jobs exist.
        if (_live is null || !msg.Type.StartsWith("order", StringComparison.Ordinal)) return;
        // orderId из payload помечает заказ для точечного обновления.
        if (msg.Data is JsonObject dir && dir["orderId"] is JsonValue oid
            && oid.TryGetValue<string>(out var orderId))
            _wsDirtyOrderIds.Add(orderId);
        // The signal is raised even when no orderId could be read from the payload.
        _wsSignal = true;
        // TrySetResult tolerates several messages arriving before the waiter is replaced.
        _wsWake?.TrySetResult(true);
    }

    /// <summary>
    /// Кадр живого черновика: применить к карте и перерисовать при изменениях.
    /// </summary>
    internal void OnLiveDraftFrame(JsonNode? raw)
    {
        var next = KdsLiveDraftLogic.Apply(_liveDraftMap, raw, _d.Now());
        // Apply hands back the same instance when nothing changed. Comparing by reference skips
        // the redraw.
        if (ReferenceEquals(next, _liveDraftMap)) return;
        _liveDraftMap = next;
        RefreshLiveDrafts();
        // Пока черновики есть — периодически убираем просроченные.
        if (next.Count > 0 && !_liveDraftPruning)
        {
            _liveDraftPruning = true;
            Launch(LiveDraftPruneAsync);
        }
    }

    private async Task LiveDraftPruneAsync()
    {
        try
        {
            // The loop stops once the map is empty. The next frame with drafts starts it again.
            while (_liveDraftMap.Count > 0)
            {
                await _d.Delay(TimeSpan.FromSeconds(15), CancellationToken.None);
                OnContext(() => PruneLiveDrafts());
            }
        }
        finally { _liveDraftPruning = false; }
    }

    /// <summary>Убрать черновики с истёкшим TTL; перерисовка только при изменениях.</summary>
    internal void PruneLiveDrafts()
    {
        // The TTL is 120000 ms, or 2 minutes. The loop runs every 15 s, so a stale draft can stay
        // up to about 135 s.
        var next = KdsLiveDraftLogic.Prune(_liveDraftMap, _d.Now(), 120000);
        if (ReferenceEquals(next, _liveDraftMap)) return;
        _liveDraftMap = next;
        RefreshLiveDrafts();
    }

    private void RefreshLiveDrafts()
    {
        var ui = _ui;
        // With no known locations, null is passed instead of an empty set.
        HashSet<string>? domains = ui.Locations.Count > 0 ? ui.Locations.Select(l => l.Id).ToHashSet(StringComparer.Ordinal) : null;
        var drafts = KdsLiveDraftLogic.Views(
            KdsLiveDraftLogic.ForScreen(_liveDraftMap, ui.LocationFilter, domains, ui.Appearance),
            id => _menuIndex.Items.TryGetValue(id, out var it) ? it.Name : null,
            id => ui.StationIds.Count == 0
                  || StationFilter.KeepsItem(_menuIndex.Items.TryGetValue(id, out var it) ? it.CategoryId : null, ui.StationIds, ui.StationKnown),
            _d.Texts.DeletedItem);
        // The state is set only when the visible list actually differs.
        if (!drafts.SequenceEqual(ui.LiveDrafts)) Set(ui with { LiveDrafts = drafts });
    }

    /// <summary>Состояние сокета: отметка живого канала в UI и догоняющее обновление заказов.</summary>
    private void OnSocketState(WsState st)
    {
        SocketStateChanged?.Invoke(st);
        var feed = st == WsState.Connected;
        if (_ui.LiveFeed != feed) Set(_ui with { LiveFeed = feed });
        // Cancelling the nap lets polling resume at once while the socket is down.
        if (!feed) _pollNap?.Cancel(); // без живого канала — не ждать паузу опроса
        var (next, run) = LineFlags.WsCatchUpStep(_catchUp, feed);
        _catchUp = next;
        if (run && _live is not null) RefreshOrders();
    }

    /// <summary>Новые заказы — открытые id, которых не было в прошлом снимке; первый снимок только запоминается.</summary>
    private void DetectNewTickets(IReadOnlySet<string> openNow)
    {
        var known = _knownOpenIds;
        _knownOpenIds = openNow;
        // On the first snapshot there is nothing to compare against, so no order is flashed as
        // new.
        if (known is null) return;
        var added = openNow.Where(id => !known.Contains(id)).ToHashSet();
        if (added.Count == 0) return;
        // В режиме экспо о новых заказах не сигналим.
        if (_ui.Mode.GetValueOrDefault() == KdsMode.Expo) return;
        Flash(added);
    }

    private void ShowToast(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return;
        Set(_ui with { Toast = msg });
        Launch(async () =>
        {
            await _d.Delay(TimeSpan.FromMilliseconds(ToastMs), CancellationToken.None);
            // The toast is cleared only if it still shows this text, so a newer toast is not cut
            // short. Repeating the same text lets the earlier timer clear it early.
            if (_ui.Toast == msg) Set(_ui with { Toast = null });
        });
    }

    // Канон возврата заказа; при ошибке — null.
    private async Task<ExpoReturnCanon?> FetchReturnCanonSafeAsync(string domain, string orderId)
    {
        try { return await _d.Orders.FetchReturnCanonAsync(domain, orderId); }
        catch { return null; }
    }

    // Приём возврата: через журнал, если он есть, иначе прямым запросом.
    private async Task<string?> SubmitReturnAsync(string domain, string orderId, ExpoReceiveCommand cmd)
    {
        if (_d.Engine is { } engine)
        {
            // The location is derived from the domain for the journal request only. The direct
            // request does not use it.
            var location = LocationOfDomain(domain);
            return ExpoReturns.JournalRefusal(await CommandAwait.SubmitAndAwaitAsync(engine,
                ExpoReturns.Request(domain, orderId, cmd, location), 4000));
        }
        var resp = await _actions.ReceiveReturnAsync(domain, orderId, ExpoReturns.Signal(cmd));
        return ExpoReturns.RefusalOf(resp.Success, resp.Error);
    }

    // Обработчики внешних потоков: всё состояние меняется только через OnContext.
    private void OnExpoReceiveStates(IReadOnlyDictionary<string, ExpoReceiveState> states)
        => OnContext(() => Set(_ui with { ExpoReceive = states }));

    private void OnJournalSignal(SyncStatus _)
        => OnContext(() => Launch(OnJournalChangedAsync));

    private void OnLanSignal() => OnContext(OnLanChanged);

    private void OnLiveDraftSignal(JsonObject d) => OnContext(() => OnLiveDraftFrame(d));

    private void OnWsMessage(WsMessage m) => OnContext(() => HandleWs(m));

    private void OnWsStateSignal(WsState st) => OnContext(() => OnSocketState(st));

    // Отметка, ожидающая подтверждения каноном.
    private sealed record UnconfirmedBump(Ticket Ticket, IReadOnlyList<(TicketItem, string)> Changes,
                                          OrderFile Previous);

    public async ValueTask DisposeAsync()
    {
        // Live jobs are stopped before the socket disconnects.
        StopLiveJobs();
        if (_d.Socket is { } sock) await sock.DisconnectAsync();
    }

    /// <summary>
    /// Изменение строки тикета: целевой статус и статусы членов комбо.
    /// </summary>
    private sealed class LineChange(TicketItem item)
    {
        public TicketItem Item { get; } = item;
        public string? Next { get; set; }
        public List<KeyValuePair<string, string>> Members { get; } = new();
    }
}
