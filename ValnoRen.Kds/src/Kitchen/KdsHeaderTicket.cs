/*
 * Init-only record of one kitchen ticket's header data, compared by value and copied through
 * with-expressions.
 */
namespace ValnoRen.Kitchen;

public sealed record KdsHeaderTicket
{
    /// <summary>
    /// Defaults to "dine-in" whenever an initializer leaves it unset.
    /// </summary>
    public string OrderType { get; init; } = "dine-in";

    /// <summary>
    /// Marked required, so any object initializer that omits HeaderNo fails to compile.
    /// </summary>
    public required string HeaderNo { get; init; }

    public string? TableLabel { get; init; }

    public string? QrCodeName { get; init; }

    public string? TabName { get; init; }

    public string? Source { get; init; }

    public string? CreatedVia { get; init; }

    public string? Channel { get; init; }

    public bool HasDeadline { get; init; }

    public GuestAllergy GuestAllergy { get; init; }

    public int Priority { get; init; }

    public bool Rush { get; init; }

    public bool Pinned { get; init; }

    public bool Reprint { get; init; }

    public bool AddOnLive { get; init; }

    public int PendingCount { get; init; }

    /// <summary>
    /// Nullable so that an unset cutlery count stays distinct from an explicit 0.
    /// </summary>
    public int? Cutlery { get; init; }

    public string? PickupShelf { get; init; }

    public bool Curbside { get; init; }

    public bool VirtualBrand { get; init; }

    public string? WaiterName { get; init; }
}
