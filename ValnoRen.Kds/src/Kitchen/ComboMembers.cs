using System.Text.Json;
using System.Text.Json.Nodes;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// A combo line's per-member stages, stored on the order item as
/// <c>comboMembers: { memberKey: { workflowStatus, preparingAt, readyAt } }</c>. A member with no
/// entry of its own follows the line's status.
/// </summary>
public static class ComboMembers
{
    /// <summary>The member's workflow status: its own entry, else the line's.</summary>
    public static string? MemberStatus(OrderItem item, string memberKey) =>
        Read(item.ComboMembers).GetValueOrDefault(memberKey)?.WorkflowStatus ?? LineStatus(item);

    /// <summary>
    /// The legacy locked / completed flags of a status, as the order signal writes them: only
    /// new, rejected and cancelled are unlocked; served and paid are completed.
    /// </summary>
    public static (bool? Locked, bool? Completed) LegacyFlagsOf(string? workflowStatus)
    {
        var s = workflowStatus ?? "new";
        return (s is not ("new" or "rejected" or "cancelled"), s is "served" or "paid");
    }

    /// <summary>
    /// Sets the given members' statuses over the stored ones (every key in
    /// <paramref name="memberKeys"/> gets an entry; the rest keep theirs or the line's) and derives the line's status: one shared
    /// status is the line's, a mixed combo is "preparing".
    /// </summary>
    public static ComboApplied Apply(OrderItem stored, IReadOnlyList<string> memberKeys, IReadOnlyDictionary<string, string> statuses)
    {
        var members = new Dictionary<string, ComboMemberState>(Read(stored.ComboMembers), StringComparer.Ordinal);
        var line = LineStatus(stored);
        foreach (var key in memberKeys.Concat(statuses.Keys).Concat(members.Keys.ToList()).Distinct(StringComparer.Ordinal).ToList())
        {
            var cur = members.GetValueOrDefault(key) ?? new ComboMemberState();
            members[key] = cur with { WorkflowStatus = statuses.GetValueOrDefault(key) ?? cur.WorkflowStatus ?? line };
        }
        var distinct = members.Values.Select(m => m.WorkflowStatus).Distinct().ToList();
        return new ComboApplied(members, distinct.Count == 1 && distinct[0] is { } one ? one : "preparing");
    }

    /// <summary>The members as the stored <c>comboMembers</c> object; null when there are none.</summary>
    public static JsonNode? ToJson(IReadOnlyDictionary<string, ComboMemberState> members)
    {
        if (members.Count == 0) return null;
        var o = new JsonObject();
        foreach (var (key, m) in members)
        {
            var e = new JsonObject();
            if (m.WorkflowStatus is not null) e["workflowStatus"] = m.WorkflowStatus;
            if (m.PreparingAt is not null) e["preparingAt"] = m.PreparingAt;
            if (m.ReadyAt is not null) e["readyAt"] = m.ReadyAt;
            o[key] = e;
        }
        return o;
    }

    private static string LineStatus(OrderItem item) =>
        item.WorkflowStatus ?? KitchenLogic.DeriveWorkflowStatus(item.Locked, item.Completed);

    /// <summary>A missing or malformed node reads as no members; non-object entries are skipped.</summary>
    private static IReadOnlyDictionary<string, ComboMemberState> Read(JsonNode? raw)
    {
        var result = new Dictionary<string, ComboMemberState>(StringComparer.Ordinal);
        if (raw is not JsonObject o) return result;
        foreach (var (key, node) in o)
            if (node is JsonObject m)
                result[key] = new ComboMemberState(Str(m["workflowStatus"]), Str(m["preparingAt"]), Str(m["readyAt"]));
        return result;
    }

    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}
