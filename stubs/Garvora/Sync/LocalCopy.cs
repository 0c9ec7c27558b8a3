/*
 * Keeps a per-account disk copy of downloaded texts so that a read can still be answered offline.
 * CopyingStorage wraps another storage: each successful download or public fetch is written
 * through SessionLocalCopy, and a peek that the inner storage cannot answer falls back to that
 * copy. SessionLocalCopy stores and finds nothing until BindCurrentAsync sets the account folder,
 * which is named by a hash of the owner id. Each key maps to a hashed JSON file that is written to
 * a temp file first and then moved into place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>A text from the disk copy and when it was fetched (unix ms).</summary>
public sealed record LocalCopyHit(string? Text, long FetchedAtMs);

/// <summary>Disk copy of fetched texts, for an offline first frame.</summary>
public interface ILocalCopyPort
{
    Task OnFetchedAsync(string key, string text, CancellationToken ct = default);
    Task<LocalCopyHit?> PeekAsync(string key, CancellationToken ct = default);
}

/// <summary>The copy folder: one sub-folder per account, one file per key.</summary>
public sealed class LocalCopy(string dir, ICoreLog? log)
{
    internal string Dir { get; } = dir;
    internal ICoreLog? Log { get; } = log;

    /// <summary>Drops every account's copy.</summary>
    public void PurgeAll()
    {
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
        catch (IOException e) { Log?.Warn("local-copy", "purge: " + e.Message); }
    }
}

public static class LocalCopyRuntime
{
    public static LocalCopy Open(AppDataLayout layout, ICoreLog? log = null) => new(Path.Combine(layout.Root, "local-copy"), log);

    public static SessionLocalCopy Port(LocalCopy copy, SessionManager sessions, ICoreLog log) => new(copy, sessions);
}

/// <summary>The copy bound to the signed-in account; unbound (nothing read or kept) until <see cref="BindCurrentAsync"/>.</summary>
public sealed class SessionLocalCopy(LocalCopy copy, SessionManager sessions) : ILocalCopyPort
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private volatile string? _ownerDir;

    public LocalCopy Copy { get; } = copy;

    public async Task BindCurrentAsync()
    {
        var owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
        _ownerDir = Path.Combine(Copy.Dir, Hash(owner));
    }

    public async Task OnFetchedAsync(string key, string text, CancellationToken ct = default)
    {
        if (FileOf(key) is not { } file) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(new LocalCopyHit(text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), Json), ct).ConfigureAwait(false);
            File.Move(tmp, file, true);
        }
        catch (IOException e) { Copy.Log?.Warn("local-copy", "write: " + e.Message); }
    }

    public Task<LocalCopyHit?> PeekAsync(string key, CancellationToken ct = default) => Task.FromResult(Peek(key));

    internal LocalCopyHit? Peek(string key)
    {
        if (FileOf(key) is not { } file || !File.Exists(file)) return null;
        try { return JsonSerializer.Deserialize<LocalCopyHit>(File.ReadAllText(file), Json); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private string? FileOf(string key) => _ownerDir is { } dir ? Path.Combine(dir, Hash(key) + ".json") : null;

    private static string Hash(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..32];
}

/// <summary>
/// Storage that keeps what it reads: successful reads go to the local copy, peeks fall back to it,
/// and a written stop-list signal is applied to the stored menu item.
/// </summary>
public sealed class CopyingStorage(IS3Storing inner, SessionLocalCopy copy) : IS3Storing
{
    public ILocalCopyPort? Copy => copy;

    private static string KeyOf(string bucket, string key) => $"s3://{bucket}/{key}";

    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        var text = await inner.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
        await copy.OnFetchedAsync(KeyOf(bucket, key), text, ct).ConfigureAwait(false);
        return text;
    }

    public string? PeekText(string bucket, string key) => inner.PeekText(bucket, key) ?? copy.Peek(KeyOf(bucket, key))?.Text;

    public async Task UploadTextAsync(string bucket, string key, string text, CancellationToken ct = default)
    {
        await inner.UploadTextAsync(bucket, key, text, ct).ConfigureAwait(false);
        await LocalServer.ApplyStopSignalAsync(inner, bucket, key, text, ct).ConfigureAwait(false);
    }

    public async Task<string> GetPublicAsync(string url, CancellationToken ct = default)
    {
        var text = await inner.GetPublicAsync(url, ct).ConfigureAwait(false);
        await copy.OnFetchedAsync(url, text, ct).ConfigureAwait(false);
        return text;
    }

    public string? PeekPublic(string url) => inner.PeekPublic(url) ?? copy.Peek(url)?.Text;
}
