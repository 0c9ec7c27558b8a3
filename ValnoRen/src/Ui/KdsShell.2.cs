/*
 * Root element of the kitchen display: a Grid that stacks the active screen, a toast, a dialog
 * layer and a dim rectangle, and redraws them from the board's Ui state. Board change and socket
 * events only schedule a render, so a burst of them collapses into one Render call on the
 * dispatcher. Render picks the kitchen or expo view, publishes palette and settings changes, and
 * sets the toast. A one-second timer ticks the live view while the shell is loaded. Keys go to the
 * open dialog first, then to whichever view is live.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Core.Net;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using Garvora.Core.Orders;
using ValnoRen.Repo;
using ValnoRen.Strings;
using ValnoRen.Voice;

namespace ValnoRen.Ui;

/// <summary>Root layout: hosts the active screen (kitchen/expo), the toast, dialog
/// and dim overlays. Owns the once-a-second clock and the keyboard.</summary>
public sealed class KdsShell : Grid
{
    /// <summary>
    /// Source of the Ui snapshot read on each render and target of the station-set switch.
    /// </summary>
    private readonly KdsBoard _board;
    /// <summary>
    /// Started only from the sign-out confirm dialog; its Task is discarded there.
    /// </summary>
    private readonly Func<Task> _signOut;
    private readonly KdsVoiceHost? _voice;
    private readonly ContentControl _screen, _toast, _dialog;
    private readonly System.Windows.Shapes.Rectangle _dim;
    private readonly System.Windows.Threading.DispatcherTimer _clock;
    private KitchenView? _kitchen;
    private ExpoView? _expo;
    /// <summary>
    /// True from the moment a render is posted until it runs, so later change events in between
    /// post nothing more.
    /// </summary>
    private bool _renderQueued;
    private KdsPalette _palette = KdsPalette.Of(KdsAppearance.Default);
    /// <summary>
    /// Starts null so the first Render that sees settings publishes them and sets the dim level.
    /// </summary>
    private KdsSettings? _lastSettings;

    public KdsShell(KdsBoard board, Func<Task> signOut, KdsVoiceHost? voice = null)
    {
        _board = board;
        _signOut = signOut;
        _voice = voice;
        _screen = new() { Focusable = false };
        _toast = new() { Focusable = false, IsHitTestVisible = false };
        _dialog = new() { Focusable = false };
        // Not hit-testable, so dimming darkens the screen without swallowing taps.
        _dim = new() { Fill = Brushes.Black, IsHitTestVisible = false, Opacity = 0 };

        // Children are drawn in add order, so the dim layer ends up over everything. The cast lets
        // ?? type as UIElement when there is no voice host.
        Children.Add(voice?.Attach(_screen) ?? (UIElement)_screen);
        Children.Add(_toast);
        Children.Add(_dialog);
        Children.Add(_dim);
        Focusable = true;
        FocusVisualStyle = null;

        // Both events only queue a render and never draw directly.
        board.Changed += _ => QueueRender();
        board.SocketStateChanged += _ => QueueRender();
        _clock = new System.Windows.Threading.DispatcherTimer(
          TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
          (_, _) => Tick(), Dispatcher);
        // The timer runs only between Loaded and Unloaded. Loaded also draws once at once rather
        // than waiting for a board event.
        Loaded += (_, _) => { _clock.Start(); Render(); Focus(); };
        Unloaded += (_, _) => _clock.Stop();
        PreviewKeyDown += OnKey;
        PreviewMouseUp += (_, _) => ReclaimFocus();
        PreviewTouchUp += (_, _) => ReclaimFocus();
    }

    private void ReclaimFocus()
    {
        if (DialogOpen) return;
        // A click may leave keyboard focus on a button; once input has been processed,
        // hand it back to the shell so the bare-key shortcuts keep working.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // DialogOpen is checked again because the queued action runs after the tap, and that
            // tap may have opened a dialog.
            if (!DialogOpen && Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase) Focus();
        }));
    }

    /// <summary>
    /// Read once per Render or Tick and handed to the view, so one pass uses a single time value.
    /// </summary>
    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public WsState SocketState => _board.SocketState;

    /// <summary>The active screen's palette.</summary>
    public event Action<KdsPalette>? PaletteChanged;
    /// <summary>The board's publisher settings arrived / changed.</summary>
    public event Action<KdsSettings>? SettingsChanged;

    private void QueueRender()
    {
        if (_renderQueued) return;
        _renderQueued = true;
        // The flag is cleared before Render, so a change raised during Render queues another pass.
        // For example, three Changed events before the render pass give one Render.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        { _renderQueued = false; Render(); }));
    }

    private void Render()
    {
        var ui = _board.Ui;
        var c = KdsPalette.Of(ui.Appearance);
        if (c != _palette) { _palette = c; PaletteChanged?.Invoke(c); }
        Background = Kit.Brush(c.Bg);
        if (ui.Settings != _lastSettings)
        {
            _lastSettings = ui.Settings;
            SettingsChanged?.Invoke(ui.Settings);
            // A negative brightness turns dimming off. Otherwise the value is clamped to 0.05–1
            // and mapped to (1 − b) × 0.85: 0.5 gives 0.425, 1 gives 0, and 0.05 or less gives
            // 0.8075.
            _dim.Opacity = ui.Settings.Brightness < 0
              ? 0 : (1 - Math.Clamp(ui.Settings.Brightness, 0.05, 1.0)) * 0.85;
        }
        var now = NowMs;
        _voice?.SetAvailable(ui.Mode != KdsMode.Expo);

        // The view for the other mode is dropped, so returning to it builds a fresh one. ??= keeps
        // the same view across renders, and Content is only reassigned when it changes.
        if (ui.Mode == KdsMode.Expo)
        {
            _kitchen = null;
            _expo ??= new ExpoView(this, _board);
            if (_screen.Content != _expo) _screen.Content = _expo;
            _expo.Render(ui, c, now);
        }
        else
        {
            _expo = null;
            _kitchen ??= new KitchenView(this, _board);
            if (_screen.Content != _kitchen) _screen.Content = _kitchen;
            _kitchen.Render(ui, c, now);
        }
        // Expo toasts use the neutral surface. Kitchen toasts are red, with a 96 offset (24 + 24 +
        // 48) while a bump undo is pending and 24 otherwise. A null Toast clears the layer.
        _toast.Content = ui.Toast is { } msg
          ? ui.Mode == KdsMode.Expo
            ? Chrome.Toast(msg, c.SurfaceAlt, c.TextPrimary, 24)
            : Chrome.Toast(msg, c.Red, Colors.White, ui.BumpUndo is not null ? 24 + 24 + 48 : 24)
          : null;
    }
    /// <summary>
    /// Only the view for the current mode is non-null after a render, so only that one is ticked.
    /// </summary>
    private void Tick()
    {
        var now = NowMs;
        _kitchen?.Tick(now);
        _expo?.Tick(now);
    }

    public void Confirm(string title, string message, string confirmLabel, Color confirmColor,
      string testId, Action onConfirm)
    {
        // Replaces any open dialog. Confirm closes the dialog before running onConfirm, so the
        // action already sees DialogOpen as false.
        _dialog.Content = Chrome.ConfirmOverlay(_palette, title, message, confirmLabel,
          confirmColor, testId, onConfirm: () => { CloseDialog(); onConfirm(); },
          onCancel: CloseDialog);
    }
    public bool DialogOpen => _dialog.Content is not null;
    public void OpenStationSetSheet(KdsSetSwitch sw)
    {
        _dialog.Content = Chrome.StationSetSheet(_palette, sw,
          onTap: setId => { CloseDialog(); _board.SwitchStationSet(setId); },
          onCancel: CloseDialog);
    }
    /// <summary>
    /// Hands focus back to the shell so bare-key shortcuts work again at once.
    /// </summary>
    private void CloseDialog()
    {
        _dialog.Content = null;
        Focus();
    }
    public void ConfirmSignOut() => Confirm(KdsStrings.SignOutConfirm, KdsStrings.SignOutConfirmHint,
      KdsStrings.SignOut, _palette.Red, "kds-signout-confirm", () => _ = _signOut());

    /// <summary>
    /// Keys a focused control acts on itself; OnKey leaves these to it.
    /// </summary>
    private static readonly HashSet<Key> NavigationKeys = new()
    {
        Key.Enter, Key.Space, Key.Tab,
        Key.Left, Key.Right, Key.Up, Key.Down,
        Key.Home, Key.End,
    };

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a dialog is open, only Escape is acted on and every other key is ignored by the
        // shell.
        if (DialogOpen)
        {
            // Escape cancels the open dialog.
            if (e.Key == Key.Escape) { CloseDialog(); e.Handled = true; }
            return;
        }
        // Only bare keys drive the UI — never steal Ctrl/Alt chords. While another
        // element holds keyboard focus, navigation keys belong to it.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        // Focus on some other element plus a navigation key means Enter, Space or an arrow reaches
        // that control untouched.
        if (Keyboard.FocusedElement != this && NavigationKeys.Contains(e.Key)) return;
        // The kitchen view gets the key first; expo is asked only if the kitchen view is absent or
        // does not handle it.
        if (_kitchen?.HandleKey(e.Key) == true) e.Handled = true;
        else if (_expo?.HandleKey(e.Key) == true) e.Handled = true;
    }
}
