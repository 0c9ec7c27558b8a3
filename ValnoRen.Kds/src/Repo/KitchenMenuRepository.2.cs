using System.Text.Json.Nodes;
using Garvora.Auth.Content;
using Garvora.Core.Storage;
using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Repo;

/// <summary>
/// Reads a location's menu metadata from its S3 userprofile /
/// menu-items / inventory objects, so the station tickets come out
/// rendered and grouped.
///
/// The parsing is pure static methods so it is unit-testable without
/// a bucket.
/// </summary>
/// <remarks>
/// Downloads go through the shared <c>IS3Storing</c>. The bucket and
/// owner come from the KDS account. A failure is an <b>empty</b>
/// result, never a fatal.
/// </remarks>
public sealed class KitchenMenuRepository
{
    /// <summary>The categoryId a menu item reads when it has none.</summary>
    public const string UncategorizedId = "__uncategorized__";

    private readonly IS3Storing _s3;
    private readonly IKdsAccount _account;

    /// <summary>New repository over the shared store and the KDS login
    /// source.</summary>
    public KitchenMenuRepository(IS3Storing s3, IKdsAccount account)
    {
        _s3 = s3;
        _account = account;
    }

    private async Task<(string Bucket, string Owner)> LocateAsync(CancellationToken ct)
    {
        var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
        var bucket = brand.DataBucket;
        var owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
        return (bucket, owner);
    }

    /// <summary>Downloads and parses a location's category-index sidecar.
    /// Blank <paramref name="locale"/> = the default display language.</summary>
    public async Task<MenuIndex> FetchMenuIndexAsync(string locale, CancellationToken ct = default)
    {
        // A missing account or brand is not caught here and still throws; only the download below
        // turns a failure into empty data.
        var (bucket, owner) = await LocateAsync(ct).ConfigureAwait(false);
        string body;
        try
        {
            body = await _s3.DownloadTextAsync(bucket, $"users/{owner}/userprofile.json", ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return MenuIndex.Empty;
        }
        return ParseIndex(body, locale);
    }

    /// <summary>The cached userprofile sidecar parsed, or <c>null</c>
    /// when nothing is cached — read without waiting on the network
    /// (<see cref="IS3Storing.PeekText"/>).</summary>
    public async Task<MenuIndex?> PeekMenuIndexAsync(string locale, CancellationToken ct = default)
    {
        var (bucket, owner) = await LocateAsync(ct).ConfigureAwait(false);
        // This reads the cache only, so an item never downloaded yields null rather than an empty
        // index.
        var body = _s3.PeekText(bucket, $"users/{owner}/userprofile.json");
        return body is null ? null : ParseIndex(body, locale);
    }

    /// <summary>Downloads and parses one item's kitchen metadata (empty
    /// on any failure).</summary>
    public async Task<ItemKitchenMeta> FetchItemMetaAsync(
        string itemId, string locale, CancellationToken ct = default)
    {
        var (bucket, owner) = await LocateAsync(ct).ConfigureAwait(false);
        string body;
        try
        {
            body = await _s3.DownloadTextAsync(bucket, $"users/{owner}/menu-items/{itemId}.menu-item.json", ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ItemKitchenMeta();
        }
        // A body that is not a JSON object yields empty metadata, the same as a failed download.
        var obj = RepoJson.ParseObject(body);
        return obj is not null ? ParseItemMeta(obj, itemId, locale) : new ItemKitchenMeta();
    }

    /// <summary>The item's cached menu-item file parsed, or <c>null</c>.</summary>
    public async Task<ItemKitchenMeta?> PeekItemMetaAsync(
        string itemId, string locale, CancellationToken ct = default)
    {
        var (bucket, owner) = await LocateAsync(ct).ConfigureAwait(false);
        var body = _s3.PeekText(bucket, $"users/{owner}/menu-items/{itemId}.menu-item.json");
        var obj = body is null ? null : RepoJson.ParseObject(body);
        return obj is null ? null : ParseItemMeta(obj, itemId, locale);
    }

    /// <summary>Item name in <paramref name="locale"/>: nameTranslations
    /// → name.</summary>
    private static string? LocalizedName(JsonObject o, string locale)
        => RepoJson.NonBlank(o["nameTranslations"] as JsonObject, locale)
           ?? RepoJson.NonBlank(o, "name");

    /// <summary>Downloads the shared inventory products sidecar —
    /// <c>productId → KcProduct</c>. Empty on any failure.</summary>
    public async Task<IReadOnlyDictionary<string, KcProduct>> FetchKitchenProductsAsync(
        CancellationToken ct = default)
    {
        // LocateAsync sits inside the try here, unlike the other fetches, so a failed account or
        // brand lookup also yields an empty product map.
        try
        {
            var (bucket, owner) = await LocateAsync(ct).ConfigureAwait(false);
            var body = await _s3.DownloadTextAsync(
                    bucket, $"users/{owner}/inventory/products.json", ct)
                .ConfigureAwait(false);
            return KitchenCards.ParseProducts(RepoJson.ParseObject(body));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new Dictionary<string, KcProduct>();
        }
    }

    /// <summary>
    /// Pure: category index + item refs from a userprofile
    /// <c>menu-items</c> sidecar. Only categories with items are listed,
    /// in sortOrder order; an uncategorized station appears only when
    /// an item references it.
    /// </summary>
    public static MenuIndex ParseIndex(string raw, string locale)
    {
        // A body that is not an object, or that has no "menu-items" object, gives MenuIndex.Empty.
        if (RepoJson.ParseObject(raw)?["menu-items"] is not JsonObject menu) return MenuIndex.Empty;

        var cat = new Dictionary<string, (string Id, string Name, int Sort)>();
        var items = new Dictionary<string, ItemRef>();
        var itemCountByCategory = new Dictionary<string, int>();
        foreach (var (key, node) in menu)
        {
            if (node is not JsonObject o) continue;
            // Entries with any other type, or with none, are ignored.
            switch (RepoJson.NonBlank(o, "type"))
            {
                case "group":
                    if (RepoJson.NonBlank(o, "id") is not { } gid) continue;
                    // A repeated group id overwrites the earlier one. A missing sortOrder becomes
                    // int.MaxValue, so that group sorts after every numbered one.
                    cat[gid] = (gid, LocalizedName(o, locale) ?? gid,
                        RepoJson.IntOrNull(o["sortOrder"]) ?? int.MaxValue);
                    break;
                case "item":
                    if (RepoJson.NonBlank(o, "id") is not { } iid) continue;
                    // An item with no categoryId is counted under UncategorizedId, which is what
                    // makes the placeholder station below appear.
                    var categoryId = RepoJson.NonBlank(o, "categoryId") ?? UncategorizedId;
                    // Non-string tag values are dropped before allergen codes are derived.
                    var tags = (o["tags"] as JsonArray ?? new JsonArray())
                        .OfType<JsonValue>().Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        .Select(v => v.GetValue<string>());
                    items[iid] = new ItemRef(
                        LocalizedName(o, locale) ?? iid,
                        categoryId,
                        RepoJson.IntOrNull(o["cookingTime"]),
                        LineFlags.AllergenFlagCodes(tags));
                    itemCountByCategory[categoryId] = itemCountByCategory.GetValueOrDefault(categoryId) + 1;
                    break;
            }
        }

        // Only groups that have at least one item become stations. An item whose categoryId
        // matches no group is counted but gets no station, unless that id is UncategorizedId.
        var stations = cat.Values
            .Where(g => itemCountByCategory.GetValueOrDefault(g.Id) > 0)
            .OrderBy(g => g.Sort)
            .Select(g => new StationInfo(g.Id, g.Name))
            .ToList();
        // The placeholder name is used only when no group already defines UncategorizedId.
        if (itemCountByCategory.GetValueOrDefault(UncategorizedId) > 0 && !cat.ContainsKey(UncategorizedId))
            stations.Add(new StationInfo(UncategorizedId, "—"));

        return new MenuIndex(stations, items);
    }

    /// <summary>
    /// Pure: parse one menu-item file into <see cref="ItemKitchenMeta"/>,
    /// looking names up in <paramref name="locale"/>.
    /// </summary>
    public static ItemKitchenMeta ParseItemMeta(JsonObject obj, string itemId, string locale)
    {
        var variants = new Dictionary<string, string>();
        // Variant ids are flattened across all groups, so the same id in two groups keeps the
        // later name.
        foreach (var vg in (obj["variantGroups"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            foreach (var v in (vg["variants"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (RepoJson.NonBlank(v, "id") is { } vid)
                    variants[vid] = LocalizedName(v, locale) ?? vid;

        var addons = new Dictionary<string, string>();
        foreach (var a in (obj["addons"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (RepoJson.NonBlank(a, "id") is { } aid)
                addons[aid] = LocalizedName(a, locale) ?? aid;

        // Modifier options nest (modifier group → options[]); flattened
        // to "groupId:optionId" → name.
        var modifiers = new Dictionary<string, string>();
        foreach (var m in (obj["modifiers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Options of a modifier without an id are dropped, because their key needs the group
            // id. For example, group "sauce" with option "bbq" is keyed "sauce:bbq".
            if (RepoJson.NonBlank(m, "id") is not { } mid) continue;
            foreach (var o2 in (m["options"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (RepoJson.NonBlank(o2, "id") is { } oid)
                    modifiers[mid + ":" + oid] = LocalizedName(o2, locale) ?? oid;
        }

        // Combo components; a self-reference or a non-positive quantity
        // is skipped.
        var comboItems = new List<ComboMember>();
        foreach (var c in (obj["comboItems"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (RepoJson.NonBlank(c, "itemId") is not { } cid) continue;
            // A missing quantity counts as 1. For example, {itemId:"x"} adds x×1, while quantity 0
            // or −2 drops it.
            var qty = RepoJson.IntOrNull(c["quantity"]) ?? 1;
            if (cid != itemId && qty > 0) comboItems.Add(new ComboMember(cid, qty));
        }

        return new ItemKitchenMeta
        {
            Variants = variants, Addons = addons, Modifiers = modifiers,
            ComboItems = comboItems,
            Source = obj,
        };
    }
}
