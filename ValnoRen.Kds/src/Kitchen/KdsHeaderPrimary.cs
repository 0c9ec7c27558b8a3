/*
 * Primary header line: a kind, optional table, QR-code and tab names, and the required display
 * text.
 */
namespace ValnoRen.Kitchen;

public sealed record KdsHeaderPrimary(KdsHeaderPrimaryKind Kind, string? TableLabel, string? QrCodeName, string? TabName, string Text);
