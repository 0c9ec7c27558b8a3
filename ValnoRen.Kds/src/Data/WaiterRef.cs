using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary> Who placed a waiter-app-placed order — null on direct QR placements. </summary>
public sealed record WaiterRef : WireModel
{
    /// <summary>
    /// The waiter's Google identity (account id); the group posting callback resolves it against the shop's
    /// waiter groups' member sheets to decide what to reveal.
    /// </summary>
    public string? Sub { get; set; }

    /// <summary>
    /// The device composition user name at placement; C4 squelched shops don't see it, matching the receipt.
    /// </summary>
    public string? Name { get; set; }
}
