using System;
using System.Collections.Generic;
using System.Windows.Media;
using ValnoRen.Data;

namespace ValnoRen.Ui;

/// Every colour and font-size a screen or module paints with, resolved from
/// the appearance settings. Immutable; callers build it once and read
/// its properties.
public sealed record KdsPalette(
    Color Bg, Color Surface, Color SurfaceAlt, Color Border,
    Color TextPrimary, Color TextMuted, Color TextFaint,
    Color Fresh, Color Warn, Color Late, Color Accent,
    Color Prep, Color Sky, Color Violet, Color Red,
    Color NoteBg, Color NoteText,
    double FontScale)
{
    sealed record ThemeVars(Color Bg, Color Card, Color Border,
        Color Text, Color Muted, Color Prep, Color Sky, Color Violet);

    // Base colours per theme. An unknown theme falls back to Dark.
    static readonly Dictionary<KdsTheme, ThemeVars> Themes = new()
    {
        [KdsTheme.Dark] = new(
            C(0xFF09090B), C(0xFF18181B),
            C(0xFF3F3F46), C(0xFFF4F4F5),
            C(0xFFA1A1AA), C(0x7378350F),
            C(0xFF38BDF8), C(0xFFC4B5FD)),
        [KdsTheme.Midnight] = new(
            C(0xFF0B1020), C(0xFF131A30),
            C(0xFF29324D), C(0xFFE6ECFF),
            C(0xFF8C97B8), C(0x731E3A8A),
            C(0xFF38BDF8), C(0xFFC4B5FD)),
        [KdsTheme.Light] = new(
            C(0xFFF4F4F5), C(0xFFFFFFFF),
            C(0xFFE4E4E7), C(0xFF18181B),
            C(0xFF71717A), C(0x38FBBF24),
            C(0xFF0284C7), C(0xFF7C3AED)),
        [KdsTheme.HighContrast] = new(
            C(0xFF000000), C(0xFF0A0A0A),
            C(0xFFFFFFFF), C(0xFFFFFFFF),
            C(0xFFD4D4D8), C(0x66D97706),
            C(0xFF38BDF8), C(0xFFC4B5FD)),
    };

    // Fresh / Warn / Late per urgency palette. An unknown palette falls back
    // to Classic.
    static readonly Dictionary<KdsUrgencyPalette, (Color Fresh, Color Warn, Color Late)>
        Urgency = new()
        {
            [KdsUrgencyPalette.Classic] = (C(0xFF047857), C(0xFFD97706), C(0xFFB91C1C)),
            [KdsUrgencyPalette.Colorblind] = (C(0xFF0072B2), C(0xFFE69F00), C(0xFFD55E00)),
        };

    /// <summary>
    /// Unpacks 0xAARRGGBB, and the byte casts keep only the low eight bits of each shift. For
    /// example, 0x7378350F gives alpha 0x73, about 45% opacity.
    /// </summary>
    static Color C(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// Component-wise blend; 0 → a, 1 → b.
    public static Color Lerp(Color a, Color b, double t)
    {
        // Expects t in 0..1. Outside that range the result can leave 0..255 and wrap when cast to
        // byte. Alpha is blended like the colour channels.
        byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    /// The same colour at a different opacity.
    public static Color Alpha(Color c, double a) =>
        Color.FromArgb((byte)Math.Round(255 * a), c.R, c.G, c.B);

    /// <summary>
    /// The factors are multiples of 1/15: 13/15, 18/15 and 22/15. Any value not listed, Md
    /// included, maps to 1.0.
    /// </summary>
    public static double ScaleOf(KdsFontScale f) => f switch
    {
        KdsFontScale.Sm => 0.8666666666666667,
        KdsFontScale.Lg => 1.2,
        KdsFontScale.Xl => 1.4666666666666666,
        _ => 1.00,
    };

    /// <summary>
    /// Falls back per lookup: an unknown theme takes Dark's base colours, and an unknown urgency
    /// palette separately takes Classic's. Accent is the only colour taken straight from the
    /// settings, so its packed ARGB value reaches the screen unchanged, alpha included.
    /// </summary>
    public static KdsPalette Of(KdsAppearance ap)
    {
        var (bg, card, border, text, muted, prep, sky, violet) =
            Themes.GetValueOrDefault(ap.Theme) ?? Themes[KdsTheme.Dark];
        var (fresh, warn, late) =
            Urgency.TryGetValue(ap.UrgencyPalette, out var u) ? u
            : Urgency[KdsUrgencyPalette.Classic];
        // SurfaceAlt and NoteBg are derived from the card colour, and TextFaint from the muted
        // colour, so each theme stays consistent without listing extra entries. For example,
        // Dark's card 0x18 blended 10% toward text 0xF4 gives a channel of 0x24.
        return new KdsPalette(
            Bg: bg,
            Surface: card,
            SurfaceAlt: Lerp(card, text, 0.10),
            Border: border,
            TextPrimary: text,
            TextMuted: muted,
            TextFaint: Lerp(muted, bg, 0.35),
            Fresh: fresh,
            Warn: warn,
            Late: late,
            Accent: C(ap.Accent),
            Prep: prep,
            Sky: sky,
            Violet: violet,
            Red: C(0xFFEF4444),
            NoteBg: Lerp(card, warn, 0.16),
            NoteText: text,
            FontScale: ScaleOf(ap.FontScale));
    }

    /// Convenience: base pixel size times the configured scale.
    public double Sp(double basePx) => basePx * FontScale;
}
