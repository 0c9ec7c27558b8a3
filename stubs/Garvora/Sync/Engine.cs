using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// Drains the journal in order through the transport: applied rows leave, rejected rows stay with
/// their code, uncertain rows are asked again later, transport failures back off, an unauthorized
/// answer pauses until the identity changes, an unreadable row is quarantined.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private readonly ICommandTransport _transport;
    private readonly int _intervalMs;
    private readonly ICoreLog? _log;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _paused;

    public SyncEngine(CommandJournal journal, ICommandTransport transport, int intervalMs, ICoreLog? log = null)
    {
        Journal = journal;
        _transport = transport;
        _intervalMs = intervalMs;
        _log = log;
        _ = Task.Run(LoopAsync);
    }

    public CommandJournal Journal { get; }

    /// <summary>Wakes the drain loop now.</summary>
    public void Kick() { if (_wake.CurrentCount == 0) _wake.Release(); }

    /// <summary>A new identity may be allowed what the old one was not: resume and drain.</summary>
    public void Resume() { _paused = false; Kick(); }

    public Task<CommandRecord> SubmitAsync(CommandRequest request)
    {
        var t = Journal.AppendAsync(request, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Kick();
        return t;
    }

    private async Task LoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _wake.WaitAsync(_intervalMs, ct).ConfigureAwait(false);
                // A short beat lets the submitter record the operation id before its answer lands.
                await Task.Delay(50, ct).ConfigureAwait(false);
                if (!_paused) await DrainAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { _log?.Warn("sync", "journal drain: " + e.Message); }
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        foreach (var rec in await Journal.SnapshotAsync().ConfigureAwait(false))
        {
            if (rec.State == CommandState.Rejected || rec.IsQuarantined) continue;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Rows go in order: a row still waiting holds back the rows behind it.
            if (rec.NextAttemptAtMs > now) return;
            SendResult res;
            try { res = await _transport.SendAsync(new OutgoingCommand(rec, rec.Id), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { res = new SendResult.Retryable(e.Message, null); }
            switch (res)
            {
                case SendResult.Answered { Outcome: ServerOutcome.Applied }:
                    Journal.Remove(rec.Id);
                    break;
                case SendResult.Answered { Outcome: ServerOutcome.Rejected r }:
                    Journal.Update(rec with { State = CommandState.Rejected, Code = r.Code, ReceiptJson = r.Raw });
                    break;
                case SendResult.Answered { Outcome: ServerOutcome.Uncertain u }:
                    Journal.Update(rec with { State = CommandState.Stored, Code = u.Code, ReceiptJson = u.Raw, NextAttemptAtMs = now + u.CheckAfterMs });
                    return;
                case SendResult.Unauthorized u:
                    _log?.Warn("sync", "journal paused: " + u.Reason);
                    _paused = true;
                    return;
                case SendResult.Unreadable u:
                    Journal.Update(rec with { IsQuarantined = true, Code = u.Reason });
                    break;
                default:
                    var after = (res as SendResult.Retryable)?.RetryAfterMs ?? Math.Min(60_000, 1000L << Math.Min(rec.Attempts, 6));
                    Journal.Update(rec with { Attempts = rec.Attempts + 1, NextAttemptAtMs = now + after });
                    return;
            }
        }
    }

    public void Dispose() { _stop.Cancel(); }
}

/// <summary>How an awaited command ended within the wait.</summary>
public abstract record AwaitOutcome
{
    public sealed record Applied : AwaitOutcome;
    /// <summary>Still in the journal when the wait ran out.</summary>
    public sealed record Pending : AwaitOutcome;
    public sealed record Rejected(string Code) : AwaitOutcome;
    /// <summary>Quarantined: the row can never be sent.</summary>
    public sealed record Failed(string? Code) : AwaitOutcome;
}

/// <summary>Submit one command through the engine and wait for its outcome.</summary>
public static class CommandAwait
{
    public static async Task<AwaitOutcome> SubmitAndAwaitAsync(SyncEngine engine, CommandRequest request, long timeoutMs)
    {
        var journal = engine.Journal;
        var done = new TaskCompletionSource<AwaitOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check(SyncStatus _)
        {
            switch (journal.Get(request.OperationId))
            {
                case null: done.TrySetResult(new AwaitOutcome.Applied()); break;
                case { IsQuarantined: true } q: done.TrySetResult(new AwaitOutcome.Failed(q.Code)); break;
                case { State: CommandState.Rejected } r: done.TrySetResult(new AwaitOutcome.Rejected(r.Code ?? "rejected")); break;
            }
        }
        journal.StatusChanged += Check;
        try
        {
            await engine.SubmitAsync(request).ConfigureAwait(false);
            Check(journal.Status());
            var first = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMilliseconds(timeoutMs))).ConfigureAwait(false);
            if (first != done.Task) return new AwaitOutcome.Pending();
        }
        finally { journal.StatusChanged -= Check; }
        var outcome = await done.Task.ConfigureAwait(false);
        // The caller has the verdict now, so the refused row leaves the journal.
        if (outcome is AwaitOutcome.Rejected) await journal.AcknowledgeAsync(request.OperationId).ConfigureAwait(false);
        if (outcome is AwaitOutcome.Failed) await journal.DiscardQuarantinedAsync(request.OperationId).ConfigureAwait(false);
        return outcome;
    }
}
