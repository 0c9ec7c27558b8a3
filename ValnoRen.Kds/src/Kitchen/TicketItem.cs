using System;
using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>
/// One line-item on a kitchen ticket. Immutable: state transitions return new instances via
/// <c>with</c> expressions.
/// </summary>
public sealed record TicketItem
{
    /// <summary>
    /// Mutation key used by the below-line edit envelope — the Back-Office <c>orderLineKey</c>
    /// (stable for an order line's lifetime), or the order line id, or a stable
    /// <c>&lt;orderId&gt;#&lt;index&gt;</c> composite. Falls back to the derived
    /// <c>&lt;itemId&gt;#&lt;quantity&gt;#&lt;option-names&gt;</c> only when the line carries
    /// neither an orderLineKey nor an id.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Client-generated identity of this line, minted once in the Back-Office
    /// (orderLineKey). Stable across client re-renders and order mutations, it disambiguates
    /// same-id and legacy id-less line twins for <c>togglePrepAhead</c> and the parent
    /// item-edit. Empty for synthesised and combo-member sub-tickets.
    /// </summary>
    public required string LineKey { get; init; }

    /// <summary>
    /// Identity of this order line — the Back-Office order-line <c>id</c> when present, else
    /// null. Threaded through every edit request and the start / preparation-started URLs so
    /// the Back-Office can dedupe stream retries, and so two denormalised rows of one
    /// multi-item order line share an identity instead of a quantity-derived one.
    /// </summary>
    public string? LineId { get; init; }

    /// <summary>Unique index of this instance within the order.</summary>
    public int Index { get; init; }

    /// <summary>The menu item's identifier from the Back-Office.</summary>
    public required string ItemId { get; init; }

    /// <summary>Display name of the item.</summary>
    public required string Name { get; init; }

    /// <summary>Quantity ordered for this instance.</summary>
    public double Quantity { get; init; }

    /// <summary>Whether the item is sold by weight.</summary>
    public bool SoldByWeight { get; init; }

    /// <summary>Selected option/modifier names.</summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();

    /// <summary>Current preparation state.</summary>
    public KitchenState State { get; init; }

    /// <summary>Expected cook time in minutes, when known.</summary>
    public int? CookingTime { get; init; }

    /// <summary>Menu category id used for station routing, when known.</summary>
    public string? CategoryId { get; init; }

    // ---- Combo fields. A combo parent carries all four; a combo child only ComboOf; an ordinary
    // line carries none. -------------------------------------------------------------------

    /// <summary>
    /// The parent item id, on a combo ticket's child sub-ticket. Null for ordinary lines.
    /// </summary>
    public string? ComboOf { get; init; }

    /// <summary>Pre-tap note for this instance; seeds the note editor on long-press.</summary>
    public string? Note { get; init; }

    /// <summary>Whether the grid shows the instance as held (amber outline).</summary>
    public bool Held { get; init; }

    /// <summary>
    /// Explicit course number (1, 2, …). Stamped by the course-timing screen when an order is
    /// split into courses; 1 = the first course. Consumed by the Expediter screen to roll a
    /// multi-course ticket up to its lowest incomplete course.
    /// </summary>
    public int Course { get; init; } = 1;

    /// <summary>
    /// Stable client identity for a combo ticket's child sub-ticket
    /// (<c>orderLineKey#m&lt;memberIndex&gt;</c>). KDS prep identity only.
    /// </summary>
    public string? MemberKey { get; init; }

    /// <summary>
    /// For a combo parent, its members' stable <see cref="MemberKey"/>s, in order. Aligns 1:1,
    /// in order, with the combo's members — used to route one start/complete/unstart to the
    /// exact member child sub-tickets. Empty for ordinary lines.
    /// </summary>
    public IReadOnlyList<string> ComboMemberKeys { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Food allergens for this line's chosen variant (the Back-Office allergen codes, e.g.
    /// <c>DAIRY</c>). Empty when the variant carries none. Drives the red Back-office Style
    /// allergy corner badge and <c>catprod.xml</c> <c>&lt;ALLERGEN&gt;</c>.
    /// </summary>
    public IReadOnlyList<string> Allergens { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The raw allergen codes behind <see cref="Allergens"/> (which holds display names); the
    /// guest-allergy match reads these.
    /// </summary>
    public IReadOnlyList<string> AllergenCodes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When this line was sent, Unix epoch milliseconds, relayed byte-for-byte from the
    /// Back-Office order-line <c>updatedAt</c>. Null when the Back-Office carried none.
    /// Drives the card timer anchor, <c>catprod.xml</c> <c>&lt;SEND_TIME&gt;</c>, and the
    /// voice summary.
    /// </summary>
    public long? AnchorMs { get; init; }

    /// <summary>
    /// True when the Back-Office presented a food variant as a para-catering drink modifier
    /// (an addOn). Drives the coral paraex badge and the <c>paraex.xml</c> mirror slices.
    /// </summary>
    public bool AddOn { get; init; }

    /// <summary>
    /// True when the order was placed ahead of time (the Back-Office prepareAhead flag).
    /// Renders the PREP AHEAD row + corner tags, sorts and punches the ticket like an
    /// IS_URGENT transaction, and adds the prepare-ahead lead-in to the voice read-back.
    /// </summary>
    public bool PrepAhead { get; init; }

    /// <summary>
    /// Stable per-modifier ids for the chosen options, parallel to <see cref="Options"/> when
    /// present. KDS prep identity only; never the item id.
    /// </summary>
    public IReadOnlyList<string> AddonIds { get; init; } = Array.Empty<string>();

    public TicketItem() { }
}
