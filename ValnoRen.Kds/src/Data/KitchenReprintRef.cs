using Garvora.Core.Json;
using System.Text.Json.Nodes;

namespace ValnoRen.Data;

/// <summary>
/// Kitchen-initiated reprint request for `se.garvora.order.kitchenReprint.v1`.
/// </summary>
public sealed record KitchenReprintRef : WireModel
{
    /// <summary>
    /// Monotonically increasing reprint request id. Retries use the existing N so splits cannot double-fire.
    /// </summary>
    public double? N { get; set; } // wire out-ranges int; double accepts any JSON number

    /// <summary>
    /// Kitchen request time (ISO 8601 / RFC 3339, UTC).
    /// </summary>
    public string? At { get; set; }

    /// <summary>
    /// Optional request label; BY is audit/debug only and never affects printer selection.
    /// </summary>
    public string? By { get; set; }
}
