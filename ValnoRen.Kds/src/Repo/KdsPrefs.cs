/*
 * Stores one device's kitchen preferences and launch mode in a single JSON file under fixed wire
 * keys. Load reads the object once and maps each key into a DevicePrefs, using a default wherever
 * a key is missing or has the wrong JSON type. Every save goes through Edit, which rereads the
 * file, applies one change and writes the whole object back through a temporary file that is then
 * moved over the original. Reads and edits on one instance share a lock. A missing file, or an I/O
 * or access failure while reading, is treated as an empty object.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using ValnoRen.Kitchen;

namespace ValnoRen.Repo;

/// <summary>
/// Device-local kitchen prefs + mode. A single JSON file; read-modify-write under one lock.
/// </summary>
public sealed class KdsPrefs(string filePath)
{
    /// <summary>
    /// Held for each read and for the whole read-modify-write in Edit, so two saves on this
    /// instance cannot both start from the old file and drop one another's change.
    /// </summary>
    private readonly Lock _lock = new();

    // Wire keys of the persisted device file.
    private const string WarnMinOverride = "warn_min_override";
    private const string LateMinOverride = "late_min_override";
    private const string HideDoneOverride = "hide_done_override";
    private const string KioskMode = "kiosk_mode";
    private const string Brightness = "brightness";
    private const string SoundOn = "sound_on";
    private const string SoundNewChime = "sound_new_chime";
    private const string SoundLateAlert = "sound_late_alert";
    private const string SoundVolume = "sound_volume";
    private const string SoundRingMode = "sound_ring_mode";
    private const string LocationFilter = "location_filter";
    private const string StationIds = "station_ids";
    private const string StationKnown = "station_known";
    private const string PresetId = "station_preset_id";
    private const string PresetName = "station_preset_name";
    private const string AppMode = "app_mode";
    private const string SchemeNoticeDismissedKey = "info_scheme_notice_dismissed_v1";

    public string FilePath { get; } = filePath;

    /// <summary>The persisted launch mode, or null when none is stored.</summary>
    public KdsMode? Mode
    {
        get
        {
            // Parsing ignores case, and the value must also be a defined member, so a numeric
            // string outside the enum's range gives null instead of an undefined mode.
            string? n = RepoJson.Str(Read(), AppMode);
            return n is not null && Enum.TryParse(n, ignoreCase: true, out KdsMode m) && Enum.IsDefined(m)
                ? m
                : null;
        }
    }

    /// <summary>
    /// Stored upper-case; the Mode getter reads it back case-insensitively.
    /// </summary>
    public void SaveMode(KdsMode mode) =>
        Edit(o => o[AppMode] = mode.ToString().ToUpperInvariant());

    public DevicePrefs Load()
    {
        // All fields come from this one snapshot of the file.
        JsonObject o = Read();
        // Fallbacks: a missing or non-numeric brightness becomes -1. A volume of 150 loads as 100,
        // and a missing volume also loads as 100. A blank location filter or "all" loads as null,
        // which mirrors SaveLocationFilter writing "all" for null.
        return new DevicePrefs
        {
            Settings = new KdsSettings
            {
                WarnMinOverride = RepoJson.IntOrNull(o[WarnMinOverride]),
                LateMinOverride = RepoJson.IntOrNull(o[LateMinOverride]),
                HideDoneOverride = Bool(o[HideDoneOverride]),
                KioskMode = Bool(o[KioskMode]) ?? false,
                Brightness = o[Brightness] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                    ? (float)v.GetValue<double>() : -1f,
            },
            SoundOn = Bool(o[SoundOn]) ?? true,
            Sound = new KitchenSoundPrefs
            {
                NewChime = Bool(o[SoundNewChime]) ?? true,
                LateAlert = Bool(o[SoundLateAlert]) ?? false,
                Volume = Math.Clamp(RepoJson.IntOrNull(o[SoundVolume]) ?? 100, 0, 100),
                RingMode = KitchenSoundPrefs.ParseRing(RepoJson.Str(o, SoundRingMode)),
            },
            LocationFilter = RepoJson.Str(o, LocationFilter) is { } f && !string.IsNullOrWhiteSpace(f) && f != "all"
                ? f : null,
            StationIds = Set(RepoJson.Str(o, StationIds)),
            StationKnown = Set(RepoJson.Str(o, StationKnown)),
            PresetId = RepoJson.NonBlank(o, PresetId),
            PresetName = RepoJson.NonBlank(o, PresetName),
            SchemeNoticeDismissed = Bool(o[SchemeNoticeDismissedKey]) ?? false,
        };
    }

    public void SaveSettings(KdsSettings s) => Edit(o =>
    {
        // A null override removes its key, so Load reads it back as null and does not see a stored
        // value.
        SetOrRemove(o, WarnMinOverride, s.WarnMinOverride);
        SetOrRemove(o, LateMinOverride, s.LateMinOverride);
        SetOrRemove(o, HideDoneOverride, s.HideDoneOverride);
        o[KioskMode] = s.KioskMode;
        // The float is widened to double here, and Load narrows it back.
        o[Brightness] = (double)s.Brightness;
    });

    public void SaveSound(bool on) => Edit(o => o[SoundOn] = on);

    /// <summary>All four sound axes inside one atomic edit. Volume is clamped on write.</summary>
    public void SaveSoundPrefs(KitchenSoundPrefs s) => Edit(o =>
    {
        o[SoundNewChime] = s.NewChime;
        o[SoundLateAlert] = s.LateAlert;
        // Clamped here as well as on load, so an out-of-range value is never stored.
        o[SoundVolume] = Math.Clamp(s.Volume, 0, 100);
        o[SoundRingMode] = KitchenSoundPrefs.Wire(s.RingMode);
    });

    /// <summary>One-way — only ever true; there is no un-dismiss write.</summary>
    public void SaveSchemeNoticeDismissed() =>
        Edit(o => o[SchemeNoticeDismissedKey] = true);

    /// <summary>Null filter = "all" on the wire.</summary>
    public void SaveLocationFilter(string? id) => Edit(o => o[LocationFilter] = id ?? "all");
    /// <summary>
    /// The ids are stored as one comma-joined string, which Set splits again on load.
    /// </summary>
    public void SaveStationIds(IEnumerable<string> ids) => Edit(o => o[StationIds] = string.Join(",", ids));
    public void SaveStationKnown(IEnumerable<string> ids) => Edit(o => o[StationKnown] = string.Join(",", ids));

    /// <summary>Preset <paramref name="id"/> named <paramref name="name"/> becomes the terminal's lock; a null
    /// value removes its key.</summary>
    public void SaveStationLock(string? id, string? name) => Edit(o =>
    {
        SetOrRemove(o, PresetId, id);
        SetOrRemove(o, PresetName, name);
    });

    private JsonObject Read() { using (_lock.EnterScope()) return ReadLocked(); }

    private JsonObject ReadLocked()
    {
        try
        {
            // When the file exists but ParseObject returns null, the result falls back to an empty
            // object.
            return File.Exists(FilePath)
                ? RepoJson.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new JsonObject()
                : new JsonObject();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Atomic read-modify-write: tmp-write + move-over, so a crash mid-write leaves the old file rather than
    /// a half-written one.
    /// </summary>
    private void Edit(Action<JsonObject> change)
    {
        using (_lock.EnterScope())
        {
            JsonObject root = ReadLocked();
            change(root);
            // Creates the parent directory on first save so that the temp write can succeed.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Each write gets a unique temp name, so writers from separate instances never share a
            // temp file.
            string tmp = FilePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(tmp, root.ToJsonString(), new UTF8Encoding(false));
                // The move with overwrite replaces the old file in a single step.
                File.Move(tmp, FilePath, overwrite: true);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    private static void SetOrRemove(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key); else o[key] = value;
    }

    /// <summary>
    /// Wraps the value as a JsonNode, and null removes the key.
    /// </summary>
    private static void SetOrRemove(JsonObject o, string key, int? value) =>
        SetOrRemove(o, key, value is { } v ? JsonValue.Create(v) : null);

    private static void SetOrRemove(JsonObject o, string key, bool? value) =>
        SetOrRemove(o, key, value is { } v ? JsonValue.Create(v) : null);

    /// <summary>A strict boolean read — JSON true/false only, no string fallback.</summary>
    private static bool? Bool(JsonNode? n) =>
        n is JsonValue v ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            _ => null,
        } : null;

    /// <summary>
    /// Pieces are split on commas, blank pieces are dropped and the set is ordinal, so "a,,b,a"
    /// loads as {a, b}, while null or an empty string gives an empty set.
    /// </summary>
    private static HashSet<string> Set(string? csv) =>
        (csv ?? "").Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).ToHashSet(StringComparer.Ordinal);
}
