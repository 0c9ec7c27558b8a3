/*
 * Lists the kinds of key actions a kitchen board distinguishes.
 */
namespace ValnoRen.Kitchen;

public enum KdsKeyKind { Select, Clear, Close, Panel, Bump, Start, Rush, Priority, Pin }
