/*
 * Closed plan union: send a receive command, or refuse with a code.
 */
namespace ValnoRen.Expo;

public abstract record ExpoReceivePlan
{
    private ExpoReceivePlan() { }

    public sealed record Send(ExpoReceiveCommand Cmd) : ExpoReceivePlan;

    public sealed record Refuse(string Code) : ExpoReceivePlan;
}
