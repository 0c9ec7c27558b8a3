namespace ValnoRen.Board;

using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using Garvora.Sync;

/// <summary>The KDS kitchen screen.</summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    // ==========================================================================
    // LAN residency
    // ==========================================================================

    private void BindLan()
    {
        // A new location rebinds even while an earlier bind is still running.
        var lan = _d.Lan;          // captured once for the launched bind
        if (lan is null) return;
        // Bind the screen's own location, or the first known one.
        var loc = _ui.LocationFilter
                  ?? _ui.Locations.FirstOrDefault()?.Id;
        // A null location counts as a match for a null binding, so a screen with no known
        // locations binds once and stops there.
        if (_lanBound && loc == _lanBoundTo) return;
        // The flags are set before the launch, so a second call during a bind to the same location
        // does not launch another.
        _lanBound = true;
        _lanBoundTo = loc;
        Launch(() => lan.BindAsync(loc));
    }

    // ==========================================================================
    // WebSocket
    // ==========================================================================

    private void HandleWs(Garvora.Core.Net.WsMessage msg)
    {
        // Draft frames are handled even before live mode starts, because the live gate is below.
        if (msg.Type == "kds:draft")
        {
            OnLiveDraftFrame(msg.Data);
            return;
        }
        if (_live is null || !msg.Type.StartsWith("order", StringComparison.Ordinal)) return;
        // Sync-applied orders carry orderId in data - hint the exact id so the
        // version gate can't skip a same-version status flip.
        if (msg.Data is JsonObject d && d["orderId"] is JsonValue v && v.TryGetValue<string>(out var oid))
            _wsDirtyOrderIds.Add(oid);
        // The flag is what the loop reads. The wake only shortens a wait, and when no waiter is
        // parked the flag alone carries the signal.
        _wsSignal = true;
        // TrySetResult, because several messages can arrive before the loop consumes the wake.
        _wsWake?.TrySetResult(true);
    }

    /// <summary>Apply one live-drafts payload. The merge decision is
    /// <see cref="KdsLiveDraftLogic.Apply"/>; on change the view is refreshed and
    /// the pruner is ensured.</summary>
    internal void OnLiveDraftFrame(JsonNode raw)
    {
        // Apply returns the same map instance when nothing changed. The reference check skips the
        // re-render in that case.
        var next = KdsLiveDraftLogic.Apply(_liveDraftMap, raw, _d.Now());
        if (ReferenceEquals(next, _liveDraftMap)) return;
        _liveDraftMap = next;
        RefreshLiveDrafts();
        // Ensure the pruner against the map's own occupancy.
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
            // Expiry is driven by this clock; each tick prunes on the UI context.
            while (_liveDraftMap.Count > 0)
            {
                // Expiry is only checked on these 15 s ticks. Without a new frame, a draft can
                // outlive the 120000 ms passed to Prune by up to 15 s.
                await _d.Delay(TimeSpan.FromSeconds(15), CancellationToken.None);
                OnContext(PruneLiveDrafts);
            }
        }
        finally { _liveDraftPruning = false; }
    }

    /// <summary>One pure forward-only expiry step. Rebuild ONLY on change, so a
    /// pruner tick that expires nothing renders nothing.</summary>
    internal void PruneLiveDrafts()
    {
        var next = KdsLiveDraftLogic.Prune(_liveDraftMap, _d.Now(), 120000);
        if (ReferenceEquals(next, _liveDraftMap)) return;
        _liveDraftMap = next;
        RefreshLiveDrafts();
    }

    /// <summary>ONE compose pipeline, two call sites (the merged apply, the
    /// pruner) — so the reproject never drifts between them. The name lookup
    /// reads the current menu view at render time.</summary>
    private void RefreshLiveDrafts()
    {
        var ui = _ui;
        // With no locations this is null rather than an empty set.
        var visible = ui.Locations.Count > 0
            ? ui.Locations.Select(l => l.Id).ToHashSet(StringComparer.Ordinal)
            : null;
        var views = KdsLiveDraftLogic.Views(
            KdsLiveDraftLogic.ForScreen(_liveDraftMap, ui.LocationFilter, visible, ui.Appearance),
            itemId => _menuIndex.Items.TryGetValue(itemId, out var it) ? it.Name : null,
            // Station filter: with no stations selected every draft line stays.
            itemId => ui.StationIds.Count == 0 || StationFilter.KeepsItem(
                _menuIndex.Items.TryGetValue(itemId, out var it) ? it.CategoryId : null,
                ui.StationIds, ui.StationKnown),
            _d.Texts.DeletedItem);
        // Equality gate, never bare assignment: every Set is a full re-render.
        if (!views.SequenceEqual(ui.LiveDrafts))
            Set(ui with { LiveDrafts = views });
    }

    private void OnSocketState(WsState st)
    {
        SocketStateChanged?.Invoke(st);
        // Only a real change is Set, because every Set re-renders.
        var open = st == WsState.Open;
        if (_ui.LiveFeed != open) Set(_ui with { LiveFeed = open });
        // Feed lost: cut the backstop nap so the loop re-reads now.
        if (!open) _pollNap?.Cancel();
        (_catchUp, var shouldRefetch) = LineFlags.WsCatchUpStep(_catchUp, open);
        // A refetch happens only in live mode, even when the catch-up step asks for one.
        if (shouldRefetch && _live is not null) RefreshOrders();
    }

    // ==========================================================================
    // New-ticket alert
    // ==========================================================================

    private void DetectNewTickets(IReadOnlySet<string> openNow)
    {
        var known = _knownOpenIds;
        _knownOpenIds = openNow;
        // The first call only seeds the baseline, so tickets already open at startup do not chime.
        if (known is null) return;
        var fresh = openNow.Where(id => !known.Contains(id)).ToHashSet();
        if (fresh.Count == 0) return;
        // The baseline is still advanced in expo, so leaving expo does not chime for everything
        // that arrived meanwhile.
        if (_ui.Mode.GetValueOrDefault() == KdsMode.Expo) return;   // expo is not the kitchen line - no chime
        Flash(fresh);
    }

    /// <summary>Post-void alert: diff this fetch's tickets against the previous
    /// snapshot (<see cref="KdsVoidAlerts"/>), merge into the unacked feed, and
    /// play the alert tone. Expo mode is exempt; the snapshot resets with the
    /// scope (station/location/preset) so a switch can't manufacture a
    /// cross-scope alert.</summary>
    private IReadOnlyList<VoidAlert> TrackVoidAlerts(IReadOnlyList<Ticket> tickets)
    {
        var now = _d.Now();
        // Alerts older than 600000 ms (10 min) drop out here, before the expo check, so they also
        // expire in expo.
        var existing = KdsVoidAlerts.Active(_ui.VoidAlerts, now, 600000);
        if (_ui.Mode.GetValueOrDefault() == KdsMode.Expo)
        {
            // The snapshot is cleared so the first kitchen fetch after expo has no earlier state
            // to compare against.
            _voidSnapshot = null;
            return existing;
        }
        // Station ids are sorted so the same selection in a different order gives the same scope
        // key.
        var scope = $"{_ui.LocationFilter}|{_ui.LockedPresetId}|{string.Join(",", _ui.StationIds.Order(StringComparer.Ordinal))}";
        if (scope != _voidSnapshotScope)
        {
            _voidSnapshotScope = scope;
            _voidSnapshot = null;
        }
        var next = KdsVoidAlerts.Snapshot(tickets);
        var statusById = new Dictionary<string, string>(StringComparer.Ordinal);
        // If an order id repeats, the last status wins.
        foreach (var o in _orders) statusById[o.OrderId] = o.Status;
        var fresh = KdsVoidAlerts.Detect(_voidSnapshot, next, id => statusById.GetValueOrDefault(id), now);
        _voidSnapshot = next;
        if (fresh.Count == 0) return existing;
        if (_ui.SoundOn) (_d.VoidBeep ?? _d.Beep)();   // dedicated alert tone
        // New alerts go ahead of the ones still active.
        return fresh.Concat(existing).ToList();
    }

    /// <summary>Clear one alert (the chip's dismiss button).</summary>
    public void AckVoidAlert(string id)
        => Set(_ui with { VoidAlerts = _ui.VoidAlerts.Where(a => a.Id != id).ToList() });

    // ==========================================================================
    // Stop list
    // ==========================================================================

    private void RebuildStopList()
    {
        var multi = _ui.Locations.Count >= 2;
        var loc = KitchenLocationNow();
        var now = _d.Now();
        _stopOverrides = KdsStopList.Settle(_stopOverrides, _menuIndex.Items, loc, now);
        // With two or more locations and none chosen there are no rows. SetStop refuses writes
        // while this flag is set.
        var awaitingLocation = multi && loc is null;
        var rows = awaitingLocation
            ? []
            : KdsStopList.Rows(_menuIndex.Items, loc, multi, _stopOverrides.ToDictionary(kv => kv.Key, kv => kv.Value.Unavailable), now)
                .OrderBy(r => !r.Out) // sold-out rows first
                .ThenBy(r => r.CategoryName, StringComparer.CurrentCulture)
                .ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();
        Set(_ui with { StopRows = rows, StopOutCount = KdsStopList.OutCount(rows), StopNeedsLocation = awaitingLocation });
    }

    /// <summary>Re-read writability when the modal opens, and refresh the menu.</summary>
    public void OpenStopList()
    {
        Launch(async () =>
        {
            // Station mode is never writable, and it short-circuits before the permission call.
            var w = !_ui.StationMode && await _d.Menu.CanWriteStopAsync();
            if (_ui.StopWritable != w) Set(_ui with { StopWritable = w });
        });
        RefreshMenuForStop(0);
    }

    /// <summary>Refetch the menu index after an optional delay. A newer request
    /// supersedes this one; an empty reply keeps the current index.</summary>
    private void RefreshMenuForStop(long delayMs)
    {
        // The previous request is cancelled and its token replaced, so only the newest refresh can
        // apply.
        _stopRefresh?.Cancel();
        var cts = _stopRefresh = new();
        Launch(async () =>
        {
            try
            {
                if (delayMs > 0) await _d.Delay(TimeSpan.FromMilliseconds(delayMs), cts.Token);
                var idx = await _d.Menu.FetchMenuIndexAsync(_d.Locale());
                // The fetch takes no token, so cancellation is checked again after it returns.
                if (cts.IsCancellationRequested || idx.Items.Count == 0) return;
                _menuIndex = idx;
                Rebuild();
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { _d.Log?.Warn("kds", "stoplist fetchMenuIndex: " + e.Message); }
        });
    }

    /// <summary>Flip one item sold-out or back on.</summary>
    public void SetStop(KdsStopRow row, bool unavailable)
    {
        if (_ui.StationMode || !_ui.StopWritable || _ui.StopNeedsLocation) return;
        if (!unavailable && row.ManagerOnly) return; // manager-only stops are not lifted here
        string? writeLoc = null;
        if (_ui.Locations.Count >= 2)
        {
            writeLoc = KitchenLocationNow();
            // A single-location menu writes with a null location.
            if (writeLoc is null) return;
        }

        var now = _d.Now();
        // The same timestamp goes to the override and to the write.
        _stopOverrides[row.Id] = (unavailable, now);   // optimistic row + chip
        RebuildStopList();
        Launch(async () =>
        {
            try
            {
                await _d.Menu.WriteStopSignalAsync(row.Id, row.CategoryId,
                    KdsStopList.UpdatesFor(writeLoc, unavailable), now);
            }
            catch (Exception e)
            {
                _d.Log?.Warn("kds", $"stoplist write {row.Id}: {e.Message}");
                _stopOverrides.Remove(row.Id);   // revert
                RebuildStopList();
                ShowToast(_d.Texts.StopListFailed);
                return;
            }
            // Re-read the menu once the write has had time to land.
            RefreshMenuForStop(StopRefreshMs);
        });
    }

    private void ShowToast(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return;
        Set(_ui with { Toast = msg });
        Launch(async () =>
        {
            await _d.Delay(TimeSpan.FromMilliseconds(ToastMs), CancellationToken.None);
            // The toast is cleared only if it is still this message, so an older timer does not
            // cut short a newer toast.
            if (_ui.Toast == msg) Set(_ui with { Toast = null });
        });
    }

    // ==========================================================================
    // Dispose
    // ==========================================================================

    public async ValueTask DisposeAsync()
    {
        StopLiveJobs();
        if (_d.Socket is { } sock) await sock.DisconnectAsync();
    }

    private async Task<ExpoReturnCanon?> FetchExpoReturnCanonAsync(string domainId, string orderId)
    {
        // Any failure is reported as null.
        try { return await _d.Orders.FetchReturnCanonAsync(domainId, orderId); }
        catch (Exception) { return null; }
    }

    private async Task<string?> ReceiveExpoReturnAsync(string domainId, string orderId, ExpoReceiveCommand cmd)
    {
        // With an engine the receive is submitted as a command and awaited. Otherwise it goes
        // straight through the order actions.
        if (_d.Engine is { } engine)
            return ExpoReturns.JournalRefusal(await CommandAwait.SubmitAndAwaitAsync(
                engine, ExpoReturns.Request(domainId, orderId, cmd, LocationOfDomain(domainId)), 4000));
        var r = await _actions.ReceiveReturnAsync(domainId, orderId, ExpoReturns.Signal(cmd));
        return ExpoReturns.RefusalOf(r.Success, r.Error);
    }

    private void OnExpoReceiveStates(IReadOnlyDictionary<string, ExpoReceiveState> states)
        => OnContext(() => Set(_ui with { ExpoReceive = states }));

    private void OnSyncStatus(SyncStatus _)
        => OnContext(() => Launch(OnJournalChangedAsync));

    private void OnLanChangedOnContext() => OnContext(OnLanChanged);

    private void OnLiveDraftObject(JsonObject d) => OnContext(() => OnLiveDraftFrame(d));

    private void OnWsMessage(WsMessage m) => OnContext(() => HandleWs(m));

    private void OnWsState(WsState st) => OnContext(() => OnSocketState(st));

    private bool IsExpoSummary(OrderSummary o)
    {
        // Without loaded details the order counts as not ready.
        var ready = _details.TryGetValue(o.OrderId, out var d) && ExpoLogic.AllItemsReady(d.Items);
        return ExpoLogic.IsExpoOrder(o, ready, GuestBeforeAcceptanceFor(o.LocationId));
    }

    sealed record UnconfirmedBump(ValnoRen.Kitchen.Ticket Ticket, IReadOnlyList<(ValnoRen.Kitchen.TicketItem Item, string State)> Changes, ValnoRen.Data.OrderFile Previous);

    private sealed class RecallProjection(KdsBoard b, string orderId, long now) : IRecallProjection<OrderItem>
    {
        public KitchenState StateOf(OrderItem item, int index, string? memberKey)
            => b.OverlaidState(orderId, item.LineId ?? $"idx-{index}", item, memberKey, now);

        public string NameOf(OrderItem item, string? memberKey)
        {
            // For the line itself the fallbacks are the menu name, the order's stored name, then
            // the deleted text. A combo member has no stored name to fall back on.
            if (memberKey is null)
                return (b._menuIndex.Items.TryGetValue(item.ItemId, out var mi) ? mi.Name : null)
                    ?? item.ItemName ?? b._d.Texts.DeletedItem;
            return (b._menuIndex.Items.TryGetValue(memberKey, out var m) ? m.Name : null)
                ?? b._d.Texts.DeletedItem;
        }

        public IReadOnlyList<ComboMember> ComboMembersOf(OrderItem item)
            => b._itemMeta.TryGetValue(item.ItemId, out var m) ? m.ComboItems : [];

        public string? CategoryOf(string? itemId)
            => itemId is not null && b._menuIndex.Items.TryGetValue(itemId, out var m) ? m.CategoryId : null;

        public bool KeepsCategory(string? categoryId)
            => !b._recallStation.Active
               || StationFilter.KeepsItem(categoryId, b._recallStation.Ids, b._recallStation.KnownIds);
    }

    private sealed class LineChange(TicketItem item)
    {
        public TicketItem Item { get; } = item;
        public string? Next { get; set; }
        public List<KeyValuePair<string, string>> Members { get; } = [];
    }
}
