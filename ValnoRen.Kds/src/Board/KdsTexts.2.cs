/*
 * Holds the board's user-facing strings. Each one has an English default that can be replaced at
 * init, so a copy with different wording can be built with an object initializer or a
 * with-expression.
 */
using ValnoRen.Data;

namespace ValnoRen.Board;

public sealed record KdsTexts
{
    public string SaveError { get; init; } = "Could not save";
    public string SaveNotConfirmed { get; init; } = "Not confirmed by the server";
    public string DeletedItem { get; init; } = "Deleted item";
    public string HandedOverToast { get; init; } = "Handed over";
    public string UnknownStationPreset { get; init; } = "Station preset was removed";
    public string ErrorNetwork { get; init; } = "Network error";
    public string StaffNoLocations { get; init; } = "No location is assigned to you — ask your manager.";
    public string StaffLocationsFailed { get; init; } = "Couldn't load your locations. Check the connection and try again.";
    public string LifecycleSelfReceive { get; init; } = "";
    public string LifecycleReadError { get; init; } = "";
    public string LifecycleDialogStale { get; init; } = "";
    public string LifecycleStatePending { get; init; } = "";
    public string StationHandoffSignIn { get; init; } = "Handing over — from the till or after sign-in";
    /// <summary>
    /// Unlike the other entries, this one is a formatter that takes the set name, so a replacement
    /// must still accept one string. For example, "Grill" gives Set “Grill” is on. Record equality
    /// compares this delegate too, so formatters from different lambdas make instances unequal even
    /// when every string matches.
    /// </summary>
    public Func<string, string> StationSetOn { get; init; } = name => $"Set “{name}” is on";
    public string StationSetOff { get; init; } = "Set off — all stations work";
    public string StationSetForbidden { get; init; } = "No permission to change the station set";
    public string StationSetFailed { get; init; } = "Couldn't change the set";
}
