using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>Kitchen-catalog product with its name translations, unit,
/// display-counter flag and ingredient recipe.</summary>
public sealed record KcProduct(
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    string Unit,
    bool KdsCounter,
    IReadOnlyList<(string InventoryId, double PerUnit)> Recipe);
