/*
 * Classifies kitchen orders and order lines, maps workflow status strings to kitchen states, and
 * formats elapsed times and urgency for the kitchen display. Order checks build on smaller ones:
 * IsKitchenOpenOrder drops guest drafts, then tests open statuses, then falls back to attention
 * statuses inside a time window. Line state flows through ToKitchenState into Aggregate, which
 * drives OrderStatusAfterBump. BumpCanonVerdict re-reads a fresh order to judge planned line
 * transitions. Every timing helper relies on ParseIsoMillis, so a timestamp without an explicit
 * zone counts as missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Garvora.Auth.Canon;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// A planned move of one line from Before to Target. LineId is preferred over Index when the line
/// is looked up again, and a null MemberKey means the whole line rather than one combo member.
/// </summary>
public sealed record LineTransition(string LineId, int Index, KitchenState Before, KitchenState Target, string? MemberKey = null)
{
}

public static class KitchenLogic
{
    public const string GuestPlacedStatus = "placed";
    public const float BrightnessSystem = -1f;
    public const int KdsEtaWarnLeadMin = 5;
    /// <summary>
    /// 12 hours, or 43,200,000 ms, measured from the order's UpdatedAt in IsKitchenOpenOrder.
    /// </summary>
    public const long KitchenAttentionWindowMs = 12L * 60 * 60 * 1000;
    /// <summary>The smallest tap target on the kitchen screens, in device-independent pixels.</summary>
    public const double MinHitTargetDip = 48;

    /// <summary>
    /// The empty string is included so that a null or blank status, once normalized, still counts
    /// as a cart status.
    /// </summary>
    private static readonly HashSet<string> GuestCartStatuses = new() { "", "new" };

    public static readonly IReadOnlySet<string> OpenStatuses =
        new HashSet<string> { "new", "pending", "in_progress" };

    public static readonly IReadOnlySet<string> KitchenOrderStatuses =
        new HashSet<string> { "new", "pending", "in_progress", GuestPlacedStatus };

    /// <summary>
    /// These orders have left the open flow, but they reappear on the kitchen screen while any item
    /// still needs the kitchen.
    /// </summary>
    private static readonly HashSet<string> KitchenAttentionOrderStatuses = new()
    {
        "paid", "completed", "awaiting_pickup", "delivering", "ready", "served"
    };

    private static readonly HashSet<string> KitchenDoneItemStatuses = new()
    {
        "ready", "served", "paid", "cancelled", "rejected"
    };

    /// <summary>
    /// Requires an explicit Z or offset, so a time without a zone is rejected instead of being read
    /// in the machine's local zone.
    /// </summary>
    private static readonly Regex IsoWithZone = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:\d{2})$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Dine-in tickets show the table, or the noTable text, followed by the order type name if
    /// there is one; for example "T4 · Bar". Other types use the name, or else baseLabel applied to
    /// the raw type.
    /// </summary>
    public static string TicketTypeLabel(Ticket ticket, string noTable, Func<string, string> baseLabel)
    {
        var orderTypeName = string.IsNullOrEmpty(ticket.OrderTypeName) ? null : ticket.OrderTypeName;
        if (ticket.OrderType == "dine-in")
        {
            var table = string.IsNullOrEmpty(ticket.TableName) ? noTable : ticket.TableName;
            return orderTypeName == null ? table : $"{table} · {orderTypeName}";
        }

        return orderTypeName ?? baseLabel(ticket.OrderType);
    }

    public static IReadOnlySet<string> OpenOrderStatuses(bool guestBeforeAcceptance) =>
        guestBeforeAcceptance ? KitchenOrderStatuses : OpenStatuses;

    public static bool IsOpenOrder(string? status, int itemsCount, bool guestBeforeAcceptance = false)
    {
        // A blank status is not rejected here, so an order with no status but with items counts as
        // open. This lookup is case-sensitive, unlike the item checks.
        if (!string.IsNullOrWhiteSpace(status) && !OpenOrderStatuses(guestBeforeAcceptance).Contains(status!))
            return false;
        return itemsCount > 0;
    }

    /// <summary>
    /// A line is a draft only if the flag is true, it has no placed time, and its trimmed,
    /// lowercased status is blank or "new".
    /// </summary>
    public static bool IsGuestCartDraftEntry(bool? guestDraft, string? placedAt, string? status) =>
        guestDraft == true
        && string.IsNullOrWhiteSpace(placedAt)
        && GuestCartStatuses.Contains((status ?? "").Trim().ToLowerInvariant());

    public static bool ItemNeedsKitchen(string? itemStatus)
    {
        // A missing status is treated as "new", so such an item needs the kitchen.
        var itemStatusNorm = string.IsNullOrWhiteSpace(itemStatus) ? "new" : itemStatus!.Trim().ToLowerInvariant();
        return !KitchenDoneItemStatuses.Contains(itemStatusNorm);
    }

    public static bool OrderNeedsKitchenAttention(string? orderStatus, IEnumerable<string?> itemStatuses)
    {
        var orderStatusNorm = (orderStatus ?? "").Trim().ToLowerInvariant();
        return KitchenAttentionOrderStatuses.Contains(orderStatusNorm) && itemStatuses.Any(ItemNeedsKitchen);
    }

    public static bool IsKitchenOpenOrder(OrderSummary order, bool guestBeforeAcceptance, long nowMs)
    {
        if (order.ItemsCount <= 0) return false;
        if (IsGuestCartDraftEntry(order.GuestDraft, order.PlacedAt, order.Status)) return false;
        if (IsOpenOrder(order.Status, order.ItemsCount, guestBeforeAcceptance)) return true;
        // The item statuses come from the S field of each ItemIds entry.
        if (!OrderNeedsKitchenAttention(order.Status, order.ItemIds.Select(r => r.S))) return false;
        var anchor = ParseIsoMillis(order.UpdatedAt);
        // A missing or unparseable UpdatedAt gives false. An update 11 hours ago gives true; one
        // 13 hours ago gives false.
        return anchor is long ts && nowMs - ts <= KitchenAttentionWindowMs;
    }

    /// <summary>
    /// Done and Cancelled lines are ignored. The result is Empty if no line is active, Ready if
    /// every active line is ready, and Working otherwise. For example, ready, served and preparing
    /// lines give Working.
    /// </summary>
    public static KitchenAggregate Aggregate(IEnumerable<OrderItem> items)
    {
        var active = 0;
        var notReady = 0;
        foreach (var item in items)
        {
            switch (ToKitchenState(item))
            {
                case KitchenState.Done:
                case KitchenState.Cancelled:
                    continue;
                case KitchenState.Ready:
                    active++;
                    break;
                default:
                    active++;
                    notReady++;
                    break;
            }
        }

        if (active == 0) return KitchenAggregate.Empty;
        return notReady == 0 ? KitchenAggregate.Ready : KitchenAggregate.Working;
    }

    /// <summary>
    /// A null result means the order status should stay as it is.
    /// </summary>
    public static string? OrderStatusAfterBump(
        string? previousStatus,
        IReadOnlyList<OrderItem> updatedItems,
        bool hasProductiveChange)
    {
        var prev = string.IsNullOrWhiteSpace(previousStatus) ? null : previousStatus;
        var aggregate = Aggregate(updatedItems);
        // The order becomes "ready" only if its previous status is blank or a kitchen status, so a
        // status such as "paid" is not pulled back.
        if (aggregate == KitchenAggregate.Ready && (prev is null || KitchenOrderStatuses.Contains(prev))) return "ready";
        // A ready order goes back to in_progress when a line is reopened.
        if (aggregate == KitchenAggregate.Working && prev == "ready") return "in_progress";
        // A productive change pushes a blank, new, pending or placed order into in_progress. Any
        // other combination returns null.
        var pushLike = prev is null or "new" or "pending" or GuestPlacedStatus;
        return hasProductiveChange && pushLike ? "in_progress" : null;
    }

    public static string DeriveWorkflowStatus(bool? locked, bool? completed)
    {
        if (completed == true) return "served";
        if (locked == true) return "accepted";
        return "new";
    }

    public static KitchenState ToKitchenState(string? workflowStatus, bool? locked, bool? completed)
    {
        // An explicit workflowStatus wins. Only when it is null are the flags used: completed
        // gives "served" (Done), and locked gives "accepted" (Queued).
        var ws = workflowStatus ?? DeriveWorkflowStatus(locked, completed);
        // Any unlisted string, including "accepted", falls through to Queued.
        return ws switch
        {
            "preparing" => KitchenState.Preparing,
            "ready" => KitchenState.Ready,
            "served" or "paid" => KitchenState.Done,
            "cancelled" or "rejected" => KitchenState.Cancelled,
            _ => KitchenState.Queued,
        };
    }

    public static KitchenState ToKitchenState(string? workflowStatus)
        => ToKitchenState(workflowStatus, null, null);

    public static KitchenState ToKitchenState(OrderItem item)
        => ToKitchenState(item.WorkflowStatus, item.Locked, item.Completed);

    /// <summary>
    /// A member key reads that combo member's status instead of the line's own.
    /// </summary>
    public static KitchenState KitchenStateOf(OrderItem item, string? memberKey)
        => memberKey == null ? ToKitchenState(item) : ToKitchenState(ComboMembers.MemberStatus(item, memberKey));

    /// <summary>
    /// Compares each transition with the line's current state in the fresh order. A line that can
    /// no longer be found counts as Changed.
    /// </summary>
    public static CanonVerdict BumpCanonVerdict(OrderFile fresh, IReadOnlyList<LineTransition> transitions)
    {
        return CanonConfirm.Combine(
            transitions.Select(t =>
            {
                // Index is used only when LineId is null and the index is within range.
                var current = t.LineId != null
                    ? fresh.Items.FirstOrDefault(i => i.LineId == t.LineId)
                    : t.Index >= 0 && t.Index < fresh.Items.Count
                        ? fresh.Items[t.Index]
                        : null;
                if (current != null)
                    return CanonConfirm.Verdict<KitchenState?>(t.Before, t.Target, KitchenStateOf(current, t.MemberKey));
                return CanonVerdict.Changed;
            }).ToList()
        );
    }

    /// <summary>
    /// Collects every line now in the Ready state as a move back to "preparing". The Name field is
    /// left empty.
    /// </summary>
    public static IReadOnlyList<(TicketItem Line, string Target)> RecallTransitions(OrderFile detail)
    {
        var list = new List<(TicketItem, string)>();
        for (var idx = 0; idx < detail.Items.Count; idx++)
        {
            var cur = detail.Items[idx];
            if (ToKitchenState(cur) != KitchenState.Ready) continue;
            // Lines without an id get an "idx-N" key so they can still be addressed.
            var key = cur.LineId ?? $"idx-{idx}";
            list.Add((
                new TicketItem
                {
                    Key = key,
                    LineKey = key,
                    LineId = cur.LineId,
                    Index = idx,
                    ItemId = cur.ItemId,
                    Name = "",
                    Quantity = cur.Quantity,
                    SoldByWeight = cur.SoldByWeight == true,
                    State = KitchenState.Ready,
                },
                "preparing"
            ));
        }
        return list;
    }

    /// <summary>
    /// A tap cycles Queued to Preparing to Ready and back to Preparing. Done and Cancelled lines
    /// return null.
    /// </summary>
    public static string? TapTransition(KitchenState state)
    {
        return state switch
        {
            KitchenState.Queued => "preparing",
            KitchenState.Preparing => "ready",
            KitchenState.Ready => "preparing",
            _ => null,
        };
    }

    public static long? ParseIsoMillis(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        if (!IsoWithZone.IsMatch(iso)) return null;
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dto))
            return null;
        return dto.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Negative values are clamped to 0, and the hours form drops seconds. For example, 3,725,000
    /// ms is 3725 s, shown as "1:02"; 125,000 ms is shown as "2:05".
    /// </summary>
    public static string FormatDuration(long ms)
    {
        var total = Math.Max(ms / 1000, 0);
        var h = total / 3600;
        var m = (total % 3600) / 60;
        var s = total % 60;
        return h > 0 ? $"{h}:{m:00}" : $"{m}:{s:00}";
    }

    public static string FormatElapsed(long nowMs, string createdAtIso)
    {
        var start = ParseIsoMillis(createdAtIso);
        if (start is not long ms) return "—";
        return FormatDuration(nowMs - ms);
    }

    public static string FormatTimerKds(long ms, KdsTimerFormat format, string minUnit)
    {
        // The minute format truncates to whole minutes, so 119,999 ms shows as "1" followed by
        // minUnit.
        if (format != KdsTimerFormat.Min) return FormatDuration(ms);
        var totalSec = Math.Max(ms / 1000, 0);
        var mins = totalSec / 60;
        return $"{mins}{minUnit}";
    }

    public static string FormatElapsedKds(long nowMs, string createdAtIso, KdsTimerFormat format, string minUnit) =>
        FormatElapsedKdsMs(nowMs, ParseIsoMillis(createdAtIso), format, minUnit);

    public static string FormatElapsedKdsMs(long nowMs, long? startMs, KdsTimerFormat format, string minUnit)
    {
        if (startMs is not long ms) return "—";
        return FormatTimerKds(nowMs - ms, format, minUnit);
    }

    public static IReadOnlyList<Ticket> SortTicketsForDisplay(IReadOnlyList<Ticket> tickets, KdsSortOrder order)
    {
        // Newest reverses the input order, and PriorityFirst is applied after that.
        var list = order == KdsSortOrder.Newest
            ? tickets.Reverse().ToList()
            : tickets;
        return LineFlags.PriorityFirst(list);
    }

    /// <summary>
    /// A setting override, when present, takes precedence over the appearance value. The same holds
    /// for the two methods below.
    /// </summary>
    public static int EffectiveWarnMin(KdsSettings settings, KdsAppearance ap) =>
        settings.WarnMinOverride ?? ap.WarnMin;

    public static int EffectiveLateMin(KdsSettings settings, KdsAppearance ap) =>
        settings.LateMinOverride ?? ap.LateMin;

    public static bool EffectiveHideDone(KdsSettings settings, KdsAppearance ap) =>
        settings.HideDoneOverride ?? ap.HideDone;

    /// <summary>
    /// The deadline is chosen in order: promised time, then scheduled time, then the anchor plus
    /// the ETA. For example, a placedAt time with an ETA of 15 minutes gives that time plus 900,000
    /// ms.
    /// </summary>
    public static long? KdsTicketDeadlineMs(
        string? promisedReadyAt, string? scheduledFor, int? etaMinutes,
        string? placedAt, string createdAt)
    {
        if (ParseIsoMillis(promisedReadyAt) is long promised)
            return promised;
        if (ParseIsoMillis(scheduledFor) is long scheduled)
            return scheduled;
        // A null or non-positive ETA gives no deadline.
        if (etaMinutes is not > 0)
            return null;
        // placedAt is preferred; createdAt is used when placedAt is missing or unparseable.
        var anchor = ParseIsoMillis(placedAt) ?? ParseIsoMillis(createdAt);
        return anchor is null ? null : anchor.Value + etaMinutes.Value * 60_000L;
    }

    /// <summary>
    /// Remaining time of zero or less is Late; time within the lead is Warn. The default lead of 5
    /// minutes is 300,000 ms.
    /// </summary>
    public static Urgency UrgencyFromDeadline(long remainingMs, int leadMin = KdsEtaWarnLeadMin)
    {
        if (remainingMs <= 0) return Urgency.Late;
        if (remainingMs > leadMin * 60_000L) return Urgency.Fresh;
        return Urgency.Warn;
    }

    /// <summary>
    /// A ticket with a deadline is judged by the time left before it; otherwise it is judged by age
    /// against warnMin and lateMin.
    /// </summary>
    public static Urgency TicketUrgency(long nowMs, Ticket ticket, int warnMin, int lateMin)
    {
        if (ticket.DeadlineMs is long deadline)
            return UrgencyFromDeadline(deadline - nowMs);
        return UrgencyOfMs(nowMs, ticket.AgeAnchorMs, warnMin, lateMin);
    }

    public static Urgency UrgencyOf(long nowMs, string createdAtIso, int warnMin, int lateMin) =>
        UrgencyOfMs(nowMs, ParseIsoMillis(createdAtIso), warnMin, lateMin);

    /// <summary>
    /// An unknown start counts as Fresh. Minutes are fractional, so 9.5 minutes with warnMin 10 is
    /// still Fresh.
    /// </summary>
    public static Urgency UrgencyOfMs(long nowMs, long? startMs, int warnMin, int lateMin)
    {
        if (startMs is not long ms) return Urgency.Fresh;
        var mins = (nowMs - ms) / 60_000.0;
        if (mins >= lateMin) return Urgency.Late;
        if (mins >= warnMin) return Urgency.Warn;
        return Urgency.Fresh;
    }

    public static bool IsCookingNow(TicketItem item) =>
        !item.Held && item.State is KitchenState.Queued or KitchenState.Preparing;

    public static bool IsHeldPending(TicketItem item) =>
        item.Held && item.State is not (KitchenState.Ready or KitchenState.Done or KitchenState.Cancelled);

    /// <summary>
    /// A ticket stays on the rail while any line is cooking, meaning it is not held and is queued
    /// or preparing. It also stays while any held line is not yet ready, done or cancelled.
    /// </summary>
    public static bool KeepsTicketOnRail(IReadOnlyList<TicketItem> items)
    {
        if (items.Any(IsCookingNow)) return true;
        return items.Any(IsHeldPending);
    }
}
