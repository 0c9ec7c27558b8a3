using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Garvora.Sync;

namespace ValnoRen.Repo;

/// <summary>현재 가게·브랜드 출처. 세션 있는 시설은 세션에서, 임시용·미니 모드는 고정값에서.</summary>
public static class KdsAccount
{
    /// <summary>세션에서 읽는 전환형(시설 구성).</summary>
    public static IKdsAccount Of(ISessionProviding sessions) => new SessionAccount(sessions);

    /// <summary>고정값(임시용·미니 모드 — 세션 없이 기기를 여는 형태).</summary>
    public static IKdsAccount Fixed(string ownerId, BrandInfo brand) => new FixedAccount(ownerId, brand);

    private sealed class SessionAccount(ISessionProviding sessions) : IKdsAccount
    {
        /// <summary>
        /// Owner id is read on every call, so a session switch is reflected without rebuilding this
        /// object.
        /// </summary>
        public Task<string> OwnerIdAsync(CancellationToken ct = default) => sessions.CurrentOwnerIdAsync(ct);

        public Task<BrandInfo> BrandAsync(CancellationToken ct = default) =>
            Task.FromResult(sessions.Brand);
    }

    private sealed class FixedAccount(string ownerId, BrandInfo brand) : IKdsAccount
    {
        public Task<string> OwnerIdAsync(CancellationToken ct = default) => Task.FromResult(ownerId);

        public Task<BrandInfo> BrandAsync(CancellationToken ct = default) => Task.FromResult(brand);
    }
}

/// <summary>
/// 실시간 소켓 보유. 끊김 시 동기화는 폴백 폴링이 받는다.
/// </summary>
public sealed class KdsLiveSocket : IAsyncDisposable
{
    private readonly GarvoraWebSocketClient _client;
    private readonly NetworkTrigger? _network;
    /// <summary>
    /// Volatile because the network trigger callback reads it from another thread, outside the
    /// gate.
    /// </summary>
    private volatile bool _wanted;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public KdsLiveSocket(
        ISessionProviding sessions, Func<string> url, IWsTransport? transport = null,
        NetworkTrigger? network = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        ICoreLog? log = null)
    {
        _client = new GarvoraWebSocketClient(sessions, url, transport, delay, log);
        _client.StateChanged += s => StateChanged?.Invoke(s);
        _client.MessageReceived += m => MessageReceived?.Invoke(m);
        _network = network;
    }

    /// <summary>세션의 <c>WsUrl</c>로 여는 소켓 — 같은 세션을 쓴다.</summary>
    public static KdsLiveSocket ForSession(Garvora.Auth.Session.SessionManager sessions, NetworkTrigger? network = null,
        ICoreLog? log = null) =>
        new(sessions, () => sessions.WsUrl, null, network, null, log);

    public event Action<WsState>? StateChanged;

    public event Action<WsMessage>? MessageReceived;

    public WsState State => _client.State;

    public int Attempts => _client.Attempts;

    /// <summary>연결 시작 + 망 복구 감지 시작(복구되는 즉시 재연결).</summary>
    public void Connect()
    {
        _wanted = true;
        _client.Connect();
        // The trigger is started after Connect so a recovery notice finds the wanted flag already
        // set.
        _network?.Start(() => OnNetworkAvailableAsync());
    }

    public async Task DisconnectAsync()
    {
        _wanted = false;
        _network?.Stop();
        // The gate is taken so that disconnect does not interleave with a reconnect in progress,
        // which could reopen the socket after it was stopped.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _client.DisconnectAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// 망 복구 알림 반영. 소켓이 DISCONNECTED(백오프 중)일 때만 즉시 재연결을 당긴다 —
    /// 이미 CONNECTING/CONNECTED면 아무것도 하지 않는다.
    /// </summary>
    public async Task OnNetworkAvailableAsync()
    {
        // This is a cheap pre-check without the lock; it is repeated after acquiring the gate
        // because state may change while waiting.
        if (!_wanted || _client.State != WsState.DISCONNECTED)
        {
            return;
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_wanted || _client.State != WsState.DISCONNECTED)
            {
                return; // 대기 사이 연결 맺음 — 당기지 않음
            }
            // Disconnecting first cancels the pending backoff delay so that Connect starts at once
            // instead of waiting it out.
            await _client.DisconnectAsync().ConfigureAwait(false); // 대기 중 백오프 취소
            _client.Connect();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect runs before disposal so the gate is still usable while it waits.
        await DisconnectAsync().ConfigureAwait(false);
        _network?.Dispose();
        _gate.Dispose();
    }
}
