using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// Recall is the bounded list of recently bumped orders a station can call back. This is
/// the pure core of that feature: which orders are recallable, when an order was bumped,
/// and how the short-lived log stays bounded.
/// </summary>
public static class Recall
{
    /// <summary>Maximum recall entries a station keeps.</summary>
    public const int Limit = 12;

    /// <summary>
    /// 12 hours in whole milliseconds. A recall entry older than this is dropped.
    /// </summary>
    public const long WindowMs = 12L * 60 * 60 * 1000;

    /// <summary>
    /// Which order statuses are recallable? Only a fully-done ("ready") order can be called back.
    /// </summary>
    public static bool IsRecallableOrderStatus(string status) => status == "ready";

    /// <summary>
    /// BumpedAt: the ms epoch at which the order was bumped - the latest ReadyAt among its
    /// station items. Falls back to the first provided ISO stamp, then 0 (0 = not yet
    /// recallable).
    /// </summary>
    public static long BumpedAt(IReadOnlyList<OrderItem> items, params string[] fallbackIso)
    {
        // Starts at 0, so items with no parseable or non-positive ReadyAt never count. Stamps at
        // 1000 and 3000 give 3000.
        long latest = 0;
        foreach (var item in items ?? [])
        {
            if (KitchenLogic.ParseIsoMillis(item.ReadyAt) is { } ms && ms > latest) latest = ms;
        }

        // Fallbacks apply only when no item had a positive ReadyAt. The first positive fallback
        // wins, not the latest one.
        if (latest > 0) return latest;
        foreach (var iso in fallbackIso)
        {
            if (KitchenLogic.ParseIsoMillis(iso) is { } ms && ms > 0) return ms;
        }

        return 0;
    }

    /// <summary>
    /// Merge the persisted earlier bumps with the bumps the caller just recorded:
    /// de-duplicate by OrderId (the later record wins), newest first, drop anything older
    /// than <paramref name="windowMs"/> (default <see cref="WindowMs"/>) or without a
    /// BumpedAt, and bound the result to <paramref name="limit"/> (default
    /// <see cref="Limit"/>). Pure: callers hand in their own clock and window.
    /// </summary>
    public static IReadOnlyList<RecallEntry> Merge(
        IReadOnlyList<RecallEntry> earlier, IReadOnlyList<RecallEntry> later,
        long nowMs, int limit = Limit, long windowMs = WindowMs)
    {
        var byOrder = new Dictionary<string, RecallEntry>();
        var order = new List<string>();
        foreach (var entry in earlier.Concat(later))
        {
            // Position is fixed at first sight; a later record replaces the value but keeps that
            // slot. Ties in BumpedAt keep this order because OrderByDescending is stable.
            if (!byOrder.ContainsKey(entry.OrderId)) order.Add(entry.OrderId);
            byOrder[entry.OrderId] = entry;
        }

        // Filtering runs before Take, so expired or unstamped entries never use up one of the
        // limit slots. The window is inclusive: an entry exactly windowMs old stays. A BumpedAt
        // ahead of nowMs also stays.
        return order.Select(id => byOrder[id])
            .Where(e => e.BumpedAt > 0 && nowMs - e.BumpedAt <= windowMs)
            .OrderByDescending(e => e.BumpedAt)
            .Take(limit)
            .ToList();
    }
}
