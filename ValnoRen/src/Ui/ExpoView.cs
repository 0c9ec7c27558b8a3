/*
 * Draws the expeditor's screen from a KdsUi snapshot: a toolbar with group filter chips, a row of
 * returns, a board banner, the filtered handoff queue and a settings overlay. Render rebuilds
 * every section and stores the snapshot and palette, which Tick, HandleKey and the settings
 * toggles reuse later. Tick redraws only the banner and the queue cards. The station-local
 * selection in _selected survives re-renders while its order stays visible. Handoffs, returns,
 * filters, sound and mode changes are passed to KdsBoard rather than changing local state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// The Expo screen. A handoff sits "served" on the pass until the expeditor
/// clears it.
///
/// Layout: header → filter stripe → returns → board banner →
/// **expo queue** (group-aware cards) → overlays.
/// </summary>
public sealed class ExpoView : Grid
{
    private readonly KdsShell _shell;
    private readonly KdsBoard _board;

    private readonly ContentControl _toolbar = new() { Focusable = false };
    private readonly ContentControl _returns = new() { Focusable = false };
    private readonly ContentControl _banner = new() { Focusable = false };
    private readonly ContentControl _content = new() { Focusable = false };
    /// <summary>
    /// Covers the rows below the toolbar while settings are open. A click that lands on its own
    /// transparent background, and not on the panel, closes settings.
    /// </summary>
    private readonly Grid _overlay = new()
    {
        Visibility = Visibility.Collapsed,
        Background = Brushes.Transparent,   // click-to-dismiss target
    };

    private readonly RailPanel _queue = new();
    private readonly ScrollViewer _queueScroll;
    private bool _settingsOpen;
    /// <summary>
    /// Holds an order id, not an index, so the selection keeps pointing at the same card when the
    /// queue reorders. It is cleared in RenderQueue once that order is no longer visible.
    /// </summary>
    private string? _selected;                 // keyboard cursor (station-local)
    private KdsUi? _ui;                        // for the settings overlay + tick
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    /// <summary>
    /// The settings, appearance, mode and sound values the overlay was last built from. It starts
    /// as null, so the first RenderSettings never matches it and the overlay is set up on that
    /// call.
    /// </summary>
    private (KdsSettings, KdsAppearance, KdsMode?, KitchenSoundPrefs)? _settingsSig;

    public ExpoView(KdsShell shell, KdsBoard board)
    {
        _shell = shell;
        _board = board;
        Margin = new Thickness(12);
        // Row 0 holds the toolbar, which also carries the filter chips. Row 1 holds returns, row 2
        // the banner, and the star-sized row 3 the main content.
        for (var i = 0; i < 3; i++)
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // toolbar, filters, banner
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _queueScroll = new ScrollViewer
        {
            Content = _queue,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
            Focusable = false,
        }.TestId("expo-queue");

        Grid.SetRow(_returns, 1);
        Grid.SetRow(_banner, 2);
        Grid.SetRow(_content, 3);
        Children.Add(_toolbar);
        Children.Add(_returns);
        Children.Add(_banner);
        Children.Add(_content);
        // Spans rows 1–3 only, so the toolbar stays outside the overlay and its settings toggle
        // can still be clicked to close it.
        Grid.SetRow(_overlay, 1); Grid.SetRowSpan(_overlay, 3);
        _overlay.MouseDown += (_, e) => { if (e.OriginalSource == _overlay) CloseSettings(); };
        Children.Add(_overlay);
    }

    public void Render(KdsUi ui, KdsPalette palette, long nowMs)
    {
        // Kept so that Tick, ToggleSettings, CloseSettings and HandleKey can re-render without a
        // fresh snapshot from the caller.
        _ui = ui; _c = palette;
        var c = palette;

        _toolbar.Content = Toolbar(ui);

        // Returns row.
        if (ui.ExpoReturns.Count > 0)
        {
            var rowPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var r in ui.ExpoReturns)
            {
                // The fourth argument is true only when the signed-in user's sub is non-blank and
                // equals the return's holder. Each action closure captures its own return r.
                var card = ExpoCards.ReturnCard(c, r,
                    ui.ExpoReceive.GetValueOrDefault(r.OrderId),
                    !string.IsNullOrWhiteSpace(ui.MySub) && ui.MySub == r.HolderSub,
                    () => _board.ReceiveReturn(r),
                    () => _board.RecheckReturn(r),
                    () => _board.DismissReturn(r),
                    _shell.Confirm);
                card.Margin = new Thickness(0, 0, 12, 0);
                rowPanel.Children.Add(card);
            }
            var section = Kit.Column(
                Kit.Text($"↩ {KdsStrings.LifecycleExpoSectionReturns} · {ui.ExpoReturns.Count}",
                    c.Warn, 16, FontWeights.Bold),
                new ScrollViewer
                {
                    Content = rowPanel,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    PanningMode = PanningMode.HorizontalOnly,
                    Margin = new Thickness(0, 8, 0, 0),
                    Focusable = false,
                });
            section.Margin = new Thickness(0, 12, 0, 0);
            _returns.Content = section.TestId("expo-returns");
        }
        else _returns.Content = null;

        // The banner gets a flag telling it whether the queue has entries. A null banner clears
        // the slot instead of leaving an empty margin.
        _banner.Content = Chrome.BoardBanner(c, ui, ui.ExpoQueue.Count > 0, nowMs)
            is { } b ? Kit.Margin(b, 0, 12, 0, 0) : null;

        var visible = ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter);
        FrameworkElement main;
        // Precedence: the loader appears only while nothing has loaded yet, and cached entries are
        // shown in preference to a load error. When the filter hides every entry of a non-empty
        // queue, the empty state appears, not the error.
        if (ui.Loading && ui.ExpoQueue.Count == 0)
            main = Chrome.Loading(c, "expo-loading");
        else if (visible.Count > 0) { RenderQueue(ui, visible, nowMs); main = _queueScroll; }
        else if (ui.ExpoQueue.Count > 0)
            main = Chrome.Empty(c, "📦", KdsStrings.ExpoEmpty, KdsStrings.ExpoEmptyHint, "expo-empty");
        else if (ui.Error is { } load)
            main = Chrome.Error(c, ui, load, "expo-error", "expo-retry", _board.RetryLoad);
        else
            main = Chrome.Empty(c, "📦", KdsStrings.ExpoEmpty, KdsStrings.ExpoEmptyHint, "expo-empty");
        main.Margin = new Thickness(0, 12, 0, 0);
        _content.Content = main;

        RenderSettings(ui);
    }

    /// <summary>Periodic tick: refreshes the banner and, while the queue is
    /// showing, its cards; the rest of the view is left alone.</summary>
    public void Tick(long nowMs)
    {
        // Does nothing until Render has run once.
        if (_ui is not { } ui) return;
        _banner.Content = Chrome.BoardBanner(_c, ui, ui.ExpoQueue.Count > 0, nowMs)
            is { } b ? Kit.Margin(b, 0, 12, 0, 0) : null;
        var visible = ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter);
        // Cards are redrawn only if the queue is the content currently on screen. If the filter
        // now leaves nothing visible, the old cards stay until the next Render.
        if (visible.Count > 0 && _content.Content == _queueScroll)
            RenderQueue(ui, visible, nowMs);
    }

    // ── Toolbar — title, connection, filters, settings/sound/sign-out ──────
    private FrameworkElement Toolbar(KdsUi ui)
    {
        var c = _c;
        var bar = new DockPanel { LastChildFill = false };
        var left = Kit.Row(
            Kit.Text(KdsStrings.ModeExpo, c.TextPrimary, 20, FontWeights.Bold),
            Kit.Gap(8),
            Chrome.ConnectionChip(c, _shell.SocketState));
        DockPanel.SetDock(left, Dock.Left);
        bar.Children.Add(left);

        var right = Kit.Row();
        // The location picker appears only when there is more than one location to choose from.
        if (ui.Locations.Count > 1)
            right.Children.Add(Kit.Margin(Chrome.LocationSelect(c, ui, _board.SetLocationFilter), 8, 0, 0, 0));
        right.Children.Add(Kit.Margin(
            Kit.Toolbar(c, "⚙", _settingsOpen, "kds-settings-toggle", ToggleSettings, KdsStrings.Settings),
            8, 0, 0, 0));
        right.Children.Add(Kit.Margin(
            Kit.Toolbar(c, ui.SoundOn ? "🔔" : "🔕", false, "kds-sound-toggle",
                _board.ToggleSound, ui.SoundOn ? KdsStrings.SoundOn : KdsStrings.SoundOff),
            8, 0, 0, 0));
        right.Children.Add(Kit.Margin(
            Kit.Toolbar(c, "⎋", false, "kds-signout", _shell.ConfirmSignOut, KdsStrings.SignOut),
            8, 0, 0, 0));
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);

        // Filter row: All + one chip per group, each with its count.
        var counts = ExpoLogic.GroupCounts(ui.ExpoQueue);
        var filters = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        filters.Children.Add(FilterChip(KdsStrings.ExpoFilterAll, ui.ExpoFilter == null,
            ui.ExpoQueue.Count, "expo-filter-all", () => _board.SetExpoFilter(null)));
        foreach (var group in Enum.GetValues<ExpoGroup>())
        {
            // Gives each group chip a stable lowercase test id, for example expo-filter-<group
            // name in lowercase>.
            var id = group.ToString().ToLowerInvariant();
            filters.Children.Add(FilterChip($"{ExpoCards.GroupIcon(group)} {ExpoCards.GroupLabel(group)}",
                ui.ExpoFilter == group, counts.GetValueOrDefault(group),
                $"expo-filter-{id}", () => _board.SetExpoFilter(ui.ExpoFilter == group ? null : group)));
        }
        var filterRow = new ScrollViewer
        {
            Content = filters,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.HorizontalOnly,
            Margin = new Thickness(0, 8, 0, 0),
            Focusable = false,
        };

        return Kit.Column(bar, filterRow);
    }

    /// <summary>
    /// A count of 0 shows the bare label in faint text. With a count of 3, "All" becomes "All · 3".
    /// An active chip uses sky text on a translucent sky fill, whatever its count.
    /// </summary>
    private Button FilterChip(string label, bool active, int count, string testId, Action onClick)
    {
        var c = _c;
        var btn = Kit.Flat(
            Kit.Text(count > 0 ? $"{label} · {count}" : label,
                     active ? c.Sky : count > 0 ? c.TextPrimary : c.TextFaint, 14, FontWeights.Medium),
            active ? KdsPalette.Alpha(c.Sky, 0.2) : c.Surface,
            border: active ? c.Sky : c.Border, radius: 10, testId: testId, onClick,
            padding: new Thickness(12, 8, 12, 8), minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);
        btn.Margin = new Thickness(0, 0, 8, 0);
        return btn;
    }

    // ── The pass ───────────────────────────────────────────────────────────
    private void RenderQueue(KdsUi ui, IReadOnlyList<ExpoEntry> visible, long nowMs)
    {
        // MinColumnWidth is also used by HandleKey to work out how many columns fit, so Up and
        // Down keep matching the layout drawn here.
        _queue.Columns = ui.Appearance.Columns;
        _queue.MinColumnWidth = 340;   // expo cards are chunkier than tickets — wider floor

        // Drops a selection that the filter or a cleared handoff has removed, so Space or Enter
        // cannot act on a card that is no longer shown.
        if (_selected is not null && visible.All(e => e.OrderId != _selected)) _selected = null;

        // Rebuilds every card on each call, in visible order. This keeps child index n the same as
        // visible[n], which HandleKey relies on for BringIntoView.
        _queue.Children.Clear();
        foreach (var entry in visible)
        {
            // Each card's handoff and return callbacks capture this copy, so they act on the entry
            // the card shows.
            var e = entry;
            _queue.Children.Add(ExpoCards.Card(_c, e, nowMs, ui.Settings, ui.Appearance,
                flashing: ui.FlashIds.Contains(e.OrderId), selected: e.OrderId == _selected,
                onHandOff: () => _board.HandOff(e), onReturnConfirmed: () => _board.ReturnToKitchen(e),
                _shell.Confirm));
        }
    }

    // ── Settings overlay ───────────────────────────────────────────────────
    private void ToggleSettings() { _settingsOpen = !_settingsOpen; if (_ui is { } ui) Render(ui, _c, _shell.NowMs); }
    private void CloseSettings() { if (_settingsOpen) { _settingsOpen = false; if (_ui is { } ui) Render(ui, _c, _shell.NowMs); } }

    private void RenderSettings(KdsUi ui)
    {
        // Read the note below before adding fields to this tuple. A setting left out of the
        // signature will not refresh the panel while it is open.
        var sig = (ui.Settings, ui.Appearance, ui.Mode, ui.Sound);
        // The overlay is left alone while it is open and settings, appearance, mode and sound
        // compare equal, so ticks and re-renders do not rebuild the panel under the user's finger. The
        // child-count check forces a build the first time it opens.
        if (_settingsOpen && _settingsSig == sig && _overlay.Children.Count > 0) return;
        _settingsSig = sig;
        _overlay.Children.Clear();
        // Closing also clears the stored children, so reopening always builds a new panel.
        if (!_settingsOpen) { _overlay.Visibility = Visibility.Collapsed; return; }

        var panel = Panels.Settings(_c, ui, _board, mode =>
        {
            // The drawer closes (and renders) before SetMode, so it closes even when the mode is unchanged.
            CloseSettings();
            _board.SetMode(mode);
        }).TestId("kds-panel");
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.Margin = new Thickness(0, 12, 0, 0);
        // Marks presses on the panel as handled so they do not bubble up to the overlay's dismiss
        // handler.
        panel.MouseDown += (_, e) => e.Handled = true;
        _overlay.Children.Add(panel);
        _overlay.Visibility = Visibility.Visible;
    }

    /// <summary>Keyboard. Esc closes settings; Tab/→ and ← step through the pass,
    /// ↓/↑ jump a row, Home/End and 1–9 pick a card; Space/Enter clears the
    /// selected handoff.</summary>
    public bool HandleKey(Key key)
    {
        if (key == Key.Escape && _settingsOpen) { CloseSettings(); return true; }
        if (_ui is not { } ui) return false;
        var visible = ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter);
        if (visible.Count == 0) return false;
        // idx is -1 when nothing is selected. Every movement key then lands on the first card
        // instead of moving from a position.
        var idx = _selected is null ? -1 : visible.ToList().FindIndex(e => e.OrderId == _selected);
        // Columns actually laid out at the current width. For example, with idx 1, 3 columns and 5
        // visible cards, Down selects min(4, 4) = 4.
        var cols = RailPanel.ColumnsFor(_queue.ActualWidth, _queue.Columns, _queue.MinColumnWidth);

        // Moves clamp at both ends and never wrap. Digit keys are 1-based and clamped, so pressing
        // 9 with 5 cards selects the fifth.
        var next = key switch
        {
            Key.Tab or Key.Right => idx < 0 ? 0 : Math.Min(idx + 1, visible.Count - 1),
            Key.Left => idx < 0 ? 0 : Math.Max(idx - 1, 0),
            Key.Down => idx < 0 ? 0 : Math.Min(idx + cols, visible.Count - 1),
            Key.Up => idx < 0 ? 0 : Math.Max(idx - cols, 0),
            Key.Home => 0,
            Key.End => visible.Count - 1,
            >= Key.D1 and <= Key.D9 => Math.Min(key - Key.D1, visible.Count - 1),
            >= Key.NumPad1 and <= Key.NumPad9 => Math.Min(key - Key.NumPad1, visible.Count - 1),
            _ => (int?)null,
        };
        if (next is { } n)
        {
            _selected = visible[n].OrderId;
            // A full Render is used so the selected highlight is redrawn. The bounds check covers
            // the case where Render did not rebuild the queue.
            Render(ui, _c, _shell.NowMs);
            if (n < _queue.Children.Count && _queue.Children[n] is FrameworkElement f) f.BringIntoView();
            return true;
        }
        // Space or Enter hands off only an existing selection, and only when the key was not a
        // movement key. With nothing selected the key returns false for other handlers.
        if (idx >= 0 && key is Key.Space or Key.Enter)
        {
            _board.HandOff(visible[idx]);
            return true;
        }
        return false;
    }
}
