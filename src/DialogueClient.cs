/*
 * Routes NPC dialogue between the server and the dialogue panel. RequestDialogue opens a
 * conversation, SendChoice and SendChoiceWithRewardAsync submit choices, and every server reply
 * goes through HandleShow. HandleShow caches model data and applies wallet, inventory and pet
 * refreshes, then opens a reward-choice panel, closes the dialogue, or renders the node. The
 * scene, NPC, node and last-option fields hold the current conversation context these calls share,
 * and HandleShow advances the node after each rendered reply. Push handlers registered at startup
 * react to teleport events and to server requests to open the vault, a shop or any panel,
 * deferring the UI work to the main thread; AutoTeleportVia drives the open-then-choose exchange
 * for pathfinding through the static ChooseTeleportAsync.
 */
using Godot;
using System.Linq;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;

// DialogueClient · 对话客户端 Autoload
//
// NPC 对话通道：client → WS(DialogueOpenRequestDto / DialogueChooseRequestDto)
//         → server
//         → DialoguePanel 渲染
//
// 对话状态权威全在 server。
public partial class DialogueClient : Node
{
    /// <summary>
    /// How long each automated dialogue view stays on screen before the next choice is sent;
    /// ChooseTeleportAsync waits once per step, so up to about two seconds per NPC.
    /// </summary>
    private const float AutoTeleportPauseSec = 1f;

    /// <summary>
    /// Cleared in _ExitTree only while it still points at this node, so an old instance leaving the
    /// tree cannot wipe a newer one.
    /// </summary>
    public static DialogueClient Instance { get; private set; }

    /// <summary>
    /// Conversation context used by HandleShow and SendChoice: -1 and empty mean none, an empty
    /// node asks the server for the NPC's root node, and each rendered reply overwrites _nodeId.
    /// </summary>
    private int _sceneId = -1;
    private int _npcId = -1;
    private string _nodeId = "";
    private string _lastOptionId = "";

    public override void _Ready()
    {
        Instance = this;
        // Both registrations retry through CallDeferred until NetworkAutoload exists, so they work
        // whichever autoload becomes ready first.
        RegisterTeleportPush();
        RegisterReincarnationVaultPush();
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    private void RegisterReincarnationVaultPush()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
        {
            // Retries on the next idle frame and keeps doing so each frame until the network
            // autoload is up.
            CallDeferred(MethodName.RegisterReincarnationVaultPush);
            return;
        }
        // Each handler only defers its work with CallDeferred so window calls happen on the main
        // thread; the vault payload itself is ignored.
        net.RegisterPushHandler<ReincarnationVaultQueryRequestDto>("open_reincarnation_vault", _ =>
        {
            CallDeferred(MethodName.OpenReincarnationVault);
        });
        // MXY · 商店 NPC 入口 · 窗口 19(商店)
        net.RegisterPushHandler<ShopQueryRequestDto>("open_shop", dto =>
        {
            CallDeferred(MethodName.OpenShopFromNpc, dto.ShopId);
        });
        // MXY · NPC 开面板入口(服务器 open_panel 动作)
        net.RegisterPushHandler<OpenPanelDto>("open_panel", dto =>
        {
            CallDeferred(MethodName.OpenPanelFromNpc, dto.WindowId);
        });
        GameLog.D("[DialogueClient] 注册 open_reincarnation_vault + open_shop + open_panel push handler OK");
    }

    private void OpenReincarnationVault()
    {
        // The dialogue is closed first so the opened panel does not sit beneath a still-open
        // conversation.
        DialoguePanel.Instance?.CloseDialogue();
        WindowManager.Instance?.ToggleWindow(42);
        GameLog.D("[DialogueClient] 收 open_reincarnation_vault → 开轮回仓库面板(WINDOW_ID=42)");
    }

    private void OpenShopFromNpc(string shopId)
    {
        DialoguePanel.Instance?.CloseDialogue();
        var panel = WindowManager.Instance?.GetOrCreatePanel<ShopPanel>(ShopPanel.WINDOW_ID);
        panel?.OpenShop(shopId);
        GameLog.D($"[DialogueClient] 收 open_shop → 开商店面板 shop={shopId}");
    }

    // MXY · NPC 开面板(服务器经此协议打开客户端面板)
    private void OpenPanelFromNpc(int windowId)
    {
        DialoguePanel.Instance?.CloseDialogue();
        var wm = WindowManager.Instance;
        if (wm != null) OpenPanelWithMutualExclusion(wm, windowId);
        GameLog.D($"[DialogueClient] 收 open_panel → 开面板 window_id={windowId}");
    }

    // 打开面板前先关掉与之互斥的那一个 · 勿堆叠。
    public static void OpenPanelWithMutualExclusion(WindowManager wm, int windowId)
    {
        // Windows 24 and 50 exclude each other: asking for 24 while 50 is visible closes 50 before
        // showing 24, and the reverse; any other id is simply shown.
        if (windowId == 24 && wm.IsWindowVisible(50))
            wm.CloseWindow(50);
        else if (windowId == 50 && wm.IsWindowVisible(24))
            wm.CloseWindow(24);
        wm.ShowWindow(windowId);
    }

    // ─── 传送触发处理 ────────────────────────────────────────────────────

    private void RegisterTeleportPush()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
        {
            CallDeferred(MethodName.RegisterTeleportPush);
            return;
        }
        net.RegisterPushHandler<TeleportEventDto>("teleport_event", OnTeleport);
        GameLog.D("[DialogueClient] 注册 teleport_event push handler OK");
    }

    private void OnTeleport(TeleportEventDto dto)
    {
        if (dto == null) return;
        try
        {
            // When the battle service is the remote one and reports this push as a duplicate
            // revive teleport it is dropped; any exception in this check is swallowed and the
            // teleport goes ahead.
            if (DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>() is DORSAREN.Client.Services.Remote.RemoteBattleService rbs
                && rbs.ShouldSuppressDuplicateReviveTeleportPush(dto))
            {
                GameLog.D($"[DialogueClient] 忽略重复复活传送推送 → 场景{dto.SceneId} ({dto.X},{dto.Y})");
                return;
            }
        }
        catch
        {
            // 防御性降级
        }

        GameLog.D($"[DialogueClient] 收传送事件 → 场景{dto.SceneId} ({dto.X},{dto.Y}) owner={dto.InstanceOwnerId}");

        // 必须走主线程执行(SceneManager 涉及场景切换/WindowManager.CloseAll/过场铺黑 等 CanvasItem 主树操作)
        Callable.From(() => _ = PlayTeleportAsync(dto)).CallDeferred();
    }

    // ==========================================================================
    //  统一传送执行入口
    // ==========================================================================
    //
    // 战斗中 / 战斗退场揭幕未完结时 → 先 WaitForBattleExitCompletedAsync 等战斗彻底完结 · 然后再执行传送。
    public async System.Threading.Tasks.Task<bool> PlayTeleportAsync(TeleportEventDto dto, bool defaultFade = true)
    {
        if (dto == null) return false;
        var sm = SceneManager.Instance;
        if (sm == null) return false;

        // Waiting here keeps the scene switch from starting while the battle exit or its
        // transition is still running.
        if (sm.IsInBattle || sm.IsBattleTransitioning)
        {
            GameLog.I($"[DialogueClient] 战斗退场揭幕中，等待 ExitBattle 完结再执行传送 → 场景{dto.SceneId} ({dto.X},{dto.Y})");
            await sm.WaitForBattleExitCompletedAsync();
        }

        // The dialogue is closed only after any battle wait, just before SceneManager performs the
        // switch and supplies the result; a null dto or missing SceneManager yields false.
        DialoguePanel.Instance?.CloseDialogue();
        return await sm.PlayTeleportAsync(dto, defaultFade);
    }

    // ─── 杀 BOSS 后返回对话 ──────────────────────────────────────────────
    // 有 DialoguePanel 则直接进本地 UI · 否则退化 RequestDialogue。
    public void OpenBaiWuChangReturnDialogue()
    {
        // Uses the panel's own OpenDialogue when a panel exists and only otherwise asks the server
        // with the same scene and NPC ids.
        if (DialoguePanel.Instance != null)
            DialoguePanel.Instance.OpenDialogue(1125, 1);
        else
            RequestDialogue(1125, 1);
    }

    // ─── 主线程/静态 API ──────────────────────────────────────────────────
    public async void RequestDialogue(int sceneId, int npcId)
    {
        // MXY v2 · 顶层入口把 nodeId 清空 · server 把 (scene, npc) 当 root
        _sceneId = sceneId;
        _npcId = npcId;
        // Clearing the node makes the server start from the NPC's root node rather than continue
        // an old conversation.
        _nodeId = "";

        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null)
        {
            GameLog.D("[DialogueClient] NetworkAutoload 不存在 · 取消");
            DialoguePanel.Instance?.CloseDialogue();
            return;
        }

        try
        {
            var resp = await net.SendRequestAsync<DialogueOpenRequestDto, DialogueShowDto>(
                "dialogue_open_request",
                new DialogueOpenRequestDto { SceneId = sceneId, NpcId = npcId }, timeoutMs: 5000);
            // isOpen only changes the log wording in HandleShow; the reply is rendered or closed
            // the same way as a choice reply.
            HandleShow(resp, isOpen: true);
        }
        catch (System.Exception ex)
        {
            GameLog.D($"[DialogueClient] RequestDialogue 异常 · {ex.Message}");
            DialoguePanel.Instance?.CloseDialogue();
        }
    }

    /// <summary>
    /// 寻路自动执行 NPC 传送选项 · 开对话后经 ChooseTeleportAsync 选定传送项(含确认步)。
    /// 失败或异常时关面板并取消寻路。
    /// </summary>
    public async void AutoTeleportVia(int sceneId, int npcId, string nodeId, string optionId)
    {
        // Context is set before any await so HandleShow calls during the exchange see this NPC;
        // _nodeId here holds the target node until a rendered reply overwrites it.
        _sceneId = sceneId; _npcId = npcId; _nodeId = nodeId;
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null) { GameLog.E("[DialogueClient] AutoTeleportVia 网络未就绪"); return; }
        // MXY · try-catch 兜底 · 异常时关面板同手动对话异常路径。
        try
        {
            // 开对话前先让对话面板进入自动寻路状态。
            DialoguePanel.Instance?.PrepareForAutoNav(sceneId, npcId);
            var open = await net.SendRequestAsync<DialogueOpenRequestDto, DialogueShowDto>(
                "dialogue_open_request",
                new DialogueOpenRequestDto { SceneId = sceneId, NpcId = npcId }, timeoutMs: 5000);
            // A false result from the two-step exchange means the panel closed, the option was
            // missing or navigation stopped, so the panel is closed and the navigation plan
            // cancelled.
            if (!await ChooseTeleportAsync(sceneId, npcId, nodeId, optionId, open,
                async input =>
                {
                    // Failed or closed replies go straight to HandleShow to close the panel and
                    // toast; a successful confirmation arrives Closed and is handled here, while
                    // open replies are shown later by showAndWait.
                    var pick = await net.SendRequestAsync<DialogueChooseRequestDto, DialogueShowDto>(
                        "dialogue_choose_request", input, timeoutMs: 5000);
                    if (pick == null || !pick.Success || pick.Closed)
                        HandleShow(pick, isOpen: false);
                    return pick;
                },
                async v =>
                {
                    // isOpen is true only for the very first view; after the pause the exchange
                    // continues only while NavPlanExecutor is still active.
                    HandleShow(v, isOpen: ReferenceEquals(v, open));
                    await ToSignal(
                        GetTree().CreateTimer(AutoTeleportPauseSec), SceneTreeTimer.SignalName.Timeout);
                    return NavPlanExecutor.IsActive;
                }))
            {
                DialoguePanel.Instance?.CloseDialogue();
                NavPlanExecutor.Cancel();
            }
        }
        catch (System.Exception ex)
        {
            GameLog.E($"[DialogueClient] AutoTeleportVia 异常 · {ex.Message}");
            DialoguePanel.Instance?.CloseDialogue();
            NavPlanExecutor.Cancel();
        }
    }

    // NPC 传送选项自动选择:最多两步(选项步 + 确认步)。
    // 当前节点即目标节点时为确认步 · 须闭口(closed=true)才算成功。
    // send / showAndWait 可注入 · 供测试 mock。
    public static async System.Threading.Tasks.Task<bool> ChooseTeleportAsync(
        int sceneId, int npcId, string nodeId, string optionId, DialogueShowDto view,
        System.Func<DialogueChooseRequestDto, System.Threading.Tasks.Task<DialogueShowDto>> send,
        System.Func<DialogueShowDto, System.Threading.Tasks.Task<bool>> showAndWait)
    {
        // Trace: view at node A with target B sends the option from A, the reply must be at B,
        // then step 1 is the confirmation at B and succeeds only if that reply is Success and
        // Closed; a view already at B confirms on step 0.
        for (int step = 0; step < 2; step++)
        {
            if (view == null || !view.Success || view.Closed
                || !System.Linq.Enumerable.Any(view.Options, o => o.Id == optionId))
                return false;     // 面板已关或无目标选项
            if (!await showAndWait(view)) return false;  // 留时间渲了面板 · 寻路已取消则停止
            // Confirmation is decided by the node the view is on, not by the step counter.
            var confirmation = view.NodeId == nodeId;
            GameLog.D($"[DialogueClient·AutoTeleport] npc={sceneId}_{npcId} current={view.NodeId} target={nodeId} option={optionId} confirm={confirmation}");
            var pick = await send(new DialogueChooseRequestDto
            {
                SceneId = sceneId, NpcId = npcId, NodeId = view.NodeId, OptionId = optionId,
            });
            if (confirmation) return pick != null && pick.Success && pick.Closed;
            // A reply that moved to any node other than the target ends the exchange with false.
            if (pick == null || pick.NodeId != nodeId) return false;
            view = pick;    // 状态过渡
        }
        return false;
    }

    public async void SendChoice(string optionId)
    {
        // A null option is sent as an empty string.
        _lastOptionId = optionId ?? "";
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        if (net == null) { DialoguePanel.Instance?.CloseDialogue(); return; }

        // Snapshots the context before awaiting so a later RequestDialogue or reply changing the
        // fields cannot alter what this reply is handled with, including a reward callback.
        var localScene = _sceneId;
        var localNpc = _npcId;
        var localNode = _nodeId;
        var localOpt = _lastOptionId;
        GameLog.D($"[DialogueClient] SendChoice scene={localScene} npc={localNpc} node={localNode} opt='{localOpt}'");

        try
        {
            var resp = await net.SendRequestAsync<DialogueChooseRequestDto, DialogueShowDto>(
                "dialogue_choose_request",
                new DialogueChooseRequestDto
                {
                    SceneId = localScene,
                    NpcId = localNpc,
                    NodeId = localNode,
                    OptionId = localOpt
                }, timeoutMs: 5000);
            HandleShow(resp, isOpen: false, localScene, localNpc, localNode, localOpt);
        }
        catch (System.Exception ex)
        {
            GameLog.D($"[DialogueClient] SendChoice 异常 · {ex.Message}");
            DialoguePanel.Instance?.CloseDialogue();
        }
    }

    /// <summary>奖励选择确认到服务器后返回 true。</summary>
    public async System.Threading.Tasks.Task<bool> SendChoiceWithRewardAsync(int sceneId, int npcId, string nodeId,
        string optionId, string rewardChoiceId)
    {
        // MXY · 连接状态检测 · 断线时不发请求
        var net = DORSAREN.Autoload.NetworkAutoload.Instance;
        // Unlike the other senders this also checks the socket is open, toasting and returning
        // false instead of sending.
        if (net == null || !net.IsOpen)
        {
            ToastManager.Instance?.ShowToast("领奖未成功", "当前与服务器断开连接，请稍后重试。", 2.0f, 0.4f, true);
            return false;
        }

        GameLog.D($"[DialogueClient] SendChoiceWithReward scene={sceneId} npc={npcId} " +
                  $"node={nodeId} opt='{optionId}' choice='{rewardChoiceId}'");
        try
        {
            var resp = await net.SendRequestAsync<DialogueChooseRequestDto, DialogueShowDto>(
                "dialogue_choose_request",
                new DialogueChooseRequestDto
                {
                    SceneId = sceneId,
                    NpcId = npcId,
                    NodeId = nodeId,
                    OptionId = optionId,
                    RewardChoiceId = rewardChoiceId
                }, timeoutMs: 5000);
            if (resp == null)
            {
                ToastManager.Instance?.ShowToast("领奖未成功", "服务器无响应，请稍后再试。", 2.0f, 0.4f, true);
                return false;
            }
            // 服务器仍要求奖励选择 → 刷新奖励选择面板的选项并提示
            if (resp.RequiresRewardChoice && resp.RewardChoices != null && resp.RewardChoices.Count > 0)
            {
                var rewardPanel = WindowManager.Instance?.GetOrCreatePanel<QuestRewardChoicePanel>(QuestRewardChoicePanel.WINDOW_ID);
                rewardPanel?.UpdateChoices(resp.RewardChoices);
                ToastManager.Instance?.ShowToast("选项无效",
                    string.IsNullOrWhiteSpace(resp.Message) ? "请重新选择一项任务奖励。" : resp.Message,
                    2.0f, 0.4f, true);
                return false;
            }
            // Passes the original request context so any further reward gate in HandleShow resends
            // the same option from the same node.
            HandleShow(resp, isOpen: false, sceneId, npcId, nodeId, optionId);
            return true;
        }
        catch (System.Exception ex)
        {
            GameLog.D($"[DialogueClient] SendChoiceWithReward 异常 · {ex.Message}");
            ToastManager.Instance?.ShowToast("领奖异常", ex.Message, 2.0f, 0.4f, true);
            return false;
        }
    }

    // ─── 响应处理 ──────────────────────────────────────────────────────
    private void ApplyGrantRefresh(DialogueShowDto resp)
    {
        // 发奖结果权威状态刷新 · 钱包 / 背包 / 宠物随 server 下发同步刷新前端。
        if (resp == null) return;
        if (resp.Wallet != null) { StateApplier.ApplyWallet(resp.Wallet); GameLog.D($"[DialogueClient] 发奖刷新·钱包 银两={resp.Wallet.Silver} 仙玉={resp.Wallet.Xianyu}"); }
        if (resp.Inventory != null) { StateApplier.ApplyInventory(resp.Inventory); GameLog.D($"[DialogueClient] 发奖刷新·背包 {resp.Inventory.Slots?.Count ?? 0}格"); }
        if (resp.RefreshPets) { UIManager.Instance?.RefreshActivePet(); GameLog.D("[DialogueClient] 发奖刷新·宠物(重拉出战宠 HUD · 新宠召唤兽面板下次开可见)"); }
    }

    /// <summary>用当前保存的对话上下文处理响应。</summary>
    private void HandleShow(DialogueShowDto resp, bool isOpen)
    {
        HandleShow(resp, isOpen, _sceneId, _npcId, _nodeId, _lastOptionId);
    }

    private void HandleShow(DialogueShowDto resp, bool isOpen, int reqSceneId, int reqNpcId, string reqNodeId, string reqOptionId)
    {
        // 服务器随对话下发的模型数据 · 先入缓存(关闭路径同样生效)。
        if (resp != null)
        {
            // Done before any branch returns so the model data is cached even for closing or
            // reward-gated replies.
            BaseModelHd.IngestView(resp.ModelView,
                resp.ModelBindings, isOnDemand: false);
            BaseModelHd.RegisterEntityAlias(resp.Model, resp.ModelView);
        }

        // 发奖结果刷新(关闭路径同样生效)。
        ApplyGrantRefresh(resp);

        // 奖励选择门控:需先选一项任务奖励 · 选后经 SendChoiceWithRewardAsync 重发本次选项。
        if (resp != null && resp.RequiresRewardChoice
            && resp.RewardChoices != null && resp.RewardChoices.Count > 0)
        {
            if (!resp.Success && !string.IsNullOrWhiteSpace(resp.Message))
                ToastManager.Instance?.ShowToast("奖励选择", resp.Message, 2.0f, 0.4f, true);
            var capScene = reqSceneId;
            var capNpc = reqNpcId;
            // The node comes from the reply when it names one, otherwise from the request, so the
            // resend targets the node the server gated on.
            var capNode = string.IsNullOrEmpty(resp.NodeId) ? reqNodeId : resp.NodeId;
            var capOpt = reqOptionId;
            // Title falls back from the quest name to the NPC name to a fixed default.
            var title = string.IsNullOrWhiteSpace(resp.RewardChoiceQuestName)
                ? (string.IsNullOrWhiteSpace(resp.Name) ? "任务奖励" : resp.Name)
                : resp.RewardChoiceQuestName;
            var rewardPanel = WindowManager.Instance?.GetOrCreatePanel<QuestRewardChoicePanel>(QuestRewardChoicePanel.WINDOW_ID);
            // Without a reward panel the reply falls through to the normal close-or-render
            // handling below.
            if (rewardPanel != null)
            {
                rewardPanel.OpenForCallback(title, resp.RewardChoices,
                    choiceId => SendChoiceWithRewardAsync(capScene, capNpc, capNode, capOpt, choiceId),
                    null, "完成本次交付前，请先任选 1 项任务奖励：");
                return;
            }
        }

        // A null, failed or closed reply ends the conversation; the logged reason falls back to a
        // fixed text when the server gave no message.
        if (resp == null || !resp.Success || resp.Closed)
        {
            var reason = resp?.Message ?? (resp == null ? "无响应" : "关框");
            GameLog.D($"[DialogueClient] {(isOpen ? "Open" : "Choose")} → 关闭 · {reason}");
            // Success=false 时把服务器给出的原因提示给玩家。
            if (resp != null && !resp.Success && !string.IsNullOrWhiteSpace(resp.Message)
                && resp.Message != "内容由新引擎接管")
                ToastManager.Instance?.ShowToast("提示", resp.Message, 2.5f, 0.4f, true);
            DialoguePanel.Instance?.CloseDialogue();
            return;
        }

        // Stored so the next SendChoice is sent from this node.
        _nodeId = resp.NodeId ?? "";
        // Option texts and ids are parallel arrays in the server's order, and a null option list
        // becomes two empty arrays.
        var model = new NpcDialogueResponse
        {
            Model = resp.Model,
            Name = resp.Name ?? "",
            Text = resp.Text ?? "",
            Options = resp.Options?.Select(o => o.Text).ToArray() ?? System.Array.Empty<string>(),
            OptionIds = resp.Options?.Select(o => o.Id).ToArray() ?? System.Array.Empty<string>(),
            NodeId = _nodeId
        };
        GameLog.D($"[DialogueClient] 渲染 node={_nodeId} name='{model.Name}' opts={model.Options.Length}");
        DialoguePanel.Instance?.OnDialogueResponseReceived(model);
    }
}
