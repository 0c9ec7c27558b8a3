namespace ValnoRen.Kitchen;

// Workflow status and timestamps for one combo member.
public sealed record ComboMemberState(string? WorkflowStatus = null, string? PreparingAt = null, string? ReadyAt = null);
