/*
 * Builds a full-screen chooser between the two display modes. A centered column holds the app
 * title, a subtitle and two large card buttons. Clicking a card reports Kitchen or Expo to the
 * callback passed in, and the view keeps no state of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValnoRen.Repo;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// Surface choice: Kitchen line or Expo pass. The caller handles the picked mode.
/// </summary>
public sealed class ModePickerView : UiaGrid
{
    public ModePickerView(KdsPalette c, Action<KdsMode> onPick)
    {
        Background = Kit.Brush(c.Bg);
        this.TestId("kds-mode-picker");

        var col = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24)
        };

        var title = Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 26, FontWeights.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var sub = Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 16, italic: true);
        sub.TextAlignment = TextAlignment.Center;
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.Margin = new Thickness(0, 8, 0, 28);

        col.Children.Add(title);
        col.Children.Add(sub);
        col.Children.Add(Card(c, "👨\u200D🍳", KdsStrings.ModeKitchen, KdsStrings.ModeKitchenDesc, "kds-mode-pick-kitchen", () => onPick(KdsMode.Kitchen)));
        // The Expo card gets a 14-unit top margin so the two cards don't touch. The Kitchen card
        // sits directly under the subtitle, whose 28-unit bottom margin spaces it.
        col.Children.Add(Kit.Margin(Card(c, "📦", KdsStrings.ModeExpo, KdsStrings.ModeExpoDesc, "kds-mode-pick-expo", () => onPick(KdsMode.Expo)), 0, 14, 0, 0));

        Children.Add(col);
    }

    /// <summary>
    /// Each card is a flat button whose content stacks a bold icon-and-title line over an italic
    /// description. Content is left-aligned and the width is pinned at 520, so both cards line up
    /// whatever their text length.
    /// </summary>
    private static Button Card(KdsPalette c, string icon, string title, string desc, string testId, Action onClick)
    {
        var b = Kit.Flat(Kit.Column(
            Kit.Text($"{icon}  {title}", c.TextPrimary, 22, FontWeights.Bold),
            Kit.Margin(Kit.Text(desc, c.TextMuted, 14, italic: true), 0, 6, 0, 0)), c.Surface, c.Border,
            14, testId, onClick, new Thickness(20), Kit.MinTouch, Kit.MinTouch, title);
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Width = 520;
        b.MaxWidth = 520;
        return b;
    }
}
