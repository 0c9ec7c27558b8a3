/*
 * Closed set of outcomes that `KdsCooks.Unlock` returns. `Delayed` and `Locked` carry the whole
 * second until which pin attempts for that cook are blocked.
 */
namespace ValnoRen.Station;

public abstract record KdsCookUnlock
{
    public sealed record Ok(KdsCookSession Session) : KdsCookUnlock;
    public sealed record Mismatch : KdsCookUnlock;
    public sealed record Format : KdsCookUnlock;
    public sealed record Delayed(long UntilSec) : KdsCookUnlock;
    public sealed record Locked(long UntilSec) : KdsCookUnlock;
    public sealed record Unknown : KdsCookUnlock;
}
