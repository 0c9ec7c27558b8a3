using System.Text.Json.Nodes;

namespace ValnoRen.Kitchen;

// Applies one server kds:draft frame to the draft map. Pure data
// transform: the caller keeps ownership of the map, the clock and re-rendering.
public static partial class KdsLiveDraftLogic {
    // Default age after which a draft that never got its clear is dropped, and
    // the wire event name the drafts arrive on.
    public const long TtlMs = 120_000;
    public const string WsEvent = "kds:draft";

    // Server caps.
    private const int MaxLines = 60;
    private const int MaxOpts = 12;

    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9A-Za-z][0-9A-Za-z_.:-]{0,79}$")]
    private static partial System.Text.RegularExpressions.Regex IdRe();

    /// <summary>
    /// Only JSON strings pass; a numeric or boolean id yields null and then fails validation as "".
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // Free-text string: control chars → space, whitespace-trim, cap length
    // — "" on the wire = null.
    private static string? Clean(string? s, int max)
    {
        // Characters below 32 and DEL become spaces before trimming, so "\tA\n" cleans to "A", and
        // embedded newlines become single spaces.
        string t = new([.. (s ?? "").Select(ch => ch < 32 || ch == 127 ? ' ' : ch)]);
        t = t.Trim();
        if (t.Length > max) t = t[..max];
        return t.Length == 0 ? null : t;
    }

    private static KdsLiveDraftLine? ParseLine(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        string itemId = Str(o["itemId"])?.Trim() ?? "";
        if (o["qty"] is not JsonValue qv || !qv.TryGetValue<double>(out double qty)) return null;
        // The negated comparison also rejects NaN, because NaN > 0 is false; infinities fail the
        // upper bound of 9999.
        if (!IdRe().IsMatch(itemId) || !(qty > 0) || qty > 9999) return null;
        var optsArr = o["opts"] as JsonArray ?? [];
        var opts = new List<string>();
        foreach (var x in optsArr)
        {
            if (Clean(Str(x), 80) is { } to) opts.Add(to);   // empty values are dropped
            // The count is checked after adding, so at most MaxOpts cleaned options are kept;
            // empty ones dropped earlier do not count toward the cap.
            if (opts.Count == MaxOpts) break;                // first MaxOpts survive
        }
        return new KdsLiveDraftLine(itemId, Clean(Str(o["name"]), 120), qty, opts, Clean(Str(o["note"]), 200));
    }

    public static KdsLiveDraft? Parse(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        string draftId = Str(o["draftId"])?.Trim() ?? "";
        string domain = Str(o["domain"])?.Trim() ?? "";
        string locationId = Str(o["locationId"])?.Trim() ?? "";
        // Domain must be present and non-empty but is not stored on the draft; location only needs
        // to be non-empty and is not checked against the id pattern.
        if (!IdRe().IsMatch(draftId) || domain.Length == 0 || locationId.Length == 0) return null;
        bool cleared = false;
        if (o["cleared"] is JsonValue cv && cv.TryGetValue<bool>(out bool cl)) cleared = cl;
        // A cleared frame drops any lines it carries, so Apply always treats it as a removal.
        var lines = cleared || o["lines"] is not JsonArray linesArr
            ? new List<KdsLiveDraftLine>()
            : (linesArr.Select(ParseLine).OfType<KdsLiveDraftLine>().Take(MaxLines)).ToList();
        return new KdsLiveDraft(draftId, locationId, Clean(Str(o["label"]), MaxLines),
            Clean(Str(o["orderNumber"]), MaxOpts), lines, cleared);
    }

    // Applies one Parse()d frame to the draft map and returns the NEW map
    // (never mutates the input). A cleared/empty-lines frame removes the draft.
    public static IReadOnlyDictionary<string, KdsLiveDraftEntry> Apply(
        IReadOnlyDictionary<string, KdsLiveDraftEntry> map, JsonNode? raw, long now)
    {
        var parsed = Parse(raw);
        if (parsed is null) return map;
        // The copy uses ordinal keys, so draft ids that differ only in case or culture rules stay
        // distinct entries.
        var next = new Dictionary<string, KdsLiveDraftEntry>(map, StringComparer.Ordinal);
        if (parsed.Cleared || parsed.Lines.Count == 0)
            return next.Remove(parsed.DraftId) ? next : map;
        next[parsed.DraftId] = new KdsLiveDraftEntry(parsed, now);
        return next;
    }

    // Drops entries older than ttlMs (a terminal can miss the clear, e.g. in a
    // reconnect gap). @return: the same map when nothing was dropped.
    public static IReadOnlyDictionary<string, KdsLiveDraftEntry> Prune(
        IReadOnlyDictionary<string, KdsLiveDraftEntry> map, long now, long ttlMs = TtlMs)
        => map.Values.All(e => now - e.ReceivedAt <= ttlMs) ? map
            : map.Where(kv => now - kv.Value.ReceivedAt <= ttlMs).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    // Live-effective mode of a draft's venue: the setpoint, gated by the
    // location allow-list (empty = all locations).
    public static ValnoRen.Data.KdsLiveDraftMode ModeFor(ValnoRen.Data.KdsAppearance ap, string locationId)
        => ap.LiveDraft == ValnoRen.Data.KdsLiveDraftMode.Off || string.IsNullOrEmpty(locationId)
            || ap.LiveDraftLocations.Count > 0 && !ap.LiveDraftLocations.Contains(locationId)
            ? ValnoRen.Data.KdsLiveDraftMode.Off : ap.LiveDraft;

    // A screen picks up drafts from its own venue only.
    public static IReadOnlyList<KdsLiveDraftEntry> ForScreen(
        IReadOnlyDictionary<string, KdsLiveDraftEntry> map, string? locationFilter,
        IReadOnlySet<string>? workLocations, ValnoRen.Data.KdsAppearance ap)
        => [.. map.Values.Where(e => locationFilter is not null
                ? e.Draft.LocationId == locationFilter
                : workLocations is null || workLocations.Contains(e.Draft.LocationId))
            .Where(e => ModeFor(ap, e.Draft.LocationId) != ValnoRen.Data.KdsLiveDraftMode.Off)
            .OrderBy(e => e.ReceivedAt)];

    // Renderer-agnostic draft → DTO mapping: the item display name is
    // resolved against whatever menu the terminal holds and ids never reach the
    // UI; lines this terminal does not keep are omitted (different station).
    // Without a menu item or wire name the deleted-item text is shown.
    public static IReadOnlyList<KdsLiveDraftView> Views(
        IReadOnlyList<KdsLiveDraftEntry> entries,
        Func<string, string?> menuName, Func<string, bool> keepItem, string deletedItem)
    {
        var result = new List<KdsLiveDraftView>();
        foreach (var e in entries)
        {
            // Line order follows the wire order, with only the lines this terminal keeps.
            var lines = e.Draft.Lines
                .Select((l, i) => (l, i))
                .Where(x => keepItem(x.l.ItemId))
                .Select(x => new KdsLiveDraftLineView($"{x.l.ItemId}:{x.i}", menuName(x.l.ItemId) ?? x.l.Name ?? deletedItem,
                    x.l.Qty, x.l.Opts, x.l.Note))
                .ToList();
            // A draft whose lines all belong to other stations produces no view at all, rather
            // than an empty card.
            if (lines.Count > 0) result.Add(new(e.Draft.DraftId, e.Draft.Label, e.Draft.OrderNumber, lines));
        }
        return result;
    }

    // Whole quantities print without decimals, fractions with up to three.
    public static string QtyText(double q)
        => q != Math.Floor(q)
            ? q.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : ((long)q).ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Value-change detect: line views compare by key, name, qty, note and opts.
    internal static readonly IEqualityComparer<KdsLiveDraftLineView> LineViewComparer = new LineViewEq();
    private sealed class LineViewEq : IEqualityComparer<KdsLiveDraftLineView>
    {
        public bool Equals(KdsLiveDraftLineView? a, KdsLiveDraftLineView? b)
            => a is not null && b is not null && a.Key == b.Key && a.Name == b.Name
               && a.Qty.Equals(b.Qty) && a.Note == b.Note && a.Opts.SequenceEqual(b.Opts);
        /// <summary>
        /// Hashing on the key alone agrees with Equals, because views that compare equal always
        /// share a key.
        /// </summary>
        public int GetHashCode(KdsLiveDraftLineView v) => v.Key.GetHashCode(StringComparison.Ordinal);
    }
}
