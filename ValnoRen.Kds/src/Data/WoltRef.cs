using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary> Wolt order refs — G3 imports wolt#NNN id/ref + VIRTUAL-ORDER for posting/sync. </summary>
public sealed record WoltRef : WireModel
{
    /// <summary>
    /// The human-facing Wolt number (Order.id / human_readable_number, just "NNN") — what cooks read off the
    /// ticket (announce-at-pickup). Posting resolves it against Wolt for the real internal order id; sync keys
    /// the committed guest order by it.
    /// </summary>
    public string? WoltOrderNumber { get; set; }
}
