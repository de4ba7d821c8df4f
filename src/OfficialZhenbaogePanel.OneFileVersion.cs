/*
 * Runs a market panel with two workspaces that it builds at runtime as children of itself. The
 * browse page has a search box, a collapsible category tree, sort and coin-filter pills, a
 * scrolling listing grid and a pager. The sell page has a bag grid, a pet list, a preview well,
 * price and quantity inputs, fee lines and a submit button. _mainTab decides which page is
 * visible, and Refresh and SwitchMainTab start either LoadListingsAsync or RefreshSellTabData
 * without awaiting it. Button handlers change browse state (_activeLeaf, _sortMode, _coinFilter,
 * _keyword, _currentPage) and then reload, while the sell click handlers keep at most one of a bag
 * slot or a pet selected. Sequence counters let late async results be dropped, and _Ready must
 * build every node before OnOpened and Refresh read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Item;

/// <summary>珍宝阁官方皮肤面板（市集浏览 / 上架）。</summary>
/// <remarks>
/// <para>在 <c>store</c> 标签首页的人物信息栏展开：两 / 三级品类（道具 / 召唤兽）、价格等排序与 10 条分页。</para>
/// </remarks>
public partial class OfficialZhenbaogePanel : DataBoundPanel
{
    /// <summary>
    /// Buy shows _subpage (the browse page) and Sale shows _sellRoot; ApplyMainTabUiState derives
    /// both visibilities and the Chosen state of the two header tabs from this value.
    /// </summary>
    private enum MainTab
    {
        Buy,
        Sale,
    }

    /// <summary>售卖主签：背包 / 召唤兽。</summary>
    private enum SellSubTab
    {
        /// <summary>
        /// Bag draws the 5-column bag grid; Pet makes RenderSellPetsList draw rows and
        /// RefreshSellTabData fetch pets, and a pet selection only counts while this is Pet.
        /// </summary>
        Bag,
        Pet,
    }

    /// <summary>
    /// Level and price each have two directions. From any other mode, ToggleLevelSort enters
    /// LevelDesc and TogglePriceSort enters PriceAsc. Any value other than Default makes
    /// NeedsClientSubFilterOrSort return true.
    /// </summary>
    private enum SortMode
    {
        Default,
        LevelDesc,
        LevelAsc,
        PriceAsc,
        PriceDesc,
    }

    /// <summary>
    /// Key of _treeExpanded, with one value for each collapsible branch that BuildCategoryTree
    /// creates.
    /// </summary>
    private enum TreeGroup
    {
        Equip,
        Pet,
        Props,
    }

    /// <summary>
    /// The chosen leaf is kept in _activeLeaf. AllItems is the standalone leaf below the three
    /// branches and is also the reset value. Every other id belongs to one branch.
    /// </summary>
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

    /// <summary>
    /// Read once in _Ready, together with ShowTierBackground, when SetupTierChrome passes both to
    /// PanelChrome.ApplyToPanel.
    /// </summary>
    [Export]
    public bool ShowTierBorder { get; set; } = true;

    [Export]
    public bool ShowTierBackground { get; set; } = true;

    /// <summary>
    /// Used for the chrome in _Ready and again in OnOpened for the rectangle written into the
    /// parent's placement map, so it sets both the drawn size and the placed size.
    /// </summary>
    [Export]
    public Vector2 FixedSize { get; set; } = new Vector2(720, 580);

    private PanelContainer _panelChild = null!;
    private Control _subpage = null!;

    /// <summary>
    /// Header readouts for the two currencies. Each carries its icon as ImageTexture, and
    /// SyncWalletUi rewrites its text on every refresh.
    /// </summary>
    private MarketRichLabel _richXianyu = null!;
    private MarketRichLabel _richMoney = null!;

    private LineEdit _searchInput = null!;
    /// <summary>
    /// Header tab buttons. ConfigureMainTabButton sets their textures and ApplyMainTabUiState flips
    /// Chosen, so exactly one of the two is chosen after each state apply.
    /// </summary>
    private StoreExtraButton _btnBuyTab = null!;
    private StoreExtraButton _btnSaleTab = null!;

    /// <summary>
    /// Its first child is the VBox tree root, and RebuildCategoryTree reaches that root through
    /// GetChild(0).
    /// </summary>
    private ScrollContainer _treeScroll = null!;
    private OfficialScrollBarSkin? _treeBar;
    private ScrollContainer _browseScroll = null!;
    private OfficialScrollBarSkin? _browseBar;

    /// <summary>
    /// These hold the browse page's copies only. When BuildTrioBar builds the sell page's bar it
    /// leaves these fields alone, so the visual update methods restyle only the browse bar.
    /// </summary>
    private StoreExtraButton _btnSortDefault = null!;
    private StoreExtraButton _btnSortLevel = null!;
    private StoreExtraButton _btnSortPrice = null!;
    private StoreExtraButton _btnCoinFilter = null!;
    private Label _browseStatusLabel = null!;

    private LineEdit _pagerInput = null!;
    private Label _pagerTotalText = null!;
    private Label _pagerSummaryLabel = null!;
    /// <summary>
    /// Steps back one page through ChangeBrowsePage(-1), and _btnPageNext steps forward one page;
    /// both are disabled at the matching end by UpdatePagerUi.
    /// </summary>
    private StoreExtraButton _btnPageLast = null!;
    private StoreExtraButton _btnPageNext = null!;

    // ---- 售卖界面（upload-item-spec 3.3.2） ----
    private Control _sellRoot = null!;
    /// <summary>长宽均为 2 个格子间距的方形道具框。</summary>
    private ItemSlotButton _previewItemSlot = null!;
    /// <summary>召唤兽售卖：品级色底（灰 / 绿 / 紫）。</summary>
    private TextureRect _previewPetBg = null!;
    private TextureRect _previewPetAvatar = null!;
    private Label _sellSelectedTitle = null!;
    private Label _sellSelectedMeta = null!;
    private Label _sellQuotaLabel = null!;
    private Label _sellPriceLabel = null!;
    /// <summary>
    /// Holds raw integer text. UpdateSellFormPreview, SyncSellPriceInputColor, the fee-preview
    /// staleness check and submit each parse it again with long.TryParse.
    /// </summary>
    private LineEdit _sellPriceInput = null!;
    private Label _sellQtyLabel = null!;
    private Control _sellQtyStepper = null!;
    /// <summary>
    /// Nullable because it comes out of BuildQtyStepper as an out parameter. UpdateSellFormPreview
    /// toggles whether it can be edited and resets its text to 1.
    /// </summary>
    private LineEdit? _sellQtyInput;
    private Label _sellQtyHint = null!;
    private Label _sellFeeTotalLabel = null!;
    private Label _sellFeeListingLabel = null!;
    private Label _sellFeeTaxLabel = null!;
    private Label _sellFeeNetLabel = null!;
    private Label _sellRuleHintLabel = null!;
    private StoreExtraButton _btnSubmitList = null!;
    private Label _myListingsHeader = null!;
    private ScrollContainer _myListingsScroll = null!;
    /// <summary>
    /// RenderSellBagGrid places each cell at an absolute position inside this host. The host shares
    /// its parent rectangle with _sellPetScroll.
    /// </summary>
    private GridContainer _sellBagHost = null!;
    private GridContainer _sellPetHost = null!;
    private Label _sellBagEmptyHint = null!;
    private ScrollContainer _sellPetScroll = null!;

    private MainTab _mainTab = MainTab.Buy;
    /// <summary>
    /// Set by tree leaves and by the reset. NeedsClientSubFilterOrSort asks MarketCategoryCatalog
    /// whether this value is a sub-category leaf.
    /// </summary>
    private TreeLeafId _activeLeaf = TreeLeafId.AllItems;
    /// <summary>
    /// Outlives RebuildCategoryTree. BuildTreeSection reads it to restore each branch's open state
    /// and uses defaultExpanded only for groups never toggled.
    /// </summary>
    private readonly Dictionary<TreeGroup, bool> _treeExpanded = new();
    private SortMode _sortMode = SortMode.Default;
    /// <summary>
    /// OnOpened and SetSellCoin both overwrite this from _sellCoin, so picking a sell currency also
    /// changes the browse coin filter.
    /// </summary>
    private MarketCoinFilter _coinFilter = MarketCoinFilter.All;
    private string _keyword = "";

    /// <summary>
    /// 1-based. ChangeBrowsePage and OnJumpPagePressed clamp it into [1, _totalPages] before
    /// reloading.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    private int _totalMatchingCount;
    private long _selectedListingId = -1L;

    private bool _truncatedByMaxFetch;
    private long _browseSeq;

    private SellSubTab _sellSubTab = SellSubTab.Bag;
    /// <summary>
    /// 1-based bag page, clamped to [1, BagPage.Max] in both SelectSellBagPage and
    /// RenderSellBagGrid.
    /// </summary>
    private int _sellBagPage = 1;
    /// <summary>
    /// Stored as the int of an XyqMoneyType. Every label and price-limit lookup treats
    /// XIANGYUN_COIN as 灵玉 and any other value as 现金.
    /// </summary>
    private int _sellCoin = (int)XyqMoneyType.XIANGYUN_COIN;
    /// <summary>
    /// The bag click handlers keep at most one of these two selections set. When both are null the
    /// form shows 未选择 and fee queries are sent with price 0.
    /// </summary>
    private ItemSlotName? _selectedBagSlot;
    private PetData? _selectedSellPet;
    /// <summary>刷新操作版本号。</summary>
    private long _sellCatalogSeq;
    /// <summary>
    /// Holds the last fee preview, stored only after every staleness check in UpdateSellFeePreview
    /// has passed.
    /// </summary>
    private MarketFeePreviewResponseDto? _feePreviewResp;
    /// <summary>
    /// CancelFeePreview increments this. UpdateSellFeePreview drops its response when the seq it
    /// was given no longer equals this.
    /// </summary>
    private long _feePreviewSeq;
    private long _myListingsSeq;
    /// <summary>
    /// True from just before a listing request until its finally block. While it is true,
    /// RefreshSellTabData and another submit return at once, and the price input loses its colour
    /// override.
    /// </summary>
    private bool _sellSubmitting;

    /// <summary>
    /// Builds every node before OnOpened and Refresh run, because ApplyMainTabUiState returns early
    /// until _subpage and _sellRoot exist, and Refresh writes to the header labels and pager.
    /// </summary>
    public override void _Ready()
    {
        SetupTierChrome(_panelChild);
        BuildMainHeader();
        ConfigureMainTabButton(_btnBuyTab);
        ConfigureMainTabButton(_btnSaleTab);
        SetupBrowseSubpage();
        BuildSellWorkspace();
        // Hidden here. ApplyMainTabUiState sets visibility from _mainTab the next time it runs
        // with both roots present.
        _subpage.Visible = false;
        OnOpened();
        Refresh();
    }

    /// <summary>
    /// Calls OnClosed before the base method, so the loop preview paused in OnOpened is resumed
    /// whenever the panel leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        UnsubscribeFromGameData();
        OnClosed();
        base._ExitTree();
    }

    public override void OnOpened()
    {
        // Paired with ResumeLoopPreview in OnClosed, which _ExitTree also calls.
        OfficialMonitorControllers.PauseLoopPreview(this);
        // 盒贴图没有 config.json 烘焙坐标，打开时要按 FixedSize 把自身矩形写进父节点坐标表
        OfficialLegacyPlacement.ApplyFromParentMap(this, FixedSize);
        MarketCategoryCatalog.Init();
        // The browse filter is taken from the sell currency each time the panel opens, replacing
        // the initial All.
        _coinFilter = MarketCoinUtil.ToFilter(_sellCoin);
        // Not awaited, so OnOpened returns before the listings arrive.
        _ = RefreshMyListingsAsync();
    }

    public override void OnClosed()
    {
        OfficialMonitorControllers.ResumeLoopPreview(this);
    }

    /// <summary>
    /// Public entry point that does nothing until the node is ready. It subscribes only when
    /// GameData.Instance exists, reapplies tab visibility and wallet text, then starts the load for
    /// the active tab.
    /// </summary>
    public void Refresh()
    {
        if (!IsNodeReady())
        {
            return;
        }

        if (GameData.Instance != null)
        {
            SubscribeGameDataOnce();
        }

        ApplyMainTabUiState();
        SyncWalletUi();
        // The conditional only chooses which task to start, and the resulting Task is discarded
        // rather than awaited.
        _ = _mainTab == MainTab.Buy ? LoadListingsAsync() : RefreshSellTabData();
    }

    // ---------- 构建 ----------

    private void BuildMainHeader()
    {
        // Created here with their currency icons; the money label also gets a custom image
        // position. Text arrives later from SyncWalletUi.
        _richXianyu = new MarketRichLabel
        {
            ImageTexture = XiangyunIcon(),
            VisibleChars = 0,
            FitContent = true,
        };
        _richMoney = new MarketRichLabel
        {
            ImageTexture = MoneyIcon(),
            VisibleChars = 0,
            SetImagePosition = MoneyImagePosition,
            FitContent = true,
        };
    }

    /// <summary>
    /// Gives a header tab its normal, hover and chosen store textures, each fetched through
    /// EnsureChildTexture with this panel as owner.
    /// </summary>
    private void ConfigureMainTabButton(StoreExtraButton btn)
    {
        btn.Basemap = PanelTextures.EnsureChildTexture(this, PanelTextures.StoreItemNormal);
        btn.HoverMap = PanelTextures.EnsureChildTexture(this, PanelTextures.StoreItemHover);
        btn.PressedMap = PanelTextures.EnsureChildTexture(this, PanelTextures.StoreItemChosen);
    }

    /// <summary>
    /// Reuses a child named Subpage if the scene has one, otherwise creates it. Either way it ends
    /// up a direct child with mouse input ignored, so clicks reach the widgets inside it.
    /// </summary>
    private void SetupBrowseSubpage()
    {
        _subpage = GetNodeOrNull<Control>("Subpage") ?? new Control
        {
            Name = "Subpage",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // A node found by GetNodeOrNull is already this panel's child, so only a freshly created
        // node with no parent is cleared and added.
        if (_subpage.GetParent() != this)
        {
            StoreLeafLayout.ClearLoopMonitorChildren(_subpage);
            AddChild(_subpage);
        }
        _subpage.MouseFilter = MouseFilterEnum.Ignore;
        PanelTextures.ApplyStoreLeafBase(_subpage);

        // 两列整体下移（沿用原树顶锚点 42）；搜索框在 panel 顶部尺寸区域 (129,17)-(487,50) 内垂直居中
        var browseTop = 42f;

        // 主签已在顶层切换为「珍宝阁」，道具页内不再单独绘制可点击的「道具」标题与下划线。
        var searchWrap = StoreComponents.InputContain(this, _subpage);
        searchWrap.SetPosition(new Vector2(129f, 17f));
        searchWrap.SetSize(new Vector2(358f, 33f));
        // Width is the 358px wrapper minus the horizontal padding and right inset reserved by
        // StoreComponents, leaving room for the 72px search button.
        _searchInput = StoreComponents.MakeInput(
            searchWrap,
            "搜索物品…",
            new Vector2(358 - StoreComponents.InputPadX - StoreComponents.InputRightInset, 24));
        // Pressing Enter in the field and pressing the 搜索 button both go to OnSearchTriggered.
        _searchInput.TextSubmitted += _ => OnSearchTriggered();
        StoreComponents.MakeInputRightButton(this, searchWrap, "搜索", OnSearchTriggered, new Vector2(72, 26));

        // Most rows below take their Y from browseTop (42). The search box and the status label
        // use fixed coordinates instead.
        StoreComponents.MakeDivider(_subpage, new Vector2(424f, browseTop), new Vector2(872f, 2f));

        // The tree scroll (415x515) sits in a 448x524 frame 10px below the divider. The skinned
        // bar's rectangle is given in subpage coordinates, not relative to the frame.
        var treeFrame = StoreComponents.Frame(this, _subpage, new Vector2(424f, browseTop + 10f),
            new Vector2(448f, 524f), new Color(1f, 0.95f, 0.85f, 0.95f), new Color(0.55f, 0.35f, 0.15f, 1f));
        _treeScroll = StoreComponents.ScrollContain(this, treeFrame, new Vector2(415f, 515f));
        _treeBar = OfficialScrollBarSkin.Attach(this, _treeScroll, new Rect2(431f, browseTop + 10f, 11f, 524f));
        HideDefaultScrollBars(_treeScroll);
        var treeRoot = StoreComponents.VBox(this, _treeScroll, new Vector2(405f, 0f));
        // treeTop is passed down so that a later branch toggle can rebuild the whole tree with the
        // same value.
        BuildCategoryTree(treeRoot, browseTop);

        // The left column holds the titled card, the sort/filter bar, the listing grid with its
        // own skinned bar and a status line. The pager and the rules banner fill the right column.
        StoreComponents.SectionCard(this, _subpage, new Vector2(-40f, browseTop - 6f), new Vector2(404f, 540f), "全 部 商 品");
        BuildTrioBar(new Vector2(4f, browseTop + 40f), new Vector2(432f, 56f), isSale: false);
        // BuildScrollGrid returns the scroll, not the grid; the listing grid is created as that
        // scroll's child.
        _browseScroll = BuildScrollGrid(_subpage, new Vector2(64f, browseTop + 100f), new Vector2(434f, 384f));
        _browseBar = OfficialScrollBarSkin.Attach(this, _browseScroll, new Rect2(496f, browseTop + 108f, 11f, 364f));
        _browseStatusLabel = StoreComponents.WrapLabel(this, _subpage, new Vector2(440f, 492f), new Vector2(408f, 50f),
            "正在加载…", 13, new Color(0.81f, 0.42f, 0.18f), false);
        BuildPagerBar(new Vector2(534f, browseTop - 6f), new Vector2(354f, 384f));
        BuildRuleBanner(new Vector2(534f, browseTop + 400f), new Vector2(354f, 136f));
    }

    /// <summary>
    /// Builds the three branches in a fixed order, a 4px spacer, then the standalone 全部道具 leaf.
    /// RebuildCategoryTree calls it again after every branch toggle, recreating every node under
    /// the tree root.
    /// </summary>
    private void BuildCategoryTree(VBoxContainer parent, float treeTop)
    {
        // Equip starts open and the other branches start closed, unless _treeExpanded already
        // holds a saved state for that group.
        BuildTreeSection(parent, treeTop, "装备", TreeGroup.Equip, new[]
        {
            (TreeLeafId.EquipAll, "全部"),
            (TreeLeafId.EquipWeapon, "武器"),
            (TreeLeafId.EquipArmor, "防具"),
            (TreeLeafId.EquipAccessory, "饰品"),
            (TreeLeafId.EquipPet, "装备宠"),
        }, defaultExpanded: true);

        BuildTreeSection(parent, treeTop, "召唤兽", TreeGroup.Pet, new[]
        {
            (TreeLeafId.PetAll, "全部"),
            (TreeLeafId.PetNormal, "普通宠"),
            (TreeLeafId.PetSpecial, "特殊宠"),
        }, defaultExpanded: false);

        BuildTreeSection(parent, treeTop, "道具", TreeGroup.Props, new[]
        {
            (TreeLeafId.PropAll, "全部"),
            (TreeLeafId.PropConsumable, "消耗品"),
            (TreeLeafId.PropMaterial, "材料"),
        }, defaultExpanded: false);

        var gap = new Control
        {
            Name = "Gap",
            CustomMinimumSize = new Vector2(0f, 4f),
            FocusMode = FocusModeEnum.None,
        };
        parent.AddChild(gap);

        var allItemsLeaf = StoreComponents.TreeLeaf(this, parent, "全部道具");
        // Choosing a leaf clears the keyword and the search text, so the category loads without a
        // search term. The sort mode and coin filter are kept.
        allItemsLeaf.Pressed += () =>
        {
            _activeLeaf = TreeLeafId.AllItems;
            _keyword = "";
            _searchInput.Text = "";
            NudgeScroll(_treeScroll);
            ApplyMainTabUiState();
            _ = LoadListingsAsync();
        };
    }

    /// <summary>
    /// Each branch is a header button plus a VBox of leaves named after the group. Leaves are
    /// created only when the branch is open, and the open state is recorded in _treeExpanded so
    /// rebuilds keep it.
    /// </summary>
    private void BuildTreeSection(VBoxContainer parent, float treeTop, string title, TreeGroup group,
        (TreeLeafId id, string label)[] leaves, bool defaultExpanded)
    {
        var header = StoreComponents.TreeBranch(this, parent, title);
        var items = new VBoxContainer { Name = $"{group}Items" };
        items.AddThemeConstantOverride("separation", 3);
        parent.AddChild(items);

        header.Pressed += () =>
        {
            // A branch counts as open only if it is visible and already has leaves. Example: a
            // collapsed Pet branch (Visible false) gives expanded = true; an open Equip branch
            // with five leaves gives false.
            bool expanded = !(items.Visible && items.GetChildCount() > 0);
            SetChildrenVisible(this, items, expanded);
            items.Visible = expanded;
            // Saved before RebuildCategoryTree so that the recreated section reads it back through
            // the TryGetValue below.
            _treeExpanded[group] = expanded;
            EnsureSubTreeChildrenBuilt(items, leaves, expanded);
            HideSubpageNodes(this, _subpage);
            UnmarkSubpageIgnoreMouse(this, _subpage);
            // The whole tree is rebuilt, and each section is recreated with the open state
            // recorded just above.
            RebuildCategoryTree(treeTop);
            // Deferred calls run at idle time in the current frame, after this handler returns.
            // They repeat the subpage fix-up through the parameterless overload and nudge the tree
            // scroll once the rebuilt nodes exist.
            CallDeferred(nameof(HideSubpageNodes));
            CallDeferred(nameof(NudgeScroll), _treeScroll);
        };

        // A saved state overrides the caller's default, so a branch the user collapsed stays
        // collapsed after a rebuild.
        if (_treeExpanded.TryGetValue(group, out var savedExpanded))
        {
            defaultExpanded = savedExpanded;
        }
        items.Visible = defaultExpanded;
        if (defaultExpanded)
        {
            EnsureSubTreeChildrenBuilt(items, leaves, expanded: true);
        }
    }

    /// <summary>
    /// Returns without building when collapsing or when leaves already exist, so expanding a branch
    /// repeatedly never duplicates rows.
    /// </summary>
    private void EnsureSubTreeChildrenBuilt(VBoxContainer items, (TreeLeafId id, string label)[] leaves, bool expanded)
    {
        if (!expanded || items.GetChildCount() > 0)
        {
            return;
        }

        foreach (var (id, label) in leaves)
        {
            var leaf = StoreComponents.TreeLeaf(this, items, label);
            // A C# foreach variable is fresh on each iteration, so each handler captures its own
            // leaf id. The handler then follows the same steps as the 全部道具 leaf.
            leaf.Pressed += () =>
            {
                _activeLeaf = id;
                _keyword = "";
                _searchInput.Text = "";
                NudgeScroll(_treeScroll);
                ApplyMainTabUiState();
                _ = LoadListingsAsync();
            };
        }
    }

    /// <summary>
    /// Clears the tree scroll's first child and rebuilds all branches into it. The explicit cast
    /// throws if that child is not a VBoxContainer.
    /// </summary>
    private void RebuildCategoryTree(float treeTop)
    {
        var treeRoot = (VBoxContainer)_treeScroll.GetChild(0);
        ClearScrollChildren(treeRoot);
        BuildCategoryTree(treeRoot, treeTop);
    }

    /// <summary>
    /// Places four pills 70px apart, at x + 4, x + 74, x + 144 and x + 214, 4px below offset.Y.
    /// They go on _sellRoot when isSale is true and on the browse subpage otherwise.
    /// </summary>
    private void BuildTrioBar(Vector2 offset, Vector2 size, bool isSale)
    {
        var top = offset.Y + 4f;

        var host = isSale ? _sellRoot : _subpage;

        var btnDefault = StoreComponents.ShortPill(this, host, "默认", new Vector2(offset.X + 4f, top));
        btnDefault.Pressed += OnSortClicked;

        var btnLevel = StoreComponents.ShortPill(this, host, "等级↓", new Vector2(offset.X + 74f, top));
        btnLevel.Pressed += ToggleLevelSort;

        var btnPrice = StoreComponents.ShortPill(this, host, "价格↓", new Vector2(offset.X + 144f, top));
        btnPrice.Pressed += TogglePriceSort;

        var btnCoin = StoreComponents.ShortPill(this, host, "全部币种", new Vector2(offset.X + 214f, top));
        btnCoin.Pressed += CycleCoinFilter;

        // Both bars call the same handlers, which change browse state and reload browse listings,
        // but only the browse bar's buttons are stored for restyling.
        if (!isSale)
        {
            _btnSortDefault = btnDefault;
            _btnSortLevel = btnLevel;
            _btnSortPrice = btnPrice;
            _btnCoinFilter = btnCoin;
        }
    }

    private void BuildPagerBar(Vector2 offset, Vector2 cardSize)
    {
        const float tw = 160f;
        const float innerTw = 116f;
        const float tx = 14f;
        // With the caller's values, offset.Y = 42 − 6 = 36 and the card height is 384, so rowY =
        // 36 + 384 + 8 = 428.
        var rowY = offset.Y + cardSize.Y + 8f;
        _subpage.AddChild(PanelTextures.MakeTextureRect(new Vector2(offset.X + tx, rowY), new Vector2(tw, 36f), PanelTextures.EnsureChildTexture(this, PanelTextures.StoreUnderstripButton)));

        // The transparent background lets the strip texture show through. The edit spans the full
        // 160px, and its minimum width is then set to the inner 116px.
        _pagerInput = StoreComponents.BareLineEdit(this, _subpage, new Vector2(tw, 34f), new Vector2(offset.X + tx, rowY),
            Colors.Transparent, -1, false);
        _pagerInput.Alignment = HorizontalAlignment.Center;
        _pagerInput.TextSubmitted += _ => OnJumpPagePressed();
        _pagerInput.CustomMinimumSize = new Vector2(innerTw, 0f);

        // Centred in the strip by tx + (160 − 116) / 2 = tx + 22; with offset.X = 534 the label
        // starts at x = 570, 3px below the row top.
        _pagerTotalText = MutedLabel(_subpage, new Vector2(innerTw, 28f), new Vector2(offset.X + tx + (tw - innerTw) * 0.5f, rowY + 3f), 11);
        _pagerTotalText.HorizontalAlignment = HorizontalAlignment.Center;

        _btnPageLast = StoreComponents.ShortPill(this, _subpage, "首页",
            new Vector2(offset.X + 176f, rowY), PanelTextures.EnsureChildTexture(this, PanelTextures.StoreExtraItem));
        _btnPageLast.Pressed += () => ChangeBrowsePage(-1);

        _btnPageNext = StoreComponents.ShortPill(this, _subpage, "末页",
            new Vector2(offset.X + 278f, rowY), PanelTextures.EnsureChildTexture(this, PanelTextures.StoreExtraItem));
        _btnPageNext.Pressed += () => ChangeBrowsePage(+1);

        _pagerSummaryLabel = StoreComponents.WrapLabel(this, _subpage,
            new Vector2(offset.X + 10f, rowY + 34f), new Vector2(cardSize.X - 20f, 22f),
            "", 13, new Color(0.498f, 0.333f, 0.180f), false, HorizontalAlignment.Center);
    }

    /// <summary>
    /// Static text block: a framed VBox inset 10px and 8px, a 12pt title, then one wrapped, clipped
    /// 10pt label for each rule string. Nothing here is updated afterwards.
    /// </summary>
    private void BuildRuleBanner(Vector2 offset, Vector2 size)
    {
        var frame = StoreComponents.Frame(this, _subpage, offset, size,
            new Color(1f, 0.95f, 0.85f, 0.95f), new Color(0.55f, 0.35f, 0.15f, 1f));

        var content = new VBoxContainer
        {
            Name = "RuleContent",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        content.AddThemeConstantOverride("separation", 5);
        content.SetPosition(new Vector2(10f, 8f));
        content.SetSize(size - new Vector2(20f, 16f));
        frame.AddChild(content);

        var title = new Label
        {
            Name = "RuleTitle",
            Text = "珍宝阁说明",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        title.AddThemeFontSizeOverride("font_size", 12);
        title.AddThemeColorOverride("font_color", new Color(0.45f, 0.27f, 0.12f));
        content.AddChild(title);

        var rules = new[]
        {
            "• 品级筛选（D - 橙）/（红/金）",
            "• 浏览界面右键进行灵玉或现金交易。",
            "• 交易成功后进入对方背包的，均为非绑定道具",
        };
        foreach (var rule in rules)
        {
            var line = new Label
            {
                Text = rule,
                MouseFilter = MouseFilterEnum.Ignore,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                ClipText = true,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            line.AddThemeFontSizeOverride("font_size", 10);
            line.AddThemeColorOverride("font_color", new Color(0.498f, 0.333f, 0.180f));
            line.ClipContents = true;
            content.AddChild(line);
        }
    }

    private ScrollContainer BuildScrollGrid(Node parent, Vector2 pos, Vector2 size)
    {
        // Positions the scroll's parent, the wrapper the helper creates, rather than the scroll
        // itself. The null-forgiving cast throws if that parent is not a Control.
        var scroll = StoreComponents.ScrollContain(this, parent, size);
        (scroll.GetParent() as Control)!.SetPosition(pos);
        var grid = StoreComponents.GridList(this, scroll, size);
        return scroll;
    }

    /// <summary>
    /// Uses the same find-or-create pattern as the browse subpage, but adds a parentless node
    /// without clearing it. The left side holds the bag card, a trio bar and a shared host area.
    /// The right side holds the framed form, the preview well, inputs, fee lines, the submit pill
    /// and the my-listings strip.
    /// </summary>
    private void BuildSellWorkspace()
    {
        _sellRoot = GetNodeOrNull<Control>("SellRoot") ?? new Control
        {
            Name = "SellRoot",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        if (_sellRoot.GetParent() != this)
        {
            AddChild(_sellRoot);
        }
        _sellRoot.MouseFilter = MouseFilterEnum.Ignore;
        PanelTextures.ApplyStoreLeafBase(_sellRoot);

        // Anchors the left column: the card lands at (gridLeft − 24, gridTop − 36) = (−6, 30) and
        // the host area at (18, 104).
        const float gridTop = 66f;
        const float gridLeft = 18f;

        StoreComponents.SectionCard(this, _sellRoot, new Vector2(gridLeft - 24f, gridTop - 36f), new Vector2(404f, 370f), "背 包 货 架");
        BuildTrioBar(new Vector2(0f, gridTop - 6f), new Vector2(396f, 44f), isSale: true);

        var hostsParent = new Control
        {
            Position = new Vector2(gridLeft, gridTop + 38f),
            Size = new Vector2(372f, 340f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        hostsParent.Name = "SellHostsParent";
        _sellRoot.AddChild(hostsParent);

        // Five columns with 4px gaps are declared, but RenderSellBagGrid also sets each cell's
        // position explicitly.
        _sellBagHost = new GridContainer
        {
            Name = "SellBagHost",
            Columns = 5,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _sellBagHost.AddThemeConstantOverride("h_separation", 4);
        _sellBagHost.AddThemeConstantOverride("v_separation", 4);

        // The pet scroll and the bag grid fill the same 376x340 rectangle at (0, 0). The bag grid
        // and the empty hint are added later, so they draw above the pet scroll.
        _sellPetScroll = StoreComponents.ScrollContain(this, hostsParent, new Vector2(376f, 340f));
        _sellPetScroll.Position = new Vector2(0f, 0f);
        _sellPetScroll.Name = "SellPetScroll";
        _sellPetHost = StoreComponents.GridList(this, _sellPetScroll, new Vector2(376f, 340f));
        _sellPetHost.AddThemeConstantOverride("v_separation", 6);

        _sellBagHost.Position = new Vector2(0f, 0f);
        _sellBagHost.Size = new Vector2(376f, 340f);
        hostsParent.AddChild(_sellBagHost);

        _sellBagEmptyHint = new Label
        {
            Name = "SellBagEmptyHint",
            Text = "背包暂无道具",
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _sellBagEmptyHint.AddThemeFontSizeOverride("font_size", 13);
        _sellBagEmptyHint.AddThemeColorOverride("font_color", new Color(0.81f, 0.42f, 0.18f));
        _sellBagEmptyHint.SetPosition(new Vector2(0f, 8f));
        _sellBagEmptyHint.SetSize(new Vector2(376f, 28f));
        hostsParent.AddChild(_sellBagEmptyHint);

        // 上架表单版框：清水盒框底 + 右上「上架」主题字
        var listingFormBg = StoreComponents.Frame(this, _sellRoot, new Vector2(424f, 48f), new Vector2(448f, 512f),
            new Color(1f, 0.95f, 0.85f, 0.95f), new Color(0.55f, 0.35f, 0.15f, 1f));
        listingFormBg.Name = "ListingFormBg";

        var previewWellBg = StoreComponents.Frame(this, _sellRoot, new Vector2(444f, 90f), new Vector2(408f, 320f),
            new Color(1f, 0.97f, 0.9f, 0.9f), new Color(0.82f, 0.66f, 0.45f, 0.55f));
        previewWellBg.Name = "PreviewWellBg";

        // 预览区方形道具框：边长 = 2 个格子 + 1 个间距 = 384px
        _previewItemSlot = new ItemSlotButton
        {
            Name = "PreviewItemSlot",
            Position = new Vector2(532f, 124f),
            Size = new Vector2(384f, 384f),
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _sellRoot.AddChild(_previewItemSlot);

        // 召唤兽品级色底（与 ItemSlotButton 同尺寸、同坐标）
        _previewPetBg = PanelTextures.MakeTextureRect(new Vector2(532f, 124f), new Vector2(384f, 384f), null);
        _previewPetBg.Name = "PreviewPetBg";
        PanelTextures.ApplyItemBoxTintBase(_previewPetBg);
        _sellRoot.AddChild(_previewPetBg);

        // The avatar shares the square of the item slot and the tint background. Added last, it
        // draws above both, and UpdateSellFormPreview decides which of them is shown.
        _previewPetAvatar = PanelTextures.MakeTextureRect(new Vector2(532f, 124f), new Vector2(384f, 384f), null);
        _previewPetAvatar.Name = "PreviewPetAvatar";
        _previewPetAvatar.Visible = false;
        _sellRoot.AddChild(_previewPetAvatar);

        _sellSelectedTitle = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 500f), new Vector2(408f, 22f),
            "", 15, new Color(0.94f, 0.69f, 0.24f));
        _sellSelectedMeta = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 524f), new Vector2(408f, 18f),
            "", 11, new Color(0.498f, 0.333f, 0.180f));

        _sellQuotaLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 546f), new Vector2(408f, 16f),
            "", 11, new Color(0.31f, 0.51f, 0.31f));
        _sellPriceLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 564f), new Vector2(66f, 22f), "出售价格", 12);
        _sellPriceInput = StoreComponents.BareLineEdit(this, _sellRoot, new Vector2(272f, 20f), new Vector2(444f, 586f));
        // Each edit recolours the field against the price cap and reruns the form preview, which
        // queues a debounced fee preview.
        _sellPriceInput.TextChanged += _ =>
        {
            SyncSellPriceInputColor();
            UpdateSellFormPreview();
        };

        _sellQtyLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(722f, 564f), new Vector2(60f, 22f), "出售数量", 12);
        // Built with min = max = value = 1. Only the text input is kept from the out parameters;
        // the two discarded outs are not needed here.
        _sellQtyStepper = StoreComponents.BuildQtyStepper(this, _sellRoot, new Vector2(722f, 586f), new Vector2(150f, 24f),
            min: 1, max: 1, value: 1, out _, out _, out _sellQtyInput);
        // The out parameter is nullable, hence the null-forgiving operator. Quantity edits also
        // rerun the preview.
        _sellQtyInput!.TextChanged += _ => UpdateSellFormPreview();
        _sellQtyHint = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(722f, 614f), new Vector2(150f, 16f),
            "", 10, new Color(0.498f, 0.333f, 0.180f));

        // The — placeholders are written back by UpdateSellFormPreview whenever nothing is
        // selected or the price is out of range.
        _sellFeeTotalLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 624f), new Vector2(196f, 22f),
            "总价: —", 12, new Color(0.94f, 0.69f, 0.24f));
        _sellFeeListingLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 648f), new Vector2(196f, 18f),
            "上架手续费: —");
        _sellFeeTaxLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 668f), new Vector2(196f, 18f),
            "成交税: —");
        _sellFeeNetLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(644f, 648f), new Vector2(160f, 24f),
            "实得: —", 12, new Color(0.31f, 0.51f, 0.31f));

        _sellRuleHintLabel = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(444f, 688f), new Vector2(408f, 36f),
            "", 10, new Color(0.498f, 0.333f, 0.180f));

        // Wired to OnSubmitListingPressed, which relabels this pill while a request is in flight.
        _btnSubmitList = StoreComponents.MiniPill(this, _sellRoot, "立即上架", 78f, new Vector2(756f, 682f));
        _btnSubmitList.Pressed += OnSubmitListingPressed;

        // 添加「我的货架 / XX/10」右对齐小标题（定位避坑：不映射本面板 3% 坐标）
        var myListingsHeaderBg = StoreComponents.DividerPixel(
            this, _sellRoot, new Vector2(446f, 712f), new Vector2(404f, 2f));
        myListingsHeaderBg.Name = "MyListingsDivider";

        _myListingsHeader = StoreComponents.WrapLabel(this, _sellRoot, new Vector2(556f, 716f), new Vector2(292f, 22f),
            "", 11, new Color(0.498f, 0.333f, 0.180f), false, HorizontalAlignment.Right);

        // 5行x240 = 1200px 实高。主框总高 512px，标题条占 22px，剩余 480px 展示 2 行稳版，滚动
        _myListingsScroll = StoreComponents.ScrollContain(this, _sellRoot, new Vector2(404f, 480f));
        (_myListingsScroll.GetParent() as Control)?.SetPosition(new Vector2(446f, 730f));
    }

    // ---------- 刷新 ----------

    private void SyncWalletUi()
    {
        // Without GameData or a wallet both amounts show as 0. Each text places a BBCode [img] tag
        // after the formatted amount.
        var wallet = GameData.Instance?.Wallet;
        long money = wallet?.Silver ?? 0L;
        long xy = wallet?.Xianyu ?? 0L;
        _richMoney.Text = $"{MarketFormatting.FormatMoney(money)}  [img=14x14]money[/img]";
        _richXianyu.Text = $"{MarketFormatting.FormatXianyu(xy)}  [img=14x14]灵玉[/img]";
    }

    /// <summary>
    /// Does nothing for the tab already active, so clicking it again does not reload. Otherwise it
    /// marks the hidden workspace as mouse-ignoring, applies visibility, then starts the matching
    /// load.
    /// </summary>
    private void SwitchMainTab(MainTab tab)
    {
        if (_mainTab == tab)
        {
            return;
        }

        _mainTab = tab;
        SetSubpageIgnore(_subpage, tab != MainTab.Buy);
        SetSubpageIgnore(_sellRoot, tab != MainTab.Sale);
        ApplyMainTabUiState();
        _ = tab == MainTab.Buy ? LoadListingsAsync() : RefreshSellTabData();
    }

    /// <summary>按当前主标签切换「浏览 / 售卖」区域可见性与启停态。</summary>
    private void ApplyMainTabUiState()
    {
        // Guards calls made before the build steps in _Ready have created both roots.
        if (_subpage == null || _sellRoot == null)
        {
            return;
        }

        bool buying = _mainTab == MainTab.Buy;
        _subpage.Visible = buying;
        _sellRoot.Visible = !buying;
        _btnBuyTab.Chosen = buying;
        _btnSaleTab.Chosen = !buying;
    }

    // ---------- 搜索 / 排序 / 筛选（upload-item-spec 3.3） ----------

    private void OnSearchTriggered()
    {
        // Whitespace-only input becomes an empty keyword. The leaf, sort and coin filter are left
        // as they are.
        _keyword = _searchInput?.Text?.Trim() ?? "";
        _ = LoadListingsAsync();
    }

    /// <summary>
    /// Returns every browse criterion to its initial value and reloads. Which tree branches are
    /// expanded does not change.
    /// </summary>
    private void OnResetFilterPressed()
    {
        _activeLeaf = TreeLeafId.AllItems;
        _sortMode = SortMode.Default;
        _coinFilter = MarketCoinFilter.All;
        _keyword = "";
        if (_searchInput != null)
        {
            _searchInput.Text = "";
        }
        UpdateSortButtonsVisual();
        UpdateCoinFilterButtonVisual();
        ApplyMainTabUiState();
        _ = LoadListingsAsync();
    }

    private void OnSortClicked()
    {
        // Always selects Default and reloads, even when Default is already active.
        _sortMode = SortMode.Default;
        NudgeScroll(_treeScroll);
        UpdateSortButtonsVisual();
        _ = LoadListingsAsync();
    }

    private void ToggleLevelSort()
    {
        // Example sequence of presses: Default → LevelDesc → LevelAsc → LevelDesc.
        _sortMode = _sortMode == SortMode.LevelDesc ? SortMode.LevelAsc : SortMode.LevelDesc;
        NudgeScroll(_treeScroll);
        UpdateSortButtonsVisual();
        _ = LoadListingsAsync();
    }

    private void TogglePriceSort()
    {
        // Example sequence of presses: Default → PriceAsc → PriceDesc → PriceAsc.
        _sortMode = _sortMode == SortMode.PriceAsc ? SortMode.PriceDesc : SortMode.PriceAsc;
        NudgeScroll(_treeScroll);
        UpdateSortButtonsVisual();
        _ = LoadListingsAsync();
    }

    private void CycleCoinFilter()
    {
        // Cycles All → SilverOnly → XianyunOnly → All, and any unlisted value falls back to All.
        _coinFilter = _coinFilter switch
        {
            MarketCoinFilter.All => MarketCoinFilter.SilverOnly,
            MarketCoinFilter.SilverOnly => MarketCoinFilter.XianyunOnly,
            _ => MarketCoinFilter.All,
        };
        NudgeScroll(_treeScroll);
        UpdateCoinFilterButtonVisual();
        _ = LoadListingsAsync();
    }

    private void UpdateSortButtonsVisual()
    {
        // The null checks let this run before the browse bar exists. A pill whose sort is inactive
        // shows the ↓ caption and is not chosen.
        if (_btnSortDefault != null)
        {
            _btnSortDefault.Chosen = _sortMode == SortMode.Default;
        }
        if (_btnSortLevel != null)
        {
            _btnSortLevel.Chosen = _sortMode == SortMode.LevelDesc || _sortMode == SortMode.LevelAsc;
            _btnSortLevel.Text = _sortMode == SortMode.LevelAsc ? "等级↑" : "等级↓";
        }
        if (_btnSortPrice != null)
        {
            _btnSortPrice.Chosen = _sortMode == SortMode.PriceAsc || _sortMode == SortMode.PriceDesc;
            _btnSortPrice.Text = _sortMode == SortMode.PriceAsc ? "价格↑" : "价格↓";
        }
    }

    private void UpdateCoinFilterButtonVisual()
    {
        if (_btnCoinFilter == null)
        {
            return;
        }

        // The pill is marked chosen whenever the filter is not All.
        _btnCoinFilter.Text = _coinFilter switch
        {
            MarketCoinFilter.SilverOnly => "仅现金",
            MarketCoinFilter.XianyunOnly => "仅灵玉",
            _ => "全部币种",
        };
        _btnCoinFilter.Chosen = _coinFilter != MarketCoinFilter.All;
    }

    private bool NeedsClientSubFilterOrSort()
    {
        // True when any of three criteria departs from its default. Example: AllItems, Default and
        // All give false; switching the sort to PriceAsc gives true.
        if (MarketCategoryCatalog.IsSubCategoryLeaf(_activeLeaf))
        {
            return true;
        }
        if (_sortMode != SortMode.Default)
        {
            return true;
        }
        return _coinFilter != MarketCoinFilter.All;
    }

    // ---------- 浏览（upload-item-spec 3.3.4） ----------

    private void UpdateBrowseStatusText()
    {
        // The leading newline pushes the hint down one line. With more than one page it invites
        // paging, otherwise buying.
        _browseStatusLabel.Text = Environment.NewLine + (_totalPages > 1 ? "点击可换页浏览" : "点击可购买");
    }

    private void UpdatePagerUi()
    {
        _pagerInput.Editable = true;
        _pagerInput.Selectable = true;
        // Shows 1 when _totalPages is zero or less. Example: on page 3 of 3 the back pill is
        // enabled and the forward pill disabled; a single page disables both.
        _pagerInput.Text = _totalPages <= 0 ? "1" : _currentPage.ToString();
        _pagerTotalText.Text = $"/共{_totalPages}页";
        // The per-page figure is the constant MarketFilters.PageSize rather than a count taken
        // from the loaded rows.
        _pagerSummaryLabel.Text = $"条件共 {_totalMatchingCount} 件 / 本页 {MarketFilters.PageSize} 件";
        _btnPageLast.Disabled = _totalPages <= 1 || _currentPage <= 1;
        _btnPageNext.Disabled = _totalPages <= 1 || _currentPage >= _totalPages;
    }

    private void ChangeBrowsePage(int delta)
    {
        // Clamped, so a step past either end stays on the first or last page. The pager is updated
        // before the reload starts.
        _currentPage = Mathf.Clamp(_currentPage + delta, 1, _totalPages);
        UpdatePagerUi();
        _ = LoadListingsAsync();
    }

    private void OnJumpPagePressed()
    {
        // Ignores unparsable text, the page already shown and any page past the last. Values below
        // 1 are clamped: with 5 pages and page 3 showing, input 0 loads page 1 and input 7 is
        // ignored.
        if (!int.TryParse(_pagerInput?.GetText()?.Trim(), out var target) || target == _currentPage
            || target > _totalPages)
        {
            return;
        }

        _currentPage = Mathf.Clamp(target, 1, _totalPages);
        UpdatePagerUi();
        _ = LoadListingsAsync();
    }

    // ---------- 售卖（upload-item-spec 3.3.2) ----------

    /// <summary>刷新售卖主签背包 5×5 与召唤兽栅格。</summary>
    private async System.Threading.Tasks.Task RefreshSellTabData()
    {
        // Skipped while a listing request is in flight, so the grid and form do not redraw under
        // it.
        if (_sellSubmitting)
        {
            return;
        }
        ApplyMainTabUiState();
        SyncWalletUi();
        UpdateSellRuleHint();
        RenderSellBagGrid();
        // The synchronous redraws come first. Pets (Pet tab only), my listings and the catalog are
        // then awaited one after another, and the form preview is recomputed last.
        if (_sellSubTab == SellSubTab.Pet)
        {
            await LoadSellPetsAsync();
        }
        await RefreshMyListingsAsync();
        await RefreshSellCatalogAsync();
        UpdateSellFormPreview();
    }

    private long CurrentCoinMaxPrice()
    {
        // Picks the price-limit key for the active currency and looks it up in the shared init
        // data. Returns 0 when the service is absent or the key is not present;
        // OnSubmitListingPressed treats 0 as no cap.
        var code = _sellCoin == (int)XyqMoneyType.XIANGYUN_COIN
            ? SharedInitData.XIANYUN_MAX_PRICE
            : SharedInitData.SILVER_MAX_PRICE;
        if (_sharedInitService == null || !_sharedInitService.GetInitData().PriceLimits.TryGetValue(code, out var max))
        {
            return 0;
        }
        return max;
    }

    private long CurrentCoinMinPrice()
    {
        // Mirrors CurrentCoinMaxPrice with the minimum keys, also giving 0 when unavailable.
        var code = _sellCoin == (int)XyqMoneyType.XIANGYUN_COIN
            ? SharedInitData.XIANYUN_MIN_PRICE
            : SharedInitData.SILVER_MIN_PRICE;
        if (_sharedInitService == null || !_sharedInitService.GetInitData().PriceLimits.TryGetValue(code, out var min))
        {
            return 0;
        }
        return min;
    }

    private void UpdateSellRuleHint()
    {
        if (_sellRuleHintLabel == null)
        {
            return;
        }

        // Rebuilds three rule lines that name the active currency and show the formatted maximum
        // price.
        var currency = _sellCoin == (int)XyqMoneyType.XIANGYUN_COIN ? "灵玉" : "现金";
        var feePrice = $"{OfficialSkinPresets.FormatXyqCurrency(CurrentCoinMaxPrice(), true, false, false)}";
        _sellRuleHintLabel.Text =
            $"上架手续费：5%（单价≥{feePrice}收5%封顶{currency}50，低于按比例）\n" +
            $"成交税：5%免税上限{currency}50（同商品成交后7天内相同买卖组合的首单免除）\n" +
            $"7天未售自动下架返还道具。";
    }

    private void SwitchSellSubTab(SellSubTab tab)
    {
        if (_sellSubTab == tab)
        {
            return;
        }
        // Both selections are cleared before the refresh, because a bag slot and a pet belong to
        // different sub tabs.
        _sellSubTab = tab;
        _selectedBagSlot = null;
        _selectedSellPet = null;
        UpdateSellFormPreview();
        _ = RefreshSellTabData();
    }

    /// <summary>选择背包页码（1~5）。</summary>
    private void SelectSellBagPage(int page)
    {
        // An unchanged page does nothing. Changing page drops the bag selection, since cells from
        // other pages are not drawn.
        page = Mathf.Clamp(page, 1, BagPage.Max);
        if (_sellBagPage == page)
        {
            return;
        }
        _sellBagPage = page;
        _selectedBagSlot = null;
        UpdateSellFormPreview();
        RenderSellBagGrid();
    }

    /// <summary>构建当前背包页的槽位数据（5×5，8 种固定类型）。</summary>
    private void RenderSellBagGrid()
    {
        // Rebuilds from scratch on each call. It clears the cells, then creates one 64px cell for
        // each slot name in BagPage.GetSlotOrder(bag.Type, page).
        if (_sellBagHost == null)
        {
            return;
        }
        StoreComponents.ClearChildrenImmediate(_sellBagHost);

        // Without a user, the grid stays empty and the empty hint is shown.
        if (GameData.Instance == null || GameData.Instance.User == null)
        {
            _sellBagEmptyHint.Visible = true;
            return;
        }

        int page = Mathf.Clamp(_sellBagPage, 1, BagPage.Max);
        // Only the bag at BagIndexSlots.SpecialBagIndex is used. An index outside the list, or a
        // null entry, shows the empty hint.
        var bagIndex = BagIndexSlots.SpecialBagIndex;
        var bags = GameData.Instance.User.UserCharacter.Bag;
        if (bags == null || bagIndex < 0 || bagIndex >= bags.Count || bags[bagIndex] == null)
        {
            _sellBagEmptyHint.Visible = true;
            return;
        }

        var bag = bags[bagIndex];
        var order = BagPage.GetSlotOrder(bag.Type, page);
        _sellBagEmptyHint.Visible = false;

        // Cell i goes to column i % 5 and row i / 5 with a 68px pitch. Example: i = 7 gives column
        // 2, row 1, position (136, 68).
        const int cell = 64;
        const int sep = 4;
        for (int i = 0; i < order.Count; i++)
        {
            // TryGetValue leaves itemId at its default when the slot has no entry, and
            // TryGetItemById then decides whether data is null.
            bag.SlotTypes.TryGetValue(order[i], out var itemId);
            var data = GameData.Instance.TryGetItemById(itemId, out var item) ? item : null;
            // The slot name uses the real slot from the page order; changing page still clears
            // the selection.
            var name = new ItemSlotName(bagIndex, order[i]);
            var slot = new ItemSlotButton
            {
                Name = $"BagCell{i}",
                Position = new Vector2((cell + sep) * (i % 5), (cell + sep) * (i / 5)),
                Size = new Vector2(cell, cell),
                MouseFilter = MouseFilterEnum.Stop,
            };

            // The highlight is chosen by value equality, so it follows the selection across
            // rebuilds even though each rebuild creates new slot names.
            if (_selectedBagSlot != null && _selectedBagSlot.Equals(name))
            {
                slot.SelectionOverlay = PanelTextures.EnsureChildTexture(this, PanelTextures.BtnItemSelected);
                slot.IsSelected = true;
            }

            slot.ContextItem = data;
            slot.BagSlot = name;
            ItemSlotFactory.Accept(slot);
            slot.SetItem(data);
            // A cell whose item fails IsBagSlotListable is disabled. The reason is discarded here
            // and is only shown in a toast at submit.
            slot.Disabled = !IsBagSlotListable(name, data, out _);
            // A separate instance is captured per cell, so each click handler reports its own
            // slot.
            var captured = new ItemSlotName(bagIndex, order[i]);
            slot.Pressed += () => OnSellBagSlotClicked(captured);
            _sellBagHost.AddChild(slot);
        }
    }

    private void OnSellBagSlotClicked(ItemSlotName slot)
    {
        // Clicking the selected cell again clears it; picking another cell also drops any pet. The
        // grid is redrawn so the highlight moves.
        if (_selectedBagSlot != null && _selectedBagSlot.Equals(slot))
        {
            // 再点击同一格 = 取消
            _selectedBagSlot = null;
        }
        else
        {
            _selectedBagSlot = slot;
            _selectedSellPet = null;
        }
        RenderSellBagGrid();
        UpdateSellFormPreview();
    }

    private async System.Threading.Tasks.Task LoadSellPetsAsync()
    {
        // Draws right away with no fetched data, showing only bag-held pets, then bumps
        // _sellCatalogSeq so any earlier load's result counts as stale.
        RenderSellPetsList();
        var seq = ++_sellCatalogSeq;

        // Waits once for the shared init service and gives up if it is still null afterwards.
        if (_sharedInitService == null)
        {
            await DORSAREN.Net.NetEvents.WaitSharedInitService();
        }
        if (_sharedInitService == null)
        {
            return;
        }

        var response = await _sharedInitService.GetPetsAsync(new List<string>());
        if (response == null || !response.Success)
        {
            return;
        }
        // A failed response keeps the first render. A result from an older load, or one that
        // arrives while the panel is hidden, is dropped.
        if (seq != _sellCatalogSeq || !IsVisibleInTree())
        {
            return;
        }

        // Null data is treated as an empty list.
        RenderSellPetsList(response.Data ?? new List<PetData>());
    }

    private void RenderSellPetsList(List<PetData>? pets = null)
    {
        // With no argument only the pets whose PetFrom is exactly Bag are listed; these are read
        // only on the Pet tab.
        var source = pets ?? new List<PetData>();
        var pending = new List<PetData> { };
        if (_sellSubTab == SellSubTab.Pet && GameData.Instance != null)
        {
            pending = GameData.Instance.User.Pets
                .Where(p => string.Equals(p.PetFrom, "Bag", StringComparison.Ordinal))
                .ToList();
        }

        // Bag pets come first, and fetched pets are appended unless their Id is already present.
        // Example: bag [A] and fetched [A, B] give [A, B].
        var merged = new List<PetData>();
        merged.AddRange(pending);
        foreach (var pet in source)
        {
            if (merged.All(p => !string.Equals(p.Id, pet.Id, StringComparison.Ordinal)))
            {
                merged.Add(pet);
            }
        }

        // Outside the Pet tab, or with nothing to list, the host is cleared and no rows are built.
        if (_sellSubTab != SellSubTab.Pet || merged.Count == 0)
        {
            StoreComponents.ClearChildrenImmediate(_sellPetHost);
            return;
        }

        StoreComponents.RebuildRows(this, _sellPetHost, merged, (row, pet) =>
        {
            // Selection is matched by Id with ordinal comparison, so a refetched object for the
            // same pet still shows as selected.
            var selected = _selectedSellPet != null && string.Equals(_selectedSellPet.Id, pet.Id, StringComparison.Ordinal);
            var rowFrame = selected ? PanelTextures.BtnEacSelected : PanelTextures.BtnEac;
            var backdrop = StoreComponents.RowBackdrop(this, row, new Vector2(376f, 40f), rowFrame);
            backdrop.SelectionOverlay = selected
                ? PanelTextures.EnsureChildTexture(this, PanelTextures.BtnEacSelected)
                : null;
            if (selected)
            {
                backdrop.SelectionOverlay = PanelTextures.EnsureChildTexture(this, PanelTextures.BtnEacSelected);
                backdrop.ApplyReadableLabelColors(this);
            }

            var info = new VBoxContainer
            {
                Position = new Vector2(8f, 6f),
                Size = new Vector2(286f, 28f),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            info.AddThemeConstantOverride("separation", 1);
            row.AddChild(info);

            var nameLabel = new Label
            {
                Text = pet.RawName,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 11);
            info.AddChild(nameLabel);

            // Bag-held pets get the 待发货 suffix after level and aptitude.
            var meta = new Label
            {
                Text = $"Lv.{pet.Level} · {pet.Aptitude}" +
                       (pet.PetFrom == "Bag" ? "（待发货）" : ""),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            meta.AddThemeFontSizeOverride("font_size", 10);
            info.AddChild(meta);

            EachLabel(info);

            // Only pets not held in the bag get the 64px slot icon at x = 306.
            if (!string.Equals(pet.PetFrom, "Bag", StringComparison.Ordinal))
            {
                var petSlot = new PetSlotButton
                {
                    Name = "PetSlot",
                    Position = new Vector2(306f, 4f),
                    Size = new Vector2(64f, 64f),
                    PetId = pet.PetId,
                    Level = pet.Level,
                    RawName = pet.RawName,
                    Style = pet.Style,
                    Variation = pet.Variation,
                    AptitudeGrade = pet.AptitudeGrade,
                };
                row.AddChild(petSlot);
                PetSlotFactory.ApplyData(petSlot);
            }

            var capturedPet = pet;
            // Reacts only to a left mouse press, and pets failing IsPetListable ignore clicks.
            // Clicking the selected pet clears it; picking another clears the bag slot.
            row.GuiInput += @event =>
            {
                if (@event is not InputEventMouseButton { Pressed: true } mb || mb.ButtonIndex != MouseButton.Left)
                {
                    return;
                }

                if (!IsPetListable(capturedPet, out _))
                {
                    return;
                }

                if (_selectedSellPet != null && string.Equals(_selectedSellPet.Id, capturedPet.Id, StringComparison.Ordinal))
                {
                    _selectedSellPet = null;
                }
                else
                {
                    _selectedSellPet = capturedPet;
                    _selectedBagSlot = null;
                }
                // Redraws from the same pets list this row was built from, so selecting does not
                // refetch.
                RenderSellPetsList(pets);
                UpdateSellFormPreview();
            };
        });

        // Clips every direct Label child so long names and meta text stay inside the 286px info
        // box.
        static void EachLabel(Control parent)
        {
            foreach (var child in parent.GetChildren())
            {
                if (child is Label label)
                {
                    label.ClipText = true;
                    label.ClipContents = true;
                }
            }
        }
    }

    private void SetSellCoin(int coin)
    {
        if (_sellCoin == coin)
        {
            return;
        }

        // The browse coin filter follows the new sell currency. The typed price is cleared because
        // each currency has its own price limits.
        _sellCoin = coin;
        _coinFilter = MarketCoinUtil.ToFilter(coin);
        UpdateSellCoinButtonsVisual();

        if (_sellPriceInput != null)
        {
            _sellPriceInput.Text = "";
        }

        ApplyMainTabUiState();
        UpdateSellFormPreview();
        UpdateSellRuleHint();
        _ = RefreshMyListingsAsync();
        var self = this;
        // Deferred to idle time, passing this panel as the host whose direct children are scanned
        // for currency buttons.
        CallDeferred(nameof(ApplySellCurrencyBinder), self);
    }

    /// <summary>左货币筛选「全部」「现金」+ 灵玉筛选双按钮绑定。</summary>
    private void ApplySellCurrencyBinder(Control host)
    {
        // Only direct children are scanned, and captions must match exactly: 现金 binds SILVER and
        // 灵玉 binds XIANGYUN_COIN, both through SetSellCoin.
        foreach (var child in host.GetChildren())
        {
            if (child is not StoreExtraButton button)
            {
                continue;
            }
            if (string.Equals(button.Text, "现金", StringComparison.Ordinal))
            {
                OfficialInputBindings.TreeRegistry.SwitchCurrency(button, SetSellCoin, (int)XyqMoneyType.SILVER);
            }
            else if (string.Equals(button.Text, "灵玉", StringComparison.Ordinal))
            {
                OfficialInputBindings.TreeRegistry.SwitchCurrency(button, SetSellCoin, (int)XyqMoneyType.XIANGYUN_COIN);
            }
        }
    }

    private void UpdateSellCoinButtonsVisual()
    {
        if (_sellSubmitting)
        {
            return;
        }
    }

    private static Control? FindByText(Control host, string text)
    {
        // Returns the first direct StoreExtraButton child whose Text matches ordinally, or null.
        foreach (var child in host.GetChildren())
        {
            if (child is StoreExtraButton button && string.Equals(button.Text, text, StringComparison.Ordinal))
            {
                return button;
            }
        }
        return null;
    }

    private void StyleToggleButton(Control host, string text, bool over)
    {
        // over sets the overlay and Chosen together. Nothing happens when no button has that
        // caption.
        if (FindByText(host, text) is StoreExtraButton button)
        {
            button.SelectionOverlay = over ? PanelTextures.EnsureChildTexture(this, PanelTextures.BtnItem) : null;
            button.Chosen = over;
        }
    }

    private int ResolveSelectedSellQty()
    {
        // Reads the stack's Quantity number, and a zero, a negative value or no resolvable slot
        // gives 1. Example: 12 gives 12; 0 gives 1.
        if (_selectedBagSlot != null && GameData.Instance != null && GameData.Instance.TryGetPackItem(_selectedBagSlot, out var slot))
        {
            var qty = slot.GetNumber("Quantity") <= 0 ? 1 : (int)slot.GetNumber("Quantity");
            return Mathf.Max(qty, 1);
        }
        return 1;
    }

    private void UpdateSellFormPreview()
    {
        // Central sell-form refresh, run after every selection, price, quantity, currency, tab and
        // submit change. It chooses the preview, derives quantity and cap, writes the local lines,
        // then queues the server fee preview.
        var coinLabel = _sellCoin == (int)XyqMoneyType.XIANGYUN_COIN ? "灵玉" : "现金";

        // The bag slot takes precedence, and a pet preview needs the Pet tab.
        if (_selectedBagSlot != null && GameData.Instance != null
                                     && GameData.Instance.TryGetPackItem(_selectedBagSlot, out var slot))
        {
            var item = GameData.Instance.TryGetItemById((int)slot.GetNumber("ItemId"), out var data) ? data : null;
            _previewItemSlot.Visible = true;
            _previewItemSlot.ContextItem = item;
            _previewItemSlot.SetItem(item);
            _previewItemSlot.IsSelected = false;
            PetSlotFactory.ClearPreview(_previewPetBg, _previewPetAvatar);

            _sellSelectedTitle.Text = slot.GetString("Name");
            _sellSelectedMeta.Text = $"{(item == null ? "未知类型" : item.Type.ToString())}";
        }
        else if (_sellSubTab == SellSubTab.Pet && _selectedSellPet != null)
        {
            _previewItemSlot.Visible = false;
            PetSlotFactory.ApplyPreview(_previewPetBg, _previewPetAvatar, StaticResources.AvatarUi, _selectedSellPet.Style);

            _sellSelectedTitle.Text = _selectedSellPet.RawName;
            _sellSelectedMeta.Text = $"等级 {_selectedSellPet.Level}";
        }
        else
        {
            _previewItemSlot.Visible = false;
            PetSlotFactory.ClearPreview(_previewPetBg, _previewPetAvatar);
            _sellSelectedTitle.Text = "未选择";
            _sellSelectedMeta.Text = "";
        }

        // A pet counts only on the Pet tab, while a bag slot counts on either tab.
        bool somethingSelected = (_selectedBagSlot != null) || (_selectedSellPet != null && _sellSubTab == SellSubTab.Pet);
        _sellPriceInput.Editable = somethingSelected;

        int qty = 1;
        // Quantity comes from the stack only on the Bag tab; pets always list as 1.
        if (_sellSubTab == SellSubTab.Bag && _selectedBagSlot != null && GameData.Instance != null
            && GameData.Instance.TryGetPackItem(_selectedBagSlot, out var bagStack))
        {
            qty = ResolveSelectedSellQty();
        }
        // 单件封顶：总价≤上限即可，不除数量
        var unitPriceCap = CurrentCoinMaxPrice();

        // 箱体内数量步进：仅多件（>1）时可编辑，否则只读 1（item-listing-hub 1.1）
        bool multiBag = qty > 1 && _sellSubTab == SellSubTab.Bag;
        if (_sellQtyInput != null)
        {
            _sellQtyInput.Editable = multiBag;
            // The text goes back to 1 on every refresh, even when the field is editable.
            _sellQtyInput.Text = "1";
        }
        _sellQtyHint.Text = multiBag ? "独立上架" : "";
        _sellQuotaLabel.Text = $"总价{coinLabel}单价限制≤{OfficialSkinPresets.FormatXyqCurrency(unitPriceCap, true, false, false)}";

        // An incomplete form still queues a preview with a null selection and price 0, which keeps
        // the queue in step with the form.
        if (!somethingSelected)
        {
            _sellFeeTotalLabel.Text = "总价: —";
            _sellFeeListingLabel.Text = "上架手续费: —";
            _sellFeeTaxLabel.Text = "成交税: —";
            _sellFeeNetLabel.Text = "实得: —";
            QueueSellFeePreview(null, null, _sellCoin, 0);
            return;
        }

        // TryParse sets the out value to 0 on failure, so text that cannot be parsed falls into
        // the p <= 0 case below.
        var parsed = long.TryParse(_sellPriceInput?.GetText()?.Trim(), out var p) ? p : 0L;
        // Example with a cap of 100000: p = 0 shows 总价: —, p = 150000 shows the limit message, and
        // p = 5000 goes on to the fee preview.
        if (p <= 0 || p > unitPriceCap)
        {
            _sellFeeTotalLabel.Text = p <= 0 ? "总价: —" : $"单价限制：≤{FormatPriceForUi(unitPriceCap)}";
            _sellFeeListingLabel.Text = "上架手续费: —";
            _sellFeeTaxLabel.Text = "成交税: —";
            _sellFeeNetLabel.Text = "实得: —";
            QueueSellFeePreview(null, null, _sellCoin, 0);
            return;
        }

        // Multi-item stacks prefix the unit price and count. UpdateSellFeePreview later replaces
        // this line with the server's total.
        var multi = qty > 1 && _sellSubTab == SellSubTab.Bag;
        var multiLabel = multi ? $"{FormatPriceForUi(p)} × {qty} = " : "";
        _sellFeeTotalLabel.Text = $"总价: {multiLabel}{FormatSellAmount(p, _sellCoin)}";
        // Only a complete form reaches this call, which passes the real selection and the parsed
        // unit price.
        QueueSellFeePreview(_selectedBagSlot, _selectedSellPet, _sellCoin, p);
    }

    private static string FormatPriceForUi(long value)
    {
        // Formats with the same flag set used by every other price shown in this panel.
        return OfficialSkinPresets.FormatXyqCurrency(value, true, false, false);
    }

    private void UpdateSellQuotaText()
    {
        // Requires a wallet and writes the same line as UpdateSellFormPreview.
        if (GameData.Instance?.Wallet == null || _sellQuotaLabel == null)
        {
            return;
        }

        var coinLabel = _sellCoin == (int)XyqMoneyType.XIANGYUN_COIN ? "灵玉" : "现金";
        var cap = CurrentCoinMaxPrice();
        _sellQuotaLabel.Text = $"总价{coinLabel}单价限制≤{OfficialSkinPresets.FormatXyqCurrency(cap, true, false, false)}";
    }

    private void SyncSellPriceInputColor()
    {
        if (_sellPriceInput == null)
        {
            return;
        }
        // During a submit and for empty text the override is removed, so the theme colour applies.
        if (_sellSubmitting)
        {
            _sellPriceInput.RemoveThemeColorOverride("font_color");
            return;
        }

        var raw = _sellPriceInput.GetText()?.Trim() ?? "";
        if (string.IsNullOrEmpty(raw))
        {
            _sellPriceInput.RemoveThemeColorOverride("font_color");
            return;
        }

        // Example with a cap of 1000: 1500 turns red, 900 turns white, and text that cannot be
        // parsed also stays white.
        var isBlockedByMax = long.TryParse(raw, out var p) && p > CurrentCoinMaxPrice();
        _sellPriceInput.AddThemeColorOverride(
            "font_color",
            isBlockedByMax ? OfficialColorConvert.HexToColor("#D90000") : Colors.White);

        // Over-cap input detaches the quota label and replaces the title. The label is added back
        // to _sellRoot once the price is back in range.
        if (isBlockedByMax)
        {
            RemoveChildPublic(_sellQuotaLabel);
            _sellSelectedTitle.Text = "超出上限";
        }
        else if (_sellQuotaLabel != null && _sellQuotaLabel.GetParent() == null)
        {
            _sellRoot.AddChild(_sellQuotaLabel);
        }
    }

    private static void RemoveChildPublic(Control node)
    {
        // Detaches without freeing, so the same node can be added back later.
        if (node.GetParent() is Node parent)
        {
            parent.RemoveChild(node);
        }
    }

    /// <summary>预览防抖 + 版本门控；箱子切页整体重建避免半截显示。</summary>
    private async System.Threading.Tasks.Task CancelFeePreview()
    {
        try
        {
            // The increment alone makes any in-flight UpdateSellFeePreview started with an older
            // seq drop its result.
            var seq = ++_feePreviewSeq;
            await System.Threading.Tasks.Task.Delay(200);
            if (seq != _feePreviewSeq)
            {
                return;
            }
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
        }
    }

    /// <summary>防抖 + 版本号触发手续费结算-FeePreview。</summary>
    private async System.Threading.Tasks.Task UpdateSellFeePreview(
            ItemSlotName? bagSlot,
            PetData? petKey,
            int coin,
            long unitPrice,
            int qty,
            long seq,
            System.Threading.CancellationToken ct)
    {
        // Waits 200 ms, cancellable through ct, then requests the fee breakdown. The result is
        // applied only if the seq, coin, price text and resolved quantity still match and the
        // panel is valid and visible.
        MarketFeePreviewResponseDto? resp = null;
        try
        {
            await System.Threading.Tasks.Task.Delay(200, ct);

            resp = await MarketClient.PreviewFeeAsync(
                coin,
                unitPrice,
                qty,
                seq);

            if (ct.IsCancellationRequested)
            {
                return;
            }
            if (!IsInstanceValid(this) || !IsVisibleInTree())
            {
                return;
            }
            // Example: typing 50 then 500 during the wait leaves 500 in the field, which no longer
            // equals 50, so the result for 50 is dropped.
            bool selectionChanged = seq != _feePreviewSeq || coin != _sellCoin;
            if (!selectionChanged)
            {
                selectionChanged = !long.TryParse(_sellPriceInput?.GetText()?.Trim() ?? "", out var currentPrice)
                                   || currentPrice != unitPrice;
            }
            if (!selectionChanged)
            {
                selectionChanged = ResolveSelectedSellQty() != qty;
            }
            if (selectionChanged)
            {
                return;
            }

            // Stored even when the response failed, because it is already known to be current.
            _feePreviewResp = resp;

            // A null or failed response shows the server's reason, or the network-error fallback
            // when there is none.
            if (resp == null || !resp.Success)
            {
                _sellFeeTotalLabel?.SetContent($"总价: 预览请求失败（{(resp?.Reason ?? "网络异常")}）");
                _sellFeeListingLabel?.SetContent("上架手续费: —");
                _sellFeeTaxLabel?.SetContent("成交税: —");
                _sellFeeNetLabel?.SetContent("预计实得: —");
                return;
            }

            // An invalid price is shown as the server's reason, wrapped in red.
            if (!resp.PriceValid)
            {
                _sellFeeTotalLabel?.SetContent(OfficialSkinPresets.WrapColor(0xFF0000, resp.Reason ?? "单价不合规", "#D"));
                _sellFeeListingLabel?.SetContent("上架手续费: —");
                _sellFeeTaxLabel?.SetContent("成交税: —");
                _sellFeeNetLabel?.SetContent("预计实得: —");
                return;
            }

            // The success lines show the unit price and count prefix, the server total, listing
            // fee, tax, and net amount with its listing duration.
            var fqtyPrefix = qty > 1 ? $"{FormatSellAmount(unitPrice, coin)} × {qty} = " : "";
            _sellFeeTotalLabel?.SetContent($"总价: {fqtyPrefix}{FormatSellAmount(resp.Total, coin)}");
            _sellFeeListingLabel?.SetContent($"上架手续费: {FormatSellAmount(resp.ListingFee, coin)}");
            _sellFeeTaxLabel?.SetContent($"预计成交税: {FormatSellAmount(resp.Tax, coin)}");
            _sellFeeNetLabel?.SetContent($"预计实得: {FormatSellAmount(resp.SellerNet, coin)}（{resp.DurationDays}天）");
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so cancellation
            // during the delay or the request ends here silently.
            return;
        }
        catch (Exception ex)
        {
            // Other errors are shown only if the panel still exists and this request is still the
            // current one.
            if (!IsInstanceValid(this))
            {
                return;
            }
            if (seq != _feePreviewSeq)
            {
                return;
            }

            _sellFeeTotalLabel?.SetContent($"总价: 预览异常（{ex.Message}）");
            _sellFeeListingLabel?.SetContent("上架手续费: —");
            _sellFeeTaxLabel?.SetContent("成交税: —");
            _sellFeeNetLabel?.SetContent("预计实得: —");
        }
    }

    /// <summary>提交前守卫：背包黑名单 / 召唤兽状态机 / 组队限制 / 单价 ≤ get_price_limit（upload-item-spec 7.3,7.4）。</summary>
    private async void OnSubmitListingPressed()
    {
        if (_sellSubmitting)
        {
            return;
        }

        // Checks run in order and stop at the first failure with a toast: party or level block, no
        // selection, non-positive or unparsable price, price above a positive cap, then a locked
        // or unlistable item or pet.
        if (IsListingBlockedByPartyLevel(out var partyBlocked))
        {
            ToastManager.Instance?.ShowToast("暂不可上架", partyBlocked, 2f, 0.4f, true);
            return;
        }

        if (_selectedBagSlot == null && _selectedSellPet == null)
        {
            ToastManager.Instance?.ShowToast("提示", "请先从左侧选择道具或召唤兽", 2f, 0.4f, true);
            return;
        }
        if (!long.TryParse(_sellPriceInput?.GetText()?.Trim(), out var unitPrice) || unitPrice <= 0)
        {
            ToastManager.Instance?.ShowToast("提示", "请输入大于 0 的整数价格", 2f, 0.4f, true);
            return;
        }
        var priceMax = CurrentCoinMaxPrice();
        // A cap of 0 means no limit was loaded, so the upper-bound check is skipped.
        if (priceMax > 0 && unitPrice > priceMax)
        {
            var formattedMax = OfficialSkinPresets.FormatXyqCurrency(priceMax, true, false, false);
            ToastManager.Instance?.ShowToast("提示", $"单价不能超过上限 {formattedMax}", 2f, 0.4f, true);
            return;
        }

        if (_selectedBagSlot != null)
        {
            if (_selectedBagSlot.Locked)
            {
                ToastManager.Instance?.ShowToast("不可上架", "已锁定道具无法上架，请先在背包解锁", 2f, 0.4f, true);
                return;
            }
            // The listability check runs only when the item id resolves, so an unknown id is sent
            // on to the server.
            if (GameData.Instance != null && GameData.Instance.TryGetItemById(_selectedBagSlot.ItemId, out var item)
                && !IsBagSlotListable(_selectedBagSlot, item, out var reason))
            {
                ToastManager.Instance?.ShowToast("不可上架", reason, 2f, 0.4f, true);
                return;
            }
        }
        else if (_selectedSellPet != null && !IsPetListable(_selectedSellPet, out var petReason))
        {
            ToastManager.Instance?.ShowToast("不可上架", $"该召唤兽当前不可上架: {petReason}", 2f, 0.4f, true);
            return;
        }

        // Set before the first await, so a second click during the request returns at the top of
        // this method.
        _sellSubmitting = true;
        _btnSubmitList?.SetDisabledState(true);
        _btnSubmitList?.SetCaption("上架中...");

        try
        {
            if (_selectedBagSlot != null)
            {
                // Quantity is resolved again at send time, so the whole stack is listed.
                var qty = ResolveSelectedSellQty();
                var resp = await MarketClient.ListItemAsync(
                    _selectedBagSlot.PageIndex,
                    _selectedBagSlot.SlotIndex,
                    _sellCoin,
                    unitPrice,
                    qty);
                // On success the wallet is synced, the selection and price are cleared, and the
                // grid, form, catalog and my listings are refreshed in that order.
                if (resp != null && resp.Success)
                {
                    SyncWalletIfChanged(resp.Silver, resp.Xianyu);
                    _selectedBagSlot = null;
                    _sellPriceInput?.SetText("");
                    RenderSellBagGrid();
                    UpdateSellFormPreview();
                    await RefreshSellCatalogAsync();
                    await RefreshMyListingsAsync();
                }
                else if (resp != null && string.IsNullOrEmpty(resp.Reason))
                {
                    // This toast appears only when the response has an empty reason.
                    ToastManager.Instance?.ShowToast("上架失败", "道具未能上架", 2f, 0.4f, true);
                }
            }
            else if (_selectedSellPet != null)
            {
                var resp = await MarketClient.ListPetAsync(_selectedSellPet.Id, _sellCoin, unitPrice);
                if (resp != null && resp.Success)
                {
                    SyncWalletIfChanged(resp.Silver, resp.Xianyu);
                    _selectedSellPet = null;
                    _sellPriceInput?.SetText("");
                    await LoadSellPetsAsync();
                    UpdateSellFormPreview();
                    await RefreshSellCatalogAsync();
                    await RefreshMyListingsAsync();
                }
                else if (resp != null && string.IsNullOrEmpty(resp.Reason))
                {
                    ToastManager.Instance?.ShowToast("上架失败", "召唤兽未能上架", 2f, 0.4f, true);
                }
            }
        }
        finally
        {
            // Runs even if a request throws, clearing the flag and restoring the caption. The form
            // is then recomputed against the cleared or kept selection.
            _sellSubmitting = false;
            _btnSubmitList?.SetCaption("立即上架");
            UpdateSellFormPreview();
        }
    }

    /// <summary>排队道具 + 已售灵玉栅格（与浏览栅格风格统一）。</summary>
    private void RenderMyListingsList()
    {
        // A null DTO or a null item list renders as an empty list with the 暂无商品 placeholder.
        var items = _myListingsDto?.Items ?? new List<MarketMyListingItemDto>();
        RenderMyListingsRows(items, "暂无商品");
    }

    // ---------- 全局子页保活 ----------

    private void SetSubpageIgnore(Control control, bool hidden)
    {
        // Delegates to OfficialDisplayPolicy, which is given the node and whether it is the hidden
        // workspace.
        OfficialDisplayPolicy.SetHiddenSubpageIgnoreMouse(control, hidden);
    }

    private void HideSubpageNodes()
    {
        // Parameterless overload that BuildTreeSection calls by name through CallDeferred with no
        // arguments.
        HideSubpageNodes(this, _subpage);
        UnmarkSubpageIgnoreMouse(this, _subpage);
    }

    private static void NudgeScroll(ScrollContainer? scroll)
    {
        // Thin static wrapper so that handlers can nudge the tree scroll through one call.
        OfficialDisplayPolicy.NudgeScroll(scroll);
    }

    private static void ClearScrollChildren(Control? container)
    {
        // Thin static wrapper used by RebuildCategoryTree before it rebuilds the branches.
        OfficialDisplayPolicy.ClearScrollChildren(container);
    }

    private void SetupTierChrome(PanelContainer panel)
    {
        // Applies the tier background and border flags at FixedSize; this is the first build step
        // in _Ready.
        PanelChrome.ApplyToPanel(this, panel, FixedSize, ShowTierBackground, ShowTierBorder);
    }
}
