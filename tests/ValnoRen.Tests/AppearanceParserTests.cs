/*
 * Each test feeds JSON text to KdsAppearanceParser.ParseFile and compares the parsed Appearance
 * either with KdsAppearance.Default or with expected fields. Appearance wraps an object fragment
 * under a top-level "appearance" key, so each test lists only the settings it cares about.
 */
using ValnoRen.Data;

namespace ValnoRen.Tests;

/// <summary>Reading the kds-settings file: defaults, valid values, bad values falling back, the info-scheme migration.</summary>
public sealed class AppearanceParserTests
{
    /// <summary>
    /// The $$ raw string keeps single braces literal, and only {{appearanceJson}} is interpolated.
    /// </summary>
    private static KdsAppearance Appearance(string appearanceJson) =>
        KdsAppearanceParser.ParseFile($$"""{ "appearance": {{appearanceJson}} }""").Appearance;

    [Fact]
    public void MissingOrUnreadableFile_GivesDefaults()
    {
        // Text that is not JSON, a root that is an array and an object with no "appearance" key
        // all give the defaults.
        Assert.Equal(KdsAppearance.Default, KdsAppearanceParser.ParseFile("{ not json").Appearance);
        Assert.Equal(KdsAppearance.Default, KdsAppearanceParser.ParseFile("[1]").Appearance);
        Assert.Equal(KdsAppearance.Default, KdsAppearanceParser.ParseFile("{}").Appearance);
    }

    [Fact]
    public void ValidValues_AreRead_NumbersRoundedAndClamped_LastDuplicateWins()
    {
        // Traced: "theme" appears twice and the later "midnight" is kept; warnMin 7.5 rounds to 8;
        // lateMin 500 is clamped to 240; of the colours only "delivery" survives, and "pickup":
        // "red" is dropped as it is no hex value.
        var ap = Appearance("""
            { "infoSchemeVersion": 1, "theme": "light", "theme": "midnight", "accent": "#1a2b3c", "columns": 3,
              "warnMin": 7.5, "lateMin": 500, "timerFormat": "min", "sortOrder": "newest", "hideDone": true,
              "orderTypeColors": { "delivery": "#ff0000", "boat": "#00ff00", "pickup": "red" } }
            """);
        Assert.Equal(KdsTheme.Midnight, ap.Theme);
        // "#1a2b3c" is read with an opaque FF alpha byte added in front.
        Assert.Equal(0xFF1A2B3Cu, ap.Accent);
        Assert.Equal(3, ap.Columns);
        Assert.Equal(8, ap.WarnMin);
        Assert.Equal(240, ap.LateMin);
        Assert.Equal(KdsTimerFormat.Min, ap.TimerFormat);
        Assert.Equal(KdsSortOrder.Newest, ap.SortOrder);
        Assert.True(ap.HideDone);
        Assert.Equal([("delivery", 0xFFFF0000u)], ap.OrderTypeColors.Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void BadValues_FallBackToDefaults()
    {
        // Each value is wrong in case, type, length or range, and the whole result still equals
        // Default, so every field falls back on its own.
        var ap = Appearance("""
            { "infoSchemeVersion": 1, "theme": "Light", "fontScale": "huge", "accent": "#12345", "columns": 7,
              "warnMin": "5", "lateMin": null, "pulseLate": "no", "hideDone": 1, "orderTypeColors": [] }
            """);
        Assert.Equal(KdsAppearance.Default, ap);
    }

    [Fact]
    public void UnversionedAppearance_MovesToPrepSet_AndRemembersPreviousValues()
    {
        // Without infoSchemeVersion the migration runs.
        var ap = Appearance("""{ "showWaiter": false, "sourceScope": "all", "theme": "light" }""");
        Assert.Equal(KdsTheme.Light, ap.Theme); // keys outside the scheme are kept
        // ShowWaiter keeps its false, but the source scope and held-course view are reset.
        Assert.Equal((false, KdsSourceScope.Foreign, KdsHeldCoursesView.Collapsed), (ap.ShowWaiter, ap.SourceScope, ap.HeldCoursesView));
        Assert.True(ap.InfoSchemeNotice);
        Assert.Equal(new KdsInfoSchemePrev(false, true, KdsSourceScope.All, false, KdsDishAllergensMode.Always, KdsHeldCoursesView.Expanded),
            ap.InfoSchemePrev);
    }
}
