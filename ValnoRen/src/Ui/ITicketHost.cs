using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Auth;
using Garvora.Auth.Ui;
using Garvora.Core;
using Garvora.Core.Compat;
using ValnoRen;
using ValnoRen.Board;
using ValnoRen.Kitchen;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.Voice;
using Brushes = System.Windows.Media.Brushes;

namespace ValnoRen.Ui;

/// <summary>
/// Callbacks raised by ticket views; implemented by the hosting view.
/// </summary>
public interface ITicketHost
{
    /// <summary>
    /// Raised when a cook taps a single line item on a ticket.
    /// </summary>
    void ItemTap(Ticket ticket, TicketItem item);
    void StartAll(Ticket ticket);
    void Bump(Ticket ticket);
    /// <summary>
    /// Asks the host to show a confirmation prompt and run onConfirm only if the cook accepts.
    /// </summary>
    void Confirm(string title, string message, string confirmLabel, Color confirmColor,
        string testId, Action onConfirm);

    /// <summary>What the ticket actions may do here; null hides the ⋯ menu and the fire button.</summary>
    KdsActionContext? Actions { get; }
    void ExplainBlocked(KdsActionBlock block);
    void FireCourse(Ticket ticket, int course);
    void TicketAction(Ticket ticket, KdsTicketAction action);
    /// <summary>Raised when a cook tries to bump a pinned ticket.</summary>
    void PinnedBumpBlocked(Ticket ticket);
    bool CanReadKitchenMsgs { get; }
    void KitchenMsgRead(Ticket ticket, KitchenMsg m);
    /// <summary>Ids of kitchen messages whose read mark is still being posted.</summary>
    IReadOnlySet<string> KitchenMsgPending { get; }

    /// <summary>Optional member: serving details for this item.</summary>
    public void ItemServing(TicketItem item) { }
}
