using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary> Glovo order refs — the poller matches Glovo -> Shop with these alone. </summary>
public sealed record GlovoRef : WireModel
{
    /// <summary>
    /// Glovo order code (<c>M-</c> prefixed), the polling match key.
    /// </summary>
    public string? OrderCode { get; set; }
}
