/*
 * Sends v2 commands as order signals and reads their answers. SendAsync turns one v2 command into
 * one signal operation, posts it through KdsStationFeed and maps the reply or exception to a
 * SendResult. ReadReceiptAsync looks the command up by operationId. The storedAt time saved in the
 * record's receipt links the two: while it is set, SendAsync asks ReadReceiptAsync first and posts
 * the signal again only when no answer comes back and the grace window has passed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>
/// 로컬 단계 운송기. 맡긴 v2 명령을 주문 신호 한 건으로 만들어 <see cref="KdsStationFeed"/>에 올리고 그 결과를
/// 보내기 결과로 옮긴다. 도착 행은 <c>storedGraceMs</c>(기본 120초) 안에서만 signal_stored로 보고,
/// 넘기면 NotFound다.
/// </summary>
public sealed class KdsStationTransport : ICommandTransport
{
    /// <summary>로컬 단계 경로명.</summary>
    public const string Route = "order-signal";

    /// <summary>수단 표식.</summary>
    public const string Via = "kds-station";

    /// <summary>
    /// The feed, the grace window, the checkAfter delay, the clock and the signal-id source are set
    /// once in the constructor and shared by both send and read paths.
    /// </summary>
    private readonly KdsStationFeed _feed;
    private readonly long _storedGraceMs;
    private readonly long _checkAfterMs;
    private readonly Func<long> _clock;
    private readonly Func<string> _signalId;

    /// <param name="feed">로컬 단계 신호 어댑터 — <see cref="KdsStationFeed"/>.</param>
    /// <param name="clock">UNIX(ms). 기본 UTC 현재.</param>
    /// <param name="storedGraceMs">도착 행 유효 시간(기본 120초) — 지나면 NotFound.</param>
    /// <param name="checkAfterMs">Uncertain의 checkAfter(다시 물을 최소 경과). 기본 1.5초.</param>
    /// <param name="signalId">신호 파일명 자리. 기본 {UNIX밀리초}_{5자 36진}.</param>
    public KdsStationTransport(
        KdsStationFeed feed, Func<long>? clock = null, long storedGraceMs = 120_000,
        long checkAfterMs = 1500, Func<string>? signalId = null)
    {
        _feed = feed;
        _storedGraceMs = storedGraceMs;
        _checkAfterMs = checkAfterMs;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Builds the file-name stem from the current UNIX milliseconds and five random base-36
        // characters, for example "<ms>_k3x9a".
        _signalId = signalId ?? (() => $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{RandomBase36(5)}");
    }

    // ───────────────────────────── SendAsync ─────────────────────────────

    /// <summary>v2 명령 한 줄을 주문 신호로 올려 결과를 돌려준다. <c>rawBody</c> = <c>{"_cmd":&lt;EnvelopeJson&gt;}</c>.
    /// 이미 맡긴 명령은 먼저 답을 보고, 유효 시간이 지났으면 다시 올린다.</summary>
    public async Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct)
    {
        CommandRecord rec = command.Record;
        // Only v2 envelopes are handled here; older commands get an Unauthorized result with the
        // code station_v1.
        if (!V2Wire.LooksLike(rec.EnvelopeJson))
        {
            return new SendResult.Unauthorized("station_v1");
        }
        if (SignalRoutes.Parse(rec.Route) is not SignalRoutes.Route.Order route)
        {
            return new SendResult.Unreadable($"bad route {rec.Route}");
        }

        // A non-null storedAt means an earlier send was stored. With storedAt = 1000 and the clock
        // at 100000, the age is 99000, which is under 120000, so the stored outcome is returned
        // again. At 130000 no switch case matches a NotFound, so control falls through and the
        // signal is posted again.
        long? storedAt = SignalTransport.StoredAt(rec.Code, rec.ReceiptJson);
        if (storedAt != null)
        {
            switch (await ReadReceiptAsync(command, ct).ConfigureAwait(false))
            {
                case ReceiptRead.Found found:
                    return new SendResult.Answered(found.Outcome);
                case ReceiptRead.NotFound when _clock() - storedAt.Value < _storedGraceMs:
                    return new SendResult.Answered(Stored(storedAt.Value, rec.ReceiptJson));
                case ReceiptRead.Failed { Network: true } failed:
                    return new SendResult.NotDelivered(failed.Error);
                case ReceiptRead.Failed failed:
                    return new SendResult.Retryable(failed.Error, null);
                case ReceiptRead.Unauthorized:
                    return new SendResult.Unauthorized("station_session");
            }
        }

        // With DomainFolder "grill", OrderId "a12" and Action "bump", the target is
        // "GRILL/<id>.A12.order.bump.json". The action keeps its case.
        string target = $"{route.DomainFolder.ToUpperInvariant()}/{_signalId()}" +
            $".{route.OrderId.ToUpperInvariant()}.order.{route.Action}.json";
        // The envelope JSON is copied into the body as it is, under the _cmd key.
        string rawBody = $"{{\"_cmd\":{rec.EnvelopeJson}}}";
        var op = new JsonObject
        {
            ["operationId"] = command.OperationId,
            ["route"] = Route,
            ["target"] = target,
            ["rawBody"] = rawBody,
        };
        IReadOnlyList<JsonObject> results;
        try
        {
            results = await _feed.SendCommandsAsync(new[] { op }, ct)
                .ConfigureAwait(false);
        }
        catch (KdsStationFeedException e)
        {
            return Failure(e);
        }

        // Results are matched by operationId, not by position. If none matches, first is null and
        // ResultOf gets null.
        var first = results.FirstOrDefault(r => KdsStationFeed.Str(r, "operationId")
            == command.OperationId);
        var o = KdsStationFeed.ResultOf(200, null, first);
        // A receipt that OpsReceipt cannot parse becomes an in_progress Uncertain. Any kind not
        // listed is Retryable, with the code or else the kind.
        return o.Kind switch
        {
            "stored" => new SendResult.Answered(new ServerOutcome.Uncertain(
                "signal_stored", _checkAfterMs, StoredRaw(_clock(), target))),
            "receipt" => new SendResult.Answered(OpsReceipt.Parse(
                (first?["receipt"] as JsonObject)?.ToJsonString(), _clock())
                ?? new ServerOutcome.Uncertain("in_progress", _checkAfterMs, first?.ToJsonString())),
            "in_progress" => new SendResult.Answered(new ServerOutcome.Uncertain(
                "in_progress", _checkAfterMs, first?.ToJsonString())),
            "rejected" => new SendResult.Answered(new ServerOutcome.Rejected(o.Code ?? "rejected", first?.ToJsonString())),
            _ => new SendResult.Retryable(o.Code ?? o.Kind, null),
        };
    }

    /// <summary>창구 실패를 보내기 결과로 옮긴다(네트워크 실패·인증·재시도).</summary>
    private static SendResult Failure(KdsStationFeedException e)
    {
        // Status 0 is a transport failure. A failed connect gives NotDelivered; any other status-0
        // failure gives Lost.
        if (e.Status == 0)
        {
            return e.ConnectFailed ? new SendResult.NotDelivered(e.Code) : new SendResult.Lost(e.Code);
        }
        // A negative status maps to Unauthorized, as does a renew kind below.
        if (e.Status < 0)
        {
            return new SendResult.Unauthorized(e.Code);
        }
        var outcome = KdsStationFeed.ResultOf(e.Status, e.Code, null);
        // RetryAfterSec is turned into milliseconds, so 3 becomes 3000; zero or less gives no
        // delay hint.
        return outcome.Kind == "renew"
            ? new SendResult.Unauthorized(e.Code)
            : new SendResult.Retryable(outcome.Code ?? e.Code,
                e.RetryAfterSec > 0 ? e.RetryAfterSec * 1000 : null);
    }

    // ───────────────────────────── ReadReceiptAsync ─────────────────────────────

    /// <summary>멱등 키(operationId)로 답을 본다. 도착 행은 유효 시간 안에서만 signal_stored, 지나면 NotFound.</summary>
    public async Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct)
    {
        CommandRecord rec = command.Record;
        long? storedAt = SignalTransport.StoredAt(rec.Code, rec.ReceiptJson);
        IReadOnlyDictionary<string, JsonObject?> all;
        JsonObject? r;
        try
        {
            all = await _feed.ReadOpsAsync(new[] { command.OperationId }, ct).ConfigureAwait(false);
        }
        catch (KdsStationFeedException e)
        {
            // Status 0 is reported as a network failure, which SendAsync maps to NotDelivered.
            if (e.Status == 0)
            {
                return new ReceiptRead.Failed(e.Code, Network: true);
            }
            if (e.Status < 0 || e.Status == 401)
            {
                return ReceiptRead.UnauthorizedValue;
            }
            // For other errors, a stored command gets Failed, which SendAsync maps to Retryable
            // instead of posting again. Without storedAt the result is NotFound.
            return storedAt != null ? new ReceiptRead.Failed(e.Code, false) : ReceiptRead.NotFoundValue;
        }

        r = all.GetValueOrDefault(command.OperationId);
        if (r != null)
        {
            // A row that parses to null is treated as no answer and goes on to the grace check.
            ServerOutcome? parsed = OpsReceipt.Parse(r.ToJsonString(), _clock());
            if (parsed != null)
            {
                return new ReceiptRead.Found(parsed);
            }
        }

        // 도착 행은 유효 시간 안에서만 signal_stored로 본다.
        if (storedAt != null && _clock() - storedAt.Value < _storedGraceMs)
        {
            return new ReceiptRead.Found(Stored(storedAt.Value, rec.ReceiptJson));
        }
        return ReceiptRead.NotFoundValue;
    }

    /// <summary>
    /// Uses the record's saved receipt JSON when present. Otherwise it builds a minimal one without
    /// a signal path.
    /// </summary>
    private ServerOutcome.Uncertain Stored(long at, string? raw) =>
        new("signal_stored", _checkAfterMs, raw ?? StoredRaw(at, null));

    /// <summary>
    /// Produces JSON such as {"storedAt":…,"signalPath":…,"via":"kds-station"}. The path is left
    /// out when null.
    /// </summary>
    private static string StoredRaw(long at, string? path)
    {
        var o = new JsonObject { ["storedAt"] = at };
        if (path != null)
        {
            o["signalPath"] = path;
        }
        o["via"] = Via;
        return o.ToJsonString();
    }

    private static string RandomBase36(int n)
    {
        const string abc = "0123456789abcdefghijklmnopqrstuvwxyz";
        var chars = new char[n];
        for (int i = 0; i < n; i++)
        {
            // GetInt32(36) picks each index evenly from 0 to 35.
            chars[i] = abc[RandomNumberGenerator.GetInt32(abc.Length)];
        }
        return new string(chars);
    }
}
