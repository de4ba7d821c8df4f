/*
 * Declares the UI-level signals that windows and scenes raise and listen to, as one Godot node
 * that only publishes itself through a static Instance and never emits or connects anything
 * itself. Godot's C# source generator turns each [Signal] delegate into a signal named without the
 * EventHandler suffix, so other code emits WindowOpened with EmitSignal and the generated
 * SignalName constant, and subscribes through the generated event or Connect. Every payload is an
 * int, long, string or bool, so each signal crosses to GDScript as plain Variants. Instance is
 * usable from this node's _Ready until it leaves the tree.
 */
using Godot;

/// <summary>
/// UIEventBus - UI 事件总线中心
/// 负责 UI 层与 Core 层之间的事件转发，避免 UI 窗口直接互相调用
/// 与 EventBus 的区别：UIEventBus 处理纯 UI 交互事件，EventBus 处理游戏逻辑事件
/// 同时作为 NetworkManager 事件的中转站，统一 GDScript 层事件入口
/// </summary>
public partial class UIEventBus : Node
{
    #region 单例

    /// <summary>
    /// UIEventBus 全局唯一实例（C# 侧）
    /// 注意：GDScript 侧通过 project.godot [autoload] 注册为 "UIEventBus"
    /// C# 侧通过此静态属性访问，确保 C# 脚本可以正确访问
    /// </summary>
    public static UIEventBus Instance { get; private set; }

    /// <summary>
    /// Godot calls this once the node has entered the tree and its children are ready, so Instance
    /// is still null during construction and during any earlier _Ready. A C# caller whose own
    /// _Ready runs before this one sees null and has to defer its lookup, for example with
    /// CallDeferred. A caller can also look the node up by path instead of going through Instance.
    /// </summary>
    public override void _Ready()
    {
        // The assignment overwrites any previous value without checking it. If two buses are ever
        // in the tree at once, the one readied last receives every emit and connection made
        // through Instance from then on. Listeners that connected to the earlier bus stay attached
        // to that node and will not hear signals emitted on the newer one.
        Instance = this;
    }

    /// <summary>
    /// Clears the static reference when the node leaves the tree, so C# callers get null instead of
    /// a node that is being removed or freed. Code that cached the reference in its own field
    /// before this point still holds the old node, and its emits reach only listeners connected to
    /// that node. Signal connections are left alone here, and the engine handles them with the
    /// node.
    /// </summary>
    public override void _ExitTree()
    {
        // This guard stops an older bus that is leaving the tree from clearing the reference to a
        // newer one. For example, A readies, so Instance = A; B readies, so Instance = B; A exits,
        // and because A != B, Instance stays B; B exits, so Instance becomes null. Without the
        // check, A's exit would set Instance to null while B is still live, and every later
        // Instance access would fail.
        if (Instance == this)
            Instance = null;
    }

    #endregion

    #region 窗口管理信号

    /// <summary>窗口已打开</summary>
    [Signal]
    public delegate void WindowOpenedEventHandler(int windowId);

    /// <summary>窗口已关闭</summary>
    [Signal]
    public delegate void WindowClosedEventHandler(int windowId);

    /// <summary>窗口获得焦点（点击窗口时触发）</summary>
    [Signal]
    public delegate void WindowFocusedEventHandler(int windowId);

    #endregion

    #region 战斗相关信号

    /// <summary>进入战斗（PC 翻转动画已播放到 50%）</summary>
    [Signal]
    public delegate void BattleEnteredEventHandler();

    /// <summary>战斗结束（PC 翻转动画已播放到 50%）</summary>
    [Signal]
    public delegate void BattleExitedEventHandler();

    /// <summary>退出战斗揭幕播放完成（需要检查结算弹窗）</summary>
    [Signal]
    public delegate void BattleExitRevealCompletedEventHandler(bool shouldCheckSettlement);

    #endregion

    #region UI 全局状态信号

    /// <summary>全局 UI 隐藏子面板切换（C 键）</summary>
    [Signal]
    public delegate void GlobalUIHideToggledEventHandler(bool hidden);

    /// <summary>NPC 对话打开</summary>
    [Signal]
    public delegate void DialogueOpenedEventHandler(int npcId);

    #endregion

    #region 热键上下文信号

    /// <summary>热键上下文变更</summary>
    [Signal]
    public delegate void HotkeyContextChangedEventHandler(int context);

    #endregion

    #region 登录与游戏会话信号

    /// <summary>游戏会话已开始（角色数据已加载，UI 可以开始构建）</summary>
    [Signal]
    public delegate void GameSessionStartedEventHandler();

    #endregion

    #region NPC 对话信号

    /// <summary>NPC 对话已关闭</summary>
    [Signal]
    public delegate void DialogueClosedEventHandler();

    #endregion

    #region 战斗场景内部信号

    /// <summary>战斗命令被选中</summary>
    [Signal]
    public delegate void BattleCmdSelectedEventHandler(string cmdType, string param);

    /// <summary>战斗目标请求（需要先选目标的指令）</summary>
    [Signal]
    public delegate void BattleTargetRequestedEventHandler(string cmdType, string param);

    #endregion

    #region 技能窗口信号

    /// <summary>技能分页被切换（点击 prev_page/next_page 按钮）</summary>
    [Signal]
    public delegate void SkillTabChangedEventHandler(int tabIndex);

    /// <summary>请求学习技能（点击已解锁未学习的技能行）</summary>
    [Signal]
    public delegate void LearnSkillRequestedEventHandler(int skillIndex);

    #endregion

    #region 背包窗口信号

    /// <summary>背包分页被切换（点击 prev_page/next_page 按钮）</summary>
    [Signal]
    public delegate void InventoryTabChangedEventHandler(int tabIdx);

    /// <summary>包裹被切换（点击包裹切换按钮）</summary>
    [Signal]
    public delegate void InventoryBagSwitchedEventHandler(int bagIdx);

    /// <summary>请求整理当前包裹</summary>
    [Signal]
    public delegate void InventorySortRequestedEventHandler(int bagIdx);

    /// <summary>左键点击格子</summary>
    [Signal]
    public delegate void ItemSlotClickedEventHandler(int bagIdx, int slotIdx);

    /// <summary>右键点击格子</summary>
    [Signal]
    public delegate void ItemSlotRightClickedEventHandler(int bagIdx, int slotIdx);

    /// <summary>左键点击装备槽</summary>
    [Signal]
    public delegate void EquipSlotClickedEventHandler(int equipType, int slotIdx);

    /// <summary>请求卸下装备</summary>
    [Signal]
    public delegate void EquipUnequipRequestedEventHandler(int equipType, int slotIdx);

    /// <summary>坐骑操作请求</summary>
    [Signal]
    public delegate void MountActionRequestedEventHandler(int mountIdx, int action);

    #endregion

    #region 任务窗口信号

    /// <summary>选中任务分类</summary>
    [Signal]
    public delegate void TaskCategorySelectedEventHandler(int categoryIdx);

    /// <summary>请求开启/关闭任务追踪</summary>
    [Signal]
    public delegate void TaskTrackToggleRequestedEventHandler(int categoryIdx);

    /// <summary>请求导航（寻路）到指定坐标</summary>
    [Signal]
    public delegate void NavigateToCoordRequestedEventHandler(int x, int y);

    /// <summary>请求导航到指定场景坐标</summary>
    [Signal]
    public delegate void NavigateToSceneCoordRequestedEventHandler(int sceneId, int x, int y);

    #endregion

    #region 商城窗口信号

    /// <summary>商品被选中（点击商品列表项）</summary>
    [Signal]
    public delegate void ShopItemSelectedEventHandler(string itemId);

    /// <summary>请求购买商品</summary>
    [Signal]
    public delegate void ShopBuyRequestedEventHandler(string itemId, int quantity);

    /// <summary>购买结果返回</summary>
    [Signal]
    public delegate void ShopBuyResultEventHandler(bool success, string errorMsg);

    /// <summary>玩家货币变化</summary>
    [Signal]
    public delegate void PlayerWealthChangedEventHandler(int currencyType, long newAmount);

    /// <summary>玩家背包物品变化</summary>
    [Signal]
    public delegate void PlayerInventoryChangedEventHandler(string itemId, int deltaQty);

    #endregion

    #region 锻造窗口信号

    /// <summary>锻造分页被切换</summary>
    [Signal]
    public delegate void ForgeTabChangedEventHandler(int tabIdx);

    /// <summary>请求锻造（点击确认按钮）</summary>
    [Signal]
    public delegate void ForgeConfirmRequestedEventHandler(int tabIdx, string slot1Id, string slot2Id, bool enhance);

    /// <summary>锻造结果返回</summary>
    [Signal]
    public delegate void ForgeResultEventHandler(bool success, string errorMsg);

    #endregion

    #region 委托窗口信号

    /// <summary>委托分页被切换</summary>
    [Signal]
    public delegate void BountyTabChangedEventHandler(int tabIdx);

    /// <summary>请求接取委托任务</summary>
    [Signal]
    public delegate void BountyAcceptRequestedEventHandler(string taskId);

    /// <summary>请求提交委托任务</summary>
    [Signal]
    public delegate void BountySubmitRequestedEventHandler(string taskId);

    /// <summary>委托操作失败（C# 侧透传 NetworkManager::NetworkError）</summary>
    [Signal]
    public delegate void BountyOperationFailedEventHandler(string taskId, int errorCode, string errorMsg);

    #endregion

    #region 成就窗口信号

    /// <summary>选中成就分类</summary>
    [Signal]
    public delegate void AchievementCategorySelectedEventHandler(int categoryIdx);

    /// <summary>成就筛选条件变化</summary>
    [Signal]
    public delegate void AchievementFilterChangedEventHandler(string filter);

    /// <summary>请求领取成就奖励</summary>
    [Signal]
    public delegate void AchievementClaimRequestedEventHandler(string achievementId);

    /// <summary>成就解锁（C# 侧透传 NetworkManager::AchievementUnlocked）</summary>
    [Signal]
    public delegate void AchievementUnlockedEventHandler(string id, string name);

    /// <summary>成就领取结果返回（C# 侧透传 NetworkManager::AchievementClaimResult）</summary>
    [Signal]
    public delegate void AchievementClaimResultEventHandler(string id, bool success, string errorMsg);

    #endregion

    #region 图鉴窗口信号

    /// <summary>切换图鉴 tab</summary>
    [Signal]
    public delegate void EncyclopediaTabChangedEventHandler(string tabId);

    /// <summary>选中图鉴分类</summary>
    [Signal]
    public delegate void EncyclopediaCategorySelectedEventHandler(string categoryId);

    #endregion

    #region 仓库窗口信号

    /// <summary>请求物品转移（包裹 <-> 仓库）</summary>
    [Signal]
    public delegate void StorageMoveItemRequestedEventHandler(int srcIdx, int direction, int count);

    /// <summary>请求全部存入</summary>
    [Signal]
    public delegate void StorageDepositAllRequestedEventHandler(int storagePageIdx, int bagIdx);

    /// <summary>请求整理（target: 0=背包, 1=仓库）</summary>
    [Signal]
    public delegate void StorageOrganizeRequestedEventHandler(int target, int pageIdx);

    #endregion

    #region 神兽窗口信号

    /// <summary>选中神兽（点击列表项）</summary>
    [Signal]
    public delegate void PetSelectionChangedEventHandler(int petIdx);

    /// <summary>请求神兽出战/休息</summary>
    [Signal]
    public delegate void PetBattleStateRequestedEventHandler(int petIdx, int action);

    /// <summary>属性加点变化（+/-）</summary>
    [Signal]
    public delegate void PetAttributeAllocateChangedEventHandler(int petIdx, int attrType, int delta);

    /// <summary>请求确认属性加点</summary>
    [Signal]
    public delegate void PetAttributeAllocateConfirmEventHandler(int petIdx);

    /// <summary>请求放生神兽</summary>
    [Signal]
    public delegate void PetReleaseRequestedEventHandler(int petIdx);

    /// <summary>请求神兽培养</summary>
    [Signal]
    public delegate void PetTrainRequestedEventHandler(int petIdx);

    /// <summary>请求神兽改名</summary>
    [Signal]
    public delegate void PetRenameRequestedEventHandler(int petIdx, string newName);

    /// <summary>点击基础技能位（state: 0=已解锁已装备, 1=已解锁未装备, 2=未解锁）</summary>
    [Signal]
    public delegate void PetSkillSlotClickedEventHandler(int petIdx, int slotIdx, int state);

    /// <summary>点击神兽装备位</summary>
    [Signal]
    public delegate void PetEquipSlotClickedEventHandler(int petIdx, int equipIdx);

    /// <summary>点击内丹位</summary>
    [Signal]
    public delegate void PetNeidanSlotClickedEventHandler(int petIdx, int slotIdx);

    #endregion
}
