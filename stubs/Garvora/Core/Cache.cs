using System.Collections.Concurrent;

namespace Garvora.Core.Cache;

/// <summary>Stale-while-revalidate memory cache: the last text per key and when it was fetched (unix ms).</summary>
public sealed class SwrCache
{
    private readonly ConcurrentDictionary<string, (string Text, long FetchedAtMs)> _entries = new();

    public void Put(string key, string text) => _entries[key] = (text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>The cached text however old it is; null when nothing was put.</summary>
    public (string Text, long FetchedAtMs)? PeekAged(string key) =>
        _entries.TryGetValue(key, out var entry) ? entry : null;
}
