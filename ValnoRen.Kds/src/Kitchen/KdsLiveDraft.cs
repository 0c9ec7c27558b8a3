using System;
using System.Collections.Generic;
using System.Linq;

namespace ValnoRen.Kitchen;

/// <summary>One ordered line in the order a register is assembling right now.
/// <para>
/// Carries only the completed option <em>names</em>, which is all a kitchen card renders.
/// </para>
/// </summary>
/// <param name="ItemId">The menu item being ordered (informational; the card shows
/// <see cref="Name"/>).</param>
/// <param name="Name">The item's display name.</param>
/// <param name="Qty">Quantity.</param>
/// <param name="Opts">Completed modifier option names for this line, in register order.</param>
/// <param name="Note">The customer's own line note; empty string = none.</param>
public sealed record KdsLiveDraftLine(
    string ItemId,
    string Name,
    double Qty,
    IReadOnlyList<string> Opts,
    string Note);

/// <summary>A mirror of one register's in-progress order, so the kitchen can watch the
/// order being assembled live.</summary>
/// <param name="DraftId">The owning register's id.</param>
/// <param name="LocationId">Which KDS location this draft feeds.</param>
/// <param name="Label">The tab name, e.g. <c>"Terrace 3"</c>.</param>
/// <param name="OrderNumber">The eventual display number; empty string while the order has
/// not been assigned one yet.</param>
/// <param name="Lines">Every line currently in the cart, in cart order.</param>
/// <param name="Cleared">True only when the tab was closed, so the kitchen drops this tab's
/// section rather than treating it as a fresh empty draft.</param>
public sealed record KdsLiveDraft(
    string DraftId,
    string LocationId,
    string Label,
    string OrderNumber,
    IReadOnlyList<KdsLiveDraftLine> Lines,
    bool Cleared);

/// <summary>A cached <see cref="KdsLiveDraft"/> plus when this KDS last heard from it.</summary>
/// <param name="Draft">The cached draft itself.</param>
/// <param name="ReceivedAt">Local ticks when last received.</param>
public sealed record KdsLiveDraftEntry(KdsLiveDraft Draft, long ReceivedAt);

/// <summary>One draft line reshaped for a kitchen card (<see cref="KdsLiveDraftView"/>).</summary>
/// <param name="Key">The line's correlation key.</param>
/// <param name="Name">The item's own display name.</param>
/// <param name="Qty">Quantity.</param>
/// <param name="Opts">Modifier option names, flat.</param>
/// <param name="Note">The customer's own line note.</param>
public sealed record KdsLiveDraftLineView(
    string Key,
    string Name,
    double Qty,
    IReadOnlyList<string> Opts,
    string Note);

/// <summary>A whole <see cref="KdsLiveDraft"/> reshaped into something the create column can
/// render directly.</summary>
/// <param name="DraftId">Carried verbatim from <see cref="KdsLiveDraft.DraftId"/>.</param>
/// <param name="Label">Carried verbatim from <see cref="KdsLiveDraft.Label"/>.</param>
/// <param name="OrderNumber">Carried verbatim from <see cref="KdsLiveDraft.OrderNumber"/>.</param>
/// <param name="Lines">One per draft line, in the same order.</param>
public sealed record KdsLiveDraftView(
    string DraftId,
    string Label,
    string OrderNumber,
    IReadOnlyList<KdsLiveDraftLineView> Lines)
{
    /// <summary>Value equality that compares <see cref="Lines"/> element by element instead of
    /// by list reference, so an identical draft compares equal. Order-aware: the same items
    /// in a different order are a different presentation.</summary>
    public bool Equals(KdsLiveDraftView? other) =>
        other is not null
        && DraftId == other.DraftId
        && Label == other.Label
        && OrderNumber == other.OrderNumber
        && Lines.SequenceEqual(other.Lines, KdsLiveDraftLogic.LineViewComparer);

    /// <summary>Kept coherent with <see cref="Equals"/> — hashes only <see cref="DraftId"/>,
    /// which already identifies the tab.</summary>
    public override int GetHashCode() => DraftId.GetHashCode(StringComparison.Ordinal);
}
