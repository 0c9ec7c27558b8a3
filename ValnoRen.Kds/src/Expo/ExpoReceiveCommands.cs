namespace ValnoRen.Expo;

/// <summary>
/// Expo's receive-command state machine: at most one in-flight command per order, submit →
/// waiting → confirmed / rejected / unconfirmed / unavailable, and a recheck that polls the
/// canon again under the same command id. Never mint a second id for the same command.
/// </summary>
public sealed class ExpoReceiveCommands
{
    // Confirmation polls at 5 s, 15 s and 40 s after the send.
    private static readonly IReadOnlyList<long> SubmitDelays = [5_000, 15_000, 40_000];
    // An immediate read, then one more after 3 s.
    private static readonly IReadOnlyList<long> RecheckDelays = [0, 3_000];

    private readonly Func<string, string, Task<ExpoReturnCanon>> fetchCanon;
    private readonly Func<string, string, ExpoReceiveCommand, Task<string>> send;
    private readonly Func<long, Task> _sleep;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _entries = [];

    public ExpoReceiveCommands(
        Func<string, string, Task<ExpoReturnCanon>> fetchCanon,
        Func<string, string, ExpoReceiveCommand, Task<string>> send,
        Func<long, Task> sleep = null)
    {
        this.fetchCanon = fetchCanon;
        this.send = send;
        _sleep = sleep ?? (ms => Task.Delay(TimeSpan.FromMilliseconds(ms)));
        States = new Dictionary<string, ExpoReceiveState>();
    }

    /// <summary>Current states per order id.</summary>
    public IReadOnlyDictionary<string, ExpoReceiveState> States { get; private set; }
    public event Action<IReadOnlyDictionary<string, ExpoReceiveState>> StatesChanged;

    private void Publish()
    {
        // Publishes a new dictionary each time, so a snapshot a subscriber holds never changes
        // under it.
        States = _entries.ToDictionary(p => p.Key, p => p.Value.State);
        StatesChanged?.Invoke(States);
    }

    private bool Set(string orderId, Entry e, ExpoReceivePhase phase, string code = null)
    {
        using (_lock.EnterScope())
        {
            // Writes only if the entry still belongs to this command id; a dismissed or replaced
            // command cannot overwrite the newer state.
            if (!_entries.TryGetValue(orderId, out var cur) || cur.Cmd.Id != e.Cmd.Id) return false;
            _entries[orderId] = e with {State = new ExpoReceiveState(phase, code)};
            Publish();
            return true;
        }
    }

    /// <summary>
    /// Run one command: the live-canon preflight, one transport attempt, then confirmation
    /// polls. Returns the terminal outcome; the per-order state carries the refusal code.
    /// Throws only an OperationCanceledException that is genuinely cancellation (never the
    /// transport-timeout translation).
    /// </summary>
    public async Task<Outcome> SubmitAsync(string domain, string orderId, ExpoReceiveCommand cmd,
        IReadOnlyList<long> delaysMs = null)
    {
        var e = new Entry(domain, cmd, new ExpoReceiveState(ExpoReceivePhase.Sending, null));
        using (_lock.EnterScope())
        {
            // Checked and claimed under one lock, so two concurrent submits for one order cannot
            // both pass.
            if (Blocks(_entries.GetValueOrDefault(orderId), cmd)) return Outcome.Busy;
            _entries[orderId] = e;
            Publish();
        }
        ExpoReturnCanon canon;
        try { canon = await fetchCanon(domain, orderId).ConfigureAwait(false); }
        catch (Exception) { canon = null; }
        // A failed or empty preflight read sets Rejected("read") so the row stays usable and is
        // not blocked, but the outcome is Unknown because nothing was sent.
        if (canon is null) { Set(orderId, e, ExpoReceivePhase.Rejected, "read"); return Outcome.Unknown; }
        if (!ExpoReturns.StillApplies(cmd, canon))
        {
            Set(orderId, e, ExpoReceivePhase.Rejected, "changed");
            return Outcome.Changed;
        }
        string details;
        try { details = await send(domain, orderId, cmd).ConfigureAwait(false); }
        catch (OperationCanceledException ce) when (ce.InnerException is not TimeoutException)
        {
            // A genuine cancellation propagates honestly; the transport-timeout OCE is
            // mapped like any other failure below.
            throw;
        }
        catch (Exception t) { details = ExpoReturns.WriteRefusal(t); }
        // Any non-null refusal means the write was not accepted; a null from WriteRefusal on a
        // transport failure also lands here as Rejected? No: null means it goes on to Waiting and
        // polling.
        if (details is not null) { Set(orderId, e, ExpoReceivePhase.Rejected, details); return Outcome.Rejected; }
        // A dismiss/clear may have removed this command while the transport was in flight.
        // The acknowledgment then has no visible owner; never resurrect confirmation polling
        // from it.
        if (!Set(orderId, e, ExpoReceivePhase.Waiting)) return Outcome.Stale;
        return await ConfirmAsync(orderId, e, delaysMs ?? SubmitDelays).ConfigureAwait(false);
    }

    /// <summary>
    /// An explicit re-check of an unconfirmed/unavailable command: re-read the canon and
    /// confirm, reject, or leave it unconfirmed, under the same command id.
    /// </summary>
    public async Task<Outcome> RecheckAsync(string orderId, IReadOnlyList<long> delaysMs = null)
    {
        Entry e;
        using (_lock.EnterScope()) e = _entries.GetValueOrDefault(orderId);
        if (e is null) return Outcome.Stale;
        // Only the two inconclusive phases can be rechecked; the command id stays the same so a
        // late confirm still matches.
        if (e.State.Phase is not (ExpoReceivePhase.Unconfirmed or ExpoReceivePhase.Unknown))
            return Outcome.Stale;
        if (!Set(orderId, e, ExpoReceivePhase.Waiting)) return Outcome.Stale;
        return await ConfirmAsync(orderId, e, delaysMs ?? RecheckDelays).ConfigureAwait(false);
    }

    public void ClearAll()
    {
        using (_lock.EnterScope()) { _entries.Clear(); Publish(); }
    }

    private static bool Blocks(Entry cur, ExpoReceiveCommand cmd)
    {
        // A rejected entry never blocks, so the user can always retry after a refusal.
        if (cur is null || cur.State.Phase == ExpoReceivePhase.Rejected) return false;
        if (cur.State.Phase is ExpoReceivePhase.Sending or ExpoReceivePhase.Waiting) return true;
        var o = cur.Cmd;
        // A settled but unrejected entry blocks only the same return, holder and takenAt, so the
        // same receive is not sent twice under a new id.
        return o.ReturnId.Trim() == cmd.ReturnId.Trim() &&
               o.HolderSub.Trim() == cmd.HolderSub.Trim() &&
               o.TakenAt.Trim() == cmd.TakenAt.Trim();
    }

    /// <summary>
    /// Explicit dismiss of a settled state. A command mid-flight (sending/waiting) cannot be
    /// removed from the pane.
    /// </summary>
    public void Dismiss(string orderId)
    {
        using (_lock.EnterScope())
        {
            if (!_entries.TryGetValue(orderId, out var cur)) return;
            // An in-flight command stays, so its poll result has an owner to report to.
            if (cur.State.Phase is ExpoReceivePhase.Sending or ExpoReceivePhase.Waiting) return;
            _entries.Remove(orderId);
            Publish();
        }
    }

    private async Task<Outcome> ConfirmAsync(string orderId, Entry e, IReadOnlyList<long> delaysMs)
    {
        var anyRead = false;
        long elapsed = 0;
        foreach (var at in delaysMs)
        {
            // Delays are offsets from the start, not gaps: [5000, 15000, 40000] sleeps 5 s, then
            // 10 s, then 25 s.
            if (at > elapsed) await _sleep(at - elapsed).ConfigureAwait(false);
            elapsed = Math.Max(elapsed, at);
            using (_lock.EnterScope())
                if (_entries.GetValueOrDefault(orderId)?.Cmd.Id != e.Cmd.Id) return Outcome.Stale;
            ExpoReturnCanon canon;
            try { canon = await fetchCanon(e.Domain, orderId).ConfigureAwait(false); }
            catch (Exception) { continue; }
            if (canon is null) continue;
            anyRead = true;
            switch (ExpoReturns.Verdict(e.Cmd, canon))
            {
                case ExpoReceiveVerdict.Confirmed:
                    using (_lock.EnterScope())
                        if (_entries.GetValueOrDefault(orderId)?.Cmd.Id == e.Cmd.Id) { _entries.Remove(orderId); Publish(); }
                    return Outcome.Confirmed;
                case ExpoReceiveVerdict.Rejected r:
                    Set(orderId, e, ExpoReceivePhase.Rejected, r.Code);
                    return Outcome.Rejected;
            }
        }
        // Unconfirmed when the canon was read but showed nothing yet; Unknown when no read
        // ever succeeded.
        Set(orderId, e, anyRead ? ExpoReceivePhase.Unconfirmed : ExpoReceivePhase.Unknown);
        return anyRead ? Outcome.Unconfirmed : Outcome.Unknown;
    }

    private sealed record Entry(string Domain, ExpoReceiveCommand Cmd, ExpoReceiveState State);

    public enum Outcome { Confirmed, Rejected, Unconfirmed, Unknown, Changed, Busy, Stale }
}
