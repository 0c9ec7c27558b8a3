/*
 * Keeps the kitchen board's order details, live jobs, sync-journal overlay, menu index and
 * appearance settings in step with the network. On station devices, order documents come through a
 * station feed with per-order etags, followed by a card read. Otherwise, live jobs run a socket
 * coalescer when available, plus polling and a minute-aligned station clock, all under one
 * cancellation source. Unconfirmed bumps in the journal are either confirmed or rolled back to
 * earlier details, and the set of unconfirmed order ids is republished after each such change.
 * Switching a station set shows the new set at once, writes it through the location canon, and
 * rolls back on any outcome other than Ok.
 */
using System.Diagnostics;
using System.Linq;
using Garvora.Core.Auth;
using Garvora.Core.Canon;
using Garvora.Core.Json;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Sync;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Устройство станции дочитывает документы заказов через фид станции, затем карточки.</summary>
    private async Task StationCloudDocsAsync(Station.IKdsStationFeed feed)
    {
        // Детали открытых заказов (и нужных экспо), которых нет или которые устарели.
        List<OrderSummary> hot = [.. _orders
            .Where(o => IsOpenFor(o, null) || (_ui.Mode == KdsMode.Expo && Expo.ExpoLogic.NeedsExpoDetail(o)))
            .Where(o => !_details.TryGetValue(o.OrderId, out OrderFile? held)
                || ((o.UpdatedAt ?? "").Length > 0 && (held.UpdatedAt ?? "").Length > 0
                    && string.CompareOrdinal(o.UpdatedAt, held.UpdatedAt) > 0))
            .Where(o => !_detailFetching.Contains(o.OrderId))
            .Take(50)];
        // Picks orders that are open, or that need expo detail in Expo mode, whose details are
        // missing or older by ordinal UpdatedAt (both stamps non-empty) and not already in flight,
        // at most 50 per pass; with none, even the card read is skipped.
        if (hot.Count == 0) return;
        List<string> ids = [.. hot.Select(o => o.OrderId)];
        // Marking ids before the await keeps an overlapping pass from asking for the same orders;
        // the finally block clears them even when the read throws.
        foreach (string id in ids) _detailFetching.Add(id);
        try
        {
            // Etag — только для уже загруженных деталей.
            Dictionary<string, string> baseline = ids.ToDictionary(
                id => id, id => _details.ContainsKey(id) ? _stationDocEtags.GetValueOrDefault(id, "") : "",
                StringComparer.Ordinal);
            // The first map is sent empty; the baseline carries the stored etag only for orders
            // whose details are already held, and an empty string for the rest.
            Station.KdsStationRead res = await feed.ReadAsync(new Dictionary<string, string>(), baseline);
            foreach ((string key, Station.KdsStationDoc doc) in res.Orders)
                if (doc.Data is { } body)
                    try
                    {
                        // A body replaces the held details and etag; a parse failure is logged for
                        // that order alone and keeps its previous details and etag.
                        _details[key] = GarvoraJson.Deserialize<OrderFile>(body.ToJsonString());
                        if (doc.Etag is not null) _stationDocEtags[key] = doc.Etag;
                        // Drops the order from the canon-unknown set once its document has
                        // arrived.
                        CanonSeen(key);
                    }
                    catch (Exception ex) { _d.Log?.Warn("kds", $"документ станции {key}: {ex.Message}"); }
                else if (doc.Error == "not_found") _stationDocEtags.Remove(key);
            // Runs once after the whole batch, and not at all when the feed throws.
            EnsureItemMeta();
        }
        catch (Station.KdsStationFeedException ex)
        {
            // Feed errors are logged and swallowed so pruning and the card read still run; other
            // exceptions escape after the finally block.
            _d.Log?.Info("kds", $"документы станции: {ex.Status} {ex.Code}");
        }
        finally { foreach (string id in ids) _detailFetching.Remove(id); }
        HashSet<string> open = [.. _orders.Select(o => o.OrderId)];
        // Etags of orders no longer listed are pruned, so a returning order is read without a
        // stale baseline.
        foreach (string key in _stationDocEtags.Keys.Where(k => !open.Contains(k)).ToList())
            _stationDocEtags.Remove(key);    // заказ ушёл из списка
        await StationCloudCardsAsync(feed, null);
    }

    // ---- живое/оффлайн ------------------------------------------------------

    private void StartLiveJobs(bool cloudWs)
    {
        // Each start makes a fresh token source; StopLiveJobs cancels it, so the two must
        // alternate.
        _live = new CancellationTokenSource();
        CancellationToken ct = _live.Token;
        RefreshOrders();
        LoadMenuIndex();
        LoadAccountSettings();
        if (cloudWs && _d.Socket is { } socket)
        {
            _catchUp = new CatchUpState(false, false);    // свежее соединение — задолженности нет
            socket.Connect();
            // The coalescer runs only when a cloud socket is requested and present; with cloudWs
            // true but no socket, neither it nor the warning starts, and polling alone drives the
            // board.
            _wsCoalescer = Guard(() => WsCoalescerAsync(ct));
        }
        else if (!cloudWs)
        {
            _d.Log?.Warn("kds", "живой ленты на YC нет — доску держит опрос 30 с");
        }
        // Polling and the station clock always run, on the same token as the coalescer.
        Launch(() => PollAsync(ct));
        // Расписание станций: пересчёт раз в минуту.
        Launch(() => StationClockAsync(ct));
    }

    private void StopLiveJobs()
    {
        // Besides cancelling, this clears pending socket work and completes the wake source with
        // false so a waiting coalescer can resume and see the cancellation.
        _live?.Cancel();
        _live = null;
        _wsTrailing?.Cancel();
        _wsTrailing = null;
        _wsDirtyOrderIds.Clear();
        _wsSignal = false;
        _wsWake?.TrySetResult(false);
        _wsWake = null;
        _pollNap = null;
    }

    private async Task OnJournalChangedAsync()
    {
        // Bumps are settled first so rejected ones are rolled back before the overlay is rebuilt;
        // a LAN failure is swallowed so the patches still refresh.
        await SettleUnconfirmedBumpsAsync();
        if (_d.Lan is { } lan)
        {
            try { await lan.OnJournalChangedAsync(); }
            catch (Exception) { /* сбой LAN не мешает обновить оверлей */ }
        }
        await RefreshJournalPatchesAsync();
    }

    private async Task RefreshJournalPatchesAsync()
    {
        if (_d.Engine is not { } engine) return;
        IReadOnlyList<CommandRecord> journal;
        // If the snapshot fails, the previous patches stay in place.
        try { journal = await engine.Journal.SnapshotAsync(); }
        catch (Exception) { return; }
        IReadOnlySet<string>? included = _ui.Source == KdsFeedSource.Bridge ? _bridgeIncluded : null;
        // In Bridge mode the LAN patches are limited to the bridge-included orders; without LAN
        // the overlay comes from OrderOverlay.Pending.
        _journalPatches = _d.Lan is { } lan ? lan.Patches(journal, included) : OrderOverlay.Pending(journal, false);
        PublishUnconfirmed();
        Rebuild();
    }

    private async Task SettleUnconfirmedBumpsAsync()
    {
        SyncEngine? engine = _d.Engine;
        if (engine is null || _unconfirmedBumps.Count == 0) return;
        // Iterates a copy because entries are removed; a failed Get skips that bump until the next
        // journal change.
        foreach ((string commandId, UnconfirmedBump bump) in _unconfirmedBumps.ToList())
        {
            CommandRecord? record;
            try { record = engine.Journal.Get(commandId); }
            catch (Exception) { continue; }
            if (record is null)
            {
                _unconfirmedBumps.Remove(commandId);
                PublishUnconfirmed();
                // A record no longer in the journal ends the wait and launches
                // ConfirmTransitionsAsync with the stored ticket, changes and previous details.
                Launch(() => ConfirmTransitionsAsync(bump.Ticket, bump.Changes, bump.Previous));
            }
            else if (record.State == CommandState.Rejected || record.IsQuarantined)
            {
                // Отказ: откат к прежним деталям заказа и тост.
                _unconfirmedBumps.Remove(commandId);
                // On rejection, each changed item's pending key is removed and the order's details
                // revert to the copy taken before the bump.
                foreach ((TicketItem item, string _) in bump.Changes)
                    _pending.Remove(PendingKeyOf(bump.Ticket.OrderId, item));
                _details[bump.Ticket.OrderId] = bump.Previous;
                PublishUnconfirmed();
                Rebuild();
                // The code is appended in parentheses when present; a failure to acknowledge or
                // discard afterwards is ignored.
                ShowToast(_d.Texts.SaveError + (record.Code is { } code ? $" ({code})" : ""));
                try
                {
                    if (record.IsQuarantined) await engine.Journal.DiscardQuarantinedAsync(commandId);
                    else await engine.Journal.AcknowledgeAsync(commandId);
                }
                catch (Exception) { }
            }
        }
    }

    private void CanonSeen(string orderId)
    {
        // Publishes only when the order was actually in the set.
        if (_canonUnknownOrders.Remove(orderId)) PublishUnconfirmed();
    }

    private void PublishUnconfirmed()
    {
        HashSet<string> ids = new(_unconfirmedBumps.Values.Select(b => b.Ticket.OrderId));
        ids.UnionWith(_canonUnknownOrders);
        // The id set joins three sources: bumped orders, canon-unknown orders, and listed orders
        // with a journal patch, looked up by upper-case id, so "ab12" matches key "AB12".
        ids.UnionWith(_orders.Select(o => o.OrderId).Where(id => _journalPatches.ContainsKey(id.ToUpperInvariant())));
        Set(_ui with { UnconfirmedOrderIds = ids });
    }

    private void LoadMenuIndex()
    {
        // The flag is set before launching so repeat calls don't start a second load; it is
        // cleared only when the network fetch fails, letting a later call retry.
        if (_menuLoaded) return;
        _menuLoaded = true;
        Launch(async () =>
        {
            string locale = _d.Locale();
            try
            {
                // A cached index gives a first frame; any failure here is ignored and the network
                // result replaces it.
                MenuIndex? cached = await _d.Menu.PeekMenuIndexAsync(locale);   // кеш — первый кадр
                if (cached is not null)
                {
                    _menuIndex = cached;
                    Rebuild();
                }
            }
            catch (Exception) { /* кеша нет — дождёмся сети */ }
            try
            {
                _menuIndex = await _d.Menu.FetchMenuIndexAsync(locale);
                EnsureItemMeta();
                Rebuild();
            }
            catch (Exception ex)
            {
                _d.Log?.Warn("kds", $"fetchMenuIndex: {ex.Message}");
                _menuLoaded = false;                           // сбой — повтор при следующем входе
            }
        });
    }

    /// <summary>Раз в минуту, у границы минуты, пересчитывает расписание станций.</summary>
    private async Task StationClockAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // OperationCanceledException is not caught, so cancellation inside a tick ends the
            // loop.
            try { await StationClockTickAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _d.Log?.Warn("kds", $"часы станций: {ex.Message}"); }
            long now = _d.Now();
            // Waits until 50 ms past the next minute boundary, at least 1 s: at 10,000 ms into a
            // minute it waits 50,050 ms; at 59,500 it computes 550 and waits 1000.
            await _d.Delay(
                TimeSpan.FromMilliseconds(Math.Max(1000, 60_000 - (now % 60_000) + 50)), ct);
        }
    }

    internal async Task StationClockTickAsync()
    {
        await RefreshAccountSettingsAsync();
        IReadOnlyDictionary<string, StationOffReason> off = StationActivityNow().Off;
        // Rebuilds only when the off map differs from _stationOff in count, in a key, or in a
        // reason.
        if (off.Count != _stationOff.Count || off.Any(kv => !_stationOff.TryGetValue(kv.Key, out StationOffReason r) || r != kv.Value))
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Документ <c>kds-settings</c> из пакета станции. Ошибка или 404 — принятое оформление не
    /// трогается; 304 — только продлевает свежесть.
    /// </summary>
    private void ApplyStationSettingsDoc(Station.KdsStationRead res)
    {
        // A missing or failed document returns before stamping the fetch time; NotModified still
        // stamps it.
        if (!res.Docs.TryGetValue("kds-settings", out Station.KdsStationDoc doc) || doc.Error is not null) return;
        _settingsFetchedAt = _d.Now();
        if (doc.NotModified || doc.Data is null) return;       // не изменилось
        _stationSettingsEtag = doc.Etag;
        ApplyAccountSettings(KdsAppearanceParser.ParseFile(doc.Data.ToJsonString()), fromNetwork: true);
    }

    /// <summary>Периодическая перечитка настроек оформления не чаще раза в 55 с; устройство станции
    /// получает их в пакете станции (<see cref="ApplyStationSettingsDoc"/>).</summary>
    private async Task RefreshAccountSettingsAsync()
    {
        // Throttle: fetched at 100,000 and now 150,000 gives 50,000 < 55,000, so nothing is
        // fetched.
        if (_d.Now() - _settingsFetchedAt < 55_000) return;
        if (_ui.StationMode) return;          // устройство станции: настройки приходят в пакете станции
        if (!_settingsLoaded) return;         // первый запрос — из LoadAccountSettings, не дублируем
        // Ответ или его отсутствие продлевают дроссель.
        KdsSettingsFile? accountFile = await _d.Settings.FetchAsync();
        // A null result also stamps the time, so the throttle holds after a failed fetch too.
        if (accountFile is not null)
            ApplyAccountSettings(accountFile, fromNetwork: true);
        else
            _settingsFetchedAt = _d.Now();
    }

    private StationActivity StationActivityNow()
        => StationSets.Activity(_ui.Presets, _ui.StationSets, KitchenLocationNow(), _d.LocalNow());
    private string? KitchenLocationNow()
    {
        string? id = _ui.LockedPresetId;
        // Location comes from the locked preset, then the filter, then the only location if
        // exactly one exists; a locked preset without a location falls through.
        string? location = (id is null ? null : _ui.Presets.FirstOrDefault(p => p.Id == id)?.LocationId)
            ?? _ui.LocationFilter
            ?? (_ui.Locations.Count == 1 ? _ui.Locations[0].Id : null);
        return location;
    }

    /// <summary>Копия наборов, где в локации активен только <paramref name="setId"/> (null — ни один).</summary>
    internal static IReadOnlyList<KdsStationSet> WithActiveSet(
        IReadOnlyList<KdsStationSet> sets, string locationId, string? setId)
        => sets.Select(s => s.LocationId != locationId ? s : s with { Active = setId is not null && s.Id == setId }).ToList();

    private KdsSetSwitch? SetSwitchNow(StationActivity activity)
    {
        // No switch is offered without a canon writer or on a station device.
        if (_d.WriteLocationCanon is null || _ui.StationMode) return null;
        string? location = KitchenLocationNow();
        if (location is not { Length: > 0 }) return null;              // нет локации кухни — переключать нечего
        List<KdsStationSet> sets = [.. _ui.StationSets.Where(s => s.LocationId == location)];
        if (sets.Count == 0) return null;                              // некуда и переключать
        // Names of presets that the current activity marks as off.
        List<string> offNow = [.. _ui.Presets.Where(p => activity.Off.ContainsKey(p.Id)).Select(p => p.Name)];
        return new KdsSetSwitch(
            location, sets, sets.FirstOrDefault(s => s.Active)?.Id, offNow, _setSwitchBusy);
    }

    /// <summary>
    /// Переключить набор станций этой локации: сразу в интерфейсе, затем запись слота
    /// <c>kds-settings</c> каноном локации; при отказе — откат и тост.
    /// </summary>
    public void SwitchStationSet(string? setId) => Launch(() => SwitchStationSetAsync(setId));

    internal async Task SwitchStationSetAsync(string? setId)
    {
        // Requires a switch that isn't busy and a writer, a setId different from the active one
        // and in this location's sets; null turns every set off.
        if (_ui.SetSwitch is not { Busy: false } sw || _d.WriteLocationCanon is not { } write) return;
        if (setId == sw.ActiveId) return;
        if (setId is not null && sw.Sets.All(s => s.Id != setId)) return;   // не из этой локации
        string location = sw.LocationId;
        string? name = setId is null ? null : sw.Sets.First(s => s.Id == setId).Name;
        // The override and busy flag are set before any await, so settings applied during the
        // write keep the chosen set.
        _setOverride = (location, setId);
        _setSwitchBusy = true;
        Set(_ui with { StationSets = WithActiveSet(_ui.StationSets, location, setId) });
        Rebuild();
        LocationCanonOutcome outcome;
        try
        {
            // Патч строится от свежих stationSets документа kds-settings.
            (KdsSettingsFile File, System.Text.Json.Nodes.JsonObject Root)? root = await _d.Settings.FetchRootAsync();
            System.Text.Json.Nodes.JsonObject? patch = KdsStationSetSwitch.Patch(
                root?.Root?["stationSets"], location, setId);
            // The patch is built from freshly fetched stationSets; a null patch or any exception
            // counts as Unavailable.
            outcome = patch is null ? LocationCanonOutcome.Unavailable
                : (await write("kds-settings", location, patch, LocationCanonClient.NewOperationId())).Outcome;
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("kds", $"смена набора станций: {ex.Message}");
            outcome = LocationCanonOutcome.Unavailable;
        }
        _setSwitchBusy = false;
        // Any non-Ok outcome restores the previous active set; Conflict shows the forbidden toast,
        // everything else the failure toast.
        if (outcome != LocationCanonOutcome.Ok)
        {
            _setOverride = null;
            Set(_ui with { StationSets = WithActiveSet(_ui.StationSets, location, sw.ActiveId) });   // откат
            Rebuild();
            ShowToast(outcome == LocationCanonOutcome.Conflict
                ? _d.Texts.StationSetForbidden : _d.Texts.StationSetFailed);
            return;
        }
        ShowToast(name is null ? _d.Texts.StationSetOff : _d.Texts.StationSetOn(name));
        // Перечитка документа: override снимается только после неё.
        try
        {
            // The override is cleared only after this reread, or when it fails; a null file clears
            // it without applying anything.
            KdsSettingsFile? file = await _d.Settings.FetchAsync();
            _setOverride = null;
            if (file is not null) ApplyAccountSettings(file, fromNetwork: true);
        }
        catch (Exception ex)
        {
            _setOverride = null;
            _d.Log?.Warn("kds", $"перечитка kds-settings после смены набора: {ex.Message}");
        }
        Rebuild();
    }

    /// <summary>
    /// Настройки оформления и список станций: сначала кеш, затем сеть; при сбое сети — повтор
    /// при следующем вызове.
    /// </summary>
    private void LoadAccountSettings()
    {
        // Same load pattern as the menu: cache first, then network; a null fetch or an exception
        // clears the flag so a later call retries.
        if (_settingsLoaded) return;
        _settingsLoaded = true;
        Launch(async () =>
        {
            try
            {
                KdsSettingsFile? peeked = await _d.Settings.PeekAsync();           // кеш — первый кадр
                if (peeked is not null) ApplyAccountSettings(peeked, fromNetwork: false);
            }
            catch (Exception) { /* кеша нет — дождёмся сети */ }
            try
            {
                KdsSettingsFile? file = await _d.Settings.FetchAsync();
                if (file is not null) ApplyAccountSettings(file, fromNetwork: true);
                else _settingsLoaded = false;                  // сбой — повтор при следующем входе
            }
            catch (Exception ex)
            {
                _d.Log?.Warn("kds", $"fetch kds-settings.json: {ex.Message}");
                _settingsLoaded = false;
            }
        });
    }

    /// <summary>
    /// Применяет настройки оформления, пресеты и наборы станций; без изменений доска не пересобирается.
    /// </summary>
    private void ApplyAccountSettings(KdsSettingsFile file, bool fromNetwork)
    {
        // Only network results mark presets as loaded and restart the 55 s throttle.
        if (fromNetwork)
        {
            _presetsLoaded = true;                             // сервер дал список
            _settingsFetchedAt = _d.Now();                     // дроссель переполла настроек
        }
        // Оверлей переключателя набора побеждает присланное, пока идёт запись.
        if (_setOverride is { } ov)
            file = file with { StationSets = WithActiveSet(file.StationSets, ov.LocationId, ov.SetId) };
        // Skips when already applied and appearance, presets and sets are unchanged; otherwise
        // Appearance is reset to the file's base appearance.
        if (_settingsApplied && _ui.BaseAppearance == file.Appearance
            && _ui.Presets.SequenceEqual(file.Stations) && _ui.StationSets.SequenceEqual(file.StationSets)) return;
        _settingsApplied = true;
        Set(_ui with { BaseAppearance = file.Appearance, Appearance = file.Appearance,
            Presets = file.Stations, StationSets = file.StationSets });
        // Runs before Rebuild so the board isn't built for a locked station that has left the
        // list.
        ReconcileLock();                                       // закреплённая станция могла исчезнуть из списка
        Rebuild();
    }

    /// <summary>Перечитать заказы; на устройстве станции — тик станции.</summary>
    public void RefreshOrders()
    {
        // Station devices run a station tick instead of loading orders.
        if (_ui.StationMode) { StationTick(); return; }
        Launch(LoadOrdersAsync);
    }

    /// <summary>Экран скрыт.</summary>
    public void OnScreenHidden() => _screenHidden = true;

    /// <summary>Экран снова виден: если живые задачи запущены — перечитать заказы.</summary>
    public void OnScreenVisible()
    {
        bool wasHidden = _screenHidden;
        _screenHidden = false;
        // Refreshes only on a hidden-to-visible change while live jobs are running.
        if (wasHidden && _live is not null) RefreshOrders();
    }

    public void RetryLoad()
    {
        if (_ui.StationMode) { StationTick(); return; }
        // Shows the loading state and clears the error before reloading.
        Set(_ui with { Loading = true, Error = null });
        RefreshOrders();
    }
}
