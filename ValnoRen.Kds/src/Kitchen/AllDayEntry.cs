namespace ValnoRen.Kitchen;

/// <summary>One row of the all-day board (cross-order item tally).</summary>
/// <param name="Name">Item name.</param><param name="Qty">Total quantity.</param><param name="SoldByWeight">Measured by weight.</param>
public sealed record AllDayEntry(string Name, double Qty, bool SoldByWeight = false);
