using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using ValnoRen.Data;
using ValnoRen.Kitchen;

namespace ValnoRen.Repo;

/// <summary>
/// Reads the brand menu from S3: the hierarchical <c>menu-items.json</c> (same format the
/// POS uses) for the category→item tree, plus individual
/// <c>menu-items/&lt;id&gt;.menu-item.json</c> for variant/addon/modifier names.
/// Resolves the active brand's data bucket and owner id through <see cref="IKdsAccount"/>.
/// </summary>
public sealed class KitchenMenuRepository
{
    private readonly IS3Storing _s3;
    private readonly IKdsAccount _account;

    /// <summary>Pseudo-station for items whose <c>categoryId</c> doesn't match any stored category
    /// — the KDS analogue of the POS's "Uncategorized" fallback.</summary>
    public const string UncategorizedId = "__uncategorized__";

    public KitchenMenuRepository(IS3Storing s3, IKdsAccount account)
    {
        _s3 = s3;
        _account = account;
    }

    /// <summary>The menu bucket (the brand's data bucket) and the owner id for the object paths.</summary>
    private async Task<(string Bucket, string Owner)> LocateAsync(CancellationToken ct)
    {
        BrandInfo brand = await _account.BrandAsync(ct).ConfigureAwait(false);
        string owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
        return (brand.DataBucket, owner);
    }

    /// <summary>
    /// Menu read for the UI: the brand <c>menu-items.json</c> tree as an indexable
    /// menu — stations from the category nodes in their stored order, items from the item nodes
    /// with their category name, preparation time and allergens. Names resolve to the operator's
    /// <paramref name="locale"/> (nameTranslations → name). Returns <see cref="MenuIndex.Empty"/>
    /// when the document can't be read; never throws for a routine miss.
    /// </summary>
    public async Task<MenuIndex> FetchMenuIndexAsync(string locale, CancellationToken ct = default)
    {
        (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
        string raw;
        try
        {
            // A failed download returns the empty menu. The filter lets a cancellation through
            // only when this call's own token asked for it. Any other OperationCanceledException
            // is treated as a routine miss.
            raw = await _s3.DownloadTextAsync(bucket, MenuItemsExternal.ProfileKey(owner), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return MenuIndex.Empty;
        }

        string? dict = null;
        if (MenuItemsExternal.IsExternal(raw))
        {
            // The translation dictionary is fetched only for external profiles. If the download
            // fails, the last cached copy is used, and names fall back to the profile's inline
            // ones only when nothing is cached.
            try { dict = await _s3.DownloadTextAsync(bucket, MenuItemsExternal.DictKey(owner), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { dict = _s3.PeekText(bucket, MenuItemsExternal.DictKey(owner)); } // cached dict still beats EN fallback
        }
        return ParseIndex(raw, dict, locale);
    }

    /// <summary>Cache peek of the stations rail: the last downloaded menu-items, no download —
    /// null when none is cached.</summary>
    public async Task<MenuIndex?> PeekMenuIndexAsync(string locale, CancellationToken ct = default)
    {
        (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
        string? raw = _s3.PeekText(bucket, MenuItemsExternal.ProfileKey(owner));
        if (raw is null) return null;
        // Same rule as the fresh read: the cached dictionary is looked up only for external
        // profiles, and it may be null.
        return ParseIndex(raw, MenuItemsExternal.IsExternal(raw) ? _s3.PeekText(bucket, MenuItemsExternal.DictKey(owner)) : null, locale);
    }

    /// <summary>
    /// Per-item kitchen meta from the item's own document — variant/addon/modifier name
    /// maps and the composition rows, re-read fresh. Empty on any miss.
    /// </summary>
    public async Task<ItemKitchenMeta> FetchItemMetaAsync(string itemId, string locale, CancellationToken ct = default)
    {
        (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
        string raw;
        try { raw = await _s3.DownloadTextAsync(bucket, $"users/{owner}/menu-items/{itemId}.menu-item.json", ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return new ItemKitchenMeta(); }
        JsonObject? obj = RepoJson.ParseObject(raw);
        // An unparseable document yields empty meta, not null. The peek variant below returns null
        // instead, so callers can tell "no cache" from "empty item".
        return obj is not null ? ParseItemMeta(obj, itemId, locale) : new ItemKitchenMeta();
    }

    /// <summary>Cache peek of per-item kitchen meta: null when none is cached.</summary>
    public async Task<ItemKitchenMeta?> PeekItemMetaAsync(string itemId, string locale, CancellationToken ct = default)
    {
        (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
        string? raw = _s3.PeekText(bucket, $"users/{owner}/menu-items/{itemId}.menu-item.json");
        JsonObject? obj = raw is null ? null : RepoJson.ParseObject(raw);
        return obj is null ? null : ParseItemMeta(obj, itemId, locale);
    }

    /// <summary>Names are stored as <c>nameTranslations</c> (per-locale map) plus a flat
    /// <c>name</c> — resolve the asked locale, falling back to the flat <c>name</c>.</summary>
    private static string? LocalizedName(JsonObject o, string locale) =>
        RepoJson.NonBlank(o["nameTranslations"] as JsonObject, locale) ?? RepoJson.NonBlank(o, "name");

    /// <summary>The product_id→product map from the inventory products document. Empty
    /// (graceful — names never block a card) when unresolvable.</summary>
    public async Task<IReadOnlyDictionary<string, KcProduct>> FetchKitchenProductsAsync(CancellationToken ct = default)
    {
        try
        {
            (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
            // LocateAsync sits inside the try, so a failure to resolve the brand also yields an
            // empty product map unless the token was cancelled.
            return KitchenCards.ParseProducts(RepoJson.ParseObject(await _s3.DownloadTextAsync(bucket, $"users/{owner}/inventory/products.json", ct).ConfigureAwait(false)));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return new Dictionary<string, KcProduct>(); }
    }

    /// <summary>
    /// Parses the POS <c>menu-items.json</c> tree into the indexable menu: stations are category
    /// nodes (type <c>group</c>), item nodes (type <c>item</c>) carry categoryId / cookingTime /
    /// allergen tags. Sort: sortOrder ascending, missing sortOrder last.
    /// Pure — no I/O — so it's unit-testable from a JSON string.
    /// </summary>
    public static MenuIndex ParseIndex(string raw, string locale) => ParseIndex(raw, null, locale);

    /// <summary>
    /// Profile + optional external translation dictionary: names resolve from
    /// <paramref name="locale"/>'s dictionary (falling back to the profile's inline names).
    /// </summary>
    public static MenuIndex ParseIndex(string raw, string? externalRaw, string locale)
    {
        IReadOnlyList<KeyValuePair<string, JsonNode?>>? entries = MenuItemsExternal.Entries(raw, externalRaw);
        // Null entries mean the profile could not be read as a menu, so the index is empty rather
        // than an exception.
        if (entries is null) return MenuIndex.Empty;
        // (id, name, sortOrder, archived) — missing sortOrder = int.MaxValue; one walk collects everything.
        var categories = new Dictionary<string, (string Id, string Name, int Sort, bool Archived)>();
        var items = new Dictionary<string, ItemRef>();
        var itemCountByCategory = new Dictionary<string, int>();

        foreach (var (_, node) in entries)
        {
            if (node is not JsonObject n) continue;
            string? type = RepoJson.NonBlank(n, "type");
            if (type == "group")
            {
                if (RepoJson.NonBlank(n, "id") is not string groupId) continue;
                // A repeated group id overwrites the earlier node. A group without a usable name
                // is shown by its id.
                categories[groupId] = (groupId, LocalizedName(n, locale) ?? groupId,
                    RepoJson.IntOrNull(n["sortOrder"]) ?? int.MaxValue, RepoJson.NonBlank(n, "status") == "archived");
            }
            else if (type == "item")
            {
                if (RepoJson.NonBlank(n, "id") is not string id) continue;
                // Items with no categoryId are grouped and counted under the pseudo-station id.
                string categoryId = RepoJson.NonBlank(n, "categoryId") ?? UncategorizedId;
                JsonArray tags = n["tags"] as JsonArray ?? new JsonArray();
                // Non-string tags are dropped before allergen codes are derived.
                IEnumerable<string> tagValues = tags.OfType<JsonValue>()
                    .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    .Select(v => v.GetValue<string>());
                items[id] = new ItemRef(LocalizedName(n, locale) ?? id, categoryId,
                    RepoJson.IntOrNull(n["cookingTime"]),
                    LineFlags.AllergenFlagCodes(tagValues))
                {
                    Stoplist = n["stoplist"] is System.Text.Json.Nodes.JsonValue stopVal
                        && stopVal.GetValueKind() == System.Text.Json.JsonValueKind.True,
                    StoplistUntil = RepoJson.NonBlank(n, "stoplistUntil"),
                    StoplistByLocation = ParseStopByLocation(n["stoplistByLocation"]),
                    LocationIds = ParseLocationIds(n),
                    Archived = RepoJson.NonBlank(n, "status") == "archived"
                };
                itemCountByCategory[categoryId] = itemCountByCategory.GetValueOrDefault(categoryId) + 1;
            }
        }

        // Second pass: category names (and soft-delete) for items — an item can precede its
        // category node in file order.
        foreach (KeyValuePair<string, ItemRef> kv in items.ToList())
        {
            (string id, ItemRef item) = (kv.Key, kv.Value);
            // Items whose categoryId matches no group keep no category name and only their own
            // archived flag. An archived category archives all its items.
            if (categories.TryGetValue(item.CategoryId, out var cat))
                items[id] = item with { CategoryName = cat.Name, Archived = item.Archived || cat.Archived };
        }

        var stations = categories.Values
            .Where(g => itemCountByCategory.GetValueOrDefault(g.Id) > 0) // archived cats w/ items keep their row
            .OrderBy(g => g.Sort)
            .Select(g => new StationInfo(g.Id, g.Name))
            .ToList();
        // The fallback station is appended after sorting, so it always comes last. It is added
        // only when no stored group already uses that id.
        if (itemCountByCategory.GetValueOrDefault(UncategorizedId) > 0 && !categories.ContainsKey(UncategorizedId))
            stations.Add(new StationInfo(UncategorizedId, "—"));

        return new MenuIndex(stations, items);
    }

    /// <summary>Per-location stoplist overrides from the doc's stoplistByLocation node —
    /// locationId → until (null = stopped indefinitely). Tolerates non-object nodes.</summary>
    public static IReadOnlyDictionary<string, string?> ParseStopByLocation(JsonNode? node)
    {
        var map = new Dictionary<string, string?>();
        // A missing or non-object node gives an empty map, meaning no per-location overrides.
        if (node is not JsonObject obj) return map;
        foreach ((string key, JsonNode? val) in obj)
            if (val is JsonObject rec) map[key] = RepoJson.NonBlank(rec, "until");
        return map;
    }

    /// <summary>Listing locations for the settings picker: the item's saved locations
    /// order when set, else the keys of its locationPrices map. Order preserved for display.</summary>
    public static IReadOnlyList<string> ParseLocationIds(JsonObject obj)
    {
        if (obj["locations"] is JsonArray explicitIds)
        {
            List<string> saved = explicitIds.OfType<JsonValue>()
                .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                .Select(v => v.GetValue<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
            // An empty locations array, or one holding only blank strings, falls through to the
            // locationPrices keys.
            if (saved.Count > 0) return saved;
        }
        return obj["locationPrices"] is JsonObject prices
            ? prices.Select(kv => kv.Key).ToList()
            : new List<string>();
    }

    /// <summary>Writes one item-stop signal: a fresh individual envelope the POS folds into the
    /// item-visibility state. Never deletes; an opposite toggle is the next append.</summary>
    public async Task WriteStopSignalAsync(string itemId, string? categoryId, JsonObject updates, long nowMs, CancellationToken ct = default)
    {
        (string bucket, string owner) = await LocateAsync(ct).ConfigureAwait(false);
        // One seed drives both the chain id in the body and the object path, so each signal's path
        // and chain id come from the same id.
        string seed = SignalFile.SignalId();
        JsonObject body = KdsStopList.SignalBody(itemId, categoryId, updates, nowMs, KdsStopList.ChainIdOf(seed));
        await _s3.UploadTextAsync(bucket, KdsStopList.SignalPath(owner, seed), body.ToJsonString(), ct).ConfigureAwait(false);
    }

    /// <summary>Stoplist writes are allowed only when the brand's circuit is full.
    /// Read error → suppressed (safer).</summary>
    public async Task<bool> CanWriteStopAsync(CancellationToken ct = default)
    {
        // Any failure reading the brand disables stoplist writes. Cancellation still propagates.
        try { return (await _account.BrandAsync(ct).ConfigureAwait(false)).Circuit == BrandCircuit.Full; }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Parses an item's own menu-item.json into the modal's kitchen meta: variant / addon /
    /// modifier-option name maps (id → display name, pre-composed "modifierId:optionId" keys for
    /// modifier options), the composition rows (comboItems minus self-links and non-positive
    /// quantities), and the verbatim doc. Pure — no I/O. Variants are read from
    /// "variantGroups[].variants".
    /// </summary>
    public static ItemKitchenMeta ParseItemMeta(JsonObject obj, string itemId, string locale)
    {
        var variants = new Dictionary<string, string>();
        JsonArray groupVariants = obj["variantGroups"] as JsonArray ?? new JsonArray();
        foreach (JsonObject g in groupVariants.OfType<JsonObject>())
            if (g["variants"] is JsonArray vs)
                foreach (JsonObject v in vs.OfType<JsonObject>())
                    if (RepoJson.NonBlank(v, "id") is string vid) variants[vid] = LocalizedName(v, locale) ?? vid;

        var addons = new Dictionary<string, string>();
        if (obj["addons"] is JsonArray ads)
            foreach (JsonObject a in ads.OfType<JsonObject>())
                if (RepoJson.NonBlank(a, "id") is string aid) addons[aid] = LocalizedName(a, locale) ?? aid;

        var modifiers = new Dictionary<string, string>();
        if (obj["modifiers"] is JsonArray mods)
            foreach (JsonObject m in mods.OfType<JsonObject>())
            {
                // A modifier without an id drops all of its options, because their keys need the
                // modifier id.
                if (RepoJson.NonBlank(m, "id") is not string mid) continue;
                if (m["options"] is JsonArray opts)
                    foreach (JsonObject o in opts.OfType<JsonObject>())
                        if (RepoJson.NonBlank(o, "id") is string oid) modifiers[mid + ":" + oid] = LocalizedName(o, locale) ?? oid;
            }

        var combo = new List<ComboMember>();
        if (obj["comboItems"] is JsonArray compos)
            foreach (JsonObject c in compos.OfType<JsonObject>())
            {
                if (RepoJson.NonBlank(c, "itemId") is not string memberId) continue;
                // A missing or non-integer quantity counts as 1. An explicit 0 or a negative value
                // removes the row.
                int qty = RepoJson.IntOrNull(c["quantity"]) ?? 1;
                if (memberId == itemId || qty <= 0) continue; // self-link guard; quantity-0 skipped
                combo.Add(new ComboMember(memberId, qty));
            }

        return new ItemKitchenMeta
        {
            Variants = variants,
            Addons = addons,
            Modifiers = modifiers,
            ComboItems = combo,
            Source = obj
        };
    }
}
