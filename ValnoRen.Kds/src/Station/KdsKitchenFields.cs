/*
 * Checks JSON documents against a kitchen whitelist and returns the first violation found. Check
 * parses the doc, allows only the top-level keys status and itemChanges, and hands each
 * itemChanges element to Item. Item checks the element's keys against ItemKeys, its address, and
 * the type of each field. IsKitchen and DocOf build on Check: DocOf strips a conversation's
 * chainId tag first and returns the stripped text. Str and IsStatus accept only real JSON strings.
 */
using System.Text.Json.Nodes;

namespace ValnoRen.Station;

/// <summary>
/// Белый список кухонного интерфейса KDS: у дока только <c>status</c> и <c>itemChanges</c>,
/// у позиции — только <see cref="ItemKeys"/>.
/// </summary>
public static class KdsKitchenFields
{
    /// <summary>Значения <c>status</c> заказа, что пускает кухня.</summary>
    public static readonly IReadOnlySet<string> OrderStatuses =
        new HashSet<string>(StringComparer.Ordinal) { "in_progress", "ready" };

    /// <summary>Допустимые статусы позиции <c>workflowStatus</c>.</summary>
    public static readonly IReadOnlySet<string> WorkflowStatuses =
        new HashSet<string>(StringComparer.Ordinal) { "new", "accepted", "preparing", "ready", "served", "rejected", "cancelled" };

    /// <summary>Поля позиции кухни.</summary>
    public static readonly IReadOnlySet<string> ItemKeys =
        new HashSet<string>(StringComparer.Ordinal) { "lineId", "index", "workflowStatus", "locked", "completed", "comboMembers", "comboMemberKeys" };

    public const string Forbidden = "kitchen_field_forbidden";

    /// <summary>
    /// Все поля дока ⊆ белого списка кухни → <c>null</c>; <b>любая ошибка → причина отказа</b>.
    /// </summary>
    public static string? Check(string doc)
    {
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(doc); }
        catch (System.Text.Json.JsonException) { return "doc не JSON"; }
        if (parsed is not JsonObject obj) return "doc не объект";
        // An empty object such as "{}" is rejected even though it contains no forbidden key.
        if (obj.Count == 0) return "doc пуст";
        foreach (var (key, _) in obj)
            if (key is not ("itemChanges" or "status")) return $"поле \"{key}\" не кухни";
        // Str yields null for non-strings, so "status": 1 fails just like an unlisted value such
        // as "served".
        if (obj.ContainsKey("status") && (Str(obj["status"]) is not { } s || !OrderStatuses.Contains(s)))
            return "статус заказа не кухни";
        if (obj.ContainsKey("itemChanges"))
        {
            if (obj["itemChanges"] is not JsonArray arr) return "itemChanges не массив";
            // Stops at the first bad element and appends its position, for example
            // "(itemChanges[2])"; an empty array passes.
            for (var i = 0; i < arr.Count; i++)
                if (Item(arr[i]) is { } violation) return $"{violation} (itemChanges[{i}])";
        }
        return null;
    }

    public static bool IsKitchen(string doc) => Check(doc) is null;

    /// <summary>
    /// Полезная нагрузка разговора → кухонный <b>док</b> (без тега <c>chainId</c>) или <c>null</c>,
    /// если это не жест кухни.
    /// </summary>
    public static string? DocOf(string payloadJson)
    {
        JsonObject obj;
        // A valid JSON value that is not an object, such as an array or 42, is turned into a
        // JsonException so the same catch returns null.
        try { obj = JsonNode.Parse(payloadJson) as JsonObject ?? throw new System.Text.Json.JsonException("не объект"); }
        catch (System.Text.Json.JsonException) { return null; }
        // Removed before checking; otherwise the top-level key loop in Check would reject chainId
        // as a non-kitchen field.
        obj.Remove("chainId"); // тег разговора, не поле док
        var text = obj.ToJsonString();
        // Returns the re-serialized text without chainId, not the original payload.
        return IsKitchen(text) ? text : null;
    }

    /// <summary>Одна позиция — только поля кухни, ровно один адрес (<c>lineId|index</c>); иначе причина отказа.</summary>
    private static string? Item(JsonNode? raw)
    {
        if (raw is not JsonObject item) return "позиция не объект";
        foreach (var (key, _) in item)
            if (!ItemKeys.Contains(key)) return $"поле позиции \"{key}\" не кухни";
        var hasLine = item.ContainsKey("lineId");
        var hasIndex = item.ContainsKey("index");
        // Both keys present or both absent fail alike: an item needs exactly one address.
        if (hasLine == hasIndex) return "у позиции не ровно один адрес (lineId|index)";
        // lineId must be a non-empty JSON string. Otherwise index must be a non-negative number
        // that fits a long, and its raw text may hold no '.' or exponent, so 3 passes but 3.0 and
        // 3e0 fail.
        if (hasLine)
        {
            if (Str(item["lineId"]) is not { Length: > 0 }) return "lineId не строка";
        }
        else if (item["index"] is not JsonValue { } v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number
            || !v.TryGetValue(out long idx) || idx < 0 || v.ToJsonString().Contains('.') || v.ToJsonString().Contains('e', StringComparison.OrdinalIgnoreCase))
            return "index не целое ≥ 0";
        // workflowStatus is optional, but when present it must be a string from WorkflowStatuses.
        if (item.ContainsKey("workflowStatus") && !IsStatus(item["workflowStatus"])) return "статус позиции не кухни";
        // Ровно boolean: строка "true" или число 1 — причина отказа.
        foreach (var key in new[] { "locked", "completed" })
            if (item.ContainsKey(key) && item[key] is not JsonValue { } flag || item.ContainsKey(key) && item[key] is JsonValue f && f.GetValueKind() is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
                return $"{key} не boolean";
        // Члены комбо — только их статус.
        if (item.ContainsKey("comboMembers"))
        {
            if (item["comboMembers"] is not JsonObject members) return "comboMembers не объект";
            // Each member must be an object with exactly one key, and that key must be a valid
            // workflowStatus. For example, {"a":{"workflowStatus":"ready"}} passes, while an extra
            // key or a different key fails.
            foreach (var (k, member) in members)
                if (member is not JsonObject { Count: 1 } m || !IsStatus(m["workflowStatus"])) return $"член комбо \"{k}\" не кухни";
        }
        if (item.ContainsKey("comboMemberKeys"))
        {
            if (item["comboMemberKeys"] is not JsonArray keys) return "comboMemberKeys не массив";
            // Any non-string element, including JSON null, fails; an empty array passes.
            if (keys.Any(k => Str(k) is null)) return "comboMemberKeys — не строки";
        }
        return null;
    }

    private static bool IsStatus(JsonNode? v) => Str(v) is { } s && WorkflowStatuses.Contains(s);

    /// <summary>
    /// Returns the value only for the String kind; numbers, booleans and null nodes give null.
    /// </summary>
    private static string? Str(JsonNode? v) => v is JsonValue { } val && val.GetValueKind() == System.Text.Json.JsonValueKind.String ? val.GetValue<string>() : null;
}
