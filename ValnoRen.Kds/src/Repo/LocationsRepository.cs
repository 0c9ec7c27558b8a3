using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Errors;
using Garvora.Core.Json;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using ValnoRen.Data;

namespace ValnoRen.Repo;

/// <summary>Загрузка списка заведений аккаунта. Только чтение, без live-подписки. Сотрудник без доступного профиля владельца → точечная загрузка по своему списку точек.</summary>
public sealed class LocationsRepository
{
    private readonly IS3Storing _s3;
    private readonly IKdsAccount _account;
    private readonly IStaffLocationScope? _scope;
    private const string DefaultCurrency = "GEL";

    public LocationsRepository(IS3Storing s3, IKdsAccount account, IStaffLocationScope? scope = null)
    {
        _s3 = s3;
        _account = account;
        _scope = scope;
    }

    /// <summary>Параллельная догрузка профилей локаций владельца; ошибка загрузки одной локации даёт запись без профиля. Если профиль владельца недоступен, сотрудник получает точки из своего резервного списка.</summary>
    public async Task<IReadOnlyList<LocationInfo>> FetchUserLocationsAsync(CancellationToken ct = default)
    {
        // Both lookups run before the profile download, so a failure to resolve the brand or owner
        // propagates instead of falling into the profile fallback below.
        var bucket = (await _account.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
        var owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
        var access = _scope is null ? StaffLocationAccess.Owner : await _scope.ResolveAsync(ct).ConfigureAwait(false);
        UserProfile profile;
        try
        {
            var userProfileText = await _s3.DownloadTextAsync(bucket, $"users/{owner}/userprofile.json", ct).ConfigureAwait(false);
            profile = GarvoraJson.Deserialize<UserProfile>(userProfileText);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only staff get the per-location fallback; duplicate ids differing only in case are
            // collapsed so each location is downloaded once.
            if (access.IsStaff)
                return await Task.WhenAll(access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(id => FetchOneAsync(bucket, owner, id, meta: null, ct))).ConfigureAwait(false);
            // For the owner a missing profile means an empty list; other storage failures are left
            // to StorageFailures to decide.
            return StorageFailures.EmptyWhenMissing<IReadOnlyList<LocationInfo>>(ex, Array.Empty<LocationInfo>());
        }
        var locations = profile.Locations?.ToList() ?? new();
        // Every location is fetched in parallel and results keep the filtered order; one failing
        // profile never fails the whole list.
        return await Task.WhenAll(access.Filter(locations, static p => p.Key).Select(p =>
            FetchOneAsync(bucket, owner, p.Key, p.Value, ct))).ConfigureAwait(false);
    }

    /// <summary>Почему список точек пуст — единый ответ.</summary>
    public StaffLocationsEmpty EmptyReason(int count) => StaffLocationScopes.EmptyReason(_scope, count);

    private async Task<LocationInfo> FetchOneAsync(string bucket, string owner, string id, UserProfileLocation? meta, CancellationToken ct)
    {
        try
        {
            var profileText = await _s3.DownloadTextAsync(bucket, $"users/{owner}/locations/{id}/profile.location.json", ct).ConfigureAwait(false);
            var lp = GarvoraJson.Deserialize<LocationProfile>(profileText);
            return Info(id, meta, lp);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return Info(id, meta, null);
        }
    }

    /// <summary>Список локаций из локального кэша, без сети. Те же фолбэки что <see cref="FetchUserLocationsAsync"/>. Если доступ не определён или кэша нет — <c>null</c>.</summary>
    public async Task<IReadOnlyList<LocationInfo>?> PeekUserLocationsAsync(CancellationToken ct = default)
    {
        var bucket = (await _account.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
        var owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
        var access = _scope is null ? StaffLocationAccess.Owner : await _scope.PeekAsync(ct).ConfigureAwait(false);
        // A scope that cannot be resolved offline gives null, meaning "unknown", not an empty
        // list.
        if (access is null) return null;

        LocationInfo PeekInfoOf(string id, UserProfileLocation? meta)
        {
            // A missing or unreadable cached profile leaves lp null, so the entry falls back to
            // meta and id.
            GarvoraJson.TryDeserialize<LocationProfile>(_s3.PeekText(bucket, $"users/{owner}/locations/{id}/profile.location.json"), out var lp);
            return Info(id, meta, lp);
        }

        // With no cached user profile, staff with fallback ids still get a list; everyone else
        // gets null.
        if (!GarvoraJson.TryDeserialize<UserProfile>(_s3.PeekText(bucket, $"users/{owner}/userprofile.json"), out var profile) || profile is null)
            return access.IsStaff && access.FallbackIds.Count > 0
                ? access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(id => PeekInfoOf(id, null)).ToList()
                : null;
        var locations = profile.Locations ?? new Dictionary<string, UserProfileLocation>();
        return access.Filter(locations, static p => p.Key).Select(p => PeekInfoOf(p.Key, p.Value)).ToList();
    }

    internal static LocationInfo Info(string id, UserProfileLocation? meta, LocationProfile? lp)
    {
        // Name prefers the location profile, then the owner's metadata, then the id itself, so it
        // is never null.
        var name = lp?.Name ?? lp?.DomainName ?? meta?.Name ?? meta?.DomainName ?? id;
        var domain = lp?.DomainName ?? meta?.DomainName ?? id;
        return new LocationInfo(
            Id: id,
            DisplayName: name,
            S3Prefix: domain.ToUpperInvariant(),
            Currency: lp?.Settings?.Currency ?? DefaultCurrency,
            GuestOrdersBeforeAcceptance: KdsSettingsReaders.GuestOrdersBeforeAcceptance(lp?.Settings?.GuestOrdersBeforeAcceptance));
    }
}
