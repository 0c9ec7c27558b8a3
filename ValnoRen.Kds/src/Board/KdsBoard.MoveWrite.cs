using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using ValnoRen.Repo;

namespace ValnoRen.Board;

public sealed partial class KdsBoard : IAsyncDisposable
{
    // Writes the moved items of a ticket. A failed write reverts the optimistic state. A write the
    // server has accepted but not yet delivered waits in the unconfirmed set for the result stream.
    // Any other write is confirmed directly.
    private async Task WriteMoveAsync(
        Ticket ticket,
        List<(TicketItem Item, string NextStatus)> changes,
        IReadOnlyList<ItemChange> itemChanges,
        string? nextStatus,
        OrderFile previous,
        string? previousSummaryStatus)
    {
        var result = await _actions.UpdateItemsBatchAsync(ticket.Domain, ticket.OrderId, itemChanges, nextStatus, default);
        if (!result.Success)
        {
            // The base request itself failed: nothing was written, so revert now.
            foreach (var (item, _) in changes)
                _pending.Remove(PendingKeyOf(ticket.OrderId, item));
            _details[ticket.OrderId] = previous;
            // Restores the summary status only when this write changed it and an earlier value
            // exists.
            if (nextStatus != null && previousSummaryStatus != null)
                PatchOrderStatus(ticket.OrderId, previousSummaryStatus);
            Rebuild();
            ShowToast(_d.Texts.SaveError);
            return;
        }

        // A pending result without an operation id cannot be matched later, so it falls through to
        // direct confirmation.
        if (result.DeliveryStatus == "pending" && result.OperationId is { } operationId)
        {
            // Keeps the previous detail so a later delivery result can still revert; a repeated
            // operation id replaces the earlier entry.
            _unconfirmedBumps[operationId] = new UnconfirmedBump(ticket, changes, previous);
            PublishUnconfirmed();
            return;
        }

        await ConfirmTransitionsAsync(ticket, changes, previous);
    }
}
