/*
 * Keeps the kitchen board's supporting state in step with its sources: station-mode order
 * documents, live jobs, the command journal, the menu index, account settings, a minute-aligned
 * station clock and the active station set. Most paths change `_ui` through Set and then call
 * Rebuild so the view follows. In this file, settings from cache, network, the station feed or a
 * set switch all go through ApplyAccountSettings, which skips unchanged input. A set switch shows
 * its choice at once, writes it to the location canon, and rolls back on any outcome other than
 * Ok.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Canon;
using Garvora.Core.Json;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Sync;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>Станционный процесс дотягивает документы открытых заказов и затем карточки станций.</summary>
    private async Task StationCloudDocsAsync(IKdsStationFeed feed)
    {
        // Picks open orders (or, in Expo mode, orders needing expo detail) with no stored detail,
        // or whose summary stamp is ordinally later than the stored one. Both stamps must be
        // non-empty, so a blank stamp only triggers a fetch when no detail is held. Orders already
        // being fetched are skipped, with at most 50 per round.
        List<OrderSummary> need = _orders
            .Where(o => IsOpenFor(o, null) || (_ui.Mode == KdsMode.Expo && ExpoLogic.NeedsExpoDetail(o)))
            // у открытого пришёл более поздний отпечаток, чем уже в памяти
            .Where(o => !_details.TryGetValue(o.OrderId, out OrderFile? have)
                || ((o.UpdatedAt ?? "").Length > 0 && (have.UpdatedAt ?? "").Length > 0
                    && string.CompareOrdinal(o.UpdatedAt ?? "", have.UpdatedAt ?? "") > 0))
            .Where(o => !_detailFetching.Contains(o.OrderId))
            .Take(50)
            .ToList();
        // Returning here also skips StationCloudCardsAsync, so cards are only read on rounds that
        // need documents.
        if (need.Count == 0) return;
        List<string> ids = need.Select(o => o.OrderId).ToList();
        // Marking ids before the await keeps an overlapping call from requesting the same orders.
        // The finally block clears them even when the read throws.
        foreach (string id in ids) _detailFetching.Add(id);
        try
        {
            // An id sends its stored etag only when a detail is already held, and an empty string
            // otherwise.
            Dictionary<string, string> have = ids.ToDictionary(id => id, id => _details.ContainsKey(id) ? _stationDocEtags.GetValueOrDefault(id, "") : "",
                StringComparer.Ordinal);
            KdsStationRead res = await feed.ReadAsync(new Dictionary<string, string>(), have, default);
            foreach ((string id, KdsStationDoc doc) in res.Orders)
            {
                if (doc.Data is JsonNode node)
                {
                    try
                    {
                        // A document that fails to deserialize is logged and skipped while the
                        // rest of the batch still applies. Its etag is stored only after success.
                        _details[id] = GarvoraJson.Deserialize<OrderFile>(node.ToJsonString());
                        if (doc.Etag is { } etag) _stationDocEtags[id] = etag;
                        CanonSeen(id);
                    }
                    catch (Exception ex) { _d.Log?.Warn("kds", $"документ станции {id}: {ex.Message}"); }
                }
                else if (doc.Error == "not_found")
                {
                    // Only the etag is dropped; any detail already in `_details` stays.
                    _stationDocEtags.Remove(id);
                }
            }
            // Runs once per batch. A KdsStationFeedException skips it and is only logged. Other
            // exceptions leave the method after the finally.
            EnsureItemMeta();
        }
        catch (KdsStationFeedException ex) { _d.Log?.Info("kds", $"документы станции: {ex.Status} {ex.Code}"); }
        finally { foreach (string id in ids) _detailFetching.Remove(id); }

        // Вышедшее из ленты напоминать станции незачем
        HashSet<string> open = _orders.Select(o => o.OrderId).ToHashSet(StringComparer.Ordinal);
        // Keys are copied with ToList first because the dictionary is changed inside the loop.
        // This also runs after a logged feed error.
        foreach (string id in _stationDocEtags.Keys.Where(k => !open.Contains(k)).ToList()) _stationDocEtags.Remove(id);

        await StationCloudCardsAsync(feed);
    }

    /// <summary>
    /// Every loop started here shares one token, and StopLiveJobs cancels it. The menu and settings
    /// loads guard themselves with their loaded flags.
    /// </summary>
    private void StartLiveJobs(bool cloudWs)
    {
        _live = new CancellationTokenSource();
        CancellationToken ct = _live.Token;
        RefreshOrders();
        LoadMenuIndex();
        LoadAccountSettings();
        // When cloudWs is true but no socket exists, neither branch runs, so there is no websocket
        // and no warning.
        if (cloudWs && _d.Socket is { } socket)
        {
            _catchUp = new CatchUpState(false, false);
            socket.Connect();
            _wsCoalescer = Guard(() => WsCoalescerAsync(ct));
        }
        else if (!cloudWs) _d.Log?.Warn("kds", $"живой ленты на YC нет — доску держит опрос {30L} с");
        // Polling and the station clock start whether or not the websocket does.
        Launch(() => PollAsync(ct));
        Launch(() => StationClockAsync(ct));
    }

    private void StopLiveJobs()
    {
        _live?.Cancel();
        _live = null;
        _wsTrailing?.Cancel(); _wsTrailing = null;
        _wsDirtyOrderIds.Clear();
        _wsSignal = false;
        // Completing the pending wake with false releases anything awaiting it before the
        // reference is dropped.
        _wsWake?.TrySetResult(false); _wsWake = null;
        _pollNap = null;
    }

    /// <summary>Правка журнала: сначала сверяются неподтверждённые правки, затем LAN, затем накладки журнала.</summary>
    private async Task OnJournalChangedAsync()
    {
        // Settling first restores rejected bumps and drops finished ones, so the patches and the
        // unconfirmed set computed afterwards match them.
        await SettleUnconfirmedBumpsAsync();
        if (_d.Lan is { } lan)
        {
            try { await lan.OnJournalChangedAsync(); }
            catch (Exception) { /* конверт дождётся следующей правки журнала */ }
        }
        await RefreshJournalPatchesAsync();
    }

    /// <summary>Пока ячейка не подтвердила журнал у сервера, передний план смотрит в журнал: запись доезжает и в эфир — те же накладки, что после ответа канона.</summary>
    private async Task RefreshJournalPatchesAsync()
    {
        if (_d.Engine is not { } engine) return;
        IReadOnlyList<CommandRecord> commands;
        try { commands = await engine.Journal.SnapshotAsync(); }
        catch (Exception) { return; }
        // In Bridge mode the LAN patches are limited to `_bridgeIncluded`. Otherwise no filter is
        // passed.
        IReadOnlySet<string>? include = _ui.Source == KdsFeedSource.Bridge ? _bridgeIncluded : null;
        // Without LAN, OrderOverlay.Pending builds the patches straight from the journal commands.
        _journalPatches = _d.Lan is { } lan ? lan.Patches(commands, include) : OrderOverlay.Pending(commands);
        PublishUnconfirmed();
        Rebuild();
    }


    // ---- замок ячейки: подтверждение канона ------------------------------------

    private async Task SettleUnconfirmedBumpsAsync()
    {
        if (_d.Engine is not { } engine || _unconfirmedBumps.Count == 0) return;
        // Iterates over a copy because entries are removed inside the loop.
        foreach (KeyValuePair<string, UnconfirmedBump> entry in _unconfirmedBumps.ToList())
        {
            (string key, UnconfirmedBump bump) = entry;
            CommandRecord? current;
            try { current = engine.Journal.Get(key); }
            catch (Exception) { continue; }
            // A key gone from the journal counts as settled: the bump is dropped and its
            // transitions are confirmed in the background with the ticket, the changes and the
            // previous document.
            if (current is null) { _unconfirmedBumps.Remove(key); PublishUnconfirmed(); Launch(() => ConfirmTransitionsAsync(bump.Ticket, bump.Changes, bump.Previous)); continue; }
            // Commands that are neither rejected nor quarantined are still pending and are kept
            // for the next journal change.
            if (current.State != CommandState.Rejected && !current.IsQuarantined) continue;
            _unconfirmedBumps.Remove(key);
            foreach ((TicketItem item, string _) in bump.Changes) _pending.Remove(PendingKeyOf(bump.Ticket.OrderId, item));
            // Rollback: the changed items leave `_pending` and the order's detail goes back to the
            // copy taken before the bump. Code "E1" would show as SaveError followed by " (E1)".
            _details[bump.Ticket.OrderId] = bump.Previous;
            PublishUnconfirmed();
            Rebuild();
            ShowToast(_d.Texts.SaveError + (current.Code is { } code ? $" ({code})" : ""));
            try
            {
                // Quarantined commands are discarded and rejected ones acknowledged.
                if (current.IsQuarantined) await engine.Journal.DiscardQuarantinedAsync(key);
                else await engine.Journal.AcknowledgeAsync(key);
            }
            catch (Exception) { /* попробуем на следующей правке журнала */ }
        }
    }

    private void CanonSeen(string orderId)
    {
        // Publishes only when the id was actually in the set.
        if (_canonUnknownOrders.Remove(orderId)) PublishUnconfirmed();
    }

    private void PublishUnconfirmed()
    {
        HashSet<string> ids = new(_unconfirmedBumps.Values.Select(b => b.Ticket.OrderId), StringComparer.Ordinal);
        ids.UnionWith(_canonUnknownOrders);
        // Patch keys are matched on the upper-cased order id, so an order "ab12" matches a patch
        // keyed "AB12".
        ids.UnionWith(_orders.Select(o => o.OrderId).Where(id => _journalPatches.ContainsKey(id.ToUpperInvariant())));
        Set(_ui with { UnconfirmedOrderIds = ids });
    }

    /// <summary>Словарь позиций сидит в кэше (действующий ETag меню — без запроса); первый запуск платит сетью в фоне — на доске бейджей хватает без меню.</summary>
    private void LoadMenuIndex()
    {
        if (_menuLoaded) return;
        // Setting the flag before launching keeps a second call from starting another load. A
        // failed network fetch clears it so a later call retries.
        _menuLoaded = true;
        Launch(async () =>
        {
            string locale = _d.Locale();
            // A cached index is shown first, and the network fetch always follows and replaces it.
            // EnsureItemMeta runs only after the network result.
            try { if (await _d.Menu.PeekMenuIndexAsync(locale) is { } cached) { _menuIndex = cached; Rebuild(); } }
            catch (Exception) { /* без кэша — сеть */ }
            try { _menuIndex = await _d.Menu.FetchMenuIndexAsync(locale); EnsureItemMeta(); Rebuild(); }
            catch (Exception ex) { _d.Log?.Warn("kds", $"fetchMenuIndex: {ex.Message}"); _menuLoaded = false; }
        });
    }

    /// <summary>
    /// Аккаунтные настройки рабочего места: эффективные секции раскладки, набор станций и цели печати.
    /// </summary>
    private void LoadAccountSettings()
    {
        if (_settingsLoaded) return;
        _settingsLoaded = true;
        Launch(async () =>
        {
            try { if (await _d.Settings.PeekAsync() is { } cached) ApplyAccountSettings(cached, false); }
            catch (Exception) { /* без кэша — ждём сеть */ }
            // A null network result also clears the flag, so a later call tries again.
            try { if (await _d.Settings.FetchAsync() is { } fresh) ApplyAccountSettings(fresh, true); else _settingsLoaded = false; }
            catch (Exception ex) { _d.Log?.Warn("kds", $"fetch kds-settings.json: {ex.Message}"); _settingsLoaded = false; }
        });
    }

    private void ApplyAccountSettings(KdsSettingsFile file, bool fromNetwork)
    {
        // Only network sources mark presets as loaded and stamp the fetch time that gates
        // RefreshAccountSettingsAsync.
        if (fromNetwork) { _presetsLoaded = true; _settingsFetchedAt = _d.Now(); }
        // While a switch is in flight, its chosen set stays active in its location whatever the
        // file says, so a stale read cannot flip the board back.
        if (_setOverride is { } ov) file = file with { StationSets = WithActiveSet(file.StationSets, ov.LocationId, ov.SetId) };
        // Stations and sets compare in order (SequenceEqual), printer locations as a set.
        // Appearance is compared with BaseAppearance because applying resets Appearance to it.
        if (_settingsApplied && _ui.BaseAppearance == file.Appearance
            && _ui.Presets.SequenceEqual(file.Stations)
            && _ui.StationSets.SequenceEqual(file.StationSets)
            && _ui.KdsPrinterLocations.SetEquals(file.KdsPrinterLocations))
            return;
        _settingsApplied = true;
        Set(_ui with
        {
            BaseAppearance = file.Appearance, Appearance = file.Appearance,
            Presets = file.Stations, StationSets = file.StationSets, KdsPrinterLocations = file.KdsPrinterLocations
        });
        ReconcileLock();
        Rebuild();
    }

    /// <summary>Часы станций: раз в минуту сверяются настройки и активность станций, чтобы смена окна или дня не ждала следующего витка опроса.</summary>
    private async Task StationClockAsync(CancellationToken ct)
    {
        // Tick failures are logged and the loop continues. An OperationCanceledException is not
        // caught and leaves the loop.
        while (!ct.IsCancellationRequested)
        {
            try { await StationClockTickAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _d.Log?.Warn("kds", $"часы станций: {ex.Message}"); }
            // ровно до смены минуты по часам станций, а не по монотонному таймеру: иначе часы доски уходят от сетки станций на секунды в час
            long msec = _d.Now();
            // The wait is the period minus the time already past in it, plus 50 ms, and never less
            // than 1000 ms. With a 60 000 ms period at 12 345 ms past, it waits 47 705 ms; at 59
            // 500 ms past, 550 rises to 1000.
            await _d.Delay(TimeSpan.FromMilliseconds(Math.Max(1000, StationClockMs - msec % StationClockMs + 50)), ct);
        }
    }

    internal async Task StationClockTickAsync()
    {
        await RefreshAccountSettingsAsync();
        IReadOnlyDictionary<string, StationOffReason> off = StationActivityNow().Off;
        // Rebuilds only when the off stations or their reasons differ from `_stationOff`,
        // comparing counts first and then each entry.
        if (off.Count != _stationOff.Count || off.Any(kv => !_stationOff.TryGetValue(kv.Key, out StationOffReason was) || was != kv.Value))
            Rebuild();
    }

    /// <summary>Документ `kds-settings` из ленты станции: изменился отпечаток — настройки применяются заново.</summary>
    private void ApplyStationSettingsDoc(KdsStationRead res)
    {
        // A missing document or one with an error leaves the fetch time alone.
        if (!res.Docs.TryGetValue("kds-settings", out KdsStationDoc? doc) || doc.Error is not null) return;
        // Any answered document, even an unchanged one, restarts the 55 000 ms gate so the clock
        // does not fetch the same settings again.
        _settingsFetchedAt = _d.Now();
        if (doc.NotModified || doc.Data is null) return;                     // этот отпечаток обработан — аккаунт не менялся
        _stationSettingsEtag = doc.Etag;
        ApplyAccountSettings(KdsAppearanceParser.ParseFile(doc.Data.ToJsonString()), true);
    }

    /// <summary>Настройки аккаунта общие для всех устройств: заметили перемену — переменить и здесь (раскладка, станции вкладок, цели печати).</summary>
    private async Task RefreshAccountSettingsAsync()
    {
        // For example, fetched at 100 000 and now 140 000: 40 000 is under 55 000, so nothing is
        // fetched. Exceptions from FetchAsync are not caught here.
        if (_d.Now() - _settingsFetchedAt < 55_000) return;                  // сверка реже фонового свода настроек (раз в минуту)
        if (_ui.StationMode) return;
        // Skipped until the initial load is in progress or done, and after it failed.
        if (!_settingsLoaded) return;
        if (await _d.Settings.FetchAsync() is { } fresh) ApplyAccountSettings(fresh, true);
        else _settingsFetchedAt = _d.Now();                                  // свод упал — остаёмся: это фон, не аврал, следующая сверка позже
    }
    private StationActivity StationActivityNow() =>
        StationSets.Activity(_ui.Presets, _ui.StationSets, KitchenLocationNow(), _d.LocalNow());

    private string? KitchenLocationNow()
    {
        // A locked preset's location wins, then the location filter, then the only location when
        // exactly one exists. A locked preset with no location falls through to the next choice.
        string? pinned = _ui.LockedPresetId is { } id ? _ui.Presets.FirstOrDefault(p => p.Id == id)?.LocationId : null;
        if (pinned is null && (pinned = _ui.LocationFilter ?? (_ui.Locations.Count == 1 ? _ui.Locations[0].Id : null)) is null)
            return null;                                             // шире одного — горизонта нет
        return pinned;
    }

    /// <summary>
    /// Within the given location only the set whose id matches becomes active. A null setId turns
    /// every set there off, and other locations are left as they are.
    /// </summary>
    internal static IReadOnlyList<KdsStationSet> WithActiveSet(IReadOnlyList<KdsStationSet> sets,
        string? locationId, string? setId) =>
        sets.Select(s => s.LocationId == locationId ? s with { Active = setId is not null && s.Id == setId } : s).ToList();

    private KdsSetSwitch? SetSwitchNow(StationActivity activity)
    {
        if (_d.WriteLocationCanon is null || _ui.StationMode) return null;
        string? loc = KitchenLocationNow();
        if (loc is not { Length: > 0 }) return null;                           // набор пишется в привязанный к ячейке горизонт
        List<KdsStationSet> sets = _ui.StationSets.Where(s => s.LocationId == loc).ToList();
        if (sets.Count == 0) return null;                                     // в горизонте нет набора — выбора нет
        List<string> offNow = _ui.Presets.Where(p => activity.Off.ContainsKey(p.Id)).Select(p => p.Name).ToList();
        // ActiveId is the first active set's id, and Busy mirrors `_setSwitchBusy`.
        return new KdsSetSwitch(loc, sets, sets.FirstOrDefault(s => s.Active)?.Id, offNow, _setSwitchBusy);
    }

    public void SwitchStationSet(string? setId) => Launch(() => SwitchStationSetAsync(setId));

    internal async Task SwitchStationSetAsync(string? setId)
    {
        if (_ui.SetSwitch is not { Busy: false } sw || _d.WriteLocationCanon is not { } write) return;
        if (setId == sw.ActiveId) return;                                       // выбран тот же — ни сети, ни тоста
        if (setId is not null && sw.Sets.All(s => s.Id != setId)) return;        // чужой набор отвергнут ещё до записи
        string loc = sw.LocationId;
        // The membership check above guarantees First finds a match.
        string? name = setId is null ? null : sw.Sets.First(s => s.Id == setId).Name;
        // The override is stored before any await, so settings applied during the write keep this
        // choice.
        _setOverride = (loc, setId);
        _setSwitchBusy = true;
        Set(_ui with { StationSets = WithActiveSet(_ui.StationSets, loc, setId) });
        Rebuild();                                                              // табло встает сразу — ответ канона придет следом
        LocationCanonOutcome outcome;
        try
        {
            (KdsSettingsFile, System.Text.Json.Nodes.JsonObject?)? doc = await _d.Settings.FetchRootAsync();
            System.Text.Json.Nodes.JsonObject? patch = KdsStationSetSwitch.Patch(doc?.Item2?["stationSets"], loc, setId);
            // A null patch counts as Unavailable and nothing is written. Each attempt gets a new
            // operation id.
            outcome = patch is null ? LocationCanonOutcome.Unavailable
                : (await write("kds-settings", loc, patch, LocationCanonClient.NewOperationId())).Outcome;
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("kds", $"смена набора станций: {ex.Message}");
            outcome = LocationCanonOutcome.Unavailable;
        }
        // Busy is cleared before the outcome is checked, on both success and failure.
        _setSwitchBusy = false;
        if (outcome != LocationCanonOutcome.Ok)
        {
            _setOverride = null;
            // Restores the set that was active before the switch and shows a Forbidden-specific or
            // a generic failure toast.
            Set(_ui with { StationSets = WithActiveSet(_ui.StationSets, loc, sw.ActiveId) });
            Rebuild();
            ShowToast(outcome == LocationCanonOutcome.Forbidden ? _d.Texts.StationSetForbidden : _d.Texts.StationSetFailed);
            return;
        }
        ShowToast(name is null ? _d.Texts.StationSetOff : _d.Texts.StationSetOn(name));
        try
        {
            KdsSettingsFile? fresh = await _d.Settings.FetchAsync();
            // The override is cleared whether or not the reread works. A null result leaves the
            // chosen set in `_ui` as it was shown.
            _setOverride = null;
            if (fresh is not null) ApplyAccountSettings(fresh, true);
        }
        catch (Exception ex)
        {
            _setOverride = null;
            _d.Log?.Warn("kds", $"перечитка kds-settings после смены набора: {ex.Message}");
        }
        Rebuild();
    }

    // ---- данные ----
    /// <summary>Ручное обновление и обновление после записи.</summary>
    public void RefreshOrders()
    {
        // In station mode refreshing goes through StationTick instead of LoadOrdersAsync.
        if (_ui.StationMode) { StationTick(); return; }
        Launch(LoadOrdersAsync);
    }

    /// <summary>Экран скрыт: при возврате доска обновит заказы.</summary>
    public void OnScreenHidden() => _screenHidden = true;

    /// <summary>Вернулись на экран после скрытия — заказы обновляются, если живые работы запущены.</summary>
    public void OnScreenVisible()
    {
        bool wasHidden = _screenHidden;
        _screenHidden = false;
        // Reloads only on a hidden-to-visible change and only while live jobs run.
        if (wasHidden && _live is not null) RefreshOrders();
    }

    /// <summary>Кнопка «Повторить» на экране ошибки.</summary>
    public void RetryLoad()
    {
        if (_ui.StationMode) { StationTick(); return; }
        // Shows loading and clears the error before reloading. Station mode skips this reset.
        Set(_ui with { Loading = true, Error = null });
        RefreshOrders();
    }
}
