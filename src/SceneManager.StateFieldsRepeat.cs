using Godot;

public partial class SceneManager : Node
{
    public int CurrentSceneId { get; private set; } = 101;
    public int CurrentNavLayer { get; private set; } = 0;
    public long CurrentInstanceOwnerId { get; private set; } = 0;
    public bool IsMapReady { get; private set; } = false;

    [Signal] public delegate void SceneChangedEventHandler(int sceneId, int navLayer);
    [Signal] public delegate void MapReadyEventHandler();

    public MapParser MapParser => _mapParser;
    private MapParser _mapParser;
    private MapEnvironmentEffectManager _mapEnvironmentFx;

    // 官图通讯系统
    private OfficialMapPlatformSession _platformSession;

    private MapMask _mapMask;
    private Node2D _ySort;
    private Node2D _shadowLayer;

    private ColorRect _fadeRect;
    private TeleportTrigger _teleportTrigger;
    private FollowCamera _camera;
    private PartyLeader _partyLeader;

    private bool _isSwitching = false;
    /// <summary>
    /// 场景切换代：每次开始新切换递增。异步完成时必须比较代相等才应用结果，
    /// 否则用户在加载中途双击送货点会导致"加载A结果"覆盖"目标B场景"。
    /// </summary>
    private int _sceneTransitionGeneration = 0;
    /// <summary>
    /// Holds the transition generation whose SceneChanged signal has already fired; -1 is below
    /// every generation the counter can reach, so the first scene change always fires.
    /// </summary>
    private int _emittedSceneChangedGeneration = -1;
    /// <summary>
    /// A value of 0 means no switch is queued; a scene id and instance owner stored here wait until
    /// a switch can start.
    /// </summary>
    private int _pendingOfflineSwitchSceneId = 0;
    private long _pendingOfflineSwitchInstanceOwnerId = 0;
    private bool IsSwitching => _isSwitching;

    // 战斗过渡层（signal 由 HandleEnterBattle 订阅 IBattleSessionController）
    private BattleLayer _battleLayer;
    private bool _battleTransitioning = false;
    // 入场 overlay 期间用户按 Esc：abort 走本地退场路径完整清 overlay/黑幕
    private bool _abortPendingEnterBattle = false;
    // go_back 退场时置此 flag，让 ScheduleServerPoseReconcile 跳过 battle-exit settle。
    // go_back 那次场景切换是"离开战斗画面"，不是"战斗内坐标 settle"，
    // 所以思过崖/沉默沼泽这类连通点会被误判为 battle-exit 而触发本不该发生的发包。
    private bool _suppressNextExitSettlement = false;
    // peer 关战斗界面后恢复世界：本 peer 不是 battle-exit 的 source/actor。
    private bool _resumeWorldAfterBattle = false;
    /// <summary>
    /// Battle lifecycle generation, kept apart from the scene transition generation so battle
    /// callbacks can be checked on their own.
    /// </summary>
    private int _battleLifecycleGen = 0;

    /// <summary>
    /// True while a battle is in flight (set from Begin* until Abort/Exit settlement).
    /// Used by network callers to know whether the local peer must wait for the authoritative
    /// exit instead of self-resolving a solo path.
    /// </summary>
    public bool IsInBattle => _battleTransitioning || IsInstanceNode<BattleScene>(GetTree()?.CurrentScene);
    /// <summary>
    /// Set while queued teleports are being drained, so teleports that arrive meanwhile can be told
    /// apart from fresh triggers.
    /// </summary>
    private bool _drainingTeleports = false;
    private bool _sceneFullyCommitted = false;
    private bool _isSpawnPositionApplied = false;
    private bool _pendingInitialWorldSceneReady = false;
    /// <summary>
    /// Scene load epoch; async load stages compare it against the epoch they started with and drop
    /// their result if it has moved on.
    /// </summary>
    private int _sceneLoadEpoch = 0;
    private bool _partyAndHooksInitialized = false;
    /// <summary>
    /// Alias over _partyAndHooksInitialized; both names read and write the same flag.
    /// </summary>
    private bool IsSceneObjectsInitialized
    {
        get => _partyAndHooksInitialized;
        set => _partyAndHooksInitialized = value;
    }

    private MapMonsterManager _mapMonsters;
    private MapChestManager _mapChests;
    private RemotePlayerManager _remotePlayers;
    private MovieTheaterHost _movieTheaterHost;
    private MovieScriptPlayer _movieScriptPlayer;
    private MovieScriptHotReloadPreview _hotReloadPreview;

    public MovieTheaterHost MovieTheaterHost => _movieTheaterHost;
    public MovieScriptPlayer MoviePlayer => _movieScriptPlayer;
    public MovieScriptHotReloadPreview HotReloadPreview => _hotReloadPreview;
    public bool IsInMovieTheater => _movieTheaterHost != null && GodotObject.IsInstanceValid(_movieTheaterHost) && _movieTheaterHost.IsActive;
    public bool IsMovieScriptPlaying => _movieScriptPlayer != null
        && GodotObject.IsInstanceValid(_movieScriptPlayer)
        && _movieScriptPlayer.IsPlaying;
    /// <summary>
    /// Movie theater input is blocked only while the theater is active and a script is playing; an
    /// idle theater does not block input.
    /// </summary>
    public bool IsInMovieTheaterInputBlocked => IsInMovieTheater && IsMovieScriptPlaying;

    #region Narrative World Isolation
    /// <summary>
    /// Cutscene/NPC 剧情隔离计数。只要大于 0，世界玩家输入和关卡切换入口就必须冻结。
    /// 这是剧情屏障，不是可见性或调试面板功能。
    /// </summary>
    private int _narrativeIsolationRefCount = 0;
    /// <summary>
    /// The validity check keeps this false once the node has been freed, even if the ref count was
    /// never released.
    /// </summary>
    public bool IsNarrativeWorldIsolated => GodotObject.IsInstanceValid(this) && _narrativeIsolationRefCount > 0;
    public bool IsNarrativeInputBlocked => IsNarrativeWorldIsolated
        || IsInMovieTheaterInputBlocked;
    #endregion

    // Encounter Batching
    private double _encounterReportTimer = 0.0;
    /// <summary>
    /// Encounter reports are batched, at most one every 0.5 seconds; _encounterInFlight holds back
    /// a new report until the previous one returns.
    /// </summary>
    private const double EncounterReportInterval = 0.5;
    private bool _encounterInFlight = false;
    /// <summary>
    /// Engine tick taken at the start of a load stage, used to measure how long that stage took.
    /// </summary>
    private ulong _loadStageTick;

    // 碰撞排查：同一格「有人占格」但 occ=0 时只打一条日志（见 GameConfig.EnableMapBlockOccupancyDiagnostics）。
    private Vector2I _occTraceCell = new Vector2I(int.MinValue, int.MinValue);
    /// <summary>Bumped on each scene load and party-instance spawn so teleport trace can tie ACK routing to a world-instance generation.</summary>
    private long _authoritativePlacementEpoch;
}
