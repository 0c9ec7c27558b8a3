/*
 * Persists one account's KDS device preferences as one flat JSON object in a local file. Nothing
 * is cached: each getter re-reads the file through Read, and each save goes through Edit. Edit
 * takes the same lock, reads the current object, applies one change and rewrites the whole file,
 * so saves of different keys keep each other's values. A missing file, an I/O or access failure,
 * or a null parse result reads as an empty object, so every preference falls back to its default.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace ValnoRen.Repo;

public sealed class KdsPrefs(string filePath)
{
    /// <summary>
    /// Guards both reads and Edit's read-modify-write, so two concurrent saves on this instance
    /// cannot both start from the same old object and drop one change.
    /// </summary>
    private readonly Lock _lock = new();

    public string FilePath { get; } = filePath;

    /// <summary>
    /// The persisted app mode, or null when none has ever been chosen.
    /// </summary>
    public KdsMode? Mode
    {
        get
        {
            // TryParse ignores case and also accepts numeric text such as "42"; IsDefined rejects
            // such values, so they yield null like a missing key.
            string? value = RepoJson.Str(Read(), AppMode);
            return value is not null
                && System.Enum.TryParse(value, true, out KdsMode mode)
                && System.Enum.IsDefined(mode)
                    ? mode
                    : null;
        }
    }

    /// <summary>
    /// Stored upper-case; the case-insensitive parse in Mode reads it back.
    /// </summary>
    public void SaveMode(KdsMode mode) => Edit(o => o[AppMode] = mode.ToString().ToUpperInvariant());

    /// <summary>One read of this account's device prefs.</summary>
    public DevicePrefs Load()
    {
        // One snapshot, so every field comes from the same file contents.
        JsonObject o = Read();
        // Defaults when a key is absent or has the wrong JSON type: overrides are null, kiosk is
        // false, brightness is -1, sound is on, and the filter, preset id and preset name are
        // null.
        return new DevicePrefs
        {
            Settings = new Kitchen.KdsSettings
            {
                WarnMinOverride = RepoJson.IntOrNull(o[WarnMinOverride]),
                LateMinOverride = RepoJson.IntOrNull(o[LateMinOverride]),
                HideDoneOverride = Bool(o[HideDoneOverride]),
                KioskMode = Bool(o[KioskMode]) ?? false,
                Brightness = o[Brightness] is JsonValue b && b.GetValueKind() == System.Text.Json.JsonValueKind.Number
                    ? (float)b.GetValue<double>()
                    : -1,
            },
            SoundOn = Bool(o[SoundOn]) ?? true,
            // "all" / blank = no filter.
            LocationFilter = RepoJson.NonBlank(o, LocationFilter) is string f && f != "all" ? f : null,
            StationIds = Set(RepoJson.Str(o, StationIds)),
            StationKnown = Set(RepoJson.Str(o, StationKnown)),
            PresetId = RepoJson.NonBlank(o, PresetId),
            PresetName = RepoJson.NonBlank(o, PresetName),
        };
    }

    /// <summary>
    /// Kiosk mode and brightness are always written; brightness is widened to double for the JSON
    /// number.
    /// </summary>
    public void SaveSettings(Kitchen.KdsSettings s) => Edit(o =>
    {
        // null = no-override, which means "delete the key".
        SetOrRemove(o, WarnMinOverride, s.WarnMinOverride);
        SetOrRemove(o, LateMinOverride, s.LateMinOverride);
        SetOrRemove(o, HideDoneOverride, s.HideDoneOverride);
        o[KioskMode] = s.KioskMode;
        o[Brightness] = (double)s.Brightness;
    });

    public void SaveSound(bool on) => Edit(o => o[SoundOn] = on);

    /// <summary>
    /// Null is stored as "all", which Load maps back to null.
    /// </summary>
    public void SaveLocationFilter(string? id) => Edit(o => o[LocationFilter] = id ?? "all");

    /// <summary>
    /// An empty sequence stores "", which Set reads back as an empty set.
    /// </summary>
    public void SaveStationIds(IEnumerable<string> ids) => Edit(o => o[StationIds] = string.Join(",", ids));

    /// <summary>"Stations I've seen": recorded once a pick is saved.</summary>
    public void SaveStationKnown(IEnumerable<string> ids) => Edit(o => o[StationKnown] = string.Join(",", ids));

    public void SaveStationLock(string? id, string? name) => Edit(o =>
    {
        SetOrRemove(o, PresetId, id);
        SetOrRemove(o, PresetName, name);
    });

    private JsonObject Read()
    {
        using Lock.Scope _ = _lock.EnterScope();
        return ReadLocked();
    }

    /// <summary>
    /// Callers must already hold _lock.
    /// </summary>
    private JsonObject ReadLocked()
    {
        try
        {
            return File.Exists(FilePath)
                ? RepoJson.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8)) ?? []
                : [];
        }
        catch (IOException)
        {
            return [];
        }
        catch (System.UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Edit(System.Action<JsonObject> change)
    {
        using Lock.Scope _ = _lock.EnterScope();
        JsonObject o = ReadLocked();
        change(o);
        // Creates the parent folder on first save, so the temporary write cannot fail for a
        // missing directory.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // A unique temporary name means the target is replaced by one move, so a reader sees
        // either the old or the new complete file.
        string temporaryFilePath = FilePath + ".tmp-" + System.Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryFilePath, o.ToJsonString(), new UTF8Encoding(false));
            File.Move(temporaryFilePath, FilePath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if the write or the move threw.
            if (File.Exists(temporaryFilePath))
            {
                File.Delete(temporaryFilePath);
            }
        }
    }

    /// <summary>Set a key, or remove it when the value is null (the no-override / no-preset sentinel).</summary>
    private static void SetOrRemove(JsonObject o, string key, JsonNode? value)
    {
        if (value is null)
        {
            o.Remove(key);
        }
        else
        {
            o[key] = value;
        }
    }

    private static void SetOrRemove(JsonObject o, string key, int? value) =>
        SetOrRemove(o, key, value is { } v ? JsonValue.Create(v) : null);

    private static void SetOrRemove(JsonObject o, string key, bool? value) =>
        SetOrRemove(o, key, value is { } v ? JsonValue.Create(v) : null);

    /// <summary>
    /// Only JSON true and false count; the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? Bool(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        _ => null,
    } : null;

    /// <summary>
    /// Splits on commas and drops blank entries without trimming, so "a,,b, " gives {a, b}.
    /// </summary>
    private static HashSet<string> Set(string? csv) => [.. (csv ?? "")
        .Split(',')
        .Where(s => !string.IsNullOrWhiteSpace(s))];

    /// <summary>
    /// These are the keys in the stored file; renaming one orphans values that are already saved.
    /// </summary>
    private const string WarnMinOverride = "warn_min_override";
    private const string LateMinOverride = "late_min_override";
    private const string HideDoneOverride = "hide_done_override";
    private const string KioskMode = "kiosk_mode";
    private const string Brightness = "brightness";
    private const string SoundOn = "sound_on";
    private const string LocationFilter = "location_filter";
    private const string StationIds = "station_ids";
    private const string StationKnown = "station_known";
    private const string PresetId = "station_preset_id";
    private const string PresetName = "station_preset_name";
    private const string AppMode = "app_mode";
}
