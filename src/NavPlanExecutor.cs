/*
 * Drives the character through a prebuilt list of map path legs one at a time, without replanning.
 * BeginPlan stores the legs and bumps a generation counter, then ProcessCurrent starts the leg at
 * _cursor. A walking leg ends when _Process sees the leader reach _walkEndpoint, while a
 * scene-changing leg sets _waitScene and is advanced by OnSceneReady. A leg that finds
 * SceneManager still switching sets _waitClearSwitch, and _Process retries it once the switch
 * clears. After each await the code re-checks IsActive, the plan list, the cursor and _planGen, so
 * callbacks from a cancelled or replaced plan do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 跨图寻路【执行器】(纯执行,不重规划):
/// 按给定的静态分段计划逐腿推进 —— walk_to_door / arrive_final(自动走到坐标)、
/// teleport_static(切图)、use_item(用道具瞬移)、teleport_npc(经 NPC 对话传送);
/// arrive_final 走到即结束。
/// 切图类腿发出后等目标图就绪,由 OnSceneReady 把 _cursor 前移再继续下一腿;
/// 上一切图清场未完时先挂起,由 _Process 等清场完成后再继续。
/// 【打断】Cancel()(计划清空,后续的切图/瞬移都不再发生);战斗中 Suspend/Resume 暂停与续跑。
/// </summary>
public partial class NavPlanExecutor : Node
{
    /// <summary>
    /// Set in _Ready; the static Cancel, Suspend, Resume and OnSceneReady reach instance state
    /// through it, and those that read it skip that work while it is null.
    /// </summary>
    public static NavPlanExecutor Instance { get; private set; }
    /// <summary>
    /// Static so callers can test for a running plan without the instance; it is true from
    /// BeginPlan until Finish or Cancel.
    /// </summary>
    public static bool IsActive { get; private set; }

    /// <summary>
    /// The plan being run; it is replaced by reference in BeginPlan and nulled on finish or cancel,
    /// and compared by reference after awaits to detect a replaced plan.
    /// </summary>
    private List<MapPathLegDto> _legs;
    /// <summary>
    /// Index of the leg in progress, advanced only by _Process after a walk arrives or by
    /// OnSceneReady after a scene leg lands; it may reach _legs.Count, which ProcessCurrent treats
    /// as completion.
    /// </summary>
    private int _cursor;

    /// <summary>取消代次:Begin/Cancel 都自增 —— ProcessCurrent / UseItemAsync 在 await 之后比对,防两份计划交织。</summary>
    private int _planGen;

    /// <summary>当前行走腿的终点(世界坐标):取自本次行走路径的最后一点,
    /// 用于 _Process 里判定角色是否已走到该腿终点,到后才切下一腿;路径走完却离终点过远则中止。</summary>
    private Vector2 _walkEndpoint;

    /// <summary>当前是否正等某腿走完(用于区分"走到终点了"还是"还没出发")。</summary>
    private bool _waitArrival;

    /// <summary>当前等"目标图就绪后落位",落完再由 OnSceneReady 推进 cursor。</summary>
    private bool _waitScene;

    /// <summary>是否等"上一个切图清场完成"再起新腿:SceneManager.IsSwitching 仍为 true 时不发新请求,
    /// 由 _Process 等清场完成后再继续当前腿。</summary>
    private bool _waitClearSwitch;

    /// <summary>是否"计划暂停中"(战斗中断计划):计划/游标/令牌原样保留,仅停止推进与到达判定;
    /// Resume 再按当前游标续跑。</summary>
    private bool _suspended;

    /// <summary>跨图自动对话令牌:非 0 时,计划完成回报 NpcInteractionManager.OnCrossMapNavFinished,
    /// 被打断/失败回报 NpcInteractionManager.CancelCrossMapAutoTalk。0=无关联对话。</summary>
    private ulong _autoTalkToken;

    public override void _Ready()
    {
        Instance = this;
        GameLog.D("[NavPlanExecutor] _Ready autoload 就绪(纯执行)");
    }

    /// <summary>逐格坐标→世界像素:整数=格索引,取格【中心】(c+0.5)×CellSize;非整数直接 ×CellSize。</summary>
    private static float GridCoordToWorldPx(float c)
        => MathF.Abs(c - MathF.Round(c)) < 0.01f ? (c + 0.5f) * 20f : c * 20f;

    /// <summary>
    /// Replaces any running plan without calling Cancel: bumping _planGen makes the old plan's
    /// pending awaits drop out. The old auto-talk token is cancelled only when it differs from the
    /// new one, so a re-plan for the same talk keeps that talk alive. legs must not be null.
    /// </summary>
    public void BeginPlan(List<MapPathLegDto> legs, ulong autoTalkToken = 0UL)
    {
        if (IsActive && _autoTalkToken != 0UL && _autoTalkToken != autoTalkToken)
            NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(_autoTalkToken);

        _planGen++;
        _waitClearSwitch = false;
        _suspended = false;
        _autoTalkToken = autoTalkToken;
        _legs = legs;
        _cursor = 0;
        IsActive = true;
        GameLog.D($"[NavPlanExecutor] BeginPlan 腿数={legs.Count}");
        ProcessCurrent();
    }

    /// <summary>
    /// IsActive goes false and _planGen is bumped, so any awaited step or later OnSceneReady
    /// returns without acting. The token is read before being cleared so the linked NPC talk can
    /// still be told it was cancelled. Calling this while inactive does nothing.
    /// </summary>
    public static void Cancel()
    {
        if (!IsActive)
            return;

        IsActive = false;
        ulong token = Instance?._autoTalkToken ?? 0UL;
        if (Instance != null)
        {
            Instance._planGen++;
            Instance._waitArrival = false;
            Instance._waitScene = false;
            Instance._waitClearSwitch = false;
            Instance._suspended = false;
            Instance._legs = null;
            Instance._autoTalkToken = 0UL;
        }
        GameLog.D("[NavPlanExecutor] Cancel 打断自动寻路");
        if (token != 0UL)
            NpcInteractionManager.Instance?.CancelCrossMapAutoTalk(token);
    }

    /// <summary>
    /// Keeps legs, cursor and token; only _Process and the next-leg start in OnSceneReady check
    /// _suspended, so a request already sent still completes.
    /// </summary>
    public static void Suspend()
    {
        if (!IsActive || Instance == null || Instance._suspended)
            return;

        Instance._suspended = true;
        GameLog.D("[NavPlanExecutor] Suspend(战斗中暂停 · 保留计划)");
    }

    /// <summary>
    /// Restarts the leg at the current cursor from the beginning, so an interrupted walk is
    /// reissued toward the same target.
    /// </summary>
    public static void Resume()
    {
        if (!IsActive || Instance == null || !Instance._suspended)
            return;

        Instance._suspended = false;
        GameLog.D("[NavPlanExecutor] Resume(战斗结束 · 续走未完成寻路)");
        Instance.ProcessCurrent();
    }

    /// <summary>
    /// Acts only while a scene leg has set _waitScene, so duplicate or unrelated scene events
    /// cannot move the cursor.
    /// </summary>
    public static void OnSceneReady(int curScene)
    {
        if (!IsActive || Instance == null || !Instance._waitScene)
            return;

        Instance._waitScene = false;
        Instance._cursor++;
        // While suspended, the next leg is left for Resume to start.
        if (Instance._suspended)
            return;
        // If another switch is still in progress, the next leg is deferred to _Process.
        if (SceneManager.Instance?.IsSwitching ?? false)
        {
            Instance._waitClearSwitch = true;
            return;
        }
        Instance.ProcessCurrent();
    }

    /// <summary>
    /// This is async void, so awaited steps can outlive the call. The locals captured below are
    /// compared after each await, and a mismatch means Cancel, BeginPlan or a cursor move happened
    /// meanwhile, so the stale continuation stops.
    /// </summary>
    private async void ProcessCurrent()
    {
        _waitArrival = false;
        _waitScene = false;
        // A null plan or a cursor past the end counts as completion; a plan whose last leg is a
        // scene change ends this way.
        if (_legs == null || _cursor >= _legs.Count)
        {
            Finish();
            return;
        }

        MapPathLegDto leg = _legs[_cursor];
        List<MapPathLegDto> plan = _legs;
        int cursor = _cursor;
        int planGen = _planGen;

        switch (leg.Kind)
        {
            case "walk_to_door":
            case "arrive_final":
            {
                if (SceneManager.Instance?.IsSwitching ?? false)
                {
                    GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] 行走待切图清场(_isSwitching=true)");
                    _waitClearSwitch = true;
                    return;
                }

                GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] {leg.Kind} 走向({leg.WalkX},{leg.WalkY})@图{leg.Scene}");
                PartyLeader leader = PartyLeader.Instance;
                NetworkAutoload net = NetworkAutoload.Instance;
                if (net != null && net.IsOpen)
                {
                    ContentPlayer player = ContentPlayer.Instance;
                    if (player != null)
                    {
                        bool ready = await player.EnsureWorldSceneReady();
                        if (!IsActive || plan != _legs || cursor != _cursor || planGen != _planGen)
                            return;
                        // A world scene that cannot be made ready aborts the whole plan instead of
                        // walking on the wrong map.
                        if (!ready)
                        {
                            Cancel();
                            return;
                        }

                        if (ContentPlayer.RequiresWorldHost)
                        {
                            // The target goes through GridCoordToWorldPx. WalkX 3 becomes
                            // (3+0.5)×20 = 70 px, the cell centre, while 3.2 stays 3.2×20 = 64 px,
                            // and 3.5 also gives 70.
                            WorldTrajectoryDto trajectory = await player.MoveWorldTo(
                                new Vector2(GridCoordToWorldPx(leg.WalkX), GridCoordToWorldPx(leg.WalkY)));
                            if (!IsActive || plan != _legs || cursor != _cursor || planGen != _planGen)
                                return;
                            if (trajectory == null)
                            {
                                Cancel();
                                return;
                            }

                            // The last trajectory point becomes the endpoint that _Process
                            // measures arrival against.
                            WorldPointDto last = trajectory.Points[trajectory.Points.Count - 1];
                            _walkEndpoint = new Vector2((float)last.X, (float)last.Y);
                            _waitArrival = true;
                            return;
                        }
                    }
                }

                // Server waypoints are scaled by 20 without the half-cell offset, while a bare
                // WalkX/WalkY target gets the cell-centre conversion. A null leader or a refused
                // move counts as failure.
                bool moving = leader != null && (leg.Waypoints.Count > 0
                    ? leader.TryFollowServerPath(
                        leg.Waypoints.ConvertAll(point => new Vector2(point.X * 20f, point.Y * 20f)),
                        null, "linear", 0d, 0, true, true)
                    : leader.TryMoveTo(new Vector2(GridCoordToWorldPx(leg.WalkX), GridCoordToWorldPx(leg.WalkY))));
                if (!moving)
                {
                    GameLog.D($"[NavPlanExecutor] 行走失败 · scene={leg.Scene} target=({leg.WalkX},{leg.WalkY}) · 取消后续传送");
                    Cancel();
                    return;
                }

                // The endpoint is where the computed path ends rather than the requested
                // coordinate, so a target snapped to a reachable point still counts as reached.
                Vector2[] path = leader.GetCurrentPath();
                _walkEndpoint = path[path.Length - 1];
                _waitArrival = true;
                return;
            }

            case "teleport_static":
            {
                if (SceneManager.Instance?.IsSwitching ?? false)
                {
                    GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] 切图待清场(上个切图未完)");
                    _waitClearSwitch = true;
                    return;
                }

                GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] 切图 → {leg.ToScene}({leg.LandX},{leg.LandY}) layer={leg.NavLayer} exact={leg.ExactPosition}");
                // _waitScene is set before the request so that OnSceneReady can advance the cursor
                // even if it fires during the await.
                _waitScene = true;
                NetworkAutoload net = NetworkAutoload.Instance;
                // Networked, world-host or world-managed legs go through the transition request.
                // Otherwise the switch is done locally with the leg's landing cell truncated to
                // int.
                if ((net != null && net.IsOpen) || ContentPlayer.RequiresWorldHost || leg.WorldManaged)
                {
                    bool accepted = SceneManager.Instance != null
                        && await SceneManager.Instance.RequestMapTransitionAsync();
                    if (!IsActive || plan != _legs || cursor != _cursor || planGen != _planGen)
                        return;
                    // A refused request cancels the plan; an accepted one waits for OnSceneReady.
                    if (!accepted)
                        Cancel();
                    return;
                }

                SceneManager.Instance?.SwitchSceneTo(leg.ToScene, (int)leg.LandX, (int)leg.LandY, 0L, leg.ExactPosition, leg.NavLayer, null);
                return;
            }

            case "use_item":
                if (SceneManager.Instance?.IsSwitching ?? false)
                {
                    _waitClearSwitch = true;
                    return;
                }

                GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] 用道具 {leg.ItemUseKind}[{leg.EndpointIndex}] → 图{leg.ToScene}({leg.LandX},{leg.LandY})");
                _waitScene = true;
                // The task is discarded because UseItemAsync cancels on failure itself, and
                // success arrives through OnSceneReady.
                _ = UseItemAsync(leg, plan, cursor, planGen);
                return;

            case "teleport_npc":
                if (SceneManager.Instance?.IsSwitching ?? false)
                {
                    _waitClearSwitch = true;
                    return;
                }

                GameLog.D($"[NavPlanExecutor] 腿[{_cursor}] 传送NPC {leg.NpcId} 对话{leg.NpcNodeId}/{leg.NpcOptionId} → 图{leg.ToScene}({leg.LandX},{leg.LandY})");
                _waitScene = true;
                // No result is checked here, so the plan simply waits for OnSceneReady.
                DialogueClient.Instance?.AutoTeleportVia(leg.Scene, leg.NpcId, leg.NpcNodeId, leg.NpcOptionId);
                return;

            default:
                GameLog.E("[NavPlanExecutor] 未知腿类型 " + leg.Kind + " · 中止");
                Cancel();
                return;
        }
    }

    /// <summary>
    /// Runs each frame: it first retries a leg deferred by a scene switch, then checks whether the
    /// walking leg has arrived.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsActive || _suspended)
            return;

        if (_waitClearSwitch)
        {
            if (SceneManager.Instance?.IsSwitching ?? false)
                return;
            _waitClearSwitch = false;
            ProcessCurrent();
            return;
        }

        if (!_waitArrival)
            return;

        PartyLeader leader = PartyLeader.Instance;
        if (leader == null)
            return;

        int pathLength = leader.GetCurrentPath().Length;
        // The leader is still walking while it has a path and its index has not passed the end.
        if (pathLength != 0 && leader.CurrentPathIndex < pathLength)
            return;

        // The path ended more than 3 px from the endpoint, for example after an interrupted walk,
        // so the rest of the plan is abandoned.
        if (leader.GlobalPosition.DistanceTo(_walkEndpoint) > 3f)
        {
            GameLog.D($"[NavPlanExecutor] 行走中断 · position={leader.GlobalPosition} endpoint={_walkEndpoint} · 取消后续传送");
            Cancel();
            return;
        }

        _waitArrival = false;
        // arrive_final ends the plan even if more legs follow it.
        bool isFinal = _legs[_cursor].Kind == "arrive_final";
        _cursor++;
        if (isFinal)
        {
            Finish();
            return;
        }
        ProcessCurrent();
    }

    /// <summary>
    /// An unrecognised ItemUseKind counts as failure. The check after the await ignores results
    /// that arrive after the plan was cancelled or replaced.
    /// </summary>
    private async Task UseItemAsync(MapPathLegDto leg, List<MapPathLegDto> plan, int cursor, int planGen)
    {
        bool ok;
        switch (leg.ItemUseKind)
        {
            case "fly":
                ok = await FlyTeleportClient.TeleportAsync(leg.BagPage, leg.BagSlot, leg.EndpointIndex);
                break;
            case "cityflag":
                ok = await CityFlagClient.TeleportAsync(leg.BagPage, leg.BagSlot, leg.EndpointIndex);
                break;
            case "superflag":
                ok = await SuperFlagClient.TeleportAsync(leg.BagPage, leg.BagSlot, leg.EndpointIndex);
                break;
            default:
                ok = false;
                break;
        }

        if (!IsActive || plan != _legs || cursor != _cursor || planGen != _planGen)
            return;

        if (!ok)
        {
            GameLog.E($"[NavPlanExecutor] 道具传送失败 {leg.ItemUseKind}[{leg.EndpointIndex}] · 中止自动寻路");
            Cancel();
        }
    }

    /// <summary>
    /// Clears the same state as Cancel, but reports the token as finished instead of cancelled and
    /// leaves _planGen unchanged.
    /// </summary>
    private void Finish()
    {
        GameLog.D("[NavPlanExecutor] 自动寻路完成");
        ulong token = _autoTalkToken;
        IsActive = false;
        _waitArrival = false;
        _waitScene = false;
        _waitClearSwitch = false;
        _suspended = false;
        _legs = null;
        _autoTalkToken = 0UL;
        if (token != 0UL)
            NpcInteractionManager.Instance?.OnCrossMapNavFinished(token);
    }
}
