/*
 * Secondary header line: a kind, optional text and a non-nullable order type.
 */
namespace ValnoRen.Kitchen;

public sealed record KdsHeaderSecondary(KdsHeaderSecondaryKind Kind, string? Text, string OrderType);
