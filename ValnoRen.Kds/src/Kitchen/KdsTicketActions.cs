using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>Ticket-level kitchen action ids.</summary>
public static class KdsTicketActions
{
  /// <summary>
  /// Fixed order of the ticket actions, the order callers get when they list them.
  /// </summary>
  public static readonly IReadOnlyList<KdsTicketAction> All = new[]
  {
    KdsTicketAction.Rush, KdsTicketAction.Pin, KdsTicketAction.Priority, KdsTicketAction.Reprint
  };

  /// <summary>
  /// Any action other than rush, pin or priority maps to "reprint", so a new enum member would also
  /// get that id.
  /// </summary>
  public static string Id(KdsTicketAction a) => a switch
  {
    KdsTicketAction.Rush => "rush",
    KdsTicketAction.Pin => "pin",
    KdsTicketAction.Priority => "priority",
    _ => "reprint"
  };

  /// <summary>
  /// One shared answer for whether a ticket action is blocked: the station-signed-out lock,
  /// and for a reprint the "no KDS printer" lock.
  /// </summary>
  public static KdsActionBlock? Block(KdsTicketAction action, KdsActionContext ctx, string locationId)
  {
    // The station lock is checked first, so a signed-out station reports StationSignIn even for a
    // reprint that would also lack a printer.
    if (ctx.StationMode) return KdsActionBlock.StationSignIn;
    // A printer row stored with no location (the empty key from PrinterLocationsOf) or one
    // matching this location lifts the reprint lock.
    if (action == KdsTicketAction.Reprint && !ctx.Printers.Contains("") && !ctx.Printers.Contains(locationId))
      return KdsActionBlock.ReprintNoKdsPrinter;
    return null;
  }

  /// <summary>The course-fire block: only the station-signed-out lock applies.</summary>
  public static KdsActionBlock? FireBlock(KdsActionContext ctx) => ctx.StationMode ? KdsActionBlock.StationSignIn : null;

  /// <summary>
  /// The tenant's reprint-capable printer locations: the stations[] entries with a stationId
  /// and flagged source:"kds", locationId-keyed, trimmed and capped at 120 chars.
  /// Malformed rows / a non-array → no usable printers, so the lock stays correct.
  /// </summary>
  public static IReadOnlySet<string> PrinterLocationsOf(JsonNode? raw)
  {
    var set = new HashSet<string>(StringComparer.Ordinal);
    // A non-array yields an empty set, which keeps every reprint locked.
    if (raw is not JsonArray arr) return set;
    foreach (var n in arr)
    {
      if (n is not JsonObject o) continue;
      var id = Str(o, "stationId");
      if (string.IsNullOrEmpty(id) || Str(o, "source") != "kds") continue;
      // A missing or non-string locationId becomes the empty key; it is trimmed before the
      // 120-char cap.
      var loc = Str(o, "locationId")?.Trim() ?? "";
      set.Add(loc.Length > 120 ? loc[..120] : loc);
    }
    return set;
  }

  /// The string value under a key of a JSON object, or null when it is absent / not a string.
  private static string? Str(JsonObject o, string key) =>
    o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? (string?)v : null;


  /// <summary>
  /// The priority cycle 0→1→2→3→0 via the same LineFlags.NormalizeKitchenPriority the reader
  /// clamps with (current null/out-of-range → 0).
  /// </summary>
  public static int NextPriority(int? current)
  {
    var cur = LineFlags.NormalizeKitchenPriority(current);
    // Examples: null → 0 → 1, 2 → 3, 3 → 0.
    return cur < 3 ? cur + 1 : 0;
  }

  /// <summary>ms → ISO-8601 to ms precision.</summary>
  public static string IsoMillis(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

  /// ms → ISO-8601 seconds precision — the kitchenReprint `at` shape.
  public static string IsoSeconds(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

  /// <summary>
  /// Next kitchenReprint ref: {n: (previous n when at least 1, else 0) + 1, at: iso seconds,
  /// by: who (trimmed, capped at 60, null when empty)}.
  /// </summary>
  public static KitchenReprintRef NextReprint(KitchenReprintRef? prev, string? by, long nowMs) => new()
  {
    N = (int)(prev?.N >= 1 ? prev.N.Value : 0) + 1,
    At = IsoSeconds(nowMs),
    By = (by?.Trim() is { Length: > 0 } b ? (b.Length > 60 ? b[..60] : b) : null)
  };

  /// <summary>The order detail's flag fields, normalised exactly as the reader does.</summary>
  public static KdsFlagPatch FlagsOf(OrderFile? detail) => new(
    Rush: detail?.KitchenRush ?? false,
    Priority: LineFlags.NormalizeKitchenPriority(detail?.KitchenPriority),
    Pinned: detail?.KitchenPinned ?? false,
    Reprint: detail?.KitchenReprint);

  /// <summary>
  /// A flag-action intent + the order's current flags → the optimistic patch. The action
  /// stamps from the current value (a reprint counts from it).
  /// </summary>
  public static KdsFlagPatch PatchFor(KdsTicketAction action, KdsFlagPatch current, long nowMs, string? by = null) => action switch
  {
    KdsTicketAction.Rush => new KdsFlagPatch(Rush: !current.Rush.GetValueOrDefault(), null, null, null),
    KdsTicketAction.Pin => new KdsFlagPatch(null, null, Pinned: !current.Pinned.GetValueOrDefault(), null),
    KdsTicketAction.Priority => new KdsFlagPatch(null, Priority: NextPriority(current.Priority), null, null),
    // count per tap, stamp fresh; `by` attributes the reprint
    _ => new KdsFlagPatch(null, null, null, NextReprint(current.Reprint, by, nowMs))
  };

  /// <summary>
  /// A flag patch → the order patch payload. Each set flag is written with its ms-precision
  /// timestamp; a reprint becomes a kitchenReprint block {n, at, by?}.
  /// </summary>
  public static JsonObject FlagsPayload(KdsFlagPatch p, long nowMs)
  {
    // One timestamp for every field written in this payload, so all flags set by one write carry
    // the same At.
    var at = IsoMillis(nowMs);
    var o = new JsonObject();
    if (p.Rush is { } rush) { o["kitchenRush"] = rush; o["kitchenRushAt"] = at; }
    if (p.Priority is { } pri) { o["kitchenPriority"] = pri; o["kitchenPriorityAt"] = at; }
    if (p.Pinned is { } pin) { o["kitchenPinned"] = pin; o["kitchenPinnedAt"] = at; }
    if (p.Reprint is { } rp)
    {
      // A reprint without a count is written as 1, the same default FlagsConfirmed expects.
      var block = new JsonObject { ["n"] = (int)(rp.N ?? 1), ["at"] = rp.At ?? "" };
      if (rp.By is { } by) block["by"] = by;
      o["kitchenReprint"] = block;
    }
    return o;
  }

  /// <summary>
  /// Course firing — the canonical line course, null/<=0 → 1.
  /// </summary>
  public static int CourseOf(OrderItem item) => item.Course is int c && c > 0 ? c : 1;

  /// <summary>Indexes of held lines in a course.</summary>
  public static IReadOnlyList<int> HeldIndexes(IReadOnlyList<OrderItem> items, int course)
  {
    var result = new List<int>();
    for (var i = 0; i < items.Count; i++)
      if (items[i].Held == true && CourseOf(items[i]) == course) result.Add(i);
    return result;
  }

  /// <summary>
  /// The fire itemChanges batch (lineId-first, index fallback). {"held": false} is the
  /// firing value. Null when the course has no held line.
  /// </summary>
  public static JsonObject? FirePayload(IReadOnlyList<OrderItem> items, int course)
  {
    var held = HeldIndexes(items, course);
    if (held.Count == 0) return null;
    var changes = new JsonArray();
    foreach (var i in held)
    {
      var o = new JsonObject();
      // An index refers to this items list's order, so it only matches a server list in the same
      // order.
      if (items[i].LineId is { } lineId) o["lineId"] = lineId; else o["index"] = i;
      o["held"] = false;
      changes.Add(o);
    }
    return new JsonObject { ["itemChanges"] = changes };
  }

  /// <summary>
  /// Reprint gate: at least one line that is not held, has a positive quantity and is not
  /// cancelled or rejected.
  /// </summary>
  public static bool HasReprintLines(IReadOnlyList<OrderItem> items) =>
    items.Any(it => it.Held != true && it.Quantity > 0 &&
      it.WorkflowStatus is not ("cancelled" or "rejected"));

  /// <summary>
  /// Flag write-confirm check — compares field by field by value against the canonical
  /// detail (absent flags read as false).
  /// </summary>
  public static bool FlagsConfirmed(KdsFlagPatch patch, OrderFile canon)
  {
    var canonLast = canon.KitchenReprint;
    if (patch.Rush is { } rush && canon.KitchenRush.GetValueOrDefault() != rush) return false;
    // The patch holds a normalised priority, so the canonical value is normalised before
    // comparing.
    if (patch.Priority is { } pri && LineFlags.NormalizeKitchenPriority(canon.KitchenPriority) != pri) return false;
    if (patch.Pinned is { } pin && canon.KitchenPinned.GetValueOrDefault() != pin) return false;
    // Not an EARLIER stamp: count only grows.
    if (patch.Reprint is { } rep && (canonLast?.N ?? 0) < (rep.N ?? 1)) return false;
    return true;
  }

  /// <summary>Fire confirms once no held line of that course remains in canon.</summary>
  public static bool FireConfirmed(int course, OrderFile canon) =>
    HeldIndexes(canon.Items, course).Count == 0;
}
