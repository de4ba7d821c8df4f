/*
 * Routes world-space player input (left clicks and Space) and per-frame hover checks to NPCs,
 * content spawns, chests, roaming monsters and map triggers. A click on a target that is out of
 * range becomes a pending target: the party leader is asked to walk there, and _Process re-checks
 * the distance every frame. Pending NPC talk, same-map or cross-map auto-talk, monster encounters
 * and chest opens each live in their own fields, and ClearPendingInteractions resets all of them
 * together. Chest opens and monster encounters are async server requests. Each one captures the
 * scene and connection identity before awaiting, and drops or resyncs the reply if that identity
 * has changed; _ExitTree cancels them through a shared lifecycle token.
 */
using DORSAREN.Autoload;
using Godot;
using Godot.Bridge;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.ContentPlay;

public partial class NpcInteractionManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node, so an older
    /// instance leaving the tree cannot null out a newer one.
    /// </summary>
    public static NpcInteractionManager Instance { get; private set; }

    // 交互距离(像素)
    private const float INTERACT_DIST = 400;
    /// <summary>
    /// Fallback radius handed to ContentPlayer.InteractionRadius for click, pending and auto talk;
    /// the value that call returns is what distances are compared against.
    /// </summary>
    private const float TALK_DIST = 50;      // 点击 NPC 触发对话的距离
    /// <summary>
    /// Space uses the smaller of this value and the radius InteractionRadius returns, so a content
    /// radius of 200 still gives 150 while a radius of 80 gives 80.
    /// </summary>
    private const float SPACE_DIST = 150;    // 空格朝向交互距离

    // 玩家节点
    private PartyLeader _player;
    /// <summary>
    /// Kept so the previous NPC can be un-highlighted when the NPC under the mouse changes.
    /// </summary>
    private NpcData _hoveredNpc;

    // 待交互的 NPC(点击后航点到达后自动触发对话)
    private NpcData _pendingTalkNpc;
    /// <summary>
    /// True when the pending NPC is content-bound or has a content-placed entity; CheckPendingTalk
    /// then drops the request once that entity is gone from the current scene.
    /// </summary>
    private bool _pendingTalkUsesEntity;
    /// <summary>
    /// Movement state from the previous frame; a change from moving to stopped while still out of
    /// range is read as a blocked walk.
    /// </summary>
    private bool _wasMoving;
    /// <summary>
    /// Holds at most one auto-talk request; arming replaces the old one, and OpenDialogue or
    /// CancelAutoTalk clears it.
    /// </summary>
    private PendingAutoTalkRequest _pendingAutoTalk;
    /// <summary>
    /// Counter for cross-map tokens; the value 0 is reserved to mean "no token" and is skipped when
    /// the counter wraps.
    /// </summary>
    private ulong _nextAutoTalkToken;
    /// <summary>
    /// Created lazily; _ExitTree swaps it out, then cancels and disposes it.
    /// </summary>
    private CancellationTokenSource _lifecycleCts;
    /// <summary>
    /// Returns the token of the current source, creating a new source if none exists.
    /// </summary>
    private CancellationToken GetLifecycleToken() =>
        (_lifecycleCts ??= new CancellationTokenSource()).Token;

    /// <summary>
    /// A pending auto-talk target. Cross-map requests wait for OnCrossMapNavFinished with a
    /// matching NavToken; same-map requests are evaluated every frame by CheckPendingAutoTalk.
    /// </summary>
    private sealed class PendingAutoTalkRequest
    {
        /// <summary>
        /// Scene the NPC must be in; the request is dropped if the current scene differs when it is
        /// checked.
        /// </summary>
        public int SceneId;
        /// <summary>
        /// Grid coordinates multiplied by 20, so grid (3,5) becomes world (60,100).
        /// </summary>
        public Vector2 TargetWorld;
        public string Label;
        public string NpcKey;
        /// <summary>
        /// NPC chosen when the request was armed; it may be replaced when the cross-map leg
        /// finishes.
        /// </summary>
        public NpcData ResolvedNpc;
        public bool CrossMap;
        /// <summary>
        /// Set once the player is seen moving; this separates "walked and stopped" from "never
        /// started moving".
        /// </summary>
        public bool SawMoving;
        /// <summary>
        /// Seconds since arming, or since the cross-map leg ended; drives the 120 s, 45 s and 0.45
        /// s limits.
        /// </summary>
        public double ElapsedSec;
        /// <summary>
        /// Only meaningful when CrossMap is set; stays 0 for same-map requests.
        /// </summary>
        public ulong NavToken;
    }

    public override void _Ready()
    {
        Instance = this;
        // The source may already exist if GetLifecycleToken ran before _Ready.
        _lifecycleCts ??= new CancellationTokenSource();
        // If the event bus does not exist yet at this point, this node never subscribes to
        // coordinate navigation.
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.NavigateToCoordRequested += OnNavigateToCoordRequested;
    }

    public override void _ExitTree()
    {
        // Exchange detaches the source in one step, so a later GetLifecycleToken call creates a
        // fresh source instead of reading a disposed one.
        CancellationTokenSource oldCts = Interlocked.Exchange(ref _lifecycleCts, null);
        if (oldCts != null)
        {
            // Cancelling lets in-flight chest and monster requests stop; both also re-check the
            // token after their await.
            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }
        if (Instance == this)
            Instance = null;
        // Unsubscribes to mirror _Ready, so the bus no longer calls into a node that has left the
        // tree.
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.NavigateToCoordRequested -= OnNavigateToCoordRequested;
    }

    /// <summary>
    /// Fire-and-forget wrapper: the observer task is discarded, but it awaits the work, so failures
    /// are logged rather than left unobserved.
    /// </summary>
    private static void RunObservedAsync(Task task, string operationName)
    {
        _ = ObserveTaskAsync(task, operationName);
    }

    private static async Task ObserveTaskAsync(Task task, string operationName)
    {
        // Cancellation is logged at debug level; any other exception is logged as an error and not
        // rethrown.
        try { await task; }
        catch (OperationCanceledException) { GameLog.D($"[NpcInteraction] {operationName} 已取消"); }
        catch (Exception ex) { GameLog.E($"[NpcInteraction] {operationName} 未捕获异常 · {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Grid coordinates times 20 give world pixels; for example, (10,4) moves the leader to
    /// (200,80).
    /// </summary>
    private void OnNavigateToCoordRequested(int x, int y)
    {
        // The leader is looked up lazily because it may not exist at _Ready; if it is still null,
        // no move happens but the log line still runs.
        _player ??= PartyLeader.Instance;
        _player?.MoveTo(new Vector2(x * 20, y * 20));
        GameLog.D($"[NpcInteraction] NavigateToCoord ({x},{y}) → world ({x * 20},{y * 20})");
    }

    public override void _Process(double delta)
    {
        // 战中：战斗目标高亮职责在 BattleNpcInteractionManager，
        // 此处短路避免 NPC/传送门/怪/宝箱光环叠画（沿 v0.0.150 鼠标穿透修）
        if (SceneManager.Instance?.IsInBattle == true) return;
        // Narrative playback or an open dialogue bar freezes hover and all pending checks until it
        // ends.
        if (SceneManager.Instance?.IsNarrativeInputBlocked == true ||
            ContentDialogueBar.ActiveInstance?.IsOpen == true) return;
        // Without a scene manager the switching and commit guard is skipped and processing
        // continues.
        if (SceneManager.Instance != null)
        {
            if (SceneManager.Instance.IsSwitchingScene || !SceneManager.Instance.IsSceneCommitted)
                return;
        }
        // Retried every frame until the leader exists; the methods below tolerate a null player.
        _player ??= PartyLeader.Instance;

        // NPC and chest hover are refreshed first because the map-trigger hover below is shown
        // only when neither of them is hovered.
        UpdateHover();
        UpdateChestHover();
        // D7·M9：内容事件悬停高亮（战/过场下已被上面的短路挡住）
        ContentSpawnManager.Instance?.SetHoverAt(GetWorldMousePos());
        // 场景传送点（WorldScene.map_triggers）悬停高亮；
        // 与怪/宝箱/NPC 互斥——看起来点中了谁就只高亮谁
        if (_hoveredNpc == null && _hoveredChestId == null)
            WorldMapTriggerManager.Instance?.UpdateHoverAt(GetWorldMousePos());
        else
            WorldMapTriggerManager.Instance?.ClearHover();
        // The four pending checks are independent; each returns at once when its own target field
        // is empty.
        CheckPendingTalk();
        // delta is added to the auto-talk request's elapsed time, which drives its timeouts.
        CheckPendingAutoTalk(delta);
        CheckPendingMobEncounter();
        CheckPendingChestOpen();
    }

    public override void _Input(InputEvent @event)
    {
        // E13：装备 pickup-drop 光标流程主导中时不拦截 NPC 交互
        if (EquipPickupController.Instance?.Active == true) return;
        // 最上层官方 UI 打开时，世界点击不再穿透（防和官方 UI 干重复事、防鼠标通过窗口点 NPC）
        if (ClassicPanelTemplate.AnyModalOpen ||
            OfficialConfirmModal.AnyActiveModal ||
            OfficialBuyingConfirmModal.AnyActiveModal) return;
        // 战中：引擎 SendMouseClick 已被 _UnhandledInput 拦截，但 _Input 不会被守卫短路，
        // 直接 GetWorldMousePos().DistanceTo()/ClickPosition.y 会撞 _player==null NRE（沿 v0.0.150 鼠标穿透修）
        if (SceneManager.Instance != null && SceneManager.Instance.IsInBattle)
        {
            // During battle every event returns here; only pressed mouse buttons and non-repeat
            // Space presses are logged.
            if (@event is InputEventMouseButton mb && mb.Pressed) { GameLog.D("[NpcInteraction] 战斗中跳过 _Input · IsInBattle=true · 沿 v0.0.150 鼠标穿透修"); return; }
            if (@event is InputEventKey kb && kb.Pressed && !kb.Echo && kb.Keycode == Key.Space) { GameLog.D("[NpcInteraction] 战斗中跳过 _Input · IsInBattle=true · 沿 v0.0.150 鼠标穿透修"); return; }
            return;
        }
        // 内容收包/过场中禁用玩家输入
        if (SceneManager.Instance?.IsNarrativeInputBlocked == true ||
            ContentDialogueBar.ActiveInstance?.IsOpen == true) return;
        // Without a scene manager, clicks and Space are processed with no scene-state guard.
        if (SceneManager.Instance != null)
        {
            // 切场景中或场景未提交时不响应点击/空格
            if (SceneManager.Instance.IsSwitchingScene || !SceneManager.Instance.IsSceneCommitted)
                return;
        }

        // 屏蔽引擎级 UI 输入穿透: 鼠标在 UIRoot Control 候选热区(矩形+实 Polygon2D 投影)
        // 上时本次 _Input 视为「被 UI 捕获」，不再命中 NPC/怪/宝箱世界目标。
        // 仅限鼠标按键，空格走另一分支。跨平台一方案 (Win/Mac/Android/iOS)。
        if (@event is InputEventMouseButton && UiInputGuard.IsPointerOverUI())
        {
            // Only presses are logged, but releases over UI also return here.
            if ((@event as InputEventMouseButton)?.Pressed == true)
                GameLog.D("[NpcInteraction] 指针在 UI 上 · 跳过点击(防穿透 · UiInputGuard)");
            return;
        }

        // Targets are tried in a fixed priority: NPC, content spawn, chest, monster, then map
        // trigger. The first hit consumes the event, so a lower-priority target under the same
        // point is ignored.
        if (@event is InputEventMouseButton mouseEvent && mouseEvent.Pressed
            && mouseEvent.ButtonIndex == MouseButton.Left)
        {
            Vector2 worldPos = GetWorldMousePos();
            // A null NpcManager yields null, and the click falls through to the other target
            // kinds.
            NpcData npc = NpcManager.Instance?.GetNpcDataAt(worldPos);
            if (npc != null)
            {
                HandleNpcClick(npc);
                // Marking the event handled stops it from propagating to later unhandled-input
                // handlers.
                GetViewport().SetInputAsHandled();
            }
            else if (ContentSpawnManager.Instance?.TryInteractAt(worldPos) == true)
            {
                GetViewport().SetInputAsHandled();
            }
            else if (MapChestManager.Instance != null &&
                     MapChestManager.Instance.TryGetChestAt(worldPos, out string chestId))
            {
                HandleChestClick(chestId);
                GetViewport().SetInputAsHandled();
            }
            else if (MapMonsterManager.Instance != null &&
                     MapMonsterManager.Instance.TryGetMobAt(worldPos, out long mobId))
            {
                HandleMobClick(mobId);
                GetViewport().SetInputAsHandled();
            }
            else if (WorldMapTriggerManager.Instance?.TryClickHotspotAt(worldPos) == true)
            {
                GetViewport().SetInputAsHandled();
            }
        }

        // Runs independently of the mouse branch; repeat events from holding the key are ignored.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo
            && keyEvent.Keycode == Key.Space)
        {
            // 文本输入框拥有焦点时不抢空格键(否则在输入框打字会触发 NPC 对话)
            var focus = GetViewport()?.GuiGetFocusOwner();
            if (focus is LineEdit || focus is TextEdit) return;
            GameLog.D("[Space] _Input pressed");
            // When the content player hosts the world, Space is left to _UnhandledKeyInput
            // instead, so each press takes only one of the two paths.
            if (!ContentPlayer.RequiresWorldHost) TrySpaceInteract();
        }
    }

    public override void _UnhandledKeyInput(InputEvent input)
    {
        // 隔空全能世界交互由 ContentPlayer.Input.OnUnhandledInput 负责。
        // 普通空格 NPC 路径禁用，避免按键被处理两次。
        bool canInteract =
            ContentPlayer.RequiresWorldHost &&
            input is InputEventKey keyEvent &&
            keyEvent.Pressed &&
            !keyEvent.Echo &&
            keyEvent.Keycode == Key.Space &&
            EquipPickupController.Instance?.Active != true &&
            ClassicPanelTemplate.AnyModalOpen != true &&
            SceneManager.Instance?.IsInBattle != true &&
            SceneManager.Instance?.IsNarrativeInputBlocked != true &&
            ContentDialogueBar.ActiveInstance?.IsOpen != true &&
            (SceneManager.Instance == null ||
             (!SceneManager.Instance.IsSwitchingScene &&
              SceneManager.Instance.IsSceneCommitted));
        // The focus check runs only after all the cheaper conditions have passed.
        if (canInteract)
        {
            var focus = GetViewport()?.GuiGetFocusOwner();
            canInteract = !(focus is LineEdit || focus is TextEdit);
        }
        if (!canInteract) return;
        // While scene events are active, Space triggers the content player's world action instead
        // of the nearest-NPC search.
        if (ContentPlayer.HasActiveSceneEvents)
            ContentPlayer.Instance.ActionWorld();
        else TrySpaceInteract();
        // The key is consumed in both branches.
        GetViewport().SetInputAsHandled();
    }

    // ================================================================
    // 清理待处理交互（战斗开始时由 EnterBattle 调用）
    // ================================================================
    public void ClearPendingInteractions()
    {
        // Resets every pending target and hover highlight; requests already sent to the server
        // keep their in-flight flags until they finish.
        CancelAutoTalk();
        _pendingTalkNpc = null;
        _pendingTalkUsesEntity = false;
        _pendingMobId = 0;
        _pendingChestId = null;
        _wasMoving = false;
        if (_hoveredNpc != null)
        {
            NpcManager.Instance?.SetHover(_hoveredNpc, false);
            _hoveredNpc = null;
        }
        if (_hoveredChestId != null)
        {
            MapChestManager.Instance?.SetHover(_hoveredChestId, false);
            _hoveredChestId = null;
        }
        ContentSpawnManager.Instance?.ClearHover();
        WorldMapTriggerManager.Instance?.ClearHover();
    }

    // ================================================================
    // 悬停检测 - NPC
    // ================================================================
    // 鼠标悬停的宝箱
    private string _hoveredChestId;
    // 怪物遇怪反馈（明雷快乐战斗·client）
    private const float MOB_ENGAGE_DIST = 24f;
    /// <summary>
    /// 0 means no monster is pending.
    /// </summary>
    private long _pendingMobId;
    /// <summary>
    /// Blocks a second encounter request while one is still awaiting the server.
    /// </summary>
    private bool _mobEncounterInFlight;
    // 宝箱采集(沿 MOB_ENGAGE_DIST=24 近身直采)
    private string _pendingChestId;
    /// <summary>
    /// Blocks a second chest-open request while one is still awaiting the server.
    /// </summary>
    private bool _chestOpenInFlight;

    private void UpdateHover()
    {
        // With the pointer over UI, the highlight is cleared so a world target does not look
        // clickable through a window.
        if (NpcManager.Instance == null) return;
        // 鼠标落在 UI 控件上时清除 NPC 悬停高亮
        if (UiInputGuard.IsPointerOverUI())
        {
            if (_hoveredNpc != null)
            {
                NpcManager.Instance.SetHover(_hoveredNpc, false);
                _hoveredNpc = null;
            }
            return;
        }
        Vector2 worldPos = GetWorldMousePos();
        NpcData npc = NpcManager.Instance.GetNpcDataAt(worldPos);

        // Highlights change only when the hit changes, so SetHover is not called every frame for
        // the same NPC.
        if (npc != _hoveredNpc)
        {
            if (_hoveredNpc != null)
                NpcManager.Instance.SetHover(_hoveredNpc, false);
            _hoveredNpc = npc;
            if (_hoveredNpc != null)
                NpcManager.Instance.SetHover(_hoveredNpc, true);
        }
    }

    private void UpdateChestHover()
    {
        if (MapChestManager.Instance == null) return;
        if (UiInputGuard.IsPointerOverUI())
        {
            if (_hoveredChestId != null)
            {
                MapChestManager.Instance.SetHover(_hoveredChestId, false);
                _hoveredChestId = null;
            }
            return;
        }
        Vector2 worldPos = GetWorldMousePos();
        // A miss gives null, which clears any previous chest highlight in the branch below.
        string hit = MapChestManager.Instance.TryGetChestAt(worldPos, out string id) ? id : null;
        if (hit != _hoveredChestId)
        {
            if (_hoveredChestId != null)
                MapChestManager.Instance.SetHover(_hoveredChestId, false);
            _hoveredChestId = hit;
            if (_hoveredChestId != null)
                MapChestManager.Instance.SetHover(_hoveredChestId, true);
        }
    }

    // 明雷 NPC 的客户端所见位置。`npc.X/Y` 是数据源的世界像素坐标（场景 x/y 已*20），
    // 必须与 `FindEntity(...).Node.GlobalPosition` 同一空间比较。
    private static Vector2 NpcWorldPosition(NpcData npc)
    {
        // 有内容绑定或内容落点的 NPC 以实体节点位置为准，否则用数据表位置。
        NpcManager.NpcEntity entity = NpcManager.Instance.FindEntity(npc.SceneId, npc.Id);
        // Positions come from the entity node when content is bound or content has placed the
        // entity; otherwise the table position is scaled by 20, so X=12, Y=7 gives (240,140).
        if (!ContentPlayer.HasNpcBinding(npc.SceneId, npc.Id) &&
            entity?.HasContentPosition != true)
            return new Vector2(npc.X * 20f, npc.Y * 20f);
        return entity.Node.GlobalPosition;
    }

    // ================================================================
    // NPC 相关
    // ================================================================
    private void HandleNpcClick(NpcData npc)
    {
        if (_player == null)
            return;

        // A new NPC click replaces any auto-talk, monster or chest target, so only one walk goal
        // drives the player.
        CancelAutoTalk();
        _pendingMobId = 0;
        _pendingChestId = null;

        Vector2 npcWorldPos = NpcWorldPosition(npc);
        // Distance and radius both come from ContentPlayer, with TALK_DIST as the fallback radius.
        double npcDist = ContentPlayer.NavigationDistance(
            npc.SceneId, npc.Id, _player.GlobalPosition, npcWorldPos);
        double interactionRadius = ContentPlayer.InteractionRadius(npc.SceneId, npc.Id, TALK_DIST);

        // 点击NPC · 距离 vs 交互半径
        GameLog.D($"[NpcInteraction] 点击 {npc.Name} dist={npcDist:F0} radius={interactionRadius} content={ContentPlayer.HasNpcBinding(npc.SceneId, npc.Id)}");

        // 在交互半径内直接开对话；否则自动寻路靠近，进入范围后再开对话。
        if (npcDist <= interactionRadius)
        {
            // Already within the radius, so the dialogue opens without walking.
            OpenDialogue(npc);
        }
        else
        {
            _pendingTalkNpc = npc;
            // Remembered so CheckPendingTalk knows to abandon the talk if this entity leaves the
            // scene.
            _pendingTalkUsesEntity = ContentPlayer.HasNpcBinding(npc.SceneId, npc.Id) ||
                                     NpcManager.Instance.FindEntity(npc.SceneId, npc.Id)?.HasContentPosition == true;
            // Reset so the first frame, before movement starts, is not read as a walk that
            // stopped.
            _wasMoving = false;
            _player.MoveTo(npcWorldPos);
            GameLog.D($"[NpcInteraction] dist={npcDist:F0}>{interactionRadius} → 寻路进入交互范围 {npc.Name}");
        }
    }

    private void CheckPendingTalk()
    {
        if (_pendingTalkNpc == null || _player == null)
            return;

        if (_pendingTalkUsesEntity ||
            ContentPlayer.HasNpcBinding(_pendingTalkNpc.SceneId, _pendingTalkNpc.Id))
        {
            // Targets that depend on an entity are dropped once the scene changes or the entity is
            // gone, because their position can no longer be read.
            if (SceneManager.Instance.CurrentSceneId != _pendingTalkNpc.SceneId ||
                NpcManager.Instance.FindEntity(_pendingTalkNpc.SceneId, _pendingTalkNpc.Id) == null)
            {
                GameLog.D($"[NpcInteraction] 取消待交互 scene={_pendingTalkNpc.SceneId} npc={_pendingTalkNpc.Id}：目标已离开当前场景实体目录");
                _pendingTalkNpc = null;
                _wasMoving = false;
                return;
            }
        }

        // 与 HandleNpcClick 同一空间：场景→世界像素，与玩家 GlobalPosition 比较。
        Vector2 npcWorldPos = NpcWorldPosition(_pendingTalkNpc);
        // The distance is recomputed every frame because a content-placed NPC can move.
        double npcDist = ContentPlayer.NavigationDistance(
            _pendingTalkNpc.SceneId, _pendingTalkNpc.Id, _player.GlobalPosition, npcWorldPos);
        double interactionRadius = ContentPlayer.InteractionRadius(
            _pendingTalkNpc.SceneId, _pendingTalkNpc.Id, TALK_DIST);

        if (npcDist <= interactionRadius)
        {
            // 已进入交互范围，停止移动并进入对话模式
            _player.StopMove();
            // Copied before clearing, because the field is nulled before OpenDialogue runs.
            NpcData talkNpc = _pendingTalkNpc;
            _pendingTalkNpc = null;
            _wasMoving = false;
            OpenDialogue(talkNpc);
        }
        else
        {
            // 检测是否因阻挡停下不能继续
            bool isMoving = _player.IsMoving;

            // For example, moving last frame, stopped now and still outside the radius drops the
            // request; unlike monsters and chests, the walk is not retried.
            if (_wasMoving && !isMoving)
            {
                // 刚停下来但距离仍很大，判定为被阻挡
                _pendingTalkNpc = null;
            }

            _wasMoving = isMoving;
        }
    }

    /// <summary>
    /// 同场景可走目标：玩家到达目标附近后自动打开 NPC 对话。
    /// </summary>
    public void ArmSameMapAutoTalk(int sceneId, int gridX, int gridY, string label = null, string npcKey = null)
    {
        // A non-positive scene also cancels any request that is already armed.
        if (sceneId <= 0)
        {
            CancelAutoTalk();
            return;
        }

        Vector2 targetWorld = new Vector2(gridX * 20f, gridY * 20f);
        // If no NPC resolves near the target, the previous request is cancelled rather than kept.
        NpcData resolved = TryResolveNavigationTargetNpc(sceneId, targetWorld, label, npcKey);
        if (resolved == null)
        {
            CancelAutoTalk();
            return;
        }

        // Clears click-based pending talk so that two talk paths do not both fire.
        _pendingTalkNpc = null;
        _wasMoving = false;
        _pendingAutoTalk = new PendingAutoTalkRequest
        {
            SceneId = sceneId,
            TargetWorld = targetWorld,
            Label = label,
            NpcKey = npcKey,
            ResolvedNpc = resolved,
            CrossMap = false,
            SawMoving = false,
            ElapsedSec = 0,
        };
        GameLog.D($"[NpcInteraction·AutoTalk] 挂起同图到达对话 scene={sceneId} npc={resolved.Name}({resolved.SceneId}_{resolved.Id})");
    }

    /// <summary>
    /// 跨地图导航进行中：挂起目标场景的 NPC 对话，
    /// 跨图路径走完后由 <see cref="MapTransitionManager"/> 以返回的 token 调用 <see cref="OnCrossMapNavFinished"/>。
    /// </summary>
    public ulong ArmCrossMapAutoTalk(int targetSceneId, int gridX, int gridY, string label = null, string npcKey = null)
    {
        if (targetSceneId <= 0)
        {
            CancelAutoTalk();
            // 0 tells the caller that nothing was armed; OnCrossMapNavFinished ignores token 0.
            return 0UL;
        }

        Vector2 targetWorld = new Vector2(gridX * 20f, gridY * 20f);
        NpcData resolved = TryResolveNavigationTargetNpc(targetSceneId, targetWorld, label, npcKey);
        if (resolved == null)
        {
            CancelAutoTalk();
            return 0UL;
        }

        _pendingTalkNpc = null;
        _wasMoving = false;
        // Pre-increment; if the counter wraps to 0 it is bumped again, so a returned token is
        // never 0.
        ulong token = ++_nextAutoTalkToken;
        if (token == 0UL)
            token = ++_nextAutoTalkToken;
        _pendingAutoTalk = new PendingAutoTalkRequest
        {
            SceneId = targetSceneId,
            TargetWorld = targetWorld,
            Label = label,
            NpcKey = npcKey,
            ResolvedNpc = resolved,
            CrossMap = true,
            SawMoving = false,
            ElapsedSec = 0,
            NavToken = token,
        };
        GameLog.D($"[NpcInteraction·AutoTalk] 挂起跨图到达对话 token={token} targetScene={targetSceneId} npc={resolved.Name}({resolved.SceneId}_{resolved.Id})");
        return token;
    }

    /// <summary>
    /// 跨图 BFS 路径走完时由 MapTransitionManager 调用（navToken 非 0；仅结算该 token）。
    /// </summary>
    public void OnCrossMapNavFinished(ulong navToken = 0)
    {
        // Token 0 and stale tokens are ignored, so an older path's completion cannot settle a
        // newer request.
        if (navToken == 0 || _pendingAutoTalk == null || !_pendingAutoTalk.CrossMap)
            return;
        if (_pendingAutoTalk.NavToken != navToken)
            return;

        PendingAutoTalkRequest req = _pendingAutoTalk;
        _player ??= PartyLeader.Instance;
        // Arriving in a different scene, or having no player, drops the request.
        if (SceneManager.Instance == null ||
            SceneManager.Instance.CurrentSceneId != req.SceneId ||
            _player == null)
        {
            _pendingAutoTalk = null;
            return;
        }

        // Resolving again can now use the live entities of the current scene; if that fails, the
        // NPC chosen at arm time is used.
        NpcData npc = TryResolveNavigationTargetNpc(
            req.SceneId, req.TargetWorld, req.Label, req.NpcKey) ?? req.ResolvedNpc;
        if (!IsNpcAutoTalkEligible(npc))
        {
            _pendingAutoTalk = null;
            return;
        }

        Vector2 npcWorld = NpcWorldPosition(npc);
        double dist = ContentPlayer.NavigationDistance(
            npc.SceneId, npc.Id, _player.GlobalPosition, npcWorld);
        double radius = ContentPlayer.InteractionRadius(npc.SceneId, npc.Id, TALK_DIST);
        // Already in range on arrival, so the dialogue opens at once.
        if (dist <= radius)
        {
            GameLog.D($"[NpcInteraction·AutoTalk] 跨图寻路抵达触发对话 {npc.Name}({npc.SceneId}_{npc.Id}) dist={dist:F0}");
            _pendingAutoTalk = null;
            _player.StopMove();
            OpenDialogue(npc);
            return;
        }

        // Turning the request into a same-map one resets its timers, and CheckPendingAutoTalk
        // handles the final approach from the next frame.
        req.CrossMap = false;
        req.ResolvedNpc = npc;
        req.SawMoving = false;
        req.ElapsedSec = 0;
        _player.MoveTo(npcWorld);
    }

    /// <summary>
    /// Clears the request whatever its kind or token.
    /// </summary>
    public void CancelAutoTalk()
    {
        _pendingAutoTalk = null;
    }

    /// <summary>
    /// 仅当当前跨图回合仍是该 <paramref name="navToken"/> 时撤销，避免旧路径回调误伤新请求。
    /// </summary>
    public void CancelCrossMapAutoTalk(ulong navToken = 0)
    {
        PendingAutoTalkRequest req = _pendingAutoTalk;
        if (req == null || !req.CrossMap)
            return;
        // Token 0 cancels any cross-map request; a nonzero token that does not match leaves the
        // request alone. Same-map requests are never touched here.
        if (navToken != 0 && req.NavToken != navToken)
            return;
        _pendingAutoTalk = null;
    }

    private void CheckPendingAutoTalk(double delta)
    {
        if (_pendingAutoTalk == null || _player == null)
            return;

        PendingAutoTalkRequest req = _pendingAutoTalk;
        // Time accumulates while waiting on the cross-map leg too, which is what makes the timeout
        // below possible.
        req.ElapsedSec += delta;

        if (req.CrossMap)
        {
            // Cross-map requests only time out here, after 120 s; arrival is settled by
            // OnCrossMapNavFinished.
            if (req.ElapsedSec >= 120.0)
            {
                GameLog.D($"[NpcInteraction·AutoTalk] 跨图寻路超时清理 scene={req.SceneId}");
                _pendingAutoTalk = null;
            }
            return;
        }

        // A missing scene manager gives 0, which never equals an armed scene id, since arming
        // requires a positive id.
        if ((SceneManager.Instance?.CurrentSceneId ?? 0) != req.SceneId)
        {
            _pendingAutoTalk = null;
            return;
        }

        // ResolvedNpc is set when the request is armed, so resolving again is only a fallback.
        NpcData npc = req.ResolvedNpc
            ?? TryResolveNavigationTargetNpc(req.SceneId, req.TargetWorld, req.Label, req.NpcKey);
        // A target that has become hidden or non-interactable drops the request.
        if (!IsNpcAutoTalkEligible(npc))
        {
            _pendingAutoTalk = null;
            return;
        }
        req.ResolvedNpc = npc;

        Vector2 npcWorld = NpcWorldPosition(npc);
        double npcDist = ContentPlayer.NavigationDistance(
            npc.SceneId, npc.Id, _player.GlobalPosition, npcWorld);
        // Straight-line distance to the requested grid point, used alongside the NPC distance.
        float playerToTarget = _player.GlobalPosition.DistanceTo(req.TargetWorld);
        double interactionRadius = ContentPlayer.InteractionRadius(npc.SceneId, npc.Id, TALK_DIST);

        bool moving = _player.IsMoving;
        if (moving)
            req.SawMoving = true;

        // 距离 NPC 或目标点足够近即可触发对话。
        bool arrived =
            (npcDist <= 64.0) ||
            (playerToTarget <= 36f) ||
            (moving && npcDist <= 50.0) ||
            (req.SawMoving && !moving && npcDist <= interactionRadius) ||
            (!req.SawMoving && req.ElapsedSec >= 0.45 && npcDist <= interactionRadius);

        // Example with radius 80: the player walked and stopped 70 px from the NPC, so the fourth
        // rule fires. A player who never moved and stands 70 px away fires only after 0.45 s.
        // Being within 64 px of the NPC or 36 px of the target fires at once, and while moving 50
        // px is enough.
        if (arrived)
        {
            GameLog.D($"[NpcInteraction·AutoTalk] 同图抵达触发对话 {npc.Name}({npc.SceneId}_{npc.Id}) distNpc={npcDist:F0} distTarget={playerToTarget:F0} sawMoving={req.SawMoving}");
            _pendingAutoTalk = null;
            _player.StopMove();
            OpenDialogue(npc);
            return;
        }

        // Gives up when the player stopped after moving but is still outside the radius, or after
        // 45 s in total.
        if ((req.SawMoving && !moving && npcDist > interactionRadius) || req.ElapsedSec >= 45.0)
        {
            GameLog.D($"[NpcInteraction·AutoTalk] 放弃挂起对话 {npc.Name} distNpc={npcDist:F0} sawMoving={req.SawMoving} elapsed={req.ElapsedSec:F1}s");
            _pendingAutoTalk = null;
        }
    }

    private static bool IsNpcAutoTalkEligible(NpcData npc)
    {
        if (npc == null)
            return false;
        // Live checks apply only when the NPC's scene is the active one; otherwise the NPC counts
        // as eligible, so cross-map targets pass before their scene loads.
        if (NpcManager.Instance != null && NpcManager.Instance.ActiveSceneId == npc.SceneId)
        {
            NpcManager.NpcEntity ent = NpcManager.Instance.FindEntity(npc.SceneId, npc.Id);
            // A hidden node makes the NPC ineligible even if content reports it as interactable.
            if (ent != null && ent.Node != null && !ent.Node.Visible)
                return false;
            return ContentPlayer.NpcInteractable(npc.SceneId, npc.Id);
        }
        return true;
    }

    /// <summary>
    /// 在目标传送点附近解析应交互的 NPC。
    /// 优先 NpcKey(scene_id_npc_id)；再按 label 同名匹配；失败再就近扫描客户端可见 NPC。
    /// </summary>
    private static NpcData TryResolveNavigationTargetNpc(
        int sceneId, Vector2 targetWorld, string label, string npcKey)
    {
        if (sceneId <= 0)
            return null;

        var candidates = new List<(NpcData Npc, Vector2 World)>();
        // Uses live, visible, interactable entities when the scene is active; otherwise it uses
        // the static table filtered to NPCs with a model, at table position scaled by 20.
        if (NpcManager.Instance != null &&
            NpcManager.Instance.ActiveSceneId == sceneId)
        {
            foreach (NpcManager.NpcEntity e in NpcManager.Instance.Entities)
            {
                if (e?.Data == null || e.Data.SceneId != sceneId)
                    continue;
                // 隐藏 NPC 不参与自动寻路踩点（点击/空格路径不受影响）
                if (e.Node != null && !e.Node.Visible)
                    continue;
                // 只接纳当前可交互的 NPC，与玩家点击 / 空格一致。
                if (!ContentPlayer.NpcInteractable(e.Data.SceneId, e.Data.Id))
                    continue;
                Vector2 w = NpcWorldPosition(e.Data);
                candidates.Add((e.Data, w));
            }
        }
        else if (GameData.Instance?.Npcs != null)
        {
            foreach (NpcData n in GameData.Instance.Npcs)
            {
                if (n == null || n.SceneId != sceneId || string.IsNullOrEmpty(n.Model))
                    continue;
                candidates.Add((n, new Vector2(n.X * 20f, n.Y * 20f)));
            }
        }

        // No candidates means no auto-talk; callers cancel on null.
        if (candidates.Count == 0)
            return null;

        // A key wins only when its scene part equals sceneId; "12_7" with scene 12 returns the
        // candidate with Id 7 regardless of distance, taking the first match if Ids repeat.
        if (TryParseSceneNpcKey(npcKey, out int keySceneId, out int keyNpcId) && keySceneId == sceneId)
        {
            foreach (var c in candidates)
            {
                if (c.Npc.Id == keyNpcId)
                    return c.Npc;
            }
        }

        // Next, a same-name NPC within 240 px of the target; the closest such NPC wins.
        string labelName = StripCoordSuffix(label);
        if (!string.IsNullOrEmpty(labelName))
        {
            NpcData sameName = null;
            float best = float.MaxValue;
            foreach (var c in candidates)
            {
                if (!string.Equals(c.Npc.Name, labelName, StringComparison.Ordinal))
                    continue;
                float d = c.World.DistanceTo(targetWorld);
                if (d > 240f)
                    continue;
                if (d < best)
                {
                    best = d;
                    sameName = c.Npc;
                }
            }
            if (sameName != null)
                return sameName;
        }

        // Last resort: the nearest candidate within 60 px. NPCs at 40 and 55 px give the one at
        // 40; a single NPC at 70 px gives null.
        NpcData nearest = null;
        float bestDist = float.MaxValue;
        foreach (var c in candidates)
        {
            float d = c.World.DistanceTo(targetWorld);
            if (d > 60f)
                continue;
            if (d < bestDist)
            {
                bestDist = d;
                nearest = c.Npc;
            }
        }
        return nearest;
    }

    private static string StripCoordSuffix(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;
        string trimmed = label.Trim();
        // Removes one trailing bracketed group, ASCII or full-width, containing no brackets:
        // "Guard (12,34)" becomes "Guard". A null or blank label gives an empty string, which
        // skips the name step.
        return System.Text.RegularExpressions.Regex.Replace(
            trimmed, "[（(][^()（）]*[）)]$", string.Empty).Trim();
    }

    private static bool TryParseSceneNpcKey(string npcKey, out int sceneId, out int npcId)
    {
        sceneId = 0;
        npcId = 0;
        if (string.IsNullOrWhiteSpace(npcKey))
            return false;
        // Splits at the first underscore: "12_7" gives (12,7). "_7" and "12_" fail, and "12_7_3"
        // fails because "7_3" is not an integer; ids must be positive.
        int idx = npcKey.IndexOf('_');
        if (idx <= 0 || idx >= npcKey.Length - 1)
            return false;
        return int.TryParse(npcKey.Substring(0, idx), out sceneId) &&
               int.TryParse(npcKey.Substring(idx + 1), out npcId) &&
               sceneId > 0 && npcId > 0;
    }

    // ================================================================
    // 怪物遇怪反馈（明雷快乐战斗·client）
    // ================================================================
    private void HandleMobClick(long mobId)
    {
        if (_player == null) return;
        CancelAutoTalk();
        // A monster whose position is unknown ignores the click.
        if (MapMonsterManager.Instance == null || !MapMonsterManager.Instance.TryGetMobPos(mobId, out Vector2 mobPos))
            return;

        // Straight-line distance against 24 px, not the content navigation distance used for NPCs.
        float dist = _player.GlobalPosition.DistanceTo(mobPos);
        GameLog.D($"[明雷·client] 点击怪 id={mobId} dist={dist:F0}");
        if (dist <= MOB_ENGAGE_DIST)
        {
            TriggerMingleiEncounter(mobId);
        }
        else
        {
            // The encounter is sent later by CheckPendingMobEncounter once the player is within 24
            // px.
            _pendingMobId = mobId;
            _player.MoveTo(mobPos);
        }
    }

    private void CheckPendingMobEncounter()
    {
        if (_pendingMobId == 0 || _player == null) return;
        // A monster that despawned or moved out of the manager clears the pending target.
        if (MapMonsterManager.Instance == null || !MapMonsterManager.Instance.TryGetMobPos(_pendingMobId, out Vector2 mobPos))
        {
            // 目标怪已没了 → 清待办
            GameLog.D("[明雷·client] 待遇怪目标已消失 · 清待办");
            _pendingMobId = 0;
            return;
        }
        // Stops the walk before sending, so the player does not keep moving while the request is
        // in flight.
        if (_player.GlobalPosition.DistanceTo(mobPos) <= MOB_ENGAGE_DIST)
        {
            long id = _pendingMobId;
            _pendingMobId = 0;
            _player.StopMove();
            TriggerMingleiEncounter(id);
        }
        else if (!_player.IsMoving)
        {
            // 走到跟前仍没碰到（被挡墙/阻挡格）→ 再靠近一次而非卡死
            _player.MoveTo(mobPos);
        }
    }

    // --------------------- 宝箱（走近采集 · 同怪/NPC 逻辑）---------------------

    private void HandleChestClick(string chestId)
    {
        if (_player == null) return;
        CancelAutoTalk();
        // A chest whose position is unknown ignores the click.
        if (MapChestManager.Instance == null || !MapChestManager.Instance.TryGetChestPos(chestId, out Vector2 chestPos))
            return;

        float dist = _player.GlobalPosition.DistanceTo(chestPos);
        GameLog.D($"[世界宝箱·client] 点击宝箱 id={chestId} dist={dist:F0}");
        // Chests reuse the 24 px monster engage distance.
        if (dist <= MOB_ENGAGE_DIST)
        {
            TriggerChestOpen(chestId);
        }
        else
        {
            _pendingChestId = chestId;
            _player.MoveTo(chestPos);
        }
    }

    private void CheckPendingChestOpen()
    {
        // An empty id counts as no pending chest.
        if (string.IsNullOrEmpty(_pendingChestId) || _player == null) return;
        if (MapChestManager.Instance == null || !MapChestManager.Instance.TryGetChestPos(_pendingChestId, out Vector2 chestPos))
        {
            _pendingChestId = null;
            return;
        }
        // On arrival the id is copied and cleared before the walk stops and the request starts, so
        // the next frame does not send it again.
        if (_player.GlobalPosition.DistanceTo(chestPos) <= MOB_ENGAGE_DIST)
        {
            string id = _pendingChestId;
            _pendingChestId = null;
            _player.StopMove();
            TriggerChestOpen(id);
        }
        else if (!_player.IsMoving)
        {
            // 走到跟前仍没碰到（被挡墙/阻挡格）→ 再靠近一次
            _player.MoveTo(chestPos);
        }
    }

    private void TriggerChestOpen(string chestId)
    {
        // The lifecycle token is captured now, so leaving the tree cancels this request.
        RunObservedAsync(TriggerChestOpenAsync(chestId, GetLifecycleToken()), nameof(TriggerChestOpenAsync));
    }

    private async Task TriggerChestOpenAsync(string chestId, CancellationToken ct)
    {
        // A second open while one is still awaiting is dropped, not queued.
        if (_chestOpenInFlight || ct.IsCancellationRequested) return;
        var sm = SceneManager.Instance;
        if (sm == null || sm.IsInBattle || sm.IsSwitchingScene || !sm.IsSceneCommitted) return;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) { GameLog.E("[世界宝箱·client] 开箱 · 未连服务器"); return; }
        if (_player == null || !GodotObject.IsInstanceValid(_player)) return;
        _chestOpenInFlight = true;
        try
        {
            // Scene and connection identity are captured before the await so the reply can be
            // matched against them afterwards.
            int mapId = sm.CurrentSceneId;
            long instanceOwnerId = sm.CurrentInstanceOwnerId;
            int navLayer = sm.CurrentNavLayer;
            int sceneGen = sm.SceneTransitionGeneration;
            long connGen = net.ClientConnectionGen;
            Vector2 pos = _player.GlobalPosition;
            // The player's position is truncated to whole pixels for the request.
            var req = new Lordemex.SharedLogic.Network.Dto.Game.OpenChestRequestDto
            {
                MapId = mapId, ChestId = chestId,
                X = (int)pos.X, Y = (int)pos.Y
            };
            // 服务端只接受 *_request 消息
            var resp = await net
                .SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.OpenChestRequestDto,
                    Lordemex.SharedLogic.Network.Dto.Game.OpenChestResponseDto>(
                    "open_chest_request", req, ct: ct, expectedConnGen: connGen);
            // The node may have left the tree during the await; if so, nothing is touched.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;
            var curSm = SceneManager.Instance;
            // The reply is ignored if the connection changed generation or the scene identity
            // changed, for example when the player switched maps while waiting.
            if (net.ClientConnectionGen != connGen || curSm == null ||
                !curSm.IsCurrentSceneIdentity(sceneGen, mapId, instanceOwnerId, navLayer))
                return;
            if (resp != null && resp.Success)
            {
                // Hides the chest locally right after a successful reply.
                MapChestManager.Instance?.RemoveLocal(chestId);   // 本地已开的箱立刻隐藏
                // 统一文案(档位味 + ItemName(实例描述) ×Qty)
                ToastManager.Instance?.ShowToast("", BuildChestText(resp));
                GameLog.D($"[世界宝箱·client] 开箱成功 · chest={chestId} type={resp.ResultType}");
            }
            else
                GameLog.D($"[世界宝箱·client] 开箱未成功 · reason={resp?.Reason}");
        }
        catch (OperationCanceledException) { GameLog.D($"[世界宝箱·client] 开箱取消 · chest={chestId}"); }
        catch (Exception ex) { GameLog.E($"[世界宝箱·client] 开箱异常 · {ex.Message}"); }
        finally { _chestOpenInFlight = false; }
    }

    // 档位味道文案（档位由服务端回包下发）
    private static readonly string[] TierFlavor =
        { "聊胜于无~", "蚊子腿也是肉", "还不赖!", "手气在线~", "有点东西!", "锦鲤附体!", "血赚!", "欧皇降临!" };

    /// <summary>
    /// Tiers 1 to 8 map to array indices 0 to 7, so tier 3 gives the third entry; 0, negative
    /// values or 9 and above give an empty string.
    /// </summary>
    private static string Flavor(int tier) =>
        tier >= 1 && tier <= 8 ? TierFlavor[tier - 1] : "";

    private static string BuildChestText(Lordemex.SharedLogic.Network.Dto.Game.OpenChestResponseDto r)
    {
        // Result types other than item, silver and xianyu, including empty, get the fallback text.
        switch (r.ResultType)
        {
            case "item":   // 物品 · ItemName(实例描述) ×Qty
                // The instance description is wrapped in parentheses only when it is non-empty.
                string desc = string.IsNullOrEmpty(r.InstanceDesc) ? "" : $"({r.InstanceDesc})";
                return $"{Flavor(r.Tier)}\n" + $"获得 【{r.ItemName}】×{r.Qty}{desc}";
            case "silver":
                return $"{Flavor(r.Tier)}\n获得 银两 ×{r.Amount}";
            case "xianyu":
                return $"{Flavor(r.Tier)}\n获得 仙玉 ×{r.Amount}";
            default:  // empty 及其他
                return "扑了个空,下次再来!";
        }
    }

    private void TriggerMingleiEncounter(long mobId)
    {
        // The lifecycle token is captured now, so leaving the tree cancels this request.
        RunObservedAsync(TriggerMingleiEncounterAsync(mobId, GetLifecycleToken()), nameof(TriggerMingleiEncounterAsync));
    }

    private async Task TriggerMingleiEncounterAsync(long mobId, CancellationToken ct)
    {
        // A second encounter while one is still awaiting is dropped.
        if (_mobEncounterInFlight || ct.IsCancellationRequested) return;
        var sm = SceneManager.Instance;
        // Unlike chests, this also refuses while a battle is starting or exiting.
        if (sm == null
            || sm.IsInBattle
            || sm.IsBattleTransitioning
            || sm.IsBattleExiting
            || sm.IsSwitchingScene
            || !sm.IsSceneCommitted)
        {
            return;
        }
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) { GameLog.E("[明雷·client] 遇怪 · 未连服务器"); return; }
        if (_player == null || !GodotObject.IsInstanceValid(_player)) return;

        _mobEncounterInFlight = true;
        try
        {
            int mapId = sm.CurrentSceneId;
            long instanceOwnerId = sm.CurrentInstanceOwnerId;
            int navLayer = sm.CurrentNavLayer;
            int sceneGen = sm.SceneTransitionGeneration;
            long connGen = net.ClientConnectionGen;
            // The session snapshot lets the reply be discarded if the login session changed during
            // the await.
            DORSAREN.Network.SessionGenSnapshot sessionSnap =
                DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            Vector2 pos = _player.GlobalPosition;
            var req = new Lordemex.SharedLogic.Network.Dto.Game.MingleiEncounterRequestDto
            {
                MapId = mapId,
                MonsterId = mobId,
                X = (int)pos.X,
                Y = (int)pos.Y
            };
            Lordemex.SharedLogic.Network.Dto.Game.MingleiEncounterResponseDto resp =
                await net.SendRequestAsync<Lordemex.SharedLogic.Network.Dto.Game.MingleiEncounterRequestDto,
                                   Lordemex.SharedLogic.Network.Dto.Game.MingleiEncounterResponseDto>(
                    "minglei_encounter_request", req, ct: ct, expectedConnGen: connGen);
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;
            var curSceneManager = SceneManager.Instance;
            // A closed or regenerated connection, or a changed session, drops the reply silently.
            if (!net.IsOpen ||
                net.ClientConnectionGen != connGen ||
                (sessionSnap.HasToken && !DORSAREN.Net.RuntimeDataStore.IsCurrentSession(sessionSnap)) ||
                curSceneManager == null)
            {
                return;
            }

            // An encounter counts as confirmed only if it succeeded and carries a battle payload
            // or an encounter id.
            bool confirmedEncounter = resp != null && resp.Success &&
                (resp.Battle != null || !string.IsNullOrEmpty(resp.EncounterId));
            if (!confirmedEncounter)
            {
                // A failure is logged only if the player is still in the same scene.
                if (curSceneManager.IsCurrentSceneIdentity(sceneGen, mapId, instanceOwnerId, navLayer))
                    GameLog.D($"[明雷·client] 遇怪未触发 · success={resp?.Success} reason={resp?.Reason}");
                return;
            }

            // If the previous battle is still exiting, this waits for the exit to finish, then
            // repeats the connection and session checks after the second await.
            if (curSceneManager.IsBattleExiting)
            {
                bool exitCompleted = await curSceneManager.WaitForBattleExitCompletedAsync();
                if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                    return;
                curSceneManager = SceneManager.Instance;
                if (!net.IsOpen ||
                    net.ClientConnectionGen != connGen ||
                    (sessionSnap.HasToken && !DORSAREN.Net.RuntimeDataStore.IsCurrentSession(sessionSnap)) ||
                    curSceneManager == null)
                {
                    return;
                }

                // The exit aborted while the server had already confirmed the encounter, so the
                // scene is marked uncommitted and a reconnect on the same generation restores the
                // server's battle state.
                if (!exitCompleted)
                {
                    GameLog.W($"[明雷·client] 遇怪回包等待退战完成异常中止 · map={mapId} mob={mobId} encounter={resp?.EncounterId ?? "-"}，触发同代次重连对位恢复战局 gen={connGen}");
                    curSceneManager.MarkSceneUncommittedForDesync();
                    net.ForceReconnectDesyncedSession(connGen, "minglei_encounter_exit_aborted_resync");
                    return;
                }
            }

            // The client is already entering or inside a battle that conflicts with the confirmed
            // encounter, so it resyncs instead of starting a second battle.
            if ((curSceneManager.IsBattleTransitioning && !curSceneManager.IsBattleExiting)
                || curSceneManager.IsInBattle)
            {
                GameLog.W($"[明雷·client] 遇怪回包返回时客户端正在入战或已在战 · map={mapId} mob={mobId} encounter={resp?.EncounterId ?? "-"} inBattle={curSceneManager.IsInBattle} transitioning={curSceneManager.IsBattleTransitioning}，触发同代次重连对位收口权威战局 gen={connGen}");
                curSceneManager.MarkSceneUncommittedForDesync();
                net.ForceReconnectDesyncedSession(connGen, "minglei_encounter_battle_conflict_resync");
                return;
            }

            // The scene changed or cannot be entered directly, but the server has confirmed a
            // battle, so it resyncs to rebuild that battle.
            if (curSceneManager.IsBattleTransitioning ||
                curSceneManager.IsBattleExiting ||
                curSceneManager.IsSwitchingScene ||
                !curSceneManager.IsCurrentSceneIdentity(sceneGen, mapId, instanceOwnerId, navLayer))
            {
                GameLog.W($"[明雷·client] 遇怪回包返回时场景已切离或不可直入但服务端已确认战局 · map={mapId} mob={mobId} encounter={resp?.EncounterId ?? "-"}，触发同代次重连对位重建战局 gen={connGen}");
                curSceneManager.MarkSceneUncommittedForDesync();
                net.ForceReconnectDesyncedSession(connGen, "minglei_encounter_resync");
                return;
            }

            if (confirmedEncounter &&
                !curSceneManager.IsInBattle)
            {
                // The enemy count is for the log only; a missing list gives "0".
                string enemyCount = resp.Battle?.Enemies?.Count is int n ? n.ToString() : "0";
                GameLog.D($"[明雷·client] 遇怪成功 · map={mapId} mob={mobId} 主怪={resp.LeadMonsterName} Lv{resp.LeadMonsterLevel} encounter={resp.EncounterId ?? "-"} 敌={enemyCount} → 进战斗");
                // The monster is removed from the map before the battle starts.
                MapMonsterManager.Instance?.RemoveLocal(mobId);
                // 携带野怪快照供战斗服务入栈，然后进入战斗
                var bs = DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>();
                // The wild battle snapshot is stored before EnterBattle and StartBattle run.
                if (resp.Battle != null)
                    bs.SetPendingWildBattle(resp.Battle);
                curSceneManager.EnterBattle();
                // Origin tile and facing are always sent as 0 from this path.
                bs.StartBattle(new DORSAREN.Client.Services.BattleStartContext
                {
                    MapId = mapId,
                    LeadMonsterName = resp.LeadMonsterName,
                    LeadMonsterLevel = resp.LeadMonsterLevel,
                    EncounterId = resp.EncounterId,
                    ChosenTier = resp.ChosenTier,
                    OriginTileX = 0,
                    OriginTileY = 0,
                    OriginFacing = 0
                });
            }
            else
            {
                GameLog.D($"[明雷·client] 遇怪未触发 · success={resp?.Success} reason={resp?.Reason}");
            }
        }
        catch (OperationCanceledException) { GameLog.D($"[明雷·client] 遇怪取消 · mob={mobId}"); return; }
        catch (Exception ex) { GameLog.E($"[明雷·client] 遇怪异常 · {ex.GetType().Name} · {ex.Message}"); }
        finally { _mobEncounterInFlight = false; }
    }

    // ================================================================
    // 空格交互 - 朝向最近 NPC
    // ================================================================
    private void TrySpaceInteract()
    {
        // With no leader or NPC manager, Space does nothing.
        if (_player == null || NpcManager.Instance == null)
        {
            GameLog.D($"[Space] _player={(_player == null ? "null" : "ok")}/NpcManager={(NpcManager.Instance == null ? "null" : "ok")} skip");
            return;
        }

        NpcData nearestNpc = null;
        double nearestDist = double.MaxValue;
        // Searches the static NPC table filtered to the current scene, not the live entities.
        var npcs = GameData.Instance?.Npcs;
        if (npcs == null) { GameLog.D("[Space] GameData.Npcs=null skip"); return; }
        // Without a scene manager the scene id is -1.
        int sceneId = SceneManager.Instance?.CurrentSceneId ?? -1;

        int sceneNpcs = 0;
        foreach (NpcData npc in npcs)
        {
            if (npc.SceneId != sceneId || !ContentPlayer.NpcInteractable(npc.SceneId, npc.Id))
                continue;
            sceneNpcs++;
            Vector2 npcWorldPos = NpcWorldPosition(npc);
            double dist = ContentPlayer.NavigationDistance(
                npc.SceneId, npc.Id, _player.GlobalPosition, npcWorldPos);

            // Strict less-than, so the first of two equally distant NPCs wins.
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearestNpc = npc;
            }
        }

        GameLog.D($"[Space] sceneNpcs.Count={sceneNpcs} sceneId={sceneId}");

        if (nearestNpc == null)
        {
            GameLog.D("[Space] no NPC in scene skip");
            return;
        }

        // The limit is the smaller of 150 and the content radius.
        if (nearestDist > Math.Min(SPACE_DIST, ContentPlayer.InteractionRadius(
                nearestNpc.SceneId, nearestNpc.Id, SPACE_DIST)))
        {
            GameLog.D($"[Space] nearestNpc={nearestNpc.Name} dist={nearestDist:F1} > SPACE_DIST={SPACE_DIST} skip");
            return;
        }

        // 判断玩家朝向是否朝向该 NPC
        Vector2 toNpc = (NpcWorldPosition(nearestNpc) - _player.GlobalPosition).Normalized();
        // Falls back to direction 0 when there is no party leader.
        int facingDir = PartyManager.Instance?.Leader?.CurrentDir ?? 0;
        int npcDir = VectorToDir(toNpc);

        // Directions wrap around 8, so facing 7 and NPC direction 0 give 7, then 1, which is
        // accepted; facing 2 and direction 5 give 3, which is rejected.
        int diff = Math.Abs(facingDir - npcDir);
        if (diff > 4) diff = 8 - diff;

        GameLog.D($"[Space] nearestNpc={nearestNpc.Name} dist={nearestDist:F1} facingDir={facingDir} npcDir={npcDir} diff={diff}");

        // 朝向相近(允许差1方向)则交互
        if (diff <= 1)
        {
            GameLog.D($"[Space] OPEN dialogue npcId={nearestNpc.Id} name={nearestNpc.Name}");
            OpenDialogue(nearestNpc);
        }
        else
        {
            GameLog.D($"[Space] facingDir={facingDir} npcDir={npcDir} diff={diff} > 1 skip");
        }
    }

    // ================================================================
    // 打开对话窗口
    // ================================================================
    private void OpenDialogue(NpcData npc)
    {
        // Both pending kinds are cleared so that neither reopens this dialogue on a later frame.
        _pendingTalkNpc = null; // 直接触发对话时清除待处理状态
        _pendingAutoTalk = null;

        // A content-bound NPC goes only to the content player, never to a click window or the
        // dialogue panel.
        if (ContentPlayer.HasNpcBinding(npc.SceneId, npc.Id))
        {
            ContentPlayer marsh = ContentPlayer.Instance;
            if (marsh != null)
            {
                marsh.InteractNpc(npc.SceneId, npc.Id);
            }
            else
                GameLog.E("[ContentNpc] 内容播放节点未就绪");
            return;
        }

        // 配置了 click_window 的 NPC 直接打开对应面板，不走对话
        if (npc.ClickWindow != 0)
        {
            // NPCs with a nonzero ClickWindow open that window instead of a dialogue.
            GameLog.D($"[NpcInteraction] 直开面板 NPC {npc.Name}(scene={npc.SceneId} id={npc.Id})→ ToggleWindow({npc.ClickWindow})");
            UIManager.Instance?.ToggleWindow(npc.ClickWindow);
            return;
        }

        // The default path opens the dialogue panel by scene and NPC id.
        DialoguePanel.Instance?.OpenDialogue(npc.SceneId, npc.Id);
    }

    // ================================================================
    // 工具
    // ================================================================

    private Vector2 GetWorldMousePos()
    {
        // 有玩家节点时直接用 player.GetGlobalMousePosition() 取世界坐标；
        // 否则由视口屏幕变换反算。
        if (_player != null)
            return _player.GetGlobalMousePosition();

        // Without a player, the inverse of the viewport's screen transform maps the mouse position
        // to world space.
        Viewport vp = GetViewport();
        return vp.GetScreenTransform().AffineInverse() * vp.GetMousePosition();
    }

    /// <summary>
    /// 游戏像素坐标向量 → 方向枚举(0..7)
    /// 注意: 游戏 Y 轴朝下
    /// </summary>
    private static int VectorToDir(Vector2 v)
    {
        // 游戏中 Y 正方向朝下(屏幕坐标系)
        // Atan2(y, x) 返回 -PI 到 PI
        float rad = Mathf.Atan2(v.Y, v.X);
        float deg = Mathf.RadToDeg(rad);
        // Shifts Atan2's -180..180 range into 0..360.
        if (deg < 0) deg += 360f;

        // 将 360 度分成 8 个 45 度扇区
        int sector = (int)((deg + 90f + 22.5f) % 360f / 45f);
        // Adding 90 plus 22.5 degrees centres the 45° sectors. A vector pointing right is 0° and
        // gives sector 2, which maps to 7; a vector pointing down is 90° and gives sector 4, which
        // maps to 4.
        int[] dirMap = { 6, 3, 7, 0, 4, 1, 5, 2 };
        return dirMap[sector % 8];
    }
}
