namespace ValnoRen.Station;

public interface IKdsStationSnapshot
{
    /// <summary>
    /// Stores the aggregate together with its etag (null when the aggregate came without one).
    /// </summary>
    Task SaveAsync(string? etag, string aggregate);

    /// <summary>
    /// Null means no snapshot is stored, and FetchedAt records when it was taken.
    /// </summary>
    Task<(string Json, string? Etag, long FetchedAt)?> PeekAsync();
}

public interface IKdsStationStore
{
    string? Load();

    void Save(string json);

    void Delete();
}

public interface IStationClock
{
    long WallMs();

    /// <summary>
    /// Monotonic time is kept apart from wall time.
    /// </summary>
    long MonoMs();

    string BootId();
}

public enum KdsRefreshOutcome
{
    Ok,

    /// <summary>
    /// These outcomes let callers tell the refresh failure cases apart.
    /// </summary>
    NotProvisioned,

    KeyLost,

    Revoked,

    Refused,

    Failed,

    /// <summary>
    /// Another refresh round is already running, so this one did nothing.
    /// </summary>
    NotDue,
}
