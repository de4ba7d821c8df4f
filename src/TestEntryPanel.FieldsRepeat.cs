/*
 * Holds the state of the developer quick-test panel: references to its controls, bool flags for
 * busy, syncing and subscription status, and a few starting values, all shared across this partial
 * class.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Contracts;

// 开发者快速测试面板（客户端版本）。
public partial class TestEntryPanel : BasePanel
{
    #region 字段

    // 账号永久权限
    private OfficialSelectButton _ckAcctPermAll;
    private OfficialRichText _acctPermFooterStatus;
    /// <summary>
    /// Like every bool field declared here, this has no initializer, so it starts false when the
    /// panel is constructed.
    /// </summary>
    private bool _acctPermSubscribed;
    private bool _acctPermBusy;
    private bool _syncingAcctPerms;

    // 成就实验室
    private OfficialRichText _achLabStatus;
    private bool _achLabBusy;

    // UI 表现开关
    public bool ShowTierBorder { get; } = true;
    public bool ShowTierBackground { get; } = true;

    // 主按钮组当前选中的 Tab
    private string _curTab = "我的账户";

    // ---------- 控件缓存 ----------
    private OfficialRichText _titleLabel;
    private OfficialTabGroup _mainNavTabs;
    private OfficialNineSlice _contentInset;
    private ScrollContainer _scroll;
    private OfficialScrollBar _scrollBar;
    private VBoxContainer _scrollBox;
    private GridContainer _grid;
    private VBoxContainer _compiledPreviewGroup;

    // ---------- 公测版特权 ----------
    private OfficialNineSlice _grantModal;
    private bool _syncingBar;

    // 战斗动态提示订阅状态（防止重复订阅）
    private bool _battleToastSubscribed;

    // 武器装备（兵器）的数量与耐久参数
    private OfficialNumberStepper _eqQty;
    private OfficialNumberStepper _eqDurMax;
    private OfficialNumberStepper _eqDurCur;
    private HBoxContainer _eqWeaponTypeRow;

    private OfficialInput _acctInput;

    // 装备发放
    private OfficialInput _genSearch;
    private OfficialNumberStepper _genQty;
    private VBoxContainer _genFieldsBox;
    private OfficialRichText _genStatus;
    /// <summary>
    /// Starts at -1, which differs from any id of zero or above, so the unset state can be told
    /// apart from a real item id.
    /// </summary>
    private int _genItemId = -1;

    // 攻击技能赠送
    private OfficialInput _charSkillInput;
    private OfficialNumberStepper _lifeSkillLevel;

    // 宠物管理与宠物赠送
    private OfficialInput _petMgmtSkill;
    private OfficialRichText _petMgmtStatus;
    private OfficialInput _petGrantSearch;

    // 宠物属性操作（Max 开关组）
    private OfficialSelectButton _ckMaxApt;
    private OfficialSelectButton _ckMaxSkill;
    private OfficialSelectButton _ckMaxGrowth;
    private OfficialSelectButton _ckMutate;

    private OfficialSelectButton _ckBaby;
    private OfficialSelectButton _ckAdvanced;
    private Control _petBuildRow;
    private OfficialRichText _petGrantStatus;

    // ---------- 角色技能解锁 ----------
    private OfficialSelectButton _ckLifeUnlockAll;
    private OfficialSelectButton _ckCultUnlockAll;
    private OfficialSelectButton _ckAllSkillUnlock;
    private OfficialRichText _roleUnlockStatus;
    private bool _syncingRoleUnlocks;
    #endregion
}
