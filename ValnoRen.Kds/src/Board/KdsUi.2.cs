using Garvora.Core.Staff;
using ValnoRen.Data;
using ValnoRen.Expo;
using ValnoRen.Kitchen;
using ValnoRen.Repo;

namespace ValnoRen.Board;

/// <summary>
/// KDS 보드 UI 의 입력 상태 — 한 화면에 그리는 모든 값을 담는 불변 레코드.
/// 가져오기 상태, 단말 선택(매장·서비스 구역), 주문·익스포터 데이터, 프리셋·세트·외관 설정을 담는다.
/// </summary>
public sealed record KdsUi
{
    /// <summary>기동·첫 가져오기 완료 전 — 기본 true.</summary>
    public bool Loading { get; init; } = true;
    /// <summary>null 이면 연결됨, 아니면 오류 내용.</summary>
    public string? Error { get; init; }
    /// <summary>마지막 성공 동기화 시각(epoch-ms), 없으면 null.</summary>
    public long? LastSyncAt { get; init; }

    // ── 피드 원천 ──

    /// <summary>리드에 실시간 구독이 붙었는가.</summary>
    public bool LiveFeed { get; init; }
    /// <summary>현재 피드 원천의 종류 — 출처 뱃지에 쓴다.</summary>
    public KdsFeedSource Source { get; init; }
    /// <summary>릴레이 단말의 가게 이름.</summary>
    public string? BridgeName { get; init; }
    /// <summary>릴레이 경유 시 클라우드 도달 여부.</summary>
    public bool BridgeCloudReachable { get; init; }
    /// <summary>선택할 매장 목록.</summary>
    public IReadOnlyList<LocationInfo> Locations { get; init; } = Array.Empty<LocationInfo>();
    /// <summary>매장 목록이 빈 이유.</summary>
    public StaffLocationsEmpty LocationsNotice { get; init; }
    /// <summary>선택한 매장의 서비스 구역 목록.</summary>
    public IReadOnlyList<StationInfo> Stations { get; init; } = Array.Empty<StationInfo>();
    /// <summary>
    /// Tickets for the board as held in this snapshot; like every list here it defaults to an empty
    /// array, so a fresh snapshot never hands the display null.
    /// </summary>
    public IReadOnlyList<Ticket> Tickets { get; init; } = Array.Empty<Ticket>();
    /// <summary>
    /// All-day totals; empty until a fetch fills it, and replaced together with the tickets through
    /// a new record rather than changed in place.
    /// </summary>
    public IReadOnlyList<AllDayEntry> AllDay { get; init; } = Array.Empty<AllDayEntry>();
    /// <summary>준비대 칸 집계.</summary>
    public IReadOnlyList<PrepCounter> PrepCounters { get; init; } = Array.Empty<PrepCounter>();
    /// <summary>라이브 드래프트 목록.</summary>
    public IReadOnlyList<KdsLiveDraftView> LiveDrafts { get; init; } = Array.Empty<KdsLiveDraftView>();
    /// <summary>서빙 현황 — 없으면 null.</summary>
    public KdsServingView? Serving { get; init; }
    /// <summary>회수 목록.</summary>
    public IReadOnlyList<RecallEntry> Recall { get; init; } = Array.Empty<RecallEntry>();

    /// <summary>이번 변화로 카드 플래시할 주문 id.</summary>
    public IReadOnlySet<string> FlashIds { get; init; } = new HashSet<string>();
    /// <summary>선택한 매장의 location ID(주문 필터).</summary>
    public string LocationFilter { get; init; }
    /// <summary>선택한 구역들의 ID(부문 필터 — 다중).</summary>
    public IReadOnlySet<string> StationIds { get; init; } = new HashSet<string>();
    /// <summary>이 단말이 이미 알고 있는 서비스 구역들의 ID.</summary>
    public IReadOnlySet<string> StationKnown { get; init; } = new HashSet<string>();

    // ── 프리셋·세트·외관 ──

    /// <summary>조판 프리셋 목록.</summary>
    public IReadOnlyList<KdsStationPreset> Presets { get; init; } = Array.Empty<KdsStationPreset>();
    /// <summary>이 단말에 내려온 조판 프리셋의 id.</summary>
    public string LockedPresetId { get; init; }
    /// <summary>이 단말에 내려온 조판 프리셋의 이름.</summary>
    public string LockedPresetName { get; init; }
    /// <summary>표시에 쓰는 외관 합성.</summary>
    public KdsAppearance Appearance { get; init; } = KdsAppearance.Default;
    /// <summary>로컬 설정만의 외관 합성.</summary>
    public KdsAppearance BaseAppearance { get; init; } = KdsAppearance.Default;
    /// <summary>세트 목록.</summary>
    public IReadOnlyList<KdsStationSet> StationSets { get; init; } = Array.Empty<KdsStationSet>();
    /// <summary>켜진 세트 이름.</summary>
    public string ActiveSetName { get; init; }
    /// <summary>세트 스위치.</summary>
    public KdsSetSwitch SetSwitch { get; init; }
    /// <summary>지금 이 단말이 꺼져 있는 이유 — <c>null</c> 이면 켜짐.</summary>
    public StationOffReason? StationOff { get; init; }
    /// <summary>단말 꺼짐 예약.</summary>
    public KdsStationSchedule StationOffSchedule { get; init; }
    /// <summary>단말 설정.</summary>
    public KdsSettings Settings { get; init; } = new();
    /// <summary>알림음 켜짐 여부 — 기본 켜짐.</summary>
    public bool SoundOn { get; init; } = true;
    /// <summary>한 줄 토스트 메시지.</summary>
    public string? Toast { get; init; }

    // ── 운용 모드·익스포터 ──

    /// <summary>운용 모드.</summary>
    public KdsMode? Mode { get; init; }
    /// <summary>익스포터 큐.</summary>
    public IReadOnlyList<ExpoEntry> ExpoQueue { get; init; } = Array.Empty<ExpoEntry>();
    /// <summary>익스포터 그룹 필터 — <c>null</c> 이면 전체.</summary>
    public ExpoGroup? ExpoFilter { get; init; }
    /// <summary>미확정 주문 id 집합.</summary>
    public IReadOnlySet<string> UnconfirmedOrderIds { get; init; } = new HashSet<string>();
    /// <summary>환원 거래 목록.</summary>
    public IReadOnlyList<ExpoReturnEntry> ExpoReturns { get; init; } = Array.Empty<ExpoReturnEntry>();
    /// <summary>주문별 수령 상태.</summary>
    public IReadOnlyDictionary<string, ExpoReceiveState> ExpoReceive { get; init; } = new Dictionary<string, ExpoReceiveState>();
    /// <summary>로그인한 본인의 sub.</summary>
    public string MySub { get; init; }
    /// <summary>스테이션 모드 여부.</summary>
    public bool StationMode { get; init; }
}
