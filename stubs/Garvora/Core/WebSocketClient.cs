// Stand-in: replaces the platform's authenticated live WebSocket client. It never connects (there is no push
// server on this machine): Connect reports Disconnected, so the board falls back to polling.
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

#pragma warning disable CS9113 // the stand-in reads neither the session, the URL, the transport nor the delay

public sealed class GarvoraWebSocketClient(ISessionProviding sessions, Func<string> url, IWsTransport? transport,
    Func<TimeSpan, CancellationToken, Task>? delay, ICoreLog? log)
{
    public event Action<WsState>? StateChanged;

#pragma warning disable CS0067 // never raised: nothing is pushed
    public event Action<WsMessage>? MessageReceived;
#pragma warning restore CS0067

    public WsState State { get; private set; } = WsState.Disconnected;

    public int Attempts { get; private set; }

    public void Connect()
    {
        Attempts++;
        log?.Info("ws", "live socket stand-in: no push server, polling instead");
        State = WsState.Disconnected;
        StateChanged?.Invoke(State);
    }

    public Task DisconnectAsync()
    {
        State = WsState.Disconnected;
        return Task.CompletedTask;
    }
}
