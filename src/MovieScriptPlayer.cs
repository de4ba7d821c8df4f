/*
 * Plays a scripted cutscene on a shared theater host. The document's events are sorted by time.
 * Each frame the node advances a speed-scaled clock, steps the pooled actors, camera, post
 * effects, overlay and executor itself, and hands every due event to the command executor.
 * Starting goes through StartDocumentCore, which may wait for a blocking dialogue bar and then for
 * component prewarming before EnterStageAndDispatchZeroMs enters host isolation and dispatches the
 * time-zero events. Every end path (FinishPlayback, AbortSuspendedBattleState,
 * CompleteAndClearAfterFailedResume) bumps the playback generation, clears the event cursor,
 * completes the pending tasks and raises PlaybackFinished. PauseForBattle freezes the whole
 * theater into a snapshot, and ResumeFromBattle restores it once battleId, generation and map
 * checks pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.Client.MovieScript;
using Lordemex.SharedLogic.MovieScript;
using DORSAREN.UI.Wardrobe;

/// <summary>
/// 电影剧场主编排节点。挂到 SceneManager 的<b>同深子树</b>：
/// <para>用法（阶段 ⑫ SceneManager.StartMovieTheater 起接入）：</para>
/// <code>
/// // 创建一次深并缓存
/// _moviePlayer = new MovieScriptPlayer();
/// _moviePlayer.Name = "MovieScriptPlayer";
/// _moviePlayer.BindDependencies(SceneManager.Instance.MovieTheaterHost,
///     () => SceneManager.Instance,
///     () => FollowCamera.Instance);
/// SceneManager.Instance.AddChild(_moviePlayer);   // 与 SceneManager 同一父节点深度
///
/// // 启动剧场
/// bool ok = _moviePlayer.StartPlaybackJson(docJson, new MovieTheaterOptions { ... });
/// // 或者：
/// bool ok2 = _moviePlayer.StartPlaybackDsl(dslText);
/// </code>
/// <para>核心契约：</para>
/// <list type="bullet">
///   <item>进入/退出完整接管 <see cref="MovieTheaterHost.EnterIsolation"/> / <see cref="MovieTheaterHost.ExitIsolation"/>。</item>
///   <item>暂停 / 恢复 / 倍速：通过本节点 PlaybackSpeed 与 Pause/Resume。</item>
///   <item>对话框托管：<see cref="MovieTheaterOptions.WaitDialogClose"/> 时等宿主 <c>ContentDialogueBar</c> 收起后再开幕。</item>
/// </list>
/// </summary>
public partial class MovieScriptPlayer : Node
{
    // ---------------- 依赖 ----------------
    private MovieTheaterHost? _boundHost;
    /// <summary>
    /// Getters are invoked on each use rather than caching the instances;
    /// EnsureDependenciesResolved fills a null getter with SceneManager.Instance or
    /// FollowCamera.Instance.
    /// </summary>
    private Func<SceneManager?>? _sceneManagerGetter;
    private Func<FollowCamera?>? _cameraGetter;
    /// <summary>
    /// Optional caller predicate that IsDialogCurrentlyBlocking checks first; every teardown path
    /// resets it to null, so a predicate from one playback never holds back the next.
    /// </summary>
    private Func<bool>? _externalDialogBlocking;

    // ---------------- 组件节点（懒创建，作为本节点的子节点）----------------
    private MovieScriptPostFxLayer? _postFx;
    /// <summary>
    /// Created by EnsureOverlayAndExecutor and re-created whenever the Godot object has been freed;
    /// its SkipRequested event is wired to Skip at creation.
    /// </summary>
    private MovieScriptOverlayLayer? _overlay;
    /// <summary>
    /// Exists only once a host is bound; BindDependencies drops it so that a fresh executor is
    /// built against the new host.
    /// </summary>
    private MovieScriptCommandExecutor? _executor;

    // ---------------- 事件派发状态 ----------------
    /// <summary>按 AtMs 升序排序后的事件列表（事件派发游标）。</summary>
    private readonly List<MovieScriptEvent> _sortedEvents = new();
    /// <summary>下一个尚未派发的事件下标。</summary>
    private int _nextEventIndex;

    // ---------------- 异步完成源 ----------------
    /// <summary>整段播放结束时完成（携带结束原因）。</summary>
    private TaskCompletionSource<string>? _playTcs;
    /// <summary>到达战斗交接点（BattleHandoffAtMs）时完成。</summary>
    private TaskCompletionSource<string>? _battleHandoffTcs;
    /// <summary>
    /// Task handed out by WaitUntilIdleAsync; every end path nulls it together with _playTcs, so
    /// later idle waits complete at once.
    /// </summary>
    private Task<string>? _activePlayTask;
    /// <summary>
    /// Set once the timeline has reached BattleHandoffAtMs; while it is false and that option is
    /// positive, StepFrame and TryAdvanceUserInteraction never move the clock past the handoff
    /// point.
    /// </summary>
    private bool _battleHandoffTriggered;
    /// <summary>
    /// True from the moment the handoff point is reached until PauseForBattle or teardown;
    /// StepFrame stops advancing time and TryAdvanceUserInteraction refuses input while it is set.
    /// </summary>
    private bool _awaitingBattleSuspend;

    /// <summary>战间挂起时保存的完整剧场状态。</summary>
    private MovieStateBattleSnapshot? _battleSuspendedState;

    // ---------------- 生命周期标志 ----------------
    /// <summary>当前是否处于播放中（包含"等待对话框关闭"阶段）。</summary>
    public bool IsPlaying { get; private set; }
    /// <summary>外部暂停（Pause / Resume）。</summary>
    public bool IsPaused { get; private set; }
    /// <summary>是否正在等待对话框托管关闭（<see cref="MovieTheaterOptions.WaitDialogClose"/> 时使用）。</summary>
    public bool IsWaitingDialogClose { get; private set; }
    /// <summary>是否正在等待角色组件预拉取（仍锁定于黑底遮幕之后，不进入演出）。</summary>
    public bool IsPrewarmingComponents { get; private set; }
    /// <summary>播放代数（战间挂起/恢复前后语义）。</summary>
    private int _playbackGeneration;

    /// <summary>战中剧本交接序号（用于生成唯一 battleId）。</summary>
    private int _warHandoffSeq;

    /// <summary>是否正在等待同步阻塞钩子完成（波次开战等）。</summary>
    public bool IsWaitingBlockingHook => _waitingBlockingHook;

    /// <summary>等待中的阻塞钩子名。</summary>
    public string? PendingBlockingHookName => _pendingBlockingHookName;

    /// <summary>已触发并向宿主请求 handler 的阻塞钩子次数（含重复）；用于压测/回归。</summary>
    public int BlockingHookTriggerCount { get; private set; }

    /// <summary>
    /// Set while a host handler owns a blocking hook; event dispatch and clock advance both stop
    /// until the hook's resume callback or CompletePendingBlockingHook clears it.
    /// </summary>
    private bool _waitingBlockingHook;
    private string? _pendingBlockingHookName;
    /// <summary>
    /// Incremented on every clear and every new hook, so a resume callback captured for an older
    /// hook cannot release a newer one.
    /// </summary>
    private int _blockingHookSeq;

    public bool IsAwaitingBattleSuspend => _awaitingBattleSuspend;

    /// <summary>播放中且非等对话框阶段时，由本节点消费 ESC / skipbtn（优先于已移除的 GM Escape）。</summary>
    public bool IsTheaterControllingEscape => IsPlaying && !IsWaitingDialogClose;

    /// <summary>当前是否持有战间挂起状态。</summary>
    public bool HasSuspendedBattleState => _battleSuspendedState is not null;

    /// <summary>挂起状态对应的 battleId。</summary>
    public string? SuspendedBattleId => _battleSuspendedState?.BattleId;

    /// <summary>挂起状态快照（诊断用）。</summary>
    public MovieStateBattleSnapshot? SuspendedBattleSnapshot => _battleSuspendedState;

    /// <summary>当前播放代数。</summary>
    public int PlaybackGeneration => _playbackGeneration;

    /// <summary>正在进行的战中剧本交接 battleId（无则为空串）。</summary>
    public string ActiveWarHandoffBattleId { get; private set; } = "";

    /// <summary>
    /// Tracks whether OnHostTheaterAborted is subscribed, so rebinding and _ExitTree each
    /// unsubscribe only once.
    /// </summary>
    private bool _hostEventsWired;

    /// <summary>
    /// Re-entrancy guard for FinishPlayback: while cleanup runs, a second FinishPlayback call and
    /// StepFrame both return early.
    /// </summary>
    private bool _finishing;

    /// <summary>本次播放是否已派发 ScriptEnd（结局冷却起点）。</summary>
    private bool _hasDispatchedScriptEnd;

    /// <summary>当前预拉取 CTS；阻塞强切 / Skip / FinishPlayback 可取消。</summary>
    private CancellationTokenSource? _prewarmCts;

    /// <summary>时间轴累计毫秒（完整派发步后与 <see cref="ElapsedMs"/> 对齐派发）。</summary>
    public double ElapsedMs { get; private set; }

    /// <summary>已派发事件数（含跳过派发的 start/end 语句）。</summary>
    public int DispatchedEventCount { get; private set; }

    /// <summary>剧本总时长 = max(doc.TotalDurationMs, max(AtMs))。</summary>
    public double TotalDurationMs { get; private set; }

    /// <summary>当前播放倍速（0.25~8，超界钳位）。</summary>
    public float PlaybackSpeed { get; private set; } = 1f;

    /// <summary>当前是否允许演出者跳过（默认 true）。</summary>
    public bool CanSkip { get; set; } = true;

    /// <summary>当前正在演出的剧本实例（结束时保持引用以供诊断）。</summary>
    public MovieScriptDocument? ActiveDocument { get; private set; }

    /// <summary>当前正在演出的剧本实例（与 <see cref="ActiveDocument"/> 等值，兼容旧外部读取）。</summary>
    public MovieScriptDocument? CurrentDocument => ActiveDocument;

    /// <summary>当前播放选项（若尚未传入则为 FullStageDefaults）。</summary>
    public MovieTheaterOptions CurrentOptions => _activeOptions;

    /// <summary>
    /// Replaced by StartDocumentCore on each start and restored from the snapshot by
    /// ResumeFromBattle; the executor receives the same instance through SetActiveOptions.
    /// </summary>
    private MovieTheaterOptions _activeOptions = MovieTheaterOptions.FullStageDefaults();

    /// <summary>播放结束事件（正常到达/ScriptEnd/跳过/强停），携带结束原因；播放完整结束后触发。</summary>
    public event Action<string>? PlaybackFinished;

    /// <summary>
    /// 战中剧本切换请求事件（<c>[CTRL,NextPlot,N]</c> 触发）。
    /// </summary>
    public event Action<int>? WarScriptRequested;

    /// <summary>
    /// 宿主托管 WarScript 交接处理器；注册后本节点先 <see cref="PauseForBattle"/> 再调用它，
    /// 宿主在战斗结束后调用 <see cref="ResumeFromBattle"/>。
    /// </summary>
    public static Action<int, MovieScriptPlayer> ExternalWarScriptHandler { get; set; } = null!;

    /// <summary>
    /// 宿主托管点击等阻塞钩子（如 KeyWait 纯点击继续闭环）。
    /// 签名严格为 (HookName, Args, PlayerRef, ResumeAction)
    /// </summary>
    public static Action<string, IReadOnlyDictionary<string, string>, MovieScriptPlayer, Action> ExternalBlockingHookHandler { get; set; } = null!;

    /// <summary>剧本画布层（背景/对话框/黑边矩形）。</summary>
    public MovieScriptOverlayLayer OverlayLayer => EnsureOverlayAndExecutor();
    /// <summary>
    /// The getter calls EnsureOverlayAndExecutor for its side effect of creating the post effect
    /// layer, which is why the null-forgiving read after it holds.
    /// </summary>
    public MovieScriptPostFxLayer PostFxLayer { get { EnsureOverlayAndExecutor(); return _postFx!; } }
    /// <summary>命令执行器（内部使用）。</summary>
    public MovieScriptCommandExecutor CommandExecutor => _executor!;

    // =====================================================================
    // 依赖绑定
    // =====================================================================

    /// <summary>
    /// 一次性绑定（阶段 ⑫ 在创建电影播放器节点后调一次即可）。
    /// </summary>
    /// <param name="host">电影剧场宿主（共享演员池 + 地图层 + YSort 层）。</param>
    /// <param name="sceneManagerGetter">活动地图访问器。</param>
    /// <param name="cameraGetter">共享相机访问器。</param>
    public void BindDependencies(
        MovieTheaterHost host,
        Func<SceneManager?>? sceneManagerGetter = null,
        Func<FollowCamera?>? cameraGetter = null)
    {
        // 卸旧订阅
        if (_boundHost is not null && _hostEventsWired)
        {
            // Unsubscribing from the previous host first keeps an abort raised by that host from
            // tearing down playback on this node after rebinding.
            _boundHost.TheaterAborted -= OnHostTheaterAborted;
            _hostEventsWired = false;
        }

        // A null host throws ArgumentNullException; null getters are accepted and later filled by
        // EnsureDependenciesResolved.
        _boundHost = host ?? throw new ArgumentNullException(nameof(host));
        _sceneManagerGetter = sceneManagerGetter;
        _cameraGetter = cameraGetter;
        _boundHost.TheaterAborted += OnHostTheaterAborted;
        _hostEventsWired = true;
        // 绑定后立即重建 overlay + executor，确保在任何事件到来之前已就绪。
        if (_executor != null)
        {
            // Handlers are detached from the old executor before it is dropped, so its war script
            // and hook events no longer reach this node.
            _executor.WarScriptRequested -= OnExecutorWarScriptRequested;
            _executor.BlockingHookRequested -= OnExecutorBlockingHookRequested;
        }
        // Clearing the reference makes EnsureOverlayAndExecutor build a new executor bound to the
        // new host while reusing the existing overlay and post effect nodes.
        _executor = null;
        EnsureOverlayAndExecutor();
    }

    // =====================================================================
    // Godot 钩子
    // =====================================================================

    public override void _Ready()
    {
        // 处理优先级：早于 ContentPlay / 普通 UI，把 ESC·Space·点击 skipbtn 收在本节点
        ProcessPriority = 5;
        // Child layers are created as soon as the node enters the tree; the executor is built here
        // only if a host was bound before _Ready.
        EnsureOverlayAndExecutor();
    }

    /// <summary>
    /// A held battle snapshot is checked before IsPlaying because suspension sets IsPlaying to
    /// false; either branch ends playback before the host subscription is removed.
    /// </summary>
    public override void _ExitTree()
    {
        // 兜底：绑定解除 + 订阅止头 + 强制退场
        if (HasSuspendedBattleState)
        {
            AbortSuspendedBattleState("exit_tree");
        }
        else if (IsPlaying)
        {
            FinishPlayback("exit_tree", skipHostExit: false);
        }
        if (_boundHost is not null && _hostEventsWired)
        {
            _boundHost.TheaterAborted -= OnHostTheaterAborted;
            _hostEventsWired = false;
        }
        base._ExitTree();
    }

    // =====================================================================
    // 播放控制（倍速 / 暂停 / 跳过 / 强停）
    // =====================================================================

    /// <summary>
    /// 设置播放倍速（量纲 = 推速上限 × 此系数；典型值 0.5~2）；非正数与超界钳位到 [0.25, 8]。
    /// </summary>
    public void SetPlaybackSpeed(float speed)
    {
        // Non-positive and oversized values are clamped: 0 or -1 becomes 0.25, 10 becomes 8, 1.5
        // stays 1.5. StepFrame multiplies each frame's delta by this factor.
        PlaybackSpeed = Math.Clamp(speed, 0.25f, 8f);
    }

    /// <summary>暂停推送。完成后状态机与 overlay 转移立即停；再次 <see cref="Resume"/> 自动恢复。</summary>
    public void Pause()
    {
        // A no-op when nothing is playing, so a pause requested before start or during battle
        // suspension is ignored.
        if (!IsPlaying) return;
        // With IsPaused set, StepFrame returns after resyncing external stepping, so actors,
        // camera and clock stay frozen because they advance only through StepFrame's calls.
        IsPaused = true;
        SyncTheaterExternalStepping(true);
        _overlay?.SetVideoPaused(true);
    }

    /// <summary>恢复播放。</summary>
    public void Resume()
    {
        if (!IsPlaying) return;
        IsPaused = false;
        SyncTheaterExternalStepping(true);
        _overlay?.SetVideoPaused(false);
    }

    /// <summary>
    /// When enabled, every valid pooled actor and the camera are flagged to advance only when this
    /// node steps them; disabling hands them back. Calling it after each dispatched event also
    /// covers any actor that entered the pool since the last call.
    /// </summary>
    private void SyncTheaterExternalStepping(bool enabled)
    {
        if (_boundHost is not null && GodotObject.IsInstanceValid(_boundHost))
        {
            foreach (var actor in _boundHost.ActorPool.Actors)
            {
                if (actor is not null && GodotObject.IsInstanceValid(actor))
                    actor.ExternalStepOnly = enabled;
            }
        }
        var camera = _cameraGetter?.Invoke();
        if (camera is not null && GodotObject.IsInstanceValid(camera))
            camera.TheaterCameraExternallyStepped = enabled;
    }

    /// <summary>跳过：仅当 <see cref="CanSkip"/> 为 true 且 <see cref="IsPlaying"/> 为 true 时生效。</summary>
    public void Skip()
    {
        // Skip is ignored while not playing, which includes battle suspension; Stop is the path
        // that can end a suspended state.
        if (!IsPlaying || !CanSkip) return;
        FinishPlayback("skipped", skipHostExit: false);
    }

    /// <summary>
    /// 强停（忽略 <see cref="CanSkip"/>）。电影时长结束或宿主强制中断时调用。
    /// </summary>
    /// <param name="reason">结束原因（"stop" / "force_abort"）。</param>
    public void Stop(string reason = "stop")
    {
        // Blank or whitespace reasons become "stop" before being passed to the end path and
        // PlaybackFinished.
        var finalReason = string.IsNullOrWhiteSpace(reason) ? "stop" : reason;
        if (HasSuspendedBattleState)
        {
            AbortSuspendedBattleState(finalReason);
            return;
        }

        // Reached when no playback and no snapshot exist; the overlay, post effects and movie
        // layer are still swept so nothing visual stays on screen.
        if (!IsPlaying)
        {
            // 已不在播放（外部复位/场景翻车路径）：仅复位全屏视频图层与本节点下的电影瞬态节点。
            ForceReleaseOverlayVideoAndTransientNodes();
            return;
        }

        FinishPlayback(finalReason, skipHostExit: false);
    }

    // =====================================================================
    // 战间挂起 / 恢复
    // =====================================================================

    /// <summary>
    /// 战间挂起：导出演员池、后处理、相机与执行器状态，清理媒体并让宿主进入挂起态。
    /// </summary>
    /// <param name="battleId">本次战斗标识（恢复时必须一致）。</param>
    public bool PauseForBattle(string battleId)
    {
        // Refused for a blank id, when not playing, during teardown, while waiting for a dialogue,
        // or when a snapshot is already held, so at most one suspension exists at a time.
        if (string.IsNullOrWhiteSpace(battleId)) return false;
        if (!IsPlaying || _finishing || IsWaitingDialogClose || HasSuspendedBattleState) return false;
        if (ActiveDocument is null || _boundHost is null || !GodotObject.IsInstanceValid(_boundHost)) return false;

        // The id is trimmed, and ResumeFromBattle compares its trimmed argument ordinally: " b1 "
        // matches "b1", but "B1" does not.
        var id = battleId.Trim();
        var sceneManager = _sceneManagerGetter?.Invoke();
        var camera = _cameraGetter?.Invoke();
        var (actors, groups) = _boundHost.ActorPool.ExportPoolState();
        var postFxState = _postFx?.ExportState();
        var waitGroupActorIds = _executor?.WaitArrivalGroupActorIds;
        string[]? waitGroupIds = waitGroupActorIds != null && waitGroupActorIds.Count > 0 ? waitGroupActorIds.ToArray() : null;
        // Uses the scene manager's current scene when it is valid and positive, otherwise the
        // host's original scene id; for example, a current id of 0 falls back to
        // SnapshotOrigSceneId.
        int theaterSceneId = sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.CurrentSceneId > 0
            ? sceneManager.CurrentSceneId
            : _boundHost.SnapshotOrigSceneId;
        bool bgmMuted = _executor?.IsBgmMutedByScript ?? false;
        bool mapMaskHidden = sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && sceneManager.IsTheaterMapMaskHidden;
        // The curtain counts as visible if it is shown or heading toward shown, so resume
        // re-raises it instantly rather than leaving a half-finished fade.
        bool curtainVisible = _overlay is not null && GodotObject.IsInstanceValid(_overlay) && (_overlay.IsCurtainVisible || _overlay.IsCurtainTargetVisible);
        bool cameraValid = camera is not null && GodotObject.IsInstanceValid(camera);
        // Follow state is recorded only while the camera is following; otherwise the actor id is
        // null and the remaining time is -1, which resume treats as nothing to restore.
        bool following = cameraValid && camera!.IsTheaterFollowingActor;
        string? followActorId = following ? _executor?.FollowCameraActorId : null;
        double followRemainingSec = following ? camera!.TheaterFollowRemainingSec : -1d;

        // The sorted event list is not copied: it stays in _sortedEvents, which suspension leaves
        // intact, and NextEventIndex indexes into it, so resume continues exactly at the stored
        // cursor.
        _battleSuspendedState = new MovieStateBattleSnapshot(
            id,
            _playbackGeneration,
            _activeOptions.BatchId,
            ActiveDocument,
            _activeOptions,
            theaterSceneId,
            _boundHost.SnapshotOrigSceneId,
            _boundHost.CurrentSnapshot,
            ElapsedMs,
            _nextEventIndex,
            DispatchedEventCount,
            TotalDurationMs,
            PlaybackSpeed,
            CanSkip,
            _executor?.OpeningSceneApplied ?? true,
            _executor?.PrimaryHeroActorId,
            cameraValid ? camera!.GlobalPosition : Vector2.Zero,
            cameraValid ? camera!.TheaterZoomFactor : 1f,
            followActorId,
            cameraValid && camera!.IsTheaterCameraOverridden,
            _executor?.IsWaitingArrival ?? false,
            _executor?.WaitArrivalActorId,
            waitGroupIds,
            _executor?.WaitArrivalRemainSec ?? 0d,
            _executor?.IsTheaterMouseHidden ?? false,
            _executor?.HasSavedCutsceneBgm ?? false,
            _executor?.SwitchedBgm ?? false,
            actors,
            groups,
            postFxState,
            bgmMuted,
            mapMaskHidden,
            curtainVisible,
            followRemainingSec);

        // Flags and hook state are cleared and IsPlaying dropped before any cleanup, so StepFrame,
        // input and dispatch all stop before the executor's transient visuals and the host are
        // torn down.
        _awaitingBattleSuspend = false;
        ClearPendingBlockingHookState();
        // With IsPlaying false and a snapshot held, Skip, Pause and input do nothing, while Stop,
        // host aborts, new starts and _ExitTree route to AbortSuspendedBattleState.
        IsPlaying = false;
        IsPaused = true;
        SyncTheaterExternalStepping(false);
        CleanupMediaAndVisualsForBattleSuspend();
        _boundHost.SuspendForBattle();
        GameLog.I($"[MovieScriptPlayer·_MovieState] 战间挂起成功 battleId={id} gen={_playbackGeneration} elapsed={ElapsedMs:F1}ms nextIdx={_nextEventIndex}/{_sortedEvents.Count} actors={actors.Count}");
        return true;
    }

    /// <summary>
    /// 战后恢复：校验 battleId / 播放代数 / 地图，还原挂起前的全部剧场状态并继续播放。
    /// </summary>
    public bool ResumeFromBattle(string battleId)
    {
        // Returns false when no snapshot is held.
        if (_battleSuspendedState is null) return false;

        // A mismatched id is refused without discarding the snapshot, so a later call with the
        // right id can still resume.
        if (string.IsNullOrWhiteSpace(battleId) || !string.Equals(_battleSuspendedState.BattleId, battleId.Trim(), StringComparison.Ordinal))
        {
            GameLog.W($"[MovieScriptPlayer·_MovieState] 拒绝错配 battleId 恢复: got='{battleId}' expected='{_battleSuspendedState.BattleId}'");
            return false;
        }

        // A generation mismatch means another start or teardown bumped the counter after
        // suspension; the snapshot is discarded through the abort path.
        if (_battleSuspendedState.PlaybackGeneration != _playbackGeneration)
        {
            GameLog.W($"[MovieScriptPlayer·_MovieState] 播放代数过期，放弃恢复 snapGen={_battleSuspendedState.PlaybackGeneration} curGen={_playbackGeneration}");
            AbortSuspendedBattleState("stale_generation");
            return false;
        }

        if (_boundHost is null || !GodotObject.IsInstanceValid(_boundHost))
        {
            AbortSuspendedBattleState("context_invalid");
            return false;
        }

        var sceneManager = _sceneManagerGetter?.Invoke();
        if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager))
        {
            // If the map is not ready, the snapshot is kept and false returned, so the caller can
            // try again on a later frame.
            if (!sceneManager.IsMapReady)
            {
                GameLog.W("[MovieScriptPlayer·_MovieState] 目标地图尚未就绪，暂缓恢复 battleId=" + battleId);
                return false;
            }
            // Aborts only if both ids are positive and the current scene is neither the theater
            // scene nor the original. Example: theater 12, original 5, current 5 continues and
            // switches back below; current 7 aborts.
            if (_battleSuspendedState.TheaterSceneId > 0
                && sceneManager.CurrentSceneId > 0
                && sceneManager.CurrentSceneId != _battleSuspendedState.TheaterSceneId
                && sceneManager.CurrentSceneId != _battleSuspendedState.OrigSceneId)
            {
                GameLog.W($"[MovieScriptPlayer·_MovieState] 检测到战中切图 curScene={sceneManager.CurrentSceneId} theaterScene={_battleSuspendedState.TheaterSceneId} origScene={_battleSuspendedState.OrigSceneId}，安全清场收口");
                AbortSuspendedBattleState("aborted_map_changed");
                return false;
            }
        }

        // The snapshot is detached before anything is restored, so a failure inside the try cannot
        // leave it resumable a second time; such failures end in CompleteAndClearAfterFailedResume
        // instead.
        var snapshot = _battleSuspendedState;
        _battleSuspendedState = null;
        if (string.Equals(ActiveWarHandoffBattleId, snapshot.BattleId, StringComparison.Ordinal))
        {
            ActiveWarHandoffBattleId = "";
        }

        try
        {
            // The host restores its own isolation from the saved options and world snapshot first;
            // if it reports failure, the whole theater is torn down with reason
            // resume_host_failed.
            if (!_boundHost.ResumeFromBattle(snapshot.Options, snapshot.WorldSnapshot))
            {
                CompleteAndClearAfterFailedResume("resume_host_failed");
                return false;
            }

            // If the current scene differs from the saved theater scene, for example because it is
            // the original scene, the theater map is switched back synchronously around the saved
            // camera position.
            if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager) && snapshot.TheaterSceneId > 0 && sceneManager.CurrentSceneId != snapshot.TheaterSceneId)
            {
                sceneManager.SwitchTheaterSceneMapSyncCore(snapshot.TheaterSceneId, snapshot.CameraPosition, false, null);
            }
            if (snapshot.MapMaskHidden && sceneManager is not null && GodotObject.IsInstanceValid(sceneManager))
            {
                sceneManager.SetTheaterMapMaskHidden(true);
            }

            // Layers that were freed during the battle are re-created before pool, post effect and
            // overlay state are restored onto them.
            EnsureOverlayAndExecutor();
            _boundHost.ActorPool.RestorePoolState(snapshot.Actors, snapshot.Groups);
            _postFx?.EnsureInitialized();
            _postFx?.RestoreState(snapshot.PostFxSnapshot);
            _overlay?.EnsureInitialized();
            _overlay?.AttachMapMaskParent(_boundHost.MapMaskHostLayer);
            if (snapshot.CurtainVisible)
            {
                // A zero duration shows the curtain immediately rather than fading it in.
                _overlay?.TriggerCurtain(true, 0f);
            }
            _overlay?.SetSkipButtonVisible(snapshot.CanSkip);

            var camera = _cameraGetter?.Invoke();
            if (camera is not null && GodotObject.IsInstanceValid(camera))
            {
                // Overrides are cleared and then pan, zoom and follow are reapplied with zero
                // duration, so the camera jumps straight to its saved state; zoom is reapplied
                // only when it differs from 1 by more than 0.001.
                camera.ClearTheaterCameraOverrides();
                if (snapshot.CameraPanHolding)
                {
                    camera.StartTheaterPanTo(snapshot.CameraPosition, 0f);
                }
                if (MathF.Abs(snapshot.CameraZoomFactor - 1f) > 0.001f)
                {
                    camera.StartTheaterScaleTo(snapshot.CameraZoomFactor, 0f);
                }
                if (!string.IsNullOrEmpty(snapshot.CameraFollowActorId))
                {
                    var followActor = _boundHost.ActorPool.GetActor(snapshot.CameraFollowActorId);
                    if (followActor is not null)
                    {
                        // A negative saved remaining time is passed as -1f, and a follow actor
                        // missing from the restored pool is skipped.
                        float remainingSec = snapshot.CameraFollowRemainingSec >= 0d ? (float)snapshot.CameraFollowRemainingSec : -1f;
                        camera.StartTheaterFollowActor(followActor, remainingSec, 300f);
                    }
                }
            }

            // The executor restores its own wait, hero, mouse and music fields from the snapshot
            // before the clock and cursor are put back.
            _executor?.RestoreAfterBattle(snapshot);
            ActiveDocument = snapshot.Document;
            _activeOptions = snapshot.Options;
            ElapsedMs = snapshot.ElapsedMs;
            _nextEventIndex = snapshot.NextEventIndex;
            DispatchedEventCount = snapshot.DispatchedEventCount;
            TotalDurationMs = snapshot.TotalDurationMs;
            PlaybackSpeed = snapshot.PlaybackSpeed;
            CanSkip = snapshot.CanSkip;
            IsWaitingDialogClose = false;
            IsPaused = false;
            _awaitingBattleSuspend = false;
            // This flag is not in the snapshot, so it is recomputed from the already-dispatched
            // prefix: with a cursor of 10 and ScriptEnd at index 9 it becomes true.
            _hasDispatchedScriptEnd = _sortedEvents.Take(_nextEventIndex).Any(e => e.Kind == MovieScriptCommandKind.ScriptEnd);
            // IsPlaying is set last, so StepFrame resumes on the next frame only after every piece
            // of state has been restored.
            IsPlaying = true;
            SyncTheaterExternalStepping(true);
            GameLog.I($"[MovieScriptPlayer·_MovieState] 战后恢复成功 battleId={snapshot.BattleId} elapsed={ElapsedMs:F1}ms nextIdx={_nextEventIndex}/{_sortedEvents.Count} actors={snapshot.Actors.Count}");
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E("[MovieScriptPlayer·_MovieState] 战后恢复异常，安全退场清零: " + ex.Message);
            CompleteAndClearAfterFailedResume("resume_error");
            return false;
        }
    }

    /// <summary>
    /// Discards the snapshot and bumps the generation so pending prewarm and hook callbacks go
    /// stale. The host is told to drop its suspension instead of exiting isolation. Task sources
    /// are detached before cleanup and completed in finally, so awaiting callers always get the
    /// reason even if cleanup throws.
    /// </summary>
    private void AbortSuspendedBattleState(string reason)
    {
        if (_battleSuspendedState is null) return;

        _battleSuspendedState = null;
        ActiveWarHandoffBattleId = "";
        ClearPendingBlockingHookState();
        _playbackGeneration++;
        var playTcs = _playTcs;
        var handoffTcs = _battleHandoffTcs;
        _playTcs = null;
        _battleHandoffTcs = null;
        _activePlayTask = null;
        _battleHandoffTriggered = false;
        _awaitingBattleSuspend = false;
        SyncTheaterExternalStepping(false);
        try
        {
            CleanupMediaAndVisualsForExit(default);
            _boundHost?.DiscardBattleSuspension(reason);
        }
        catch (Exception ex)
        {
            GameLog.W("[MovieScriptPlayer·_MovieState] 清理挂起态异常: " + ex.Message);
        }
        finally
        {
            IsPlaying = false;
            IsPaused = false;
            IsWaitingDialogClose = false;
            _sortedEvents.Clear();
            _nextEventIndex = 0;
            _externalDialogBlocking = null;
            // The handoff task completes before the play task, and both complete before
            // PlaybackFinished is raised.
            handoffTcs?.TrySetResult(reason);
            playTcs?.TrySetResult(reason);
            PlaybackFinished?.Invoke(reason);
        }
    }

    /// <summary>
    /// Runs after the snapshot was already detached by ResumeFromBattle; it exits host isolation
    /// only when the host reports dirty isolation state, then completes tasks and raises
    /// PlaybackFinished in finally.
    /// </summary>
    private void CompleteAndClearAfterFailedResume(string reason)
    {
        ActiveWarHandoffBattleId = "";
        ClearPendingBlockingHookState();
        _playbackGeneration++;
        var playTcs = _playTcs;
        var handoffTcs = _battleHandoffTcs;
        _playTcs = null;
        _battleHandoffTcs = null;
        _activePlayTask = null;
        _battleHandoffTriggered = false;
        _awaitingBattleSuspend = false;
        SyncTheaterExternalStepping(false);
        try
        {
            // Uses the host's current world snapshot when a host exists, otherwise a default
            // value.
            CleanupMediaAndVisualsForExit(_boundHost?.CurrentSnapshot ?? default);
            if (_boundHost is not null && GodotObject.IsInstanceValid(_boundHost) && _boundHost.HasDirtyIsolationState)
            {
                _boundHost.ExitIsolation(reason);
            }
        }
        catch (Exception ex)
        {
            GameLog.W("[MovieScriptPlayer·_MovieState] 恢复失败清理异常: " + ex.Message);
        }
        finally
        {
            IsPlaying = false;
            IsPaused = false;
            IsWaitingDialogClose = false;
            _sortedEvents.Clear();
            _nextEventIndex = 0;
            _externalDialogBlocking = null;
            handoffTcs?.TrySetResult(reason);
            playTcs?.TrySetResult(reason);
            PlaybackFinished?.Invoke(reason);
        }
    }

    // =====================================================================
    // 启动播放
    // =====================================================================

    /// <summary>从文件读取剧本（JSON 或 DSL）并开始播放。</summary>
    public bool StartPlayback(string filePath, MovieTheaterOptions? options = null, Func<bool>? isDialogBlocking = null)
    {
        // Unlike a blank JSON or DSL string, a missing or blank path reports load_failed through
        // PlaybackFinished; an exception from ReadAllText is not caught here.
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
        {
            GameLog.W("[MovieScriptPlayer] 剧本文件不存在: " + filePath);
            PlaybackFinished?.Invoke("load_failed");
            return false;
        }
        var text = System.IO.File.ReadAllText(filePath);
        return StartPlaybackText(text, options, isDialogBlocking);
    }

    /// <summary>解析 JSON 剧本并开始播放。</summary>
    public bool StartPlaybackJson(string json, MovieTheaterOptions? options = null, Func<bool>? isDialogBlocking = null)
    {
        // Blank input returns false without raising PlaybackFinished.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var doc = MovieScriptDocument.FromJson(json);
            // The returned task is discarded; callers observe the end through PlaybackFinished or
            // WaitUntilIdleAsync. An exception thrown while starting is also caught below and
            // reported as parse_failed.
            _ = PlayDocumentAsync(doc, options, isDialogBlocking);
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E("[MovieScriptPlayer] JSON 剧本解析失败: " + ex.Message);
            PlaybackFinished?.Invoke("parse_failed");
            return false;
        }
    }

    /// <summary>解析 DSL 剧本并开始播放。</summary>
    public bool StartPlaybackDsl(string dslText, MovieTheaterOptions? options = null, Func<bool>? isDialogBlocking = null)
    {
        if (string.IsNullOrWhiteSpace(dslText)) return false;
        try
        {
            // Parse errors are joined with "; " into one log line and reported as parse_failed.
            var result = MovieScriptDslParser.Parse(dslText, null);
            if (!result.Ok || result.Document is null)
            {
                GameLog.E("[MovieScriptPlayer] DSL 剧本解析失败: " + string.Join("; ", result.Errors));
                PlaybackFinished?.Invoke("parse_failed");
                return false;
            }
            _ = PlayDocumentAsync(result.Document, options, isDialogBlocking);
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E("[MovieScriptPlayer] DSL 剧本解析失败: " + ex.Message);
            PlaybackFinished?.Invoke("parse_failed");
            return false;
        }
    }

    private bool StartPlaybackText(string text, MovieTheaterOptions? options, Func<bool>? isDialogBlocking)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Format is chosen by the first non-whitespace character: text starting with '{' is parsed
        // as JSON, anything else as DSL.
        if (text.TrimStart().StartsWith('{'))
        {
            return StartPlaybackJson(text, options, isDialogBlocking);
        }
        return StartPlaybackDsl(text, options, isDialogBlocking);
    }

    /// <summary>播放剧本实例；返回的任务在播放结束时完成（结果为结束原因）。</summary>
    public Task<string> PlayDocumentAsync(MovieScriptDocument doc, MovieTheaterOptions? options = null, Func<bool>? isDialogBlocking = null)
    {
        // Only the play task is exposed; the handoff task, if any, is dropped.
        return StartDocumentCore(doc, options, isDialogBlocking).Play;
    }

    /// <summary>
    /// 播放剧本实例；若选项带战斗交接点，返回的任务在到达交接点时完成，否则在播放结束时完成。
    /// </summary>
    public Task<string> PlayDocumentWithBattleHandoffAsync(MovieScriptDocument doc, MovieTheaterOptions options, Func<bool>? isDialogBlocking = null)
    {
        // The handoff task is returned only when BattleHandoffAtMs is positive; it completes with
        // "completed" at the handoff point, or with the end reason if playback ends first.
        var (playTask, handoffTask) = StartDocumentCore(doc, options, isDialogBlocking);
        if (options != null && options.BattleHandoffAtMs > 0 && handoffTask != null)
        {
            return handoffTask;
        }
        return playTask;
    }

    /// <summary>等待当前播放（含战间挂起）结束。</summary>
    public Task WaitUntilIdleAsync()
    {
        // During battle suspension IsPlaying is false, but the task from the original start is
        // still pending, so waiting continues until resume and end, or an abort.
        if (!IsPlaying && !HasSuspendedBattleState)
        {
            return Task.CompletedTask;
        }
        return _activePlayTask ?? Task.CompletedTask;
    }

    /// <summary>
    /// Any earlier suspension is aborted and any running playback finished, both with reason
    /// "preempted", so earlier awaiting callers are completed before the new task sources replace
    /// theirs.
    /// </summary>
    private (Task<string> Play, Task<string>? BattleHandoff) StartDocumentCore(MovieScriptDocument doc, MovieTheaterOptions? options, Func<bool>? isDialogBlocking)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));

        if (HasSuspendedBattleState)
        {
            AbortSuspendedBattleState("preempted");
        }
        if (IsPlaying)
        {
            FinishPlayback("preempted", skipHostExit: false);
        }

        // The host and executor are resolved before the generation bump, and the bump invalidates
        // prewarm and hook callbacks belonging to the previous playback.
        EnsureDependenciesResolved();
        EnsureOverlayAndExecutor();
        _playbackGeneration++;
        ActiveDocument = doc;
        _externalDialogBlocking = isDialogBlocking;
        // Explicit options also set CanSkip; without options, they are derived from the document
        // using the current CanSkip value.
        if (options != null)
        {
            _activeOptions = options;
            CanSkip = options.CanSkip;
        }
        else
        {
            _activeOptions = MovieTheaterOptions.FromDocument(doc, null, null, CanSkip, true, null, null, null, null, 0);
        }

        _sortedEvents.Clear();
        if (doc.Events != null && doc.Events.Count > 0)
        {
            // Null events are dropped; ties on AtMs fall back to SourceFrame and then Order. For
            // example, two events at 500 ms from frames 3 and 2 run frame 2 first.
            _sortedEvents.AddRange(doc.Events
                .Where(e => e != null)
                .OrderBy(e => e.AtMs)
                .ThenBy(e => e.SourceFrame)
                .ThenBy(e => e.Order));
        }
        _nextEventIndex = 0;
        ElapsedMs = 0d;
        DispatchedEventCount = 0;
        // Example: a document total of 3000 with the last event at 4500 gives 4500. An empty
        // document with total 0 gives 0, which lets EnterStageAndDispatchZeroMs finish at once.
        int lastEventAtMs = _sortedEvents.Count > 0 ? _sortedEvents[_sortedEvents.Count - 1].AtMs : 0;
        TotalDurationMs = Math.Max(doc.TotalDurationMs, lastEventAtMs);
        IsPaused = false;
        _hasDispatchedScriptEnd = false;
        ActiveWarHandoffBattleId = "";
        BlockingHookTriggerCount = 0;
        ClearPendingBlockingHookState();
        IsPlaying = true;
        _executor?.ResetSessionCounters();
        _executor?.SetActiveOptions(_activeOptions);

        // Continuations run asynchronously, so code awaiting the result does not run inline inside
        // FinishPlayback or StepFrame while their state is only half reset.
        var playTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A handoff source exists only when the options set a positive handoff time.
        var handoffTcs = _activeOptions.BattleHandoffAtMs > 0
            ? new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        _playTcs = playTcs;
        _activePlayTask = playTcs.Task;
        _battleHandoffTcs = handoffTcs;
        _battleHandoffTriggered = false;
        _awaitingBattleSuspend = false;

        // While a dialogue blocks, the timeline does not start and ESC is not taken over;
        // StepFrame polls each frame and calls BeginStageEntryOrPrewarm once the dialogue clears.
        if (_activeOptions.WaitDialogClose && IsDialogCurrentlyBlocking())
        {
            IsWaitingDialogClose = true;
            _overlay!.SetSkipButtonVisible(false);
        }
        else
        {
            IsWaitingDialogClose = false;
            BeginStageEntryOrPrewarm();
        }

        return (playTcs.Task, handoffTcs?.Task);
    }

    // =====================================================================
    // 角色组件预拉取
    // =====================================================================

    /// <summary>
    /// 根据剧本事件与队伍快照收集需要预拉取的角色组件（模型 + 部件选择 + 方向）。
    /// </summary>
    internal static List<MovieComponentPrewarmTarget> CollectComponentPrewarmTargets(MovieScriptDocument? doc, MovieTheaterOptions? options)
    {
        // Returns an empty list when there is neither a document nor any party snapshot. Otherwise
        // party members and actor events are scanned in playback order, replaying appearance
        // changes to collect every look each actor takes.
        var targets = new List<MovieComponentPrewarmTarget>();
        if (doc is null && (options?.PartySnapshots == null || options.PartySnapshots.Count == 0))
        {
            return targets;
        }

        // Keyed by model plus sorted selection pairs; each value collects the directions needed
        // and whether fly actions are wanted.
        var merged = new Dictionary<string, (string Model, Dictionary<string, string> Selection, HashSet<int> Directions, bool IncludeFly)>(StringComparer.Ordinal);
        var partyBySlot = new Dictionary<int, MoviePartyMemberSnapshot>();

        if (options?.PartySnapshots != null)
        {
            foreach (var member in options.PartySnapshots)
            {
                if (member == null) continue;
                // A later member with the same slot index replaces the earlier one in the slot
                // lookup.
                partyBySlot[member.SlotIndex] = member;
                var model = MovieActorNode.ResolveHeroModelName(member.ShapeId, member.ModelKey, member.ActorViewKey, null);
                if (string.IsNullOrEmpty(model)) continue;
                var selection = MovieActorNode.BuildComponentSelectionDictionary(member.WardrobeJson, model, Array.Empty<int>(), null, member.RideShape, false, null, null, null);
                // A one-element zero array means only direction 0 is prewarmed for plain party
                // members.
                MergeTarget(model, selection, new int[1], false);
            }
        }

        var actors = new Dictionary<string, PrewarmActorState>(StringComparer.Ordinal);
        if (doc?.Events != null)
        {
            foreach (var ev in doc.Events
                .Where(e => e != null)
                .OrderBy(e => e.AtMs)
                .ThenBy(e => e.SourceFrame)
                .ThenBy(e => e.Order))
            {
                // A character event is recognized either by its kind or by a command text of CHAR
                // in any letter case.
                bool isChar = ev.Kind == MovieScriptCommandKind.Char
                    || string.Equals(ev.Command?.Trim(), "CHAR", StringComparison.OrdinalIgnoreCase);
                bool isActorCommand = isChar
                    || ev.Kind is MovieScriptCommandKind.Npc or MovieScriptCommandKind.Hero or MovieScriptCommandKind.Monster;
                if (!isActorCommand) continue;

                var oper = MovieScriptConstants.ResolveDefaultOper(ev.Kind, ev.Oper);
                bool isHero = !isChar && ev.Kind == MovieScriptCommandKind.Hero;
                // Hero and character actors take their defaults from the party snapshot in the
                // slot given by Index; other kinds start from zero shape and an empty wardrobe.
                bool usesParty = isHero | isChar;
                // Falls back to Script_Hero for heroes and npc_0 for everything else when no ID
                // argument is present.
                var actorId = ReadArg(ev, "ID", "Id", "ActorId") ?? (isHero ? "Script_Hero" : "npc_0");

                if (oper is "CREATE" or "QUICK_CREATE")
                {
                    int index = ReadIntArg(ev, 0, "Index");
                    // QUICK_CREATE, or a character with an Index argument, is keyed as
                    // player_{index}; for example, Index 2 gives player_2. Otherwise the actor id
                    // is the key.
                    var key = oper == "QUICK_CREATE" || (isChar && ReadArg(ev, "Index") != null)
                        ? $"player_{index}"
                        : actorId;
                    partyBySlot.TryGetValue(index, out var party);
                    // Explicit event arguments override party values; when usesParty is set and
                    // the slot is empty, shape defaults to 1 and wardrobe to "{}".
                    var state = new PrewarmActorState
                    {
                        WardrobeJson = usesParty ? party?.WardrobeJson ?? "{}" : "{}",
                        ShapeId = ReadIntArg(ev, usesParty ? party?.ShapeId ?? 1 : 0, "Shape", "ShapeId", "Model"),
                        ModelKey = ReadArg(ev, "Model", "ModelKey") ?? (usesParty ? party?.ModelKey : null),
                        RideShape = ReadIntArg(ev, usesParty ? party?.RideShape ?? 0 : 0, "RideShape"),
                        RideDesc = ReadArg(ev, "RideDesc"),
                        Avatar = ReadArg(ev, "Avatar"),
                        Avt5 = ReadArg(ev, "Avt5"),
                        ColorStr = ReadArg(ev, "ColorStr"),
                        NSColor = ReadArg(ev, "NSColor"),
                        XuanKa = ReadArg(ev, "XuanKa"),
                        IsPlayerOrChar = usesParty,
                        DirectionVersion = usesParty ? 1 : ReadIntArg(ev, 1, "DirectionVersion"),
                    };
                    int direction = ReadIntArg(ev, 0, "Direction", "Dir");
                    // The raw direction goes through ResolveWasDirection8 with the actor's party
                    // flag and direction version before it is stored.
                    state.Directions.Add(MovieScriptConstants.ResolveWasDirection8(direction, usesParty, state.DirectionVersion));
                    // A second create with the same key replaces the earlier state, but targets
                    // already merged for it remain.
                    actors[key] = state;
                    TrackActor(state);
                    continue;
                }

                if (oper == "LINEUP")
                {
                    // LINEUP prewarms every party member facing directions 0, 2, 4 and 6,
                    // independent of tracked actor state.
                    foreach (var pair in partyBySlot)
                    {
                        var model = MovieActorNode.ResolveHeroModelName(pair.Value.ShapeId, pair.Value.ModelKey, pair.Value.ActorViewKey, null);
                        if (string.IsNullOrEmpty(model)) continue;
                        var selection = MovieActorNode.BuildComponentSelectionDictionary(pair.Value.WardrobeJson, model, Array.Empty<int>(), null, pair.Value.RideShape, false, null, null, null);
                        MergeTarget(model, selection, new[] { 0, 2, 4, 6 }, false);
                    }
                    continue;
                }

                // Later events look the actor up by id; heroes also fall back to Script_Hero and
                // then player_0, and events for an untracked actor are skipped.
                if (!actors.TryGetValue(actorId, out var actor)
                    && !(isHero && (actors.TryGetValue("Script_Hero", out actor) || actors.TryGetValue("player_0", out actor))))
                {
                    continue;
                }

                if (oper == "MOVE")
                {
                    // A move adds a direction only when EndDirection is given and non-negative.
                    int endDirection = ReadIntArg(ev, -1, "EndDirection");
                    if (endDirection >= 0)
                    {
                        actor.Directions.Add(MovieScriptConstants.ResolveWasDirection8(endDirection, actor.IsPlayerOrChar, actor.DirectionVersion));
                        TrackActor(actor);
                    }
                }
                else if (oper is "DIR" or "TURN" or "CHANGE_DIRECTION")
                {
                    int direction = ReadIntArg(ev, 0, "Direction", "Dir");
                    actor.Directions.Add(MovieScriptConstants.ResolveWasDirection8(direction, actor.IsPlayerOrChar, actor.DirectionVersion));
                    TrackActor(actor);
                }
                else if (oper == "FLY_ON")
                {
                    actor.IncludeFly = true;
                    TrackActor(actor);
                }
                else if (oper == "CHANGE")
                {
                    int shape = ReadIntArg(ev, -1, "Shape", "ShapeId");
                    var model = ReadArg(ev, "Model", "ModelKey");
                    // A CHANGE with shape 0 and no model on a party or character actor reverts to
                    // the slot-0 party member's shape and model; otherwise only positive shapes
                    // and non-empty models are applied.
                    if (shape == 0 && string.IsNullOrEmpty(model) && actor.IsPlayerOrChar && partyBySlot.TryGetValue(0, out var leader))
                    {
                        actor.ShapeId = leader.ShapeId;
                        actor.ModelKey = leader.ModelKey;
                    }
                    else
                    {
                        if (shape > 0) actor.ShapeId = shape;
                        if (!string.IsNullOrEmpty(model)) actor.ModelKey = model;
                    }
                    if (ev.Args != null && ev.Args.ContainsKey("RideShape"))
                    {
                        // A RideShape of zero or below marks an explicit dismount, which
                        // TrackActor passes into the component selection.
                        int rideShape = ReadIntArg(ev, 0, "RideShape");
                        actor.RideShape = rideShape;
                        actor.ExplicitDismount = rideShape <= 0;
                    }
                    if (ev.Args != null && ev.Args.ContainsKey("Avatar")) actor.Avatar = ReadArg(ev, "Avatar");
                    if (ev.Args != null && ev.Args.ContainsKey("Avt5")) actor.Avt5 = ReadArg(ev, "Avt5");
                    if (ev.Args != null && ev.Args.ContainsKey("ColorStr")) actor.ColorStr = ReadArg(ev, "ColorStr");
                    if (ev.Args != null && ev.Args.ContainsKey("NSColor")) actor.NSColor = ReadArg(ev, "NSColor");
                    if (ev.Args != null && ev.Args.ContainsKey("XuanKa")) actor.XuanKa = ReadArg(ev, "XuanKa");
                    int changeDirection = ReadIntArg(ev, -1, "Direction", "Dir");
                    if (changeDirection >= 0)
                    {
                        actor.Directions.Add(MovieScriptConstants.ResolveWasDirection8(changeDirection, actor.IsPlayerOrChar, actor.DirectionVersion));
                    }
                    TrackActor(actor);
                }
            }
        }

        // Directions are emitted in ascending order, one target per distinct model and selection.
        foreach (var entry in merged.Values)
        {
            targets.Add(new MovieComponentPrewarmTarget(entry.Model, entry.Selection, entry.Directions.OrderBy(x => x).ToArray(), entry.IncludeFly));
        }
        return targets;

        // 合并同模型同部件的预拉取目标（方向取并集，飞行态只升不降）
        void MergeTarget(string? model, Dictionary<string, string> selection, IEnumerable<int> dirs, bool fly)
        {
            // Targets whose serialized selection does not require assembly are dropped; an empty
            // selection is serialized as "{}".
            if (string.IsNullOrEmpty(model)) return;
            var selectionJson = selection.Count == 0 ? "{}" : JsonSerializer.Serialize(selection);
            if (!OfficialWardrobeAnimation.RequiresAssembly(selectionJson, model)) return;

            // Example: model m with a=1 and b=2 gives key m|a=1&b=2 in either insertion order, so
            // equal selections merge.
            var key = model + "|" + string.Join("&", selection
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            if (!merged.TryGetValue(key, out var entry))
            {
                entry = (model, new Dictionary<string, string>(selection, StringComparer.Ordinal), new HashSet<int>(), fly);
                merged[key] = entry;
            }
            foreach (int dir in dirs)
            {
                // Directions are normalized into 0 to 7: -1 becomes 7 and 9 becomes 1.
                entry.Directions.Add((dir % 8 + 8) % 8);
            }
            // The tuple read from the dictionary is a copy; its HashSet is shared by reference so
            // added directions persist, but the fly flag must be written back. It is only ever
            // raised, never lowered.
            if (fly)
            {
                merged[key] = (entry.Model, entry.Selection, entry.Directions, true);
            }
        }

        // 把演员当前外观折算为组件选择并并入目标
        void TrackActor(PrewarmActorState actor)
        {
            // Actors with a non-blank XuanKa other than "0" are not tracked.
            if (!string.IsNullOrWhiteSpace(actor.XuanKa) && !string.Equals(actor.XuanKa.Trim(), "0", StringComparison.Ordinal)) return;
            var model = MovieActorNode.ResolveHeroModelName(actor.ShapeId, actor.ModelKey, null, null);
            if (string.IsNullOrEmpty(model)) return;

            // An explicit positive RideShape wins; otherwise a positive integer RideDesc is mapped
            // through ResolveOfficialRideShape with the actor's shape; otherwise 0.
            int rideShape = actor.RideShape > 0
                ? actor.RideShape
                : int.TryParse(actor.RideDesc?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rideDesc) && rideDesc > 0
                    ? MovieScriptConstants.ResolveOfficialRideShape(actor.ShapeId, rideDesc)
                    : 0;
            int[] avatarSlots = MovieActorNode.ParseAvatarSlots(actor.Avatar);
            var avatarSlot5 = actor.Avt5 ?? MovieActorNode.ExtractAvatarSlot5(actor.Avatar);
            var selection = MovieActorNode.BuildComponentSelectionDictionary(actor.WardrobeJson, model, avatarSlots, avatarSlot5, rideShape, actor.ExplicitDismount, actor.ColorStr, actor.NSColor, null);
            // An actor with no recorded directions is prewarmed for direction 0 only.
            IEnumerable<int> dirs = actor.Directions.Count <= 0 ? new int[1] : actor.Directions;
            MergeTarget(model, selection, dirs, actor.IncludeFly);
        }

        // Returns the first listed key whose value is non-blank, trimmed; null when none matches
        // or the event has no arguments.
        static string? ReadArg(MovieScriptEvent ev, params string[] keys)
        {
            if (ev.Args == null) return null;
            foreach (var key in keys)
            {
                if (ev.Args.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        // Parses with the invariant culture after ReadArg trims: " 3 " gives 3, while a missing or
        // non-numeric value such as "x" gives def.
        static int ReadIntArg(MovieScriptEvent ev, int def, params string[] keys)
        {
            return int.TryParse(ReadArg(ev, keys), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : def;
        }
    }

    /// <summary>预拉取目标是否已全部在内存缓存中就绪（动作表、描述符、源贴图）。</summary>
    private static bool IsComponentPrewarmReadyInMemory(IReadOnlyList<MovieComponentPrewarmTarget> targets)
    {
        // Checks the caches only and loads nothing, returning false at the first miss. Actions
        // absent from a model's list are skipped rather than counted as misses, and a direction an
        // action lacks falls back to its first direction.
        foreach (var target in targets)
        {
            if (!OfficialComponentRuntime.TryGetCachedActions(target.Model, target.Selection, "map", true, true, out var actions))
            {
                return false;
            }
            string[] actionIds = target.IncludeFly
                ? new[] { "stand", "walk", "fly_stand", "fly_walk" }
                : new[] { "stand", "walk" };
            foreach (var actId in actionIds)
            {
                var choice = actions.FirstOrDefault(a => a.Id == actId && a.Directions.Length != 0);
                if (choice == null) continue;
                foreach (int dir in target.Directions)
                {
                    int resolvedDir = choice.Directions.Contains(dir) ? dir : choice.Directions[0];
                    if (!OfficialComponentRuntime.TryGetCachedDescriptor(target.Model, target.Selection, "map", actId, resolvedDir, true, true, true, out var descriptor))
                    {
                        return false;
                    }
                    // A cached descriptor counts as ready only if it is a JSON object with Sources
                    // and every source Id is already prepared.
                    if (descriptor.ValueKind != JsonValueKind.Object || !descriptor.TryGetProperty("Sources", out var sources))
                    {
                        return false;
                    }
                    foreach (var source in sources.EnumerateArray())
                    {
                        var sha = source.TryGetProperty("Id", out var idElement) ? idElement.GetString() : null;
                        if (string.IsNullOrEmpty(sha) || !OfficialComponentRuntime.Sources.TryGetPrepared(sha, out WasReader.SpriteClip _))
                        {
                            return false;
                        }
                    }
                }
            }
        }
        return true;
    }

    private void BeginStageEntryOrPrewarm()
    {
        // Prewarming happens only when the network is open, there are targets, and at least one is
        // not already cached; otherwise the stage is entered in the same call.
        var network = NetworkAutoload.Instance;
        if (network is not null && network.IsOpen)
        {
            var targets = CollectComponentPrewarmTargets(ActiveDocument, _activeOptions);
            if (targets.Count > 0 && !IsComponentPrewarmReadyInMemory(targets))
            {
                // The current generation is passed along so a completion arriving after a newer
                // start or a teardown is ignored.
                StartPrewarmAndEnterStage(targets, _playbackGeneration);
                return;
            }
        }
        IsPrewarmingComponents = false;
        EnterStageAndDispatchZeroMs();
    }

    /// <summary>
    /// Cancels any earlier prewarm, then shares one token with a 6000 ms timeout across all
    /// targets. A failure in one target is swallowed, and timeout or cancellation still leads to
    /// stage entry unless the playback has ended.
    /// </summary>
    private async void StartPrewarmAndEnterStage(List<MovieComponentPrewarmTarget> targets, int gen)
    {
        _prewarmCts?.Cancel();
        _prewarmCts?.Dispose();
        var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(6000d));
        _prewarmCts = cts;
        IsPrewarmingComponents = true;
        try
        {
            await Task.WhenAll(targets.Select(async target =>
            {
                try
                {
                    var actions = await OfficialComponentRuntime.ActionsAsync(target.Model, target.Selection, "map", true, true, false, cts.Token);
                    // Each target fetches its action list, then requests stand and walk, adds
                    // fly_stand and fly_walk when flagged or when the model offers fly_stand,
                    // describes the deduplicated requests in one bundle, and prepares the distinct
                    // source ids.
                    if (actions == null || actions.Length == 0 || cts.IsCancellationRequested) return;

                    var actionIds = new List<string>(4) { "stand", "walk" };
                    if (target.IncludeFly || actions.Any(a => a.Id == "fly_stand" && a.Directions.Length != 0))
                    {
                        actionIds.Add("fly_stand");
                        actionIds.Add("fly_walk");
                    }

                    var requests = new List<(string, int, bool)>();
                    foreach (var actId in actionIds)
                    {
                        var choice = actions.FirstOrDefault(a => a.Id == actId && a.Directions.Length != 0);
                        if (choice == null) continue;
                        foreach (int dir in target.Directions)
                        {
                            // A wanted direction that the action does not offer falls back to the
                            // action's first direction, mirroring the in-memory check.
                            int resolvedDir = choice.Directions.Contains(dir) ? dir : choice.Directions[0];
                            var request = (actId, resolvedDir, true);
                            if (!requests.Contains(request))
                            {
                                requests.Add(request);
                            }
                        }
                    }
                    if (requests.Count == 0) return;

                    var bundle = await OfficialComponentRuntime.DescribeBundleAsync(target.Model, target.Selection, "map", requests, true, true, false, cts.Token);
                    string[] shas = bundle.Values
                        .SelectMany(d => d.GetProperty("Sources").EnumerateArray().Select(s => s.GetProperty("Id").GetString()))
                        .Where(sha => !string.IsNullOrEmpty(sha))
                        .Cast<string>()
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    if (shas.Length != 0)
                    {
                        await OfficialComponentRuntime.PrepareSourcesByShaAsync(shas, false, cts.Token);
                    }
                }
                catch
                {
                    // 单个目标预拉取失败不阻断进场
                }
            }));
        }
        catch
        {
            // 超时/取消：照常进场
        }
        finally
        {
            // Only the token source this call still owns is disposed; FinishPlayback may already
            // have cancelled, disposed and nulled it, in which case the reference differs.
            if (ReferenceEquals(_prewarmCts, cts))
            {
                _prewarmCts = null;
                cts.Dispose();
            }
        }

        // The stage is entered only if the node is still valid, playback continues, no teardown is
        // running and no newer start replaced this generation.
        if (!GodotObject.IsInstanceValid(this) || !IsPlaying || _finishing || gen != _playbackGeneration) return;
        IsPrewarmingComponents = false;
        EnterStageAndDispatchZeroMs();
    }

    // =====================================================================
    // 帧推进 / 输入
    // =====================================================================

    public override void _Process(double delta)
    {
        // Real frame time is passed; StepFrame applies the speed factor itself.
        StepFrame(delta, true);
    }

    /// <summary>处理 ESC：播放中（非等对话框）时吞掉按键，可跳过时执行跳过。</summary>
    public bool TryHandleEscapeKey()
    {
        // ESC is left alone while not playing or while waiting for a dialogue; otherwise it is
        // always consumed, and it skips only when CanSkip is true.
        if (!IsPlaying || IsWaitingDialogClose) return false;
        if (CanSkip)
        {
            Skip();
        }
        return true;
    }

    /// <summary>
    /// 用户点击/空格推进：先推进对白；对白全部结束时可把时间轴快进到下一个可跳等待事件。
    /// </summary>
    public bool TryAdvanceUserInteraction()
    {
        // Input is refused while paused, waiting for a dialogue, a hook, a battle suspension or
        // missing an executor.
        if (!IsPlaying || IsPaused || IsWaitingDialogClose || _waitingBlockingHook || _awaitingBattleSuspend || _executor == null)
        {
            return false;
        }

        bool handoffPending = !_battleHandoffTriggered && _activeOptions.BattleHandoffAtMs > 0;
        double handoffAtMs = _activeOptions.BattleHandoffAtMs;
        // Only acts while the overlay shows active words with its mask visible. A result of 1 just
        // consumes the input; a result of 2 may also move the clock; any other result returns
        // false.
        if (_overlay is not null && GodotObject.IsInstanceValid(_overlay) && _overlay.ActiveWordCount > 0 && _overlay.IsMaskVisible)
        {
            int result = _overlay.TryAdvanceActiveWordsByUser();
            if (result == 1) return true;
            if (result == 2)
            {
                if (!_executor.IsWaitingArrival && _nextEventIndex < _sortedEvents.Count)
                {
                    var next = _sortedEvents[_nextEventIndex];
                    // Only ScriptEnd, Wait and KeyWait events in the future can be jumped to, and
                    // only when no arrival wait is active.
                    bool skippable = next.Kind is MovieScriptCommandKind.ScriptEnd or MovieScriptCommandKind.Wait or MovieScriptCommandKind.KeyWait;
                    if (skippable && next.AtMs > ElapsedMs)
                    {
                        // The jump never crosses a pending handoff. Example: elapsed 1000, handoff
                        // 2000, next event 2500 sets elapsed to 2000 with nothing dispatched, and
                        // the next StepFrame triggers the handoff.
                        if (handoffPending && next.AtMs >= handoffAtMs)
                        {
                            if (handoffAtMs > ElapsedMs)
                            {
                                ElapsedMs = handoffAtMs;
                            }
                        }
                        else
                        {
                            // The clock jumps to the event time and dispatches; if that ran
                            // ScriptEnd with nothing left and no arrival wait, playback finishes
                            // immediately instead of on the next frame.
                            ElapsedMs = next.AtMs;
                            DispatchEligibleEvents();
                            if (!handoffPending && IsPlaying && _hasDispatchedScriptEnd && _nextEventIndex >= _sortedEvents.Count && !_executor.IsWaitingArrival)
                            {
                                FinishPlayback("completed", skipHostExit: false);
                            }
                        }
                    }
                }
                return true;
            }
        }
        return false;
    }

    public override void _Input(InputEvent input)
    {
        // ESC is handled before the playing check because TryHandleEscapeKey checks that itself;
        // it returns either way, so ESC never advances dialogue.
        if (input is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            if (TryHandleEscapeKey() && IsInsideTree())
            {
                GetViewport()?.SetInputAsHandled();
            }
            return;
        }

        if (!IsPlaying || IsWaitingDialogClose) return;

        bool advance = false;
        if (input is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Space })
        {
            advance = true;
        }
        else if (_activeOptions.EffectiveBlockWorldInput
            && input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mouse)
        {
            if (_overlay is not null && GodotObject.IsInstanceValid(_overlay) && _overlay.IsScreenPointOnControlButton(mouse.Position))
            {
                return;
            }
            advance = true;
        }

        if (advance && TryAdvanceUserInteraction() && IsInsideTree())
        {
            GetViewport()?.SetInputAsHandled();
        }
    }

    /// <summary>测试用：手动推进一帧。</summary>
    public void StepClockForTest(double deltaSec)
    {
        // Steps with the given seconds through the same path as _Process, including speed scaling.
        StepFrame(deltaSec, false);
    }

    /// <summary>
    /// Each frame runs in order: gate checks, dialogue wait, external stepping resync, pause check,
    /// stepping every subsystem with the scaled delta, blocking checks, handoff clamp, clock
    /// advance, dispatch and completion check.
    /// </summary>
    private void StepFrame(double deltaSec, bool fromProcessCallback)
    {
        if (!IsPlaying || _finishing) return;
        if (IsPrewarmingComponents) return;

        if (IsWaitingDialogClose)
        {
            // While still blocked the frame ends; once clear, stage entry happens within this
            // frame, and the frame returns if prewarming started or entry already ended playback.
            if (_activeOptions.WaitDialogClose && IsDialogCurrentlyBlocking()) return;
            IsWaitingDialogClose = false;
            BeginStageEntryOrPrewarm();
            if (!IsPlaying || _finishing || IsPrewarmingComponents) return;
        }

        SyncTheaterExternalStepping(true);
        // A paused frame still resyncs external stepping; a zero or negative delta advances
        // nothing.
        if (IsPaused || _awaitingBattleSuspend || deltaSec <= 0d) return;

        // Example: a 0.016 s frame at speed 2 gives 0.032 s for subsystems and adds 32 ms to the
        // timeline.
        double scaledDelta = deltaSec * PlaybackSpeed;
        if (_boundHost is not null && GodotObject.IsInstanceValid(_boundHost))
        {
            foreach (var actor in _boundHost.ActorPool.Actors)
            {
                if (actor is not null && GodotObject.IsInstanceValid(actor))
                {
                    // The flag is set again per actor before stepping, so actors added since the
                    // last sync are driven too.
                    actor.ExternalStepOnly = true;
                    actor.StepSimulation(scaledDelta);
                }
            }
        }
        var camera = _cameraGetter?.Invoke();
        if (camera is not null && GodotObject.IsInstanceValid(camera))
        {
            camera.TheaterCameraExternallyStepped = true;
            camera.StepTheaterCamera(scaledDelta);
        }
        _postFx?.Step(scaledDelta);
        _overlay?.Step(scaledDelta, ElapsedMs);
        _executor?.Step(scaledDelta);

        // Subsystems keep animating, but the clock does not move during a hook or arrival wait, so
        // later events are delayed by the length of the wait.
        if (_waitingBlockingHook || (_executor != null && _executor.IsWaitingArrival)) return;

        bool handoffPending = !_battleHandoffTriggered && _activeOptions.BattleHandoffAtMs > 0;
        // Example: elapsed 1990, step 20 ms, handoff 2000 sets the clock to 2000 and dispatches
        // only events strictly before 2000; an event at exactly 2000 waits until after resume.
        if (handoffPending && ElapsedMs + scaledDelta * 1000d >= _activeOptions.BattleHandoffAtMs)
        {
            ElapsedMs = _activeOptions.BattleHandoffAtMs;
            DispatchEligibleEvents(_activeOptions.BattleHandoffAtMs);
            if (!IsPlaying) return;
            // The handoff fires only if the dispatched events did not start a hook or arrival
            // wait; otherwise this branch is retried on later frames once they clear.
            if (!_waitingBlockingHook && (_executor == null || !_executor.IsWaitingArrival))
            {
                _battleHandoffTriggered = true;
                _awaitingBattleSuspend = true;
                var handoffTcs = _battleHandoffTcs;
                _battleHandoffTcs = null;
                // Setting _awaitingBattleSuspend first freezes later frames until the caller of
                // the handoff task runs PauseForBattle.
                handoffTcs?.TrySetResult("completed");
            }
            return;
        }

        ElapsedMs += scaledDelta * 1000d;
        DispatchEligibleEvents();
        if (!IsPlaying) return;

        bool notBlocked = !_waitingBlockingHook && (_executor == null || !_executor.IsWaitingArrival);
        bool allDispatched = _nextEventIndex >= _sortedEvents.Count;
        // Completion happens either when ScriptEnd was dispatched with nothing pending, or when
        // every event is dispatched, nothing blocks, no words are active and the clock has passed
        // the total; neither applies while a handoff is pending.
        bool scriptEndReached = !handoffPending && _hasDispatchedScriptEnd && allDispatched && notBlocked;
        bool wordsIdle = _overlay == null || _overlay.ActiveWordCount == 0;
        if (scriptEndReached || (!handoffPending && allDispatched && notBlocked && wordsIdle && ElapsedMs >= TotalDurationMs))
        {
            FinishPlayback("completed", skipHostExit: false);
        }
    }

    /// <summary>
    /// A missing host ends playback with skipHostExit because no isolation was entered; isolation
    /// is entered only if the host is not already active.
    /// </summary>
    private void EnterStageAndDispatchZeroMs()
    {
        EnsureDependenciesResolved();
        if (_boundHost is null)
        {
            FinishPlayback("missing_host", skipHostExit: true);
            return;
        }

        try
        {
            if (!_boundHost.IsActive)
            {
                _boundHost.EnterIsolation(_activeOptions);
            }
            SyncTheaterExternalStepping(true);
            _postFx?.BindTheaterHost(_boundHost);
            _postFx?.EnsureInitialized();
            _overlay?.EnsureInitialized();
            _overlay?.AttachMapMaskParent(_boundHost.MapMaskHostLayer);
            _overlay?.SetSkipButtonVisible(CanSkip);
            _executor?.SetActiveDocument(ActiveDocument);
            _executor?.SetActiveOptions(_activeOptions);
            // A ScriptStart is applied directly when the document has none, so the opening setup
            // runs before the time-zero events.
            if (!_sortedEvents.Any(e => e.Kind == MovieScriptCommandKind.ScriptStart))
            {
                _executor?.ApplyScriptStart(null, ActiveDocument);
            }
            DispatchEligibleEvents();
            SyncTheaterExternalStepping(true);

            // A zero-length script ends right at entry; it requires that all events are
            // dispatched, nothing blocks, and either ScriptEnd ran or no words are showing.
            if (IsPlaying
                && _nextEventIndex >= _sortedEvents.Count
                && !_waitingBlockingHook
                && (_executor == null || !_executor.IsWaitingArrival)
                && (_hasDispatchedScriptEnd || _overlay == null || _overlay.ActiveWordCount == 0)
                && TotalDurationMs <= 0d)
            {
                FinishPlayback("completed", skipHostExit: false);
            }
        }
        catch (Exception ex)
        {
            // Any exception during entry ends playback with reason "error", which still exits host
            // isolation.
            GameLog.E("[MovieScriptPlayer] EnterStage 异常，触发安全回滚: " + ex.Message);
            FinishPlayback("error", skipHostExit: false);
        }
    }

    /// <summary>
    /// 派发所有到期事件；给定上界时只派发 AtMs 严格小于上界的事件。
    /// </summary>
    private void DispatchEligibleEvents(double? exclusiveUpperBoundMs = null)
    {
        // With an upper bound, events strictly before it run regardless of the clock; without one,
        // events at or before ElapsedMs run. The cursor moves before Execute, so an event that
        // throws is logged and never retried.
        if (_executor == null) return;

        while (_nextEventIndex < _sortedEvents.Count && IsPlaying)
        {
            if (_waitingBlockingHook || _executor.IsWaitingArrival) break;

            var ev = _sortedEvents[_nextEventIndex];
            if (exclusiveUpperBoundMs.HasValue)
            {
                if (ev.AtMs >= exclusiveUpperBoundMs.Value) return;
            }
            else if (ev.AtMs > ElapsedMs)
            {
                break;
            }

            _nextEventIndex++;
            DispatchedEventCount++;
            bool isScriptEnd = ev.Kind == MovieScriptCommandKind.ScriptEnd;
            if (isScriptEnd)
            {
                _hasDispatchedScriptEnd = true;
            }

            try
            {
                _executor.Execute(ev);
            }
            catch (Exception ex)
            {
                GameLog.E($"[MovieScriptPlayer] 执行指令失败 cmd={ev.Command} oper={ev.Oper}: {ex.Message}");
            }

            if (IsPlaying)
            {
                SyncTheaterExternalStepping(true);
            }
            if (isScriptEnd)
            {
                // ScriptEnd moves the cursor to the end and drops the remaining events: with 20
                // events and ScriptEnd at index 12, indices 13 to 19 never run.
                _nextEventIndex = _sortedEvents.Count;
                return;
            }
            // The loop stops after an event that ended playback or started a hook or arrival wait;
            // the rest wait for a later call.
            if (!IsPlaying || _waitingBlockingHook || _executor.IsWaitingArrival) break;
        }
    }

    // =====================================================================
    // 退场 / 清理
    // =====================================================================

    private void FinishPlayback(string reason, bool skipHostExit)
    {
        // Returns at once when not playing or already finishing, so repeated end requests complete
        // the tasks only once.
        if (!IsPlaying || _finishing) return;

        _finishing = true;
        ActiveWarHandoffBattleId = "";
        ClearPendingBlockingHookState();
        _prewarmCts?.Cancel();
        _prewarmCts?.Dispose();
        _prewarmCts = null;
        IsPrewarmingComponents = false;
        // The generation bump invalidates prewarm and hook callbacks, and the world snapshot is
        // read before cleanup changes host state.
        _playbackGeneration++;
        MovieWorldSnapshot snapshot = _boundHost?.CurrentSnapshot ?? default;
        var playTcs = _playTcs;
        var handoffTcs = _battleHandoffTcs;
        _playTcs = null;
        _battleHandoffTcs = null;
        _activePlayTask = null;
        _battleHandoffTriggered = false;
        _awaitingBattleSuspend = false;
        // Actors and camera are handed back from external stepping before visuals are cleaned up
        // and isolation is exited.
        SyncTheaterExternalStepping(false);
        try
        {
            CleanupMediaAndVisualsForExit(snapshot);
            try
            {
                // skipHostExit is set when the host itself aborted or is missing, so isolation is
                // not exited twice.
                if (!skipHostExit && _boundHost is not null && GodotObject.IsInstanceValid(_boundHost) && _boundHost.HasDirtyIsolationState)
                {
                    _boundHost.ExitIsolation(reason);
                }
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] ExitIsolation 异常: " + ex.Message);
            }
        }
        finally
        {
            // All flags and the cursor are reset before the tasks complete and PlaybackFinished is
            // raised, so a handler that starts new playback sees an idle node.
            IsPlaying = false;
            IsPaused = false;
            IsWaitingDialogClose = false;
            IsPrewarmingComponents = false;
            _hasDispatchedScriptEnd = false;
            _sortedEvents.Clear();
            _nextEventIndex = 0;
            _externalDialogBlocking = null;
            _finishing = false;
            handoffTcs?.TrySetResult(reason);
            playTcs?.TrySetResult(reason);
            PlaybackFinished?.Invoke(reason);
        }
    }

    private void OnHostTheaterAborted(string reason)
    {
        // A host abort uses skipHostExit because the host is already leaving isolation; a blank
        // reason becomes "force_abort".
        var finalReason = string.IsNullOrWhiteSpace(reason) ? "force_abort" : reason;
        if (HasSuspendedBattleState)
        {
            AbortSuspendedBattleState(finalReason);
            return;
        }
        if (IsPlaying)
        {
            FinishPlayback(finalReason, skipHostExit: true);
            return;
        }
        // With nothing playing or suspended, only leftover media and visual layers are swept.
        ForceReleaseOverlayVideoAndTransientNodes();
    }

    /// <summary>
    /// The executor's transient cleanup runs first, and its failure is only logged, so the overlay
    /// and layer sweep still runs.
    /// </summary>
    private void CleanupMediaAndVisualsForBattleSuspend()
    {
        try
        {
            _executor?.CleanupTransientForBattleSuspend();
        }
        catch (Exception ex)
        {
            GameLog.W("[MovieScriptPlayer] PauseForBattle CleanupTransient 异常: " + ex.Message);
        }
        ForceReleaseOverlayVideoAndTransientNodes();
    }

    /// <summary>
    /// Like the battle variant, but the executor clears all visuals against the given world
    /// snapshot.
    /// </summary>
    private void CleanupMediaAndVisualsForExit(MovieWorldSnapshot snap)
    {
        try
        {
            _executor?.CleanupAllVisuals(snap);
        }
        catch (Exception ex)
        {
            GameLog.W("[MovieScriptPlayer] CleanupAllVisuals 异常: " + ex.Message);
        }
        ForceReleaseOverlayVideoAndTransientNodes();
    }

    /// <summary>
    /// Each release step is wrapped in its own try so that one failure does not skip the rest.
    /// StopVideoClip is called by reflection, and only if the overlay has such a method.
    /// </summary>
    private void ForceReleaseOverlayVideoAndTransientNodes()
    {
        if (_overlay is not null && GodotObject.IsInstanceValid(_overlay))
        {
            try
            {
                InvokeOptionalZeroArgMethod(_overlay, "StopVideoClip");
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] StopVideoClip 兜底异常: " + ex.Message);
            }
            try
            {
                // The map mask is detached from its host layer before the overlay resets.
                _overlay.AttachMapMaskParent(null);
                _overlay.ResetAllImmediate();
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] Overlay.ResetAllImmediate 异常: " + ex.Message);
            }
            try
            {
                SweepResidualMediaDescendants(_overlay);
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] Overlay 残余媒体清扫异常: " + ex.Message);
            }
        }

        if (_postFx is not null && GodotObject.IsInstanceValid(_postFx))
        {
            try
            {
                _postFx.ResetAllImmediate();
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] PostFx.ResetAllImmediate 异常: " + ex.Message);
            }
        }

        if (_boundHost is not null && GodotObject.IsInstanceValid(_boundHost))
        {
            // The host's movie Y-sort layer is swept too, because leftover video or particle nodes
            // can sit under it as well as under the overlay.
            var ySortLayer = _boundHost.MovieYSortLayer;
            if (ySortLayer is not null && GodotObject.IsInstanceValid(ySortLayer))
            {
                try
                {
                    SweepResidualMediaDescendants(ySortLayer);
                }
                catch (Exception ex)
                {
                    GameLog.W("[MovieScriptPlayer] MovieYSortLayer 残余粒子/贴片清扫异常: " + ex.Message);
                }
            }
        }

        if (_executor != null)
        {
            try
            {
                TryClearExecutorAnimationLayer(_executor);
            }
            catch (Exception ex)
            {
                GameLog.W("[MovieScriptPlayer] AnimationLayer 兜底清空异常: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Looks up an AnimationLayer property or an _animationLayer field by reflection, then calls
    /// ClearAll, StopAll and ResetAllImmediate on it, skipping any that do not exist.
    /// </summary>
    private static void TryClearExecutorAnimationLayer(MovieScriptCommandExecutor executor)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var type = executor.GetType();
        var animationLayer = type.GetProperty("AnimationLayer", flags)?.GetValue(executor)
            ?? type.GetField("_animationLayer", flags)?.GetValue(executor);
        if (animationLayer == null) return;
        InvokeOptionalZeroArgMethod(animationLayer, "ClearAll");
        InvokeOptionalZeroArgMethod(animationLayer, "StopAll");
        InvokeOptionalZeroArgMethod(animationLayer, "ResetAllImmediate");
    }

    /// <summary>
    /// Looks only for an instance method with no parameters; if none exists nothing happens, and an
    /// exception thrown by the method reaches the caller wrapped by reflection.
    /// </summary>
    private static void InvokeOptionalZeroArgMethod(object target, string methodName)
    {
        target.GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?.Invoke(target, null);
    }

    /// <summary>递归清扫残余的视频播放器、粒子节点与动画层。</summary>
    private static void SweepResidualMediaDescendants(Node root)
    {
        // Children are walked backward because matches are removed from their parent during the
        // loop; removal before QueueFree takes the node out of the tree immediately rather than at
        // frame end.
        if (!GodotObject.IsInstanceValid(root)) return;

        var children = root.GetChildren();
        for (int i = children.Count - 1; i >= 0; i--)
        {
            var child = children[i];
            // Nodes already queued for deletion are skipped.
            if (child is null || !GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion()) continue;

            if (child is VideoStreamPlayer video)
            {
                video.Stop();
                video.Stream = null;
                video.GetParent()?.RemoveChild(video);
                video.QueueFree();
            }
            else if (child is CpuParticles2D particles)
            {
                particles.Emitting = false;
                particles.GetParent()?.RemoveChild(particles);
                particles.QueueFree();
            }
            else if (child is Node2D node2D && node2D.Name.ToString().StartsWith("MovieParticle_", StringComparison.Ordinal))
            {
                node2D.GetParent()?.RemoveChild(node2D);
                node2D.QueueFree();
            }
            else
            {
                // Other children are recursed into, and animation layers matched by type name are
                // reset first; removed video and particle nodes are not searched further.
                if (string.Equals(child.GetType().Name, "MovieScriptAnimationLayer", StringComparison.Ordinal))
                {
                    InvokeOptionalZeroArgMethod(child, "ClearAll");
                    InvokeOptionalZeroArgMethod(child, "StopAll");
                    InvokeOptionalZeroArgMethod(child, "ResetAllImmediate");
                }
                SweepResidualMediaDescendants(child);
            }
        }
    }

    /// <summary>
    /// Any one of the three sources blocking is enough: the caller predicate, the content player's
    /// active bar, or the global bar.
    /// </summary>
    private bool IsDialogCurrentlyBlocking()
    {
        if (_externalDialogBlocking != null && _externalDialogBlocking())
        {
            return true;
        }
        var activeBar = ContentPlayer.Instance?.ActiveDialogueBar;
        if (activeBar is not null && GodotObject.IsInstanceValid(activeBar) && activeBar.IsBlockingMovieStart)
        {
            return true;
        }
        var globalBar = ContentDialogueBar.ActiveInstance;
        if (globalBar is not null && GodotObject.IsInstanceValid(globalBar) && globalBar.IsBlockingMovieStart)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills missing getters with the singletons and, when no host is bound yet, binds to the scene
    /// manager's theater host.
    /// </summary>
    private void EnsureDependenciesResolved()
    {
        _sceneManagerGetter ??= () => SceneManager.Instance;
        _cameraGetter ??= () => FollowCamera.Instance;
        if (_boundHost is null)
        {
            var sceneManager = _sceneManagerGetter();
            if (sceneManager is not null && GodotObject.IsInstanceValid(sceneManager))
            {
                BindDependencies(sceneManager.MovieTheaterHost, _sceneManagerGetter, _cameraGetter);
            }
        }
    }

    /// <summary>
    /// Re-creates any layer whose Godot object was freed and returns the overlay.
    /// </summary>
    private MovieScriptOverlayLayer EnsureOverlayAndExecutor()
    {
        if (_postFx is null || !GodotObject.IsInstanceValid(_postFx))
        {
            _postFx = new MovieScriptPostFxLayer { Name = "MovieScriptPostFxLayer" };
            AddChild(_postFx);
        }
        if (_overlay is null || !GodotObject.IsInstanceValid(_overlay))
        {
            _overlay = new MovieScriptOverlayLayer { Name = "MovieScriptOverlayLayer" };
            _overlay.SkipRequested += Skip;
            AddChild(_overlay);
        }
        // The executor gets lambdas rather than getter values, so it always reads whatever getters
        // this node currently holds.
        if (_executor == null && _boundHost is not null)
        {
            _executor = new MovieScriptCommandExecutor(
                _boundHost,
                _overlay,
                () => _sceneManagerGetter?.Invoke(),
                () => _cameraGetter?.Invoke(),
                _postFx,
                null);
            _executor.WarScriptRequested += OnExecutorWarScriptRequested;
            _executor.BlockingHookRequested += OnExecutorBlockingHookRequested;
        }
        return _overlay;
    }

    // =====================================================================
    // 阻塞钩子 / 战中剧本交接
    // =====================================================================

    /// <summary>宿主显式完成当前阻塞钩子。</summary>
    public void CompletePendingBlockingHook()
    {
        // Clears the wait unconditionally and bumps the sequence number, so the handler's own
        // resume callback becomes a no-op afterwards.
        ClearPendingBlockingHookState();
    }

    private void ClearPendingBlockingHookState()
    {
        _waitingBlockingHook = false;
        _pendingBlockingHookName = null;
        _blockingHookSeq++;
    }

    /// <summary>
    /// Ignored unless playing. Without a registered handler the hook passes without blocking,
    /// although the trigger count still increments.
    /// </summary>
    private void OnExecutorBlockingHookRequested(string hookName, IReadOnlyDictionary<string, string> args)
    {
        if (!IsPlaying || _finishing || HasSuspendedBattleState) return;

        BlockingHookTriggerCount++;
        var handler = ExternalBlockingHookHandler;
        if (handler == null)
        {
            GameLog.D("[MovieScriptPlayer·BlockingHook] 未注册 ExternalBlockingHookHandler，安全放行 hook='" + hookName + "'");
            return;
        }

        // From here, dispatch and clock advance stop until ResumeOnce succeeds or the state is
        // cleared.
        _waitingBlockingHook = true;
        _pendingBlockingHookName = hookName;
        int capturedGen = _playbackGeneration;
        int capturedSeq = ++_blockingHookSeq;
        int consumed = 0;

        // 只生效一次，且仅当播放代数与钩子序号未变时解除等待
        void ResumeOnce()
        {
            // The exchange makes the callback single-shot; a second call does nothing.
            if (Interlocked.Exchange(ref consumed, 1) != 0) return;
            // Example: a callback that captured sequence 4 after a clear raised it to 5 leaves the
            // newer wait untouched.
            if (_playbackGeneration == capturedGen && _blockingHookSeq == capturedSeq)
            {
                _waitingBlockingHook = false;
                _pendingBlockingHookName = null;
            }
        }

        try
        {
            handler(hookName, args, this, ResumeOnce);
        }
        catch (Exception ex)
        {
            GameLog.E("[MovieScriptPlayer·BlockingHook] ExternalBlockingHookHandler 异常 hook='" + hookName + "': " + ex.Message);
            // A throwing handler is treated as finished, so the timeline does not stay blocked.
            ResumeOnce();
        }
    }

    /// <summary>
    /// With a handler, playback is suspended under a unique id before the handler runs. Example:
    /// warScriptId 7, generation 3, first handoff gives war_script_7_3_1. The event is raised
    /// afterwards, and also when no handler is registered.
    /// </summary>
    private void OnExecutorWarScriptRequested(int warScriptId)
    {
        GameLog.I($"[MovieScriptPlayer·WarScript] 收到战中剧本切换请求 warScriptId={warScriptId}");
        var handler = ExternalWarScriptHandler;
        if (handler != null)
        {
            if (!IsPlaying || HasSuspendedBattleState)
            {
                GameLog.W($"[MovieScriptPlayer·WarScript] 拒绝非播放态或重入交接 warScriptId={warScriptId} isPlaying={IsPlaying} suspended={HasSuspendedBattleState}");
                return;
            }

            var battleId = $"war_script_{warScriptId}_{_playbackGeneration}_{++_warHandoffSeq}";
            if (!PauseForBattle(battleId))
            {
                GameLog.W($"[MovieScriptPlayer·WarScript] PauseForBattle 返回 false，取消调用 ExternalWarScriptHandler warScriptId={warScriptId} battleId={battleId}");
                return;
            }

            ActiveWarHandoffBattleId = battleId;
            try
            {
                handler(warScriptId, this);
            }
            catch (Exception ex)
            {
                GameLog.E($"[MovieScriptPlayer·WarScript] ExternalWarScriptHandler 异常 warScriptId={warScriptId} battleId={battleId}: {ex.Message}");
                ActiveWarHandoffBattleId = "";
                // A throwing handler clears the active id and resumes at once under the same
                // battleId.
                ResumeFromBattle(battleId);
            }
        }
        WarScriptRequested?.Invoke(warScriptId);
    }

    // =====================================================================
    // 内部类型
    // =====================================================================

    /// <summary>一个待预拉取的角色组件目标。</summary>
    internal sealed record MovieComponentPrewarmTarget(
        string Model,
        Dictionary<string, string> Selection,
        int[] Directions,
        bool IncludeFly);

    /// <summary>预拉取扫描期间跟踪的演员外观状态。</summary>
    private sealed class PrewarmActorState
    {
        public string? WardrobeJson;
        public int ShapeId;
        public string? ModelKey;
        public int RideShape;
        public string? RideDesc;
        public string? Avatar;
        public string? Avt5;
        public string? ColorStr;
        public string? NSColor;
        public string? XuanKa;
        public bool ExplicitDismount;
        /// <summary>
        /// Chooses the party mapping in ResolveWasDirection8 and enables the leader fallback for a
        /// CHANGE to shape 0.
        /// </summary>
        public bool IsPlayerOrChar;
        public bool IncludeFly;
        /// <summary>
        /// Party and character actors always use 1; other actors take the DirectionVersion
        /// argument, defaulting to 1.
        /// </summary>
        public int DirectionVersion = 1;
        public readonly HashSet<int> Directions = new();
    }
}
