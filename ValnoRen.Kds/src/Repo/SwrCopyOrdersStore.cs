/*
 * Two-layer cache for order list text. Writes go to the in-memory SwrCache and, when present, to a
 * local disk copy; reads prefer the disk copy.
 */
using Garvora.Auth.Orders;
using Garvora.Core.Cache;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace ValnoRen.Repo;

/// <summary>Слой 1 — память, слой 2 — локальная копия на диске.</summary>
public sealed class SwrCopyOrdersStore : IOrdersListStore
{
    private SwrCache _cache;
    private ILocalCopyPort? _copy;

    public SwrCopyOrdersStore(SwrCache cache, ILocalCopyPort? copy)
    {
        _cache = cache;
        _copy = copy;
    }

    public async Task PutAsync(string key, string text, CancellationToken ct = default)
    {
        // Memory is updated before the disk write is awaited, so it holds the new text even if
        // that write fails or is cancelled.
        _cache.Put(key, text);
        if (_copy != null)
        {
            await _copy.OnFetchedAsync(key, text, ct).ConfigureAwait(false);
        }
    }

    public async Task<(string Text, long FetchedAtMs)?> PeekAgedAsync(
        string key,
        CancellationToken ct = default)
    {
        // A disk copy with non-null text wins over memory. Otherwise the memory layer's aged
        // result, possibly null, is returned.
        if (_copy != null)
        {
            var copy = await _copy.PeekAsync(key, ct).ConfigureAwait(false);
            if (copy is { Text: not null })
            {
                return (copy.Text, copy.FetchedAtMs);
            }
        }

        return _cache.PeekAged(key);
    }
}
