using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace ValnoRen.Repo;

/// <summary>
/// Изменение позиции корзины: ровно ОДИН маркер цели на каждый
/// изменённый элемент — либо <c>lineId</c> (обычная позиция), либо
/// <c>index</c>.
/// </summary>
/// <param name="LineId">Маркер обычной позиции; если задан, <c>Index</c> не передаётся.</param>
/// <param name="Index">Маркер позиции по индексу; передаётся, когда <c>LineId</c> отсутствует.</param>
/// <param name="WorkflowStatus">Целевой статус позиции; <c>null</c> — <c>new</c>. Не используется, если задан непустой <c>ComboMembers</c>.</param>
/// <param name="ComboMembers">Статусы членов комбо по ключу: {ключ → workflowStatus}. Непустой словарь заменяет <c>WorkflowStatus</c>.</param>
/// <param name="ComboMemberKeys">Ключи членов комбо в теле сигнала; <c>null</c> — ключи <c>ComboMembers</c>.</param>
public sealed record ItemChange(string? LineId, int Index, string? WorkflowStatus, IReadOnlyDictionary<string, string>? ComboMembers = null, IReadOnlyList<string>? ComboMemberKeys = null);

/// <summary>Тела сигналов заказа, общие для разных путей отправки.</summary>
public static class KdsSignalBodies
{
    /// <summary>Статусы, при которых позиция не заблокирована (<c>locked = false</c>).</summary>
    private static readonly HashSet<string> Unlocked = new() { "new", "rejected", "cancelled" };
    /// <summary>Статусы, при которых позиция считается завершённой.</summary>
    private static readonly HashSet<string> Completed = new() { "served", "paid" };

    public static JsonObject ItemChangeJson(ItemChange c)
    {
        var o = new JsonObject();
        // Exactly one target marker is written: lineId wins, and index is written only when lineId
        // is null, even if Index is 0.
        if (c.LineId is not null) o["lineId"] = c.LineId;
        else o["index"] = c.Index;
        var comboMembers = c.ComboMembers;
        // A non-empty combo map replaces the item-level status fields entirely; an empty map is
        // treated like no map.
        if (comboMembers is { Count: > 0 })
        {
            var members = new JsonObject();
            foreach (var (key, status) in comboMembers)
                members[key] = new JsonObject { ["workflowStatus"] = status };
            o["comboMembers"] = members;
            // Keys default to the map's enumeration order when ComboMemberKeys is null; an
            // explicit list is sent as given, unchecked against the map.
            o["comboMemberKeys"] = new JsonArray((c.ComboMemberKeys ?? (IReadOnlyList<string>)comboMembers.Keys.ToList()).Select(k => (JsonNode)JsonValue.Create(k)!).ToArray());
        }
        else
        {
            // A null status is sent as "new", which counts as unlocked and not completed.
            var status = c.WorkflowStatus ?? "new";
            o["workflowStatus"] = status;
            // locked is the inverse of the Unlocked set, so any unknown status, e.g. "cooking",
            // yields locked = true and completed = false.
            o["locked"] = !Unlocked.Contains(status);
            o["completed"] = Completed.Contains(status);
        }
        return o;
    }

    /// <summary>Тело старта доставки: статус <c>delivering</c> и время забора заказа курьером.</summary>
    public static JsonObject StartDeliveringPayload(string pickedUpAtIso) =>
        new()
        {
            ["status"] = "delivering",
            ["courier"] = new JsonObject { ["pickedUpAt"] = pickedUpAtIso },
        };

    /// <summary>ISO-8601 UTC с миллисекундами <c>yyyy-MM-ddTHH:mm:ss.fffZ</c>.</summary>
    public static string IsoMillis(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Репозиторий действий с заказом — тонкая обёртка над отправкой сигналов.
/// Все действия уходят командой <c>order.update</c> с целью-заказом.
/// </summary>
public sealed class OrderActionsRepository
{
    private readonly ISignalCommandSink _sink;
    private readonly Func<string, string?>? _locationOf;
    private readonly TimeProvider _time;

    public OrderActionsRepository(ISignalCommandSink sink, Func<string, string?>? locationOf = null, TimeProvider? time = null)
    {
        _sink = sink;
        _locationOf = locationOf;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// All timestamps come from the injected TimeProvider so tests can pin the clock.
    /// </summary>
    private string NowIso() => KdsSignalBodies.IsoMillis(_time.GetUtcNow());

    /// <summary>Локация по папке домена; при отсутствии резолвера или ошибке — <c>null</c>.</summary>
    private string? LocationOf(string domainFolder)
    {
        if (_locationOf is null) return null;
        // A throwing resolver is swallowed so the command is still sent, only without a location.
        try { return _locationOf(domainFolder); } catch (Exception) { return null; }
    }

    private Task<SignalResult> WriteUpdateAsync(string domainFolder, string orderId, JsonObject payload, CancellationToken ct) =>
        _sink.SubmitAsync(new SignalCommand(new SignalTarget.Order(domainFolder, orderId, "update"), "order.update", payload, null, LocationOf(domainFolder)), ct);

    /// <summary><c>order.update</c>{itemChanges:[…], status?} — батч изменений корзины одним запросом. Пустой список — успех без отправки.</summary>
    public Task<SignalResult> UpdateItemsBatchAsync(string domainFolder, string orderId, IReadOnlyList<ItemChange> changes, string? orderStatus = null, CancellationToken ct = default)
    {
        // An empty batch reports success without touching the sink.
        if (changes.Count == 0) return Task.FromResult(new SignalResult(true, "success"));
        var payload = new JsonObject { ["itemChanges"] = new JsonArray(changes.Select(c => (JsonNode)KdsSignalBodies.ItemChangeJson(c)).ToArray()) };
        // The optional order status travels in the same request as the item changes, so both are
        // submitted together.
        if (orderStatus is not null) payload["status"] = orderStatus;
        return WriteUpdateAsync(domainFolder, orderId, payload, ct);
    }

    /// <summary><c>order.update</c>{handedOver, handedOverAt} — выдача заказа.</summary>
    public Task<SignalResult> MarkHandedOverAsync(string domainFolder, string orderId, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, new JsonObject { ["handedOver"] = true, ["handedOverAt"] = NowIso() }, ct);

    /// <summary><c>order.update</c>{status:"delivering", courier{pickedUpAt}} — старт доставки; возврат — <see cref="ReceiveReturnAsync"/>.</summary>
    public Task<SignalResult> StartDeliveringAsync(string domainFolder, string orderId, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, KdsSignalBodies.StartDeliveringPayload(NowIso()), ct);

    /// <summary><c>order.update</c> с готовым телом <c>courierLifecycleCmd</c>: тело должно содержать только этот ключ и передаётся копией целиком.</summary>
    public Task<SignalResult> ReceiveReturnAsync(string domainFolder, string orderId, JsonObject body, CancellationToken ct = default)
    {
        // Any extra key or a missing courierLifecycleCmd throws before anything is sent.
        if (body.Count != 1 || !body.ContainsKey("courierLifecycleCmd"))
            throw new ArgumentException("receiveReturn: в теле только courierLifecycleCmd", nameof(body));
        // The body is deep-cloned so the caller's object is not attached to or mutated by the
        // outgoing payload.
        return WriteUpdateAsync(domainFolder, orderId, (JsonObject)body.DeepClone(), ct);
    }

    /// <summary><c>order.update</c>{status} — смена статуса заказа. Для <c>paid</c> добавляется <c>paidAt</c>, для <c>cancelled</c> — <c>cancelledAt</c>.</summary>
    public Task<SignalResult> SetOrderStatusAsync(string domainFolder, string orderId, string status, CancellationToken ct = default)
    {
        var body = new JsonObject { ["status"] = status };
        // Timestamps are added only for exact, case-sensitive matches of "paid" and "cancelled";
        // other statuses are sent bare.
        if (status == "paid") body["paidAt"] = NowIso();
        if (status == "cancelled") body["cancelledAt"] = NowIso();
        return WriteUpdateAsync(domainFolder, orderId, body, ct);
    }
}
