namespace ValnoRen.Kitchen;

/// <summary>
/// The per-combo outcome of a snapshot: every combo member's own workflow state
/// (keyed by item id), plus the combo's effective aggregate status.
/// </summary>
public sealed record ComboApplied(
    IReadOnlyDictionary<string, ComboMemberState> Members,
    string WorkflowStatus);
