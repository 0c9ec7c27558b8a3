/*
 * Builds and refreshes the kitchen screen from a KdsUi snapshot. Render fills a toolbar, void
 * alerts, a banner with prep and draft bands, one content state (loading, ticket rail, error or
 * empty), a drawer panel and a full-screen serving overlay. Tick repaints card timers, drives the
 * board's sound check and rebuilds the time-dependent banner and Recall drawer. The last snapshot
 * (_ui), palette (_c), the per-order card cache and the keyboard selection are shared by rendering
 * and HandleKey. Card actions arrive through ITicketHost and go straight to the board or shell.
 * Until Render has run once, Tick only ticks cards and the keyboard sees an empty rail.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace ValnoRen.Ui;

/// Daily-use kitchen surface: toolbar, status banner, ticket rail, tap overlay, drawer.
public sealed class KitchenView : Grid, ITicketHost
{
    /// <summary>
    /// Source of the socket state, cook station view, clock (NowMs) for re-renders, confirm dialogs
    /// and sign-out.
    /// </summary>
    private readonly KdsShell _shell;
    /// <summary>
    /// Receives every kitchen action this view triggers; the view itself never changes ticket data.
    /// </summary>
    private readonly KdsBoard _board;
    private readonly ContentControl _toolbar = new() { Focusable = false };
    private readonly ContentControl _banner = new() { Focusable = false };
    /// <summary>Void alerts above the banner; rebuilt on render only, so the acknowledge button outlives the tick.</summary>
    private readonly ContentControl _voids = new() { Focusable = false };
    private readonly ContentControl _content = new() { Focusable = false };
    /// <summary>
    /// Covers the banner and content rows but not the toolbar, so the toggle buttons stay clickable
    /// while a drawer is open; collapsed whenever no panel is chosen.
    /// </summary>
    private readonly Grid _overlay = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Spans all three rows and is added to Children last, so it draws above the toolbar, rail and
    /// drawer.
    /// </summary>
    private readonly ContentControl _serving = new() { Focusable = false };
    /// <summary>
    /// The serving view last turned into an overlay, compared by reference so an unchanged one is
    /// not rebuilt.
    /// </summary>
    private KdsServingView? _servingShown;

    private readonly RailPanel _rail;
    private readonly ScrollViewer _railScroll;
    /// <summary>
    /// Keyed by OrderId so a ticket keeps the same card view across renders; RenderRail drops
    /// entries for orders no longer shown.
    /// </summary>
    private readonly Dictionary<string, TicketCardView> _cards = new();

    private enum PanelKind { Stations, AllDay, Recall, Settings }

    /// <summary>
    /// null means no drawer is open.
    /// </summary>
    private PanelKind? _panel;
    /// <summary>
    /// OrderId of the keyboard-selected card, or null.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// OrderId to select once a keyboard-bumped ticket leaves the rail.
    /// </summary>
    private string? _bumpNeighbour;
    /// <summary>Set by the first key that resolves; from then on the first nine cards show their digit.</summary>
    private bool _keyboardSeen;
    private KdsUi? _ui;
    /// <summary>
    /// Default palette until the first Render supplies the real one.
    /// </summary>
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);

    private KdsServingLabels ServingLabels => KdsServingLabels.Of(GarvoraLanguage.Current);

    public KitchenView(KdsShell shell, KdsBoard board)
    {
        _shell = shell;
        _board = board;
        Margin = new Thickness(12);
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // toolbar
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // banner — never clips
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // content

        _rail = new RailPanel();
        _railScroll = new ScrollViewer
        {
            Content = _rail,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.Both,
            Focusable = false,
        }.TestId("kds-rail");

        // Void alerts sit directly above the banner in the same row.
        var bannerRow = Kit.Column(_voids, _banner);
        SetRow(bannerRow, 1);
        SetRow(_content, 2);
        bannerRow.Margin = new Thickness(0, 12, 0, 0);
        _content.Margin = new Thickness(0, 12, 0, 0);
        Children.Add(_toolbar);
        Children.Add(bannerRow);
        Children.Add(_content);

        SetRow(_overlay, 1);
        SetRowSpan(_overlay, 2);
        _overlay.Background = MediaBrushes.Transparent;
        _overlay.MouseDown += (_, e) =>
        {
            // Only clicks on the overlay's own transparent background close the drawer; clicks
            // inside the panel are marked handled where the panel is added.
            if (ReferenceEquals(e.OriginalSource, _overlay)) ClosePanel();
        };
        Children.Add(_overlay);

        SetRowSpan(_serving, 3);
        Children.Add(_serving);
    }

    /// Banner + the in-kitchen prep band (ready withdrawals + live counters).
    private FrameworkElement BannerWithPrep(KdsUi ui, long nowMs)
    {
        var banner = Chrome.BoardBanner(_c, ui, ui.Tickets.Count > 0, nowMs);
        var prep = ServingView.Band(_c, ui.PrepCounters, ServingLabels);
        var drafts = LiveDraftStrip.Band(_c, ui.LiveDrafts, KdsDraftLabels.Of(GarvoraLanguage.Current));
        // With no prep counters and no live drafts the bare banner is returned, without a wrapping
        // column.
        if (prep is null && drafts is null) return banner;
        return Kit.Column(banner, prep, drafts);
    }

    /// The full-screen serving-window overlay, shown over everything while it stays open.
    private void RenderServing(KdsUi ui)
    {
        // Skips work when the serving view is the same object and the overlay's presence already
        // matches; for example, a null view with empty content returns at once, and the same open
        // view keeps its existing element.
        if (ReferenceEquals(ui.Serving, _servingShown) &&
            (ui.Serving is null) == (_serving.Content is null)) return;
        _servingShown = ui.Serving;
        _serving.Content = ui.Serving is { } sv
            ? ServingView.Overlay(_c, sv, ServingLabels, GarvoraLanguage.Current,
                () => _board.CloseServing())
            : null;
    }

    // MARK: - Rendering

    public void Render(KdsUi ui, KdsPalette palette, long nowMs)
    {
        _ui = ui;
        _c = palette;

        _toolbar.Content = Toolbar(ui);
        // Void alerts are rebuilt here and not in Tick, keeping their acknowledge buttons stable
        // between renders.
        _voids.Content = Panels.VoidAlerts(_c, ui.VoidAlerts, _board.AckVoidAlert);
        _banner.Content = BannerWithPrep(ui, nowMs);

        // Tickets win over the other states: loading shows only with no tickets, and an error
        // shows only when the rail is empty, so a load error with 5 tickets still shows the rail.
        if (ui.Loading && ui.Tickets.Count == 0)
            _content.Content = Chrome.Loading(palette, "kds-loading");
        else if (ui.Tickets.Count > 0)
        {
            RenderRail(ui, nowMs);
            _content.Content = _railScroll;
        }
        else if (ui.Error is { } error)
            _content.Content = Chrome.Error(palette, ui, error, "kds-error", "kds-retry", () => _board.RetryLoad());
        else
            _content.Content = Chrome.Empty(palette, "👨‍🍳", KdsStrings.EmptyRail, KdsStrings.EmptyRailHint, "kds-empty");

        // The drawer and serving overlay are refreshed after the content so both reflect the same
        // snapshot.
        RenderPanel(ui, nowMs);
        RenderServing(ui);
    }

    public void Tick(long nowMs)
    {
        // Cards tick even before any render, but the cache is empty until RenderRail has run.
        foreach (var card in _cards.Values) card.Tick(nowMs);
        if (_ui is not { } ui) return;
        // The cards just painted their urgency: the board rings for unstarted lines and alerts on newly late tickets.
        _board.SoundTick(nowMs, ui.Tickets.Any(t => t.Items.Any(i => i.State == KitchenState.Queued && !i.Held)),
            _cards.Where(kv => kv.Value.IsLate).Select(kv => kv.Key).ToList());
        // The banner and the Recall drawer are rebuilt on every tick because both take nowMs; the
        // other drawers wait for the next Render.
        _banner.Content = BannerWithPrep(ui, nowMs);
        if (_panel == PanelKind.Recall) RenderPanel(ui, nowMs);
    }

    private FrameworkElement Toolbar(KdsUi ui)
    {
        var c = _c;
        var dock = new DockPanel { LastChildFill = false };
        var left = Kit.Row(
            Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 20, FontWeights.Bold),
            Kit.Gap(8),
            Chrome.ConnectionChip(c, _shell.SocketState));
        // Station mode: who cooks here; the chip opens the cook picker.
        if (_shell.Cooks is { View.Enabled: true } cooks)
        {
            left.Children.Add(Kit.Gap(8));
            left.Children.Add(ValnoRen.Station.KdsCookOverlay.Chip(c, ValnoRen.Station.KdsCookLabels.Of(GarvoraLanguage.Current), cooks.View, cooks.OpenPicker));
        }
        // Active set switcher / status — hidden when there's a single full-access set.
        var sw = ui.SetSwitch;
        // With a set switch the chip opens the station-set sheet; without one but with an active
        // set name it is plain text; with neither no chip is added.
        if (sw is not null)
        {
            var label = "🗂 " + (ui.ActiveSetName is { } n ? KdsStrings.StationSetChip(n) : KdsStrings.WinStationSetAll);
            left.Children.Add(Kit.Gap(8));
            left.Children.Add(Kit.Flat(Kit.Text(label, c.TextMuted, 13, italic: true), c.Surface, c.Border, 10,
                "kds-station-set", () => _shell.OpenStationSetSheet(sw)));
        }
        else if (ui.ActiveSetName is { } only)
        {
            left.Children.Add(Kit.Gap(8));
            left.Children.Add(Kit.Text("🗂 " + KdsStrings.StationSetChip(only), c.TextMuted, 13, italic: true)
                .TestId("kds-station-set"));
        }
        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(left);

        var rightChildren = new List<UIElement>();
        // The location picker appears only with more than one location and no locked preset.
        if (ui.Locations.Count > 1 && ui.LockedPresetId is null)
            rightChildren.Add(Chrome.LocationSelect(c, ui, l => _board.SetLocationFilter(l)));
        // Locked preset shows "🔒 " plus its name or the Stations label; otherwise 3 selected
        // stations give "Stations · 3", and none gives just "Stations".
        var stationsTitle = ui.LockedPresetId is not null
            ? "🔒 " + (ui.LockedPresetName ?? KdsStrings.Stations)
            : ui.StationIds.Count > 0 ? $"{KdsStrings.Stations} · {ui.StationIds.Count}" : KdsStrings.Stations;
        rightChildren.Add(Kit.Toolbar(c, stationsTitle,
            ui.StationIds.Count > 0 || _panel == PanelKind.Stations, "kds-stations-toggle", () => TogglePanel(PanelKind.Stations)));
        rightChildren.Add(Kit.Toolbar(c, KdsStrings.AllDay, _panel == PanelKind.AllDay, "kds-allday-toggle", () => TogglePanel(PanelKind.AllDay)));
        rightChildren.Add(Kit.Toolbar(c, KdsStrings.Recall + (ui.Recall.Count > 0 ? $" · {ui.Recall.Count}" : ""),
            _panel == PanelKind.Recall, "kds-recall-toggle", () => TogglePanel(PanelKind.Recall)));
        rightChildren.Add(Kit.Toolbar(c, "⚙", _panel == PanelKind.Settings, "kds-settings-toggle", () => TogglePanel(PanelKind.Settings), KdsStrings.Settings));
        rightChildren.Add(Kit.Toolbar(c, ui.SoundOn ? "🔔" : "🔕", false, "kds-sound-toggle", () => _board.ToggleSound(), ui.SoundOn ? KdsStrings.SoundOn : KdsStrings.SoundOff));
        rightChildren.Add(Kit.Toolbar(c, "⎋", false, "kds-signout", () => _shell.ConfirmSignOut(), KdsStrings.SignOut));

        var right = Kit.Row();
        foreach (var child in rightChildren)
        {
            // Each right-hand control gets an 8-pixel left gap, including the first.
            if (child is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(child);
        }
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);
        return dock;
    }

    private void RenderRail(KdsUi ui, long nowMs)
    {
        var appearance = ui.Appearance;
        _rail.Columns = appearance.Columns;
        // The rail is given a minimum column width of 300.
        _rail.MinColumnWidth = 300;

        // Tickets are sorted by the appearance's sort order, then HeldFutureLast reorders them
        // using nowMs.
        var ordered = KitchenTiming.HeldFutureLast(
            KitchenLogic.SortTicketsForDisplay(ui.Tickets, appearance.SortOrder), nowMs);
        var keep = ordered.Select(t => t.OrderId).ToHashSet();
        foreach (var stale in _cards.Keys.Where(k => !keep.Contains(k)).ToList())
            _cards.Remove(stale);
        // If the selected ticket is gone, selection moves to the stored bump neighbour when it is
        // still present, else clears; the neighbour is used up either way.
        if (_selected is not null && !keep.Contains(_selected))
        {
            _selected = _bumpNeighbour is { } n && keep.Contains(n) ? n : null;
            _bumpNeighbour = null;
        }
        // Cards are detached and re-added in display order; cached cards are reused and only
        // rebound.
        _rail.Children.Clear();
        foreach (var t in ordered)
        {
            if (!_cards.TryGetValue(t.OrderId, out var card))
            {
                card = new TicketCardView(this);
                _cards[t.OrderId] = card;
            }
            card.Bind(t, ui.Settings, appearance, _c, ui.FlashIds.Contains(t.OrderId),
                ui.UnconfirmedOrderIds.Contains(t.OrderId), nowMs);
            card.Selected = t.OrderId == _selected;
            // The child count before adding equals this card's index, so the first card gets the
            // hotkey for position 0.
            card.HotkeyNo = TicketCardView.HotkeyNoFor(_rail.Children.Count, _keyboardSeen);
            _rail.Children.Add(card);
        }
    }

    private void TogglePanel(PanelKind kind)
    {
        // Pressing the open panel's button closes it; any other switches to that panel, followed
        // by a full Render.
        _panel = _panel == kind ? null : kind;
        if (_ui is { } ui) Render(ui, _c, _shell.NowMs);
    }

    private void ClosePanel()
    {
        if (_panel is null) return;
        _panel = null;
        if (_ui is { } ui) Render(ui, _c, _shell.NowMs);
    }

    /// <summary>
    /// Inputs the drawer was last built from; compared to spare the Settings drawer needless
    /// rebuilds.
    /// </summary>
    private (PanelKind? Panel, KdsSettings? Draft, KdsAppearance Appearance, KdsMode? Mode, KitchenSoundPrefs Sound)? _panelSig;

    private void RenderPanel(KdsUi ui, long nowMs)
    {
        // Settings keeps its own live draft inside (its state must not reset on
        // unrelated refreshes), so an open Settings drawer with a matching
        // signature is left untouched.
        var sig = (_panel, ui.Settings, ui.Appearance, ui.Mode, ui.Sound);
        // Only Settings is skipped, and only when its drawer is actually present; every other
        // panel is rebuilt on each call.
        if (_panel == PanelKind.Settings && _panelSig == sig && _overlay.Children.Count > 0) return;
        _panelSig = sig;
        _overlay.Children.Clear();
        // No panel: the overlay is cleared and collapsed, and the signature still records the
        // closed state.
        if (_panel is not { } kind) { _overlay.Visibility = Visibility.Collapsed; return; }

        FrameworkElement panel = kind switch
        {
            PanelKind.Stations => Panels.Stations(_c, ui, _board),
            PanelKind.AllDay => Panels.AllDay(_c, ui),
            PanelKind.Recall => Panels.Recall(_c, ui, nowMs, e => _board.RecallTicket(e), e => _board.ToggleRecallView(e),
                (e, key) => _board.RecallLine(e, key, FutureRecallLabels.Current.RecallNothing)),
            _ => Panels.Settings(_c, ui, _board, mode => { ClosePanel(); _board.SetMode(mode); }),
        };
        panel.TestId("kds-panel");
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.Margin = new Thickness(0, 12, 0, 0);
        panel.MouseDown += (_, e) => e.Handled = true;   // clicks inside don't close
        _overlay.Children.Add(panel);
        _overlay.Visibility = Visibility.Visible;
    }

    // MARK: - ITicketHost

    public void ItemTap(Ticket ticket, TicketItem item) => _board.AdvanceItem(ticket, item);
    public void ItemServing(TicketItem item) => _board.OpenServing(item);
    public void StartAll(Ticket ticket) => _board.StartAll(ticket);
    public void Bump(Ticket ticket) => _board.BumpTicket(ticket);
    public void Confirm(string title, string message, string confirmLabel, MediaColor confirmColor, string testId, Action onConfirm)
        => _shell.Confirm(title, message, confirmLabel, confirmColor, testId, onConfirm);
    /// <summary>
    /// Read from the board's current snapshot on each access, not from the last rendered one.
    /// </summary>
    public KdsActionContext? Actions => _board.Ui.ActionContext;
    public void ExplainBlocked(KdsActionBlock block) => _board.ExplainBlocked(block);
    public void FireCourse(Ticket ticket, int course) => _board.FireCourse(ticket, course);
    public void TicketAction(Ticket ticket, KdsTicketAction action) => _board.TicketAction(ticket, action);
    public void PinnedBumpBlocked(Ticket ticket) => _board.PinnedBumpBlocked(ticket);
    /// <summary>The board gates the read mark itself (station mode asks the cook gate).</summary>
    public bool CanReadKitchenMsgs => true;
    public void KitchenMsgRead(Ticket ticket, KitchenMsg m) => _board.MarkKitchenMsgRead(ticket, m);
    public IReadOnlySet<string> KitchenMsgPending => _board.Ui.KitchenMsgPending;

    // MARK: - Keyboard

    /// <summary>
    /// Keyboard for the rail: the key resolves through <see cref="KdsKeymap"/> against the cards in
    /// display order and this view's selection, then runs the board action it names.
    /// </summary>
    public bool HandleKey(System.Windows.Input.Key key)
    {
        // An open dish card keeps its own keys (Esc closes it) and the rail behind it stays still.
        if (_serving.Content is not null) return false;
        // sel is -1 when nothing is selected or the selected order is no longer on the rail.
        var cards = _rail.Children.OfType<TicketCardView>().ToList();
        var sel = cards.FindIndex(card => card.Ticket?.OrderId == _selected);
        // Columns come from the rail's actual width, matching how the cards are laid out on
        // screen.
        var cols = RailPanel.ColumnsFor(_rail.ActualWidth, _rail.Columns, _rail.MinColumnWidth);
        // An unresolved key returns false so the caller can handle it elsewhere.
        if (KdsKeymap.Resolve(KdsKeymap.CodeFromKeyName(key.ToString()), cards.Count, sel, cols, _panel is not null) is not { } a)
            return false;
        // The assignment inside the call sets _keyboardSeen, so every resolving key refreshes the
        // digit shown on all cards.
        for (var i = 0; i < cards.Count; i++) cards[i].HotkeyNo = TicketCardView.HotkeyNoFor(i, _keyboardSeen = true);
        // Ticket actions resolve only with a valid selection, so sel is in range below.
        var ticket = sel >= 0 ? cards[sel].Ticket : null;
        switch (a.Kind)
        {
            case KdsKeyKind.Select: Select(cards, a.Index); break;
            case KdsKeyKind.Clear:
                foreach (var card in cards) card.Selected = false;
                _selected = null;
                break;
            case KdsKeyKind.Close: ClosePanel(); break;
            // Any panel name other than "recall" opens All Day.
            case KdsKeyKind.Panel: TogglePanel(a.Panel == "recall" ? PanelKind.Recall : PanelKind.AllDay); break;
            case KdsKeyKind.Bump:
                // Once the bumped ticket leaves the rail, selection moves to its right-hand
                // neighbour, or to the left one for the last card.
                _bumpNeighbour = cards.Count > 1 ? cards[sel + 1 < cards.Count ? sel + 1 : sel - 1].Ticket?.OrderId : null;
                // With 4 cards, bumping index 3 stores index 2; bumping index 1 stores index 2; a
                // single card stores null. The bump request goes through the card.
                cards[sel].RequestBump();
                break;
            // Start, Rush, Priority and Pin do nothing without a selected ticket, yet the key
            // still counts as handled.
            case KdsKeyKind.Start when ticket is not null: _board.StartAll(ticket); break;
            case KdsKeyKind.Rush when ticket is not null: _board.TicketAction(ticket, KdsTicketAction.Rush); break;
            case KdsKeyKind.Priority when ticket is not null: _board.TicketAction(ticket, KdsTicketAction.Priority); break;
            case KdsKeyKind.Pin when ticket is not null: _board.TicketAction(ticket, KdsTicketAction.Pin); break;
        }
        return true;
    }

    /// <summary>
    /// n is the card index resolved by the keymap; selection clears the pending bump neighbour and
    /// scrolls the card into view.
    /// </summary>
    private void Select(List<TicketCardView> ordered, int n)
    {
        foreach (var other in ordered) other.Selected = false;
        var card = ordered[n];
        card.Selected = true;
        _selected = card.Ticket?.OrderId;
        _bumpNeighbour = null;
        card.BringIntoView();
    }
}
