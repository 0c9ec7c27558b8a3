using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace Garvora.Core.Net;

/// <summary>State of the live server socket.</summary>
public enum WsState
{
    Disconnected = 0,
    DISCONNECTED = Disconnected,
    Connecting = 1,
    Open = 2,
    Failed = 3,
}

/// <summary>One pushed frame <c>{type, data}</c>.</summary>
public sealed record WsMessage(string Type, JsonNode? Data);

/// <summary>The raw socket seam a client can run on (the code only ever passes none).</summary>
public interface IWsTransport;

/// <summary>Calls back when the machine's network becomes available again.</summary>
public sealed class NetworkTrigger : IDisposable
{
    private Func<Task>? _onAvailable;

    public void Start(Func<Task> onAvailable)
    {
        Stop();
        _onAvailable = onAvailable;
        NetworkChange.NetworkAvailabilityChanged += OnChanged;
    }

    public void Stop()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnChanged;
        _onAvailable = null;
    }

    public void Dispose() => Stop();

    private void OnChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable && _onAvailable is { } run) _ = run();
    }
}
