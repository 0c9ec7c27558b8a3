using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Core.Signal;

/// <summary>What a signal is addressed to.</summary>
public abstract record SignalTarget
{
    /// <summary>One order document: its domain folder, the order id and the operation ("update").</summary>
    public sealed record Order(string Domain, string OrderId, string Op) : SignalTarget;
}

/// <summary>One command to submit: target, type ("order.update"), payload, idempotency id and location.</summary>
public sealed class SignalCommand(SignalTarget target, string type, JsonObject payload, string? operationId = null, string? locationId = null)
{
    public SignalTarget Target { get; } = target;
    public string Type { get; } = type;
    public JsonObject Payload { get; } = payload;
    public string? OperationId { get; } = operationId;
    public string? LocationId { get; } = locationId;
}

/// <summary>Accepts (sends or journals) a signal command and answers its acknowledgement.</summary>
public interface ISignalCommandSink
{
    Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default);
}

/// <summary>Ids of signal files.</summary>
public static class SignalFile
{
    /// <summary>A fresh time-ordered id <c>{unixMs}_{random hex}</c>, safe as a file name.</summary>
    public static string SignalId() =>
        $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6))}";
}
