using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// What the unsettled journal rows will do to each order, laid over the canon until the server
/// has it: line statuses (keyed <c>lineId</c> or <c>idx-{index}</c>), order status, hand-over and
/// created orders.
/// </summary>
public static class OrderOverlay
{
    public sealed record Patch
    {
        public required string OrderId { get; init; }
        public required string DomainFolder { get; init; }
        public string? LocationId { get; init; }
        public string? Status { get; init; }
        public bool HandedOver { get; init; }
        public IReadOnlyDictionary<string, string> Lines { get; init; } = new Dictionary<string, string>();
        public JsonObject? CreatePayload { get; init; }
    }

    private static readonly HashSet<string> Terminal = ["cancelled", "rejected"];

    /// <summary>Patches keyed by upper-cased order id; rejected and quarantined rows are skipped.</summary>
    public static IReadOnlyDictionary<string, Patch> Pending(IReadOnlyList<CommandRecord> records)
    {
        var map = new Dictionary<string, Patch>(StringComparer.Ordinal);
        foreach (var rec in records)
        {
            if (rec.State == CommandState.Rejected || rec.IsQuarantined) continue;
            if (SignalRoutes.Parse(rec.Route) is not SignalRoutes.Route.Order route) continue;
            JsonObject? payload;
            string? type;
            try
            {
                var env = JsonNode.Parse(rec.EnvelopeJson) as JsonObject;
                payload = env?["payload"] as JsonObject;
                type = (string?)env?["type"];
            }
            catch (Exception) { continue; }
            if (payload is null) continue;
            var key = route.OrderId.ToUpperInvariant();
            var p = map.GetValueOrDefault(key) ?? new Patch { OrderId = route.OrderId, DomainFolder = route.DomainFolder, LocationId = rec.LocationId };
            var lines = new Dictionary<string, string>(p.Lines);
            foreach (var c in payload["itemChanges"] as JsonArray ?? [])
                if (c is JsonObject o && Str(o["workflowStatus"]) is { } ws)
                    lines[Str(o["lineId"]) ?? $"idx-{(int?)o["index"] ?? 0}"] = ws;
            map[key] = p with
            {
                Lines = lines,
                Status = Str(payload["status"]) ?? p.Status,
                HandedOver = p.HandedOver || payload["handedOver"] is JsonValue h && h.TryGetValue(out bool b) && b,
                CreatePayload = type == "order.create" ? (JsonObject)payload.DeepClone() : p.CreatePayload,
            };
        }
        return map;
    }

    /// <summary>The overlay line status wins unless the canon line is already terminal.</summary>
    public static string? RebaseLine(string? current, string? overlay) =>
        overlay is null || current is not null && Terminal.Contains(current) ? current : overlay;

    /// <summary>The order status with the patch laid over it; a terminal canon status stays.</summary>
    public static string RebaseStatus(string? status, Patch? p) =>
        RebaseLine(status, p?.Status) ?? "new";

    /// <summary>Created-order patches whose ids the canon does not carry yet (ids upper-cased).</summary>
    public static IEnumerable<Patch> CreatedNotInCanon(IReadOnlyDictionary<string, Patch> patches, IReadOnlySet<string> canonUpper) =>
        patches.Where(kv => kv.Value.CreatePayload is not null && !canonUpper.Contains(kv.Key)).Select(kv => kv.Value);

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
