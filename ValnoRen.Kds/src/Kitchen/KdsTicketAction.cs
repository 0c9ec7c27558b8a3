/*
 * Four actions that can be taken on a ticket: rush, pin, priority, reprint.
 */
namespace ValnoRen.Kitchen;

public enum KdsTicketAction { Rush, Pin, Priority, Reprint }
