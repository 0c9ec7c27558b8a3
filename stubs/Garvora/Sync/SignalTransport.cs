using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Session;
using Garvora.Core.Models;
using Garvora.Core.Storage;

namespace Garvora.Sync;

/// <summary>
/// The human transport of order signals. No server exists: the signal is applied here, at once,
/// to the stored order document (under the brand's OrdersPublicBase) and to the owner's orders list,
/// and answered applied, or rejected with a code when the order or a line is missing.
/// </summary>
public sealed class SignalTransport(IS3Storing storage, SessionManager sessions) : ICommandTransport
{
    public async Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct)
    {
        var rec = command.Record;
        if (SignalRoutes.Parse(rec.Route) is not SignalRoutes.Route.Order route)
            return new SendResult.Unreadable($"bad route {rec.Route}");
        JsonObject? payload;
        try { payload = (JsonNode.Parse(rec.EnvelopeJson) as JsonObject)?["payload"] as JsonObject; }
        catch (System.Text.Json.JsonException e) { return new SendResult.Unreadable(e.Message); }
        if (payload is null) return new SendResult.Unreadable("no payload");
        try
        {
            var code = await LocalServer.ApplyOrderAsync(storage, sessions, route.DomainFolder, route.OrderId, payload, ct).ConfigureAwait(false);
            return new SendResult.Answered(code is null ? new ServerOutcome.Applied() : new ServerOutcome.Rejected(code, null));
        }
        catch (NotSignedInException) { return new SendResult.Unauthorized("not_signed_in"); }
        catch (IOException e) { return new SendResult.Retryable(e.Message, null); }
        catch (System.Text.Json.JsonException) { return new SendResult.Answered(new ServerOutcome.Rejected("order_unreadable", null)); }
    }

    /// <summary>Signals are applied on send, so no receipt is ever left to read.</summary>
    public Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct) =>
        Task.FromResult<ReceiptRead>(ReceiptRead.NotFoundValue);

    /// <summary>For a row answered <c>signal_stored</c>: the receipt's <c>storedAt</c> (unix ms).</summary>
    public static long? StoredAt(string? code, string? receiptJson)
    {
        if (code != "signal_stored" || string.IsNullOrEmpty(receiptJson)) return null;
        try { return (JsonNode.Parse(receiptJson) as JsonObject)?["storedAt"] is JsonValue v && v.TryGetValue(out long ms) ? ms : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>The server's side of the signals, done on the data folder.</summary>
internal static class LocalServer
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly HashSet<string> Handled = ["itemChanges", "courierLifecycleCmd", "courier", "kitchenMsgOp"];

    private static string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Applies an <c>order.update</c> payload; null = applied, else the refusal code.</summary>
    public static async Task<string?> ApplyOrderAsync(IS3Storing s3, SessionManager sessions, string domain, string orderId, JsonObject payload, CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var brand = sessions.Brand;
        var path = DocPath(brand.OrdersPublicBase, domain, orderId);
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (path is null || !File.Exists(path)) return "order_not_found";
            if (JsonNode.Parse(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)) is not JsonObject doc) return "order_unreadable";
            var now = NowIso();
            if (ApplyToDoc(doc, payload, now) is { } code) return code;
            doc["updatedAt"] = now;
            await WriteAsync(path, doc.ToJsonString(), ct).ConfigureAwait(false);

            // The orders list entry follows the document: status, hand-over, custody.
            var key = $"users/{owner}/orders.user.json";
            JsonNode? node;
            try { node = JsonNode.Parse(await s3.DownloadTextAsync(brand.DataBucket, key, ct).ConfigureAwait(false)); }
            catch (Exception e) when (e is not OperationCanceledException) { return null; }
            if (node is not JsonObject list) return null;
            if (list.FirstOrDefault(kv => string.Equals(kv.Key, orderId, StringComparison.OrdinalIgnoreCase)).Value is not JsonObject entry) return null;
            foreach (var k in new[] { "status", "handedOver", "handedOverAt" })
                if (payload.ContainsKey(k)) entry[k] = payload[k]?.DeepClone();
            if ((payload["courier"] as JsonObject)?["pickedUpAt"] is { } pickedUp) entry["courierPickedUpAt"] = pickedUp.DeepClone();
            if (payload.ContainsKey("courierLifecycleCmd")) entry.Remove("courierCustody");
            entry["updatedAt"] = now;
            await s3.UploadTextAsync(brand.DataBucket, key, list.ToJsonString(), ct).ConfigureAwait(false);
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>The file behind <c>{OrdersPublicBase}/{DOMAIN}/{ORDERID}.order.json</c>; null when the base is not a file URL.</summary>
    private static string? DocPath(string publicBase, string domain, string orderId) =>
        Uri.TryCreate($"{publicBase.TrimEnd('/')}/{domain.ToUpperInvariant()}/{orderId.ToUpperInvariant()}.order.json", UriKind.Absolute, out var u) && u.IsFile
            ? u.LocalPath : null;

    private static string? ApplyToDoc(JsonObject doc, JsonObject payload, string now)
    {
        var items = doc["items"] as JsonArray;
        foreach (var change in (payload["itemChanges"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var lineId = Str(change["lineId"]);
            var index = change["index"] is JsonValue iv && iv.TryGetValue(out int i) ? i : -1;
            var line = lineId is not null
                ? items?.OfType<JsonObject>().FirstOrDefault(l => Str(l["lineId"]) == lineId)
                : items is not null && index >= 0 && index < items.Count ? items[index] as JsonObject : null;
            if (line is null) return "line_not_found";
            if (change["comboMembers"] is JsonObject members)
            {
                if (line["comboMembers"] is not JsonObject stored) line["comboMembers"] = stored = new JsonObject();
                foreach (var (memberKey, node) in members)
                {
                    if (stored[memberKey] is not JsonObject m) stored[memberKey] = m = new JsonObject();
                    SetStatus(m, Str(node?["workflowStatus"]), now);
                }
                continue;
            }
            SetStatus(line, Str(change["workflowStatus"]), now);
            foreach (var k in new[] { "locked", "completed", "held" })
                if (change.ContainsKey(k)) line[k] = change[k]?.DeepClone();
        }
        if (payload["courierLifecycleCmd"] is JsonObject cmd && ReceiveReturn(doc, cmd, now) is { } refused) return refused;
        if (payload["courier"] is JsonObject courier)
        {
            if (doc["courier"] is not JsonObject c) doc["courier"] = c = new JsonObject();
            foreach (var (k, v) in courier) c[k] = v?.DeepClone();
        }
        // A read op stamps that message of the order's kitchenMsgs read.
        if (payload["kitchenMsgOp"] is JsonObject op && Str(op["op"]) == "read"
            && (doc["kitchenMsgs"] as JsonObject)?[Str(op["id"]) ?? ""] is JsonObject msg)
        {
            msg["readAt"] = Str(op["at"]) ?? now;
            msg["readBy"] = Str(op["byName"]) ?? Str(op["by"]);
        }
        foreach (var (k, v) in payload)
            if (!Handled.Contains(k)) doc[k] = v?.DeepClone();
        return null;
    }

    private static void SetStatus(JsonObject o, string? status, string now)
    {
        if (status is null) return;
        o["workflowStatus"] = status;
        if (status == "ready") o["readyAt"] = now;
    }

    /// <summary>receive_return: closes the open return named by the command into the lifecycle history.</summary>
    private static string? ReceiveReturn(JsonObject doc, JsonObject cmd, string now)
    {
        var id = Str(cmd["id"]);
        var lifecycle = doc["courierLifecycle"] as JsonObject;
        var history = lifecycle?["history"] as JsonArray;
        // The same command twice is applied once.
        if (history?.OfType<JsonObject>().Any(h => Str(h["receiveId"]) == id) == true) return null;
        if (Str(cmd["type"]) != "receive_return" || lifecycle?["return"] is not JsonObject open || Str(open["id"]) != Str(cmd["returnId"]))
            return "courier_lifecycle_no_open_return";
        var courier = doc["courier"] as JsonObject;
        if (Str(courier?["sub"]) != Str(cmd["holderSub"]) || Str(courier?["takenAt"]) != Str(cmd["takenAt"]))
            return "courier_lifecycle_stale_assignment";
        if (history is null) lifecycle["history"] = history = new JsonArray();
        history.Add(new JsonObject
        {
            ["id"] = Str(open["id"]), ["holderSub"] = Str(cmd["holderSub"]), ["takenAt"] = Str(cmd["takenAt"]),
            ["receiveId"] = id, ["receivedAt"] = now,
        });
        lifecycle.Remove("return");
        lifecycle["phase"] = "received";
        return null;
    }

    /// <summary>
    /// A stop-list signal <c>users/{owner}/menu-items/{id}.menu-item.update.json</c> merges its
    /// <c>updates</c> into the item's own document and into the item's node of the menu profile.
    /// </summary>
    public static async Task ApplyStopSignalAsync(IS3Storing s3, string bucket, string key, string text, CancellationToken ct)
    {
        var parts = key.Split('/');
        if (parts.Length != 4 || parts[0] != "users" || parts[2] != "menu-items" || !key.EndsWith(".menu-item.update.json", StringComparison.Ordinal)) return;
        if (JsonNode.Parse(text) is not JsonObject body || Str(body["itemId"]) is not { } itemId || body["updates"] is not JsonObject updates) return;
        var owner = parts[1];
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var (target, own) in new[] { ($"users/{owner}/menu-items/{itemId}.menu-item.json", true), (MenuItemsExternal.ProfileKey(owner), false) })
            {
                string raw;
                try { raw = await s3.DownloadTextAsync(bucket, target, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { continue; }
                if (JsonNode.Parse(raw) is not JsonNode root) continue;
                List<JsonObject> nodes = own ? root is JsonObject doc ? [doc] : [] : ItemNodes(root, itemId);
                foreach (var node in nodes) Merge(node, updates);
                if (nodes.Count > 0) await s3.UploadTextAsync(bucket, target, root.ToJsonString(), ct).ConfigureAwait(false);
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>Every non-group object of the menu profile whose <c>id</c> is the item.</summary>
    private static List<JsonObject> ItemNodes(JsonNode root, string itemId)
    {
        var found = new List<JsonObject>();
        var stack = new Stack<JsonNode>([root]);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n is JsonObject o)
            {
                if (Str(o["id"]) == itemId && Str(o["type"]) != "group") found.Add(o);
                foreach (var (_, v) in o) if (v is not null) stack.Push(v);
            }
            else if (n is JsonArray a) foreach (var v in a) if (v is not null) stack.Push(v);
        }
        return found;
    }

    /// <summary>JSON merge patch: null removes, objects merge, anything else replaces.</summary>
    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (k, v) in patch)
        {
            if (v is null) target.Remove(k);
            else if (v is JsonObject po && target[k] is JsonObject to) Merge(to, po);
            else target[k] = v.DeepClone();
        }
    }

    private static async Task WriteAsync(string path, string text, CancellationToken ct)
    {
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, text, ct).ConfigureAwait(false);
        File.Move(tmp, path, true);
    }
}
