/*
 * Builds the WPF elements for a kitchen display's serving-details modal and for a band of prep
 * totals. Overlay stacks a title, a scrollable details column built from the view's card, and a
 * close button into a centered panel on a dimmed full-size grid. Clicking the backdrop, pressing
 * Esc or pressing the button all call the caller's onClose, and the caller removes the returned
 * layer. CompHeader and CompRow share Cols, so the header and every composition row line up in the
 * same three proportional columns. Band stands alone: it turns prep counters into a row of chips,
 * or returns null for an empty list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValnoRen.Board;
using ValnoRen.Kitchen;
using Garvora.UI.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace ValnoRen.Ui;

// "Serving details" overlay. All text localized via KdsServingLabels;
// backdrop-click / Esc close (container removes it).
public static class ServingView
{
    // Prep totals band: one chip per counter with its summed quantity in the counter's own
    // unit (pcs shown without a unit). Null when there is nothing to count.
    public static FrameworkElement? Band(KdsPalette c, IReadOnlyList<PrepCounter> counters, KdsServingLabels t)
    {
        // Returning null lets the caller leave the band out entirely instead of showing the prep
        // label with no chips.
        if (counters.Count == 0) return null;
        var chips = new List<UIElement>
            { Kit.Margin(Kit.Text("🧮 " + t.Prep, c.TextMuted, 13, FontWeights.SemiBold), 0, 4, 8, 0) };
        foreach (var pc in counters)
        {
            // A null or "pcs" unit adds no suffix; any other unit is localized through t.Unit and
            // preceded by a space.
            var unit = pc.Unit == null || pc.Unit == "pcs" ? "" : " " + t.Unit(pc.Unit);
            chips.Add(Kit.Margin(
                Kit.Box(
                    Kit.Row(new[] { Kit.Text(pc.Name, c.TextPrimary, 14), Kit.Text(" " + KitchenCards.FormatQty(pc.Qty) + unit, c.TextPrimary, 16, FontWeights.Bold) }),
                    c.SurfaceAlt, 8, c.Border, 1, new Thickness(10, 4, 10, 4))
                    .TestId("kds-prep-counter-" + pc.ProductId),
                0, 0, 8, 4));
        }
        // The first chip is the prep label, so the flow always holds one more child than there are
        // counters.
        var flow = Kit.Flow(chips);
        flow.Margin = new Thickness(0, 8, 0, 0);
        return flow.TestId("kds-prep-counters");
    }

    public static FrameworkElement Overlay(KdsPalette c, KdsServingView v, KdsServingLabels t,
        string locale, Action onClose)
    {
        var col = new StackPanel();
        col.Children.Add(Kit.Text("🍽 " + t.Title, c.TextMuted, 13));
        col.Children.Add(Kit.Text(v.Name, c.TextPrimary, 20, FontWeights.Bold, true));

        var details = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        // A quantity of 1 or less gives null, and composition rows then skip the per-portions
        // line; a quantity of 3 makes each row also show gross times 3.
        var qty = v.Quantity > 1 ? (double?)v.Quantity : null;
        var card = v.Card;
        // With no card, the Loading flag picks between the loading text and the unavailable
        // message, and every other section is skipped; the close button is still added below.
        if (card == null)
        {
            details.Children.Add(v.Loading
                ? Kit.Text(t.Loading, c.TextMuted, 14)
                : Kit.Text(t.Unavailable, c.TextMuted, 14, null, true).TestId("kds-serving-unavailable"));
        }
        else
        {
            var parts = new List<string>();
            // Output and CookingTime are templates whose {w} and {n} placeholders are filled by
            // plain string replacement; only the values that are present are joined with " · ",
            // and the line is left out when neither is set.
            if (card.WeightGrams is { } w) parts.Add(t.Output.Replace("{w}", KitchenCards.FormatQty(w) + " " + t.G));
            if (card.CookingTime is { } ct) parts.Add(t.CookingTime.Replace("{n}", ct.ToString()));
            if (parts.Count > 0)
                details.Children.Add(Kit.Text(string.Join(" · ", parts), c.TextPrimary, 15, FontWeights.SemiBold)
                    .TestId("kds-serving-output"));
            // A null description becomes an empty string before localization; a blank or
            // whitespace-only result hides both the heading and the body.
            var description = KitchenCards.Localized(card.Description ?? "", card.DescriptionTranslations, locale);
            if (!string.IsNullOrWhiteSpace(description))
            {
                details.Children.Add(Kit.Margin(Kit.Text(t.Description, c.TextMuted, 12), top: 10));
                details.Children.Add(Kit.Text(description, c.TextPrimary, 14, null, true));
            }

            details.Children.Add(Kit.Margin(Kit.Text(t.Composition, c.TextPrimary, 15, FontWeights.SemiBold), top: 10, bottom: 4));
            // The composition heading is always shown; an empty component list shows a placeholder
            // instead of the table.
            if (card.Components.Count == 0)
                details.Children.Add(Kit.Text(t.NoComposition, c.TextMuted, 14).TestId("kds-serving-no-composition"));
            else
            {
                var table = new StackPanel().TestId("kds-serving-composition");
                table.Children.Add(CompHeader(c, t));
                foreach (var comp in card.Components)
                    table.Children.Add(CompRow(c, comp, t, locale, qty));
                details.Children.Add(table);
            }

            if (card.Addons.Count > 0)
            {
                details.Children.Add(Kit.Margin(Kit.Text(t.Addons, c.TextPrimary, 15, FontWeights.SemiBold), top: 10, bottom: 4));
                foreach (var addon in card.Addons)
                {
                    details.Children.Add(Kit.Text("+ " + KitchenCards.Localized(addon.Name, addon.NameTranslations, locale),
                        c.TextPrimary, 14));
                    // Addon components reuse CompRow with the same portion multiplier, but they go
                    // straight into details, outside the composition table.
                    foreach (var comp in addon.Components)
                        details.Children.Add(CompRow(c, comp, t, locale, qty));
                }
            }

            if (card.Videos.Count > 0)
            {
                details.Children.Add(Kit.Margin(Kit.Text(t.Videos, c.TextPrimary, 15, FontWeights.SemiBold), top: 10, bottom: 4));
                foreach (var video in card.Videos)
                {
                    // Each link's click handler uses this video's own URL, and a null title falls
                    // back to showing the URL. Any exception from starting the shell process is
                    // swallowed, so a bad link does nothing instead of crashing the view.
                    var url = video.Url;
                    var link = Kit.Flat(Kit.Text("▶ " + (video.Title ?? url), c.Accent, 14), Colors.Transparent,
                        onClick: () =>
                        {
                            try { System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
                            catch (System.Exception) { }
                        },
                        padding: new Thickness(0, 4, 0, 4));
                    link.TestId("kds-serving-video-" + video.Id);
                    link.HorizontalAlignment = HorizontalAlignment.Left;
                    details.Children.Add(link);
                }
            }

            details.Children.Add(Kit.Margin(Kit.Text(t.ReadOnly, c.TextMuted, 12, null, true), top: 10));
        }
        col.Children.Add(new ScrollViewer
        {
            Content = details, MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
        });

        var close = Kit.Flat(Kit.Text(t.Close, c.TextPrimary, 16, FontWeights.Bold), c.SurfaceAlt,
            radius: 12, testId: "kds-serving-close", onClick: onClose,
            minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);
        close.IsCancel = true; // Esc closes via the button
        close.Margin = new Thickness(0, 14, 0, 0);
        col.Children.Add(close);

        var panel = Kit.Box(col, c.Surface, 16, c.Border, 1, new Thickness(20)).TestId("kds-serving-modal");
        panel.MinWidth = 340;
        panel.MaxWidth = 560;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        // Marking clicks inside the panel as handled stops them from bubbling to the layer, whose
        // MouseDown handler would otherwise close the overlay on any click in the modal.
        panel.MouseDown += (_, e) => e.Handled = true;

        // The semi-transparent black grid fills the host and dims what lies behind the modal.
        var layer = new Grid { Background = Kit.Brush(Color.FromArgb(0x99, 0, 0, 0)) };
        layer.Children.Add(panel);
        layer.MouseDown += (_, _) => onClose(); // backdrop tap closes
        layer.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; onClose(); } }; // Esc closes
        // Focusing the close button on load moves keyboard focus into the overlay, so Escape
        // reaches both the layer's KeyDown handler and the cancel button.
        layer.Loaded += (_, _) => close.Focus();
        return layer;
    }

    /// <summary>
    /// The star widths 1 : 0.6 : 0.4 give the first column half the row, the second 30% and the
    /// third 20%. Element a stays in column 0 by default.
    /// </summary>
    private static Grid Cols(UIElement a, UIElement b, UIElement d)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star) });
        Grid.SetColumn(b, 1);
        Grid.SetColumn(d, 2);
        grid.Children.Add(a); grid.Children.Add(b); grid.Children.Add(d);
        return grid;
    }

    private static Grid CompHeader(KdsPalette c, KdsServingLabels t)
    {
        var gross = Kit.Text(t.Gross, c.TextMuted, 12);
        gross.TextAlignment = TextAlignment.Center;
        var net = Kit.Text(t.Net, c.TextMuted, 12);
        net.TextAlignment = TextAlignment.Center;
        // An empty Border fills the name column so the gross and net labels sit over their own
        // columns.
        return Cols(new Border(), gross, net);
    }

    private static FrameworkElement CompRow(KdsPalette c, KcComponent comp, KdsServingLabels t,
        string locale, double? portions)
    {
        // A unit that localizes to an empty string adds no suffix.
        var u = t.Unit(comp.Unit);
        var unit = u.Length == 0 ? "" : " " + u;
        var name = KitchenCards.Localized(comp.Name, comp.NameTranslations, locale);
        var gross = new StackPanel();
        var grossText = Kit.Text(KitchenCards.FormatQty(comp.Gross) + unit, c.TextPrimary, 14, FontWeights.SemiBold);
        grossText.TextAlignment = TextAlignment.Center;
        gross.Children.Add(grossText);
        // For example, a gross of 150 with 2 portions adds the ForPortions text with {n} set to 2,
        // then ": " and 300 plus the unit.
        if (portions is { } p)
        {
            var perPortions = Kit.Text(t.ForPortions.Replace("{n}", KitchenCards.FormatQty(p)) + ": "
                + KitchenCards.FormatQty(comp.Gross * p) + unit, c.TextMuted, 11);
            perPortions.TextAlignment = TextAlignment.Center;
            gross.Children.Add(perPortions);
        }
        // A missing net amount is shown as a dash.
        var net = Kit.Text(comp.Net is { } n ? KitchenCards.FormatQty(n) + unit : "—", c.TextMuted, 14);
        net.TextAlignment = TextAlignment.Center;
        // If the localized name is blank, the product id is shown instead.
        var row = Cols(
            Kit.Text(string.IsNullOrWhiteSpace(name) ? comp.ProductId : name, c.TextPrimary, 14, null, true), gross, net);
        row.Margin = new Thickness(0, 3, 0, 3);
        return row.TestId("kds-serving-comp-" + comp.ProductId);
    }
}
