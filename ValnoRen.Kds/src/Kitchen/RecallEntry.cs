namespace ValnoRen.Kitchen;

/// <summary>
/// Faithful mirror of the web <c>RecallEntry</c>
/// (<c>src/lib/stores/kitchen_bumped.ts</c>): one soft-archived card —
/// reversible local state, NEVER a backend status change. Id = orderId
/// (the cards key and idempotent re-bump unit everywhere); <see cref="BumpedAt"/>
/// drives the recall list's newest-first order. The kebab Recall action
/// re-adds this to THE SAME live grid cards (never a duplicate — the exact
/// invariant the android reference fixes), via the cache's recall adoption.
/// </summary>
public sealed record RecallEntry(
    string OrderId,
    string LocationId,
    string HeaderNo,
    string? TableName,
    long BumpedAt);
