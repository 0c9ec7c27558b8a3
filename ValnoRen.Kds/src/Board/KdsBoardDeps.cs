/*
 * Holds the repositories, signal sink, prefs and host hooks that the kitchen display board is
 * built from, set once through init-only properties. Required members must be supplied at
 * construction, while optional services stay null and the clock, delay, locale, sound and gating
 * hooks get harmless defaults.
 */
using Garvora.Core.Canon;
using Garvora.Core.Signal;
using Garvora.Core.Support;
using ValnoRen.Repo;
using ValnoRen.Station;
using Garvora.Sync;
using System.Text.Json.Nodes;

namespace ValnoRen.Board;

public sealed class KdsBoardDeps
{
    /// <summary>
    /// The C# required modifier makes an object initializer that omits any of these six fail to
    /// compile.
    /// </summary>
    public required OrdersRepository Orders { get; init; }
    public required LocationsRepository Locations { get; init; }
    public required KitchenMenuRepository Menu { get; init; }
    public required KdsSettingsRepository Settings { get; init; }
    public required ISignalCommandSink Sink { get; init; }
    public required KdsPrefs Prefs { get; init; }

    /// <summary>
    /// Optional services, null when the host does not supply them.
    /// </summary>
    public SyncEngine? Engine { get; init; }
    public LanRuntime? Lan { get; init; }
    public KdsLiveSocket? Socket { get; init; }
    public ICoreLog? Log { get; init; }
    public IReadOnlyList<long> CanonVerifyDelaysMs { get; init; }
    public Func<LanFeedSnapshot>? BridgeFeed { get; init; }
    public Func<IReadOnlyDictionary<string, LanOrderDoc>>? BridgeDocs { get; init; }
    public IKdsStationFeed? StationFeed { get; init; }
    public IKdsStationSnapshot? StationSnapshot { get; init; }

    /// <summary>
    /// The default resolves to null and CloudWsEnabled's default reports true.
    /// </summary>
    public Func<Task<string?>> MySub { get; init; } = () => Task.FromResult<string?>(null);
    public Func<bool>          CloudWsEnabled { get; init; } = () => true;
    public Func<string, string, JsonObject, string, Task<LocationCanonResult>>? WriteLocationCanon { get; init; }
    public Action Beep { get; init; } = () => { };
    /// <summary>
    /// Host sound hooks: ApplySound takes the chosen prefs (volume) at start and on every change;
    /// RepeatBeep and VoidBeep fall back to Beep when null, and a null LateBeep stays silent.
    /// </summary>
    public Action<ValnoRen.Kitchen.KitchenSoundPrefs>? ApplySound { get; init; }
    public Action? RepeatBeep { get; init; }
    public Action? LateBeep { get; init; }
    public Action? VoidBeep { get; init; }
    public Func<string> Locale { get; init; } = () => "en";
    public KdsTexts Texts { get; init; } = new();

    /// <summary>
    /// Now gives Unix epoch milliseconds in UTC, while LocalNow gives local wall-clock time.
    /// </summary>
    public Func<long> Now { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public Func<DateTime> LocalNow { get; init; } = () => DateTime.Now;
    /// <summary>
    /// Defaults to Task.Delay, so waits can be replaced by a host or test.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    public long CloudSlowMs { get; init; } = 1500;
    public Func<bool> StationActive { get; init; } = () => false;
    /// <summary>
    /// The default ignores the passed action and returns false, and StationActive's default
    /// likewise returns false.
    /// </summary>
    public Func<Action, bool> CookGate { get; init; } = _ => false;
}
