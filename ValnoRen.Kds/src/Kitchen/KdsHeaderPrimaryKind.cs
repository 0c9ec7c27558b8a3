/*
 * Kinds of primary header label on a card: table, QR, tab or number.
 */
namespace ValnoRen.Kitchen;

public enum KdsHeaderPrimaryKind { Table, Qr, Tab, Number }
