/*
 * Immutable row that pairs one item's id, name and quantity with its kitchen card and a loading
 * flag.
 */
using ValnoRen.Kitchen;

namespace ValnoRen.Board;

public sealed record KdsServingView(string ItemId, string Name, double Quantity, KitchenCard Card, bool Loading);
