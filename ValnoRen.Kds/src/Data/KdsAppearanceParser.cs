/*
 * Turns saved KDS settings text into typed settings, rebuilding each value field by field from a
 * JsonNode tree so that missing, mistyped or out-of-range entries fall back to a default or to
 * null instead of throwing. ParseFile first copies the parsed document into a node tree where a
 * repeated key keeps its last value. It then hands each top-level section to its own sanitizer:
 * appearance passes through the migration step and SanitizeAppearance, and stations and station
 * sets go through list sanitizers that cap their counts. Enum settings share one table of wire
 * strings, which OneOf and Pick use for reading and WireOf uses for writing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValnoRen.Kitchen;

namespace ValnoRen.Data;

/// <summary>Parser y sanitización del appearance y del archivo completo.
/// El destino se construye explícitamente campo a campo; un valor
/// parcial/null persistido NO lanza ni envenena el resultado.</summary>
public static class KdsAppearanceParser
{
    /// <summary>
    /// The position of each wire string is the enum member's integer value: OneOf and Pick turn a
    /// matched index straight into the enum, and WireOf indexes by the enum's integer, so an array
    /// and its enum must keep the same order. An enum read through these helpers needs an entry
    /// here, or the dictionary lookup throws.
    /// </summary>
    private static readonly Dictionary<Type, string[]> Wire = new()
    {
        [typeof(KdsTheme)]          = ["dark", "midnight", "light", "highContrast"],
        [typeof(KdsDensity)]        = ["comfortable", "compact"],
        [typeof(KdsFontScale)]      = ["sm", "md", "lg", "xl"],
        [typeof(KdsRadius)]         = ["none", "sm", "md", "lg"],
        [typeof(KdsUrgencyTint)]    = ["header", "card", "border"],
        [typeof(KdsUrgencyPalette)] = ["classic", "colorblind"],
        [typeof(KdsTimerFormat)]    = ["mmss", "min"],
        [typeof(KdsSortOrder)]      = ["oldest", "newest"],
        [typeof(KdsLiveDraftMode)]      = ["off", "immediate", "next"],
        [typeof(KdsSourceScope)]        = ["all", "foreign"],
        [typeof(KdsDishAllergensMode)]  = ["onGuestAllergy", "always"],
        [typeof(KdsHeldCoursesView)]    = ["collapsed", "expanded"],
        [typeof(KdsInfoProfile)]        = ["prep", "expo"],
    };

    /// <summary>
    /// Only '#' followed by exactly six hex digits passes, so three-digit shorthand and eight-digit
    /// alpha forms are rejected.
    /// </summary>
    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$");
    /// <summary>Tipos de pedido del mapa de color.</summary>
    private static readonly string[] OrderTypeColorKeys = ["dine-in", "delivery", "pickup"];
    /// <summary>
    /// Also caps how many liveDraftLocations array elements are examined.
    /// </summary>
    public const int CategoryColorsMax = 200;
    /// <summary>Reloj del horario (24h).</summary>
    private static readonly Regex Hhmm = new("^([01]\\d|2[0-3]):[0-5]\\d$");

    /// <summary>
    /// Converts the enum to its integer and indexes the wire array; a value outside the array's
    /// range throws instead of falling back.
    /// </summary>
    public static string WireOf<T>(T value) where T : struct, Enum =>
        Wire[typeof(T)][Convert.ToInt32(value, CultureInfo.InvariantCulture)];

    /// <summary>
    /// Only a JSON string yields text; numbers, booleans, objects, arrays, explicit null and absent
    /// keys all give null.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static T OneOf<T>(JsonObject o, string key, T dflt) where T : struct, Enum
    {
        var s = Str(o, key);
        if (s is null) return dflt;
        // The match is exact and case-sensitive, so "Dark" does not match "dark" and the default
        // is kept.
        var idx = Array.IndexOf(Wire[typeof(T)], s);
        return idx >= 0 ? (T)Enum.ToObject(typeof(T), idx) : dflt;
    }

    /// <summary>
    /// Only real JSON true or false count; the string "true" or the number 1 keep the default.
    /// </summary>
    private static bool Bool(JsonObject o, string key, bool dflt) =>
        o[key] is JsonValue v
            ? v.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => dflt,
            }
            : dflt;

    /// <summary>Entero acotado: sólo número finito (no coacciona cadenas
    /// ni Infinity).</summary>
    private static int PosInt(JsonObject o, string key, int dflt, int min, int max)
    {
        // The kind must be Number, so a numeric string such as "5" is not coerced.
        if (o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return dflt;
        // Read as a double so fractional input is accepted: with min 1 and max 120, 7.5 rounds
        // away from zero to 8, 500 clamps to 120 and -3 clamps to 1.
        var d = v.GetValue<double>();
        return double.IsNaN(d) || double.IsInfinity(d)
            ? dflt
            : Math.Clamp((int)Math.Round(d, MidpointRounding.AwayFromZero), min, max);
    }

    /// <summary>
    /// A valid "#1a2b3c" becomes 0xFF1A2B3C; the top byte is always forced to FF, so the accent is
    /// opaque.
    /// </summary>
    private static uint Accent(JsonObject o, uint dflt)
    {
        var s = Str(o, "accent");
        if (s is null || !HexColor.IsMatch(s)) return dflt;
        return uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? 0xFF000000u | rgb
            : dflt;
    }

    /// <summary>Número entero 1..6 o "auto" (0); lo demás cae al default.</summary>
    private static int Columns(JsonObject o, int dflt)
    {
        // Unlike PosInt, out-of-range numbers are not clamped: 7 or 0 keep the default rather than
        // becoming 6 or 1.
        if (o["columns"] is not JsonValue v) return dflt;
        switch (v.GetValueKind())
        {
            case JsonValueKind.String:
                return v.GetValue<string>() == "auto" ? KdsAppearance.ColumnsAuto : dflt;
            // TryGetValue<int> fails for numbers that do not convert to an int, and those fall to
            // the default case.
            case JsonValueKind.Number when v.TryGetValue<int>(out var n):
                return n is >= 1 and <= 6 ? n : dflt;
            default:
                return dflt;
        }
    }

    /// <summary>
    /// Anything other than a JSON object, such as null, an array or a scalar, yields the whole
    /// default appearance; otherwise each property falls back on its own.
    /// </summary>
    public static KdsAppearance SanitizeAppearance(JsonNode? raw)
    {
        if (raw is not JsonObject o) return KdsAppearance.Default;
        var d = KdsAppearance.Default;
        // infoSchemeNotice "pending" sólo vale con un `prev` válido.
        var prev = SanitizePrev(o["infoSchemePrev"]);
        // The notice survives only when the stored prev has at least one valid field, and
        // InfoSchemePrev below is kept only together with the notice.
        var pending = Str(o, "infoSchemeNotice") == "pending" && prev is not null;
        // OrderTypeColors reads only the three fixed keys, so its int.MaxValue cap never binds,
        // while CategoryColors accepts any key up to CategoryColorsMax entries.
        return new KdsAppearance
        {
            Theme = OneOf(o, "theme", d.Theme),
            Accent = Accent(o, d.Accent),
            Columns = Columns(o, d.Columns),
            Density = OneOf(o, "density", d.Density),
            FontScale = OneOf(o, "fontScale", d.FontScale),
            CardRadius = OneOf(o, "cardRadius", d.CardRadius),
            WarnMin = PosInt(o, "warnMin", d.WarnMin, 1, 120),
            LateMin = PosInt(o, "lateMin", d.LateMin, 1, 240),
            PulseLate = Bool(o, "pulseLate", d.PulseLate),
            UrgencyTint = OneOf(o, "urgencyTint", d.UrgencyTint),
            UrgencyPalette = OneOf(o, "urgencyPalette", d.UrgencyPalette),
            ShowTableOrType = Bool(o, "showTableOrType", d.ShowTableOrType),
            ShowWaiter = Bool(o, "showWaiter", d.ShowWaiter),
            ShowSource = Bool(o, "showSource", d.ShowSource),
            SourceScope = OneOf(o, "sourceScope", d.SourceScope),
            ShowEtaCountdown = Bool(o, "showEtaCountdown", d.ShowEtaCountdown),
            DishAllergensMode = OneOf(o, "dishAllergensMode", d.DishAllergensMode),
            HeldCoursesView = OneOf(o, "heldCoursesView", d.HeldCoursesView),
            ShowTimer = Bool(o, "showTimer", d.ShowTimer),
            TimerFormat = OneOf(o, "timerFormat", d.TimerFormat),
            ShowItemCount = Bool(o, "showItemCount", d.ShowItemCount),
            ShowOrderTypeIcon = Bool(o, "showOrderTypeIcon", d.ShowOrderTypeIcon),
            ShowQuantityBadge = Bool(o, "showQuantityBadge", d.ShowQuantityBadge),
            ShowOptions = Bool(o, "showOptions", d.ShowOptions),
            ShowComboLabel = Bool(o, "showComboLabel", d.ShowComboLabel),
            ShowStateLabel = Bool(o, "showStateLabel", d.ShowStateLabel),
            ShowCookingTime = Bool(o, "showCookingTime", d.ShowCookingTime),
            StrikeCompleted = Bool(o, "strikeCompleted", d.StrikeCompleted),
            ShowNotes = Bool(o, "showNotes", d.ShowNotes),
            ShowActions = Bool(o, "showActions", d.ShowActions),
            BumpRequiresConfirm = Bool(o, "bumpRequiresConfirm", d.BumpRequiresConfirm),
            HideDone = Bool(o, "hideDone", d.HideDone),
            SortOrder = OneOf(o, "sortOrder", d.SortOrder),
            HoldLeadMin = PosInt(o, "holdLeadMin", d.HoldLeadMin, 0, 120),
            OrderTypeColors = HexMap(o, "orderTypeColors", OrderTypeColorKeys, int.MaxValue),
            CategoryColors = HexMap(o, "categoryColors", null, CategoryColorsMax),
            LiveDraft = OneOf(o, "liveDraft", KdsLiveDraftMode.Off),
            LiveDraftLocations = LiveDraftLocationsOf(o),
            InfoSchemeVersion = KdsInfoProfiles.VersionOf(o["infoSchemeVersion"]),
            InfoSchemeNotice = pending,
            InfoSchemePrev = pending ? prev : null,
        };
    }

    /// <summary>Punto de carga del appearance con la migración de la lectura
    /// legacy incluida.</summary>
    public static KdsAppearance LoadAppearance(JsonNode? raw) =>
        SanitizeAppearance(KdsInfoProfiles.Migrate(raw));

    /// <summary>Recordatorio del esquema previo; null si no queda ningún
    /// campo válido.</summary>
    public static KdsInfoSchemePrev? SanitizePrev(JsonNode? raw)
    {
        // Unlike SanitizeAppearance, a non-object yields null rather than a default value.
        if (raw is not JsonObject o) return null;

        // A three-state reader: true and false pass through, and any other kind or a missing key
        // gives null, so "not stored" stays distinct from false.
        bool? Flag(string k) =>
            o[k] is JsonValue v
                ? v.GetValueKind() switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                }
                : null;

        var prev = new KdsInfoSchemePrev(
            Flag("showWaiter"),
            Flag("showSource"),
            Pick<KdsSourceScope>(o, "sourceScope"),
            Flag("showEtaCountdown"),
            Pick<KdsDishAllergensMode>(o, "dishAllergensMode"),
            Pick<KdsHeldCoursesView>(o, "heldCoursesView"));
        // Compared against an instance whose six fields are all null, which relies on value
        // equality, so a prev with nothing usable becomes null.
        return prev == new KdsInfoSchemePrev(null, null, null, null, null, null) ? null : prev;
    }

    private static HashSet<string> LiveDraftLocationsOf(JsonObject a)
    {
        // Ordinal comparison, so ids that differ only in case are kept as separate entries and
        // exact duplicates collapse.
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (a["liveDraftLocations"] is not JsonArray arr) return set;
        // Take runs before validation, so invalid entries within the first 200 elements still use
        // up the cap; accepted ids are 1 to 120 characters long.
        foreach (var n in arr.Take(CategoryColorsMax))
            if (n is JsonValue v && v.TryGetValue<string>(out var id) && id is { Length: > 0 and <= 120 })
                set.Add(id);
        return set;
    }

    /// Único #rrggbb → ARGB opaco (para el mapa de color del tipo de pedido).
    private static uint? HexArgb(string? raw) =>
        raw != null && HexColor.IsMatch(raw) && uint.TryParse(raw.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? 0xFF000000u | rgb
            : null;

    /// Mapa hex sanitizado. Exacto: claves fijas, orden de definición.
    /// Abierto: claves válidas (1..120), tope en el orden del objeto;
    /// hex inválido = omitido.
    private static IReadOnlyDictionary<string, uint> HexMap(
        JsonObject a, string key, string[]? allowed, int max)
    {
        var m = new Dictionary<string, uint>();
        if (a[key] is not JsonObject obj) return m;
        // With a fixed key list, keys missing from the object read as absent and are skipped, and
        // keys not on the list are never examined; without a list, the object's own order decides
        // which keys survive the cap.
        var keys = allowed
            ?? [.. obj.Select(p => p.Key)];
        foreach (var id in keys)
        {
            // Empty keys and keys over 120 characters are skipped before their values are read.
            if (id.Length is > 120 or 0) continue;
            if (HexArgb(Str(obj, id)) is { } argb)
            {
                m[id] = argb;
                // Only valid entries count toward the cap: with max 200, the 201st valid key is
                // dropped, whatever invalid entries came before it.
                if (m.Count >= max) break;
            }
        }
        return m;
    }

    /// <summary>
    /// Same lookup as OneOf, but it returns null instead of a default, so overrides and prev can
    /// tell an unset field from a set one.
    /// </summary>
    private static T? Pick<T>(JsonObject o, string key) where T : struct, Enum
    {
        var s = Str(o, key);
        if (s is null) return null;
        var idx = Array.IndexOf(Wire[typeof(T)], s);
        return idx >= 0 ? (T)Enum.ToObject(typeof(T), idx) : null;
    }

    /// <summary>Entero finito acotado a 1..max, null si inválido
    /// (NaN/Infinity no coaccionan).</summary>
    private static int? Num(JsonObject o, string key, int max)
    {
        // Same rounding as PosInt with a fixed lower bound of 1: 0 clamps to 1, and 0.4 rounds to
        // 0 and then clamps to 1.
        if (o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        var d = v.GetValue<double>();
        return double.IsNaN(d) || double.IsInfinity(d)
            ? null
            : Math.Clamp((int)Math.Round(d, MidpointRounding.AwayFromZero), 1, max);
    }

    /// <summary>
    /// Columns follows the same rules as the Columns helper, but an invalid value gives null
    /// instead of a default.
    /// </summary>
    public static KdsAppearanceOverride? SanitizeOverride(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        int? cols = o["columns"] is JsonValue c
            ? c.GetValueKind() switch
            {
                JsonValueKind.String => c.GetValue<string>() == "auto" ? KdsAppearance.ColumnsAuto : null,
                JsonValueKind.Number when c.TryGetValue<int>(out var n) => (n is >= 1 and <= 6) ? n : null,
                _ => null,
            }
            : null;
        var ov = new KdsAppearanceOverride(
            Pick<KdsTheme>(o, "theme"), cols, Pick<KdsFontScale>(o, "fontScale"),
            Pick<KdsDensity>(o, "density"), Num(o, "warnMin", 120), Num(o, "lateMin", 240),
            Pick<KdsInfoProfile>(o, "infoProfile"));
        // An override in which no field survived is returned as null, so callers see no override
        // at all.
        return ov == new KdsAppearanceOverride(null, null, null, null, null, null, null) ? null : ov;
    }

    /// <summary>
    /// Both times must be zero-padded 24-hour "HH:mm", so "7:30" and "24:00" are rejected. Equal
    /// times are rejected too, but from is not checked against to, so "22:00" to "06:00" passes.
    /// </summary>
    public static KdsStationSchedule? SanitizeSchedule(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var from = Str(o, "from");
        var to = Str(o, "to");
        if (from is null || to is null || !Hhmm.IsMatch(from) || !Hhmm.IsMatch(to) || from == to) return null;
        // Non-numbers become NaN, which fails the whole-number test because NaN never equals
        // itself. For example, [3, 1, 3, 8, 2.5, "4"] yields [1, 3].
        var days = o["days"] is JsonArray da
            ? [.. da.Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
                    ? v.GetValue<double>()
                    : double.NaN)
                .Where(d => d == Math.Floor(d) && d is >= 1 and <= 7)
                .Select(d => (int)d)
                .Distinct()
                .Order()]
            : new List<int>();
        // All seven days collapse to the same empty list that a missing or non-array days value
        // produces.
        return new KdsStationSchedule(days.Count == 7 ? [] : days, from, to);
    }

    private static KdsStationSet? SanitizeSet(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var id = Str(o, "id");
        // Ids are only checked for emptiness and then cut to 40 characters.
        if (string.IsNullOrEmpty(id)) return null;
        if (id.Length > 40) id = id[..40];
        var name = Str(o, "name")?.Trim();
        // The name is trimmed, then cut to 60 characters, and only then checked for emptiness, so
        // a whitespace-only name is rejected.
        if (name is { Length: > 60 }) name = name[..60];
        if (string.IsNullOrEmpty(name)) return null;
        // Keeps non-empty strings, removes exact duplicates and keeps the first 100 distinct ids
        // in array order.
        var stationIds = o["stationIds"] is JsonArray sa
            ? sa.Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null)
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .Distinct()
                .Take(100)
                .ToList()
            : new List<string>();
        // An empty locationId is stored as null, and Active is true only for a literal JSON true.
        var locationId = Str(o, "locationId");
        return new KdsStationSet(
            id, name, locationId is { Length: > 0 } ? locationId : null, stationIds,
            o["active"] is JsonValue a && a.GetValueKind() == JsonValueKind.True,
            SanitizeOverride(o["appearance"]));
    }

    /// <summary>Tope de 50 conjuntos; un único activo por locationId.
    /// Nunca lanza (un null/no-objeto se ignora).</summary>
    public static IReadOnlyList<KdsStationSet> SanitizeStationSets(JsonNode? raw)
    {
        // Returns an empty list for a missing or non-array value; an element that does not
        // sanitize is skipped without affecting the others.
        if (raw is not JsonArray arr) return Array.Empty<KdsStationSet>();
        var result = new List<KdsStationSet>();
        var seen = new HashSet<string>();
        foreach (var node in arr)
        {
            var set = SanitizeSet(node);
            if (set is null) continue;
            // Sets without a location share the empty-string slot, so only the first active set
            // per location stays active, and later ones are kept but made inactive.
            if (set.Active && !seen.Add(set.LocationId ?? ""))
                set = set with { Active = false };
            result.Add(set);
            // The cap of 50 counts kept sets only, so skipped elements do not use it up.
            if (result.Count >= 50) break;
        }
        return result;
    }

    private static KdsStationPreset? SanitizeStation(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var id = Str(o, "id");
        // Stricter than SanitizeSet: a whitespace-only id is rejected, but the id is neither
        // trimmed nor shortened.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var name = Str(o, "name")?.Trim();
        if (name is { Length: > 60 }) name = name[..60];
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Category ids are deduplicated, but their number is not capped here.
        var ids = o["categoryIds"] is JsonArray ca
            ? ca.Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .Distinct()
                .ToList()
            : new List<string>();
        var locationId = Str(o, "locationId");
        // createdAt is passed through as any string, without format checks, and fallback is true
        // only for a literal JSON true.
        return new KdsStationPreset(id, name, ids,
            string.IsNullOrWhiteSpace(locationId) ? null : locationId,
            Str(o, "createdAt"),
            o["fallback"] is JsonValue f && f.GetValueKind() == JsonValueKind.True)
        {
            Appearance = SanitizeOverride(o["appearance"]),
            Schedule = SanitizeSchedule(o["schedule"]),
        };
    }

    public static IReadOnlyList<KdsStationPreset> SanitizeStations(JsonNode? raw)
    {
        if (raw is not JsonArray arr) return [];
        // Take runs after filtering, so up to 100 valid presets are kept even if invalid entries
        // come first.
        return arr.Select(SanitizeStation)
            .Where(p => p is not null)
            .Select(p => p!)
            .Take(100)
            .ToList();
    }

    /// <summary>El archivo guardado: appearance, stations, stationSets y
    /// stationPrinters; lo demás se ignora. JSON inválido o raíz que no es
    /// objeto caen a defaults — jamás lanza por el contenido.</summary>
    public static KdsSettingsFile ParseFile(string text)
    {
        JsonObject? root;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A root that is not an object, such as an array or a scalar, becomes null and yields
            // the empty settings file.
            root = LastWins(doc.RootElement) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }
        if (root is null) return KdsSettingsFile.Empty;
        // Sections other than these four are ignored, and each one falls back on its own when it
        // is missing or malformed.
        return new KdsSettingsFile(LoadAppearance(root["appearance"]), SanitizeStations(root["stations"]))
        {
            StationSets = SanitizeStationSets(root["stationSets"]),
            KdsPrinterLocations = KdsTicketActions.PrinterLocationsOf(root["stationPrinters"])
        };
    }

    /// Duplicados de clave = el ÚLTIMO gana; null/undefined se conservan
    /// como null.
    private static JsonNode? LastWins(JsonElement e)
    {
        // Copies the JsonDocument into mutable nodes; the document can hold repeated property
        // names, and setting each one through the indexer in turn leaves the last value, so
        // {"a":1,"a":2} gives a = 2.
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new JsonObject();
                foreach (var p in e.EnumerateObject())
                    obj[p.Name] = LastWins(p.Value);
                return obj;
            case JsonValueKind.Array:
                return new JsonArray(e.EnumerateArray().Select(LastWins).ToArray());
            // A JSON null becomes a null node, which every reader above treats the same as an
            // absent key.
            case JsonValueKind.Undefined or JsonValueKind.Null:
                return null;
            default:
                // Clone makes the value independent of the JsonDocument, which is disposed when
                // ParseFile's using block ends.
                return JsonValue.Create(e.Clone());
        }
    }
}
