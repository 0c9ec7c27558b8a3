/*
 * Checks the kitchen-screen timing helpers using fixed epoch-millisecond instants. The asserts
 * cover how age and deadlines map to Fresh, Warn and Late urgency, how a ticket deadline is picked
 * from promised, scheduled or placed-plus-ETA times, how tickets are ordered for display, and when
 * a future order is held back. At builds every time on one UTC day, so T0 is noon and offsets are
 * whole multiples of Min. T and Line build tickets and lines that carry only the fields each
 * assert needs.
 */
using System.Text.Json.Nodes;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using static ValnoRen.Kitchen.KitchenLogic;

namespace ValnoRen.Tests;

/// <summary>Ticket age, deadlines, urgency, display order and course holds.</summary>
public sealed class KitchenTimingRulesTests
{
    /// <summary>
    /// One minute in milliseconds; every offset below is a multiple of it.
    /// </summary>
    private const long Min = 60_000;
    private static readonly long T0 = At("12:00");

    /// <summary>
    /// Turns a UTC clock time on a fixed day into Unix milliseconds, so "12:20" equals T0 plus 20 *
    /// Min.
    /// </summary>
    private static long At(string hhmm) => DateTimeOffset.Parse($"2025-03-01T{hhmm}:00Z").ToUnixTimeMilliseconds();

    /// <summary>
    /// Every timing field is optional, a null items list becomes empty, and the header reuses the
    /// id, so only the field under test varies.
    /// </summary>
    private static Ticket T(string id, long? anchorMs = null, long? deadlineMs = null, bool rush = false, int priority = 0,
        long? holdReleaseMs = null, IReadOnlyList<TicketItem>? items = null, string? placedAt = null, string? createdAt = null) =>
        new()
        {
            OrderId = id, LocationId = "L1", Domain = "d", HeaderNo = id, AnchorMs = anchorMs, DeadlineMs = deadlineMs, Rush = rush,
            Priority = priority, HoldReleaseMs = holdReleaseMs, Items = items ?? [], PlacedAt = placedAt, CreatedAt = createdAt,
        };

    private static TicketItem Line(KitchenState state, int? cook = null) =>
        new() { Key = "k", LineKey = "k", ItemId = "i", Name = "n", State = state, CookingTime = cook };

    [Fact]
    public void UrgencyOfMs_WarnAndLateFromTheExactMinute_NoStartIsFresh()
    {
        // Warn is at 10 minutes and late at 15. A null start has no age, so it stays Fresh. One
        // millisecond short of 10 minutes is still Fresh, exactly 10 is Warn and exactly 15 is
        // Late, so both bounds are inclusive.
        Assert.Equal(Urgency.Fresh, UrgencyOfMs(T0, null, 10, 15));
        Assert.Equal(Urgency.Fresh, UrgencyOfMs(T0 + 10 * Min - 1, T0, 10, 15));
        Assert.Equal(Urgency.Warn, UrgencyOfMs(T0 + 10 * Min, T0, 10, 15));
        Assert.Equal(Urgency.Late, UrgencyOfMs(T0 + 15 * Min, T0, 10, 15));
    }

    [Fact]
    public void TicketUrgency_DeadlineOverridesAge_AgeCountsFromPlacedBeforeCreated()
    {
        var old = T0 - 60 * Min;
        // By age alone an hour-old anchor would be Late. A deadline 6 minutes away keeps it Fresh,
        // 5 minutes away reads Warn and a deadline at now reads Late, so a set deadline replaces
        // the age rule.
        Assert.Equal(Urgency.Fresh, TicketUrgency(T0, T("a", old, T0 + 6 * Min), 10, 15));
        Assert.Equal(Urgency.Warn, TicketUrgency(T0, T("a", old, T0 + 5 * Min), 10, 15));
        Assert.Equal(Urgency.Late, TicketUrgency(T0, T("a", old, T0), 10, 15));
        // With no deadline, 12 minutes of age falls between 10 and 15, so the ticket is Warn.
        Assert.Equal(Urgency.Warn, TicketUrgency(T0, T("b", T0 - 12 * Min), 10, 15));
        // With no anchor, age counts from placedAt (10 minutes, Warn) and not from createdAt (60
        // minutes, which would be Late).
        Assert.Equal(Urgency.Warn,
            TicketUrgency(T0, T("c", placedAt: "2025-03-01T11:50:00Z", createdAt: "2025-03-01T11:00:00Z"), 10, 15));
    }

    [Fact]
    public void DeadlineMs_PromisedThenScheduledThenPlacedOrCreatedPlusEta()
    {
        const string placed = "2025-03-01T12:00:00Z", created = "2025-03-01T11:00:00Z";
        // The arguments run promised, scheduled, ETA minutes, placed, created, and the first
        // usable time wins.
        Assert.Equal(At("13:00"), KdsTicketDeadlineMs("2025-03-01T13:00:00Z", "2025-03-01T14:00:00Z", 20, placed, created));
        Assert.Equal(At("14:00"), KdsTicketDeadlineMs(null, "2025-03-01T14:00:00Z", 20, placed, created));
        // With no promised or scheduled time, placed 12:00 plus a 20-minute ETA gives 12:20. With
        // no placed time, created 11:00 plus 20 gives 11:20.
        Assert.Equal(At("12:20"), KdsTicketDeadlineMs(null, null, 20, placed, created));
        Assert.Equal(At("11:20"), KdsTicketDeadlineMs(null, null, 20, null, created));
        Assert.Equal(At("12:20"), KdsTicketDeadlineMs("2025-03-01T13:00:00", null, 20, placed, created)); // no zone: ignored
        // A zero ETA with no explicit time yields no deadline at all.
        Assert.Null(KdsTicketDeadlineMs(null, null, 0, placed, created));
    }

    [Fact]
    public void SortForDisplay_NewestReverses_PriorityOneBeforeTwo_RushBeforePlain()
    {
        // The list is in arrival order, and only priority and rush vary.
        IReadOnlyList<Ticket> oldestFirst =
            [T("plain1"), T("rush", rush: true), T("p2", priority: 2), T("p1", priority: 1), T("p1rush", rush: true, priority: 1), T("plain2")];
        // Priority 1 comes before 2, any priority comes before rush, and rush comes before plain;
        // within priority 1 the rush ticket leads. The sort order only changes ties, so Newest
        // swaps plain1 and plain2 while every ranked ticket keeps its place.
        Assert.Equal(["p1rush", "p1", "p2", "rush", "plain1", "plain2"],
            SortTicketsForDisplay(oldestFirst, KdsSortOrder.Oldest).Select(t => t.OrderId));
        Assert.Equal(["p1rush", "p1", "p2", "rush", "plain2", "plain1"],
            SortTicketsForDisplay(oldestFirst, KdsSortOrder.Newest).Select(t => t.OrderId));
    }

    [Fact]
    public void HoldRelease_DeadlineMinusLongestLivePrepAndLead()
    {
        // Only live lines count toward prep. The cancelled 40-minute line is ignored, and the
        // 20-minute queued line beats the default of the line with no cooking time.
        List<TicketItem> items = [Line(KitchenState.Queued, 20), Line(KitchenState.Cancelled, 40), Line(KitchenState.Queued)];
        const string slot = "2025-03-01T12:00:00Z";
        // A 12:00 slot minus 20 minutes of prep minus a 5-minute lead gives T0 - 25 minutes.
        Assert.Equal(T0 - 25 * Min, KitchenTiming.HoldReleaseMs(slot, T0, items, 5));
        Assert.Equal(T0 - 25 * Min, KitchenTiming.HoldReleaseMs(slot, T0, items, null)); // default lead 5
        Assert.Equal(T0 - 20 * Min, KitchenTiming.HoldReleaseMs(slot, T0, items, -3)); // a negative lead counts as 0
        Assert.Equal(T0 - 140 * Min, KitchenTiming.HoldReleaseMs(slot, T0, items, 500)); // lead capped at 120
        // The default 15 minutes of prep plus the 5-minute lead puts the release 20 minutes before
        // the slot.
        Assert.Equal(T0 - 20 * Min, KitchenTiming.HoldReleaseMs(slot, T0, [Line(KitchenState.Queued)], 5)); // default prep 15
        // Without a slot time there is no hold.
        Assert.Null(KitchenTiming.HoldReleaseMs(null, T0, items, 5));
    }

    [Fact]
    public void HeldFuture_UntilReleaseOrAStartedLine_SinksToTheEnd()
    {
        // The ticket is held while now is before the release time. At the release instant it is no
        // longer held, and a line that has already moved past Queued ends the hold early.
        var held = T("held", holdReleaseMs: T0 + Min, items: [Line(KitchenState.Queued)]);
        Assert.True(KitchenTiming.IsHeldFuture(held, T0));
        Assert.False(KitchenTiming.IsHeldFuture(held, T0 + Min));
        Assert.False(KitchenTiming.IsHeldFuture(held with { Items = [Line(KitchenState.Ready)] }, T0));
        // Held tickets sink behind the rest even when they came first.
        Assert.Equal(["plain", "held"], KitchenTiming.HeldFutureLast([held, T("plain")], T0).Select(t => t.OrderId));
    }

    [Fact]
    public void KitchenFireAt_KeepsCoursesOneToNineWithZonedTimes_CourseZeroReadsAsOne()
    {
        // Only keys 1 to 9 whose value is a time string with a zone survive. Key 10, key 0, a
        // non-time string and a number are all dropped.
        var map = KitchenTiming.SanitizeKitchenFireAt(JsonNode.Parse(
            """{"1":"2025-03-01T12:00:00Z","10":"2025-03-01T12:00:00Z","0":"2025-03-01T12:00:00Z","2":"soon","3":5}"""));
        Assert.Equal([1], map.Keys);
        // Course 0 looks up course 1 and gets its 12:00 fire time. Course 2's value was dropped,
        // so it has none.
        Assert.Equal(T0, KitchenTiming.FireAtFor(map, 0));
        Assert.Null(KitchenTiming.FireAtFor(map, 2));
    }
}
