// Chrome.cs — Top-level screen chrome for KDS Desktop. The connection
// chip, status banners, location select, plus the loading / error /
// empty / confirm / station-set overlays.

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// Builds the WPF pieces drawn around the kitchen board: a connection status chip, a location
/// picker, one-line banners, full-area loading, error and empty panels, two modal overlays and a
/// toast. Every method is a stateless factory that reads the palette and the given `KdsUi` or
/// `KdsSetSwitch` state once and returns a new element, so the caller rebuilds these whenever that
/// state changes. User actions never change state here; they go back through the supplied callbacks
/// (`onPick`, `onRetry`, `onConfirm`, `onDismiss`). `BoardBanner` picks at most one banner by a
/// fixed priority, and the two overlays share one dismissal pattern: backdrop click, Escape, or
/// Cancel.
/// </summary>
public static class Chrome
{
    // ── Connection chip ────────────────────────────────────────────────────
    public static FrameworkElement ConnectionChip(KdsPalette c, WsState state)
    {
        (string label, Color color) = state switch
        {
            WsState.Open => (KdsStrings.Connected, c.Accent),
            WsState.Connecting => (KdsStrings.Connecting, c.Warn),
            WsState.Failed => (KdsStrings.AuthFailed, c.Red),
            _ => (KdsStrings.Disconnected, c.Warn),
        };
        // Every `WsState` value not matched above, not only a closed socket, falls to the discard
        // arm and shows as Disconnected in the warning colour.
        Ellipse dot = new() { Width = 7, Height = 7, Fill = Kit.Brush(color), VerticalAlignment = VerticalAlignment.Center };
        StackPanel inner = Kit.Row(dot, Kit.Gap(6, 8), Kit.Text(label, color, 12, FontWeights.Medium));
        // The chip background is the status colour at 18% alpha, so it stays tinted with the
        // colour of the dot and the label.
        return Kit.Box(inner, KdsPalette.Alpha(color, 0.18), 12,
            border: null, borderWidth: 1, padding: new Thickness(10, 4, 10, 4)).TestId("kds-connection");
    }

    // ── Location select ────────────────────────────────────────────────────
    public static FrameworkElement LocationSelect(KdsPalette c, KdsUi ui, Action<string> onPick)
    {
        // Any filter that matches no location, including a null filter, shows the All-locations
        // label.
        string label = ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter)?.DisplayName
            ?? KdsStrings.AllLocations;
        // `b` is declared before it is assigned so the click lambda can capture it as the menu's
        // `PlacementTarget`; by the time a click runs, `b` holds the button.
        Button? b = null;
        b = Kit.Flat(
            Kit.Text(label + " ▾", c.TextPrimary, 14),
            bg: c.Surface,
            border: c.Border,
            radius: 10,
            testId: "kds-location-select",
            onClick: () =>
            {
                // The menu is built fresh on each click, so its entries come from `ui.Locations`
                // at click time, while the button label was fixed when the button was built.
                System.Windows.Controls.ContextMenu menu = new()
                {
                    PlacementTarget = b,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                };
                // The All-locations entry carries a null id, so `IsChecked` is true for it when
                // `LocationFilter` is null, and null is what `onPick` receives when it is clicked.
                menu.Items.Add(Item(KdsStrings.AllLocations, null, "kds-location-all"));
                foreach (LocationInfo loc in ui.Locations)
                {
                    menu.Items.Add(Item(loc.DisplayName, loc.Id, "kds-location-" + loc.Id));
                }
                menu.IsOpen = true;
            },
            minWidth: Kit.MinTouch,
            minHeight: Kit.MinTouch);
        return b;

        System.Windows.Controls.MenuItem Item(string label, string? id, string testId)
        {
            // Exactly one entry is checked when the filter equals an id in the list or is null; a
            // stale filter leaves none checked.
            System.Windows.Controls.MenuItem item = new() { Header = label, MinHeight = Kit.MinTouch, IsChecked = ui.LocationFilter == id };
            System.Windows.Controls.MenuItem result = item.TestId(testId);
            item.Click += (_, _) => onPick(id!);
            return result;
        }
    }

    // ── Banners ────────────────────────────────────────────────────────────
    public static FrameworkElement Banner(KdsPalette c, string icon, string title, string? hint, Color color, string testId)
    {
        // The hint slot is always present in the array; without a hint it holds null rather than
        // being left out.
        UIElement[] children = new UIElement[]
        {
            Kit.Text(icon, c.TextPrimary, 18), Kit.Gap(10, 8), Kit.Text(title, color, 16, FontWeights.Bold),
            hint is null ? null! : Kit.Margin(Kit.Text(hint, c.TextMuted, 13, null, italic: true), 10, 0, 0, 0),
        };
        // The box is filled with the banner colour at 22% alpha and bordered in the full colour.
        return Kit.Box(Kit.Row(children), KdsPalette.Alpha(color, 0.22), 10, color, 1, new Thickness(14, 10, 14, 10)).TestId(testId);
    }

    /// <summary>
    /// Returns the single highest-priority banner, or null. The order is: location error, load
    /// error, closed station, bridge source, stale data. Example: with `Error` set but `hasContent`
    /// false, both error arms and the bridge and stale arms are skipped, so only a closed station
    /// can still produce a banner.
    /// </summary>
    public static FrameworkElement? BoardBanner(KdsPalette c, KdsUi ui, bool hasContent, long nowMs)
    {
        // A load error that comes with a locations notice shows the error text itself under a pin
        // icon, instead of the generic load-error message.
        if (ui.Error is { } err && hasContent && ui.LocationsNotice != StaffLocationsEmpty.None)
        {
            return Banner(c, "📍", err, null, c.Warn, "kds-error-banner");
        }
        if (ui.Error is not null && hasContent)
        {
            return Banner(c, "⚠", KdsStrings.LoadError, KdsStrings.LoadErrorHint, c.Red, "kds-error-banner");
        }
        if (ui.StationOff is { } reason)
        {
            // The schedule wording is used only when the reason is Schedule and a schedule is
            // present; otherwise the set wording is used, with an empty name if no set is active.
            string message = reason == StationOffReason.Schedule && ui.StationOffSchedule is { } schedule
                ? KdsStrings.StationClosedSchedule(StationSets.ScheduleLabel(schedule, KdsStrings.ScheduleDays.Split(' '), KdsStrings.ScheduleEveryDay))
                : KdsStrings.StationClosedSet(ui.ActiveSetName ?? string.Empty);
            return Banner(c, "⏸", message, KdsStrings.StationClosedTail, c.TextMuted, "kds-station-closed");
        }
        // The bridge banner replaces the plain stale banner below, and it runs its own staleness
        // check.
        if (ui.Source == KdsFeedSource.Bridge && ui.Error is null)
        {
            return BridgeBanner(c, ui, nowMs);
        }
        // The staleness limit depends on `LiveFeed`; if `DataAgeMs` returns null, the duration
        // shown is zero.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed)) && ui.Error is null)
        {
            return Banner(c, "🕑",
                KdsStrings.StaleData(KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt).GetValueOrDefault())),
                null, c.Warn, "kds-stale-banner");
        }
        return null;
    }

    private static FrameworkElement BridgeBanner(KdsPalette c, KdsUi ui, long nowMs)
    {
        // With no sync yet, the time shows as a dash; otherwise the millisecond timestamp is
        // converted to local time as 24-hour `HH:mm`.
        string time = ui.LastSyncAt is { } last
            ? DateTimeOffset.FromUnixTimeMilliseconds(last).ToLocalTime().ToString("HH:mm")
            : "—";
        string hint = $"{ui.BridgeName ?? "—"} · {time}";
        // This passes the bridge flag and cloud reachability to `StaleAfterFor`, so the limit can
        // differ from the one used in `BoardBanner`.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed, true, ui.BridgeCloudReachable)))
        {
            return Banner(c, "🖧",
                KdsStrings.StaleData(KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt).GetValueOrDefault())),
                hint, c.Warn, "kds-source-bridge");
        }
        // While fresh, the bridge name and last sync time become the title in the sky colour.
        return Banner(c, "🖧", hint, null, c.Sky, "kds-source-bridge");
    }

    // ── Centered panels ────────────────────────────────────────────────────
    public static FrameworkElement Centered(string testId, params UIElement[] children)
    {
        StackPanel inner = Kit.Column(children);
        inner.HorizontalAlignment = HorizontalAlignment.Center;
        inner.VerticalAlignment = VerticalAlignment.Center;
        // Each child is centred on its own; without this, children that stretch would span the
        // column's width.
        foreach (FrameworkElement c in inner.Children.OfType<FrameworkElement>())
        {
            c.HorizontalAlignment = HorizontalAlignment.Center;
        }
        // A transparent background, unlike a null one, lets the whole area take mouse hits in WPF.
        UiaGrid result = new() { Children = { inner }, Background = Brushes.Transparent };
        return result.TestId(testId);
    }

    public static FrameworkElement Loading(KdsPalette c, string testId)
    {
        Garvora.UI.Controls.Spinner spinner = new()
        {
            Width = 40,
            Height = 40,
            Stroke = Kit.Brush(c.Sky),
        };
        return Centered(testId, spinner, Kit.Gap(0, 16), Kit.Text(KdsStrings.Loading, c.TextMuted, 18, FontWeights.Medium));
    }

    public static FrameworkElement Error(KdsPalette c, KdsUi ui, string error, string testId, string retryId, Action onRetry)
    {
        // When a locations notice is active, the error string is shown as the notice text with a
        // pin icon instead of the load-error layout.
        return ui.LocationsNotice != StaffLocationsEmpty.None
            ? LocationsNotice(c, error, testId, retryId, onRetry)
            : Error(c, error, testId, retryId, onRetry);
    }

    public static FrameworkElement LocationsNotice(KdsPalette c, string notice, string testId, string retryId, Action onRetry)
    {
        TextBlock noticeText = Kit.Text(notice, c.TextPrimary, 20, FontWeights.Bold, wrap: true);
        noticeText.TextAlignment = TextAlignment.Center;
        // The width cap makes long notices wrap instead of stretching across the screen.
        noticeText.MaxWidth = 560;

        return Centered(
            testId,
            Kit.Text("📍", c.TextPrimary, 48),
            Kit.Gap(0, 12), noticeText,
            Kit.Gap(0, 16),
            Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, FontWeights.Bold), bg: c.SurfaceAlt, border: c.Border, radius: 12, testId: retryId, onClick: onRetry, padding: new Thickness(28, 8, 28, 8), minWidth: 160, minHeight: Kit.MinTouch));
    }

    public static FrameworkElement Error(KdsPalette c, string error, string testId, string retryId, Action onRetry)
    {
        TextBlock hint = Kit.Text(KdsStrings.LoadErrorHint, c.TextMuted, 14, wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 520;
        // The raw error text goes in small faint type under the localised hint, both capped at 520
        // so they wrap.
        TextBlock detail = Kit.Text(error, c.TextFaint, 12, wrap: true);
        detail.TextAlignment = TextAlignment.Center;
        detail.MaxWidth = 520;
        return Centered(
            testId,
            Kit.Text("⚠️", c.TextPrimary, 48),
            Kit.Gap(0, 12),
            Kit.Text(KdsStrings.LoadError, c.Red, 22, FontWeights.Bold),
            Kit.Gap(0, 4),
            hint,
            Kit.Gap(0, 4), detail,
            Kit.Gap(0, 16),
            Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, FontWeights.Bold), bg: c.SurfaceAlt, border: c.Border, radius: 12, testId: retryId, onClick: onRetry, padding: new Thickness(28, 8, 28, 8), minWidth: 160, minHeight: Kit.MinTouch)
        );
    }

    public static FrameworkElement Empty(KdsPalette c, string icon, string title, string hint, string testId)
    {
        TextBlock hintText = Kit.Text(hint, c.TextFaint, 13, wrap: true);
        hintText.TextAlignment = TextAlignment.Center;
        hintText.MaxWidth = 520;
        return Centered(testId, Kit.Text(icon, c.TextPrimary, 48), Kit.Gap(0, 12), Kit.Text(title, c.TextMuted, 18, FontWeights.Medium), Kit.Gap(0, 4), hintText);
    }

    public static FrameworkElement ConfirmOverlay(
        KdsPalette c, string title, string? message, string confirmLabel, Color confirmColor, string testId,
        Action onConfirm, Action onDismiss)
    {
        UIElement body = Kit.Text(title, c.TextPrimary, 20, FontWeights.Bold, wrap: true);
        StackPanel panel = new();
        panel.Children.Add(body);
        if (message is not null)
        {
            panel.Children.Add(Kit.Margin(Kit.Text(message, c.TextMuted, 14, null, wrap: true), 0, 8, 0, 0));
        }

        // Three columns: two equal star columns for the buttons with a fixed 12 px gap between
        // them; cancel stays in column 0 by default.
        Grid buttons = new() { Margin = new Thickness(0, 20, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition());

        Button cancel = Kit.Flat(Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, FontWeights.Bold), bg: c.SurfaceAlt,
            border: null, radius: 12, testId: testId + "-cancel", onClick: onDismiss, minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);
        // `IsCancel` lets Escape press Cancel through WPF's cancel-button handling; the backdrop's
        // own Escape handler also covers this.
        cancel.IsCancel = true;
        Button confirm = Kit.Flat(Kit.Text(confirmLabel, Colors.White, 16, FontWeights.Bold), bg: confirmColor,
            border: null, radius: 12, testId: testId + "-confirm", onClick: onConfirm, minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);
        Grid.SetColumn(confirm, 2);
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        panel.Children.Add(buttons);

        Border card = Kit.Box(panel, c.Surface, 16, c.Border, 1, new Thickness(20)).TestId(testId);
        card.MinWidth = 320;
        card.MaxWidth = 460;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // Marking clicks on the card as handled stops them bubbling to the backdrop, which would
        // otherwise dismiss the overlay.
        card.MouseDown += (_, e) => { e.Handled = true; };

        // Alpha 0x99 is 153 of 255, a black scrim at about 60% opacity.
        Grid backdrop = new() { Background = Kit.Brush(Color.FromArgb(0x99, 0, 0, 0)) };
        backdrop.Children.Add(card);
        backdrop.MouseDown += (_, _) => onDismiss();
        backdrop.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; onDismiss(); } };
        // Giving Cancel focus on load sends key presses through the overlay, so the backdrop's
        // KeyDown sees Escape, and Enter lands on the harmless choice.
        backdrop.Loaded += (_, _) => cancel.Focus();
        return backdrop;
    }

    public static FrameworkElement StationSetSheet(KdsPalette c, KdsSetSwitch sw, Action<string?> onPick, Action onDismiss)
    {
        StackPanel body = new();
        body.Children.Add(Kit.Text(KdsStrings.WinStationSetTitle, c.TextPrimary, 20, FontWeights.Bold, wrap: true));
        StackPanel buttons = new() { Margin = new Thickness(0, 8, 0, 0) };
        // One option is added for each set, in the order of `sw.Sets`; the null-id All option is
        // always added last.
        foreach (Data.KdsStationSet set in sw.Sets)
        {
            buttons.Children.Add(Option(set.Name, set.Id == sw.ActiveId, "kds-station-set-option-" + set.Id, set.Id));
        }

        buttons.Children.Add(Option(KdsStrings.WinStationSetAll, sw.ActiveId is null, "kds-station-set-option-none", null));
        // Options scroll once they exceed 420 px, so the hint and Cancel below stay in view.
        body.Children.Add(new ScrollViewer { Content = buttons, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420 });
        // The closed-set warning appears only when there are closed names; they are joined with
        // commas.
        if (sw.ClosedNames.Count > 0)
        {
            body.Children.Add(Kit.Margin(Kit.Text(KdsStrings.WinStationSetClosed(string.Join(", ", sw.ClosedNames)), c.Warn, 14, wrap: true).TestId("kds-station-set-closed"), 0, 14, 0, 0));
        }

        body.Children.Add(Kit.Margin(Kit.Text(KdsStrings.WinStationSetHint, c.TextFaint, 12, wrap: true), 0, 10, 0, 0));
        Button cancel = Kit.Flat(Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, FontWeights.Bold), bg: c.SurfaceAlt,
            border: null, radius: 12, testId: "kds-station-set-cancel", onClick: onDismiss, minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancel.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(cancel);

        Border card = Kit.Box(body, c.Surface, 16, c.Border, 1, new Thickness(20)).TestId("kds-station-set-sheet");
        card.MinWidth = 340;
        card.MaxWidth = 480;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // As in `ConfirmOverlay`, the card swallows clicks so that only clicks on the backdrop
        // around it dismiss the sheet.
        card.MouseDown += (_, e) => { e.Handled = true; };

        // This local function is used above its declaration; it captures `c`, `sw`, `onPick` and
        // `onDismiss` from the enclosing method.
        System.Windows.Controls.Button Option(string label, bool current, string testId, string? setId)
        {
            System.Windows.Controls.Button option = Kit.Flat(
                Kit.Text((current ? "✓ " : string.Empty) + label, current ? c.Sky : c.TextPrimary, 16, current ? FontWeights.Bold : FontWeights.Normal),
                current ? KdsPalette.Alpha(c.Sky, 0.2) : c.SurfaceAlt,
                current ? c.Sky : c.Border,
                12,
                testId,
                () =>
                {
                    // Tapping the current choice only closes the sheet, so `onPick` is called only
                    // to change the set; a null id means All.
                    if (current) onDismiss();
                    else onPick(setId);
                },
                minWidth: Kit.MinTouch,
                minHeight: Kit.MinTouch);
            option.HorizontalContentAlignment = HorizontalAlignment.Left;
            option.HorizontalAlignment = HorizontalAlignment.Stretch;
            option.Margin = new Thickness(0, 8, 0, 0);
            // While a switch is in progress, every option is disabled, but Cancel stays active.
            option.IsEnabled = !sw.Busy;
            return option;
        }

        // Same backdrop behaviour as `ConfirmOverlay`: dismiss on click outside the card or on
        // Escape, with Cancel focused on load.
        Grid backdrop = new() { Background = Kit.Brush(Color.FromArgb(0x99, 0, 0, 0)) };
        backdrop.Children.Add(card);
        backdrop.MouseDown += (_, _) => onDismiss();
        backdrop.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; onDismiss(); } };
        backdrop.Loaded += (_, _) => cancel.Focus();
        return backdrop;
    }

    /// <summary>
    /// `bottom` is the gap from the bottom edge, 24 by default, so callers can lift the toast above
    /// other bottom-anchored content.
    /// </summary>
    public static FrameworkElement Toast(string msg, Color bg, Color fg, double bottom = 24)
    {
        Border toast = Kit.Box(Kit.Text(msg, fg, 14, wrap: true), bg, 10, padding: new Thickness(16, 10, 16, 10))
            .TestId("kds-toast");
        toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new Thickness(24, 0, 24, bottom);
        toast.MaxWidth = 640;
        // Clicks pass through the toast to whatever is below, so it never blocks the board.
        toast.IsHitTestVisible = false;
        return toast;
    }
}
