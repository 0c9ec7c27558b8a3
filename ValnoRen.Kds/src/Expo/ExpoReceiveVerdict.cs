/*
 * Closed receive verdict: pending, confirmed, or rejected with a code; the private constructor
 * allows no subclasses beyond these three.
 */
namespace ValnoRen.Expo;

public abstract record ExpoReceiveVerdict
{
    private ExpoReceiveVerdict() { }

    public sealed record Pending : ExpoReceiveVerdict;

    public sealed record Confirmed : ExpoReceiveVerdict;

    public sealed record Rejected(string Code) : ExpoReceiveVerdict;
}
