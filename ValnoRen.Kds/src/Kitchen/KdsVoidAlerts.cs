#nullable disable

namespace ValnoRen.Kitchen;

/// <summary>
/// Voided-item alerts for the kitchen board. Detection diffs two periodic
/// snapshots of the kitchen party's visible ticket set: an order that vanished
/// means the whole order was voided; a line whose quantity dropped (or that
/// disappeared) means items were removed mid-prep.
/// <para>
/// The kitchen POLLS: every refresh it snapshots the visible set, and an order
/// that has vanished is checked against its status. The authoritative signal is
/// a cancelled/rejected status. Altered-but-not-void orders (quantity that moved
/// to another order) produce no alert.
/// </para>
/// </summary>
using System.Linq;

/// <summary>
/// <param name="HeaderNo">May be empty for eat-in — callers fall back to TableName.</param>
/// </summary>
public sealed record VoidSnapTicket(string OrderId, string HeaderNo, string TableName, IReadOnlyList<VoidSnapItem> Items);

public sealed record VoidAlertLine(string Name, double From, double To);

/// <summary>
/// <param name="At">Epoch ms of detection — keys staleness.</param>
/// <param name="HeaderNo">May be empty for eat-in — callers fall back to TableName.</param>
/// </summary>
public sealed record VoidAlert(string Id, string OrderId, string HeaderNo, string TableName, bool WholeOrder, IReadOnlyList<VoidAlertLine> Lines, long At);

public static class KdsVoidAlerts
{
    /// <summary>How long an alert stays on the board.</summary>
    public const long TtlMs = 10 * 60 * 1000;

    /// <summary>
    /// ToDictionary throws on a repeated OrderId, so each order must appear once.
    /// </summary>
    public static Dictionary<string, VoidSnapTicket> Snapshot(IEnumerable<Ticket> tickets) =>
        tickets.ToDictionary(
            t => t.OrderId,
            t => new VoidSnapTicket(
                t.OrderId,
                t.HeaderNo,
                t.TableName,
                t.Loading
                    ? new List<VoidSnapItem>()
                    : t.Items.Select(i => new VoidSnapItem(
                            i.Key,
                            i.LineKey,
                            i.LineId,
                            i.Name,
                            i.Quantity,
                            i.State))
                        .ToList()));

    private static bool HadKitchenWork(VoidSnapItem i) =>
        i.State != KitchenState.Cancelled && i.State != KitchenState.Done;

    // ~m strips the split-chit suffix (…~m1, ~m2 → base)
    private static string BaseLineId(string lineId)
    {
        // A "~m" at index 0 is kept whole, since cut must be positive. For example, "L7~m2"
        // becomes "L7" but "~m2" stays as it is.
        var cut = lineId.IndexOf("~m", StringComparison.Ordinal);
        return cut > 0 ? lineId[..cut] : lineId;
    }

    /// <summary>
    /// Live positive qty per base line id, split by order (each chit appears
    /// in both snapshots with its own order id, so a shift between orders can
    /// be subtracted out). Superseded twins are cancelled and skipped.
    /// </summary>
    private static Dictionary<string, Dictionary<string, double>> QtyByBaseLine(
        IReadOnlyDictionary<string, VoidSnapTicket> snap)
    {
        var res = new Dictionary<string, Dictionary<string, double>>();
        foreach (var (orderId, t) in snap)
        {
            var seen = new HashSet<string>();
            foreach (var i in t.Items)
            {
                // Each LineKey counts once per order, so duplicate rows of one chit don't inflate
                // the quantity. Cancelled rows and rows without a LineId add nothing.
                if (i.LineId is { } lid && i.State != KitchenState.Cancelled && seen.Add(i.LineKey))
                {
                    var bl = BaseLineId(lid);
                    if (!res.TryGetValue(bl, out var m))
                        res[bl] = m = new Dictionary<string, double>();
                    m[orderId] = m.GetValueOrDefault(orderId) + i.Quantity;
                }
            }
        }

        return res;
    }

    // How much of line lineId show up under another order between snapshots
    // (superseded chit → a surviving sibling), summed across every chit of the
    // base line. Superseded rows themselves are skipped, so a fresh transfer
    // toward a sibling accounts the full shift — no chain correction needed.
    private static double MovedElsewhere(
        string lineId,
        string orderId,
        Dictionary<string, Dictionary<string, double>> before,
        Dictionary<string, Dictionary<string, double>> after)
    {
        double QtyElsewhere(Dictionary<string, Dictionary<string, double>> m) =>
            m.TryGetValue(BaseLineId(lineId), out var kids)
                ? kids.Where(kv => kv.Key != orderId).Sum(kv => kv.Value)
                : 0;

        // Only growth elsewhere counts. If other orders held 1 before and 3 after, 2 moved away,
        // while a shrink elsewhere floors at 0 rather than going negative.
        return Math.Max(0, QtyElsewhere(after) - QtyElsewhere(before));
    }

    private static readonly HashSet<string> VoidOrderStatuses = new() { "cancelled", "rejected" };

    public static IReadOnlyList<VoidAlert> Detect(
        IReadOnlyDictionary<string, VoidSnapTicket>? prev,
        IReadOnlyDictionary<string, VoidSnapTicket> cur,
        Func<string, string?> orderStatusOf,
        long now)
    {
        // The first refresh has no baseline to diff, so it never alerts.
        if (prev == null)
            return Array.Empty<VoidAlert>();

        var alerts = new List<VoidAlert>();
        // Recall/transfer awareness for the line branch — quantity that moved
        // to another order is an alter, not a void.
        var qPrev = QtyByBaseLine(prev);
        var qCur = QtyByBaseLine(cur);

        foreach (var (orderId, was) in prev)
        {
            // Visible kitchen work last refresh — done/cancelled dropping out is
            // normal service flow, and only kitchen-visible items can alert
            var prevItems = was.Items.Where(HadKitchenWork).ToList();
            // Orders that were all done or cancelled can leave or change silently.
            if (prevItems.Count == 0)
                continue;

            if (!cur.TryGetValue(orderId, out var curTicket))
            {
                // Left the kitchen's active window — ambiguous alone. Ask for
                // its status: only a cancelled/rejected order counts as voided.
                var status = (orderStatusOf(orderId) ?? "").ToLowerInvariant();
                if (!VoidOrderStatuses.Contains(status))
                    continue;
                alerts.Add(new VoidAlert(
                    $"{orderId}:order:{now}",
                    orderId,
                    was.HeaderNo,
                    was.TableName,
                    true,
                    prevItems.Select(i => new VoidAlertLine(i.Name, i.Quantity, 0)).ToList(),
                    now));
                continue;
            }

            // Snapshot stores loading tickets with no items. Diffing against that would flag every
            // line as removed.
            if (curTicket.Items.Count == 0)
                continue; // order payloads weren't loaded — would false-alert

            // Superseded siblings are hidden from the board but still count as
            // present, or a quiet alter would re-alert as "removed"
            var curByKey = curTicket.Items
                .GroupBy(i => i.Key)
                .ToDictionary(g => g.Key, g => g.First());
            // A line whose Key changed but whose LineKey is still on the order is treated as
            // present and never alerts as vanished.
            var keysAll = curTicket.Items.Select(i => i.LineKey).ToHashSet();
            var lines = new List<VoidAlertLine>();
            foreach (var i in prevItems)
            {
                if (!curByKey.TryGetValue(i.Key, out var after))
                {
                    // Vanished as a line — its remaining qty has to be gone
                    if (!keysAll.Contains(i.LineKey)
                        && (i.LineId is not { } lid || MovedElsewhere(lid, orderId, qPrev, qCur) + 1e-9 < i.Quantity))
                        lines.Add(new VoidAlertLine(i.Name, i.Quantity, 0));
                    continue;
                }

                // A cancelled row reports its whole previous quantity going to 0.
                if (after.State == KitchenState.Cancelled)
                {
                    lines.Add(new VoidAlertLine(i.Name, i.Quantity, 0));
                }
                else if (after.Quantity < i.Quantity)
                {
                    // The shrink equals what moved away to another order = alter, not void
                    if (i.LineId is not { } lid
                        || MovedElsewhere(lid, orderId, qPrev, qCur) + 1e-9 < i.Quantity - after.Quantity)
                        lines.Add(new VoidAlertLine(i.Name, i.Quantity, after.Quantity));
                }
            }

            if (lines.Count > 0)
                alerts.Add(new VoidAlert($"{orderId}:lines:{now}", orderId,
                    was.HeaderNo, was.TableName, false, lines, now));
        }

        return alerts;
    }

    /// <summary>Newest-first, pruned to the TTL.</summary>
    public static IReadOnlyList<VoidAlert> Active(
        IEnumerable<VoidAlert> alerts,
        long now,
        long ttlMs = TtlMs) =>
        alerts.Where(a => now - a.At < ttlMs).OrderByDescending(a => a.At).ToList();
}

public sealed record KitchenSoundPrefs
{
    public bool NewChime { get; init; } = true;
    public bool LateAlert { get; init; } = false;
    public int Volume { get; init; } = 100;
    public KitchenRingMode RingMode { get; init; } = KitchenRingMode.Once;

    public static string Wire(KitchenRingMode m) => m == KitchenRingMode.Continuous ? "continuous" : "once";

    /// <summary>
    /// Null or any value other than "continuous" falls back to Once.
    /// </summary>
    public static KitchenRingMode ParseRing(string? raw) =>
        raw == "continuous" ? KitchenRingMode.Continuous : KitchenRingMode.Once;
}

public sealed class KitchenRingScheduler
{
    public const long IntervalMs = 10_000;
    private long _intervalMs;

    public KitchenRingScheduler(long intervalMs = IntervalMs) => _intervalMs = intervalMs;

    /// <summary>
    /// Null means no ring sequence is being timed.
    /// </summary>
    private long? _since;

    public bool ShouldRing(long nowMs, bool soundOn, KitchenSoundPrefs prefs, bool hasUnstarted)
    {
        // Failing any condition clears the timer, so the next qualifying call starts a fresh wait.
        if (!(soundOn && prefs.NewChime && prefs.Volume > 0
              && prefs.RingMode == KitchenRingMode.Continuous && hasUnstarted))
        {
            _since = null;
            return false;
        }

        // The first qualifying call only starts the clock. With 10_000, rings come at 10_000 ms,
        // 20_000 ms and so on after it.
        if (_since is not { } since)
        {
            _since = nowMs;
            return false;
        }

        // Uses a strict less-than comparison, so a gap of exactly the interval rings.
        if (nowMs - since < _intervalMs)
            return false;
        _since = nowMs; // re-measure from this ring, not original arrival — no machine gun
        return true;
    }
}

/// <summary>
/// Edge detector for late tickets: <see cref="Update"/> is true only when a ticket id turned late
/// since the previous update, so the late signal sounds once per ticket, not on every tick.
/// </summary>
public sealed class LateAlertTracker
{
    private HashSet<string> _late = new(StringComparer.Ordinal);

    public bool Update(IReadOnlyCollection<string> lateIds)
    {
        var fresh = lateIds.Any(id => !_late.Contains(id));
        // Ids that stopped being late drop out, so a ticket that turns late again alerts again.
        _late = new HashSet<string>(lateIds, StringComparer.Ordinal);
        return fresh;
    }
}
