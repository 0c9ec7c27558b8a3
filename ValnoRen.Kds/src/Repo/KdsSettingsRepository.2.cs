using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Core.Canon;
using Garvora.Core.Storage;
using ValnoRen.Data;
using System.Threading;

namespace ValnoRen.Repo;

public sealed class KdsSettingsRepository(IS3Storing s3, IKdsAccount account)
{
    /// <summary>
    /// Offline mode: the settings file exactly as last fetched, or null when none has been cached
    /// yet or it cannot be parsed.
    /// </summary>
    public async Task<KdsSettingsFile?> PeekAsync(CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        // Reads only the cached copy, with no network access.
        string? json = s3.PeekText(bucket, key);
        if (json is null)
        {
            return null;
        }
        try
        {
            return KdsAppearanceParser.ParseFile(json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The parsed settings file, or null when the file is missing.
    /// </summary>
    public async Task<KdsSettingsFile?> FetchAsync(CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        string json;
        try
        {
            json = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (StorageFailures.IsOptionalFileMissing(ex, bucket))
        {
            // The per-account settings file is optional; its absence is empty, never a fault.
            return null;
        }
        // Parse failures here propagate to the caller. Only a missing file maps to null.
        return KdsAppearanceParser.ParseFile(json);
    }

    /// <summary>
    /// The parsed file plus the raw root it was parsed from, in one download.
    /// Null when the file is absent.
    /// </summary>
    public async Task<(KdsSettingsFile Settings, JsonObject Json)?> FetchRootAsync(CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        string json;
        try
        {
            json = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (StorageFailures.IsOptionalFileMissing(ex, bucket))
        {
            return null;
        }
        // Both parsers read the same downloaded text, so the settings and the raw root always
        // match.
        return (KdsAppearanceParser.ParseFile(json), KdsStationSetSwitch.ParseSettings(json));
    }

    private async Task<(string Bucket, string Key)> LocateAsync(CancellationToken ct)
    {
        var brand = await account.BrandAsync(ct).ConfigureAwait(false);
        // The settings file lives in the data bucket.
        string bucket = brand.DataBucket;
        string owner = await account.OwnerIdAsync(ct).ConfigureAwait(false);
        // Example: owner "abc" gives key "users/abc/kds-settings.json".
        return (bucket, $"users/{owner}/kds-settings.json");
    }
}
