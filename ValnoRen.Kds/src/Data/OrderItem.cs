/*
 * Holds one order line item as a record of settable properties derived from WireModel. Only ItemId
 * must be set when the object is created, and most other members are nullable, so code reading
 * them must handle absent values.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Garvora.Core.Json;



#nullable enable

namespace ValnoRen.Data;

/// <summary>
/// A menu line item on an Order.
/// </summary>
#nullable enable

public sealed record OrderItem : WireModel
{
    public string? LineId { get; set; }
    public required string ItemId { get; set; }
    public string? ItemName { get; set; }
    /// <summary>
    /// Defaults to 1 when not assigned. Being a double, it can also hold fractional amounts.
    /// </summary>
    public double Quantity { get; set; } = 1;
    public bool? SoldByWeight { get; set; }
    public Dictionary<string, string>? Variants { get; set; }
    public List<string>? Addons { get; set; }
    public Dictionary<string, List<string>>? Modifiers { get; set; }
    public Dictionary<string, string>? ModifierPrefixes { get; set; }
    public string? WorkflowStatus { get; set; }
    public bool? Locked { get; set; }
    public bool? Completed { get; set; }
    public List<OrderInputValue>? InputValues { get; set; }
    public string? Note { get; set; }
    public bool? Held { get; set; }
    public int? Course { get; set; }
    public int? GuestNo { get; set; }
    /// <summary>
    /// Stored as an untyped JSON node, so this type places no shape on its content.
    /// </summary>
    public JsonNode? ComboMembers { get; set; }
    public string? ReadyAt { get; set; }
    public string? AddedAt { get; set; }
    public string? FiredAt { get; set; }
    public bool? PrepAhead { get; set; }
}
