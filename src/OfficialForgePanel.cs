/*
 * Runs a seven-tab forging window with a left and a right work slot, both filled from a 20-cell
 * page of the shared bag. Each bag click passes CanPlaceSlot1 or CanPlaceSlot2. Their rules follow
 * the current tab and, for the right slot, the left item. Each change then repaints the work
 * cells, the dropdown and hint texts, the cost fields and the bag grid. Work slots hold a 0-based
 * page, but shared bag lookups take 1-based pages, so every lookup uses page + 1. Confirm either
 * raises ForgeConfirmRequested or, for special operations, re-checks the pinned items, asks in a
 * modal and sends their expected uid and item id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

/// <summary>Official backend-compatible forging shell from whole-ui-{guid}.tscn (w5 genuine layout + palette依据 §三十一).</summary>
public partial class OfficialForgePanel : DataBoundPanel, IPanelView<ForgeViewModel>
{
    /// <summary>
    /// Hides the base class constant with `new`; _Ready copies it into WindowId before base._Ready
    /// runs.
    /// </summary>
    public new const int WINDOW_ID = 20;
    /// <summary>
    /// Fixed panel size in pixels; every box placed in BindOfficialNodes, such as the 500-wide tab
    /// strip at x13, lies inside this 525×380 area.
    /// </summary>
    public static int PANEL_W => 525;
    public static int PANEL_H => 380;
    /// <summary>
    /// Both overrides return false, so the base panel draws neither a tier border nor a tier
    /// background behind the mounted scene.
    /// </summary>
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Store fields declared to the DataBoundPanel base: wallet for silver, inventory for bag cells
    /// and counts, and characters plus party order for the leader whose stamina is shown. A new
    /// array is built on every read.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Wallet, StoreField.Inventory, StoreField.Characters, StoreField.PartyOrder,
    };

    /// <summary>
    /// View model set through BindViewModel, or created with a null argument in _Ready when none
    /// was bound; it is disposed on rebind and on exit.
    /// </summary>
    private ForgeViewModel _vm;
    /// <summary>
    /// Host of the mounted scene; named-node lookups, text setters and button binding go through
    /// it, and RefreshSubDropdownAndHint and RefreshResourceFields return early while it is null.
    /// </summary>
    private OfficialWholeUiHost _host;

    public ForgeViewModel ViewModel => _vm;

    /// <summary>
    /// Cells per bag page; BindOfficialNodes lays them out as 4 rows of 5.
    /// </summary>
    private const int BAG_SLOTS = 20;
    /// <summary>
    /// Backend tab numbers of the decompose and convert tabs, matching rows 4 and 6 of UiTabDefs.
    /// </summary>
    private const int DECOMPOSE_TAB = 4;
    private const int CONVERT_TAB = 6;

    /// <summary>
    /// Scene mounted by _Ready; node names used below such as PanelItem0, PanelItemBox and
    /// ButtonFunc must exist in it, otherwise the matching controls stay null and their setup
    /// blocks are skipped.
    /// </summary>
    private const string OfficialScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-8297782d226e5da387d3d24a537ba648.tscn";

    // Bag grid SpRect1 (x222 y112 w254 h205) + shared OfficialShared SP1 widget (qgsp1_w1, SpRect1.w + 2).
    private const float FORGE_BAG_GRID_X = 222f;
    /// <summary>
    /// Position and size of the bag grid inside the panel; the same X and width also place the page
    /// tab bar under it at y323, so the two line up.
    /// </summary>
    private const float FORGE_BAG_GRID_Y = 112f;
    private const float FORGE_BAG_GRID_SPAN_W = 254f;
    private const float FORGE_BAG_GRID_SPAN_H = 205f;
    private const string SharedBagGridBackdropAsset =
        "res://client/assets/官服原始/21b279f7f235a4a8eee9cdf56f376d289a1633967f0604c599016500b00b6d23.sp@官服原始_20261027_21:0x000010F6:10563";
    private const string ForgeDropdownArrowAsset =
        "res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";
    private const string ForgeDropdownPopupAsset =
        "res://client/assets/官服原始/dfccc649cabf87197f9aee96257726bc72b7f0c987d525339babeb936095b772.tp@官服原始_20261027_df:0x0000135D:1588";
    /// <summary>
    /// Three parallel arrays indexed by bag cell 0..19: the scene slot nodes, the same nodes after
    /// AttachBagSlotCell attaches the renderer, and their lock overlays. Entries stay null when the
    /// scene lacks a node, and RefreshBagGrid skips those cells.
    /// </summary>
    private readonly OfficialItemSlot[] _rawBagSlots = new OfficialItemSlot[BAG_SLOTS];
    private readonly OfficialItemSlot[] _bagCells = new OfficialItemSlot[BAG_SLOTS];
    private readonly SlotLockOverlay[] _bagSlotLocks = new SlotLockOverlay[BAG_SLOTS];

    /// <summary>
    /// Top tab strip; its selected index maps to a backend tab through UiTabDefs.
    /// </summary>
    private OfficialTabGroup _topTabs;
    /// <summary>
    /// Normal/enhanced mode selector, created in code; shown only on tab 0 while the left slot
    /// holds neither a 150 main equipment nor an IsYuanShenSlot item.
    /// </summary>
    private OfficialDropdown _subTypeDropdown;
    /// <summary>
    /// Filter checkbox: when on, filled bag cells that neither work slot would accept are drawn
    /// disabled.
    /// </summary>
    private OfficialSelectButton _filterChk;

    /// <summary>
    /// Caption labels above the two work slots; ApplyBackendTab sets them from the tab row and
    /// RefreshSubDropdownAndHint overrides them for particular left items.
    /// </summary>
    private OfficialRichText _slot0Header;
    private OfficialRichText _slot1Header;
    /// <summary>
    /// Scene nodes of the two work slots, and the same nodes after AttachWorkSlotCell wires the
    /// renderer; the 0 fields are the left (slot 1) cell, the 1 fields the right (slot 2) cell.
    /// </summary>
    private OfficialItemSlot _rawWorkSlot0;
    private OfficialItemSlot _rawWorkSlot1;
    private OfficialItemSlot _workCell0;
    private OfficialItemSlot _workCell1;
    /// <summary>
    /// Lock overlay on the right work slot, shown on tabs 3, 4 and 6 where that slot accepts
    /// nothing.
    /// </summary>
    private SlotLockOverlay _workSlot1Lock;
    /// <summary>
    /// Setter returned by InventoryPanel.CreateSharedBagPageTabBar; called with a 1-based page to
    /// move the page tab bar when the page changes from code.
    /// </summary>
    private Action<int> _setSharedBagPage;
    private OfficialButton _btnConfirm;
    private OfficialButton _btnRuleHelp;

    /// <summary>
    /// Whether tab 0 forges in enhanced mode; set from the dropdown label and sent as the
    /// strengthen flag on confirm. It starts on, so the two-option dropdown first selects index 1.
    /// </summary>
    private bool _enhanceOn = true;
    /// <summary>
    /// Mirrors the filter checkbox and is read by RefreshBagGrid.
    /// </summary>
    private bool _filterOn = true;
    /// <summary>
    /// Shared bag page shown in the grid, 1-based, kept within 1..10 by OnSharedBagPageChanged.
    /// </summary>
    private int _currentBag1Based = 1;
    /// <summary>
    /// Backend tab currently applied; only ApplyBackendTab writes it.
    /// </summary>
    private int _currentTab = 0;

    /// <summary>
    /// Requests stored by OpenAtTab while the panel is hidden and consumed once by OnOpened. The
    /// pair is (0-based page, slot) and is stored only when both values are non-negative.
    /// </summary>
    private int? _pendingOpenTab;
    private (int, int)? _pendingSlot1;

    /// <summary>
    /// Items pinned in the left and right work slots, or null when empty. Each keeps its bag
    /// coordinates, uid and item id, so later steps can check that the bag still holds the same
    /// item.
    /// </summary>
    private WorkSlotItem _slot1Item;
    private WorkSlotItem _slot2Item;

    /// <summary>
    /// 0-based page for the grid; _currentBag1Based 3 gives page 2. The clamp keeps the result in
    /// 0..9 whatever the field holds.
    /// </summary>
    private int CurrentBagPage => Math.Clamp(_currentBag1Based - 1, 0, 9);

    // 打造 创建、强化 强化、继承 额外、合成 合成、分解 分解、修理 修理、转换 转换（ui_tab 索引 0~6）
    private static readonly (int BackendTab, string Tab, string Slot1Title, string Slot2Title)[] UiTabDefs =
    {
        (0, "打造", "图纸", "材料"),
        (1, "强化", "装备", "宝石"),
        (2, "继承", "原装备", "新装备"),
        (3, "合成", "宝石", "—"),
        (4, "分解", "目标", "—"),
        (5, "修理", "装备", "珍珠"),
        (6, "转换", "装备", "—"),
    };

    /// <summary>
    /// Item ids tested by the placement rules, hints and cost code below; each is compared with
    /// InventorySlotDto.ItemId.
    /// </summary>
    private const int BOOK_ID = 14001;
    private const int IRON_ID = 14002;
    private const int LINGSHI_BOOK_ID = 14003;
    private const int YUANLING_ID = 14004;
    private const int YUNTIE_ID = 14011;
    private const int ANCIENT_FORGE_ID = 14018;
    private const int PEARL_ID = 14032;
    private const int LINGLU_ID = 14033;
    private const int QUENCH_STONE_ID = 14034;
    private const int ZHONGLINGSHI_ID = 14035;
    private const int NVWA_LINGQI_ID = 14043;
    private const int NVWA_ZHUFU_ID = 14044;
    private const int TALISMAN_ID = 14046;
    private const int ZHANPO_ID = 14048;
    private const int YUPO_YIN_ID = 15580;
    private const int YUPO_YANG_ID = 15581;
    private const int WUSE_LINGCHEN_ID = 20176; // 五色灵尘
    /// <summary>
    /// Template category that IsYuanShenSlot accepts.
    /// </summary>
    private const int CATEGORY_YUANSHEN = 204;
    /// <summary>
    /// Is150MainEquip requires the level to equal this exactly, and the decompose return text uses
    /// it as the upper clamp bound.
    /// </summary>
    private const int HUANHUA_EQUIP_LEVEL = 150;     // 元身幻化：150装备等级
    /// <summary>
    /// CalcYuanShenReforgeRatePct returns 100 for every try up to this count.
    /// </summary>
    private const int REFORGE_SAFE_TRIES = 5;        // 前5次100%成 · 第6次起每次-4%
    /// <summary>
    /// Silver charged when the yupo reroll runs with an empty right slot; it is compared with
    /// wallet silver both for the red or gold hint colour and before the confirm dialog.
    /// </summary>
    private const long YUPO_SILVER_FALLBACK_COST = 5_000_000L;

    /// <summary>
    /// A null model is ignored, and the current one stays in place; otherwise the previous model is
    /// disposed before the new one is stored.
    /// </summary>
    public void BindViewModel(ForgeViewModel vm)
    {
        if (vm == null) return;
        _vm?.Dispose();
        _vm = vm;
    }

    /// <summary>
    /// Window properties must be set before base._Ready so the base panel sees them. A fallback
    /// view model is created when none was bound, then the scene is mounted with ImageBg and every
    /// control is bound; BindOfficialNodes ends by applying tab 0.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        _vm ??= new ForgeViewModel(null);
        _host = OfficialWholeUiHost.Mount(this, OfficialScenePath, "ImageBg", Array.Empty<string>());
        BindOfficialNodes();
    }

    /// <summary>
    /// Disposes the view model and scene host; the host field is nulled so later refresh paths that
    /// test _host stop early.
    /// </summary>
    public override void _ExitTree()
    {
        _vm?.Dispose();
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    /// <summary>
    /// Each opening starts with empty work slots. A tab stored by OpenAtTab while hidden takes
    /// priority over the last tab, and re-applying it repaints every control. The pending values
    /// are cleared before use, so they apply to one opening only.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();
        _slot1Item = null;
        _slot2Item = null;
        var tab = _pendingOpenTab ?? _currentTab;
        var preselect = _pendingSlot1;
        _pendingOpenTab = null;
        _pendingSlot1 = null;
        ApplyBackendTab(tab);
        if (preselect.HasValue)
            TryPreselectSlot1(preselect.Value.Item1, preselect.Value.Item2);
    }

    /// <summary>
    /// Entry point for opening at a backend tab with an optional pinned bag item, given as a
    /// 0-based page and slot, with -1 for none. When the panel is visible the request applies at
    /// once; otherwise it is stored for OnOpened, and the preselection is dropped if either
    /// coordinate is negative. This method does not show the window.
    /// </summary>
    public void OpenAtTab(int backendTab, int preselectPage = -1, int preselectSlot = -1)
    {
        if (IsVisibleInTree())
        {
            ApplyBackendTab(backendTab);
            TryPreselectSlot1(preselectPage, preselectSlot);
            return;
        }

        _pendingOpenTab = backendTab;
        _pendingSlot1 = preselectPage < 0 || preselectSlot < 0 ? null : (preselectPage, preselectSlot);
    }

    /// <summary>
    /// Refresh hook for operations that finish elsewhere; does nothing while the panel is hidden.
    /// </summary>
    public void RefreshFromExternalOp()
    {
        if (!IsVisibleInTree()) return;
        Refresh();
    }

    /// <summary>
    /// First switches the grid to the item's page (page 2 becomes 1-based 3) so the selection
    /// highlight is visible. Items the left slot refuses are skipped without a message, unlike a
    /// click, which warns.
    /// </summary>
    private void TryPreselectSlot1(int page, int slot)
    {
        if (page < 0 || slot < 0) return;
        OnSharedBagPageChanged(page + 1);
        if (CanPlaceSlot1(page, slot))
            HandleSlot1Selection(page, slot);
    }

    /// <summary>
    /// Collapses the dropdown and hides any tooltip so neither stays on screen after the window
    /// closes.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        _subTypeDropdown?.SetExpanded(false);
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Full refresh: work slots are revalidated first because hints, costs and bag highlights all
    /// read _slot1Item and _slot2Item. Dropdown options are rebuilt only when revalidation reports
    /// a change.
    /// </summary>
    protected override void Refresh()
    {
        if (!IsVisibleInTree()) return;
        var changed = RevalidateWorkSlots();
        RefreshSubDropdownAndHint(changed);
        RefreshResourceFields();
        RefreshBagGrid();
    }

    /// <summary>
    /// Builds the panel from the mounted scene. It hides unused scene nodes, restyles the tab strip
    /// and adds the dropdown, slot headers, page tab bar and help button in code. It also wires
    /// every input handler. Each node lookup may return null, so each block checks before styling.
    /// </summary>
    private void BindOfficialNodes()
    {
        // Hides scene nodes this panel does not use; PanelItemTab and its button groups are
        // hidden, and a shared page tab bar is added further down.
        _host.HideNodes(
            "ButtonQuestionMark", "ButtonStone",
            "DropDownListCompTypeZLS", "SJFDropDownListCompSubType",
            "PanelEnemy", "ButtonShenQi", "ButtonTips", "RichLabelRichLabel4",
            "PanelItemBox/ImageBg", "PanelItemBox/PanelBar",
            "PanelItemTab", "PanelItemTab/ImageBg",                 // 内置可点页签（§三十二）
            "PanelItemTab/GroupButtonTab", "PanelItemTab/GroupButtonSubTab");

        // w5 主标题「打造」（618 RichLabelTitle）
        _host.SetRichText("RichLabelTitle", "打造", 0xFFFFFF);

        // 128-marquee 页签（§三十三）
        _topTabs = _host.Field<OfficialTabGroup>("GroupButtonType");
        // Page state names and node groups are emptied, leaving a plain seven-button horizontal
        // strip whose captions come from UiTabDefs in row order; selections reach OnUiTabSelected.
        if (_topTabs != null)
        {
            _topTabs.PageStateNames = Array.Empty<string>();
            _topTabs.PageNodeGroups = Array.Empty<string>();
            _topTabs.Direction = 0;
            _topTabs.InterGap = 4;
            _topTabs.ButtonSize = OfficialSkinPresets.Vec(68f, 26f);
            _topTabs.FontSize = 16;
            _topTabs.Captions = UiTabDefs.Select(d => d.Tab).ToArray();
            OfficialSkinPresets.ApplyBox(_topTabs, 13, 39, 500, 26);
            OfficialSkinPresets.StyleOfficialTabGroup(_topTabs,
                "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
                OfficialSkinPresets.SubHorizTabPatch);
            // Index 0 is selected before the handler is attached, so this initial selection never
            // calls OnUiTabSelected.
            _topTabs.SelectedIndex = 0;
            SyncTabDisabledStates();
            _topTabs.TabSelected += OnUiTabSelected;
        }

        // Dynamic DropdownList (§原理470): w5 打造/强化 下拉 x 61 … w 136.
        if (_host.Root != null)
        {
            // The dropdown is built in code and added under the scene root at x61 y73. Its header,
            // arrow, popup and option rows are skinned from fixed assets. The 50-pixel list area
            // holds two 24-pixel rows, matching the two mode options.
            _subTypeDropdown = OfficialSkinPresets.InstantiateKit<OfficialDropdown>("res://client/scripts/ui/official_kit/OfficialDropdown.tscn", "ForgeModeDropdown");
            OfficialSkinPresets.ApplyBox(_subTypeDropdown, 61, 73, 136, 26);
            _subTypeDropdown.HeaderFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
            _subTypeDropdown.HeaderStretchFlag = 3;
            _subTypeDropdown.HeaderPatchMargins = OfficialSkinPresets.LightSilverSlotBarPatch;
            _subTypeDropdown.HeaderBgRect = new Rect2(OfficialSkinPresets.Vec(0, 1), OfficialSkinPresets.Vec(136, 24));
            _subTypeDropdown.ArrowButtonFrames = OfficialSkinPresets.Frames(ForgeDropdownArrowAsset);
            _subTypeDropdown.ArrowButtonRect = new Rect2(OfficialSkinPresets.Vec(110, 0), OfficialSkinPresets.Vec(26, 26));
            _subTypeDropdown.ArrowButtonStretchFlag = 1;
            _subTypeDropdown.ArrowButtonPatchMargins = new Vector4I(6, 6, 6, 7);
            _subTypeDropdown.SelectedLabelRect = new Rect2(OfficialSkinPresets.Vec(9, 2), OfficialSkinPresets.Vec(98, 22));
            _subTypeDropdown.FontSize = 16;
            _subTypeDropdown.TextColorRgb = 0x121423;
            _subTypeDropdown.PopupTextColorRgb = 0xF5EED8;
            _subTypeDropdown.PopupFrames = OfficialSkinPresets.Frames(ForgeDropdownPopupAsset);
            _subTypeDropdown.PopupStretchFlag = 3;
            _subTypeDropdown.PopupPatchMargins = new Vector4I(6, 6, 6, 6);
            _subTypeDropdown.PopupRect = new Rect2(OfficialSkinPresets.Vec(0, 27), OfficialSkinPresets.Vec(136, 58));
            _subTypeDropdown.ListRect = new Rect2(OfficialSkinPresets.Vec(4, 31), OfficialSkinPresets.Vec(128, 50));
            _subTypeDropdown.OptionRowHeight = 24;
            _subTypeDropdown.OptionRowFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040");
            // OnSubDropdownSelected decides enhanced mode from the label text, not the index.
            _subTypeDropdown.OptionSelected += OnSubDropdownSelected;
            _host.Root.AddChild(_subTypeDropdown);
        }

        // 工作槽 (w5: 50×50 · y108)
        _rawWorkSlot0 = _host.Field<OfficialItemSlot>("PanelItem0");
        _rawWorkSlot1 = _host.Field<OfficialItemSlot>("PanelItem1");
        _workCell0 = AttachWorkSlotCell(_rawWorkSlot0, 1);
        _workCell1 = AttachWorkSlotCell(_rawWorkSlot1, 2);
        if (_rawWorkSlot1 != null)
            _workSlot1Lock = AttachSlotLockOverlay(_rawWorkSlot1);

        // 槽头部标签
        if (_host.Root != null)
        {
            // Header labels above the two work slots, 70 pixels wide at x37 and x105 on the same
            // row.
            _slot0Header = CreateSlotHeaderLabel("Slot0Header", 37, 109, 70, 22);
            _slot1Header = CreateSlotHeaderLabel("Slot1Header", 105, 109, 70, 22);
            _host.Root.AddChild(_slot0Header);
            _host.Root.AddChild(_slot1Header);
        }

        // 提示文本 (w5 · x204 y77 w210 h24)
        var hint = _host.Field<OfficialRichText>("RichLabelHint");
        // Single-line hint at the top right; RefreshSubDropdownAndHint writes its text for each
        // tab and item.
        if (hint != null)
        {
            hint.BoundHeight = 24f;
            hint.SingleLine = true;
            OfficialSkinPresets.ApplyBox(hint, 204, 77, 210, 24);
            hint.FontSize = 16;
            hint.Visible = true;
        }

        // 自动过滤材料 (w5).
        _filterChk = _host.Field<OfficialSelectButton>("SelectButtonAutoAdd");
        // The checkbox starts from _filterOn; toggling it redraws only the bag grid, since
        // filtering affects nothing else.
        if (_filterChk != null)
        {
            OfficialSkinPresets.ApplyBox(_filterChk, 418, 75, 98, 24);
            _filterChk.Visible = true;
            _filterChk.IndicatorFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
            _filterChk.IndicatorSize = OfficialSkinPresets.Vec(20f, 20f);
            _filterChk.LabelGap = 4;
            _filterChk.FontSize = 16;
            _filterChk.TextColorRgb = 0xF5EED8;
            _filterChk.EdgeColorRgb = 0x1A120B;
            _filterChk.EdgeLen = 1;
            _filterChk.CaptionText = "过滤材料";
            _filterChk.IsSelected = _filterOn;
            _filterChk.SelectionChanged += s =>
            {
                _filterOn = s;
                RefreshBagGrid();
            };
        }

        // 背包格子面板 (w5 · x222 y112 w254 h205) — 装备/道具/书 20 格
        var boxBag = _host.Field<Godot.Control>("PanelItemBox");
        // The bag panel is resized to the grid box and given a nine-slice backdrop moved to child
        // index 0, so it draws behind the item cells and ignores the mouse.
        if (boxBag != null)
        {
            OfficialSkinPresets.ApplyBox(boxBag, FORGE_BAG_GRID_X, FORGE_BAG_GRID_Y, FORGE_BAG_GRID_SPAN_W, FORGE_BAG_GRID_SPAN_H);
            var boxBackdrop = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ForgeBagGridBackdrop");
            OfficialSkinPresets.ApplyBox(boxBackdrop, 0f, 2f, FORGE_BAG_GRID_SPAN_W, 203f);
            boxBackdrop.FramePaths = OfficialSkinPresets.Frames(SharedBagGridBackdropAsset);
            boxBackdrop.StretchFlag = 0;
            boxBackdrop.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
            boxBag.AddChild(boxBackdrop);
            boxBag.MoveChild(boxBackdrop, 0);
            boxBackdrop.RefreshVisual();
        }
        // The scene names the first cell PanelItem and the rest PanelItem_1..PanelItem_19. Cells
        // are 50 pixels on a 51-pixel pitch from offset 1; cell 7 is column 2, row 1 at (103, 52).
        // Each cell loses its own background, gets the renderer attached and a lock overlay added.
        for (var i = 0; i < BAG_SLOTS; i++)
        {
            var name = i == 0 ? "PanelItemBox/PanelItem" : $"PanelItemBox/PanelItem_{i}";
            var raw = _host.Field<OfficialItemSlot>(name);
            _rawBagSlots[i] = raw;
            if (raw != null)
            {
                var col = i % 5;
                var row = i / 5;
                OfficialSkinPresets.ApplyBox(raw, 1 + col * 51, 1 + row * 51, 50, 50);
                raw.BkFramePaths = Array.Empty<string>();
                _bagCells[i] = AttachBagSlotCell(raw, i);
                _bagSlotLocks[i] = AttachSlotLockOverlay(raw);
            }
        }

        // 共享背包页签 (w5 · 页签栏 SP1 同宽 254 · y323 → 32-nav TabClose)
        if (_host.Root != null)
        {
            // The page tab bar starts on the current page, calls OnSharedBagPageChanged on clicks,
            // and returns a setter used to sync it from code.
            var (bag, refreshBag) = InventoryPanel.CreateSharedBagPageTabBar(_currentBag1Based, OnSharedBagPageChanged, FORGE_BAG_GRID_SPAN_W);
            OfficialSkinPresets.ApplyBox(bag, FORGE_BAG_GRID_X, 323, FORGE_BAG_GRID_SPAN_W, 22);
            _setSharedBagPage = refreshBag;
            _host.Root.AddChild(bag);
        }

        // 资源/女娲/所需 (w5).
        var richRequire = _host.Field<OfficialRichText>("RichLabelRequire");
        // Single-line requirement text at the bottom, showing costs, success rates or why an
        // operation is blocked.
        if (richRequire != null)
        {
            richRequire.BoundHeight = 24f;
            richRequire.SingleLine = true;
            OfficialSkinPresets.ApplyBox(richRequire, 204, 348, 308, 24);
            richRequire.FontSize = 16;
            richRequire.EdgeColorRgb = 0x1A120B;
            richRequire.EdgeLen = 1;
            richRequire.Visible = true;
        }

        // w5 确定按钮 (x62 y341)
        _btnConfirm = _host.BindButton("ButtonFunc", OnConfirmClicked);
        // Confirm button bound to OnConfirmClicked; ApplyBackendTab switches its caption between
        // decompose and confirm.
        if (_btnConfirm != null)
        {
            OfficialSkinPresets.ApplyBox(_btnConfirm, 62, 341, 88, 26);
            OfficialSkinPresets.StylePresetButton(_btnConfirm,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch, false);
            _btnConfirm.SetDisabledState(false);
        }

        // 规则说明 ? 按键 (x158 y345 w18 h18 · ButtonStone 9-slice s9)
        if (_host.Root != null)
        {
            // Help button: hovering or activating it shows the current tab's rules, and leaving it
            // hides them.
            _btnRuleHelp = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "ForgeRuleHelpBtn");
            OfficialSkinPresets.ApplyBox(_btnRuleHelp, 158, 345, 18, 18);
            _btnRuleHelp.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/7eaff4c21de12dfa3f787f9d8bb5493ad18ddb781f9221c8b3de64a7cb85903b.tp@官服原始_20261027_7e:0x000010AE:1940");
            _btnRuleHelp.StretchFlag = 0;
            _btnRuleHelp.CaptionText = string.Empty;
            _btnRuleHelp.MouseEntered += ShowCurrentTabRuleTooltip;
            _btnRuleHelp.MouseExited += OnRuleHelpMouseExited;
            _btnRuleHelp.Activated += ShowCurrentTabRuleTooltip;
            _host.Root.AddChild(_btnRuleHelp);
        }

        // Applying tab 0 here paints every control once all nodes are bound.
        ApplyBackendTab(0);
    }

    /// <summary>
    /// Builds a centred, non-interactive caption with cream text and a dark one-pixel edge; the
    /// caller adds it to the scene root.
    /// </summary>
    private static OfficialRichText CreateSlotHeaderLabel(string name, float x, float y, float w, float h)
    {
        var rt = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", name);
        OfficialSkinPresets.ApplyBox(rt, x, y, w, h);
        rt.FontSize = 16;
        rt.AlignMode = 1;
        rt.DefaultColorRgb = 0xF5EED8;
        rt.EdgeColorRgb = 0x1A120B;
        rt.EdgeLen = 1;
        rt.Interactive = false;
        return rt;
    }

    /// <summary>
    /// Adds a hidden mask and a hidden lock icon as the last children of the slot, after the
    /// renderer content, so later-added Godot children draw above it; SlotLockOverlay.SetLocked
    /// later sizes and shows them.
    /// </summary>
    private static SlotLockOverlay AttachSlotLockOverlay(Godot.Control rawSlot)
    {
        var mask = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ForgeLockMask");
        mask.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        mask.StretchFlag = 3;
        mask.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        mask.Visible = false;
        rawSlot.AddChild(mask);

        var icon = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ForgeLockIcon");
        icon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8402c5950a04da5166e821047cea6213d16796d5ac7e71f9f629dbeef525b2c0.sp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000003:1271");
        icon.StretchFlag = 0;
        icon.Visible = false;
        rawSlot.AddChild(icon);

        return new SlotLockOverlay { Mask = mask, Icon = icon };
    }

    /// <summary>
    /// Enables every tab button that has a UiTabDefs row; no tab is ever greyed out.
    /// </summary>
    private void SyncTabDisabledStates()
    {
        if (_topTabs == null) return;
        for (var i = 0; i < UiTabDefs.Length && i < _topTabs.Buttons.Count; i++)
        {
            // 所有页签均可用，不置灰。
            _topTabs.Buttons[i].SetDisabledState(false);
        }
    }

    /// <summary>
    /// Takes a 1-based page and clamps it to 1..10, so 0 becomes 1 and 12 becomes 10. It then moves
    /// the page tab bar to match and redraws the grid. Work slots keep their items across page
    /// changes because each stores its own page.
    /// </summary>
    private void OnSharedBagPageChanged(int bag1Based)
    {
        _currentBag1Based = Math.Clamp(bag1Based, 1, 10);
        _setSharedBagPage?.Invoke(_currentBag1Based);
        RefreshBagGrid();
    }

    // 工作槽格子 (黑底空格，与背包同款格子底)
    private OfficialItemSlot AttachWorkSlotCell(OfficialItemSlot rawSlot, int which)
    {
        // Attaches the item renderer to a work slot, where 'which' is 1 for left and 2 for right.
        // Every mouse press is consumed, but only a right-click acts, and it empties that slot.
        // Emptying the left slot re-checks the right item, because right-slot rules depend on the
        // left one. Only then are dropdown options rebuilt.
        if (rawSlot == null) return null;
        ItemCellRenderer.CreateItemSlot(null, null,
            new ItemSlotConfig(50, TransparentBackdrop: false, AllowSelect: false)
            {
                OnGuiInput = ev =>
                {
                    if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
                    rawSlot.AcceptEvent();
                    if (mb.ButtonIndex != MouseButton.Right) return;
                    var current = which == 1 ? _slot1Item : _slot2Item;
                    if (current == null) return;
                    if (which == 1)
                    {
                        _slot1Item = null;
                        if (_slot2Item != null && !CanPlaceSlot2(_slot2Item.Page, _slot2Item.Slot))
                            _slot2Item = null;
                    }
                    else
                    {
                        _slot2Item = null;
                    }

                    TooltipManager.Instance?.HideTooltip();
                    RefreshWorkSlots();
                    RefreshSubDropdownAndHint(rebuildOptions: which == 1);
                    RefreshResourceFields();
                    RefreshBagGrid();
                },
            }, rawSlot);
        return rawSlot;
    }

    /// <summary>
    /// Bag cell clicks: left places the item in the left work slot, right in the right one. Presses
    /// on empty cells are consumed and ignored, and the recorded page is the 0-based
    /// CurrentBagPage.
    /// </summary>
    private OfficialItemSlot AttachBagSlotCell(OfficialItemSlot rawSlot, int slotIndex)
    {
        ItemCellRenderer.CreateItemSlot(null, null,
            new ItemSlotConfig(50, TransparentBackdrop: false, AllowSelect: false)
            {
                OnGuiInput = ev =>
                {
                    if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
                    rawSlot.AcceptEvent();
                    var item = InventoryPanel.GetSharedBagSlot(_currentBag1Based, slotIndex);
                    if (item == null) return;
                    var page = CurrentBagPage;

                    if (mb.ButtonIndex == MouseButton.Left)
                    {
                        HandleSlot1Selection(page, slotIndex);
                        return;
                    }

                    if (mb.ButtonIndex == MouseButton.Right)
                    {
                        HandleSlot2Selection(page, slotIndex);
                        return;
                    }
                },
            }, rawSlot);
        return rawSlot;
    }

    /// <summary>
    /// Maps a tab-strip index to a backend tab through UiTabDefs, whose rows list backend tabs 0..6
    /// in order. Out-of-range indexes are ignored, and re-selecting the current tab keeps the work
    /// slots.
    /// </summary>
    private void OnUiTabSelected(int uiIdx)
    {
        if (uiIdx < 0 || uiIdx >= UiTabDefs.Length) return;
        var backendTab = UiTabDefs[uiIdx].BackendTab;
        if (backendTab == _currentTab) return;
        ApplyBackendTab(backendTab);
    }

    /// <summary>
    /// Moves the strip highlight to the row whose backend tab is current; a backend tab without a
    /// row leaves the highlight as it was.
    /// </summary>
    private void SyncUiTabIndexFromBackend()
    {
        if (_topTabs == null) return;
        for (var i = 0; i < UiTabDefs.Length; i++)
            if (UiTabDefs[i].BackendTab == _currentTab) { _topTabs.SelectedIndex = i; break; }
        SyncTabDisabledStates();
    }

    /// <summary>
    /// Switching tab discards both work slots and any conversion options, because placement rules
    /// differ per tab. A tab without a row gets a default tuple with null titles from
    /// FirstOrDefault, and the ?? fallbacks supply the tab 0 captions. After relabelling and
    /// locking, everything is repainted and ForgeTabChanged is raised with the backend tab.
    /// </summary>
    private void ApplyBackendTab(int backendTab)
    {
        _currentTab = backendTab;
        _slot1Item = null;
        _slot2Item = null;
        _convOpts.Clear();
        _convLabels.Clear();
        SyncUiTabIndexFromBackend();

        var def = UiTabDefs.FirstOrDefault(d => d.BackendTab == backendTab);

        // The forge label beside the dropdown exists only on tab 0.
        var isUpgrade = backendTab == 0;
        var richFunc = _host.Field<Godot.Control>("RichLabelFunc");
        if (richFunc != null)
            richFunc.Visible = isUpgrade;
        if (isUpgrade)
            _host.SetRichText("RichLabelFunc", "打造:", 0xF5EED8);

        if (_slot0Header != null) _slot0Header.ContentText = def.Slot1Title ?? "图纸";
        if (_slot1Header != null) _slot1Header.ContentText = def.Slot2Title ?? "材料";

        // Tab 4 shows talisman counts in the money fields, so their captions and the confirm
        // caption switch with it.
        var isRecycle = backendTab == 4;
        _host.SetRichText("RichLabelCash", isRecycle ? "有分解符" : "现有资金", 0xFFFFFF);
        _host.SetRichText("RichLabelNeedCash", isRecycle ? "需分解符" : "所需资金", 0xFFFFFF);

        if (_btnConfirm != null)
        {
            _btnConfirm.CaptionText = isRecycle ? "分 解" : "确 定";
            _btnConfirm.SetDisabledState(false);
        }

        // 第二工作槽：合成/分解/转换 锁定（带锁提示）；其余可用
        var lockSlot2 = backendTab is 3 or 4 or 6;
        if (_rawWorkSlot1 != null) _rawWorkSlot1.Visible = true;
        _workSlot1Lock?.SetLocked(lockSlot2, _rawWorkSlot1?.Size.X ?? 50f);

        RefreshWorkSlots();
        RefreshSubDropdownAndHint();
        RefreshResourceFields();
        RefreshBagGrid();
        TooltipManager.Instance?.HideTooltip();

        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.ForgeTabChanged, backendTab);
    }

    private void OnRuleHelpMouseExited()
    {
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Shows the rules tooltip anchored to the help button's global rectangle; skipped when the
    /// button is missing or already freed.
    /// </summary>
    private void ShowCurrentTabRuleTooltip()
    {
        if (_btnRuleHelp == null || !GodotObject.IsInstanceValid(_btnRuleHelp))
            return;

        var (title, body) = GetRuleTooltipForTab(_currentTab);
        TooltipManager.Instance?.Show(
            ItemTooltipFactory.Info(title, body),
            new Rect2(_btnRuleHelp.GlobalPosition, _btnRuleHelp.Size));
    }

    /// <summary>
    /// Lets other code open or close the rules tooltip without hovering the button.
    /// </summary>
    internal void TriggerRuleTooltipPreview(bool show)
    {
        if (show)
            ShowCurrentTabRuleTooltip();
        else
            TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Returns the rules tooltip title and body for a backend tab; bodies keep their inline '#'
    /// markers and '\n' breaks and go to ItemTooltipFactory.Info unchanged. Tabs outside 0..6 get a
    /// generic text.
    /// </summary>
    internal (string Title, string Body) GetRuleTooltipForTab(int backendTab) => backendTab switch
    {
        0 => (
            "打造规则说明",
            "#Y1. 普通 / 强化打造#W\n制造指南书+百炼精铁；强化打造按部位与等级消耗强化石，提升属性上限与特技特效几率。\n#Y2. 灵饰 / 召唤兽装备#W\n灵饰指南书+元灵晶石、上古锻造图册+天眼珠，均无需强化石。\n#Y3. 150装幻化元身#W\n已鉴定150主装+陨铁，0银两0体力；75%成160元身，25%碎裂返0.5×拆解熟练度。\n#Y4. 元身重铸（重洗）#W\n元身+陨铁(0银两)；1~5次100%成，第6次起每次-4%（最低30%，失败炸胚），良胚权重×1.4。\n#Y5. 160元身打造#W\n160元身+战魄打造；专属蓝字2.5%~5%，良胚增幅×1.8。"),
        1 => (
            "强化规则说明",
            "#Y1. 宝石镶嵌#W\n装备+宝石镶嵌，按宝石等级消耗银两与体力。\n#Y2. 灵饰特性#W\n· 灵箓：免费随机点化特性（覆盖需确认）\n· 钟灵石：免费镶嵌指定特性至灵饰\n· 淬灵石：吸取灵饰特性为钟灵石（耗银两/体力）\n#Y3. 上古玉魄洗奇袭#W\n已鉴定阴/阳玉魄锁定白字仅重洗奇袭蓝字（20%出1~4档）：\n· 右放女娲灵契/祝符：免银两\n#G· 右侧留空直接点确定：耗500万银两直洗#W"),
        2 => (
            "属性继承说明",
            "#Y继承规则#W\n左槽放入原装备，右槽放入目标新装备。\n将原装备已养成属性按规则转移继承至目标新装备（具体受部位与等级限制）。"),
        3 => (
            "合成规则说明",
            "#Y1. 宝石合成#W\n2颗同类型同等级宝石合成高1级宝石（耗银两与体力）。\n#Y2. 钟灵石合成#W\n3~5颗同特性同等级钟灵石合成高1级，最高8级，0银两。\n#Y3. 五色灵尘合成#W\n· 1→2级：需3颗1级灵尘\n· 2~14级：需2颗同级+1颗低1级灵尘\n最高15级，0银两且100%成功。"),
        4 => (
            "分解规则说明",
            "#Y1. 废装回炉#W\n消耗 max(1, 等级/30) 张分解符；返拆解熟练度与少量银两，120级起返陨铁碎屑，120以下返精铁。\n#Y2. 废玉分解#W\n分解上古玉魄·阴/阳耗6张分解符，必返3颗1级五色灵尘（需3格空位）。"),
        5 => (
            "修理规则说明",
            "#Y1. 普通修理#W\n60%成功率（「易修理」+20%），失败3次锁定不可再修（仍可穿戴）。\n#Y2. 珍珠修理#W\n右槽放入等级≥装备等级的珍珠，100%恢复耐久且不计失败次数。"),
        6 => (
            "造型转换说明",
            "#Y转换规则#W\n已鉴定武器/头盔/衣服转造型或武器↔巨斧(乾/坤)互转/还原：\n· 转巨斧与巨斧还原免费\n· 其余转武器或头衣异性转换耗1个转换石\n灵饰与上古玉魄不可转换。"),
        _ => ("打造面板说明", "选择顶部页签查看对应玩法与消耗规则。"),
    };

    /// <summary>
    /// Acts only on tab 0. Enhanced mode is on when the label contains 强化, so 强化打造 turns it on and
    /// 普通打造 turns it off. Options are not rebuilt, which keeps the chosen entry, and costs are
    /// recomputed.
    /// </summary>
    private void OnSubDropdownSelected(int idx, string label)
    {
        if (_currentTab != 0) return;
        _enhanceOn = !string.IsNullOrEmpty(label) && label.Contains("强化");
        RefreshSubDropdownAndHint(rebuildOptions: false);
        RefreshResourceFields();
    }

    /// <summary>
    /// Recomputes dropdown, slot captions, hint and requirement text for the current tab and slot
    /// contents; each tab branch writes its texts and returns. On tab 0 the order matters: a 150
    /// main equipment is tested first, then an IsYuanShenSlot item, then the book path. With
    /// rebuildOptions false, existing options stay unless the list is empty.
    /// </summary>
    private void RefreshSubDropdownAndHint(bool rebuildOptions = true)
    {
        if (_host == null) return;
        // ylsz, isYs and isLs can only be true on tab 0; fillerDdl hides both the dropdown and the
        // forge label when either special left item is present.
        var ylsz = _currentTab == 0 && IsSlot1_150MainEquip();
        var isYs = _currentTab == 0 && _slot1Item != null && IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot);
        var fillerDdl = ylsz || isYs;
        var isLs = _currentTab == 0 && _slot1Item != null &&
                   (IdAt(_slot1Item.Page, _slot1Item.Slot) == LINGSHI_BOOK_ID || IdAt(_slot1Item.Page, _slot1Item.Slot) == ANCIENT_FORGE_ID);

        var richFunc = _host.Field<Godot.Control>("RichLabelFunc");
        if (richFunc != null)
            richFunc.Visible = _currentTab == 0 && !fillerDdl;

        if (_subTypeDropdown != null)
        {
            if (_currentTab != 0 || fillerDdl)
            {
                _subTypeDropdown.SetExpanded(false);
                _subTypeDropdown.Visible = false;
            }
            else
            {
                _subTypeDropdown.Visible = true;
                // Options are rebuilt on request or when the list is empty. isLs, meaning
                // LINGSHI_BOOK_ID or ANCIENT_FORGE_ID on the left, offers only normal forging;
                // otherwise both modes are offered and the selection follows _enhanceOn.
                if (rebuildOptions || _subTypeDropdown.OptionLabels == null || _subTypeDropdown.OptionLabels.Length == 0)
                {
                    if (isLs)
                    {
                        _subTypeDropdown.OptionLabels = new[] { "普通打造" };
                        _subTypeDropdown.SelectedIndex = 0;
                    }
                    else
                    {
                        _subTypeDropdown.OptionLabels = new[] { "普通打造", "强化打造" };
                        _subTypeDropdown.SelectedIndex = _enhanceOn ? 1 : 0;
                    }
                }
            }
        }

        if (_currentTab == 0)
        {
            if (ylsz)
            {
                if (_slot0Header != null) _slot0Header.ContentText = "150装";
                if (_slot1Header != null) _slot1Header.ContentText = "陨铁";
                _host.SetRichText("RichLabelHint", "放150主装与陨铁", 0xFFD966);

                // Bag lookups take 1-based pages, hence Page + 1. Unidentified or locked main
                // equipment stops at a red message; otherwise the gold success-rate line is shown.
                var main150 = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
                if (main150 == null || !IsSlotIdentified(main150))
                {
                    _host.SetRichText("RichLabelRequire", "150未鉴定不可幻化", 0xF81D1D); // 红系
                    return;
                }

                if (main150.Locked)
                {
                    _host.SetRichText("RichLabelRequire", "已锁定不可操作", 0xF81D1D);
                    return;
                }

                _host.SetRichText("RichLabelRequire", "150幻化元身 · 75%成", 0xFFD966); // 金系
                return;
            }

            if (isYs)
            {
                var main = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
                // mat is 0 when the right slot is empty, which leads to the 160-forge branch below
                // rather than the reforge branch.
                var mat = _slot2Item != null ? IdAt(_slot2Item.Page, _slot2Item.Slot) : 0;

                if (mat == YUNTIE_ID)
                {
                    if (_slot0Header != null) _slot0Header.ContentText = "元身";
                    if (_slot1Header != null) _slot1Header.ContentText = "陨铁";
                    _host.SetRichText("RichLabelHint", "放元身与战魄/陨铁", 0xFFD966);
                    if (main != null && main.Locked)
                    {
                        _host.SetRichText("RichLabelRequire", "已锁定不可操作", 0xF81D1D);
                        return;
                    }

                    // The next try is the stored reforge count plus one; after 7 reforges the line
                    // reads try 8 at 88% and is red because the rate is under 100.
                    var tryNum = ReadYuanShenReforgeCount(main) + 1;
                    var rate = CalcYuanShenReforgeRatePct(tryNum);
                    _host.SetRichText(
                        "RichLabelRequire",
                        $"第{tryNum}次重洗 · 成功率{rate}%",
                        rate < 100 ? 0xF81D1D : 0xFFD966);
                    return;
                }

                if (_slot0Header != null) _slot0Header.ContentText = "元身";
                if (_slot1Header != null) _slot1Header.ContentText = mat == ZHANPO_ID ? "战魄" : "材料";
                _host.SetRichText("RichLabelHint", "放元身与战魄/陨铁", 0xFFD966);
                _host.SetRichText("RichLabelRequire", "160打造 · 专属蓝字加成", 0xFFD966);
                return;
            }

            if (_slot0Header != null) _slot0Header.ContentText = "图纸";
            if (_slot1Header != null) _slot1Header.ContentText = "材料";
            // Book path: LINGSHI/ANCIENT books and normal mode need no enhancement stones.
            // Enhanced mode reads type and level from the book's instance data, and ForgeStoneRule
            // maps them to a stone name and quantity.
            _host.SetRichText("RichLabelHint", isLs ? "放图册与晶石/天眼珠" : "放书/元身与精铁/战魄", 0xFFD966);
            if (isLs)
            {
                _host.SetRichText("RichLabelRequire", "灵饰宠装免强化石", 0xF5EED8);
            }
            else if (!_enhanceOn)
            {
                _host.SetRichText("RichLabelRequire", "普通打造（免强化石）", 0xF5EED8);
            }
            else
            {
                var typeLevel = ReadBookTypeLevel();
                // Without a type or a positive level the stone need cannot be computed, so the
                // line only asks for a book.
                if (string.IsNullOrEmpty(typeLevel.Type) || typeLevel.Level <= 0)
                {
                    _host.SetRichText("RichLabelRequire", "强化打造 · 放书显消耗", 0xF5EED8);
                }
                else
                {
                    var part = ForgeStoneRule.PartOfType(typeLevel.Type);
                    var stone = ForgeStoneRule.StoneOfPart(part);
                    var qty = ForgeStoneRule.QtyOfLevel(typeLevel.Level);
                    _host.SetRichText("RichLabelRequire", $"强化耗 {qty} 个 {stone}", 0xFFD966);
                }
            }

            return;
        }

        // Convert tab: with a left item, PopulateConvStyles has already written the requirement
        // line, so only the empty case clears options and resets the text here.
        if (_currentTab == 6) // 转换
        {
            _host.SetRichText("RichLabelHint", "放武器/头盔/衣服", 0xFFD966);
            if (_slot1Item == null)
            {
                _convOpts.Clear();
                _convLabels.Clear();
                _host.SetRichText("RichLabelRequire", "放已鉴定装选目标造型", 0xF5EED8);
            }

            return;
        }

        if (_currentTab == 1)
        {
            // Yupo path (YUPO_YIN_ID or YUPO_YANG_ID on the left): identified, unlocked items show
            // their first qixi affix, or a placeholder when none is read. A Nvwa catalyst on the
            // right means one item is consumed. Otherwise the 5,000,000-silver fallback is shown,
            // in red when wallet silver is lower.
            if (IsSlot1Yupo())
            {
                if (_slot0Header != null) _slot0Header.ContentText = "玉魄";
                if (_slot1Header != null) _slot1Header.ContentText = "契/符";
                _host.SetRichText("RichLabelHint", "放玉魄与女娲契/符", 0xFFD966);

                var yupoSize = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
                var canCatalyst = _slot2Item != null ? InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot) : null;
                if (yupoSize == null || !IsSlotIdentified(yupoSize))
                {
                    _host.SetRichText("RichLabelRequire", "未鉴定不可洗奇袭", 0xF81D1D);
                    return;
                }

                if (yupoSize.Locked)
                {
                    _host.SetRichText("RichLabelRequire", "已锁定不可洗奇袭", 0xF81D1D);
                    return;
                }

                var qixiLabel = ItemInstanceTooltip.TryReadFirstQixiAffix(yupoSize.InstanceData, out var qKey, out var qVal, out _)
                    ? qKey + ItemInstanceTooltip.FormatAffixValue(qKey, qVal)
                    : "无奇袭";

                if (canCatalyst != null && IsNvwaCatalyst(canCatalyst.ItemId))
                {
                    _host.SetRichText("RichLabelRequire", qixiLabel + " · 耗1材料", 0xFFD966);
                    return;
                }

                var fallbackOk = (ClientStore.Instance?.Wallet?.Silver ?? 0L) >= YUPO_SILVER_FALLBACK_COST;
                _host.SetRichText(
                    "RichLabelRequire",
                    qixiLabel + " · 500万直洗",
                    fallbackOk ? 0xFFD966 : 0xF81D1D);
                return;
            }

            // IsSlot1LingShi path (template category 2, subcategory 10..13): the line follows the
            // right item id. LINGLU is free, ZHONGLINGSHI shows its own trait and level, and
            // QUENCH_STONE shows the left item's extra trait it would take; unreadable data turns
            // the line red.
            if (IsSlot1LingShi())
            {
                if (_slot0Header != null) _slot0Header.ContentText = "装备";
                if (_slot1Header != null) _slot1Header.ContentText = "符/石";
                _host.SetRichText("RichLabelHint", "放灵饰与灵箓/钟灵/淬灵", 0xFFD966);

                var eqLingSlot = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
                var matLingSlot = _slot2Item != null ? InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot) : null;
                var mid = matLingSlot?.ItemId ?? 0;
                if (mid == LINGLU_ID)
                {
                    _host.SetRichText("RichLabelRequire", "灵箓点化(免费 · 覆盖确认)", 0xFFD966);
                    return;
                }

                if (mid == ZHONGLINGSHI_ID)
                {
                    if (ItemInstanceTooltip.TryReadZlsTrait(matLingSlot?.InstanceData, out var zt, out var zd))
                        _host.SetRichText("RichLabelRequire", $"镶嵌{zt}{zd}级(免费)", 0xFFD966);
                    else
                        _host.SetRichText("RichLabelRequire", "钟灵石数据异常", 0xF81D1D);
                    return;
                }

                if (mid == QUENCH_STONE_ID)
                {
                    if (ItemInstanceTooltip.TryReadEquipExtraTrait(eqLingSlot?.InstanceData, out var qt, out var qd))
                        _host.SetRichText("RichLabelRequire", $"吸取{qt}{qd}级", 0xFFD966);
                    else
                        _host.SetRichText("RichLabelRequire", "灵饰暂无特性可吸", 0xF81D1D);
                    return;
                }

                _host.SetRichText("RichLabelRequire", "放灵箓/钟灵石/淬灵石", 0xF5EED8);
                return;
            }

            // Plain equipment or an empty left slot: fixed captions and a generic line listing
            // this tab's options.
            if (_slot0Header != null) _slot0Header.ContentText = "装备";
            if (_slot1Header != null) _slot1Header.ContentText = "宝石";
            _host.SetRichText("RichLabelHint", "放装备与宝石/符石", 0xFFD966);
            _host.SetRichText("RichLabelRequire", "镶宝石 · 点特性 · 洗奇袭", 0xF5EED8);
            return;
        }

        if (_currentTab == 2)
        {
            _host.SetRichText("RichLabelHint", "放原装备与新装备", 0xFFD966);
            _host.SetRichText("RichLabelRequire", "继承原装备属性至新装备", 0xF5EED8);
            return;
        }

        // Synthesis reads only the left item. ZHONGLINGSHI stones stop at level 8. The needed
        // count comes from ZlsSynthRequiredCount and the owned count from unlocked stones of the
        // same trait and level across the whole bag, the placed stone included.
        if (_currentTab == 3)
        {
            var sl = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
            if (sl != null && sl.ItemId == ZHONGLINGSHI_ID)
            {
                if (_slot0Header != null) _slot0Header.ContentText = "钟灵石";
                _host.SetRichText("RichLabelHint", "放钟灵石同级合成", 0xFFD966);

                if (!ItemInstanceTooltip.TryReadZlsTrait(sl.InstanceData, out var ztT, out var zLv))
                {
                    _host.SetRichText("RichLabelRequire", "钟灵石数据异常", 0xF81D1D);
                    return;
                }

                if (zLv >= 8)
                {
                    _host.SetRichText("RichLabelRequire", $"{ztT}{zLv}级已满级", 0xFFD966);
                    return;
                }

                var need = ItemInstanceTooltip.ZlsSynthRequiredCount(zLv);
                var have = CountMatchingZlsInBag(ztT, zLv);
                _host.SetRichText("RichLabelRequire", $"{ztT}{zLv}→{zLv + 1} 需{need}/{have}", have >= need ? 0xFFD966 : 0xF81D1D);
                return;
            }

            // WUSE_LINGCHEN stops at level 15. Level 1 needs three level-1 units in the bag;
            // higher levels need two of the same level plus one of the level below, so level 5
            // needs two level-5 and one level-4. Counts skip locked stacks and include the placed
            // item.
            if (sl != null && sl.ItemId == WUSE_LINGCHEN_ID)
            {
                if (_slot0Header != null) _slot0Header.ContentText = "灵尘";
                _host.SetRichText("RichLabelHint", "放五色灵尘合成", 0xFFD966);
                var lv = InstLevelSimple(sl);
                if (lv <= 0)
                {
                    _host.SetRichText("RichLabelRequire", "灵尘等级异常", 0xF81D1D);
                    return;
                }

                if (lv >= 15)
                {
                    _host.SetRichText("RichLabelRequire", "15级已满级", 0xFFD966);
                    return;
                }

                if (lv == 1)
                {
                    var have = CountWuSeLingChenInBag(1);
                    _host.SetRichText("RichLabelRequire", $"1→2级 需{have}/3颗", have >= 3 ? 0xFFD966 : 0xF81D1D);
                    return;
                }

                var same = CountWuSeLingChenInBag(lv);
                var low = CountWuSeLingChenInBag(lv - 1);
                var ok = same >= 2 && low >= 1;
                _host.SetRichText("RichLabelRequire", $"{lv}→{lv + 1} 需2同+1低", ok ? 0xFFD966 : 0xF81D1D);
                return;
            }

            if (_slot0Header != null) _slot0Header.ContentText = "宝石";
            _host.SetRichText("RichLabelHint", "放宝石/钟灵石/灵尘", 0xFFD966);
            _host.SetRichText("RichLabelRequire", "2宝石 / 3~5钟灵石 / 灵尘", 0xF5EED8);
            return;
        }

        // Decompose: locked items are refused. A yupo item needs 6 talismans; other items need
        // max(1, level/30), with the level taken from instance LevelRequire or else the template.
        // A level-95 item needs 3, and a level-20 item needs 1. The line is red when the unlocked
        // talismans in the bag fall short.
        if (_currentTab == 4)
        {
            _host.SetRichText("RichLabelHint", "放装备或上古玉魄", 0xFFD966);
            var target = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
            if (target == null)
            {
                _host.SetRichText("RichLabelRequire", "废装回炉 / 废玉返灵尘", 0xF5EED8);
                return;
            }

            if (target.Locked)
            {
                _host.SetRichText("RichLabelRequire", "已锁定不可分解", 0xF81D1D);
                return;
            }

            var fenJie = CountUnlockedItemInBag(TALISMAN_ID);
            if (IsYupoItem(target.ItemId))
            {
                _host.SetRichText("RichLabelRequire", "废玉分解 · 耗6分解符", fenJie >= 6 ? 0xFFD966 : 0xF81D1D);
                return;
            }

            var jieLv = InstLevel(target) > 0 ? InstLevel(target) : TplLevel(FindTplById(target.ItemId));
            var jieCost = Math.Max(1, jieLv / 30);
            _host.SetRichText(
                "RichLabelRequire",
                $"{jieLv}级回炉 · 耗{jieCost}分解符",
                fenJie >= jieCost ? 0xFFD966 : 0xF81D1D);
            return;
        }

        // Repair: ReadRepairPreview supplies the required level, missing durability, rate, failure
        // count and lock flag. No required level means nothing usable is placed, three failures
        // lock the item, and zero missing durability means no repair is needed.
        if (_currentTab == 5)
        {
            _host.SetRichText("RichLabelHint", "放装备(可选珍珠)", 0xFFD966);
            var (needLv, baseCost, pct, failTimes, locked) = ReadRepairPreview();
            var detail = needLv <= 0
                ? "放装备查看耐久成功率"
                : locked
                    ? $"失败{failTimes}/3次已锁"
                    : baseCost <= 0
                        ? "耐久完好不用修理"
                        : $"缺{baseCost}耐久 · 成功率{pct}%";
            _host.SetRichText("RichLabelRequire", detail, locked ? 0xF81D1D : 0xFFD966);
            return;
        }
    }

    /// <summary>Official-ui 「转换」: populate backend convertable style list。</summary>
    private void PopulateConvStyles(int page, int slot)
    {
        // Rebuilds the parallel lists _convLabels and _convOpts for the left item at a 0-based
        // page and slot, and exactly one branch runs. Dual items offer a restore, weapons
        // (subcategory 3) offer every weapon type plus both dual kinds, and helmets and clothes
        // (1, 4) offer opposite-gender templates of the same level. Each branch writes the
        // requirement line.
        _convOpts.Clear();
        _convLabels.Clear();
        var src = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (src == null) return;

        var nm = ItemInstanceTooltip.NameOf(src);
        // Dual items are recognised by the (乾) or (坤) marker in their name. They can only return
        // to the style id stored in 原始造型 and get no option when that value is 0.
        var dual = nm.Contains("(乾)") || nm.Contains("(坤)");
        var tplS = FindTplById(src.ItemId);
        int subCat = tplS.HasValue ? (int)tplS.Value.SubCategory : 0;
        var lvS = InstLevel(src) > 0 ? InstLevel(src) : TplLevel(tplS);
        var gender = TplGender(tplS);

        if (dual)
        {
            var origStyle = InstOrigStyle(src);
            if (origStyle > 0)
            {
                // The label falls back to '#' plus the id when the template has no name.
                _convLabels.Add((NameOfId(origStyle) ?? ("#" + origStyle)) + "(还原)");
                _convOpts.Add((ConvKind.Direct, origStyle, 0));
                _host.SetRichText("RichLabelRequire", "巨斧还原原造型(免费)", 0xFFD966);
            }
            else
            {
                _host.SetRichText("RichLabelRequire", "无原始造型不可还原", 0xF5EED8);
            }
            return;
        }

        if (subCat == 3) // 武器 -> 全武器造型 + 巨斧乾/坤
        {
            foreach (var (id, nm2) in WeaponStyleMap.WeaponTypes())
            {
                _convLabels.Add(nm2);
                _convOpts.Add((ConvKind.WeaponSub, id, 0));
            }
            _convLabels.Add("巨斧(乾)");
            _convOpts.Add((ConvKind.DualQian, 0, 0));
            _convLabels.Add("巨斧(坤)");
            _convOpts.Add((ConvKind.DualKun, 0, 0));
            _host.SetRichText("RichLabelRequire", "转武器耗1石 · 巨斧免费", 0xFFD966);
            return;
        }

        // Helmet and clothes branch: scans every template with category 2 and the same
        // subcategory, skipping SubSubCategory 26, the set ResolveDual picks from. A template
        // qualifies when its target gender is the opposite one and its LevelLimit equals the
        // source level. Labels are the GameData item keys.
        if (subCat == 1 || subCat == 4) // 头盔(1)/衣服(4) 异性同等级
        {
            // A template without a gender falls through to the cannot-convert line below.
            if (!string.IsNullOrEmpty(gender))
            {
                var wanted = gender == "男" ? "女" : "男";
                var gameData = GameData.Instance;
                if (gameData != null)
                {
                    foreach (var pair in gameData.Items)
                    {
                        var t = pair.Value;
                        if (t.Category != 2u || t.SubCategory != (uint)subCat || t.SubSubCategory == 26u) continue;
                        if (TplGender2(t) != wanted) continue;
                        if (TplLevel2(t) != lvS) continue;
                        _convLabels.Add(pair.Key);
                        _convOpts.Add((ConvKind.Direct, t.Id, 0));
                    }
                }

                _host.SetRichText("RichLabelRequire", _convOpts.Count > 0 ? "转造型需1个转换石" : "无异性同级造型可转", 0xF5EED8);
                return;
            }
        }

        _host.SetRichText("RichLabelRequire", "此装备不可转换", 0xF5EED8);
    }

    /// <summary>
    /// Paints both work cells; on locked tabs the right cell is drawn empty and without a '+',
    /// whatever _slot2Item holds.
    /// </summary>
    private void RefreshWorkSlots()
    {
        var lockSlot2 = _currentTab is 3 or 4 or 6;
        PaintWorkCell(_workCell0, _slot1Item, showPlusWhenEmpty: true);
        PaintWorkCell(_workCell1, lockSlot2 ? null : _slot2Item, showPlusWhenEmpty: !lockSlot2);
        _workSlot1Lock?.SetLocked(lockSlot2, _rawWorkSlot1?.Size.X ?? 50f);
    }

    /// <summary>
    /// Paints one work cell from a WorkSlotItem, or as empty when it is null. Filled cells build
    /// their tooltip lazily from the item name and bag position. Empty cells that accept items get
    /// a large '+' label sized to the cell. It goes in a CellExtras child when the renderer made
    /// one, else in the slot itself.
    /// </summary>
    private void PaintWorkCell(OfficialItemSlot slot, WorkSlotItem item, bool showPlusWhenEmpty)
    {
        if (slot == null) return;
        var cell = item == null
            ? new ItemCellInfo(false, "", "", Page: -1, Slot: -1, TooltipSource: ItemInstanceTooltip.Source.None)
            : new ItemCellInfo(
                Filled: true,
                Name: item.Name,
                FallbackDesc: FallbackDescOf(item.Name),
                StackText: item.StackText,
                TypeText: item.TypeText,
                LevelText: item.LevelText,
                QualityText: item.QualityText,
                Page: item.Page,
                Slot: item.Slot,
                Hidden: false,
                TooltipSource: ItemInstanceTooltip.Source.Bag,
                FooterDesc: string.Empty,
                IconOverride: null)
            {
                CustomTooltipFactory = () =>
                    ItemTooltipFactory.ItemContent(
                        item.Name,
                        ResolveItemDesc(item),
                        footer: null,
                        quality: null,
                        iconKey: item.Name),
            };

        ItemCellRenderer.PaintOfficialSlot(slot, cell, item != null);
        // 空格显示「+」.
        if (item == null && showPlusWhenEmpty)
        {
            var extraParent = slot.GetNodeOrNull<Godot.Control>("CellExtras") ?? slot;
            var sz = slot.Size.X > 0 ? slot.Size.X : 50f;
            var plus = OfficialModalHelper.CreateRichLabel(extraParent, "EmptyPlus", 0f, 0f, sz, sz,
                "+", 28, 1, true, 0xF5EED8, 1);
            plus.BoundHeight = sz;
            plus.VerticalBoundAlign = 1;
            plus.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        }
    }

    /// <summary>
    /// Redraws the current page's 20 cells from shared bag data. With filtering on, a filled cell
    /// is disabled when neither slot would accept it under the current tab and left item. Cells
    /// holding the pinned left or right item get selection 1 or 2, and bag lock overlays are always
    /// hidden.
    /// </summary>
    private void RefreshBagGrid()
    {
        var page = CurrentBagPage;
        for (var i = 0; i < BAG_SLOTS; i++)
        {
            var cell = _bagCells[i];
            var raw = _rawBagSlots[i];
            var lockOverlay = _bagSlotLocks[i];
            if (cell == null) continue;

            var baseCell = InventoryPanel.BuildSharedBagCellInfo(_currentBag1Based, i);
            var filled = baseCell.Filled;
            var isRequiredFiltered = filled
                                     && _filterOn
                                     && !CanPlaceSlot1(page, i)
                                     && !CanPlaceSlot2(page, i);

            var selection = 0;
            if (filled
                && _slot1Item != null && _slot1Item.Page == page && _slot1Item.Slot == i)
                selection = 1;
            else if (filled
                     && _slot2Item != null && _slot2Item.Page == page && _slot2Item.Slot == i)
                selection = 2;

            var cellInfo = baseCell with
            {
                Disabled = isRequiredFiltered,
                Selection = selection,
            };

            ItemCellRenderer.PaintOfficialSlot(cell, cellInfo, true);
            lockOverlay?.SetLocked(false, raw?.Size.X ?? 50f);
        }
    }

    /// <summary>
    /// Fills the four money and stamina inputs. Stamina shown is the leader's life stamina when
    /// that character has a positive maximum, else wallet stamina. Tab 4 shows talisman counts
    /// instead and returns. Other tabs compute needed silver and stamina per case, and tabs 2 and 6
    /// always leave both at 0.
    /// </summary>
    private void RefreshResourceFields()
    {
        if (_host == null) return;
        var store = ClientStore.Instance;
        var wallet = store?.Wallet;
        var anchorChar = ResolveLeaderCharacter(store);
        long cashHave = wallet?.Silver ?? 0;
        int fpHave = (anchorChar != null && anchorChar.MaxLifeStamina > 0)
            ? anchorChar.LifeStamina
            : (wallet?.Stamina ?? 0);

        if (_currentTab == 4) // 分解
        {
            var fen = CountUnlockedItemInBag(TALISMAN_ID);
            var need = ComputeDecomposeNeedTalisman();
            // The owned count turns red at zero; the need turns red only when it is positive and
            // not covered.
            _host.SetInputText("EditCash", $"{fen} 张", true, fen > 0 ? 0x121423 : 0xF81D1D, OfficialSkinPresets.Vec(6, 0));
            _host.SetInputText("EditNeedCash", $"{need} 张", true, need > 0 && fen < need ? 0xF81D1D : 0x121423, OfficialSkinPresets.Vec(6, 0));
            _host.SetInputText("EditNeedFp", "0", true, 0x121423);
            _host.SetInputText("EditFp", fpHave.ToString(), true, 0x121423);
            return;
        }

        long needCash = 0;
        int needFp = 0;
        var typeLevel = ReadBookTypeLevel();

        // Yupo reroll costs the silver fallback unless a Nvwa catalyst is on the right, and
        // nothing while unidentified or locked. LINGLU and ZHONGLINGSHI are free. QUENCH_STONE
        // uses the left item's level, so level 80 costs 800,000 silver and 40 stamina. Otherwise
        // the right item's 等级 sets the gem cost: level 3 costs 3·3·50,000+100,000 = 550,000 silver
        // and 40 stamina.
        if (_currentTab == 1) // 强化 (w5: 强化所需银两 / 强化所需体力)
        {
            if (IsSlot1Yupo())
            {
                var ys = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
                var ysMat = _slot2Item != null ? InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot) : null;
                if (ys != null && IsSlotIdentified(ys) && !ys.Locked)
                    needCash = ysMat != null && IsNvwaCatalyst(ysMat.ItemId) ? 0L : YUPO_SILVER_FALLBACK_COST;
                needFp = 0;
            }
            else
            {
                var id = _slot2Item != null ? IdAt(_slot2Item.Page, _slot2Item.Slot) : 0;

                if (id == LINGLU_ID || id == ZHONGLINGSHI_ID)
                {
                    needCash = 0;
                    needFp = 0;
                }
                else if (id == QUENCH_STONE_ID)
                {
                    var host = _slot1Item != null ? InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot) : null;
                    var hlv = host == null
                        ? 0
                        : (InstLevel(host) > 0 ? InstLevel(host) : TplLevel(FindTplById(host.ItemId)));
                    if (hlv > 0)
                    {
                        needCash = hlv * 10000L;
                        needFp = hlv / 2;
                    }
                }
                else
                {
                    var lvNum = ReadSlot2GemLevel();
                    if (lvNum > 0)
                    {
                        needCash = (long)lvNum * lvNum * 50000L + 100000L;
                        needFp = lvNum * 10 + 10;
                    }
                }
            }
        }
        else if (_currentTab == 5) // 修理 (w5: 修理所需银两 / 修理所需体力)
        {
            // Repair silver is level² × missing durability × 3, so level 60 missing 13 points
            // costs 3,600 × 13 × 3 = 140,400; stamina stays 0.
            var (needLv, baseCost, _, _, _) = ReadRepairPreview();
            if (needLv > 0)
                needCash = (long)needLv * needLv * baseCost * 3L;
        }
        else if (_currentTab == 3)
        {
            // Synthesis: ZHONGLINGSHI and WUSE_LINGCHEN are free. Otherwise ReadBookTypeLevel
            // reads 等级 from the left item, and level 4 costs 4·4·10,000 = 160,000 silver and 50
            // stamina.
            var synthId = _slot1Item != null ? IdAt(_slot1Item.Page, _slot1Item.Slot) : 0;
            if (synthId == ZHONGLINGSHI_ID || synthId == WUSE_LINGCHEN_ID)
            {
                needCash = 0L;
                needFp = 0;
            }
            else if (typeLevel.Level > 0)
            {
                needCash = (long)typeLevel.Level * typeLevel.Level * 10000L;
                needFp = 10 + typeLevel.Level * 10;
            }
        }
        else if (_currentTab == 0)
        {
            // Forging: the 150 change and the IsYuanShenSlot-plus-YUNTIE reforge cost nothing. An
            // IsYuanShenSlot item with any other right item costs a flat 256,000 silver and 26
            // stamina. Book forging uses the book level, so level 60 costs 36,000 silver and 16
            // stamina.
            var ylszYs = IsSlot1_150MainEquip();
            var isYsYs = _slot1Item != null && IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot);
            var matYs = _slot2Item != null ? IdAt(_slot2Item.Page, _slot2Item.Slot) : 0;
            if (ylszYs || (isYsYs && matYs == YUNTIE_ID))
            {
                needCash = 0L;
                needFp = 0;
            }
            else if (isYsYs)
            {
                needCash = 256000L;
                needFp = 26;
            }
            else if (typeLevel.Level > 0)
            {
                needCash = (long)typeLevel.Level * typeLevel.Level * 10L;
                needFp = typeLevel.Level / 10 + 10;
            }
        }

        // Owned silver shows 0 in a neutral colour when no wallet is loaded; both money fields are
        // forced read-only.
        ApplyMoneyInput(_host.Field<OfficialInput>("EditNeedCash"), needCash, true);
        ApplyMoneyInput(_host.Field<OfficialInput>("EditCash"), cashHave, wallet != null);
        _host.SetInputText("EditNeedFp", needFp.ToString(), true, 0x121423);
        _host.SetInputText("EditFp", fpHave.ToString(), true, 0x121423);
    }

    /// <summary>
    /// Returns the party leader when its id is positive and found among the characters, otherwise
    /// the first character; null when the list is missing or empty.
    /// </summary>
    private static CharacterDto ResolveLeaderCharacter(ClientStore store)
    {
        var chars = store?.Characters;
        if (chars == null || chars.Count == 0)
            return null;
        var leaderId = store.PartyLayout?.LeaderCharacterId ?? 0L;
        if (leaderId > 0L)
        {
            for (var i = 0; i < chars.Count; i++)
                if (chars[i].Id == leaderId)
                    return chars[i];
        }
        return chars[0];
    }

    /// <summary>
    /// Styles a read-only money field: with a value, the colour comes from ResolveMoneyColorRgb for
    /// the amount and the text from MoneyText; without one, the text is '0' in a dark neutral
    /// colour.
    /// </summary>
    private static void ApplyMoneyInput(OfficialInput input, long amount, bool hasValue)
    {
        if (input == null) return;
        input.IsReadOnly = true;
        input.FontSize = 16;
        input.TextOffset = OfficialSkinPresets.Vec(6, 0);
        input.TextColorRgb = hasValue ? OfficialSkinPresets.ResolveMoneyColorRgb(amount, true) : 0x121423;
        input.EdgeLen = 0;
        input.SetText(hasValue ? ClassicColorRules.MoneyText(amount) : "0");
        input.RefreshVisual();
    }

    // ------------------- backend interop -------------------

    /// <summary>重新校验工作槽：物品已变动则清空，否则按背包最新数据重建 (page 为 0-based)。</summary>
    private bool RevalidateWorkSlots()
    {
        // A left item is dropped when its bag cell no longer holds the same uid, item id and name;
        // a right item is also dropped when the right slot no longer accepts it. A surviving item
        // is rebuilt from fresh bag data and still reported as changed, so any occupied slot makes
        // Refresh rebuild dropdown options. The left slot goes first because right-slot rules read
        // it.
        var changed = false;
        if (_slot1Item != null)
        {
            if (!SlotStillHasItem(_slot1Item))
            {
                _slot1Item = null;
                changed = true;
            }
            else
            {
                _slot1Item = BuildWorkSlotItem(_slot1Item.Page, _slot1Item.Slot);
                changed = true;
            }
        }

        if (_slot2Item != null)
        {
            if (!SlotStillHasItem(_slot2Item) || !CanPlaceSlot2(_slot2Item.Page, _slot2Item.Slot))
            {
                _slot2Item = null;
                changed = true;
            }
            else
            {
                _slot2Item = BuildWorkSlotItem(_slot2Item.Page, _slot2Item.Slot);
                changed = true;
            }
        }

        if (changed)
            RefreshWorkSlots();

        return changed;
    }

    /// <summary>
    /// The pin counts as valid only when uid, item id and displayed name all match the current
    /// cell; any difference unpins the item on the next revalidation.
    /// </summary>
    private static bool SlotStillHasItem(WorkSlotItem it)
    {
        var cell = InventoryPanel.GetSharedBagSlot(it.Page + 1, it.Slot);
        if (cell == null) return false;
        return cell.Uid == it.Uid && cell.ItemId == it.ItemId && ItemInstanceTooltip.NameOf(cell) == it.Name;
    }

    /// <summary>
    /// Answers whether a bag position, given as a 0-based page and slot, is pinned in a work slot,
    /// and returns that pin's uid and item id; the left slot is checked first.
    /// </summary>
    public bool TryGetPinnedWorkSlotIdentity(int page, int slot, out long uid, out int itemId)
    {
        if (_slot1Item != null && _slot1Item.Page == page && _slot1Item.Slot == slot)
        {
            uid = _slot1Item.Uid;
            itemId = _slot1Item.ItemId;
            return true;
        }

        if (_slot2Item != null && _slot2Item.Page == page && _slot2Item.Slot == slot)
        {
            uid = _slot2Item.Uid;
            itemId = _slot2Item.ItemId;
            return true;
        }

        uid = 0;
        itemId = 0;
        return false;
    }

    /// <summary>
    /// Places a bag item in the left slot when the tab allows it. Refusals on tab 0 go through
    /// Feedback, with a specific message for unidentified 150 main equipment; other tabs show a
    /// per-tab toast. On success, a right item that no longer fits the new left item is dropped,
    /// then everything repaints. The convert tab rebuilds its style list instead of the hint.
    /// </summary>
    private void HandleSlot1Selection(int page, int slot)
    {
        if (!CanPlaceSlot1(page, slot))
        {
            if (_currentTab == 0)
            {
                var src = InventoryPanel.GetSharedBagSlot(page + 1, slot);
                if (src != null && Is150MainEquip(src) && !IsSlotIdentified(src))
                    Feedback.Emit(FeedbackEvent.Warning, "打造", "150级未鉴定装备不可幻化，请先鉴定");
                else
                    Feedback.Emit(FeedbackEvent.Warning, "打造", "图纸槽只能放 制造指南书 / 灵饰指南书 / 上古锻造图册 / 160元身 / 150已鉴定装");
                return;
            }

            ToastManager.Instance?.ShowToast(
                "提示",
                _currentTab == 6 ? "转换只能放武器/头盔/衣服(灵饰玉魄不可转)" : _currentTab == 4 ? "分解只能放人物主装备或上古玉魄·阴/阳" : _currentTab == 3 ? "这格只收宝石、钟灵石或五色灵尘～" : _currentTab == 1 ? "左边这格只收装备或上古玉魄哦～"
                : _currentTab == 5 ? "这不是能修的装备呀，放件装备进来。"
                : "图纸槽只能放 制造指南书 / 灵饰指南书 / 上古锻造图册 / 160元身",
                2f, 0.4f, true);
            return;
        }

        _slot1Item = BuildWorkSlotItem(page, slot);
        if (_slot2Item != null && !CanPlaceSlot2(_slot2Item.Page, _slot2Item.Slot))
            _slot2Item = null;

        RefreshWorkSlots();
        if (_currentTab == 6) // 转换
            PopulateConvStyles(page, slot);
        else
            RefreshSubDropdownAndHint();
        RefreshResourceFields();
        RefreshBagGrid();
    }

    /// <summary>
    /// Places a bag item in the right slot. Refusal messages depend on the tab and, on tabs 0 and
    /// 1, on the left item. Success repaints without rebuilding dropdown options, which depend only
    /// on the left item.
    /// </summary>
    private void HandleSlot2Selection(int page, int slot)
    {
        if (!CanPlaceSlot2(page, slot))
        {
            if (_currentTab == 0)
            {
                var tip = IsSlot1_150MainEquip()
                    ? "150装备幻化材料槽只能放【陨铁】"
                    : (_slot1Item != null && IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot))
                        ? "160元身材料槽只能放【战魄】或【陨铁】"
                        : "材料槽只能放 百炼精铁 / 战魄 / 元灵晶石 / 天眼珠 / 陨铁";
                Feedback.Emit(FeedbackEvent.Warning, "打造", tip);
                return;
            }

            if (_currentTab == 1)
            {
                if (IsSlot1Yupo())
                    Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "玉魄右侧只收 女娲灵契 / 女娲祝符（也可留空以500万银两直洗）");
                else
                    Feedback.Emit(FeedbackEvent.Warning, IsSlot1LingShi() ? "灵饰特性" : "宝石镶嵌", IsSlot1LingShi() ? "灵饰右侧只收 灵箓 / 钟灵石 / 淬灵石～" : "右边这格只收宝石～");
                return;
            }

            if (_currentTab == 3)
            {
                Feedback.Emit(FeedbackEvent.Warning, "合成", "合成只用左槽·放一颗宝石/钟灵石/五色灵尘即可");
                return;
            }

            if (_currentTab == 4)
                Feedback.Emit(FeedbackEvent.Warning, "分解", "分解只用左槽放入装备或玉魄（自动扣背包分解符）");
            else if (_currentTab == 5)
                Feedback.Emit(FeedbackEvent.Warning, "修理", "右边这格只收珍珠(可以不放·放了必修成)");
            else if (_currentTab == 6)
                Feedback.Emit(FeedbackEvent.Warning, "转换", "转换只用左槽放入装备");
            return;
        }

        _slot2Item = BuildWorkSlotItem(page, slot);
        RefreshWorkSlots();
        RefreshSubDropdownAndHint(rebuildOptions: false);
        RefreshResourceFields();
        RefreshBagGrid();
    }

    /// <summary>
    /// Routes confirm by tab and slot contents. Convert and decompose have their own flows. On tab
    /// 0 a 150 main equipment goes to the change flow, and an IsYuanShenSlot item with YUNTIE goes
    /// to reforge; a yupo on tab 1 goes to the reroll. Anything else raises ForgeConfirmRequested
    /// with the tab, both slot ids in 'page_slot' form (empty for an empty slot) and the strengthen
    /// flag.
    /// </summary>
    private void OnConfirmClicked()
    {
        if (_currentTab == 6) // 转换
        {
            DoConvertConfirm();
            return;
        }

        if (_currentTab == 4) // 分解
        {
            DoDecomposeConfirm();
            return;
        }

        if (_currentTab == 0)
        {
            if (IsSlot1_150MainEquip())
            {
                DoYuanShenHuanHuaConfirm();
                return;
            }

            if (_slot1Item != null && IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot) && _slot2Item != null && IdAt(_slot2Item.Page, _slot2Item.Slot) == YUNTIE_ID)
            {
                DoYuanShenReforgeConfirm();
                return;
            }
        }

        if (_currentTab == 1 && IsSlot1Yupo())
        {
            DoYupoQixiRerollConfirm();
            return;
        }

        var typ = _currentTab == 0 && _slot1Item != null && IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot);
        var ls = _currentTab == 0 &&
                 _slot1Item != null &&
                 (IdAt(_slot1Item.Page, _slot1Item.Slot) == LINGSHI_BOOK_ID || IdAt(_slot1Item.Page, _slot1Item.Slot) == ANCIENT_FORGE_ID);
        // Strengthen is sent only on tab 0 for book forging, excluding LINGSHI/ANCIENT books and
        // IsYuanShenSlot items, with enhanced mode on.
        var strengthen = _currentTab == 0 && !ls && !typ && _enhanceOn;
        var mat = _slot1Item?.Id ?? "";
        var mat2 = _slot2Item?.Id ?? "";
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.ForgeConfirmRequested, _currentTab, mat, mat2, strengthen);
    }

    /// <summary>
    /// 150级已鉴定主装备 + 陨铁 幻化元身：本地校验后二次确认，扣资源与随机结果由服务器结算。
    /// </summary>
    private void DoYuanShenHuanHuaConfirm()
    {
        // Checks run in this order: the left item is present, unchanged, identified and unlocked.
        // Then the right item is present, still YUNTIE with the same uid, and unlocked. A changed
        // item triggers a full Refresh so stale pins are cleared.
        if (_slot1Item == null)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "请先放入 150 级已鉴定主装备");
            return;
        }

        var main = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (main == null || main.Uid != _slot1Item.Uid || main.ItemId != _slot1Item.ItemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "主装备已不在背包或已变动，请重新放入");
            Refresh();
            return;
        }

        if (!IsSlotIdentified(main))
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "150级未鉴定装备不可幻化，请先鉴定");
            return;
        }

        if (main.Locked)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "已锁定的装备不可幻化");
            return;
        }

        if (_slot2Item == null)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "请先在右侧放入【陨铁】");
            return;
        }

        var mat = InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot);
        if (mat == null || mat.ItemId != YUNTIE_ID || mat.Uid != _slot2Item.Uid || mat.ItemId != _slot2Item.ItemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "右侧材料无效或已变动，请重新放入【陨铁】");
            Refresh();
            return;
        }

        if (mat.Locked)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身幻化", "已锁定的陨铁不可用于幻化");
            return;
        }

        // Coordinates and identities are copied into locals before the modal opens, so the
        // callback sends the values checked here even if the work slots change while the dialog is
        // shown; the server receives the expected uid and item id of both items.
        var tPage = _slot1Item.Page;
        var tSlot = _slot1Item.Slot;
        var tUid = _slot1Item.Uid;
        var tItemId = _slot1Item.ItemId;
        var mPage = _slot2Item.Page;
        var mSlot = _slot2Item.Slot;
        var mUid = _slot2Item.Uid;
        var mItemId = _slot2Item.ItemId;

        // The dialog is parented to the HUD layer when it is visible, otherwise to this panel's
        // parent, or to the panel itself when there is no parent.
        var root = UIManager.Instance?.HudLayer is { Visible: true } hudLayer
            ? hudLayer
            : GetParent() ?? this;
        OfficialModalHelper.ShowConfirm(
            "确认装备幻化",
            $"确认消耗 150级【{_slot1Item.Name}】与【陨铁】×1 进行幻化？\n成功率 75%（无强化石防碎），25% 碎裂返还 0.5× 拆解熟练度。\n此操作不可逆！",
            () =>
            {
                UIManager.Instance?.RequestForgeCraftExOp(
                    op: "huanhua",
                    targetPage: tPage,
                    targetSlot: tSlot,
                    expectedTargetUid: tUid,
                    expectedTargetItemId: tItemId,
                    matPage: mPage,
                    matSlot: mSlot,
                    expectedMatUid: mUid,
                    expectedMatItemId: mItemId);
            },
            null, "幻 化", "取 消", 0, root);
    }

    /// <summary>
    /// Same checks as the change flow, folded into one identity test. The stored reforge count is
    /// sent as expectedReforgeCount, and the dialog uses the next try's rate: after 4 reforges, try
    /// 5 is at 100%; after 5, try 6 is at 96%.
    /// </summary>
    private void DoYuanShenReforgeConfirm()
    {
        if (_slot1Item == null || _slot2Item == null)
            return;

        var main = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        var mat = InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot);
        if (main == null || mat == null || mat.ItemId != YUNTIE_ID ||
            main.Uid != _slot1Item.Uid || main.ItemId != _slot1Item.ItemId ||
            mat.Uid != _slot2Item.Uid || mat.ItemId != _slot2Item.ItemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身重洗", "目标元身或陨铁已不在背包或已变动，请重新放入");
            Refresh();
            return;
        }

        if (main.Locked || mat.Locked)
        {
            Feedback.Emit(FeedbackEvent.Warning, "元身重洗", "已锁定的道具不可执行重洗");
            return;
        }

        var expectedReforgeCount = ReadYuanShenReforgeCount(main);
        var nextTry = expectedReforgeCount + 1;
        var prevRate = CalcYuanShenReforgeRatePct(nextTry);
        var hint = prevRate >= 100
            ? $"确认消耗【陨铁】×1 重洗【{_slot1Item.Name}】？\n第 {nextTry} 次重洗成功率 100%（前 {REFORGE_SAFE_TRIES} 次安全不碎，良胚权重×1.4）。"
            : $"确认消耗【陨铁】×1 重洗【{_slot1Item.Name}】？\n第 {nextTry} 次成功率 {prevRate}%（良胚权重×1.4，失败将炸胚消失）！";

        var tPage = _slot1Item.Page;
        var tSlot = _slot1Item.Slot;
        var tUid = _slot1Item.Uid;
        var tItemId = _slot1Item.ItemId;
        var mPage = _slot2Item.Page;
        var mSlot = _slot2Item.Slot;
        var mUid = _slot2Item.Uid;
        var mItemId = _slot2Item.ItemId;

        var root = UIManager.Instance?.HudLayer is { Visible: true } hudLayer2
            ? hudLayer2
            : GetParent() ?? this;
        OfficialModalHelper.ShowConfirm(
            "确认重洗元身",
            hint,
            () =>
            {
                UIManager.Instance?.RequestForgeCraftExOp(
                    op: "reforge_yuanshen",
                    targetPage: tPage,
                    targetSlot: tSlot,
                    expectedTargetUid: tUid,
                    expectedTargetItemId: tItemId,
                    matPage: mPage,
                    matSlot: mSlot,
                    expectedMatUid: mUid,
                    expectedMatItemId: mItemId,
                    expectedReforgeCount: expectedReforgeCount);
            },
            null, "重 洗", "取 消", 0, root);
    }

    /// <summary>
    /// The left yupo must be unchanged, identified and unlocked. A right item must be an unlocked
    /// Nvwa catalyst with unchanged identity. With no right item, wallet silver must reach the
    /// fallback cost and the request sets useSilverFallback. In that case the material coordinates
    /// stay -1 and the identities null.
    /// </summary>
    private void DoYupoQixiRerollConfirm()
    {
        if (_slot1Item == null)
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "请先放入已鉴定的上古玉魄");
            return;
        }

        var yupo = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (yupo == null || yupo.Uid != _slot1Item.Uid || yupo.ItemId != _slot1Item.ItemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "目标玉魄已不在背包或已变动，请重新放入");
            Refresh();
            return;
        }

        if (!IsSlotIdentified(yupo))
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "未鉴定的上古玉魄不可洗奇袭蓝字，请先鉴定");
            return;
        }

        if (yupo.Locked)
        {
            Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "已锁定的上古玉魄不可洗炼");
            return;
        }

        var tPage = _slot1Item.Page;
        var tSlot = _slot1Item.Slot;
        var tUid = _slot1Item.Uid;
        var tItemId = _slot1Item.ItemId;
        var mPage = -1;
        var mSlot = -1;
        long? mUid = null;
        int? mItemId = null;
        // The silver fallback is chosen by the right slot being empty alone, before any material
        // or wallet check runs.
        var useSilverFallback = _slot2Item == null;
        string costHint;

        if (_slot2Item != null)
        {
            var mat = InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot);
            if (mat == null || !IsNvwaCatalyst(mat.ItemId) || mat.Uid != _slot2Item.Uid || mat.ItemId != _slot2Item.ItemId)
            {
                Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "右侧材料无效或已变动，请重新放入女娲灵契/祝符或清空以银两直洗");
                Refresh();
                return;
            }

            if (mat.Locked)
            {
                Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "已锁定的女娲材料不可使用");
                return;
            }

            mPage = _slot2Item.Page;
            mSlot = _slot2Item.Slot;
            mUid = _slot2Item.Uid;
            mItemId = _slot2Item.ItemId;
            costHint = "【" + _slot2Item.Name + "】×1";
        }
        else
        {
            var silver = ClientStore.Instance?.Wallet?.Silver ?? 0L;
            if (silver < YUPO_SILVER_FALLBACK_COST)
            {
                Feedback.Emit(FeedbackEvent.Warning, "玉魄洗炼", "银两不足 · 直洗需 " + ClassicColorRules.MoneyText(YUPO_SILVER_FALLBACK_COST));
                return;
            }

            costHint = ClassicColorRules.MoneyText(YUPO_SILVER_FALLBACK_COST) + " 银两";
        }

        var root = UIManager.Instance?.HudLayer is { Visible: true } hudLayer
            ? hudLayer
            : GetParent() ?? this;
        OfficialModalHelper.ShowConfirm(
            "确认洗炼奇袭",
            $"确定消耗 {costHint} 重洗【{_slot1Item.Name}】的奇袭蓝字？\n· 原有白字主副属性 100% 锁定不变\n· 20% 几率洗出 1~4 档奇袭/化劲/坚固蓝字并覆盖旧奇袭词条",
            () =>
            {
                UIManager.Instance?.RequestForgeCraftExOp(
                    op: "reroll_yupo_qixi",
                    targetPage: tPage,
                    targetSlot: tSlot,
                    expectedTargetUid: tUid,
                    expectedTargetItemId: tItemId,
                    matPage: mPage,
                    matSlot: mSlot,
                    expectedMatUid: mUid,
                    expectedMatItemId: mItemId,
                    useSilverFallback: useSilverFallback);
            },
            null, "洗 炼", "取 消", 0, root);
    }

    /// <summary>
    /// Checks identity and lock, then that the unlocked talismans in the bag cover
    /// ComputeDecomposeNeedTalisman. Yupo items use op decompose_yupo, others recycle_equip. For
    /// equipment below level 120, the return line names an iron level of clamp(level/10·10 − 10,
    /// 10, 150), so 95 gives 80 and 15 gives 10. The silver shown is level × 1,000.
    /// </summary>
    private void DoDecomposeConfirm()
    {
        if (_slot1Item == null)
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", "请先放入要分解的装备或上古玉魄");
            return;
        }

        var target = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (target == null || target.Uid != _slot1Item.Uid || target.ItemId != _slot1Item.ItemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", "目标道具已不在背包或已变动，请重新放入");
            Refresh();
            return;
        }

        if (target.Locked)
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", "已锁定的道具不可分解");
            return;
        }

        var fenZhuan = CountUnlockedItemInBag(TALISMAN_ID);
        var need = ComputeDecomposeNeedTalisman();
        if (fenZhuan < need)
        {
            Feedback.Emit(FeedbackEvent.Warning, "分解", $"分解符不足，需 {need} 张（现有 {fenZhuan} 张）");
            return;
        }

        var isYupo = IsYupoItem(target.ItemId);
        var op = isYupo ? "decompose_yupo" : "recycle_equip";
        var tPage = _slot1Item.Page;
        var tSlot = _slot1Item.Slot;
        var tUid = _slot1Item.Uid;
        var tItemId = _slot1Item.ItemId;
        var recycleLv = InstLevel(target) > 0 ? InstLevel(target) : TplLevel(FindTplById(target.ItemId));
        var returnText = recycleLv >= 120
            ? "陨铁碎屑×1"
            : $"{Math.Clamp(recycleLv / 10 * 10 - 10, 10, HUANHUA_EQUIP_LEVEL)}级百炼精铁×1";
        var hint = isYupo
            ? $"确认分解【{_slot1Item.Name}】？\n消耗：{need} 张分解符\n返还：3 颗 1 级五色灵尘（需背包至少 3 格空位）"
            : $"确认回炉分解 {recycleLv}级【{_slot1Item.Name}】？\n消耗：{need} 张分解符\n返还：拆解熟练度 + {returnText} + {ClassicColorRules.MoneyText(recycleLv * 1000L)} 银两";

        var root = UIManager.Instance?.HudLayer is { Visible: true } hudLayer
            ? hudLayer
            : GetParent() ?? this;
        OfficialModalHelper.ShowConfirm(
            "确认分解",
            hint,
            () =>
            {
                UIManager.Instance?.RequestForgeCraftExOp(
                    op: op,
                    targetPage: tPage,
                    targetSlot: tSlot,
                    expectedTargetUid: tUid,
                    expectedTargetItemId: tItemId);
            },
            null, "分 解", "取 消", 0, root);
    }

    /// <summary>
    /// Converting needs a left item and at least one option. A single option runs without a picker;
    /// otherwise the labels are offered, and the picked label maps back through IndexOf, which
    /// returns the first match when labels repeat.
    /// </summary>
    private void DoConvertConfirm()
    {
        if (_slot1Item == null) { Feedback.Emit(FeedbackEvent.Warning, "转换", "先放入装备"); return; }
        if (_convOpts.Count == 0) { Feedback.Emit(FeedbackEvent.Warning, "转换", "无可用目标造型"); return; }

        if (_convOpts.Count == 1)
        {
            ExecuteConvertOption(0);
            return;
        }

        // 多个目标：弹出选择列表。
        OfficialModalHelper.ShowSelect(
            "选择转换造型",
            _convLabels.ToArray(),
            picked =>
            {
                var sel = _convLabels.IndexOf(picked);
                if (sel >= 0) ExecuteConvertOption(sel);
            });
    }

    /// <summary>
    /// Re-checks that the left cell still holds the same uid and item id, clearing the slot and
    /// options if not. The chosen option becomes a style id and weapon id. ConvertEquipAsync is
    /// then started without being awaited, and the slot and options are cleared at once.
    /// </summary>
    private void ExecuteConvertOption(int sel)
    {
        if (_slot1Item == null || sel < 0 || sel >= _convOpts.Count)
            return;

        var page = _slot1Item.Page;
        var slot = _slot1Item.Slot;
        var uid = _slot1Item.Uid;
        var itemId = _slot1Item.ItemId;
        var src = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (src == null || src.Uid != uid || src.ItemId != itemId)
        {
            Feedback.Emit(FeedbackEvent.Warning, "转换", "装备槽位已变化，请刷新后重新放入");
            _slot1Item = null;
            _convOpts.Clear();
            _convLabels.Clear();
            RefreshWorkSlots();
            RefreshSubDropdownAndHint();
            RefreshResourceFields();
            RefreshBagGrid();
            return;
        }

        var srcLevel = InstLevel(src) > 0 ? InstLevel(src) : TplLevel(FindTplById(src.ItemId));
        var (kind, val, _) = _convOpts[sel];
        int styleId = 0, weaponId = 0;
        switch (kind)
        {
            // WeaponSub picks a random style from WeaponStyleMap.Styles for that weapon type at
            // the source level, using GD.Randi modulo the list size, and sends the weapon type id
            // as weaponId.
            case ConvKind.WeaponSub:
            {
                // 同类武器随机取一个造型，固定主武器。
                var list = WeaponStyleMap.Styles(val, srcLevel, "普通打造");
                if (list == null || list.Count == 0) { Feedback.Emit(FeedbackEvent.Warning, "转换", "该等级无此武器造型"); return; }
                styleId = list[(int)(GD.Randi() % (uint)list.Count)].Id;
                weaponId = val;
                break;
            }
            // Both dual kinds resolve through ResolveDual, which always returns 0 as the weapon
            // id.
            case ConvKind.DualQian:
            {
                var (s, w) = ResolveDual(srcLevel, true);
                styleId = s;
                weaponId = w;
                break;
            }
            case ConvKind.DualKun:
            {
                var (s, w) = ResolveDual(srcLevel, false);
                styleId = s;
                weaponId = w;
                break;
            }
            case ConvKind.Direct:
                styleId = val;
                weaponId = 0;
                break;
        }

        // A style id of 0 or below means nothing resolved, for example when GameData has no
        // matching dual template.
        if (styleId <= 0) { Feedback.Emit(FeedbackEvent.Warning, "转换", "目标造型解析失败"); return; }

        var charSvc = ServiceLocator.Get<ICharacterService>();
        if (charSvc == null) { Feedback.Emit(FeedbackEvent.Fail, "转换", "角色服务未就绪"); return; }
        charSvc.ConvertEquipAsync(page, slot, styleId, weaponId, uid, itemId);
        _slot1Item = null;
        _convOpts.Clear();
        _convLabels.Clear();
        RefreshWorkSlots();
        RefreshSubDropdownAndHint();
        RefreshResourceFields();
        RefreshBagGrid();
    }

    /// <summary>
    /// Left-slot acceptance per tab, reading the cell at page + 1. Tab 0 takes BOOK, LINGSHI_BOOK
    /// or ANCIENT_FORGE ids, an IsYuanShenSlot item, or identified 150 main equipment. Tab 1 takes
    /// category-2 templates or yupo, and tab 2 takes anything. Tab 3 takes gems, ZHONGLINGSHI or
    /// WUSE_LINGCHEN. Tab 4 takes subcategory 1..6 equipment or yupo, tab 5 equipment, and tab 6
    /// IsConvertSource items.
    /// </summary>
    private bool CanPlaceSlot1(int page, int slot)
    {
        var item = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (item == null) return false;

        return _currentTab switch
        {
            0 => item.ItemId == BOOK_ID || item.ItemId == LINGSHI_BOOK_ID || item.ItemId == ANCIENT_FORGE_ID
                 || IsYuanShenSlot(page, slot)
                 || (Is150MainEquip(item) && IsSlotIdentified(item)),
            1 => IsEquipment(item.ItemId) || IsYupoItem(item.ItemId),
            2 => true,
            6 => IsConvertSource(item),
            3 => IsGem(item.ItemId) || item.ItemId == ZHONGLINGSHI_ID || item.ItemId == WUSE_LINGCHEN_ID,
            4 => IsMainEquipForRecycle(item.ItemId) || IsYupoItem(item.ItemId),
            5 => IsEquipment(item.ItemId),
            _ => false,
        };
    }

    /// <summary>
    /// Right-slot acceptance. On tab 0 it follows the left item: only YUNTIE after 150 main
    /// equipment, ZHANPO or YUNTIE after an IsYuanShenSlot item, otherwise IRON, YUANLING, IsBead
    /// ids or ZHANPO. With an empty left slot, YUNTIE is also allowed. Tab 1 narrows by the left
    /// item and takes the union when it is empty. Tab 2 takes anything, tab 5 only PEARL, and tabs
    /// 3, 4 and 6 nothing.
    /// </summary>
    private bool CanPlaceSlot2(int page, int slot)
    {
        var item = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (item == null) return false;

        if (_currentTab == 0)
        {
            if (_slot1Item != null)
            {
                if (IsSlot1_150MainEquip())
                    return item.ItemId == YUNTIE_ID;
                if (IsYuanShenSlot(_slot1Item.Page, _slot1Item.Slot))
                    return item.ItemId == ZHANPO_ID || item.ItemId == YUNTIE_ID;
                return item.ItemId == IRON_ID || item.ItemId == YUANLING_ID || IsBead(item.ItemId) || item.ItemId == ZHANPO_ID;
            }

            return item.ItemId == IRON_ID || item.ItemId == YUANLING_ID || IsBead(item.ItemId) || item.ItemId == ZHANPO_ID || item.ItemId == YUNTIE_ID;
        }

        if (_currentTab == 1)
        {
            if (IsSlot1Yupo())
                return IsNvwaCatalyst(item.ItemId);

            if (IsSlot1LingShi())
                return IsZlsMaterial(item.ItemId);
            if (_slot1Item == null)
                return IsGem(item.ItemId) || IsZlsMaterial(item.ItemId) || IsNvwaCatalyst(item.ItemId);
            return IsGem(item.ItemId);
        }

        return _currentTab switch
        {
            2 => true,
            5 => item.ItemId == PEARL_ID,
            _ => false,
        };
    }

    // ================= backend-lookup helpers =================

    private bool IsSlot1LingShi() =>
        _slot1Item != null && IsLingShiEquip(IdAt(_slot1Item.Page, _slot1Item.Slot));

    /// <summary>
    /// Reads the left item's id from the bag on every call rather than using the pinned ItemId.
    /// </summary>
    private bool IsSlot1Yupo() =>
        _slot1Item != null && IsYupoItem(IdAt(_slot1Item.Page, _slot1Item.Slot));

    /// <summary>
    /// True when the left cell currently holds equipment of exactly level 150, identified or not;
    /// callers check identification separately.
    /// </summary>
    private bool IsSlot1_150MainEquip()
    {
        if (_slot1Item == null)
            return false;
        var ins = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        return ins != null && Is150MainEquip(ins);
    }

    private static bool IsNvwaCatalyst(int id) =>
        id == NVWA_LINGQI_ID || id == NVWA_ZHUFU_ID;

    /// <summary>
    /// Reads the 已鉴定 flag from instance JSON; anything but a JSON true, including missing data or a
    /// non-object, counts as unidentified.
    /// </summary>
    private static bool IsSlotIdentified(InventorySlotDto slot)
    {
        if (slot?.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return false;
        return elem.TryGetProperty("已鉴定", out var x) && x.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Main equipment means template category 2 with subcategory 1..6. A positive instance
    /// LevelRequire wins over the template LevelLimit, and only a level of exactly 150 qualifies.
    /// </summary>
    private static bool Is150MainEquip(InventorySlotDto slot)
    {
        if (slot == null)
            return false;
        var tpl = FindTplById(slot.ItemId);
        if (tpl == null || tpl.Value.Category != 2 || tpl.Value.SubCategory < 1 || tpl.Value.SubCategory > 6)
            return false;
        var lev = InstLevel(slot) > 0 ? InstLevel(slot) : TplLevel(tpl);
        return lev == HUANHUA_EQUIP_LEVEL;
    }

    /// <summary>
    /// Reads 重洗次数 from instance data; a missing or non-numeric value gives 0, and negatives are
    /// clamped to 0.
    /// </summary>
    private static int ReadYuanShenReforgeCount(InventorySlotDto slot)
    {
        if (slot?.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return 0;
        if (!elem.TryGetProperty("重洗次数", out var r) || r.ValueKind != JsonValueKind.Number)
            return 0;
        return Math.Max(0, r.GetInt32());
    }

    /// <summary>
    /// Tries 1..5 give 100%; from try 6 each try loses 4 points, with a floor of 30. Try 6 gives
    /// 96, try 22 gives 32, and try 23 onwards gives 30.
    /// </summary>
    private static int CalcYuanShenReforgeRatePct(int tryNum) =>
        tryNum <= REFORGE_SAFE_TRIES ? 100 : Math.Max(30, 100 - (tryNum - REFORGE_SAFE_TRIES) * 4);

    private static bool IsZlsMaterial(int id) =>
        id == LINGLU_ID || id == QUENCH_STONE_ID || id == ZHONGLINGSHI_ID;

    /// <summary>
    /// Accepts templates of category 2 with subcategory 10..13.
    /// </summary>
    private static bool IsLingShiEquip(int itemId)
    {
        var tpl = FindTplById(itemId);
        return tpl != null && tpl.Value.Category == 2 && tpl.Value.SubCategory >= 10 && tpl.Value.SubCategory <= 13;
    }

    /// <summary>
    /// An item qualifies by template category CATEGORY_YUANSHEN or by the presence of a
    /// Target160TemplateId key in its instance data, whatever that key's value.
    /// </summary>
    private static bool IsYuanShenSlot(int page, int slot)
    {
        var t = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (t == null) return false;
        var tpl = FindTplById(t.ItemId);
        if (tpl != null && tpl.Value.Category == CATEGORY_YUANSHEN)
            return true;
        if (t.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return false;
        return elem.TryGetProperty("Target160TemplateId", out _);
    }

    private static bool IsYupoItem(int itemId) =>
        itemId == YUPO_YIN_ID || itemId == YUPO_YANG_ID;

    private static bool IsMainEquipForRecycle(int itemId)
    {
        var tpl = FindTplById(itemId);
        return tpl != null && tpl.Value.Category == 2 && tpl.Value.SubCategory >= 1 && tpl.Value.SubCategory <= 6;
    }

    /// <summary>
    /// Talismans needed for the left item: 0 when the slot is empty or the item is gone, 6 for
    /// yupo, 1 when no level is known, otherwise max(1, level/30). Level 150 needs 5 and level 29
    /// needs 1.
    /// </summary>
    private int ComputeDecomposeNeedTalisman()
    {
        if (_slot1Item == null) return 0;
        var t = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (t == null) return 0;
        if (IsYupoItem(t.ItemId))
            return 6;
        var lev = InstLevel(t) > 0 ? InstLevel(t) : TplLevel(FindTplById(t.ItemId));
        if (lev <= 0) return 1;
        return Math.Max(1, lev / 30);
    }

    /// <summary>
    /// Sums ItemCount over every unlocked stack with the id, skipping locked or empty stacks;
    /// returns 0 when no inventory is loaded.
    /// </summary>
    private static int CountUnlockedItemInBag(int itemId)
    {
        var bag = ClientStore.Instance?.Inventory;
        if (bag == null)
            return 0;
        var n = 0;
        foreach (var s in bag)
            if (s.ItemId == itemId && s.ItemCount > 0 && !s.Locked)
                n += s.ItemCount;
        return n;
    }

    /// <summary>
    /// Counts unlocked WUSE_LINGCHEN units whose instance 等级 equals the level; a non-positive level
    /// returns 0.
    /// </summary>
    private static int CountWuSeLingChenInBag(int level)
    {
        var bag = ClientStore.Instance?.Inventory;
        if (bag == null || level <= 0)
            return 0;
        var n = 0;
        foreach (var s in bag)
        {
            if (s.ItemId != WUSE_LINGCHEN_ID || s.ItemCount <= 0 || s.Locked)
                continue;
            if (InstLevelSimple(s) == level)
                n += s.ItemCount;
        }

        return n;
    }

    /// <summary>
    /// Reads 等级 from instance JSON, 0 when it is absent or not a number.
    /// </summary>
    private static int InstLevelSimple(InventorySlotDto s)
    {
        if (s?.InstanceData is { } el && el.ValueKind == JsonValueKind.Object &&
            el.TryGetProperty("等级", out var e) && e.ValueKind == JsonValueKind.Number)
            return e.GetInt32();
        return 0;
    }

    /// <summary>
    /// Counts unlocked ZHONGLINGSHI units whose trait and level, as read by TryReadZlsTrait, both
    /// match; stones with unreadable data are skipped.
    /// </summary>
    private static int CountMatchingZlsInBag(string normType, int level)
    {
        var bag = ClientStore.Instance?.Inventory;
        if (bag == null || string.IsNullOrEmpty(normType) || level <= 0)
            return 0;
        var n = 0;
        foreach (var s in bag)
        {
            if (s.ItemId != ZHONGLINGSHI_ID || s.ItemCount <= 0 || s.Locked)
                continue;
            if (!ItemInstanceTooltip.TryReadZlsTrait(s.InstanceData, out var t, out var lv))
                continue;
            if (t != normType || lv != level)
                continue;
            n += s.ItemCount;
        }

        return n;
    }

    /// <summary>
    /// Accepts ids 14015, 14016 and 14017 only.
    /// </summary>
    private static bool IsBead(int id) => id == 14015 || id == 14016 || id == 14017;

    /// <summary>
    /// Gems are templates of category 5, subcategory 6; PEARL_ID is excluded first, so a pearl
    /// never counts as a gem.
    /// </summary>
    private static bool IsGem(int itemId)
    {
        if (itemId == PEARL_ID)
            return false;
        var tpl = FindTplById(itemId);
        return tpl != null && tpl.Value.Category == 5 && tpl.Value.SubCategory == 6;
    }

    private static bool IsEquipment(int itemId)
    {
        var tpl = FindTplById(itemId);
        return tpl != null && tpl.Value.Category == 2;
    }

    /// <summary>
    /// Conversion sources are category 2 templates with subcategory 1, 3 or 4, the same values
    /// PopulateConvStyles branches on.
    /// </summary>
    private static bool IsConvertSource(InventorySlotDto s)
    {
        var tpl = FindTplById(s.ItemId);
        if (tpl == null || tpl.Value.Category != 2) return false;
        return tpl.Value.SubCategory switch
        {
            1 or 3 or 4 => true, // 头盔 / 武器 / 衣服
            _ => false,
        };
    }

    /// <summary>
    /// Item id at a 0-based page and slot, or 0 for an empty cell.
    /// </summary>
    private static int IdAt(int page, int slot)
    {
        var b = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        return b?.ItemId ?? 0;
    }

    /// <summary>
    /// Snapshot of a bag cell for a work slot. Id is 'page_slot', such as '2_7', and stack text
    /// appears only above one. Type, level and quality badges come from instance data. Returns null
    /// for an empty cell.
    /// </summary>
    private static WorkSlotItem BuildWorkSlotItem(int page, int slot)
    {
        var inst = InventoryPanel.GetSharedBagSlot(page + 1, slot);
        if (inst == null) return null;
        var nm = ItemInstanceTooltip.NameOf(inst);
        return new WorkSlotItem(
            $"{page}_{slot}", nm,
            inst.ItemCount > 1 ? inst.ItemCount.ToString() : null,
            ItemBadgeKit.ResolveType(inst.InstanceData),
            ItemBadgeKit.ResolveLevel(inst.InstanceData),
            ItemBadgeKit.ResolveQuality(inst.InstanceData),
            page, slot,
            inst.Uid, inst.ItemId);
    }

    /// <summary>读取图纸槽物品的打造类型与等级。</summary>
    private (string Type, int Level) ReadBookTypeLevel()
    {
        // Reads 类型 and 等级 from the left item's instance data; missing values give an empty type
        // and level 0, which callers treat as unknown.
        if (_slot1Item == null) return ("", 0);
        var inst = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (inst?.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return ("", 0);
        var typ = elem.TryGetProperty("类型", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
        var lev = elem.TryGetProperty("等级", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : 0;
        return (typ, lev);
    }

    /// <summary>
    /// Reads 等级 from the right item; used for gem cost on tab 1 and for pearl level in the repair
    /// rate.
    /// </summary>
    private int ReadSlot2GemLevel()
    {
        if (_slot2Item == null) return 0;
        var gem = InventoryPanel.GetSharedBagSlot(_slot2Item.Page + 1, _slot2Item.Slot);
        if (gem?.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return 0;
        if (!elem.TryGetProperty("等级", out var lvProp) || lvProp.ValueKind != JsonValueKind.Number) return 0;
        return lvProp.GetInt32();
    }

    /// <summary>
    /// Builds the repair preview from the left item's instance data. Missing durability is the
    /// ceiling of DurabilityMax minus Durability, so 50 and 37.5 give 13, and it is 0 when full.
    /// The rate is 100 when a right item's 等级 is at least a positive LevelRequire. Otherwise it is
    /// 60, plus 20 when Effects lists 易修理. Three or more 修理失败 mark the item locked.
    /// </summary>
    private (int NeedLv, long BaseCost, int Pct, int FailTimes, bool Locked) ReadRepairPreview()
    {
        if (_slot1Item == null) return (0, 0L, 0, 0, false);
        var equip = InventoryPanel.GetSharedBagSlot(_slot1Item.Page + 1, _slot1Item.Slot);
        if (equip?.InstanceData is not { } elem || elem.ValueKind != JsonValueKind.Object)
            return (0, 0L, 0, 0, false);
        var needLv = elem.TryGetProperty("LevelRequire", out var lv) && lv.ValueKind == JsonValueKind.Number ? lv.GetInt32() : 0;
        var durRaw = elem.TryGetProperty("Durability", out var dv) && dv.ValueKind == JsonValueKind.Number && dv.TryGetDouble(out var d) ? d : 0;
        var durMax = elem.TryGetProperty("DurabilityMax", out var mv) && mv.ValueKind == JsonValueKind.Number ? mv.GetInt32() : 0;
        var failTimes = elem.TryGetProperty("修理失败", out var fv) && fv.ValueKind == JsonValueKind.Number ? fv.GetInt32() : 0;
        var need = durMax > durRaw ? (long)Math.Ceiling(durMax - durRaw) : 0L;
        var yiXiuLi = false;
        if (elem.TryGetProperty("Effects", out var ef) && ef.ValueKind == JsonValueKind.Array)
            foreach (var e in ef.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String && e.GetString() == "易修理")
                {
                    yiXiuLi = true;
                    break;
                }

        var pearlLv = ReadSlot2GemLevel();
        var pct = _slot2Item != null && pearlLv >= needLv && needLv > 0
            ? 100
            : 60 + (yiXiuLi ? 20 : 0);
        return (needLv, need, pct, failTimes, failTimes >= 3);
    }

    /// <summary>
    /// Among templates with SubSubCategory 26 whose key ends in the chosen suffix, picks the
    /// highest LevelLimit not above the source level; when none is that low, it picks the
    /// lowest-level one. Returns (0, 0) when GameData is missing or nothing matches, and the weapon
    /// id is always 0.
    /// </summary>
    private static (int StyleId, int WeaponId) ResolveDual(int level, bool qian)
    {
        var gameData = GameData.Instance;
        if (gameData == null) return (0, 0);

        string suffix = qian ? "(乾)" : "(坤)";
        int bestId = 0;
        int bestLv = -1;
        int cheapestId = 0;
        int cheapestLv = int.MaxValue;
        foreach (var pair in gameData.Items)
        {
            var t = pair.Value;
            if (t.SubSubCategory != 26u || !pair.Key.EndsWith(suffix)) continue;
            var lv2 = TplLevel2(t);
            if (lv2 <= level && lv2 > bestLv) { bestLv = lv2; bestId = t.Id; }
            if (lv2 < cheapestLv) { cheapestLv = lv2; cheapestId = t.Id; }
        }

        return (bestId > 0 ? bestId : cheapestId, 0);
    }

    /// <summary>
    /// Tooltip text: composes a base from the item name, then lets the bag position refine it; an
    /// empty string for a null item.
    /// </summary>
    private static string ResolveItemDesc(WorkSlotItem item)
    {
        if (item == null)
            return "";

        var tp = ItemInstanceTooltip.Compose(item.Name);
        return ItemInstanceTooltip.ResolveBySlot(item.Page, item.Slot, tp);
    }

    /// <summary>
    /// Template description looked up by item name, empty when the name is unknown or GameData is
    /// missing.
    /// </summary>
    private static string FallbackDescOf(string name)
    {
        GameData g = GameData.Instance;
        return (g != null && g.TryGetItem(name, out ItemData it)) ? it.Desc ?? "" : "";
    }

    /// <summary>
    /// Template lookup by id; null when GameData or the id is missing, so callers test HasValue or
    /// compare with null.
    /// </summary>
    private static ItemData? FindTplById(int id)
    {
        GameData g = GameData.Instance;
        return (g != null && g.TryGetItemById(id, out ItemData it)) ? it : default(ItemData?);
    }

    private static string NameOfId(int id)
    {
        GameData g = GameData.Instance;
        if (g == null) return null;
        if (!g.TryGetItemById(id, out ItemData it))
            return null;
        return it.Name;
    }

    /// <summary>
    /// Template level from LevelLimit, 0 when it is not a JSON number or the template is missing.
    /// </summary>
    private static int TplLevel(ItemData? t) => t.HasValue ? TplLevel2(t.Value) : 0;
    private static int TplLevel2(ItemData t)
    {
        var e = t.LevelLimit;
        return e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
    }

    /// <summary>
    /// Target gender string from the template, empty when the template is missing.
    /// </summary>
    private static string TplGender(ItemData? t) => t.HasValue ? TplGender2(t.Value) : "";
    private static string TplGender2(ItemData t) => t.UseTargetGender();

    /// <summary>
    /// Instance LevelRequire, 0 when absent; callers fall back to the template level on 0.
    /// </summary>
    private static int InstLevel(InventorySlotDto s)
    {
        if (s?.InstanceData is { } el && el.ValueKind == JsonValueKind.Object &&
            el.TryGetProperty("LevelRequire", out var lv) && lv.ValueKind == JsonValueKind.Number)
            return lv.GetInt32();
        return 0;
    }

    /// <summary>
    /// Original style id stored on dual items under 原始造型, 0 when absent.
    /// </summary>
    private static int InstOrigStyle(InventorySlotDto s)
    {
        if (s?.InstanceData is { } el && el.ValueKind == JsonValueKind.Object &&
            el.TryGetProperty("原始造型", out var o) && o.ValueKind == JsonValueKind.Number)
            return o.GetInt32();
        return 0;
    }

    /// <summary>
    /// Conversion option kinds: WeaponSub carries a weapon type id, Direct a template id, and the
    /// dual kinds carry no value.
    /// </summary>
    private enum ConvKind { WeaponSub, DualQian, DualKun, Direct }

    /// <summary>
    /// Parallel lists where entry i of _convLabels is the menu text for entry i of _convOpts; both
    /// are always cleared together. Val2 is always 0.
    /// </summary>
    private readonly List<(ConvKind Kind, int Val, int Val2)> _convOpts = new();
    private readonly List<string> _convLabels = new();

    /// <summary>本地工作槽坐标记录（存 type-safe (page,slot)）。</summary>
    private sealed record WorkSlotItem(
        string Id,
        string Name,
        string StackText,
        string TypeText,
        string LevelText,
        string QualityText,
        int Page,
        int Slot,
        long Uid,
        int ItemId);

    /// <summary>
    /// Mask and lock icon drawn over one slot, created hidden by AttachSlotLockOverlay.
    /// </summary>
    private sealed class SlotLockOverlay
    {
        public OfficialNineSlice Mask;
        public OfficialNineSlice Icon;

        /// <summary>
        /// Hiding only toggles visibility; showing also sizes the mask to the slot and centres the
        /// 14×18 icon, so in a 50-pixel slot the icon sits at (18, 16). Nothing happens when either
        /// part is missing.
        /// </summary>
        public void SetLocked(bool locked, float slotSize)
        {
            if (Mask == null || Icon == null)
                return;
            Mask.Visible = locked;
            Icon.Visible = locked;
            if (!locked)
                return;
            OfficialSkinPresets.ApplyBox(Mask, 0f, 0f, slotSize, slotSize);
            Mask.RefreshVisual();
            OfficialSkinPresets.ApplyBox(Icon, (slotSize - 14f) * 0.5f, (slotSize - 18f) * 0.5f, 14f, 18f);
            Icon.RefreshVisual();
        }
    }
}
