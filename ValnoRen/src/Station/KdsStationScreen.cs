/*
 * Builds the station screen as a full-screen overlay: a dark translucent backdrop with a centered
 * card listing the title, status lines from KdsStationLines, an optional error, and buttons for
 * prepare, sign-in and close. All actions go out through the callbacks given to the constructor.
 * Chip is a separate entry button whose text and border turn to the late color when the station is
 * broken.
 */
using ValnoRen.Ui;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValnoRen.Station;

/// <summary>
/// Экран станции отдельным полноэкранным слоем.
/// Тап по затемнению вне карточки или Esc закрывает слой; тап по карточке ничего не делает.
/// </summary>
public sealed class KdsStationScreen : UiaGrid
{
    public KdsStationScreen(KdsPalette c, KdsStationLabels labels, KdsStationView view,
        Action onPrepare, Action? onSignIn, Action onClose)
    {
        this.TestId("kds-station-screen");
        Background = Kit.Brush(Color.FromArgb(0xCC, 0, 0, 0));
        Focusable = true;
        // ReferenceEquals limits the check to the backdrop itself, so clicks that originate in the
        // card's children never close the overlay.
        MouseLeftButtonUp += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) onClose(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) onClose(); };

        StackPanel panel = new();
        panel.Children.Add(Kit.Margin(
            Kit.Text("🖥  " + labels.Title, c.TextPrimary, 22, FontWeights.Bold), 0, 0, 0, 10));

        // Ok, Warn and Bad tones pick the fresh, warn and late colors, and anything else is muted.
        // Text wraps so long lines stay inside the 560-pixel card.
        foreach (KdsStationLines.Line line in KdsStationLines.Of(view, labels))
            panel.Children.Add(Kit.Box(Kit.Margin(Kit.Text(line.Text,
                line.Tone switch { KdsStationLines.Tone.Ok => c.Fresh, KdsStationLines.Tone.Warn => c.Warn,
                    KdsStationLines.Tone.Bad => c.Late, _ => c.TextMuted }, 15, null, wrap: true), 0, 0, 0, 10))
                .TestId(line.Tag));
        if (view.Error is { } error)
            panel.Children.Add(Kit.Box(Kit.Margin(
                Kit.Text(KdsStationLines.ErrorText(error, labels), c.Late, 14, null, wrap: true), 0, 0, 0, 10))
                .TestId("kds-station-error"));

        WrapPanel buttons = new() { Margin = new Thickness(0, 4, 0, 0) };
        if (view.CanPrepare && KdsStationLines.PrepareNeeded(view.Status))
        {
            // Only Busy == true shows the ellipsis and disables the button.
            Button prepare = Button(c, view.Busy == true ? "…" : labels.Prepare, true,
                "kds-station-prepare", onPrepare);
            prepare.IsEnabled = view.Busy != true;
            buttons.Children.Add(prepare);
        }
        // Sign-in appears only when a callback is given, and it is primary when no prepare action
        // is offered.
        if (onSignIn != null) buttons.Children.Add(Button(c, labels.SignIn, !view.CanPrepare,
            "kds-station-sign-in", onSignIn));
        buttons.Children.Add(Button(c, labels.Close, false, "kds-station-close", onClose));
        panel.Children.Add(buttons);

        Border card = Kit.Box(panel, c.Surface, 14, c.Border, 1, new Thickness(20));
        card.MaxWidth = 560;
        card.Margin = new Thickness(24);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(card);

        // Focusing after load lets Escape reach the KeyDown handler.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// Buttons keep Kit.MinTouch as their minimum width and height, with a 10-pixel right gap
    /// inside the wrap panel.
    /// </summary>
    private static Button Button(KdsPalette c, string text, bool primary, string testId, Action onClick)
        => Kit.Margin(Kit.Flat(Kit.Text(text, primary ? c.Bg : c.TextPrimary, 15, FontWeights.SemiBold),
                primary ? c.Accent : c.SurfaceAlt, c.Border, 10, testId, onClick,
                new Thickness(16, 10, 16, 10), minWidth: Kit.MinTouch, minHeight: Kit.MinTouch), 0, 0, 10, 0);

    /// <summary>Значок в углу экрана входа: открывает экран станции тем же тапом.</summary>
    public static Button Chip(KdsPalette c, KdsStationLabels labels, KdsStationStatus? status, Action onClick)
        => Kit.Flat(Kit.Text("🖥 " + labels.Title,
                status is { Provisioned: true, Revoked: true } or { Provisioned: true, Refused: true } ? c.Late : c.TextMuted, 12),
            c.SurfaceAlt,
            status is { Provisioned: true, Revoked: true } or { Provisioned: true, Refused: true } ? c.Late : c.Border,
            10, "kds-station-chip", onClick, new Thickness(10, 6, 10, 6), minWidth: 0, minHeight: 32);
}
