using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ValnoRen.Kitchen;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// The in-kitchen "what the cashier is writing right now" strip. This is NOT a
/// ticket (the order is unsaved and nobody has committed to it), so it gets its
/// own, smaller visual language: a faint "✍ writing" card that can never
/// be confused with a fire-able ticket.
public static class LiveDraftStrip
{
    /// null when nothing is being written (the common case) so the layout stays untouched.
    public static FrameworkElement? Band(KdsPalette c,
        IReadOnlyList<KdsLiveDraftView> drafts, KdsDraftLabels t)
    {
        // An empty list returns null instead of an empty panel, so the caller can return the plain
        // banner.
        if (drafts.Count == 0) return null;
        var cards = new List<UIElement>();
        foreach (var d in drafts)
        {
            // An order number means items are being added to an existing order; otherwise the
            // draft's own label is used, and an empty header line is skipped.
            var header = d.OrderNumber is { } n ? t.AddTo.Replace("{n}", n) : d.Label ?? "";
            var body = new StackPanel();
            body.Children.Add(Kit.Text("✍ " + t.Typing, c.TextMuted, 12, FontWeights.Bold));
            if (header.Length > 0)
                body.Children.Add(Kit.Text(header, c.TextPrimary, 13, FontWeights.SemiBold, italic: true));
            foreach (var line in d.Lines)
            {
                var row = new StackPanel { }.TestId("kds-live-draft-line");
                row.Children.Add(Kit.Text(KdsLiveDraftLogic.QtyText(line.Qty) + "× " + line.Name,
                    c.TextPrimary, 14, null, true));
                if (line.Opts.Count > 0)
                {
                    var optText = Kit.Text(string.Join(", ", line.Opts), c.TextMuted, 12, null, true);
                    optText.Margin = new Thickness(16, 0, 0, 0);
                    row.Children.Add(optText);
                }
                if (line.Note is { } note)
                {
                    var noteText = Kit.Text(note, c.TextMuted, 12, null, true);
                    noteText.Margin = new Thickness(16, 0, 0, 0);
                    row.Children.Add(noteText);
                }
                body.Children.Add(row);
            }
            // Fixed width plus a flow layout let several drafts wrap side by side.
            var card = Kit.Margin(Kit.Box(body, c.SurfaceAlt, 12, c.Border, 2, new Thickness(10)), 0, 0, 12, 4)
                .TestId("kds-live-draft-" + d.DraftId);
            card.Width = 240;
            card.Opacity = 0.6;   // visibly tentative — never mistaken for a real ticket
            cards.Add(card);
        }
        var strip = Kit.Flow(cards);
        strip.Margin = new Thickness(0, 8, 0, 0);
        // Gives screen readers one name for the whole strip, because the cards carry no heading.
        AutomationProperties.SetName(strip, t.StripLabel);
        return strip.TestId("kds-live-drafts");
    }
}
