/*
 * Holds the state of the mount detail panel as fields. These cover the mount list and preview, the
 * attribute labels and action buttons, and the controls of each secondary dialog: skills, skill
 * points, summons, feeding, training, main attribute, cultivation and dyeing. Every control
 * reference is nullable and starts as null, so any code that touches one must allow for it being
 * unset. Alongside the controls sit bool flags, selected ids and indexes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using I18nText = Lordemex.Contracts.Localization.I18n;
using MxyClient = Lordemex.Game.Networking.MxyClient;
using MessageCodes = Lordemex.Game.Networking.MessageCodes;
using MessageTexts = Lordemex.Game.Networking.MessageTexts;

// 坐骑详情：坐骑列表 + 模型预览 / 属性面板 + 各类二级窗口。
public partial class MountDetailPanel : DataBoundPanel
{
    /// <summary>
    /// The field _pendingOpenMode starts at None. FeedGoodwill and FeedSatiety line up with the two
    /// values of _feedIsSatiety, and Dye names the dye dialog.
    /// </summary>
    private enum PendingOpenMode
    {
        None,
        FeedGoodwill,
        FeedSatiety,
        Dye,
    }

    /// <summary>
    /// Export shows this flag in the Godot inspector, and a value saved with the scene replaces the
    /// false default. ShowTierBackground below works the same way.
    /// </summary>
    [Export]
    public bool ShowTierBorder { get; set; } = false;

    [Export]
    public bool ShowTierBackground { get; set; } = false;

    // 目标角色：null = 当前角色
    private string? _targetCharId = null;

    /// <summary>
    /// Null means nothing is recorded. This field and _lastSyncedNameMountId are separate, so they
    /// can hold different mount ids at the same time.
    /// </summary>
    private string? _selectedMountId = null;
    private string? _lastSyncedNameMountId = null;
    private bool _uiBuilt = false;
    /// <summary>
    /// Each in-flight flag starts false and is independent of the others. Nothing here stops more
    /// than one from being true at once.
    /// </summary>
    private bool _mountFetchInFlight = false;
    private bool _petFetchInFlight = false;
    private bool _actionInFlight = false;
    private PendingOpenMode _pendingOpenMode = PendingOpenMode.None;
    private string? _petsLoadedForCharId = null;

    // 坐骑列表
    private Label? _listHeaderLabel;
    private ScrollContainer? _mountScroll;
    private VScrollBar? _mountScrollBar;

    // 顶部控件
    private MountDetailRenderer? _modelPreview;
    private TextureButton? _rainbowDyeBtn;
    private TextureButton? _rideBtn;
    private TextureButton? _xiangRuiBtn;

    // 名称行：[坐骑名][改名按钮]
    private LineEdit? _editName;
    private TextureButton? _renameBtn;

    // 加成摘要
    private RichTextLabel? _bonusSummaryRt;

    // 装饰槽与牵手宠物
    private TextureButton? _ornamentSlot;
    private RichTextLabel? _summonHeaderRt;
    private TextureButton? _summonManageBtn;
    /// <summary>
    /// Both the array and each of its elements may be null. _petSlots and _petSlotAvatars are
    /// separate arrays, so any code that indexes them with the same slot number relies on their
    /// lengths matching.
    /// </summary>
    private TextureButton?[]? _petSlots;
    private Control?[]? _petSlotAvatars;

    // 属性数值与按钮
    private Label? _valLevelRt;
    private Label? _valSpeedRt;
    private Label? _valGrowthRt;
    private Label? _valGoodwillRt;
    private Label? _valMainPropRt;
    private Label? _valSatietyRt;
    private TextureButton? _selectMainPropBtn;
    /// <summary>修炼按钮</summary>
    private TextureButton? _xiuLianBtn;
    /// <summary>喂养按钮</summary>
    private TextureButton? _feedBtn;
    /// <summary>训养按钮</summary>
    private TextureButton? _xunYangBtn;
    /// <summary>放生按钮</summary>
    private TextureButton? _freeBtn;
    /// <summary>染色按钮</summary>
    private TextureButton? _dyeBtn;
    private TextureButton? _showOrnamentChk;
    private RichTextLabel? _weaponRuleHintRt;
    private bool _suppressOrnamentToggle = false;
    private TextureButton? _viewSkillBtn;

    // 经验槽
    private TextureProgressBar? _progressExp;
    private RichTextLabel? _richExp;

    // 坐骑技能弹窗
    private Control? _skillDialog;
    private RichTextLabel? _skPointsValRt;
    private TextureButton? _skExchangeBtn;
    private MountCheckButton?[]? _skBranchTabs;
    private RichTextLabel? _skDetailTitle;
    private ScrollContainer? _skDescScroll;
    private RichTextLabel? _skDescRt;
    private TextureButton? _skViewSummonBtn;
    private TextureButton? _skResetBtn;
    /// <summary>
    /// _skSlots, _skAddBtns, _skLvBadges and _skSlotSkillIds are four separate arrays. A slot index
    /// means the same slot in all of them only if they share one length.
    /// </summary>
    private TextureButton?[]? _skSlots;
    private TextureButton?[]? _skAddBtns;
    private TextureRect?[]? _skLvBadges;
    private string?[]? _skSlotSkillIds;                    // 当前填入的 skillId，null = 未学
    private int _activeSkillBranchIdx = -1;                // 当前显示的分支，-1 = 未初始化
    private string? _selectedSkillId = null;               // 当前选中的技能 id

    // 二级窗口
    private Control? _skillPointDialog;       // 分配技能点

    // 技能点二级窗口
    private Label? _spPriceRt;
    private LineEdit? _spNumEdit;
    private RichTextLabel? _spTotalRt;
    private RichTextLabel? _spCashRt;
    private TextureButton? _spMinusBtn;
    private TextureButton? _spAddBtn;
    private TextureButton? _spConfirmBtn;

    // 召唤兽管理二级窗口
    private Control? _summonDialog;
    private Label? _spPendingCount;
    private bool _spSuppressInput = false;
    private Label? _sumTitleRt;
    private ScrollContainer? _sumScroll;
    private Button? _sumConfirmBtn;
    private MountCheckButton? _sumSuppressToggle;
    // 喂养二级窗口
    private Control? _feedDialog;
    private Button?[]? _feedSlots;
    private RichTextLabel? _feedHintRt;
    private MountBodyText? _feedDetailRt;
    private TextureButton? _feedConfirmBtn;
    private TextureButton? _feedAutoBtn;
    /// <summary>true = 饱食度模式；false = 亲密度模式</summary>
    private bool _feedIsSatiety = false;
    /// <summary>当前选中的物品</summary>
    private string? _selectedFeedSlotUid = null;
    // 训养二级窗口
    private Control? _trainDialog;
    private RichTextLabel? _trainInfoRt;
    private LineEdit? _trainExpInput;
    private RichTextLabel? _trainInputHint;
    private TextureButton? _trainConfirmBtn;
    // 主属性二级窗口
    private Control? _mainPropDialog;
    private RichTextLabel? _mpCurrentRt;
    private MountCheckButton?[]? _mpChecks;
    /// <summary>
    /// A plain int that starts at 0. No range is enforced here, so any code that reads it must
    /// check the value itself.
    /// </summary>
    private int _pendingMainAttr = 0;
    private bool _mpSuppressSelect = false;
    // 修炼二级窗口
    private Control? _realmDialog;
    private TextureButton? _realmOrnSlot;
    private RichTextLabel? _realmLevelRt;
    private TextureButton? _realmUpgradeBtn;
    private TextureButton? _realmRepairBtn;
    private Label?[]? _realmRowVals;
    private TextureButton?[]? _realmBagSlots;
    // 染色二级窗口
    private Control? _dyeDialog;
    private TextureButton? _dyePreview;
    private TextureButton? _dyeDirBtn;
    private TextureButton?[]? _dyeBodyBtns;
    private Label?[]? _dyeBodySwatches;
    private TextureButton?[]? _dyeOrnBtns;
    private Label?[]? _dyeOrnSwatches;
    private RichTextLabel? _dyeCostRt;
    private TextureButton? _dyeOkBtn;
    /// <summary>
    /// Both indexes start at 0, so the first entry counts as chosen until they change. An index at
    /// or past the length of _dyeBodyBtns or _dyeOrnBtns would fall outside those arrays.
    /// </summary>
    private int _dyeBodyIdx = 0;
    private int _dyeOrnIdx = 0;
    /// <summary>
    /// Starts null, so comparing it with a selected, non-null mount id gives unequal until an id is
    /// stored here.
    /// </summary>
    private string? _dyeMountIdLoaded = null;
}
