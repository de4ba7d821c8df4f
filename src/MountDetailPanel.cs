/*
 * A Godot window showing one character's mounts and the selected mount's details, plus the
 * sub-dialogs for feeding, dyeing and similar actions. The static Open methods register the window
 * on first use, get or create the single panel and show it, then hand it a character, mount and
 * optional pending sub-dialog through SetTarget. Each entry point redraws from cached data, tries
 * to open the pending sub-dialog, then starts a forced server fetch of mounts and pets. Later
 * mount data arrives through the static MountDataUpdated event, which triggers another redraw and
 * another attempt at the pending sub-dialog.
 */
using System;
using Godot;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

public partial class MountDetailPanel : DataBoundPanel
{
    /// <summary>
    /// Names a sub-dialog to open once the panel can show it. The request stays stored until
    /// OnClosed or DiscardTransientState resets it to None.
    /// </summary>
    private enum PendingOpenMode
    {
        None,
        FeedGoodwill,
        FeedSatiety,
        Dye,
    }

    /// <summary>
    /// The same id is used to register the WindowEntry and the factory, and to look up and show the
    /// panel in OpenWithMode.
    /// </summary>
    public const int WINDOW_ID = 68;

    /// <summary>
    /// MainW also sets the skill dialog's x offset in OnDragMove.
    /// </summary>
    private const float MainW = 406f;
    private const float MainH = 556f;
    private const int BattlingRowRgb = 7205690;

    private const string PetScrollBarBgSpec = "res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312";
    private const string PetScrollThumbSpec = "res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796";
    private const string PetStatPillSpec = "res://client/assets/官服原始/9b035e167f002fe140ebaed00b95d967b2d5863a70f7602ffed08391f2e72543.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000196:1384";
    private const string PetExpBgSpec = "res://client/assets/官服原始/bf849338cff094e486d098a10d730feaaa60e89b6c81640dc1437a7c59de5798.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001F0:1208";
    private const string PetExpFillSpec = "res://client/assets/官服原始/a2371da6ad3e5c4f1f6ecf61b016b10649006facc8bba5ab9d26b888eddbc61f.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001A5:1136";
    private const string PetChaKanBtnSpec = "res://client/assets/官服原始/f06919f09e668ab6dd580cc33e6f36c5b3c56088da28dd6ea5b38a7c0a6ea164.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000281:1612";
    private const string RainbowDyeSpec = "res://client/assets/官服原始/bee78f3ddf32192253bb2f475e20ebe3647a019826343a93e9118e9593aa23ba.sp@经典UI:0xbee78f3d:1968";

    /// <summary>
    /// SetTarget only overwrites this with a positive id, so a call with 0 keeps the character
    /// already shown. OnMountDataUpdated uses it to drop updates for other characters.
    /// </summary>
    private long _targetCharId;
    /// <summary>
    /// Zero means no explicit request, because SetTarget ignores non-positive mount ids.
    /// </summary>
    private long _selectedMountId;
    private long _lastSyncedNameMountId;
    private bool _uiBuilt;
    private bool _mountFetchInFlight;
    private bool _petFetchInFlight;
    private bool _actionInFlight;
    private PendingOpenMode _pendingOpenMode = PendingOpenMode.None;
    private long? _activeRideId;
    /// <summary>
    /// SetTarget zeroes this on every call, so no character counts as having its pets loaded after
    /// a retarget.
    /// </summary>
    private long _petsLoadedForCharId;

    private OfficialRichText _listHeaderLabel;
    private DORSAREN.UI.OfficialKit.OfficialScrollList _mountScroll;
    private DORSAREN.UI.OfficialKit.OfficialScrollBar _mountScrollBar;
    private PetModelPreview _modelPreview;
    private OfficialButton _rainbowDyeBtn;
    private OfficialButton _rideBtn;
    private OfficialButton _xiangRuiBtn;
    private OfficialInput _editName;
    private OfficialButton _renameBtn;
    private OfficialRichText _bonusSummaryRt;
    private OfficialItemSlot _ornamentSlot;
    private OfficialRichText _summonHeaderRt;
    private OfficialButton _summonManageBtn;
    private OfficialRichText _valLevelRt;
    private OfficialRichText _valSpeedRt;
    private OfficialRichText _valGrowthRt;
    private OfficialRichText _valGoodwillRt;
    private OfficialRichText _valMainPropRt;
    private OfficialRichText _valSatietyRt;
    private OfficialButton _selectMainPropBtn;
    private OfficialButton _xiuLianBtn;
    private OfficialButton _feedBtn;
    private OfficialButton _xunYangBtn;
    private OfficialButton _freeBtn;
    private OfficialButton _dyeBtn;
    private OfficialSelectButton _showOrnamentChk;
    private OfficialRichText _weaponRuleHintRt;
    private bool _suppressOrnamentToggle;
    private OfficialButton _viewSkillBtn;
    private OfficialProgressBar _progressExp;
    private OfficialRichText _richExp;

    private const float SkillW = 344f;
    private const float SkillH = 556f;
    private const int SkillSlotCount = 8;
    private OfficialDialog _skillDialog;
    private OfficialRichText _skPointsValRt;
    private OfficialButton _skExchangeBtn;
    private OfficialTabGroup _skBranchTabs;
    private Action<int> _skSetTabSelected;
    private OfficialRichText _skDetailTitle;
    private DORSAREN.UI.OfficialKit.OfficialScrollList _skDescScroll;
    private OfficialRichText _skDescRt;
    private OfficialButton _skViewSummonBtn;
    private OfficialButton _skResetBtn;
    private int _activeSkillBranchIdx;
    private const int BoxSlotCount = 20;
    private OfficialDialog _skillPointDialog;
    private OfficialDialog _summonDialog;
    private OfficialDialog _feedDialog;
    private OfficialDialog _trainDialog;
    private OfficialDialog _mainPropDialog;
    private OfficialDialog _realmDialog;
    private OfficialDialog _dyeDialog;
    private OfficialRichText _spPriceRt;
    private OfficialInput _spNumEdit;
    private OfficialRichText _spTotalRt;
    private OfficialRichText _spCashRt;
    private OfficialButton _spMinusBtn;
    private OfficialButton _spAddBtn;
    private OfficialButton _spConfirmBtn;
    private bool _spSuppressInput;
    private OfficialRichText _sumTitleRt;
    private DORSAREN.UI.OfficialKit.OfficialScrollList _sumScroll;
    private OfficialButton _sumConfirmBtn;
    private bool _sumSuppressToggle;
    private Action<int> _feedSetTabSelected;
    private OfficialRichText _feedHintRt;
    private OfficialRichText _feedDetailRt;
    private OfficialButton _feedConfirmBtn;
    private OfficialButton _feedAutoBtn;
    private bool _feedIsSatiety;
    private long _selectedFeedSlotUid;
    private OfficialRichText _trainInfoRt;
    private OfficialInput _trainExpInput;
    private OfficialRichText _trainInputHint;
    private OfficialButton _trainConfirmBtn;
    private OfficialRichText _mpCurrentRt;
    private bool _mpSuppressSelect;
    private OfficialItemSlot _realmOrnSlot;
    private OfficialRichText _realmLevelRt;
    private OfficialButton _realmUpgradeBtn;
    private OfficialButton _realmRepairBtn;
    private PetModelPreview _dyePreview;
    private OfficialButton _dyeDirBtn;
    private OfficialRichText _dyeCostRt;
    private OfficialButton _dyeOkBtn;
    private int _dyeBodyIdx;
    private int _dyeOrnIdx;
    private long _dyeMountIdLoaded;

    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder, StoreField.Inventory, StoreField.Wallet, StoreField.PetStorage,
    };

    /// <summary>
    /// Together with the explicit Hide calls in _Ready, this keeps the tier frame and background
    /// from drawing.
    /// </summary>
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Returns without registering when no WindowManager exists. OpenWithMode calls this on every
    /// open, so registration happens on the first open.
    /// </summary>
    public static void EnsureRegistered()
    {
        var wm = WindowManager.Instance;
        if (wm == null) return;

        wm.RegisterWindow(new WindowEntry
        {
            WindowId = WINDOW_ID,
            Tier = ContainerTier.T2_Functional,
            PositionMode = WindowPositionMode.ScreenCenter,
        });

        wm.RegisterFactory(WINDOW_ID, () =>
        {
            // The panel starts hidden, and ShowWindow decides when it appears. If UIManager or its
            // HudLayer is null, the panel is returned without a parent.
            var panel = new MountDetailPanel { Name = nameof(MountDetailPanel), Visible = false };
            UIManager.Instance?.HudLayer?.AddChild(panel);
            return panel;
        });
    }

    /// <summary>
    /// The default mountId of 0 keeps the currently selected mount, for example reopening character
    /// 5 after viewing its mount 9.
    /// </summary>
    public static void OpenFor(long charId, long mountId = 0)
    {
        OpenWithMode(charId, mountId, PendingOpenMode.None);
    }

    public static void OpenFeedFor(long charId, long mountId, bool isSatiety)
    {
        // The flag picks which feed tab is wanted: true gives FeedSatiety and false gives
        // FeedGoodwill.
        OpenWithMode(charId, mountId, isSatiety ? PendingOpenMode.FeedSatiety : PendingOpenMode.FeedGoodwill);
    }

    public static void OpenDyeFor(long charId, long mountId)
    {
        OpenWithMode(charId, mountId, PendingOpenMode.Dye);
    }

    private static void OpenWithMode(long charId, long mountId, PendingOpenMode mode)
    {
        EnsureRegistered();
        var wm = WindowManager.Instance;
        if (wm == null) return;

        // The panel is created before ShowWindow, and the target is set only after the window is
        // shown. A null panel leaves the window showing its previous target.
        var panel = wm.GetOrCreatePanel<MountDetailPanel>(WINDOW_ID);
        wm.ShowWindow(WINDOW_ID);
        panel?.SetTarget(charId, mountId, mode);
    }

    private void SetTarget(long charId, long mountId = 0, PendingOpenMode mode = PendingOpenMode.None)
    {
        // Each argument is applied only when it is meaningful. For example, SetTarget(0, 12, None)
        // keeps the character, selects mount 12 and leaves any earlier pending mode in place.
        if (charId > 0) _targetCharId = charId;
        if (mountId > 0) _selectedMountId = mountId;
        if (mode != PendingOpenMode.None) _pendingOpenMode = mode;
        _petsLoadedForCharId = 0;
        // The panel renders from the cache first so it shows something immediately, then the
        // forced fetch refreshes the data through OnMountDataUpdated.
        Refresh();
        TryFlushPendingOpenMode();
        FetchCharacterMountsAndPetsAsync(forceMounts: true);
    }

    public override void _Ready()
    {
        // These window flags are assigned before base._Ready runs.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T2_Functional;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;

        base._Ready();

        // GetNodeOrNull returns null instead of throwing when a node is absent, so the
        // null-conditional Hide is skipped for missing nodes.
        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        GetNodeOrNull<CanvasItem>("TierBorderOverlay")?.Hide();
        // Disabling clipping lets child controls draw outside the panel rectangle.
        // MouseFilter.Stop keeps clicks on the panel from reaching controls behind it.
        ClipContents = false;
        MouseFilter = MouseFilterEnum.Stop;

        BuildMainLayout();
        // This subscribes to a static event, which holds a reference to this panel until _ExitTree
        // removes the handler.
        MountNetClient.MountDataUpdated += OnMountDataUpdated;
    }

    protected override void OnDragMove(Vector2 delta)
    {
        base.OnDragMove(delta);
        // The dialog's Position is reset to (MainW + 4, 0), that is (410, 0). IsInstanceValid
        // skips a dialog that has already been freed.
        if (_skillDialog != null && GodotObject.IsInstanceValid(_skillDialog) && _skillDialog.Visible)
            _skillDialog.Position = OfficialSkinPresets.Vec(MainW + 4f, 0f);
    }

    public override void _ExitTree()
    {
        // The handler is removed first, so a mount update arriving during teardown cannot redraw a
        // panel that is leaving the tree.
        MountNetClient.MountDataUpdated -= OnMountDataUpdated;
        CloseAllChildDialogs();
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        EnsureValidTargetCharacter();
        Refresh();
        TryFlushPendingOpenMode();
        FetchCharacterMountsAndPetsAsync(forceMounts: true);
    }

    public override void OnClosed()
    {
        // Clearing the pending mode here stops a feed or dye request from resurfacing the next
        // time the panel opens.
        _pendingOpenMode = PendingOpenMode.None;
        CloseAllChildDialogs();
        base.OnClosed();
    }

    public override void DiscardTransientState()
    {
        // This does the same reset as OnClosed but does not call the base close logic.
        _pendingOpenMode = PendingOpenMode.None;
        CloseAllChildDialogs();
    }

    protected override void Refresh()
    {
        // Refresh does nothing until _uiBuilt is set, because the render steps touch controls that
        // do not exist before then.
        if (!_uiBuilt) return;
        EnsureValidTargetCharacter();
        SyncMountsFromCache();
        RenderAll();
    }

    private void OnMountDataUpdated(long charId)
    {
        // Updates are dropped while the panel is outside the tree or when they concern another
        // character. For example, an update for character 7 is ignored while character 5 is shown.
        if (!IsInsideTree() || charId != _targetCharId) return;
        SyncMountsFromCache();
        RenderAll();
        TryFlushPendingOpenMode();
    }
}
