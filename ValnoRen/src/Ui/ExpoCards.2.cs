/*
 * Builds the WPF element trees for the expo hand-out board: one card for each ready ticket and one
 * for each order coming back. Small switch helpers turn channel, group and hand-off values into
 * localized labels, emoji and palette colors. Card and ReturnCard stack these pieces with Kit
 * primitives inside a bordered box. Each call builds fresh elements from the entry, the current
 * time and the settings, and button clicks go to caller-supplied callbacks, with returning and
 * receiving routed through the confirm function first. Each card and most of its parts carry a
 * test id, many including the order id.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// The Hand-Out board's cards: a ticket always arrives with its customer, table, items, channel and how old
/// it is — and every action is a labelled, tappable button, never a gesture.
/// </summary>
public static class ExpoCards
{
    /// <summary>
    /// Own, and any channel value not listed, falls through to the ChannelOwn label.
    /// </summary>
    public static string ChannelLabel(ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => KdsStrings.ChannelGlovo,
        ExpoChannel.Wolt => KdsStrings.ChannelWolt,
        ExpoChannel.YandexEda => KdsStrings.ChannelYandexeda,
        ExpoChannel.OwnCourier => KdsStrings.ChannelOwnCourier,
        _ => KdsStrings.ChannelOwn,
    };

    /// <summary>
    /// Only Own gets the globe; every other channel, including OwnCourier, gets the scooter.
    /// </summary>
    public static string ChannelEmoji(ExpoChannel ch) => ch == ExpoChannel.Own ? "🌐" : "🛵";

    /// <summary>
    /// The default arm covers dine-in and any group value not listed.
    /// </summary>
    public static string GroupLabel(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => KdsStrings.OrderTypePickup,
        ExpoGroup.Delivery => KdsStrings.OrderTypeDelivery,
        _ => KdsStrings.OrderTypeDineIn,
    };

    public static string GroupIcon(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => "🛍",
        ExpoGroup.Delivery => "🛵",
        _ => "🍽",
    };

    /// <summary>
    /// Chosen from the entry's Handoff, not its Group; anything other than Delivery or Pickup reads
    /// as the hall label.
    /// </summary>
    public static string HandOffLabel(ExpoHandoff h) => h switch
    {
        ExpoHandoff.Delivery => KdsStrings.HandOffDelivery,
        ExpoHandoff.Pickup => KdsStrings.HandOffPickup,
        _ => KdsStrings.HandOffHall,
    };

    /// <summary>
    /// Chip text color, also used at 18% alpha for the chip background; Own and unlisted channels
    /// get Violet.
    /// </summary>
    private static Color ChannelColor(KdsPalette c, ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => c.Warn,
        ExpoChannel.Wolt => c.Sky,
        ExpoChannel.YandexEda => c.Red,
        ExpoChannel.OwnCourier => c.Fresh,
        _ => c.Violet,
    };

    /// <summary>One expo ticket: who it is for, where it is going, how old it is, its content, its own actions.</summary>
    public static FrameworkElement Card(KdsPalette c, ExpoEntry e, long nowMs, KdsSettings settings,
        KdsAppearance ap, bool flashing, bool selected, System.Action onHandOff, System.Action onReturnConfirmed, ConfirmFn confirm)
    {
        // Thresholds come in minutes and are scaled to milliseconds to compare with the age, e.g.
        // 5 min becomes 300000 ms.
        long warnMs = KitchenLogic.EffectiveWarnMin(settings, ap) * 60_000L;
        long lateMs = KitchenLogic.EffectiveLateMin(settings, ap) * 60_000L;
        // Age counts from ReadyAtMs and is clamped at zero when the ready time is later than
        // nowMs; with no ready time it stays null, so the card is neither warn nor late and the
        // age shows a dash.
        long? age = e.ReadyAtMs is { } r ? System.Math.Max(nowMs - r, 0) : null;
        bool late = age is { } a1 && a1 >= lateMs;
        // Late wins over warn: with warn at 5 and late at 10 minutes, a 7-minute age is warn only
        // and a 12-minute age is late only.
        bool warn = !late && age is { } a2 && a2 >= warnMs;

        // Border priority is arrival, then late, then warn, then flashing; the same conditions
        // make the border 2 wide instead of 1.
        Color border = e.SomeoneArrived ? c.Fresh : late ? c.Late : warn ? c.Warn : flashing ? c.Accent : c.Border;
        bool outlined = e.SomeoneArrived || late || warn || flashing;
        Color surface = e.SomeoneArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.14) : c.Surface;

        var col = new StackPanel();
        // With LastChildFill off, the group label stays docked right instead of stretching over
        // the middle.
        var header = new DockPanel { LastChildFill = false };
        Color channelColor = ChannelColor(c, e.Channel);
        var chip = Kit.Box(
            Kit.Text(ChannelEmoji(e.Channel) + " " + ChannelLabel(e.Channel), channelColor, c.Sp(11), FontWeights.Bold),
            KdsPalette.Alpha(channelColor, 0.18), 12, padding: new Thickness(8, 3, 8, 3)).TestId("expo-channel");
        DockPanel.SetDock(chip, Dock.Left);
        header.Children.Add(chip);
        var headerNo = Kit.Margin(Kit.Text(e.HeaderNo, c.TextPrimary, c.Sp(20), FontWeights.ExtraBold), left: 8);
        DockPanel.SetDock(headerNo, Dock.Left);
        header.Children.Add(headerNo);
        var group = Kit.Text(GroupIcon(e.Group) + " " + GroupLabel(e.Group), c.TextMuted, c.Sp(12));
        DockPanel.SetDock(group, Dock.Right);
        header.Children.Add(group);
        Lj(header);

        // Delivery shows the courier block; pickup shows the customer name or the pickup label;
        // dine-in joins the table (or NoTable) and the waiter, and the Where drops the waiter part
        // when it is null.
        Lj(e.Group == ExpoGroup.Delivery
            ? CourierBlock(c, e, nowMs)
            : WaitingLine(c, e.Group == ExpoGroup.Pickup ? "🙋" : "🍽",
                e.Group == ExpoGroup.Pickup
                    ? (e.CustomerName ?? KdsStrings.OrderTypePickup)
                    : string.Join("  ·  ", new[] { e.TableName ?? KdsStrings.NoTable, e.WaiterName is { } w ? "👤 " + w : null }
                        .Where(x => x != null)),
                e.Group == ExpoGroup.Pickup ? "expo-guest" : "expo-hall"));

        // Added only when HandoffChips returns an element.
        if (Kit.HandoffChips(c, e.HandoffExtras, e.OrderId, true) is { } extra) Lj(extra);

        if (e.Composition.Count > 0)
        {
            // ExtraItems adds a "more" suffix only when it is positive.
            var items = Kit.Text(string.Join(", ", e.Composition) + (e.ExtraItems > 0 ? "  " + KdsStrings.ItemsMore(e.ExtraItems) : ""),
                c.TextMuted, c.Sp(13), wrap: true).TestId("expo-items");
            // Caps the text at about two lines at 13sp (2.8 × line size) and ends it with an
            // ellipsis.
            items.MaxHeight = c.Sp(13) * 2.8;
            items.TextTrimming = TextTrimming.CharacterEllipsis;
            Lj(items);
        }

        var ageRow = new DockPanel { LastChildFill = false };
        // The age text reuses the late and warn state for color and weight.
        var ageText = Kit.Text(age is { } shown ? KdsStrings.ReadyAgo + " " + KitchenLogic.FormatDuration(shown) : "—",
            late ? c.Late : warn ? c.Warn : c.TextFaint, c.Sp(12), (late || warn) ? FontWeights.Bold : FontWeights.Normal)
            .TestId("expo-age");
        DockPanel.SetDock(ageText, Dock.Right);
        ageRow.Children.Add(ageText);
        // Pickup already shows the customer in the waiting line, so the name is repeated here only
        // for other groups.
        if (e.Group != ExpoGroup.Pickup && !string.IsNullOrWhiteSpace(e.CustomerName))
        {
            var customer = Kit.Text(KdsStrings.CustomerLabel + ": " + e.CustomerName, c.TextFaint, c.Sp(12), null, false, true);
            customer.MaxWidth = 200;
            DockPanel.SetDock(customer, Dock.Left);
            ageRow.Children.Add(customer);
        }
        Lj(ageRow);

        // Column 0 holds the optional return button at auto width and the hand-off button fills
        // the star column; without the return button, column 0 has zero width.
        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The return button exists only once the detail is loaded; its click opens a confirmation
        // and hands onReturnConfirmed to confirm instead of calling it directly.
        if (e.DetailLoaded)
        {
            var back = Action(c, "↩", c.SurfaceAlt, c.TextPrimary, "expo-return-" + e.OrderId,
                () => confirm(KdsStrings.ReturnConfirm(e.HeaderNo), KdsStrings.ReturnConfirmHint,
                    KdsStrings.ReturnToKitchen, c.Warn, "expo-return-confirm", onReturnConfirmed));
            back.Width = 64; back.Margin = new Thickness(0, 0, 8, 0);
            AutomationA11y(back, KdsStrings.ReturnToKitchen);
            actions.Children.Add(back);
        }
        var handOff = Action(c, HandOffLabel(e.Handoff), c.Accent, Colors.White, "expo-handoff-" + e.OrderId, onHandOff);
        Grid.SetColumn(handOff, 1);
        actions.Children.Add(handOff);
        Lj(actions);

        // Selection overrides both the border color (Sky) and the width (3).
        return Kit.Box(col, surface, TicketCardView.RadiusOf(ap.CardRadius), selected ? c.Sky : border,
            selected ? 3 : outlined ? 2 : 1, new Thickness(12)).TestId("expo-card-" + e.OrderId);

        // Sets a top gap on each element after the first, keeping its other margins but replacing
        // any top margin it had; elements that are not FrameworkElement are added without a gap.
        void Lj(UIElement el, double top = 8)
        {
            if (col.Children.Count > 0 && el is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, top, fe.Margin.Right, fe.Margin.Bottom);
            col.Children.Add(el);
        }
    }

    private static void AutomationA11y(Button b, string name) => b.A11yName(name);

    /// <summary>
    /// Shared action button: bold 15sp label on a flat rounded background.
    /// </summary>
    private static Button Action(KdsPalette c, string label, Color bg, Color fg, string testId, System.Action onClick)
        => Kit.Flat(Kit.Text(label, fg, c.Sp(15), FontWeights.Bold), bg, radius: 10, testId: testId, onClick: onClick,
            padding: new Thickness(12, 4, 12, 4));

    /// The courier gets their own block: who they are, their phone number when there is one, and when they arrive.
    private static FrameworkElement CourierBlock(KdsPalette c, ExpoEntry e, long nowMs)
    {
        var nameRow = new DockPanel { LastChildFill = false };
        // Without a courier name, a fainter, normal-weight pending label stands in.
        var name = Kit.Text(e.CourierName ?? KdsStrings.CourierPending,
            e.CourierName != null ? c.TextPrimary : c.TextFaint, c.Sp(14), e.CourierName != null ? FontWeights.Medium : FontWeights.Normal, false, true);
        DockPanel.SetDock(name, Dock.Left);
        nameRow.Children.Add(name);
        if (e.CourierPhone is { } phone)
        {
            var call = Kit.Text("📞 " + phone, c.Sky, c.Sp(12));
            DockPanel.SetDock(call, Dock.Right);
            nameRow.Children.Add(call);
        }

        FrameworkElement eta;
        // Priority: arrived, then a future ETA as time remaining (e.g. 90000 ms left is formatted
        // from 90000), then an ETA at or before now as overdue, then no ETA as unknown.
        if (e.CourierArrived)
            eta = Kit.Text("✅ " + KdsStrings.CourierHere, c.Fresh, c.Sp(13), FontWeights.Bold).TestId("expo-courier-here");
        else if (e.CourierEtaMs is { } etaMs && etaMs - nowMs > 0)
            eta = Kit.Text($"{KdsStrings.CourierLabel}: {KdsStrings.EtaArrivesIn} {KitchenLogic.FormatDuration(etaMs - nowMs)}", c.TextMuted, c.Sp(12));
        else if (e.CourierEtaMs is { })
            eta = Kit.Text(KdsStrings.CourierLabel + ": " + KdsStrings.EtaOverdue, c.Warn, c.Sp(12));
        else
            eta = Kit.Text(KdsStrings.EtaUnknown, c.TextFaint, c.Sp(12));
        eta.Margin = new Thickness(0, 2, 0, 0);

        // The background is tinted more strongly (0.22) toward Fresh once the courier is here.
        return Kit.Box(Kit.Column(nameRow, eta),
            e.CourierArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.22) : c.SurfaceAlt, 8,
            padding: new Thickness(10, 8, 10, 8)).TestId("expo-courier");
    }

    private static FrameworkElement WaitingLine(KdsPalette c, string icon, string text, string testId)
        => Kit.Box(Kit.Row(Kit.Text(icon, c.TextPrimary, c.Sp(14)), Kit.Gap(8), Kit.Text(text, c.TextPrimary, c.Sp(14), wrap: true)),
            c.SurfaceAlt, 8, padding: new Thickness(10, 8, 10, 8)).TestId(testId);

    /// A returned order's card: who is bringing it back, why, the state of its receipt and its actions.
    public static FrameworkElement ReturnCard(KdsPalette c, ExpoReturnEntry entry, ExpoReceiveState? state,
        bool selfReceive, System.Action onReceive, System.Action onRecheck, System.Action onDismiss, ConfirmFn confirm)
    {
        // While checking or receiving, the state text is muted, and the dismiss and receive
        // buttons are hidden.
        bool pending = state is { Phase: ExpoReceivePhase.Checking or ExpoReceivePhase.Receiving };
        var col = new StackPanel();
        var header = new DockPanel();
        var num = Kit.Text(entry.HeaderNo, c.TextPrimary, c.Sp(20), FontWeights.ExtraBold);
        DockPanel.SetDock(num, Dock.Left);
        header.Children.Add(num);
        // Falls back to HolderSub when the return has no courier name; the receive confirmation
        // uses the same fallback.
        header.Children.Add(Kit.Margin(Kit.Text(
            "↩ " + KdsStrings.LifecycleReturningWith(entry.CourierName ?? entry.HolderSub), c.TextPrimary, c.Sp(14), wrap: true), left: 8));
        col.Children.Add(header);
        if (entry.Cancelled)
            col.Children.Add(Kit.Margin(Kit.Text(KdsStrings.LifecycleCancelledReturn, c.Late, c.Sp(13), FontWeights.Bold, wrap: true)
                .TestId("expo-return-cancelled-" + entry.OrderId), top: 8));
        if (entry.Reason is { } reason)
            col.Children.Add(Kit.Margin(Kit.Text(KdsStrings.LifecycleReasonLabel + ": " + ValnoRen.Logic.Lifecycle.Reason(reason),
                c.TextMuted, c.Sp(12), wrap: true), top: 8));

        if (state is { } s)
        {
            // ReadFailed shares the unconfirmed test id; any other phase shows the rejection text
            // for the state's Code.
            var (text, testId) = s.Phase switch
            {
                ExpoReceivePhase.Checking or ExpoReceivePhase.Receiving =>
                    (KdsStrings.LifecycleStatePending, "expo-return-state-" + entry.OrderId),
                ExpoReceivePhase.ReceivedUnconfirmed =>
                    (KdsStrings.LifecycleStateUnconfirmed, "expo-return-unconfirmed-" + entry.OrderId),
                ExpoReceivePhase.ReadFailed =>
                    (KdsStrings.LifecycleReadError, "expo-return-unconfirmed-" + entry.OrderId),
                _ => (ValnoRen.Logic.Lifecycle.Reject(s.Code), "expo-return-error-" + entry.OrderId),
            };
            col.Children.Add(Kit.Margin(Kit.Text(text, pending ? c.TextMuted : c.Late, c.Sp(13), wrap: true).TestId(testId), top: 8));
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Recheck is offered only after an unconfirmed receipt or a failed read.
        if (state is { Phase: ExpoReceivePhase.ReceivedUnconfirmed or ExpoReceivePhase.ReadFailed })
            actions.Children.Add(Kit.Margin(Action(c, KdsStrings.LifecycleRecheck, c.SurfaceAlt, c.TextPrimary,
                "expo-return-recheck-" + entry.OrderId, onRecheck), right: 8));
        // Dismiss needs a settled state: none while pending and none when no state exists.
        if (state is { } && !pending)
        {
            var dismiss = Kit.Margin(Action(c, "✕", c.SurfaceAlt, c.TextPrimary,
                "expo-return-dismiss-" + entry.OrderId, onDismiss), right: 8);
            dismiss.Width = 64;
            dismiss.A11yName(KdsStrings.Cancel);
            actions.Children.Add(dismiss);
        }
        // Self-receive replaces the receive button with a note. Otherwise the button appears only
        // with no state or in a rejection phase, never while pending or awaiting a recheck.
        if (selfReceive)
            actions.Children.Add(Kit.Text(KdsStrings.LifecycleSelfReceive, c.TextMuted, c.Sp(12), wrap: true)
                .TestId("expo-self-receive-" + entry.OrderId));
        else if (!pending && state?.Phase is not (ExpoReceivePhase.ReceivedUnconfirmed or ExpoReceivePhase.ReadFailed))
        {
            string courier = entry.CourierName ?? entry.HolderSub;
            actions.Children.Add(Action(c, "📦 " + KdsStrings.LifecycleBtnReceiveReturn, c.Accent, Colors.White,
                "expo-receive-return-" + entry.OrderId,
                () => confirm(KdsStrings.LifecycleReceiveTitle,
                    entry.Cancelled ? KdsStrings.LifecycleReceiveMessageCancelled(entry.HeaderNo, courier)
                                    : KdsStrings.LifecycleReceiveMessage(entry.HeaderNo, courier),
                    KdsStrings.LifecycleBtnReceiveReturn, c.Accent, "expo-receive-confirm", onReceive)));
        }
        col.Children.Add(actions);

        // A fixed 340-wide card tinted toward Warn, with a Late border when the order was
        // cancelled.
        var card = Kit.Box(col, KdsPalette.Lerp(c.Surface, c.Warn, 0.1), 12, entry.Cancelled ? c.Late : c.Warn, 2, new Thickness(12))
            .TestId("expo-return-card-" + entry.OrderId);
        card.Width = 340;
        return card;
    }
}
