using System.Collections.Concurrent;

namespace Garvora.Core.Config;

/// <summary>Which cloud circuit a brand runs on; stop-list writes need <see cref="Full"/>.</summary>
public enum BrandCircuit { Full, YandexCloud }

/// <summary>
/// Brand (tenant) settings: <see cref="DataBucket"/> holds <c>users/{owner}/…</c>, order documents live at
/// <c>{OrdersPublicBase}/{DOMAIN}/{ORDERID}.order.json</c>, <see cref="ApiBase"/> is the API root.
/// </summary>
public sealed record BrandInfo(string Domain, string ApiBase, string DataBucket, string OrdersPublicBase, BrandCircuit Circuit);

/// <summary>Registry of the known brands by domain.</summary>
public static class Brands
{
    private static readonly ConcurrentDictionary<string, BrandInfo> Known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when the domain is null or unknown.</summary>
    public static BrandInfo? ByDomain(string? domain) =>
        domain is not null && Known.TryGetValue(domain, out var brand) ? brand : null;

    /// <summary>
    /// The brand of the local data folder <paramref name="root"/>: the API base is the data bucket folder
    /// (<c>{root}/data</c>, where the canon writer works) and order documents live under <c>{root}/orders</c>;
    /// both are <c>file:</c> URLs, so nothing leaves this machine. Registered as domain "local".
    /// </summary>
    public static BrandInfo Local(string root)
    {
        var brand = new BrandInfo("local", new Uri(Path.Combine(Path.GetFullPath(root), "data")).AbsoluteUri, "data",
            new Uri(Path.Combine(Path.GetFullPath(root), "orders")).AbsoluteUri, BrandCircuit.Full);
        Known[brand.Domain] = brand;
        return brand;
    }
}
