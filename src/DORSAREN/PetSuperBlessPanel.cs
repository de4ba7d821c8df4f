/*
 * Drives a pet blessing panel: it loads the current party leader's pets and shows the chosen pet's
 * four bless slots. It sends roll, lock, save and discard requests and plays a timed per-slot
 * animation after each roll. Data flows from ClientStore and the net clients into _pets and
 * _state, and the Current* helpers read from both. A server response wins over a pet's cached
 * lists only when its PetId matches the selected pet. Every Render* method redraws from that
 * shared state, so each handler updates fields first and then calls RenderAll, RenderPopups or a
 * narrower renderer. Roll animation state lives in the _roll* arrays; StopRollAnimation clears it,
 * and _Process advances it only while SetProcess is on.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace DORSAREN;

/// <summary>
/// 超级赐福面板（客户端主控制器）。
///
/// - 左侧召唤兽列表（ScrollPanelList）
/// - 中部 4 格赐福槽（PanelITEMS/PanelITEM0..3）
/// - 召唤兽形象展示（CharacterAnimateSummon0）
/// - 仙露丸子消耗显示：数量 / 下次消耗
/// - 最多锁定 2 个槽位
/// - 操作按钮区域：
///   - 未变异：单按钮变异
///   - 变异后：【保存技能】+【再次变异】
/// - 左下菜单按钮：技能列表浮框 / 操作提示 / 已保存赐福展示
///
/// 动画时序：
///   1. 点击变异按钮 → ShadowPanelFashe/ImageKaishibaokai 起始光球
///   2. 未锁定槽位依次发射能量线（ImageFashe1..4）
///   3. 命中时播放爆破（ImageImage1/3/5/7）与扫光（PanelSaoguang）
///   4. 命中后槽位名称刷新为新赐福技能
///   5. 结束后显示"保存技能/再次变异"按钮
///   6. 锁定槽位显示锁标 + 护盾循环动画
/// </summary>
public partial class PetSuperBlessPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready, so the UI layer identifies this panel by the number 79.
    /// </summary>
    public const int WINDOW_ID = 79;

    // ═══════════ 常量 ═══════════
    private const int DewItemId = 11051;  // 仙露丸子
    /// <summary>
    /// Enforced twice: OnLockToggled refuses a new lock once this many are set, and
    /// RenderBlessSlots disables every lock button at the same count.
    /// </summary>
    private const int MaxLocks = 2;
    /// <summary>
    /// Sizes every per-slot array below. CurrentSavedSlots, CurrentTempSlots and CurrentLocks
    /// always return arrays of four, so slot code can index 0..3 without a bounds check.
    /// </summary>
    private const int SlotCount = 4;
    /// <summary>
    /// Together with BagRows this gives 5 × 4 = 20 bag cells. ConfigureBagGridSlots and
    /// RenderBagGrid both walk exactly that many grid slots.
    /// </summary>
    private const int BagCols = 5;
    private const int BagRows = 4;
    private const string ScenePath = "res://client/scenes/ui/official_compiled/project-pet_super_bless.tscn";
    private const string SkillPanelScenePath = "res://client/scenes/ui/official_compiled/subpages/project-pet_super_bless__skill_panel.tscn";
    private const string SaveSkillScenePath = "res://client/scenes/ui/official_compiled/subpages/project-pet_super_bless__save_skill.tscn";
    private const string PetRowTemplatePath = "res://client/scenes/ui/official_compiled/subpages/project-pet_super_bless__ScrollPanelList__PanelITEM.tscn";
    private const string SkillTileTemplatePath = "res://client/scenes/ui/official_compiled/subpages/project-pet_super_bless__skill_panel__PanelITEM.tscn";
    private const string AssetBase = "res://client/assets/经典风格/官服新版经典/超级赐福";

    private const string BagHoverFramePath = AssetBase + "/blue_frame_物品悬浮框.was";
    private const string BagSelectedFramePath = AssetBase + "/blue_frame_物品选中框.was";

    // ─────── 变异转场时序 ───────
    // 能量线发射：首条延迟 RollBeamInitialDelaySec，之后每个未锁定槽位间隔 RollBeamStaggerSec
    private const float RollBeamInitialDelaySec = 0.03f;
    /// <summary>
    /// With three unlocked slots the beams launch at 0.03 s, 0.18 s and 0.33 s. Only unlocked slots
    /// advance the stagger index, so a locked slot leaves no gap in the sequence.
    /// </summary>
    private const float RollBeamStaggerSec = 0.15f;
    // 能量线发射 → 命中
    private const float RollImpactLeadSec = 0.18f;
    // 最后一个槽位命中后动画持续时长
    private const float RollImpactDurationSec = 0.6f;

    // 服务端下发的超级赐福池
    private string[] _serverPoolSkills;
    // 超级赐福静态技能池缓存
    private static string[] _cachedSuperPool;

    // ═══════════ 状态 ═══════════
    private OfficialWholeUiHost _host;
    /// <summary>
    /// Row template for the pet list, loaded once in _Ready. RenderPetList stops early when the
    /// load returned null.
    /// </summary>
    private PackedScene _petRowScene;
    /// <summary>
    /// Tile template shared by both skill-list grids. RenderSkillPanel and PopulateSkillTileGrid
    /// draw nothing when it is null.
    /// </summary>
    private PackedScene _skillTileScene;

    // 形象展示
    private PetModelPreview _petPreview;
    /// <summary>
    /// Scene anchor the model preview is parented to. The preview is placed at the background
    /// image's position minus this anchor's position, so it lines up with the background.
    /// </summary>
    private Control _petAnchor;
    private OfficialNineSlice _iconDye;
    private OfficialNineSlice _iconSuit;
    /// <summary>
    /// This badge and the two above it are shown or hidden from the selected pet's fields in
    /// RenderSelectedPetStage. BindOfficialNodes attaches a hint tooltip to each one.
    /// </summary>
    private OfficialNineSlice _iconLock;

    // 左下菜单按钮
    private OfficialButton _btnSkillList;
    private OfficialButton _btnTips;
    private OfficialButton _btnYuan;
    /// <summary>
    /// Starts a roll. RenderActionButtons shows it only while no draft roll is pending, so it and
    /// the save/again group are never visible together.
    /// </summary>
    private OfficialButton _btnHuanbian;

    // 变异后按钮区域
    private Control _panelSave;
    private OfficialButton _btnSaveSkill;
    /// <summary>
    /// Also sends "roll". It lives inside _panelSave, which is only visible while
    /// HasPendingDraftRoll is true.
    /// </summary>
    private OfficialButton _btnAgain;

    // 召唤兽滚动列表
    private OfficialScrollList _petScrollList;
    /// <summary>
    /// Bound to _petScrollList in BindOfficialNodes only when both nodes exist.
    /// </summary>
    private OfficialScrollBar _petScrollBar;

    // 背包区（复用 OfficialItemGrid）
    private OfficialItemGrid _bagGrid;

    // 仙露区
    private Control _dewSlotHost;
    private OfficialNineSlice _dewActiveIcon;
    private OfficialNineSlice _dewGreyIcon;
    /// <summary>
    /// Shows "count/cost" in green when the bag holds enough dew for the next roll, and in red
    /// otherwise.
    /// </summary>
    private OfficialRichText _dewNumberLabel;

    // 锁定提示（锁定按钮悬停文本）
    private Control _panelLockTips;
    /// <summary>
    /// Text is rebuilt on each hover of a lock or unlock button, so it always reflects the current
    /// lock count.
    /// </summary>
    private OfficialRichText _lockTipsLabel;

    // 已保存赐福技能展示
    private Control _panelYuanTips;
    /// <summary>
    /// Four hosts, one per saved slot. RenderYuanSavedSkills fills them only while the saved-bless
    /// popup is open.
    /// </summary>
    private readonly Control[] _yuanSkillHosts = new Control[4];

    // 操作提示
    private Control _panelLeftTips;

    // NPC 发言对话框
    private Control _panelNpcBubble;

    // 奖励提示
    private Control _panelRewardTips;
    /// <summary>
    /// Set only while _lastRewardXiaoCount is positive. RenderPopups rewrites it with that count on
    /// every render.
    /// </summary>
    private OfficialRichText _rewardTxt;

    // 保存赐福弹窗的遮罩
    private Control _panelBlock;

    // 赐福槽悬停信息（技能说明 + 匹配状态）
    private Control _panelTips;
    private Control _panelTipsSkillHost;
    private OfficialRichText _panelTipsName;
    /// <summary>
    /// The name, body and icon are all rebuilt by RenderSlotHoverTip whenever the hovered slot or
    /// the slot data changes.
    /// </summary>
    private OfficialRichText _panelTipsBody;

    // 子层：技能列表独立浮框
    private OfficialDialog _skillDialog;
    private OfficialScrollList _blessableSkillGrid;
    /// <summary>
    /// Holds the pet's skills that have no resolvable super evolution. Its tiles mount dimmed and
    /// never show the badge.
    /// </summary>
    private OfficialScrollList _unblessableSkillGrid;

    // 子层：保存赐福弹窗（MODAL）
    private OfficialDialog _saveDialog;
    /// <summary>
    /// Indices 0..3 show the saved blessing and 4..7 the new draft. RenderSaveDialog pairs index i
    /// with index i + 4.
    /// </summary>
    private readonly Control[] _saveSkillHosts = new Control[8];
    /// <summary>
    /// One badge per draft slot. Each is visible only when that draft slot is filled and evaluates
    /// as matched.
    /// </summary>
    private readonly OfficialNineSlice[] _saveEvolveBadges = new OfficialNineSlice[4];

    // 赐福槽节点引用
    private readonly BlessSlotRefs[] _slots = new BlessSlotRefs[SlotCount];

    // 转场：开始赐福光球
    private Control _fasheRoot;
    /// <summary>
    /// Start orb animation. StartRollEffects plays it once, and StopRollAnimation stops it and
    /// hides both it and _fasheRoot.
    /// </summary>
    private OfficialFramePlayer _fasheStartPlayer;

    // ─── 分步动画状态 ───

    // 按顺序播放的命中步骤（只含未锁定的槽位）
    private readonly List<RollSlotStep> _rollSteps = new();
    /// <summary>
    /// This array and the next mark per slot whether the beam has launched and whether the impact
    /// has played, so _Process fires each effect once even though it re-checks every step on every
    /// frame.
    /// </summary>
    private readonly bool[] _rollBeamLaunched = new bool[SlotCount];
    private readonly bool[] _rollSlotImpacted = new bool[SlotCount];
    // 变异后名称刷新延迟到命中时
    private readonly bool[] _rollPendingReveal = new bool[SlotCount];
    /// <summary>
    /// Filled by CapturePreRollSlots before _state is replaced. While a slot is awaiting reveal,
    /// RenderBlessSlots and RenderSlotHoverTip show this old name instead of the new one.
    /// </summary>
    private readonly string[] _rollPrevNames = new string[SlotCount];
    /// <summary>
    /// Match flag captured alongside _rollPrevNames, so a slot awaiting reveal keeps its old dimmed
    /// or badged look until impact.
    /// </summary>
    private readonly bool[] _rollPrevMatched = new bool[SlotCount];
    /// <summary>
    /// Guards _Process. It is true only between a StartRollEffects that queued at least one step
    /// and the matching StopRollAnimation.
    /// </summary>
    private bool _rollAnimActive;
    private double _rollElapsedSec;
    /// <summary>
    /// Absolute end time measured from roll start: the last step's ImpactSec plus
    /// RollImpactDurationSec. _Process calls StopRollAnimation once elapsed time reaches it.
    /// </summary>
    private float _rollFinishSec;

    // 状态数据
    private long _selectedPetId;
    /// <summary>
    /// Last server response. The Current* helpers trust it only when its PetId equals the selected
    /// pet's Id; otherwise they read the pet's cached lists.
    /// </summary>
    private PetSuperBlessOpResponseDto _state;
    private List<PetListItemDto> _pets = new();
    /// <summary>
    /// Starts true, so the first Refresh after opening triggers LoadInitialAsync. OnDataChanged
    /// sets it again when party or pet data changes.
    /// </summary>
    private bool _needReloadPets = true;

    // 背包预览数据（null 时使用 ClientStore）
    private List<InventorySlotDto> _previewBagSlots;
    // 待提交的随机操作幂等键
    private string _pendingRollOpId;
    /// <summary>
    /// Pets that were rolled during this open session. HasPendingDraftRoll uses it to keep the
    /// save/again buttons even when a roll produced the same four skills as the saved set.
    /// </summary>
    private readonly HashSet<long> _rolledPetIds = new();
    /// <summary>
    /// Parallel to _petRowIds, index for index. Both lists are appended together in RenderPetList,
    /// so RenderPetListSelectionOnly can toggle highlights without rebuilding rows.
    /// </summary>
    private readonly List<OfficialNineSlice> _petRowSelectFrames = new();
    private readonly List<long> _petRowIds = new();
    /// <summary>
    /// Index of the bless slot under the mouse, or -1 for none. RenderSlotHoverTip treats any value
    /// outside 0..3 as none.
    /// </summary>
    private int _hoveredSlot = -1;
    /// <summary>
    /// Once set, all RPC paths return early, and lock toggles and costs are computed locally
    /// instead.
    /// </summary>
    private bool _previewMode;
    /// <summary>
    /// Single in-flight guard shared by QuerySelectedPetAsync and RunBlessOpAsync. It also disables
    /// the action and lock buttons while set.
    /// </summary>
    private bool _rpcBusy;
    private bool _loadingPets;
    /// <summary>
    /// Set by the first drag. Once set, OnOpened and Relayout stop re-centering the panel.
    /// </summary>
    private bool _hasManualPosition;
    /// <summary>
    /// Only ever set to 0 or 1 here: 1 after a roll whose response reports RewardedXiao. The reward
    /// tip is shown while it is positive.
    /// </summary>
    private int _lastRewardXiaoCount;

    // 弹窗开关（本地 UI 状态）
    private bool _skillPanelOpen;
    private bool _saveModalOpen;
    private bool _rulesOpen;
    /// <summary>
    /// The rules popup and this one exclude each other: opening either one clears the other's flag
    /// in its button handler.
    /// </summary>
    private bool _yuanOpen;

    // 上次加载宠物列表时的队长角色 ID
    private long _loadedLeaderCharId;
    // 加载宠物列表的递增序号，用于丢弃过期响应
    private long _loadPetsSeq;

    // ═══════════════════════════════════════════════
    // 生命周期
    // ═══════════════════════════════════════════════

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Four of these fields mark the pet list for reload in OnDataChanged. Inventory is not in that
    /// set; the bag grid and dew counter are repainted on every Refresh instead.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters,
        StoreField.PartyOrder,
        StoreField.PartyMembership,
        StoreField.PetStorage,
        StoreField.Inventory,
    };

    /// <summary>
    /// Window flags are set before base._Ready, which may build tier chrome from them; the tier
    /// background and border are then hidden again. The panel takes its size from the mounted
    /// scene's bounds. Processing is turned off last because _Process is needed only while a roll
    /// animation runs.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        ClipContents = false;

        base._Ready();

        // T1 有 tier 背景，本面板是全屏精灵，需要隐藏
        var tierBgHide = GetNodeOrNull<CanvasItem>("TierBackground");
        if (tierBgHide != null) tierBgHide.Visible = false;
        var tierBorderHide = GetNodeOrNull<CanvasItem>("TierBorderOverlay");
        if (tierBorderHide != null) tierBorderHide.Visible = false;

        _host = OfficialWholeUiHost.Mount(this, ScenePath);
        if (_host != null)
        {
            _host.Dialog.Draggable = false;
            Size = _host.Bounds;
            CustomMinimumSize = _host.Bounds;
            CenterOnGameArea();
        }
        _petRowScene = ResourceLoader.Load<PackedScene>(PetRowTemplatePath);
        _skillTileScene = ResourceLoader.Load<PackedScene>(SkillTileTemplatePath);

        BindOfficialNodes();
        RenderAll();

        // 仅在变异动画期间开启 _Process
        SetProcess(false);
    }

    /// <summary>
    /// Stops the roll animation before the host is disposed, so no frame player or process callback
    /// outlives the nodes it touches.
    /// </summary>
    public override void _ExitTree()
    {
        StopRollAnimation(false);
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    /// <summary>
    /// Resets popup flags, the hover slot and the reward count, and schedules a pet reload, except
    /// in preview mode, where the injected state must survive reopening.
    /// </summary>
    public override void OnOpened()
    {
        // 预览模式下不重置弹窗状态（避免把预览清掉）
        if (!_previewMode)
        {
            _skillPanelOpen = false;
            _saveModalOpen = false;
            _rulesOpen = false;
            _yuanOpen = false;
            _hoveredSlot = -1;
            _lastRewardXiaoCount = 0;
            _needReloadPets = true;
        }
        if (!_hasManualPosition) CenterOnGameArea();
        PositionSkillPanel();
        base.OnOpened();
    }

    /// <summary>
    /// Repositions on layout changes. The panel recenters only if the user never dragged it, but
    /// the skill panel is always re-anchored beside it.
    /// </summary>
    public override void Relayout() { if (!_hasManualPosition) CenterOnGameArea(); PositionSkillPanel(); }

    /// <summary>
    /// Clamps the panel so it stays fully inside the game area. For example, a 400-wide panel in an
    /// 800-wide area keeps X within 0..400. When the panel is wider than the area, maxX is 0 and it
    /// pins to the left edge.
    /// </summary>
    protected override void OnDragMove(Vector2 delta)
    {
        base.OnDragMove(delta);
        _hasManualPosition = true;
        float maxX = Math.Max(0f, UIManager.GAME_W - Size.X);
        float maxY = Math.Max(0f, UIManager.GAME_H - Size.Y);
        Position = new Vector2(
            Math.Clamp(Position.X, 0f, maxX),
            Math.Clamp(Position.Y, 0f, maxY));
        PositionSkillPanel();
    }

    /// <summary>
    /// Reveals any slot still waiting for its impact, so the final names are already in place the
    /// next time the panel opens.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        StopRollAnimation(revealRemaining: true);
        _hoveredSlot = -1;
        if (_panelTips != null) _panelTips.Visible = false;
        if (_panelLockTips != null) _panelLockTips.Visible = false;
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Only marks the list dirty. The actual reload happens in the next Refresh, once the panel is
    /// visible and no load is in flight.
    /// </summary>
    protected override void OnDataChanged(StoreField field)
    {
        if (field is StoreField.Characters or StoreField.PartyOrder
            or StoreField.PartyMembership or StoreField.PetStorage)
        {
            _needReloadPets = true;
        }
    }

    /// <summary>
    /// Outside preview mode, nothing happens while the panel is hidden. A change of leader bumps
    /// the load sequence, which discards any in-flight list response, and clears all per-pet state
    /// before the reload starts.
    /// </summary>
    protected override void Refresh()
    {
        if (_previewMode)
        {
            RenderAll();
            return;
        }
        if (!IsVisibleInTree()) return;
        RenderBagGrid();
        RenderMaterialSlot();

        // 队长切换检测：队长变化时重置状态，重新拉取宠物列表
        long leaderCharId = CurCharId();
        if (leaderCharId != _loadedLeaderCharId)
        {
            _loadedLeaderCharId = leaderCharId;
            // A response from an older request sees a mismatched sequence and takes the follow-up
            // reload path instead of writing its pets.
            _loadPetsSeq++; // 失效正在飞行中的旧请求
            _pets = new List<PetListItemDto>();
            _selectedPetId = 0;
            _state = null;
            _rolledPetIds.Clear();
            _saveModalOpen = false;
            _needReloadPets = true;
            RenderAll();
        }

        if (_needReloadPets && !_loadingPets)
        {
            _needReloadPets = false;
            _ = LoadInitialAsync();
        }
    }

    // ═══════════════════════════════════════════════
    // 预览接口
    // ═══════════════════════════════════════════════

    /// <summary>
    /// 注入预览数据用于设计截图（跳过 RPC 加载）。
    /// pets 可以是单条或多条示例召唤兽，selectedPetId 指定当前选中的那一条。
    /// </summary>
    public void ApplyPreviewState(List<PetListItemDto> pets, PetSuperBlessOpResponseDto state, long selectedPetId = 0)
        => ApplyUiPreviewState(pets, state, selectedPetId, null, false, false, false, -1);

    /// <summary>
    /// 预览接口：可以同时控制弹窗展示状态，方便设计截图回归。
    /// </summary>
    /// <param name="pets">召唤兽样本列表</param>
    /// <param name="state">赐福状态（可为 null）</param>
    /// <param name="selectedPetId">选中的召唤兽 ID</param>
    /// <param name="previewBag">覆盖用的背包预览数据（null 则用 ClientStore）</param>
    /// <param name="showSkillPanel">是否展示技能列表浮框</param>
    /// <param name="showSaveDialog">是否展示保存赐福弹窗</param>
    /// <param name="showRulesTip">是否展示操作提示浮框</param>
    /// <param name="hoverBlessSlot">悬停的赐福槽索引（-1 无）</param>
    public void ApplyUiPreviewState(
        List<PetListItemDto> pets,
        PetSuperBlessOpResponseDto state,
        long selectedPetId = 0,
        List<InventorySlotDto> previewBag = null,
        bool showSkillPanel = false,
        bool showSaveDialog = false,
        bool showRulesTip = false,
        int hoverBlessSlot = -1)
    {
        // Fields are set in an order the renders need: the pet list first, then the selected id,
        // which prefers the explicit id, then the state's PetId, then the first pet, and finally
        // _state. A non-empty pool in the state also replaces the stored server pool.
        StopRollAnimation(revealRemaining: false);
        _previewMode = true;
        _rolledPetIds.Clear();
        _pets = pets ?? new List<PetListItemDto>();
        _previewBagSlots = previewBag;
        if (selectedPetId > 0)
            _selectedPetId = selectedPetId;
        else if (state != null && state.PetId > 0)
            _selectedPetId = state.PetId;
        else if (_pets.Count > 0)
            _selectedPetId = _pets[0].Id;
        _state = state;
        // 用服务端快照覆盖本地池
        var poolSnapshot = state?.PoolSkills;
        if (poolSnapshot != null && poolSnapshot.Count > 0)
        {
            _serverPoolSkills = poolSnapshot.ToArray();
        }
        _lastRewardXiaoCount = (state?.RewardedXiao ?? false) ? 1 : 0;
        _skillPanelOpen = showSkillPanel;
        _saveModalOpen = showSaveDialog;
        _rulesOpen = showRulesTip;
        _yuanOpen = false;
        _hoveredSlot = hoverBlessSlot;
        if (!_hasManualPosition && Position == Vector2.Zero) CenterOnGameArea();
        RenderAll();
    }

    /// <summary>
    /// 纯预览接口：直接用公共入口启动变异动画。
    /// </summary>
    public void TriggerPreviewRollAnimationForTest(IReadOnlyList<string> newTempSlots, IReadOnlyList<bool> locks = null)
    {
        // Pending reveals are flushed first, and the current slots are captured before
        // _state.TempBless is overwritten, so the animation compares old names with the injected
        // ones.
        StopRollAnimation(revealRemaining: true);
        CapturePreRollSlots();
        // In preview the pet is marked as rolled and the pet cache is synced, exactly as a real
        // roll does, so HasPendingDraftRoll and the save button behave the same.
        _state ??= new PetSuperBlessOpResponseDto { Success = true, PetId = _selectedPetId };
        _state.PetId = _selectedPetId;
        _state.TempBless = new List<string>(newTempSlots);
        if (locks != null)
            _state.Locks = new List<bool>(locks);
        if (_selectedPetId > 0)
            _rolledPetIds.Add(_selectedPetId);
        SyncLocalPetCache(_state);
        StartRollEffects(_state.Locks);
        RenderAll();
    }

    // ═══════════════════════════════════════════════
    // 官方节点绑定
    // ═══════════════════════════════════════════════

    private void BindOfficialNodes()
    {
        // Looks up every scene node by path through _host.Field and wires its events. Each node
        // may come back null, and all later code null-checks them, so a missing node only disables
        // that piece of UI.
        if (_host == null) return;

        // 形象展示区：挂载实际宠物形象（官方场景中只有背景图）
        _petAnchor = _host.Field<Control>("CharacterAnimateSummon0");
        if (_petAnchor != null)
        {
            // 获取 ImageCaniBG0 的区域作为形象预览范围
            var bg = _host.Field<Control>("ImageCaniBG0");
            if (bg != null)
            {
                _petPreview = new PetModelPreview { Name = "BlessPetPreview", MouseFilter = MouseFilterEnum.Ignore };
                // The preview is sized from the background image, not the anchor, so the model
                // fills the framed area.
                _petPreview.Init((int)bg.Size.X, (int)bg.Size.Y);
                _petPreview.Position = bg.Position - _petAnchor.Position;
                _petPreview.Size = bg.Size;
                _petAnchor.AddChild(_petPreview);
            }
        }
        _iconDye = _host.Field<OfficialNineSlice>("ImageIcon0");
        _iconSuit = _host.Field<OfficialNineSlice>("ImageIcon1");
        _iconLock = _host.Field<OfficialNineSlice>("ImageIcon2");
        BindSimpleHintTooltip(_iconDye, "召唤兽染色", "该召唤兽已启用变异/染色外观");
        BindSimpleHintTooltip(_iconSuit, "召唤兽套装", "已穿戴召唤兽装备套装");
        BindSimpleHintTooltip(_iconLock, "物品保护锁", "已加锁保护，不可放生/给予");

        // 左下菜单按钮
        _btnSkillList = _host.BindButton("ButtonHelp", ToggleSkillPanel);
        // Toggling either popup closes the other one, then only the popup layer is redrawn.
        _btnTips      = _host.BindButton("ButtonTips", () => { _rulesOpen = !_rulesOpen; if (_rulesOpen) _yuanOpen = false; RenderPopups(); });
        _btnYuan      = _host.BindButton("ButtonYuan", () => { _yuanOpen = !_yuanOpen; if (_yuanOpen) _rulesOpen = false; RenderPopups(); });
        // Discarding the task is deliberate. RunBlessOpAsync handles its own errors and resets
        // _rpcBusy in its finally block.
        _btnHuanbian  = _host.BindButton("ButtonHuanbian", () => { _ = RunBlessOpAsync("roll"); });

        // 操作按钮组
        _panelSave    = _host.Field<Control>("PanelSave");
        _btnSaveSkill = _host.BindButton("PanelSave/ButtonSaveSkill", OpenSaveDialog);
        _btnAgain     = _host.BindButton("PanelSave/ButtonAgain", () => { _ = RunBlessOpAsync("roll"); });

        // 召唤兽列表
        _petScrollList = _host.Field<OfficialScrollList>("ScrollPanelList");
        _petScrollBar  = _host.Field<OfficialScrollBar>("VScrollSingleBar");
        if (_petScrollList != null && _petScrollBar != null)
            _petScrollList.BindScrollBar(_petScrollBar);

        // 背包格复用官方物品网格
        _bagGrid = _host.Field<OfficialItemGrid>("ItemBoxItemBox/BagItemGrid");
        // Runs after _bagGrid is fetched, so the 20 cells get their renderer and hover frames
        // before the first RenderBagGrid.
        ConfigureBagGridSlots();

        // 转场起始光球播放器
        _fasheRoot        = _host.Field<Control>("ShadowPanelFashe");
        _fasheStartPlayer = _host.Field<OfficialFramePlayer>("ShadowPanelFashe/ImageKaishibaokai");
        if (_fasheRoot        != null) _fasheRoot.Visible = false;

        // Both transition nodes start hidden and stopped; StartRollEffects is the only place that
        // makes them visible.
        if (_fasheStartPlayer != null) { _fasheStartPlayer.Stop(); _fasheStartPlayer.Visible = false; }

        // 赐福槽节点
        for (int i = 0; i < SlotCount; i++)
        {
            // Copies the loop index, so each hover and lock handler below targets its own slot.
            int idx = i;
            var slot = new BlessSlotRefs
            {
                Root         = _host.Field<Control>($"PanelWupin/PanelITEMS/PanelITEM{i}"),
                SkillHost    = _host.Field<Control>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageSkill"),
                Hover        = _host.Field<OfficialNineSlice>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageHover"),
                Selected     = _host.Field<OfficialNineSlice>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageSelected"),
                Mask         = _host.Field<OfficialNineSlice>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageSkillMask"),
                EvolveBadge  = _host.Field<OfficialNineSlice>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageLeftTop"),
                LockIcon     = _host.Field<OfficialNineSlice>($"PanelWupin/PanelITEMS/PanelITEM{i}/ImageFrame"),
                LockBtn      = _host.Field<OfficialButton>($"PanelLock/ButtonLock{i}"),
                UnlockBtn    = _host.Field<OfficialButton>($"PanelLock/ButtonUnlock{i}"),
                ShieldPanel  = _host.Field<Control>($"PanelWupin/PanelPingzhang/PanelHudun{i}"),
                ShieldPlayer = _host.Field<OfficialFramePlayer>($"PanelWupin/PanelPingzhang/PanelHudun{i}/ImageHudun{i}"),
                SweepPlayer  = _host.Field<OfficialFramePlayer>($"PanelWupin/PanelSaoguang/ImageSaoguang{i + 1}"),
                BurstPlayer  = _host.Field<OfficialFramePlayer>($"PanelWupin/PanelShoujue/ImageShoujue{i + 1}"),
                BeamPlayer   = _host.Field<OfficialFramePlayer>(BeamNodePath(i)),
                ImpactPlayer = _host.Field<OfficialFramePlayer>(ImpactNodePath(i)),
            };
            // Every slot gets a refs object even when all its nodes are missing, so _slots[i] is
            // non-null after binding; later null checks cover the individual nodes.
            _slots[i] = slot;

            if (slot.Root != null)
            {
                slot.Root.MouseEntered += () => OnBlessSlotHover(idx, true);
                slot.Root.MouseExited  += () => OnBlessSlotHover(idx, false);
            }
            if (slot.LockBtn != null)
            {
                // Lock and unlock share OnLockToggled; the flag carries the requested state, so
                // pressing a button only sends a toggle when that direction is allowed.
                slot.LockBtn.Activated += () => OnLockToggled(idx, true);
                slot.LockBtn.MouseEntered += () => ShowLockHoverTip(true);
                slot.LockBtn.MouseExited += HideLockHoverTip;
            }
            if (slot.UnlockBtn != null)
            {
                slot.UnlockBtn.Activated += () => OnLockToggled(idx, false);
                slot.UnlockBtn.MouseEntered += () => ShowLockHoverTip(false);
                slot.UnlockBtn.MouseExited += HideLockHoverTip;
            }
        }

        // 仙露区
        _dewSlotHost       = _host.Field<Control>("PanelWupin/PanelItem/ItemItem1");
        _dewActiveIcon     = _host.Field<OfficialNineSlice>("PanelWupin/PanelItem/ItemItem1/ImageActiveIcon");
        _dewGreyIcon       = _host.Field<OfficialNineSlice>("PanelWupin/PanelItem/ImageGery1");
        _dewNumberLabel    = _host.Field<OfficialRichText>("PanelWupin/RichLabelNumber");
        if (_dewSlotHost != null)
        {
            _dewSlotHost.MouseEntered += () => ShowMaterialItemTooltip(_dewSlotHost, DewItemId, "仙露丸子", "消耗仙露丸子为召唤兽洗炼超级赐福技能。");
            _dewSlotHost.MouseExited  += () => TooltipManager.Instance?.HideTooltip();
        }

        // 锁定提示
        _panelLockTips  = _host.Field<Control>("PanelLockTips");
        _lockTipsLabel  = _host.Field<OfficialRichText>("PanelLockTips/RichLabelLockTips");

        // 已保存赐福技能展示
        _panelYuanTips  = _host.Field<Control>("PanelYuanTips");
        // Binds the four saved-bless display hosts, ImageSkill1 to ImageSkill4, to indices 0..3.
        for (int i = 0; i < 4; i++)
            _yuanSkillHosts[i] = _host.Field<Control>($"PanelYuanTips/ImageSkill{i + 1}");

        // 操作提示
        _panelLeftTips  = _host.Field<Control>("PanelLeftTips");

        // NPC 发言气泡
        _panelNpcBubble = _host.Field<Control>("PanelNpcqipao");
        // The NPC bubble only hides on close; no shown code makes it visible again.
        _host.BindButton("PanelNpcqipao/ButtonClose", () =>
        {
            if (_panelNpcBubble != null) _panelNpcBubble.Visible = false;
        });

        // 奖励提示
        _panelRewardTips = _host.Field<Control>("PanelRewardTips");
        _rewardTxt       = _host.Field<OfficialRichText>("PanelRewardTips/RichLabelTxt");

        // 保存赐福弹窗的遮罩
        _panelBlock = _host.Field<Control>("PanelBlock");

        // 赐福槽悬停信息
        _panelTips          = _host.Field<Control>("PanelTips");
        _panelTipsSkillHost = _host.Field<Control>("PanelTips/ImageSkill");
        _panelTipsName      = _host.Field<OfficialRichText>("PanelTips/RichLabelName");
        _panelTipsBody      = _host.Field<OfficialRichText>("PanelTips/RichLabelTips");

        // 子层浮框
        MountSubDialogs();
    }

    /// <summary>
    /// 子层浮框挂载（独立 Dialog）。
    /// 技能列表浮框：绑定回调 + 默认隐藏
    /// 保存赐福浮框：挂在遮罩下（拦截下层鼠标）
    /// </summary>
    private void MountSubDialogs()
    {
        // Both dialogs start hidden. Their Closed handlers clear the matching open flag and redraw
        // popups, so closing by any route keeps the flags in step.
        if (_host == null) return;

        // 技能列表浮框
        _skillDialog = OfficialSkinPresets.InstantiateKit<OfficialDialog>(SkillPanelScenePath, "SkillPanel");
        _skillDialog.Visible         = false;
        _skillDialog.Draggable       = false;
        _skillDialog.RightClickClose = false;
        _skillDialog.Closed += () => { _skillPanelOpen = false; RenderPopups(); };
        // The skill dialog is a child of the host root, so PositionSkillPanel works in panel-local
        // coordinates and may use negative X to sit left of the panel.
        _host.Root.AddChild(_skillDialog);
        PositionSkillPanel();
        _blessableSkillGrid   = _skillDialog.GetNodeOrNull<OfficialScrollList>("ScrollPanelKejinhuaSrl");
        _unblessableSkillGrid = _skillDialog.GetNodeOrNull<OfficialScrollList>("ScrollPanelBukejinhuaSrl");

        // 保存赐福浮框
        _saveDialog = OfficialSkinPresets.InstantiateKit<OfficialDialog>(SaveSkillScenePath, "SaveSkill");
        _saveDialog.Visible         = false;
        _saveDialog.Draggable       = false;
        _saveDialog.RightClickClose = false;
        _saveDialog.Closed += () => { _saveModalOpen = false; RenderPopups(); };
        // The save dialog is parented to the block mask when one exists, so the mask catches
        // clicks around it. Its Y subtracts the mask's own offset to stay centered in the host.
        // For example, bounds of 800×600, a 400×300 dialog and the mask at Y 0 give (200, 150). Y
        // never goes below 4.
        var saveParent = (Node)_panelBlock ?? _host.Root;
        float ssw = _saveDialog.Size.X;
        float ssh = _saveDialog.Size.Y;
        _saveDialog.Position = OfficialSkinPresets.Vec((_host.Bounds.X - ssw) * 0.5f,
            Math.Max(4f, (_host.Bounds.Y - ssh) * 0.5f - (_panelBlock?.Position.Y ?? 0)));
        saveParent.AddChild(_saveDialog);

        // 保存赐福浮框技能格挂点
        for (int i = 0; i < 8; i++)
            _saveSkillHosts[i] = _saveDialog.GetNodeOrNull<Control>($"ImageSkill{i + 1}");
        for (int i = 0; i < 4; i++)
            _saveEvolveBadges[i] = _saveDialog.GetNodeOrNull<OfficialNineSlice>($"ImageLeftTop{i + 1}");

        // 保存赐福按钮
        var btnConfirm = _saveDialog.GetNodeOrNull<OfficialButton>("ButtonConfirm");
        if (btnConfirm != null)
            btnConfirm.Activated += () => { _saveModalOpen = false; RenderPopups(); _ = RunBlessOpAsync("save"); };
        var btnCancel = _saveDialog.GetNodeOrNull<OfficialButton>("ButtonCancel");
        if (btnCancel != null)
            btnCancel.Activated += () => { _saveModalOpen = false; RenderPopups(); };
    }

    // ═══════════════════════════════════════════════
    // 背包格配置（复用通用 ItemCellRenderer + 官方框）
    // ═══════════════════════════════════════════════

    private void ConfigureBagGridSlots()
    {
        // Each of the 20 grid slots is turned into a transparent 50-pixel item cell that cannot be
        // selected, then given the blue hover and selected frame sequences. Slots the grid does
        // not return are skipped.
        if (_bagGrid == null) return;
        const int totalSlotCount = BagCols * BagRows;
        for (int i = 0; i < totalSlotCount; i++)
        {
            var slot = _bagGrid.GetSlot(i);
            if (slot == null) continue;
            ItemCellRenderer.CreateItemSlot(
                null, null,
                new ItemSlotConfig(
                    Size: 50,
                    TransparentBackdrop: true,
                    AllowSelect: false,
                    SlotGroup: "",
                    MouseFilter: MouseFilterEnum.Stop),
                slot);
            // 挂载悬浮框/选中框帧序列
            slot.HoverFramePaths    = OfficialSkinPresets.Frames(BagHoverFramePath);
            slot.SelectedFramePaths = OfficialSkinPresets.Frames(BagSelectedFramePath);
        }
    }

    // ═══════════════════════════════════════════════
    // 数据加载
    // ═══════════════════════════════════════════════

    private static long CurCharId()
    {
        // Returns the party leader's id when that character is in the store's list. Otherwise it
        // returns the first active character, then the first character. It returns 0 when the
        // store or the list is missing or empty.
        var store = ClientStore.Instance;
        var chars = store?.Characters;
        if (chars == null || chars.Count == 0) return 0;
        long leaderId = store?.PartyLayout?.LeaderCharacterId ?? 0;
        if (leaderId > 0)
        {
            var leader = chars.FirstOrDefault(c => c.Id == leaderId);
            if (leader != null)
                return leader.Id;
        }
        return (chars.FirstOrDefault(c => c.IsActive) ?? chars[0]).Id;
    }

    /// <summary>
    /// Loads the leader's pets, picks a selected pet, and then queries that pet's blessing. Each
    /// call takes a new sequence number, and a response is kept only if that number and the leader
    /// are unchanged after the await. A stale response schedules a fresh load from the finally
    /// block instead. The selection keeps the current pet when it is still in the list; otherwise
    /// it prefers an active pet, then the first one.
    /// </summary>
    private async Task LoadInitialAsync()
    {
        // 预览模式/正在加载时不重复发起 RPC
        if (_previewMode) return;
        if (_loadingPets) return;
        _loadingPets = true;
        // Called before the flag change is visible elsewhere, so the roll button is disabled while
        // the list is loading.
        RenderActionButtons(); // 禁用"变异"按钮直至加载完成

        bool needFollowupReload = false;
        long reqSeq = ++_loadPetsSeq;
        long charId = CurCharId();
        try
        {
            // 队长切换时同步清空本地选中态
            if (charId != _loadedLeaderCharId)
            {
                _loadedLeaderCharId = charId;
                _selectedPetId = 0;
                _state = null;
                _rolledPetIds.Clear();
                _saveModalOpen = false;
            }
            var list = await PetOpsClient.ListPetsAsync(charId);
            // The await can finish after the node was freed. Touching fields or rendering then
            // would hit a disposed object.
            if (!GodotObject.IsInstanceValid(this)) return; // 窗口已析构，中止写入
            // 请求返回前队长已切换，丢弃过期数据
            if (reqSeq != _loadPetsSeq || CurCharId() != charId)
            {
                needFollowupReload = true;
                return;
            }
            _pets = list ?? new List<PetListItemDto>();
            if (_pets.Count == 0)
            {
                _selectedPetId = 0;
                _state = null;
                RenderAll();
                return;
            }
            // Keeps the current selection when it is still in the new list. Otherwise it picks a
            // pet marked active or fighting for this character, falling back to the first pet.
            if (_selectedPetId <= 0 || _pets.All(p => p.Id != _selectedPetId))
            {
                var active = _pets.FirstOrDefault(p =>
                    p.ActiveStatus == 1
                    || (charId > 0 && p.ActiveByCharacterId == charId));
                _selectedPetId = active?.Id ?? _pets[0].Id;
            }
            RenderAll();
        }
        catch (System.Exception ex)
        {
            if (!GodotObject.IsInstanceValid(this)) return;
            // 请求已经跨队长时，不让旧错误文案误导玩家
            if (reqSeq != _loadPetsSeq || CurCharId() != charId)
            {
                needFollowupReload = true;
                return;
            }
            GameLog.W($"[PetSuperBlessPanel] 加载召唤兽列表失败: {ex.Message}");
            Feedback.Emit(FeedbackEvent.Fail, "超级赐福", $"加载召唤兽失败: {ex.Message}");
            RenderAll();
            return;
        }
        finally
        {
            // Cleared before any follow-up load starts. Otherwise the recursive LoadInitialAsync
            // would see the flag still set and return immediately.
            _loadingPets = false;
            if (GodotObject.IsInstanceValid(this))
                RenderActionButtons();
            if (needFollowupReload && GodotObject.IsInstanceValid(this))
            {
                _needReloadPets = false;
                _ = LoadInitialAsync();
            }
        }

        // 加载期间又收到重新加载请求时，补发一次
        if (needFollowupReload || (_needReloadPets && IsVisibleInTree()))
        {
            _needReloadPets = false;
            _ = LoadInitialAsync();
            return;
        }

        // 初始加载后查询当前宠物的赐福状态
        if (_selectedPetId > 0 && reqSeq == _loadPetsSeq && CurCharId() == charId)
        {
            await QuerySelectedPetAsync();
        }
    }

    /// <summary>
    /// Reads the target pet and leader before the await and drops the response if either changed
    /// meanwhile. It returns without querying while another request holds _rpcBusy. When a
    /// successful response has no draft slots, the pet leaves _rolledPetIds, so the save/again
    /// buttons go away. RenderAll runs in finally, even on failure.
    /// </summary>
    private async Task QuerySelectedPetAsync()
    {
        long targetPetId = _selectedPetId;
        long queryLeaderId = CurCharId();
        if (targetPetId <= 0 || _previewMode) return;
        if (_rpcBusy) return;  // 避免与 RunBlessOpAsync 冲突
        _rpcBusy = true;
        RenderActionButtons();
        try
        {
            var resp = await PetSuperBlessNetClient.QueryAsync(targetPetId);
            if (!GodotObject.IsInstanceValid(this)) return; // 窗口已析构
            if (_selectedPetId != targetPetId || CurCharId() != queryLeaderId) return; // 用户已切换宠物或队长
            if (resp.Success)
            {
                _state = resp;
                // 用服务端快照覆盖本地池
                var poolSnapshot = resp.PoolSkills;
                if (poolSnapshot != null && poolSnapshot.Count > 0)
                {
                    _serverPoolSkills = poolSnapshot.ToArray();
                }

                if (!HasAnySlots(resp.TempBless))
                    _rolledPetIds.Remove(targetPetId);

                SyncLocalPetCache(resp);
            }
            else if (!string.IsNullOrEmpty(resp.Reason))
            {
                Feedback.Emit(FeedbackEvent.Warning, "超级赐福", resp.Reason);
            }
        }
        finally
        {
            _rpcBusy = false;
            RenderAll();
        }
    }

    /// <summary>
    /// Clears animation, roll key, reward count and popups for the old pet first. It then redraws
    /// only the list highlight, the stage and the skill panel, so the selection shows at once even
    /// before the network query returns.
    /// </summary>
    private async void OnSelectPet(long petId)
    {
        if (_selectedPetId == petId) return;

        // 切换召唤兽清理动画和状态
        StopRollAnimation(revealRemaining: false);
        _selectedPetId = petId;
        _pendingRollOpId = null;
        _lastRewardXiaoCount = 0;
        _yuanOpen = false;
        _saveModalOpen = false;
        _hoveredSlot = -1;

        if (_previewMode)
        {
            RenderAll();
            return;
        }

        // 先刷新选中高亮（避免网络未返回时 UI 没反馈）
        RenderPetListSelectionOnly();
        RenderSelectedPetStage();
        RenderSkillPanel();

        // 远端查询赐福结果
        await QuerySelectedPetAsync();
    }

    // ═══════════════════════════════════════════════
    // 锁 / 解锁
    // ═══════════════════════════════════════════════

    private void OnLockToggled(int slotIndex, bool desiredLock)
    {
        // The lock applies to whichever set is shown: the draft when it has any skill, otherwise
        // the saved set. Empty slots cannot be locked. A new lock is refused at MaxLocks, but
        // unlocking is always allowed. In preview, locks and the next cost are changed locally: 0
        // locks cost 1, 1 lock costs 5, 2 locks cost 25.
        if (_rpcBusy) return;
        var pet = CurrentPet();
        if (pet == null) return;

        var tempSlots = CurrentTempSlots();
        var effectiveSlots = HasAnySlots(tempSlots) ? tempSlots : CurrentSavedSlots();
        if (slotIndex < 0 || slotIndex >= SlotCount || string.IsNullOrEmpty(effectiveSlots[slotIndex]))
        {
            Feedback.Emit(FeedbackEvent.Warning, "超级赐福", "空赐福槽位无法锁定");
            return;
        }

        var locks = CurrentLocks();
        int lockedCount = locks.Count(x => x);
        if (desiredLock && !locks[slotIndex] && lockedCount >= MaxLocks)
        {
            Feedback.Emit(FeedbackEvent.Warning, "超级赐福", $"最多同时锁定 {MaxLocks} 个赐福槽位");
            return;
        }
        if (_previewMode)
        {
            _state ??= new PetSuperBlessOpResponseDto { Success = true, PetId = pet.Id };
            while (_state.Locks.Count < SlotCount) _state.Locks.Add(false);
            if (!HasAnySlots(_state.TempBless))
                _state.TempBless = new List<string>(effectiveSlots);
            _state.Locks[slotIndex] = desiredLock;
            int newLockedCount = _state.Locks.Count(x => x);
            _state.CostNextRoll = newLockedCount switch { 0 => 1, 1 => 5, _ => 25 };
            HideLockHoverTip();
            RenderAll();
            return;
        }

        HideLockHoverTip();
        _ = RunBlessOpAsync("toggle_lock", slotIndex);
    }

    // ═══════════════════════════════════════════════
    // 赐福 / 保存 / 放弃
    // ═══════════════════════════════════════════════

    private async Task RunBlessOpAsync(string action, int slotIndex = 0)
    {
        // Captures the pet id before awaiting and dispatches on the action string; an unknown
        // action produces a failed response locally. A failure reason is shown even if the user
        // switched pets meanwhile. Success for a pet that is no longer selected is discarded. On a
        // successful roll, CapturePreRollSlots must run before _state is replaced, because it
        // reads the old draft or saved names through the Current* helpers.
        long targetPetId = _selectedPetId;
        if (targetPetId <= 0 || _previewMode) return;
        if (_rpcBusy) return;  // 避免并发请求

        _rpcBusy = true;
        RenderActionButtons();

        try
        {
            PetSuperBlessOpResponseDto resp;
            if (action == "roll")
            {
                // A key is created only when none is pending, so a resend after a lost or failed
                // call carries the same key. It is dropped once the server has answered (even with a
                // failure), and on pet switch in OnSelectPet.
                if (string.IsNullOrEmpty(_pendingRollOpId))
                    _pendingRollOpId = Guid.NewGuid().ToString("N");
                var (rollResp, requestFailed) = await PetSuperBlessNetClient.RollWithStatusAsync(targetPetId, _pendingRollOpId);
                resp = rollResp;
                // When requestFailed is true the key is kept, so the next roll click resends the
                // same key.
                if (!requestFailed) _pendingRollOpId = null;
            }
            else
            {
                resp = action switch
                {
                    "toggle_lock" => await PetSuperBlessNetClient.ToggleLockAsync(targetPetId, slotIndex),
                    "save" => await PetSuperBlessNetClient.SaveAsync(targetPetId),
                    "discard" => await PetSuperBlessNetClient.DiscardAsync(targetPetId),
                    _ => new PetSuperBlessOpResponseDto { Success = false, Reason = "未知操作:" + action },
                };
            }

            if (!GodotObject.IsInstanceValid(this)) return;
            if (!resp.Success)
            {
                if (!string.IsNullOrEmpty(resp.Reason))
                    Feedback.Emit(FeedbackEvent.Warning, "超级赐福", resp.Reason);
                return;
            }
            if (_selectedPetId != targetPetId) return; // 用户已切换

            // 变异路径：结束上一段动画并捕获旧槽位用于动画对比
            if (action == "roll")
            {
                StopRollAnimation(revealRemaining: true);
                CapturePreRollSlots();
            }
            _state = resp;
            // 用服务端快照覆盖本地池
            var poolSnapshot = resp.PoolSkills;
            if (poolSnapshot != null && poolSnapshot.Count > 0)
            {
                _serverPoolSkills = poolSnapshot.ToArray();
            }

            // The pet cache is synced before StartRollEffects and RenderAll, so the list entry and
            // the Current* fallbacks agree with the new response.
            SyncLocalPetCache(resp);

            if (action == "roll")
            {
                _rolledPetIds.Add(targetPetId);
                _lastRewardXiaoCount = resp.RewardedXiao ? 1 : 0;
                // Locked slots from the response are skipped, so only unlocked slots animate.
                // RenderAll in finally then draws with their names still held back.
                StartRollEffects(resp.Locks);
                if (resp.RewardedXiao)
                    Feedback.Emit(FeedbackEvent.Success, "超级赐福", "福运返还：额外获得 1 颗【仙露小丸子】");
            }
            else if (action == "save" || action == "discard")
            {
                // Save and discard both end any running animation without a reveal, because the
                // whole slot view is about to be redrawn from the new state.
                StopRollAnimation(revealRemaining: false);
                _rolledPetIds.Remove(targetPetId);
                if (action == "save")
                {
                    _lastRewardXiaoCount = 0;
                    Feedback.Emit(FeedbackEvent.Success, "超级赐福", "已保存本次赐福技能");
                }
            }
        }
        finally
        {
            _rpcBusy = false;
            RenderAll();
        }
    }

    /// <summary>
    /// Copies the response's saved, draft and lock lists into the matching pet entry as new lists.
    /// Later edits to the response lists then do not reach the cached pet. It does nothing when the
    /// pet is not in _pets.
    /// </summary>
    private void SyncLocalPetCache(PetSuperBlessOpResponseDto resp)
    {
        var pet = _pets.FirstOrDefault(p => p.Id == resp.PetId);
        if (pet == null) return;
        pet.SuperBless = new List<string>(resp.SavedBless);
        pet.TempBless = new List<string>(resp.TempBless);
        pet.BlessLocks = new List<bool>(resp.Locks);
    }

    // ═══════════════════════════════════════════════
    // 弹窗逻辑
    // ═══════════════════════════════════════════════

    private void OpenSaveDialog()
    {
        // Does nothing without a pending draft. Remaining reveals are flushed first, so the slots
        // behind the modal already show the new skills.
        if (!HasPendingDraftRoll()) return;
        StopRollAnimation(revealRemaining: true);
        _saveModalOpen = true;
        _rulesOpen = false;
        _yuanOpen = false;
        RenderPopups();
        RenderSaveDialog();
    }

    private void ToggleSkillPanel()
    {
        _skillPanelOpen = !_skillPanelOpen;
        RenderPopups();
        if (_skillPanelOpen) RenderSkillPanel();
    }

    /// <summary>
    /// Maps a slot index to its beam node path. Slot 2 uses ImageFashe4 and slot 3 uses
    /// ImageFashe3, as written. Any index outside 0..3 gives an empty path.
    /// </summary>
    private static string BeamNodePath(int slotIndex) => slotIndex switch
    {
        0 => "ShadowPanelFashe/ShadowPanelShadowPanel1/ImageFashe1",
        1 => "ShadowPanelFashe/ShadowPanelShadowPanel2/ImageFashe2",
        2 => "ShadowPanelFashe/ShadowPanelShadowPanel3/ImageFashe4",
        3 => "ShadowPanelFashe/ShadowPanelShadowPanel4/ImageFashe3",
        _ => "",
    };

    /// <summary>
    /// Maps slots 0..3 to the odd-numbered impact images 1, 3, 5 and 7 under each slot's shadow
    /// panel.
    /// </summary>
    private static string ImpactNodePath(int slotIndex) => slotIndex switch
    {
        0 => "ShadowPanelFashe/ShadowPanelShadowPanel1/ImageImage1",
        1 => "ShadowPanelFashe/ShadowPanelShadowPanel2/ImageImage3",
        2 => "ShadowPanelFashe/ShadowPanelShadowPanel3/ImageImage5",
        3 => "ShadowPanelFashe/ShadowPanelShadowPanel4/ImageImage7",
        _ => "",
    };

    // ═══════════════════════════════════════════════
    // 动画
    // ═══════════════════════════════════════════════

    private void CapturePreRollSlots()
    {
        // Records the four names and match flags currently shown: the draft when it has any skill,
        // otherwise the saved set. Server slot views are preferred when they belong to the
        // selected pet and are non-empty; otherwise the local evaluation is used. Empty slots are
        // stored as "" and as unmatched.
        var pet = CurrentPet();
        var tempSlots = CurrentTempSlots();
        bool hasTemp = HasAnySlots(tempSlots);
        var effectiveSlots = hasTemp ? tempSlots : CurrentSavedSlots();

        var svResp = pet != null && _state != null && _state.PetId == pet.Id
            ? (hasTemp ? _state.SlotViews : _state.SavedSlotViews) : null;
        var evaluations = (svResp == null || svResp.Count == 0)
            ? SkillEncyclopediaSource.EvaluateBlessSlots(effectiveSlots, pet?.Skills)
            : null;

        for (int i = 0; i < SlotCount; i++)
        {
            var name = effectiveSlots[i] ?? "";
            _rollPrevNames[i] = name;
            bool matched = false;
            if (!string.IsNullOrEmpty(name))
            {
                if (svResp != null && i < svResp.Count)
                    matched = svResp[i].Matched;
                else if (evaluations != null && i < evaluations.Count)
                    matched = evaluations[i].IsMatched;
            }
            _rollPrevMatched[i] = matched;
        }
    }

    /// <summary>
    /// 逐槽派发变异动画：
    /// ① 未锁定槽位的名称刷新延迟到命中时
    /// ② 未锁定槽位依次发射能量线，间隔 RollBeamStaggerSec
    /// ③ 命中时播放爆破与扫光，并刷新槽位名称
    /// </summary>
    private void StartRollEffects(IReadOnlyList<bool> locks)
    {
        // Resets every slot's players and flags, then queues one step for each unlocked slot in
        // slot order. If every slot is locked, nothing is queued and the animation is stopped at
        // once. Otherwise _Process is switched on and the start orb plays. A null locks list
        // counts as all slots unlocked.
        _rollSteps.Clear();
        int stepIndex = 0;

        for (int i = 0; i < SlotCount; i++)
        {
            _rollBeamLaunched[i] = false;
            _rollSlotImpacted[i] = false;

            // 重置本槽位的 4 个播放器
            var slot = _slots[i];
            if (slot != null)
            {
                slot.BeamPlayer?.Stop();    if (slot.BeamPlayer != null)    slot.BeamPlayer.Visible = false;
                slot.ImpactPlayer?.Stop();  if (slot.ImpactPlayer != null)  slot.ImpactPlayer.Visible = false;
                slot.SweepPlayer?.Stop();   if (slot.SweepPlayer != null)   slot.SweepPlayer.Visible = false;
                slot.BurstPlayer?.Stop();   if (slot.BurstPlayer != null)   slot.BurstPlayer.Visible = false;
            }

            // Slots past the end of the locks list count as unlocked.
            bool slotLocked = locks != null && i < locks.Count && locks[i];
            if (slotLocked)
            {
                // 锁定槽位不参与变异
                _rollPendingReveal[i] = false;
                continue;
            }

            // Traced with slot 1 locked: slot 0 launches at 0.03 s and hits at 0.21 s, slot 2 at
            // 0.18 s and 0.36 s, and slot 3 at 0.33 s and 0.51 s. The finish time is then 0.51 +
            // 0.6 = 1.11 s.
            float launchSec = RollBeamInitialDelaySec + stepIndex * RollBeamStaggerSec;
            float impactSec = launchSec + RollImpactLeadSec;

            _rollSteps.Add(new RollSlotStep(i, launchSec, impactSec));

            // 本槽位改为命中时刷新文本
            _rollPendingReveal[i] = true;

            stepIndex++;
        }

        if (_rollSteps.Count == 0)
        {
            // 全部槽位锁定：立即出结果
            StopRollAnimation(revealRemaining: false);
            return;
        }

        // Uses the last queued step, which has the latest impact because steps are added in
        // increasing time.
        _rollFinishSec = _rollSteps[^1].ImpactSec + RollImpactDurationSec;
        _rollElapsedSec = 0;
        _rollAnimActive = true;
        SetProcess(true);

        // 播放起始光球
        if (_fasheRoot != null) _fasheRoot.Visible = true;
        if (_fasheStartPlayer != null)
        {
            _fasheStartPlayer.Visible = true;
            _fasheStartPlayer.PlayOnce();
        }
    }

    /// <summary>
    /// Clears all roll state and hides every effect player. With revealRemaining true, the slots
    /// are redrawn only if some slot was still holding back its name. Callers that redraw
    /// everything right afterwards pass false to skip a redundant slot render.
    /// </summary>
    private void StopRollAnimation(bool revealRemaining)
    {
        bool hadPending = false;
        for (int i = 0; i < SlotCount; i++)
        {
            // The pending flags must be read before they are cleared, because the final redraw
            // depends on whether any slot was still hidden.
            if (_rollPendingReveal[i]) hadPending = true;
            _rollPendingReveal[i] = false;
            _rollBeamLaunched[i] = false;
            _rollSlotImpacted[i] = false;
        }
        _rollSteps.Clear();
        _rollAnimActive = false;
        _rollElapsedSec = 0;
        _rollFinishSec = 0f;
        SetProcess(false);

        if (_fasheStartPlayer != null)
        {
            _fasheStartPlayer.Stop();
            _fasheStartPlayer.Visible = false;
        }
        if (_fasheRoot != null)
            _fasheRoot.Visible = false;

        for (int i = 0; i < SlotCount; i++)
        {
            var slot = _slots[i];
            if (slot == null) continue;
            if (slot.BeamPlayer != null) { slot.BeamPlayer.Stop(); slot.BeamPlayer.Visible = false; }
            if (slot.ImpactPlayer != null) { slot.ImpactPlayer.Stop(); slot.ImpactPlayer.Visible = false; }
            if (slot.SweepPlayer != null) { slot.SweepPlayer.Stop(); slot.SweepPlayer.Visible = false; }
            if (slot.BurstPlayer != null) { slot.BurstPlayer.Stop(); slot.BurstPlayer.Visible = false; }
        }

        if (revealRemaining && hadPending) RenderBlessSlots();
    }

    /// <summary>
    /// Advances elapsed time by non-negative frame deltas and, for each step, fires the beam once
    /// its launch time is reached and the impact once its hit time is reached. Several thresholds
    /// can pass in one long frame, and all of them then fire in the same frame. Slots are redrawn
    /// at most once per frame, and the animation stops after the finish time.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_rollAnimActive) return;
        _rollElapsedSec += Math.Max(0, delta);

        bool revealedAny = false;
        for (int i = 0; i < _rollSteps.Count; i++)
        {
            var step = _rollSteps[i];
            int slotIndex = step.SlotIndex;
            var slot = _slots[slotIndex];
            if (slot == null) continue;

            if (!_rollBeamLaunched[slotIndex] && _rollElapsedSec >= step.LaunchSec)
            {
                _rollBeamLaunched[slotIndex] = true;
                if (slot.BeamPlayer != null)
                {
                    slot.BeamPlayer.Visible = true;
                    slot.BeamPlayer.PlayOnce();
                }
            }

            if (!_rollSlotImpacted[slotIndex] && _rollElapsedSec >= step.ImpactSec)
            {
                _rollSlotImpacted[slotIndex] = true;
                // Clearing the pending flag before RenderBlessSlots runs is what makes this slot
                // switch from the captured old name to the new one.
                _rollPendingReveal[slotIndex] = false;
                revealedAny = true;

                // 命中：爆破 + 扫光
                if (slot.ImpactPlayer != null)
                {
                    slot.ImpactPlayer.Visible = true;
                    slot.ImpactPlayer.PlayOnce();
                }
                if (slot.SweepPlayer != null)
                {
                    slot.SweepPlayer.Visible = true;
                    slot.SweepPlayer.PlayOnce();
                }
            }
        }

        if (revealedAny) RenderBlessSlots();

        if (_rollElapsedSec >= _rollFinishSec)
            StopRollAnimation(revealRemaining: true);
    }

    // ═══════════════════════════════════════════════
    // 渲染
    // ═══════════════════════════════════════════════

    private void RenderAll()
    {
        // Full redraw in dependency order. The skill panel and save dialog are rebuilt only while
        // open, and the hover tip runs last so it reads the fresh slot state.
        RenderPetList();
        RenderSelectedPetStage();
        RenderBlessSlots();
        RenderMaterialSlot();
        RenderActionButtons();
        RenderBagGrid();
        RenderPopups();
        if (_skillPanelOpen) RenderSkillPanel();
        if (_saveModalOpen) RenderSaveDialog();
        RenderSlotHoverTip();
    }

    private void RenderSelectedPetStage()
    {
        // Hides the model preview when no pet is selected. Each badge icon is shown only when a
        // pet exists and the matching field qualifies: a non-zero colour value, equip data other
        // than empty or "{}", or the lock flag.
        var pet = CurrentPet();

        if (_petPreview != null)
        {
            if (pet == null)
            {
                _petPreview.Visible = false;
            }
            else
            {
                _petPreview.Visible = true;
                // 优先使用 Model，缺省时用名称
                _petPreview.Load(
                    string.IsNullOrEmpty(pet.Model) ? pet.Name : pet.Model,
                    pet.IsAdvanced,
                    pet.IsMutated,
                    pet.AuthCode,
                    pet.VariantColorIndex,
                    pet.MengyingThemeId,
                    pet.ChildJinyiShapeId,
                    pet.HasAccessory,
                    pet.AccessoryColorIndex);
            }
        }

        if (_iconDye != null) _iconDye.Visible = pet != null && (pet.ColorScheme > 0 || pet.VariantColorIndex > 0);
        if (_iconSuit != null) _iconSuit.Visible = pet != null && !string.IsNullOrEmpty(pet.EquipSlotsJson) && pet.EquipSlotsJson != "{}";
        if (_iconLock != null) _iconLock.Visible = pet != null && pet.IsLocked;
    }

    /// <summary>
    /// Rebuilds every row from _pets as 42-pixel rows stacked from Y 0, so 5 pets give a content
    /// height of 210. The selection frames and ids are recollected at the same time. Each row's
    /// click handler captures its own pet id and calls OnSelectPet.
    /// </summary>
    private void RenderPetList()
    {
        if (_petScrollList?.ContentRoot == null || _petRowScene == null) return;
        ClearChildren(_petScrollList.ContentRoot);
        _petRowSelectFrames.Clear();
        _petRowIds.Clear();

        long currentCharId = CurCharId();
        float rowWidth = _petScrollList.CellSize.X;
        float rowHeight = 42;
        float curY = 0;

        for (int i = 0; i < _pets.Count; i++)
        {
            var p = _pets[i];
            var row = _petRowScene.Instantiate<Control>();
            row.Name = $"PetRow_{p.Id}";
            OfficialSkinPresets.ApplyBox(row, 0, curY, rowWidth, rowHeight);

            var hoverImg  = row.GetNodeOrNull<OfficialNineSlice>("ImageHover");
            var selectImg = row.GetNodeOrNull<OfficialNineSlice>("ImageSelected");
            var avatarHost = row.GetNodeOrNull<Control>("ImageIcon");
            var nameLabel  = row.GetNodeOrNull<OfficialRichText>("RichLabelName");
            var levelLabel = row.GetNodeOrNull<OfficialRichText>("RichLabelLevel");
            var activeIcon = row.GetNodeOrNull<OfficialNineSlice>("ImageCheck");

            bool selected = p.Id == _selectedPetId;
            // 出战判断：active_status==1，或由当前角色出战
            bool active = p.ActiveStatus == 1
                          || (currentCharId > 0 && p.ActiveByCharacterId == currentCharId);

            // A row is recorded in the two parallel lists only when it has a selection frame, so
            // the lists stay the same length.
            if (selectImg != null)
            {
                selectImg.Visible = selected;
                _petRowSelectFrames.Add(selectImg);
                _petRowIds.Add(p.Id);
            }
            if (hoverImg != null) hoverImg.Visible = false;
            if (activeIcon != null) activeIcon.Visible = active;

            if (nameLabel != null)
            {
                nameLabel.DefaultColorRgb = 0x121423;
                nameLabel.SetContent(p.Name);
            }
            if (levelLabel != null)
            {
                levelLabel.DefaultColorRgb = 0x121423;
                levelLabel.SetContent($"{p.Level}级");
            }

            // 必须先挂进场景树，OfficialRichText 的 FontScale 缩放补偿才能正确计算。
            _petScrollList.ContentRoot.AddChild(row);

            if (avatarHost != null)
            {
                // 头像框 32x32
                var avatarTex = OfficialAvatarLoader.LoadPetAvatar(
                    string.IsNullOrEmpty(p.Model) ? p.Name : p.Model, 32,
                    false, p.IsMutated, p.AuthCode, p.VariantColorIndex,
                    p.MengyingThemeId, p.ChildJinyiShapeId, p.IsAdvanced);
                if (avatarTex != null)
                {
                    var avatarChild = avatarHost.GetNodeOrNull<TextureRect>("Sprite");
                    if (avatarChild != null)
                    {
                        avatarHost.Visible = true;
                        avatarChild.Texture = avatarTex;
                        avatarChild.Visible = true;
                    }
                    else { avatarHost.Visible = false; }
                }
                else { avatarHost.Visible = false; }
            }

            long capturedId = p.Id;
            row.MouseEntered += () => { if (hoverImg != null) hoverImg.Visible = true; };
            row.MouseExited  += () => { if (hoverImg != null) hoverImg.Visible = false; };
            row.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                    OnSelectPet(capturedId);
            };

            curY += rowHeight;
        }
        _petScrollList.SyncStaticChildrenVisibility();
        _petScrollList.PrecomputedContentHeight = curY;
        _petScrollList.RefreshScrollMetrics();
    }

    /// <summary>
    /// Toggles only the existing selection frames. Rows freed by a later rebuild are skipped by the
    /// validity check.
    /// </summary>
    private void RenderPetListSelectionOnly()
    {
        for (int i = 0; i < _petRowSelectFrames.Count && i < _petRowIds.Count; i++)
        {
            if (GodotObject.IsInstanceValid(_petRowSelectFrames[i]))
                _petRowSelectFrames[i].Visible = _petRowIds[i] == _selectedPetId;
        }
    }

    /// <summary>
    /// Draws each slot from the draft when it has any skill, otherwise from the saved set. A slot
    /// still waiting for its roll impact shows its captured old name and match flag instead. The
    /// match state comes from server slot views when they belong to this pet, otherwise from the
    /// local evaluation. Unmatched skills are dimmed and masked, and matched ones get the evolve
    /// badge. Locked slots show the lock icon and a looping shield.
    /// </summary>
    private void RenderBlessSlots()
    {
        var pet = CurrentPet();
        var tempSlots = CurrentTempSlots();
        bool hasTempSlots = HasAnySlots(tempSlots);
        var effectiveSlots = hasTempSlots ? tempSlots : CurrentSavedSlots();
        var locks = CurrentLocks();
        int lockedCount = locks.Count(x => x);

        var svResp = pet != null && _state != null && _state.PetId == pet.Id
            ? (hasTempSlots ? _state.SlotViews : _state.SavedSlotViews) : null;
        var evaluations = (svResp == null || svResp.Count == 0)
            ? SkillEncyclopediaSource.EvaluateBlessSlots(effectiveSlots, pet?.Skills)
            : null;

        for (int i = 0; i < SlotCount; i++)
        {
            var slot = _slots[i];
            if (slot == null) continue;

            // 动画未命中：显示上一次的槽位名；否则展示 effectiveSlots
            bool pendingReveal = _rollPendingReveal[i];
            var skillName = pendingReveal ? _rollPrevNames[i] : effectiveSlots[i];
            bool hasSkill = !string.IsNullOrEmpty(skillName);
            bool isLocked = locks[i];

            bool matched = false;
            if (hasSkill)
            {
                if (pendingReveal)
                    matched = _rollPrevMatched[i];
                else if (svResp != null && i < svResp.Count)
                    matched = svResp[i].Matched;
                else if (evaluations != null && i < evaluations.Count)
                    matched = evaluations[i].IsMatched;
            }

            if (slot.SkillHost != null)
            {
                // Only mounted skill cells are removed, so the host's own decorations survive the
                // redraw.
                ClearMountedSkillCells(slot.SkillHost);
                slot.SkillHost.Visible = hasSkill;
                if (hasSkill) MountOfficialSkillCell(slot.SkillHost, skillName, dimmed: !matched, showHoverAnim: false);
            }

            if (slot.Mask        != null) slot.Mask.Visible        = hasSkill && !matched;
            if (slot.EvolveBadge != null) slot.EvolveBadge.Visible = hasSkill && matched;

            // 槽位锁定角标
            if (slot.LockIcon    != null) slot.LockIcon.Visible = isLocked;

            // 锁定槽位显示护盾
            if (slot.ShieldPanel != null) slot.ShieldPanel.Visible = isLocked;
            if (slot.ShieldPlayer != null)
            {
                // 锁定时循环播放护盾动画
                if (isLocked) slot.ShieldPlayer.PlayLoop();
                else slot.ShieldPlayer.Stop();
            }

            if (slot.LockBtn != null && slot.UnlockBtn != null)
            {
                // 只有有技能时可以锁定/解锁
                bool actionable = hasSkill && !_rpcBusy;
                slot.LockBtn.Visible   = !isLocked;
                slot.UnlockBtn.Visible = isLocked;
                // The lock button is disabled at MaxLocks locks even for a filled slot. The unlock
                // button depends only on a skill being present and no request being in flight.
                slot.LockBtn.SetDisabledState(!actionable || lockedCount >= MaxLocks);
                slot.UnlockBtn.SetDisabledState(!actionable);
            }
        }
    }

    /// <summary>
    /// The cost shown is the server's CostNextRoll when it belongs to the selected pet and is
    /// positive; otherwise it comes from the lock count, with 0, 1 and 2+ locks costing 1, 5 and
    /// 25. For example, 3 dew in the bag with one lock and no server cost gives "#R3/5".
    /// </summary>
    private void RenderMaterialSlot()
    {
        int lockedCount = CurrentLocks().Count(x => x);
        int expectedCost = (_state != null && _state.PetId == _selectedPetId && _state.CostNextRoll > 0)
            ? _state.CostNextRoll
            : (lockedCount switch { 0 => 1, 1 => 5, _ => 25 });

        // 真实模式：优先读背包（背包为空时回退到 state.DewCount）；
        // 无背包数据的预览模式：直接使用服务端的 DewCount
        int dewCount = _previewMode && _previewBagSlots == null
            ? (_state?.DewCount ?? 0)
            : CountBagItem(DewItemId) is int real && real > 0 ? real
                : (ClientStore.Instance?.Inventory?.Count ?? 0) > 0 ? CountBagItem(DewItemId)
                : (_state?.DewCount ?? 0);

        if (_dewActiveIcon != null) _dewActiveIcon.Visible = dewCount > 0;
        if (_dewGreyIcon != null) _dewGreyIcon.Visible = dewCount <= 0;
        if (_dewNumberLabel != null)
        {
            // 颜色编码：库存充足绿色，丸子不够红色
            string color = dewCount >= expectedCost ? "#G" : "#R";
            _dewNumberLabel.SetContent($"{color}{dewCount}/{expectedCost}");
        }
    }

    /// <summary>
    /// Shows either the roll button or the save/again group, depending on whether a draft roll is
    /// pending. All of them are disabled without a selected pet or while a request or list load is
    /// running.
    /// </summary>
    private void RenderActionButtons()
    {
        bool hasPet = CurrentPet() != null;
        bool hasPending = HasPendingDraftRoll();
        // 请求中或加载中禁用按钮，防止误点
        bool petListLoading = _rpcBusy || _loadingPets;

        if (_btnHuanbian != null)
        {
            _btnHuanbian.Visible = !hasPending;
            _btnHuanbian.SetDisabledState(!hasPet || petListLoading);
        }
        if (_panelSave != null) _panelSave.Visible = hasPending;
        if (_btnSaveSkill != null) _btnSaveSkill.SetDisabledState(!hasPet || !hasPending || petListLoading);
        if (_btnAgain != null) _btnAgain.SetDisabledState(!hasPet || !hasPending || petListLoading);
    }

    /// <summary>
    /// Paints the 20 cells either from preview slots on page 0 matched by slot index, or from the
    /// shared bag cell builder with page argument 1. Preview cells with no matching entry paint
    /// empty.
    /// </summary>
    private void RenderBagGrid()
    {
        if (_bagGrid == null) return;
        int totalSlotCount = BagCols * BagRows;
        for (int i = 0; i < totalSlotCount; i++)
        {
            var slot = _bagGrid.GetSlot(i);
            if (slot == null) continue;
            ItemCellInfo info;
            if (_previewBagSlots != null)
            {
                var preview = _previewBagSlots.FirstOrDefault(
                    s => s.PageIndex == 0 && s.SlotIndex == i);
                info = BuildPreviewSlotInfo(preview, i);
            }
            else
            {
                info = InventoryPanel.BuildSharedBagCellInfo(1, i, false, 0, false);
            }
            ItemCellRenderer.PaintOfficialSlot(slot, info);
        }
    }

    // ═══════════════════════════════════════════════
    // 弹层
    // ═══════════════════════════════════════════════

    private void PositionSkillPanel()
    {
        // Places the skill dialog to the left of the panel when there is room for its width plus a
        // 6-pixel gap. Failing that it goes to the right if it fits in the game width. If neither
        // side fits, the panel itself is shifted right while the dialog is open. Y is 0 unless the
        // dialog would run past the bottom edge, in which case it moves up, but never above the
        // screen top.
        if (_skillDialog == null || !GodotObject.IsInstanceValid(_skillDialog)) return;
        const float memberGap = 6f;
        float dw = _skillDialog.Size.X;
        float dh = _skillDialog.Size.Y;
        float rightSpace = dw + memberGap;
        float x;
        if (Position.X >= rightSpace)
        {
            // 主窗左侧有空间 → 浮框吸附左侧
            x = -rightSpace;
        }
        else if (Position.X + Size.X + memberGap + dw <= UIManager.GAME_W)
        {
            // 左侧不够 → 吸附右侧
            x = Size.X + memberGap;
        }
        else
        {
            // 左右都不够 → 保持左侧，右移主窗
            if (_skillPanelOpen) Position = OfficialSkinPresets.Vec(rightSpace, Position.Y);
            // Moving the panel to X = rightSpace makes Position.X equal the needed space, so the
            // dialog fits on the left at -rightSpace.
            x = -rightSpace;
        }
        // Y 垂直 clamp
        float minY = -Position.Y;
        float maxY = Math.Max(minY, UIManager.GAME_H - Position.Y - dh);
        float y = Math.Clamp(0f, minY, maxY);
        _skillDialog.Position = OfficialSkinPresets.Vec(x, y);
    }

    /// <summary>
    /// Applies every popup flag to its nodes. The mask only blocks mouse input while the save modal
    /// is open; otherwise it is set to ignore, so clicks reach the panel.
    /// </summary>
    private void RenderPopups()
    {
        if (_skillDialog != null)
        {
            if (_skillPanelOpen) PositionSkillPanel();
            _skillDialog.Visible = _skillPanelOpen;
        }
        if (_panelLeftTips != null) _panelLeftTips.Visible = _rulesOpen;
        if (_panelYuanTips != null)
        {
            _panelYuanTips.Visible = _yuanOpen;
            if (_yuanOpen) RenderYuanSavedSkills();
        }
        if (_panelBlock != null)
        {
            _panelBlock.Visible = _saveModalOpen;
            _panelBlock.MouseFilter = _saveModalOpen ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        }
        if (_saveDialog != null) _saveDialog.Visible = _saveModalOpen;
        if (_panelRewardTips != null)
        {
            _panelRewardTips.Visible = _lastRewardXiaoCount > 0;
            if (_lastRewardXiaoCount > 0 && _rewardTxt != null)
                _rewardTxt.SetContent($"获得奖励{_lastRewardXiaoCount}个");
        }
    }

    /// <summary>
    /// Shows only saved skills, never draft ones, so the popup always reflects what is stored on
    /// the pet.
    /// </summary>
    private void RenderYuanSavedSkills()
    {
        var savedSlots = CurrentSavedSlots();
        for (int i = 0; i < 4; i++)
        {
            var host = _yuanSkillHosts[i];
            if (host == null) continue;
            ClearMountedSkillCells(host);
            if (string.IsNullOrEmpty(savedSlots[i])) { host.Visible = false; continue; }
            host.Visible = true;
            MountOfficialSkillCell(host, savedSlots[i], dimmed: false, showHoverAnim: false);
        }
    }

    /// <summary>
    /// Splits the pet's skills into those with a super evolution in the current pool and those
    /// without. A blessable skill gets the badge when some slot evaluation is matched with exactly
    /// that skill as its source. Both grids are rebuilt from scratch on each call.
    /// </summary>
    private void RenderSkillPanel()
    {
        if (_blessableSkillGrid?.ContentRoot == null || _unblessableSkillGrid?.ContentRoot == null
            || _skillTileScene == null)
            return;
        ClearChildren(_blessableSkillGrid.ContentRoot);
        ClearChildren(_unblessableSkillGrid.ContentRoot);

        var skills = CurrentPet()?.Skills ?? new List<string>();
        var tempSlots = CurrentTempSlots();
        var effective = HasAnySlots(tempSlots) ? tempSlots : CurrentSavedSlots();
        var eval = SkillEncyclopediaSource.EvaluateBlessSlots(effective, skills);
        var blessable = new List<(string sk, string super, bool matched)>();
        var plain = new List<string>();
        foreach (var sk in skills)
        {
            if (TryFindSuperSkill(sk, out var superName))
            {
                bool matched = eval.Any(e => e.IsMatched && string.Equals(e.SourceSkill, sk, StringComparison.Ordinal));
                blessable.Add((sk, superName, matched));
            }
            else
            {
                plain.Add(sk);
            }
        }
        PopulateSkillTileGrid(_blessableSkillGrid, blessable.Select(x => (x.sk, true, x.matched)).ToList());
        PopulateSkillTileGrid(_unblessableSkillGrid, plain.Select(x => (x, false, false)).ToList());
    }

    /// <summary>
    /// Lays tiles out row-major with the list's cell size, falling back to 46 pixels, and at least
    /// one column. For example, 7 entries in 3 columns give 3 rows, and tile 4 lands at row 1,
    /// column 1. The dimmed flag is inverted when mounting, so entries passed true draw undimmed.
    /// </summary>
    private void PopulateSkillTileGrid(OfficialScrollList list, List<(string skillName, bool dimmed, bool badge)> entries)
    {
        if (list.ContentRoot == null || _skillTileScene == null) return;
        int columns = Math.Max(1, list.Columns);
        float cw = list.CellSize.X > 0 ? list.CellSize.X : 46f;
        float ch = list.CellSize.Y > 0 ? list.CellSize.Y : 46f;
        for (int i = 0; i < entries.Count; i++)
        {
            var (sk, dimmed, badge) = entries[i];
            int cellRow = i / columns, cellCol = i % columns;
            var tile = _skillTileScene.Instantiate<Control>();
            tile.Name = $"SkillTile_{i}";
            OfficialSkinPresets.ApplyBox(tile, cellCol * cw, cellRow * ch, cw, ch);
            var hover = tile.GetNodeOrNull<OfficialNineSlice>("ImageHover");
            var lt    = tile.GetNodeOrNull<OfficialNineSlice>("ImageLeftTop");
            var skHost = tile.GetNodeOrNull<Control>("ImageSkill1");
            if (lt != null) lt.Visible = badge;
            if (skHost != null)
            {
                skHost.Visible = true;
                MountOfficialSkillCell(skHost, sk, dimmed: !dimmed, showHoverAnim: false);
            }
            tile.MouseEntered += () => { if (hover != null) hover.Visible = true; ShowSkillNameTooltip(tile, sk); };
            tile.MouseExited  += () => { if (hover != null) hover.Visible = false; TooltipManager.Instance?.HideTooltip(); };
            list.ContentRoot.AddChild(tile);
        }
        // Ceiling division, so a partly filled last row still adds a full cell height to the
        // scroll content.
        int rows = (entries.Count + columns - 1) / columns;
        list.SyncStaticChildrenVisibility();
        list.PrecomputedContentHeight = rows * ch;
        list.RefreshScrollMetrics();
    }

    /// <summary>
    /// Draws saved skills undimmed in the upper row, and the draft in the lower row, dimmed where
    /// the local evaluation is unmatched. Empty slots hide their hosts. The evolve badges follow
    /// only the draft row.
    /// </summary>
    private void RenderSaveDialog()
    {
        if (_saveDialog == null) return;
        var pet = CurrentPet();
        var saved = CurrentSavedSlots();
        var temp = CurrentTempSlots();
        var evaluations = SkillEncyclopediaSource.EvaluateBlessSlots(temp, pet?.Skills);
        // 上排：旧赐福；下排：本次赐福（需要 Host ≥ 8 个）
        for (int i = 0; i < 4; i++)
        {
            var savedHost = _saveSkillHosts[i];
            if (savedHost != null)
            {
                ClearMountedSkillCells(savedHost);
                if (!string.IsNullOrEmpty(saved[i]))
                {
                    savedHost.Visible = true;
                    MountOfficialSkillCell(savedHost, saved[i], dimmed: false, showHoverAnim: false);
                }
                else { savedHost.Visible = false; }
            }
            var tempHost = _saveSkillHosts[i + 4];
            bool tempMatched = i < evaluations.Count && evaluations[i].IsMatched;
            if (tempHost != null)
            {
                ClearMountedSkillCells(tempHost);
                if (!string.IsNullOrEmpty(temp[i]))
                {
                    tempHost.Visible = true;
                    MountOfficialSkillCell(tempHost, temp[i], dimmed: !tempMatched, showHoverAnim: false);
                }
                else { tempHost.Visible = false; }
            }
            var lt = _saveEvolveBadges[i];
            if (lt != null) lt.Visible = !string.IsNullOrEmpty(temp[i]) && tempMatched;
        }
    }

    /// <summary>
    /// Sets the hover index on enter. On exit it clears the index only if it still points at this
    /// slot, so an exit that arrives after entering the next slot does not hide that slot's tip.
    /// </summary>
    private void OnBlessSlotHover(int slotIndex, bool entered)
    {
        var slot = _slots[slotIndex];
        if (slot?.Hover != null) slot.Hover.Visible = entered;
        if (entered) _hoveredSlot = slotIndex;
        else if (_hoveredSlot == slotIndex) _hoveredSlot = -1;
        RenderSlotHoverTip();
    }

    /// <summary>
    /// Hides the tip for no hovered slot or an empty slot. A slot waiting for its roll impact uses
    /// its captured name and match flag. The panel is placed 60 pixels left of and 4 pixels below
    /// the slot, in host coordinates, and clamped to at least 8 from the left, 36 from the top and
    /// 8 from the far edges.
    /// </summary>
    private void RenderSlotHoverTip()
    {
        if (_panelTips == null || _host == null) return;
        if (_hoveredSlot < 0 || _hoveredSlot >= SlotCount) { _panelTips.Visible = false; return; }
        var pet = CurrentPet();
        var temp = CurrentTempSlots();
        var effectiveSlots = HasAnySlots(temp) ? temp : CurrentSavedSlots();
        bool pending = _rollPendingReveal[_hoveredSlot];
        var skill = pending ? _rollPrevNames[_hoveredSlot] : effectiveSlots[_hoveredSlot];
        if (string.IsNullOrEmpty(skill)) { _panelTips.Visible = false; return; }

        bool matched;
        if (pending)
            matched = _rollPrevMatched[_hoveredSlot];
        else
        {
            var evaluations = SkillEncyclopediaSource.EvaluateBlessSlots(effectiveSlots, pet?.Skills);
            matched = _hoveredSlot < evaluations.Count && evaluations[_hoveredSlot].IsMatched;
        }
        string matchedStr = matched ? "（已匹配生效）" : "（未匹配）";
        _panelTips.Visible = true;

        if (_panelTipsSkillHost != null)
        {
            ClearMountedSkillCells(_panelTipsSkillHost);
            _panelTipsSkillHost.Visible = true;
            MountOfficialSkillCell(_panelTipsSkillHost, skill, dimmed: !matched, showHoverAnim: false);
        }
        _panelTipsName?.SetContent(skill + matchedStr);

        // 技能效果文本
        var petSkillTooltip = SkillEncyclopediaSource.PetTooltipBody(skill);
        // Newlines in the description are replaced with spaces so the body fits the single text
        // field. When no description is found, a generic evolution hint is shown instead.
        string bodyText = string.IsNullOrEmpty(petSkillTooltip) ? "战斗中携带对应技能时有概率进化为此超级技能。" : petSkillTooltip.Replace("\n", " ");
        _panelTipsBody?.SetContent(bodyText);

        var anchor = _slots[_hoveredSlot]?.Root;
        if (anchor != null)
        {
            float tx = Math.Clamp(anchor.GlobalPosition.X - _host.Root.GlobalPosition.X - 60,
                8f, Math.Max(8f, _host.Bounds.X - _panelTips.Size.X - 8f));
            float ty = Math.Clamp(anchor.GlobalPosition.Y - _host.Root.GlobalPosition.Y + anchor.Size.Y + 4,
                36f, Math.Max(36f, _host.Bounds.Y - _panelTips.Size.Y - 8f));
            _panelTips.Position = OfficialSkinPresets.Vec(tx, ty);
        }
    }

    /// <summary>
    /// Predicts the cost after the click. Locking from 0 locks shows 5 and from 1 lock shows 25; at
    /// MaxLocks a limit message is shown. Unlocking from 2 locks shows 5 and from 1 lock shows 1.
    /// </summary>
    private void ShowLockHoverTip(bool locking)
    {
        if (_panelLockTips == null || _lockTipsLabel == null) return;
        int lockedCount = CurrentLocks().Count(x => x);
        string text;
        if (locking)
        {
            int target = Math.Min(MaxLocks, lockedCount + 1);
            int cost = target == 1 ? 5 : 25;
            text = lockedCount >= MaxLocks
                ? $"最多同时锁定 {MaxLocks} 个赐福技能"
                : $"点击锁定{target}个技能，下次赐福消耗{cost}个仙露丸子";
        }
        else
        {
            int target = Math.Max(0, lockedCount - 1);
            int cost = target switch { 1 => 5, 0 => 1, _ => 25 };
            text = $"点击取消锁定，下次赐福消耗{cost}个仙露丸子";
        }
        _lockTipsLabel.SetContent(text);
        _panelLockTips.Visible = true;
    }

    private void HideLockHoverTip() { if (_panelLockTips != null) _panelLockTips.Visible = false; }

    /// <summary>把一个技能挂成 ClassicSkillCell；灰显交给 OfficialSkillIconLoader.BindSkillCell。</summary>
    private static void MountOfficialSkillCell(Control host, string skillName, bool dimmed, bool showHoverAnim)
    {
        // Falls back to the skill name as icon key. The cell is at least 32 pixels and ignores the
        // mouse, so hover events stay with the slot or tile underneath.
        var iconKey = SkillEncyclopediaSource.PetIconKey(skillName);
        if (string.IsNullOrEmpty(iconKey)) iconKey = skillName;
        // 空 tooltipOverride：赐福名可能带"超级"前缀，不解析、不出提示
        var cell = SkillCellFactory.Make(skillName, (int)Math.Max(32f, host.Size.X),
            skillId: 0, mustHave: false, locked: false,
            tooltipOverride: "", iconKey: iconKey);
        cell.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkillIconLoader.BindSkillCell(cell, iconKey, dimmed);
        host.AddChild(cell);
    }

    /// <summary>
    /// 在超级技能池中解析技能对应的超级技能名。
    /// 优先使用服务端池，其次使用静态池（首次查询后缓存）。
    /// </summary>
    private bool TryFindSuperSkill(string skillName, out string superSkillName)
    {
        // Names that already start with the super prefix never resolve. The pool used is the
        // current state's pool when non-empty, then the last server pool, then a static list built
        // once and shared by all instances. An empty pool means no evolution.
        superSkillName = "";
        if (string.IsNullOrEmpty(skillName)) return false;
        if (skillName.StartsWith("超级", StringComparison.Ordinal)) return false;

        // 超级技能池
        IReadOnlyList<string> poolSuperSkills;
        var liveServerPool = _state?.PoolSkills;
        if (liveServerPool != null && liveServerPool.Count > 0)
        {
            poolSuperSkills = liveServerPool;
        }
        else
        {
            poolSuperSkills = _serverPoolSkills
                ?? _cachedSuperPool
                ?? (_cachedSuperPool = SkillEncyclopediaSource.PetSkillNamesByTier("超级").ToArray());
        }

        if (poolSuperSkills.Count == 0) return false;
        return SkillEncyclopediaSource.TryResolveBlessEvolution(skillName, poolSuperSkills, out superSkillName);
    }

    // ═══════════════════════════════════════════════
    // 数据访问辅助
    // ═══════════════════════════════════════════════

    private PetListItemDto CurrentPet()
    {
        // Returns null when nothing is selected or the selected id is no longer in _pets; every
        // caller treats null as no pet.
        return _pets.FirstOrDefault(p => p.Id == _selectedPetId);
    }

    /// <summary>
    /// Null entries and "" both count as empty, so an array of four nulls returns false.
    /// </summary>
    private static bool HasAnySlots(IReadOnlyList<string> slots)
    {
        if (slots == null) return false;
        for (int i = 0; i < slots.Count; i++)
        {
            if (!string.IsNullOrEmpty(slots[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares exactly the first four entries, treating null and "" as equal, so both arrays must
    /// hold at least four elements.
    /// </summary>
    private static bool SlotsEqual(string[] a, string[] b)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            if (!string.Equals(a[i] ?? "", b[i] ?? "", StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A draft is pending when it has any skill and differs from the saved set. When the draft
    /// equals the saved set, it still counts as pending if this pet was rolled in the current
    /// session.
    /// </summary>
    private bool HasPendingDraftRoll()
    {
        var temp = CurrentTempSlots();
        if (!HasAnySlots(temp)) return false;
        if (!SlotsEqual(temp, CurrentSavedSlots())) return true;
        return _selectedPetId > 0 && _rolledPetIds.Contains(_selectedPetId);
    }

    /// <summary>
    /// Uses the response's saved list only when it belongs to the selected pet and is non-empty,
    /// otherwise the pet's cached list. Slots beyond the source list stay null.
    /// </summary>
    private string[] CurrentSavedSlots()
    {
        var slots = new string[4];
        var pet = CurrentPet();
        var saved = (pet != null && _state != null && _state.PetId == pet.Id && _state.SavedBless.Count > 0)
            ? _state.SavedBless
            : pet?.SuperBless;
        if (saved != null)
        {
            for (int i = 0; i < SlotCount && i < saved.Count; i++)
                slots[i] = saved[i] ?? "";
        }
        return slots;
    }

    /// <summary>
    /// Unlike the saved and lock helpers, a matching response is used even when its draft list is
    /// empty. That empty draft then hides the pet's cached draft.
    /// </summary>
    private string[] CurrentTempSlots()
    {
        var slots = new string[4];
        var pet = CurrentPet();
        var temp = (pet != null && _state != null && _state.PetId == pet.Id)
            ? _state.TempBless
            : pet?.TempBless;
        if (temp != null)
        {
            for (int i = 0; i < SlotCount && i < temp.Count; i++)
                slots[i] = temp[i] ?? "";
        }
        return slots;
    }

    /// <summary>
    /// Falls back to the pet's cached locks when the response is for another pet or its lock list
    /// is empty. Missing entries count as unlocked.
    /// </summary>
    private bool[] CurrentLocks()
    {
        var locks = new bool[4];
        var pet = CurrentPet();
        var l = (pet != null && _state != null && _state.PetId == pet.Id && _state.Locks.Count > 0)
            ? _state.Locks
            : pet?.BlessLocks;
        if (l != null)
        {
            for (int i = 0; i < SlotCount && i < l.Count; i++)
                locks[i] = l[i];
        }
        return locks;
    }

    /// <summary>
    /// Sums the item's count across all slots of the preview bag, or of the store inventory when no
    /// preview bag is set; negative counts add nothing. It returns 0 when neither exists.
    /// </summary>
    private int CountBagItem(int itemId)
    {
        // 优先使用预览背包；为 null 时回退到 ClientStore
        var bag = _previewBagSlots ?? ClientStore.Instance?.Inventory;
        if (bag == null) return 0;
        int total = 0;
        for (int i = 0; i < bag.Count; i++)
        {
            if (bag[i].ItemId == itemId)
                total += Math.Max(0, bag[i].ItemCount);
        }
        return total;
    }

    /// <summary>
    /// 用预览背包数据构造 ItemCellInfo（名称 + 说明 + 数量）
    /// </summary>
    private static ItemCellInfo BuildPreviewSlotInfo(InventorySlotDto dto, int slotIdx)
    {
        // Null entries, non-positive ids and non-positive counts all produce an empty, unfilled
        // cell at that index.
        if (dto == null || dto.ItemId <= 0 || dto.ItemCount <= 0)
        {
            return new ItemCellInfo(
                Filled: false, Name: "", FallbackDesc: "",
                Page: 0, Slot: slotIdx,
                Disabled: false, Selection: 0, Hidden: false,
                TooltipSource: ItemInstanceTooltip.Source.None,
                FooterDesc: "");
        }

        // The "#id" text is used only when no game data is loaded. The shown name falls back to
        // that same name.
        string name = GameData.Instance?.GetItemNameById(dto.ItemId) ?? $"#{dto.ItemId}";
        string shownName = GameData.Instance?.GetItemShownNameById(dto.ItemId) ?? name;

        string tooltipDesc;
        if (GameData.Instance != null
            && GameData.Instance.TryGetItemById(dto.ItemId, out var itemData))
        {
            tooltipDesc = itemData.Desc ?? "";
        }
        else
        {
            tooltipDesc = "";
        }

        // count>1 才显示数量
        string quantityStr = dto.ItemCount > 1 ? dto.ItemCount.ToString() : null;

        return new ItemCellInfo(
            Filled: true,
            Name: name,
            FallbackDesc: tooltipDesc,
            Selection: 0,
            Page: 0,
            Slot: slotIdx,
            Disabled: false,
            StackText: quantityStr,
            Hidden: false,
            TooltipSource: ItemInstanceTooltip.Source.Template,
            FooterDesc: "",
            IconOverride: null,
            HoverSkillName: null,
            WornPart: 0,
            TooltipInstance: dto.InstanceData,
            DisplayName: shownName,
            Locked: dto.Locked);
    }

    /// <summary>简易 tooltip 绑定</summary>
    private static void BindSimpleHintTooltip(Control target, string title, string desc)
    {
        // Sets the mouse filter to Stop so the target receives enter and exit events. The tooltip
        // is skipped while the icon is hidden.
        if (target == null) return;
        target.MouseFilter = MouseFilterEnum.Stop;
        target.MouseEntered += () =>
        {
            if (!target.Visible) return;
            var rect = new Rect2(target.GlobalPosition, target.Size);
            TooltipManager.Instance?.ShowItemTooltip(title, desc, "", "", rect);
        };
        target.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Uses the item's shown name and description from game data when they are non-empty, otherwise
    /// the given fallbacks. The tooltip is anchored to the host's global rectangle.
    /// </summary>
    private static void ShowMaterialItemTooltip(Control anchor, int itemId, string fallbackName, string fallbackDesc)
    {
        string name = fallbackName;
        string desc = fallbackDesc;
        if (GameData.Instance != null
            && GameData.Instance.TryGetItemById(itemId, out var itemData))
        {
            if (!string.IsNullOrEmpty(itemData.ShownName)) name = itemData.ShownName;
            if (!string.IsNullOrEmpty(itemData.Desc)) desc = itemData.Desc;
        }
        var rect = new Rect2(anchor.GlobalPosition, anchor.Size);
        TooltipManager.Instance?.ShowItemTooltip(name, desc, "", "", rect,
            iconKey: GameData.Instance?.GetItemNameById(itemId) ?? name);
    }

    /// <summary>
    /// Uses a generic description when the skill has no tooltip text, and falls back to the skill
    /// name as icon key.
    /// </summary>
    private static void ShowSkillNameTooltip(Control anchor, string skillName)
    {
        var tooltipDesc = SkillEncyclopediaSource.PetTooltipBody(skillName);
        string desc = string.IsNullOrEmpty(tooltipDesc) ? "召唤兽技能" : tooltipDesc;
        string iconKey = SkillEncyclopediaSource.PetIconKey(skillName);
        var rect = new Rect2(anchor.GlobalPosition, anchor.Size);
        TooltipManager.Instance?.ShowItemTooltip(
            skillName, desc, "", "", rect,
            iconKey: string.IsNullOrEmpty(iconKey) ? skillName : iconKey);
    }

    /// <summary>
    /// Walks backwards because each removal shifts later indices. Each cell is detached before
    /// QueueFree, so it disappears from the child list right away and a remount in the same frame
    /// does not stack on top of it.
    /// </summary>
    private static void ClearMountedSkillCells(Node parent)
    {
        for (int ci = parent.GetChildCount() - 1; ci >= 0; ci--)
        {
            var ch = parent.GetChild(ci);
            if (ch is ClassicSkillCell)
            {
                parent.RemoveChild(ch);
                ch.QueueFree();
            }
        }
    }

    /// <summary>
    /// Same backward detach-then-free pattern as above, but removes every child regardless of type.
    /// </summary>
    private static void ClearChildren(Node parent)
    {
        for (int i = parent.GetChildCount() - 1; i >= 0; i--)
        {
            var ch = parent.GetChild(i);
            parent.RemoveChild(ch);
            ch.QueueFree();
        }
    }

    /// <summary>
    /// Per-slot node handles filled in BindOfficialNodes. Any field may be null when the scene has
    /// no node at that path.
    /// </summary>
    private sealed class BlessSlotRefs
    {
        public Control Root;
        public Control SkillHost;
        public OfficialNineSlice Hover;
        public OfficialNineSlice Selected;
        public OfficialNineSlice Mask;
        public OfficialNineSlice EvolveBadge;
        public OfficialNineSlice LockIcon;
        public OfficialButton LockBtn;
        public OfficialButton UnlockBtn;
        public Control ShieldPanel;
        public OfficialFramePlayer ShieldPlayer;
        public OfficialFramePlayer SweepPlayer;
        public OfficialFramePlayer BurstPlayer;
        public OfficialFramePlayer BeamPlayer;
        public OfficialFramePlayer ImpactPlayer;
    }

    /// <summary>
    /// One animation step for an unlocked slot. Both times are seconds since StartRollEffects,
    /// compared against _rollElapsedSec.
    /// </summary>
    private readonly record struct RollSlotStep(int SlotIndex, float LaunchSec, float ImpactSec);
}
