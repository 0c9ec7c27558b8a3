using System.Globalization;
using System.Text.Json.Nodes;

namespace ValnoRen.Kitchen;

/// <summary>
/// Course-hold timing. A ticket with a scheduledFor slot is HELD until
/// its release time: the deadline minus the ticket's prep time and the hold lead.
/// </summary>
public static class KitchenTiming
{
    /// <summary>
    /// Lead time added before the prep window when no hold lead is configured.
    /// </summary>
    public const int HoldBufferMin = 5;
    public const int HoldLeadMaxMin = 120;
    public const int HoldDefaultPrepMin = 15;
    public const int KitchenFireAtMaxCourse = 9;
    public const int KitchenReprintFreshMin = 30;

    /// <summary>
    /// Null falls back to HoldBufferMin; other values are clamped to 0..120 minutes, so a negative
    /// lead never pushes release past the deadline.
    /// </summary>
    public static int SanitizeHoldLeadMin(int? value) =>
        value is not { } v ? HoldBufferMin : Math.Clamp(v, 0, HoldLeadMaxMin);

    public static int TicketPrepMin(IReadOnlyList<TicketItem> items)
    {
        // Cancelled lines do not count toward prep time, and a missing cooking time counts as
        // zero.
        int max = items.Where(i => i.State != KitchenState.Cancelled).Select(i => i.CookingTime ?? 0).DefaultIfEmpty(0).Max();
        // When no line has a positive cooking time, a 15-minute default stands in so held tickets
        // still release before the deadline.
        return max > 0 ? max : HoldDefaultPrepMin;
    }

    public static long? HoldReleaseMs(string? scheduledFor, long? deadlineMs, IReadOnlyList<TicketItem> items, int? leadMin)
    {
        if (string.IsNullOrWhiteSpace(scheduledFor) || deadlineMs == null) return null;
        // Example: deadline at 19:00, max prep 20 min, lead 5 min, so release is 25 minutes
        // earlier at 18:35.
        return deadlineMs.Value - ((long)TicketPrepMin(items) + SanitizeHoldLeadMin(leadMin)) * 60_000L;
    }

    /// Kitchen has started the course — a station marked it ready or served it.
    public static bool KitchenStarted(IReadOnlyList<TicketItem> items) => items.Any(i => i.State is KitchenState.Ready or KitchenState.Done);

    /// <summary>
    /// A ticket stops being held once release time passes or any line has been started, whichever
    /// comes first.
    /// </summary>
    public static bool IsHeldFuture(Ticket t, long nowMs) => t.HoldReleaseMs != null && nowMs < t.HoldReleaseMs && !KitchenStarted(t.Items);

    /// HELD-FUTURE tickets sink to the END; the rest keep their order.
    public static IReadOnlyList<Ticket> HeldFutureLast(IReadOnlyList<Ticket> tickets, long nowMs) =>
        tickets.Any(t => IsHeldFuture(t, nowMs)) ? tickets.Where(t => !IsHeldFuture(t, nowMs)).Concat(tickets.Where(t => IsHeldFuture(t, nowMs))).ToList() : tickets;

    /// Only valid course keys ("1".."9") with a valid ISO value survive.
    public static IReadOnlyDictionary<int, long> SanitizeKitchenFireAt(JsonNode? raw)
    {
        var result = new SortedDictionary<int, long>();
        if (raw is not JsonObject obj) return result;
        foreach (var (key, value) in obj)
        {
            // Only single-character keys '1' to '9' are accepted, so "10" or "01" are dropped.
            if (key.Length != 1 || key[0] < '1' || key[0] > '9') continue;
            if (value is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.String) continue;
            // A later duplicate course key would overwrite an earlier one.
            if (KitchenLogic.ParseIsoMillis(jv.GetValue<string>().Trim()) is { } at) result[key[0] - '0'] = at;
        }
        return result;
    }

    public static long? FireAtFor(IReadOnlyDictionary<int, long> map, int course) =>
        map.TryGetValue(course > 0 ? course : 1, out var v) ? v : null;

    public static bool IsKitchenReprintFresh(long? atMs, long nowMs) =>
        atMs != null && atMs.Value <= nowMs + 60_000L && nowMs - atMs.Value <= KitchenReprintFreshMin * 60_000L;

    public static string FormatKitchenClock(long ms, TimeZoneInfo? zone = null) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone ?? TimeZoneInfo.Local).ToString("HH:mm", CultureInfo.InvariantCulture);
}
