using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

/// <summary>
/// The answer to one submitted signal. <see cref="DeliveryStatus"/> is "success", "failed" or "pending" (journaled, not
/// delivered yet; <see cref="OperationId"/> is then the journal id to wait on).
/// </summary>
public sealed record SignalResult(bool Success, string DeliveryStatus, string? OperationId = null, string? Error = null, JsonNode? Ack = null);

/// <summary>The POS menu profile <c>users/{owner}/menu-items.json</c> and its external name dictionary.</summary>
public static class MenuItemsExternal
{
    public static string ProfileKey(string ownerId) => $"users/{ownerId}/menu-items.json";

    public static string DictKey(string ownerId) => $"users/{ownerId}/menu-items.dict.json";

    /// <summary>True when the profile keeps its names in the external dictionary (<c>"external": true</c>).</summary>
    public static bool IsExternal(string raw) =>
        Parse(raw) is JsonObject root && root["external"] is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>
    /// The flat (id, node) list of the menu: the profile's <c>menu-items</c> map (or the root map itself; an
    /// <c>items</c> array is keyed by each node's id). With a dictionary <c>{ "&lt;id&gt;": { "&lt;locale&gt;": "name" } }</c>
    /// its names are laid over each node's <c>nameTranslations</c>. Null when the profile is not a readable menu.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, JsonNode?>>? Entries(string raw, string? externalRaw)
    {
        if (Parse(raw) is not JsonObject root) return null;
        JsonNode? menu = root["menu-items"] ?? root["items"] ?? root;
        List<KeyValuePair<string, JsonNode?>> entries = menu switch
        {
            JsonObject map => map.Where(kv => kv.Value is JsonObject).Select(kv => KeyValuePair.Create(kv.Key, kv.Value)).ToList(),
            JsonArray list => list.OfType<JsonObject>().Select(n => KeyValuePair.Create(n["id"]?.ToString() ?? "", (JsonNode?)n)).ToList(),
            _ => [],
        };
        if (Parse(externalRaw) is not JsonObject dict) return entries;
        return entries.Select(kv =>
        {
            if (kv.Value is not JsonObject node || dict[node["id"]?.ToString() ?? kv.Key] is not JsonObject names) return kv;
            var copy = (JsonObject)node.DeepClone();
            if (copy["nameTranslations"] is not JsonObject translations) copy["nameTranslations"] = translations = new JsonObject();
            foreach (var (locale, name) in names) translations[locale] = name?.DeepClone();
            return KeyValuePair.Create(kv.Key, (JsonNode?)copy);
        }).ToList();
    }

    private static JsonNode? Parse(string? raw)
    {
        if (raw is null) return null;
        try { return JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
    }
}
