namespace ValnoRen.Kitchen;

using ValnoRen.Data;

/// <summary>
/// The display contract of a KDS ticket header: the primary identity, the
/// secondary line, the badge row, the right-hand cluster and the context
/// chips.
/// </summary>
/// <remarks>
/// The display rules take the TICKET, so the derivation is pure and can be
/// tested on its own.
/// </remarks>
public sealed record KdsHeaderView(
    KdsHeaderPrimary Primary,
    KdsHeaderSecondary Secondary,
    IReadOnlyList<KdsHeaderBadge> Badges,
    IReadOnlyList<KdsHeaderRight> Right,
    IReadOnlyList<KdsHeaderContext> Context,
    bool Line2)
{
    /// <summary>
    /// Blank or whitespace-only text becomes null and other text is trimmed, so the ?? chains below
    /// skip empty names instead of leading with them.
    /// </summary>
    private static string? S(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// The display contract of <paramref name="t"/> under
    /// <paramref name="ap"/> and whether the header offers a menu.
    /// PURE (no settings, no callbacks), so the derivation IS the test.
    /// </summary>
    public static KdsHeaderView Of(
        KdsHeaderTicket t,
        KdsAppearance ap,
        bool hasMenu)
    {
        // A dine-in ticket that names a table, a QR name or a tab leads
        // with that name; every other ticket leads with its order number.
        string? tableLabel = S(t.TableLabel);
        string? qrName = S(t.QrCodeName);
        string? tabName = S(t.TabName);
        // The type must equal "dine-in" exactly, case included; a dine-in ticket with no usable
        // name falls back to the order number like any other ticket.
        bool dineIn = t.OrderType == "dine-in"
            && (tableLabel ?? qrName ?? tabName) is not null;
        KdsHeaderPrimary primary;
        if (!dineIn)
        {
            primary = new KdsHeaderPrimary(KdsHeaderPrimaryKind.Number,
                null, null, null, t.HeaderNo);
        }
        else
        {
            KdsHeaderPrimaryKind kind = tableLabel is not null
                ? KdsHeaderPrimaryKind.Table
                : qrName is not null
                    ? KdsHeaderPrimaryKind.Qr
                    : KdsHeaderPrimaryKind.Tab;
            // A table label suppresses the QR name, but the tab name always passes through; the
            // order number stays null in this branch.
            primary = new KdsHeaderPrimary(kind,
                tableLabel,
                tableLabel is not null ? null : qrName,
                tabName,
                null);
        }
        // Null when the switch is off. A named dine-in header moves the number here; any other
        // ticket shows its type, with a null or empty type read as "dine-in".
        KdsHeaderSecondary? secondary = !ap.ShowTableOrType ? null
            : dineIn
                ? new KdsHeaderSecondary(KdsHeaderSecondaryKind.Number,
                    t.HeaderNo, null)
                : new KdsHeaderSecondary(KdsHeaderSecondaryKind.OrderType,
                    null, string.IsNullOrEmpty(t.OrderType) ? "dine-in" : t.OrderType);
        // Badges, right slots and chips keep insertion order, so the order of these checks is the
        // order they are listed in.
        var badges = new List<KdsHeaderBadge>();
        if (KdsGuestAllergy.Has(t.GuestAllergy))
        {
            badges.Add(KdsHeaderBadge.GuestAllergy);
        }
        if (t.Priority > 0)
        {
            badges.Add(KdsHeaderBadge.Priority);
        }
        if (t.Rush)
        {
            badges.Add(KdsHeaderBadge.Rush);
        }
        if (t.Pinned)
        {
            badges.Add(KdsHeaderBadge.Pinned);
        }
        if (t.Reprint)
        {
            badges.Add(KdsHeaderBadge.Reprint);
        }
        if (t.AddOnLive)
        {
            badges.Add(KdsHeaderBadge.AddOn);
        }
        if (ap.ShowItemCount && t.PendingCount > 0)
        {
            badges.Add(KdsHeaderBadge.ItemCount);
        }
        var right = new List<KdsHeaderRight>();
        if (hasMenu)
        {
            right.Add(KdsHeaderRight.Menu);
        }
        // The ETA countdown has its own switch, separate from the timer.
        if (ap.ShowEtaCountdown && t.HasDeadline)
        {
            right.Add(KdsHeaderRight.Eta);
        }
        if (ap.ShowTimer)
        {
            right.Add(KdsHeaderRight.Timer);
        }
        // Order CONTEXT rides the chip row; the channel resolver is
        // single-sourced in KdsOrderChannel.Of.
        var context = new List<KdsHeaderContext>();
        if (KdsOrderChannel.Of(
                t.Source, t.CreatedVia, t.Channel, t.OrderType)
            .ChipVisible(ap.SourceScope, ap.ShowSource))
        {
            context.Add(KdsHeaderContext.Channel);
        }
        if (t.VirtualBrand)
        {
            context.Add(KdsHeaderContext.Brand);
        }
        if (S(t.PickupShelf) is not null)
        {
            context.Add(KdsHeaderContext.Shelf);
        }
        if (t.Curbside)
        {
            context.Add(KdsHeaderContext.Curbside);
        }
        // Any non-null cutlery value adds the chip, whatever that value is.
        if (t.Cutlery != null)
        {
            context.Add(KdsHeaderContext.Cutlery);
        }
        if (ap.ShowWaiter && S(t.WaiterName) is not null)
        {
            context.Add(KdsHeaderContext.Waiter);
        }
        // The second line is on only when at least one context chip was added.
        return new KdsHeaderView(primary, secondary, badges, right, context,
            Line2: context.Count > 0);
    }
}
