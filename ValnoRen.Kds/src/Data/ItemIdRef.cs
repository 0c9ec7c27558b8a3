using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary>
/// One entry of <see cref="OrderCacheEntry.ItemIds"/>.
/// </summary>
public sealed record ItemIdRef : WireModel
{
    public ItemIdRef()
    {
        // Default multiplier 1.
        Qty = 1;
    }

    /// <summary>
    /// System.Text.Json rejects an entry without Id because the member is required.
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// A double allows fractional quantities; when absent, the constructor default of 1 holds.
    /// </summary>
    public double Qty { get; set; }

    public string? S { get; set; }
}
