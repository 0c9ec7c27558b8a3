using Garvora.Auth.Session;
using Garvora.Core.Models;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.Core.Storage;

namespace Garvora.Sync;

/// <summary>
/// The app's command sync: opens the journal under the data folder (<c>{root}/sync/{app}.journal.json</c>),
/// wraps the default <see cref="SignalTransport"/> with the app's transport factory and starts the
/// engine. <see cref="Signals"/> journals each signal, or sends it at once when the journal did not open.
/// </summary>
public sealed class SyncRuntime : IDisposable
{
    /// <param name="opt1">…<paramref name="opt7"/>: optional collaborators the app always leaves null; unused.</param>
    /// <param name="drainIntervalMs">How often the engine looks at the journal without being woken.</param>
    public SyncRuntime(string app, AppDataLayout layout, IS3Storing storage, SessionManager sessions, string appVersion,
        object? opt1, object? opt2, object? opt3, object? opt4, object? opt5, object? opt6, object? opt7,
        int drainIntervalMs, Func<ICommandTransport, ICommandTransport> transportFactory)
    {
        var dir = Path.Combine(layout.Root, "sync");
        Directory.CreateDirectory(dir);
        var idFile = Path.Combine(dir, "installation-id");
        if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        InstallationId = File.ReadAllText(idFile).Trim();
        Transport = transportFactory(new SignalTransport(storage, sessions));
        try
        {
            Journal = CommandJournal.Open(Path.Combine(dir, app + ".journal.json"));
            Engine = new SyncEngine(Journal, Transport, drainIntervalMs);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            OpenError = e.Message;
        }
        Signals = new Sink(this);
    }

    public CommandJournal? Journal { get; }
    public SyncEngine? Engine { get; }
    public ICommandTransport? Transport { get; }
    public ISignalCommandSink Signals { get; }
    public string InstallationId { get; }
    public string? OpenError { get; }

    /// <summary>Sign-in or sign-out: a paused engine may go on under the new identity.</summary>
    public Task OnIdentityChangedAsync()
    {
        Engine?.Resume();
        return Task.CompletedTask;
    }

    public void Dispose() => Engine?.Dispose();

    private sealed class Sink(SyncRuntime sync) : ISignalCommandSink
    {
        public async Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
        {
            var req = SignalRoutes.Request(command);
            if (sync.Engine is { } engine)
            {
                await engine.SubmitAsync(req).ConfigureAwait(false);
                return new SignalResult(true, "pending", req.OperationId);
            }
            var rec = new CommandRecord { Id = req.OperationId, Route = req.Route, Type = req.Type, EnvelopeJson = req.EnvelopeJson, LocationId = req.LocationId };
            SendResult res;
            try { res = await sync.Transport!.SendAsync(new OutgoingCommand(rec, rec.Id), ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { return new SignalResult(false, "failed", req.OperationId, e.Message); }
            return res switch
            {
                SendResult.Answered { Outcome: ServerOutcome.Rejected r } => new SignalResult(false, "failed", req.OperationId, r.Code),
                SendResult.Answered => new SignalResult(true, "success", req.OperationId),
                _ => new SignalResult(false, "failed", req.OperationId, res.GetType().Name),
            };
        }
    }
}
