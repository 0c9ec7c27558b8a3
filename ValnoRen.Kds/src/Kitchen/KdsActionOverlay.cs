using System.Collections.Generic;
using System.Linq;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// In-flight kitchen edits shown over the order detail: a tap paints its outcome before
/// the ack/poll returns. Per order the optimistic flag patch plus the fired courses;
/// an entry expires after the ttl.
/// </summary>
public sealed class KdsActionOverlay
{
  /// <summary>
  /// Default 90 000 ms, so an unconfirmed edit shows for at most 90 s after its last write.
  /// </summary>
  private readonly long ttlMs;
  private readonly Dictionary<string, Entry> _byOrder = new(StringComparer.Ordinal);
  private readonly object _lock = new();

  public KdsActionOverlay(long ttlMs = 90_000) { this.ttlMs = ttlMs; }

  public void PutFlags(string orderId, KdsFlagPatch patch, long nowMs)
  {
    lock (_lock)
    {
      // Set fields of the new patch win and unset ones keep earlier optimistic values; AtMs is
      // refreshed, restarting the ttl for the whole entry.
      _byOrder.TryGetValue(orderId, out var cur);
      var f = cur?.Flags ?? new KdsFlagPatch(null, null, null, null);
      _byOrder[orderId] = new Entry(
        new KdsFlagPatch(patch.Rush ?? f.Rush, patch.Priority ?? f.Priority, patch.Pinned ?? f.Pinned, patch.Reprint ?? f.Reprint),
        cur?.Fired ?? new HashSet<int>(),
        nowMs);
    }
  }

  public void PutFired(string orderId, int course, long nowMs)
  {
    lock (_lock)
    {
      _byOrder.TryGetValue(orderId, out var cur);
      // A new set is built rather than adding to the stored one, because Apply reads Fired outside
      // the lock.
      var fired = new HashSet<int>(cur?.Fired ?? new HashSet<int>()) { course };
      _byOrder[orderId] = new Entry(cur?.Flags ?? new KdsFlagPatch(null, null, null, null), fired, nowMs);
    }
  }

  /// <summary>Roll back the SPECIFIC values a write failing to confirm stamped — each
  /// optimistic field clears only where it still holds the value it stamped. A blanket
  /// removal would wipe a failed RUSH together with a SUCCESSFUL PIN/priority/reprint from
  /// the cards that share the overlay.</summary>
  public void DropFlags(string orderId, KdsFlagPatch patch)
  {
    lock (_lock)
    {
      if (!_byOrder.TryGetValue(orderId, out var cur)) return;
      var f = cur.Flags;
      Store(orderId, cur with
      {
        Flags = new KdsFlagPatch(
          patch.Rush is { } r && f.Rush == r ? null : f.Rush,
          patch.Priority is { } pr && f.Priority == pr ? null : f.Priority,
          patch.Pinned is { } pn && f.Pinned == pn ? null : f.Pinned,
          patch.Reprint is { } rp && f.Reprint == rp ? null : f.Reprint)
      });
    }
  }

  public void DropFired(string orderId, int course)
  {
    lock (_lock)
    {
      if (!_byOrder.TryGetValue(orderId, out var cur)) return;
      // Copied for the same reason as PutFired: Apply may still be reading the old set.
      var fired = new HashSet<int>(cur.Fired);
      fired.Remove(course);
      Store(orderId, cur with { Fired = fired });
    }
  }

  /// <summary>An emptied entry is REMOVED instead of left to the ttl, or every card read
  /// keeps taking the slow full-clone path over the leftover empty record.</summary>
  private void Store(string orderId, Entry e)
  {
    if (e.Flags.IsEmpty && e.Fired.Count == 0) _byOrder.Remove(orderId);
    else _byOrder[orderId] = e;
  }

  public bool IsEmpty { get { lock (_lock) { return _byOrder.Count == 0; } } }

  /// <summary>The read seam: the detail with any live optimistic overlay applied. Set
  /// overlay flags replace the detail's, a reprint only when its count is higher, and fired
  /// courses clear their held lines. An expired entry is removed and the detail returned
  /// as is.</summary>
  public OrderFile? Apply(string orderId, OrderFile? detail, long nowMs)
  {
    // A null detail returns without looking up the entry, so an expired entry is not purged here.
    if (detail is null) return null;
    Entry? e;
    lock (_lock)
    {
      if (!_byOrder.TryGetValue(orderId, out e)) return detail;
      // Strictly greater, so an entry exactly ttl old is still applied.
      if (nowMs - e.AtMs > ttlMs) { _byOrder.Remove(orderId); return detail; }
    }
    // Runs outside the lock on a snapshot; this holds because entries are replaced, never mutated.
    var f = e.Flags;
    var d = detail;
    if (f.Rush is { } rush) d = d with { KitchenRush = rush };
    if (f.Priority is { } pri) d = d with { KitchenPriority = pri };
    if (f.Pinned is { } pin) d = d with { KitchenPinned = pin };
    // A newer optimistic reprint stamp counts as canon until a read carries it —
    // otherwise the first card render after a reprint reverts to the old count.
    if (f.Reprint is { } rep && (d.KitchenReprint?.N ?? 0) < (rep.N ?? 0))
      d = d with { KitchenReprint = rep };
    // Only lines with Held true in a fired course flip to false; others pass through unchanged.
    if (e.Fired.Count > 0)
      d = d with { Items = d.Items.Select(it =>
        it.Held is true && e.Fired.Contains(KdsTicketActions.CourseOf(it)) ? it with { Held = false } : it).ToList() };
    return d;
  }

  private sealed record Entry(KdsFlagPatch Flags, IReadOnlySet<int> Fired, long AtMs);
}

/// <summary>A ticket line's identity snapshot — key, line key, line id, name and quantity —
/// plus the line's previous kitchen state.</summary>
public sealed record VoidSnapItem(string Key, string LineKey, string LineId, string Name, double Quantity, KitchenState State);
