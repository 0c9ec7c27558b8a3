namespace Garvora.Auth.Canon;

/// <summary>One probe of the canon against an optimistic write.</summary>
public enum CanonVerdict { Confirmed, Pending, Changed }

/// <summary>
/// How the confirmation ended: Confirmed; Unknown (= Timeout) when the canon never showed the
/// write within the schedule; False when it shows something else; Revoked when the wait was cancelled.
/// </summary>
public enum CanonOutcome { Confirmed, Unknown, Timeout = Unknown, False, Revoked }

/// <summary>Confirms optimistic writes by re-reading the canon on a delay schedule.</summary>
public static class CanonConfirm
{
    /// <summary>Offsets from the start (ms) used when the caller gives no schedule.</summary>
    public static readonly IReadOnlyList<long> DefaultDelaysMs = [1_000, 3_000, 8_000, 20_000];

    public static CanonVerdict Verdict<T>(T before, T target, T current) =>
        EqualityComparer<T>.Default.Equals(current, target) ? CanonVerdict.Confirmed
        : EqualityComparer<T>.Default.Equals(current, before) ? CanonVerdict.Pending
        : CanonVerdict.Changed;

    /// <summary>Any Changed → Changed; all Confirmed → Confirmed; else Pending.</summary>
    public static CanonVerdict Combine(IEnumerable<CanonVerdict> verdicts)
    {
        var all = verdicts.ToList();
        return all.Contains(CanonVerdict.Changed) ? CanonVerdict.Changed
            : all.All(v => v == CanonVerdict.Confirmed) ? CanonVerdict.Confirmed
            : CanonVerdict.Pending;
    }

    /// <summary>
    /// Probes at each offset of <paramref name="delaysMs"/> (from the start, not gaps). A null probe
    /// (read failed) or Pending waits for the next one; after the last one the outcome is Unknown.
    /// </summary>
    public static async Task<CanonOutcome> AwaitAsync(Func<Task<CanonVerdict?>> probe, IReadOnlyList<long>? delaysMs,
        Func<long, CancellationToken, Task> delay)
    {
        long waited = 0;
        try
        {
            foreach (var at in delaysMs ?? DefaultDelaysMs)
            {
                if (at > waited) await delay(at - waited, CancellationToken.None).ConfigureAwait(false);
                waited = Math.Max(waited, at);
                switch (await probe().ConfigureAwait(false))
                {
                    case CanonVerdict.Confirmed: return CanonOutcome.Confirmed;
                    case CanonVerdict.Changed: return CanonOutcome.False;
                }
            }
        }
        catch (OperationCanceledException) { return CanonOutcome.Revoked; }
        return CanonOutcome.Unknown;
    }
}
