using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

// The KDS info profiles: a reading model the cook picks per department. A
// profile owns no fact of its own. It only writes the appearance keys it
// stands for (`ProfileKeys`), and it always writes them as a whole set.
// `Migrate` moves a department's raw config onto the versioned scheme.
public static class KdsInfoProfiles
{
  // The revision of the migrated set, written as infoSchemeVersion.
  public const int SchemeVersion = 1;

  // The appearance keys a profile writes.
  public static readonly IReadOnlyList<string> ProfileKeys =
    ["showWaiter", "showSource", "sourceScope", "showEtaCountdown", "showStateLabel", "dishAllergensMode", "heldCoursesView"];

  // The keys the migration moves and records in infoSchemePrev.
  public static readonly IReadOnlyList<string> MigratedKeys =
    ["showWaiter", "showSource", "sourceScope", "showEtaCountdown", "dishAllergensMode", "heldCoursesView"];

  /// <summary>
  /// Any profile other than Prep gets the Expo set. Both sets carry every key in ProfileKeys.
  /// </summary>
  public static JsonObject WireSet(KdsInfoProfile p) => p == KdsInfoProfile.Prep
    // Prep: foreign sources, no waiter, collapsed held courses.
    ? new JsonObject
    {
      ["showWaiter"] = false, ["showSource"] = true, ["sourceScope"] = "foreign",
      ["showEtaCountdown"] = true, ["showStateLabel"] = true,
      ["dishAllergensMode"] = "onGuestAllergy", ["heldCoursesView"] = "collapsed",
    }
    // Expo: all sources, waiter shown, expanded held courses.
    : new JsonObject
    {
      ["showWaiter"] = true, ["showSource"] = true, ["sourceScope"] = "all",
      ["showEtaCountdown"] = true, ["showStateLabel"] = true,
      ["dishAllergensMode"] = "onGuestAllergy", ["heldCoursesView"] = "expanded",
    };

  // The keys' values before the scheme existed. They are recorded as the
  // previous value of a key that is new in the scheme or holds no valid value.
  public static JsonObject LegacyDefaults() => new()
  {
    ["showWaiter"] = true, ["showSource"] = true, ["sourceScope"] = "all",
    ["showEtaCountdown"] = false, ["showStateLabel"] = true,
    ["dishAllergensMode"] = "always", ["heldCoursesView"] = "expanded",
  };

  // The value set of each enum key. Any other key is a boolean.
  private static readonly Dictionary<string, string[]> Enums = new()
  {
    ["sourceScope"] = ["all", "foreign"], ["dishAllergensMode"] = ["onGuestAllergy", "always"],
    ["heldCoursesView"] = ["collapsed", "expanded"],
  };

  // Keys introduced by the scheme: their previous value is always the legacy
  // default.
  private static readonly HashSet<string> NewInScheme = new()
  {
    "sourceScope", "dishAllergensMode", "heldCoursesView",
  };

  // A key holds a fitting value: right type AND (for an enum key) a member of
  // the set the fact defines.
  private static bool Valid(string key, JsonNode? v) =>
    v is JsonValue j
    && (Enums.TryGetValue(key, out var vals)
      ? j.GetValueKind() == JsonValueKind.String && vals.Contains(j.GetValue<string>())
      : j.GetValueKind() is JsonValueKind.True or JsonValueKind.False);

  // The scheme version carried on the wire: a whole number from 1 up to
  // int.MaxValue. Anything else (absent, malformed) claims no version.
  public static int? VersionOf(JsonNode? v)
  {
    // Only a JSON number counts. A string "1" claims no version.
    if(v is not JsonValue j || j.GetValueKind() != JsonValueKind.Number) return null;
    // Parses the number's JSON text, so 1.0 and 1e0 count as version 1, while 0, -2, 1.5 or 3e10
    // claim none.
    return double.TryParse(
      j.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
     && d >= 1 && d == Math.Floor(d) && d <= int.MaxValue
      ? (int)d
      : null;
  }

  // The migrated entry for raw department config JSON. A non-object yields
  // only the version. A config that already carries a version is returned as
  // a copy. Otherwise the migrated keys take the Prep set, their previous
  // values are recorded in infoSchemePrev, and the notice is left pending.
  public static JsonObject Migrate(JsonNode? raw)
  {
    // A null, array or scalar input is dropped. The result has no notice and no infoSchemePrev.
    if(raw is not JsonObject config) return new JsonObject { ["infoSchemeVersion"] = SchemeVersion };
    // Working on a clone leaves the caller's node untouched and carries over every key outside
    // MigratedKeys.
    var set = (JsonObject)config.DeepClone();
    // The version check reads the original config, so a second migration never overwrites
    // infoSchemePrev or the cook's values.
    if(VersionOf(config["infoSchemeVersion"]) != null) return set;
    var legacy = LegacyDefaults();
    var profile = WireSet(KdsInfoProfile.Prep);
    var prev = new JsonObject();
    foreach(var k in MigratedKeys)
    {
      // A valid existing boolean is recorded as is. For example, showWaiter false is recorded as
      // false, but showWaiter "no" is recorded as the legacy true. The clone is needed because a
      // JsonNode can belong to only one parent.
      prev[k] = (NewInScheme.Contains(k) || !Valid(k, config[k])
          ? legacy[k]!
          : config[k]!).DeepClone();
      // showStateLabel is not in MigratedKeys, so it keeps its raw value and is never recorded in
      // infoSchemePrev.
      set[k] = profile[k]!.DeepClone();
    }
    set["infoSchemeVersion"] = SchemeVersion;
    set["infoSchemeNotice"] = "pending";
    set["infoSchemePrev"] = prev;
    return set;
  }

  // The notice is pending while it is flagged and the previous values are
  // still recorded.
  public static bool NoticePending(KdsAppearance ap) =>
    ap.InfoSchemeNotice && ap.InfoSchemePrev != null;

  // Returns to the values recorded before the migration and clears the
  // notice. A key without a recorded value keeps its current value.
  public static KdsAppearance Revert(KdsAppearance ap)
  {
    // With nothing recorded, no key changes, but the notice is still dismissed.
    var prev = ap.InfoSchemePrev ?? new KdsInfoSchemePrev(null, null, null, null, null, null);
    // Dismiss only clears the notice fields. The fallbacks read the keys from ap, which Dismiss
    // leaves as they stand.
    return Dismiss(ap) with
    {
      ShowWaiter = prev.ShowWaiter ?? ap.ShowWaiter,
      ShowSource = prev.ShowSource ?? ap.ShowSource,
      SourceScope = prev.SourceScope ?? ap.SourceScope,
      ShowEtaCountdown = prev.ShowEtaCountdown ?? ap.ShowEtaCountdown,
      DishAllergensMode = prev.DishAllergensMode ?? ap.DishAllergensMode,
      HeldCoursesView = prev.HeldCoursesView ?? ap.HeldCoursesView,
    };
  }

  // The notice comes off and the recorded previous values go with it. The
  // keys stay as they stand.
  public static KdsAppearance Dismiss(KdsAppearance ap) =>
    ap with { InfoSchemeNotice = false, InfoSchemePrev = null };

  // Derived from the values and never persisted. No match means a custom set.
  private static bool Matches(KdsAppearance ap, KdsInfoProfile p) => p == KdsInfoProfile.Prep
    ? !ap.ShowWaiter && ap.ShowSource && ap.SourceScope == KdsSourceScope.Foreign
      && ap.ShowEtaCountdown && ap.ShowStateLabel && ap.DishAllergensMode == KdsDishAllergensMode.OnGuestAllergy
      && ap.HeldCoursesView == KdsHeldCoursesView.Collapsed
    : ap.ShowWaiter && ap.ShowSource && ap.SourceScope == KdsSourceScope.All
      && ap.ShowEtaCountdown && ap.ShowStateLabel && ap.DishAllergensMode == KdsDishAllergensMode.OnGuestAllergy
      && ap.HeldCoursesView == KdsHeldCoursesView.Expanded;

  /// <summary>
  /// The two sets differ in showWaiter, sourceScope and heldCoursesView, so at most one profile can
  /// match.
  /// </summary>
  public static KdsInfoProfile? ProfileOf(KdsAppearance ap) =>
    Matches(ap, KdsInfoProfile.Prep) ? KdsInfoProfile.Prep
    : Matches(ap, KdsInfoProfile.Expo) ? KdsInfoProfile.Expo
    : null;

  // Every key defines the profile positively, so no leftover of the previous
  // set can survive a switch.
  public static KdsAppearance Apply(KdsAppearance ap, KdsInfoProfile p) => p == KdsInfoProfile.Prep
    ? ap with
    {
      ShowWaiter = false, ShowSource = true, SourceScope = KdsSourceScope.Foreign,
      ShowEtaCountdown = true, ShowStateLabel = true,
      DishAllergensMode = KdsDishAllergensMode.OnGuestAllergy, HeldCoursesView = KdsHeldCoursesView.Collapsed,
    }
    : ap with
    {
      ShowWaiter = true, ShowSource = true, SourceScope = KdsSourceScope.All,
      ShowEtaCountdown = true, ShowStateLabel = true,
      DishAllergensMode = KdsDishAllergensMode.OnGuestAllergy, HeldCoursesView = KdsHeldCoursesView.Expanded,
    };

  /// <summary>
  /// A null override leaves the appearance unchanged.
  /// </summary>
  public static KdsAppearance ApplyOverride(KdsAppearance ap, KdsInfoProfile? p) =>
    p is { } profile ? Apply(ap, profile) : ap;
}
