using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Garvora.Core.Net;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Station;
using ValnoRen.Strings;
using ValnoRen.Voice;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// The KDS screen: renders the board (kitchen tickets or expo dashboard), plus
/// toast / confirm-dialog overlays, the dim layer, and a 1 Hz clock tick. Owns the
/// palette + settings publication points; station navigation follows here.
/// </summary>
public sealed class KdsShell : Grid
{
    private readonly KdsBoard _board;
    private readonly Func<Task> _signOut;
    private readonly KdsVoiceHost? _voice;
    private readonly ContentControl _screen = new() { Focusable = false };
    private readonly ContentControl _toast = new() { Focusable = false, IsHitTestVisible = false };
    /// <summary>The bump-undo bar at the bottom of the kitchen screen; clickable, unlike the toast.</summary>
    private readonly ContentControl _undo = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Bottom };
    private RecallEntry? _undoShown;
    private readonly ContentControl _dialog = new() { Focusable = false };
    /// <summary>The cook picker / PIN pad while the cook gate holds an action (station mode).</summary>
    private readonly ContentControl _cook = new() { Focusable = false };
    private readonly Rectangle _dim = new() { Fill = Brushes.Black, IsHitTestVisible = false, Opacity = 0 };
    private readonly DispatcherTimer _clock;
    private KitchenView? _kitchen;
    private ExpoView? _expo;
    private bool _renderQueued;

    /// <summary>Keys a focused control handles natively (activation, focus movement, arrows).</summary>
    private static readonly HashSet<Key> NavigationKeys =
    [
        Key.Enter, Key.Space, Key.Tab, Key.Left, Key.Right, Key.Up, Key.Down, Key.Home, Key.End,
    ];

    private KdsPalette _palette = KdsPalette.Of(KdsAppearance.Default);
    private KdsSettings? _lastSettings;
    public bool DialogOpen => _dialog.Content != null || _cook.Content != null;

    public KdsShell(KdsBoard board, Func<Task> signOut, KdsVoiceHost? voice = null, KdsCookController? cooks = null)
    {
        _board = board;
        _signOut = signOut;
        _voice = voice;
        Cooks = cooks;
        // The voice host wraps the screen (on top of the view); overlays
        // (toast/dialog/dim) stay above it.
        Children.Add(voice?.Attach(_screen) ?? _screen);
        Children.Add(_undo);
        Children.Add(_toast);
        Children.Add(_dialog);
        Children.Add(_cook);
        Children.Add(_dim);
        Focusable = true;
        FocusVisualStyle = null;
        _board.Changed += _ => QueueRender();
        _board.SocketStateChanged += _ => QueueRender();
        // The cook gate opens its picker from any thread; the overlay and the toolbar chip follow on the UI thread.
        if (cooks is not null) cooks.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _cook.Content = cooks.Prompt is { } prompt
                ? new KdsCookOverlay(_palette, KdsCookLabels.Of(Garvora.UI.Localization.GarvoraLanguage.Current), cooks.View, prompt, cooks)
                : null;
            QueueRender();
        });
        // Background priority keeps the once-per-second tick from delaying input or rendering. The
        // timer is bound to this control's dispatcher, so Tick runs on the UI thread.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);
        // The clock runs only while the shell is loaded. Unloaded stops it, so a detached shell
        // does not keep ticking.
        Loaded += (_, _) =>
        {
            _clock.Start();
            Render();
            Focus();
        };
        Unloaded += (_, _) => _clock.Stop();
        PreviewKeyDown += OnKey;
        // After every tap, hand keyboard focus back from a button to the shell —
        // unless a confirm dialog is open.
        PreviewMouseUp += (_, _) => ReclaimFocus();
        PreviewTouchUp += (_, _) => ReclaimFocus();
    }

    private void ReclaimFocus()
    {
        if (DialogOpen)
        {
            return;
        }

        // Deferred at Input priority so the button's own Click handling completes first. The
        // dialog check is repeated because the tap may have opened a dialog in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Focus is taken back only from buttons. Any other focused control, such as a text
            // field, keeps keyboard focus.
            if (!DialogOpen && Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
            {
                Focus();
            }
        });
    }

    /// <summary>Current clock in Unix milliseconds.</summary>
    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Who cooks on this station (the toolbar chip); null without a station.</summary>
    public KdsCookController? Cooks { get; }

    /// <summary>Websocket state of the board.</summary>
    public WsState SocketState => _board.SocketState;

    public event Action<KdsPalette>? PaletteChanged;
    public event Action<KdsSettings>? SettingsChanged;

    private void QueueRender()
    {
        // Any number of Changed or SocketStateChanged events before the queued callback runs fold
        // into one Render. The flag is cleared inside the callback, so an event raised during that
        // Render queues a fresh one.
        if (_renderQueued)
        {
            return;
        }

        _renderQueued = true;
        // Render priority runs the pass after pending data-binding and input work but before the
        // frame is drawn.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _renderQueued = false;
            Render();
        });
    }

    private void Render()
    {
        var ui = _board.Ui;
        var pal = KdsPalette.Of(ui.Appearance);
        // The palette is rebuilt on every render but announced only when it differs, so
        // subscribers are not notified once per board change.
        if (pal != _palette)
        {
            _palette = pal;
            PaletteChanged?.Invoke(pal);
        }

        Background = Kit.Brush(pal.Bg);
        // Settings are compared by value to the last ones published. SettingsChanged and the dim
        // update then run only when the settings actually differ, not on every render.
        if (ui.Settings != _lastSettings)
        {
            _lastSettings = ui.Settings;
            SettingsChanged?.Invoke(ui.Settings);
            // Brightness below 0 turns dimming off entirely. Otherwise it is clamped to 0.05..1
            // and inverted, then scaled by 0.85 so the screen never goes fully black. For example,
            // 0.5 gives (1 - 0.5) * 0.85 = 0.425 opacity, and 0.0 clamps to 0.05, giving about
            // 0.81.
            _dim.Opacity = ui.Settings.Brightness < 0 ? 0 : (1 - Math.Clamp(ui.Settings.Brightness, 0.05, 1.0)) * 0.85;
        }

        var now = NowMs;
        // The cook view follows the board (station mode in/out) and the idle lock; a change raises Cooks.Changed.
        Cooks?.Publish();
        // The voice host is usable only outside expo mode.
        _voice?.SetAvailable(ui.Mode != KdsMode.Expo);
        // First run: no mode saved on this device yet, so the screen asks Kitchen or Expo first.
        if (ui.Mode is null)
        {
            (_kitchen, _expo) = (null, null);
            if (_screen.Content is not ModePickerView)
            {
                _screen.Content = new ModePickerView(pal, _board.SetMode);
            }
        }
        else if (ui.Mode == KdsMode.Expo)
        {
            // Only one view is kept alive at a time. Switching mode drops the other view, so
            // returning to a mode builds a fresh instance and loses its prior state.
            _kitchen = null;
            _expo ??= new ExpoView(this, _board);
            // Content is reassigned only when the view actually changes. Reassigning the same view
            // would detach and reattach it, which resets focus and re-runs its Loaded handling.
            if (!ReferenceEquals(_screen.Content, _expo))
            {
                _screen.Content = _expo;
            }

            _expo.Render(ui, pal, now);
        }
        else
        {
            _expo = null;
            _kitchen ??= new KitchenView(this, _board);
            if (!ReferenceEquals(_screen.Content, _kitchen))
            {
                _screen.Content = _kitchen;
            }

            _kitchen.Render(ui, pal, now);
        }

        // While a bump can be undone the kitchen screen shows the undo bar at the bottom. It is rebuilt only when the
        // pending bump changes, so its button outlives the renders in between (as the serving overlay does).
        var undo = ui.Mode == KdsMode.Kitchen ? ui.BumpUndo : null;
        if (!ReferenceEquals(undo, _undoShown))
        {
            _undoShown = undo;
            _undo.Content = undo is null ? null : Panels.BumpUndo(pal, undo, _board.UndoBump);
        }
        // Kitchen toasts use red with white text, while expo toasts use the neutral alternate
        // surface; above a pending bump undo the kitchen toast rises to 24 + 24 + 48. A null Toast clears the overlay.
        _toast.Content = ui.Toast is { } t
            ? (ui.Mode == KdsMode.Expo
                ? Chrome.Toast(t, pal.SurfaceAlt, pal.TextPrimary)
                : Chrome.Toast(t, pal.Red, Colors.White, undo is not null ? 24 + 24 + 48 : 24))
            : null;
    }

    private void Tick()
    {
        var now = NowMs;
        _kitchen?.Tick(now);
        _expo?.Tick(now);
    }

    /// <summary>Reusable 48dp confirm dialog (used e.g. by sign-out).</summary>
    public void Confirm(string title, string message, string confirmLabel, Color confirmColor, string testId, Action onConfirm)
    {
        _dialog.Content = Chrome.ConfirmOverlay(_palette, title, message, confirmLabel, confirmColor, testId,
            () =>
            {
                CloseDialog();
                onConfirm();
            },
            CloseDialog);
    }

    /// <summary>Task-header station switcher: ask which set (when several qualify), then switch.</summary>
    public void OpenStationSetSheet(KdsSetSwitch sw)
    {
        _dialog.Content = Chrome.StationSetSheet(_palette, sw, setId =>
        {
            // The sheet closes before the switch, so the board's Changed event renders without the
            // sheet still showing.
            CloseDialog();
            _board.SwitchStationSet(setId);
        }, CloseDialog);
    }

    private void CloseDialog()
    {
        _dialog.Content = null;
        // Focus returns to the shell so the next key press reaches OnKey instead of a control
        // behind the dialog.
        Focus();
    }

    public void ConfirmSignOut() =>
        Confirm(KdsStrings.SignOutConfirm, KdsStrings.SignOutConfirmHint,
            KdsStrings.SignOut, _palette.Red, "kds-signout-confirm", () => _ = _signOut());

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a dialog is open, every key except Escape is left to the dialog and never reaches
        // the views.
        if (DialogOpen)
        {
            // The cook overlay takes its own keys (digits, Backspace, Esc).
            if (e.Key == Key.Escape && _cook.Content == null)
            {
                CloseDialog();
                e.Handled = true;
            }

            return;
        }

        // Keys pressed with a modifier are never routed to the views, so modified combinations
        // pass through to the window.
        if (Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // When another control has keyboard focus, its native navigation keys
        // reach it untouched.
        if (!ReferenceEquals(Keyboard.FocusedElement, this) && NavigationKeys.Contains(e.Key))
        {
            return;
        }

        // Only the live view is non-null, so at most one of these handles the key. The event is
        // marked handled only when that view reports it consumed the key.
        if (_kitchen?.HandleKey(e.Key) == true || _expo?.HandleKey(e.Key) == true)
        {
            e.Handled = true;
        }
    }
}

/// <summary>Shared building blocks: 48dp flat buttons, cards, styled primitives.</summary>
public static class Kit
{
    public const double MinTouch = 48;

    public static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes are immutable and shared across threads. They also skip change
        // notification, which adds up because every render creates new brushes.
        b.Freeze();
        return b;
    }

    public static TextBlock Text(string text, Color color, double size = 14, FontWeight? weight = null, bool wrap = false, bool ellipsis = false,
        bool italic = false)
    {
        var t = new TextBlock
        {
            Text = text,
            Foreground = Brush(color),
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (wrap)
        {
            t.TextWrapping = TextWrapping.Wrap;
        }

        if (ellipsis)
        {
            t.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        return t;
    }

    public static Border Box(UIElement child, Color bg = default, double radius = 0, Color? border = null, double borderWidth = 1, Thickness? padding = null) =>
        new UiaBorder
        {
            Child = child,
            Background = Brush(bg),
            BorderBrush = border == null ? null : Brush(border.Value),
            BorderThickness = border == null ? new Thickness(0) : new Thickness(borderWidth),
            CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(0),
            SnapsToDevicePixels = true,
        };

    // Shared flat-button chrome: a keyboard-focus border plus pressed and
    // disabled states.
    private static readonly System.Windows.Controls.ControlTemplate FlatTemplate =
        (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            """
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
              <Border x:Name="B" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                      Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                      BorderThickness="{TemplateBinding BorderThickness}" Padding="{TemplateBinding Padding}"
                      CornerRadius="{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}" SnapsToDevicePixels="True">
                <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                                  VerticalAlignment="{TemplateBinding VerticalContentAlignment}" />
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsKeyboardFocused" Value="True">
                  <Setter TargetName="B" Property="BorderBrush" Value="#FF38BDF8" />
                </Trigger>
                <Trigger Property="IsPressed" Value="True">
                  <Setter TargetName="B" Property="Opacity" Value="0.75" />
                </Trigger>
                <Trigger Property="IsEnabled" Value="False">
                  <Setter TargetName="B" Property="Opacity" Value="0.45" />
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);

    /// <summary>Sized flat button ≥ 48dp with testId automation id.</summary>
    public static Button Flat(UIElement content, Color bg, Color? border = null, double radius = 0, string? testId = null, Action? onClick = null,
        Thickness? padding = null, double minWidth = MinTouch, double minHeight = MinTouch, string? a11y = null,
        double borderWidth = 1)
    {
        // Minimum width and height default to 48, so callers get a touch-sized target unless they
        // pass smaller values.
        var b = new Button
        {
            Content = content,
            Background = Brush(bg),
            BorderBrush = border is { } bc ? Brush(bc) : Brushes.Transparent,
            BorderThickness = new Thickness(border == null ? 0 : borderWidth),
            // CornerRadius rides the Tag into the template (Button has no
            // CornerRadius property).
            Tag = new CornerRadius(radius),
            Padding = padding ?? new Thickness(14, 8, 14, 8),
            MinWidth = minWidth,
            MinHeight = minHeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
        };
        // The shared template supplies the pressed, disabled and focus-border states. Without it,
        // the default WPF chrome would override Background and the corner radius.
        b.Template = FlatTemplate;
        if (testId != null)
        {
            b.TestId(testId);
        }

        // An explicit accessible name wins over the text fallback. Non-text content with no a11y
        // argument gets no automation name from here.
        if (a11y != null)
        {
            b.A11yName(a11y);
        }
        else if (content is TextBlock tb)
        {
            System.Windows.Automation.AutomationProperties.SetName(b, tb.Text);
        }

        b.Click += (_, _) => onClick?.Invoke();
        return b;
    }

    /// <summary>Toolbar pill: station / sync / station-sets entries in the nav bar.</summary>
    public static Button Toolbar(KdsPalette c, string label, bool active, string testId, Action onClick, string? a11y = null) =>
        Flat(
            Text(label, active ? c.Sky : c.TextPrimary, 14, FontWeights.Medium),
            active ? KdsPalette.Alpha(c.Sky, 0.20) : c.Surface,
            border: active ? c.Sky : c.Border,
            radius: 10,
            testId,
            onClick,
            minHeight: MinTouch,
            a11y: a11y);

    /// <summary>Filter chip (48dp floor).</summary>
    public static Button Chip(KdsPalette c, string label, bool selected = false, string? testId = null, Action? onClick = null, bool enabled = true,
        bool dark = false)
    {
        var b = Flat(
            Text(label, c.TextPrimary, 13),
            selected ? KdsPalette.Alpha(c.Sky, 0.35) : dark ? c.Bg : c.SurfaceAlt,
            border: selected ? c.Sky : c.Border,
            radius: 24,
            testId,
            onClick,
            padding: new Thickness(16, 7, 16, 7),
            minHeight: MinTouch);
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>
    /// Interaction/physical handoff chips (curbside paired with a spot · cutlery ·
    /// pickup shelf) as one flowing strip. Shared by the kitchen header and the
    /// expo cards so the desk signals match.
    /// </summary>
    public static FrameworkElement? HandoffChips(KdsPalette c, Garvora.Core.Orders.OrderHandoffExtras x, string orderId, bool expo = false)
    {
        // Null is returned when there is nothing to show, so callers can pass the result straight
        // into Row or Column, which skip nulls.
        if (x.IsEmpty)
        {
            return null;
        }

        var items = new List<UIElement>();
        // Curbside first.
        if (x.Curbside is { } curb)
        {
            var spot = Garvora.Core.Orders.OrderHandoff.Summary(curb, KdsStrings.HandoffSpot);
            // The generic curbside label is used when the summary comes back empty, so the chip is
            // never blank.
            if (spot.Length == 0)
            {
                spot = KdsStrings.HandoffCurbside;
            }

            // An arrived curbside order switches to the fresh color with black text so it stands
            // out at the desk.
            var curbLabel = "🚗 " + spot + (curb.Arrived ? " · " + KdsStrings.HandoffArrived : "");
            items.Add(
                Box(
                    Text(curbLabel, curb.Arrived ? Colors.Black : c.TextPrimary, c.Sp(12), FontWeights.Bold, wrap: true),
                    curb.Arrived ? c.Fresh : KdsPalette.Alpha(c.Sky, 0.35),
                    radius: 4,
                    padding: new Thickness(6, 2, 6, 2)).TestId(expo ? $"expo-curbside-{orderId}" : $"kds-curbside-{orderId}"));
        }

        if (x.Cutlery is { } cutlery)
        {
            // A count of 0 means the customer asked for no cutlery and is shown as an explicit
            // refusal, not as "0". Invariant culture keeps the digits stable on any locale.
            var label = cutlery == 0 ? "🚫🍴 " + KdsStrings.HandoffNoCutlery : "🍴 " + cutlery.ToString(System.Globalization.CultureInfo.InvariantCulture);
            items.Add(
                Box(
                    Text(label, c.TextPrimary, c.Sp(12), FontWeights.Bold),
                    KdsPalette.Alpha(c.TextFaint, 0.25),
                    radius: 4,
                    padding: new Thickness(6, 2, 6, 2)).TestId(expo ? $"expo-cutlery-{orderId}" : $"kds-cutlery-{orderId}"));
        }

        if (x.PickupShelf is { } shelf)
        {
            items.Add(
                Box(
                    Text("📦 " + shelf, Colors.Black, c.Sp(12), FontWeights.Bold),
                    c.Warn,
                    radius: 4,
                    padding: new Thickness(6, 2, 6, 2)).TestId(expo ? $"expo-shelf-{orderId}" : $"kds-shelf-{orderId}"));
        }

        var strip = new WrapPanel();
        foreach (var y in items)
        {
            if (y is FrameworkElement fe)
            {
                // Right and bottom margins only, so wrapped rows stay evenly spaced with no
                // leading gap. This overwrites any margin the item already had.
                fe.Margin = new Thickness(0, 0, 6, 4);
            }

            strip.Children.Add(y);
        }

        return strip;
    }

    /// <summary>Horizontal wrapping list of children with even gaps.</summary>
    public static WrapPanel Flow(IEnumerable<UIElement> items)
    {
        var p = new WrapPanel();
        foreach (var i in items)
        {
            if (i is FrameworkElement fe)
            {
                // Any margin already on the item is replaced. An item that is not a
                // FrameworkElement is added without a gap.
                fe.Margin = new Thickness(0, 0, 8, 8);
            }

            p.Children.Add(i);
        }

        return p;
    }

    /// <summary>Horizontal stack (centered).</summary>
    public static StackPanel Row(params UIElement?[] children)
    {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in children)
        {
            if (c != null)
            {
                p.Children.Add(c);
            }
        }

        return p;
    }

    /// <summary>Vertical stack.</summary>
    public static StackPanel Column(params UIElement?[] children)
    {
        var p = new StackPanel();
        foreach (var c in children)
        {
            if (c != null)
            {
                p.Children.Add(c);
            }
        }

        return p;
    }

    /// <summary>Empty spacer.</summary>
    public static FrameworkElement Gap(double w = 8, double h = 8) =>
        new Border { Width = w, Height = h };

    /// <summary>Fluent margin setter.</summary>
    public static T Margin<T>(this T el, double left = 0, double top = 0, double right = 0, double bottom = 0)
        where T : FrameworkElement
    {
        el.Margin = new Thickness(left, top, right, bottom);
        return el;
    }
}
