/*
 * Where the urgency tint goes: the header, the whole card, or the border.
 */
namespace ValnoRen.Data;

public enum KdsUrgencyTint { Header, Card, Border }
