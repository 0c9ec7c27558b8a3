using System.Text.Json.Nodes;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Core.Support;
using Garvora.Sync;

namespace ValnoRen.Board;

/// <summary>
///     Board: the kitchen orders monitor. The open-orders feed comes from the cloud, or from a LAN Bridge when the
///     cloud is slow or unreachable; order details are read per order.
/// </summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    /// <summary>
    ///     Loads locations and the open-orders feed. With no orders in memory, cached locations and the cached feed are
    ///     shown first. While the cloud request is slower than the configured limit and a Bridge snapshot exists, the
    ///     Bridge feed is shown meanwhile; if the cloud request fails, the Bridge feed is used, otherwise the error is shown.
    /// </summary>
    internal async Task LoadOrdersAsync()
    {
        _ordersAttemptAt = _d.Now();
        // The cached display is used only on a cold start, while nothing is in memory, so cached
        // data never overwrites live orders.
        if (_orders.Count == 0)
        {
            if (_ui.Locations.Count == 0)
            {
                try
                {
                    var peek = await _d.Locations.PeekUserLocationsAsync();
                    if (peek is { Count: > 0 }) Set(_ui with { Locations = peek });
                }
                catch (Exception)
                {
                    // none
                }
            }

            try
            {
                var aged = await _d.Orders.PeekOrdersAgedAsync();
                if (aged is { } cached)
                {
                    _orders = cached.orders;
                    // The cached save time is shown as the last sync only if no sync time is set
                    // yet and the saved time is positive.
                    if (_ui.LastSyncAt == null && cached.savedAt > 0) Set(_ui with { LastSyncAt = cached.savedAt });
                    EnsureDetails();
                    PublishUnconfirmed();
                    Rebuild();
                }
            }
            catch (Exception)
            {
                // none
            }
        }

        IReadOnlyList<LocationInfo> locs;
        var locsFresh = false;
        try
        {
            locs = await _d.Locations.FetchUserLocationsAsync();
            locsFresh = true;
        }
        catch (StaffScopeUnavailableException ex)
        {
            _d.Log?.Warn("kds", "fetchUserLocations (staff scope): " + ex.Message);
            // A missing staff scope means no locations at all, whereas any other error keeps the
            // locations already shown.
            locs = Array.Empty<LocationInfo>();
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("kds", "fetchUserLocations: " + ex.Message);
            locs = _ui.Locations;
        }

        var locsNotice = _d.Locations.EmptyReason(locs.Count);
        // A list that was shown and is now empty counts as a change even when the notice stays the
        // same.
        var locsChanged = locsNotice != _ui.LocationsNotice || locs.Count == 0 && _ui.Locations.Count > 0;
        var filter = _ui.LocationFilter;
        // The saved filter is dropped only when fresh locations were loaded and either exist or
        // have a known empty reason, and none matches the filter (ignoring case). Cached or failed
        // lists never clear it.
        if (locsFresh && filter != null && (locs.Count > 0 || locsNotice != StaffLocationsEmpty.None) &&
            !locs.Any(l => string.Equals(l.Id, filter, StringComparison.OrdinalIgnoreCase)))
        {
            filter = null;
            _d.Prefs.SaveLocationFilter(null);
        }

        if (locsChanged || filter != _ui.LocationFilter)
        {
            Set(_ui with { Locations = locs, LocationsNotice = locsNotice, LocationFilter = filter });
            Rebuild();
        }

        var fetchTask = _d.Orders.FetchOrdersAsync();
        // The cloud request is already running; the Bridge feed is shown meanwhile only if the
        // cloud has not answered within CloudSlowMs and a Bridge snapshot exists. The cloud result
        // still replaces it below once it arrives.
        if (!fetchTask.IsCompleted && BridgeSnapshot() is not null)
        {
            using var slow = new CancellationTokenSource();
            var timeout = _d.Delay(TimeSpan.FromMilliseconds(_d.CloudSlowMs), slow.Token);
            if (await Task.WhenAny(fetchTask, timeout) != fetchTask)
                ApplyBridgeFeed(locs, NoticeText(locsNotice));
            // Cancels the timer when the cloud answered first, so the delay does not linger after
            // the race.
            slow.Cancel();
        }

        IReadOnlyList<OrderSummary> calendar;
        try
        {
            calendar = await fetchTask;
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("kds", "fetchOrders: " + ex.Message);
            _ordersLastFailed = true;
            // A cloud failure falls back to the Bridge feed; the error is shown only when no
            // usable Bridge snapshot exists or it cannot be parsed.
            if (ApplyBridgeFeed(locs, NoticeText(locsNotice))) return;
            Set(_ui with
            {
                Loading = false, Error = string.IsNullOrWhiteSpace(ex.Message) ? _d.Texts.ErrorNetwork : ex.Message
            });
            return;
        }

        _d.Lan?.OnNetworkAvailable(30000);
        // The open set is computed before _orders is replaced, so DetectNewTickets can compare it
        // with the previous orders.
        var included = calendar.Where(o => IsOpenFor(o, locs)).Select(o => o.OrderId).ToHashSet();
        DetectNewTickets(included);
        _orders = calendar;
        _ordersLastFailed = false;
        var wasBridge = _ui.Source == KdsFeedSource.Bridge;
        _bridgeTag = null;
        _bridgeIncluded = null;
        Set(_ui with
        {
            Loading = false, Error = NoticeText(locsNotice), Locations = locs, LocationsNotice = locsNotice,
            LastSyncAt = _d.Now(), Source = KdsFeedSource.Cloud, BridgeName = null, BridgeCloudReachable = false
        });
        // Leaving Bridge mode refreshes the journal patches.
        if (wasBridge) Launch(RefreshJournalPatchesAsync);
        BindLan();
        ReconcileLock();
        EnsureDetails();
        Rebuild();
    }

    /// <summary>Bridge order docs via the deps hook; by default from the LAN.</summary>
    private IReadOnlyDictionary<string, LanOrderDoc>? BridgeDocsSnapshot()
    {
        try
        {
            return _d.BridgeDocs is { } b ? b() : _d.Lan?.OrderDocs();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    ///     Applies fresh Bridge order docs <c>/orders/{id}</c> to the details of open orders.
    /// </summary>
    private void ApplyBridgeDocs()
    {
        // Bridge docs also count as a source when the last cloud pull failed, not only in Bridge
        // mode.
        var fromBridge = _ui.Source == KdsFeedSource.Bridge || _ordersLastFailed;
        var firsthand = _docReader.Fresh(_orders.Where(o => IsOpenFor(o)).Select(o => o.OrderId), fromBridge);
        if (firsthand.Count == 0) return;
        foreach (var (id, lanDoc) in firsthand)
            try
            {
                // A doc that fails to parse is logged and skipped; the other docs still apply.
                _details[id] = GarvoraJson.Deserialize<OrderFile>(lanDoc.Data.ToJsonString());
                CanonSeen(id);
            }
            catch (Exception ex)
            {
                _d.Log?.Warn("kds", "bridge order doc " + id + ": " + ex.Message);
            }

        EnsureItemMeta();
        Rebuild();
    }

    /// <summary>Snapshot of <c>orders-open</c> via the deps hook; by default from the LAN.</summary>
    private LanFeedSnapshot? BridgeSnapshot()
    {
        try
        {
            return _d.BridgeFeed is { } b ? b() : _d.Lan?.Feed("orders-open");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>LAN change: applies a new <c>orders-open</c> snapshot and the order docs.</summary>
    private void OnLanChanged()
    {
        // A new feed snapshot is applied only while live and on the Bridge or after a cloud
        // failure, and only if its tag differs; docs and journal patches are refreshed on every
        // LAN change.
        if (_live != null)
            if (_ordersLastFailed || _ui.Source == KdsFeedSource.Bridge)
            {
                var snap = BridgeSnapshot();
                if (snap is not null && snap.Tag != _bridgeTag) ApplyBridgeFeed(_ui.Locations, _ui.Error);
            }

        ApplyBridgeDocs();
        Launch(RefreshJournalPatchesAsync);
    }

    /// <summary>
    ///     Takes the order calendar from the Bridge snapshot. <paramref name="force" /> applies it even when it is not
    ///     newer than the last sync.
    /// </summary>
    private bool ApplyBridgeFeed(IReadOnlyList<LocationInfo> locs, string? notice, bool force = false)
    {
        var snap = BridgeSnapshot();
        if (snap is null) return false;
        // The snapshot's own as-of time is preferred; the time it arrived is used only when the
        // snapshot does not carry one.
        var cand = snap.Meta.AsOfMs ?? snap.ReceivedAtMs;
        var wasBridge = _ui.Source == KdsFeedSource.Bridge;
        // The same snapshot tag is already on screen, so nothing is reapplied, yet it still counts
        // as applied.
        if (wasBridge && snap.Tag == _bridgeTag) return true;
        // Outside Bridge mode an older Bridge snapshot never replaces a newer cloud sync unless
        // forced. Example: LastSyncAt 5000 and snapshot as-of 4000 returns false. With no sync yet
        // the comparison against null is false, so the snapshot is applied.
        if (!force && !wasBridge && cand <= _ui.LastSyncAt) return false;
        string aggregate;
        IReadOnlyList<OrderSummary> calendar;
        try
        {
            aggregate = LanFeedFallback.Aggregate(snap.Orders);
            calendar = OrdersRepository.ParseAggregate(aggregate);
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("kds", "bridge feed: " + ex.Message);
            return false;
        }

        var included = calendar.Where(o => IsOpenFor(o, locs)).Select(o => o.OrderId).ToHashSet();
        DetectNewTickets(included);
        _orders = calendar;
        _bridgeTag = snap.Tag;
        _bridgeIncluded = snap.Meta.IncludedOperationIds;
        Set(_ui with
        {
            Loading = false, Error = notice, LastSyncAt = cand, Source = KdsFeedSource.Bridge,
            BridgeName = string.IsNullOrWhiteSpace(snap.Meta.Name) ? snap.FromNode : snap.Meta.Name,
            BridgeCloudReachable = snap.Meta.CloudReachable
        });
        ReconcileLock();
        EnsureDetails();
        ApplyBridgeDocs();
        Launch(RefreshJournalPatchesAsync);
        Rebuild();
        if (!_ui.StationMode) return true;
        var station = _d.StationSnapshot;
        if (station is null) return true;
        // Saving with a null etag stores the Bridge aggregate as the station's feed under the new
        // source.
        _stationFeedEtag = null; // new source — the old etag no longer applies to the new feed
        Launch(() => station.SaveAsync(null, aggregate));
        return true;
    }

    /// <summary>Cloud is live: the socket is open and the last orders pull did not fail.</summary>
    private bool PollLive => SocketState == WsState.Open && !_ordersLastFailed;

    /// <summary>
    ///     Loop: after a nap paced by <see cref="LineFlags" />, reloads the orders when due, then the menu index and the
    ///     account settings.
    /// </summary>
    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // the nap can be cut short from outside through _pollNap; its own CTS, linked to the outer cancellation.
            using (var nap = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                _pollNap = nap;
                try
                {
                    await _d.Delay(
                        TimeSpan.FromMilliseconds(LineFlags.PollDelayMs(PollLive, _d.Now() - _ordersAttemptAt)), nap.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                }

                // Clears the handle only if it still points to this nap, so a handle set meanwhile
                // is kept.
                if (ReferenceEquals(_pollNap, nap)) _pollNap = null;
            }

            if (ct.IsCancellationRequested) return;
            if (LineFlags.PollDue(PollLive, _d.Now() - _ordersAttemptAt)) await LoadOrdersAsync();
            LoadMenuIndex();
            LoadAccountSettings();
        }
    }

    /// <summary>
    ///     Coalesces ws notifications: wakes on a signal, waits <see cref="WsCoalesceMs" />, reloads the feed once and
    ///     refreshes the changed orders' details.
    /// </summary>
    private async Task WsCoalescerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (!_wsSignal)
            {
                // A fresh wake source per wait. A false result ends the coalescer.
                _wsWake = new TaskCompletionSource<bool>();
                if (!await _wsWake.Task) return;
            }

            await _d.Delay(TimeSpan.FromMilliseconds(WsCoalesceMs), ct);
            // The signal is cleared after the coalescing delay, so notices arriving during it join
            // this one reload.
            _wsSignal = false;
            await LoadOrdersAsync();
            await RefreshDirtyDetailsAsync();
            // one trailing read after WsTrailingReadMs
            _wsTrailing?.Cancel();
            var trailing = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _wsTrailing = trailing;
            Launch(async () =>
            {
                await _d.Delay(TimeSpan.FromMilliseconds(WsTrailingReadMs), trailing.Token);
                // The delay may finish just as cancellation arrives; the check stops a stale
                // reload.
                if (!trailing.IsCancellationRequested) await LoadOrdersAsync();
            });
        }
    }

    private async Task RefreshDirtyDetailsAsync()
    {
        // Ids are copied and cleared before the awaits, so ids marked during the fetches wait for
        // the next round.
        var ids = _wsDirtyOrderIds.ToList();
        _wsDirtyOrderIds.Clear();
        foreach (var orderId in ids)
            if (_details.ContainsKey(orderId))
            {
                var summary = _orders.FirstOrDefault(o => o.OrderId == orderId);
                if (summary is null) continue;
                try
                {
                    _details[orderId] = await _d.Orders.FetchOrderDetailsAsync(DomainFor(summary.LocationId), orderId);
                    CanonSeen(orderId);
                    Rebuild();
                }
                catch (Exception ex)
                {
                    _d.Log?.Warn("kds", "fetchOrderDetails " + orderId + " (ws): " + ex.Message);
                }
            }
    }

    /// <summary>Details of open orders: the cached card first, then the order request.</summary>
    private void EnsureDetails()
    {
        var expoMode = _ui.Mode == KdsMode.Expo;
        // In Expo mode, orders that need an expo detail keep their details even when they are not
        // open.
        var open = _orders.Where(o => IsOpenFor(o) || (expoMode && ExpoLogic.NeedsExpoDetail(o))).ToList();
        var openIds = open.Select(o => o.OrderId).ToHashSet();
        // Details of orders no longer shown are dropped.
        foreach (var stale in _details.Keys.Where(k => !openIds.Contains(k)).ToList()) _details.Remove(stale);
        foreach (var summary in open)
        {
            _details.TryGetValue(summary.OrderId, out var existing);
            var sumStamp = summary.UpdatedAt ?? "";
            var detailStamp = existing?.UpdatedAt ?? "";
            // Stamps are compared as ordinal strings. An empty stamp on either side never counts
            // as newer, so such details are not fetched again.
            var newer = existing != null && sumStamp.Length > 0 && detailStamp.Length > 0 &&
                        string.CompareOrdinal(sumStamp, detailStamp) > 0;
            if (existing != null && !newer) continue;
            // At most one fetch per order runs at a time; the id is removed in finally even when
            // the fetch fails.
            if (_detailFetching.Contains(summary.OrderId)) continue;
            _detailFetching.Add(summary.OrderId);
            var domain = DomainFor(summary.LocationId);
            var orderId = summary.OrderId;
            Launch(async () =>
            {
                try
                {
                    if (existing == null)
                        // a cached card may already be on disk — show it at once
                        try
                        {
                            var cached = await _d.Orders.PeekOrderDetailsAsync(domain, orderId);
                            // The server answer may have arrived first; a cached card never
                            // overwrites it.
                            if (cached is not null && !_details.ContainsKey(orderId))
                            {
                                _details[orderId] = cached;
                                EnsureItemMeta();
                                Rebuild();
                            }
                        }
                        catch (Exception)
                        {
                            // none
                        }

                    // then always fetch the current card from the server
                    try
                    {
                        _details[orderId] = await _d.Orders.FetchOrderDetailsAsync(domain, orderId);
                        CanonSeen(orderId);
                        EnsureItemMeta();
                        Rebuild();
                    }
                    catch (Exception ex)
                    {
                        _d.Log?.Warn("kds", "fetchOrderDetails " + orderId + ": " + ex.Message);
                    }
                }
                finally
                {
                    _detailFetching.Remove(orderId);
                }
            });
        }
    }

    /// <summary>Kitchen products outside station mode, loaded at most once per <see cref="KitchenCardsTtlMs"/>.</summary>
    private void EnsureKitchenProducts()
    {
        if (_ui.StationMode || _kitchenProductsLoading) return;
        // A failed fetch leaves the time unchanged, so the next call tries again at once.
        if (_d.Now() - _kitchenProductsAt < KitchenCardsTtlMs) return;
        _kitchenProductsLoading = true;
        Launch(async () =>
        {
            try
            {
                var products = await _d.Menu.FetchKitchenProductsAsync();
                _kitchenProductsAt = _d.Now();
                // An empty result replaces the list only when the current one is not empty as
                // well, so an empty result twice in a row does not rebuild.
                if (products.Count != _kitchenProducts.Count || products.Count > 0)
                {
                    _kitchenProducts = products;
                    Rebuild();
                }
            }
            finally
            {
                _kitchenProductsLoading = false;
            }
        });
    }

    /// <summary>
    ///     Kitchen card of a line. Outside station mode it is built from the item meta source and the kitchen products
    ///     and reused until either changes. Station: from <see cref="_stationCards" />.
    /// </summary>
    private KitchenCard? KitchenCardOf(string itemId)
    {
        if (_ui.StationMode)
            return _stationCards.TryGetValue(itemId, out var sc) ? sc.Card : null;
        if (!_itemMeta.TryGetValue(itemId, out var meta) || meta.Source is not { } src) return null;
        // The card is reused only while both the meta source and the product list are the same
        // instances; any replacement rebuilds it.
        if (_builtCards.TryGetValue(itemId, out var built) && ReferenceEquals(built.Source, src) &&
            ReferenceEquals(built.Products, _kitchenProducts))
            return built.Card;
        var card = KitchenCards.BuildCard(itemId, src, _kitchenProducts);
        _builtCards[itemId] = (src, _kitchenProducts, card);
        return card;
    }

    /// <summary>No card yet: loading while the item meta is fetched or, in station mode, while the station card is missing.</summary>
    private bool ServingLoading(string itemId, KitchenCard? card) =>
        card == null && (_metaFetching.Contains(itemId) || (_ui.StationMode && !_stationCards.ContainsKey(itemId)));

    /// <summary>
    ///     Opens the serving overlay for a dish: fetches the item meta via <see cref="FetchItemMetas" /> when missing,
    ///     and in station mode the station card.
    /// </summary>
    public void OpenServing(TicketItem item)
    {
        var card = KitchenCardOf(item.ItemId);
        // Item meta is fetched only outside station mode and when neither held nor already being
        // fetched.
        if (card == null && !_ui.StationMode && !_itemMeta.ContainsKey(item.ItemId) &&
            !_metaFetching.Contains(item.ItemId))
            FetchItemMetas([item.ItemId]);
        Set(_ui with
        {
            Serving = new KdsServingView(item.ItemId, item.Name, item.Quantity, card,
                ServingLoading(item.ItemId, card))
        });
        if (card == null && _ui.StationMode && _d.StationFeed is { } feed)
            Launch(async () =>
            {
                await StationCloudCardsAsync(feed, new[] { item.ItemId });
                RefreshServing();
            });
    }

    public void CloseServing()
    {
        Set(_ui with { Serving = null });
    }

    /// <summary>Updates card and loading state of the open overlay.</summary>
    private void RefreshServing()
    {
        var serving = _ui.Serving;
        if (serving == null) return;
        var card = KitchenCardOf(serving.ItemId);
        var loading = ServingLoading(serving.ItemId, card);
        if (!Equals(card, serving.Card) || loading != serving.Loading)
            Set(_ui with { Serving = serving with { Card = card, Loading = loading } });
    }

    /// <summary>
    ///     Station mode: reads item cards from the station feed with the held etags, up to 50 per call, and parses them
    ///     with <see cref="KitchenCards.ParseCard" />. Missing or bad ids are remembered as having no card; other errors
    ///     are not remembered and are retried later.
    /// </summary>
    private async Task StationCloudCardsAsync(IKdsStationFeed feed, IReadOnlyCollection<string>? force = null)
    {
        var now = _d.Now();
        force ??= Array.Empty<string>();
        var onBoard = _details.Values.SelectMany(d => d.Items).Select(i => i.ItemId)
            .Concat(_itemMeta.Values.SelectMany(m => m.ComboItems).Select(c => c.ItemId)).ToList();
        // Forced ids come first and skip the TTL check; the others are read only when missing or
        // older than KitchenCardsTtlMs. At most 50 are read per call.
        var ids = force.Concat(onBoard).Distinct()
            .Where(id => force.Contains(id) || !_stationCards.TryGetValue(id, out var card) ||
                         now - card.At >= KitchenCardsTtlMs)
            .Take(50).ToList();
        if (ids.Count == 0) return;
        IReadOnlyDictionary<string, KdsStationDoc> docs;
        try
        {
            // An empty etag asks for the full card.
            docs = await feed.ReadItemsAsync(ids.ToDictionary(id => id, id => _stationCards.TryGetValue(id, out var c) ? c.Etag : ""));
        }
        catch (KdsStationFeedException ex)
        {
            _d.Log?.Info("kds", $"карточки блюд станции: {ex.Status} {ex.Code}");
            return;
        }

        var changed = false;
        foreach (var (id, doc) in docs)
            if (doc.NotModified && _stationCards.TryGetValue(id, out var held))
            {
                _stationCards[id] = held with { At = now };
            }
            else if (doc.Data is { } raw)
            {
                _stationCards[id] = (KitchenCards.ParseCard(raw as JsonObject), doc.Etag ?? "", now);
                changed = true;
            }
            else
            {
                switch (doc.Error)
                {
                    case "not_found":
                    case "bad_id":
                        // Missing or bad ids are stored as no card with a timestamp, so they are
                        // asked again only after the TTL.
                        _stationCards[id] = (null, "", now);
                        changed = true;
                        break;
                    // other errors are not remembered: the next feed refresh or opening the overlay fetches again
                }
            }

        var keep = onBoard.ToHashSet(StringComparer.Ordinal);
        // The open overlay's dish keeps its card even when it is no longer on the board.
        if (_ui.Serving is { } serving) keep.Add(serving.ItemId);
        foreach (var stale in _stationCards.Keys.Where(k => !keep.Contains(k)).ToList()) _stationCards.Remove(stale);
        if (changed) Rebuild();
    }
}
