using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

public sealed partial class KdsStation
{
    private int _refreshing;

    /// <summary>one refresh round: a fresh challenge answered with a pop stamped on the
    /// guarded clock, the cloud's docs installed under the lock. a cloud error is kept as
    /// LastError once the cloud's time is taken, so a stale pop can be retried; a refused
    /// install marks the station Refused until a fresh enrollment.</summary>
    private async Task<KdsRefreshOutcome> RefreshOnceAsync(IStationCloud cloud, CancellationToken ct)
    {
        if (Binding is not { } b) return KdsRefreshOutcome.NotProvisioned;
        // Revocation is checked before the key, as in Sign, so a parked device reports revoked.
        if (CheckSelfRevoked()) return KdsRefreshOutcome.Revoked;
        if (State.Refused) return KdsRefreshOutcome.Refused;
        if (LiveKey() is not { } key) return KdsRefreshOutcome.KeyLost;
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return KdsRefreshOutcome.NotDue;
        try
        {
            var ch = await cloud.RegisterChallengeAsync(b.LocationId, b.InstallationId, ct).ConfigureAwait(false);
            var pop = StationCommands.CloudPop(key, ch.Challenge, b.OwnerId, b.Brand, b.LocationId, b.InstallationId, PopNowSec());
            var docs = await cloud.RefreshAsync(pop, ct).ConfigureAwait(false);
            lock (_lock)
            {
                Install(docs, cloud.ServerTimeSec);
                var t = _clock.WallMs();
                Persist(_st with { RefreshedAtMs = t, RefreshTriedAtMs = t, LastError = "" });
            }
        }
        catch (StationCloudException e)
        {
            lock (_lock)
            {
                ObserveServerLocked(cloud.ServerTimeSec);
                Persist(_st with { RefreshTriedAtMs = _clock.WallMs(), LastError = e.Code });
            }
            Fire();
            return KdsRefreshOutcome.Failed;
        }
        catch (StationRefusedException e)
        {
            lock (_lock) Persist(_st with { Refused = true, RefreshTriedAtMs = _clock.WallMs(), LastError = e.Code });
            Fire();
            return KdsRefreshOutcome.Refused;
        }
        finally { Volatile.Write(ref _refreshing, 0); }
        var parked = CheckSelfRevoked();
        Fire();
        return parked ? KdsRefreshOutcome.Revoked : KdsRefreshOutcome.Ok;
    }
}
