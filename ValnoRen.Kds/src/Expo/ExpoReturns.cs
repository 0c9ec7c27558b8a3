using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Storage;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using Garvora.Sync;

namespace ValnoRen.Expo;

/// <summary>
/// Expo receiving of courier returns.
///
/// Writes a command leaf, never customer state: KDS holds no courier credentials. Every
/// protection is checked by ord-core against the CURRENT order at receive time; this client
/// re-checks the canon only for honest up-front messages.
///
/// Pane lifetime is a feature: the row lives exactly as long as Expo sees a return in custody.
/// </summary>
public static class ExpoReturns
{
    /// <summary>
    /// Protection refusals from ord-core carry this prefix in the error code, so the client
    /// needs no hardcoded reason list; the suffix is the refusal reason verbatim.
    /// </summary>
    private const string RefusalPrefix = "courier_lifecycle_";

    /// <summary>
    /// Set as the request Type so the router treats the signal as a lifecycle command and not a
    /// plain order update.
    /// </summary>
    public const string LifecycleType = "courier.lifecycle";

    /// <summary>
    /// Order statuses that mark a cancelled order. A return still in custody on such an
    /// order stays on the pane and is flagged as cancelled.
    /// </summary>
    internal static readonly IReadOnlySet<string> CustodyCancelled =
        new HashSet<string> {"cancelled", "rejected", "refunded"};

    // ---- canon --------------------------------------------------------------

    private static string Str(JsonObject o, string key) =>
        o?[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>().Trim() : "";

    /// <summary>
    /// Whitespace-only values count as absent, because Str trims first.
    /// </summary>
    private static string Opt(JsonObject o, string key) => Str(o, key) is {Length: > 0} s ? s : null;

    /// <summary>Parse the custody projection; null when absent or unsound.</summary>
    public static ExpoCustody Custody(string status, JsonNode raw)
    {
        // Anything but a JSON object, including null, gives no custody.
        if (raw is not JsonObject o) return null;
        var c = new ExpoCustody(Str(o, "state"), Str(o, "holderSub"),
            Opt(o, "holderName"), Str(o, "pickedUpAt"), Opt(o, "since"), Opt(o, "attemptId"),
            Opt(o, "returnId"), Opt(o, "reason"));
        // A custody without a holder or pickup instant is not sound and gives null rather than a
        // partial row.
        if (c.HolderSub is not {Length: > 0} || c.PickedUpAt is not {Length: > 0}) return null;
        return c.State switch
        {
            // An open delivery attempt while the order is delivering.
            "unavailable" => c.AttemptId is {Length: > 0} && status?.Trim().ToLowerInvariant() == "delivering" ? c : null,
            // An open return while the order is returning or cancelled.
            "returning" => c.ReturnId is {Length: > 0} &&
                (status?.Trim().ToLowerInvariant() == "returning" || CustodyCancelled.Contains(status?.Trim().ToLowerInvariant() ?? ""))
                    ? c : null,
            _ => null,
        };
    }

    /// <summary>Return leg only — the row's state prop.</summary>
    public static bool IsReturnToReceive(ExpoCustody custody) => custody?.State == "returning";

    /// <summary>
    /// The order-root canon: the courier slot, the lifecycle holder and phase, the open
    /// return leaf id (`courierLifecycle.return.id`), and the history tail used as the
    /// resolution proof.
    /// </summary>
    public static ExpoReturnCanon Canon(JsonObject order)
    {
        var courier = order?["courier"] as JsonObject;
        var lifecycle = order?["courierLifecycle"] as JsonObject;
        var ret = lifecycle?["return"] as JsonObject;
        var phase = Str(lifecycle, "phase");
        var history = new List<IReadOnlyList<string>>();
        if (lifecycle?["history"] is JsonArray hist)
            foreach (var n in hist)
                if (n is JsonObject e && Str(e, "id") is {Length: > 0} id)
                    history.Add([id, Str(e, "holderSub"), Str(e, "takenAt"), Str(e, "receiveId")]);
        // Phase is kept only for the two custody phases and is an empty string otherwise; history
        // entries without an id were skipped above.
        return new ExpoReturnCanon(Str(order, "status"), Str(courier, "sub"), Opt(courier, "name"),
            Str(courier, "takenAt"), Str(courier, "pickedUpAt"), Str(courier, "deliveredAt"),
            Str(lifecycle, "holderSub"), Str(lifecycle, "takenAt"),
            phase is "returning" or "unavailable" ? Str(lifecycle, "phase") : "",
            Opt(ret, "id"), Opt(ret, "reason"), history);
    }

    /// <summary>
    /// The receive command, or null when the canon carries no open return leg or no courier
    /// assignment. ord-core resolves by the current return id, so the venue is only the
    /// row's provenance.
    /// </summary>
    public static ExpoReceiveCommand Command(ExpoReturnCanon canon, string id)
    {
        // Both checks give null, and Plan maps null to the "changed" refusal.
        if (canon.ReturnId is not {} returnId) return null;
        if (canon.CourierSub.Length == 0 || canon.TakenAt.Length == 0) return null;
        return new ExpoReceiveCommand(id, canon.CourierSub, canon.TakenAt, returnId);
    }

    /// <summary>
    /// Map a thrown failure to a protection-refusal reason code, or null when the failure is
    /// not an ord-core protection refusal (transport, auth, unsupported) and the command is
    /// therefore unconfirmed rather than rejected.
    /// </summary>
    public static string WriteRefusal(Exception t) => t switch
    {
        NotSignedInException => "no_credentials",
        InvalidOperationException ioe when ioe.Message.Contains("id-токен", StringComparison.Ordinal) => "no_credentials",
        StorageUnsupportedException => "write_unsupported",
        S3WriteError e when e.Status is >= 400 and < 500 && e.Status != 408 && e.Status != 429 =>
            e.Code?.Trim() is {} code && code.StartsWith(RefusalPrefix, StringComparison.Ordinal)
                ? code[RefusalPrefix.Length..]
                : e.Status is 401 or 403 ? "write_forbidden" : "write_rejected",
        _ => null,
    };

    /// <summary>
    /// Map a signal ack's error code to the user-facing refusal reason, stripping the
    /// router prefix so any ord-core refusal reason surfaces without a hardcoded list.
    /// Null for success.
    /// </summary>
    public static string RefusalOf(bool success, string error)
    {
        if (success) return null;
        var code = error?.Trim() ?? "";
        // Only the leading prefix is removed; a code that is only the prefix becomes empty and
        // falls back to "write_failed".
        if (code.StartsWith(RefusalPrefix, StringComparison.Ordinal))
            code = code[RefusalPrefix.Length..];
        return code.Length > 0 ? code : "write_failed";
    }

    /// <summary>
    /// Map the journal's await verdict to a refusal reason: Applied or Pending → null,
    /// a Rejected code → the code stripped of its router prefix, anything else →
    /// "write_failed".
    /// </summary>
    public static string JournalRefusal(AwaitOutcome outcome) => outcome switch
    {
        AwaitOutcome.Applied or AwaitOutcome.Pending => null,
        AwaitOutcome.Rejected r => RefusalOf(false, r.Code),
        _ => "write_failed",
    };

    /// <summary>The command wire payload: the one operation signal field ord-core dispatches on.</summary>
    public static JsonObject Signal(ExpoReceiveCommand cmd) => new()
    {
        ["courierLifecycleCmd"] = new JsonObject
        {
            ["v"] = 1,
            ["type"] = "receive_return",
            ["id"] = cmd.Id,
            ["holderSub"] = cmd.HolderSub,
            ["takenAt"] = cmd.TakenAt,
            ["returnId"] = cmd.ReturnId,
        },
    };

    /// <summary>
    /// The lifecycle command request: a domain-targeted order.update location signal carrying
    /// the courier.lifecycle type and the command id as operationId (one id, retry safe).
    /// </summary>
    public static CommandRequest Request(string domain, string orderId, ExpoReceiveCommand cmd,
        string locationId, Func<string> signalId = null) =>
        SignalRoutes.Request(new SignalCommand(
            new SignalTarget.Order(domain, orderId, "update"), "order.update", Signal(cmd),
            locationId: locationId), signalId: signalId) with
        {
            Type = LifecycleType,
            OperationId = cmd.Id,
        };

    /// <summary>
    /// Plan a receive: pure, over the same canon the pane renders. Self-receive is refused
    /// up front. A missing canon or a holder/return that no longer matches the row refuses
    /// ("read"/"changed"), never sends.
    /// </summary>
    public static ExpoReceivePlan Plan(ExpoReturnEntry entry, ExpoReturnCanon canon, string mySub, string id)
    {
        // A row in MY hand is a self-receive and never sends (holder == myself).
        if (mySub?.Trim() is {Length: > 0} me && me == entry.HolderSub)
            return new ExpoReceivePlan.Refuse("self");
        // No canon to plan from: the honest answer is read.
        if (canon is null) return new ExpoReceivePlan.Refuse("read");
        // Second self check against the live canon, because the row's holder may be stale while
        // the canon shows this user as the courier.
        if (mySub?.Trim() is {Length: > 0} me2 && me2 == canon.CourierSub)
            return new ExpoReceivePlan.Refuse("self");
        // Null when the canon has no open return or no courier sub or takenAt, meaning the row no
        // longer matches a live return.
        if (Command(canon, id) is not {} cmd)
            return new ExpoReceivePlan.Refuse("changed");
        // A row that carries no return id matches on holder alone; one that does must also match
        // the open return.
        if (cmd.HolderSub != entry.HolderSub ||
            (entry.ReturnId is not null && cmd.ReturnId != entry.ReturnId))
            return new ExpoReceivePlan.Refuse("changed");
        return new ExpoReceivePlan.Send(cmd);
    }

    /// <summary>
    /// The live-canon preflight before a write: the holder and the open return must still
    /// be the ones the command names.
    /// </summary>
    public static bool StillApplies(ExpoReceiveCommand cmd, ExpoReturnCanon canon) =>
        canon is not null && canon.CourierSub == cmd.HolderSub &&
        canon.TakenAt == cmd.TakenAt && canon.ReturnId == cmd.ReturnId;

    /// <summary>
    /// The confirmation verdict for one canon read, never a guess:
    /// Confirmed — a history entry matches this command's holder, takenAt and id;
    /// Rejected — our return ended without our id (already received), the assignment moved
    /// on, the order closed, or another return is open; Pending — not yet visible.
    /// </summary>
    public static ExpoReceiveVerdict Verdict(ExpoReceiveCommand cmd, ExpoReturnCanon canon)
    {
        if (canon is null) return new ExpoReceiveVerdict.Pending();
        // The same holder+takenAt: without the pair a stranger's receive must never
        // confirm ours.
        bool Receive(IReadOnlyList<string> h) => h[1] == cmd.HolderSub && h[2] == cmd.TakenAt;
        // Confirmation needs our own command id in the history receiveId slot; a holder+takenAt
        // match alone is not enough.
        if (canon.History.Any(h => Receive(h) && h[3] == cmd.Id))
            return new ExpoReceiveVerdict.Confirmed();
        // Our return ended under the same holder+takenAt, but not by this command.
        if (canon.History.Any(h => Receive(h) && h[0] == cmd.ReturnId))
            return new ExpoReceiveVerdict.Rejected("no_open_return");
        // Checked only after the history checks, so a receive already recorded still wins over a
        // later reassignment.
        if (canon.CourierSub != cmd.HolderSub || canon.TakenAt != cmd.TakenAt)
            return new ExpoReceiveVerdict.Rejected("stale_assignment");
        // A delivered order can no longer be received, so waiting further would never confirm.
        if (canon.DeliveredAt.Length > 0)
            return new ExpoReceiveVerdict.Rejected("order_closed");
        // An open return with a different id means our return closed and another opened.
        if (canon.ReturnId is {} oid && oid != cmd.ReturnId)
            return new ExpoReceiveVerdict.Rejected("no_open_return");
        // Nothing decisive yet: our return is still open or the canon has not caught up, so the
        // caller polls again.
        return new ExpoReceiveVerdict.Pending();
    }

    // ---- command ids --------------------------------------------------------

    /// <summary>
    /// UUIDv7 per RFC 9562 §5.7: 48-bit Unix-ms timestamp, version 0x7, variant
    /// 0b10 — the canonical 8-4-4-4-12 lowercase-hyphen form.
    /// </summary>
    public static string CommandId(long? nowMs = null)
    {
        var ms = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var b = RandomNumberGenerator.GetBytes(16);
        // Big-endian write of the low 48 bits of ms into bytes 0..5, so ids sort by time as text;
        // a value above 2^48 loses its high bits.
        for (var i = 0; i < 6; i++) b[i] = (byte)((ms >> (8 * (5 - i))) & 0xFF);
        // Overwrites the high nibble of byte 6 with version 7 and keeps the low nibble random;
        // e.g. 0xA3 becomes 0x73.
        b[6] = (byte)((b[6] & 0x0F) | 0x70);
        // Forces the variant bits to 0b10 (top two bits of byte 8) and keeps the low six random
        // bits; e.g. 0xFF becomes 0xBF.
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        // Hyphenate the SAME hex run — never a second draw, so the ms prefix stays intact.
        var hex = Convert.ToHexStringLower(b);
        // Splits the 32 hex chars 8-4-4-4-12; hex[20..] is the last 12 chars.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>
    /// The Expo default pane: every order whose current custody is a return in transit, as
    /// an entry, optionally limited to one location. Oldest first by custody start;
    /// unparseable instants sort last. A cancelled order stays while its return is still in
    /// custody, flagged as cancelled.
    /// </summary>
    public static IReadOnlyList<ExpoReturnEntry> Entries(
        IEnumerable<(OrderSummary Order, ExpoCustody Custody)> orders,
        Func<string, string> domainOf, string locationFilter = null) =>
        orders.Where(p => IsReturnToReceive(p.Custody) &&
            (locationFilter is null || p.Order.LocationId == locationFilter))
            .Select(p => new ExpoReturnEntry(
                p.Order.OrderId, p.Order.LocationId, domainOf(p.Order.LocationId),
                $"#{p.Order.OrderNumber}", p.Custody.HolderName ?? p.Order.CourierName,
                p.Custody.HolderSub, p.Custody.Reason,
                CustodyCancelled.Contains(p.Order.Status.Trim().ToLowerInvariant()),
                KitchenLogic.ParseIsoMillis(p.Custody.Since), p.Custody.ReturnId))
            .OrderBy(e => e.SinceMs ?? long.MaxValue)
            .ToList();
}
