using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValnoRen.Kitchen
{
    // The guest-declared allergy contract: guest-declared codes ∪ guest note,
    // intersected with the known allergen codes, so every surface (line badge,
    // header band) highlights the same intersection from one code path.
    // Posted input (Normalize):
    //   key absent → Absent · null → Clear · object with valid codes/note → Set
    //   · anything else → Drop
    // Fetched input (Parse) is permissive: a snapshot without a valid slot is
    // "no guest allergy", never a rejection.
    public enum GuestAllergyOutcome { Absent, Clear, Set, Drop }

    /// <summary>The normalized declaration: known codes in AllergenCodes order, and the collapsed note (at most NoteMax runes) or null.</summary>
    public sealed record GuestAllergy(IReadOnlyList<string> Codes, string? Note);

    public sealed record AllergyLineView(IReadOnlyList<string> Match, DishPlate DishPlate, IReadOnlyList<string> DishCodes)
    {
        public static readonly AllergyLineView Empty = new AllergyLineView(Array.Empty<string>(), DishPlate.None, Array.Empty<string>());
    }

    public sealed record AllergyView(
        bool Band,
        IReadOnlyList<string> BandCodes,
        string? BandNote,
        bool HeaderBadge,
        IReadOnlyList<(string Line, AllergyLineView View)> Lines);

    public static class KdsGuestAllergy
    {
        public const int NoteMax = 120;

        /// Normalization over the raw request body.
        public static (GuestAllergyOutcome Outcome, GuestAllergy? Value) Normalize(JsonObject? input)
        {
            // A missing key is Absent; an explicit null reaches NormalizeValue and becomes Clear.
            if (input is null || !input.ContainsKey("guestAllergy")) return (GuestAllergyOutcome.Absent, null);
            return NormalizeValue(input["guestAllergy"]);
        }

        /// Value-scoped normalization (also used per item).
        public static (GuestAllergyOutcome Outcome, GuestAllergy? Value) NormalizeValue(JsonNode? raw)
        {
            if (raw is null) return (GuestAllergyOutcome.Clear, null);
            if (raw is not JsonObject obj) return (GuestAllergyOutcome.Drop, null);
            var codesNode = obj["codes"];
            // A non-array codes rejects the whole value; a missing codes counts as an empty list.
            if (codesNode is not null && codesNode is not JsonArray) return (GuestAllergyOutcome.Drop, null);
            var picked = new HashSet<string>(StringComparer.Ordinal);
            var arr = codesNode as JsonArray ?? new JsonArray();
            // Non-string elements are skipped and duplicates collapse; unknown codes drop out
            // below.
            foreach (var el in arr)
                if (el is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    picked.Add(v.GetValue<string>().Trim().ToLowerInvariant());
            var codes = AllergenCodes.Where(picked.Contains).ToList();
            // whitespace and control characters collapse to single spaces;
            // empty parts are dropped, so the note is trimmed as well.
            var noteVal = obj["note"] is JsonValue nv && nv.GetValueKind() == JsonValueKind.String
                ? string.Join(' ', NoteSpaces.Split(nv.GetValue<string>()).Where(w => w.Length > 0))
                : "";
            // Length is counted in code points after collapsing, so a 200-rune note keeps its
            // first 120 and an emoji counts once.
            noteVal = TruncateRunes(noteVal, NoteMax);
            // An object whose codes are all unknown and whose note is empty clears rather than
            // sets.
            if (codes.Count == 0 && noteVal.Length == 0) return (GuestAllergyOutcome.Clear, null);
            return (GuestAllergyOutcome.Set, new GuestAllergy(codes, noteVal.Length > 0 ? noteVal : null));
        }

        private static string TruncateRunes(string s, int max)
        {
            // cut after max code points, no … suffix.
            var sb = new System.Text.StringBuilder();
            var i = 0;
            foreach (var r in s.EnumerateRunes())
            {
                // Stops once max runes are copied; appending whole runes keeps surrogate pairs
                // together.
                if (i++ >= max) break;
                sb.Append(r.ToString());
            }
            return sb.ToString();
        }

        /// <summary>Fetched normalization - permissive.</summary>
        public static GuestAllergy? Parse(JsonNode? raw)
        {
            if (raw is null) return null;
            var (outcome, gv) = NormalizeValue(raw);
            // Clear and Drop both read as no guest allergy.
            return outcome == GuestAllergyOutcome.Set ? gv : null;
        }

        public static bool Has(GuestAllergy? ga) => ga is not null && (ga.Codes.Count > 0 || !string.IsNullOrWhiteSpace(ga.Note));
        /// <summary>
        /// A null state counts as live; only Done (served or paid) suppresses highlights.
        /// </summary>
        private static bool Live(KitchenState? state) => state is not KitchenState.Done;
        public static AllergyLineView LineView(KitchenState? state, IReadOnlyList<string>? allergenCodes, GuestAllergy? ga, ValnoRen.Data.KdsDishAllergensMode mode)
        {
            if (!Live(state)) return AllergyLineView.Empty;
            var declared = Has(ga);
            var declSet = declared ? ga!.Codes.ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
            var lineCodes = allergenCodes ?? System.Array.Empty<string>();
            // Line codes are compared ordinally as given and reordered to AllergenCodes; free-from
            // and unknown codes are dropped.
            var lineSet = AllergenCodes.Where(lineCodes.Contains).ToList();
            var match = lineSet.Where(declSet.Contains).ToList();
            // Matched codes are excluded so none shows twice: line {a, b} with declared {a} gives
            // match [a], dish [b].
            var dishSrc = (mode == ValnoRen.Data.KdsDishAllergensMode.Always || declared) ? lineSet.Where(c => !match.Contains(c)).ToList() : new List<string>();
            return new AllergyLineView(match, dishSrc.Count > 0 ? DishPlate.Neutral : DishPlate.None, dishSrc);
        }
        public static AllergyView View(GuestAllergy? ga, ValnoRen.Data.KdsDishAllergensMode mode, IReadOnlyList<(string Line, KitchenState? State, IReadOnlyList<string>? Codes)>? items = null)
        {
            var declared = Has(ga);
            var declSet = declared ? ga!.Codes.ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
            var note = declared && !string.IsNullOrWhiteSpace(ga!.Note) ? ga.Note!.Trim() : null;
            // Band and header badge both follow Has, so a note-only declaration shows the band
            // with an empty code list.
            return new AllergyView(
                declared,
                declared ? AllergenCodes.Where(declSet.Contains).ToList() : new List<string>(),
                note,
                declared,
                (items ?? []).Select(i => (i.Line, LineView(i.State, i.Codes, ga, mode))).ToList());
        }

        // Short name per AllergenNames; falls back to the English short name,
        // then the raw code, or to the line-flag name.
        public static readonly IReadOnlyList<string> FreeFromCodes = new[] { "gluten_free" };
        /// <summary>
        /// FreeFromCodes must stay declared above this, because static initializers run in text
        /// order. This order sets the order of every code list.
        /// </summary>
        public static readonly IReadOnlyList<string> AllergenCodes =
            AllergenNames.Codes.Where(c => !FreeFromCodes.Contains(c)).ToList();
        private static readonly Regex NoteSpaces = new(@"[\s\u0000-\u001f\u007f]+");
        public static string ShortName(string code, string locale)
        {
            var l = locale.ToLowerInvariant().Split('-', '_')[0];
            if (l == "ge") l = "ka";
            if (AllergenNames.Short.TryGetValue(code, out var sh))
            {
                // A missing short name falls through to the line-flag name only when the full-name
                // table has this locale for the code; otherwise it falls back to the English short
                // name, then to the raw code.
                if (sh.TryGetValue(l, out var v) && v.Length > 0) return v;
                if (!AllergenNames.Names.TryGetValue(code, out var nm) || !nm.ContainsKey(l))
                {
                    if (sh.TryGetValue("en", out var e) && e.Length > 0) return e;
                    return code;
                }
            }
            return LineFlags.AllergenFlagName(code, l);
        }
        public static string Names(IEnumerable<string> codes, string locale)
            => string.Join(", ", codes.Select(c => ShortName(c, locale)));

        /// <summary>
        /// Remaining-time preview. minUnit = the caller's localized minute
        /// noun ("min", "წთ"); an hour or more prints as h:mm; no thousands
        /// separators.
        /// </summary>
        public static string FormatEta(long remainingMs, string minUnit)
        {
            // The sign is dropped, so overdue and remaining times read alike; halves round up,
            // e.g. 90,000 ms gives 2 and 89,999 ms gives 1.
            var total = (long)Math.Round(Math.Abs(remainingMs) / 60000d, MidpointRounding.AwayFromZero);
            // No unit is added at an hour or more: 125 minutes prints "2:05" and 3,630,000 ms
            // prints "1:01".
            if (total >= 60) return $"{total / 60}:{total % 60:00}";
            return $"{total}{minUnit}";
        }
    }
}
