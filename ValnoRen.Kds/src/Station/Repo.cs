/*
 * Declares station refresh outcomes and contracts for JSON storage, etag-tagged snapshots and a
 * clock.
 */
namespace ValnoRen.Station;

public enum KdsRefreshOutcome { Ok, NotProvisioned, KeyLost, Revoked, Refused, Failed }

public interface IKdsStationStore
{
    string Load();
    void Save(string json);
    void Delete();
}

public interface IKdsStationSnapshot
{
    Task SaveAsync(string etag, string aggregate);
    /// <summary>
    /// The whole tuple is nullable, and even when it is present, etag and aggregate may each still
    /// be null.
    /// </summary>
    Task<(string? etag, string? aggregate, long savedAt)?> PeekAsync();
}

public interface IStationClock
{
    long WallMs();
    long MonoMs();
    string BootId();
}
