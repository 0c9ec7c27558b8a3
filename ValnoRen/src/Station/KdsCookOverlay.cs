/*
 * Builds a full-screen modal overlay for choosing which cook is working and entering that cook's
 * PIN. The constructor draws one of two stages from the prompt: with no cook chosen, it shows cook
 * tiles, the idle sign-out choices and action buttons; with a cook chosen, it shows four PIN dots,
 * an error line and a numeric keypad. Every tap and key press is handed to the controller, and the
 * overlay keeps no state of its own beyond the controls it builds. Chip separately builds the
 * top-bar button that reflects the current session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValnoRen.Ui;
using Garvora.UI.Controls;

namespace ValnoRen.Station;

/// <summary>Кто готовит: тайлы поваров или PIN-клавиатура выбранного повара, крупные кнопки.
/// Касание по фону — отмена, Esc — назад.</summary>
public sealed class KdsCookOverlay : UiaGrid
{
    public KdsCookOverlay(KdsPalette c, KdsCookLabels labels, KdsCookView view,
        KdsCookPrompt prompt, KdsCookController ctl)
    {
        this.TestId("kds-cook-overlay");
        // Alpha 204 of 255 dims the board behind to roughly 80% black, and this backdrop is also
        // the hit area for cancelling.
        Background = Kit.Brush(Color.FromArgb(204, 0, 0, 0));
        // Being focusable, together with the Focus call on Loaded, lets KeyDown fire without the
        // user tapping the overlay first.
        Focusable = true;
        // Only a release on the grid itself cancels; clicks inside the card or on its buttons have
        // another OriginalSource and are ignored.
        MouseLeftButtonUp += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) ctl.Cancel(); };
        // The physical keyboard mirrors the on-screen keypad: Esc goes back, Backspace erases, and
        // both top-row and numpad digits are accepted.
        KeyDown += (sender, e) =>
        {
            if (e.Key == Key.Escape)
            {
                ctl.Back();
            }
            else if (e.Key == Key.Back)
            {
                ctl.Backspace();
            }
            else if (e.Key is >= Key.D0 and <= Key.D9)
            {
                // The digit keys are contiguous in the enum, so Key.D7 - Key.D0 is 7 and '0' + 7
                // gives '7'; the returned task is discarded, so the handler does not wait for the
                // PIN check.
                _ = ctl.DigitAsync((char)('0' + (e.Key - Key.D0)));
            }
            else if (e.Key is >= Key.NumPad0 and <= Key.NumPad9)
            {
                _ = ctl.DigitAsync((char)('0' + (e.Key - Key.NumPad0)));
            }
        };

        var body = new StackPanel();
        // A null Cook means the picking stage; otherwise the overlay shows the PIN stage for that
        // cook.
        if (prompt.Cook is null)
        {
            body.Children.Add(Kit.Margin(
                Kit.Text(labels.PickCook, c.TextPrimary, 22, FontWeights.Bold), bottom: 12));
            var tiles = new WrapPanel();
            foreach (var cook in view.Cooks)
            {
                // Marks the cook who owns the current session, whose tile then gets the accent
                // background with Bg-coloured text.
                var current = view.Session?.Sub == cook.Sub;
                var tile = new StackPanel();
                tile.Children.Add(Kit.Text(cook.Name,
                    current ? c.Bg : cook.HasPin ? c.TextPrimary : c.TextFaint, 18, FontWeights.SemiBold));
                if (!cook.HasPin)
                {
                    tile.Children.Add(Kit.Text(labels.NeedPin, c.TextFaint, 12));
                }
                var item = cook;
                var button = Kit.Margin(Kit.Flat(tile, current ? c.Accent : c.SurfaceAlt,
                    c.Border, 12, "kds-cook-tile", () => ctl.Choose(item),
                    padding: new Thickness(16, 14, 16, 14), minWidth: 140, minHeight: Kit.MinTouch), right: 10, bottom: 10);
                // Cooks without a PIN are still listed but disabled, so they cannot be chosen; the
                // NeedPin line and SetPinHint explain why.
                button.IsEnabled = cook.HasPin;
                tiles.Children.Add(button);
            }
            body.Children.Add(tiles);

            if (view.Cooks.Any(k => !k.HasPin))
            {
                body.Children.Add(Kit.Margin(
                    Kit.Text(labels.SetPinHint, c.TextMuted, 13, italic: true), bottom: 10));
            }
            // The idle sign-out choices and the sign-out button appear only while someone is
            // signed in.
            if (view.Session is not null)
            {
                body.Children.Add(Kit.Margin(
                    Kit.Text(labels.AutoSignOut, c.TextMuted, 14), top: 4, bottom: 6));
                var idles = new WrapPanel();
                foreach (var minutes in KdsCooks.IdleChoices)
                {
                    var m = minutes;
                    // The choice equal to view.IdleMinutes is drawn as primary, so the current
                    // setting is highlighted.
                    idles.Children.Add(Button(c, KdsCookText.Idle(m, labels),
                        m == view.IdleMinutes, $"kds-cook-idle-{m}", () => ctl.SetIdleMinutes(m)));
                }
                body.Children.Add(idles);
            }
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            if (view.Session is not null)
            {
                actions.Children.Add(Button(c, labels.SignOut, false, "kds-cook-sign-out", ctl.SignOut));
            }
            actions.Children.Add(Button(c, labels.Cancel, false, "kds-cook-cancel", ctl.Cancel));
            body.Children.Add(actions);
        }
        else
        {
            body.Children.Add(Kit.Margin(Kit.Text(
                labels.EnterPin.Replace("{name}", prompt.Cook.Name), c.TextPrimary, 22,
                FontWeights.Bold), bottom: 12));
            var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Always four dots; prompt.Digits sets how many are filled, e.g. Digits = 2 fills the
            // first two and leaves two in SurfaceAlt.
            for (var i = 0; i < 4; i++)
            {
                dots.Children.Add(new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Margin = new Thickness(7),
                    Background = Kit.Brush(i < prompt.Digits ? c.TextPrimary : c.SurfaceAlt),
                    BorderBrush = Kit.Brush(c.Border), BorderThickness = new Thickness(1),
                });
            }
            body.Children.Add(dots);
            var error = prompt.Error is null
                ? null : KdsCookText.Error(prompt.Error, labels, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A single space keeps the error line's height when there is no error, so the keypad
            // does not shift when one appears.
            var errorText = Kit.Text(error ?? " ", c.Late, 15, italic: true);
            errorText.TextAlignment = TextAlignment.Center;
            body.Children.Add(Kit.Margin(Kit.Box(errorText,
                Colors.Transparent, 0, null, 1).TestId("kds-cook-error"), top: 6, bottom: 8));

            var keypad = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var row in new[] { "123", "456", "789" })
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var key in row)
                {
                    var digit = key;
                    // On-screen keys are disabled while prompt.Busy is set.
                    line.Children.Add(PinKey(c, key.ToString(), $"kds-cook-pin-{key}", !prompt.Busy,
                        () => ctl.DigitAsync(digit)));
                }
                keypad.Children.Add(line);
            }
            var bottom = new StackPanel { Orientation = Orientation.Horizontal };
            // This key is labelled Cancel but calls Back, returning to the picking stage instead
            // of closing the overlay.
            bottom.Children.Add(PinKey(c, labels.Cancel, "kds-cook-pin-back", !prompt.Busy, ctl.Back));
            bottom.Children.Add(PinKey(c, "0", "kds-cook-pin-0", !prompt.Busy, () => ctl.DigitAsync('0')));
            bottom.Children.Add(PinKey(c, "⌫", "kds-cook-pin-erase", !prompt.Busy, ctl.Backspace));
            keypad.Children.Add(bottom);
            body.Children.Add(keypad);
        }

        // The card is centred and capped at 620 wide, and the 24-unit margin keeps a strip of
        // backdrop around it for tap-to-cancel.
        var card = Kit.Box(body, c.Surface, 14, c.Border, 1, new Thickness(20));
        card.MaxWidth = 620;
        card.Margin = new Thickness(24);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(card);
        Loaded += (_, _) => Focus();
    }

    private static Button PinKey(KdsPalette c, string text, string testId, bool enabled, Action onClick)
    {
        // Labels longer than two characters, such as the Cancel text, get 14pt so they fit; single
        // digits and ⌫ use 26pt.
        var button = Kit.Margin(Kit.Flat(Kit.Text(text, c.TextPrimary, text.Length > 2 ? 14 : 26,
            FontWeights.SemiBold), c.SurfaceAlt, c.Border, 12, testId, onClick, new Thickness(0),
            minWidth: 110, minHeight: 64), 4, 4, 4, 4);
        button.IsEnabled = enabled;
        return button;
    }

    /// <summary>
    /// Primary buttons use the accent background with Bg-coloured text; the others use SurfaceAlt
    /// with primary text.
    /// </summary>
    private static Button Button(KdsPalette c, string text, bool primary, string testId, Action onClick) =>
        Kit.Margin(Kit.Flat(Kit.Text(text, primary ? c.Bg : c.TextPrimary, 15, FontWeights.SemiBold),
            primary ? c.Accent : c.SurfaceAlt, c.Border, 10, testId, onClick, new Thickness(14, 10, 14, 10),
            minWidth: Kit.MinTouch, minHeight: Kit.MinTouch), right: 8, bottom: 8);

    /// <summary>Кнопка в верхней панели доски: кто готовит; при обязательном входе без смены —
    /// предупреждающий цвет.</summary>
    public static Button Chip(KdsPalette c, KdsCookLabels labels, KdsCookView view, Action onClick)
    {
        // The warning colour for text and border applies only when sign-in is required and there
        // is no session; a signed-in session gets bold primary text, and otherwise the text is
        // muted.
        var needs = view.Required && view.Session is null;
        return Kit.Flat(
            Kit.Text(KdsCookText.Chip(view, labels), needs ? c.Warn
                    : view.Session is not null ? c.TextPrimary : c.TextMuted, 13,
                view.Session is not null ? FontWeights.SemiBold : FontWeights.Normal),
            c.SurfaceAlt, needs ? c.Warn : c.Border, 10, "kds-cook-chip", onClick,
            new Thickness(12, 7, 12, 7), minHeight: 32);
    }
}
