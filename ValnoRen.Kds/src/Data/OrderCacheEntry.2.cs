/*
 * Holds one cached order as a record whose properties are all nullable, so unset fields stay null.
 * Order lines are referenced through ItemIds, where each ItemIdRef starts at quantity 1 unless one
 * is set.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary>
/// One cached order (<see cref="Persistence.OrdersCacheStore"/>).
/// </summary>
public sealed record OrderCacheEntry : WireModel
{
    public string? InterfaceLanguage { get; set; }

    /// <summary>
    /// Times are kept as strings, with no parsing or format check in this type.
    /// </summary>
    public string? SessionStart { get; set; }

    public string? UpdatedAt { get; set; }

    public string? Timestamp { get; set; }

    public string? LocationId { get; set; }

    public string? OrderNumber { get; set; }

    public int? ItemsCount { get; set; }

    /// <summary>
    /// ItemsCount is stored apart from this list, and nothing here keeps the two equal.
    /// </summary>
    public List<ItemIdRef>? ItemIds { get; set; }

    public string? QrCode { get; set; }

    public string? QrCodeName { get; set; }

    public string? Status { get; set; }

    public string? Source { get; set; }

    public string? OrderType { get; set; }

    public string? WaiterName { get; set; }

    public string? CustomerName { get; set; }

    public string? CourierName { get; set; }

    public string? CourierPhone { get; set; }

    public string? CourierEta { get; set; }

    public string? CourierArrivedAt { get; set; }

    public string? CourierPickedUpAt { get; set; }

    public bool? HandedOver { get; set; }

    public string? PlacedAt { get; set; }

    public string? ScheduledFor { get; set; }

    public int? EtaMinutes { get; set; }

    public string? PromisedReadyAt { get; set; }

    public bool? GuestDraft { get; set; }

    /// <summary>
    /// Held as raw JSON nodes, so their shape is not checked here.
    /// </summary>
    public JsonNode? Cutlery { get; set; }

    public JsonNode? Curbside { get; set; }

    public JsonNode? PickupShelf { get; set; }
}
