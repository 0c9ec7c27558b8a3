/*
 * Turns POS catalog JSON and item JSON into kitchen cards, rebuilds cards from their saved JSON
 * form, and sums prep quantities over order lines. ParseProducts builds the catalog that BuildCard
 * needs. BuildCard uses it to name components and to expand recipes into prep lines through PrepOf
 * and Flatten. Counters then combines the cards with order lines to total each prep product. Every
 * JSON read goes through the S, D, Tr and Arr helpers, which return null, empty or zero instead of
 * throwing when a key is missing or has the wrong type.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ValnoRen.Kitchen;

/// <summary>
/// Pure kitchen-card + prep-quantities math. Everything the screen derives
/// from it lives only in this process.
/// </summary>
public static class KitchenCards
{
    /// <summary>
    /// Shared empty translation map, used for components whose product is not in the catalog.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoTr =
        new Dictionary<string, string>();

    /// <summary>Maximum recipe nesting depth walked.</summary>
    public const int MaxDepth = 6;

    /// <summary>Rounds to 3 decimals (0.5 away from zero).</summary>
    public static double RoundQty(double q) =>
        Math.Round(q * 1000, MidpointRounding.AwayFromZero) / 1000;

    /// <summary>At most 3 decimals ("1.5").</summary>
    public static string FormatQty(double q) =>
        RoundQty(q).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Localized(): translation for the exact locale if present
    /// and not blank, else the base name.</summary>
    public static string Localized(
        string name, IReadOnlyDictionary<string, string> translations, string locale)
    {
        // The locale must match a key exactly, so "en-US" does not fall back to an "en" entry; a
        // blank translation also falls back to the base name.
        return translations.TryGetValue(locale, out var t) && !string.IsNullOrWhiteSpace(t)
            ? t
            : name;
    }

    /// <summary>
    /// Returns the value only when the JSON node is a string, so a number or bool stored under the
    /// key reads as null rather than throwing.
    /// </summary>
    private static string? S(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>()
            : null;

    /// <summary>
    /// Same as S for numbers; a quoted "2" is not a number and gives null.
    /// </summary>
    private static double? D(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.GetValue<double>()
            : null;

    /// <summary>
    /// Keeps only string-valued entries, so a non-string translation is silently dropped.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Tr(JsonObject? o, string k)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o?[k] is JsonObject m)
            foreach (var (key, node) in m)
                if (node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    d[key] = v.GetValue<string>();
        return d;
    }

    /// <summary>
    /// A missing key, a non-array value or non-object elements all give an empty or shorter list.
    /// </summary>
    private static List<JsonObject> Arr(JsonObject? o, string k) =>
        ((o?[k] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().ToList();

    /// <summary>Parse the POS catalog (object shape).</summary>
    public static IReadOnlyDictionary<string, KcProduct> ParseProducts(JsonObject? root)
    {
        var map = new Dictionary<string, KcProduct>(StringComparer.Ordinal);
        // Without a "products" object the catalog is empty, and every lookup against it then
        // misses.
        if (root?["products"] is not JsonObject products)
            return map;
        foreach (var (id, node) in products)
        {
            if (node is not JsonObject p)
                continue;
            // Recipe entries keep a missing quantity as 0; Flatten later skips non-positive
            // quantities.
            var recipe = Arr(p, "recipe")
                .Where(c => S(c, "productId") != null)
                .Select(c => (S(c, "productId")!, D(c, "quantity") ?? 0))
                .ToList();
            var unit = S(p, "unit");
            // Only a literal JSON true marks a counter product; "true" as a string or 1 does not.
            var counter = p["kdsCounter"] is JsonValue cv
                          && cv.GetValueKind() == System.Text.Json.JsonValueKind.True;
            // The catalog key, not any id field inside the product, becomes the product id, and a
            // blank unit is stored as null.
            map[id] = new KcProduct(
                S(p, "name") ?? "",
                Tr(p, "nameTranslations"),
                string.IsNullOrWhiteSpace(unit) ? null : unit,
                counter,
                recipe);
        }
        return map;
    }

    /// <summary>Valid components: non-blank productId and quantity &gt; 0.</summary>
    private static List<JsonObject> ValidComps(List<JsonObject> arr) =>
        arr.Where(c => !string.IsNullOrWhiteSpace(S(c, "productId"))
                       && (D(c, "quantity") ?? 0) > 0).ToList();

    /// <summary>
    /// Walk one target's components to kitchen-counter leaves. A counter
    /// product is always a leaf. Non-counter + empty recipe / missing:
    /// skipped. Depth &gt;6 guard. Accumulate productId → qty*factor.
    /// </summary>
    private static void Flatten(
        Dictionary<string, double> acc, IEnumerable<(string Id, double Qty)> comps,
        double factor, IReadOnlyDictionary<string, KcProduct> products, int depth)
    {
        // Depth starts at 0, so recipes nested up to seven levels are walked and anything deeper
        // is dropped; this also stops cycles in recipes from recursing forever.
        if (depth > MaxDepth)
            return;
        foreach (var (cId, cQty) in comps)
        {
            if (string.IsNullOrWhiteSpace(cId) || cQty <= 0)
                continue;
            if (!products.TryGetValue(cId, out var sub))
                continue; // missing

            // Counter products are summed and not expanded further, even when they have a recipe.
            if (sub.KdsCounter)
            {
                // Example: an item needs 2 dough, and dough (non-counter) needs 0.5 flour
                // (counter); the recursion passes factor 2, so flour gains 0.5 * 2 = 1.
                acc[cId] = acc.GetValueOrDefault(cId) + cQty * factor;
            }
            else
            {
                if (sub.Recipe.Count == 0)
                    continue; // non-counter, empty recipe → skipped
                // The multiplier grows with each level, so nested quantities multiply along the
                // path.
                Flatten(acc, sub.Recipe, cQty * factor, products, depth + 1);
            }
        }
    }

    /// <summary>Flatten + leaves (name/unit from catalog), ordered by id.</summary>
    private static List<KcPrep> PrepOf(
        IEnumerable<(string Id, double Qty)> comps,
        IReadOnlyDictionary<string, KcProduct> products)
    {
        var sums = new Dictionary<string, double>(StringComparer.Ordinal);
        // Factor 1 and depth 0 start the walk at the top-level components.
        Flatten(sums, comps, 1, products, 0);
        // Ids are sorted ordinally for a stable order; the catalog indexer below always finds the
        // id, because Flatten only adds ids it found in products.
        return sums.Where(kv => kv.Value > 0)
                   .Select(kv => kv.Key)
                   .OrderBy(k => k, StringComparer.Ordinal)
                   .Select(id =>
                   {
                       var p = products[id];
                       return new KcPrep(id, p.Name, p.NameTranslations, p.Unit, sums[id]);
                   })
                   .ToList();
    }

    private static KcComponent Named(JsonObject c, IReadOnlyDictionary<string, KcProduct> products)
    {
        var id = S(c, "productId") ?? "";
        // A product missing from the catalog still yields a component, with an empty name, the
        // shared empty translations and a null unit.
        products.TryGetValue(id, out var p);
        return new KcComponent(id, p?.Name ?? "", p?.NameTranslations ?? NoTr,
            p?.Unit, D(c, "quantity") ?? 0, D(c, "net"));
    }

    /// <summary>
    /// The same ValidComps filter runs before Flatten, so prep lines and displayed components start
    /// from the same entries.
    /// </summary>
    private static IEnumerable<(string, double)> Pairs(List<JsonObject> arr) =>
        ValidComps(arr).Select(c => (S(c, "productId")!, D(c, "quantity") ?? 0));

    /// <summary>
    /// POS wire shape -> KitchenCard: valid base components (named from the
    /// catalog), base prep lines, one addon + prep group per addon id with
    /// valid components (in addon order), media video-links sorted by
    /// sortOrder with URL validation.
    /// </summary>
    public static KitchenCard BuildCard(
        string itemId, JsonObject item, IReadOnlyDictionary<string, KcProduct> products)
    {
        var itemComps = Arr(item, "components");
        var addons = new List<KcAddon>();
        var addonPrep = new Dictionary<string, IReadOnlyList<KcPrep>>(StringComparer.Ordinal);
        foreach (var a in Arr(item, "addons"))
        {
            // The addon id is trimmed and used as the AddonPrep key, so order lines must refer to
            // addons by that trimmed id.
            var id = (S(a, "id") ?? "").Trim();
            if (id.Length == 0)
                continue;
            // Addons with no valid components are dropped entirely and get neither a card entry
            // nor prep.
            var comps = ValidComps(Arr(a, "components"));
            if (comps.Count == 0)
                continue;
            addons.Add(new KcAddon(id, S(a, "name") ?? "",
                Tr(a, "nameTranslations"),
                comps.Select(c => Named(c, products)).ToList()));
            // An addon whose components reach no counter product keeps its card entry but gets no
            // AddonPrep key.
            var p = PrepOf(Pairs(comps), products);
            if (p.Count > 0)
                addonPrep[id] = p;
        }
        // A missing sortOrder sorts as 1e18, placing it after any realistic value; ties keep the
        // original array order through the index.
        var media = Arr(item, "media")
            .Select((m, i) => (m, i))
            .OrderBy(x => D(x.m, "sortOrder") ?? 1e18).ThenBy(x => x.i)
            .Select(x => x.m)
            .Where(m =>
            {
                var u = (S(m, "url") ?? "").Trim().ToLowerInvariant();
                return S(m, "kind") == "video-link"
                       && !string.IsNullOrWhiteSpace(S(m, "id"))
                       // Allowlist http/https only (never javascript:/data:).
                       && (u.StartsWith("https://", StringComparison.Ordinal)
                           || u.StartsWith("http://", StringComparison.Ordinal));
            })
            .Select(m =>
            {
                var t = (S(m, "title") ?? "").Trim();
                // A blank title becomes null; the id and url are non-null here because the filter
                // above checked both.
                return new KcVideo(S(m, "id")!, t.Length > 0 ? t : null, S(m, "url")!.Trim());
            }).ToList();
        var weight = D(item, "weightGrams");
        var cooking = D(item, "cookingTime");
        var desc = (S(item, "description") ?? "").Trim();
        // Zero or negative weight and cooking time become null, and cooking time is truncated, so
        // 12.7 becomes 12.
        return new KitchenCard
        {
            ItemId = itemId,
            Components = ValidComps(itemComps).Select(c => Named(c, products)).ToList(),
            Addons = addons,
            Prep = PrepOf(Pairs(itemComps), products),
            AddonPrep = addonPrep,
            WeightGrams = weight is > 0 ? weight : null,
            CookingTime = cooking is > 0 ? (int)cooking.Value : null,
            Description = desc.Length > 0 ? desc : null,
            DescriptionTranslations = Tr(item, "descriptionTranslations"),
            Videos = media,
        };
    }

    private static KcComponent Comp(JsonObject o) => new(
        S(o, "productId") ?? "", S(o, "name") ?? "", Tr(o, "nameTranslations"),
        S(o, "unit"), D(o, "gross") ?? 0, D(o, "net"));

    private static KcPrep PrepItem(JsonObject o) => new(
        S(o, "productId") ?? "", S(o, "name") ?? "", Tr(o, "nameTranslations"),
        S(o, "unit"), D(o, "qty") ?? 0);

    /// <summary>Saved-card wire shape -> KitchenCard;
    /// null when itemId is missing.</summary>
    public static KitchenCard? ParseCard(JsonObject o)
    {
        // A card without an itemId cannot be keyed, so the caller gets null.
        var itemId = S(o, "itemId");
        if (string.IsNullOrWhiteSpace(itemId))
            return null;
        var addonPrep = new Dictionary<string, IReadOnlyList<KcPrep>>(StringComparer.Ordinal);
        // Saved addon prep is read as already expanded; no catalog is consulted here.
        if (o["addonPrep"] is JsonObject ap)
            foreach (var (k, node) in ap)
                if (node is JsonArray arr)
                    addonPrep[k] = arr.OfType<JsonObject>().Select(PrepItem).ToList();
        // Unlike BuildCard, this keeps saved values as stored: components use "gross" as their
        // quantity, and weight and cooking time are not filtered for positive values.
        return new KitchenCard
        {
            ItemId = itemId!,
            Components = Arr(o, "components").Select(Comp).ToList(),
            Addons = Arr(o, "addons")
                .Where(a => S(a, "id") != null)
                .Select(a => new KcAddon(
                    S(a, "id")!, S(a, "name") ?? "", Tr(a, "nameTranslations"),
                    Arr(a, "components").Select(Comp).ToList()))
                .ToList(),
            Prep = Arr(o, "prep").Select(PrepItem).ToList(),
            AddonPrep = addonPrep,
            WeightGrams = D(o, "weightGrams"),
            CookingTime = D(o, "cookingTime") is { } ct ? (int)ct : null,
            Description = S(o, "description") is { } d && !string.IsNullOrWhiteSpace(d) ? d : null,
            DescriptionTranslations = Tr(o, "descriptionTranslations"),
            Videos = Arr(o, "videos")
                .Where(v => S(v, "id") != null && S(v, "url") != null)
                .Select(v => new KcVideo(S(v, "id")!, S(v, "title"), S(v, "url")!))
                .ToList(),
        };
    }

    /// <summary>Prep counters: open lines only, qty &gt; 0, item has a card;
    /// fold item prep + each addon's addonPrep; totals rounded, zero totals
    /// dropped, sorted qty DESC with name (ordinal) tie-break.
    /// Depends on nothing but its arguments.</summary>
    public static IReadOnlyList<PrepCounter> Counters(
        IEnumerable<PrepLine> lines,
        IReadOnlyDictionary<string, KitchenCard> cards,
        string locale)
    {
        var sums = new Dictionary<string, double>(StringComparer.Ordinal);
        // Every id added to sums is added here in the same step, so the lookup below always finds
        // an entry; the first line seen supplies the name and unit.
        var meta = new Dictionary<string, KcPrep>(StringComparer.Ordinal); // first name/unit seen

        void Add(IReadOnlyList<KcPrep>? list, double qty)
        {
            foreach (var p in list ?? Array.Empty<KcPrep>())
            {
                if (p.Qty <= 0)
                    continue;
                sums[p.ProductId] = sums.GetValueOrDefault(p.ProductId) + p.Qty * qty;
                meta.TryAdd(p.ProductId, p);
            }
        }

        foreach (var ln in lines)
        {
            // Closed lines, non-positive quantities and items without a card contribute nothing.
            if (!ln.Open || ln.Quantity <= 0 || !cards.TryGetValue(ln.ItemId, out var card))
                continue;
            // Example: a line of 3 whose card prep has 0.5 flour adds 1.5 flour; an addon with 0.2
            // cheese adds 0.6 cheese.
            Add(card.Prep, ln.Quantity);
            // Addon ids without AddonPrep entries give null, which Add treats as an empty list.
            foreach (var a in ln.Addons)
                Add(card.AddonPrep.GetValueOrDefault(a), ln.Quantity);
        }

        // Totals are rounded to 3 decimals before the zero filter, so a total such as 0.0004
        // rounds to 0 and is dropped.
        return sums
            .Select(kv =>
            {
                var p = meta[kv.Key];
                var loc = Localized(p.Name, p.NameTranslations, locale);
                // When the localized name is blank, the product id is shown instead so the counter
                // always has a label.
                return new PrepCounter(kv.Key,
                    string.IsNullOrWhiteSpace(loc) ? kv.Key : loc, p.Unit, RoundQty(kv.Value));
            })
            .Where(c => c.Qty > 0)
            .OrderByDescending(c => c.Qty)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
    }
}
