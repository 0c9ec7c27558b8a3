using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValnoRen.Data;

/// <summary>
/// Sanitize the raw settings JSON into a <see cref="KdsAppearance"/>:
/// unknown fields ignored, known ones clamped/allow-listed, missing ones kept at the
/// built-in default.
/// </summary>
public static class KdsAppearanceParser
{
    /// <summary>Wire token of each allow-listed value, indexed by the enum member's number.</summary>
    private static readonly Dictionary<Type, string[]> Wire = new()
    {
        [typeof(KdsTheme)] = new[] { "dark", "midnight", "light", "highContrast" },
        [typeof(KdsDensity)] = new[] { "comfortable", "compact" },
        [typeof(KdsFontScale)] = new[] { "sm", "md", "lg", "xl" },
        [typeof(KdsRadius)] = new[] { "none", "sm", "md", "lg" },
        [typeof(KdsUrgencyTint)] = new[] { "header", "card", "border" },
        [typeof(KdsUrgencyPalette)] = new[] { "classic", "colorblind" },
        [typeof(KdsTimerFormat)] = new[] { "mmss", "min" },
        [typeof(KdsSortOrder)] = new[] { "oldest", "newest" },
        [typeof(KdsLiveDraftMode)] = new[] { "off", "immediate", "next" },
    };

    /// <summary>
    /// Assumes each enum member's number is a valid index into its Wire array; a member outside
    /// that range throws.
    /// </summary>
    public static string WireOf<T>(T value) where T : struct, Enum =>
        Wire[typeof(T)][Convert.ToInt32(value, CultureInfo.InvariantCulture)];

    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$");

    /// <summary>Cap on per-category color entries.</summary>
    public const int CategoryColorsMax = 200;

    /// <summary>Order-type color keys (wire names) the editor serializes.</summary>
    private static readonly string[] OrderTypeColorKeys = { "dine-in", "delivery", "pickup" };
    private static readonly Regex Hhmm = new("^([01]\\d|2[0-3]):[0-5]\\d$");

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>() : null;

    private static T OneOf<T>(JsonObject o, string key, T dflt) where T : struct, Enum
    {
        var raw = Str(o, key);
        if (raw is null) return dflt;
        var wire = Wire[typeof(T)];
        var idx = Array.IndexOf(wire, raw);
        // The wire array's position is the enum's numeric value, so reordering an array in Wire
        // silently remaps every saved value.
        return idx >= 0 ? (T)Enum.ToObject(typeof(T), idx) : dflt;
    }

    private static bool Bool(JsonObject o, string key, bool dflt) =>
        o[key] is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => dflt,
        } : dflt;

    private static int PosInt(JsonObject o, string key, int dflt, int min, int max)
    {
        if (o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return dflt;
        var d = v.GetValue<double>();
        // Non-finite numbers are rejected here so the int cast below never sees NaN or infinity.
        if (double.IsNaN(d) || double.IsInfinity(d)) return dflt;
        // Rounds half away from zero before clamping: 7.5 gives 8, -0.5 gives -1, which then
        // clamps to min.
        return Math.Clamp((int)Math.Round(d, MidpointRounding.AwayFromZero), min, max);
    }

    /// <summary>#RRGGBB accent → opaque ARGB; the alpha byte is forced on.</summary>
    private static uint Accent(JsonObject o, uint dflt)
    {
        var s = Str(o, "accent");
        if (s is null || !HexColor.IsMatch(s)) return dflt;
        return uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? 0xFF00_0000u | rgb : dflt;
    }

    private static int Columns(JsonObject o, int dflt) => o["columns"] is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.String => v.GetValue<string>() == "auto" ? 0 : dflt,
        JsonValueKind.Number => v.TryGetValue<int>(out var n) && n >= 1 && n <= 6 ? n : dflt,
        _ => dflt,
    } : dflt;

    public static KdsAppearance SanitizeAppearance(JsonNode? raw)
    {
        if (raw is not JsonObject o) return KdsAppearance.Default;
        var d = KdsAppearance.Default;
        return new KdsAppearance
        {
            Theme = OneOf(o, "theme", d.Theme), Accent = Accent(o, d.Accent), Columns = Columns(o, d.Columns),
            Density = OneOf(o, "density", d.Density), FontScale = OneOf(o, "fontScale", d.FontScale), CardRadius = OneOf(o, "cardRadius", d.CardRadius),
            WarnMin = PosInt(o, "warnMin", d.WarnMin, 1, 120), LateMin = PosInt(o, "lateMin", d.LateMin, 1, 240),
            PulseLate = Bool(o, "pulseLate", d.PulseLate), UrgencyTint = OneOf(o, "urgencyTint", d.UrgencyTint),
            UrgencyPalette = OneOf(o, "urgencyPalette", d.UrgencyPalette),
            ShowTableOrType = Bool(o, "showTableOrType", d.ShowTableOrType), ShowWaiter = Bool(o, "showWaiter", d.ShowWaiter),
            ShowSource = Bool(o, "showSource", d.ShowSource), ShowTimer = Bool(o, "showTimer", d.ShowTimer),
            TimerFormat = OneOf(o, "timerFormat", d.TimerFormat),
            ShowItemCount = Bool(o, "showItemCount", d.ShowItemCount), ShowOrderTypeIcon = Bool(o, "showOrderTypeIcon", d.ShowOrderTypeIcon),
            ShowQuantityBadge = Bool(o, "showQuantityBadge", d.ShowQuantityBadge), ShowOptions = Bool(o, "showOptions", d.ShowOptions),
            ShowComboLabel = Bool(o, "showComboLabel", d.ShowComboLabel), ShowStateLabel = Bool(o, "showStateLabel", d.ShowStateLabel),
            ShowCookingTime = Bool(o, "showCookingTime", d.ShowCookingTime), StrikeCompleted = Bool(o, "strikeCompleted", d.StrikeCompleted),
            ShowNotes = Bool(o, "showNotes", d.ShowNotes), ShowActions = Bool(o, "showActions", d.ShowActions),
            BumpRequiresConfirm = Bool(o, "bumpRequiresConfirm", d.BumpRequiresConfirm), HideDone = Bool(o, "hideDone", d.HideDone),
            SortOrder = OneOf(o, "sortOrder", d.SortOrder), HoldLeadMin = PosInt(o, "holdLeadMin", d.HoldLeadMin, 0, 120),
            OrderTypeColors = HexMap(o, "orderTypeColors", OrderTypeColorKeys, int.MaxValue),
            CategoryColors = HexMap(o, "categoryColors", null, CategoryColorsMax),
            LiveDraft = OneOf(o, "liveDraft", KdsLiveDraftMode.Off),
            LiveDraftLocations = LiveDraftLocationsOf(o),
        };
    }

    private static HashSet<string> LiveDraftLocationsOf(JsonObject a)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (a["liveDraftLocations"] is not JsonArray arr) return set;
        // Cap + bounded strings before the set: a hand-written huge array
        // must not become an equally huge set.
        foreach (var n in arr.Take(CategoryColorsMax))
        {
            // Entries that are empty or longer than 120 characters are skipped, and they still
            // count toward the Take cap.
            if (n is JsonValue jv && jv.TryGetValue(out string? s) && s.Length is > 0 and <= 120)
                set.Add(s);
        }
        return set;
    }

    // "#RRGGBB" → opaque ARGB, null on malformed (alpha byte forced on).
    private static uint? HexArgb(string? raw) => raw is not null && HexColor.IsMatch(raw)
        && uint.TryParse(raw.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
        ? 0xFF00_0000u | rgb : null;

    /// <summary>
    /// Resolve a "#RRGGBB map skipping malformed values. allowed: an additional allow-list
    /// of keys (order-type colors), or null-sentinel semantics for "any reasonable key ≤ 120".
    /// </summary>
    private static IReadOnlyDictionary<string, uint> HexMap(JsonObject a, string key, string[]? allowed, int max)
    {
        var dict = new Dictionary<string, uint>();
        if (a[key] is not JsonObject o) return dict;
        // Unbounded key strings would make the parsed dictionary proportional to
        // input size. Skip oversized keys up front and cap the result.
        var keys = (allowed ?? o.Select(p => p.Key).ToArray());
        foreach (var k in keys)
        {
            if (k.Length > 120 || k.Length == 0) continue;
            if (HexArgb(Str(o, k)) is { } argb)
            {
                dict[k] = argb;
                // The cap counts only accepted entries, so malformed values do not use up the
                // limit.
                if (dict.Count >= max) break;
            }
        }
        return dict;
    }

    private static T? Pick<T>(JsonObject o, string key) where T : struct, Enum
    {
        var raw = Str(o, key);
        if (raw is null) return null;
        var wire = Wire[typeof(T)];
        var idx = Array.IndexOf(wire, raw);
        return idx >= 0 ? (T?)Enum.ToObject(typeof(T), idx) : null;
    }

    private static int? Num(JsonObject o, string key, int max)
    {
        if (o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        var d = v.GetValue<double>();
        if (double.IsNaN(d) || double.IsInfinity(d)) return null;
        // Same rounding as PosInt, but the floor is fixed at 1, so an override can never set a
        // zero or negative minute value.
        return Math.Clamp((int)Math.Round(d, MidpointRounding.AwayFromZero), 1, max);
    }

    /// <summary>
    /// Sanitize one override object: allow-listed fields that validate are kept, the rest
    /// dropped. null when nothing survives (an empty `appearance: {}` is meaningless).
    /// </summary>
    public static KdsAppearanceOverride? SanitizeOverride(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var ov = new KdsAppearanceOverride(
            Pick<KdsTheme>(o, "theme"),
            o["columns"] is JsonValue cv ? cv.GetValueKind() switch
            {
                JsonValueKind.String => cv.GetValue<string>() == "auto" ? 0 : null,
                JsonValueKind.Number => cv.TryGetValue<int>(out var n) && n >= 1 && n <= 6 ? n : null,
                _ => null,
            } : null,
            Pick<KdsFontScale>(o, "fontScale"), Pick<KdsDensity>(o, "density"),
            Num(o, "warnMin", 120), Num(o, "lateMin", 240));
        // Record value equality: an override where every field failed validation collapses to
        // null.
        return ov == new KdsAppearanceOverride(null, null, null, null, null, null) ? null : ov;
    }

    /// <summary>
    /// Sanitize one schedule object: days are a subset of 1..7, the window is HH:mm;
    /// an all-days window is equivalent to no day restriction, so it canonicalizes
    /// to empty days. null for a shapeless node or a missing, malformed or empty
    /// (from == to) window.
    /// </summary>
    public static KdsStationSchedule? SanitizeSchedule(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var from = Str(o, "from");
        var to = Str(o, "to");
        // Equal from and to is rejected as an empty window; from later than to is kept as is.
        if (from is null || to is null || !Hhmm.IsMatch(from) || !Hhmm.IsMatch(to) || from == to) return null;
        var days = o["days"] is JsonArray arr
            ? arr.Select(n => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number ? jv.GetValue<double>() : double.NaN)
                  .Where(d => d == Math.Floor(d) && d >= 1 && d <= 7).Select(d => (int)d).Distinct().Order().ToList()
            : new List<int>();
        // Seven distinct days means every day, stored as an empty list, the same as no day
        // restriction.
        return new KdsStationSchedule(days.Count == 7 ? new List<int>() : days, from, to);
    }

    /// <summary>
    /// Sanitize one named multi-station set. Shape mirrors
    /// <see cref="SanitizeStations"/> (bounded strings, ≤50 list cap at the call
    /// site) plus a stationIds array and an active flag. Unknown ids survive
    /// unvalidated. null on shapeless nodes or a missing/empty id/name.
    /// </summary>
    private static KdsStationSet? SanitizeSet(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var id = Str(o, "id");
        if (string.IsNullOrEmpty(id)) return null;
        // The id is truncated to 40 characters rather than rejected, so two long ids sharing a
        // prefix can end up equal.
        if (id.Length > 40) id = id[..40];
        var name = Str(o, "name")?.Trim();
        if (name is { Length: > 60 }) name = name[..60];
        if (string.IsNullOrEmpty(name)) return null;
        var stationIds = o["stationIds"] is JsonArray arr
            ? arr.Select(n => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : null)
                 .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).Distinct().Take(100).ToList()
            : new List<string>();
        var rawLoc = Str(o, "locationId");
        return new KdsStationSet(id, name, string.IsNullOrEmpty(rawLoc) ? null : rawLoc, stationIds,
            o["active"] is JsonValue a && a.GetValueKind() == JsonValueKind.True,
            SanitizeOverride(o["appearance"]));
    }

    /// <summary>
    /// Sanitize the whole stationSets array: malformed entries skipped,
    /// cap 50. At most one entry per location may be active — first wins, the rest are
    /// downgraded to inactive (never dropped: a saved set keeps its content when
    /// toggled).
    /// </summary>
    public static IReadOnlyList<KdsStationSet> SanitizeStationSets(JsonNode? raw)
    {
        if (raw is not JsonArray arr) return Array.Empty<KdsStationSet>();
        var seen = new HashSet<string>();
        var list = new List<KdsStationSet>();
        foreach (var n in arr)
        {
            var s = SanitizeSet(n);
            if (s is null) continue;
            // At most one active set per location: first active wins, the rest
            // downgrade to inactive — never dropped.
            if (s.Active && !seen.Add(s.LocationId ?? ""))
                s = s with { Active = false };
            list.Add(s);
            // The cap is checked after adding, so exactly 50 entries are kept at most.
            if (list.Count >= 50) break;
        }
        return list;
    }

    /// <summary>
    /// Sanitize one named station: id/name required (a missing/empty name is
    /// malformed, not padded), categoryIds are
    /// non-empty strings, an empty locationId becomes the global sentinel null,
    /// createdAt is kept verbatim when present. Name whitespace-trimmed and
    /// capped at 60.
    /// </summary>
    private static KdsStationPreset? SanitizeStation(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var id = Str(o, "id");
        // Unlike sets, a station id is neither trimmed nor length-capped, and whitespace-only ids
        // are rejected.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var name = Str(o, "name")?.Trim();
        if (name is { Length: > 60 }) name = name[..60];
        if (string.IsNullOrWhiteSpace(name)) return null;
        var categoryIds = o["categoryIds"] is JsonArray arr
            ? arr.Select(n => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String
                ? jv.GetValue<string>() : null)
                 .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct().ToList()
            : new List<string>();
        var rawLoc = Str(o, "locationId");
        return new KdsStationPreset(id, name, categoryIds,
            string.IsNullOrWhiteSpace(rawLoc) ? null : rawLoc,
            Str(o, "createdAt"),
            o["fallback"] is JsonValue fb && fb.GetValueKind() == JsonValueKind.True)
        {
            Appearance = SanitizeOverride(o["appearance"]),
            Schedule = SanitizeSchedule(o["schedule"]),
        };
    }

    /// <summary>
    /// Sanitize the whole stations array: malformed entries skipped, ≤ 100 kept.
    /// </summary>
    public static IReadOnlyList<KdsStationPreset> SanitizeStations(JsonNode? raw)
    {
        if (raw is not JsonArray arr) return new List<KdsStationPreset>();
        // The cap applies after malformed entries are removed, so up to 100 valid stations survive
        // however many bad ones come before them.
        return arr.Select(SanitizeStation).Where(s => s is not null).Select(s => s!).Take(100).ToList();
    }

    /// <summary>
    /// Parse a raw settings-file text: duplicate JSON keys resolve last-wins,
    /// malformed → empty result.
    /// </summary>
    public static KdsSettingsFile ParseFile(string text)
    {
        JsonObject? root;
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, so any broken file ends
            // up as KdsSettingsFile.Empty rather than an exception for the caller.
            using var doc = JsonDocument.Parse(text);
            // A root that parses but is not an object, such as an array or a bare number, also
            // falls through to the empty result.
            root = LastWins(doc.RootElement) as JsonObject;
        }
        catch (JsonException) { root = null; }
        if (root is null) return KdsSettingsFile.Empty;
        return new KdsSettingsFile(SanitizeAppearance(root["appearance"]), SanitizeStations(root["stations"]))
        {
            StationSets = SanitizeStationSets(root["stationSets"]),
        };
    }

    /// <summary>Rebuild the doc into JSON nodes; later duplicate keys overwrite earlier ones.</summary>
    private static JsonNode? LastWins(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var o = new JsonObject();
                // The indexer assigns, so a repeated property name overwrites the earlier value:
                // {"theme":"dark","theme":"light"} keeps "light".
                foreach (var p in e.EnumerateObject()) o[p.Name] = LastWins(p.Value);
                return o;
            case JsonValueKind.Array:
                return new JsonArray(e.EnumerateArray().Select(LastWins).ToArray());
            // A null member reads the same as a missing one, never as a parse error.
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            default:
                // Scalars are cloned because the JsonDocument is disposed when ParseFile leaves
                // the try block.
                return JsonValue.Create(e.Clone());
        }
    }
}
