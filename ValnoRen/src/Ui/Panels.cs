/*
 * Builds the WPF element trees for the kitchen display's side panels: station and preset filters,
 * all-day totals, the recall shelf with its per-line breakdown, held upcoming tickets, the stop
 * list, the bump-undo toast, void-alert banners and settings. Each method builds a fresh tree from
 * the state it is passed, so the caller rebuilds to show changes. Button and chip clicks are
 * closures that call KdsBoard methods or callbacks passed in by the caller. Every settings handler
 * reads board.Ui.Settings when clicked and passes a `with` copy to UpdateSettings, so a handler
 * built from an older snapshot still lands on the latest settings. StopList and StopRows are
 * separate so the caller-owned search box survives while only the rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// The station rail, all-day counter, recall shelf, stop list (86) and settings panels.
/// </summary>
public static class Panels
{
    /// <summary>
    /// Shared frame for most panels: content goes into a vertically auto-scrolling viewer capped at
    /// 356 high, which Kit.Box then frames with the palette's surface and border colours.
    /// </summary>
    private static FrameworkElement PanelBox(KdsPalette c, UIElement content)
    {
        var panel = new ScrollViewer {Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 356};
        return Kit.Box(panel, c.Surface, 12, c.Border, 1, new Thickness(12));
    }

    /// <summary>
    /// A non-null LockedPresetId counts as locked. In that state the header names the preset,
    /// falling back to the generic Stations label, and offers an unlock chip. Every station chip,
    /// including "all", is disabled until the preset is unlocked.
    /// </summary>
    public static FrameworkElement Stations(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        var locked = ui.LockedPresetId != null;
        var stack = new StackPanel();
        if (locked)
        {
            stack.Children.Add(Kit.Row(
                Kit.Text($"🔒 {ui.LockedPresetName ?? KdsStrings.Stations}", c.TextPrimary, 14, FontWeights.Bold),
                Kit.Gap(10, 8),
                Kit.Chip(c, KdsStrings.PresetUnlock, testId: "kds-preset-unlock", onClick: board.UnlockPreset, enabled: true)));
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.PresetLockedHint, c.TextFaint, 11, italic: true), 0, 6, 0, 0));
        }
        else
        {
            stack.Children.Add(Kit.Text(KdsStrings.StationsHint, c.TextMuted, 12, italic: true));
        }

        // The presets section appears only when at least one preset exists; the chip whose Id
        // matches LockedPresetId is drawn as selected.
        if (ui.Presets.Count > 0)
        {
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.PresetsTitle, c.TextMuted, 12, FontWeights.Bold),
                0, 10, 0, 6));
            stack.Children.Add(Kit.Flow(ui.Presets.Select(p =>
                Kit.Chip(c, p.Name, p.Id == ui.LockedPresetId, $"kds-preset-{p.Id}",
                    () => board.LockToPreset(p)))));
        }

        // An empty StationIds set is shown as the "all stations" selection, and that chip clears
        // the set rather than filling it. Every other chip toggles a single station id.
        var chips = new System.Collections.Generic.List<UIElement>
        {
            Kit.Chip(c, KdsStrings.AllStations, ui.StationIds.Count == 0,
                "kds-station-all", board.ClearStations, enabled: !locked)
        };
        chips.AddRange(ui.Stations.Select(st => (UIElement)Kit.Chip(c, st.Name,
            ui.StationIds.Contains(st.Id), $"kds-station-{st.Id}", () => board.ToggleStation(st.Id),
            enabled: !locked)));
        stack.Children.Add(Kit.Margin(Kit.Flow(chips), 0, 10, 0, 0));
        return PanelBox(c, stack);
    }

    /// <summary>
    /// Empty list gives a single muted line. Otherwise each entry becomes a pill with its quantity
    /// first, formatted with the weight suffix when SoldByWeight is set, then its name.
    /// </summary>
    public static FrameworkElement AllDay(KdsPalette c, KdsUi ui)
    {
        UIElement body = ui.AllDay.Count == 0
            ? Kit.Text(KdsStrings.AllDayEmpty, c.TextMuted)
            : Kit.Flow(ui.AllDay.Select(e => (UIElement)Kit.Box(
                Kit.Row(
                    Kit.Text(LineFlags.FormatLineQtySuffixed(e.Qty, e.SoldByWeight), c.Warn, 14, FontWeights.Bold),
                    Kit.Gap(6, 8),
                    Kit.Text(e.Name, c.TextPrimary, 13)),
                c.SurfaceAlt, 8, c.Border, 1, new Thickness(12, 7, 12, 7))));
        return PanelBox(c, body);
    }

    /// <summary>
    /// Recent bumps — back off the screen.
    /// Each row expands, one at a time, into its per-line breakdown, so a single item
    /// can be brought back to its station without recalling the lot.
    /// </summary>
    public static FrameworkElement Recall(KdsPalette c, KdsUi ui, long nowMs,
        Action<RecallEntry> onRecall, Action<RecallEntry>? onToggleView = null,
        Action<RecallEntry, string>? onRecallLine = null)
    {
        // The label set is read once per build and shared by the rows and the breakdown below
        // them.
        var labels = FutureRecallLabels.Current;
        // With nothing on the shelf this returns early, so any RecallView still set is ignored.
        if (ui.Recall.Count == 0) return PanelBox(c, Kit.Text(KdsStrings.RecallEmpty, c.TextMuted));
        var stack = new StackPanel();
        stack.Children.Add(Kit.Flow(ui.Recall.Select(e =>
        {
            // At most one entry is expanded: the one whose OrderId matches RecallView. A null
            // RecallView leaves every row collapsed.
            var viewing = ui.RecallView?.OrderId == e.OrderId;
            // 48pt targets on the two controls in each row — the
            // text around them is a heading and a timestamp, not tap targets.
            UIElement row = Kit.Box(
                Kit.Row(
                    Kit.Text(e.HeaderNo, c.TextPrimary, 13, FontWeights.Bold),
                    e.TableName is { } t ? Kit.Margin(Kit.Text(t, c.TextMuted, 12), 6, 0, 0, 0) : null,
                    Kit.Margin(Kit.Text(KdsStrings.BumpedAgo + " "
                        + KitchenLogic.FormatDuration(nowMs - e.BumpedAt), c.TextFaint, 11), 6, 0, 0, 0),
                    Kit.Margin(Kit.Flat(Kit.Text(viewing ? labels.RecallViewHide : labels.RecallView,
                        c.TextPrimary, 12, FontWeights.Medium), viewing ? KdsPalette.Alpha(c.Sky, 0.25) : c.Surface,
                        c.Border, 6, $"kds-recall-view-{e.OrderId}",
                        () => onToggleView?.Invoke(e), new Thickness(12, 5, 12, 5),
                        minHeight: KitchenLogic.MinHitTargetDip), 8, 0, 0, 0),
                    Kit.Margin(Kit.Flat(Kit.Text(KdsStrings.RecallAction, Colors.White, 12, FontWeights.Medium),
                        KdsPalette.Alpha(c.Sky, 0.5), null, 6, $"kds-recall-{e.OrderId}",
                        () => onRecall(e), new Thickness(12, 5, 12, 5),
                        minHeight: KitchenLogic.MinHitTargetDip), 6, 0, 0, 0)),
                c.SurfaceAlt, 8, viewing ? c.Sky : c.Border, 1, new Thickness(12, 5, 6, 5));
            return row;
        })));
        // The breakdown goes below the whole list, not under its row. It is added only while the
        // viewed order is still on the shelf; if the order has left, nothing is shown.
        if (ui.RecallView is { } view)
        {
            var entry = ui.Recall.FirstOrDefault(e => e.OrderId == view.OrderId);
            if (entry != null)
                stack.Children.Add(Kit.Margin(RecallLinesView(c, entry, view.Lines, onRecallLine, labels),
                    0, 10, 0, 0));
        }
        return PanelBox(c, stack);
    }

    /// <summary>The expanded recall entry's per-line breakdown, one button per recallable station.</summary>
    private static FrameworkElement RecallLinesView(KdsPalette c, RecallEntry entry,
        IReadOnlyList<RecallStationLine>? lines, Action<RecallEntry, string>? onRecallLine,
        FutureRecallLabels labels)
    {
        // A null list means the lines have not arrived yet and shows a loading text. An empty list
        // yields an empty stack with no message.
        var stack = new StackPanel();
        stack.TestId("kds-recall-lines");
        if (lines == null)
        {
            stack.Children.Add(Kit.Text(KdsStrings.Loading, c.TextMuted));
            return stack;
        }
        foreach (var line in lines)
        {
            // Per-line id used in test ids. For example, order "A12" with line key "3" gives
            // "A12-3".
            var snapshotId = entry.OrderId + "-" + line.Key;
            // Any state other than Ready, Done or Preparing, including Cancelled, is shown with
            // the queued label.
            var stateText = line.State switch
            {
                KitchenState.Ready => KdsStrings.ItemReady,
                KitchenState.Done => labels.LineServed,
                KitchenState.Preparing => KdsStrings.ItemPreparing,
                _ => KdsStrings.ItemQueued,
            };
            var row = Kit.Row(
                Kit.Text(LineFlags.FormatLineQtySuffixed(line.Quantity, line.SoldByWeight), c.TextPrimary, 13, FontWeights.SemiBold),
                Kit.Margin(Kit.Text(line.Name, c.TextPrimary, 13, wrap: true), 8, 0, 0, 0),
                Kit.Margin(Kit.Text(stateText, c.TextMuted, 12), 10, 0, 0, 0),
                line.Recallable
                    ? Kit.Margin(Kit.Flat(Kit.Text("↩ " + labels.RecallLine, Colors.White, 12, FontWeights.Medium),
                        KdsPalette.Alpha(c.Sky, 0.4), null, 6, $"kds-recall-line-action-{snapshotId}",
                        () => onRecallLine?.Invoke(entry, line.Key), new Thickness(12, 5, 12, 5),
                        minHeight: KitchenLogic.MinHitTargetDip), 10, 0, 0, 0)
                    : null);
            stack.Children.Add(Kit.Margin(
                Kit.Box(row, c.SurfaceAlt, 6, c.Border, 1, new Thickness(10, 4, 6, 4)).TestId($"kds-recall-line-{snapshotId}"),
                0, 0, 0, 6));
        }
        return stack;
    }

    public static FrameworkElement UpcomingPanel(KdsPalette c, System.Collections.Generic.IReadOnlyList<Ticket> upcoming, Action<string> onFireNow)
    {
        var labels = FutureRecallLabels.Current;
        UIElement body = upcoming.Count == 0
            ? Kit.Text(labels.UpcomingEmpty, c.TextMuted)
            : Kit.Flow(upcoming.Select(t =>
            {
                // Dine-in tickets show the table name, or the NoTable label when it is empty.
                // Other order types show OrderTypeName, falling back to the raw OrderType value.
                var type = t.OrderType == "dine-in" ? string.IsNullOrEmpty(t.TableName) ? KdsStrings.NoTable : t.TableName! : t.OrderTypeName ?? t.OrderType;
                UIElement heading = Kit.Text(t.HeaderNo, c.TextPrimary, 13, FontWeights.Bold);
                UIElement typeText = Kit.Margin(Kit.Text(type, c.TextMuted, 12), 6, 0, 0, 0);
                // Both due and rail times are inserted into their label by replacing the literal
                // "{time}" placeholder. Each part is omitted (null) when its timestamp is absent.
                UIElement? due = t.DeadlineMs is { } deadline
                    ? Kit.Margin(Kit.Text(labels.DueAt.Replace("{time}", KitchenTiming.FormatKitchenClock(deadline)), c.TextPrimary, 13, FontWeights.SemiBold), 8, 0, 0, 0)
                    : null;
                UIElement? release = t.HoldReleaseMs is { } releaseAt
                    ? Kit.Margin(Kit.Text(labels.RailAt.Replace("{time}", KitchenTiming.FormatKitchenClock(releaseAt)), c.TextFaint, 11), 8, 0, 0, 0)
                    : null;
                // The count sums quantities of all items that are not cancelled, always formatted
                // without the weight suffix. For example, items of 2, 1 and a cancelled 3 show 3.
                UIElement items = Kit.Margin(Kit.Text(
                    LineFlags.FormatLineQtySuffixed(t.Items.Where(i => i.State != KitchenState.Cancelled).Sum(i => i.Quantity), false),
                    c.TextFaint, 11), 8, 0, 0, 0);
                // The allergy badge appears when a profile exists and has at least one code or a
                // non-null note. A profile with an empty code list and a null note shows nothing.
                UIElement? badge = t.GuestAllergy is { } profile && ((profile.Codes is { Count: > 0 }) || profile.Note != null)
                    ? Kit.Margin(Kit.Box(Kit.Text("⚠", Colors.White, 12, FontWeights.ExtraBold), c.Late, 4, default, 1, new Thickness(6, 2, 6, 2)), 6, 0, 0, 0)
                    : null;
                UIElement fire = Kit.Margin(Kit.Flat(Kit.Text(labels.FireNow, Colors.White, 12, FontWeights.Medium),
                    KdsPalette.Alpha(c.Warn, 0.9), null, 6, $"kds-fire-now-{t.OrderId}",
                    () => onFireNow(t.OrderId), new Thickness(12, 5, 12, 5)), 8, 0, 0, 0);
                // due, release and badge can be null here; the ! operators only silence the
                // nullable warnings, so Kit.Row receives those nulls as they are.
                return (UIElement)Kit.Box(Kit.Row(heading, typeText, due!, release!, items, badge!, fire),
                    c.SurfaceAlt, 8, c.Border, 1, new Thickness(12, 5, 6, 5)).TestId($"kds-upcoming-{t.OrderId}");
            }));
        // The body is wrapped in a transparent box so the panel-level test id has an element to
        // sit on.
        return PanelBox(c, Kit.Box(body, Colors.Transparent, 0, default, 1, default).TestId("kds-upcoming-panel"));
    }

    /// <summary>
    /// 86 — the stop list. Managers stop anything; crew see the same list but cannot.
    /// Big rows, wide targets: this is read across a line from behind the pass.
    /// </summary>
    public static FrameworkElement StopList(KdsPalette c, KdsUi ui, TextBox search, UIElement rows)
    {
        // When no location is chosen, only the warning is shown; the search box and rows are left
        // out entirely.
        var stack = new StackPanel();
        if (ui.StopNeedsLocation)
        {
            stack.Children.Add(Kit.Text(KdsStrings.StopListNoLocation, c.Warn, 14, italic: true)
                .TestId("kds-stop-list-pick-location"));
        }
        else
        {
            // The caller's search box is restyled with the palette on every build, so it follows
            // palette changes while keeping its text.
            search.Background = Kit.Brush(c.SurfaceAlt);
            search.Foreground = Kit.Brush(c.TextPrimary);
            search.BorderBrush = Kit.Brush(c.Border);
            search.CaretBrush = Kit.Brush(c.Sky);
            stack.Children.Add(search);
            stack.Children.Add(Kit.Margin(Kit.Text(
                ui.StopWritable ? KdsStrings.StopListHint : KdsStrings.StopListReadOnly,
                c.TextMuted, 12, italic: true), 0, 6, 0, 8));
            stack.Children.Add(rows);
        }
        // This panel builds its own scroller with a 520 cap instead of using PanelBox, and tags
        // the frame with the stop-list test id.
        return Kit.Box(new ScrollViewer {Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520},
            c.Surface, 12, c.Border, 1, new Thickness(12)).TestId("kds-stop-list-panel");
    }

    /// <summary>The rows only — rebuilt as you type, the search box persists.</summary>
    public static FrameworkElement StopRows(KdsPalette c, KdsUi ui, string query, KdsBoard board)
    {
        var stack = new StackPanel();
        // Items already out are listed in full and are not filtered by the query. The count is
        // appended to the heading only when above zero, e.g. " · 3".
        var stopped = ui.StopRows.Where(r => r.Out).ToList();
        stack.Children.Add(Kit.Text(KdsStrings.StopListOutNow + (stopped.Count > 0 ? $" · {stopped.Count}" : ""),
            c.TextPrimary, 13, FontWeights.Bold).TestId("kds-stop-list-out-now"));
        if (stopped.Count == 0)
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.StopListOutNowEmpty, c.TextFaint, 13), 0, 4, 0, 0));
        foreach (var r in stopped)
            stack.Children.Add(StopRow(c, r, true, ui.StopWritable, board));

        stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.StopListInSale, c.TextPrimary, 13, FontWeights.Bold),
            0, 12, 0, 0));
        // Only in-sale items go through the search, which also caps how many rows come back at
        // RowLimit.
        var inSale = KdsStopList.Search(ui.StopRows.Where(r => !r.Out).ToList(), query, KdsStopList.RowLimit);
        if (inSale.Count == 0)
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.StopListNothing, c.TextFaint, 13), 0, 4, 0, 0));
        foreach (var r in inSale)
            stack.Children.Add(StopRow(c, r, false, ui.StopWritable, board));
        return stack;
    }

    /// <summary>
    /// Builds one stop-list row. Crew without write access see no button at all. With write access,
    /// an item that is out and ManagerOnly shows a text label in place of Restore. Every other case
    /// gets a button that calls SetStop with the inverse of isOut.
    /// </summary>
    private static FrameworkElement StopRow(KdsPalette c, KdsStopRow r, bool isOut, bool writable, KdsBoard board)
    {
        // The category line is skipped when the name is empty; this reads .Length, so CategoryName
        // must not be null.
        var text = Kit.Column(Kit.Text(r.Name, c.TextPrimary, 15, wrap: true),
            r.CategoryName.Length > 0 ? Kit.Text(r.CategoryName, c.TextFaint, 11, wrap: true) : null);
        UIElement? action = writable
            ? r.ManagerOnly && isOut
                ? Kit.Text(KdsStrings.StopListManagerOnly, c.TextMuted, 12)
                : Kit.Flat(Kit.Text(isOut ? KdsStrings.StopListRestore : KdsStrings.StopListStop,
                    Colors.White, 14, FontWeights.Bold), isOut ? KdsPalette.Alpha(c.Sky, 0.5) : c.Red,
                    null, 8, onClick: () => board.SetStop(r, !isOut),
                    padding: new Thickness(14, 6, 14, 6), minWidth: 88)
                    .TestId(isOut ? $"kds-stop-list-restore-{r.Id}" : $"kds-stop-list-stop-{r.Id}")
            : null;
        var row = new DockPanel {LastChildFill = true};
        // The action is added first and docked right, so the text, added last, fills the remaining
        // width under LastChildFill. Reversing the order would make the button the filling child.
        if (action is FrameworkElement el) { DockPanel.SetDock(el, Dock.Right); el.Margin = new Thickness(8, 0, 0, 0); row.Children.Add(el); }
        row.Children.Add(text);
        var box = Kit.Box(row, isOut ? KdsPalette.Alpha(c.Red, 0.12) : c.SurfaceAlt, 8, default, 1,
                new Thickness(12, 4, 6, 4))
            .TestId(isOut ? $"kds-stop-list-stopped-row-{r.Id}" : $"kds-stop-list-row-{r.Id}");
        // The whole row gets the minimum hit height, not just its button.
        box.MinHeight = KitchenLogic.MinHitTargetDip;
        box.Margin = new Thickness(0, 6, 0, 0);
        return box;
    }

    /// <summary>
    /// Toast for the last bump: the header number and an undo button that runs the caller's onUndo.
    /// The bar is centred with a bottom margin of 12.
    /// </summary>
    public static FrameworkElement BumpUndo(KdsPalette c, RecallEntry e, Action onUndo)
    {
        var bar = Kit.Box(Kit.Row(
                Kit.Text(KdsStrings.BumpedToast(e.HeaderNo), c.TextPrimary, 15, FontWeights.Bold),
                Kit.Gap(16, 8),
                Kit.Flat(Kit.Text(KdsStrings.BumpUndo, Colors.White, 14, FontWeights.Bold),
                    KdsPalette.Alpha(c.Sky, 0.6), null, 8, "kds-bump-undo-button", onUndo,
                    new Thickness(16, 6, 16, 6), minWidth: 96)),
                c.SurfaceAlt, 10, c.Border, 1, new Thickness(16, 6, 8, 6))
            .TestId("kds-bump-undo");
        bar.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        bar.Margin = new Thickness(24, 0, 24, 12);
        return bar;
    }

    /// <summary>
    /// Cancelled-item alerts from the POS — bannered above the board until acknowledged, since a
    /// cook rarely looks at the right screen before putting the cancelled plate in the oven.
    /// </summary>
    public static FrameworkElement? VoidAlerts(KdsPalette c, IReadOnlyList<VoidAlert> alerts,
        Action<string> onAck)
    {
        // Returns null, not an empty panel, when there are no alerts, so callers must handle null.
        if (alerts.Count == 0) return null;
        var stack = new StackPanel {Margin = new Thickness(0, 0, 0, 8)};
        foreach (var a in alerts)
        {
            // A line with To above zero was reduced and reads "Name 3 → 1". Otherwise the line was
            // removed in full and reads "3 Name". Lines are joined with commas.
            var detail = string.Join(", ", a.Lines.Select(l => l.To > 0
                ? $"{l.Name} {LineFlags.FormatLineQtySuffixed(l.From, false)} → {LineFlags.FormatLineQtySuffixed(l.To, false)}"
                : LineFlags.FormatLineQtySuffixed(l.From, false) + " " + l.Name));
            // The whole-order flag picks the title. The header number always follows, and the
            // table name is added only when it is not null.
            var title = (a.WholeOrder ? KdsStrings.VoidOrderTitle : KdsStrings.VoidLinesTitle)
                + " · " + a.HeaderNo + (a.TableName != null ? " · " + a.TableName : "");
            var row = new DockPanel {LastChildFill = true};
            // Acknowledging passes the alert's Id, while the test ids use OrderId.
            UIElement ack = Kit.Flat(Kit.Text(KdsStrings.VoidAck, Colors.White, 14, FontWeights.Bold),
                KdsPalette.Alpha(Colors.White, 0.2), null, 8, onClick: () => onAck(a.Id),
                padding: new Thickness(16, 6, 16, 6), minWidth: 96).TestId($"kds-void-ack-{a.OrderId}");
            // As in StopRow, the button is docked right and added before the text column, so the
            // column takes the leftover width.
            DockPanel.SetDock(ack, Dock.Right);
            ((FrameworkElement)ack).Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(ack);
            row.Children.Add(Kit.Column(Kit.Text("🚫 " + title, Colors.White, 15, FontWeights.Bold, wrap: true),
                detail.Length > 0 ? Kit.Text(detail, Colors.White, 13, italic: true) : null));
            UIElement banner = Kit.Box(row, c.Red, 10, default, 1, new Thickness(14, 8, 8, 8))
                .TestId($"kds-void-{a.OrderId}");
            ((FrameworkElement)banner).Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(banner);
        }
        return stack.TestId("kds-void-alerts");
    }

    /// <summary>
    /// Mode chips call the caller's onChangeMode rather than the board. The three toggles below
    /// share one wrap panel with uniform spacing.
    /// </summary>
    public static FrameworkElement Settings(KdsPalette c, KdsUi ui, KdsBoard board,
        Action<KdsMode> onChangeMode)
    {
        var s = ui.Settings; var a = ui.Appearance;
        var stack = new StackPanel();
        stack.Children.Add(Kit.Row(
            Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted), Kit.Gap(10, 8),
            Kit.Chip(c, KdsStrings.ModeKitchen, ui.Mode == KdsMode.Kitchen,
                "kds-mode-kitchen", () => onChangeMode(KdsMode.Kitchen)),
            Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.ModeExpo, ui.Mode == KdsMode.Expo,
                "kds-mode-expo", () => onChangeMode(KdsMode.Expo))));
        stack.Children.Add(Kit.Margin(
            Kit.Text(KdsStrings.AppearanceFromAdmin, c.TextFaint, 11, italic: true), 0, 10, 0, 8));

        var row = new WrapPanel();
        // Gives each control the same right and bottom spacing before adding it to the wrap panel.
        void Add(FrameworkElement e) { e.Margin = new Thickness(0, 0, 20, 8); row.Children.Add(e); }
        // The warn threshold steps within 1 to 120 minutes and the late threshold within 1 to 240.
        // Each shows the local override when set, otherwise the account value.
        Add(InheritStepper(c, KdsStrings.WarnAfter, s.WarnMinOverride, a.WarnMin, "kds-warn", 1, 120,
            v => board.UpdateSettings(board.Ui.Settings with { WarnMinOverride = v })));
        Add(InheritStepper(c, KdsStrings.LateAfter, s.LateMinOverride, a.LateMin, "kds-late", 1, 240,
            v => board.UpdateSettings(board.Ui.Settings with { LateMinOverride = v })));
        // Checkbox alone left a cook with nothing to touch on a wet screen — invisible target.
        var hide = new CheckBox
        {
            IsChecked = KitchenLogic.EffectiveHideDone(s, a),
            Content = Kit.Text(KdsStrings.HideDoneItems, c.TextPrimary, 13),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = KitchenLogic.MinHitTargetDip,
        }.TestId("kds-hidedone-toggle");
        // The checkbox shows the effective value, override or account, but any click writes an
        // explicit override. A null IsChecked counts as false.
        hide.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = hide.IsChecked ?? false });
        // The "from account" chip is selected only while no override is set; pressing it clears
        // the override back to null.
        Add(Kit.Row(hide, Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.FromAccount, s.HideDoneOverride == null, "kds-hidedone-inherit",
                () => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = null }))));
        var kiosk = new CheckBox
        {
            IsChecked = s.KioskMode,
            Content = Kit.Column(
                Kit.Text(KdsStrings.KioskMode, c.TextPrimary, 13),
                Kit.Text(KdsStrings.KioskModeHint, c.TextFaint, 11, italic: true)),
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = KitchenLogic.MinHitTargetDip,
        }.TestId("kds-kiosk-toggle");
        // Kiosk mode is a plain boolean setting with no account fallback.
        kiosk.Click += (_, _) => board.UpdateSettings(
            board.Ui.Settings with { KioskMode = kiosk.IsChecked ?? false });
        Add(kiosk);
        stack.Children.Add(row);
        stack.Children.Add(BrightnessRow(c, s, board));

        stack.Children.Add(KitchenSoundPanel.Build(c, ui, board));

        return PanelBox(c, stack);
    }

    /// <summary>
    /// Screen brightness control — a percentage slider plus a "system" chip that drops
    /// KDS back to following the OS.
    /// </summary>
    private static FrameworkElement BrightnessRow(KdsPalette c, KdsSettings s, KdsBoard board)
    {
        // A negative stored brightness means "follow the system". The label then shows a dash and
        // the slider rests at 1.0.
        bool sys = s.Brightness < 0;
        // Percentages truncate, so 0.734 shows as 73%.
        var pctText = Kit.Text(sys ? "—" : $"{(int)(s.Brightness * 100)}%",
            c.TextPrimary, 13);
        pctText.MinWidth = 40;
        // Value is set in the initializer before any handler is attached, so building the row does
        // not write a setting.
        var slider = new Slider
        {
            Minimum = 0.05, Maximum = 1.0, Value = sys ? 1.0 : s.Brightness,
            MinWidth = 220, VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        }.TestId("kds-brightness-slider");
        // While dragging only the value label follows; the setting is applied on release.
        bool dragging = false;
        // Clamps to the slider's 0.05 to 1.0 range, casts to float and writes it as the brightness
        // setting.
        void Apply()
        {
            var clamped = Math.Clamp(slider.Value, 0.05, 1.0);
            board.UpdateSettings(board.Ui.Settings with { Brightness = (float)clamped });
        }
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => dragging = true));
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { dragging = false; Apply(); }));
        // The label always follows the value. Changes outside a thumb drag, such as a track click
        // that moves the thumb or a keyboard change, apply at once. During a drag, DragCompleted
        // applies the value once.
        slider.ValueChanged += (_, e) =>
        {
            pctText.Text = $"{(int)(Math.Clamp(e.NewValue, 0.05, 1.0) * 100)}%";
            if (!dragging) Apply();
        };
        // The system chip is selected when brightness is negative and writes
        // KitchenLogic.BrightnessSystem.
        var systemChip = Kit.Chip(c, KdsStrings.BrightnessSystem, sys, "kds-brightness-system",
            () => board.UpdateSettings(board.Ui.Settings with { Brightness = KitchenLogic.BrightnessSystem }));
        // Put the % readout at the far right, out of the way of the controls.
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var controls = Kit.Row(Kit.Text(KdsStrings.Brightness, c.TextMuted), Kit.Gap(8, 8),
            systemChip, Kit.Gap(12, 8));
        // Controls dock left and the readout right, and the slider, added last, fills the space
        // between them.
        DockPanel.SetDock(controls, Dock.Left);
        DockPanel.SetDock(pctText, Dock.Right);
        pctText.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(controls);
        row.Children.Add(pctText);
        row.Children.Add(slider);
        return row;
    }

    /// <summary>number stepper over a nullable override, with a "from account" chip</summary>
    private static FrameworkElement InheritStepper(KdsPalette c, string label, int? over, int inherited,
        string testId, int min, int max, Action<int?> onChange)
    {
        // Steps start from the effective value, so the first press on an inherited value creates
        // an override. For example, inherited 10 with + gives 11.
        var value = over ?? inherited;
        // Square step button sized to the minimum hit target both ways. Its last argument combines
        // the field label with the symbol.
        UIElement pill(string l, Action a) => Kit.Flat(Kit.Text(l, c.TextPrimary, 18, FontWeights.Bold),
            c.SurfaceAlt, null, 8, null, a, new Thickness(0),
            KitchenLogic.MinHitTargetDip, KitchenLogic.MinHitTargetDip,
            label + " " + l);
        var number = Kit.Text(value.ToString(CultureInfo.InvariantCulture), c.TextPrimary, 15, FontWeights.Bold)
            .TestId(testId + "-value");
        number.MinWidth = 28;
        number.TextAlignment = TextAlignment.Center;
        number.Margin = new Thickness(6, 0, 6, 0);
        // Steps clamp at the limits, so minus at the minimum still reports that same value. The
        // value is captured at build time, so two presses before a rebuild both send the same
        // result.
        return Kit.Row(Kit.Text(label, c.TextMuted), Kit.Gap(8, 8),
            pill("–", () => onChange(Math.Max(value - 1, min))), number,
            pill("+", () => onChange(Math.Min(value + 1, max))), Kit.Gap(4, 8),
            Kit.Text(KdsStrings.MinutesSuffix, c.TextFaint, 12), Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.FromAccount, over == null, testId + "-inherit", () => onChange(null)));
    }
}
