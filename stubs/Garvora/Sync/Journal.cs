using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>Where a journal row stands on its way to the server.</summary>
public enum CommandState { Pending, Sending, Stored, Rejected }

/// <summary>Counts of the journal after a change.</summary>
public sealed record SyncStatus(int Pending, int Rejected, int Quarantined);

/// <summary>One queued command: route, wire envelope and its delivery state.</summary>
public sealed record CommandRecord
{
    public required string Id { get; init; }
    public required string Route { get; init; }
    public required string Type { get; init; }
    public required string EnvelopeJson { get; init; }
    public string? LocationId { get; init; }
    public CommandState State { get; init; }
    public string? Code { get; init; }
    public string? ReceiptJson { get; init; }
    public bool IsQuarantined { get; init; }
    public int Attempts { get; init; }
    public long NextAttemptAtMs { get; init; }
}

/// <summary>A command to append: its route, type, idempotency id and v1/v2 envelope.</summary>
public sealed record CommandRequest(string Route, string Type, string OperationId, string EnvelopeJson, string? LocationId = null);

/// <summary>
/// Persistent FIFO of commands (one JSON file). Applied rows are removed; rejected rows stay until
/// <see cref="AcknowledgeAsync"/>, quarantined ones until <see cref="DiscardQuarantinedAsync"/>.
/// </summary>
public sealed class CommandJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly object _lock = new();
    private List<CommandRecord> _rows;

    private CommandJournal(string path, List<CommandRecord> rows) { _path = path; _rows = rows; }

    /// <summary>Opens (or creates) the journal file; a garbled file throws.</summary>
    public static CommandJournal Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var rows = File.Exists(path)
            ? JsonSerializer.Deserialize<List<CommandRecord>>(File.ReadAllText(path), Json) ?? []
            : [];
        // A row caught mid-send by a crash goes back to pending.
        return new CommandJournal(path, rows.Select(r => r.State == CommandState.Sending ? r with { State = CommandState.Pending } : r).ToList());
    }

    public event Action<SyncStatus>? StatusChanged;

    public IStationCommandSigner? StationSigner { get; set; }

    public Task<IReadOnlyList<CommandRecord>> SnapshotAsync()
    {
        lock (_lock) return Task.FromResult<IReadOnlyList<CommandRecord>>(_rows.ToList());
    }

    public CommandRecord? Get(string id)
    {
        lock (_lock) return _rows.FirstOrDefault(r => r.Id == id);
    }

    /// <summary>Appends a request; an id already in the journal keeps its row (retry safe).</summary>
    public Task<CommandRecord> AppendAsync(CommandRequest req, long nowMs)
    {
        CommandRecord rec;
        lock (_lock)
        {
            if (_rows.FirstOrDefault(r => r.Id == req.OperationId) is { } had) return Task.FromResult(had);
            rec = Signed(new CommandRecord
            {
                Id = req.OperationId, Route = req.Route, Type = req.Type, EnvelopeJson = req.EnvelopeJson,
                LocationId = req.LocationId,
            }, nowMs);
            _rows.Add(rec);
            SaveLocked();
        }
        Raise();
        return Task.FromResult(rec);
    }

    /// <summary>The station signer takes a command no human acts on: its v2 envelope replaces the v1 one. A station refusal
    /// leaves the row rejected with the refusal code.</summary>
    private CommandRecord Signed(CommandRecord rec, long seq)
    {
        if (StationSigner is not { } signer || JsonNode.Parse(rec.EnvelopeJson) is not JsonObject env) return rec;
        try
        {
            var signed = signer.Sign(rec.Type, (string?)env["target"]?["kind"] ?? "", (string?)env["target"]?["orderId"] ?? "",
                env["payload"]?.ToJsonString() ?? "{}", seq, rec.Id);
            return signed is null ? rec : rec with { EnvelopeJson = signed.Envelope };
        }
        catch (StationRefusedException e) { return rec with { State = CommandState.Rejected, Code = e.Code }; }
    }

    public Task AcknowledgeAsync(string id) { Remove(id, r => r.State == CommandState.Rejected); return Task.CompletedTask; }

    public Task DiscardQuarantinedAsync(string id) { Remove(id, r => r.IsQuarantined); return Task.CompletedTask; }

    internal void Remove(string id, Func<CommandRecord, bool>? when = null)
    {
        lock (_lock)
        {
            if (_rows.RemoveAll(r => r.Id == id && (when is null || when(r))) == 0) return;
            SaveLocked();
        }
        Raise();
    }

    internal void Update(CommandRecord rec)
    {
        lock (_lock)
        {
            var i = _rows.FindIndex(r => r.Id == rec.Id);
            if (i < 0) return;
            _rows[i] = rec;
            SaveLocked();
        }
        Raise();
    }

    public SyncStatus Status()
    {
        lock (_lock)
            return new SyncStatus(_rows.Count(r => r.State != CommandState.Rejected && !r.IsQuarantined),
                _rows.Count(r => r.State == CommandState.Rejected), _rows.Count(r => r.IsQuarantined));
    }

    private void SaveLocked()
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_rows, Json));
        File.Move(tmp, _path, true);
    }

    private void Raise() => StatusChanged?.Invoke(Status());
}
