namespace ValnoRen.Kitchen;

/// <summary>One resolved component of an item/addon, with its per-locale display name.</summary>
public sealed record KcComponent(
    string ProductId,
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    string Unit,
    double Gross,
    double? Net);

/// <summary>
/// A prep ingredient or brand supply (packaging, labels) for one item, with per-locale names.
/// </summary>
public sealed record KcPrep(
    string ProductId,
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    string? Unit,
    double Qty);

/// <summary>An addon a customer can attach to an item; folds its own components into the kitchen list.</summary>
public sealed record KcAddon(
    string Id,
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    IReadOnlyList<KcComponent> Components);

/// <summary>A kitchen video with its title and link.</summary>
public sealed record KcVideo(string Id, string Title, string Url);
