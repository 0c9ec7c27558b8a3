namespace ValnoRen.Kitchen;

/// <summary>
/// One kitchen instruction on a KDS line — a modifier/option string shown
/// as a chip of its own.
/// </summary>
/// <param name="Text">The instruction as the data carries it.</param>
/// <param name="Count">1 normally; repeats of the same option collapse into
/// ONE chip with this count.</param>
/// <param name="Removal">True when the instruction is a removal (see
/// LineFlags.IsRemovalModifier).</param>
public sealed record KdsLineModifier(
    string Text,
    int Count,
    bool Removal)
{
    /// <summary>The user-visible label, "2× cheese" when collapsed.</summary>
    public string Display => Count > 1 ? $"{Count}× {Text}" : Text;
}
