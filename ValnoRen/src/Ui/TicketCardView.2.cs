/*
 * Builds and restyles the WPF card for one kitchen ticket. Bind rebuilds the whole visual tree
 * from a ticket, settings, appearance and palette, and keeps the header border, the header text
 * blocks and the timer so later calls can restyle them without rebuilding. Tick, called with a
 * clock value, updates the elapsed timer and calls ApplyUrgency, which works out the age band and
 * restyles only when the band changes, unless forced as Bind and the Selected setter do. User
 * actions from item rows, the right-click handler and the footer buttons all go to the
 * ITicketHost, and bumping passes through RequestBump's checks. Tick, Selected and RequestBump do
 * nothing useful until Bind has run.
 */
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Strings;
using Garvora.UI.Controls;

namespace ValnoRen.Ui;

/// <summary>One kitchen ticket card. Header (order number, type, timer, chips), per-item rows
/// (held courses, options, notes, allergens), start-all + bump controls, and the
/// age-banded colouring (warn-min yellow, late-min red), all from appearance tokens.</summary>
public sealed class TicketCardView : UiaBorder
{
    /// <summary>
    /// Receives every user action (start-all, bump, confirm, item tap, right-click serving); the
    /// card itself never changes ticket or item state.
    /// </summary>
    private readonly ITicketHost _host;

    /// <summary>
    /// Null until the first Bind; RequestBump, Tick and ApplyUrgency return early while it is null.
    /// </summary>
    private Ticket? _ticket;
    /// <summary>
    /// Replaced on every Bind; ApplyUrgency and RequestBump read these stored copies, not the Bind
    /// arguments.
    /// </summary>
    private KdsSettings _settings = new();
    private KdsAppearance _ap = KdsAppearance.Default;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    /// <summary>
    /// Set by Bind; gives an accent border of thickness 2 unless selection takes precedence or rush
    /// raises the thickness.
    /// </summary>
    private bool _flashing;
    private bool _selected;

    private Border? _header;
    /// <summary>
    /// Header text blocks that ApplyUrgency recolours together; cleared at the start of each Bind
    /// so blocks from the previous tree are not kept.
    /// </summary>
    private readonly List<TextBlock> _headerTexts = [];
    private TextBlock? _timer;
    private TextBlock? _headerNo;
    /// <summary>
    /// Last applied band; null means nothing has been applied, so the next ApplyUrgency restyles
    /// even when not forced.
    /// </summary>
    private Urgency? _level;

    public TicketCardView(ITicketHost host)
    {
        _host = host;
        SnapsToDevicePixels = true;
        Focusable = false;
    }

    public Ticket? Ticket => _ticket;

    /// <summary>
    /// A changed value restyles with force, because selection changes the border colour and
    /// thickness while the age band may be unchanged, and an unforced call would return early.
    /// </summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            ApplyUrgency(force: true);
        }
    }

    /// <summary>
    /// Rebuilds the entire child tree on every call. nowMs decides the held, reprint and hold-until
    /// treatment once at bind time (Tick does not refresh those), and also seeds the first urgency
    /// style and timer text.
    /// </summary>
    public void Bind(Ticket ticket, KdsSettings settings, KdsAppearance ap, KdsPalette palette,
        bool flashing, bool unconfirmed, long nowMs)
    {
        _ticket = ticket;
        _settings = settings;
        _ap = ap;
        _c = palette;
        _flashing = flashing;
        _headerTexts.Clear();

        this.TestId($"kds-ticket-{ticket.OrderId}");
        CornerRadius = new CornerRadius(RadiusOf(ap.CardRadius));
        ClipToBounds = true;

        var c = palette;
        // Pending items that are not held decide whether the start-all button and its column
        // exist; cookingCount drives both the count chip and whether the footer shows at all.
        var waitingCount = ticket.Items.Count(i => i.State == KitchenState.Pending && !i.Held);
        var cookingCount = ticket.Items.Count(KitchenLogic.IsCookingNow);
        // With hide-done in effect, Ready and Served items are dropped from the rows; Cancelled
        // items still show.
        var rows = KitchenLogic.EffectiveHideDone(settings, ap)
            ? ticket.Items.Where(i => i.State is not (KitchenState.Ready or KitchenState.Served)).ToList()
            : [.. ticket.Items];

        var (hPadX, hPadY) = HeaderPad(ap.Density);
        var stack = new StackPanel();
        // Held order: same dimmed treatment as a held item.
        var heldFuture = KitchenTiming.IsHeldFuture(ticket, nowMs);
        // Opacity goes on the content stack, so header and rows dim together while the card's own
        // background and border stay at full strength.
        if (heldFuture) stack.Opacity = 0.55;

        // ---------- header ----------
        var dock = new DockPanel { LastChildFill = false };
        // Added to _headerTexts so the order number is recoloured with the band.
        _headerNo = Kit.Text(ticket.HeaderNo, c.TextPrimary, c.Sp(18),
            System.Windows.FontWeights.ExtraBold);
        _headerTexts.Add(_headerNo);
        DockPanel.SetDock(_headerNo, Dock.Left);
        dock.Children.Add(_headerNo);

        // Chips docked Left appear left to right in the order they are added: rush, priority,
        // reprint, hold-until, count, then type, waiter and source.
        if (ticket.Rush)
        {
            var rush = Kit.Box(
                Kit.Text("🔥 " + KdsStrings.RushBadge, Media.Colors.White, c.Sp(11),
                    System.Windows.FontWeights.ExtraBold),
                c.Late, 4, null, 1, new Thickness(6, 2, 6, 2))
                .TestId($"kds-rush-{ticket.OrderId}");
            rush.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(rush, Dock.Left);
            dock.Children.Add(rush);
        }
        // Zero or negative priority shows nothing; a priority of 2 renders as "P2".
        if (ticket.Priority > 0)
        {
            var priority = Kit.Box(
                Kit.Text("P" + ticket.Priority, c.Late, c.Sp(11), System.Windows.FontWeights.ExtraBold),
                Media.Colors.White, 4, null, 1, new Thickness(6, 2, 6, 2))
                .TestId($"kds-priority-{ticket.OrderId}");
            priority.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(priority, Dock.Left);
            dock.Children.Add(priority);
        }
        // Kitchen reprint — the chit is re-running.
        if (KitchenTiming.IsKitchenReprintFresh(ticket.ReprintAtMs, nowMs) &&
            ticket.ReprintAtMs is { } reprintAt)
        {
            var reprint = Kit.Box(
                Kit.Text($"🔁 {KdsStrings.ReprintBadge(KitchenTiming.FormatKitchenClock(reprintAt))}",
                    Media.Colors.White, c.Sp(11), System.Windows.FontWeights.ExtraBold),
                c.Violet, 4, null, 1, new Thickness(6, 2, 6, 2))
                .TestId($"kds-reprint-badge-{ticket.OrderId}");
            reprint.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(reprint, Dock.Left);
            dock.Children.Add(reprint);
        }
        // Shown only when the order is held into the future and a release time is known.
        if (heldFuture && ticket.HoldReleaseMs is { } holdAt)
        {
            var holdUntil = Kit.Box(
                Kit.Text("🕒 " + KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(holdAt)),
                    c.Sky, c.Sp(11), System.Windows.FontWeights.Bold),
                Media.Colors.White, 4, null, 1, new Thickness(6, 2, 6, 2))
                .TestId($"kds-hold-until-{ticket.OrderId}");
            holdUntil.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(holdUntil, Dock.Left);
            dock.Children.Add(holdUntil);
        }
        // The number is items cooking now, not the ticket's total item count.
        if (ap.ShowItemCount && cookingCount > 0)
        {
            var count = Kit.Box(
                Kit.Text(cookingCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Media.Colors.White, c.Sp(10), System.Windows.FontWeights.Bold),
                c.Accent, 10, null, 1, new Thickness(6, 2, 6, 2));
            count.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(count, Dock.Left);
            dock.Children.Add(count);
        }
        Media.Color? typeColor = null;
        // The type colour, when mapped, is used twice: as a tint behind the type label and as the
        // 4-pixel stripe above the header.
        if (ap.OrderTypeColors.TryGetValue(ticket.OrderType, out var tc32)) typeColor = Argb(tc32);
        if (ap.ShowTableOrType)
        {
            var icon = ap.ShowOrderTypeIcon ? OrderTypeIcon(ticket.OrderType) + " " : "";
            var label = KitchenLogic.TicketTypeLabel(ticket, KdsStrings.NoTable, OrderTypeLabel);
            // Dims the label relative to the order number and caps its width so a long table or
            // type label cannot push the timer off the header.
            var typeText = Kit.Text(icon + label, c.TextPrimary, c.Sp(13), default, false, true);
            typeText.Opacity = 0.9;
            typeText.MaxWidth = 180;
            _headerTexts.Add(typeText);
            FrameworkElement t = typeText;
            // Keeps the type colour's RGB but replaces its alpha with 0x73, so the tint behind the
            // label is translucent whatever alpha the map holds.
            if (typeColor is { } tint)
                t = Kit.Box(typeText, Media.Color.FromArgb(0x73, tint.R, tint.G, tint.B), 4, default, 1,
                    new Thickness(5, 1, 5, 1)).TestId("kds-order-type-tint");
            t.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(t, Dock.Left);
            dock.Children.Add(t);
        }
        if (ap.ShowWaiter && ticket.WaiterName is { } waiter)
        {
            var waiterText = Kit.Text("👤 " + waiter, c.TextPrimary, c.Sp(11), default, false, true);
            waiterText.Opacity = 0.75;
            waiterText.Margin = new Thickness(8, 0, 0, 0);
            waiterText.MaxWidth = 140;
            _headerTexts.Add(waiterText);
            DockPanel.SetDock(waiterText, Dock.Left);
            dock.Children.Add(waiterText);
        }
        // The source box has a fixed translucent black background that urgency never changes,
        // though its text is recoloured with the others.
        if (ap.ShowSource && ticket.Source is { } source)
        {
            var sourceText = Kit.Text(source.ToUpperInvariant(), c.TextPrimary, c.Sp(10),
                System.Windows.FontWeights.Bold);
            _headerTexts.Add(sourceText);
            var sourceBox = Kit.Box(sourceText, Media.Color.FromArgb(0x40, 0, 0, 0), 4, default, 1,
                new Thickness(5, 2, 5, 2));
            sourceBox.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(sourceBox, Dock.Left);
            dock.Children.Add(sourceBox);
        }
        // Docked Right, so the timer sits at the far edge; its text stays empty until the Tick
        // call at the end of Bind fills it.
        if (ap.ShowTimer)
        {
            _timer = Kit.Text("", c.TextPrimary, c.Sp(15), System.Windows.FontWeights.Bold).TestId($"kds-timer-{ticket.OrderId}");
            _timer.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            _headerTexts.Add(_timer);
            DockPanel.SetDock(_timer, Dock.Right);
            dock.Children.Add(_timer);
        }
        else
        {
            // Clearing the field makes Tick skip the text update when the timer is hidden.
            _timer = null;
        }
        // Kept in a field because ApplyUrgency repaints the header background.
        _header = new Border { Child = dock, Padding = new Thickness(hPadX, hPadY, hPadX, hPadY) };

        // Order-type colour stripe on top.
        if (typeColor is { } typeDot)
            stack.Children.Add(new Border { Height = 4, Background = Kit.Brush(typeDot) }.TestId("kds-order-type-stripe"));
        // Added after the optional stripe so the stripe sits above the header.
        stack.Children.Add(_header);

        if (unconfirmed)
        {
            stack.Children.Add(Kit.Box(
                Kit.Text("⏳ " + KdsStrings.NotConfirmed, Media.Colors.Black, c.Sp(12),
                    System.Windows.FontWeights.SemiBold, false, true),
                c.Warn, 0, null, 1, new Thickness(hPadX, 4, hPadX, 4))
                .TestId($"kds-ticket-unconfirmed-{ticket.OrderId}"));
        }

        // Handoff status chips.
        if (Kit.HandoffChips(c, ticket.Handoff, ticket.OrderId, compact: false) is { } handoffStrip)
        {
            handoffStrip.Margin = new Thickness(10, 4, 10, 0);
            stack.Children.Add(handoffStrip);
        }

        // ---------- item rows ----------
        if (ticket.Loading)
        {
            // Detail still on its way — loading placeholder.
            stack.Children.Add(Kit.Margin(Kit.Text(KdsStrings.Loading, c.TextFaint, c.Sp(13)), 12, 12, 12, 12));
        }
        else
            foreach (var item in rows)
                stack.Children.Add(ItemRow(ticket, item));

        // Order notes.
        if (ap.ShowNotes && !string.IsNullOrWhiteSpace(ticket.Notes))
        {
            var notes = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontSize = c.Sp(12),
                Foreground = Kit.Brush(c.NoteText),
                Inlines =
                {
                    new System.Windows.Documents.Run(KdsStrings.NoteLabel + ": ") { FontWeight = System.Windows.FontWeights.Bold },
                    new System.Windows.Documents.Run(ticket.Notes),
                },
            };
            stack.Children.Add(Kit.Box(notes, c.NoteBg, 0, default, 1, new Thickness(12, 8, 12, 8)));
        }

        // ---------- footer ----------
        if (ap.ShowActions && !ticket.Loading && cookingCount > 0)
        {
            var grid = new Grid { Margin = new Thickness(8) };
            // With waiting items the grid is [1*, 8px gap, 2*] and bump goes in column 2, taking
            // two thirds of the remaining width; without them there is a single column and bump
            // goes in column 0.
            if (waitingCount > 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            if (waitingCount > 0)
            {
                // One-click "cook everything on this order" for kitchens that run a
                // ticket start to finish (cook or bump) instead of item-by-item.
                var startAll = Kit.Flat(
                    Kit.Text(KdsStrings.StartAll, Media.Colors.Black, 15,
                        System.Windows.FontWeights.Bold),
                    c.Warn, null, 10, "kds-start-" + ticket.OrderId, () => _host.StartAll(ticket));
                // No column is set, so start-all lands in the default column 0.
                grid.Children.Add(startAll);
            }
            // A pinned ticket shows a pin and the plain border colour; RequestBump refuses pinned
            // tickets anyway.
            var bump = Kit.Flat(
                Kit.Text(ticket.Pinned ? "📌 " + KdsStrings.BumpTicket : KdsStrings.BumpTicket,
                    Media.Colors.White, 15, System.Windows.FontWeights.Bold),
                ticket.Pinned ? c.Border : c.Accent, null, 10, "kds-bump-" + ticket.OrderId, RequestBump);
            Grid.SetColumn(bump, waitingCount > 0 ? 2 : 0);
            grid.Children.Add(bump);
            stack.Children.Add(grid);
        }

        Child = stack;
        // Clearing the band plus the forced call guarantees a full restyle of the new tree; the
        // following Tick then finds the band unchanged and only sets the timer text.
        _level = null; // force re-style
        ApplyUrgency(force: true, nowMs);
        Tick(nowMs);
    }

    // ---------- behaviour ----------

    /// <summary>Bump this ticket — through the in-app confirm when the KDS setting is on
    /// (and only while something is being cooked).</summary>
    public void RequestBump()
    {
        // Reads the card's current ticket when clicked and silently returns if nothing is cooking
        // or the ticket is pinned.
        if (_ticket is not { } t) return;
        if (t.Items.Count(KitchenLogic.IsCookingNow) == 0) return;
        if (t.Pinned) return;
        // With confirmation on, the host shows the prompt and runs the captured bump callback only
        // on accept.
        if (_ap.BumpRequiresConfirm)
        {
            _host.Confirm(KdsStrings.BumpConfirm(t.HeaderNo), KdsStrings.BumpConfirmHint,
                KdsStrings.BumpTicket, _c.Accent, "kds-bump-confirm-" + t.OrderId, () => _host.Bump(t));
        }
        else _host.Bump(t);
    }

    /// <summary>Periodic refresh: elapsed timer + age-band restyle.</summary>
    public void Tick(long nowMs)
    {
        if (_ticket is not { } t) return;
        // Elapsed time is measured from the ticket's AgeAnchorMs and formatted using the
        // appearance's timer format.
        if (_timer is not null)
            _timer.Text = KitchenLogic.FormatElapsedKdsMs(nowMs, t.AgeAnchorMs, _ap.TimerFormat, KdsStrings.MinutesSuffix);
        // Unforced, so the card is restyled only when the band actually changes between ticks.
        ApplyUrgency(force: false, nowMs);
    }

    /// <summary>Recolour the card + header from the current age band (and the pulse-late loop).</summary>
    private void ApplyUrgency(bool force, long? nowMs = null)
    {
        // Returns before Bind, when there is no ticket or header to style.
        if (_ticket is not { } t || _header is null) return;
        var c = _c;
        var ap = _ap;
        // Without nowMs (as from the Selected setter) the current UTC wall clock is used instead
        // of the caller's clock.
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var level = KitchenLogic.TicketUrgency(now, t, KitchenLogic.EffectiveWarnMin(_settings, ap),
            KitchenLogic.EffectiveLateMin(_settings, ap));
        // An unforced call with an unchanged band leaves brushes and animations as they are.
        if (!force && level == _level) return;
        _level = level;

        var band = level switch
        {
            Urgency.Late => c.Late,
            Urgency.Warn => c.Warn,
            _ => c.Fresh,
        };
        // Header mode blends 12% of the band into the card surface; other modes keep the plain
        // surface.
        var tintedSurface = ap.UrgencyTint == KdsUrgencyTint.Header
            ? KdsPalette.Lerp(c.Surface, band, 0.12)
            : c.Surface;
        // Colour precedence is selected, flashing, rush, CardBorder band, default; thickness is 3
        // for selected or rush, 2 for flashing or CardBorder mode, else 1. A flashing rush ticket
        // therefore gets the accent colour at thickness 3.
        var border = _selected ? c.Sky : _flashing ? c.Accent : t.Rush ? c.Late :
                     ap.UrgencyTint == KdsUrgencyTint.CardBorder ? band : c.Border;
        var thickness = _selected || t.Rush ? 3 : _flashing || ap.UrgencyTint == KdsUrgencyTint.CardBorder ? 2 : 1;
        Background = Kit.Brush(tintedSurface);
        BorderBrush = Kit.Brush(border);
        BorderThickness = new Thickness(thickness);

        // HeaderCardBorder mode fills the header with the full band and switches header text to
        // white; other modes blend 22% of the band into the (possibly tinted) surface and keep
        // primary text.
        var headerTint = ap.UrgencyTint == KdsUrgencyTint.HeaderCardBorder
            ? band
            : KdsPalette.Lerp(tintedSurface, band, 0.22);
        var textColor = ap.UrgencyTint == KdsUrgencyTint.HeaderCardBorder
            ? Media.Colors.White
            : c.TextPrimary;
        _header.Background = Kit.Brush(headerTint);
        foreach (var textBlock in _headerTexts) textBlock.Foreground = Kit.Brush(textColor);

        var pulse = level == Urgency.Late && ap.PulseLate;
        var opacityTarget = ap.UrgencyTint == KdsUrgencyTint.HeaderCardBorder ? (UIElement)_header : this;
        // Both opacity animations are removed before any new one starts, so a change of band or
        // tint mode never leaves an old pulse running on the other element.
        _header.BeginAnimation(OpacityProperty, null);
        BeginAnimation(OpacityProperty, null);
        // Pulses only when late, pulse-late is on and system client-area animation is enabled; the
        // header pulses in HeaderCardBorder mode, otherwise the whole card, fading 1 to 0.45 over
        // 900 ms and back, forever.
        if (pulse && SystemParameters.ClientAreaAnimation)
            opacityTarget.BeginAnimation(OpacityProperty, new Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0.45,
                Duration = TimeSpan.FromMilliseconds(900),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            });
    }

    // ---------- item row ----------

    private UIElement ItemRow(Ticket ticket, TicketItem item)
    {
        var c = _c;
        var ap = _ap;
        // Non-held Pending, Preparing or Ready items become tappable buttons; served, cancelled
        // and held items render as static boxes.
        var toggleable = !item.Held && item.State is KitchenState.Pending or KitchenState.Preparing or KitchenState.Ready;
        // Cancelled rows are always struck through; Ready and Served only when strike-completed is
        // on.
        var struck = item.State == KitchenState.Cancelled ||
                     (ap.StrikeCompleted && item.State is KitchenState.Ready or KitchenState.Served);
        // First match wins: served 0.4, held pending 0.45, ready or cancelled 0.6, otherwise fully
        // opaque.
        var opacity = item.State == KitchenState.Served ? 0.4 :
                      KitchenLogic.IsHeldPending(item) ? 0.45 :
                      item.State is KitchenState.Ready or KitchenState.Cancelled ? 0.6 : 1.0;

        // These colours are used only by the quantity badge.
        var (bg, fg) = item.State switch
        {
            KitchenState.Preparing => (c.Warn, Media.Colors.Black),
            KitchenState.Ready or KitchenState.Served => (c.Fresh, Media.Colors.White),
            KitchenState.Cancelled => (KdsPalette.Alpha(c.Late, 0.35), c.Late),
            _ => (c.SurfaceAlt, c.TextPrimary),
        };

        var (rowXPad, rowYPad) = RowPad(ap.Density);
        var qtyText = LineFlags.FormatLineQtySuffixed(item.Quantity, item.SoldByWeight);
        var lines = new StackPanel();
        // When the quantity badge is shown the name omits the quantity; otherwise the quantity
        // text prefixes the name.
        var nameText = Kit.Text(ap.ShowQuantityBadge ? item.Name : qtyText + " " + item.Name,
            item.State == KitchenState.Cancelled ? c.Late : c.TextPrimary, c.Sp(15), System.Windows.FontWeights.Medium, wrap: true);
        if (struck) nameText.TextDecorations = System.Windows.TextDecorations.Strikethrough;
        lines.Children.Add(nameText);
        // The add-on badge, like the prep-ahead one below, disappears once the item is served or
        // cancelled.
        if (item.AddOn && item.State is not (KitchenState.Served or KitchenState.Cancelled))
        {
            var addOn = Kit.Box(
                Kit.Text("➕ " + KdsStrings.AddOnBadge, Media.Colors.Black, c.Sp(11), System.Windows.FontWeights.Bold),
                c.Warn, 4, null, 1, new Thickness(6, 1, 6, 1))
                .TestId($"kds-addon-{ticket.OrderId}-{item.Key}");
            addOn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            addOn.Margin = new Thickness(0, 2, 0, 0);
            lines.Children.Add(addOn);
        }
        if (item.PrepAhead && item.State is not (KitchenState.Served or KitchenState.Cancelled))
        {
            var prep = Kit.Box(
                    Kit.Text("⏩ " + KdsStrings.PrepAhead, Media.Colors.White, c.Sp(11),
                        System.Windows.FontWeights.Bold),
                    Media.Color.FromRgb(0x7C, 0x3A, 0xED),
                    4, null, 1, new Thickness(6, 1, 6, 1))
                .TestId($"kds-item-prep-{ticket.OrderId}-{item.Key}");
            prep.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            prep.Margin = new Thickness(0, 2, 0, 0);
            lines.Children.Add(prep);
        }
        if (KitchenLogic.IsHeldPending(item))
        {
            // The fire time for the item's course is appended only when one is known; otherwise
            // just the held-course text shows.
            var when = KitchenTiming.FireAtFor(ticket.FireAt, item.Course) is { } fireAt
                ? $" · 🕒 {KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(fireAt))}"
                : "";
            lines.Children.Add(Kit.Text($"⏸ {KdsStrings.HeldCourse(item.Course)}{when}", c.Warn, c.Sp(12),
                System.Windows.FontWeights.SemiBold).TestId($"kds-item-held-{ticket.OrderId}-{item.Key}"));
        }
        if (ap.ShowComboLabel && item.ComboOf is { } combo)
            lines.Children.Add(Kit.Text("🍱 " + combo, c.Violet, c.Sp(11)));
        // Which allergens to show is decided from the item's state; an empty result adds no box.
        var allergens = LineFlags.RowAllergens(item.State, item.Allergens);
        if (allergens.Count > 0)
        {
            var allergenBox = Kit.Box(
                Kit.Text(("⚠ " + KdsStrings.Allergens + ": " + string.Join(", ", allergens)).ToUpperInvariant(),
                    Media.Colors.White, c.Sp(13), System.Windows.FontWeights.ExtraBold, wrap: true),
                c.Late, 6, null, 1, new Thickness(8, 2, 8, 2))
                .TestId($"kds-allergens-{ticket.OrderId}-{item.Key}");
            allergenBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            allergenBox.Margin = new Thickness(0, 3, 0, 0);
            lines.Children.Add(allergenBox);
        }
        if (ap.ShowOptions && item.Options.Count > 0)
        {
            var options = new TextBlock
                {
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    FontSize = c.Sp(13),
                    Foreground = Kit.Brush(c.TextPrimary),
                };
            // A muted " · " separator goes before every option after the first, so three options
            // produce two separators.
            for (var oi = 0; oi < item.Options.Count; oi++)
            {
                if (oi > 0) options.Inlines.Add(new System.Windows.Documents.Run(" · ")
                {
                    Foreground = Kit.Brush(c.TextMuted),
                });
                var opt = item.Options[oi];
                // Removal modifiers read in upper case and red.
                options.Inlines.Add(LineFlags.IsRemovalModifier(opt)
                    ? new System.Windows.Documents.Run(opt.ToUpperInvariant())
                    {
                        Foreground = Kit.Brush(c.Late),
                        FontWeight = System.Windows.FontWeights.ExtraBold,
                    }
                    : new System.Windows.Documents.Run(opt));
            }
            lines.Children.Add(options);
        }
        // A note that reads as a removal modifier is shown in the late colour instead of the note
        // colour.
        if (ap.ShowNotes && item.Note is { } note)
            lines.Children.Add(Kit.Text($"{KdsStrings.NoteLabel}: {note}",
                LineFlags.IsRemovalModifier(note) ? c.Late : c.NoteText, c.Sp(14), System.Windows.FontWeights.Bold, wrap: true)
                .TestId($"kds-item-note-{ticket.OrderId}-{item.Key}"));
        // The pattern skips both null and zero cooking times.
        if (ap.ShowCookingTime && item.CookingTime is > 0)
            lines.Children.Add(Kit.Text($"⏱ {item.CookingTime} {KdsStrings.MinutesSuffix}",
                c.TextMuted, c.Sp(10)));

        // The lines panel is added last so it fills whatever width remains after the category
        // stripe, quantity badge and right-docked state label; adding it earlier would break that
        // layout.
        var dock = new DockPanel { LastChildFill = true };
        // The stripe needs both a category on the item and a colour for it in the appearance map.
        if (item.CategoryId is { } catId && ap.CategoryColors.TryGetValue(catId, out var catColor32))
        {
            var catDot = new Border
            {
                Width = 4,
                Background = Kit.Brush(Argb(catColor32)),
                Margin = new Thickness(0, 0, 6, 0),
                CornerRadius = new System.Windows.CornerRadius(2),
            };
            DockPanel.SetDock(catDot, Dock.Left);
            dock.Children.Add(catDot);
        }
        if (ap.ShowQuantityBadge)
        {
            var qty = Kit.Box(
                Kit.Text(qtyText, fg, c.Sp(14), System.Windows.FontWeights.Bold),
                bg, 6, null, 1, new Thickness(6, 2, 6, 2));
            qty.MinWidth = 34;
            qty.VerticalAlignment = VerticalAlignment.Top;
            qty.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(qty, Dock.Left);
            dock.Children.Add(qty);
        }
        if (ap.ShowStateLabel)
        {
            var stateColor = item.State switch
            {
                KitchenState.Preparing => c.Warn,
                KitchenState.Ready or KitchenState.Served => c.Fresh,
                KitchenState.Cancelled => c.Late,
                _ => c.TextMuted,
            };
            var stateLabel = Kit.Text(StateLabel(item.State).ToUpperInvariant(), stateColor, c.Sp(10),
                System.Windows.FontWeights.Bold);
            stateLabel.VerticalAlignment = VerticalAlignment.Top;
            stateLabel.Margin = new Thickness(8, 2, 0, 0);
            DockPanel.SetDock(stateLabel, Dock.Right);
            dock.Children.Add(stateLabel);
        }
        dock.Children.Add(lines);

        // Only preparing rows get a background; every other state is transparent behind the
        // content.
        var rowBg = item.State == KitchenState.Preparing ? c.Prep : Media.Colors.Transparent;
        UIElement content;
        if (toggleable)
        {
            // The content is stretched so the whole row width is clickable; a tap goes to the
            // host's ItemTap.
            var button = Kit.Flat(dock, rowBg, null, 0, "kds-item-" + ticket.OrderId + "-" + item.Key,
                () => _host.ItemTap(ticket, item), new Thickness(rowXPad, rowYPad, rowXPad, rowYPad), 0, 0, item.Name);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            content = button;
        }
        else
        {
            content = Kit.Box(dock, rowBg, 0, default, 1, new Thickness(rowXPad, rowYPad, rowXPad, rowYPad))
                .TestId("kds-item-" + ticket.OrderId + "-" + item.Key);
        }
        // Opacity is set on the finished row so badges and labels dim along with the name.
        content.Opacity = opacity;
        // Right-click a row → mark it served.
        content.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            _host.ItemServing(item);
        };
        return content;
    }

    // ---------- helpers ----------

    private static Media.Color Argb(uint v) => Media.Color.FromArgb(
        (byte)((v >> 24) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));

    /// <summary>
    /// Any type other than delivery or pickup falls back to the dine-in label, as OrderTypeIcon
    /// does for its icon.
    /// </summary>
    private static string OrderTypeLabel(string type) => type switch
    {
        "delivery" => KdsStrings.OrderTypeDelivery,
        "pickup" => KdsStrings.OrderTypePickup,
        _ => KdsStrings.OrderTypeDineIn,
    };

    /// <summary>
    /// Ready, Served and any other state share the ready label.
    /// </summary>
    private static string StateLabel(KitchenState s) => s switch
    {
        KitchenState.Pending => KdsStrings.ItemQueued,
        KitchenState.Preparing => KdsStrings.ItemPreparing,
        KitchenState.Cancelled => KdsStrings.ItemCancelled,
        _ => KdsStrings.ItemReady,
    };

    public static string OrderTypeIcon(string type) => type switch
    {
        "delivery" => "🛵",
        "pickup" => "🛍",
        _ => "🍽",
    };

    /// <summary>
    /// Any radius value not listed gets 12.
    /// </summary>
    public static double RadiusOf(KdsRadius r) => r switch
    {
        KdsRadius.Sharp => 0,
        KdsRadius.Slight => 6,
        KdsRadius.Rounded => 8,
        _ => 12,
    };

    /// <summary>
    /// Compact density gives (10, 6); every other density gives (12, 10), and HeaderPad uses (12,
    /// 8).
    /// </summary>
    public static (double X, double Y) RowPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 10);

    public static (double X, double Y) HeaderPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 8);
}
