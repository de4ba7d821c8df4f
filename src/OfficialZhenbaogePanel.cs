/*
 * Builds the trading window from a prebuilt Godot scene mounted through OfficialWholeUiHost:
 * unused scene nodes are hidden, kept controls are moved to fixed boxes, and buttons are bound to
 * tab, search, sort, coin-filter and paging handlers. _Ready builds the header, the browse subpage
 * and the sell workspace in that order, then applies the main-tab state and the wallet. The
 * private fields hold the shared view state (main tab, tree leaf, sort mode, page, sell
 * selections, sequence counters and the fee-preview cancellation source). OnOpened, Refresh and
 * the market update push each refresh only the view of the active main tab. OnClosed and _ExitTree
 * release the fee preview, and _ExitTree also releases the host.
 */
using DORSAREN;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using System;
using System.Text.Json;
using System.Threading;

/// <summary>@官服原始_client0_UI_ed2bc9fc09c0d6a41f0ef8aa834240db0c59efeaef466d373958f0674bf01e35 · 珍宝阁
/// <para>购买：装嵌 whole-ui-fc51d625f1d4e360d2f3fabdf8cd4b59（Subpage_）；货币卡、搜索、主 Tab 见主壳</para></summary>
public partial class OfficialZhenbaogePanel : DataBoundPanel
{
    private enum MainTab
    {
        Buy,
        Sale,
    }

    /// <summary>售卖主签：背包 / 召唤兽。</summary>
    private enum SellSubTab
    {
        Bag,
        Pet,
    }

    private enum SortMode
    {
        Default,
        LevelDesc,
        LevelAsc,
        PriceAsc,
        PriceDesc,
    }

    private enum TreeGroup
    {
        Equip,
        Pet,
        Props,
    }

    private enum TreeLeafId
    {
        AllItems,
        EquipAll,
        EquipWeapon,
        EquipArmor,
        EquipAccessory,
        EquipPet,
        PetAll,
        PetNormal,
        PetSpecial,
        PropAll,
        PropConsumable,
        PropMaterial,
    }

    public const int WINDOW_ID = 26;
    private const string OfficialMainScenePath = "res://client/scenes/ui/official_compiled/whole-ui-9955ff59b89cacab9fa6eb8b2ba4b961.tscn";

    private const string IconJadeSpec =
        "res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500";

    private const string HeadBgSpec =
        "res://client/assets/官服原始/81ffefb201178ee689b691149766cc394090903b51987e1180a19146e42ba05f.tp@官服原始_20261027_81:0x00001836:1944";

    private const string CardBgSpec =
        "res://client/assets/官服原始/46ae9b593e5dc3c21991f9c4f73867a77dddcc3556f4a59fb7106f7a263f8ca0.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000000B5:2464";

    private const string CardSelectedSpec =
        "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432";

    private const string CardPriceBoxSpec =
        "res://client/assets/官服原始/d4d9570970f9eb3cf82a67d6e354b6f7899f9983719de40732863f5e7ff83ba1.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001D:1284";

    private const string TreeParentBgSpec =
        "res://client/assets/官服原始/6e03f0fc519e86e69572414fc14f3bea03222cf8252978c77c8c2abfefec77b5.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000011E:1520";

    private const string TreeChildBtnSpec =
        "res://client/assets/官服原始/ee021a845816483ec744a2c94b248a582de2715cd33084a5cca11f9521e7e52f.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000277:20808";

    /// <summary>
    /// Fixed window and layout sizes in pixels. Two cards side by side take 299 + 8 + 299 = 606,
    /// inside the 608-wide browse list, and four rows take 4 × 90 + 3 × 6 = 378 of its 408 height.
    /// </summary>
    private const float WinW = 796f;
    private const float WinH = 594f;
    private const float CardW = 299f;
    private const float CardH = 90f;
    private const float CardGapX = 8f;
    private const float CardGapY = 6f;
    private const float BrowseListX = 150f;
    private const float BrowseListY = 126f;
    private const float BrowseListW = 608f;
    private const float BrowseListH = 408f;
    private const float TreeBtnW = 116f;
    private const float TreeParentH = 38f;
    private const float TreeChildH = 30f;
    private const float TreeGap = 3f;

    /// <summary>
    /// The sell layout sizes add up to its root box: the left column is 304 wide, then an 8 gap
    /// reaches SellRightX 312, and 312 + 460 = 772 = SellRootW. Vertically, SellMyTop 280 is
    /// SellFormH 274 plus 6, and 280 + 214 = 494 = SellRootH. Change them together.
    /// </summary>
    private const float SellRootX = 12f;
    private const float SellRootY = 90f;
    private const float SellRootW = 772f;
    private const float SellRootH = 494f;
    private const float SellLeftW = 304f;
    private const float SellRightX = 312f;
    private const float SellRightW = 460f;
    private const float SellFormH = 274f;
    private const float SellMyTop = 280f;
    private const float SellMyH = 214f;
    private const float MyListingCardW = 406f;
    private const float BagCellStep = 51f;
    /// <summary>
    /// Colors are packed 0xRRGGBB integers, the same form the kit buttons take in ColorRgb.
    /// </summary>
    private const int TreeGroupTextRgb = 0xB0C1F7;
    private const int TreeLeafNormalRgb = 0xB0BAE0;
    private const int TreeLeafHoverRgb = 0xECEFFF;

    /// <summary>
    /// Integer copies of the window size, truncated from the float constants: 796 × 594.
    /// </summary>
    public static int PANEL_W => (int)WinW;
    public static int PANEL_H => (int)WinH;

    protected override bool ShowTierBorder => false;

    protected override bool ShowTierBackground => false;

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WinW, WinH);

    /// <summary>
    /// These are the store fields Refresh responds to: the wallet is always re-synced there, and
    /// inventory and pet storage feed the sell bag grid and pet list.
    /// </summary>
    protected override StoreField[] DependsOn =>
        [StoreField.Inventory, StoreField.PetStorage, StoreField.Wallet];

    private static int ClientPageSize => 8;

    private static int ServerPageSize => 5;

    private static int MaxFilterPages => 10;

    /// <summary>
    /// With 20 cells per page and 10 pages, the sell bag view covers 200 slots.
    /// </summary>
    private static int BagGridCount => 20;

    private static int BagTotalPages => 10;

    /// <summary>
    /// Every scene-bound control below stays null if mounting fails or a node path is not found, so
    /// each use checks for null first.
    /// </summary>
    private OfficialWholeUiHost? _host;
    private Control? _panelChild;
    private Control? _subpage;
    private OfficialRichText? _richXianyu;
    private OfficialRichText? _richMoney;
    private OfficialInput? _searchInput;
    private OfficialButton? _btnBuyTab;
    private OfficialButton? _btnSaleTab;
    private OfficialScrollList? _treeScroll;
    private OfficialScrollBar? _treeBar;
    private OfficialScrollList? _browseScroll;
    private OfficialScrollBar? _browseBar;
    private OfficialButton? _btnSortDefault;
    private OfficialButton? _btnSortLevel;
    private OfficialButton? _btnSortPrice;
    private OfficialButton? _btnCoinFilter;
    private OfficialRichText? _browseStatusLabel;
    private OfficialInput? _pagerInput;
    private OfficialRichText? _pagerTotalText;
    private OfficialRichText? _pagerSummaryLabel;
    private OfficialButton? _btnPageLast;
    private OfficialButton? _btnPageNext;

    private Control? _sellRoot;
    /// <summary>
    /// Stored setters for tab and page controls of the sell workspace. Calling one with an index
    /// switches that control.
    /// </summary>
    private Action<int>? _setSellSubTab;
    private Control? _sellBagHost;
    private Control? _sellPetHost;
    private Action<int>? _setSellBagPage;
    private OfficialRichText? _sellBagEmptyHint;
    private OfficialScrollList? _sellPetScroll;
    private OfficialItemSlot? _previewItemSlot;
    private OfficialNineSlice? _previewPetBg;
    private TextureRect? _previewPetAvatar;
    private OfficialRichText? _sellSelectedTitle;
    private OfficialRichText? _sellSelectedMeta;
    private OfficialRichText? _sellQuotaLabel;
    private Action<int>? _setSellCoinTab;
    private OfficialRichText? _sellPriceLabel;
    private OfficialInput? _sellPriceInput;
    private OfficialRichText? _sellQtyLabel;
    private OfficialNumberStepper? _sellQtyStepper;
    private OfficialRichText? _sellQtyHint;
    private OfficialRichText? _sellFeeTotalLabel;
    private OfficialRichText? _sellFeeListingLabel;
    private OfficialRichText? _sellFeeTaxLabel;
    private OfficialRichText? _sellFeeNetLabel;
    private OfficialRichText? _sellRuleHintLabel;
    private OfficialButton? _btnSubmitList;
    private OfficialRichText? _myListingsHeader;
    private OfficialScrollList? _myListingsScroll;

    /// <summary>
    /// Defaults to Buy, so the first OnOpened takes the browse path and loads both the listings and
    /// my listings.
    /// </summary>
    private MainTab _mainTab = MainTab.Buy;
    private TreeLeafId _activeLeaf = TreeLeafId.AllItems;
    private SortMode _sortMode = SortMode.Default;
    /// <summary>
    /// Starts at 1, which matches the initial pager summary text created in SetupBrowseSubpage.
    /// </summary>
    private int _currentPage = 1;
    private int _totalMatchingCount;
    private long _selectedListingId;
    private bool _truncatedByMaxFetch;
    private int _browseSeq;
    private SellSubTab _sellSubTab = SellSubTab.Bag;
    private int _sellBagPage;
    private InventorySlotDto? _selectedBagSlot;
    private PetListItemDto? _selectedSellPet;
    private int _sellCoin;
    private MarketSellCatalogResponseDto? _sellCatalog;
    private int _sellCatalogSeq;
    private long _feePreviewSeq;
    /// <summary>
    /// Cancelled through CancelFeePreview on both close and tree exit, so a pending fee preview
    /// does not outlive the window.
    /// </summary>
    private CancellationTokenSource? _feePreviewCts;
    private MarketFeePreviewResponseDto? _feePreviewResp;
    private int _myListingsSeq;
    private bool _sellSubmitting;

    public override void _Ready()
    {
        // The window settings are assigned before base._Ready runs. Keep any new ones above that
        // call.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // Mounts the main scene with "ImageBg" as the named argument. On failure the method
        // returns at once, and none of the header, browse or sell controls are built.
        _host = OfficialWholeUiHost.Mount(this, OfficialMainScenePath, "ImageBg");
        if (_host == null)
        {
            GameLog.E("[OfficialZhenbaogePanel] 挂载官服主景失败");
            return;
        }

        _panelChild = _host.Field<Control>("PanelChild");
        if (_panelChild != null)
        {
            // With Ignore, this container takes no mouse events itself and lets them reach the
            // controls under it.
            _panelChild.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        // The host field lookup is tried first. The direct node path from the host root is the
        // fallback, and _subpage can still end up null, in which case SetupBrowseSubpage does
        // nothing.
        _subpage = _host.Field<Control>("PanelChild/Subpage_whole-ui-fc51d625f1d4e360d2f3fabdf8cd4b59")
                   ?? _host.Root?.GetNodeOrNull<Control>("PanelChild/Subpage_whole-ui-fc51d625f1d4e360d2f3fabdf8cd4b59");

        BuildMainHeader();
        SetupBrowseSubpage();
        BuildSellWorkspace();
        // Runs only after both the browse subpage and the sell workspace exist, because it sets
        // the state of the controls they create.
        ApplyMainTabUiState();
        SyncWalletUi();
        // The size is fixed only after all children are built, and centering comes last so it uses
        // that final size.
        CustomMinimumSize = Size = OfficialSkinPresets.Vec(WinW, WinH);
        CenterOnGameArea();
    }

    public override void _ExitTree()
    {
        // The fee preview is cancelled before the host is disposed. The host is then nulled, so
        // later calls see no host instead of a disposed one.
        CancelFeePreview();
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        CenterOnGameArea();
        // The push handler is registered each time the window opens. Pushes that arrive while the
        // window is hidden are dropped in OnMarketUpdatePush.
        MarketClient.RegisterUpdatePush(OnMarketUpdatePush);
        SyncWalletUi();
        if (_mainTab == MainTab.Sale)
        {
            RefreshSellTabData();
        }
        else
        {
            // Refreshes the current page instead of going back to page 1, so reopening keeps the
            // page the player was on.
            RefreshBrowseAsync(resetPage: false);
            RefreshMyListingsAsync();
        }
    }

    public override void OnClosed()
    {
        CancelFeePreview();
        TooltipManager.Instance?.HideTooltip();
        // Called without awaiting, so closing does not wait on the market client.
        MarketClient.ClosedAsync();
        base.OnClosed();
    }

    protected override void Refresh()
    {
        // The wallet is synced even while the window is hidden. Everything after the visibility
        // check is skipped then.
        SyncWalletUi();
        if (!IsVisibleInTree()) return;
        if (_mainTab == MainTab.Sale)
        {
            // On the Sale tab, the bag grid is re-rendered directly, while the pet list is
            // reloaded asynchronously. The Buy tab gets nothing from store changes here and relies
            // on the market push instead.
            if (_sellSubTab == SellSubTab.Bag)
            {
                RenderSellBagGrid();
            }
            else
            {
                LoadSellPetsAsync();
            }
        }
    }

    private void OnMarketUpdatePush(MarketUpdatePushDto push)
    {
        if (!IsVisibleInTree())
        {
            return;
        }
        // A push on the Sale tab refreshes only the player's own listings. On the Buy tab it
        // reloads the browse list and keeps the current page.
        if (_mainTab == MainTab.Sale)
        {
            RefreshMyListingsAsync();
        }
        else
        {
            RefreshBrowseAsync(resetPage: false);
        }
    }

    private void BuildMainHeader()
    {
        if (_host?.Root == null) return;
        // Header nodes this window does not use are hidden, leaving the currency display, search,
        // close and the two main tab buttons.
        _host.HideNodes(
            "RichLabelTitle", "ButtonQuestionMark", "ButtonCollect", "ButtonRetrieveItem",
            "ImageIconRetrieveItem", "ImageRetrieveItemRedDot", "ButtonMessage", "ImageIconMessage",
            "ButtonChangeMallSmall", "ButtonChangeMallBig", "ButtonInWnd", "ButtonOutWnd", "ButtonHideWnd", "ButtonPublicity");

        _richXianyu = _host.Field<OfficialRichText>("RichLabelXianyuText");
        _richMoney = _host.Field<OfficialRichText>("RichLabelMoneyText");
        var imgXianyuBg = _host.Field<Control>("ImageXianyuBg");
        // Currency widgets are placed by ApplyBox as x, y, width, height. For example, the first
        // text background ends at 204 + 112 = 316, and the money group starts after it at 324.
        if (imgXianyuBg != null) OfficialSkinPresets.ApplyBox(imgXianyuBg, 196, 10, 26, 26);
        var imgXianyuIcon = _host.Field<Control>("ImageXianyuIcon");
        if (imgXianyuIcon != null) OfficialSkinPresets.ApplyBox(imgXianyuIcon, 198, 13, 21, 22);
        var imgXianyuTextBg = _host.Field<Control>("ImageXianyuTextBg");
        if (imgXianyuTextBg != null) OfficialSkinPresets.ApplyBox(imgXianyuTextBg, 204, 11, 112, 24);
        if (_richXianyu != null) OfficialSkinPresets.ApplyBox(_richXianyu, 222, 15, 90, 22);
        var imgMoneyBg = _host.Field<Control>("ImageMoneyBg");
        if (imgMoneyBg != null) OfficialSkinPresets.ApplyBox(imgMoneyBg, 324, 10, 26, 26);
        var imgMoneyIcon = _host.Field<Control>("ImageMoneyIcon");
        if (imgMoneyIcon != null) OfficialSkinPresets.ApplyBox(imgMoneyIcon, 326, 13, 22, 22);
        var imgMoneyTextBg = _host.Field<Control>("ImageMoneyTextBg");
        if (imgMoneyTextBg != null) OfficialSkinPresets.ApplyBox(imgMoneyTextBg, 332, 11, 194, 24);
        if (_richMoney != null) OfficialSkinPresets.ApplyBox(_richMoney, 352, 15, 146, 22);

        // This button only shows a two-second toast. It opens nothing.
        var btnGet = _host.BindButton("ButtonXianyuGet", () => ToastManager.Instance?.ShowToast("提示", "银两可通过日常任务、摆摊或珍宝阁出售获取", 2.0f, 0.4f, true));
        if (btnGet != null) OfficialSkinPresets.ApplyBox(btnGet, 501, 10, 25, 25);
        _host.BindButton("ButtonClose", RequestClose);

        // The search field is a kit input created under the host root under the name
        // "ZbgSearchInput", not a node of the scene.
        _searchInput = OfficialSkinPresets.EnsureKitChild<OfficialInput>(_host.Root!, "ZbgSearchInput", "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        _searchInput.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/cba11c4ec34e19237ed8b383e509c8c519db4f3b5419631b30df0c106b3f7ebb.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000329:1472");
        _searchInput.BgStretchFlag = 3;
        _searchInput.BgPatchMargins = OfficialSkinPresets.SearchInputBgPatch;
        _searchInput.PlaceholderText = "搜索物品/宠物";
        _searchInput.FontSize = 16;
        _searchInput.ColorRgb = 0x121423;
        _searchInput.PlaceholderColorRgb = 0x121423;
        _searchInput.EdgeColorRgb = 0x1A120B;
        _searchInput.EdgeLen = 0;
        _searchInput.MaxLength = 32;
        // Pressing Enter in the field runs the same OnSearchTriggered handler as the search
        // button.
        _searchInput.Submitted += _ => OnSearchTriggered();
        OfficialSkinPresets.ApplyBox(_searchInput, 534, 10, 122, 26);

        var btnSearch = _host.BindButton("ButtonSearch", OnSearchTriggered, "搜索");
        if (btnSearch != null) OfficialSkinPresets.ApplyBox(btnSearch, 660, 11, 46, 24);

        // The reset button is also created in code and calls OnResetFilterPressed.
        var btnReset = OfficialModalHelper.CreatePresetButton(_host.Root!, "ZbgButtonResetSearch", "重置", 710, 11, 42, 24, OnResetFilterPressed);
        OfficialSkinPresets.StylePresetButton(btnReset,
            "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916",
            OfficialSkinPresets.BlueSquareButtonPatch,
            goldLightBg: false);

        // Both tab buttons go through ConfigureMainTabButton, which puts them in one selection
        // group.
        _btnBuyTab = _host.BindButton("ButtonBuy", () => SwitchMainTab(MainTab.Buy), "我要购买");
        _btnSaleTab = _host.BindButton("ButtonSale", () => SwitchMainTab(MainTab.Sale), "我要出售");
        ConfigureMainTabButton(_btnBuyTab);
        ConfigureMainTabButton(_btnSaleTab);
    }

    /// <summary>
    /// Sets checkable mode, the shared "zbg_main_tab" selection group, colors and edge settings,
    /// then calls RefreshVisual so the changed properties are shown. A null button is skipped.
    /// </summary>
    private static void ConfigureMainTabButton(OfficialButton? btn)
    {
        if (btn == null) return;
        btn.CheckMode = 2;
        btn.SelectionGroup = "zbg_main_tab";
        btn.ColorRgb = 0xF5EED8;
        btn.ColorEnterRgb = 0xFFD966;
        btn.ColorCheckRgb = 0x121423;
        btn.EdgeColorRgb = 0x1A120B;
        btn.EdgeLen = 1;
        btn.EdgeLenCheck = 0;
        btn.RefreshVisual();
    }

    private void SetupBrowseSubpage()
    {
        // Without the subpage, no sort, filter, tree, list or pager controls are bound, and those
        // fields stay null.
        if (_subpage == null) return;
        // Applies SetSubpageIgnore to the subpage root "." and its container panels. The following
        // call hides the scene panels this window does not use.
        SetSubpageIgnore(".", "PanelRight", "PanelLeft",
            "PanelRight/PanelDefaultPanel", "PanelRight/PanelLevelPanel", "PanelRight/PanelPricePanel",
            "PanelRight/PanelStarPanel", "PanelRight/PanelTimePanel", "PanelRight/PanelKuaFuPanel",
            "PanelRight/PanelPagerPanel", "PanelRight/PanelQuickBuyPanel", "PanelRight/PanelTypePanel");
        HideSubpageNodes(
            "PanelRight/PanelQuickBuyPanel", "PanelRight/PanelTypePanel", "PanelRight/ScrollPanelTab3",
            "PanelRight/PanelStarPanel", "PanelRight/PanelTimePanel", "PanelRight/PanelKuaFuPanel",
            "PanelRight/PanelLevelPanel/PanelDdlLevel", "PanelRight/PanelPricePanel/PanelDdlPrice",
            "PanelRight/PanelLevelPanel/ScrollPanelMobileTouchPanel", "PanelRight/PanelLevelPanel/ImageSide",
            "PanelRight/PanelLevelPanel/ButtonLevel2",
            "PanelRight/PanelPagerPanel/RichLabelRichLabel1", "PanelRight/PanelPagerPanel/RichLabelRichLabel2",
            "ButtonBack", "ImageBack");

        // Default sets the sort directly, while level and price go through toggle handlers.
        // UpdateSortButtonsVisual at the end shows the starting sort mode.
        _btnSortDefault = BindSubButton("PanelRight/PanelDefaultPanel/ButtonDefault", () => OnSortClicked(SortMode.Default), "默认");
        _btnSortLevel = BindSubButton("PanelRight/PanelLevelPanel/ButtonLevel", ToggleLevelSort, "等级");
        _btnSortPrice = BindSubButton("PanelRight/PanelPricePanel/ButtonPrice", TogglePriceSort, "价格");
        // These are the sub-panels of the three sort buttons. Only the buttons stay visible.
        HideSubpageNodes("PanelRight/PanelDefaultPanel/PanelDefault", "PanelRight/PanelLevelPanel/PanelLevel", "PanelRight/PanelPricePanel/PanelPrice");

        var right = _subpage.GetNodeOrNull<Control>("PanelRight");
        if (right != null)
        {
            // The coin filter button and the status label are added under PanelRight in code. The
            // filter button starts with the caption "货币:全部" and calls CycleCoinFilter.
            _btnCoinFilter = OfficialModalHelper.CreatePresetButton(right, "ZbgBtnCoinFilter", "货币:全部",
                656, 58,
                BrowseListY, 24, CycleCoinFilter);
            _browseStatusLabel = OfficialModalHelper.CreateRichLabel(right, "ZbgBrowseStatus", 154, 98, 602, 24, "", 16, 0, true, 0x5C3A1E, 1);
        }

        _treeScroll = _subpage.GetNodeOrNull<OfficialScrollList>("PanelLeft/ScrollPanelMobileTab");
        _treeBar = _subpage.GetNodeOrNull<OfficialScrollBar>("PanelLeft/PanelLeftBar/VScrollSingleBar");
        // The bar is bound only if both the tree list and its bar were found. The up and down
        // buttons move the tree by 72 pixels per press.
        if (_treeScroll != null && _treeBar != null) _treeScroll.BindScrollBar(_treeBar);
        BindSubButton("PanelLeft/PanelLeftBar/ButtonUp", () => NudgeScroll(_treeScroll, -72f));
        BindSubButton("PanelLeft/PanelLeftBar/ButtonDown", () => NudgeScroll(_treeScroll, 72f));

        // Scene-supplied children of the tree list are cleared before RebuildCategoryTree fills
        // it.
        ClearScrollChildren(_treeScroll);
        RebuildCategoryTree();

        _browseScroll = _subpage.GetNodeOrNull<OfficialScrollList>("PanelRight/ScrollPanelTab4");
        _browseBar = _subpage.GetNodeOrNull<OfficialScrollBar>("PanelRight/PanelPanel/VScrollSingleBar");
        if (_browseScroll != null)
        {
            // The browse list is moved to the BrowseList box (150, 126, 608 × 408) before its bar
            // is bound. Its up and down buttons step 120 pixels.
            OfficialSkinPresets.ApplyBox(_browseScroll, BrowseListX, BrowseListY, BrowseListW, BrowseListH);
            if (_browseBar != null) _browseScroll.BindScrollBar(_browseBar);
        }

        BindSubButton("PanelRight/PanelPanel/ButtonUp", () => NudgeScroll(_browseScroll, -120f));
        BindSubButton("PanelRight/PanelPanel/ButtonDown", () => NudgeScroll(_browseScroll, 120f));
        var pager = _subpage.GetNodeOrNull<Control>("PanelRight/PanelPagerPanel/PanelPager");
        if (pager != null) OfficialSkinPresets.ApplyBox(pager, 292, 549, 466, 28);

        _pagerInput = _subpage.GetNodeOrNull<OfficialInput>("PanelRight/PanelPagerPanel/PanelPager/EditSjfEdit");
        if (_pagerInput != null)
        {
            OfficialSkinPresets.ApplyBox(_pagerInput, 4, 1, 52, 26);
            // The page input is made editable, and Enter runs the same jump as the jump button.
            _pagerInput.IsReadOnly = false;
            _pagerInput.FontSize = 16;
            _pagerInput.Submitted += _ => OnJumpPagePressed();
        }
        _pagerTotalText = _subpage.GetNodeOrNull<OfficialRichText>("PanelRight/PanelPagerPanel/PanelPager/RichLabelText");
        if (_pagerTotalText != null) OfficialSkinPresets.ApplyBox(_pagerTotalText, 60, 3, 52, 24);
        var pagerPanel = _subpage.GetNodeOrNull<Control>("PanelRight/PanelPagerPanel");
        if (pagerPanel != null)
        {
            // The summary label is created with "第 1/1 页", the starting state before any page
            // count is loaded.
            _pagerSummaryLabel = OfficialModalHelper.CreateRichLabel(pagerPanel, "ZbgPagerSummary", 154, 552, 136, 24, "第 1/1 页", 16, 0, true, 0x5C3A1E, 1);
        }

        var btnJump = BindSubButton("PanelRight/PanelPagerPanel/PanelPager/ButtonJump", OnJumpPagePressed, "跳转");
        if (btnJump != null)
        {
            OfficialSkinPresets.ApplyBox(btnJump, 114, 0, 68, 26);
            btnJump.SetCaption("跳转");
        }
        // The previous and next buttons call ChangeBrowsePage with -1 and +1. SetCaption is
        // applied again after BindSubButton.
        _btnPageLast = BindSubButton("PanelRight/PanelPagerPanel/PanelPager/ButtonLast", () => ChangeBrowsePage(-1), "上一页");
        if (_btnPageLast != null)
        {
            OfficialSkinPresets.ApplyBox(_btnPageLast, 278, 0, 88, 26);
            _btnPageLast.SetCaption("上一页");
        }
        _btnPageNext = BindSubButton("PanelRight/PanelPagerPanel/PanelPager/ButtonNext", () => ChangeBrowsePage(1), "下一页");
        if (_btnPageNext != null)
        {
            OfficialSkinPresets.ApplyBox(_btnPageNext, 374, 0, 88, 26);
            _btnPageNext.SetCaption("下一页");
        }

        // Both calls run after every sort and pager control is bound, so the initial sort mode and
        // page show on the first frame.
        UpdateSortButtonsVisual();
        UpdatePagerUi();
    }
}
