/*
 * Moves the party leader around the world and copies its facing to the whole party. It turns mouse
 * clicks, long-press follow, arrow keys and server paths into position changes each frame. Offline
 * clicks go through TryMoveTo, which builds an A* path on the grid given by SetAStarGrid, shortens
 * it with line-of-sight checks and stores it in _path and _pathIndex; when the network is open,
 * clicks go to the content player instead. TryFollowServerPath loads a server path into the same
 * buffer, along with speed, interpolation mode and jump settings, and StepMovement plays it as
 * linear, axis-snap or jump motion. StepMovement runs from _Process and checks the battle,
 * narrative and platform locks first; each of these ends playback through StopPlayback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network;
using DORSAREN.Net;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.World;

/// <summary>
/// 队长场景实体 · 对齐原版 Ys7PartyMember
/// 持有 A* 寻路网格
/// 物理层0=无碰撞 · 事件触发通过 DialogueTriggerZone
/// </summary>
public partial class PartyLeader : CharacterBody2D
{
    /// <summary>
    /// Set in _Ready, so the most recently readied leader node is the one other code reaches.
    /// </summary>
    public static PartyLeader Instance { get; private set; }

    /// <summary>步行速度(px/s)，默认取 NavTuning.WalkPxPerSec；按住 Shift 时改用
    /// NavTuning.DashPxPerSec。</summary>
    [Export]
    public float Speed = NavTuning.WalkPxPerSec;

    public bool IsMoving { get; private set; }
    /// <summary>
    /// Directions run clockwise from north, 0 to 7. SetFacing wraps any integer into that range.
    /// </summary>
    public int FacingDir { get; private set; } = 2; // 0=N 1=NE 2=E 3=SE 4=S 5=SW 6=W 7=NW

    // 移动状态
    private bool _battleFrozen;
    /// <summary>外部平台接管移动时为 true，期间停止本地移动。</summary>
    public bool PlatformMovementLocked { get; set; }
    /// <summary>服务端单节点路径自动衔接：渐变段使用 path.speed，空值沿用 NavTuning。</summary>
    private float? _serverPathSpeed;
    /// <summary>
    /// Cache key for MoveSpeedMultiplier. It starts null, so a null wardrobe JSON hits the cache at
    /// once and returns the starting multiplier of 1, the same value the parser gives for null.
    /// </summary>
    private string _cachedLeaderWardrobeJson;
    private float _cachedMoveSpeedMultiplier = 1f;
    private bool _dashing;

    // A* 寻路状态
    private AStarGrid2D _astarGrid;
    /// <summary>
    /// Position is the world-space origin of the grid and Size its width and height in cells.
    /// WorldToGrid subtracts Position and divides by 20 px per cell.
    /// </summary>
    private Rect2I _gridRegion;
    /// <summary>
    /// World-space waypoints shared by local A* paths and server playback. _pathIndex points at the
    /// next waypoint still to reach; the path is used up once it equals Count.
    /// </summary>
    private List<Vector2> _path = new();
    private int _pathIndex;
    private Vector2 _goalWorld;
    private bool _hasGoal;
    /// <summary>
    /// Lets the stuck watchdog re-issue the goal once before it gives up.
    /// </summary>
    private bool _goalRetried;
    /// <summary>
    /// Frames in a row in which TickStuckGuard saw neither movement nor approach toward the
    /// waypoint.
    /// </summary>
    private int _noProgressFrames;
    private Vector2 _lastPos;
    private float _lastDistToWaypoint = float.MaxValue;
    /// <summary>
    /// In follow mode, the mouse must move at least this many pixels from the last follow target
    /// before a new path is requested.
    /// </summary>
    private const float FollowRepathDist = 20f;
    /// <summary>跟随重寻路最小间隔(ms)—摇鼠器探测 v10：@95fps 原版按帧 52/s，新版靠节流≤6/s(-88%)。</summary>
    private const ulong FollowRepathIntervalMs = 160;

    // 长按跟随状态 v059
    [Export]
    public float FollowHoldThreshold = 0.5f;
    /// <summary>
    /// Seconds the left button has been held outside UI. Once it passes FollowHoldThreshold, follow
    /// mode starts.
    /// </summary>
    private float _leftHoldTimer;
    private bool _followMode;
    private Vector2 _lastFollowTarget;
    /// <summary>
    /// Starts at 0, so the throttle does not hold back the first follow repath.
    /// </summary>
    private ulong _lastFollowRepathMs;

    /// <summary>服务端路径回放：以 double 保存真实坐标，避免 Vector2 的 float 精度量化。</summary>
    private double _serverRealX;
    private double _serverRealY;
    /// <summary>
    /// Peak of the jump arc in jump steps. PlaySourceJumpFrame derives the leader's height from it.
    /// </summary>
    private double _serverJumpPeak;
    private string _serverInterpolation = "linear";
    /// <summary>
    /// Jump steps still to play. Each step moves a fixed share of the way to the final waypoint.
    /// </summary>
    private int _serverJumpCount;
    /// <summary>
    /// Frame time left over between fixed jump steps, in seconds.
    /// </summary>
    private double _serverJumpAccumulator;
    /// <summary>恢复窗口设置下，路径接管时即可确定朝向；无此标记时继续补码中逐帧朝向。</summary>
    private bool _serverPathHeading = true;

    // 世界输入状态
    private string _worldInputScope;
    /// <summary>
    /// Heading, dash and middle-button values last sent to the content player. CaptureWorldInput
    /// sends again only when they change or the input scope changes.
    /// </summary>
    private int _sentHeading;
    private bool _sentDash;
    private bool _sentMiddle;
    /// <summary>
    /// Set by a fresh arrow-key press in _UnhandledKeyInput. Polled arrow keys count only while it
    /// is set, and it is cleared once all four arrows are up.
    /// </summary>
    private bool _directionCaptured;

    public bool IsBattleFrozen => _battleFrozen;
    /// <summary>
    /// True when locally frozen or when the scene reports a battle. A missing SceneManager counts
    /// as not in battle.
    /// </summary>
    private bool IsBattleLocked => _battleFrozen || (SceneManager.Instance?.IsInBattle ?? false);

    /// <summary>当前寻路目标是传送点（目标格为墙但匹配当前场景传送点）。</summary>
    public bool NavigatingToTeleport { get; set; }

    /// <summary>
    /// The last waypoint, or the current position when no path is loaded.
    /// </summary>
    public Vector2 PathTarget => _path.Count > 0 ? _path[^1] : GlobalPosition;
    public int CurrentPathIndex => _pathIndex;

    /// <summary>当前队长经典装备的移动速度倍率，按形象 JSON 缓存。</summary>
    public float MoveSpeedMultiplier
    {
        get
        {
            // The wardrobe JSON string itself is the cache key, so the JSON is parsed again only
            // when the leader or their equipment string changes.
            string wardrobeJson = ResolveLeaderWardrobeJson();
            // Ordinal comparison. Two nulls count as equal, so a party with no characters keeps
            // the cached value.
            if (string.Equals(wardrobeJson, _cachedLeaderWardrobeJson, StringComparison.Ordinal))
                return _cachedMoveSpeedMultiplier;
            _cachedLeaderWardrobeJson = wardrobeJson;
            _cachedMoveSpeedMultiplier = ParseClassicMoveSpeedMultiplier(wardrobeJson);
            return _cachedMoveSpeedMultiplier;
        }
    }

    /// <summary>当前实际速度：服务端补码 path.speed 直接使用；否则 dash/walk 再乘经典装备速度倍率。</summary>
    public float CurrentSpeed =>
        _serverPathSpeed ?? (_dashing ? NavTuning.DashPxPerSec : Speed) * MoveSpeedMultiplier;

    /// <summary>返回当前队长的官方形象映射；空 JSON 是无装备的合法经典口径。</summary>
    private static string ResolveLeaderWardrobeJson()
    {
        var store = ClientStore.Instance;
        var characters = store?.Characters;
        // With no character list there is no wardrobe. The caller then gets the cached value or
        // the parser's default of 1.
        if (characters == null || characters.Count == 0) return null;
        // A layout leader id of 0 or less skips the search and falls back to the first character.
        long leaderId = store.PartyLayout?.LeaderCharacterId ?? 0;
        if (leaderId > 0)
        {
            foreach (var item in characters)
            {
                if (item.Id == leaderId) return item.OfficialWardrobeJson;
            }
        }
        // Also reached when the leader id is positive but matches no loaded character.
        return characters[0].OfficialWardrobeJson;
    }

    /// <summary>读取 classic_move_speed（字符串或数值），限制在 1~1.35；缺失或非法时为 1。</summary>
    internal static float ParseClassicMoveSpeedMultiplier(string wardrobeJson)
    {
        // Empty, blank or empty-object JSON skips parsing and gives the neutral multiplier.
        if (string.IsNullOrWhiteSpace(wardrobeJson) || wardrobeJson == "{}") return 1f;
        try
        {
            // Malformed text makes Parse throw JsonException, which the catch below turns into 1.
            using var document = JsonDocument.Parse(wardrobeJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return 1f;
            // Examples: "1.2" gives 1.2, 2 gives 1.35 after clamping, 0.8 gives 1. A string such
            // as "1,2" fails the invariant-culture parse and falls through to 1.
            if (document.RootElement.TryGetProperty("classic_move_speed", out var explicitSpeed))
            {
                if (explicitSpeed.ValueKind == JsonValueKind.String
                    && float.TryParse(
                        explicitSpeed.GetString(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out float parsed)
                    && float.IsFinite(parsed))
                {
                    return Mathf.Clamp(parsed, 1f, 1.35f);
                }
                // Only reached when the string branch failed. NaN and infinity are rejected in
                // both branches.
                if (explicitSpeed.ValueKind == JsonValueKind.Number
                    && explicitSpeed.TryGetSingle(out float numeric)
                    && float.IsFinite(numeric))
                {
                    return Mathf.Clamp(numeric, 1f, 1.35f);
                }
            }
        }
        catch (JsonException) { }
        // Also covers a missing property and values that are neither string nor number, such as
        // true or null.
        return 1f;
    }

    /// <summary>
    /// 当前这一段的队长世界坐标路径副本。
    /// </summary>
    public Vector2[] GetCurrentPath() => _path.ToArray();

    // ========== 初始化 ==========

    public override void _Ready()
    {
        Instance = this;
        // v128 co-S2-6：Speed 默认值用 NavTuning.WalkPxPerSec · 改值只改一处
        if (Mathf.IsEqualApprox(Speed, NavTuning.WalkPxPerSec)) Speed = NavTuning.WalkPxPerSec;
        GameLog.D($"[PartyLeader] _Ready 速度={Speed}px/s（walk {NavTuning.WalkPxPerSec} / dash {NavTuning.DashPxPerSec}）");
        // Alpha 0 hides the leader node itself; only the party members are drawn.
        Modulate = new Color(ClassicColorRules.WHITE, 0);  // v033: 自身不可见 · 队伍成员全员显示
        CollisionLayer = 0;   // 无碰撞层 · 事件触发通过 DialogueTriggerZone
        CollisionMask = 0;
        // Godot processes lower priority values first, so the leader moves before nodes left at
        // the default priority of 0 in the same frame.
        ProcessPriority = -20;  // v095 对齐 Java actionPriority=-20 · 比 NPC 先推进
        // With physics processing off, _PhysicsProcess does not run, and StepMovement is driven
        // only by _Process.
        SetPhysicsProcess(false);  // 时间推进改 _Process · 与移动解耦
        GameLog.D("[PartyLeader] _Ready 完成，碰撞层=1");
    }

    /// <summary>
    /// 设置 A* 寻路网格及其覆盖区域
    /// </summary>
    public void SetAStarGrid(AStarGrid2D grid, Rect2I region)
    {
        // Must be called before local pathfinding. Until then _astarGrid is null and TryMoveTo
        // returns false.
        _astarGrid = grid;
        _gridRegion = region;
    }

    // ========== 点击移动 ==========

    /// <summary>
    /// 外部调用（点击手/传送）：网络在线时交给内容播放器路由，
    /// 否则走本地 A*；不可达静默吞掉，不降级直线穿墙。
    /// </summary>
    public void MoveTo(Vector2 worldTarget)
    {
        if (IsBattleLocked) return;
        var network = NetworkAutoload.Instance;
        // If the network is open but there is no content player, this falls through to local A*.
        if (network != null && network.IsOpen)
        {
            var player = Lordemex.Client.ContentPlay.ContentPlayer.Instance;
            if (player != null)
            {
                player.RouteWorldMove(this, worldTarget);
                return;
            }
        }
        TryMoveTo(worldTarget);
    }

    /// <summary>A* 寻路 · 返回 false=不可达（网格未建/平台锁/转场/目标吸附失败/无路径）。</summary>
    public bool TryMoveTo(Vector2 worldTarget)
    {
        if (IsBattleLocked) return false;
        // World2 内容现在移动队长本体；到达前必须经过服务端确认。
        // 不可达则静默吞掉本次操作，保持在原位，并允许用户立刻再次输入/点击。
        if (Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost) return false;
        // Runs before the platform and grid checks below, so even a call rejected by them clears
        // any path already in progress.
        StopPlayback();
        // 平台强控窗口优先于普通寻路。
        if (PlatformMovementLocked || MapFlightClient.Transitioning) return false;
        if (_astarGrid == null) return false;

        // Resets the goal and the watchdog state, so an earlier attempt's retry flag and frame
        // counts do not carry over.
        _goalWorld = worldTarget;
        _hasGoal = true;
        _goalRetried = false;
        _noProgressFrames = 0;
        _lastDistToWaypoint = float.MaxValue;

        Vector2I startGrid = WorldToGrid(GlobalPosition);
        Vector2I targetGrid = WorldToGrid(worldTarget);
        // v069 修复：坐标 clamp 保底 · 任何单机分支 GoTo/MoveTo/TryMoveTo 入口都保底不越界
        targetGrid.X = Mathf.Clamp(targetGrid.X, 0, _gridRegion.Size.X - 1);
        targetGrid.Y = Mathf.Clamp(targetGrid.Y, 0, _gridRegion.Size.Y - 1);

        // v025 传送点 A*：目标格是墙且匹配当前场景传送点时标记为传送导航
        NavigatingToTeleport = _astarGrid.IsPointSolid(targetGrid) && IsTeleportPoint(targetGrid);

        // A click on a wall walks to the nearest open cell instead. For example, a solid (10,5)
        // with an open (11,5) targets (11,5).
        if (_astarGrid.IsPointSolid(targetGrid))
        {
            // 目标格是墙 · 找最近的可走格替代
            var nearest = FindNearestWalkable(targetGrid);
            if (nearest.HasValue)
                targetGrid = nearest.Value;
            else
                return false;
        }

        // Used when the leader stands in a solid cell, so A* has a valid start. If no open cell is
        // found within range, the move fails.
        if (_astarGrid.IsPointSolid(startGrid))
        {
            var nearest = FindNearestWalkable(startGrid);
            if (nearest.HasValue)
                startGrid = nearest.Value;
            else
                return false;
        }

        // Godot returns the points using the grid's own cell size and offset, and an empty array
        // when there is no route.
        Vector2[] pathPoints = _astarGrid.GetPointPath(startGrid, targetGrid);
        _path.Clear();
        _path.AddRange(pathPoints);

        // Two points are already a straight segment, so only paths of three or more are smoothed.
        if (_path.Count > 2)
            SmoothPath(_path);

        if (_path.Count > 0)
            _pathIndex = 1;  // Start from 1 — path[0] is current position in Godot's result

        // v-fix04: 若 start==target 导致 _pathIndex >= _path.Count · 拒绝无意义目标
        if (_pathIndex >= _path.Count)
            _hasGoal = false;
        else
            _lastPos = GlobalPosition;  // 初始位置 · v-fix04

        // v080: 起步瞬间转向 · 不再等下一帧 · 避免 5-15px 对角梯子
        if (_pathIndex < _path.Count)
            ApplyDirInstant(_path[_pathIndex] - GlobalPosition);
        // True for any non-empty path, including the one-point case that makes no movement.
        return _path.Count > 0;
    }

    /// <summary>v050: 点击地面/NPC 即移动并播放"点击手"标志动画。</summary>
    private void WalkToWithFx(Vector2 worldTarget)
    {
        // In flight, the request goes to the nav client in 20-px cell units. For example, world
        // (400, 260) becomes (20, 13). The click effect plays in both branches.
        if (MapFlightClient.Flying)
            NavPathClient.GoTo(SceneManager.Instance.CurrentSceneId, worldTarget.X / 20f, worldTarget.Y / 20f);
        else MoveTo(worldTarget);
        ClickMoveEffect.Spawn(worldTarget);
    }

    /// <summary>v059: 长按跟随 tick · 检测按住 + hold 阈值 + 跟随鼠标重寻路（≥20px 且 ≥160ms 节流）.</summary>
    private void TickFollow(double delta)
    {
        if ((SceneManager.Instance?.IsNarrativeInputBlocked ?? false) ||
            (Lordemex.Client.ContentPlay.ContentDialogueBar.ActiveInstance?.IsOpen ?? false))
            return;
        // 战斗无鼠标寻路（与 TryMoveTo 对称）
        if (SceneManager.Instance?.IsInBattle ?? false) return;

        bool hoverUi = UiInputGuard.IsPointerOverUI();
        bool leftDown = Input.IsMouseButtonPressed(MouseButton.Left);
        // v0161 修：hoverUi 时 0 累加 leftHoldTimer · 让按钮 qclick 完全不进 _followMode
        if (leftDown && !hoverUi)
        {
            _leftHoldTimer += (float)delta;
            if (!_followMode && _leftHoldTimer >= FollowHoldThreshold)
            {
                _followMode = true;
                var mouseNow = GetGlobalMousePosition();
                _lastFollowTarget = mouseNow;
                WalkToWithFx(mouseNow);
            }
        }
        else if (!leftDown) { _leftHoldTimer = 0; }

        if (_followMode && !hoverUi)
        {
            var mouse = GetGlobalMousePosition();
            ulong now = Time.GetTicksMsec();
            // Both limits must pass. For example, a 25-px move 200 ms after the last repath walks
            // again; the same move after 100 ms waits.
            if (mouse.DistanceTo(_lastFollowTarget) >= FollowRepathDist
                && now - _lastFollowRepathMs >= FollowRepathIntervalMs)
            {
                _lastFollowTarget = mouse;
                _lastFollowRepathMs = now;
                WalkToWithFx(mouse);
            }
        }
    }

    /// <summary>v025 检查 gridCell 是否在当前场景有匹配 TeleportPoints (传送门 A*).</summary>
    private bool IsTeleportPoint(Vector2I gridCell)
    {
        // Teleport X/Y values are compared directly with grid cells, within ±2 on each axis, which
        // gives a 5×5 window of cells around each teleport.
        if (GameData.Instance == null || SceneManager.Instance == null) return false;
        int sceneId = SceneManager.Instance.CurrentSceneId;
        foreach (var tp in GameData.Instance.TeleportPoints)
        {
            if (tp.FromScene != sceneId) continue;
            // ±2 容差 · 玩家点击可能在传送门格子周边
            if (Math.Abs(tp.X - gridCell.X) <= 2 && Math.Abs(tp.Y - gridCell.Y) <= 2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 路径平滑 —— 贪心视线缩短：A* 的 8 方向阶梯路径多折，
    /// 每个拐点都是一次队伍停顿+转向（"抖/不顺"感的主因）。
    /// 逐点向前探测最远的无碰撞直达点，跳过中间节点。
    /// </summary>
    private void SmoothPath(List<Vector2> path)
    {
        if (path.Count <= 2) return;

        // The bound reads the current Count, which shrinks as nodes are removed in later passes.
        for (int i = 0; i < path.Count - 2; i++)
        {
            int bestJ = i + 1;
            // Scans from the far end back, so the first clear line is the furthest reachable
            // point. For example, if point 4 can be seen from point 0, points 1 to 3 are removed.
            for (int j = path.Count - 1; j > i + 1; j--)
            {
                if (!HasLineObstacle(path[i], path[j]))
                {
                    bestJ = j;
                    break;
                }
            }
            int remove = bestJ - i - 1;
            if (remove > 0)
                path.RemoveRange(i + 1, remove);
        }
    }

    /// <summary>两点直线采样检查是否有障碍（步长 10px，保证不跨穿细墙）</summary>
    private bool HasLineObstacle(Vector2 from, Vector2 to)
    {
        // Samples every 10 px, half of a 20-px cell, so the line cannot skip over a one-cell wall
        // between samples.
        float dist = from.DistanceTo(to);
        // Points that are nearly the same count as clear, which avoids normalizing a zero vector.
        if (dist < 0.01f) return false;
        Vector2 dir = (to - from).Normalized();
        float step = 10f;
        // Stops 1 px short of the end, so the destination cell itself is not sampled.
        for (float d = 0; d < dist - 1f; d += step)
        {
            Vector2I cell = WorldToGrid(from + dir * d);
            if (_astarGrid.IsPointSolid(cell))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 原版停步语义：Ys7EventContext.actionEvent 直接 partyLeader.resetPath()。
    /// 这会清空队长自己的移动状态；网络模式下交给内容播放器停步。
    /// </summary>
    public void StopMove()
    {
        // In world-host mode the stop goes to the content player, and the local path is left for
        // the server's reply to replace.
        if (Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost)
        {
            // 网络合同同样将停步视为新的权威输入：旧投影到此为止，队员原地同步。
            Lordemex.Client.ContentPlay.ContentPlayer.Instance.StopWorld(null);
            return;
        }
        StopPlayback();
    }

    /// <summary>
    /// Returns every server playback mode to its default and empties the path. _hasGoal and
    /// NavigatingToTeleport are left to the callers.
    /// </summary>
    private void StopPlayback()
    {
        _serverPathSpeed = null;
        _serverInterpolation = "linear";
        _serverPathHeading = true;
        _serverJumpCount = 0;
        _serverJumpAccumulator = 0;
        // v103 AU1-3 co-C3c：幸运漩涡 OnJumpOver 完整回位——jumpCount 补码自然归 0
        // · 清 jumpHeight 同时触发 PartyMemberEntity 清 z≠0 出口 · 避免残留悬空。
        PartyManager.Instance?.Leader?.ApplyContentJumpHeight(0);
        _path.Clear();
        _pathIndex = 0;
        Velocity = Vector2.Zero;
        IsMoving = false;
    }

    /// <summary>战斗开始中断跟随：长按跟随模式被外部停掉时调 · 不留"战斗中仍跟随"残留态.</summary>
    public void CancelFollow()
    {
        if (_followMode)
            GameLog.D($"[PartyLeader.CancelFollow] _followMode true→false(战斗开始中断跟随)");
        _followMode = false;
        _leftHoldTimer = 0;
    }

    /// <summary>瞬间传送 · 转场时使用 · v024 同时停 _path</summary>
    public void TeleportTo(Vector2 worldPos)
    {
        // Sets the position before clearing playback, so no old waypoint can pull the leader back
        // toward the previous location.
        GlobalPosition = worldPos;
        StopPlayback();
    }

    // ========== 寻路循环 ==========

    public override void _Process(double delta)
    {
        StepMovement(delta);
    }

    public override void _PhysicsProcess(double delta)
    {
        StepMovement(delta);
    }

    /// <summary>战斗冻结：冻结时取消跟随、清空已发送的输入缓存并停步。</summary>
    public void SetBattleFrozen(bool frozen)
    {
        // Unfreezing only clears direction capture, so keys held through the battle do not count
        // until they are pressed again.
        _battleFrozen = frozen;
        // Direction is recaptured after pause. Back-to-back battle episodes therefore
        // cannot inherit the previous encounter's held world key into a new pre-resume gap.
        _directionCaptured = false;
        if (!frozen) return;
        // v024: 进战斗立即停步 · 否则长按跟随的 _followMode 残留"战斗中仍跟随"
        CancelFollow();
        // The resume gate deliberately ignores input during the pause, then resamples.
        // Clearing the stream/cache makes the first post-resume frame send a fresh snapshot.
        _sentHeading = 0;
        _sentDash = false;
        _sentMiddle = false;
        _hasGoal = false;
        _goalRetried = false;
        _noProgressFrames = 0;
        NavigatingToTeleport = false;
        StopPlayback();
        if (Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost)
        {
            var player = Lordemex.Client.ContentPlay.ContentPlayer.Instance;
            if (player != null) player.StopWorld(null);
        }
    }

    /// <summary>真实曲面与节点展示同帧推进；await reveal 和保真窗口期不改坐标。</summary>
    private void StepMovement(double delta)
    {
        // 战斗 tick 保险 · 入战斗时主动停跳
        if (IsBattleLocked)
        {
            CancelFollow();  // v024: 进战斗立即停步
            StopPlayback();
            return;
        }
        // 对白/剧情等待期间鼠标输入不应变成移动。
        if ((SceneManager.Instance?.IsNarrativeInputBlocked ?? false) ||
            (Lordemex.Client.ContentPlay.ContentDialogueBar.ActiveInstance?.IsOpen ?? false))
        {
            CancelFollow();
            StopPlayback();
            return;
        }
        // Runs before the platform lock check, so the content player still receives key state
        // while a platform has control.
        CaptureWorldInput();
        // 平台控制权优先于鼠标跟随、补码路径和 A* 游荡。
        if (PlatformMovementLocked || MapFlightClient.Transitioning) { StopPlayback(); return; }
        TickFollow(delta);

        // Read every frame, but it changes CurrentSpeed only when no server speed is set.
        _dashing = Input.IsKeyPressed(Key.Shift);
        // No independent PartyManager spring exists in Godot. The single leader velocity already advances all followers.

        // 路径消耗完
        if (_path.Count == 0 || _pathIndex >= _path.Count)
        {
            Velocity = Vector2.Zero;
            IsMoving = false;
            _hasGoal = false;
            return;
        }

        // 跳跃/按轴吸附：保留逐 tile 绝对落点，时间步按固定帧预算推进，不随 FPS 飘移。
        if (_serverInterpolation == "source_jump")
        {
            PlaySourceJumpFrame(delta);
            return;
        }
        if (_serverInterpolation == "source_axis_snap")
        {
            PlaySourceAxisFrame(delta);
            return;
        }

        var target = _path[_pathIndex];
        var diff = target - GlobalPosition;
        float dist = diff.Length();
        // 慢速移动时强制跳到目标 · 防浮点精度累积导致永远到不了
        float moveDist = CurrentSpeed * (float)delta;

        if (dist <= moveDist)
        {
            GlobalPosition = target;
            _pathIndex++;
            IsMoving = _pathIndex < _path.Count;
            // The teleport flag ends only when the final waypoint is reached.
            if (!IsMoving) NavigatingToTeleport = false;
            // v080: 切下一路点瞬间转向 · 走预看方向 · _path.Count-1 末点时保留
            if (IsMoving && _pathIndex < _path.Count)
            {
                // Turns toward the next waypoint as soon as this one is reached, so the leader
                // does not walk a frame in the old direction.
                if (_serverPathHeading) ApplyDirInstant(_path[_pathIndex] - GlobalPosition);
            }
            else
                _hasGoal = false;  // 到达目标 · 停转
        }
        else
        {
            GlobalPosition += diff.Normalized() * moveDist;
            IsMoving = true;
            if (_serverPathHeading) ApplyDirInstant(diff);  // v080: diff 方向 · 队长朝向
        }

        // v-fix04: 目标失守哨兵 · 静止 5 帧后重试一次 · 10 帧仍卡 → 丢目标
        if (IsMoving) TickStuckGuard();
    }

    /// <summary>v-fix04: 寻路（A*）Watchdog · 近路点 dist 且 pos 不变才算卡住.</summary>
    private void TickStuckGuard()
    {
        if (!_hasGoal) return;
        // Clamped because _pathIndex can equal Count after the last waypoint.
        int safeIdx = Mathf.Min(_pathIndex, _path.Count - 1);
        float distTgt = GlobalPosition.DistanceTo(_path[safeIdx]);
        // 有对逼 pos 变化 or 向路径点趋近 → 进展 · 归零计数
        bool progressed = GlobalPosition.DistanceTo(_lastPos) > 0.5f
                       || distTgt < _lastDistToWaypoint - 0.5f;
        _lastPos = GlobalPosition;
        _lastDistToWaypoint = distTgt;
        if (progressed) { _noProgressFrames = 0; return; }
        _noProgressFrames++;
        // v064: 10 帧放弃目标 / 5 帧重试一次
        if (_noProgressFrames >= 10)
        {
            GameLog.D($"[PartyLeader] 寻路卡住 {_noProgressFrames} 帧 · 放弃目标 {_goalWorld}");
            _hasGoal = false;
            StopMove();
        }
        else if (_noProgressFrames >= 5 && !_goalRetried)
        {
            _goalRetried = true;
            GameLog.D($"[PartyLeader] 寻路卡住 {_noProgressFrames} 帧 · 重试一次 {_goalWorld}");
            // Goes through MoveTo, so when online the retry is routed through the content player
            // rather than local A*.
            MoveTo(_goalWorld);
        }
    }

    /// <summary>v080: 队长 FacingDir 切换瞬间 · 原版 Ys7PartyMember.direction = d 直接赋值 · 现版对齐.</summary>
    private void ApplyDirInstant(Vector2 rawDir)
    {
        // Very short vectors give no reliable direction and are ignored.
        if (rawDir.LengthSquared() < 0.01f) return;
        int d = CharacterEntity.VectorToDir(rawDir.Normalized());
        // The party is updated only when the direction actually changes.
        if (d == FacingDir) return;
        FacingDir = d;
        PartyManager.Instance?.SetAllFacing(d);  // v086: 跟队全员朝向同步
    }

    public void SetFacing(int dir)
    {
        // Double modulo keeps negatives in range. For example, -1 gives 7 and 9 gives 1.
        FacingDir = ((dir % 8) + 8) % 8;
        PartyManager.Instance?.SetAllFacing(FacingDir);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (IsBattleLocked) return;  // 战斗中不接受世界输入
        if (SceneManager.Instance?.IsNarrativeInputBlocked ?? false) return;
        if (Lordemex.Client.ContentPlay.ContentDialogueBar.ActiveInstance?.IsOpen ?? false) return;
        // 仅鼠标按键事件才检查 UI 悬停 · 避免 UI 点击穿透导致队长移动
        if (@event is InputEventMouseButton && UiInputGuard.IsPointerOverUI()) return;
        // 装备拾取态：模态 · 先于一切行走输入；点击：左→确认丢弃 / 右→取消；松键忽略。
        var pickup = EquipPickupController.Instance;
        // Equipment pickup takes any left or right press before walking, marks it handled and
        // returns.
        if (pickup != null && pickup.Active
            && @event is InputEventMouseButton pmb && pmb.Pressed)
        {
            if (pmb.ButtonIndex == MouseButton.Right || pmb.ButtonIndex == MouseButton.Left)
            {
                if (pmb.ButtonIndex == MouseButton.Left) pickup.ConfirmDiscard();
                else pickup.Cancel();
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // 左键移动(直接走 WalkToWithFx · v050 含点击手标志动画)
        if (@event is InputEventMouseButton mb && mb.Pressed
            && mb.ButtonIndex == MouseButton.Left)
        {
            // v073 用户需求：单击左键立即停止长按跟随 · 避免按住松开后仍继续跟随
            if (_followMode) _followMode = false;
            // A fresh click always resets the hold timer, so follow mode needs a new 0.5 s hold to
            // start again.
            _leftHoldTimer = 0;
            // 同时取消正在执行的导航计划；
            // 否则旧计划会在鼠标移动后的下一个 tick 继续抢队长速度。
            NavPlanExecutor.Cancel();
            NpcInteractionManager.Instance?.CancelAutoTalk();
            WalkToWithFx(GetGlobalMousePosition());
            GetViewport().SetInputAsHandled();
        }
        // 右键停步并朝向点击位置
        else if (@event is InputEventMouseButton mb2 && mb2.Pressed
                 && mb2.ButtonIndex == MouseButton.Right)
        {
            NavPlanExecutor.Cancel();
            NpcInteractionManager.Instance?.CancelAutoTalk();
            _followMode = false;
            // Turns the click's viewport position into world space with the inverse canvas
            // transform. The polled mouse position is logged next to it for comparison.
            var worldTarget = GetCanvasTransform().AffineInverse()
                              * mb2.Position;
            GameLog.D($"[WorldInput.Right] viewport={mb2.Position} world={worldTarget} polled={GetGlobalMousePosition()}");
            // v054: 网络模式 · 走 ContentPlayer.StopWorld 由服务端停步并对齐.
            if (Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost)
            {
                Lordemex.Client.ContentPlay.ContentPlayer.Instance.StopWorld(worldTarget);
            }
            else
            {
                StopMove();
                var d = worldTarget - GlobalPosition;
                // A squared distance of at most 1 px² means the click is on the leader, which
                // gives no direction, so facing stays as it was.
                if (d.LengthSquared() > 1f)
                {
                    FacingDir = CharacterEntity.VectorToDir(d.Normalized());
                    PartyManager.Instance?.SetAllFacing(FacingDir);
                }
            }
            GetViewport().SetInputAsHandled();
        }
        // ALT+` 切换队长（按键重复不触发 · 战斗中不切）
        if (@event is InputEventKey kb && kb.Pressed && !kb.Echo
            && kb.Keycode == Key.Quoteleft && kb.AltPressed)
        {
            if (SceneManager.Instance?.IsInBattle ?? false) return;
            SwitchLeaderRequested();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Owner(ALT+`):一人组队无队员可换，原地无操作(禁止"切换对象=自己"的自转圈)。
    /// 本地角色数只是缓存，可能落后于服务端队伍状态，故此处只以服务器确认
    /// 结果为准；真的无队员时由服务端返回「尚未组队」并在网络故障处理器里显示。
    /// </summary>
    private void SwitchLeaderRequested()
    {
        var store = ClientStore.Instance;
        var chars = store?.Characters;
        // Switches locally only when logged out with the network closed. Otherwise the method just
        // returns.
        if (chars == null || chars.Count <= 1)
        {
            // 不要再读只说明“本地有多少角色”的缓存：同账户已有第二名队员时，
            // 此进程可能还没收到 Party Snapshot。仅离线未登录时本地直接切换；
            // 在线账户等待服务器 Snapshot 更新角色顺序。
            if (store?.IsLoggedIn != true
                && NetworkAutoload.Instance?.IsOpen != true)
                PartyManager.Instance?.SwitchToNextLeader();
            return;
        }
        // Ownership and already-ready are separate facts. While another avatar is still packing
        // its asset, the current leader remains the deterministic input/camera owner.
        if (store.ActivePartyCount <= 1) return;
        // 队伍顺序操作进行中时不重复发送
        if (CharacterOpsClient.IsPartyOrderOpInFlight) return;
        // Asks the server to make the character in slot 1 the leader. The task is not awaited, and
        // the new order arrives later from the server.
        long leaderId = chars[1].Id; // cur = 序 1, 切 = 序 0 = idx 1 互换
        DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.ICharacterService>()
               .SwitchLeaderAsync(leaderId);
    }

    public override void _Input(InputEvent @event)
    {
    }

    // ========== 内部方法 ==========

    private Vector2I WorldToGrid(Vector2 worldPos)
    {
        // For example, with region origin x 100, world x 345 gives (245)/20 = 12.25, truncated to
        // cell 12. Values off either edge are clamped to 0 or Size-1.
        int gx = Mathf.Clamp(
            (int)((worldPos.X - _gridRegion.Position.X) / 20f),
            0, _gridRegion.Size.X - 1);
        int gy = Mathf.Clamp(
            (int)((worldPos.Y - _gridRegion.Position.Y) / 20f),
            0, _gridRegion.Size.Y - 1);
        return new Vector2I(gx, gy);
    }

    private Vector2I? FindNearestWalkable(Vector2I target)
    {
        // Searches square rings of growing radius, up to 49 cells out. The target cell itself is
        // skipped, because callers only ask when it is solid.
        for (int r = 1; r < 50; r++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    // Keeps only cells on the ring's border; the inside was covered by smaller
                    // rings. The first open cell found, in dx-then-dy order, wins.
                    if (Math.Abs(dx) != r && Math.Abs(dy) != r) continue;
                    var c = new Vector2I(target.X + dx, target.Y + dy);
                    if (_gridRegion.HasPoint(c) && !_astarGrid.IsPointSolid(c))
                        return c;
                }
            }
        }
        return null;
    }

    internal void StopPlaybackOnly() => StopPlayback();

    public bool TryFollowServerPath(IEnumerable<Vector2> points, float? speed = null,
        string interpolation = "linear", double jumpPeak = 0, int jumpCount = 0, bool pathHeading = true,
        bool skipFirstPoint = true)
    {
        // StopPlayback clears the previous path first; the new mode and starting coordinates are
        // then set from the current position.
        StopPlayback();
        _serverPathSpeed = speed;
        _serverInterpolation = interpolation;
        _serverPathHeading = pathHeading;
        _serverJumpPeak = jumpPeak;
        _serverJumpCount = jumpCount;
        _serverJumpAccumulator = 0;
        _serverRealX = GlobalPosition.X;
        _serverRealY = GlobalPosition.Y;
        // On a platform lock the new mode fields stay set, but the path stays empty and nothing
        // moves.
        if (PlatformMovementLocked) return false;
        _path.AddRange(points);
        // Current point equals present position. Equal-time transition points are fully consumed,
        // so their final status/animation lands in the same tick as the last numbered point.
        _pathIndex = skipFirstPoint && _path.Count > 1 ? 1 : 0;
        // No A* goal, which keeps TickStuckGuard from stepping in on server-driven motion.
        _hasGoal = false;
        NavigatingToTeleport = false;
        IsMoving = _pathIndex < _path.Count;
        if (IsMoving && _serverPathHeading) ApplyDirInstant(_path[_pathIndex] - GlobalPosition);
        GameLog.D($"[PartyLeader.ServerPath] points={_path.Count} next={_pathIndex} skipFirst={skipFirstPoint} position={GlobalPosition} moving={IsMoving}");
        return IsMoving;
    }

    /// <summary>
    /// 源 Ys7EventContext.bajaWalk/applyPathMove/check 使用真实 double 曲面和同一个 step 参数。
    /// 不节流、不聚合、不按 Godot 帧二次减速；GlobalPosition 只是同一条几何真值的镜像。
    /// </summary>
    private void PlaySourceAxisFrame(double delta)
    {
        if (!double.IsFinite(delta) || delta <= 0) return;
        // A frame of exactly the standard budget moves speed / server frame rate; any other frame
        // moves speed × budget, capped at the maximum budget.
        double budget = Math.Clamp(delta, 0d, LocomotionTiming.FrameBudgetMaximumSeconds);
        // Same protocol budget used by the followers, so step reconstruction is not FPS-dependent.
        double maximumAdvance = Math.Abs(budget - LocomotionTiming.FrameBudgetSeconds) < 1e-9
            ? CurrentSpeed / LocomotionTiming.ServerClassicFramesPerSecond
            : CurrentSpeed * budget;
        if (!double.IsFinite(maximumAdvance) || maximumAdvance <= 0) return;
        // Uses up several waypoints in one frame if they fit. For example, an advance of 6 with
        // the next waypoint 4 away snaps to it and carries 2 toward the one after.
        while (_pathIndex < _path.Count && maximumAdvance > 1e-9)
        {
            Vector2 point = _path[_pathIndex];
            double dx = point.X - _serverRealX;
            double dy = point.Y - _serverRealY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= maximumAdvance || distance <= 1e-9)
            {
                _serverRealX = point.X;
                _serverRealY = point.Y;
                maximumAdvance -= distance;
                _pathIndex++;
                if (_pathIndex >= _path.Count) break;
                // Source turns at the following long-step start, before its move check.
                if (_serverPathHeading)
                {
                    Vector2 lookahead = _path[_pathIndex];
                    ApplyDirInstant(new Vector2(
                        (float)(lookahead.X - _serverRealX),
                        (float)(lookahead.Y - _serverRealY)));
                }
                continue;
            }
            // The remaining budget is too short to reach the waypoint, so
            // WorldMotionRules.AdvanceAxis moves toward it along its own axis rules.
            WorldMotionRules.AdvanceAxis(ref _serverRealX, ref _serverRealY, point.X, point.Y, maximumAdvance);
            // First partial source tick turns from the arrived segment to the remaining destination.
            if (_serverPathHeading) ApplyDirInstant(new Vector2((float)dx, (float)dy));
            maximumAdvance = 0;
            break;
        }
        // Mirror the exact double coordinate. A rounded double difference can be 1.5876e-15;
        // Vector2 therefore differs from the source axis while still sharing the same true state.
        GlobalPosition = new Vector2((float)_serverRealX, (float)_serverRealY);
        IsMoving = _pathIndex < _path.Count;
        if (!IsMoving)
        {
            // Reveal/scene-wait advances _Process while SceneManager.IsSwitching is true.
            // Clearing IsMoving alone leaves that await in a ten-second timeout; the path is empty.
            _hasGoal = false;
            NavigatingToTeleport = false;
        }
    }

    private void PlaySourceJumpFrame(double delta)
    {
        if (!double.IsFinite(delta) || delta <= 0) return;
        // A jump with no steps finishes at once, leaving the leader where it is.
        if (_serverJumpCount <= 0)
        {
            _pathIndex = _path.Count;
            _serverJumpAccumulator = 0;
            IsMoving = false;
            _hasGoal = false;
            NavigatingToTeleport = false;
            return;
        }
        double budget = Math.Clamp(delta, 0d, LocomotionTiming.FrameBudgetMaximumSeconds);
        int steps;
        // A standard frame with nothing stored plays exactly one step. Otherwise time builds up;
        // for example, 2.5 budgets stored give 2 steps and keep 0.5.
        if (Math.Abs(budget - LocomotionTiming.FrameBudgetSeconds) < 1e-9
            && _serverJumpAccumulator <= 1e-9)
        {
            steps = 1;
        }
        else
        {
            _serverJumpAccumulator += budget;
            steps = (int)Math.Floor((_serverJumpAccumulator + 1e-9)
                / LocomotionTiming.FrameBudgetSeconds);
            if (steps > 0) _serverJumpAccumulator = Math.Max(
                0,
                _serverJumpAccumulator - steps * LocomotionTiming.FrameBudgetSeconds);
        }
        if (steps <= 0)
        {
            IsMoving = true;
            return;
        }
        // Each step moves 1/(count+1) of the remaining distance. For example, x 0 toward 8 over 4
        // steps lands on 2, 4, 6 and 8, evenly spaced.
        var destination = _path[_path.Count - 1];
        for (int index = 0; index < steps && _serverJumpCount > 0; index++)
        {
            _serverJumpCount--;
            _serverRealX = (_serverRealX * _serverJumpCount + destination.X) / (_serverJumpCount + 1);
            _serverRealY = (_serverRealY * _serverJumpCount + destination.Y) / (_serverJumpCount + 1);
        }
        GlobalPosition = new Vector2((float)_serverRealX, (float)_serverRealY);
        // A parabola that is zero when the count is 0 or twice the peak. With peak 2 the heights
        // go 1.5, 2, 1.5, 0 as the count falls from 3 to 0.
        double height = (_serverJumpPeak * _serverJumpPeak
                         - Math.Pow(Math.Abs(_serverJumpCount - _serverJumpPeak), 2)) / 2;
        PartyManager.Instance?.Leader?.ApplyContentJumpHeight((float)height);
        if (_serverJumpCount <= 0)
        {
            _pathIndex = _path.Count;
            _serverJumpAccumulator = 0;
            IsMoving = false;
            _hasGoal = false;
            NavigatingToTeleport = false;
        }
        else IsMoving = true;
    }

    /// <summary>
    /// 世界主机模式下，方向键按下事件（非重复）标记方向输入已捕获；
    /// 仅靠轮询可能漏掉单帧内按下又松开的按键。
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent input)
    {
        if (IsBattleLocked || SceneManager.Instance?.IsInMovieTheaterInputBlocked == true) return;
        if (!Lordemex.Client.ContentPlay.ContentPlayer.RequiresWorldHost
            || input is not InputEventKey { Pressed: true, Echo: false,
                PhysicalKeycode: Key.Left or Key.Up or Key.Right or Key.Down }) return;
        // A press and release inside one frame can be missed by polling; this flag still lets the
        // next poll count it.
        _directionCaptured = true;
        GetViewport().SetInputAsHandled();
    }

    /// <summary>轮询方向键/Shift/中键，状态或输入范围变化时发送给内容播放器；
    /// 方向按小键盘布局编码（8=上 2=下 4=左 6=右，0=无）。</summary>
    private void CaptureWorldInput()
    {
        if (IsBattleLocked)
        {
            _directionCaptured = false;
            return;
        }
        var player = Lordemex.Client.ContentPlay.ContentPlayer.Instance;
        string scope = player?.WorldInputScope;
        // With no scope the stored scope is cleared, so the next non-null scope counts as changed
        // and the state is sent again.
        if (scope == null)
        {
            _worldInputScope = null;
            return;
        }
        bool scopeChanged = _worldInputScope != scope;
        _worldInputScope = scope;
        var focus = GetTree().Root.GuiGetFocusOwner();
        // Direction counts only after a captured press, and only with no modal, text field focus,
        // battle, scene switch or equipment pickup.
        bool gameplayInput = _directionCaptured && !ClassicPanelTemplate.AnyModalOpen
            && focus is not (LineEdit or TextEdit) && SceneManager.Instance is { } scene
            && !scene.IsInBattle && !scene.IsSwitching
            && (EquipPickupController.Instance?.Active != true);
        // Opposite keys cancel each other. For example, Left and Right together give east 0.
        int east = gameplayInput ? (Input.IsPhysicalKeyPressed(Key.Right) ? 1 : 0)
            - (Input.IsPhysicalKeyPressed(Key.Left) ? 1 : 0) : 0;
        int south = gameplayInput ? (Input.IsPhysicalKeyPressed(Key.Down) ? 1 : 0)
            - (Input.IsPhysicalKeyPressed(Key.Up) ? 1 : 0) : 0;
        // Cleared after the keys are read, so the frame in which the last arrow is released still
        // sends a zero heading.
        if (!Input.IsPhysicalKeyPressed(Key.Left) && !Input.IsPhysicalKeyPressed(Key.Right)
            && !Input.IsPhysicalKeyPressed(Key.Up) && !Input.IsPhysicalKeyPressed(Key.Down))
            _directionCaptured = false;
        // Numpad layout. For example, Right with Up gives east 1 and south -1, which is 9; no keys
        // give 0.
        int heading = east switch
        {
            < 0 when south < 0 => 7, < 0 when south == 0 => 4, < 0 when south > 0 => 1,
            0 when south < 0 => 8, 0 when south > 0 => 2, > 0 when south < 0 => 9,
            > 0 when south == 0 => 6, > 0 when south > 0 => 3, _ => 0,
        };
        // Dash is only reported together with a direction, so Shift alone sends no change.
        bool dash = heading != 0 && Input.IsPhysicalKeyPressed(Key.Shift);
        if (scopeChanged || heading != _sentHeading || dash != _sentDash)
        {
            _sentHeading = heading;
            _sentDash = dash;
            player.DirectionWorld(heading, dash);
        }
        // The middle button is not limited by the gameplay gate; it is sent whenever a world input
        // scope exists.
        bool middle = Input.IsMouseButtonPressed(MouseButton.Middle);
        if (scopeChanged || middle != _sentMiddle)
        {
            _sentMiddle = middle;
            player.MiddleWorld(middle);
        }
    }
}
