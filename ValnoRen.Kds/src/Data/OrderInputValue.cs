using System;
using Garvora.Core.Json;



#nullable enable

namespace ValnoRen.Data;

/// <summary>
/// A custom input value an order item carries.
/// </summary>
#nullable enable

public sealed record OrderInputValue : WireModel
{
    /// <summary>
    /// Defaults to an empty string rather than null when the payload has no field ID.
    /// </summary>
    public string FieldId { get; set; } = "";
    public string? Label { get; set; }
    public string? Type { get; set; }
    public string? Value { get; set; }
    public string? FileKey { get; set; }
}
