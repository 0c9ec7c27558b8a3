/*
 * Builds a modal station-status overlay: a translucent dark grid holding a centered card with a
 * title, one colored line per KdsStationLines entry, an optional error line and action buttons.
 * The overlay closes through the onClose callback on a background click or Escape. Chip builds a
 * separate small button that turns red for a broken station.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Controls;
using ValnoRen.Ui;
using M = System.Windows.Media;

namespace ValnoRen.Station;

/// <summary>
/// Экран статуса станции (WPF).
/// </summary>
public sealed class KdsStationScreen : UiaGrid
{
    public KdsStationScreen(KdsPalette c, KdsStationLabels labels, KdsStationView view, Action onPrepare, Action onSignIn, Action onClose)
    {
        this.TestId("kds-station-screen");
        Background = Kit.Brush(M.Color.FromArgb(204, 0, 0, 0));
        Focusable = true;
        // OriginalSource equals the grid only when the click lands on the dim background, so
        // clicks inside the card do not close it.
        MouseLeftButtonUp += (_, e) => { if (e.OriginalSource == this) onClose(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) onClose(); };

        var panel = new StackPanel();
        panel.Children.Add(Kit.Margin(Kit.Text("🖥  " + labels.Title, c.TextPrimary, 22, FontWeights.Bold), 0, 0, 0, 10));

        foreach (var l in KdsStationLines.Of(view, labels))
        {
            // Fresh, Warn and Danger tones map to palette colors, and any other tone falls back to
            // muted text.
            var color = l.Tone == KdsStationLines.Tone.Fresh ? c.Fresh : l.Tone == KdsStationLines.Tone.Warn ? c.Warn : l.Tone == KdsStationLines.Tone.Danger ? c.Late : c.TextMuted;
            var row = Kit.Margin(Kit.Text(l.Text, color, 15, italic: true), 0, 0, 0, 10);
            panel.Children.Add(Kit.Box(row).TestId(l.Tag));
        }

        if (view.Error is { } err)
            panel.Children.Add(Kit.Box(Kit.Margin(Kit.Text(KdsStationLines.ErrorText(err, labels), c.Late, 14, italic: true), 0, 0, 0, 10)).TestId("kds-station-error"));

        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        if (view.CanPrepare && KdsStationLines.PrepareNeeded(view.Status))
        {
            // While busy, the prepare button shows an ellipsis and is disabled, so it cannot be
            // tapped again.
            var prepare = Button(c, view.Busy ? "…" : labels.Prepare, primary: true, "kds-station-prepare", onPrepare);
            prepare.IsEnabled = !view.Busy; buttons.Children.Add(prepare);
        }
        // Sign-in becomes the primary button when preparing is not offered.
        if (onSignIn is not null) buttons.Children.Add(Button(c, labels.SignIn, primary: !view.CanPrepare, "kds-station-sign-in", onSignIn));
        buttons.Children.Add(Button(c, labels.Close, primary: false, "kds-station-close", onClose));
        panel.Children.Add(buttons);

        var card = Kit.Box(panel, c.Surface, radius: 14, border: c.Border, padding: new Thickness(20));
        card.MaxWidth = 560;
        card.Margin = new Thickness(24);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(card);
        // Focusing on load lets the KeyDown handler receive Escape.
        Loaded += (_, _) => Focus();
    }

    static Button Button(KdsPalette c, string text, bool primary, string testId, Action onClick)
        => Kit.Margin(Kit.Flat(Kit.Text(text, primary ? c.Bg : c.TextPrimary, 15, FontWeights.SemiBold), primary ? c.Accent : c.SurfaceAlt, c.Border, 10, testId, onClick, new Thickness(16, 10, 16, 10), minHeight: 48, minWidth: 48), 0, 0, 10, 0);

    /// <summary>Чип статуса станции.</summary>
    public static Button Chip(KdsPalette c, KdsStationLabels labels, KdsStationStatus? status, Action onClick)
    {
        // A station counts as broken when it is provisioned and either revoked or refused; a null
        // status is not broken and stays muted.
        var broken = status is { Provisioned: true, Revoked: true } or { Provisioned: true, Refused: true };
        return Kit.Flat(Kit.Text("🖥 " + labels.Title, broken ? c.Late : c.TextMuted, 12), c.SurfaceAlt, broken ? c.Late : c.Border, 10, "kds-station-chip", onClick, new Thickness(10, 6, 10, 6), minHeight: 32);
    }
}
