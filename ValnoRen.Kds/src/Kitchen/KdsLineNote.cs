namespace ValnoRen.Kitchen;

/// <summary>
/// The line's note payload: the human instruction and whether it names a
/// REMOVAL rather than a preference.
/// </summary>
public sealed record KdsLineNote(
    string Text,
    bool Removal);
