/*
 * Turns order and ticket data into kitchen-board text and timing decisions: option labels,
 * removal-modifier detection, allergen names, line and ticket clock anchors, ticket ordering,
 * WebSocket reconnect catch-up, poll scheduling, staleness and quantity text. The methods are
 * pure. Callers pass a CatchUpState into WsCatchUpStep and keep the returned state for the next
 * call. Line anchors come from OrderAnchorMs and LineAnchorMs, then feed TicketAnchorMs through
 * each TicketItem's AnchorMs.
 */
using System.Text.RegularExpressions;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// The WebSocket re-catch-up edge detector's state.
/// </summary>
public sealed record CatchUpState(bool Was = false, bool Lost = false);

/// <summary>The orders board + the line builder + the freshness stamps.</summary>
public static class LineFlags
{
    /// <summary>
    /// A line whose addedAt falls within this many ms after the order anchor counts as part of the
    /// original order, not an add-on.
    /// </summary>
    public const long LineAddedGraceMs = 60_000L;
    public const long StaleAfterMs = 90_000L;
    public const long PollIntervalMs = 30_000L;
    public const long LivePollIntervalMs = 30_000L;
    /// <summary>
    /// Serves as both the minimum wait PollDelayMs returns and the early tolerance in PollDue. With
    /// a 30000 ms interval, a poll is due once 29000 ms have passed.
    /// </summary>
    private const long PollSlackMs = 1_000L;

    static readonly HashSet<string> RemovalPrefixes = new() { "без", "no", "without", "sans", "ohne", "sin", "senza", "sem", "zonder", "bez", "utan", "uden", "uten", "ilman", "fără", "χωρίς", "ללא", "بدون", "tanpa", "không", "առանց" };
    static readonly HashSet<string> RemovalSuffixes = new() { "გარეშე", "olmadan", "nélkül", "nelkul" };
    static readonly string[] RemovalCjkStart = { "无", "不要", "去" };
    static readonly string[] RemovalCjkEnd = { "抜き", "빼고", "없이" };
    static readonly Regex RemovalMarks = new(@"^[-−–—✕✖×]\s*");
    static readonly Regex AddonPrefix = new(@"^\+\s*");
    static readonly Regex WordSplit = new(@"[\s:,.]+");

    /// <summary>
    /// Checks, in order: a dash or cross mark, a CJK start or end form, a removal word as the first
    /// word, or a trailing removal word. For example "+ no onions" becomes "no onions", whose first
    /// word "no" matches.
    /// </summary>
    public static bool IsRemovalModifier(string? text)
    {
        if (text is null) return false;
        string body = AddonPrefix.Replace(text, "").Trim();
        if (body.Length == 0) return false;
        // The mark test runs on the un-lowercased body, since the marks have no case.
        if (RemovalMarks.IsMatch(body)) return true;
        string lower = body.ToLowerInvariant();
        if (RemovalCjkStart.Any(p => lower.StartsWith(p, StringComparison.Ordinal))
            || RemovalCjkEnd.Any(p => lower.EndsWith(p, StringComparison.Ordinal))) return true;
        var words = WordSplit.Split(lower).Where(w => w.Length > 0).ToList();
        if (words.Count == 0) return false;
        // A suffix word counts only after at least one other word, so a lone suffix word is not a
        // removal.
        return RemovalPrefixes.Contains(words[0]) || (words.Count > 1 && RemovalSuffixes.Contains(words[^1]));
    }

    /// <summary>
    /// Cancelled rows show no allergens at all, and blank allergen entries are dropped.
    /// </summary>
    public static IReadOnlyList<string> RowAllergens(KitchenState state, IReadOnlyList<string> allergens) =>
        state is KitchenState.Cancelled ? new List<string>() : allergens.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();

    /// Allergen-flag codes keep just the recognised flags.
    public static IReadOnlyList<string> AllergenFlagCodes(IEnumerable<string> tags) =>
        tags.Select(t => t.Trim()).Where(t => t.Length > 0 && AllergenNames.Names.ContainsKey(t)).ToList();

    public static string AllergenFlagName(string code, string locale)
    {
        if (!AllergenNames.Names.TryGetValue(code, out var names)) return code;
        // Only the language part of the locale is used, so "de-AT" and "de_AT" both look up "de".
        // Lookup falls back to "en", then to the raw code.
        var tag = locale.ToLowerInvariant().Split('-', '_')[0];
        if (names.TryGetValue(tag, out var n) && n.Length > 0) return n;
        if (names.TryGetValue("en", out var en) && en.Length > 0) return en;
        return code;
    }

    public static IReadOnlyList<string> LineOptions(OrderItem item, ItemKitchenMeta? meta, string locale = "en")
    {
        var options = new List<string>();
        // A missing meta or an unknown id still adds a "•" placeholder, so each pick keeps a
        // visible line.
        if (item.Variants != null) foreach (var id in item.Variants.Values) options.Add(meta?.Variants.GetValueOrDefault(id) ?? "•");
        if (item.Addons != null) foreach (var id in item.Addons) options.Add("+ " + (meta?.Addons.GetValueOrDefault(id) ?? "•"));
        if (item.Modifiers != null)
            foreach (var (@internal, picks) in item.Modifiers)
                foreach (var id in picks)
                {
                    // Modifier labels and prefixes are keyed as "group:id", using the internal
                    // group key.
                    var label = meta?.Modifiers.GetValueOrDefault(@internal + ":" + id) ?? "•";
                    string? prefix = item.ModifierPrefixes?.GetValueOrDefault(@internal + ":" + id);
                    options.Add(Garvora.Core.Orders.ModifierPrefixWords.Label(label, prefix, locale));
                }
        if (item.InputValues != null)
            foreach (var iv in item.InputValues)
            {
                // Without a typed value, the last path segment of the file key is shown, e.g.
                // "uploads/x/menu.png" gives "menu.png". Entries with no label or no value are
                // skipped.
                string val = !string.IsNullOrEmpty(iv.Value) ? iv.Value! : (iv.FileKey ?? "").Split('/').Last();
                if (!string.IsNullOrWhiteSpace(iv.Label) && val.Length > 0) options.Add($"✎ {iv.Label}: {val}");
            }
        return options;
    }

    public static long? OrderAnchorMs(string? placedAt, string? createdAt) => KitchenLogic.ParseIsoMillis(placedAt) ?? KitchenLogic.ParseIsoMillis(createdAt);

    /// draft → submit lateness, graced.
    public static long? LineAddedLateMs(long? orderAnchor, string? addedAt)
    {
        if (KitchenLogic.ParseIsoMillis(addedAt) is not { } a) return null;
        // With anchor 1,000,000 an addedAt of 1,050,000 is inside the 60 s grace and yields null.
        // An addedAt of 1,070,000 is returned as is.
        return orderAnchor is { } anchor && a <= anchor + LineAddedGraceMs ? null : a;
    }

    /// <summary>
    /// A line added after the order: its addedAt lies past the grace, or, without a readable
    /// addedAt, it was first seen after the order's first sighting (seenAt 0 = an opening line).
    /// </summary>
    public static bool LineIsAddOn(long? orderAnchor, long seenAt, string? addedAt) =>
        KitchenLogic.ParseIsoMillis(addedAt) is not null ? LineAddedLateMs(orderAnchor, addedAt) is not null : seenAt > 0;

    /// Raw absolute clock arithmetic on wall ms.
    public static long? LineAnchorMs(long? orderAnchor, string? firedAt, long seenAt, string? addedAt)
    {
        // A readable addedAt decides alone, via the grace rule. Otherwise a positive seenAt stands
        // in, and 0 means the line was there from the first sighting.
        long? added = KitchenLogic.ParseIsoMillis(addedAt) is not null ? LineAddedLateMs(orderAnchor, addedAt) : (seenAt > 0 ? seenAt : null);
        long?[] candidates = { orderAnchor, KitchenLogic.ParseIsoMillis(firedAt), added };
        // The anchor is the latest non-null candidate. With order 100, firedAt 250 and a late add
        // at 400, the line's clock runs from 400.
        long? best = null;
        foreach (var c in candidates)
        {
            if (c == null) continue;
            if (best == null || c.Value > best.Value) best = c;
        }
        return best;
    }

    /// A ticket's anchor = its oldest still-COOKING line's.
    public static long? TicketAnchorMs(IReadOnlyList<TicketItem> lines, long? orderAnchor) =>
        MinOrNull(lines.Where(KitchenLogic.IsCookingNow).Select(l => l.AnchorMs))
        ?? MinOrNull(lines.Select(l => l.AnchorMs))
        ?? orderAnchor;

    static long? MinOrNull(IEnumerable<long?> values)
    {
        long? best = null;
        foreach (var v in values) { if (v == null) continue; if (best == null || v.Value < best.Value) best = v; }
        return best;
    }

    /// Rush tickets lead; the rest keep their order.
    public static IReadOnlyList<Ticket> RushFirst(IReadOnlyList<Ticket> tickets) =>
        tickets.Any(t => t.Rush) ? tickets.Where(t => t.Rush).Concat(tickets.Where(t => !t.Rush)).ToList() : tickets;

    /// Die Priorität, die der Küche übergeben wird. 0 = keine Kennzeichnung.
    public static int NormalizeKitchenPriority(int? value) => value is >= 1 and <= 3 ? value.Value : 0;

    /// Priorisierte Tickets stehen vorn (1 vor 2 vor 3), bei gleichem Rang Rush vor
    /// nicht-Rush; ungekennzeichnete Rush-Tickets stehen vor den übrigen.
    public static IReadOnlyList<Ticket> PriorityFirst(IReadOnlyList<Ticket> tickets)
    {
        // With no rush or priority flags, the input list itself is returned unchanged.
        if (!tickets.Any(t => t.Rush || t.Priority > 0)) return tickets;
        // Ranks run from priority 1 rush = 0 and priority 1 = 1 up to priority 3 = 5, then
        // unflagged rush = 6 and everything else = 7. OrderBy is stable, so equal ranks keep their
        // input order.
        static int Rank(Ticket t) => NormalizeKitchenPriority(t.Priority) is var p and > 0 ? (p - 1) * 2 + (t.Rush ? 0 : 1) : (t.Rush ? 6 : 7);
        return tickets.OrderBy(Rank).ToList();
    }

    /// Returns the next state AND whether the catch-up fetch fires.
    public static (CatchUpState State, bool FireNow) WsCatchUpStep(CatchUpState state, bool connected)
    {
        // A drop from connected records Lost, so the next reconnect can be detected.
        if (state.Was && !connected) return (new CatchUpState(Was: false, Lost: true), false);
        // Fires only on the first connected step after a recorded loss, and clears Lost so later
        // connected steps do not fire again.
        if (!state.Was && connected && state.Lost) return (new CatchUpState(Was: true, Lost: false), true);
        return (new CatchUpState(Was: connected, Lost: state.Lost), false);
    }

    static long PollIntervalFor(bool live) => live ? LivePollIntervalMs : PollIntervalMs;

    /// <summary>
    /// The remaining wait is clamped to [1000, interval], and a negative elapsed time counts as 0.
    /// For example, 30000 − 12000 gives 18000, while 30000 − 29800 = 200 is raised to 1000.
    /// </summary>
    public static long PollDelayMs(bool live, long sinceAttemptMs) =>
        Math.Clamp(PollIntervalFor(live) - Math.Max(sinceAttemptMs, 0L), PollSlackMs, PollIntervalFor(live));

    public static bool PollDue(bool live, long sinceAttemptMs) => sinceAttemptMs >= PollIntervalFor(live) - PollSlackMs;

    /// <summary>
    /// Live mode tolerates 120 s without a sync, otherwise 90 s.
    /// </summary>
    public static long StaleAfterFor(bool live) => live ? 120_000L : StaleAfterMs;

    /// <summary>
    /// With a bridge, cloud reachability picks the window in place of the live flag.
    /// </summary>
    public static long StaleAfterFor(bool live, bool bridge, bool bridgeCloudReachable) =>
        bridge ? StaleAfterFor(bridgeCloudReachable) : StaleAfterFor(live);

    /// <summary>
    /// A sync time ahead of now gives age 0, and no sync at all gives null, which IsDataStale
    /// treats as not stale.
    /// </summary>
    public static long? DataAgeMs(long nowMs, long? lastSyncAt) => lastSyncAt is { } s ? Math.Max(nowMs - s, 0L) : null;

    public static bool IsDataStale(long nowMs, long? lastSyncAt, long staleAfterMs = StaleAfterMs) =>
        DataAgeMs(nowMs, lastSyncAt) is { } age && age >= staleAfterMs;

    /// <summary>
    /// Non-finite values print "0", and whole values below 1e15 print as integers. Others round to
    /// three decimals with trailing zeros cut, e.g. 2.25 becomes "2.250" and then "2.25".
    /// </summary>
    public static string FormatQty(double quantity) =>
        !double.IsFinite(quantity) ? "0"
        : quantity == Math.Floor(quantity) && Math.Abs(quantity) < 1e15 ? ((long)quantity).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : quantity.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// Weights always keep three decimals, e.g. 0.5 gives "0.500 kg".
    /// </summary>
    public static string FormatWeightQty(double quantityKg) =>
        double.IsFinite(quantityKg) ? quantityKg.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " kg" : "0.000 kg";

    public static string FormatLineQtySuffixed(double quantity, bool soldByWeight) =>
        soldByWeight ? FormatWeightQty(quantity) : FormatQty(quantity) + "×";
}
