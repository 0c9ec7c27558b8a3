/*
 * Holds a kitchen display's appearance settings as an immutable record whose constructor seeds the
 * defaults, so callers change values only through object initializers or `with` expressions.
 * Equality is written by hand so the two colour maps and the location set compare by content
 * rather than by reference. The hash combines a subset of the same fields, so equal records still
 * hash alike.
 */
using System.Linq;

namespace ValnoRen.Data
{
    public sealed record KdsAppearance
    {
        public const uint DefaultAccent = 0xFF10B981;
        /// <summary>
        /// Columns is never assigned in the constructor, so a new instance starts at 0, which
        /// equals this constant.
        /// </summary>
        public const int ColumnsAuto = 0;

        /// <summary>
        /// Anything not assigned here keeps its type default: false for flags such as ShowWaiter,
        /// HideDone and BumpRequiresConfirm, and the zero-valued member for enums such as Theme,
        /// Density and SortOrder. The collections are created empty so that Equals can call
        /// SetEquals and SameColors on a default instance without meeting a null.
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
            ShowSource = true;
            SourceScope = KdsSourceScope.Foreign;
            ShowEtaCountdown = true;
            InfoSchemeVersion = 1;
            ShowTimer = true;
            ShowQuantityBadge = true;
            ShowOptions = true;
            ShowComboLabel = true;
            ShowStateLabel = true;
            StrikeCompleted = true;
            ShowNotes = true;
            ShowActions = true;
            HoldLeadMin = 5;
            OrderTypeColors = new Dictionary<string, uint>();
            CategoryColors = new Dictionary<string, uint>();
            // Ordinal comparison makes location names case-sensitive, so "Bar" and "bar" are
            // distinct entries, and SetEquals called on this set follows the same comparer.
            LiveDraftLocations = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Shared instance. A `with` expression copies property references shallowly, so records
        /// derived from it share these collections until a new one is assigned.
        /// </summary>
        public static readonly KdsAppearance Default = new KdsAppearance();

        public KdsTheme Theme { get; init; }
        public uint Accent { get; init; }
        public int Columns { get; init; }
        public KdsDensity Density { get; init; }
        public KdsFontScale FontScale { get; init; }
        public KdsRadius CardRadius { get; init; }
        public int WarnMin { get; init; }
        public int LateMin { get; init; }
        public bool PulseLate { get; init; }
        public KdsUrgencyTint UrgencyTint { get; init; }
        public KdsUrgencyPalette UrgencyPalette { get; init; }
        public bool ShowTableOrType { get; init; }
        public bool ShowWaiter { get; init; }
        public bool ShowSource { get; init; }
        public KdsSourceScope SourceScope { get; init; }
        public bool ShowEtaCountdown { get; init; }
        public KdsDishAllergensMode DishAllergensMode { get; init; }
        public KdsHeldCoursesView HeldCoursesView { get; init; }
        public int? InfoSchemeVersion { get; init; }
        public bool InfoSchemeNotice { get; init; }
        public KdsInfoSchemePrev InfoSchemePrev { get; init; }
        public bool ShowTimer { get; init; }
        public KdsTimerFormat TimerFormat { get; init; }
        public bool ShowItemCount { get; init; }
        public bool ShowOrderTypeIcon { get; init; }
        public bool ShowQuantityBadge { get; init; }
        public bool ShowOptions { get; init; }
        public bool ShowComboLabel { get; init; }
        public bool ShowStateLabel { get; init; }
        public bool ShowCookingTime { get; init; }
        public bool StrikeCompleted { get; init; }
        public bool ShowNotes { get; init; }
        public bool ShowActions { get; init; }
        public bool BumpRequiresConfirm { get; init; }
        public bool HideDone { get; init; }
        public KdsSortOrder SortOrder { get; init; }
        public int HoldLeadMin { get; init; }
        public IReadOnlyDictionary<string, uint> OrderTypeColors { get; init; }
        public IReadOnlyDictionary<string, uint> CategoryColors { get; init; }
        public KdsLiveDraftMode LiveDraft { get; init; }
        public IReadOnlySet<string> LiveDraftLocations { get; init; }

        /// <summary>
        /// Replaces the synthesized equality, which would compare the dictionaries and the set by
        /// reference. Every property is checked here: the set is compared through SetEquals, the
        /// maps through SameColors, and InfoSchemePrev through its own record value equality, so
        /// two records built separately with the same entries count as equal.
        /// </summary>
        public bool Equals(KdsAppearance? other)
        {
            return other is not null
                && EqualityContract == other.EqualityContract
                && Theme == other.Theme
                && Accent == other.Accent
                && Columns == other.Columns
                && Density == other.Density
                && FontScale == other.FontScale
                && CardRadius == other.CardRadius
                && WarnMin == other.WarnMin
                && LateMin == other.LateMin
                && PulseLate == other.PulseLate
                && UrgencyTint == other.UrgencyTint
                && UrgencyPalette == other.UrgencyPalette
                && ShowTableOrType == other.ShowTableOrType
                && ShowWaiter == other.ShowWaiter
                && ShowSource == other.ShowSource
                && ShowTimer == other.ShowTimer
                && TimerFormat == other.TimerFormat
                && ShowItemCount == other.ShowItemCount
                && ShowOrderTypeIcon == other.ShowOrderTypeIcon
                && ShowQuantityBadge == other.ShowQuantityBadge
                && ShowOptions == other.ShowOptions
                && ShowComboLabel == other.ShowComboLabel
                && ShowStateLabel == other.ShowStateLabel
                && ShowCookingTime == other.ShowCookingTime
                && StrikeCompleted == other.StrikeCompleted
                && ShowNotes == other.ShowNotes
                && ShowActions == other.ShowActions
                && BumpRequiresConfirm == other.BumpRequiresConfirm
                && HideDone == other.HideDone
                && SortOrder == other.SortOrder
                && HoldLeadMin == other.HoldLeadMin
                && LiveDraft == other.LiveDraft
                && LiveDraftLocations.SetEquals(other.LiveDraftLocations)
                && SourceScope == other.SourceScope
                && ShowEtaCountdown == other.ShowEtaCountdown
                && DishAllergensMode == other.DishAllergensMode
                && HeldCoursesView == other.HeldCoursesView
                && InfoSchemeVersion == other.InfoSchemeVersion
                && InfoSchemeNotice == other.InfoSchemeNotice
                && InfoSchemePrev == other.InfoSchemePrev
                && SameColors(OrderTypeColors, other.OrderTypeColors)
                && SameColors(CategoryColors, other.CategoryColors);
        }

        /// <summary>
        /// Hashes only seven of the fields that Equals compares, so equal records always produce
        /// equal hashes. Records that differ only in other settings may share a hash, and hashed
        /// collections then fall back to Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(Theme, Accent, Columns, FontScale, WarnMin, LateMin, HoldLeadMin);
        }

        /// <summary>
        /// Treats the maps as equal when they have the same count and each key of a maps to the
        /// same value in b; equal counts rule out extra keys in b. Example: {"dine": 1, "take": 2}
        /// and {"take": 2, "dine": 1} are equal, while changing "take" to 3 in b makes the value
        /// check fail.
        /// </summary>
        private static bool SameColors(IReadOnlyDictionary<string, uint> a, IReadOnlyDictionary<string, uint> b)
        {
            return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var other) && other == kv.Value);
        }
    }
}
