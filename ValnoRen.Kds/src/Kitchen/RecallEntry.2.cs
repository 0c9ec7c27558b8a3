namespace ValnoRen.Kitchen;

/// <summary>A bumped ticket remembered for the recall lane.</summary>
/// <param name="OrderId">Order id.</param><param name="LocationId">Location id.</param><param name="HeaderNo">Header number.</param>
/// <param name="TableName">Table or identifier.</param><param name="BumpedAt">Bumped-at epoch ms.</param>
public sealed record RecallEntry(string OrderId, string LocationId, string HeaderNo, string? TableName, long BumpedAt);
