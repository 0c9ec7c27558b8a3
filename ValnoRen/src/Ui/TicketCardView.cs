/*
 * Renders one kitchen ticket as a WPF card and keeps it current. Bind rebuilds the whole visual
 * tree from a Ticket and the appearance settings. It builds the header with its hotkey badge,
 * chips and badges, then the allergy band, flags, kitchen messages, course groups of item rows,
 * the note and the action row. While building, it keeps references to the few elements that change
 * later. Tick, driven by a shared clock, rewrites the elapsed timer and the deadline countdown,
 * then calls ApplyUrgency, which recolours the card, header and header texts only when the urgency
 * level changes or a repaint is forced. Taps, menu choices, fire and bump requests and
 * right-clicks go to the ITicketHost, while course folding toggles local state and rebinds. Tick
 * and ApplyUrgency do nothing until Bind has set a ticket and built the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Garvora.Core.Orders;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace ValnoRen.Ui;

public sealed partial class TicketCardView : UiaBorder
{
    /// <summary>
    /// Minimum touch size for the course fire button and the ticket menu button, and the MinHeight
    /// of each ticket menu item.
    /// </summary>
    private const double ActionMin = 44;
    /// <summary>
    /// Height passed to the start-all and bump buttons in the action row.
    /// </summary>
    internal const double TicketActionHeight = 52;

    /// <summary>
    /// Reads the last applied level, so it is false before the first Bind and only changes when
    /// ApplyUrgency runs, from Bind, Tick or a selection change.
    /// </summary>
    public bool IsLate => _level == Urgency.Late;
    /// <summary>
    /// Receives every user action from the card and supplies the action set, the kitchen-message
    /// permissions and the pending state that Bind reads.
    /// </summary>
    private readonly ITicketHost _host;
    /// <summary>
    /// Header text blocks whose Foreground ApplyUrgency overwrites on each repaint. Bind clears the
    /// list and refills it, and ContextChip and MenuButton append to it, so only elements of the
    /// current tree are recoloured.
    /// </summary>
    private readonly List<TextBlock> _headerTexts = [];
    // Course folds the user opened, kept across rebinds of the same order;
    // cleared when a different order is bound
    private readonly HashSet<int> _expandedCourses = [];
    /// <summary>
    /// Defaults used before the first Bind. Bind replaces all three, and the fold toggle reuses the
    /// stored values when it rebinds.
    /// </summary>
    private KdsSettings _settings = new();
    private KdsAppearance _ap = KdsAppearance.Default;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    private Ticket? _ticket;
    /// <summary>
    /// Flashing and unconfirmed are stored so a course-fold rebind can pass them back unchanged.
    /// Selection is not touched by Bind, so it survives rebinds.
    /// </summary>
    private bool _flashing, _unconfirmed, _selected;
    /// <summary>
    /// Null until the first Bind. ApplyUrgency returns early while it is null.
    /// </summary>
    private Border? _header;
    /// <summary>
    /// Null when the header model has no Timer slot, and Tick then skips the elapsed text.
    /// </summary>
    private TextBlock? _timer;
    private TextBlock? _headerNo;
    /// <summary>
    /// Kept apart from the badge elements so a number set before Bind is shown once Bind creates
    /// the badge and calls ApplyHotkey.
    /// </summary>
    private int _hotkeyNo;
    private Border? _hotkeyBox;
    private TextBlock? _hotkeyText;

    /// <summary>
    /// The constructor only stores the host and sets rendering flags. Nothing is shown until Bind
    /// supplies a ticket.
    /// </summary>
    public TicketCardView(ITicketHost host)
    {
        _host = host;
        SnapsToDevicePixels = true;
        // The card itself does not take keyboard focus.
        Focusable = false;
    }

    public Ticket? Ticket => _ticket;

    /// <summary>Light-mode keyboard hotkey 1..9 (0 / >9 hides the badge).</summary>
    public int HotkeyNo
    {
        get => _hotkeyNo;
        set
        {
            // An unchanged number is ignored, so repeated assignments do not touch the badge.
            if (_hotkeyNo == value) return;
            _hotkeyNo = value;
            // This is a no-op until Bind has built the badge elements.
            ApplyHotkey();
        }
    }

    /// <summary>Pure slot→number gate: idle grid cells show 1..9 only once
    /// light-keys are active.</summary>
    public static int HotkeyNoFor(int index, bool keyboardSeen) =>
        keyboardSeen && index >= 0 && index <= 8 ? index + 1 : 0;

    /// <summary>
    /// Only 1 through 9 are shown. Any other value, such as 0 or 10, empties the text and collapses
    /// the box, so the header keeps no empty gap. The invariant culture keeps the digit form fixed.
    /// </summary>
    private void ApplyHotkey()
    {
        if (_hotkeyBox is null || _hotkeyText is null) return;
        _hotkeyText.Text = _hotkeyNo is >= 1 and <= 9 ? _hotkeyNo.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        _hotkeyBox.Visibility = _hotkeyNo is >= 1 and <= 9 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Selection changes the border to Sky with thickness 3, which does not depend on the urgency
    /// level.
    /// </summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            // Forced because the level is usually unchanged, and ApplyUrgency would otherwise
            // return before repainting the border.
            ApplyUrgency(force: true);
        }
    }

    /// <summary>Bind a ticket + theme. <paramref name="nowMs"/> seeds the
    /// initial urgency; call <see cref="Tick"/> on the shared clock after.</summary>
    public void Bind(Ticket ticket, KdsSettings settings, KdsAppearance ap, KdsPalette palette,
                     bool flashing, bool unconfirmed, long nowMs)
    {
        // Opened folds survive only when the same order is rebound. On the first Bind _ticket is
        // null, the ids differ and the already-empty set is cleared.
        if (_ticket?.OrderId != ticket.OrderId) _expandedCourses.Clear();
        _ticket = ticket;
        _settings = settings;
        _ap = ap;
        _c = palette;
        _flashing = flashing;
        _unconfirmed = unconfirmed;
        // Emptied before the new tree is built, so ApplyUrgency never recolours text blocks from
        // the discarded tree.
        _headerTexts.Clear();
        this.TestId("kds-ticket-" + ticket.OrderId);
        CornerRadius = new(RadiusOf(ap.CardRadius));
        // Clips child content to the card's bounds.
        ClipToBounds = true;
        var c = palette;
        // Queued items that are not held. A non-zero count adds the start-all button next to the
        // bump button.
        var actionable = ticket.Items.Count(i => i.State == KitchenState.Queued && !i.Held);
        // Items counted as cooking now. This count gates the whole action row and feeds the
        // item-count header badge.
        var cookingNow = ticket.Items.Count(KitchenLogic.IsCookingNow);
        // When hiding is in effect, Ready and Done lines get no row. The counts above are still
        // taken over all items.
        var lines = KitchenLogic.EffectiveHideDone(settings, ap)
            ? ticket.Items.Where(i => i.State is not (KitchenState.Ready or KitchenState.Done)).ToList()
            : [.. ticket.Items];
        // Header padding comes from density: 10 by 6 when compact, else 12 by 8.
        var (headPadX, headPadY) = HeaderPad(ap.Density);
        var stack = new StackPanel();
        // A ticket held for a future release is drawn at 0.55 opacity. The same check later adds
        // the hold-until pill to the header.
        if (KitchenTiming.IsHeldFuture(ticket, nowMs)) stack.Opacity = 0.55;

        // Header on the shared header model.
        var locale = GarvoraLanguage.Current;
        // True when the host exposes ticket actions. It is passed into the header model and also
        // gates the menu button below.
        var onAction = _host.Actions is not null;
        var model = KdsHeaderView.Of(HeaderTicket(ticket, nowMs), ap, onAction);
        // Reset so Tick stops updating the countdown unless this header shows it again.
        _eta = null; // bound out; recreated below when the header shows it
        // Tint for the order type from the appearance map, stored as a packed ARGB value and
        // unpacked by Argb. It is null when the type has no entry, and then neither the stripe nor
        // a tinted chip is drawn.
        Color? orderTint = ap.OrderTypeColors.TryGetValue(ticket.OrderType, out var tintRgb)
            ? Argb(tintRgb) : null;
        var line1 = new DockPanel { LastChildFill = true }.TestId("kds-ticket-line1-" + ticket.OrderId);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // The menu needs both the model slot and an action set on the host.
        if (model.Right.Contains(KdsHeaderRight.Menu) && onAction)
            right.Children.Add(MenuButton(ticket));
        // The countdown needs both the Eta slot and a deadline. The deadline is stored for Tick,
        // which fills the text.
        if (model.Right.Contains(KdsHeaderRight.Eta) && ticket.DeadlineMs is { } deadline)
        {
            _etaDeadline = deadline;
            _eta = Kit.Text("", Colors.White, c.Sp(12), FontWeights.Bold);
            _etaBox = Kit.Box(_eta, Color.FromArgb(0x47, 0, 0, 0), 4, padding: new(6, 1, 6, 1))
                .TestId("kds-eta-" + ticket.OrderId);
            _etaBox.Margin = new(6, 0, 0, 0);
            _etaBox.VerticalAlignment = VerticalAlignment.Center;
            right.Children.Add(_etaBox);
        }
        if (model.Right.Contains(KdsHeaderRight.Timer))
        {
            // Starts empty and is filled by Tick at the end of Bind. Consolas is monospaced, so
            // digits keep a steady width as the time changes.
            _timer = Kit.Text("", c.TextPrimary, c.Sp(15), FontWeights.Bold).TestId("kds-timer-" + ticket.OrderId);
            _timer.FontFamily = new FontFamily("Consolas");
            _timer.Margin = new(8, 0, 0, 0);
            _headerTexts.Add(_timer);
            right.Children.Add(_timer);
        }
        else _timer = null;
        // The right panel is added first and docked right, so with LastChildFill the left wrap
        // panel takes the remaining width.
        DockPanel.SetDock(right, Dock.Right);
        line1.Children.Add(right);
        var left = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        _headerNo = Kit.Text(PrimaryText(model.Primary), c.TextPrimary, c.Sp(18), FontWeights.ExtraBold, wrap: true)
            .TestId("kds-ticket-id-" + ticket.OrderId);
        _headerTexts.Add(_headerNo);
        // Created empty. ApplyHotkey fills it from the current number once the box exists.
        _hotkeyText = Kit.Text("", c.TextPrimary, c.Sp(12), FontWeights.Bold);
        _headerTexts.Add(_hotkeyText);
        _hotkeyBox = Kit.Box(_hotkeyText, Color.FromArgb(0x4D, 0, 0, 0), 4, padding: new(6, 1, 6, 1))
            .TestId("kds-ticket-hotkey-" + ticket.OrderId);
        _hotkeyBox.Margin = new(0, 0, 8, 0);
        _hotkeyBox.VerticalAlignment = VerticalAlignment.Center;
        ApplyHotkey();
        left.Children.Add(_hotkeyBox);
        left.Children.Add(_headerNo);
        // The secondary slot is either the ticket number text or an order-type chip, never both.
        if (model.Secondary is { Kind: KdsHeaderSecondaryKind.Number } ticketNo)
        {
            var noText = Kit.Text(ticketNo.Text ?? "", c.TextPrimary, c.Sp(12), FontWeights.SemiBold)
                .TestId("kds-ticket-no-" + ticket.OrderId);
            noText.Opacity = 0.8;
            noText.VerticalAlignment = VerticalAlignment.Center;
            noText.Margin = new(8, 0, 0, 0);
            _headerTexts.Add(noText);
            left.Children.Add(noText);
        }
        else if (model.Secondary is { Kind: KdsHeaderSecondaryKind.OrderType } orderType)
        {
            // A missing order type falls back to "dine-in" for the icon and the label, and the
            // ticket's own OrderTypeName wins over the localised label.
            var icon = OrderTypeIcon(orderType.OrderType ?? "dine-in");
            var orderTypeText = Kit.Text(icon + " " + (ticket.OrderTypeName ?? OrderTypeLabel(orderType.OrderType ?? "dine-in")),
                c.TextPrimary, c.Sp(12), FontWeights.SemiBold);
            _headerTexts.Add(orderTypeText);
            // The chip background is the order tint at alpha 0x73 when one exists, otherwise
            // translucent black.
            var orderTypeChip = Kit.Box(orderTypeText,
                    orderTint is { } ot ? Color.FromArgb(0x73, ot.R, ot.G, ot.B) : Color.FromArgb(0x33, 0, 0, 0),
                    4, padding: new(6, 1, 6, 1))
                .TestId("kds-order-type-chip-" + ticket.OrderId);
            // Marks the text with the tint test id only when the chip is tinted.
            if (orderTint is not null) orderTypeText.TestId("kds-order-type-tint");
            orderTypeChip.Margin = new(8, 0, 0, 0);
            orderTypeChip.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(orderTypeChip);
        }
        foreach (var badge in model.Badges)
        {
            // A badge that yields no element is skipped, such as Reprint without a timestamp or an
            // unhandled id.
            if (HeaderBadge(badge, ticket, nowMs, cookingNow) is not { } chip) continue;
            chip.Margin = new(6, 0, 0, 0);
            chip.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(chip);
        }
        // Shows the clock time the held ticket reaches the kitchen. It requires both the
        // future-hold check and a release time.
        if (KitchenTiming.IsHeldFuture(ticket, nowMs) && ticket.HoldReleaseMs is { } holdUntil)
        {
            var holdText = Kit.Text("🕒 " + KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(holdUntil)),
                HoldBadgeText, c.Sp(11), FontWeights.Bold);
            var holdPill = Kit.Box(holdText, HoldBadgeBg, 4, padding: new(6, 2, 6, 2))
                .TestId("kds-hold-until-" + ticket.OrderId);
            holdPill.Margin = new(6, 0, 0, 0);
            left.Children.Add(holdPill);
        }
        line1.Children.Add(left);
        var headInner = new StackPanel();
        headInner.Children.Add(line1);
        // The second header line exists only when the model asks for it. Segments whose chip
        // builder returns null are skipped.
        if (model.Line2)
        {
            var lineContext = new WrapPanel().TestId("kds-ticket-context-" + ticket.OrderId);
            lineContext.Margin = new(0, 4, 0, 0);
            foreach (var item in model.Context)
            {
                if (ContextChip(item, ticket, locale) is not { } ctx) continue;
                ctx.Margin = new(0, 0, 6, 2);
                lineContext.Children.Add(ctx);
            }
            headInner.Children.Add(lineContext);
        }
        // Kept in _header because ApplyUrgency repaints its background.
        _header = new Border { Child = headInner, Padding = new(headPadX, headPadY, headPadX, headPadY) };
        // A 4 px stripe in the order tint sits above the header only when a tint was found.
        if (orderTint is { } tint)
            stack.Children.Add(new Border { Height = 4, Background = Kit.Brush(tint) }
                .TestId("kds-order-type-stripe"));
        stack.Children.Add(_header);

        // Guest allergy band with the flagged allergens and the guest's note.
        var ga = KdsGuestAllergy.View(ticket.GuestAllergy, ap.DishAllergensMode);
        // The band shows only when the allergy view asks for it, painted in the Late colour across
        // the full width.
        if (ga.Band)
        {
            // The text is assembled from optional parts. With codes and a note it reads "⚠ LABEL:
            // NAMES · note". With only a note it reads "⚠ LABEL: note". With neither it is just "⚠
            // LABEL". The label and names are uppercased in the current culture, but the note is
            // not.
            var head = "⚠ " + KdsStrings.InfoAllergyBand.ToUpper(System.Globalization.CultureInfo.CurrentCulture)
                + (ga.BandCodes.Count > 0
                    ? ": " + KdsGuestAllergy.Names(ga.BandCodes, locale).ToUpper(System.Globalization.CultureInfo.CurrentCulture)
                    : "")
                + (ga.BandNote is { } note0
                    ? (ga.BandCodes.Count > 0 ? " · " : ": ") + KdsStrings.InfoAllergyNoteQuoted(note0)
                    : "");
            stack.Children.Add(Kit.Box(Kit.Text(head, Colors.White, c.Sp(14), FontWeights.ExtraBold, true),
                c.Late, 0, padding: new(headPadX, 6, headPadX, 6))
                .TestId("kds-guest-allergy-" + ticket.OrderId));
        }

        // Customer order flags: the staff note and the no-alcohol notice.
        if (ticket.StaffNote is not null || ticket.NoAlcohol)
        {
            // This panel is created only when a staff note or the no-alcohol flag is present.
            var flags = new StackPanel { Margin = new(headPadX, 4, headPadX, 4) }
                .TestId("kds-customer-flags-" + ticket.OrderId);
            if (ticket.StaffNote is not null)
                flags.Children.Add(Kit.Box(
                    Kit.Text("📌 " + KdsStrings.InfoStaffNote + ": " + ticket.StaffNote,
                        c.TextPrimary, c.Sp(13), FontWeights.SemiBold, wrap: true),
                    KdsPalette.Alpha(c.Warn, 0.22), 4, padding: new(8, 4, 8, 4))
                    .TestId("kds-staff-note-" + ticket.OrderId));
            if (ticket.NoAlcohol)
            {
                var noAlc = Kit.Box(
                    Kit.Text("🚫🍷 " + KdsStrings.InfoNoAlcohol, Colors.White, c.Sp(13),
                        FontWeights.Bold, wrap: true),
                    c.Late, 4, padding: new(8, 4, 8, 4))
                    .TestId("kds-no-alcohol-" + ticket.OrderId);
                // The top margin separates the notice from a staff note above it, and only applies
                // when one exists.
                if (ticket.StaffNote is not null) noAlc.Margin = new(0, 4, 0, 0);
                flags.Children.Add(noAlc);
            }
            stack.Children.Add(flags);
        }

        // Kitchen messages, marked read on tap when the host allows it.
        if (KitchenMsgPanel.Build(ticket.OrderId, ticket.KitchenMsgs, c,
            _host.CanReadKitchenMsgs ? m => _host.KitchenMsgRead(ticket, m) : null,
            _host.KitchenMsgPending, headPadX) is { } msgs)
            stack.Children.Add(msgs);

        // A full-width warning strip marks a ticket that is not yet confirmed.
        if (unconfirmed)
            stack.Children.Add(Kit.Box(
                Kit.Text("⏳ " + KdsStrings.NotConfirmed, Colors.Black, c.Sp(12), FontWeights.SemiBold, italic: true),
                c.Warn, 0, padding: new(headPadX, 4, headPadX, 4))
                .TestId("kds-ticket-unconfirmed-" + ticket.OrderId));

        // While loading, a placeholder replaces the item rows. The action row is also suppressed
        // by its own Loading check.
        if (ticket.Loading)
        {
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.Loading, c.TextFaint, c.Sp(13)), 12, 12, 12, 12));
        }
        else
        {
            // Groups the visible lines by course. The groups use the held flag, the state, the
            // held-courses view mode and the set of courses the user has expanded, which is why
            // fold toggles change the output.
            foreach (var group in KdsCourses.Groups(
                lines,
                i => i.Course,
                i => i.Held,
                i => i.State,
                ap.HeldCoursesView,
                _expandedCourses))
            {
                // Held groups get a header row before their items. That row can be folded only
                // when the view mode is Collapsed.
                if (group.Held)
                    stack.Children.Add(CourseFoldRow(ticket, group.Course, group.Count,
                        group.Collapsed, ap.HeldCoursesView == KdsHeldCoursesView.Collapsed));
                foreach (var item in group.Items)
                    stack.Children.Add(ItemRow(ticket, item));
            }
        }

        // Kitchen note for the whole ticket.
        if (ap.ShowNotes && !string.IsNullOrWhiteSpace(ticket.Notes))
        {
            // Built from two runs so the label is bold while the note text keeps its normal
            // weight.
            var box = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = c.Sp(12),
                Foreground = Kit.Brush(c.NoteText),
            };
            box.Inlines.Add(new Run(KdsStrings.NoteLabel + ": ") { FontWeight = FontWeights.Bold });
            box.Inlines.Add(new Run(ticket.Notes));
            stack.Children.Add(Kit.Box(box, c.NoteBg, 0, padding: new(12, 8, 12, 8)));
        }

        // Action row: start-all while items wait, bump once something cooks.
        if (ap.ShowActions && !ticket.Loading && cookingNow > 0)
        {
            // With actionable items the columns are [1*][8 px][2*], with start-all in column 0 and
            // bump in column 2. Bump then gets two thirds of the width after the 8 px gap. With
            // nothing actionable there is one column and bump fills it.
            var row = new Grid { Margin = new(8) };
            if (actionable > 0)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(8) });
            }
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(2, GridUnitType.Star) });
            if (actionable > 0)
            {
                // Uses a fixed font size of 15 rather than the palette's scaled size, the same as
                // the bump label.
                var startAll = Kit.Flat(Kit.Text(KdsStrings.StartAll, Colors.Black, 15, FontWeights.Bold), c.Warn, null, 10,
                    "kds-start-" + ticket.OrderId, () => _host.StartAll(ticket), null, Kit.MinTouch, TicketActionHeight);
                row.Children.Add(startAll);
            }
            // A pinned ticket keeps the button but shows it in the border colour with a pin
            // prefix. RequestBump then routes the tap to the pinned-bump explanation.
            var bump = Kit.Flat(
                Kit.Text(ticket.Pinned ? "📌 " + KdsStrings.BumpTicket : KdsStrings.BumpTicket,
                    Colors.White, 15, FontWeights.Bold),
                ticket.Pinned ? c.Border : c.Accent, null, 10,
                "kds-bump-" + ticket.OrderId, RequestBump, null, Kit.MinTouch, TicketActionHeight);
            Grid.SetColumn(bump, actionable > 0 ? 2 : 0);
            row.Children.Add(bump);
            stack.Children.Add(row);
        }

        // Replacing Child drops the previous tree, including the elements the old references
        // pointed to.
        Child = stack;
        // Together with force this ensures a full repaint. The Tick that follows finds the level
        // unchanged and only updates the timer and countdown texts.
        _level = null;
        ApplyUrgency(force: true, nowMs: nowMs);
        Tick(nowMs);
    }

    /// <summary>The ticket as the shared header model reads it; the QR name rides in TableName.</summary>
    private static KdsHeaderTicket HeaderTicket(Ticket ticket, long nowMs) => new()
    {
        OrderType = ticket.OrderType,
        HeaderNo = ticket.HeaderNo,
        TableLabel = ticket.TableLabel,
        QrCodeName = ticket.TableName,
        TabName = ticket.TabName,
        Source = ticket.Source,
        CreatedVia = ticket.CreatedVia,
        Channel = ticket.Channel,
        HasDeadline = ticket.DeadlineMs is not null,
        GuestAllergy = ticket.GuestAllergy,
        Priority = ticket.Priority,
        Rush = ticket.Rush,
        Pinned = ticket.Pinned,
        Reprint = KitchenTiming.IsKitchenReprintFresh(ticket.ReprintAtMs, nowMs),
        AddOnLive = ticket.Items.Any(i => i.AddOn && KitchenLogic.IsCookingNow(i)),
        PendingCount = ticket.Items.Count(KitchenLogic.IsCookingNow),
        Cutlery = ticket.Handoff.Cutlery,
        PickupShelf = ticket.Handoff.PickupShelf,
        Curbside = ticket.Handoff.Curbside is not null,
        VirtualBrand = ticket.VirtualBrand is not null,
        WaiterName = ticket.WaiterName,
    };

    /// <summary>Header primary label: `name · tab`.</summary>
    private static string PrimaryText(KdsHeaderPrimary p)
    {
        // Maps the primary kind to a label. Table gives the table word and label, Qr gives the QR
        // code name, Tab gives null, and any other kind uses the model text.
        var label = p.Kind switch
        {
            KdsHeaderPrimaryKind.Table => KdsStrings.InfoTableWord + " " + p.TableLabel,
            KdsHeaderPrimaryKind.Qr => p.QrCodeName,
            KdsHeaderPrimaryKind.Tab => null,
            _ => p.Text,
        };
        // With no label only the tab name remains, or an empty string when both are missing. For
        // example, a table "12" with tab "Bar" gives "Table 12 · Bar" when the table word is
        // "Table".
        if (label is null) return p.TabName ?? "";
        return p.TabName is null ? label : label + " · " + p.TabName;
    }

    /// <summary>Header badge widget per id.</summary>
    private FrameworkElement? HeaderBadge(KdsHeaderBadge b, Ticket ticket, long nowMs, int pendingCount)
    {
        // Builds one pill per badge id, sharing the padding. Cases that need data may return null.
        var c = _c;
        var pad = new Thickness(6, 2, 6, 2);
        switch (b)
        {
            // An icon-only badge, so the tooltip and the automation name carry its meaning.
            case KdsHeaderBadge.GuestAllergy:
                var alert = Kit.Box(Kit.Text("⚠", Colors.White, c.Sp(13), FontWeights.ExtraBold), c.Late, 4, padding: pad)
                    .TestId("kds-guest-allergy-badge-" + ticket.OrderId);
                alert.ToolTip = KdsStrings.InfoAllergyBadge;
                AutomationProperties.SetName(alert, KdsStrings.InfoAllergyBadge);
                return alert;
            case KdsHeaderBadge.Priority:
                // Shows the raw ticket priority after "P", not the normalised value the menu label
                // uses.
                return Kit.Box(Kit.Text("P" + ticket.Priority, c.Late, c.Sp(11), FontWeights.ExtraBold), Colors.White, 4, padding: pad)
                    .TestId("kds-priority-" + ticket.OrderId);
            case KdsHeaderBadge.Rush:
                return Kit.Box(Kit.Text("🔥 " + KdsStrings.RushBadge, Colors.White, c.Sp(11), FontWeights.ExtraBold), c.Late, 4, padding: pad)
                    .TestId("kds-rush-" + ticket.OrderId);
            case KdsHeaderBadge.Pinned:
                var pin = Kit.Box(Kit.Text("📌", Colors.White, c.Sp(12), FontWeights.Bold), Color.FromArgb(0x47, 0, 0, 0), 4, padding: pad)
                    .TestId("kds-pinned-badge-" + ticket.OrderId);
                pin.ToolTip = KdsStrings.InfoPinned;
                AutomationProperties.SetName(pin, KdsStrings.InfoPinned);
                return pin;
            case KdsHeaderBadge.Reprint:
                // Returns null when the ticket has no reprint time, and Bind then skips the badge.
                return ticket.ReprintAtMs is { } reprintAt
                    ? Kit.Box(Kit.Text("🔁 " + KdsStrings.ReprintBadge(KitchenTiming.FormatKitchenClock(reprintAt)), Colors.White, c.Sp(11), FontWeights.ExtraBold), c.Violet, 4, padding: pad)
                        .TestId("kds-reprint-badge-" + ticket.OrderId)
                    : null;
            case KdsHeaderBadge.AddOn:
                return Kit.Box(Kit.Text(KdsStrings.AddOnBadge.ToUpper(System.Globalization.CultureInfo.CurrentCulture), c.Accent, c.Sp(10), FontWeights.ExtraBold),
                    Colors.White, 4, padding: pad)
                    .TestId("kds-addon-ticket-" + ticket.OrderId);
            case KdsHeaderBadge.ItemCount:
                // Shows the cooking-now count Bind passed in, in invariant digits.
                return Kit.Box(Kit.Text(pendingCount.ToString(System.Globalization.CultureInfo.InvariantCulture), Colors.White, c.Sp(10), FontWeights.Bold),
                    c.Accent, 10, padding: pad)
                    .TestId("kds-item-count-" + ticket.OrderId);
            default:
                return null;
        }
    }

    /// <summary>Line-2 chip per context segment.</summary>
    private FrameworkElement? ContextChip(KdsHeaderContext k, Ticket ticket, string locale)
    {
        // Text chips are added to _headerTexts so the urgency repaint recolours them with the rest
        // of the header. Handoff chips are built elsewhere and are not added.
        var c = _c;
        switch (k)
        {
            case KdsHeaderContext.Channel:
                // No chip for in-house orders
                if (ChannelLabel(KdsOrderChannel.Of(ticket)) is not { } ch) return null;
                // Reached only when ChannelLabel returns a label, which it does not for POS
                // orders.
                var channel = Kit.Text(ch, c.TextPrimary, c.Sp(11), FontWeights.Bold);
                _headerTexts.Add(channel);
                return Kit.Box(channel, Color.FromArgb(0x40, 0, 0, 0), 4, padding: new(6, 1, 6, 1))
                    .TestId("kds-channel-" + ticket.OrderId);
            case KdsHeaderContext.Waiter:
                // The width is capped at 200 so a long name cannot widen the second line.
                var waiter = Kit.Text("👤 " + ticket.WaiterName, c.TextPrimary, c.Sp(11), italic: true);
                waiter.Opacity = 0.85;
                waiter.MaxWidth = 200;
                _headerTexts.Add(waiter);
                return Kit.Box(waiter, Colors.Transparent, 0, padding: new(0, 1, 0, 1))
                    .TestId("kds-waiter-" + ticket.OrderId);
            case KdsHeaderContext.Cutlery:
            case KdsHeaderContext.Shelf:
            case KdsHeaderContext.Curbside:
                // The three handoff segments share one builder that picks the field from the
                // segment kind.
                return HandoffChip(c, ticket.Handoff, ticket.OrderId, k);
            case KdsHeaderContext.Brand:
                var brand = Kit.Text("🏷️ " + ticket.VirtualBrand, c.TextPrimary, c.Sp(11), FontWeights.Bold, italic: true);
                brand.MaxWidth = 200;
                _headerTexts.Add(brand);
                return Kit.Box(brand, KdsPalette.Alpha(c.Violet, 0.3), 4,
                    padding: new(6, 1, 6, 1)).TestId("kds-virtual-brand");
            default:
                return null;
        }
    }

    /// <summary>A single handoff chip (pickup shelf / curbside / cutlery)
    /// for the header's context line.</summary>
    private static FrameworkElement? HandoffChip(KdsPalette c, OrderHandoffExtras x, string orderId, KdsHeaderContext k)
    {
        // Copies only the field that matches k into a fresh extras value, so the chip for that
        // field comes first in the built panel. Any kind other than Shelf or Curbside is treated
        // as Cutlery.
        var only = k switch
        {
            KdsHeaderContext.Shelf => new OrderHandoffExtras(null, null, x.PickupShelf),
            KdsHeaderContext.Curbside => new OrderHandoffExtras(null, x.Curbside, null),
            _ => new OrderHandoffExtras(x.Cutlery, null, null),
        };
        // Lift the first chip out of its container and drop its margin
        // for the inline header row
        if (Kit.HandoffChips(c, only, orderId, false) is not Panel panel || panel.Children.Count == 0) return null;
        // Clearing the panel detaches the chip, because a WPF element can have only one parent.
        // Without this it could not be added to the header row.
        var chip = (FrameworkElement)panel.Children[0]!;
        panel.Children.Clear();
        chip.Margin = new(0);
        return chip;
    }

    /// <summary>
    /// Channel chip label: none for in-house orders, the kiosk / web / QR /
    /// phone label, else the uppercased <c>source:</c> code or the
    /// marketplace label.
    /// </summary>
    public static string? ChannelLabel(KdsOrderChannel ch) => ch.Class switch
    {
        KdsOrderChannelClass.Pos => null,
        KdsOrderChannelClass.Kiosk => KdsStrings.InfoChannelKiosk,
        KdsOrderChannelClass.Web => KdsStrings.InfoChannelWeb,
        KdsOrderChannelClass.Qr => KdsStrings.InfoChannelQr,
        KdsOrderChannelClass.Phone => KdsStrings.InfoChannelPhone,
        _ => ch.Label is { } label && label.StartsWith("source:", StringComparison.Ordinal)
            ? label["source:".Length..].ToUpperInvariant()
            : KdsStrings.InfoChannelMarketplace,
    };

    /// <summary>Held-course row: course label with its fire time, a fold
    /// toggle when foldable, and the fire button when actions are on.</summary>
    private UIElement CourseFoldRow(Ticket ticket, int course, int count, bool collapsed, bool foldable)
    {
        // The label uses the course number in invariant digits.
        var c = _c;
        var label = KdsStrings.InfoCourseWord + " " + course.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Appends the fire time only when FireAtFor finds one for this course.
        var fire = KitchenTiming.FireAtFor(ticket.FireAt, course) is { } at
            ? " · 🕒 " + KitchenTiming.FormatKitchenClock(at) : "";
        // Folded rows show the folded summary with the item count. Expanded foldable rows end with
        // "▴" so staff can see the row folds back.
        var text = collapsed
            ? "🔒 " + KdsStrings.InfoCourseFolded(label, count) + fire
            : "🔒 " + label + fire + (foldable ? " ▴" : "");
        var (rowPadX, _) = RowPad(_ap.Density);
        FrameworkElement row;
        if (foldable)
        {
            var fold = Kit.Flat(Kit.Text(text, c.Warn, c.Sp(13), FontWeights.Bold, wrap: true),
                Colors.Transparent, null, 0, $"kds-course-fold-{ticket.OrderId}-{course}", () =>
                {
                    // Toggles the course. Remove returns false when the course is absent, which
                    // then adds it. The full rebind keeps the set because the order id is
                    // unchanged.
                    if (!_expandedCourses.Remove(course)) _expandedCourses.Add(course);
                    Bind(ticket, _settings, _ap, _c, _flashing, _unconfirmed, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }, new(rowPadX, 6, rowPadX, 6), 0, Kit.MinTouch, text);
            fold.HorizontalContentAlignment = HorizontalAlignment.Left;
            row = fold;
        }
        else row = Kit.Margin(Kit.Text(text, c.TextMuted, c.Sp(11), FontWeights.Bold, wrap: true), rowPadX, 6, rowPadX, 6);
        // A faint warn-coloured background marks the whole held-course row.
        var card = new DockPanel { LastChildFill = true, Background = Kit.Brush(KdsPalette.Alpha(c.Warn, 0.12)) };
        if (_host.Actions is { } actions)
        {
            // A non-null block leaves the button tappable but dimmed to 0.45. Tapping it asks the
            // host to explain the block instead of firing the course.
            var block = KdsTicketActions.FireBlock(actions);
            var fireBtn = Kit.Flat(
                Kit.Text("🔥 " + KdsStrings.InfoCourseFire, Colors.Black, c.Sp(14), FontWeights.Bold),
                c.Warn, null, 6, $"kds-fire-{ticket.OrderId}-{course}",
                () =>
                {
                    if (block is { } b) _host.ExplainBlocked(b);
                    else _host.FireCourse(ticket, course);
                },
                new(12, 4, 12, 4), ActionMin, ActionMin);
            if (block is not null) fireBtn.Opacity = 0.45;
            fireBtn.Margin = new(0, 2, 6, 2);
            fireBtn.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(fireBtn, Dock.Right);
            card.Children.Add(fireBtn);
        }
        card.Children.Add(row);
        return card;
    }

    /// <summary>
    /// Rush and pin labels name the toggle that will happen from the current state. Priority adds
    /// the badge only when the normalised priority is above zero. Any other action gets the reprint
    /// label.
    /// </summary>
    public static string MenuLabel(KdsTicketAction action, Ticket ticket) => action switch
    {
        KdsTicketAction.Rush => "🔥 " + (ticket.Rush ? KdsStrings.InfoRushOff : KdsStrings.InfoRushOn),
        KdsTicketAction.Pin => "📌 " + (ticket.Pinned ? KdsStrings.InfoPinOff : KdsStrings.InfoPinOn),
        KdsTicketAction.Priority => "⇡ " + KdsStrings.InfoPriorityCycle
            + (LineFlags.NormalizeKitchenPriority(ticket.Priority) is var p and > 0 ? " · " + KdsStrings.InfoPriorityBadge(p) : ""),
        _ => "🖨 " + KdsStrings.InfoReprintRunner,
    };

    /// <summary>Automation id per ticket-menu action.</summary>
    private static MenuItem MenuItemTestId(MenuItem mi, KdsTicketAction a, string orderId) => a switch
    {
        KdsTicketAction.Rush => mi.TestId("kds-ticket-menu-rush-" + orderId),
        KdsTicketAction.Pin => mi.TestId("kds-ticket-menu-pin-" + orderId),
        KdsTicketAction.Priority => mi.TestId("kds-ticket-menu-priority-" + orderId),
        _ => mi.TestId("kds-ticket-menu-reprint-" + orderId),
    };

    /// <summary>Per-ticket ⋯ actions menu; blocked actions are dimmed and
    /// explain the block when chosen.</summary>
    private Button MenuButton(Ticket ticket)
    {
        // The dots text joins _headerTexts so it is recoloured with the header.
        var c = _c;
        var dots = Kit.Text("⋯", c.TextPrimary, c.Sp(20), FontWeights.Bold);
        _headerTexts.Add(dots);
        // Declared before assignment so the click lambda can capture it as the menu's placement
        // target. By the time a click runs, it holds the button.
        Button? btn = null;
        btn = Kit.Flat(dots, Color.FromArgb(0x40, 0, 0, 0), null, 6, "kds-ticket-menu-" + ticket.OrderId, () =>
        {
            // Actions are read again at click time, and nothing opens if the host no longer has
            // them.
            if (_host.Actions is not { } actions) return;
            var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom }
                .TestId("kds-ticket-menu-list-" + ticket.OrderId);
            // Block reasons are evaluated per action each time the menu opens, using the ticket's
            // location.
            foreach (var action in KdsTicketActions.All)
            {
                var block = KdsTicketActions.Block(action, actions, ticket.LocationId);
                var item = new MenuItem
                {
                    Header = MenuLabel(action, ticket),
                    MinHeight = ActionMin,
                    FontSize = 15,
                };
                var mi = MenuItemTestId(item, action, ticket.OrderId);
                if (block is not null) mi.Opacity = 0.45;
                // The handler uses the block computed when the menu was opened. It either explains
                // the block or runs the action.
                mi.Click += (_, _) =>
                {
                    if (block is { } b) _host.ExplainBlocked(b);
                    else _host.TicketAction(ticket, action);
                };
                menu.Items.Add(mi);
            }
            // A new menu is built and opened on every click, so labels reflect the ticket bound at
            // that moment.
            menu.IsOpen = true;
        }, new(8, 0, 8, 0), ActionMin, ActionMin, KdsStrings.InfoTicketMenu);
        btn.ToolTip = KdsStrings.InfoTicketMenu;
        btn.VerticalAlignment = VerticalAlignment.Center;
        return btn;
    }

    /// <summary>
    /// Bump the ticket once something is cooking. A pinned ticket can't be
    /// bumped and gets an explanation; the bump is confirmed first when
    /// the appearance asks for it.
    /// </summary>
    public void RequestBump()
    {
        // Does nothing before the first Bind.
        if (_ticket is not { } t) return;
        // Returns silently when nothing is cooking, matching the bump row only existing when the
        // count is above zero.
        if (t.Items.Count(KitchenLogic.IsCookingNow) == 0) return;
        // A pinned ticket is never bumped here, and the host explains why.
        if (t.Pinned) { _host.PinnedBumpBlocked(t); return; }
        // When confirmation is required, the bump runs only through the confirm callback.
        // Otherwise it runs at once.
        if (_ap.BumpRequiresConfirm)
            _host.Confirm(KdsStrings.BumpConfirm(t.HeaderNo), KdsStrings.BumpConfirmHint,
                KdsStrings.BumpTicket, _c.Accent, "kds-bump-confirm-" + t.OrderId, () => _host.Bump(t));
        else _host.Bump(t);
    }

    /// <summary>
    /// Refresh the elapsed timer, the deadline countdown and the urgency
    /// tint from the shared clock.
    /// </summary>
    public void Tick(long nowMs)
    {
        // Does nothing before the first Bind.
        if (_ticket is not { } ticket) return;
        // Elapsed time counts from the ticket's age anchor in the configured timer format.
        if (_timer is not null)
            _timer.Text = KitchenLogic.FormatElapsedKdsMs(nowMs, ticket.AgeAnchorMs, _ap.TimerFormat, KdsStrings.MinutesSuffix);
        if (_eta is not null && _etaBox is not null)
        {
            // A negative remainder means overdue. For example, deadline 1,000,000 and now
            // 1,060,000 give -60,000, so the text gets the "⏰ +" prefix and the box turns Late.
            var remainingMs = _etaDeadline - nowMs;
            _eta.Text = (remainingMs <= 0 ? "⏰ +" : "⏳ ") + KdsGuestAllergy.FormatEta(remainingMs, KdsStrings.MinutesSuffix);
            // Red once overdue, else the neutral dark box
            _etaBox.Background = Kit.Brush(remainingMs <= 0 ? _c.Late : Color.FromArgb(0x47, 0, 0, 0));
        }
        // Not forced, so the card is repainted only when the level actually changes.
        ApplyUrgency(nowMs: nowMs);
    }

    // Last applied urgency level; null until the first paint.
    private Urgency? _level;

    /// <summary>
    /// Repaints the card background and border, the header background, the header text colour and
    /// the late pulse.
    /// </summary>
    private void ApplyUrgency(bool force = false, long? nowMs = null)
    {
        if (_ticket is not { } t || _header is null) return;
        var c = _c;
        // Without an explicit time, such as a call from Selected, the current UTC clock is used.
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Warn and late thresholds come from settings combined with the appearance.
        var level = KitchenLogic.TicketUrgency(now, t, KitchenLogic.EffectiveWarnMin(_settings, _ap), KitchenLogic.EffectiveLateMin(_settings, _ap));
        // An unchanged level skips the repaint unless a caller forces it.
        if (!force && level == _level) return;
        _level = level;
        var uc = level == Urgency.Late ? c.Late : level == Urgency.Warn ? c.Warn : c.Fresh;
        // In Card mode the surface is blended 12% toward the urgency colour. Other modes keep the
        // plain surface.
        var tint = _ap.UrgencyTint == KdsUrgencyTint.Card ? KdsPalette.Lerp(c.Surface, uc, 0.12) : c.Surface;
        // Border precedence is selected, then flashing, then rush, then the urgency colour in
        // Border mode, then the default border. Thickness is 3 for selected or rush, 2 for
        // flashing or Border mode, else 1. For example, an unselected flashing rush ticket gets
        // the Accent border at thickness 3.
        var border = _selected ? c.Sky : _flashing ? c.Accent : t.Rush ? c.Late
            : _ap.UrgencyTint == KdsUrgencyTint.Border ? uc : c.Border;
        var thickness = _selected || t.Rush ? 3 : _flashing || _ap.UrgencyTint == KdsUrgencyTint.Border ? 2 : 1;
        Background = Kit.Brush(tint);
        BorderBrush = Kit.Brush(border);
        BorderThickness = new(thickness);
        // Header mode paints the header in the full urgency colour with white text. Other modes
        // blend the card tint 22% toward it and keep the primary text colour.
        var header = _ap.UrgencyTint == KdsUrgencyTint.Header ? uc : KdsPalette.Lerp(tint, uc, 0.22);
        var onHeader = _ap.UrgencyTint == KdsUrgencyTint.Header ? Colors.White : c.TextPrimary;
        _header.Background = Kit.Brush(header);
        foreach (var tb in _headerTexts) tb.Foreground = Kit.Brush(onHeader);
        var pulse = level == Urgency.Late && _ap.PulseLate;
        var target = _ap.UrgencyTint == KdsUrgencyTint.Header ? (UIElement)_header : this;
        // Both possible targets have their opacity animation removed first. Changing the tint mode
        // or leaving Late then leaves no pulse running on the old target.
        _header.BeginAnimation(OpacityProperty, null);
        BeginAnimation(OpacityProperty, null);
        // The pulse fades from 1 to 0.45 over 900 ms and back, forever, so each cycle takes 1.8 s.
        // It runs only when the system allows client-area animation.
        if (pulse && SystemParameters.ClientAreaAnimation)
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(900))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            });
    }

    // Header deadline countdown badge: ⏳ before the deadline, ⏰ + after it.
    private long _etaDeadline;
    /// <summary>
    /// Both are set only when the header shows the countdown. Tick updates the countdown only when
    /// both are non-null.
    /// </summary>
    private TextBlock? _eta;
    private Border? _etaBox;

    /// <summary>
    /// Builds one item row, with badges, allergy info, modifiers and note stacked beside an
    /// optional colour stripe, quantity badge and state word.
    /// </summary>
    private UIElement ItemRow(Ticket ticket, TicketItem item)
    {
        var c = _c;
        var ap = _ap;
        // Only unheld Queued, Preparing or Ready lines become tappable buttons. Done, Cancelled
        // and held lines are plain boxes.
        var actionable = !item.Held && item.State is KitchenState.Queued or KitchenState.Preparing or KitchenState.Ready;
        // Strike-through for cancelled lines and, when enabled, done lines
        var strikeDone = item.State == KitchenState.Cancelled
                         || (ap.StrikeCompleted && item.State is KitchenState.Ready or KitchenState.Done);
        // Opacity is decided in order: Done 0.4, then held pending 0.45, then Ready or Cancelled
        // 0.6, else fully opaque.
        var opacity = item.State == KitchenState.Done ? 0.4
            : KitchenLogic.IsHeldPending(item) ? 0.45
            : item.State is KitchenState.Ready or KitchenState.Cancelled ? 0.6 : 1;
        // Background and foreground for the quantity badge. Queued and any other state fall back
        // to the alternate surface.
        var (stateBg, stateFg) = item.State switch
        {
            KitchenState.Preparing => (c.Warn, Colors.Black),
            KitchenState.Ready or KitchenState.Done => (c.Fresh, Colors.White),
            KitchenState.Cancelled => (KdsPalette.Alpha(c.Late, 0.35), c.Late),
            _ => (c.SurfaceAlt, c.TextPrimary),
        };
        var (rowPadX, rowPadY) = RowPad(ap.Density);
        // When the quantity badge is on, the quantity shows in the badge. Otherwise it is prefixed
        // to the name.
        var qty = LineFlags.FormatLineQtySuffixed(item.Quantity, item.SoldByWeight);
        var stack = new StackPanel();
        var name = Kit.Text(ap.ShowQuantityBadge
                ? item.Name
                : qty + " " + item.Name,
            item.State == KitchenState.Cancelled ? c.Late : c.TextPrimary, c.Sp(15), FontWeights.Medium, wrap: true);
        if (strikeDone) name.TextDecorations = TextDecorations.Strikethrough;
        stack.Children.Add(name);
        // The add-on marker stays until the line is Done or Cancelled.
        if (item.AddOn && item.State is not (KitchenState.Done or KitchenState.Cancelled))
        {
            var addOn = Kit.Box(Kit.Text("➕ " + KdsStrings.AddOnBadge, Colors.Black, c.Sp(11), FontWeights.Bold), c.Warn, 4,
                padding: new(6, 1, 6, 1)).TestId("kds-addon-" + ticket.OrderId + "-" + item.Key);
            addOn.HorizontalAlignment = HorizontalAlignment.Left;
            addOn.Margin = new(0, 2, 0, 0);
            stack.Children.Add(addOn);
        }
        // Prep-ahead badge, hidden once Served/Cancelled.
        if (item.PrepAhead && item.State is not (KitchenState.Done or KitchenState.Cancelled))
        {
            // Uses a fixed colour rather than a palette entry.
            var prepAhead = Kit.Box(Kit.Text("⏩ " + KdsStrings.PrepAhead, Colors.White, c.Sp(11), FontWeights.Bold),
                Color.FromRgb(0x7C, 0x3A, 0xED), 4, padding: new(6, 1, 6, 1)).TestId("kds-item-prep-" + ticket.OrderId + "-" + item.Key);
            prepAhead.HorizontalAlignment = HorizontalAlignment.Left;
            prepAhead.Margin = new(0, 2, 0, 0);
            stack.Children.Add(prepAhead);
        }
        // Held sub-line: which course holds the line and when it fires;
        // the row itself stays dimmed.
        if (KitchenLogic.IsHeldPending(item))
            stack.Children.Add(Kit.Text("⏸ " + KdsStrings.HeldCourse(item.Course)
                        + (KitchenTiming.FireAtFor(ticket.FireAt, item.Course) is { } fireAt
                            ? " · 🕒 " + KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(fireAt)) : ""),
                    c.Warn, c.Sp(12), FontWeights.SemiBold)
                .TestId("kds-item-held-" + ticket.OrderId + "-" + item.Key));
        // The combo label appears only when enabled and the line belongs to a combo.
        if (ap.ShowComboLabel && item.ComboOf is { } combo)
            stack.Children.Add(Kit.Text("🍱 " + combo, c.Violet, c.Sp(11)));
        var locale = GarvoraLanguage.Current;
        // Compares the line's allergen codes with the guest's allergies under the current mode.
        // Matches produce the red warning box.
        var allergy = KdsGuestAllergy.LineView(item.State, item.AllergenCodes, ticket.GuestAllergy, ap.DishAllergensMode);
        if (allergy.Match.Count > 0)
        {
            var match = Kit.Box(Kit.Text(
                    ("⚠ " + KdsStrings.InfoAllergyContains + ": "
                     + KdsGuestAllergy.Names(allergy.Match, locale)).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                    Colors.White, c.Sp(13), FontWeights.ExtraBold, wrap: true),
                c.Late, 6, padding: new(8, 2, 8, 2))
                .TestId("kds-allergy-match-" + ticket.OrderId + "-" + item.Key);
            match.HorizontalAlignment = HorizontalAlignment.Left;
            match.Margin = new(0, 3, 0, 0);
            stack.Children.Add(match);
        }
        // A neutral plate lists the dish's own allergens in a muted box.
        if (allergy.DishPlate == DishPlate.Neutral)
        {
            var dish = Kit.Box(Kit.Text(
                    KdsGuestAllergy.Names(allergy.DishCodes, locale), c.TextMuted, c.Sp(11), FontWeights.SemiBold, wrap: true),
                KdsPalette.Alpha(c.TextFaint, 0.18), 4, padding: new(6, 1, 6, 1))
                .TestId("kds-dish-allergens-" + ticket.OrderId + "-" + item.Key);
            dish.HorizontalAlignment = HorizontalAlignment.Left;
            dish.Margin = new(0, 3, 0, 0);
            stack.Children.Add(dish);
        }
        // The line view supplies the modifiers, whether they run inline, the note and whether a
        // state word shows.
        var view = KdsLineView.Of(item, ap);
        if (view.Modifiers.Count > 0)
        {
            var mods = new StackPanel().TestId("kds-item-mods-" + ticket.OrderId + "-" + item.Key);
            TextBlock? inline = null;
            foreach (var lineMod in view.Modifiers)
            {
                // Removal modifiers are uppercased and drawn bold in the Late colour. Others keep
                // their display text.
                var run = lineMod.Display switch
                {
                    _ when lineMod.Removal => new Run(lineMod.Display.ToUpper(System.Globalization.CultureInfo.CurrentCulture))
                    {
                        Foreground = Kit.Brush(c.Late), FontWeight = FontWeights.ExtraBold,
                    },
                    _ => new Run(lineMod.Display),
                };
                if (view.Inline)
                {
                    // The first modifier creates the shared text block, and each later one is
                    // preceded by a muted " · ". Three modifiers a, b and c read "a · b · c".
                    if (inline is null) mods.Children.Add(inline = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = c.Sp(13),
                        Foreground = Kit.Brush(c.TextPrimary),
                    });
                    else inline.Inlines.Add(new Run(" · ") { Foreground = Kit.Brush(c.TextMuted) });
                    inline.Inlines.Add(run);
                }
                else
                {
                    // One modifier per line, 13 px.
                    var line = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = c.Sp(13),
                        Foreground = Kit.Brush(c.TextPrimary),
                    };
                    line.Inlines.Add(run);
                    mods.Children.Add(line);
                }
            }
            stack.Children.Add(mods);
        }
        // A removal note is drawn in the Late colour instead of the note colour.
        if (view.Note is { } note)
            stack.Children.Add(Kit.Text(KdsStrings.NoteLabel + ": " + note.Text,
                    note.Removal ? c.Late : c.NoteText, c.Sp(14), FontWeights.Bold, wrap: true)
                .TestId("kds-item-note-" + ticket.OrderId + "-" + item.Key));
        // Shown only for a cooking time above zero. A null value fails the pattern.
        if (ap.ShowCookingTime && item.CookingTime is > 0)
            stack.Children.Add(Kit.Text($"⏱ {item.CookingTime} {KdsStrings.MinutesSuffix}", c.TextMuted, c.Sp(10)));

        // Dock order matters. The stripe and quantity badge dock left, the state word docks right,
        // and the text stack is added last so it fills the rest.
        var card = new DockPanel { LastChildFill = true };
        // 4 px category colour stripe.
        if (item.CategoryId is { } catId && ap.CategoryColors.TryGetValue(catId, out var catColor))
        {
            // A narrow category stripe is drawn only when the category has a colour in the
            // appearance map.
            var stripe = new Border { Width = 4, Background = Kit.Brush(Argb(catColor)), Margin = new(0, 0, 6, 0), CornerRadius = new(2) };
            DockPanel.SetDock(stripe, Dock.Left);
            card.Children.Add(stripe);
        }
        if (ap.ShowQuantityBadge)
        {
            var qtyBadge = Kit.Box(Kit.Text(qty, stateFg, c.Sp(14), FontWeights.Bold), stateBg, 6, padding: new(6, 2, 6, 2));
            qtyBadge.MinWidth = 34;
            qtyBadge.VerticalAlignment = VerticalAlignment.Top;
            qtyBadge.Margin = new(0, 0, 10, 0);
            DockPanel.SetDock(qtyBadge, Dock.Left);
            card.Children.Add(qtyBadge);
        }
        if (view.StateLabel is not null)
        {
            // Visible state word next to the colour state; muted while queued.
            var stateColor = item.State switch
            {
                KitchenState.Preparing => c.Warn,
                KitchenState.Ready or KitchenState.Done => c.Fresh,
                KitchenState.Cancelled => c.Late,
                _ => c.TextMuted,
            };
            // The word comes from the item state via StateLabel, not from the view's label text.
            // Any state other than Queued, Preparing or Cancelled reads as ready.
            var stateWord = Kit.Text(StateLabel(item.State).ToUpperInvariant(), stateColor, c.Sp(10), FontWeights.Bold)
                .TestId("kds-item-state-" + ticket.OrderId + "-" + item.Key);
            stateWord.VerticalAlignment = VerticalAlignment.Top;
            stateWord.Margin = new(8, 2, 0, 0);
            DockPanel.SetDock(stateWord, Dock.Right);
            card.Children.Add(stateWord);
        }
        card.Children.Add(stack);

        // Only Preparing rows get the Prep tint. Other rows stay transparent.
        var tintValue = item.State == KitchenState.Preparing ? c.Prep : Colors.Transparent;
        FrameworkElement content;
        if (actionable)
        {
            // The tap hands the ticket and the item to the host.
            var button = Kit.Flat(card, tintValue, null, 0, "kds-item-" + ticket.OrderId + "-" + item.Key,
                () => _host.ItemTap(ticket, item), new(rowPadX, rowPadY, rowPadX, rowPadY), 0, Kit.MinTouch, item.Name);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            content = button;
        }
        else
            content = Kit.Box(card, tintValue, 0, padding: new(rowPadX, rowPadY, rowPadX, rowPadY)).TestId("kds-item-" + ticket.OrderId + "-" + item.Key);
        // Opacity applies to the whole row, the stripe and badges included.
        content.Opacity = opacity;
        // Right-click reports the item to the host on every row, tappable or not. Marking the
        // event handled stops it travelling further up the tree.
        content.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            _host.ItemServing(item);
        };
        return content;
    }

    /// <summary>
    /// Unpacks an AARRGGBB value, so 0xFF336699 gives alpha 0xFF, red 0x33, green 0x66 and blue
    /// 0x99.
    /// </summary>
    private static Color Argb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    /// <summary>
    /// Colours of the hold-until pill, fixed rather than taken from the palette.
    /// </summary>
    internal static readonly Color HoldBadgeText = Color.FromRgb(7, 89, 133);   // #075985
    internal static readonly Color HoldBadgeBg = Color.FromRgb(224, 242, 254);  // #E0F2FE

    /// <summary>
    /// Any type other than delivery or pickup is labelled dine-in.
    /// </summary>
    private static string OrderTypeLabel(string type) => type switch
    {
        "delivery" => KdsStrings.OrderTypeDelivery,
        "pickup" => KdsStrings.OrderTypePickup,
        _ => KdsStrings.OrderTypeDineIn,
    };

    /// <summary>
    /// Ready, Done and any other state all map to the ready label.
    /// </summary>
    private static string StateLabel(KitchenState s) => s switch
    {
        KitchenState.Queued => KdsStrings.ItemQueued,
        KitchenState.Preparing => KdsStrings.ItemPreparing,
        KitchenState.Cancelled => KdsStrings.ItemCancelled,
        _ => KdsStrings.ItemReady,
    };

    /// <summary>
    /// Any type other than delivery or pickup gets the plate icon.
    /// </summary>
    public static string OrderTypeIcon(string type) => type switch
    {
        "delivery" => "🛵",
        "pickup" => "🛍",
        _ => "🍽",
    };


    /// <summary>
    /// Corner radius per setting: None 0, Sm 6, Md 8, and anything else 12.
    /// </summary>
    public static double RadiusOf(KdsRadius r) => r switch
    {
        KdsRadius.None => 0,
        KdsRadius.Sm => 6,
        KdsRadius.Md => 8,
        _ => 12,
    };

    /// <summary>
    /// Row padding: 10 by 6 when compact, else 12 by 10.
    /// </summary>
    public static (double X, double Y) RowPad(KdsDensity d)
    {
        var (x, y) = d == KdsDensity.Compact ? (10, 6) : (12, 10);
        return (x, y);
    }

    /// <summary>
    /// Header padding: 10 by 6 when compact, else 12 by 8. It is also reused for the allergy band,
    /// flags, messages and the unconfirmed strip.
    /// </summary>
    public static (double X, double Y) HeaderPad(KdsDensity d)
    {
        var (x, y) = d == KdsDensity.Compact ? (10, 6) : (12, 8);
        return (x, y);
    }
}
