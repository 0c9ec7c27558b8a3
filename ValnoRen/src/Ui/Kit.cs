/*
 * Builds the WPF pieces the kitchen and expo screens are made of, from plain values and palette
 * colours. Brush freezes every brush it makes. Flat is the base button, and Toolbar and Chip only
 * choose its colours, radius and padding. Box wraps content in a padded rounded border and is
 * reused by HandoffChips for each chip. Flat applies FlatTemplate, which draws the corner radius,
 * a keyboard-focus border and the pressed and disabled looks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Garvora.Core.Orders;
using ValnoRen.Kitchen;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>Authored-markup factories + layout helpers; color/spacing/typography come
/// from the <see cref="KdsPalette"/>.</summary>
public static class Kit
{
    /// <summary>
    /// Floor in device-independent units for button width and height, so every Flat button keeps a
    /// finger-sized target.
    /// </summary>
    public const double MinTouch = 48;

    /// <summary>
    /// A frozen brush cannot be changed afterwards and can be shared freely, and WPF skips change
    /// tracking for it.
    /// </summary>
    public static SolidColorBrush Brush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    public static TextBlock Text(string text, Color color, double size,
      FontWeight? weight = null, bool wrap = false, bool ellipsis = false)
    {
        var t = new TextBlock
        {
            Text = text,
            Foreground = Brush(color),
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Wrapping and ellipsis are off unless asked for, so long text is clipped by default.
        if (wrap) t.TextWrapping = TextWrapping.Wrap;
        if (ellipsis) t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    /// <summary>A rounded rectangle (card / chip / timer cell / toolbar button).</summary>
    public static Border Box(UIElement child, Color bg, double radius = 0,
      Color? border = null, double borderWidth = 1, Thickness? padding = null) => new UiaBorder()
      {
          Child = child,
          Background = Brush(bg),
          CornerRadius = new CornerRadius(radius),
          BorderBrush = border is { } b ? Brush(b) : null,
          BorderThickness = border is null ? new Thickness(0) : new Thickness(borderWidth),
          Padding = padding ?? new Thickness(0),
          SnapsToDevicePixels = true,
      };

    /// <summary>A clickable, keyboard-reachable panel (tile / toolbar button / close tile):
    /// a content-only Button (WPF supplies the Enter/Space invocation), template
    /// override for the focus border.</summary>
    public static Button Flat(UIElement content, Color bg, Color? border, double radius,
      string testId, Action onClick, Thickness? padding = null, double minWidth = MinTouch,
      double minHeight = MinTouch, string? a11y = null, double borderWidth = 1)
    {
        // Tag carries the corner radius, because Button has no CornerRadius property and the
        // template binds Border.CornerRadius to Tag.
        var b = new Button
        {
            Template = FlatTemplate,
            Content = content,
            Background = Brush(bg),
            BorderBrush = border is { } bb ? Brush(bb) : Brushes.Transparent,
            BorderThickness = new Thickness(border is null ? 0 : borderWidth),
            Tag = new CornerRadius(radius),
            Padding = padding ?? new Thickness(14, 8, 14, 8),
            MinWidth = minWidth,
            MinHeight = minHeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
        };
        if (testId is not null) b.TestId(testId);
        // An explicit a11y name wins. Otherwise a TextBlock's text becomes the automation name,
        // and other content gets no name here.
        if (a11y is not null) b.A11yName(a11y);
        else if (content is TextBlock tb)
            AutomationProperties.SetName(b, tb.Text);
        // onClick is called directly on every Click, including Enter or Space on a focused button.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Top-bar toolbar button: active = accent-tinted fill + border.
    /// <paramref name="a11y"/> defaults to the label's text.</summary>
    public static Button Toolbar(KdsPalette c, string label, bool active,
      string testId, Action onClick, string? a11y = null) =>
      Flat(Text(label, active ? c.Sky : c.TextPrimary, 14, FontWeights.Medium),
        active ? KdsPalette.Alpha(c.Sky, 0.2) : c.Surface,
        active ? c.Sky : c.Border, 10, testId, onClick, a11y: a11y);

    /// <summary>Selectable option button: selected = accent fill + border.</summary>
    public static Button Chip(KdsPalette c, string label, bool selected,
      string testId, Action onClick, bool enabled = true)
    {
        var b = Flat(
          Text(label, c.TextPrimary, 13),
          selected ? KdsPalette.Alpha(c.Sky, 0.35) : c.SurfaceAlt,
          selected ? (Color?)c.Sky : c.Border, 24, testId,
          onClick, new Thickness(16, 7, 16, 7));
        // Disabled chips stay visible at 0.45 opacity through the template trigger.
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>The curbside / cutlery / pickup-shelf chips shared by the kitchen and
    /// expo cards. Null when the order carries no handoff facts at all, so the caller
    /// appends nothing.</summary>
    public static FrameworkElement? HandoffChips(KdsPalette c, OrderHandoffExtras x,
      string orderId, bool expo = false)
    {
        // Returns null, not an empty panel, when there are no handoff facts.
        if (x.IsEmpty) return null;
        var items = new List<UIElement>();
        if (x.Curbside is { } cs)
        {
            var summary = OrderHandoff.Summary(cs, KdsStrings.HandoffSpot);
            // An empty spot summary falls back to the plain curbside label.
            if (summary.Length == 0) summary = KdsStrings.HandoffCurbside;
            var arrived = $"🚗 {summary}" + (cs.Arrived ? $" · {KdsStrings.HandoffArrived}" : "");
            // An arrived car switches to black text on the Fresh colour; otherwise it uses primary
            // text on a 35% sky tint.
            items.Add(Box(Text(arrived, cs.Arrived ? Colors.Black : c.TextPrimary,
                c.Sp(12), FontWeights.Bold, wrap: true),
              cs.Arrived ? c.Fresh : KdsPalette.Alpha(c.Sky, 0.35), 4, padding: new Thickness(6, 2, 6, 2))
              .TestId(expo ? $"expo-curbside-{orderId}" : $"kds-curbside-{orderId}"));
        }
        if (x.Cutlery is { } ct)
        {
            // Zero cutlery shows the no-cutlery label. Any other count is printed with invariant
            // digits, so 2 becomes "🍴 2".
            var label = ct == 0 ? $"🚫🍴 {KdsStrings.HandoffNoCutlery}"
              : "🍴 " + ct.ToString(System.Globalization.CultureInfo.InvariantCulture);
            items.Add(Box(Text(label, c.TextPrimary, c.Sp(12), FontWeights.Bold),
              KdsPalette.Alpha(c.TextFaint, 0.25), 4, padding: new Thickness(6, 2, 6, 2))
              .TestId(expo ? $"expo-cutlery-{orderId}" : $"kds-cutlery-{orderId}"));
        }
        if (x.PickupShelf is { } shelf)
            items.Add(Box(Text($"📦 {shelf}", Colors.Black, c.Sp(12), FontWeights.Bold),
              c.Warn, 4, padding: new Thickness(6, 2, 6, 2))
              .TestId(expo ? $"expo-shelf-{orderId}" : $"kds-shelf-{orderId}"));
        // Every chip gets a 6 right, 4 bottom margin, so a chip that wraps to a new line keeps a
        // gap.
        var panel = new WrapPanel();
        foreach (var item in items)
        {
            if (item is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 4);
            panel.Children.Add(item);
        }
        return panel;
    }

    /// <summary>Wrap container with uniform gaps.</summary>
    public static WrapPanel Flow(IEnumerable<UIElement> items)
    {
        var p = new WrapPanel();
        // The 8 right and bottom margin overwrites any margin the items already had.
        foreach (var i in items) { if (i is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8); p.Children.Add(i); }
        return p;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Null entries are skipped, so callers can pass optional parts inline.
        foreach (var c in children) if (c is not null) s.Children.Add(c);
        return s;
    }
    public static StackPanel Column(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) if (c is not null) s.Children.Add(c);
        return s;
    }
    public static FrameworkElement Gap(double w = 8, double h = 8) => new Border { Width = w, Height = h };

    public static T Margin<T>(this T el, double l, double t, double r, double b) where T : FrameworkElement
    { el.Margin = new Thickness(l, t, r, b); return el; }

    /// <summary>
    /// Parsed once per process and shared by every Flat button. The triggers set a fixed focus
    /// colour, 0.75 opacity while pressed and 0.45 while disabled.
    /// </summary>
    private static readonly ControlTemplate FlatTemplate = (ControlTemplate)XamlReader.Parse(
      "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">"
      + "<Border x:Name=\"B\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\""
      + " Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\""
      + " BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\""
      + " CornerRadius=\"{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}\" SnapsToDevicePixels=\"True\">"
      + "<ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\"/></Border>"
      + "<ControlTemplate.Triggers>"
      + "<Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"#FF38BDF8\"/></Trigger>"
      + "<Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Opacity\" Value=\"0.75\"/></Trigger>"
      + "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"B\" Property=\"Opacity\" Value=\"0.45\"/></Trigger>"
      + "</ControlTemplate.Triggers></ControlTemplate>");
}
