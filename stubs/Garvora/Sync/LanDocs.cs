using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Reads order documents from the cloud, and falls back to the bridge copy when the cloud is slower
/// than <c>cloudSlowMs</c> or fails. With no bridge it is the plain cloud read.
/// </summary>
public sealed class LanOrderDocReader
{
    private readonly Dictionary<string, string> _handedOut = new(StringComparer.Ordinal);
    private readonly Func<IReadOnlyDictionary<string, LanOrderDoc>?> bridgeDocs;
    private readonly long cloudSlowMs;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    public LanOrderDocReader(Func<IReadOnlyDictionary<string, LanOrderDoc>?> bridgeDocs, Func<long> now, long cloudSlowMs,
        Func<TimeSpan, CancellationToken, Task> delay) => (this.bridgeDocs, this.cloudSlowMs, this.delay) = (bridgeDocs, cloudSlowMs, delay);

    public async Task<string> ReadAsync(string orderId, Func<CancellationToken, Task<string>> cloud, CancellationToken ct)
    {
        if (bridgeDocs() is null) return await cloud(ct).ConfigureAwait(false);
        var read = cloud(ct);
        using var slow = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (await Task.WhenAny(read, delay(TimeSpan.FromMilliseconds(cloudSlowMs), slow.Token)).ConfigureAwait(false) == read && read.IsCompletedSuccessfully)
            return read.Result;
        slow.Cancel();
        if (bridgeDocs()?.GetValueOrDefault(orderId) is { } doc) return doc.Data.ToJsonString();
        return await read.ConfigureAwait(false);
    }

    /// <summary>Bridge documents of <paramref name="ids"/> not handed out in this form before; only while the bridge is the local scope.</summary>
    public IReadOnlyDictionary<string, LanOrderDoc> Fresh(IEnumerable<string> ids, bool localScope)
    {
        var fresh = new Dictionary<string, LanOrderDoc>(StringComparer.Ordinal);
        if (!localScope || bridgeDocs() is not { } docs) return fresh;
        lock (_handedOut)
            foreach (var id in ids)
                if (docs.GetValueOrDefault(id) is { } doc && _handedOut.GetValueOrDefault(id) != doc.Data.ToJsonString())
                {
                    _handedOut[id] = doc.Data.ToJsonString();
                    fresh[id] = doc;
                }
        return fresh;
    }
}

/// <summary>Feed rows to the orders aggregate <c>{orderId: row}</c> that the order list parses.</summary>
public static class LanFeedFallback
{
    public static string Aggregate(IReadOnlyList<JsonObject> orders)
    {
        var map = new JsonObject();
        foreach (var row in orders)
            if ((row["orderId"] ?? row["id"]) is JsonValue v && v.TryGetValue(out string? id) && id.Length > 0)
                map[id] = row.DeepClone();
        return map.ToJsonString();
    }
}
