/*
 * Enumerations of the fixed choices behind the board's display settings, from colour and sizing to
 * timer format and live-draft behaviour.
 */
namespace ValnoRen.Data;

public enum KdsTheme { Dark, Midnight, Light, HighContrast }

public enum KdsDensity { Comfortable, Compact }

public enum KdsFontScale { Sm, Md, Lg, Xl }

public enum KdsRadius { None, Sm, Md, Lg }

public enum KdsSortOrder { Oldest, Newest }

/// <summary>
/// Members take implicit values from their declaration order, so inserting or reordering members
/// changes their numbers.
/// </summary>
public enum KdsTimerFormat
{
    MmSs,
    Min,
}

public enum KdsUrgencyTint { Header, Card, Border }

public enum KdsUrgencyPalette { Classic, Colorblind }

public enum KdsLiveDraftMode
{
    Off,
    Immediate,
    Next,
}
