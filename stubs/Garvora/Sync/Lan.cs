// Stand-in: the LAN peer bridge and its offline grants. No peers are ever found: there is no feed
// and no bridged document, the events never fire, the journal overlay is the plain one, and binding,
// stopping and grant calls do nothing.
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>A station the LAN bridge can speak for.</summary>
public interface ILanStation
{
    IStationKey? Key { get; }
}

/// <summary>A verified peer's LAN certificate.</summary>
public sealed record LanPeerCert(string Role, string InstallationId, long DeviceEpoch, string PublicKey);

/// <summary>A full order document received from the bridge.</summary>
public sealed record LanOrderDoc(JsonObject Data);

/// <summary>Facts about a bridge feed.</summary>
public sealed record LanFeedMeta(long? AsOfMs, bool Stale, IReadOnlySet<string>? IncludedOperationIds, string? Name, bool CloudReachable);

/// <summary>One feed (e.g. "orders-open") as a bridge last sent it.</summary>
public sealed record LanFeedSnapshot(string Tag, IReadOnlyList<JsonObject> Orders, long ReceivedAtMs, string FromNode, LanFeedMeta Meta);

/// <summary>The peers known for an account (none here).</summary>
public sealed class LanRegistry;

/// <summary>The LAN peer runtime of the app; see the file note.</summary>
public sealed class LanRuntime
{
    public LanRuntime(string role, string installationId, CommandJournal journal, ICommandTransport transport, SessionManager sessions,
        OfflineGrantClient grants, string replicaDir, LanRegistry registry, Func<ILanStation?> activeStation) { }

    public static string ReplicaDirOf(AppDataLayout layout) => Path.Combine(layout.Root, "lan-replica");

    public static LanRegistry RegistryFor(SessionManager sessions) => new();

    public event Action? Changed { add { } remove { } }

    public event Action<JsonObject>? KdsDraftReceived { add { } remove { } }

    public Task BindAsync(string? locationId) => Task.CompletedTask;

    public Task OnJournalChangedAsync() => Task.CompletedTask;

    public void OnNetworkAvailable(long withinMs) { }

    /// <summary>With no peers, the pending overlay is the journal's own.</summary>
    public IReadOnlyDictionary<string, OrderOverlay.Patch> Patches(IReadOnlyList<CommandRecord> records, IReadOnlySet<string>? included) =>
        OrderOverlay.Pending(records);

    public IReadOnlyDictionary<string, LanOrderDoc>? OrderDocs() => null;

    public LanFeedSnapshot? Feed(string kind) => null;

    public Task RevokedAsync() => Task.CompletedTask;

    public Task StopAsync(bool revoke) => Task.CompletedTask;
}

/// <summary>Where the offline grant is kept: one named secret.</summary>
public sealed record SecretOfflineGrantStore(ISecretStore Secrets, string Name);

/// <summary>Offline-LAN grant client; see the file note (no grant is ever fetched).</summary>
public sealed class OfflineGrantClient
{
    public OfflineGrantClient(SecretOfflineGrantStore store, Func<ValueTask<string>> apiBase, Func<Task<string?>> idToken,
        Func<string> installationId, HttpClient? http = null, Func<Task>? onRevoked = null) { }
}
