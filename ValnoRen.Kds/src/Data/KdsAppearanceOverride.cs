namespace ValnoRen.Data;

/// <summary>
/// Per-set appearance overrides. Each null field inherits the global <see cref="KdsAppearance"/>.
/// </summary>
public sealed record KdsAppearanceOverride(
    KdsTheme? Theme = null,
    int? Columns = null,
    KdsFontScale? FontScale = null,
    KdsDensity? Density = null,
    int? WarnMin = null,
    int? LateMin = null,
    KdsInfoProfile? InfoProfile = null);
