using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Canon;

/// <summary>The kitchen settings' station-set switch: parse the settings root, build the canon patch.</summary>
public static class KdsStationSetSwitch
{
    /// <summary>The root object of kds-settings.json; null for bad JSON or a non-object root.</summary>
    public static JsonObject? ParseSettings(string json)
    {
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// <c>{ "stationSets": [...] }</c> with <paramref name="setId"/> the only active set of <paramref name="locationId"/>
    /// (null = none active); sets of other locations are copied unchanged. Null when <paramref name="stationSets"/> is not
    /// an array or <paramref name="setId"/> is not a set of that location.
    /// </summary>
    public static JsonObject? Patch(JsonNode? stationSets, string locationId, string? setId)
    {
        if (stationSets is not JsonArray sets) return null;
        var mine = sets.OfType<JsonObject>().Where(s => s["locationId"]?.ToString() == locationId).ToList();
        if (setId is not null && mine.All(s => s["id"]?.ToString() != setId)) return null;
        var copy = new JsonArray();
        foreach (JsonNode? node in sets)
        {
            JsonNode? item = node?.DeepClone();
            if (item is JsonObject set && set["locationId"]?.ToString() == locationId)
                set["active"] = setId is not null && set["id"]?.ToString() == setId;
            copy.Add(item);
        }
        return new JsonObject { ["stationSets"] = copy };
    }
}

public enum LocationCanonOutcome { Ok, Unavailable, Forbidden }

public sealed record LocationCanonResult(LocationCanonOutcome Outcome);

/// <summary>
/// Writes a per-location canon document. On this machine the API base is a <c>file:</c> URL of the data bucket folder
/// (see <c>Brands.Local</c>); the document is <c>users/{owner}/{canon}.json</c> of the owner whose profile lists the
/// location. The patch merges into it (JSON merge patch; arrays of objects with an <c>id</c> merge by id). Answers
/// Unavailable when the folder or document is missing or the patch names entries the document no longer has,
/// Forbidden when no owner holds the location or the patch changes another location's entry.
/// Any other API base is Unavailable: no remote host is called.
/// </summary>
#pragma warning disable CS9113 // the HTTP client is never used: writes stay on this machine
public sealed class LocationCanonClient(HttpClient http)
#pragma warning restore CS9113
{
    public static string NewOperationId() => Guid.NewGuid().ToString("N");

    public async Task<LocationCanonResult> WriteAsync(string apiBase, string? idToken, string canon, string locationId,
        JsonObject patch, string operationId)
    {
        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var api) || !api.IsFile || !Directory.Exists(Path.Combine(api.LocalPath, "users")))
            return new(LocationCanonOutcome.Unavailable);
        string? owner = Directory.EnumerateDirectories(Path.Combine(api.LocalPath, "users"))
            .FirstOrDefault(dir => Holds(dir, locationId));
        if (owner is null) return new(LocationCanonOutcome.Forbidden);
        string path = Path.Combine(owner, canon + ".json");
        if (!File.Exists(path) || KdsStationSetSwitch.ParseSettings(await File.ReadAllTextAsync(path)) is not { } doc)
            return new(LocationCanonOutcome.Unavailable);
        var outcome = Merge(doc, patch, locationId);
        if (outcome != LocationCanonOutcome.Ok) return new(outcome);
        string tmp = path + "." + operationId + ".tmp";
        await File.WriteAllTextAsync(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
        return new(LocationCanonOutcome.Ok);
    }

    /// <summary>The owner folder lists the location in its profile or has a folder for it.</summary>
    private static bool Holds(string ownerDir, string locationId)
    {
        if (Directory.Exists(Path.Combine(ownerDir, "locations", locationId))) return true;
        string profile = Path.Combine(ownerDir, "userprofile.json");
        return File.Exists(profile) && KdsStationSetSwitch.ParseSettings(File.ReadAllText(profile))?["locations"] is JsonObject locs
            && locs.ContainsKey(locationId);
    }

    private static LocationCanonOutcome Merge(JsonObject doc, JsonObject patch, string locationId)
    {
        foreach (var (key, value) in patch.ToList())
        {
            if (value is null) { doc.Remove(key); continue; }
            if (value is JsonObject sub && doc[key] is JsonObject target)
            {
                var inner = Merge(target, sub, locationId);
                if (inner != LocationCanonOutcome.Ok) return inner;
                continue;
            }
            if (value is JsonArray items && doc[key] is JsonArray current && items.All(i => i is JsonObject o && o["id"] is not null))
            {
                var byId = current.OfType<JsonObject>().Where(o => o["id"] is not null).ToDictionary(o => o["id"]!.ToString());
                foreach (JsonObject item in items.Cast<JsonObject>())
                {
                    if (!byId.TryGetValue(item["id"]!.ToString(), out var old)) return LocationCanonOutcome.Unavailable;
                    bool foreign = (old["locationId"] ?? item["locationId"])?.ToString() is { } loc && loc != locationId;
                    if (foreign && !JsonNode.DeepEquals(old, item)) return LocationCanonOutcome.Forbidden;
                }
                foreach (JsonObject item in items.Cast<JsonObject>())
                {
                    var old = byId[item["id"]!.ToString()];
                    current[current.IndexOf(old)] = item.DeepClone();
                }
                continue;
            }
            doc[key] = value.DeepClone();
        }
        return LocationCanonOutcome.Ok;
    }
}
