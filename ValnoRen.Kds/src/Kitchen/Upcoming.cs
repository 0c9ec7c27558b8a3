namespace ValnoRen.Kitchen;

/// <summary>
/// The pure view-model behind the "Upcoming" rail: entries held for a future release
/// (<see cref="KitchenTiming.IsHeldFuture"/>) are listed as Upcoming, sorted by
/// hold-release ascending; the main rail holds everything else.
/// </summary>
public static class Upcoming
{
    /// <summary>Upper bound on fired-now orders a caller handles individually.</summary>
    public const int FiredNowLimit = 200;

    /// <summary>
    /// Upcoming rail entries: the held-future entries, sorted by hold-release ascending.
    /// </summary>
    public static IReadOnlyList<Ticket> Entries(IReadOnlyList<Ticket> tickets, long nowMs)
        => tickets
            .Where(t => KitchenTiming.IsHeldFuture(t, nowMs))
            // OrderBy is stable, so equal hold-release times keep the rail's own order.
            .OrderBy(t => t.HoldReleaseMs.GetValueOrDefault())
            .ToList();

    /// <summary>
    /// The main rail: every non-held-future entry, unchanged. Fast path: when no entry is
    /// held-future at all, the original list itself comes back.
    /// </summary>
    public static IReadOnlyList<Ticket> Rail(IReadOnlyList<Ticket> tickets, long nowMs)
    {
        // When nothing is held, the same list instance comes back with no copy.
        if (!tickets.Any(t => KitchenTiming.IsHeldFuture(t, nowMs))) return tickets;
        // Entries uses the same predicate, so for one nowMs the two calls split the tickets with
        // no overlap or gap.
        return tickets.Where(t => !KitchenTiming.IsHeldFuture(t, nowMs)).ToList();
    }

    /// <summary>
    /// A manual fire: when the ticket's order id is in <paramref name="firedNow"/>, returns
    /// a copy with its HoldReleaseMs cleared, leaving the input untouched.
    /// </summary>
    public static Ticket WithFiredNow(Ticket t, IReadOnlySet<string> firedNow)
    {
        // An unheld or unfired ticket comes back as the same instance. Only a fired, held ticket
        // is copied.
        if (!t.HoldReleaseMs.HasValue || !firedNow.Contains(t.OrderId)) return t;
        return t with { HoldReleaseMs = null };
    }
}
