namespace Garvora.Core.Staff;

/// <summary>Why the location list is empty (<see cref="None"/> = it is not, or no notice applies).</summary>
public enum StaffLocationsEmpty
{
    None = 0,
    /// <summary>The location is named by the station binding: no notice.</summary>
    Named = None,
    Empty = 1,
    LoadFailed = 2,
}

/// <summary>
/// Which locations the signed-in person may see: the owner sees all; staff see only <see cref="FallbackIds"/>
/// (their own location ids, also loaded one by one when the owner's profile cannot be read).
/// </summary>
public sealed record StaffLocationAccess(bool IsStaff, IReadOnlyList<string> FallbackIds)
{
    public static StaffLocationAccess Owner { get; } = new(false, []);

    /// <summary>Owner: all items; staff: the items whose key is one of their ids (case-insensitive), order kept.</summary>
    public IEnumerable<T> Filter<T>(IEnumerable<T> items, Func<T, string> keyOf) =>
        IsStaff ? items.Where(i => FallbackIds.Contains(keyOf(i), StringComparer.OrdinalIgnoreCase)) : items;
}

/// <summary>Resolves the signed-in person's location access.</summary>
public interface IStaffLocationScope
{
    /// <summary>Throws <see cref="StaffScopeUnavailableException"/> when the access cannot be resolved.</summary>
    Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default);

    /// <summary>The access known offline; null = unknown.</summary>
    Task<StaffLocationAccess?> PeekAsync(CancellationToken ct = default);
}

public static class StaffLocationScopes
{
    public static StaffLocationsEmpty EmptyReason(IStaffLocationScope? scope, int count) =>
        count > 0 || scope is null ? StaffLocationsEmpty.None : StaffLocationsEmpty.Empty;
}

/// <summary>The staff location access could not be resolved.</summary>
public class StaffScopeUnavailableException(string message) : Exception(message);
