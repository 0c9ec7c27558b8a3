/*
 * Builds the WPF cards for an expo screen: Card shows an order that is ready for hand-off, and
 * ReturnCard shows an order a courier is bringing back. Card stacks its bands in a StackPanel
 * through a local append helper. It then wraps them in a bordered box whose color shows arrival,
 * wait thresholds, flashing and selection. Nothing here runs a timer: Card and CourierBlock add
 * Action<long> callbacks to an optional tickers list, and the caller invokes them with the current
 * time in ms to update the wait label, the border and the courier ETA in place. Button clicks go
 * to caller callbacks, and return and receive pass through the ConfirmFn first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Logic;
using ValnoRen.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace ValnoRen.Ui;

/// <summary>
/// Builders take colors and scaled font sizes from the palette c, apart from the white text used on
/// accent and allergy fills.
/// </summary>
public static class ExpoCards
{
    /// <summary>
    /// Channels with no case here, such as None, get an empty label.
    /// </summary>
    public static string ChannelLabel(ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => KdsStrings.ChannelGlovo,
        ExpoChannel.Wolt => KdsStrings.ChannelWolt,
        ExpoChannel.YandexEda => KdsStrings.ChannelYandexeda,
        ExpoChannel.Deliveroo => "Deliveroo",
        ExpoChannel.OwnCourier => KdsStrings.ChannelOwnCourier,
        ExpoChannel.Own => KdsStrings.ChannelOwn,
        ExpoChannel.Kiosk => KdsStrings.InfoChannelKiosk,
        ExpoChannel.Qr => KdsStrings.InfoChannelQr,
        ExpoChannel.Phone => KdsStrings.InfoChannelPhone,
        ExpoChannel.Marketplace => KdsStrings.InfoChannelMarketplace,
        _ => "",
    };

    /// <summary>
    /// The default arm gives the scooter to every delivery channel without a case. None gets an
    /// empty string, so its chip text would be a single space.
    /// </summary>
    public static string ChannelEmoji(ExpoChannel ch) => ch switch
    {
        ExpoChannel.Own => "🌐",
        ExpoChannel.Kiosk => "🖥",
        ExpoChannel.Qr => "📱",
        ExpoChannel.Phone => "📞",
        ExpoChannel.Marketplace => "🛒",
        ExpoChannel.None => "",
        _ => "🛵",
    };

    /// <summary>
    /// Any group other than Pickup or Courier falls to the dine-in label.
    /// </summary>
    public static string GroupLabel(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => KdsStrings.OrderTypePickup,
        ExpoGroup.Courier => KdsStrings.OrderTypeDelivery,
        _ => KdsStrings.OrderTypeDineIn,
    };

    public static string GroupIcon(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => "🛍",
        ExpoGroup.Courier => "🛵",
        _ => "🍽",
    };

    /// <summary>
    /// StartDelivering and MarkHandedOver have their own captions, and every other handoff value
    /// shows the hall caption.
    /// </summary>
    public static string HandOffLabel(ExpoHandoff h) => h switch
    {
        ExpoHandoff.StartDelivering => KdsStrings.HandOffDelivery,
        ExpoHandoff.MarkHandedOver => KdsStrings.HandOffPickup,
        _ => KdsStrings.HandOffHall,
    };

    /// <summary>
    /// Kiosk, Qr, Phone, Marketplace and None share Sky with Wolt, so the chip's emoji and label,
    /// not its color, tell them apart.
    /// </summary>
    static Color ChannelColor(KdsPalette c, ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => c.Warn,
        ExpoChannel.Wolt => c.Sky,
        ExpoChannel.YandexEda => c.Red,
        ExpoChannel.Deliveroo or ExpoChannel.OwnCourier => c.Fresh,
        ExpoChannel.Own => c.Violet,
        _ => c.Sky,
    };

    /// <summary>
    /// Shared button factory: a bold label on a flat fill with corner 10, held at Kit.MinTouch or
    /// more in both dimensions.
    /// </summary>
    static Button Action(KdsPalette c, string label, Color bg, Color fg, string testId, Action onClick)
        => Kit.Flat(Kit.Text(label, fg, c.Sp(15), FontWeights.Bold), bg, null,
            10, testId, onClick, new Thickness(12, 4, 12, 4),
            minWidth: Kit.MinTouch, minHeight: Kit.MinTouch);

    /// <summary>The expo card. Three bands and a footer identify the order at
    /// a walking glance without reading business fields.</summary>
    public static FrameworkElement Card(KdsPalette c, ExpoEntry e, long nowMs, KdsSettings settings,
        KdsAppearance ap, bool flashing, bool selected, Action onHandOff, Action onReturnConfirmed, ConfirmFn confirm,
        List<Action<long>>? tickers = null)
    {
        // Thresholds arrive in minutes and are turned into ms to compare with the age, so a
        // 5-minute warn becomes 300000.
        long warnMs = KitchenLogic.EffectiveWarnMin(settings, ap) * 60_000L;
        long lateMs = KitchenLogic.EffectiveLateMin(settings, ap) * 60_000L;
        // Age is null when there is no ready time. A ready time later than nowMs clamps to 0:
        // ReadyAtMs 10500 with nowMs 10000 gives 0.
        var age = e.ReadyAtMs is { } r ? Math.Max(nowMs - r, 0) : (long?)null;
        bool late = age is { } a && a >= lateMs;
        // Late wins over warn, so the two are never both true. With warn at 5 and late at 10
        // minutes, 420000 ms is warn only and 600000 is late.
        bool warn = !late && age is { } b && b >= warnMs;
        // Border priority runs arrival, late, warn, flashing, default. ageTicker repeats this
        // chain, so the two must change together.
        Color border = e.SomeoneArrived ? c.Fresh : late ? c.Late : warn ? c.Warn : flashing ? c.Accent : c.Border;
        int borderW = e.SomeoneArrived || late || warn || flashing ? 2 : 1;
        // Only arrival tints the fill, 14% of the way toward Fresh. The tick never updates it.
        Color surface = e.SomeoneArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.14) : c.Surface;

        var col = new StackPanel();
        // Every element after the first gets a top margin, 8 by default, and keeps its other
        // margin sides. An element that is not a FrameworkElement is added with no spacing.
        void append(UIElement el, double top = 8) { if (col.Children.Count > 0 && el is FrameworkElement fe) fe.Margin = new Thickness(fe.Margin.Left, top, fe.Margin.Right, fe.Margin.Bottom); col.Children.Add(el); }

        // Band 0 — channel chip + the big handoff number + the order-type icon.
        var band0 = new DockPanel { LastChildFill = false };
        Color cc = ChannelColor(c, e.Channel);
        var ch = Kit.Box(Kit.Text($"{ChannelEmoji(e.Channel)} {ChannelLabel(e.Channel)}", cc,
            c.Sp(11), FontWeights.Bold), KdsPalette.Alpha(cc, 0.18), 12,
            padding: new Thickness(8, 3, 8, 3)).TestId("expo-channel");
        DockPanel.SetDock(ch, Dock.Left);
        if (e.Channel != ExpoChannel.None) band0.Children.Add(ch);   // "hall" empty reads as a glitch
        var num = Kit.Margin<TextBlock>(Kit.Text(e.HeaderNo, c.TextPrimary, c.Sp(20),
            FontWeights.ExtraBold), 8, 0, 0, 0);
        DockPanel.SetDock(num, Dock.Left);
        band0.Children.Add(num);
        // LastChildFill is off, so the group icon sits against the right edge instead of
        // stretching.
        var icon = Kit.Text($"{GroupIcon(e.Group)} {GroupLabel(e.Group)}", c.TextMuted, c.Sp(12));
        DockPanel.SetDock(icon, Dock.Right);
        band0.Children.Add(icon);
        append(band0);

        // Band 1 — the customer line. Hall → waiting + table; pickup → guest name.
        append(e.Group switch
        {
            ExpoGroup.Courier => CourierBlock(c, e, nowMs, tickers),
            ExpoGroup.Pickup => WaitingLine(c, "🙋", e.CustomerName ?? KdsStrings.OrderTypePickup, "expo-guest"),
            _ => WaitingLine(c, "🍽", string.Join("  ·  ", new[]
                {
                    e.TableName ?? KdsStrings.NoTable,
                    e.WaiterName is { } wn ? $"👤 {wn}" : null,
                }.Where(x => x != null)), "expo-hall"),
        });

        // A null result from HandoffChips adds nothing, so no empty gap appears.
        var chips = Kit.HandoffChips(c, e.HandoffExtras, e.OrderId, true);
        if (chips != null)
            append(chips);

        // Band 1a — guest allergy.
        string locale = GarvoraLanguage.Current;
        // The view decides whether the guest band shows and which codes and note it carries. An
        // empty collection is passed as the third argument.
        AllergyView allergy = KdsGuestAllergy.View(
            e.GuestAllergy, ap.DishAllergensMode, []);
        if (allergy.Band)
        {
            // Only the label and the code names are upper-cased, because the note is appended
            // after ToUpper. The note follows " · " when codes exist and ": " when there are none.
            string bandText = ("⚠ " + KdsStrings.InfoAllergyBand + (allergy.BandCodes.Count > 0
                ? ": " + KdsGuestAllergy.Names(allergy.BandCodes.ToArray(), locale) : ""))
                .ToUpper(CultureInfo.CurrentCulture)
                + (allergy.BandNote is { } note ? (allergy.BandCodes.Count > 0 ? " · " : ": ")
                    + KdsStrings.InfoAllergyNoteQuoted(note) : "");
            append(Kit.Box(Kit.Text(bandText, Colors.White, c.Sp(14),
                    FontWeights.ExtraBold, wrap: true), c.Late, 8,
                padding: new Thickness(10, 6, 10, 6)).TestId("expo-guest-allergy-" + e.OrderId));
        }

        // Band 1b — composition (wraps, capped + click to expand).
        if (e.Composition.Count > 0)
        {
            // A positive ExtraItems count adds a localized suffix after two spaces, and zero adds
            // nothing.
            string txt = string.Join(", ", e.Composition)
                + (e.ExtraItems > 0 ? "  " + KdsStrings.ItemsMore(e.ExtraItems) : "");
            var tb = Kit.Text(txt, c.TextMuted, c.Sp(13), wrap: true).TestId("expo-items");
            // The cap scales with the text size: if Sp(13) were 13, the cap would be 36.4, with an
            // ellipsis where the text is cut.
            double collapsed = c.Sp(13) * 2.8;
            tb.MaxHeight = collapsed;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.Cursor = Cursors.Hand;
            tb.MouseLeftButtonUp += (_, ev) =>
            {
                // Each click toggles between the cap and no cap. Marking the event handled stops
                // the click from bubbling to the block's ancestors.
                tb.MaxHeight = double.IsPositiveInfinity(tb.MaxHeight) ? collapsed : double.PositiveInfinity;
                ev.Handled = true;
            };
            append(tb);
        }

        // Band 1c — per-item allergy hits.
        foreach (var m in e.AllergyMatches)
        {
            // One badge per matched item, with the allergen names in upper case followed by the
            // item text as written.
            var hit = Kit.Box(Kit.Text(("⚠ " + KdsStrings.InfoAllergyContains + ": "
                + KdsGuestAllergy.Names(m.Codes.ToArray(), locale)).ToUpper(CultureInfo.CurrentCulture)
                + " · " + m.Text, Colors.White, c.Sp(12), FontWeights.ExtraBold, wrap: true),
                c.Late, 4, padding: new Thickness(6, 2, 6, 2))
                .TestId("expo-allergy-match-" + e.OrderId + "-" + m.ItemId);
            // Left alignment keeps the badge only as wide as its text. It also gets a 4 top gap
            // instead of 8.
            hit.HorizontalAlignment = HorizontalAlignment.Left;
            append(hit, 4);
        }

        // Band 2 — wait time since the order was ready.
        var band2 = new DockPanel { LastChildFill = false };
        // Uses the same threshold colors as the border, is bold only at warn or late, and shows
        // "—" without a ready time.
        var ageText = Kit.Text(age is { } ageMs ? $"{KdsStrings.ReadyAgo} {KitchenLogic.FormatDuration(ageMs)}" : "—",
            late ? c.Late : warn ? c.Warn : c.TextFaint, c.Sp(12),
            (late || warn) ? FontWeights.Bold : FontWeights.Normal).TestId("expo-age");
        DockPanel.SetDock(ageText, Dock.Right);
        band2.Children.Add(ageText);
        // Pickup already shows the name in band 1, so only hall and courier cards repeat it here,
        // and blank names are skipped.
        if (e.Group != ExpoGroup.Pickup && !string.IsNullOrWhiteSpace(e.CustomerName))
        {
            var tb = Kit.Text($"{KdsStrings.CustomerLabel}: {e.CustomerName}", c.TextFaint,
                c.Sp(12), italic: true);
            // The width cap stops a long name from crowding the age label docked on the right.
            tb.MaxWidth = 200;
            DockPanel.SetDock(tb, Dock.Left);
            band2.Children.Add(tb);
        }
        append(band2);

        // Footer — the hand-off control plus the return control.
        var footer = new Grid();
        // Column 0 sizes to the return button. Column 1 takes the rest, so without that button the
        // hand-off spans the whole row.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The return button appears only when the detail is loaded. Its click passes
        // onReturnConfirmed to confirm instead of running it directly.
        if (e.DetailLoaded)
        {
            var back = Action(c, "↩", c.SurfaceAlt, c.TextPrimary, "expo-return-" + e.OrderId, () =>
                confirm(KdsStrings.ReturnConfirm(e.HeaderNo), KdsStrings.ReturnConfirmHint,
                    KdsStrings.ReturnToKitchen, c.Warn, "expo-return-confirm", onReturnConfirmed));
            back.Width = 64; back.Margin = new Thickness(0, 0, 8, 0);
            // The ↩ glyph has no spoken name, so the button gets the return-to-kitchen text as its
            // automation name.
            AutomationA11y(back, KdsStrings.ReturnToKitchen);
            footer.Children.Add(back);
        }
        // The hand-off click goes straight to onHandOff with no confirmation.
        var action = Action(c, HandOffLabel(e.Handoff), c.Accent, Colors.White, "expo-handoff-" + e.OrderId, onHandOff);
        Grid.SetColumn(action, 1);
        footer.Children.Add(action);
        append(footer);

        // Selection replaces the computed border with a Sky ring of width 3.
        var card = Kit.Box(col, surface, TicketCardView.RadiusOf(ap.CardRadius),
            border: selected ? c.Sky : border, borderWidth: selected ? 3 : borderW,
            padding: new Thickness(12)).TestId("expo-card-" + e.OrderId);
        // ageTicker is added only if a list was supplied. It is added after card exists because it
        // writes card's border.
        tickers?.Add(ageTicker);
        return card;

        // Re-evaluates the wait label and the border on every tick.
        void ageTicker(long now)
        {
            // Repeats the build-time age math with the tick's time. flashing and selected keep the
            // values given to Card, while e's fields are read on each call.
            long? ageI = e.ReadyAtMs is { } rr ? Math.Max(now - rr, 0) : null;
            bool lateI = ageI is { } aI && aI >= lateMs, warnI = !lateI && ageI is { } bI && bI >= warnMs;
            ageText.Text = ageI is { } v ? $"{KdsStrings.ReadyAgo} {KitchenLogic.FormatDuration(v)}" : "—";
            ageText.Foreground = Kit.Brush(lateI ? c.Late : warnI ? c.Warn : c.TextFaint);
            ageText.FontWeight = (lateI || warnI) ? FontWeights.Bold : FontWeights.Normal;
            if (selected) return;   // selected keeps its sky ring
            // Only the border color and width are refreshed here; the arrival tint of the fill
            // stays as it was built.
            card.BorderBrush = Kit.Brush(e.SomeoneArrived ? c.Fresh : lateI ? c.Late : warnI ? c.Warn : flashing ? c.Accent : c.Border);
            card.BorderThickness = new Thickness(e.SomeoneArrived || lateI || warnI || flashing ? 2 : 1);
        }
    }

    static void AutomationA11y(Button b, string name) => b.A11yName(name);

    /// <summary>Courier contact + ETA. Live ETA ticks; the rest is static. An
    /// arrived courier tints the block green.</summary>
    static FrameworkElement CourierBlock(KdsPalette c, ExpoEntry e, long nowMs, List<Action<long>>? tickers)
    {
        var b = new DockPanel { LastChildFill = false };
        // A missing name shows the pending text, faint and normal weight; a known name is primary
        // and medium weight. Both are italic.
        var name = Kit.Text(e.CourierName ?? KdsStrings.CourierPending,
            e.CourierName != null ? c.TextPrimary : c.TextFaint, c.Sp(14),
            e.CourierName != null ? FontWeights.Medium : FontWeights.Normal, italic: true);
        DockPanel.SetDock(name, Dock.Left);
        b.Children.Add(name);
        // The phone number is plain text docked right, with no click action.
        if (e.CourierPhone is { } ph)
        {
            var call = Kit.Text("📞 " + ph, c.Sky, c.Sp(12));
            DockPanel.SetDock(call, Dock.Right);
            b.Children.Add(call);
        }
        FrameworkElement eta;
        // Four states: arrived, ETA ahead, ETA reached or passed, and no ETA. For example, an ETA
        // of 190000 at nowMs 100000 shows FormatDuration(90000), and equal times already count as
        // overdue.
        if (e.CourierArrived) eta = Kit.Text("✅ " + KdsStrings.CourierHere, c.Fresh, c.Sp(13), FontWeights.Bold).TestId("expo-courier-here");
        else if (e.CourierEtaMs is { } et && et - nowMs > 0) eta = Kit.Text($"{KdsStrings.CourierLabel}: {KdsStrings.EtaArrivesIn} {KitchenLogic.FormatDuration(et - nowMs)}",
            c.TextMuted, c.Sp(12));
        else if (e.CourierEtaMs != null) eta = Kit.Text(KdsStrings.CourierLabel + ": " + KdsStrings.EtaOverdue, c.Warn, c.Sp(12));
        else eta = Kit.Text(KdsStrings.EtaUnknown, c.TextFaint, c.Sp(12));
        eta.Margin = new Thickness(0, 2, 0, 0);
        // The ticker only switches between countdown and overdue. The arrived line appears only
        // when the block is rebuilt.
        if (!e.CourierArrived && e.CourierEtaMs is { } etaAt && eta is TextBlock etaText)
            tickers?.Add(now =>
            {
                long left = etaAt - now;
                etaText.Text = left > 0 ? $"{KdsStrings.CourierLabel}: {KdsStrings.EtaArrivesIn} {KitchenLogic.FormatDuration(left)}"
                    : KdsStrings.CourierLabel + ": " + KdsStrings.EtaOverdue;
                etaText.Foreground = Kit.Brush(left > 0 ? c.TextMuted : c.Warn);
            });
        var box = Kit.Column(b, eta);
        // Arrival tints the block 22% toward Fresh; otherwise it uses SurfaceAlt like WaitingLine.
        return Kit.Box(box, e.CourierArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.22) : c.SurfaceAlt,
            8, null, 1, new Thickness(10, 8, 10, 8)).TestId("expo-courier");
    }

    /// <summary>One-line sub-block: icon + text. Reads as "the thing under the
    /// big number". Hall shows "table · waiter"; pickup shows just the name.</summary>
    static FrameworkElement WaitingLine(KdsPalette c, string icon, string text, string testId)
    {
        // The text wraps, so a long table and waiter line grows downward instead of being clipped.
        var row = Kit.Row(
            Kit.Text(icon, c.TextPrimary, c.Sp(14)),
            Kit.Gap(8), Kit.Text(text, c.TextPrimary, c.Sp(14), wrap: true));
        return Kit.Box(row, c.SurfaceAlt, 8, null, 1, new Thickness(10, 8, 10, 8)).TestId(testId);
    }

    /// <summary>The card for an order a courier brings back to the kitchen.</summary>
    public static FrameworkElement ReturnCard(KdsPalette c, ExpoReturnEntry entry,
        ExpoReceiveState? state, bool selfReceive,
        Action onReceive, Action onRecheck, Action onDismiss, ConfirmFn confirm)
    {
        // Busy means a receive is in flight, either sending or waiting. While busy, the dismiss
        // and receive buttons are hidden.
        bool busy = state is { Phase: ExpoReceivePhase.Sending or ExpoReceivePhase.Waiting };
        var col = new StackPanel();

        var head = new DockPanel();
        var num = Kit.Text(entry.HeaderNo, c.TextPrimary, c.Sp(20), FontWeights.ExtraBold);
        DockPanel.SetDock(num, Dock.Left);
        head.Children.Add(num);
        // As the last child with fill on, this line takes the width left of the number and wraps
        // there. HolderSub stands in when there is no courier name.
        head.Children.Add(Kit.Margin<TextBlock>(
            Kit.Text("↩ " + KdsStrings.LifecycleReturningWith(entry.CourierName ?? entry.HolderSub),
                c.TextPrimary, c.Sp(14), wrap: true), 8, 0, 0, 0));
        col.Children.Add(head);

        // This card does not use append, so each added line sets its own 8 top margin.
        if (entry.Cancelled) col.Children.Add(Kit.Margin<TextBlock>(
            Kit.Text(KdsStrings.LifecycleCancelledReturn, c.Late, c.Sp(13),
                FontWeights.Bold, wrap: true).TestId("expo-return-cancelled-" + entry.OrderId), 0, 8, 0, 0));
        if (entry.Reason is { } reason) col.Children.Add(Kit.Margin<TextBlock>(
            Kit.Text(KdsStrings.LifecycleReasonLabel + ": " + Lifecycle.Reason(reason),
                c.TextMuted, c.Sp(12), wrap: true), 0, 8, 0, 0));
        if (state is { } st)
        {
            // Waiting shows the same text as sending. A read error shares the unconfirmed test
            // id. Any other phase shows the rejection text for st.Code.
            var (text, testId) = st.Phase switch
            {
                ExpoReceivePhase.Sending or ExpoReceivePhase.Waiting =>
                    (KdsStrings.LifecycleStatePending, "expo-return-state-" + entry.OrderId),
                ExpoReceivePhase.Unconfirmed =>
                    (KdsStrings.LifecycleStateUnconfirmed, "expo-return-unconfirmed-" + entry.OrderId),
                ExpoReceivePhase.Unknown =>
                    (KdsStrings.LifecycleReadError, "expo-return-unconfirmed-" + entry.OrderId),
                _ => (Lifecycle.Reject(st.Code), "expo-return-error-" + entry.OrderId),
            };
            // The status line is muted while busy and shown in Late for any other phase.
            col.Children.Add(Kit.Margin<TextBlock>(
                Kit.Text(text, busy ? c.TextMuted : c.Late, c.Sp(13),
                    wrap: true).TestId(testId), 0, 8, 0, 0));
        }

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Recheck appears only for Unconfirmed or Unknown, and a null state matches neither.
        if (state?.Phase is ExpoReceivePhase.Unconfirmed or ExpoReceivePhase.Unknown)
            row.Children.Add(Kit.Margin<Button>(Action(c, KdsStrings.LifecycleRecheck, c.SurfaceAlt, c.TextPrimary,
                "expo-return-recheck-" + entry.OrderId, onRecheck), 0, 0, 8, 0));
        // Dismiss needs an existing state that is not in flight, so a card with no receive attempt
        // shows no ✕.
        if (state != null && !busy)
        {
            // ✕ is glyph-only; screen readers get the Cancel name.
            var dis = Kit.Margin<Button>(Action(c, "✕", c.SurfaceAlt, c.TextPrimary,
                "expo-return-dismiss-" + entry.OrderId, onDismiss), 0, 0, 8, 0);
            dis.Width = 64;
            dis.A11yName(KdsStrings.Cancel);
            row.Children.Add(dis);
        }
        // Self receive shows a note in place of the button. Otherwise the button appears when
        // nothing is in flight and no recheck is pending, meaning there is no state or the state
        // is a rejection.
        if (selfReceive)
            row.Children.Add(Kit.Text(KdsStrings.LifecycleSelfReceive, c.TextMuted, c.Sp(12),
                wrap: true).TestId("expo-self-receive-" + entry.OrderId));
        else if (!busy && state?.Phase is not (ExpoReceivePhase.Unconfirmed or ExpoReceivePhase.Unknown))
        {
            // Uses the same courier fallback as the header, in a message whose wording differs for
            // cancelled orders.
            string courier = entry.CourierName ?? entry.HolderSub;
            row.Children.Add(Action(c, "📦 " + KdsStrings.LifecycleBtnReceiveReturn, c.Accent, Colors.White,
                "expo-receive-return-" + entry.OrderId,
                () => confirm(KdsStrings.LifecycleReceiveTitle,
                    entry.Cancelled ? KdsStrings.LifecycleReceiveMessageCancelled(entry.HeaderNo, courier)
                        : KdsStrings.LifecycleReceiveMessage(entry.HeaderNo, courier),
                    KdsStrings.LifecycleBtnReceiveReturn, c.Accent, "expo-receive-confirm", onReceive)));
        }
        col.Children.Add(row);

        // The fill is 10% toward Warn, and the 2-wide border is Late when cancelled and Warn
        // otherwise. The width is fixed at 340.
        var tile = Kit.Box(col, KdsPalette.Lerp(c.Surface, c.Warn, 0.1), 12,
            entry.Cancelled ? c.Late : c.Warn, 2, new Thickness(12))
            .TestId("expo-return-card-" + entry.OrderId);
        tile.Width = 340;
        return tile;
    }
}
