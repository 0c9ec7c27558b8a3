/*
 * Gathers the messages the kitchen screen shows for save failures, handovers, station sets, stop
 * lists, sign-in and reprint limits, so they can be replaced as one record. Most are plain
 * strings. One is a function that formats a set name, and ActionReason picks the message for a
 * blocked action.
 */
namespace ValnoRen.Board;

using ValnoRen.Kitchen;

/// <summary>Muhit matnlari.</summary>
public sealed record KdsTexts
{
    /// <summary>
    /// Every property is init-only and has a default, so a replacement set is built with an
    /// initializer or a with-expression, and any text left unset keeps its value here.
    /// </summary>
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
    /// Builds its message from the set name, so for Grill it yields Set “Grill” is on; any
    /// replacement must also take the name.
    /// </summary>
    public Func<string, string> StationSetOn { get; init; } = name => "Set “" + name + "” is on";
    public string StationSetOff { get; init; } = "Set off — all stations work";
    public string StationSetForbidden { get; init; } = "No permission to change the station set";
    public string StationSetFailed { get; init; } = "Couldn't change the set";
    public string PinnedBump { get; init; } = "Pinned — unpin to bump";
    public string StopListFailed { get; init; } = "Couldn't change the stop list";
    public string ActionStationSignIn { get; init; } = "Without sign-in the kitchen screen can only bump and return dishes. Sign in for this action.";
    public string ActionReprintNoKdsPrinter { get; init; } = "No kitchen screen prints tickets at this location — reprint from the POS: “Repeat to kitchen”.";
    public string ReprintNothing { get; init; } = "Nothing to reprint for this station";

    /// <summary>
    /// Only StationSignIn gets the sign-in text; ReprintNoKdsPrinter, and any other value, falls to
    /// the discard arm and gets the reprint text.
    /// </summary>
    public string ActionReason(KdsActionBlock block) => block switch
    {
        KdsActionBlock.StationSignIn => ActionStationSignIn,
        _ => ActionReprintNoKdsPrinter,
    };
}
