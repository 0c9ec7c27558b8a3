using System.Text.Json.Nodes;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Core.Staff;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Sync;

namespace ValnoRen.Board;

/// <summary>Экран KDS: загрузка заказов (облако или лента моста LAN), опрос, коалессинг WS-событий,
/// детали заказов и карточки блюд.</summary>
public sealed partial class KdsBoard
{
    internal async Task LoadOrdersAsync()
    {
        // This is stamped before any await, so the poller's elapsed-time check counts from the
        // start of a load, not from its end.
        _ordersAttemptAt = _d.Now();
        // Первый кадр без облака — сохранённый офлайн-снимок рендерится сразу, ожидание сервера — в фоне.
        // Без снимка — как ниже.
        if (_orders.Count == 0)
        {
            if (_ui.Locations.Count == 0)
                try
                {
                    var peek = await _d.Locations.PeekUserLocationsAsync();
                    if (peek is { Count: > 0 })
                        Set(_ui with { Locations = peek });
                }
                catch (Exception) { /* кэша нет — как раньше */ }
            try
            {
                var cached = await _d.Orders.PeekOrdersAgedAsync();
                if (cached is { } agedPeek)
                {
                    _orders = agedPeek.Orders;
                    // Штамп снимка: «открыто N … назад» корректно с холодного старта — даже без сети.
                    if (_ui.LastSyncAt is null && agedPeek.FetchedAtMs > 0)
                        Set(_ui with { LastSyncAt = agedPeek.FetchedAtMs });
                    EnsureDetails();
                    PublishUnconfirmed();
                    Rebuild();
                }
            }
            catch (Exception) { /* кэша нет — как раньше */ }
        }

        IReadOnlyList<LocationInfo> locs;
        bool locsFresh = false;
        try
        {
            locs = await _d.Locations.FetchUserLocationsAsync();
            locsFresh = true;
        }
        catch (StaffScopeUnavailableException e)
        {
            // No staff scope means an empty list. Any other failure keeps the previously known
            // locations.
            _d.Log?.Warn("kds", "fetchUserLocations (staff scope): " + e.Message);
            locs = [];
        }
        catch (Exception e)
        {
            _d.Log?.Warn("kds", "fetchUserLocations: " + e.Message);
            locs = _ui.Locations;
        }

        var locsNotice = _d.Locations.EmptyReason(locs.Count);
        // Список на плашке обновляется при смене пустоты/объёма (не каждую волну).
        var locsChanged = locsNotice != _ui.LocationsNotice || (locs.Count == 0 && _ui.Locations.Count > 0);
        // Сохранённый фильтр станции потерял локацию (удалили/перевели) — сброс на «все»: иначе
        // колонки молча пусты. Только при валидной выдаче (locsFresh): пусто сейчас бывает транзиентом;
        // при непустой выдаче — искать в ней, а не в _ui.Locations.
        var filter = _ui.LocationFilter;
        // The filter is reset only after a successful fetch, and only when the result is non-empty
        // or has an explicit empty reason.
        if (locsFresh && filter is not null
            && (locs.Count > 0 || locsNotice != StaffLocationsEmpty.None)
            && !locs.Any(l => string.Equals(l.Id, filter, StringComparison.OrdinalIgnoreCase)))
        {
            filter = null;
            _d.Prefs.SaveLocationFilter(null);
        }
        if (locsChanged || filter != _ui.LocationFilter)
        {
            Set(_ui with { Locations = locs, LocationsNotice = locsNotice, LocationFilter = filter });
            Rebuild();
        }

        // Облако молчит дольше CloudSlowMs, а мост уже докатил ленту — показать её, не ждать ответа облака.
        var fetch = _d.Orders.FetchOrdersAsync();
        if (!fetch.IsCompleted && BridgeSnapshot() is not null)
        {
            using var slow = new CancellationTokenSource();
            var slowWait = _d.Delay(TimeSpan.FromMilliseconds(_d.CloudSlowMs), slow.Token);
            // WhenAny returns the task that finished first. If it is not fetch, the cloud is slow
            // and the bridge feed is shown in the meantime. The cloud result is still awaited
            // below and replaces it.
            if (!ReferenceEquals(await Task.WhenAny(fetch, slowWait), fetch))
                ApplyBridgeFeed(locs, NoticeText(locsNotice));
            // Cancelling stops the pending delay when the cloud wins, so no timer outlives this
            // call.
            slow.Cancel();
        }
        IReadOnlyList<OrderSummary> orders;
        try { orders = await fetch; }
        catch (Exception e)
        {
            _d.Log?.Warn("kds", "fetchOrders: " + e.Message);
            _ordersLastFailed = true;
            // При провале облака — лента моста вместо ошибки.
            if (ApplyBridgeFeed(locs, NoticeText(locsNotice))) return;
            // An empty exception message falls back to the generic network text.
            Set(_ui with { Loading = false, Error = string.IsNullOrWhiteSpace(e.Message) ? _d.Texts.ErrorNetwork : e.Message });
            return;
        }
        _d.Lan?.OnNetworkAvailable(30_000);

        // This runs before _orders is replaced, so DetectNewTickets still sees the previous list.
        DetectNewTickets(orders.Where(o => IsOpenFor(o, locs)).Select(o => o.OrderId).ToHashSet());
        _orders = orders;
        _ordersLastFailed = false;
        // Облако доехало — тег и набор операций ленты моста больше не действуют.
        var wasBridge = _ui.Source == KdsFeedSource.Bridge;
        // The tag is cleared, so a later bridge feed with the same tag is not mistaken for the one
        // already shown.
        _bridgeTag = null;
        _bridgeIncluded = null;
        Set(_ui with
        {
            Loading = false, Error = NoticeText(locsNotice), Locations = locs, LocationsNotice = locsNotice,
            LastSyncAt = _d.Now(), Source = KdsFeedSource.Cloud, BridgeName = null, BridgeCloudReachable = false,
        });
        // Journal patches are reloaded when switching from the bridge source back to the cloud.
        if (wasBridge) Launch(RefreshJournalPatchesAsync);
        BindLan();

        ReconcileLock();
        EnsureDetails();
        Rebuild(); // панель может ответить раньше деталей
    }

    /// <summary>Снимок документов моста; null — мост недоступен.</summary>
    private IReadOnlyDictionary<string, LanOrderDoc>? BridgeDocsSnapshot()
    {
        // An injected BridgeDocs delegate takes precedence over the LAN client.
        try { return _d.BridgeDocs is { } docs ? docs() : _d.Lan?.OrderDocs(); }
        catch (Exception) { return null; } // Ошибки LAN не должны прорываться в UI экрана.
    }

    /// <summary>Полные документы открытых заказов из LAN-моста.</summary>
    private void ApplyBridgeDocs()
    {
        // The bridge scope counts as local when the screen is on the bridge feed or the last cloud
        // load failed.
        var localScope = _ui.Source == KdsFeedSource.Bridge || _ordersLastFailed;
        var ids = _docReader.Fresh(_orders.Where(o => IsOpenFor(o, null)).Select(o => o.OrderId), localScope);
        if (ids.Count == 0) return;
        foreach (var (id, doc) in ids)
        {
            try
            {
                // A document that fails to parse is logged and skipped. The others are still
                // applied.
                _details[id] = GarvoraJson.Deserialize<OrderFile>(doc.Data.ToJsonString());
                CanonSeen(id);
            }
            catch (Exception e)
            {
                _d.Log?.Warn("kds", $"bridge order doc {id}: {e.Message}");
            }
        }
        EnsureItemMeta();
        Rebuild();
    }

    /// <summary>Снимок ленты моста; null — доступной ленты нет.</summary>
    private LanFeedSnapshot? BridgeSnapshot()
    {
        try { return _d.BridgeFeed is { } feed ? feed() : _d.Lan?.Feed("orders-open"); }
        catch (Exception) { return null; }
    }

    private void OnLanChanged()
    {
        // Облако упало или экран уже на ленте моста: новая лента — подменить.
        if (_live is not null && (_ordersLastFailed || _ui.Source == KdsFeedSource.Bridge))
        {
            var feed = BridgeSnapshot();
            if (feed is not null && feed.Tag != _bridgeTag)
                ApplyBridgeFeed(_ui.Locations, _ui.Error);
        }
        ApplyBridgeDocs();
        Launch(RefreshJournalPatchesAsync);
    }

    /// <param name="force">Применить ленту, даже если она не свежее LastSyncAt.</param>
    private bool ApplyBridgeFeed(IReadOnlyList<LocationInfo> locs, string? notice, bool force = false)
    {
        var snap = BridgeSnapshot();
        if (snap is null) return false;
        // Хронология экрана — по моменту свежести ленты.
        var ts = snap.Meta.AsOfMs ?? snap.ReceivedAtMs;
        var bridging = _ui.Source == KdsFeedSource.Bridge;
        // When the screen is already on this exact feed, it returns true without reapplying, so
        // the caller does not fall back to an error.
        if (bridging && snap.Tag == _bridgeTag) return true; // та же лента
        // A null LastSyncAt makes the lifted comparison false, so on a cold start with no sync
        // stamp the bridge feed is always applied, even without force.
        if (!force && !bridging && ts <= _ui.LastSyncAt) return false; // облако не хуже

        IReadOnlyList<OrderSummary> orders;
        string aggregate;
        try
        {
            // On a parse failure this returns false, so a failing cloud load still shows its
            // error.
            aggregate = LanFeedFallback.Aggregate(snap.Orders);
            orders = OrdersRepository.ParseAggregate(aggregate);
        }
        catch (Exception e)
        {
            _d.Log?.Warn("kds", $"bridge feed: {e.Message}");
            return false;
        }
        DetectNewTickets(orders.Where(o => IsOpenFor(o, locs)).Select(o => o.OrderId).ToHashSet());
        _orders = orders;
        _bridgeTag = snap.Tag;
        _bridgeIncluded = snap.Meta.IncludedOperationIds;
        Set(_ui with
        {
            Loading = false, Error = notice, LastSyncAt = ts, Source = KdsFeedSource.Bridge,
            BridgeName = string.IsNullOrWhiteSpace(snap.Meta.Name) ? snap.FromNode : snap.Meta.Name,
            BridgeCloudReachable = snap.Meta.CloudReachable,
        });
        ReconcileLock();
        EnsureDetails();
        ApplyBridgeDocs();
        Launch(RefreshJournalPatchesAsync);
        Rebuild();
        // Режим станции: агрегат ленты сохраняется в снимок станции.
        if (_ui.StationMode)
        {
            var mirror = _d.StationSnapshot;
            if (mirror is not null)
            {
                // The snapshot is saved without an ETag, and the remembered one is cleared to
                // match.
                _stationFeedEtag = null;
                Launch(() => mirror.SaveAsync(null, aggregate));
            }
        }
        return true;
    }

    /// <summary>«Опрос живёт» = сокет открыт И последняя загрузка не провалилась.</summary>
    private bool PollLive => SocketState == WsState.Open && !_ordersLastFailed;

    /// <summary>Адаптивный короткий опрос: пауза и вызов LoadOrdersAsync по PollDue.</summary>
    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            using (var nap = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The nap token is published so that other code can cancel it and wake the poller
                // early. Cancelling only the nap is swallowed, while outer cancellation ends the
                // loop.
                _pollNap = nap;
                try { await _d.Delay(TimeSpan.FromMilliseconds(LineFlags.PollDelayMs(PollLive, _d.Now() - _ordersAttemptAt)), nap.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                // This clears only the token that this iteration published.
                if (ReferenceEquals(_pollNap, nap)) _pollNap = null;
            }
            if (ct.IsCancellationRequested) return;
            // PollDue is checked again after the nap because any LoadOrdersAsync, including one
            // from the WS coalescer, restamps _ordersAttemptAt. A poll that wakes right after such
            // a load skips its own.
            if (LineFlags.PollDue(PollLive, _d.Now() - _ordersAttemptAt))
                await LoadOrdersAsync();
            // These run on every iteration, whether or not orders were reloaded.
            LoadMenuIndex();
            LoadAccountSettings();
        }
    }

    /// <summary>Коалессер WS-событий: пачка событий за WsCoalesceMs — одна загрузка заказов и дочитка
    /// деталей заказов из событий; затем хвостовая загрузка через WsTrailingReadMs.</summary>
    private async Task WsCoalescerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (!_wsSignal)
            {
                _wsWake = new TaskCompletionSource<bool>();
                // A false result from the wake source ends the coalescer.
                if (!await _wsWake.Task) return;
            }
            // Cancelling ct makes this delay throw, which ends the loop.
            await _d.Delay(TimeSpan.FromMilliseconds(WsCoalesceMs), ct);
            // The flag is cleared only after the coalesce delay, so events that arrive during the
            // delay fold into this load. Events that arrive during the load set it again and cause
            // one more round.
            _wsSignal = false;
            await LoadOrdersAsync();
            await RefreshDirtyDetailsAsync();
            // Each batch restarts the trailing read, so only the last batch in a burst issues one.
            _wsTrailing?.Cancel(); // свежее событие — прежний хвост не нужен
            var trailing = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _wsTrailing = trailing;
            Launch(async () =>
            {
                await _d.Delay(TimeSpan.FromMilliseconds(WsTrailingReadMs), trailing.Token);
                if (!trailing.IsCancellationRequested) await LoadOrdersAsync();
            });
        }
    }

    /// <summary>Дочитывание деталей заказов, отмеченных WS-событиями: только открытые на экране.</summary>
    private async Task RefreshDirtyDetailsAsync()
    {
        // The set is copied and cleared before any await, so ids marked during these fetches stay
        // for the next round instead of being lost.
        var dirty = _wsDirtyOrderIds.ToList();
        _wsDirtyOrderIds.Clear();
        foreach (var orderId in dirty)
        {
            // Only orders whose details are held, meaning open on the screen, are refetched.
            if (!_details.ContainsKey(orderId)) continue; // не открыт на экране
            var summary = _orders.FirstOrDefault(o => o.OrderId == orderId);
            if (summary is null) continue;
            try
            {
                _details[orderId] = await _d.Orders.FetchOrderDetailsAsync(DomainFor(summary.LocationId), orderId);
                CanonSeen(orderId);
                Rebuild();
            }
            catch (Exception e)
            {
                _d.Log?.Warn("kds", $"fetchOrderDetails {orderId} (ws): {e.Message}");
            }
        }
    }

    /// <summary>Детали (позиции) открытых заказов: сначала кеш, затем облако.</summary>
    private void EnsureDetails()
    {
        var expoMode = _ui.Mode == KdsMode.Expo;
        var open = _orders.Where(o => IsOpenFor(o, null) || (expoMode && ExpoLogic.NeedsExpoDetail(o)))
            .ToList();
        var openIds = open.Select(o => o.OrderId).ToHashSet();
        // Details of orders that are no longer open are dropped. ToList lets the dictionary be
        // modified during the loop.
        foreach (var id in _details.Keys.Where(k => !openIds.Contains(k)).ToList()) _details.Remove(id);
        foreach (var o in open)
        {
            _details.TryGetValue(o.OrderId, out var existing);
            // Дочитка: нет детали — грузим; есть — но updatedAt заказа новее кешированной детали.
            var newer = existing is not null
                && o.UpdatedAt?.Length > 0 && existing.UpdatedAt?.Length > 0
                && string.CompareOrdinal(o.UpdatedAt, existing.UpdatedAt) > 0;
            if (existing is null || newer)
            {
                // Add returns false while a fetch for this id is in flight, so repeated Rebuild
                // passes start at most one fetch per order. The finally block frees the id.
                if (_detailFetching.Add(o.OrderId))
                {
                    var domain = DomainFor(o.LocationId);
                    var orderId = o.OrderId;
                    Launch(async () =>
                    {
                        try
                        {
                            // Первый кадр — из кеша, не дожидаясь облака.
                            if (existing is null)
                                try
                                {
                                    if (await _d.Orders.PeekOrderDetailsAsync(domain, orderId) is { } quick
                                        && !_details.ContainsKey(orderId))
                                    {
                                        _details[orderId] = quick;
                                        EnsureItemMeta();
                                        Rebuild();
                                    }
                                }
                                catch (Exception) { /* кеша нет — обычный путь */ }
                            try
                            {
                                _details[orderId] = await _d.Orders.FetchOrderDetailsAsync(domain, orderId);
                                CanonSeen(orderId);
                                EnsureItemMeta();
                                Rebuild();
                            }
                            catch (Exception e)
                            {
                                _d.Log?.Warn("kds", $"fetchOrderDetails {orderId}: {e.Message}");
                            }
                        }
                        finally { _detailFetching.Remove(orderId); }
                    });
                }
            }
        }
    }

    /// <summary>Датасет кухни: перезапрос не чаще KitchenCardsTtlMs. В режиме станции не нужен.</summary>
    private void EnsureKitchenProducts()
    {
        // The timestamp is set only on success, so a failed fetch is retried on the next call.
        if (_ui.StationMode || _kitchenProductsLoading
            || _d.Now() - _kitchenProductsAt < KitchenCardsTtlMs) return;
        _kitchenProductsLoading = true;
        Launch(async () =>
        {
            try
            {
                var products = await _d.Menu.FetchKitchenProductsAsync();
                _kitchenProductsAt = _d.Now();
                // An empty result replaces the list only when the current list is non-empty. For
                // example, 0 new and 0 current items skips the rebuild, while 0 new and 5 current
                // items clears the list.
                if (products.Count != _kitchenProducts.Count || products.Count > 0)
                {
                    _kitchenProducts = products;
                    Rebuild();
                }
            }
            finally { _kitchenProductsLoading = false; }
        });
    }

    /// <summary>Карточка блюда: на станции — из кеша станции, иначе — собранная из метаданных позиции
    /// и датасета кухни.</summary>
    private KitchenCard? KitchenCardOf(string itemId)
    {
        if (_ui.StationMode)
        {
            if (!_stationCards.TryGetValue(itemId, out var e)) return null;
            return e.Card;
        }
        if (!_itemMeta.TryGetValue(itemId, out var m) || m.Source is not { } meta) return null;
        // Built cards are reused only while both the meta object and the products list are the
        // same instances. Each fetch assigns a new products list, which invalidates every cached
        // card.
        if (_builtCards.TryGetValue(itemId, out var b)
            && ReferenceEquals(b.Source, meta) && ReferenceEquals(b.Products, _kitchenProducts)) return b.Card;
        var card = KitchenCards.BuildCard(itemId, meta, _kitchenProducts);
        _builtCards[itemId] = (meta, _kitchenProducts, card);
        return card;
    }

    /// <summary>Карточки ещё нет, но она грузится.</summary>
    private bool ServingLoading(string itemId, KitchenCard? card)
        => card is null && (_metaFetching.Contains(itemId) || (_ui.StationMode && !_stationCards.ContainsKey(itemId)));

    /// <summary>Открывает плашку блюда; отсутствующая карточка догружается.</summary>
    public void OpenServing(TicketItem item)
    {
        var card = KitchenCardOf(item.ItemId);
        // Metas are fetched only outside station mode, and only for items that are neither known
        // nor already in flight.
        if (card is null && !_ui.StationMode && !_itemMeta.ContainsKey(item.ItemId)
            && !_metaFetching.Contains(item.ItemId))
            FetchItemMetas([item.ItemId]);
        Set(_ui with
        {
            Serving = new KdsServingView(item.ItemId, item.Name, item.Quantity, card,
                ServingLoading(item.ItemId, card))
        });
        // Станция: дочитать карточку сразу, не дожидаясь TTL.
        if (card is null && _ui.StationMode && _d.StationFeed is { } sf)
            Launch(async () =>
            {
                await StationCloudCardsAsync(sf, force: [item.ItemId]);
                RefreshServing();
            });
    }

    public void CloseServing() => Set(_ui with { Serving = null });

    /// <summary>Обновляет открытую плашку, если карточка или признак загрузки изменились.</summary>
    private void RefreshServing()
    {
        if (_ui.Serving is not { } s) return;
        var card = KitchenCardOf(s.ItemId);
        var loading = ServingLoading(s.ItemId, card);
        if (!Equals(card, s.Card) || loading != s.Loading)
            Set(_ui with { Serving = s with { Card = card, Loading = loading } });
    }

    /// <summary>Дочитывание карточек блюд станции: позиции открытых заказов и составы комбо, не старше
    /// KitchenCardsTtlMs, до 50 за раз, с ревалидацией по ETag. force — читать независимо от TTL.</summary>
    private async Task StationCloudCardsAsync(IKdsStationFeed feed, IReadOnlyCollection<string>? force = null)
    {
        var now = _d.Now();
        force ??= [];
        var onBoard = _details.Values.SelectMany(d => d.Items)
            .Select(i => i.ItemId)
            .Concat(_itemMeta.Values.SelectMany(m => m.ComboItems).Select(c => c.ItemId))
            .ToList();
        // Forced ids come first, so Take(50) can never drop them in favour of board items.
        var need = force.Concat(onBoard).Distinct()
            .Where(id => force.Contains(id) || !_stationCards.TryGetValue(id, out var c)
                         || now - c.At >= KitchenCardsTtlMs)
            .Take(50).ToList();
        if (need.Count == 0) return;
        IReadOnlyDictionary<string, KdsStationDoc> r;
        try
        {
            // An empty ETag asks for a full read.
            r = await feed.ReadItemsAsync(need.ToDictionary(id => id, id =>
                _stationCards.TryGetValue(id, out var c) ? c.Etag : "", StringComparer.Ordinal));
        }
        catch (KdsStationFeedException e)
        {
            // A feed error leaves the cache untouched until the next attempt.
            _d.Log?.Info("kds", $"карточки блюд станции: {e.Status} {e.Code}");
            return;
        }
        var changed = false;
        foreach (var (id, d) in r)
        {
            // NotModified only extends the entry's age when a cached entry exists.
            if (d.NotModified && _stationCards.TryGetValue(id, out var old))
                _stationCards[id] = old with { At = now }; // карточка цела
            else if (d.Data is { } data)
            {
                _stationCards[id] = (KitchenCards.ParseCard(data as JsonObject), d.Etag ?? "", now);
                changed = true;
            }
            else if (d.Error is "not_found" or "bad_id")
            {
                // A missing card is remembered as null until the TTL expires, so it is not
                // re-requested on every pass.
                _stationCards[id] = (null, "", now); // карточки нет — запомнить до TTL
                changed = true;
            }
        }
        // Кеш держит только карточки блюд на экране и открытой плашки.
        var keep = new HashSet<string>(onBoard, StringComparer.Ordinal);
        if (_ui.Serving is { } sv) keep.Add(sv.ItemId);
        // OpenServing sets Serving before it forces a read, so the forced item survives this
        // pruning. Forced ids that are neither on the board nor in the open plate are dropped.
        foreach (var stale in _stationCards.Keys.Where(k => !keep.Contains(k)).ToList()) _stationCards.Remove(stale);
        if (changed) Rebuild();
    }
}
