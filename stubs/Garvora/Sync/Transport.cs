using System.Text.Json.Nodes;
using Garvora.Core.Signal;

namespace Garvora.Sync;

/// <summary>Sends journal rows and reads their receipts.</summary>
public interface ICommandTransport
{
    Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct);
    Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct);
}

/// <summary>A journal row on its way out, with the idempotency id the server keys on.</summary>
public sealed record OutgoingCommand(CommandRecord Record, string OperationId);

/// <summary>How the server decided a command.</summary>
public abstract record ServerOutcome
{
    public sealed record Applied(string? Raw = null) : ServerOutcome;
    public sealed record Rejected(string Code, string? Raw) : ServerOutcome;
    public sealed record Uncertain(string Code, long CheckAfterMs, string? Raw) : ServerOutcome;
}

/// <summary>What one send attempt came to.</summary>
public abstract record SendResult
{
    public sealed record Answered(ServerOutcome Outcome) : SendResult;
    public sealed record Unauthorized(string Reason) : SendResult;
    public sealed record Unreadable(string Reason) : SendResult;
    public sealed record NotDelivered(string? Error) : SendResult;
    public sealed record Retryable(string? Error, long? RetryAfterMs) : SendResult;
    public sealed record Lost(string? Error) : SendResult;
}

/// <summary>What a receipt read came to.</summary>
public abstract record ReceiptRead
{
    public static readonly NotFound NotFoundValue = new();
    public static readonly Unauthorized UnauthorizedValue = new();
    public sealed record Found(ServerOutcome Outcome) : ReceiptRead;
    public sealed record NotFound : ReceiptRead;
    public sealed record Failed(string? Error, bool Network) : ReceiptRead;
    public sealed record Unauthorized : ReceiptRead;
}

/// <summary>Reads an operation receipt row <c>{state, code, checkAfterMs?}</c>.</summary>
public static class OpsReceipt
{
    /// <summary>applied / rejected / pending → the outcome; anything garbled → null.</summary>
    public static ServerOutcome? Parse(string? json, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonObject? o;
        try { o = JsonNode.Parse(json) as JsonObject; } catch (System.Text.Json.JsonException) { return null; }
        var code = Str(o?["code"]);
        return Str(o?["state"]) switch
        {
            "applied" => new ServerOutcome.Applied(json),
            "rejected" => new ServerOutcome.Rejected(code ?? "rejected", json),
            "pending" or "in_progress" => new ServerOutcome.Uncertain(code ?? "in_progress",
                o?["checkAfterMs"] is JsonValue v && v.TryGetValue(out long ms) ? ms : 1500, json),
            _ => null,
        };
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}

/// <summary>Route strings of order signals, <c>order:{DOMAIN}/{ORDERID}/{action}</c>, and the v1 envelope.</summary>
public static class SignalRoutes
{
    public abstract record Route
    {
        public sealed record Order(string DomainFolder, string OrderId, string Action) : Route;
    }

    public static Route? Parse(string route)
    {
        if (!route.StartsWith("order:", StringComparison.Ordinal)) return null;
        var parts = route["order:".Length..].Split('/');
        return parts.Length == 3 && parts.All(p => p.Length > 0) ? new Route.Order(parts[0], parts[1], parts[2]) : null;
    }

    public static string Format(Route.Order r) => $"order:{r.DomainFolder}/{r.OrderId}/{r.Action}";

    /// <summary>The journal request of a signal: v1 envelope <c>{v,type,target,payload,locationId,operationId}</c>.</summary>
    public static CommandRequest Request(SignalCommand command, Func<string>? signalId = null)
    {
        var op = command.OperationId ?? (signalId ?? NewId)();
        var target = (SignalTarget.Order)command.Target;
        var route = new Route.Order(target.Domain, target.OrderId, target.Op);
        var env = new JsonObject
        {
            ["v"] = 1,
            ["type"] = command.Type,
            ["target"] = new JsonObject { ["kind"] = "order", ["domain"] = target.Domain, ["orderId"] = target.OrderId, ["action"] = target.Op },
            ["payload"] = command.Payload.DeepClone(),
            ["locationId"] = command.LocationId,
            ["operationId"] = op,
        };
        return new CommandRequest(Format(route), command.Type, op, env.ToJsonString(), command.LocationId);
    }

    /// <summary>A fresh time-ordered id, <c>{unixMs}_{8 hex}</c>.</summary>
    public static string NewId() => $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N")[..8]}";
}
