/*
 * Derives when an order was bumped and builds the short recall list: BumpedAt finds the timestamp,
 * and Merge combines two entry lists into the newest few inside a time window.
 */
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>The KDS's short-term memory of bumped orders.</summary>
public static class Recall
{
    public const int Limit = 12;
    public const long WindowMs = 12L * 60 * 60 * 1000;

    /// <summary>The only order status that can be RECALLED.</summary>
    public static bool IsRecallableOrderStatus(string status) => status == "ready";

    /// <summary>
    /// Uses the latest positive item ReadyAt; only if none exists does it return the first fallback
    /// string that parses to a positive value, else 0.
    /// </summary>
    public static long BumpedAt(IReadOnlyList<OrderItem> items, params string[] fallbackIso)
    {
        long latest = 0;
        foreach (var it in items ?? [])
        {
            var t = KitchenLogic.ParseIsoMillis(it.ReadyAt);
            if (t != null && t.Value > latest)
            {
                latest = t.Value;
            }
        }
        if (latest > 0)
        {
            return latest;
        }

        foreach (var iso in fallbackIso)
        {
            var t = KitchenLogic.ParseIsoMillis(iso);
            if (t != null && t.Value > 0)
            {
                return t.Value;
            }
        }
        return 0;
    }

    public static IReadOnlyList<RecallEntry> Merge(
        IReadOnlyList<RecallEntry> earlier,
        IReadOnlyList<RecallEntry> later,
        long nowMs,
        int limit = Limit,
        long windowMs = WindowMs)
    {
        var byOrder = new Dictionary<string, RecallEntry>();
        var sequence = new List<string>();
        foreach (var e in earlier.Concat(later))
        {
            // A later entry for the same order replaces the earlier one but keeps its first-seen
            // position, which breaks ties in the stable descending sort.
            if (!byOrder.ContainsKey(e.OrderId))
            {
                sequence.Add(e.OrderId);
            }
            byOrder[e.OrderId] = e;
        }
        // Entries bumped exactly windowMs ago stay, while older ones and unset stamps of 0 are
        // dropped before the newest limit are kept.
        return sequence
            .Select(id => byOrder[id])
            .Where(e => e.BumpedAt > 0 && nowMs - e.BumpedAt <= windowMs)
            .OrderByDescending(e => e.BumpedAt)
            .Take(limit)
            .ToList();
    }
}
