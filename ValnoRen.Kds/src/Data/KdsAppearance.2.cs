namespace ValnoRen.Data;

/// <summary>
/// The operator-facing appearance and preference state of the kitchen board: theme, accent, layout,
/// urgency thresholds, which card details are shown, and the per-order-type / per-category color maps.
/// </summary>
public sealed record KdsAppearance
{
    /// <summary>
    /// Record equality checks this contract type, so a subclass could never compare equal; the
    /// sealed record keeps it fixed to this type.
    /// </summary>
    private Type EqualityContract => typeof(KdsAppearance);

    public KdsTheme Theme { get; init; }

    /// <summary>Accent color as a packed uint — pure data.</summary>
    public uint Accent { get; init; }

    /// <summary>0 (<see cref="ColumnsAuto"/>) = let the grid fit the container; otherwise a fixed column count.</summary>
    public int Columns { get; init; }

    public KdsDensity Density { get; init; }
    public KdsFontScale FontScale { get; init; }
    public KdsRadius CardRadius { get; init; }

    /// <summary>Age-MINUTE thresholds (display-only) driving <see cref="PulseLate"/>'s fresh/warn/late tiers.</summary>
    public int WarnMin { get; init; }
    /// <summary>
    /// LateMin is expected to exceed WarnMin, for example 10 and 15 by default, so the warn tier
    /// covers minutes 10 to 15.
    /// </summary>
    public int LateMin { get; init; }

    public bool PulseLate { get; init; }
    public KdsUrgencyTint UrgencyTint { get; init; }
    public KdsUrgencyPalette UrgencyPalette { get; init; }

    public bool ShowTableOrType { get; init; }
    public bool ShowWaiter { get; init; }
    public bool ShowSource { get; init; }
    public bool ShowTimer { get; init; }
    public KdsTimerFormat TimerFormat { get; init; }
    public bool ShowItemCount { get; init; }
    public bool ShowOrderTypeIcon { get; init; }
    public bool ShowQuantityBadge { get; init; }

    public bool ShowOptions { get; init; }
    public bool ShowComboLabel { get; init; }
    public bool ShowStateLabel { get; init; }
    public bool ShowCookingTime { get; init; }

    /// <summary>Line-through + dim completed rows. Not hidden — hiding is <see cref="HideDone"/>.</summary>
    public bool StrikeCompleted { get; init; }

    public bool ShowNotes { get; init; }
    public bool ShowActions { get; init; }
    public bool BumpRequiresConfirm { get; init; }
    public bool HideDone { get; init; }

    public KdsSortOrder SortOrder { get; init; }

    /// <summary>MINUTES an order is pulled forward from a scheduled hold ahead of its cook-start; 0 = never pull early.</summary>
    public int HoldLeadMin { get; init; }

    // Key → packed color uint.
    public IReadOnlyDictionary<string, uint> OrderTypeColors { get; init; }
    public IReadOnlyDictionary<string, uint> CategoryColors { get; init; }
    public KdsLiveDraftMode LiveDraft { get; init; }
    public IReadOnlySet<string> LiveDraftLocations { get; init; }

    /// <summary>
    /// A Columns value of zero means auto-fit; any positive number is a fixed count.
    /// </summary>
    public const int ColumnsAuto = 0;
    public const uint DefaultAccent = 0xFF10B981;

    /// <summary>Built-in defaults.</summary>
    public static readonly KdsAppearance Default = new();

    /// <summary>
    /// Defaults live in this constructor, so object initializers override them, and the Default
    /// instance holds exactly these values.
    /// </summary>
    public KdsAppearance()
    {
        Accent = DefaultAccent;
        FontScale = KdsFontScale.Md;
        CardRadius = KdsRadius.Lg;
        WarnMin = 10;
        LateMin = 15;
        PulseLate = true;
        ShowTableOrType = true;
        ShowWaiter = true;
        ShowSource = true;
        ShowTimer = true;
        ShowQuantityBadge = true;
        ShowOptions = true;
        ShowComboLabel = true;
        ShowStateLabel = true;
        StrikeCompleted = true;
        ShowNotes = true;
        ShowActions = true;
        // With 5, an order on a scheduled hold surfaces five minutes before its cook-start.
        HoldLeadMin = 5;
        OrderTypeColors = new Dictionary<string, uint>();
        CategoryColors = new Dictionary<string, uint>();
        // Location names match by exact ordinal case, and the copy constructor keeps the same
        // comparer so a cloned set matches the same names.
        LiveDraftLocations = new HashSet<string>(StringComparer.Ordinal);
    }

    // Shallow record copy would alias the color maps (and the location set) between the source and this copy;
    // clone the containers too.
    private KdsAppearance(KdsAppearance original)
    {
        Theme = original.Theme;
        Accent = original.Accent;
        Columns = original.Columns;
        Density = original.Density;
        FontScale = original.FontScale;
        CardRadius = original.CardRadius;
        WarnMin = original.WarnMin;
        LateMin = original.LateMin;
        PulseLate = original.PulseLate;
        UrgencyTint = original.UrgencyTint;
        UrgencyPalette = original.UrgencyPalette;
        ShowTableOrType = original.ShowTableOrType;
        ShowWaiter = original.ShowWaiter;
        ShowSource = original.ShowSource;
        ShowTimer = original.ShowTimer;
        TimerFormat = original.TimerFormat;
        ShowItemCount = original.ShowItemCount;
        ShowOrderTypeIcon = original.ShowOrderTypeIcon;
        ShowQuantityBadge = original.ShowQuantityBadge;
        ShowOptions = original.ShowOptions;
        ShowComboLabel = original.ShowComboLabel;
        ShowStateLabel = original.ShowStateLabel;
        ShowCookingTime = original.ShowCookingTime;
        StrikeCompleted = original.StrikeCompleted;
        ShowNotes = original.ShowNotes;
        ShowActions = original.ShowActions;
        BumpRequiresConfirm = original.BumpRequiresConfirm;
        HideDone = original.HideDone;
        SortOrder = original.SortOrder;
        HoldLeadMin = original.HoldLeadMin;
        LiveDraft = original.LiveDraft;
        // Copying into new dictionaries means a with-expression produces an object whose maps can
        // be mutated without touching the source; the key comparer resets to the default.
        OrderTypeColors = new Dictionary<string, uint>(original.OrderTypeColors);
        CategoryColors = new Dictionary<string, uint>(original.CategoryColors);
        LiveDraftLocations = new HashSet<string>(original.LiveDraftLocations, StringComparer.Ordinal);
    }

    // Map equality is data-only (same keys, same RGB values) — a fresh dictionary with the same
    // content must compare equal (dictionaries compare by reference otherwise).
    public bool Equals(KdsAppearance? other) =>
        other is not null && EqualityContract == other.EqualityContract &&
        Theme == other.Theme && Accent == other.Accent && Columns == other.Columns &&
        Density == other.Density && FontScale == other.FontScale && CardRadius == other.CardRadius &&
        WarnMin == other.WarnMin && LateMin == other.LateMin && PulseLate == other.PulseLate &&
        UrgencyTint == other.UrgencyTint && UrgencyPalette == other.UrgencyPalette &&
        ShowTableOrType == other.ShowTableOrType && ShowWaiter == other.ShowWaiter &&
        ShowSource == other.ShowSource && ShowTimer == other.ShowTimer && TimerFormat == other.TimerFormat &&
        ShowItemCount == other.ShowItemCount && ShowOrderTypeIcon == other.ShowOrderTypeIcon &&
        ShowQuantityBadge == other.ShowQuantityBadge && ShowOptions == other.ShowOptions &&
        ShowComboLabel == other.ShowComboLabel && ShowStateLabel == other.ShowStateLabel &&
        ShowCookingTime == other.ShowCookingTime && StrikeCompleted == other.StrikeCompleted &&
        ShowNotes == other.ShowNotes && ShowActions == other.ShowActions &&
        BumpRequiresConfirm == other.BumpRequiresConfirm &&
        HideDone == other.HideDone && SortOrder == other.SortOrder && HoldLeadMin == other.HoldLeadMin &&
        LiveDraft == other.LiveDraft && LiveDraftLocations.SetEquals(other.LiveDraftLocations) &&
        SameColors(OrderTypeColors, other.OrderTypeColors) && SameColors(CategoryColors, other.CategoryColors);

    /// <summary>
    /// Hashes only a few scalar fields that Equals also compares, so equal instances always hash
    /// alike; differing maps or flags just collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Theme, Accent, Columns, FontScale, WarnMin, LateMin, HoldLeadMin);

    /// <summary>
    /// Equal counts plus every key in a found in b with the same value proves the maps are equal,
    /// whatever their insertion order or concrete type.
    /// </summary>
    private static bool SameColors(IReadOnlyDictionary<string, uint> a, IReadOnlyDictionary<string, uint> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var c) && c == kv.Value);
}
