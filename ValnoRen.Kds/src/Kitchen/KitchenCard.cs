namespace ValnoRen.Kitchen;

/// <summary>
/// A single item's kitchen card: recipe + localised packet contents + brand supplies + videos.
/// </summary>
public sealed record KitchenCard
{
    /// <summary>
    /// Required, so a card can't be constructed without an item id, while every collection defaults
    /// to empty rather than null and WeightGrams, CookingTime and Description may stay null.
    /// Consumers can iterate the lists and dictionaries without null checks. The default
    /// dictionaries are mutable Dictionary instances, but they are exposed only through read-only
    /// interfaces.
    /// </summary>
    public required string ItemId { get; init; }

    /// <summary>Merged, deduplicated recipe components (base + included addons).</summary>
    public IReadOnlyList<KcComponent> Components { get; init; } = [];

    /// <summary>Available addons/extras (chosen per order, not in the base recipe).</summary>
    public IReadOnlyList<KcAddon> Addons { get; init; } = [];

    /// <summary>Prep/brand supplies for the item (packaging, labels, containers, …).</summary>
    public IReadOnlyList<KcPrep> Prep { get; init; } = [];

    /// <summary>Prep supplies per addon, keyed by addon product id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<KcPrep>> AddonPrep { get; init; } =
        new Dictionary<string, IReadOnlyList<KcPrep>>();

    /// <summary>Total raw weight (g).</summary>
    public double? WeightGrams { get; init; }

    /// <summary>Item cooking time (minutes).</summary>
    public int? CookingTime { get; init; }

    /// <summary>The item's description in the resolved locale.</summary>
    public string? Description { get; init; }

    /// <summary>Every locale's description variant, keyed by locale.</summary>
    public IReadOnlyDictionary<string, string> DescriptionTranslations { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Kitchen videos for the item.</summary>
    public IReadOnlyList<KcVideo> Videos { get; init; } = [];
}
