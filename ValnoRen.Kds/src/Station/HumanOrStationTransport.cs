using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>
/// 사람 조작과 로컬 단계를 가르는 운송기. v2 봉투 명령은 사람이 조작 중이 아닐 때 로컬 단계 운송기로,
/// 그 밖의 명령은 신호 운송기로 보낸다. 사람 조작 여부는 호출마다 묻고, 묻다 실패하면 아님으로 본다.
/// </summary>
public sealed class HumanOrStationTransport(
    Func<bool> human,
    ICommandTransport signal,
    ICommandTransport station) : ICommandTransport
{
    private readonly Func<bool> _human = human;
    private readonly ICommandTransport _signal = signal;
    private readonly ICommandTransport _station = station;

    private ICommandTransport Pick(OutgoingCommand c)
    {
        bool human;
        // A failing check counts as no person acting, which sends v2 commands to the station.
        try { human = _human(); } catch (Exception) { human = false; }
        // The same command can go to different transports on send and on receipt read if the human
        // state changes between calls.
        return V2Wire.LooksLike(c.Record.EnvelopeJson) && !human ? _station : _signal;
    }

    public Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct) =>
        Pick(command).SendAsync(command, ct);

    public Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct) =>
        Pick(command).ReadReceiptAsync(command, ct);
}
