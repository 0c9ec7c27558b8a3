/*
 * Turns recognised voice commands into actions on the kitchen board or spoken replies. Only
 * "app_intent" commands are handled. Board-wide intents run first and need no ticket. All other
 * intents first resolve the target tickets. Wording and the clock are read through delegates on
 * each use, so a wording change applies to the next command.
 */
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using Garvora.Voice;

namespace ValnoRen.Voice;

/// <summary>Voice handler answering onto the board.</summary>
public sealed class KdsVoiceHandler : IVoiceActionHandler
{
    private readonly KdsBoard _board;

    private readonly Func<KdsVoiceWords> _words;

    private readonly Func<string, Task> _announce;

    private readonly Func<long> _now;

    /// <param name="board">Board the commands act on.</param>
    /// <param name="words">Localized wording.</param>
    /// <param name="announce">Speaks a phrase.</param>
    /// <param name="now">Clock in Unix milliseconds; defaults to the current UTC time.</param>
    public KdsVoiceHandler(KdsBoard board, Func<KdsVoiceWords> words, Func<string, Task> announce, Func<long>? now = null)
    {
        _board = board;
        _words = words;
        _announce = announce;
        // Tests can pass a fixed clock; otherwise the current UTC time in Unix milliseconds is
        // used.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public async Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default)
    {
        // Any other action is left for other handlers to take.
        if (command.Action != "app_intent")
            return VoiceOutcome.NotSupportedHere;
        if (command.Intent == null)
            return new VoiceOutcome.Failed(string.Empty);
        var ui = _board.Ui;
        switch (command.Intent)
        {
            case "recall":
                // Only the first recall entry is restored; an empty recall list gives a failed
                // outcome.
                var entry = ui.Recall.FirstOrDefault();
                if (entry == null)
                    return new VoiceOutcome.Failed(string.Empty);
                _board.RecallTicket(entry);
                return new VoiceOutcome.Ok(string.Empty);
            case "toggle_sound":
                _board.ToggleSound();
                return new VoiceOutcome.Ok(string.Empty);
            case "toggle_hide_done":
                // The override is set to the opposite of the effective value, so the toggle flips
                // what the board actually shows even when no override was set before.
                _board.UpdateSettings(ui.Settings with
                {
                    HideDoneOverride = !KitchenLogic.EffectiveHideDone(ui.Settings, ui.Appearance),
                });
                return new VoiceOutcome.Ok(string.Empty);
            case "clear_stations":
                _board.ClearStations();
                return new VoiceOutcome.Ok(string.Empty);
            case "filter_station":
            {
                var station = KdsVoiceLogic.MatchStation(ui.Stations, command.Value);
                if (station == null)
                    return new VoiceOutcome.Failed(string.Empty);
                // Clearing first means the matched station is toggled from an empty selection, not
                // on top of earlier filters.
                _board.ClearStations();
                _board.ToggleStation(station.Id);
                return new VoiceOutcome.Ok(string.Empty);
            }
            case "count":
                // The current time is passed in because counting late orders depends on it.
                await _announce(KdsVoiceLogic.CountText(ui, command.Target, _now(), _words()));
                return new VoiceOutcome.Ok(string.Empty);
            case "find_item":
                await _announce(KdsVoiceLogic.FindItemText(ui.Tickets, command.Value, _words()));
                return new VoiceOutcome.Ok(string.Empty);
        }
        // Reached by every intent not handled above. If no ticket resolves, even an unknown intent
        // returns Failed rather than NotSupportedHere.
        var tickets = KdsVoiceLogic.ResolveTickets(command.Target, ui.Tickets);
        if (tickets.Count == 0)
            return new VoiceOutcome.Failed(string.Empty);
        switch (command.Intent)
        {
            case "read_ticket":
                // Only the first resolved ticket is read. A blank value reads the whole ticket,
                // and any other value reads only the items that match it.
                await _announce(string.IsNullOrWhiteSpace(command.Value)
                    ? KdsVoiceLogic.ReadTicketText(tickets[0], _words())
                    : KdsVoiceLogic.ReadItemsText(tickets[0], command.Value, _words()));
                return new VoiceOutcome.Ok(string.Empty);
            case "item_ready":
            {
                var advanced = 0;
                foreach (var ticket in tickets)
                    foreach (var item in KdsVoiceLogic.ItemsToAdvance(ticket.Items, command.Value))
                    {
                        _board.AdvanceItem(ticket, item);
                        advanced++;
                    }
                // Items are counted across all resolved tickets, so if the value matches no item
                // on any ticket, the command fails.
                return advanced > 0 ? (VoiceOutcome)new VoiceOutcome.Ok(string.Empty) : new VoiceOutcome.Failed(string.Empty);
            }
            // Both spellings start every resolved ticket, not just the first.
            case "start":
            case "start_all":
                foreach (var ticket in tickets)
                    _board.StartAll(ticket);
                return new VoiceOutcome.Ok(string.Empty);
            case "complete":
            case "bump":
                foreach (var ticket in tickets)
                    _board.BumpTicket(ticket);
                return new VoiceOutcome.Ok(string.Empty);
            default:
                return VoiceOutcome.NotSupportedHere;
        }
    }
}
