/*
 * Immutable state record for the kitchen display board. It covers load and sync status,
 * configuration, tickets and their flow, station filtering, appearance and sound, expo mode,
 * stock-out rows, and the recall and undo data. Every stored value is set through init, so a
 * change means producing a new instance. Collection properties default to empty instances rather
 * than null. Two members, SchemeNotice and ActionContext, are not stored but recomputed on each
 * read from other properties.
 */
using ValnoRen.Data;
using Garvora.Core.Staff;
using ValnoRen.Kitchen;
using ValnoRen.Expo;
using ValnoRen.Repo;

namespace ValnoRen.Board;

/// <summary>
/// KDS 全局状态：只收数据与意图。
/// </summary>
public sealed record KdsUi
{
    /// <summary>
    /// Defaults to true, so a freshly constructed state reads as loading until a new instance sets
    /// it false.
    /// </summary>
    public bool Loading { get; init; } = true;
    public string? Error { get; init; }
    public long? LastSyncAt { get; init; }   // 最近一次同步时间
    public bool LiveFeed { get; init; }      // 实时通道的连接态
    /// <summary>
    /// Has no initializer, so it starts at the default value of KdsFeedSource.
    /// </summary>
    public KdsFeedSource Source { get; init; }                 // 订单流来源
    public string? BridgeName { get; init; }                   // 本机 bridge 的店铺名
    public bool BridgeCloudReachable { get; init; }            // bridge 能否连上云端服务

    // 配置
    public IReadOnlyList<LocationInfo> Locations { get; init; } = Array.Empty<LocationInfo>();
    /// <summary>岗位列表的状态（null=正常；非 null=没有可用的厨房岗位）。</summary>
    public StaffLocationsEmpty? LocationsNotice { get; init; }
    public IReadOnlyList<StationInfo> Stations { get; init; } = Array.Empty<StationInfo>();

    // 工单与流转
    public IReadOnlyList<Ticket> Tickets { get; init; } = Array.Empty<Ticket>();
    public IReadOnlyList<AllDayEntry> AllDay { get; init; } = Array.Empty<AllDayEntry>();
    public IReadOnlyList<PrepCounter> PrepCounters { get; init; } = Array.Empty<PrepCounter>();
    public IReadOnlyList<KdsLiveDraftView> LiveDrafts { get; init; } = Array.Empty<KdsLiveDraftView>();
    public KdsServingView? Serving { get; init; }
    /// <summary>最近划掉、可召回的工单。</summary>
    public IReadOnlyList<RecallEntry> Recall { get; init; } = Array.Empty<RecallEntry>();
    /// <summary>
    /// Has no initializer, so it starts at the default value of its type, like Source.
    /// </summary>
    public RecallView RecallView { get; init; }

    /// <summary>KDS 自发的改菜消息尚未处理完的菜。</summary>
    public IReadOnlySet<string> KitchenMsgPending { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> FlashIds { get; init; } = new HashSet<string>();     // 新到工单闪烁

    public string? LocationFilter { get; init; }
    /// <summary>
    /// Kept separate from StationKnown, which can also hold ids belonging to other stations.
    /// </summary>
    public IReadOnlySet<string> StationIds { get; init; } = new HashSet<string>();
    /// <summary>输入里出现过的全部 station id——含其它岗位的。</summary>
    public IReadOnlySet<string> StationKnown { get; init; } = new HashSet<string>();
    public IReadOnlyList<KdsStationPreset> Presets { get; init; } = Array.Empty<KdsStationPreset>();
    public string? LockedPresetId { get; init; }
    public string? LockedPresetName { get; init; }
    public KdsAppearance Appearance { get; init; } = KdsAppearance.Default;          // 实际生效的外观
    public KdsAppearance BaseAppearance { get; init; } = KdsAppearance.Default;      // 提示是否该改外观时看这个
    public IReadOnlyList<KdsStationSet> StationSets { get; init; } = Array.Empty<KdsStationSet>();
    public string? ActiveSetName { get; init; }
    public KdsSetSwitch? SetSwitch { get; init; }
    public StationOffReason? StationOff { get; init; }
    public KdsStationSchedule? StationOffSchedule { get; init; }
    public KdsSettings Settings { get; init; } = new();
    /// <summary>
    /// Defaults to true and is stored independently of the fuller Sound preferences below.
    /// </summary>
    public bool SoundOn { get; init; } = true;
    /// <summary>厨房声音的完整偏好。</summary>
    public KitchenSoundPrefs Sound { get; init; } = new();
    public bool SchemeNoticeDismissed { get; init; }   // 这台设备已收掉外观提示
    /// <summary>
    /// Evaluated on every read. A device that has dismissed the notice gets false no matter what
    /// the appearance is. Otherwise the result is whatever NoticePending returns for
    /// BaseAppearance, not for Appearance.
    /// </summary>
    public bool SchemeNotice => !SchemeNoticeDismissed && KdsInfoProfiles.NoticePending(BaseAppearance);
    public string? Toast { get; init; }

    // 模式层
    public KdsMode? Mode { get; init; }
    public IReadOnlyList<ExpoEntry> ExpoQueue { get; init; } = Array.Empty<ExpoEntry>();
    public ExpoGroup? ExpoFilter { get; init; }
    public IReadOnlySet<string> UnconfirmedOrderIds { get; init; } = new HashSet<string>();
    public IReadOnlyList<ExpoReturnEntry> ExpoReturns { get; init; } = Array.Empty<ExpoReturnEntry>();
    /// <summary>
    /// Keyed by string and initialized to an empty dictionary, so lookups on a default state find
    /// no entries.
    /// </summary>
    public IReadOnlyDictionary<string, ExpoReceiveState> ExpoReceive { get; init; }
        = new Dictionary<string, ExpoReceiveState>();
    public string? MySub { get; init; }
    public bool StationMode { get; init; }                         // 本屏自身就是 Line 站

    ///<summary> 缺货划菜。</summary>
    public IReadOnlyList<KdsStopRow> StopRows { get; init; } = Array.Empty<KdsStopRow>();
    public int StopOutCount { get; init; }
    public bool StopNeedsLocation { get; init; }
    public bool StopWritable { get; init; }

    // bump 撤销条
    public RecallEntry? BumpUndo { get; init; }

    public IReadOnlyList<VoidAlert> VoidAlerts { get; init; } = Array.Empty<VoidAlert>();

    /// <summary>本机连上的 KDS 专用打印机登记了哪些 Location。</summary>
    public IReadOnlySet<string> KdsPrinterLocations { get; init; } = new HashSet<string>();

    /// <summary>
    /// Builds a new KdsActionContext on each read from StationMode and KdsPrinterLocations, so it
    /// always matches those two values on this instance.
    /// </summary>
    public KdsActionContext ActionContext => new(StationMode, KdsPrinterLocations);
}
