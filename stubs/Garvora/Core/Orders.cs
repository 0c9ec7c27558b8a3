using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Orders;

/// <summary>Curbside pickup facts: parking spot, car, and whether the guest has arrived.</summary>
public sealed record OrderCurbside(bool Arrived, string? Spot = null, string? Vehicle = null, string? Color = null, string? Plate = null);

/// <summary>
/// Handoff facts of an order: the cutlery count (0 = no cutlery), the curbside pickup and the pickup shelf label.
/// </summary>
public sealed record OrderHandoffExtras(int? Cutlery, OrderCurbside? Curbside, string? PickupShelf)
{
    public static OrderHandoffExtras Empty { get; } = new(null, null, null);

    public bool IsEmpty => Cutlery is null && Curbside is null && string.IsNullOrEmpty(PickupShelf);

    /// <summary>The facts <paramref name="other"/> has win; the rest stay.</summary>
    public OrderHandoffExtras OverlaidWith(OrderHandoffExtras other) =>
        new(other.Cutlery ?? Cutlery, other.Curbside ?? Curbside, string.IsNullOrEmpty(other.PickupShelf) ? PickupShelf : other.PickupShelf);
}

/// <summary>Lenient parsers of the handoff wire nodes.</summary>
public static class OrderHandoff
{
    /// <summary>From the orders-list entry fields; an attendance node with <c>arrived</c>/<c>arrivedAt</c> marks the curbside guest arrived.</summary>
    public static OrderHandoffExtras FromFields(JsonNode? cutlery, JsonNode? attendance, JsonNode? curbside, JsonNode? pickupShelf)
    {
        OrderCurbside? curb = Curbside(curbside);
        if (curb is not null && !curb.Arrived && IsArrived(attendance as JsonObject)) curb = curb with { Arrived = true };
        return new(Cutlery(cutlery), curb, Shelf(pickupShelf));
    }

    /// <summary>From the order document: the curbside facts are the <c>curbside</c> part of <c>pickup</c>, or pickup itself when it carries car/spot facts.</summary>
    public static OrderHandoffExtras FromOrderFields(JsonNode? cutlery, JsonNode? pickup, JsonNode? pickupShelf)
    {
        JsonNode? curbside = pickup is JsonObject p
            ? p["curbside"] ?? (new[] { "spot", "parkingSpot", "vehicle", "car", "plate", "carPlate", "arrivedAt" }.Any(p.ContainsKey) ? p : null)
            : null;
        return new(Cutlery(cutlery), Curbside(curbside), Shelf(pickupShelf));
    }

    /// <summary>"{spotLabel} {spot} · car · colour · plate" of the known facts; "" when none is known.</summary>
    public static string Summary(OrderCurbside curbside, string spotLabel)
    {
        var parts = new List<string>();
        if (curbside.Spot is { Length: > 0 } spot) parts.Add($"{spotLabel} {spot}".Trim());
        foreach (string? s in new[] { curbside.Vehicle, curbside.Color, curbside.Plate })
            if (!string.IsNullOrWhiteSpace(s)) parts.Add(s);
        return string.Join(" · ", parts);
    }

    /// <summary>A count: a number or <c>{count}</c>; "left-out"/"none"/"no" = 0; "in-bag"/"ask"/true = 1; else unknown.</summary>
    private static int? Cutlery(JsonNode? node) => node switch
    {
        JsonObject o => Cutlery(o["count"] ?? o["value"] ?? o["choice"]),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number
            && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) => Math.Max(0, (int)n),
        JsonValue v when v.GetValueKind() == JsonValueKind.True => 1,
        JsonValue v when v.GetValueKind() == JsonValueKind.False => 0,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>().Trim().ToLowerInvariant() switch
        {
            "left-out" or "none" or "no" => 0,
            "in-bag" or "ask" or "yes" => 1,
            var s when int.TryParse(s, out int n) => Math.Max(0, n),
            _ => null,
        },
        _ => null,
    };

    private static OrderCurbside? Curbside(JsonNode? node) => node switch
    {
        JsonObject o when o["enabled"] is JsonValue e && e.GetValueKind() == JsonValueKind.False => null,
        JsonObject o => new(IsArrived(o), Text(o, "spot", "parkingSpot", "bay"), Text(o, "vehicle", "car", "carModel"),
            Text(o, "color", "colour", "carColor"), Text(o, "plate", "carPlate", "licensePlate")),
        JsonValue v when v.GetValueKind() == JsonValueKind.True => new(false),
        _ => null,
    };

    /// <summary><c>{enabled, shelf}</c> gives the shelf when enabled; a plain string is the shelf.</summary>
    private static string? Shelf(JsonNode? node) => node switch
    {
        JsonObject o when o["enabled"] is JsonValue e && e.GetValueKind() == JsonValueKind.True => Text(o, "shelf"),
        JsonValue v when v.GetValueKind() == JsonValueKind.String && v.GetValue<string>().Trim() is { Length: > 0 } s => s,
        _ => null,
    };

    private static bool IsArrived(JsonObject? o) =>
        o is not null && ((o["arrived"] is JsonValue a && a.GetValueKind() == JsonValueKind.True) || Text(o, "arrivedAt") is not null);

    private static string? Text(JsonObject o, params string[] keys) =>
        keys.Select(k => o[k] is JsonValue v && v.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? v.ToString().Trim() : null)
            .FirstOrDefault(s => !string.IsNullOrEmpty(s));
}

/// <summary>The localized word a modifier prefix code (no, extra, light, side) puts before the option label.</summary>
public static class ModifierPrefixWords
{
    private static readonly Dictionary<string, Dictionary<string, string>> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new() { ["no"] = "no", ["extra"] = "extra", ["light"] = "light", ["side"] = "on the side" },
        ["ru"] = new() { ["no"] = "без", ["extra"] = "двойной", ["light"] = "немного", ["side"] = "отдельно" },
        ["uk"] = new() { ["no"] = "без", ["extra"] = "подвійний", ["light"] = "трохи", ["side"] = "окремо" },
        ["de"] = new() { ["no"] = "ohne", ["extra"] = "extra", ["light"] = "wenig", ["side"] = "separat" },
        ["es"] = new() { ["no"] = "sin", ["extra"] = "extra", ["light"] = "poco", ["side"] = "aparte" },
        ["fr"] = new() { ["no"] = "sans", ["extra"] = "extra", ["light"] = "peu de", ["side"] = "à part" },
        ["pl"] = new() { ["no"] = "bez", ["extra"] = "extra", ["light"] = "mało", ["side"] = "osobno" },
        ["hy"] = new() { ["no"] = "առանց", ["extra"] = "լրացուցիչ", ["light"] = "քիչ", ["side"] = "առանձին" },
    };

    /// <summary>"{word} {label}"; a null or unknown prefix leaves the label as it is. Unknown locales use English.</summary>
    public static string Label(string label, string? prefix, string locale)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return label;
        var words = Words.GetValueOrDefault(locale.Split('-', '_')[0]) ?? Words["en"];
        return words.TryGetValue(prefix.Trim(), out var word) ? $"{word} {label}" : label;
    }
}
