using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>One submitted KDS line: item id, quantity, open flag and add-ons.</summary>
public sealed record PrepLine(
    string ItemId,
    double Quantity,
    bool Open,
    IReadOnlyList<string> Addons);

/// <summary>A prep-counter row (product id, name, unit, quantity).</summary>
public sealed record PrepCounter(
    string ProductId,
    string Name,
    string Unit,
    double Qty);
