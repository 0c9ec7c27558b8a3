using ValnoRen.Kitchen;

namespace ValnoRen.Repo;

/// <summary>One device's kitchen prefs as a single record: station display settings, the sound options
/// and the station selection. Sound is the four chime axes plus the master.</summary>
public sealed record DevicePrefs
{
    public KdsSettings Settings { get; init; } = new();

    /// <summary>Master chime gate — false silences every axis everywhere (<c>sound_on</c>).</summary>
    public bool SoundOn { get; init; } = true;
    public KitchenSoundPrefs Sound { get; init; } = new();

    /// <summary>Location filter. Null = all locations.</summary>
    public string? LocationFilter { get; init; }
    /// <summary>
    /// Loaded from a comma-joined string with blank entries dropped; ids compare ordinally.
    /// </summary>
    public IReadOnlySet<string> StationIds { get; init; } = new HashSet<string>();
    /// <summary>The stations already seen in the menu.</summary>
    public IReadOnlySet<string> StationKnown { get; init; } = new HashSet<string>();
    /// <summary>
    /// Written together with PresetName in one edit; a null for either removes its key.
    /// </summary>
    public string? PresetId { get; init; }
    public string? PresetName { get; init; }

    /// <summary>Whether the scheme notice was dismissed — persisted so the device-local file carries it.</summary>
    public bool SchemeNoticeDismissed { get; init; }
}
