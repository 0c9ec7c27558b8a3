/*
 * Builds four side panels: a station filter, all-day totals, a recall list and settings. Each is a
 * static function that reads a KdsUi snapshot and returns a scrollable, framed element capped at
 * 356 units high. No panel edits state itself. Station and settings changes go to KdsBoard, while
 * recall and mode switches go to callbacks the caller supplies. Settings edits build a new
 * settings record from board.Ui.Settings with one field replaced. Each call builds fresh controls
 * that show the values they were built from.
 */
using System;
using System.Collections.Generic;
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
/// The display's extra panels: Station filter, All-Day board, Recall, and the
/// kitchen/expo Settings. Reads <see cref="KdsUi"/>; mutates through
/// <see cref="KdsBoard"/> only.
/// </summary>
public static class Panels
{
    /// <summary>
    /// Chrome only: a ScrollViewer caps the height, a themed Border frames it.
    /// </summary>
    private static FrameworkElement PanelBox(KdsPalette c, UIElement content)
        => Kit.Box(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 356 },
            c.Surface, 12, c.Border, 1, new Thickness(12));

    // --- Station filter -------------------------------------------------
    public static FrameworkElement Stations(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        // Any non-null LockedPresetId counts as locked, and the same flag disables every station
        // chip below, so toggling and clearing stations are blocked while a preset holds the pass.
        bool locked = ui.LockedPresetId is not null;

        var col = new StackPanel();

        // A locked pass can't roam off its preset — that's the whole point of a lock.
        if (locked)
        {
            // The header names the locked preset, falling back to the generic Stations label when
            // no name is stored, and offers an Unlock chip wired to board.UnlockPreset.
            col.Children.Add(Kit.Row(
                Kit.Text($"🔒 {ui.LockedPresetName ?? KdsStrings.Stations}", c.TextPrimary, 14, FontWeights.Bold),
                Kit.Gap(10),
                Kit.Chip(c, KdsStrings.PresetUnlock, false, "kds-preset-unlock", board.UnlockPreset)));
            col.Children.Add(Kit.Margin(Kit.Text(KdsStrings.PresetLockedHint, c.TextFaint, 11, italic: true), 0, 6, 0, 0));
        }
        else
        {
            col.Children.Add(Kit.Text(KdsStrings.StationsHint, c.TextMuted, 12, italic: true));
        }

        // Named saved sets lock this pass to a station set.
        if (ui.Presets.Count > 0)
        {
            col.Children.Add(Kit.Margin(Kit.Text(KdsStrings.PresetsTitle, c.TextMuted, 12, FontWeights.Bold), 0, 10, 0, 6));
            // A preset chip shows as selected only when its Id equals the locked id, and clicking
            // one hands the whole preset to LockToPreset.
            col.Children.Add(Kit.Flow(ui.Presets.Select<KdsStationPreset, UIElement>(p =>
                Kit.Chip(c, p.Name, p.Id == ui.LockedPresetId, $"kds-preset-{p.Id}", () => board.LockToPreset(p)))));
        }

        // The all-stations chip is shown selected when StationIds is empty, so an empty id set is
        // the all-stations state. Clicking it calls ClearStations.
        var chips = new List<UIElement>
        {
            Kit.Chip(c, KdsStrings.AllStations, ui.StationIds.Count == 0, "kds-station-all", board.ClearStations, enabled: !locked)
        };
        // There is one chip per known station, selected when its Id is in StationIds. Clicking a
        // chip toggles just that id through the board.
        chips.AddRange(ui.Stations.Select<StationInfo, UIElement>(st =>
            Kit.Chip(c, st.Name, ui.StationIds.Contains(st.Id), $"kds-station-{st.Id}", () => board.ToggleStation(st.Id), enabled: !locked)));
        col.Children.Add(Kit.Margin(Kit.Flow(chips), 0, 10, 0, 0));
        return PanelBox(c, col);
    }

    // --- All-Day ---------------------------------------------------------
    public static FrameworkElement AllDay(KdsPalette c, KdsUi ui)
    {
        // An empty list shows a placeholder line instead of an empty box. Otherwise each entry
        // becomes a tile that leads with its quantity in the warning colour, formatted with the
        // entry's SoldByWeight flag passed along.
        UIElement content = ui.AllDay.Count == 0
            ? Kit.Text(KdsStrings.AllDayEmpty, c.TextMuted, 13)
            : Kit.Flow(ui.AllDay.Select<AllDayEntry, UIElement>(e => Kit.Box(
                Kit.Row(Kit.Text(LineFlags.FormatLineQtySuffixed(e.Qty, e.SoldByWeight), c.Warn, 14, FontWeights.Bold), Kit.Gap(6), Kit.Text(e.Name, c.TextPrimary, 13)),
                c.SurfaceAlt, 8, c.Border, 1, new Thickness(12, 7, 12, 7))));
        return PanelBox(c, content);
    }

    // --- Recall ----------------------------------------------------------
    public static FrameworkElement Recall(KdsPalette c, KdsUi ui, long nowMs, Action<RecallEntry> onRecall)
    {
        // Elapsed time is nowMs minus BumpedAt. nowMs comes from the caller, so every row in one
        // build uses the same clock reading. For example, nowMs 1,000,000 and BumpedAt 940,000
        // hand 60,000 to FormatDuration.
        UIElement content = ui.Recall.Count == 0
            ? Kit.Text(KdsStrings.RecallEmpty, c.TextMuted, 13)
            : Kit.Flow(ui.Recall.Select<RecallEntry, UIElement>(e =>
            {
                // The table name slot is passed as null when the entry has none. The recall
                // button's test id carries the OrderId, and its click hands the whole entry to
                // onRecall.
                var right = Kit.Row(
                    Kit.Text(e.HeaderNo, c.TextPrimary, 13, FontWeights.Bold),
                    e.TableName is null ? null : Kit.Margin(Kit.Text(e.TableName, c.TextMuted, 12), 6, 0, 0, 0),
                    Kit.Margin(Kit.Text($"{KdsStrings.BumpedAgo} {KitchenLogic.FormatDuration(nowMs - e.BumpedAt)}", c.TextFaint, 11), 6, 0, 0, 0),
                    Kit.Margin(Kit.Flat(Kit.Text(KdsStrings.RecallAction, Colors.White, 12, FontWeights.Medium),
                        KdsPalette.Alpha(c.Sky, 0.5), null, 6, $"kds-recall-{e.OrderId}", () => onRecall(e), new Thickness(12, 5, 12, 5)), 8, 0, 0, 0));
                return Kit.Box(right, c.SurfaceAlt, 8, c.Border, 1, new Thickness(12, 5, 6, 5));
            }));
        return PanelBox(c, content);
    }

    // --- Settings ----------------------------------------------------------
    public static FrameworkElement Settings(KdsPalette c, KdsUi ui, KdsBoard board, Action<KdsMode> onChangeMode)
    {
        // s holds this display's overrides and ap the account-wide appearance values they fall
        // back to; the steppers and the hide toggle take their shown value from that pair.
        var s = ui.Settings;
        var ap = ui.Appearance;

        var col = new StackPanel();
        // Mode chips don't touch the board. The switch goes out through onChangeMode, and the chip
        // matching ui.Mode is shown selected.
        col.Children.Add(Kit.Row(
            Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 13),
            Kit.Gap(10),
            Kit.Chip(c, KdsStrings.ModeKitchen, ui.Mode == KdsMode.Kitchen, "kds-mode-kitchen", () => onChangeMode(KdsMode.Kitchen)),
            Kit.Gap(8),
            Kit.Chip(c, KdsStrings.ModeExpo, ui.Mode == KdsMode.Expo, "kds-mode-expo", () => onChangeMode(KdsMode.Expo))));

        col.Children.Add(Kit.Margin(Kit.Text(KdsStrings.AppearanceFromAdmin, c.TextFaint, 11, italic: true), 0, 10, 0, 8));

        var row = new WrapPanel();
        // Each control gets a right and bottom margin before going into the WrapPanel, so controls
        // that wrap onto a new line keep their spacing.
        void Row(FrameworkElement el) { el.Margin = new Thickness(0, 0, 20, 8); row.Children.Add(el); }

        // The lambdas read board.Ui.Settings at click time rather than the captured s, so they
        // start from the board's current settings, not the snapshot this panel was built from.
        // Warn allows 1 to 120 minutes, and Late allows 1 to 240.
        Row(InheritStepper(c, KdsStrings.WarnAfter, s.WarnMinOverride, ap.WarnMin, "kds-warn", 1, 120,
            v => board.UpdateSettings(board.Ui.Settings with { WarnMinOverride = v })));
        Row(InheritStepper(c, KdsStrings.LateAfter, s.LateMinOverride, ap.LateMin, "kds-late", 1, 240,
            v => board.UpdateSettings(board.Ui.Settings with { LateMinOverride = v })));
        // The checkbox starts from the effective value, whether override or account default, but
        // any click stores an explicit true or false override. Only the From-account chip sets it
        // back to null so the account value applies again.
        var hide = new CheckBox { IsChecked = KitchenLogic.EffectiveHideDone(s, ap), Content = Kit.Text(KdsStrings.HideDoneItems, c.TextPrimary, 13), VerticalAlignment = VerticalAlignment.Center }.TestId("kds-hidedone-toggle");
        hide.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = hide.IsChecked == true });
        Row(Kit.Row(hide, Kit.Gap(8),
            Kit.Chip(c, KdsStrings.FromAccount, s.HideDoneOverride is null, "kds-hidedone-inherit", () => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = null }))));
        // Kiosk mode has no account fallback here: the checkbox maps straight onto the KioskMode
        // field.
        var kiosk = new CheckBox { IsChecked = s.KioskMode,
            Content = Kit.Column(Kit.Text(KdsStrings.KioskMode, c.TextPrimary, 13), Kit.Text(KdsStrings.KioskModeHint, c.TextFaint, 11, italic: true)),
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360 }.TestId("kds-kiosk-toggle");
        kiosk.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with { KioskMode = kiosk.IsChecked == true });
        Row(kiosk);

        col.Children.Add(row);
        col.Children.Add(BrightnessRow(c, s, board));
        return PanelBox(c, col);
    }

    /// <summary>Screen brightness: 0.05..1 = a level, -1 = system.</summary>
    private static FrameworkElement BrightnessRow(KdsPalette c, KdsSettings s, KdsBoard board)
    {
        // A Brightness of zero or more is a stored level, shown as a whole percentage with the
        // fraction dropped, so 0.5 shows 50%. A negative value shows a dash.
        var auto = s.Brightness >= 0f;
        var value = Kit.Text(auto ? $"{(int)(s.Brightness * 100)}%" : "—", c.TextPrimary, 13);
        value.MinWidth = 40;

        // Live readout during a Thumb drag, ONE UpdateSettings on release. Track clicks and
        // keyboard arrows fire ValueChanged without a Thumb drag and persist right away.
        bool dragging = false;
        // While no level is stored, the slider parks at 1. Value is assigned in the initializer
        // before any handler is attached, so building the row never triggers a save.
        var slider = new Slider { Minimum = 0.05, Maximum = 1, Value = auto ? s.Brightness : 1, MinWidth = 220, VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true }.TestId("kds-brightness-slider");
        // Clamping pins the saved level to the same 0.05 to 1 range the slider uses.
        void Flush() => board.UpdateSettings(board.Ui.Settings with { Brightness = (float)Math.Clamp(slider.Value, 0.05, 1) });
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => dragging = true));
        // The flag is cleared before Flush, so the drag's final value is saved once here and later
        // ValueChanged events go back to saving immediately.
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { dragging = false; Flush(); }));
        slider.ValueChanged += (_, e) =>
        {
            value.Text = $"{(int)(Math.Clamp(e.NewValue, 0.05, 1) * 100)}%";
            if (!dragging) Flush(); // keyboard nudge / track click — no Thumb drag wraps these
        };

        // The value docks on the right edge; the slider takes the remaining width.
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The System chip stores -1 and shows as selected whenever the stored value is negative.
        var left = Kit.Row(Kit.Text(KdsStrings.Brightness, c.TextMuted, 13), Kit.Gap(8), Kit.Chip(c, KdsStrings.BrightnessSystem, !auto, "kds-brightness-system", () => board.UpdateSettings(board.Ui.Settings with { Brightness = -1 })), Kit.Gap(12));
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        value.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(left);
        row.Children.Add(value);
        // The slider is added last because a DockPanel by default stretches its last child over
        // the space left between the docked label group and the value readout.
        row.Children.Add(slider);
        return row;
    }

    private static FrameworkElement InheritStepper(KdsPalette c, string label, int? over, int inherited, string testId, int min, int max, Action<int?> onChange)
    {
        // The stepper starts from the override if set, otherwise from the inherited value. For
        // example, with no override and inherited 10 it shows 10, and plus sends 11, which is
        // stored as an override.
        int value = over ?? inherited;
        var display = Kit.Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture), c.TextPrimary, 15, FontWeights.Bold).TestId($"{testId}-value");
        display.MinWidth = 28;
        display.TextAlignment = TextAlignment.Center;
        display.Margin = new Thickness(6, 0, 6, 0);

        Button Step(string l, Action a) => Kit.Flat(Kit.Text(l, c.TextPrimary, 18, FontWeights.Bold), c.SurfaceAlt, null, 8, null, a, new Thickness(0), 48, 48, $"{label} {l}");
        // The From-account chip sends null, clearing the override so the inherited value applies.
        // It is selected only while no override is stored.
        var inherit = Kit.Chip(c, KdsStrings.FromAccount, over is null, $"{testId}-inherit", () => onChange(null));

        // Minus and plus clamp to min and max before calling onChange, so at 120 with a max of 120
        // plus sends 120 again. Both step from the value captured when the stepper was built.
        return Kit.Row(Kit.Text(label, c.TextMuted, 13), Kit.Gap(8),
            Step("–", () => onChange(Math.Max(value - 1, min))),
            display,
            Step("+", () => onChange(Math.Min(value + 1, max))),
            Kit.Gap(4), Kit.Text(KdsStrings.MinutesSuffix, c.TextFaint, 12), Kit.Gap(8), inherit);
    }
}
