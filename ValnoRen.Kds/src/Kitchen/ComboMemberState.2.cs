namespace ValnoRen.Kitchen;

/// <summary>
/// One combo-included item's own workflow state: its workflow status plus its
/// preparing/ready stamps.
/// </summary>
public sealed record ComboMemberState(string? WorkflowStatus = null, string? PreparingAt = null, string? ReadyAt = null);
