using Garvora.Core.Support;

namespace Garvora.Core.Storage;

/// <summary>Object storage: bucket + key objects and public (URL-addressed) documents.</summary>
public interface IS3Storing
{
    /// <summary>The object's text; throws when it does not exist.</summary>
    Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default);

    /// <summary>A copy at hand without waiting on the network; null = none.</summary>
    string? PeekText(string bucket, string key);

    Task UploadTextAsync(string bucket, string key, string text, CancellationToken ct = default);

    Task<string> GetPublicAsync(string url, CancellationToken ct = default);

    string? PeekPublic(string url);
}

/// <summary>Recognises "the object does not exist" failures.</summary>
public static class StorageErrors
{
    public static bool IsNotFound(Exception e) => e switch
    {
        FileNotFoundException or DirectoryNotFoundException => true,
        GarvoraCoreException { Kind: CoreErrorKind.ObjectMissing } => true,
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } => true,
        _ => false,
    };
}

/// <summary>The storage backend cannot do this operation.</summary>
public class StorageUnsupportedException(string message) : NotSupportedException(message);

/// <summary>
/// Storage on the local data folder: <c>(bucket, key)</c> is the file <c>{root}/{bucket}/{key}</c>; a public URL
/// under <paramref name="ordersPublicBase"/> is its own file when it is a <c>file:</c> URL (as <c>Brands.Local</c> makes it:
/// under <c>{root}/orders</c>), else the file <c>{root}/orders/{rest of the URL}</c>. Any other URL is not
/// found (no network is used). A missing file raises <see cref="GarvoraCoreException"/> with
/// <see cref="CoreErrorKind.ObjectMissing"/>. Writes go to a temp file and are moved into place.
/// </summary>
public sealed class FileS3Storage(string root, string ordersPublicBase) : IS3Storing
{
    public string Root { get; } = Path.GetFullPath(root);

    public string ObjectPath(string bucket, string key) =>
        Path.Combine(Root, bucket, key.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The file of a public URL, or null when the URL is not under the orders base.</summary>
    public string? PublicPath(string url)
    {
        string prefix = ordersPublicBase.TrimEnd('/') + "/";
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile) return uri.LocalPath;
        string rest = Uri.UnescapeDataString(url[prefix.Length..].Split('?', '#')[0]);
        return Path.Combine(Root, "orders", rest.Replace('/', Path.DirectorySeparatorChar));
    }

    public Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default) =>
        ReadAsync(ObjectPath(bucket, key), $"{bucket}/{key}", ct);

    public string? PeekText(string bucket, string key) => Peek(ObjectPath(bucket, key));

    public async Task UploadTextAsync(string bucket, string key, string text, CancellationToken ct = default)
    {
        string path = ObjectPath(bucket, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(tmp, text, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    public Task<string> GetPublicAsync(string url, CancellationToken ct = default) =>
        PublicPath(url) is { } path ? ReadAsync(path, url, ct) : throw Missing(url);

    public string? PeekPublic(string url) => PublicPath(url) is { } path ? Peek(path) : null;

    private static async Task<string> ReadAsync(string path, string name, CancellationToken ct)
    {
        try { return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { throw Missing(name, e); }
    }

    private static string? Peek(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static GarvoraCoreException Missing(string name, Exception? inner = null) =>
        new(CoreErrorKind.ObjectMissing, $"object not found: {name}", 404, inner);
}
