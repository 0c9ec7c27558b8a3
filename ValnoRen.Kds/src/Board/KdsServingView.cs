/*
 * Carries one serving line's item id, name, quantity, kitchen card and loading flag.
 */
namespace ValnoRen.Board;

using ValnoRen.Kitchen;

public sealed record KdsServingView(string ItemId, string Name, double Quantity, KitchenCard Card, bool Loading);
