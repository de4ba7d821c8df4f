/*
 * Applies director world views to the micro-world and keeps the local NPC view state in step with
 * it. PublishWorldView treats a heartbeat as a light refresh: it tracks control and version and
 * can reapply the heartbeat. A full view first has to beat the stored incumbent, and only then
 * does it drive scene tracking, the player opacity fade, the routed camera, shake, ownership and
 * effect actions, and the minimap. Remote NPC view requests are checked against the actor scope
 * token, then run through the scene enter, ready and leave lifecycle of an NpcViewContext. The NPC
 * refresh and retry work runs from _Process each frame, and _PhysicsProcess steps the opacity
 * fade.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;
using GeneratedWorldConstants = Lordemex.Client.Contracts.WorldConstants;

namespace Lordemex.Client.ContentPlay;

public partial class ContentPlayer : Node
{
    /// <summary>
    /// The four positional values identify which manager, scene, owner and version the context
    /// belongs to. The other properties are mutable flags and counters that change during the scene
    /// lifecycle. CreatedAtMs is read from Environment.TickCount64 once, when the record is
    /// constructed.
    /// </summary>
    private sealed record NpcViewContext(NpcManager Manager, int Scene, long Owner, long Version)
    {
        public bool SceneScopeRequested { get; set; }
        public bool SceneReady { get; set; }
        public bool WorldManaged { get; set; }
        public bool HasSceneMinimapTransfers { get; set; }
        public bool InitialProjectionSettled { get; set; }
        public long CreatedAtMs { get; } = Environment.TickCount64;
        public int EventCount { get; set; }
        public long WorldCommand { get; set; }
        public long WorldFrame { get; set; } = -1;
        public string ScopeToken { get; set; } = "";
    }

    // —— 对白与分支 ——
    private DialogueBar _bar;
    private ExtendedPlaybackOverlay _fx;
    private Node2D _cameraAnchor;
    private CanvasLayer _abortModalLayer;
    private Control _abortConfirmModal;
    private CanvasLayer _noticeBannerLayer;
    private PanelContainer _noticeBannerShell;
    private Label _noticeBannerText;
    private Tween _noticeBannerTween;
    private Tween _cameraPanSeq;
    private bool _playing;
    private bool _aborting;
    private int _playSessionGen;
    private MovieScriptPlayer _activeMoviePlayer;
    private WarScriptRunner _activeWarScriptPlayer;
    /// <summary>
    /// IsInstanceValid is checked first, so a freed overlay reads as closed instead of being
    /// dereferenced.
    /// </summary>
    private bool HasOpenExtendedPlayback =>
        IsInstanceValid(_fx)
        && _fx.Visible
        && _fx.HasOpenExtendedPanel;
    private bool HasOpenExtendedNarrativePanel => HasOpenExtendedPlayback;
    public DialogueBar ActiveDialogueBar => IsInstanceValid(_bar) ? _bar : null;
    /// <summary>
    /// True while the play flag is set or while either panel is open, so an open panel alone counts
    /// as narrative playing.
    /// </summary>
    public bool IsNarrativePlaying =>
        _playing || HasOpenExtendedNarrativePanel || HasOpenNarrativePanel;
    private int _blockingHookSeq;
    private PlayerContentActorScope _actorScope;

    // —— 播放会话身份 ——
    private string _currentRunId;
    private string _currentRunEpoch;

    /// <summary>
    /// Filled only by AcceptActorCommand when a continue push carries a non-blank RunId;
    /// ResetSpawnPlayback empties it.
    /// </summary>
    private readonly ConcurrentQueue<ContentBattleContinuePushDto> _continuePushes = new();
    private bool _seenLinesBootstrapped;
    private string _pendingBattleEncounterId;

    /// <summary>按场景版本戳处理 NPC 视图释放，防止旧异步投影重建对象。</summary>
    private int _sceneVersion;
    /// <summary>
    /// Bumps the session generation and drops every per-spawn leftover: queued continue pushes, the
    /// seen-lines bootstrap flag and the pending battle encounter id.
    /// </summary>
    private void ResetSpawnPlayback()
    {
        _playSessionGen++;
        _continuePushes.Clear();
        _seenLinesBootstrapped = false;
        _pendingBattleEncounterId = null;
    }

    /// <summary>
    /// A null command, an actor id mismatch or a scope token that differs from
    /// ScopeTokenFor(actorId, Seq) all throw before any side effect. After that the command queues
    /// its continue push, dismisses the listed native panels, requests a snapshot and may reset the
    /// move accumulator.
    /// </summary>
    private void AcceptActorCommand(PlayerActorCommandDto command, bool playerIssued)
    {
        // The actor scope is resolved before the null check, so a missing scope fails even when
        // the command is null.
        var actorId = RequireActorScope().ActorId;
        if (command is null
            || !string.Equals(command.ActorId, actorId, StringComparison.Ordinal)
            || !string.Equals(command.ScopeToken, PlayerActorCommand.ScopeTokenFor(actorId, command.Seq), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("actor-local command scope mismatch");
        }
        if (!string.IsNullOrWhiteSpace(command.ContinuePush?.RunId))
        {
            _continuePushes.Enqueue(command.ContinuePush);
        }
        // A null dismissal list counts as empty, and null entries inside it are skipped.
        foreach (var dismiss in command.DismissNativeEvents ?? new List<NativeUiDismissDto>())
        {
            if (dismiss is not null)
            {
                DismissNativePanel(dismiss.EventId, dismiss.UiKey);
            }
        }
        RequestSnapshot();
        // Only a player-issued command that asks to pause latent timers clears the try-move
        // accumulator.
        if (playerIssued && command.PauseLatentTimers)
        {
            _tryMoveAccumulator = 0f;
        }
    }
    /// <summary>
    /// Moves the opacity value linearly each physics tick; a velocity of zero means no fade is
    /// running. Example: velocity -2 (from 1 to 0 over 0.5s) at delta 1/60 lowers the value by
    /// about 0.033 per tick, and after 30 ticks it reaches 0, snaps and stops.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_playerOpacityVelocity == 0f)
        {
            return;
        }
        _playerOpacityValue += _playerOpacityVelocity * (float)delta;
        // The direction of travel picks the comparison, so a rising fade ends at or above the
        // target and a falling one at or below it; the snap below removes the overshoot.
        var complete = _playerOpacityVelocity >= 0f
            ? _playerOpacityValue >= _playerOpacityTarget
            : _playerOpacityValue <= _playerOpacityTarget;
        if (complete)
        {
            _playerOpacityValue = _playerOpacityTarget;
            _playerOpacityVelocity = 0f;
        }
        // The fade keeps advancing while the world player is hidden; only pushing the value to
        // WorldManager is skipped.
        if (!WorldAuthority.ShowsWorldPlayer)
        {
            return;
        }
        WorldManager.SetPlayerOpacity(_playerOpacityValue);
    }

    /// <summary>只驱动微世界玩家遮罩，不改变 Content 播放会话状态。</summary>
    private void PlayPlayerOpacity(float target, float durationSeconds)
    {
        if (!WorldAuthority.ShowsWorldPlayer)
        {
            _playerOpacityVelocity = 0f;
            return;
        }
        // The fade starts from the opacity WorldManager currently shows, not from the stored
        // value. Example: from 0.2 to target 1 over 0.4s gives a velocity of 2 per second.
        var from = WorldManager.CurrentPlayerOpacity;
        _playerOpacityTarget = Mathf.Clamp(target, 0f, 1f);
        _playerOpacityValue = from;
        // A duration of 0.01s or less, or a target equal to the start, yields zero velocity, and
        // the branch below applies the target at once.
        _playerOpacityVelocity = durationSeconds <= 0.01f
            ? 0f
            : (_playerOpacityTarget - from) / durationSeconds;
        if (_playerOpacityVelocity == 0f)
        {
            _playerOpacityValue = _playerOpacityTarget;
            WorldManager.SetPlayerOpacity(_playerOpacityValue);
        }
    }

    /// <summary>
    /// Both values start fully opaque; the velocity defaults to zero, the idle state
    /// _PhysicsProcess checks for.
    /// </summary>
    private float _playerOpacityValue = 1f;
    private float _playerOpacityTarget = 1f;
    private float _playerOpacityVelocity;

    /// <summary>把导演意图转换成微世界的世界原子；不寻路、不修改血量、不打事件日志。</summary>
    private void PublishWorldView(Lordemex.SharedLogic.Network.Dto.Content.DirectorViewDto view)
    {
        // Without a world manager, without a view, or while authority refuses connected input, the
        // view is dropped entirely.
        if (WorldManager is null
            || view is null
            || !WorldAuthority.AcceptsConnected)
        {
            return;
        }
        // The audience is resolved once and reused by both the action filter and the heartbeat
        // role predicate.
        var audience = ResolveWorldViewAudience(view);
        // Remote players are upserted before any version check, so even a view rejected later
        // still updates them.
        WorldManager.UpsertRemotePlayers(view.Players);
        // worldView 心跳不是叙事事件：只能刷新位置与形态，不能重复应用移动/遮罩等瞬时动作。
        var actions = (view.Actions ?? new List<Lordemex.SharedLogic.Network.Dto.Content.DirectorActionDto>())
            .Where(action => IsDirectedWorldViewToCurrentPlayer(view, action, audience))
            .ToList();
        // Needs a phase string or revision change, a previously projected dialogue revision above
        // zero, and a newer dialogue revision in the view. Example: last projected 5, view 6,
        // phase "a" to "b" gives true; with a last projected revision of 0 it stays false.
        var phaseChanged = (!string.Equals(view.ContentPhase, _lastAppliedContentPhase, StringComparison.Ordinal)
                || view.PhaseRevision != _lastAppliedPhaseRevision)
            && LastProjectedDialogueRevision > 0
            && view.DialogueRevision > LastProjectedDialogueRevision;
        if (phaseChanged)
        {
            ApplyAuthorityProjectionForCurrentPhase();
        }
        // A heartbeat that carries a phase change skips this branch and is handled as a full view.
        if (view.IsViewHeartbeat && !phaseChanged)
        {
            // SharedLogic 只对 heartbeat 关闭 actions；这些 actions 单独编码并由
            // PresentBatch 保留 TTL。视角切换时仍必须先封住 actor，再消费旧 action。
            var controlChanged = view.PlayerControlled != _mePlayerControlled;
            // Computed before the control flag is updated below, so both comparisons still see the
            // old control state.
            var onStageChanged = _previousWorldViewme != _latestWorldViewme || view.InSceneNow != _mePlayerControlled;
            if (controlChanged)
            {
                // A control change resets both send accumulators and clears the pending move id,
                // so no move queued under the old control state is carried over.
                _mePlayerControlled = view.PlayerControlled;
                _tryMoveAccumulator = 0f;
                _posSendAccumulator = 0f;
                _latestPlayerMove.MoveId = "";
            }
            // Also true whenever the local player is not in control, so uncontrolled heartbeats
            // always refresh NPC views.
            var shouldRefreshNpcViews = view.PlayerControlled != _mePlayerControlled
                || _previousWorldViewme != _latestWorldViewme
                || view.InSceneNow != _mePlayerControlled
                || controlChanged
                || onStageChanged || !_mePlayerControlled;
            // Shifts the version history. A second heartbeat with the same version makes previous
            // equal latest, which the full path reads as on stage.
            _previousWorldViewme = _latestWorldViewme;
            _latestWorldViewme = view.Version;
            // The heartbeat is reapplied only when the director token changes or the stage state
            // changes. Blank narrative facts fall back to the stored facts, and the role filter
            // admits player, leader and audience roles.
            if (!string.Equals(view.DirectorToken, _directorToken, StringComparison.Ordinal) || onStageChanged)
            {
                _directorToken = view.DirectorToken ?? "";
                WorldManager.ApplyWorldViewHeartbeat(
                    _directorToken,
                    string.IsNullOrWhiteSpace(view.NarrativeFacts) ? _narrativeFacts : view.NarrativeFacts,
                    role => role is ContentActorRoles.Player or ContentActorRoles.Leader || MatchesWorldViewRole(audience, role));
            }
            // 位置/脚步/HP/Shield 已由 player_patch/present 专道携带；完整 worldView 只在
            // 场景权威、prop、掉落或可动 NPC 变化时刷新全部 NPC 视图，避免二阶爆炸。
            if (shouldRefreshNpcViews)
            {
                QueueNpcRefresh();
            }
            // A heartbeat returns here, so it never replaces the stored view and never runs the
            // action loop.
            return;
        }
        if (_mePlayerControlled != view.PlayerControlled)
        {
            _mePlayerControlled = view.PlayerControlled;
            _tryMoveAccumulator = 0f;
            _posSendAccumulator = 0f;
            _latestPlayerMove.MoveId = "";
        }
        // On stage means the last two recorded versions are equal.
        var previousOnStage = _previousWorldViewme == _latestWorldViewme;
        var sameMe = _latestWorldViewme == view.Version;
        // 只在“连续子剧情”里每帧推送刷新 URV 遮罩/改名/位移（同 version）；
        // 跳版本的回退或 reconcile 跳帧一律替换（防止遮罩卡住）。
        // 用 IsSameSceneRefresh（而非 effectiveVersion）判定导演回退（reconcile/超时replace）：
        // version 没变但剧情必须回到 base（如 BOSS 案脚本替换），绝不能被当成 reject 吃掉且
        // 也绝不能覆盖掉 _latestWorldView（否则会卡在残留脚本上）。改名由 director 合同快照
        // 重派生（ApplyAuthorityProjectionForCurrentPhase），不从 worldView.player 派发。
        var reviewRebase = view is not null && view.IsLatest && view.Reason == "review_rebase";
        // ShouldReplaceMovie compares the stored incumbent with this view; being on stage needs
        // both in-scene and player control. A rejected view returns before patching, tracking or
        // actions, and it leaves the stored view untouched. A latest review_rebase view skips this
        // comparison.
        if (!reviewRebase && !ReducerV2.ShouldReplaceMovie(_latestWorldView, sign: null, incumbentVersion: _latestWorldViewme,
                challengerVersion: view.Version,
                incumbentOnStageNow: previousOnStage && _mePlayerControlled,
                challengerOnStageNow: view.InSceneNow && view.PlayerControlled,
                IsSameSceneRefresh(_latestWorldView, view, _latestWorldViewme), sameMe))
        {
            return;
        }
        var playerPatchOutcome = EventSubscriptionManager.PlayerPatchOutcome.Ignored;
        // The player patch is attempted only when the view is in scene, player-controlled and
        // carries player data.
        if (view.InSceneNow && view.PlayerControlled && view.Player is not null)
        {
            playerPatchOutcome = EventSubscriptionManager.TryApplyPlayerPatch(view.Player.ToPlayerStatePatchDto());
        }
        // 微世界玩家遮罩：遮罩是纯前端 UI（不走 BattleSession.PlayerState），悟道 FX 没有它 →
        // 播放中验身/说话者的玩家会穿帮显形。由权威 worldView.player.OpacityTarget 驱动
        // （导演徽记"本幕内小退出文生效"：徽记未生效时 OpacityTarget=1，undecorated 剧本不进遮罩）。
        // 循环序列按 SceneRev·PhaseRevision 给出稳定边界：
        // 只有 CurrentStageRev 帧把 OpacityTarget 交给同一 playEvent 的唯一补间，
        // trackScene 单独设置 WorldManager 路由与本机权限；目标不变时跳过重锚。
        var sceneMissingOrSuspect = _sceneAuthorityState is SceneAuthorityState.Missing or SceneAuthorityState.Suspect;
        var playCurrentStageOpacity = ShouldPlayCurrentStageOpacity(view, sceneMissingOrSuspect);
        var previousOpacityTarget = _playerOpacityTarget;
        var trackScene = ResolveTrackableScene(
            view.InSceneNow,
            view.PlayerControlled,
            sceneMissingOrSuspect,
            view.Scene);
        if (trackScene.HasValue)
        {
            // The version is captured now, so the delayed scene callback tracks under the version
            // of the view that asked for it.
            var cmd = view.Version;
            // The callback runs only while the owner is alive. The scene-ready mark comes from
            // SceneObstacleProjection, so TrackPlayerIf is told not to mark it again.
            SceneManager.EnterScene(trackScene.Value, () => RunWhenOwnerAlive(() =>
            {
                var obstacleTask = Lordemex.SharedLogic.Game.SceneObstacleProjection.MarkSceneReady(trackScene.Value, this);
                WorldManager.TrackPlayerIf(true, cmd, markSceneReady: false);
                _ = obstacleTask;
            }));
        }
        else
        {
            // Without a trackable scene, player tracking is turned off.
            WorldManager.TrackPlayerIf(false);
        }
        if (playCurrentStageOpacity)
        {
            // With an unchanged target no new fade starts: the clamped target is stored again and
            // the current value is reapplied, so a fade already running continues smoothly.
            if (Mathf.IsEqualApprox(previousOpacityTarget, view.Player.OpacityTarget))
            {
                _playerOpacityTarget = Mathf.Clamp(view.Player.OpacityTarget, 0f, 1f);
                WorldManager.SetPlayerOpacity(_playerOpacityValue);
            }
            else
            {
                // A new target starts a fade whose length is clamped to 0–10s; 0 makes it instant
                // through PlayPlayerOpacity.
                PlayPlayerOpacity(
                    Mathf.Clamp(view.Player.OpacityTarget, 0f, 1f),
                    Mathf.Clamp(view.Player.FadeSeconds, 0f, 10f));
            }
        }
        // 动作类消息只跟随 Content↔Movie 所有权：剧情作者不得写界面/资源/战斗/主线等功能行为。
        var actionSurface = WorldViewActionRouter.Resolve(
            _playing,
            UsesLearnedSkillWar: view.Player?.UsesLearnedSkillWar == true,
            concurrentMoviePlaying: IsInstanceValid(_activeMoviePlayer));
        foreach (var action in actions)
        {
            switch (action.Type)
            {
                case ActionTypes.SetCameraFollow:
                    // 与 URV 章节同源：整段剧情 camera.follow 同 cutsceneToken 复制。
                    // 周目里「剧情结束视角复位」（见 /run/start 周目起跳的 URV 章节）会在剧情/战斗帧边界强制
                    // camera.follow reset 传入线程，客户端见此 token 碰撞时把两段叠加成 AffectsClient=3，
                    // 使整条剧情/战斗线程既改浏览器相机又改地图；须整段剔除改相机。
                    var follow = SanitizeCauseContentCamera(
                        action.SetCameraFollow,
                        "director.action.set_camera_follow",
                        "setCameraFollow");
                    // Camera follow is ignored on the ContentWar surface.
                    if (actionSurface == WorldViewActionSurface.ContentWar || follow is null)
                    {
                        break;
                    }
                    if (string.Equals(follow.ActorId, GameConstants.WorldPlayerActorId))
                    {
                        WorldManager.SetCameraFollowPlayer();
                    }
                    else if (follow.Reset)
                    {
                        WorldManager.ResetCameraToPlayer(Mathf.Clamp(follow.Seconds, 0.1f, 5f));
                    }
                    else if (follow.X.HasValue && follow.Y.HasValue)
                    {
                        WorldManager.PanCameraToScene(
                            follow.X.Value,
                            follow.Y.Value,
                            Mathf.Clamp(follow.Seconds, 0.1f, 5f));
                    }
                    break;
                case ActionTypes.CameraShake:
                    // Shake runs only on the plain Content surface. Amplitude is clamped to 0–120,
                    // frequency to 0.1–30 Hz and decay to 0.05–2s.
                    if (action.Shake is not null && actionSurface == WorldViewActionSurface.Content)
                    {
                        var shake = action.Shake;
                        WorldManager.ShakeCamera(Math.Clamp((float)shake.Amplitude, 0f, 120f),
                            Mathf.Clamp(shake.FrequencyHz, 0.1f, 30f), Mathf.Clamp(shake.DecaySeconds, 0.05f, 2f));
                    }
                    break;
                case ActionTypes.RemoteActorState:
                    // 玩家遮罩一律经 worldView.player.OpacityTarget 走 PlayPlayerOpacity；
                    // remote.actor_state 只覆盖 NPC，避免遮罩入口双轨（旧链父角遮罩已永久下线）。
                    break;
                case ActionTypes.MovieOwnership:
                    // Validation is tied to the surface. A grant that passes is applied; a failed
                    // one on ContentWar gives the lane back; a failed one on any other surface
                    // does nothing.
                    var ownership = ValidateContentMovieOwnership(action.MovieOwnership, actionSurface);
                    if (ownership is not null)
                    {
                        ApplyContentMovieOwnership(ownership);
                    }
                    else if (actionSurface == WorldViewActionSurface.ContentWar)
                    {
                        // Content 永不拥有 war，但必须显式把公开车道交还 authority。这里不造 grant，
                        // 也不读取 Content 内部接头（Handoff/Session/InputRoute）；Movie 只能校验公开合同。
                        _playing = false;
                        _pendingPlayerControl = null;
                        SyncMovieRoutingToLatestOwnershipIfRunning();
                    }
                    break;
                case ActionTypes.WorldEffect:
                    if (actionSurface == WorldViewActionSurface.Content)
                    {
                        // The callback returns true when the applier handled the effect, emits the
                        // raw effect when it is rewritten by intent, and otherwise reports whether
                        // PlayWorldFx found the asset.
                        WorldViewEffectApplier.Apply(action.WorldEffect, (handled, rewriteByIntent, assetId) =>
                        {
                            if (handled)
                            {
                                return true;
                            }
                            if (rewriteByIntent)
                            {
                                WorldManager.EmitWorldEffect(action.WorldEffect);
                                return true;
                            }
                            return WorldManager.PlayWorldFx(assetId);
                        });
                    }
                    break;
            }
        }
        // The view is stored only after its actions run, and it becomes the incumbent for the next
        // ShouldReplaceMovie check.
        _latestWorldViewme = view.Version;
        _latestWorldView = view;
        if (view.Player is not null)
        {
            SeekMinimapTo((float)view.Player.X, (float)view.Player.Y);
        }
        // 楚汉独立蓝图：主角脚下 locationKey/semanticTags 驱动地图局势。
        if (StringTable.TryGetLocation(view.CurrentLocationKey, out var locEntry))
        {
            WorldManager.SetMinimapLocationSituation(locEntry.WarSide ?? "");
        }
        else
        {
            WorldManager.SetMinimapLocationSituation("");
        }
        // Every accepted full view queues an NPC refresh, whether or not anything changed.
        QueueNpcRefresh();
    }

    /// <summary>临时本机 NPC 视角统一为协调器间隔；权威帧携带的摘要严格优先。</summary>
    public RemoteNpcViewResult SetRemoteNpcView(RemoteNpcViewRequest request)
    {
        var manager = NpcManager;
        if (request is null
            || manager is null
            || !string.Equals(
                request.ScopeToken,
                PlayerActorCommand.ScopeTokenFor(RequireActorScope().ActorId, request.BindSeq),
                StringComparison.Ordinal))
        {
            return New("npc_view_ignored");
        }
        if (!manager.CanResolveNow)
        {
            return New("npc_world_unavailable");
        }

        var result = manager.ApplyRemoteNpcView(request);
        if (result.Status == "npc_view_applied")
        {
            if (OwnsActiveNpcManager)
            {
                RefreshPush.OnEvent();
            }
        }

        return result;
    }

    /// <summary>经唯一 NPC 协调器投射候选；首次投射必须先带完整持久绑定。</summary>
    public RemoteNpcViewResult SetRemoteNpcViewBatch(RemoteNpcViewBatchRequest request)
    {
        var manager = NpcManager;
        if (request is null
            || manager is null
            || !string.Equals(
                request.ScopeToken,
                PlayerActorCommand.ScopeTokenFor(RequireActorScope().ActorId, request.BatchSeq),
                StringComparison.Ordinal))
        {
            return New("npc_view_ignored");
        }

        // Every Manager may carry its own Movie-minimap grant. This guard-driven
        // safety net can only revoke stale in-world-world grants; it does not
        // re-enable Movie mode once local authority has moved back to a world.
        ApplyMovieMinimapModePolicy();

        if (!manager.CanResolveNow)
        {
            return New("npc_world_unavailable");
        }

        return ApplyWarActionPrerequisite(request, () => RequireReadyViewContext(
                manager,
                request.Scene,
                request.Owner,
                request.SceneVersion)
            ?? BindAcknowledged(request.BatchSeq,
                PresentNpcViewBatchAuthorized(manager, request, WorldManager.CurrentSceneInstanceKey)));
    }

    /// <summary>
    /// Proceeds only for the current authority token, the same manager instance and a successful
    /// clear for this encounter. A binding scope newer than the entering version stops here; for
    /// example binding 7 against entering 5 returns, and 7 against 7 continues.
    /// </summary>
    public void NpcSceneEntering(int scene, long owner, NpcManager manager, long version)
    {
        if (!RuntimeAuthorityToken.IsCurrent(ActiveNpcManagerKey)
            || manager is null
            || !ReferenceEquals(NpcManager, manager)
            || !manager.ClearForSceneEncounter(scene, owner, version))
        {
            return;
        }
        var context = AttachNpcViewContext(manager);
        if (context is null)
        {
            return;
        }
        var (bindingScene, bindingOwner, sceneVersion) = GetNpcBindingDiscardScope();
        if (sceneVersion > version)
        {
            return;
        }
        // Pending dismissals are processed before deferred requests, both under the same binding
        // scope; their counts are published only when the context indexes change.
        var cleared = ProcessPendingNpcViewDismissals(manager, bindingScene, bindingOwner, sceneVersion);
        var rejected = ProcessDeferredNpcViewRequests(manager, bindingScene, bindingOwner, sceneVersion);
        if (UpdateNpcViewContextIndexes(context))
        {
            PublishNpcViewContext(context, cleared, context.EventCount, rejected);
        }
    }
    /// <summary>
    /// Marks the current context ready. The view invalidation is sent even when the indexes did not
    /// change.
    /// </summary>
    public void NpcSceneReady()
    {
        var manager = NpcManager;
        var context = GetNpcViewContext();
        if (context is null || manager is null)
        {
            return;
        }
        context.SceneReady = true;
        if (UpdateNpcViewContextIndexes(context))
        {
            PublishNpcViewContext(context);
        }

        RefreshPush.OnNpcViewInvalidated();
    }

    /// <summary>
    /// Pending dismissals and deferred requests for this owner and version are dropped before the
    /// context is released, so none of them is replayed into a later scene.
    /// </summary>
    public void NpcSceneLeft()
    {
        var manager = NpcManager;
        var context = GetNpcViewContext();
        if (context is null || manager is null)
        {
            return;
        }
        DropPendingNpcViewDismissalsFor(manager, context.Owner, context.Version);
        DropDeferredNpcViewRequestsFor(manager, context.Owner, context.Version);
        ReleaseNpcViewContext(context);
    }

    /// <summary>项目权威绑定（SceneVersion）切换时召回临时视角。Scene 只是场景身份。</summary>
    public void ResetNpcViewsForBindings(IReadOnlyCollection<ContentNpcBindingTargetDto> retainedBindings = null)
    {
        var manager = NpcManager;
        if (manager is not null)
        {
            var result = manager.ResetRemoteNpcViewsForBindings(
                new HashSet<ContentNpcBindingTargetDto>(
                    retainedBindings ?? Array.Empty<ContentNpcBindingTargetDto>()));
            HandleRemoteResult(result);
            DeferNpcViewCleanupAfterDismissal(manager, result);
            if (result.ChangedCount > 0 && OwnsActiveNpcManager)
            {
                RefreshPush.OnEvent();
            }
        }
    }

    /// <summary>
    /// The version stamp goes up atomically on every call. If a refresh cannot start yet, the dirty
    /// flag stays set and _Process retries each frame.
    /// </summary>
    public void QueueNpcRefresh()
    {
        Interlocked.Increment(ref _sceneVersion);
        _npcRefreshDirty = true;
        TryStartNpcRefresh();
    }


    /// <summary>释放官量六包 UI，并协调器 NPC 视图清理。</summary>
    private void DismissPanel()
    {
        var w = WorldManager;
        var itemPanel = _itemPanel;
        var drawPanel = _drawPanel;
        var nativePanel = _nativePanel;
        if (IsInstanceValid(w))
        {
            w.DismissNativeEventSurface(itemPanel, drawPanel, null, nativePanel);
        }
        else
        {
            DismissNativePanels(itemPanel, drawPanel, null, nativePanel);
        }
        var npcManager = NpcManager;
        if (npcManager is not null)
        {
            DeferNpcViewCleanupAfterDismissal(npcManager);
        }
    }
    /// <summary>
    /// A blank captured session is never valid, and the session, run and epoch must all match the
    /// current values.
    /// </summary>
    private bool IsPanelSessionValid(string capturedSession, string capturedRunId, string capturedEpoch) =>
        !string.IsNullOrWhiteSpace(capturedSession)
        && _panelSession == capturedSession
        && _panelRun == capturedRunId
        && _panelRunEpoch == capturedEpoch;

    /// <summary>
    /// Ordinal substring match: any of the five fixed markers anywhere in the name counts as rare.
    /// </summary>
    private static bool IsRareWheelPrizeName(string value)
    {
        foreach (var marker in new[] {"传说", "仙命", "神器", "仙器", "悟道"})
        {
            if (value.Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private bool _npcRefreshDirty;
    private int _npcRefreshPending;
    /// <summary>
    /// Asks the manager for a projection scene-ready and then marks the context ready; without a
    /// manager nothing happens.
    /// </summary>
    private void QueueSceneReady()
    {
        var manager = NpcManager;
        if (manager is null)
        {
            return;
        }
        manager.RequestNpcProjectionSceneReady();
        NpcSceneReady();
    }

    /// <summary>
    /// Cached so repeated retries reuse one Callable instead of building a new one each time.
    /// </summary>
    private Callable? _worldSceneReadyRetryCallable;

    /// <summary>
    /// Each call creates a new timer with a one-shot connection. The authority token is checked
    /// again when the timer fires, so a retry outlived by its authority does nothing.
    /// </summary>
    private void RetryWorldSceneReady()
    {
        var callable = _worldSceneReadyRetryCallable ??= Callable.From(() =>
            {
                if (RuntimeAuthorityToken.IsCurrent(ActiveNpcManagerKey))
                {
                    QueueSceneReady();
                }
            });
        _ = GetTree().CreateTimer(WorldReadyRetryIntervalSeconds).Connect(SceneTreeTimer.SignalName.Timeout, callable, (uint)ConnectFlags.OneShot);
    }

    /// <summary>
    /// Nothing runs without an authority token. The transient NPC UI is reset only when a reset is
    /// pending and no war action request is active. The NPC refresh retry, position request,
    /// binding probe, command dispatch and adapter poll then run every frame, in that order.
    /// </summary>
    public override void _Process(double delta)
    {
        var host = RuntimeAuthorityToken;
        if (host is null)
        {
            return;
        }
        _npcRetryAccumulator += (float)delta;
        _positionRetryAccumulator += (float)delta;
        if (_npcUiResetPending && _activeWarActionRequests <= 0)
        {
            ResetTransientNpcInteractionUi();
        }
        TryStartNpcRefresh();
        TryAcceptPositionSetRequest();
        PollSmartBindingProbe();
        host.DispatchCommands();
        _adapter?.Poll();
    }
}
