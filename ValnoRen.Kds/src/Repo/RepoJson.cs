/*
 * Readers for System.Text.Json node trees that return null instead of throwing when a value is
 * absent, malformed or of the wrong JSON kind.
 */
using System.Text.Json.Nodes;

namespace ValnoRen.Repo;

/// <summary>Помощники чтения дерева JSON.</summary>
internal static class RepoJson
{
    /// <summary>
    /// Only JsonException is caught. Malformed text and a non-object root, such as an array, both
    /// give null.
    /// </summary>
    public static JsonObject? ParseObject(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>JSON-строка ровно; null — иначе (число/объект/null).</summary>
    public static string? Str(this JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>()
            : null;

    /// <summary>Непустая пробелами строка; иначе null.</summary>
    public static string? NonBlank(this JsonObject? o, string key) =>
        o.Str(key) is { } s && s.Trim() != string.Empty ? s : null;

    /// <summary>
    /// Only JSON numbers count; a numeric string such as "3" gives null.
    /// </summary>
    public static double? Num(this JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number && v.TryGetValue(out double d)
            ? d
            : null;

    /// <summary>Целое из JSON-строки или числа; иначе null.</summary>
    public static int? IntOrNull(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        // A number is reparsed from its JSON text, so 7 gives 7 but 7.0 gives null.
        string? text = v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
            _ => null,
        };

        // Only a leading sign is allowed: "-3" parses, while " 3" and values beyond the int range
        // give null.
        return int.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var i)
            ? i : null;
    }
}
