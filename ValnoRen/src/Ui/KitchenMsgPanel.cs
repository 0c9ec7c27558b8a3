/*
 * Renders an order's kitchen messages as a stack of boxes: each unread one gets a highlighted row
 * with text, a meta line and an optional mark-read button, and each read one gets a single muted
 * line. KitchenMsgs.Shown picks which messages appear and in what order. Hhmm turns each message's
 * timestamp into the clock time in its meta line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Core.Orders;
using ValnoRen.Kitchen;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using static ValnoRen.Ui.Kit;

namespace ValnoRen.Ui;

/// <summary>The per-order kitchen-notes block: each unread message in its own
/// highlighted box with a button to mark it read, read ones as a single muted line.</summary>
public static class KitchenMsgPanel
{
    /// <summary>
    /// A string without an offset is read as UTC, then shown in local time. Text that cannot be
    /// parsed gives an empty string instead of throwing.
    /// </summary>
    public static string Hhmm(string iso)
      => DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
           System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
        ? at.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : "";

    /// <summary>null when there's nothing to show.</summary>
    public static FrameworkElement? Build(string orderId, IReadOnlyList<KitchenMsg> msgs, KdsPalette c,
      Action<KitchenMsg>? onRead, IReadOnlySet<string> pending, double hPad)
    {
        var shown = KitchenMsgs.Shown(msgs);
        // Returns null so the caller adds nothing when no message is shown.
        if (shown.Count == 0) return null;
        var labels = KitchenMsgLabels.For(GarvoraLanguage.Current);
        var panel = new StackPanel().TestId($"kds-kitchen-msgs-{orderId}");
        foreach (var m in shown)
        {
            if (m.Unread)
            {
                var box = new DockPanel { LastChildFill = true };
                // Without an onRead callback, unread messages render with no button.
                if (onRead is not null)
                {
                    var mark = Flat(Text("✓ " + labels.MarkRead, Colors.White, c.Sp(13), FontWeights.Bold),
                      c.Accent, null, 8, $"kds-kitchen-msg-read-{m.Id}", () => onRead(m),
                      new Thickness(12, 6, 12, 6));
                    // The button stays disabled while its message id is in pending.
                    mark.IsEnabled = !pending.Contains(m.Id);
                    mark.Margin = new Thickness(8, 0, 0, 0);
                    // Docked children must be added before the body, because LastChildFill gives
                    // the remaining width to the last child added.
                    DockPanel.SetDock(mark, Dock.Right);
                    box.Children.Add(mark);
                }
                var glyph = Text("💬", c.TextPrimary, c.Sp(18));
                glyph.Margin = new Thickness(0, 0, 8, 0);
                glyph.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(glyph, Dock.Left);
                box.Children.Add(glyph);
                var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                body.Children.Add(Text(m.Text, c.TextPrimary, c.Sp(15), FontWeights.Bold, wrap: true));
                body.Children.Add(Text(KitchenMsgs.Meta(m, labels, Hhmm(m.At)), c.TextMuted, c.Sp(11), wrap: true));
                box.Children.Add(body);
                // Unread boxes get a 22% tint of the Late colour, with the caller's hPad as side
                // padding.
                panel.Children.Add(Box(box, KdsPalette.Alpha(c.Late, 0.22), padding: new Thickness(hPad, 6, hPad, 6))
                  .TestId($"kds-kitchen-msg-{m.Id}"));
            }
            else
            {
                // Read messages collapse to one trimmed line in muted text on a transparent
                // background.
                panel.Children.Add(Box(Text("✓ 💬 " + m.Text, c.TextMuted, c.Sp(12), ellipsis: true),
                  Colors.Transparent, padding: new Thickness(hPad, 3, hPad, 3)).TestId($"kds-kitchen-msg-{m.Id}"));
            }
        }
        return panel;
    }
}
