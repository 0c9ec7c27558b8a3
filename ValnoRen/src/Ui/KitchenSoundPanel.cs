/*
 * Builds the kitchen sound preferences panel. Each control starts from the preferences held at
 * build time and writes changes back through board.SetSoundPrefs. The chime and alert checkboxes,
 * the two ring-mode chips and the volume slider each replace one field on a copy of
 * board.Ui.Sound. Volume changes are held back while the slider thumb is being dragged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValnoRen.Board;
using ValnoRen.Kitchen;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace ValnoRen.Ui;

/// <summary>
/// The kitchen sound preferences: the new-order chime, the late alert, the
/// ring mode and the volume. Releasing the volume slider plays a preview beep.
/// </summary>
public static class KitchenSoundPanel
{
    /// <summary>
    /// Returns a vertical stack with the checkbox and chip row, the volume row and a hint line
    /// underneath.
    /// </summary>
    public static FrameworkElement Build(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        var t = KitchenSoundLabels.Of(GarvoraLanguage.Current);
        // This snapshot only sets the initial control states. Every handler reads board.Ui.Sound
        // again, so an edit builds on the latest stored preferences rather than on this copy.
        var prefs = ui.Sound;

        // Two independent checkboxes (both may be on).
        var chime = new CheckBox { IsChecked = prefs.NewChime, Content = Kit.Text(t.NewChime, c.TextPrimary), VerticalAlignment = VerticalAlignment.Center, MinHeight = Kit.MinTouch, VerticalContentAlignment = VerticalAlignment.Center }.TestId("kds-sound-new-chime");
        chime.Click += delegate
        {
            // A null check state, which only a three-state box can have, is stored as false.
            board.SetSoundPrefs(board.Ui.Sound with { NewChime = chime.IsChecked == true });
        };
        var late   = new CheckBox { IsChecked = prefs.LateAlert, Content = Kit.Text(t.LateAlert, c.TextPrimary), VerticalAlignment = VerticalAlignment.Center, MinHeight = Kit.MinTouch, VerticalContentAlignment = VerticalAlignment.Center }.TestId("kds-sound-late-alert");
        late.Click += delegate
        {
            board.SetSoundPrefs(board.Ui.Sound with { LateAlert = late.IsChecked == true });
        };

        // Exactly one chip shows as selected at build time, according to the ring mode.
        var repeat = Kit.Row(
            Kit.Text(t.Title, c.TextMuted),
            Kit.Gap(16), chime, Kit.Gap(20), late,
            Kit.Gap(28), Kit.Text(t.Repeat, c.TextMuted),
            Kit.Gap(10),
            Kit.Chip(c, t.RingOnce, prefs.RingMode == KitchenRingMode.Once, null,
                delegate { board.SetSoundPrefs(board.Ui.Sound with { RingMode = KitchenRingMode.Once }); },
                dark: true).TestId("kds-sound-ring-once"),
            Kit.Gap(8),
            Kit.Chip(c, t.RingContinuous, prefs.RingMode == KitchenRingMode.Continuous, null,
                delegate { board.SetSoundPrefs(board.Ui.Sound with { RingMode = KitchenRingMode.Continuous }); },
                dark: true).TestId("kds-sound-ring-continuous"));

        var value = Kit.Text($"{prefs.Volume}%", c.TextPrimary);
        value.MinWidth = 40;
        value.Margin = new Thickness(8, 0, 0, 0);
        var slider = new Slider { Minimum = 0, Maximum = 100, Value = prefs.Volume,
            MinWidth = 220, VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true, SmallChange = 5, LargeChange = 10 }.TestId("kds-sound-volume");
        // Apply + preview once on release (not on every drag tick).
        bool dragging = false;
        // Handlers are attached to the slider for the thumb's routed drag events, so the code can
        // tell a drag apart from a track click or a key press.
        slider.AddHandler(Thumb.DragStartedEvent,
            new DragStartedEventHandler(delegate { dragging = true; }));
        slider.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(delegate { dragging = false; Apply(); }));
        // The percentage label follows every change, drag ticks included. For example, 47.6 shows
        // as 48%.
        slider.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            value.Text = $"{(int)Math.Round(Math.Clamp(e.NewValue, 0, 100))}%";
            // A change made by clicking the track or using the keyboard is applied at once. A drag
            // is applied only when DragCompleted fires.
            if (!dragging) Apply();
        };

        void Apply()
        {
            int v = (int)Math.Round(Math.Clamp(slider.Value, 0, 100));
            // If the rounded value equals the stored volume, nothing is stored and no beep plays.
            // A drag that ends where it started is therefore silent.
            if (v == board.Ui.Sound.Volume) return;
            board.SetSoundPrefs(board.Ui.Sound with { Volume = v });
            // Preview the EXACT level the kitchen will hear.
            board.PreviewBeep();
        }

        DockPanel vol = new() { Margin = new Thickness(0, 4, 0, 0) };
        var labelRow = Kit.Row(Kit.Text(t.Volume, c.TextMuted), Kit.Gap(12));
        DockPanel.SetDock(labelRow, Dock.Left);
        // The docked children have to be added before the slider, because only the last child
        // fills the remaining space.
        DockPanel.SetDock(value, Dock.Right);
        vol.Children.Add(labelRow);
        vol.Children.Add(value);
        vol.Children.Add(slider);   // fills the remaining middle

        StackPanel box = new() { Margin = new Thickness(0, 10, 0, 0) };
        box.Children.Add(Kit.Margin(repeat, 0, 2));
        box.Children.Add(vol);
        // The hint is placed under both rows in smaller, faint italic text.
        box.Children.Add(Kit.Text(t.RepeatHint, c.TextFaint, 11, italic: true));
        return box;
    }
}
