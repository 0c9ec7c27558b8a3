// Stand-in: the station cloud (registration of a kitchen station). No station cloud is reachable from here:
// every call throws StationCloudException(0, "offline"), the code's own no-answer path, and the server time
// stays unknown (0). The HTTP client, API base and token source are kept but never used.
namespace Garvora.Sync.Autonomy;

public sealed record StationChallenge(string Brand, string Challenge, string OwnerId);

public interface IStationCloud
{
    /// <summary>Server time (epoch seconds) last told by the cloud; 0 while unknown.</summary>
    long ServerTimeSec { get; }
    Task<StationChallenge> RegisterChallengeAsync(string locationId, string installationId, CancellationToken ct = default);
    Task<StationDocs> RegisterAsync(string pop, string label, string role, CancellationToken ct = default);
    /// <summary>Fresh docs for an enrolled station, against a pop of its key.</summary>
    Task<StationDocs> RefreshAsync(string pop, CancellationToken ct = default);
}

public sealed class StationCloudClient : IStationCloud
{
    public StationCloudClient(HttpClient http, Func<ValueTask<string>> apiBase, Func<Task<string?>> idToken) { }

    public long ServerTimeSec => 0;

    public Task<StationChallenge> RegisterChallengeAsync(string locationId, string installationId, CancellationToken ct = default) =>
        Task.FromException<StationChallenge>(new StationCloudException(0, "offline"));

    public Task<StationDocs> RegisterAsync(string pop, string label, string role, CancellationToken ct = default) =>
        Task.FromException<StationDocs>(new StationCloudException(0, "offline"));

    public Task<StationDocs> RefreshAsync(string pop, CancellationToken ct = default) =>
        Task.FromException<StationDocs>(new StationCloudException(0, "offline"));
}
