namespace ValnoRen.Kitchen;

/// <summary>The KDS settings cached offline.</summary>
public sealed record KdsSettings
{
    /// <summary>Amber-threshold override (minutes) or unset.</summary>
    public int? WarnMinOverride { get; init; }
    /// <summary>Red-threshold override (minutes) or unset.</summary>
    public int? LateMinOverride { get; init; }
    /// <summary>Hide-ready override or unset.</summary>
    public bool? HideDoneOverride { get; init; }
    /// <summary>Kiosk mode flag.</summary>
    public bool KioskMode { get; init; }
    /// <summary>Screen brightness, -1 when unset.</summary>
    public float Brightness { get; init; } = -1;
}
