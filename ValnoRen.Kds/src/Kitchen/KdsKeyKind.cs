/*
 * Nine key kinds, from select and clear through bump, rush, priority and pin.
 */
namespace ValnoRen.Kitchen;

public enum KdsKeyKind { Select, Clear, Close, Panel, Bump, Start, Rush, Priority, Pin }
