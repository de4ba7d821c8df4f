/*
 * Runs the client side of a server-authoritative battle: it opens a session by RPC, mirrors the
 * server's snapshot, next actor, action window and pending flags in private fields, and raises
 * events so the scene and UI can play event streams and ask for player input. StartBattle leads to
 * StartBattleAsync and BindBattleState; player decisions go through SubmitAction or
 * RequestAutoResolve to SubmitActionAsync; server-driven progress goes through AdvanceStep to
 * AdvanceStepAsync. The _stepInFlight and _pendingAdvance pair lets only one step RPC be
 * outstanding at a time, and a step requested meanwhile is replayed after the reply. Each response
 * path stores the server state and ingests visual and model bindings before it raises events, so
 * handlers read fresh data. Battle end, player exit with rollback on refusal, and settlement
 * caching clear or reconcile that shared state, while the revive helpers filter duplicate teleport
 * pushes.
 */
using System.Threading.Tasks;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.Client.ContentPlay;

namespace DORSAREN.Client.Services.Remote;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic.BattleProcess.Entities;
using Lordemex.SharedLogic.BattleProcess.Script;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.BattleProcess.Scene;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.BattleProcess.Diagnostics;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Serialization;

/// <summary>
/// 远程战斗服务(真接通 Server BattleSessionManager)
///
/// 模式
/// - 0 本地战斗核心 · 走 Server RPC 拉起 · Server 持 BattleSession + BattleFormula
/// - Client 仅 投票(SubmitAction)+ 渲染快照(_snapshot)
/// </summary>
public sealed class RemoteBattleService : IBattleService
{
    /// <summary>
    /// A non-empty value means a battle is bound, and IsInBattle reads it. BindBattleState sets it;
    /// HandleBattleEnded, ClearBattleOnNarrativeAbort and NotifyBattleEnded clear it;
    /// ExitBattleAsync can put it back when the server refuses the exit.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// Set by ResumeBattle and cleared by BindBattleState. NotifyBattleReady consumes it, so the
    /// resume-ready RPC goes out at most once per resume, even if the UI reports readiness several
    /// times.
    /// </summary>
    private bool _resumeReadyPending;
    /// <summary>
    /// Last authoritative session snapshot. Start, step and successful submit replies replace it
    /// outright. A rejected submit replaces it only when the reply carries one, and a sandbox
    /// command does the same.
    /// </summary>
    private BattleSessionSnapshotDto? _snapshot;
    private BattleVisualSnapshotDto? _visualSnapshot;
    /// <summary>
    /// Fallback actor for SubmitAction when the caller passes no usable actor. It is also copied
    /// into locally built rejection replies.
    /// </summary>
    private string? _nextActorInstanceId;
    // ====== 行动哨兵窗口 · 收 battle_session_start_response 后绑 ======
    private long _currentActionWindowSeq;
    /// <summary>
    /// Copied from the server together with the action window sequence on every start, step and
    /// submit reply, rejected submits included.
    /// </summary>
    private string? _nextActorWindowKind;
    // 前端最新 BuildActionBar query 请求序号(单调递增 · CAS)· 返回 seq ≠ 最新 → 丢弃 · 防用户飞速操作时旧请求晚达盖新请求
    private long _previewQuerySeq;
    // [黎魂·多技能入队 · SubmitAction 合进去]
    private List<MultiCastEntryDto>? _pendingMultiCast;
    // 野怪前端战斗临时搁置点。开战 RPC 验证成功后才由 ResumeBattle 绑定为真实会话。
    private StartPartyBattleResponseDto? _pendingWildBattle;
    /// <summary>
    /// Holds only settlements that IsActionableSettlement accepts, because CacheSettlement stores
    /// nothing else. Query, ack and revive replies can clear it.
    /// </summary>
    private BattleSettlementSummaryDto? _pendingSettlement;
    /// <summary>
    /// Kept so that WaitForPendingBattleEndSyncAsync can wait for the exit RPC before a new battle
    /// starts.
    /// </summary>
    private Task? _exitBattleRpcTask;
    /// <summary>
    /// True only while ConfirmReviveAsync awaits its RPC. ShouldSuppressDuplicateReviveTeleportPush
    /// reads it.
    /// </summary>
    private bool _reviveRpcInFlight;
    /// <summary>
    /// Set when a teleport push arrives during the revive RPC. ConfirmReviveAsync resets it before
    /// sending, and ConsumeReviveTeleportPushHandledFlag reads and clears it.
    /// </summary>
    private bool _reviveTeleportPushHandled;
    /// <summary>
    /// Scene, tile and Environment.TickCount64 of the last revive teleport this client dispatched.
    /// It is compared against later pushes within a 2000 ms window.
    /// </summary>
    private (int SceneId, int X, int Y, long TickMs)? _lastReviveTeleportDispatch;
    // ======================================================================================
    private int _nextMultiCastCount = 1;
    /// <summary>
    /// Filled once per StartBattleAsync from the start reply. Step and submit replies do not change
    /// it.
    /// </summary>
    private IReadOnlyList<ItemSummaryData> _battleItems = new List<ItemSummaryData>();
    /// <summary>
    /// Replaced by start replies and by any step or submit reply that carries a non-null pet list.
    /// </summary>
    private IReadOnlyList<SummonablePetDto> _summonablePets = new List<SummonablePetDto>();
    public string? CurrentBattleSessionId => _sessionId;

    /// <summary>事件驱动最新整场状态快照(美术/技能特效联动 · null=未进战斗/未收到)</summary>
    public BattleVisualSnapshotDto?                               GetVisualSnapshot()               => _visualSnapshot;
    /// <summary>
    /// Callers that build their own requests should send this value. The server rejects actions
    /// from another action window.
    /// </summary>
    public long                                                   CurrentActionWindowSeq            => _currentActionWindowSeq;
    public string?                                                NextActorWindowKind               => _nextActorWindowKind;
    /// <summary>
    /// Starts at 1. Submit replies update it on every path. Step replies update it only when the
    /// next actor needs player input.
    /// </summary>
    public int                                                    NextActorMultiCastCount           => _nextMultiCastCount;
    /// <summary>
    /// The queue goes out with the next non-auto SubmitAction and is cleared once that RPC returns.
    /// An auto-resolve submit sends null and leaves the queue unsent.
    /// </summary>
    public void SetPendingMultiCast(List<MultiCastEntryDto>? queue) => _pendingMultiCast = queue;
    /// <summary>
    /// The null-forgiving operator only silences the compiler, so callers receive null when no
    /// settlement is cached.
    /// </summary>
    public BattleSettlementSummaryDto PendingSettlement => _pendingSettlement!;
    public event Action<BattleSettlementSummaryDto>? OnSettlementUpdated;

    // ==================== IBattleService 接口 ====================

    public bool IsInBattle => !string.IsNullOrEmpty(_sessionId);

    /// <summary>战斗结束 event</summary>
    public event Action<object?>? OnBattleEnd;

    /// <summary>开战被服务端拒绝/或开战前异常时触发 · 上层可解除"开战请求中"锁(改用类型化回调·IIC 0反射)</summary>
    public event Action<string>? OnStartBattleFailed;
    /// <summary>
    /// Raised only through NotifyFlowCompleted.
    /// </summary>
    public event Action? OnFlowCompleted;

    public event Action<UIFlow>? OnUIFlowReceived;

    /// <summary>[演出契约降级] 缺演出条目·非阻塞触发</summary>
    public event Action<string, string>? OnPresentationMissingNonBlocking;

    /// <summary>服务端拒绝玩家行动提交(改用类型化回调·IIC 0反射)</summary>
    public event Action<BattleSessionActionResponseDto>? OnActionRejected;

    /// <summary>StartBattle (Client→Server RPC)</summary>
    /// <summary>开战前置数据(地图剧情带入 · MapId=0 走 F2 测试 StarterMapId 回退)</summary>
    public void StartBattle(BattleStartContext ctx)
    {
        // A second start while a session is bound is only logged. The running session is not
        // touched.
        if (IsInBattle)
        {
            GameLog.E($"[RemoteBattleService] StartBattle · 已在战斗 sessionId={_sessionId} · 忽略");
            return;
        }
        // The task is discarded, so the result reaches callers only through events such as
        // OnStartBattleFailed and OnBattleSnapshotReady.
        _ = StartBattleAsync(ctx);   // fire & forget · async 上下文
    }
    /// <summary>
    /// Clears the pending content battle start and forces the scene out of battle only when no
    /// session is bound. Every failure path in StartBattleAsync runs before BindBattleState, so
    /// these calls do happen there. OnStartBattleFailed is raised in every case.
    /// </summary>
    private void NotifyStartBattleRejected(string reason)
    {
        if (string.IsNullOrEmpty(_sessionId))
        {
            ContentPlayer.Instance?.ClearPendingBattleStart();
            SceneManager.Instance?.ForceExitBattle();
        }
        OnStartBattleFailed?.Invoke(reason);  // 失败也触发 · 上层解开战锁(类型化·IIC 0反射)
    }
    private async Task StartBattleAsync(BattleStartContext ctx)
    {
        var net = NetworkAutoload.Instance;
        // This early exit raises OnStartBattleFailed directly instead of calling
        // NotifyStartBattleRejected, so the pending content start and the battle scene are left as
        // they were.
        if (net == null || !net.IsOpen)
        {
            GameLog.E("[RemoteBattleService] StartBattle · 未连接服务器(先登录)");
            OnStartBattleFailed?.Invoke("未连接服务器(先登录)");
            return;
        }
        // F2 测试按钮也会开战
        _pendingWildBattle = null;
        GameLog.D($"[RemoteBattleService·阵容修] StartBattle 透传 · MapId={ctx.MapId}(0=F2测试1506) leadName={ctx.LeadMonsterName ?? "null(暗雷/F2纯roll)"} leadLv={ctx.LeadMonsterLevel}");

        // The stopwatch is stopped only after BindBattleState, so the logged time covers the round
        // trip plus local binding and cache ingestion.
        var swRpc = System.Diagnostics.Stopwatch.StartNew();
        var req = new BattleSessionStartRequestDto
        {
            MapId             = ctx.MapId,            // 0=F2 测试按钮(服务端回退 StarterMapId)
            OriginTileX       = ctx.OriginTileX,
            OriginTileY       = ctx.OriginTileY,
            OriginFacing      = ctx.OriginFacing,
            LeadMonsterName   = ctx.LeadMonsterName,   // 阵容 seed
            LeadMonsterLevel  = ctx.LeadMonsterLevel,
            BattleType        = ctx.BattleType,        // 多类型战斗框架 · 0=Normal(野战·0影响原行为)
            EncounterId       = ctx.EncounterId,       // ★ 遇敌文件 EncounterId · 非暗雷/炼狱为null
            ChosenTier        = ctx.ChosenTier,        // 主导境界;-1=未知
            PracticeMode      = ctx.PracticeMode,      // 练习场门禁
            PracticeDummyCount = ctx.PracticeDummyCount,
        };

        GameMessage? resp;
        try
        {
            // Waits up to 30 seconds. A thrown exception and a null reply are handled separately
            // below.
            resp = await net.SendRequestRawAsync("battle_session_start_request", req, timeoutMs: 30000);
        }
        catch (Exception e)
        {
            GameLog.E($"[RemoteBattleService] StartBattle RPC 抛 · {e.GetType().Name} · {e.Message}");
            NotifyStartBattleRejected($"开战 RPC 异常: {e.GetType().Name}");
            return;
        }
        // A null reply is treated as a timeout or a lost connection, and no reason from the server
        // is available.
        if (resp == null)
        {
            GameLog.E("[RemoteBattleService] StartBattle resp null · 超时 OR 未连接");
            NotifyStartBattleRejected("开战响应 null(超时)");
            return;
        }

        // The error envelope is checked before deserializing, because an error reply does not
        // carry a start response payload.
        if (NetworkAutoload.TryParseError(resp, out var errCode, out var errMsg))
        {
            var detail = FormatRpcErrorDetail(errCode, errMsg);
            GameLog.E($"[RemoteBattleService] StartBattle server error · {detail}");
            NotifyStartBattleRejected(detail);
            return;
        }

        // A payload that fails to deserialize counts as a rejection, so listeners can release
        // their start lock.
        var battle = Lordemex.SharedLogic.Network.Serialization.NetworkSerializer.DeserializePayload<BattleSessionStartResponseDto>(resp.Payload);
        if (battle == null)
        {
            GameLog.E("[RemoteBattleService] StartBattle resp 反序列化失败");
            NotifyStartBattleRejected("开战响应反序列化失败");
            return;
        }
        // A blank reason is replaced by a fixed text, so OnStartBattleFailed never receives an
        // empty string on this path.
        if (!battle.Success)
        {
            var reason = string.IsNullOrWhiteSpace(battle.Reason) ? "服务端拒绝开战" : battle.Reason;
            GameLog.E($"[RemoteBattleService] StartBattle server 拒 · {reason}");
            NotifyStartBattleRejected(reason);
            return;
        }

        // The pending content start is cleared only after the server accepts, so a rejection still
        // reaches NotifyStartBattleRejected with the pending start in place.
        ContentPlayer.Instance?.ClearPendingBattleStart();

        // 召唤召还 · 收 session 常驻可召宠列表
        _summonablePets = battle.SummonablePets ?? new List<SummonablePetDto>();
        // The pet list is kept for the whole session. Later step or submit replies replace it only
        // when they carry one.
        GameLog.D($"[RemoteBattleService] 召唤召还 · 收可召宠列表 {_summonablePets.Count} 只(常驻池下发)");

        // 战斗道具栏 · 收真背包药/酒(第一页 · 用才扣 · 服务端权威)
        _battleItems = battle.BattleItems ?? new List<ItemSummaryData>();
        // These items come only from this start reply. The service does not change the count; the
        // server applies any use.
        GameLog.D($"[RemoteBattleService] 道具栏 · 收战斗可用药/酒 {_battleItems.Count} 项(真背包第一页)");

        // Binding must happen before any event is raised. Handlers of OnBattleSnapshotReady and
        // OnEventStreamReceived read the session id, snapshot and visual caches that this call
        // fills.
        BindBattleState(battle);

        swRpc.Stop();
        ClientDiag.V($"[IC-PERF-MEASURE·服务端往返] StartBattle RPC 往返={swRpc.ElapsedMilliseconds}ms(含服务端组装+DB+属性公式+首战JSON · 进战斗加载嫌疑1)");

        ClientDiag.V($"[RemoteBattleService] StartBattle OK · sessionId={_sessionId} units={battle.Snapshot.Units.Count} nextActor={_nextActorInstanceId} ended={battle.IsBattleEnded} winner={battle.Winner}");

        // This is the only place this event is raised. Resumed battles do not raise it.
        OnBattleSnapshotReady?.Invoke(battle.Snapshot);

        // 行动节奏:存服务端先手决策 · 走 stream 再断
        _moreActionsPending = battle.MoreActionsPending;

        // 按单位拿 stream + 完整确认模型
        // === 第一段·先行 stream 入队(敌方先手 BGM-1)===
        if (battle.InitialEventStreams != null && battle.InitialEventStreams.Count > 0)
        {
            // Opening streams, such as the enemy moving first, are queued before any player
            // prompt, so playback can run before input is shown.
            ClientDiag.V($"[Phase3.1·RemoteBattleService·InitialEventStreams] count={battle.InitialEventStreams.Count} · 触 OnEventStreamReceived");
            foreach (var stream in battle.InitialEventStreams)
            {
                // Tags each opening stream. For example, a Note of "x" becomes
                // "battle_start_initial|x", and an empty Note becomes "battle_start_initial".
                stream.StreamMeta ??= new StreamMeta();
                stream.StreamMeta.Note = string.IsNullOrEmpty(stream.StreamMeta.Note)
                    ? "battle_start_initial"
                    : "battle_start_initial|" + stream.StreamMeta.Note;
                ClientDiag.V($"[Phase3.1·RemoteBattleService·stream] battle_id={stream.BattleId} round={stream.Round} actor={stream.TurnActorId} events={stream.Events.Count}");
                OnEventStreamReceived?.Invoke(stream);
            }
        }
        // stream 已入队 · 换 OnPlayerActionRequired 推玩家输入栏:
        // NextActorRequiresPlayerInput · ui 显示"轮到你行动"选择时
        if (battle.NextActorRequiresPlayerInput && !string.IsNullOrEmpty(battle.NextActorInstanceId))
        {
            // The prompt is raised after the opening streams are queued. Ordering the input after
            // their playback is left to the handlers.
            ClientDiag.V($"[RemoteBattleService·Phase5·StartBattle] 玩家方需决策 actor={battle.NextActorInstanceId} · 触 OnPlayerActionRequired(stream 已入队 · 决策将 defer 到敌方先手回放完)");
            OnPlayerActionRequired?.Invoke(battle.NextActorInstanceId);
        }
        // === 第二段·AdvanceStep 自动推下一(只在无 stream 时兜底)===
        if (_moreActionsPending && (battle.InitialEventStreams == null || battle.InitialEventStreams.Count == 0))
        {
            // Steps automatically only when no opening streams exist. Otherwise stream playback is
            // expected to drive the next step, and stepping here would race the replay.
            ClientDiag.V($"[Lockstep·A·StartBattle] 0 开战 stream · 直接 AdvanceStep 拉首个就绪单位(开场敌方先手逐个走)");
            this.AdvanceStep();
        }

        // 战斗瞬结 · 不经 AdvanceStep 的 stream 流 → 必须显式送结束帧
        if (battle.IsBattleEnded) HandleBattleEnded(battle.Winner);
    }

    /// <summary>开战绑定前置数据(StartBattle 开战 · 与续战同源都走这)</summary>
    private static void IngestBattleStartBindings(BattleSessionStartResponseDto battle)
    {
        // Null input leaves the battle-scoped caches untouched.
        if (battle == null) return;
        // Clears the previous battle's scoped visuals, statuses and sounds first, so nothing from
        // an earlier session survives into this one.
        BattleVisualCache.ClearBattleScoped();
        BattleVisualRegistry.ClearBattleScoped();
        StatusVisualRegistry.ClearBattleScoped();
        BattleSoundManager.Instance?.ClearBattleScoped();
        BattleVisualCache.Ingest(battle.BattleVisuals);
        if (battle.VisualSnapshot != null)
        {
            // The reply's VisualSnapshot serves as the initial visual snapshot only when
            // BattleVisuals carries none of its own.
            if (battle.BattleVisuals?.InitialVisualSnapshot == null)
                BattleVisualCache.IngestInitialVisualSnapshot(battle.VisualSnapshot);
        }
        if (battle.LegacyVisuals != null)
        {
            BattleVisualRegistry.IngestSlice(battle.LegacyVisuals.Effects);
            StatusVisualRegistry.IngestSlice(battle.LegacyVisuals.Statuses);
            BattleSoundManager.Instance?.IngestLegacySounds(battle.LegacyVisuals.UnitSounds, battle.LegacyVisuals.StatusSounds);
        }
        // Model views for actors, pets and units are ingested eagerly (isOnDemand false), so the
        // scene has them before the first render.
        BaseModelHd.IngestViews(battle.ActorViews, battle.ModelBindings, isOnDemand: false);
        if (battle.SummonablePets != null)
            foreach (var pet in battle.SummonablePets)
            {
                BaseModelHd.IngestView(pet.ModelView, isOnDemand: false);
                // Registers the pet's model key as an alias of its view, so a later lookup by
                // model name finds the same view.
                BaseModelHd.RegisterEntityAlias(pet.Model, pet.ModelView);
            }
        if (battle.Snapshot?.Units != null)
            foreach (var u in battle.Snapshot.Units)
            {
                BaseModelHd.IngestView(u.ModelView, isOnDemand: false);
                BaseModelHd.RegisterEntityAlias(u.ModelKey, u.ModelView);
                // When a clip is already cached for this unit number, it is ingested again with
                // the unit's model key attached.
                if (BattleVisualCache.TryGetActorClip(u.Number, null, null, out var actorClip))
                    BattleVisualCache.IngestActorClip(u.Number, actorClip, null, u.ModelKey);
            }
    }

    /// <summary>
    /// Same ingestion as at battle start, but without clearing the battle-scoped caches or the
    /// initial visual snapshot, so each action adds to the current battle's caches.
    /// </summary>
    private static void IngestBattleActionBindings(BattleSessionActionResponseDto? resp)
    {
        if (resp == null) return;
        BattleVisualCache.Ingest(resp.BattleVisuals);
        if (resp.LegacyVisuals != null)
        {
            BattleVisualRegistry.IngestSlice(resp.LegacyVisuals.Effects);
            StatusVisualRegistry.IngestSlice(resp.LegacyVisuals.Statuses);
            BattleSoundManager.Instance?.IngestLegacySounds(resp.LegacyVisuals.UnitSounds, resp.LegacyVisuals.StatusSounds);
        }
        BaseModelHd.IngestViews(resp.ActorViews, resp.ModelBindings, isOnDemand: false);
        if (resp.SummonablePets != null)
            foreach (var pet in resp.SummonablePets)
            {
                BaseModelHd.IngestView(pet.ModelView, isOnDemand: false);
                BaseModelHd.RegisterEntityAlias(pet.Model, pet.ModelView);
            }
        if (resp.Snapshot?.Units != null)
            foreach (var u in resp.Snapshot.Units)
            {
                BaseModelHd.IngestView(u.ModelView, isOnDemand: false);
                BaseModelHd.RegisterEntityAlias(u.ModelKey, u.ModelView);
                if (BattleVisualCache.TryGetActorClip(u.Number, null, null, out var actorClip))
                    BattleVisualCache.IngestActorClip(u.Number, actorClip, null, u.ModelKey);
            }
    }

    /// <summary>
    /// Updates only the snapshot, when the reply has one, and the visual and model caches. Session
    /// id, next actor, window sequence and pending flags are left as they were.
    /// </summary>
    public void ApplySandboxCommandVisualsAndSnapshot(BattleSandboxCommandResponseDto? resp)
    {
        if (resp == null) return;
        if (resp.Snapshot != null)
            _snapshot = resp.Snapshot;
        BattleVisualCache.Ingest(resp.BattleVisuals);
        if (resp.LegacyVisuals != null)
        {
            BattleVisualRegistry.IngestSlice(resp.LegacyVisuals.Effects);
            StatusVisualRegistry.IngestSlice(resp.LegacyVisuals.Statuses);
            BattleSoundManager.Instance?.IngestLegacySounds(resp.LegacyVisuals.UnitSounds, resp.LegacyVisuals.StatusSounds);
        }
        BaseModelHd.IngestViews(resp.ActorViews, resp.ModelBindings, isOnDemand: false);
        if (resp.Snapshot?.Units != null)
            foreach (var u in resp.Snapshot.Units)
            {
                BaseModelHd.IngestView(u.ModelView, isOnDemand: false);
                BaseModelHd.RegisterEntityAlias(u.ModelKey, u.ModelView);
                if (BattleVisualCache.TryGetActorClip(u.Number, null, null, out var actorClip))
                    BattleVisualCache.IngestActorClip(u.Number, actorClip, null, u.ModelKey);
            }
    }
    /// <summary>
    /// Shared by StartBattleAsync and ResumeBattle, so a new or resumed session never inherits
    /// step, prompt or settlement state from the previous one.
    /// </summary>
    private void BindBattleState(BattleSessionStartResponseDto battle)
    {
        // Resets the step interlock. Otherwise a step still marked in flight from an older session
        // would keep AdvanceStep parked forever.
        _pendingPlayerActorInstanceId = null;
        _stepInFlight = false;
        _pendingAdvance = false;
        _contentContinuePending = false;
        _resumeReadyPending = false;
        _pendingSettlement = null;
        _sessionId = battle.SessionId;
        _snapshot = battle.Snapshot;
        _visualSnapshot = battle.VisualSnapshot;
        _nextActorInstanceId = battle.NextActorInstanceId;
        _currentActionWindowSeq = battle.ActionWindowSeq;
        _nextActorWindowKind = battle.NextActorWindowKind;
        // Resetting the preview counter means a preview reply from the old session cannot match.
        // For example, an old reply carrying seq 7 will not equal the new seq 1.
        Interlocked.Exchange(ref _previewQuerySeq, 0);
        IngestBattleStartBindings(battle);
        // Each missing-presentation line is logged, pushed to system chat and raised as an event.
        // None of them stops the battle from binding.
        if (battle.InitialPresentationErrors?.Count > 0)
        {
            foreach (var line in battle.InitialPresentationErrors)
            {
                GameLog.W($"[Presentation.NONBLOCK.Initial] {line}");
                NetworkAutoload.Instance?.PushSystemChat($"#R[系统] [演出缺失] {line}#W");
                OnPresentationMissingNonBlocking?.Invoke("开战演出", line);
            }
        }
    }

    /// <summary>
    /// Binds the server state without playing any stream and without raising OnBattleSnapshotReady.
    /// Progress waits until NotifyBattleReady. The log line reads _snapshot.Units without a null
    /// check.
    /// </summary>
    public void ResumeBattle(BattleSessionStartResponseDto battle)
    {
        BindBattleState(battle);
        _moreActionsPending = false; // 不自动追进度；等 Client 自己场景/UIFlow 回来
        _resumeReadyPending = true;  // Client 回战斗 UI 后再声明战斗动作就绪
        ClientDiag.V($"[RemoteBattleService·Resume] battle={_sessionId} units={_snapshot.Units.Count}");
        // SceneManager.Instance is dereferenced without a null check here, unlike most other
        // singleton uses in this class.
        SceneManager.Instance.RestoreBattleDisplay();
    }

    /// <summary>
    /// Must be called after ResumeBattle once the battle UI is back. Calls at other times are
    /// ignored.
    /// </summary>
    public void NotifyBattleReady()
    {
        if (!_resumeReadyPending) return; // 普通战斗动作规划续推是窗口内路径 · 不能识别为 UI 就绪
        _resumeReadyPending = false;
        // The flag was already cleared, so if this RPC fails, a later NotifyBattleReady will not
        // retry it.
        _ = ConfirmResumeReadyAsync();
    }

    /// <summary>
    /// Sends a ResumeReady action, then adopts the server's visual state and more-pending flag. It
    /// then calls AdvanceStep to drain any steps the server held back.
    /// </summary>
    private async Task ConfirmResumeReadyAsync()
    {
        try
        {
            var resp = await NetworkAutoload.Instance.SendRequestAsync<BattleSessionActionRequestDto, BattleSessionActionResponseDto>(
                "battle_session_action_request",
                new BattleSessionActionRequestDto { SessionId = _sessionId!, ResumeReady = true },
                timeoutMs: 5000);
            // On refusal, nothing is ingested and no step starts, and _moreActionsPending stays
            // false from ResumeBattle.
            if (resp == null || !resp.Success)
            {
                GameLog.E($"[RemoteBattleService·Resume] ready rejected: {resp?.Reason}");
                return;
            }
            IngestBattleActionBindings(resp);
            // Replaced even if the reply carries null, and then passed to the scene as is.
            _visualSnapshot = resp.VisualSnapshot;
            BattleScene.Instance?.ApplyVisualSnapshot(_visualSnapshot);
            // ORed with _contentContinuePending, so a content continue that arrived during the
            // resume is not lost.
            _moreActionsPending = resp.MoreActionsPending || _contentContinuePending;
            ClientDiag.V($"[RemoteBattleService·Resume·Ready] battle={_sessionId} morePending={_moreActionsPending}");
            // 只有 Client 回到战斗 UI 后才解锁现有 step backlog。
            AdvanceStep();
        }
        catch (Exception e)
        {
            GameLog.E($"[RemoteBattleService·Resume] ready failed: {e.Message}");
        }
    }

    /// <summary>
    /// Only stores the reply. StartBattleAsync clears it, and no shown path reads it.
    /// </summary>
    public void SetPendingWildBattle(StartPartyBattleResponseDto battle)
    {
        _pendingWildBattle = battle;
        ClientDiag.V("[RemoteBattleService] SetPendingWildBattle · 0 用 · 新模式走 RPC · 兼容性占位");
    }

    /// <summary>
    /// Rejects a null action, a non-BattleAction action or no bound session, and only logs. No
    /// rejection event is raised on these paths.
    /// </summary>
    public void SubmitAction(object? actor, object? action)
    {
        // ============ C# 标准加固 ============
        if (action == null)
        {
            GameLog.E("[RemoteBattleService] SubmitAction · action null · 返");
            return;
        }

        // 类型强转(客户端传原 BattleAction)
        if (action is not Lordemex.SharedLogic.BattleProcess.Entities.BattleAction battleAction)
        {
            GameLog.E($"[RemoteBattleService] SubmitAction · action 类型不对 {action.GetType().Name} · 期望 BattleAction");
            return;
        }

        if (!IsInBattle)
        {
            GameLog.E("[RemoteBattleService] SubmitAction · 0 战斗中 · sessionId null");
            return;
        }

        // 玩家选技能 actor 解空
        // ①actor 传了就用 ②0 传 → 沿 _nextActorInstanceId ③再 0 → unitNum 反查本机 snapshot unit 取 InstanceId。
        string actorInstIdForSubmit;
        // Resolves the actor in order. A non-empty string is used as is. A positive int is treated
        // as a unit Number; for example, 3 picks the unit with Number 3, or falls back to
        // _nextActorInstanceId. Anything else uses _nextActorInstanceId, and an empty string is
        // still sent when that is null.
        if (actor is string actorStr && !string.IsNullOrEmpty(actorStr))
            actorInstIdForSubmit = actorStr;
        else if (actor is int unitNum && unitNum > 0)
        {
            var unit = _snapshot?.Units?.FirstOrDefault(u => u.Number == unitNum);
            actorInstIdForSubmit = unit?.InstanceId ?? _nextActorInstanceId ?? string.Empty;
        }
        else
        {
            actorInstIdForSubmit = _nextActorInstanceId ?? string.Empty;
            ClientDiag.V($"[RemoteBattleService] SubmitAction · actor=null · 沿 _nextActorInstanceId 兜底={actorInstIdForSubmit}");
        }

        // fire and forget (主线程 await 快通道 · 立即返 + 事件驱动 UI 收响应)
        _ = SubmitActionAsync(actorInstIdForSubmit, battleAction);
    }

    /// <summary>决策自动化 · auto-before-act hook 专用入口 · 客户端只发空行动 + AutoResolve=true · Server 自决 target / skillId。</summary>
    public void RequestAutoResolve(string actorInstanceId)
    {
        // Requires a bound session and a non-empty actor, and otherwise only logs.
        if (!IsInBattle)
        {
            GameLog.E("[RemoteBattleService] RequestAutoResolve · 0 战斗中 · 跳");
            return;
        }
        if (string.IsNullOrEmpty(actorInstanceId))
        {
            GameLog.E("[RemoteBattleService] RequestAutoResolve · actorInstanceId 空 · 跳");
            return;
        }
        // A null action is passed on purpose. With autoResolve true, SubmitActionAsync never reads
        // the action's fields.
        _ = SubmitActionAsync(actorInstanceId, null, autoResolve: true);
    }

    /// <summary>服务端 FormulaError 文案 + errCode(客户端无全局表 · 用可读句 + 错误码后缀)。</summary>
    private static string FormatRpcErrorDetail(int errCode, string? errMsg)
    {
        // Formats error code 7 with message "x" as "[7] x". A blank message gives the fallback
        // text with the code in parentheses.
        if (!string.IsNullOrWhiteSpace(errMsg)) return $"[{errCode}] {errMsg}";
        return $"服务端错误({errCode})";
    }

    /// <summary>
    /// Builds a rejection reply from local state, so OnActionRejected handlers can restore the
    /// input bar even when the server sent nothing. Whether player input is required is derived
    /// from _pendingPlayerActorInstanceId.
    /// </summary>
    private void RaiseLocalActionRejected(string reason)
    {
        OnActionRejected?.Invoke(new BattleSessionActionResponseDto
        {
            Success = false, Reason = reason,
            Snapshot = _snapshot, NextActorInstanceId = _nextActorInstanceId,
            NextActorRequiresPlayerInput = !string.IsNullOrEmpty(_pendingPlayerActorInstanceId),
            NextActorMultiCastCount = _nextMultiCastCount,
            MoreActionsPending = _moreActionsPending,
            ActionWindowSeq = _currentActionWindowSeq, NextActorWindowKind = _nextActorWindowKind,
        });
    }

    /// <summary>
    /// A missing connection only logs here. No rejection event is raised, so input locks held by
    /// listeners are not released on this path.
    /// </summary>
    private async Task SubmitActionAsync(string actorInstId, BattleAction? battleAction, bool autoResolve = false)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
        {
            GameLog.E("[RemoteBattleService] SubmitAction · 未连接服务器");
            return;
        }

        GameMessage? resp;
        try
        {
            // The request is built inside the try, so any exception while building it, including
            // from CapturePresentationView, becomes a local rejection instead of escaping the
            // discarded task.
            var req = new BattleSessionActionRequestDto
            {
                // SessionId null → string.Empty
                SessionId        = _sessionId ?? string.Empty,
                ActorInstanceId  = actorInstId,
                ActionWindowSeq  = _currentActionWindowSeq, // 服务端拒跨窗口 ActionWindow
                PresentationView = BattleScene.Instance!.CapturePresentationView(),
                // autoResolve=true → 服务端 BattleFormula 自决 · 全字段可空
                ActionType       = autoResolve ? string.Empty : battleAction!.Type.ToString(),
                SkillId          = autoResolve ? null : battleAction!.SkillId,
                TargetInstanceId = autoResolve ? null : battleAction!.TargetInstanceId,
                ItemId           = autoResolve ? null : battleAction!.ItemId,
                TargetSlot       = autoResolve ? 0    : battleAction!.TargetSlot,
                IsAuto           = autoResolve || battleAction!.IsAuto,
                AutoResolve      = autoResolve,
                // [黎魂·多技能入队]
                MultiCast        = autoResolve ? null : _pendingMultiCast,
            };

            // Waits up to 30 seconds. The pending multi-cast queue is cleared only after the send
            // returns, so a thrown send leaves the queue for the next submit.
            resp = await net.SendRequestRawAsync("battle_session_action_request", req, timeoutMs: 30000);
            _pendingMultiCast = null; // [黎魂·多技能入队 · 一次性弃权]
        }
        catch (Exception e)
        {
            GameLog.E($"[RemoteBattleService] SubmitAction RPC 抛 · {e.GetType().Name} · {e.Message}");
            RaiseLocalActionRejected($"行动 RPC 异常: {e.GetType().Name}");
            return;
        }
        if (resp == null)
        {
            GameLog.E("[RemoteBattleService] SubmitAction resp null · 超时 OR 未连接");
            RaiseLocalActionRejected("行动响应 null(超时)");
            return;
        }

        // An error envelope carries no session state, so the rejection reports the last local
        // snapshot, next actor and window.
        if (NetworkAutoload.TryParseError(resp, out var errCode, out var errMsg))
        {
            var detail = FormatRpcErrorDetail(errCode, errMsg);
            GameLog.E($"[RemoteBattleService] SubmitAction server error · {detail}");
            BattleLog.Warn("[RemoteBattleService·SubmitAction·REJECT] " + detail);
            OnActionRejected?.Invoke(new BattleSessionActionResponseDto
            {
                Success = false, Reason = detail,
                Snapshot = _snapshot, NextActorInstanceId = _nextActorInstanceId,
                NextActorRequiresPlayerInput = !string.IsNullOrEmpty(_pendingPlayerActorInstanceId),
                NextActorMultiCastCount = _nextMultiCastCount,
                MoreActionsPending = _moreActionsPending,
                ActionWindowSeq = _currentActionWindowSeq, NextActorWindowKind = _nextActorWindowKind,
            }); // 拒绝行动 → UnlockInput 解玩家输入锁(类型化·IIC 0反射)
            return;
        }

        // A payload that fails to deserialize is reported as a rejection with a fixed reason, so
        // the UI can unlock.
        var submitResp = Lordemex.SharedLogic.Network.Serialization.NetworkSerializer.DeserializePayload<BattleSessionActionResponseDto>(resp.Payload);
        if (submitResp == null)
        {
            GameLog.E("[RemoteBattleService] SubmitAction resp 反序列化失败");
            OnActionRejected?.Invoke(new BattleSessionActionResponseDto
            {
                Success = false, Reason = "行动回包解析失败",
                Snapshot = _snapshot, NextActorInstanceId = _nextActorInstanceId,
                NextActorRequiresPlayerInput = !string.IsNullOrEmpty(_pendingPlayerActorInstanceId),
                NextActorMultiCastCount = _nextMultiCastCount,
                MoreActionsPending = _moreActionsPending,
                ActionWindowSeq = _currentActionWindowSeq, NextActorWindowKind = _nextActorWindowKind,
            });
            return;
        }

        // A rejected submit still carries the current command window. The client adopts it, so the
        // next submit uses the fresh window sequence instead of being refused again.
        if (!submitResp.Success)
        {
            GameLog.E($"[RemoteBattleService] SubmitAction server 拒 · {submitResp.Reason}");
            BattleLog.Warn("[RemoteBattleService·SubmitAction·REJECT] " + submitResp.Reason);
            // 拒绝会话行动回包自带完整可指令窗口 · 被拒后 Client 必须能继续回到输入态。
            if (submitResp.Snapshot != null) _snapshot = submitResp.Snapshot;
            if (submitResp.VisualSnapshot != null) _visualSnapshot = submitResp.VisualSnapshot;
            _nextActorInstanceId = submitResp.NextActorInstanceId;
            _currentActionWindowSeq = submitResp.ActionWindowSeq;
            _nextActorWindowKind = submitResp.NextActorWindowKind;
            _nextMultiCastCount = submitResp.NextActorMultiCastCount;
            // OR keeps a content continue that arrived during the RPC.
            _moreActionsPending = submitResp.MoreActionsPending || _contentContinuePending;
            OnActionRejected?.Invoke(submitResp); // 拒绝行动 → UnlockInput 解玩家输入锁(类型化·IIC 0反射)
            // 客户端据 NextActorRequiresPlayerInput=true 补拉玩家输入栏
            if (submitResp.NextActorRequiresPlayerInput && !string.IsNullOrEmpty(submitResp.NextActorInstanceId))
            {
                // Records the actor awaiting input again, so RaiseLocalActionRejected and
                // GetPendingPlayerActorInstanceId stay consistent after a rejection.
                _pendingPlayerActorInstanceId = submitResp.NextActorInstanceId;
                OnPlayerActionRequired?.Invoke(submitResp.NextActorInstanceId);
            }
            return;
        }

        // Client 端同步刷新本地 snapshot + actor_id
        _snapshot = submitResp.Snapshot;
        // Unlike the rejection path, a successful reply replaces both snapshots even with null
        // values.
        _visualSnapshot = submitResp.VisualSnapshot;
        // Ingests bindings after the snapshot is stored, and before any timeline or stream event,
        // so renderers find the model views and clips they need.
        IngestBattleActionBindings(submitResp);
        if (submitResp.SummonablePets != null) _summonablePets = submitResp.SummonablePets;
        _nextActorInstanceId = submitResp.NextActorInstanceId;
        _currentActionWindowSeq = submitResp.ActionWindowSeq; // 跟服务端真窗口一致 · 0 断链
        _nextActorWindowKind = submitResp.NextActorWindowKind;
        _nextMultiCastCount = submitResp.NextActorMultiCastCount;
        // A pending content continue keeps stepping alive even if the server reports nothing more.
        _moreActionsPending = submitResp.MoreActionsPending || _contentContinuePending;
        // ContentWaiting changes only the log line. State is applied the same way in both cases.
        if (submitResp.ContentWaiting)
            ClientDiag.V("[RemoteBattleService·内容等待] 玩家指令未执行，等待服务端正文完成通知");
        else
            ClientDiag.V($"[RemoteBattleService] SubmitAction OK · nextActor={_nextActorInstanceId} morePending={_moreActionsPending} ended={submitResp.IsBattleEnded} winner={submitResp.Winner} 可召宠={_summonablePets.Count}");

        // 战后服务端行动队列逐行动结算写回·玩家方单位 sync 权威真值 · 刷新 HUD(HP/MP/死亡)
        if (submitResp.UpdatedCharacters is { Count: > 0 } afterAction)
        {
            // Writes the server's post-action values for player-side characters into the world
            // state, so the field HUD reflects HP, MP and death after the battle.
            foreach (var ch in afterAction)
                StateApplier.ApplyBattleCharResult(ch);
            ClientDiag.V($"[RemoteBattleService] 战后写回字段级真值 → ApplyBattleCharResult ×{submitResp.UpdatedCharacters.Count} · 刷大地图 HUD 血条(worn 不动)");
        }

        // A missing presentation skips the timeline and all event streams. The snapshot is applied
        // directly instead, so playback cannot stall on absent assets.
        if (submitResp.PresentationError != null)
        {
            HandlePresentationMissingNonBlocking(submitResp);
        }
        else
        {
            // 优先走服务端结构化 Timeline · 缺失时才兼容 legacy Script→stream
            if (submitResp.Timeline != null)
            {
                // The timeline is wrapped as a single event and raised before the per-unit
                // streams, so it plays first.
                OnEventStreamReceived?.Invoke(WrapTimeline(submitResp.Timeline, submitResp.ActionScript, submitResp.VisualSnapshot));
            }
            else if (submitResp.VisualSnapshot != null)
            {
                // Without a timeline, the visual snapshot is still cached so the scene can render
                // the new state.
                BattleVisualCache.IngestInitialVisualSnapshot(submitResp.VisualSnapshot);
            }

            // 服务端已执行后续单位自动结算 · 多事件流逐段入队
            {
                // Follow-up streams from units the server resolved automatically are raised in
                // reply order, each as its own stream.
                if (submitResp.EventStreams != null && submitResp.EventStreams.Count > 0)
                {
                    ClientDiag.V($"[Phase3.1·RemoteBattleService·SubmitAction·EventStreams] count={submitResp.EventStreams.Count} · 触 OnEventStreamReceived");
                    foreach (var stream in submitResp.EventStreams)
                    {
                        ClientDiag.V($"[Phase3.1·RemoteBattleService·stream] battle_id={stream.BattleId} round={stream.Round} actor={stream.TurnActorId} events={stream.Events.Count}");
                        OnEventStreamReceived?.Invoke(stream);
                    }
                }
            }
        }

        // [黎魂] NextActor 又需玩家决策 → 推 ui 输入栏
        if (submitResp.NextActorRequiresPlayerInput && !string.IsNullOrEmpty(submitResp.NextActorInstanceId))
        {
            // Set before the event, so handlers that call GetPendingPlayerActorInstanceId see the
            // new actor.
            _pendingPlayerActorInstanceId = submitResp.NextActorInstanceId;
            ClientDiag.V($"[RemoteBattleService·Phase5·SubmitAction] 玩家方需决策 actor={submitResp.NextActorInstanceId} · _pendingPlayerActorInstanceId 设 · 触 OnPlayerActionRequired");
            OnPlayerActionRequired?.Invoke(submitResp.NextActorInstanceId);
        }
        else
        {
            // Clears a stale prompt actor whenever the server does not ask for input.
            _pendingPlayerActorInstanceId = null;
        }

        // 行动节奏:有 stream 时按 stream 播 · 不另推;无 stream 且无 Timeline 时直接拉下一单位
        if (_moreActionsPending && !submitResp.NextActorRequiresPlayerInput && !submitResp.IsBattleEnded
            && (submitResp.PresentationError != null || submitResp.Timeline == null))
        {
            // Steps immediately only when nothing will play. A presentation error steps; no
            // timeline and no streams steps; streams without a timeline wait for playback. A
            // timeline without error never reaches this check.
            if (submitResp.PresentationError != null || submitResp.EventStreams == null || submitResp.EventStreams.Count == 0)
            {
                ClientDiag.V($"[Lockstep·A·SubmitAction] 本行动 0 stream · 直接 AdvanceStep 拉下一单位");
                this.AdvanceStep();
            }
        }

        // CacheSettlement decides whether the summary is kept or clears the current one.
        if (submitResp.Settlement != null)
            CacheSettlement(submitResp.Settlement);

        // 战斗结束 · event 通知
        if (submitResp.IsBattleEnded)
        {
            // Runs after settlement caching, so OnBattleEnd handlers can read PendingSettlement.
            HandleBattleEnded(submitResp.Winner);
        }
    }

    /// <summary>
    /// Ignores notices for any battle other than the bound one. Setting both flags makes
    /// AdvanceStep pass its guard even if the last reply said nothing was pending.
    /// </summary>
    public void NotifyContentContinue(string battleId)
    {
        if (_sessionId != battleId) return;
        // 正文续步不需要再次决策/战斗内动作锁 · 避免走同步步进频道后卡死
        _contentContinuePending = true;
        _moreActionsPending = true;
        // When a step is already in flight, AdvanceStep only records _pendingAdvance. The content
        // continue is then replayed after that step's reply.
        ClientDiag.V($"[RemoteBattleService·内容续步] battle={battleId} inFlight={_stepInFlight}");
        AdvanceStep();
    }

    // ====================================================================
    // 行动节奏 Client 端：AdvanceStep state machine + interlock
    // ====================================================================
    private bool _stepInFlight = false;
    /// <summary>
    /// Records an AdvanceStep call that arrived while a step was in flight, so AdvanceStepAsync can
    /// replay it once the reply is handled.
    /// </summary>
    private bool _pendingAdvance = false;
    /// <summary>
    /// Set by NotifyContentContinue and cleared right before each step RPC is sent. It is ORed into
    /// _moreActionsPending on every reply, so a continue is not swallowed by a reply that reports
    /// nothing pending.
    /// </summary>
    private bool _contentContinuePending = false;
    /// <summary>Client 主入口 · 推下一行动 · interlock 防止 多发重入</summary>
    public void AdvanceStep()
    {
        // Skipped entirely once the session is cleared, including after battle end.
        if (!IsInBattle) return;
        // Only one step RPC may be outstanding. Later calls collapse into a single pending flag
        // instead of queuing several requests.
        if (_stepInFlight)
        {
            // 上一个 AdvanceStep 还在等 ACK · 记 pending · 不重发
            _pendingAdvance = true;
            ClientDiag.V($"[Lockstep·A·AdvanceStep·跳·记pending] 已有 step 在途 · 记补发");
            return;
        }
        // Without pending work nothing is sent, and any earlier _pendingAdvance stays set.
        if (!_moreActionsPending)
        {
            ClientDiag.V($"[Lockstep·A·AdvanceStep·跳] morePending=false · 无需推进");
            return;
        }
        // The flag is set synchronously before the async call, so a second AdvanceStep in the same
        // frame is already parked.
        _pendingAdvance = false;
        _stepInFlight = true;
        _ = this.AdvanceStepAsync();
    }
    /// <summary>
    /// Sends one step request and applies the reply like a successful submit. After the finally
    /// block it decides whether to step again. Every early return inside the try skips that
    /// decision, so failures stop the chain until something calls AdvanceStep again.
    /// </summary>
    private async Task AdvanceStepAsync()
    {
        // These three results feed the continuation check after the finally block.
        var newStreamPlayback = false;
        var deferAutoAfterAck = false;
        var battleEnded = false;
        bool deferredAdvanceRequest;
        try
        {
            var net = NetworkAutoload.Instance;
            if (net == null || !net.IsOpen)
            {
                GameLog.E("[RemoteBattleService] AdvanceStep · 未连接服务器");
                return;
            }

            // 防御：发 step RPC 前先等 on/off 推送落服务端
            await AutoBattleNetClient.WaitForPendingPushAsync();
            // Runs after the pending auto-battle pushes have been awaited, so the server sees the
            // latest auto setting before it resolves the next unit.
            ClientDiag.V($"[RemoteBattleService·AdvanceStep·B保险] on/off 推送已排空(落服务端)· 放行 step 请求下一单位");

            GameMessage? resp;
            try
            {
                // Cleared before sending, so only a NotifyContentContinue that arrives during this
                // RPC sets it again and is picked up when the reply is applied.
                _contentContinuePending = false;
                // A step request carries no decision. IsStep asks the server to advance the next
                // ready unit.
                resp = await net.SendRequestRawAsync(
                    "battle_session_action_request",
                    new BattleSessionActionRequestDto
                    {
                        SessionId = _sessionId ?? string.Empty,
                        IsStep    = true,
                        PresentationView = BattleScene.Instance!.CapturePresentationView(),
                    },
                    timeoutMs: 30000);
            }
            catch (Exception e)
            {
                GameLog.E($"[RemoteBattleService] AdvanceStep RPC 抛 · {e.GetType().Name} · {e.Message}");
                return;
            }
            if (resp == null)
            {
                GameLog.E("[RemoteBattleService] AdvanceStep resp null · 超时");
                return;
            }

            if (NetworkAutoload.TryParseError(resp, out var errCode, out var errMsg))
            {
                var detail = FormatRpcErrorDetail(errCode, errMsg);
                GameLog.E($"[RemoteBattleService] AdvanceStep server error · {detail}");
                BattleLog.Warn("[RemoteBattleService·AdvanceStep·REJECT] " + detail);
                return;
            }

            var stepResp = Lordemex.SharedLogic.Network.Serialization.NetworkSerializer.DeserializePayload<BattleSessionActionResponseDto>(resp.Payload);
            if (stepResp == null)
            {
                GameLog.E("[RemoteBattleService] AdvanceStep resp 反序列化失败");
                return;
            }
            if (!stepResp.Success)
            {
                GameLog.E($"[RemoteBattleService] AdvanceStep server 拒 · {stepResp.Reason}");
                BattleLog.Warn("[RemoteBattleService·AdvanceStep·REJECT] " + stepResp.Reason);
                return;
            }

            // Replaced outright, null included, the same as on a successful submit.
            _snapshot = stepResp.Snapshot;
            _visualSnapshot = stepResp.VisualSnapshot;
            IngestBattleActionBindings(stepResp);
            if (stepResp.SummonablePets != null) _summonablePets = stepResp.SummonablePets;
            _nextActorInstanceId = stepResp.NextActorInstanceId;
            _currentActionWindowSeq = stepResp.ActionWindowSeq;
            _nextActorWindowKind = stepResp.NextActorWindowKind;
            // A content continue that came in during the RPC keeps the chain going even if the
            // server reports nothing pending.
            _moreActionsPending = stepResp.MoreActionsPending || _contentContinuePending;
            ClientDiag.V($"[RemoteBattleService] AdvanceStep OK · nextActor={_nextActorInstanceId} morePending={_moreActionsPending} ended={stepResp.IsBattleEnded} winner={stepResp.Winner}");

            // 与 SubmitAction 对称 · AdvanceStep 行动队列逐行动结算写回
            if (stepResp.UpdatedCharacters is { Count: > 0 } afterStepAction)
            {
                foreach (var ch in afterStepAction)
                    StateApplier.ApplyBattleCharResult(ch);
            }

            if (stepResp.PresentationError != null)
            {
                HandlePresentationMissingNonBlocking(stepResp);
                newStreamPlayback = false;
            }
            else
            {
                // Playback counts as started when a timeline or at least one stream exists and no
                // presentation error occurred. Playback is then expected to drive the next step.
                newStreamPlayback = stepResp.Timeline != null || (stepResp.EventStreams != null && stepResp.EventStreams.Count > 0);
                // 优先走服务端结构化 Timeline · 缺失时才兼容 legacy Script→stream
                if (stepResp.Timeline != null)
                {
                    OnEventStreamReceived?.Invoke(WrapTimeline(stepResp.Timeline, stepResp.ActionScript, stepResp.VisualSnapshot));
                }
                else if (stepResp.VisualSnapshot != null)
                {
                    BattleVisualCache.IngestInitialVisualSnapshot(stepResp.VisualSnapshot);
                }

                if (stepResp.EventStreams != null && stepResp.EventStreams.Count > 0)
                {
                    foreach (var stream in stepResp.EventStreams)
                    {
                        OnEventStreamReceived?.Invoke(stream);
                    }
                }
            }
            // Server 返 NextActorRequiresPlayerInput=true → 推 ui
            deferAutoAfterAck = stepResp.NextActorRequiresPlayerInput && !string.IsNullOrEmpty(stepResp.NextActorInstanceId);
            // The multi-cast count is refreshed only for player turns. A count above 1 asks the UI
            // for a skill queue.
            if (deferAutoAfterAck)
            {
                _nextMultiCastCount = stepResp.NextActorMultiCastCount;
                ClientDiag.V($"[黎魂·AdvanceStep] 玩家回合 actor={stepResp.NextActorInstanceId} N={_nextMultiCastCount}(N>1弹多技能队列)");
                _pendingPlayerActorInstanceId = stepResp.NextActorInstanceId;
                OnPlayerActionRequired?.Invoke(stepResp.NextActorInstanceId);
            }
            else
            {
                // Clears a stale prompt actor whenever the server does not ask for input.
                _pendingPlayerActorInstanceId = null;
            }

            // [黎魂·补推] 战后结算补推
            if (stepResp.Settlement != null)
                CacheSettlement(stepResp.Settlement);

            // Captured for the continuation check, because HandleBattleEnded clears the session
            // before that check runs.
            battleEnded = stepResp.IsBattleEnded;
            if (battleEnded)
            {
                HandleBattleEnded(stepResp.Winner);
            }
        }
        finally
        {
            // Released in finally, so a thrown exception or an early return cannot leave
            // AdvanceStep blocked.
            _stepInFlight = false;
        }

        // A call parked during this step is replayed only if work remains, no player decision is
        // awaited and the battle has not ended.
        deferredAdvanceRequest = _pendingAdvance && _moreActionsPending && !deferAutoAfterAck && !battleEnded;
        // Continues at once when nothing will play and work remains. For example, a reply with no
        // timeline, no streams and MoreActionsPending true steps again. A reply with streams waits
        // for playback, unless a parked call is replayed.
        if ((!newStreamPlayback && _moreActionsPending && !deferAutoAfterAck && !battleEnded) || deferredAdvanceRequest)
        {
            _pendingAdvance = false;
            ClientDiag.V($"[Lockstep·A·AdvanceStep] 续推 · 0stream={!newStreamPlayback} deferred={deferredAdvanceRequest} · 直接 AdvanceStep");
            this.AdvanceStep();
        }
    }

    /// <summary>行动条预刷新查询 · 旧请求晚达则丢弃</summary>
    public async Task<BattleActionBarPreviewResponseDto?> RequestActionBarPreviewAsync(BattleActionBarPreviewRequestDto request)
    {
        // Returns null without sending when no session is bound or no connection is open.
        if (request == null || string.IsNullOrEmpty(_sessionId)) return null;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        // The atomic increment gives each query a unique, rising seq, even if queries start from
        // several threads.
        var seq = Interlocked.Increment(ref _previewQuerySeq);
        request.SessionId = _sessionId;
        request.QuerySeq = seq;
        // Fills in the current window only when the caller left it at 0 or below. A caller's
        // explicit window is kept.
        if (request.ActionWindowSeq <= 0)
            request.ActionWindowSeq = _currentActionWindowSeq;
        try
        {
            // A short 2.5-second timeout. Every failure, thrown or returned, is reported as null.
            var resp = await net.SendRequestRawAsync(
                "battle_action_bar_preview_request",
                request,
                timeoutMs: 2500);
            if (resp == null) return null;
            if (NetworkAutoload.TryParseError(resp, out _, out _)) return null;
            var dto = Lordemex.SharedLogic.Network.Serialization.NetworkSerializer.DeserializePayload<BattleActionBarPreviewResponseDto>(resp.Payload);
            if (dto == null) return null;
            // Only the newest query's reply is kept. For example, if seq 4 is answered after seq 5
            // was issued, 4 differs from 5 and the stale reply returns null.
            if (dto.QuerySeq != Volatile.Read(ref _previewQuerySeq)) return null; // 旧请求晚达 · 丢弃
            return dto;
        }
        catch
        {
            return null;
        }
    }

    // ==================== 事件流 (BattleEventStream 协议对齐) ====================

    /// <summary>Wrap Timeline 到 BattleEventStream(单个 server_timeline 事件)</summary>
    private static BattleEventStream WrapTimeline(ActionTimeline timeline, ActionScript script, Lordemex.SharedLogic.Network.Dto.Game.BattleVisualSnapshotDto? actionVisualSnapshot = null)
    {
        // The timeline's own visual snapshot wins. The action's snapshot is attached through a
        // record copy only when the timeline has none and the action supplies one.
        var effective = timeline.VisualSnapshot != null || actionVisualSnapshot == null
            ? timeline
            : timeline with { VisualSnapshot = actionVisualSnapshot };
        var stream = new BattleEventStream
        {
            BattleId   = script.BattleId,
            TurnActorId = script.Root.Actor.ToString(),
        };
        // The whole timeline and its script travel as one server_timeline event, for stream
        // consumers to unpack.
        var evt = new BattleEvent { Type = "server_timeline" };
        evt.Fields["timeline"] = effective;
        evt.Fields["action_script"] = script;
        stream.Events.Add(evt);
        return stream;
    }

    /// <summary>[演出契约降级] 缺演出条目·非阻塞·跳 timeline·直推 snapshot·触反馈事件·0 阻塞</summary>
    private void HandlePresentationMissingNonBlocking(BattleSessionActionResponseDto response)
    {
        // Falls back to a fixed text when the script or rule skill is absent, so the event and the
        // log always have a skill label.
        string ruleId = response.ActionScript?.Root?.RuleSkillId ?? "未知";
        string msg = response.PresentationError ?? string.Empty;
        GameLog.W($"[Presentation.NONBLOCK] seq={response.ActionScript?.ActionSeq} skill={ruleId} reason={msg}");
        OnPresentationMissingNonBlocking?.Invoke(ruleId, msg);
        // 直接落地推 snapshot + 气泡 传入缺失说明文案
        BattleScene.Instance?.ApplyPresentationMissingNonBlocking(response.Snapshot, ruleId, msg);
    }

    /// <summary>处理战斗结束（服务端权威 · 不收 client 决策）</summary>
    private void HandleBattleEnded(string winner)
    {
        // Clears the session, both snapshots and the next actor, so IsInBattle turns false and
        // later AdvanceStep or SubmitAction calls are no-ops. Settlement is not touched.
        ClientDiag.V($"[RemoteBattleService] BattleEnded · winner={winner} · clear session");
        ContentPlayer.Instance?.ClearPendingBattleStart();
        _sessionId = null;
        _snapshot = null;
        _visualSnapshot = null;
        _nextActorInstanceId = null;
        OnBattleEnd?.Invoke(winner);
    }


    /// <summary>剧情取消导致战斗会话结束 · Client 直接清本地战斗状态</summary>
    public void ClearBattleOnNarrativeAbort()
    {
        // The pending content start is cleared even when no session is bound. The rest resets and
        // raises OnBattleEnd only when one is bound.
        ContentPlayer.Instance?.ClearPendingBattleStart();
        if (string.IsNullOrEmpty(_sessionId)) return;
        _sessionId = null;
        _snapshot = null;
        _visualSnapshot = null;
        _nextActorInstanceId = null;
        _moreActionsPending = false;
        _resumeReadyPending = false;
        _pendingPlayerActorInstanceId = null;
        OnBattleEnd?.Invoke(null);
    }

    /// <summary>玩家退战 · 补发 ExitRequest · 解 server session</summary>
    public void NotifyBattleEnded()
    {
        // Sends the exit request with the session captured now. For battles that allow escape,
        // local state is cleared at once; otherwise clearing waits for the server's answer.
        ClientDiag.V($"[RemoteBattleService] NotifyBattleEnded · sessionId='{_sessionId ?? "null"}'");
        ContentPlayer.Instance?.ClearPendingBattleStart();
        if (string.IsNullOrEmpty(_sessionId))
        {
            ClientDiag.V($"[RemoteBattleService] NotifyBattleEnded · sessionId null · 跳 ExitRequest");
            return;
        }
        // Keeps the id, snapshot and next actor, so ExitBattleAsync can restore them if the server
        // refuses the exit.
        var sentId = _sessionId;
        var rollbackSnapshot = _snapshot;
        var rollbackNextActor = _nextActorInstanceId;
        // ForbidEscape set on the snapshot means the local session stays bound until the server
        // confirms, and the battle goes on in the meantime.
        var deferredEndSignal = rollbackSnapshot?.ForbidEscape == true;
        if (!deferredEndSignal)
        {
            // 允许退出时先完成本地表现退场；禁逃时由服务端继续跑完本场
            _sessionId = null; _snapshot = null; _visualSnapshot = null; _nextActorInstanceId = null;
            // Raises the end event before the RPC, so the scene leaves at once.
            OnBattleEnd?.Invoke(null); // 触发 IBattleService.OnBattleEnd → 退战斗
        }
        // fire & track · 主线程不等 RPC · 记录完成状态·重进等待防竞态
        _exitBattleRpcTask = ExitBattleAsync(sentId, "PlayerExit", rollbackSnapshot, rollbackNextActor, deferredEndSignal);
    }

    /// <summary>退战 RPC（server-authoritative release）
    /// 服务端拒绝时恢复本地战斗状态并提示;成功时应用战后写回与结算。
    /// </summary>
    private async Task ExitBattleAsync(string sessionId, string reason,
        BattleSessionSnapshotDto? rollbackSnapshot = null, string? rollbackNextActor = null,
        bool deferredEndSignal = false)
    {
        // A missing connection returns silently. In deferred mode the local session then stays
        // bound.
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return;

        var req = new BattleSessionExitRequestDto { SessionId = sessionId, Reason = reason };
        GameMessage? resp;
        try
        {
            // Waits up to 5 seconds. Thrown exceptions and null replies are only logged, and local
            // state is neither restored nor cleared.
            resp = await net.SendRequestRawAsync("battle_session_exit_request", req, timeoutMs: 5000);
        }
        catch (Exception e)
        {
            GameLog.E($"[RemoteBattleService] ExitBattle RPC 抛 · 0 阻塞 client lifecycle · {e.Message}");
            return;
        }

        if (resp == null)
        {
            GameLog.E($"[RemoteBattleService] ExitBattle resp null · sessionId={sessionId} · 超时 OR 未连接");
            return;
        }

        // An error envelope counts as a refusal, and its payload is not deserialized.
        string? rejectedReason = null;
        if (NetworkAutoload.TryParseError(resp, out var errCode, out var errMsg))
        {
            rejectedReason = FormatRpcErrorDetail(errCode, errMsg);
            GameLog.E($"[RemoteBattleService] ExitBattle server error · sessionId={sessionId} {rejectedReason}");
        }

        var exitResp = rejectedReason == null
            ? Lordemex.SharedLogic.Network.Serialization.NetworkSerializer.DeserializePayload<BattleSessionExitResponseDto>(resp.Payload)
            : null;
        if (rejectedReason == null && exitResp == null)
        {
            GameLog.E($"[RemoteBattleService] ExitBattle resp 反序列化失败 · sessionId={sessionId}");
            return;
        }
        // The server's refusal message takes priority over the reply's reason. An empty reason
        // shows a fixed toast text.
        if (rejectedReason != null || (exitResp is { Success: false }))
        {
            var denyReason = rejectedReason ?? exitResp?.Reason ?? string.Empty;
            GameLog.W($"[RemoteBattleService] ExitBattle 被服务端拒绝 · sessionId={sessionId} reason={denyReason}");
            // 极短本地收尾窗口内若尚未清空 session，则恢复真实战斗状态。
            if (string.IsNullOrEmpty(_sessionId) && rollbackSnapshot != null)
            {
                // Restores the session, snapshot and next actor only when local state was already
                // cleared. The visual snapshot is not restored. In deferred mode the session was
                // never cleared, so nothing changes.
                _sessionId = sessionId;
                _snapshot = rollbackSnapshot;
                _nextActorInstanceId = rollbackNextActor;
            }
            ToastManager.Instance?.ShowToast("退出战斗",
                string.IsNullOrWhiteSpace(denyReason) ? "此战斗无法强退" : denyReason,
                duration: 2.5f, fadeSeconds: 0.4f, playSfx: true);
            return;
        }
        // 禁逃战斗 · 服务端确认后才清本地会话
        if (deferredEndSignal && string.Equals(_sessionId, sessionId, StringComparison.Ordinal))
        {
            // Clears only if the bound session is still the one that was exited, so a newer battle
            // is not torn down.
            _sessionId = null; _snapshot = null; _nextActorInstanceId = null;
            OnBattleEnd?.Invoke(null);
        }
        ClientDiag.V($"[RemoteBattleService] ExitBattle RPC OK · sessionId={sessionId}");

        // ESC 退战强退也带战后队列快照 · 写回玩家方单位真值
        if (exitResp?.UpdatedCharacters is { Count: > 0 } afterExit)
        {
            // Writes the server's post-battle values for player-side characters even after a
            // forced exit.
            foreach (var ch in afterExit)
                DORSAREN.Net.StateApplier.ApplyBattleCharResult(ch);
            ClientDiag.V($"[RemoteBattleService] ESC退·战后写回字段级真值 → ApplyBattleCharResult ×{exitResp.UpdatedCharacters.Count} · 刷大地图 HUD 血条(worn 不动)");
        }
        if (exitResp?.Settlement != null)
        {
            CacheSettlement(exitResp.Settlement);
        }
    }

    /// <summary>等待进行中的退战 RPC 完成(带超时)</summary>
    public async Task WaitForPendingBattleEndSyncAsync(int timeoutMs = 5500)
    {
        // Returns at once when no exit is pending or it has finished.
        var t = _exitBattleRpcTask;
        if (t == null || t.IsCompleted) return;
        try
        {
            // Waits for the exit task or the delay, whichever ends first. A timeout below 100 is
            // raised to 100 ms, so 0 waits up to 100 ms. WhenAny does not rethrow a faulted exit
            // task.
            await Task.WhenAny(t, Task.Delay(Math.Max(100, timeoutMs)));
        }
        catch (Exception e)
        {
            GameLog.W($"[RemoteBattleService] WaitForPendingBattleEndSyncAsync 异常 · {e.Message}");
        }
    }

    /// <summary>战后结算主动查询(未收/断线重连)</summary>
    public async Task<GetLatestPendingSettlementResponseDto?> QueryLatestPendingSettlementAsync(string? battleId = null)
    {
        // Requests the latest settlement after a missed push or a reconnect. The reply is returned
        // to the caller whether or not it succeeded.
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        try
        {
            var resp = await net.SendRequestAsync<GetLatestPendingSettlementRequestDto, GetLatestPendingSettlementResponseDto>(
                "battle_settlement_query_request",
                new GetLatestPendingSettlementRequestDto { BattleId = battleId },
                timeoutMs: 8000);
            if (resp is { Success: true })
            {
                // Caches the first actionable summary. Only a query without a battle id clears the
                // cache when none is actionable, so a query for one battle does not drop another
                // battle's settlement.
                var actionable = PickActionableSettlement(resp.Settlement, resp.PendingSettlements);
                if (actionable != null)
                    CacheSettlement(actionable);
                else if (string.IsNullOrEmpty(battleId))
                    _pendingSettlement = null;
            }
            return resp;
        }
        catch (Exception e)
        {
            GameLog.W($"[RemoteBattleService] QueryLatestPendingSettlementAsync 异常 · {e.Message}");
        }
        return null;
    }

    /// <summary>客户端 Ack 结算</summary>
    public async Task<AckBattleSettlementResponseDto?> AckSettlementAsync(string battleId)
    {
        // A blank battle id, a missing connection or an exception yields null.
        if (string.IsNullOrWhiteSpace(battleId)) return null;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        try
        {
            var resp = await net.SendRequestAsync<AckBattleSettlementRequestDto, AckBattleSettlementResponseDto>(
                "battle_settlement_ack_request",
                new AckBattleSettlementRequestDto { BattleId = battleId },
                timeoutMs: 8000);
            // Status 3, which IsActionableSettlement labels Skipped, clears the cache only when it
            // holds this same battle.
            if (resp is { Success: true })
            {
                if (resp.Settlement != null)
                    CacheSettlement(resp.Settlement);
                else if (resp.SettlementStatus == 3 && _pendingSettlement?.BattleId == battleId)
                    _pendingSettlement = null;
            }
            return resp;
        }
        catch (Exception e)
        {
            GameLog.W($"[RemoteBattleService] AckSettlementAsync 异常 · {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Marks the revive RPC in flight before sending, so teleport pushes that arrive meanwhile are
    /// flagged instead of suppressed. A blank option id falls back to the default parameter value.
    /// </summary>
    public async Task<ConfirmDefeatReviveResponseDto?> ConfirmReviveAsync(string battleId, string optionId = "reincarnation_1125")
    {
        if (string.IsNullOrWhiteSpace(battleId)) return null;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        _reviveRpcInFlight = true;
        _reviveTeleportPushHandled = false;
        try
        {
            var resp = await net.SendRequestAsync<ConfirmDefeatReviveRequestDto, ConfirmDefeatReviveResponseDto>(
                "battle_revive_request",
                new ConfirmDefeatReviveRequestDto
                {
                    BattleId = battleId,
                    OptionId = string.IsNullOrWhiteSpace(optionId) ? "reincarnation_1125" : optionId
                },
                timeoutMs: 8000);
            if (resp is { Success: true })
            {
                if (resp.Settlement != null)
                    CacheSettlement(resp.Settlement);
                else if (resp.SettlementStatus == 3 && _pendingSettlement?.BattleId == battleId)
                    _pendingSettlement = null;
            }
            return resp;
        }
        catch (Exception e)
        {
            GameLog.W($"[RemoteBattleService] ConfirmReviveAsync 异常 · {e.Message}");
            return null;
        }
        finally
        {
            // Cleared in finally, so a failed RPC cannot leave later teleport pushes flagged.
            _reviveRpcInFlight = false;
        }
    }

    /// <summary>
    /// Reports whether a teleport push arrived during the last revive RPC, and resets the flag, so
    /// each push is reported once.
    /// </summary>
    public bool ConsumeReviveTeleportPushHandledFlag()
    {
        var handled = _reviveTeleportPushHandled;
        _reviveTeleportPushHandled = false;
        return handled;
    }

    /// <summary>
    /// Pairs with ShouldSuppressDuplicateReviveTeleportPush. Records what was dispatched and when,
    /// for the 2000 ms duplicate window.
    /// </summary>
    public void MarkReviveTeleportDispatched(TeleportEventDto? dto)
    {
        if (dto == null) return;
        _lastReviveTeleportDispatch = (dto.SceneId, dto.X, dto.Y, Environment.TickCount64);
    }

    public bool ShouldSuppressDuplicateReviveTeleportPush(TeleportEventDto? dto)
    {
        if (dto == null) return false;
        // During the revive RPC the push is not suppressed. Its arrival is only recorded for
        // ConsumeReviveTeleportPushHandledFlag.
        if (_reviveRpcInFlight)
        {
            _reviveTeleportPushHandled = true;
            return false;
        }

        // Suppresses one push matching the last dispatch in scene, x and y within 2000 ms. For
        // example, a dispatch at tick 10000 suppresses a matching push at 11500 but not one at
        // 12100. The record is then cleared, so a second push goes through.
        if (_lastReviveTeleportDispatch is { } last
            && last.SceneId == dto.SceneId
            && last.X == dto.X
            && last.Y == dto.Y
            && Environment.TickCount64 - last.TickMs <= 2000)
        {
            _lastReviveTeleportDispatch = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The primary summary wins when actionable. Otherwise the first actionable list entry is
    /// chosen, in list order.
    /// </summary>
    private static BattleSettlementSummaryDto? PickActionableSettlement(
        BattleSettlementSummaryDto? primary,
        List<BattleSettlementSummaryDto>? list)
    {
        if (IsActionableSettlement(primary)) return primary;
        if (list != null)
        {
            foreach (var s in list)
            {
                if (IsActionableSettlement(s)) return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Status 3 is never actionable, and 1 or 2 always are. Any other status is actionable while
    /// unacked, or while a revive prompt is still unconfirmed. For example, status 0, acked, with
    /// NeedsRevivePrompt true and ReviveConfirmed false, is actionable.
    /// </summary>
    private static bool IsActionableSettlement(BattleSettlementSummaryDto? s)
    {
        if (s == null || string.IsNullOrWhiteSpace(s.BattleId)) return false;
        if (s.SettlementStatus == 3) return false; // Skipped
        if (s.SettlementStatus is 1 or 2) return true; // PartialReady / Ready
        return !s.Acked || (s.NeedsRevivePrompt && !s.ReviveConfirmed);
    }

    /// <summary>
    /// Actionable summaries replace the cache and raise the event. A non-actionable summary for the
    /// cached battle clears it and still raises the event. A non-actionable summary for any other
    /// battle is ignored.
    /// </summary>
    private void CacheSettlement(BattleSettlementSummaryDto? settlement)
    {
        if (settlement == null || string.IsNullOrWhiteSpace(settlement.BattleId)) return;
        if (IsActionableSettlement(settlement))
        {
            _pendingSettlement = settlement;
            ClientDiag.V($"[RemoteBattleService] 缓存战后结算 battleId={settlement.BattleId} victory={settlement.IsVictory} status={settlement.SettlementStatus} wipe={settlement.IsWipe} revive={settlement.NeedsRevivePrompt}");
            OnSettlementUpdated?.Invoke(settlement);
            return;
        }
        if (_pendingSettlement?.BattleId == settlement.BattleId)
        {
            _pendingSettlement = null;
            OnSettlementUpdated?.Invoke(settlement);
        }
    }

    /// <summary>Client 逐步完成通知</summary>
    public void NotifyFlowCompleted()
    {
        OnFlowCompleted?.Invoke();
    }

    /// <summary>空壳保留给 legacy callers</summary>
    public void NotifyClientAckSequenceEnd(string sequenceKey)
    {
    }

    public void AckScript(int sequenceId)
    {
    }

    // ===================== IBattleService stub methods =====================

    public void Tick(long deltaMs)
    {
    }

    // ====== IBattleService default impl stubs ====

    public IReadOnlyList<SkillSummaryData> GetAvailableSkills(int instanceId = 0)
    {
        // The int argument is matched against unit Number, not InstanceId. When nothing matches,
        // or the argument is 0 or less, the first player-side unit's skills are returned.
        if (_snapshot == null) return Array.Empty<SkillSummaryData>();
        BattleSessionUnitDto? actorUnit = null;
        if (instanceId > 0)
            actorUnit = _snapshot.Units.FirstOrDefault(u => u.Number == instanceId);
        if (actorUnit == null)
            actorUnit = _snapshot.Units.FirstOrDefault(u => u.IsPlayerSide);
        return actorUnit?.SkillSummaries ?? (IReadOnlyList<SkillSummaryData>)Array.Empty<SkillSummaryData>();
    }

    public IReadOnlyList<SkillSummaryData> GetAvailableSkillsByInstanceId(string instanceId)
    {
        ClientDiag.V($"[RemoteBattleService.GetSkills·ENTER] instId='{instanceId}' snapshot={(_snapshot != null ? $"{_snapshot.Units.Count}units" : "null")}");
        // Needs an exact InstanceId match. A miss logs every unit id in the snapshot and returns
        // an empty list instead of falling back.
        if (_snapshot == null || string.IsNullOrEmpty(instanceId)) return Array.Empty<SkillSummaryData>();
        BattleSessionUnitDto? actorUnit = null;
        foreach (var u in _snapshot.Units)
        {
            if (u.InstanceId == instanceId) { actorUnit = u; break; }
        }
        if (actorUnit == null)
        {
            GameLog.E($"[RemoteBattleService.GetSkills·NotFound] instId='{instanceId}' · snapshot units instIds=[{string.Join(",", _snapshot.Units.Select(u => u.InstanceId))}]");
            return Array.Empty<SkillSummaryData>();
        }
        ClientDiag.V($"[RemoteBattleService.GetSkills·Found] unit={actorUnit.Name} skillSummaries={actorUnit.SkillSummaries.Count} ownedSkillNames={actorUnit.OwnedSkillNames.Count} cooldowns={actorUnit.Cooldowns.Count} disableReasons={actorUnit.SkillDisableReasons?.Count ?? 0}");
        return actorUnit.SkillSummaries;
    }

    public IReadOnlyList<SkillSummaryData> GetEquipSpecialsByInstanceId(string instanceId)
    {
        // Same exact lookup as the skill query, but a miss returns an empty list without logging.
        if (_snapshot == null || string.IsNullOrEmpty(instanceId)) return Array.Empty<SkillSummaryData>();
        BattleSessionUnitDto? actorUnit = null;
        foreach (var u in _snapshot.Units)
        {
            if (u.InstanceId == instanceId) { actorUnit = u; break; }
        }
        if (actorUnit == null) return Array.Empty<SkillSummaryData>();
        ClientDiag.V($"[RemoteBattleService.GetEquipSpecials·Found] unit={actorUnit.Name} equipSpecials={actorUnit.EquipSpecialSummaries.Count}");
        return actorUnit.EquipSpecialSummaries;
    }

    /// <summary>战斗道具(药/酒)· 开战时由服务端下发</summary>
    public IReadOnlyList<ItemSummaryData> GetAvailableItems(int instanceId = 0) => _battleItems;

    /// <summary>
    /// Returns the list most recently received from the server, which is empty until a battle
    /// starts.
    /// </summary>
    public IReadOnlyList<SummonablePetDto> GetSummonablePets() => _summonablePets;

    public SkillClientHintData? GetSkillClientHint(string? skillId)
        => null;

    // 事件流回调
    public event Action<BattleEventStream>? OnEventStreamReceived;

    // 战斗态快照回调
    public event Action<BattleSessionSnapshotDto>? OnBattleSnapshotReady;

    public BattleSessionSnapshotDto? GetSnapshot() => _snapshot;

    // 玩家行动请求回调
    public event Action<string>? OnPlayerActionRequired;

    /// <summary>等待玩家决策的 actor</summary>
    private string? _pendingPlayerActorInstanceId = null;
    /// <summary>
    /// Set when a reply asks for player input and cleared otherwise. Locally built rejections read
    /// it to tell whether input is still required.
    /// </summary>
    public string? GetPendingPlayerActorInstanceId() => _pendingPlayerActorInstanceId;

    /// <summary>服务端还有待推进的行动</summary>
    private bool _moreActionsPending = false;
    public bool MoreActionsPending => _moreActionsPending;

    /// <summary>
    /// Looks units up by Number in the current snapshot. Returns null with no snapshot or no
    /// matching unit.
    /// </summary>
    public UnitHpMpData? GetUnitHpMp(int unitNumber)
    {
        if (_snapshot == null) return null;
        foreach (var u in _snapshot.Units)
        {
            if (u.Number == unitNumber)
                return new UnitHpMpData(
                    CurrentHp: u.Hp, MaxHp: u.MaxHp,
                    CurrentMp: u.Mp, MaxMp: u.MaxMp,
                    CurrentRage: u.Rage, TrueMaxHp: u.TrueMaxHp);
        }
        return null;
    }

    public IReadOnlyList<StatusDisplayMetaDto> GetAllStatusDefinitions()
        => Lordemex.Client.Battle.Data.ClientStatusCatalog.GetAll();

    /// <summary>
    /// Sides are shifted by one for display, so a unit with Side 0 is reported as side 1.
    /// </summary>
    public FormationDisplayData? GetFormationDisplay()
    {
        if (_snapshot == null) return null;
        var units = _snapshot.Units.Select(u =>
            new FormationUnitInfo(Side: u.Side + 1, Position: u.Position, Name: u.Name, Formation: u.Formation)).ToList();
        return new FormationDisplayData(
            Side1: _snapshot.FormationSide1,
            Side2: _snapshot.FormationSide2,
            Units: units,
            Summary: _snapshot.FormationSummary);
    }

    public void CycleFormation(int side)
    {
        BattleLog.Warn($"[RemoteBattleService] CycleFormation side={side} · 0 实施 · 待新 RPC(BattleSessionCycleFormationRequest)· 后续 IC");
    }
}
