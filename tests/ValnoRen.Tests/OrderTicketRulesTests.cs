/*
 * Checks how a stored order document turns into kitchen state. The asserts cover each line's state
 * (from its workflow status or from older locked and completed flags), the order-wide aggregate,
 * tap and bump status changes, which orders count as open, course grouping, combo member states,
 * and guest allergy input and its on-screen view. Most cases index the five lines of Doc by
 * position, so reordering Doc changes which line each assert uses.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using static ValnoRen.Kitchen.KitchenLogic;

namespace ValnoRen.Tests;

/// <summary>How a stored order document becomes kitchen line state, order status, courses and allergy highlights.</summary>
public sealed class OrderTicketRulesTests
{
    // One line per workflow case: explicit status, legacy locked/completed flags, cancelled, explicit status beating the flags.
    private const string Doc = """
        {
          "orderId": "o-1", "locationId": "L1", "createdAt": "2025-03-01T12:00:00Z", "status": "pending", "unknownField": 42,
          "items": [
            { "lineId": "a", "itemId": "soup", "workflowStatus": "ready", "course": 1 },
            { "lineId": "b", "itemId": "steak", "locked": true, "course": 2, "held": true },
            { "lineId": "c", "itemId": "tea", "completed": true },
            { "lineId": "d", "itemId": "cake", "workflowStatus": "cancelled", "course": 0 },
            { "lineId": "e", "itemId": "fish", "workflowStatus": "preparing", "completed": true, "course": 1, "held": true,
              "quantity": 0.5, "soldByWeight": true }
          ]
        }
        """;

    /// <summary>
    /// Parses Doc again on every call, so each test gets its own list.
    /// </summary>
    private static List<OrderItem> Items() => GarvoraJson.Deserialize<OrderFile>(Doc).Items;

    [Fact]
    public void LineState_ExplicitWorkflowStatusWins_LegacyFlagsFallBack()
    {
        var items = Items();
        // Line a is ready by its explicit status. Line b's locked flag reads Queued, c's completed
        // flag reads Done and d is cancelled. Line e's explicit preparing wins over its completed
        // flag.
        Assert.Equal(
            [KitchenState.Ready, KitchenState.Queued, KitchenState.Done, KitchenState.Cancelled, KitchenState.Preparing],
            items.Select(i => ToKitchenState(i)));
        Assert.Equal(1, items[0].Quantity); // an omitted quantity reads as one
        // A fractional sold-by-weight quantity is kept as 0.5 and not rounded.
        Assert.Equal(0.5, items[4].Quantity);
    }

    [Fact]
    public void Aggregate_SkipsDoneAndCancelled_ReadyOnlyWhenNothingCooks()
    {
        var it = Items();
        // All five lines include queued b and preparing e, so the order is Working. With done c
        // and cancelled d skipped, a, c, d leave only ready a, so Ready. c and d alone leave
        // nothing, so Empty.
        Assert.Equal(KitchenAggregate.Working, Aggregate(it));
        Assert.Equal(KitchenAggregate.Ready, Aggregate([it[0], it[2], it[3]]));
        Assert.Equal(KitchenAggregate.Empty, Aggregate([it[2], it[3]]));
    }

    /// <summary>
    /// A tap moves Queued to preparing and Preparing to ready, and Ready goes back to preparing.
    /// Done has no target, so the result is null.
    /// </summary>
    [Theory]
    [InlineData(KitchenState.Queued, "preparing")]
    [InlineData(KitchenState.Preparing, "ready")]
    [InlineData(KitchenState.Ready, "preparing")]
    [InlineData(KitchenState.Done, null)]
    public void TapTransition_CyclesQueuedPreparingReady_FinalLinesDoNotMove(KitchenState state, string? target) =>
        Assert.Equal(target, TapTransition(state));

    [Fact]
    public void StatusAfterBump_FullyReadyPromotesOpenOrBlankOrders_NotPaidOnes()
    {
        var it = Items();
        List<OrderItem> ready = [it[0], it[3]];
        // Lines a and d are ready and cancelled, so the order is fully ready. Pending and a blank
        // status both move to ready whatever the third argument is, but paid yields null, which
        // means no status is written.
        Assert.Equal("ready", OrderStatusAfterBump("pending", ready, true));
        Assert.Equal("ready", OrderStatusAfterBump(" ", ready, false));
        Assert.Null(OrderStatusAfterBump("paid", ready, true));
    }

    [Fact]
    public void StatusAfterBump_RecallReopensReady_ProductiveChangePushesNewToInProgress()
    {
        var it = Items();
        List<OrderItem> working = [it[0], it[1]];
        // Lines a and b still cook, so a ready order drops back to in_progress. New moves to
        // in_progress only when the third argument is true. In_progress already matches, so the
        // result is null.
        Assert.Equal("in_progress", OrderStatusAfterBump("ready", working, false));
        Assert.Equal("in_progress", OrderStatusAfterBump("new", working, true));
        Assert.Null(OrderStatusAfterBump("new", working, false));
        Assert.Null(OrderStatusAfterBump("in_progress", working, true));
    }

    [Fact]
    public void IsOpenOrder_BlankStatusIsOpen_PlacedOnlyBeforeAcceptance_NeedsItems()
    {
        // A null status with one item is open, but zero items is not. Placed counts as open only
        // with the guest-before-acceptance switch on, and that switch does not reopen a ready
        // order.
        Assert.True(IsOpenOrder(null, 1));
        Assert.False(IsOpenOrder("", 0));
        Assert.False(IsOpenOrder("placed", 1));
        Assert.True(IsOpenOrder("placed", 1, guestBeforeAcceptance: true));
        Assert.False(IsOpenOrder("ready", 1, guestBeforeAcceptance: true));
    }

    [Fact]
    public void IsKitchenOpenOrder_PastKitchenOrderShowsWhileALineCooks_WithinTwelveHours()
    {
        var now = DateTimeOffset.Parse("2025-03-01T12:00:00Z").ToUnixTimeMilliseconds();
        // Builds a paid summary with one ItemIds entry per line status given.
        static OrderSummary Paid(string updatedAt, params string?[] lineStatuses) => new()
        {
            OrderId = "p", Status = "paid", UpdatedAt = updatedAt, ItemsCount = lineStatuses.Length,
            ItemIds = lineStatuses.Select(s => new ItemIdRef { Id = "i", S = s }).ToList(),
        };
        // A new order is open, but the same order flagged as a guest draft is not.
        Assert.True(IsKitchenOpenOrder(new OrderSummary { OrderId = "n", Status = "new", ItemsCount = 1 }, false, now));
        Assert.False(IsKitchenOpenOrder(new OrderSummary { OrderId = "g", Status = "new", ItemsCount = 1, GuestDraft = true }, false, now));
        // A paid order updated 11 hours ago still shows because its null-status line counts as
        // cooking. One updated 13 hours ago is gone even with a new line. Ready and served lines
        // alone do not keep it open.
        Assert.True(IsKitchenOpenOrder(Paid("2025-03-01T01:00:00Z", "ready", null), false, now));
        Assert.False(IsKitchenOpenOrder(Paid("2025-02-28T23:00:00Z", "new"), false, now));
        Assert.False(IsKitchenOpenOrder(Paid("2025-03-01T11:00:00Z", "ready", "served"), false, now));
    }

    [Fact]
    public void Courses_GroupByFloorThenHeld_CollapseHeldUnlessOpened_CountSkipsCancelled()
    {
        var items = Items().AsEnumerable().Reverse().ToList(); // a held course-1 line comes first
        // A missing course reads as 0. Course 2 is passed as opened, so its held group stays
        // expanded.
        var g = KdsCourses.Groups(items, i => i.Course ?? 0, i => i.Held == true, i => ToKitchenState(i),
            KdsHeldCoursesView.Collapsed, [2]);
        // Groups sort by course, then unheld before held. Course 0 (line d) and a missing course
        // (line c) both land in course 1.
        Assert.Equal([(1, false), (1, true), (2, true)], g.Select(x => (x.Course, x.Held)));
        Assert.Equal(["d", "c", "a"], g[0].Items.Select(i => i.LineId));
        // Count skips cancelled d, so the three listed lines count as 2.
        Assert.Equal(2, g[0].Count);
        // Held course 1 holds line e and is collapsed, so its items are hidden but still counted.
        Assert.True(g[1].Collapsed);
        Assert.Empty(g[1].Items);
        Assert.Equal(1, g[1].Count);
        Assert.Equal("b", Assert.Single(g[2].Items).LineId);
        // In Expanded mode no group collapses, even without an opened list.
        Assert.DoesNotContain(KdsCourses.Groups(items, i => i.Course ?? 0, i => i.Held == true, i => ToKitchenState(i),
            KdsHeldCoursesView.Expanded), x => x.Collapsed);
    }

    [Fact]
    public void ComboMembers_OwnStatusElseLine_SharedStatusIsTheLines_MixedIsPreparing()
    {
        var combo = GarvoraJson.Deserialize<OrderItem>("""
            { "lineId": "k", "itemId": "menu", "workflowStatus": "new",
              "comboMembers": { "k#m0": { "workflowStatus": "ready" }, "k#m1": { "workflowStatus": "preparing" } } }
            """);
        // A member with its own status uses it. An unknown member key or a null key falls back to
        // the line's own new status, which reads as Queued.
        Assert.Equal(KitchenState.Ready, KitchenStateOf(combo, "k#m0"));
        Assert.Equal(KitchenState.Queued, KitchenStateOf(combo, "k#m2"));
        Assert.Equal(KitchenState.Queued, KitchenStateOf(combo, null));
        // Setting m1 to ready makes both members ready, so the line's shared status becomes ready.
        // Setting it to served leaves m0 ready and m1 served, and that mix reads as preparing.
        Assert.Equal("ready", ComboMembers.Apply(combo, ["k#m1"], new Dictionary<string, string> { ["k#m1"] = "ready" }).WorkflowStatus);
        var mixed = ComboMembers.Apply(combo, ["k#m1"], new Dictionary<string, string> { ["k#m1"] = "served" });
        Assert.Equal("preparing", mixed.WorkflowStatus);
        // Writes the applied member map back through ToJson, so KitchenStateOf reads m1 as Done
        // and m0 as unchanged.
        var stored = combo with { ComboMembers = ComboMembers.ToJson(mixed.Members) };
        Assert.Equal(KitchenState.Done, KitchenStateOf(stored, "k#m1"));
        Assert.Equal(KitchenState.Ready, KitchenStateOf(stored, "k#m0"));
    }

    [Fact]
    public void GuestAllergy_PostedInput_SortsIntoAbsentClearSetDrop()
    {
        // A body with no guestAllergy key is Absent, while an explicit null means Clear. A bare
        // string, or codes that are not an array, is Drop.
        Assert.Equal(GuestAllergyOutcome.Absent, KdsGuestAllergy.Normalize(new JsonObject()).Outcome);
        Assert.Equal(GuestAllergyOutcome.Clear, KdsGuestAllergy.Normalize(new JsonObject { ["guestAllergy"] = null }).Outcome);
        Assert.Equal(GuestAllergyOutcome.Drop, KdsGuestAllergy.NormalizeValue(JsonValue.Create("nuts")).Outcome);
        Assert.Equal(GuestAllergyOutcome.Drop, KdsGuestAllergy.NormalizeValue(new JsonObject { ["codes"] = "nuts" }).Outcome);
        // Unrecognised codes plus a blank note leave nothing to keep, and that reads as Clear
        // rather than Drop.
        Assert.Equal(GuestAllergyOutcome.Clear,
            KdsGuestAllergy.NormalizeValue(JsonNode.Parse("""{"codes":["martian"],"note":"  "}""")).Outcome);
        // Codes are trimmed before matching. In the note, runs of spaces, tabs and newlines
        // collapse to single spaces and the ends are trimmed.
        var (outcome, ga) = KdsGuestAllergy.NormalizeValue(
            JsonNode.Parse("""{"codes":[" Dairy","nuts","nuts",7,"gluten_free"],"note":" no\n  butter\t please "}"""));
        Assert.Equal(GuestAllergyOutcome.Set, outcome);
        Assert.Equal(["nuts", "dairy"], ga!.Codes); // canonical order, lower-cased, once; free-from and non-strings dropped
        Assert.Equal("no butter please", ga.Note);
        // Each of the 130 emoji is one rune but two UTF-16 units, so the cap is counted in runes
        // and keeps exactly NoteMax of them.
        var longNote = KdsGuestAllergy.Parse(new JsonObject { ["note"] = string.Concat(Enumerable.Repeat("🍕", 130)) })!.Note!;
        Assert.Equal(KdsGuestAllergy.NoteMax, longNote.EnumerateRunes().Count());
    }

    [Fact]
    public void AllergyView_DeclaredCodesMatchLines_DishCodesShowOnlyWhenDeclaredOrAlways()
    {
        var ga = KdsGuestAllergy.Parse(JsonNode.Parse("""{"codes":["dairy"],"note":"lactose"}"""));
        // In OnGuestAllergy mode the preparing line with nuts and dairy matches the declared
        // dairy, and nuts shows as a neutral dish code.
        var view = KdsGuestAllergy.View(ga, KdsDishAllergensMode.OnGuestAllergy,
            [("l1", KitchenState.Preparing, ["nuts", "dairy"]), ("l2", KitchenState.Done, ["dairy"])]);
        // Declared codes and a note turn on both the band and the header badge.
        Assert.True(view.Band && view.HeaderBadge);
        Assert.Equal(["dairy"], view.BandCodes);
        Assert.Equal("lactose", view.BandNote);
        Assert.Equal(["dairy"], view.Lines[0].View.Match);
        Assert.Equal(["nuts"], view.Lines[0].View.DishCodes);
        Assert.Equal(DishPlate.Neutral, view.Lines[0].View.DishPlate);
        Assert.Empty(view.Lines[1].View.Match); // a served line is no longer highlighted

        // With no guest allergy, OnGuestAllergy shows no plate, while Always still lists the dish
        // codes.
        Assert.Equal(DishPlate.None, KdsGuestAllergy.LineView(KitchenState.Queued, ["nuts"], null, KdsDishAllergensMode.OnGuestAllergy).DishPlate);
        Assert.Equal(["nuts"], KdsGuestAllergy.LineView(KitchenState.Queued, ["nuts"], null, KdsDishAllergensMode.Always).DishCodes);
        // A note alone still raises the band, with an empty code list.
        var noteOnly = KdsGuestAllergy.View(KdsGuestAllergy.Parse(new JsonObject { ["note"] = "celiac" }), KdsDishAllergensMode.OnGuestAllergy, []);
        Assert.True(noteOnly.Band);
        Assert.Empty(noteOnly.BandCodes);
    }
}
