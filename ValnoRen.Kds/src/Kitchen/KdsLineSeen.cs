/*
 * Tracks which line keys each order has shown on the kitchen display and when new ones arrived,
 * capping memory by dropping the earliest-added order. Observe writes and SeenAt reads, both under
 * one lock.
 */
namespace ValnoRen.Kitchen;

/// <summary>Pure tracker for line arrivals in the kitchen display.</summary>
public sealed class KdsLineSeen
{
    private readonly int _maxOrders;
    private readonly Dictionary<string, Entry> _byOrder = new();
    private readonly LinkedList<string> _order = new();
    private readonly Lock _lock = new();

    public KdsLineSeen(int maxOrders = 400)
    {
        _maxOrders = maxOrders;
    }

    /// <summary>
    /// A first sighting stores its lines at 0 and returns nothing, so SeenAt gives 0 for them just
    /// as for unknown keys. Later calls return and stamp only new distinct keys:
    /// Observe(A,[x,y],100) gives [], then Observe(A,[x,y,z],500) gives [z] stamped 500.
    /// </summary>
    public IReadOnlyList<string> Observe(string orderId, IReadOnlyCollection<string> lineKeys, long now)
    {
        lock (_lock)
        {
            if (!_byOrder.TryGetValue(orderId, out var prev))
            {
                _byOrder[orderId] = new Entry(
                    now,
                    lineKeys.Distinct().ToDictionary(k => k, _ => 0L));
                _order.AddLast(orderId);
                // Eviction follows insertion order, not last use, so an evicted order seen again
                // counts as new.
                if (_byOrder.Count > _maxOrders)
                {
                    var first = _order.First;
                    if (first != null)
                    {
                        _byOrder.Remove(first.Value);
                        _order.RemoveFirst();
                    }
                }
                return [];
            }
            var added = lineKeys.Distinct().Where(k => !prev.Lines.ContainsKey(k)).ToList();
            foreach (var k in added)
            {
                prev.Lines[k] = now;
            }
            return added;
        }
    }

    public long SeenAt(string orderId, string lineKey)
    {
        lock (_lock)
        {
            return _byOrder.TryGetValue(orderId, out var e) && e.Lines.TryGetValue(lineKey, out var at)
                ? at
                : 0L;
        }
    }

    private sealed record Entry(long At, Dictionary<string, long> Lines);
}
