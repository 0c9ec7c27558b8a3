using Garvora.Core.Storage;
using ValnoRen.Data;

namespace ValnoRen.Repo;

/// <summary>
/// The shared kitchen settings doc — <c>users/{ownerId}/kds-settings.json</c> in the KDS data bucket.
/// A missing file is the common case on a fresh account.
/// </summary>
public sealed class KdsSettingsRepository(IS3Storing s3, IKdsAccount account)
{
    private readonly IS3Storing _s3 = s3;
    private readonly IKdsAccount _account = account;

    /// <summary>Cache peek without a download; null = cold (or uncached) or unparsable.</summary>
    public async Task<KdsSettingsFile?> PeekAsync(CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        string? body = _s3.PeekText(bucket, key);
        if (body is null) return null;
        // An unparsable cached body yields null instead of throwing; cancellation still
        // propagates.
        try { return KdsAppearanceParser.ParseFile(body); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Download + parse the typed settings file; null when absent.
    /// </summary>
    public async Task<KdsSettingsFile?> FetchAsync(CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        string body;
        // Only a missing-file failure becomes null; other storage and parse errors propagate,
        // unlike PeekAsync.
        try { body = await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false); }
        catch (Exception ex) when (StorageFailures.IsOptionalFileMissing(ex, bucket)) { return null; }
        return KdsAppearanceParser.ParseFile(body);
    }

    /// <summary>
    /// The typed doc plus its parsed root — one download, two parses. Null = absent.
    /// </summary>
    public async Task<(KdsSettingsFile File, System.Text.Json.Nodes.JsonObject? Root)?> FetchRootAsync(
        CancellationToken ct = default)
    {
        (string bucket, string key) = await LocateAsync(ct).ConfigureAwait(false);
        string body;
        try { body = await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false); }
        catch (Exception ex) when (StorageFailures.IsOptionalFileMissing(ex, bucket)) { return null; }
        // Both parsers run on the same downloaded body.
        return (KdsAppearanceParser.ParseFile(body), Garvora.Core.Canon.KdsStationSetSwitch.ParseSettings(body));
    }

    /// <summary>Bucket + key in one settled pair.</summary>
    private async Task<(string Bucket, string Key)> LocateAsync(CancellationToken ct)
    {
        // Bucket and owner id are resolved on every call; nothing is cached here.
        string bucket = (await _account.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
        return (bucket, $"users/{await _account.OwnerIdAsync(ct).ConfigureAwait(false)}/kds-settings.json");
    }
}
