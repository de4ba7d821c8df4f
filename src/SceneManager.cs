/*
 * Keeps the client's map scene in step with the server and drives per-frame world upkeep. Each
 * frame it streams map blocks around the party leader, or around the camera while the movie
 * theater is active, and pauses the platform session during battle, switching or flight. While the
 * leader moves it reports the position for wild encounters, applying corrections or starting a
 * battle from the reply. Async requests snapshot the connection generation, scene transition
 * generation, placement epoch, session and move-order watermark before awaiting, and they drop the
 * reply if any of these has changed by the time it arrives. House furniture data is stored here
 * and drawn onto the current scene's grid on request.
 */
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Network;
using DORSAREN.Net;

using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Systems;

/// <summary>
/// 场景管理器 - 管理场景切换、角色显示、淡入淡出
/// </summary>
public partial class SceneManager : Node
{
    public static SceneManager Instance { get; private set; }
    /// <summary>
    /// Part of the scene identity that IsCurrentSceneTransition compares; ApplyMoveReport may
    /// overwrite it from a server correction.
    /// </summary>
    public int CurrentNavLayer { get; private set; } = 0;
    public long CurrentInstanceOwnerId { get; private set; } = 0;

    /// <summary>地图是否已就绪。</summary>
    public bool IsMapReady { get; private set; } = false;

    public MapParser MapParser => _mapParser;

    /// <summary>
    /// Returns null when the main loop is not a SceneTree or the viewport path does not exist.
    /// </summary>
    public static Node GetGameRoot()
    {
        return (Engine.GetMainLoop() as SceneTree)?.Root.GetNodeOrNull("Main/GameViewportContainer/GameViewport");
    }

    private MapParser _mapParser;
    private MapEnvironmentEffectManager _mapEnvironmentFx;
    private OfficialMapPlatformSession _platformSession;
    private MapMask _mapMask;
    private Node2D _ySort;
    private Node2D _shadowLayer;
    private ColorRect _fadeRect;  // 淡入淡出遮罩
    private TeleportTrigger _teleportTrigger;

    // 摄像机
    private FollowCamera _camera;
    private PartyLeader _partyLeader;

    // 切图状态
    private bool _isSwitching = false;
    /// <summary>
    /// Captured before awaits and compared afterwards, so a reply that arrives after any scene
    /// switch no longer matches and is ignored.
    /// </summary>
    private int _sceneTransitionGeneration = 0;
    private int _emittedSceneChangedGeneration = 0;
    private int _pendingOfflineSwitchSceneId = 0;
    private long _pendingOfflineSwitchInstanceOwnerId = 0L;
    /// <summary>
    /// Read with the pending teleport queue by the watermark check, so a teleport still on its way
    /// counts as newer than an older move.
    /// </summary>
    private QueuedTeleportRequest _inFlightTeleport;
    private bool _drainingTeleports;
    private int _sceneLoadEpoch;
    private bool _pendingInitialWorldSceneReady;

    private const long VisibleAreaWaitWarnMs = 3000L;
    private const long VisibleAreaWaitTimeoutMs = 8000L;

    /// <summary>
    /// The scene counts as committed only while this flag is set and _committedSceneConnGen matches
    /// the open connection's generation; zero is allowed only under the offline fallback.
    /// </summary>
    private bool _sceneFullyCommitted = false;
    private long _committedSceneConnGen = 0L;
    private long _pendingUnconfirmedSwitchConnGen = 0L;
    private int _pendingUnconfirmedSwitchSceneId = 0;
    private bool _isSpawnPositionApplied = false;

    private bool _partyAndHooksInitialized = false;

    private BattleWorldFreezeSnapshot _battleFreezeSnapshot;

    private MapMonsterManager _mapMonsters;
    private MapChestManager _mapChests;
    private RemotePlayerManager _remotePlayers;

    // 战斗层
    private BattleLayer _battleLayer;
    private bool _battleTransitioning = false;
    private bool _abortPendingEnterBattle = false;
    private bool _suppressNextExitSettlement = false;
    private bool _resumeWorldAfterBattle = false;
    private int _battleLifecycleGen = 0;
    /// <summary>
    /// Created lazily by GetLifecycleToken; every async request in this class takes its token from
    /// here.
    /// </summary>
    private CancellationTokenSource _lifecycleCts;

    public bool IsSwitching => _isSwitching;
    public bool IsRecoveringBattle => _resumeWorldAfterBattle;
    public bool IsBattleTransitioning => _battleTransitioning;
    public bool IsBattleExiting => _battleStateMachine.IsExitingBattle || _abortPendingEnterBattle;
    /// <summary>
    /// Stays true while the queue is being drained, even after the last entry has been removed.
    /// </summary>
    public bool HasQueuedTeleports => _pendingTeleports.Count > 0 || _drainingTeleports;

    public event Action<bool> BattleExitRevealCompleted;

    /// <summary>
    /// Creates the source on first use and then returns the same source's token on later calls.
    /// </summary>
    private CancellationToken GetLifecycleToken()
    {
        return (_lifecycleCts ??= new CancellationTokenSource()).Token;
    }

    /// <summary>
    /// Fire-and-forget helper: the task is awaited in ObserveTaskAsync, so its faults are logged
    /// instead of going unobserved.
    /// </summary>
    private static void RunObservedAsync(Task task, string operationName)
    {
        _ = ObserveTaskAsync(task, operationName);
    }

    /// <summary>
    /// A cancellation is logged only as debug; any other exception is logged as an error and
    /// swallowed.
    /// </summary>
    private static async Task ObserveTaskAsync(Task task, string operationName)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
            GameLog.D("[SceneManager] " + operationName + " 已取消");
        }
        catch (Exception ex)
        {
            GameLog.E($"[SceneManager] {operationName} 未捕获异常 · {ex}");
        }
    }

    /// <summary>
    /// Uses the autoload's coordinator when there is one, otherwise the local fallback, so
    /// move-order numbers keep going up even without the network autoload.
    /// </summary>
    private AuthorityMoveOrderCoordinator AuthorityMoveOrder =>
        NetworkAutoload.Instance?.AuthorityMoveOrder ?? _fallbackAuthorityMoveOrder;

    public bool IsSceneObjectsInitialized { get; private set; }

    public long AllocateAuthorityMoveOrderSeq() => AuthorityMoveOrder.AllocateSeq();

    /// <summary>该权威移动序号是否已被同一连接代次中更新的移动（已应用或排队中的传送）取代。</summary>
    public bool IsAuthorityMoveSuperseded(long connGen, long orderSeq) =>
        orderSeq > 0L && IsAuthorityMoveSupersededAtWatermark(connGen, orderSeq);

    /// <summary>
    /// Checks three sources in turn: moves already applied in the same generation, the in-flight
    /// teleport, and each queued teleport. For example, with watermark 7 and a queued teleport of
    /// the same generation at seq 9, the result is true. A non-positive generation or a negative
    /// watermark always gives false.
    /// </summary>
    private bool IsAuthorityMoveSupersededAtWatermark(long connGen, long orderWatermark)
    {
        if (connGen <= 0L || orderWatermark < 0L)
            return false;

        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(connGen, orderWatermark))
            return true;

        var inFlight = _inFlightTeleport;
        if (inFlight != null && inFlight.ConnectionGen == connGen && inFlight.AuthorityOrderSeq > orderWatermark)
            return true;

        foreach (var queued in _pendingTeleports)
        {
            if (queued.ConnectionGen == connGen && queued.AuthorityOrderSeq > orderWatermark)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A battle counts as active exactly while a battle layer exists, including while it is being
    /// torn down.
    /// </summary>
    public bool IsInBattle => _battleLayer != null;

    // 电影剧院
    private MovieTheaterHost _movieTheaterHost;
    private MovieScriptPlayer _movieScriptPlayer;
    private MovieScriptHotReloadPreview _hotReloadPreview;

    public MovieTheaterHost MovieTheaterHost => EnsureMovieTheaterHost();
    public MovieScriptPlayer MoviePlayer => EnsureMovieScriptPlayer();
    public MovieScriptHotReloadPreview HotReloadPreview => EnsureHotReloadPreview();
    public bool IsInMovieTheater => _movieTheaterHost?.IsActive == true;
    public bool IsMovieScriptPlaying => _movieScriptPlayer?.IsPlaying == true;
    public bool IsInMovieTheaterInputBlocked => _movieTheaterHost?.IsInputBlocked == true;

    /// <summary>
    /// Isolation is counted rather than flagged, so nested requests stay isolated until every
    /// holder has released it.
    /// </summary>
    private int _narrativeIsolationRefCount = 0;
    public bool IsNarrativeWorldIsolated => _narrativeIsolationRefCount > 0;
    public bool IsNarrativeInputBlocked => IsInMovieTheaterInputBlocked || IsNarrativeWorldIsolated;

    /// <summary>暗雷遇敌上报计时：队长移动中每 <see cref="EncounterReportIntervalSec"/> 秒向服务端上报一次位置，停下即清零。</summary>
    private double _encounterReportTimer = 0.5;
    private bool _encounterInFlight = false; // 上报在途标记：发起时置位，finally 中复位
    private const double EncounterReportIntervalSec = 0.5;

    private ulong _loadStageTick = 0;

    /// <summary>
    /// Diagnostic occlusion probe: 20 px trace cells, and a body box 60 px wide and 120 px tall
    /// standing on the leader's foot.
    /// </summary>
    private const int OCC_TRACE_CELL = 20;
    private const float OCC_TRACE_BODY_HALF_W = 30f;
    private const float OCC_TRACE_BODY_H = 120f;

    /// <summary>
    /// Raised each time a server correction teleports the leader; requests compare it after
    /// awaiting so they will not act on a position the correction replaced.
    /// </summary>
    private long _authoritativePlacementEpoch;
    private MapMoveReportResponseDto _pendingPreflightEncounterResponse;
    private int _pendingPreflightEncounterSceneId;
    private long _pendingPreflightEncounterInstanceOwnerId;
    private int _pendingPreflightEncounterNavLayer;
    private int _pendingPreflightEncounterX;
    private int _pendingPreflightEncounterY;
    private long _pendingPreflightEncounterConnGen;
    private bool _initialSceneLoadedAwaitingTeleportConfirm;
    private long _activeEncounterApplyConnGen;
    private long _activeEncounterApplyOrderSeq;
    private long _battleEnteredAuthorityConnGen;
    private long _battleEnteredAuthorityOrderSeq;
    private PendingReconnectPoseRequest _pendingReconnectPoseRequest = null;
    private long _pendingReconnectPoseSeq = 0;
    private bool _drainingReconnectPose = false;
    private string _lastPartySig = "";
    private Node2D _theaterMapMaskTarget = null;
    private bool _theaterMapMaskHidden = false;
    private string _suspendedMovieBattleId = string.Empty;

    /// <summary>
    /// Runs in a fixed order each frame: spike log, block streaming, occlusion trace, platform
    /// pause, then the encounter report tick.
    /// </summary>
    public override void _Process(double delta)
    {
        // delta is in seconds, so the threshold is 80 ms, about five 60 fps frames.
        if (delta > 0.08)
            GameLog.D($"[Perf·帧尖峰] 本帧 {delta * 1000d:F0}ms(>80ms 掉帧 · 正常16ms)· 切队长后出现=渲染/布局冻");

        if (!IsInBattle && IsMapReady && _mapParser != null)
        {
            // While the theater is active and the camera is valid, blocks load around the camera
            // rather than around the leader.
            if (IsInMovieTheater && _camera != null && IsInstanceValid(_camera))
                _mapParser.UpdateLoadedBlocks(_camera.GlobalPosition);
            else if (_partyLeader != null)
                _mapParser.UpdateLoadedBlocks(_partyLeader.GlobalPosition);
        }

        TraceLeaderOcclusion();

        // The platform session is only paused, never stopped, so it can resume once battle,
        // switching and flight have ended.
        if (_platformSession != null)
            _platformSession.Paused = IsInBattle || IsSwitching || MapFlightClient.Flying || MapFlightClient.Transitioning;

        TickWildEncounterReport(delta);
    }

    /// <summary>
    /// Logs only when the leader enters a new trace cell. For example, foot (45,130) gives cell
    /// (2,6) and a body rectangle from x 15 to 75 and y 10 to 130.
    /// </summary>
    private void TraceLeaderOcclusion()
    {
        if (!DiagOcclusion)
            return;
        if (_mapMask == null || IsInBattle)
            return;

        var leader = PartyManager.Instance?.Leader;
        if (leader == null)
            return;

        Vector2 foot = leader.GlobalPosition;
        var cell = new Vector2I(Mathf.FloorToInt(foot.X / OCC_TRACE_CELL), Mathf.FloorToInt(foot.Y / OCC_TRACE_CELL));
        // Staying inside the same cell gives no new log line, so a standing leader does not flood
        // the log.
        if (cell == _occTraceCell)
            return;
        _occTraceCell = cell;

        var body = new Rect2(foot.X - OCC_TRACE_BODY_HALF_W, foot.Y - OCC_TRACE_BODY_H, OCC_TRACE_BODY_HALF_W * 2f, OCC_TRACE_BODY_H);
        _mapMask.CountFrontBehind(foot, body, out int front, out int behind);
        if (front + behind > 0)
            GameLog.D($"[HJ2·遮挡] 队长 foot=({(int)foot.X},{(int)foot.Y}) cell={cell} 相交遮罩={front + behind} 人在前={front} 人在后={behind}");
    }

    /// <summary>
    /// Reports are skipped unless the scene is committed for this connection, no switch or battle
    /// is running, no report is in flight, and the leader is not riding an active platform session
    /// without flying.
    /// </summary>
    private void TickWildEncounterReport(double delta)
    {
        if (!_sceneFullyCommitted || !IsSceneCommittedForConnection() || _isSwitching || _partyLeader == null
            || IsInBattle || _encounterInFlight || ((_platformSession?.Active ?? false) && !MapFlightClient.Flying))
            return;

        // Stopping resets the timer, so after a halt a full interval of movement is needed before
        // the next report.
        if (!_partyLeader.IsMoving)
        {
            _encounterReportTimer = 0d;
            return;
        }

        // At 60 fps, a delta of about 0.0167 s means roughly 30 moving frames per report. Because
        // the timer starts at 0.5, the first moving frame after loading already reports.
        _encounterReportTimer += delta;
        if (_encounterReportTimer < EncounterReportIntervalSec)
            return;

        _encounterReportTimer = 0d;
        // Set before the request starts and cleared in ReportMoveForEncounterAsync's finally, so
        // at most one encounter report is in flight.
        _encounterInFlight = true;
        _ = ReportMoveForEncounterAsync();
    }

    /// <summary>
    /// Asks the server for a map transition at the leader's pixel position. It returns false if the
    /// preconditions fail, the reply is stale, no transition comes back, or any exception occurs;
    /// otherwise it returns the result of the scene switch.
    /// </summary>
    public async Task<bool> RequestMapTransitionAsync()
    {
        var net = NetworkAutoload.Instance;
        if (!_sceneFullyCommitted || net == null || !net.IsOpen || net.ClientConnectionGen != _committedSceneConnGen
            || _partyLeader == null || IsInBattle || _battleTransitioning || _isSwitching)
            return false;

        // Snapshot every piece of identity before the await; the stale check below compares each
        // one against its live value.
        long connGen = net.ClientConnectionGen;
        int sceneId = CurrentSceneId;
        long instanceOwnerId = CurrentInstanceOwnerId;
        int navLayer = CurrentNavLayer;
        int sceneGen = _sceneTransitionGeneration;
        long orderWatermark = AuthorityMoveOrder.PeekCurrentSeq();
        long placementEpoch = _authoritativePlacementEpoch;
        SessionGenSnapshot sessionSnap = RuntimeDataStore.CaptureSessionSnapshot();
        CancellationToken ct = GetLifecycleToken();
        Vector2 position = _partyLeader.GlobalPosition;

        try
        {
            var request = new MapMoveReportRequestDto
            {
                MapId = sceneId,
                X = (int)position.X,
                Y = (int)position.Y,
                NavLayer = navLayer,
                InstanceOwnerId = instanceOwnerId,
                RequestMapTransition = true
            };
            var resp = await net.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                "map_move_report_request", request, 5000, ct, connGen);

            // Any change during the round trip voids the reply: cancellation, a new connection or
            // session, a scene switch, a battle, a placement correction, or a newer authority
            // move.
            bool stale = ct.IsCancellationRequested || !IsInstanceValid(this) || !IsInsideTree()
                || !_sceneFullyCommitted || _committedSceneConnGen != connGen
                || IsInBattle || _battleTransitioning || _isSwitching
                || !net.IsOpen || net.ClientConnectionGen != connGen
                || (sessionSnap.HasToken && !RuntimeDataStore.IsCurrentSession(sessionSnap))
                || !IsCurrentSceneTransition(sceneGen, sceneId, instanceOwnerId, navLayer)
                || _authoritativePlacementEpoch != placementEpoch
                || (connGen > 0L && IsAuthorityMoveSupersededAtWatermark(connGen, orderWatermark));
            if (stale)
                return false;

            // A correction from the server is applied before the transition is considered. It only
            // moves the leader within the current scene and never starts a battle.
            if (!string.IsNullOrWhiteSpace(resp?.AuthorityError))
                ApplyMoveReport(resp);

            var transition = resp?.Transition;
            if (transition == null || sceneId != CurrentSceneId)
                return false;

            // Stops following and re-places the leader at its own position so it holds still
            // before the switch begins.
            _partyLeader.CancelFollow();
            _partyLeader.TeleportTo(_partyLeader.GlobalPosition);
            GameLog.D($"[OfficialPortal·Client] from={sceneId} pixel={position} to={transition.SceneId} grid=({transition.X},{transition.Y}) layer={transition.NavLayer}");

            // Re-checked by the switch. It leaves out scene identity on purpose, because the
            // switch itself changes the scene.
            Func<bool> stillValid = () =>
                !ct.IsCancellationRequested && IsInstanceValid(this) && IsInsideTree()
                && !IsInBattle && !_battleTransitioning
                && net.IsOpen && net.ClientConnectionGen == connGen
                && (!sessionSnap.HasToken || RuntimeDataStore.IsCurrentSession(sessionSnap));

            return await SwitchSceneToAsync(transition.SceneId, transition.X, transition.Y, 0L, true, transition.NavLayer,
                transition.WorldPose, true, true, ct, false, stillValid, false, null, null, null, null, null, false);
        }
        catch (Exception ex)
        {
            // Failures are logged with the origin map and pixel and reported as false rather than
            // rethrown.
            GameLog.E($"[OfficialPortal·Client] from={sceneId} pixel={position} {ex}");
            return false;
        }
    }

    /// <summary>
    /// Sends a plain move report without a transition request and acts on the reply. Entering a
    /// battle needs only the scene to still be current; a position update also needs the placement
    /// epoch and the move order to be unchanged.
    /// </summary>
    private async Task ReportMoveForEncounterAsync()
    {
        try
        {
            var net = NetworkAutoload.Instance;
            if (!_sceneFullyCommitted || net == null || !net.IsOpen || net.ClientConnectionGen != _committedSceneConnGen
                || _partyLeader == null || IsInBattle || _battleTransitioning || _isSwitching)
                return;

            long connGen = net.ClientConnectionGen;
            int sceneId = CurrentSceneId;
            long instanceOwnerId = CurrentInstanceOwnerId;
            int navLayer = CurrentNavLayer;
            int sceneGen = _sceneTransitionGeneration;
            long orderWatermark = AuthorityMoveOrder.PeekCurrentSeq();
            long placementEpoch = _authoritativePlacementEpoch;
            SessionGenSnapshot sessionSnap = RuntimeDataStore.CaptureSessionSnapshot();
            CancellationToken ct = GetLifecycleToken();
            Vector2 position = _partyLeader.GlobalPosition;

            var request = new MapMoveReportRequestDto
            {
                MapId = sceneId,
                X = (int)position.X,
                Y = (int)position.Y,
                NavLayer = navLayer,
                InstanceOwnerId = instanceOwnerId
            };
            var resp = await net.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                "map_move_report_request", request, 5000, ct, connGen);

            // A null reply, cancellation, lost node, battle, changed connection or changed session
            // discards the reply without acting on it.
            if (resp == null || ct.IsCancellationRequested || !IsInstanceValid(this) || !IsInsideTree() || IsInBattle
                || !net.IsOpen || net.ClientConnectionGen != connGen
                || (sessionSnap.HasToken && !RuntimeDataStore.IsCurrentSession(sessionSnap)))
                return;

            bool sceneStillCurrent = _sceneFullyCommitted && _committedSceneConnGen == connGen && !_battleTransitioning
                && !_isSwitching && IsCurrentSceneTransition(sceneGen, sceneId, instanceOwnerId, navLayer);
            // Example: if a correction raised the epoch from 4 to 5 during the request, the scene
            // is still current but the position is not authoritative, so a battle can start while
            // the position fields are ignored.
            bool positionStillAuthoritative = sceneStillCurrent && _authoritativePlacementEpoch == placementEpoch
                && (connGen <= 0L || !IsAuthorityMoveSupersededAtWatermark(connGen, orderWatermark));

            if (resp.EncounterTriggered && resp.Battle != null)
            {
                if (sceneStillCurrent)
                {
                    // Passing the authority flag lets the battle start even when the reply's
                    // position or platform data must be skipped.
                    ApplyMoveReport(resp, positionStillAuthoritative);
                    return;
                }

                GameLog.W($"[SceneManager·暗雷] 移动上报回包携带服务端已确认遇敌但当前切图/环境不允许直接入战，触发同代次重连对位防吞战 · map={sceneId} gen={connGen}");
                // The server has confirmed a battle the current scene cannot start, so the scene
                // is marked uncommitted and the session is forced to reconnect at this generation
                // rather than dropping the encounter.
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                net.ForceReconnectDesyncedSession(connGen, "scene_desync_resync");
                return;
            }

            // Without a battle, a reply whose position is no longer authoritative is ignored
            // entirely.
            if (!positionStillAuthoritative)
                return;

            ApplyMoveReport(resp);
        }
        catch (Exception ex)
        {
            GameLog.E("[SceneManager·暗雷] 上报异常 · " + ex.GetType().Name + " · " + ex.Message);
        }
        finally
        {
            // Always cleared, even after an early return or an exception, so the tick can start
            // the next report.
            _encounterInFlight = false;
        }
    }

    /// <summary>
    /// While the theater is active, or when the camera is missing, the leader's position also
    /// serves as the camera pose.
    /// </summary>
    private void SyncMovieTheaterReturnPoseForCurrentScene()
    {
        if (_movieTheaterHost == null || _partyLeader == null || CurrentSceneId <= 0)
            return;
        if (!_movieTheaterHost.CanAcceptWorldReturnPose(CurrentSceneId))
            return;

        Vector2 cameraPose = _movieTheaterHost.IsActive || _camera == null || !IsInstanceValid(_camera)
            ? _partyLeader.GlobalPosition
            : _camera.GlobalPosition;
        _movieTheaterHost.SyncWorldReturnPose(CurrentSceneId, _partyLeader.GlobalPosition, _partyLeader.FacingDir, cameraPose);
    }

    private void ApplyMoveReport(MapMoveReportResponseDto resp)
    {
        ApplyMoveReport(resp, true);
    }

    /// <summary>
    /// A reply with an authority error is a correction only: it never reaches the platform or
    /// battle branches. When applyPositionUpdates is false, the error reply does nothing at all.
    /// </summary>
    private void ApplyMoveReport(MapMoveReportResponseDto resp, bool applyPositionUpdates)
    {
        if (resp == null || IsInBattle)
            return;

        if (!string.IsNullOrWhiteSpace(resp.AuthorityError))
        {
            if (!applyPositionUpdates)
                return;

            GameLog.W($"[SceneManager·权威纠偏] map={CurrentSceneId} err={resp.AuthorityError} corr=({resp.CorrectedMapId},{resp.CorrectedX},{resp.CorrectedY},L{resp.CorrectedNavLayer})");

            // The correction applies only within the current scene and only when both coordinates
            // are present; otherwise the error is just logged.
            if (_partyLeader != null && resp.CorrectedMapId == CurrentSceneId
                && resp.CorrectedX.HasValue && resp.CorrectedY.HasValue)
            {
                _partyLeader.CancelFollow();
                _partyLeader.StopMove();

                if (resp.CorrectedNavLayer.HasValue)
                {
                    // The nav layer changes first so the leader and party get the new A* grid
                    // before they are teleported onto it.
                    CurrentNavLayer = resp.CorrectedNavLayer.Value;
                    _mapParser?.ApplyNavigationLayer(CurrentSceneId, CurrentNavLayer);
                    if (_mapParser?.AstarGrid != null)
                    {
                        _partyLeader.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
                        PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
                    }
                }

                var corrected = new Vector2(resp.CorrectedX.Value, resp.CorrectedY.Value);
                _partyLeader.TeleportTo(corrected);
                // Raising the epoch makes every request started before this correction treat its
                // position as stale.
                _authoritativePlacementEpoch++;
                PartyManager.Instance?.TeleportAll(corrected);
                // During the theater the camera is left alone so the cinematic framing is kept.
                if (!(_movieTheaterHost?.IsActive ?? false))
                    _camera?.SnapTo(corrected);
                SyncMovieTheaterReturnPoseForCurrentScene();
            }
            return;
        }

        // Platform state is applied only when position updates are allowed and no flight or flight
        // transition is running.
        if (applyPositionUpdates && !MapFlightClient.Flying && !MapFlightClient.Transitioning)
            _platformSession?.ApplyState(resp.PlatformState);

        // The pending wild battle is stored before EnterBattle and StartBattle run, and the origin
        // tile and facing are passed as zero.
        if (resp.EncounterTriggered && resp.Battle != null && !IsInBattle)
        {
            GameLog.D($"[SceneManager·暗雷] 服务端触发野怪战斗 · map={CurrentSceneId} · 野怪 {resp.Battle.Enemies.Count} 个 · 进战斗");
            var battleService = ServiceLocator.Get<IBattleService>();
            battleService.SetPendingWildBattle(resp.Battle);
            EnterBattle();
            battleService.StartBattle(new BattleStartContext
            {
                MapId = CurrentSceneId,
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0
            });
        }
    }

    /// <summary>
    /// Starts the enter-map report with fixed arguments and does not await its result.
    /// </summary>
    private void ReportEnterMapForMinglei()
    {
        ReportEnterMapForMingleiAsync(true, default, null, null, true, null, null, null, null);
    }

    public int SceneTransitionGeneration => _sceneTransitionGeneration;
    public bool IsSwitchingScene => _isSwitching;

    /// <summary>
    /// Example: committed at generation 3 while the open connection is at 4 gives false. Generation
    /// 0 is accepted only when the offline fallback allows it.
    /// </summary>
    private bool IsSceneCommittedForConnection()
    {
        if (!_sceneFullyCommitted)
            return false;
        if (_committedSceneConnGen == 0L && IsOfflineFallbackAllowed())
            return true;

        var net = NetworkAutoload.Instance;
        if (net != null && net.IsOpen)
        {
            long connGen = net.ClientConnectionGen;
            if (connGen > 0L)
                return _committedSceneConnGen == connGen;
        }
        return false;
    }

    public bool IsSceneCommitted => IsSceneCommittedForConnection();

    /// <summary>
    /// Clearing both fields stops encounter reports and map transition requests until the scene is
    /// committed again.
    /// </summary>
    public void MarkSceneUncommittedForDesync()
    {
        _sceneFullyCommitted = false;
        _committedSceneConnGen = 0L;
    }

    /// <summary>
    /// Stricter than IsCurrentSceneTransition: it also requires no switch in progress and a scene
    /// committed for the current connection.
    /// </summary>
    public bool IsCurrentSceneIdentity(int generation, int sceneId, long instanceOwnerId, int navLayer)
    {
        return _sceneFullyCommitted && !_isSwitching
            && IsCurrentSceneTransition(generation, sceneId, instanceOwnerId, navLayer)
            && IsSceneCommittedForConnection();
    }

    /// <summary>
    /// Matches generation, scene, instance owner and nav layer only; it does not check whether the
    /// scene is committed.
    /// </summary>
    private bool IsCurrentSceneTransition(int generation, int sceneId, long instanceOwnerId, int navLayer)
    {
        return IsInstanceValid(this) && IsInsideTree()
            && generation == _sceneTransitionGeneration
            && sceneId == CurrentSceneId
            && instanceOwnerId == CurrentInstanceOwnerId
            && navLayer == CurrentNavLayer;
    }

    // 房屋家具：服务端家具 JSON 交给 FurnitureManager，按当前场景层渲染并写寻路阻挡。
    private FurnitureManager _furniture;
    /// <summary>
    /// The grid last handed to the furniture manager, compared by reference to detect a grid
    /// change.
    /// </summary>
    private AStarGrid2D _furnitureGrid;

    /// <summary>
    /// The manager is created lazily and only stores the data here; RefreshFurnitureRender passes
    /// the grid and spawns the furniture.
    /// </summary>
    public void SetHouseFurniture(string furnitureJson)
    {
        (_furniture ??= new FurnitureManager()).SetData(furnitureJson);
    }

    /// <summary>
    /// Does nothing until furniture data has been set at least once.
    /// </summary>
    public void RefreshFurnitureRender()
    {
        if (_furniture == null)
            return;
        // The grid is handed over only when it changed, so the manager can still undo the cells
        // it blocked on this grid before writing the new layout.
        var grid = _mapParser?.AstarGrid;
        if (grid != null && !ReferenceEquals(grid, _furnitureGrid))
        {
            _furnitureGrid = grid;
            _furniture.SetAStar(grid, _mapParser.GridRegion);
        }
        // Spawns for the current scene even when the grid is null or unchanged, reusing whatever
        // grid was handed over earlier.
        _furniture.SpawnForScene(CurrentSceneId, _ySort);
    }
}
