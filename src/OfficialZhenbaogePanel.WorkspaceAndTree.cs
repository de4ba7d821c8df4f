/*
 * Builds the hidden sell/consignment workspace and handles the main page's tab, search, reset,
 * sort and currency-filter controls, plus the collapsible category tree in the left column.
 * Controls created during the build are stored in fields that other methods fill in later.
 * ApplyMainTabUiState shows either the sell workspace or the browse subpage, never both. Filter
 * handlers first change shared state (_keyword, _sortMode, _coinFilter, _activeLeaf) and refresh
 * button visuals. They then either redraw the local sell lists or call RefreshBrowseAsync(true).
 * The tree is rebuilt from scratch on every group toggle or leaf change, and a running y offset
 * becomes its scroll height.
 */
using System;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Autoload;
using Godot;

public partial class OfficialZhenbaogePanel : DataBoundPanel
{
    // ========================== 摆摊/寄售工作区 ==========================
    private void BuildSellWorkspace()
    {
        // Without a panel child nothing is built, and every sell field stays null, so later code
        // must null-check them.
        if (_panelChild == null) return;
        _sellRoot = ClassicPanelTemplate.Node();
        _sellRoot.Name = "ZbgSellWorkspace";
        _sellRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_sellRoot, SellRootX, 90f, SellRootW, SellRootH);
        // Starts hidden; ApplyMainTabUiState makes it visible only while the Sale tab is active.
        _sellRoot.Visible = false;
        _panelChild.AddChild(_sellRoot);

        // 左栏：背包道具 / 携带召唤兽
        var leftPanel = OfficialModalHelper.CreateDarkInset(_sellRoot, "SellLeftPanel", 0f, 0f, SellLeftW, SellRootH);
        // The clicked index is cast straight to SellSubTab, so the caption order must match the
        // enum order. The initial selection comes from _sellSubTab, so a rebuild keeps the current
        // sub tab.
        var (subTabs, setSubTab) = OfficialSkinPresets.MakeOfficialTabBar(new[] { "背包道具", "携带召唤兽" }, false,
            idx => SwitchSellSubTab((SellSubTab)idx), (int)_sellSubTab, 136f, 28f, 6);
        subTabs.Name = "SellSubTabs";
        OfficialSkinPresets.ApplyBox(subTabs, 13f, 12f, 278f, 28f);
        leftPanel.AddChild(subTabs);
        // The setter is kept so the selected sub tab can be changed in code without a click.
        _setSellSubTab = setSubTab;

        _sellBagHost = ClassicPanelTemplate.Node();
        _sellBagHost.Name = "SellBagHost";
        _sellBagHost.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_sellBagHost, 0f, 46f, SellLeftW, 444f);
        leftPanel.AddChild(_sellBagHost);

        var gridX = 25f;
        var gridH = 203f;
        OfficialModalHelper.CreateRichLabel(_sellBagHost, "SellBagTip", 12f, 4f, 280f, 24f,
            "点选道具上架（禁标不可交易/锁定）", 16, 0, true, 0xF5EED8, 1);

        // Clearing first keeps each _bagSlots index equal to its slot number i; a second build
        // would otherwise append duplicate entries.
        _bagSlots.Clear();
        var gridHost = ClassicPanelTemplate.Node();
        gridHost.Name = "SellBagGridHost";
        gridHost.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(gridHost, gridX, 32f, 254f, gridH);
        _sellBagHost.AddChild(gridHost);
        for (var i = 0; i < BagGridCount; i++)
        {
            // A for-loop variable is shared by all iterations, so without this copy every click
            // handler would see i == BagGridCount.
            var slotIdx = i;
            // Slots fill a 5-column grid, row by row. For example, i = 7 gives col 2 and row 1,
            // placed at (2*BagCellStep, 1*BagCellStep).
            var col = i % 5;
            var row = i / 5;
            var slot = ItemCellRenderer.CreateItemSlot(gridHost, $"SellBagSlot_{i}",
                new ItemSlotConfig(50, false, false, "", Control.MouseFilterEnum.Stop,
                    OfficialSkinPresets.Vec(col * BagCellStep, row * BagCellStep), false, null, null, null), null);
            slot.SlotClicked += () => OnSellBagSlotClicked(slotIdx);
            _bagSlots.Add(slot);
        }

        // The page tab bar is one-based while _sellBagPage is zero-based, hence +1 going in and -1
        // in the callback. Stored page 0 shows as tab 1.
        var (pageTabs, setPage) = InventoryPanel.CreateSharedBagPageTabBar(_sellBagPage + 1,
            page => SelectSellBagPage(page - 1), 254f);
        OfficialSkinPresets.ApplyBox(pageTabs, gridX, 242f, 254f, 22f);
        _sellBagHost.AddChild(pageTabs);
        _setSellBagPage = setPage;
        // Starts empty; its text is written later by other code.
        _sellBagEmptyHint = OfficialModalHelper.CreateRichLabel(_sellBagHost, "SellBagSummary", 18f, 276f, 268f, 96f,
            "", 16, 0, false, 0xFFD966, 1);

        _sellPetHost = ClassicPanelTemplate.Node();
        _sellPetHost.Name = "SellPetHost";
        _sellPetHost.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_sellPetHost, 0f, 46f, SellLeftW, 444f);
        // Uses the same box as the bag host, so only one of the two may be visible; the pet host
        // starts hidden.
        _sellPetHost.Visible = false;
        leftPanel.AddChild(_sellPetHost);
        OfficialModalHelper.CreateRichLabel(_sellPetHost, "SellPetTip", 12f, 4f, 280f, 24f,
            "参战/统御/穿装备召唤兽不可上架", 16, 0, true, 0xF5EED8, 1);
        var (petScroll, _) = OfficialModalHelper.CreateScrollListWithBar(_sellPetHost, "SellPet", 12f, 32f, 280f, 388f, 74f, 14f, false);
        _sellPetScroll = petScroll;

        // 右上：上架表单
        var formPanel = OfficialModalHelper.CreateDarkInset(_sellRoot, "SellFormPanel", SellRightX, 0f, SellRightW, SellFormH);
        var previewSize = 54;
        _previewItemSlot = ItemCellRenderer.CreateItemSlot(formPanel, "PreviewItemSlot",
            new ItemSlotConfig(previewSize, false, false, "", Control.MouseFilterEnum.Stop,
                OfficialSkinPresets.Vec(14f, 10f), false, null, null, null), null);

        _previewPetBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(formPanel, "PreviewPetBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _previewPetBg.FramePaths = OfficialSkinPresets.Frames(HeadBgSpec);
        _previewPetBg.StretchFlag = 0;
        _previewPetBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The pet background and avatar sit over the same spot as the item preview slot and start
        // hidden, so one preview type can be shown in place of the other.
        _previewPetBg.Visible = false;
        OfficialSkinPresets.ApplyBox(_previewPetBg, 13f, 9f, 56f, 56f);

        _previewPetAvatar = ClassicPanelTemplate.TexRect();
        _previewPetAvatar.Name = "PreviewPetAvatar";
        _previewPetAvatar.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _previewPetAvatar.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _previewPetAvatar.MouseFilter = Control.MouseFilterEnum.Ignore;
        _previewPetAvatar.Visible = false;
        OfficialSkinPresets.ApplyBox(_previewPetAvatar, 16f, 12f, 50f, 50f);
        formPanel.AddChild(_previewPetAvatar);

        _sellSelectedTitle = OfficialModalHelper.CreateRichLabel(formPanel, "SellSelTitle", 76f, 10f, 230f, 24f,
            "请从左侧选择要上架的商品", 16, 0, true, 0xFFD966, 1);
        _sellSelectedMeta = OfficialModalHelper.CreateRichLabel(formPanel, "SellSelMeta", 76f, 38f, 370f, 24f,
            "支持白名单装备、消耗品、材料与召唤兽", 16, 0, true, 0xF5EED8, 1);
        _sellQuotaLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellQuota", 310f, 10f, 136f, 24f,
            "挂单: 0/10", 16, 2, true, 0xF5EED8, 1);

        OfficialModalHelper.CreateRichLabel(formPanel, "SellCoinLbl", 14f, 70f, 48f, 24f,
            "计价:", 16, 0, true, 0xF5EED8, 1);
        var (coinTabs, setCoinTab) = OfficialSkinPresets.MakeOfficialTabBar(new[] { "银两", "仙玉" }, false,
            SetSellCoin, _sellCoin, 76f, 26f, 4);
        coinTabs.Name = "SellCoinTabs";
        OfficialSkinPresets.ApplyBox(coinTabs, 64f, 68f, 156f, 26f);
        formPanel.AddChild(coinTabs);
        _setSellCoinTab = setCoinTab;

        _sellPriceLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellPriceLbl", 226f, 70f, 48f, 24f,
            "单价:", 16, 0, true, 0xF5EED8, 1);
        _sellPriceInput = OfficialSkinPresets.EnsureKitChild<OfficialInput>(formPanel, "SellPriceInput",
            "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        // The input gets a fixed background frame, a stretch flag and patch margins from the skin
        // presets.
        _sellPriceInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _sellPriceInput.BgStretchFlag = 3;
        _sellPriceInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _sellPriceInput.PlaceholderText = "输入正整数(1~99.9亿)";
        _sellPriceInput.FontSize = 16;
        _sellPriceInput.ColorRgb = 0xF5EED8;
        // Caps typed length at 12 characters; this limit alone does not enforce the range shown in
        // the placeholder.
        _sellPriceInput.MaxLength = 12;
        // Each edit recomputes the fee preview, so the fee lines follow the price as it is typed.
        _sellPriceInput.ValueChanged += _ => UpdateSellFeePreview();
        OfficialSkinPresets.ApplyBox(_sellPriceInput, 276f, 68f, 170f, 26f);

        _sellQtyLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellQtyLbl", 14f, 102f, 48f, 24f,
            "数量:", 16, 0, true, 0xF5EED8, 1);
        _sellQtyStepper = OfficialSkinPresets.EnsureKitChild<OfficialNumberStepper>(formPanel, "SellQtyStepper",
            "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn");
        _sellQtyStepper.ShowMaxButton = true;
        _sellQtyStepper.UseArrowStyle = false;
        _sellQtyStepper.MaxButtonCaption = "全部";
        _sellQtyStepper.InputWidth = 54f;
        _sellQtyStepper.ComponentHeight = 26f;
        // Quantity changes also recompute the fee preview, so price and quantity both drive the
        // fee lines.
        _sellQtyStepper.ValueChanged += _ => UpdateSellFeePreview();
        OfficialSkinPresets.ApplyBox(_sellQtyStepper, 64f, 100f, 174f, 26f);
        _sellQtyHint = OfficialModalHelper.CreateRichLabel(formPanel, "SellQtyHint", 244f, 102f, 202f, 24f,
            "—", 16, 0, true, 0xF5EED8, 1);

        // The four fee lines are stacked 23px apart and start empty; their text is set later.
        _sellFeeTotalLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellFeeTotal", 14f, 132f, 432f, 24f,
            "", 16, 0, true, 0xF5EED8, 1);
        _sellFeeListingLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellFeeListing", 14f, 155f, 432f, 24f,
            "", 16, 0, true, 0xF5EED8, 1);
        _sellFeeTaxLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellFeeTax", 14f, 178f, 432f, 24f,
            "", 16, 0, true, 0xF5EED8, 1);
        _sellFeeNetLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellFeeNet", 14f, 201f, 432f, 24f,
            "", 16, 0, true, 0xFFD966, 1);
        _sellRuleHintLabel = OfficialModalHelper.CreateRichLabel(formPanel, "SellRuleHint", 14f, 232f, 294f, 24f,
            "限价与时长同步中...", 16, 0, true, 0xF5EED8, 1);
        _btnSubmitList = OfficialModalHelper.CreatePresetButton(formPanel, "BtnSubmitListing", "立即上架",
            316f, 229f, 130f, 28f, OnSubmitListingPressed, true);

        // 右下：我的挂单
        var myPanel = OfficialModalHelper.CreateDarkInset(_sellRoot, "SellMyListingsPanel", SellRightX, SellMyTop, SellRightW, SellMyH);
        _myListingsHeader = OfficialModalHelper.CreateRichLabel(myPanel, "MyListingsHeader", 14f, 10f, 280f, 24f,
            "我的当前挂单 (0)", 16, 0, true, 0xFFD966, 1);
        OfficialModalHelper.CreatePresetButton(myPanel, "BtnRefreshMyListings", "刷新",
            380f, 8f, 66f, 26f, () => RefreshMyListingsAsync(), false);
        var (myScroll, _) = OfficialModalHelper.CreateScrollListWithBar(myPanel, "MyListings", 12f, 38f, 436f, 156f, 96f, 14f, false);
        _myListingsScroll = myScroll;

        // After construction, these calls bring the coin tabs and the form preview into line with
        // the current state.
        UpdateSellCoinButtonsVisual();
        UpdateSellFormPreview();
    }

    private void SyncWalletUi()
    {
        // A missing store or wallet shows both balances as 0.
        var wallet = ClientStore.Instance?.Wallet;
        var silver = wallet?.Silver ?? 0;
        var xianyu = wallet?.Xianyu ?? 0;
        if (_richMoney != null) _richMoney.SetContent(OfficialSkinPresets.FormatXyqCurrency(silver));
        if (_richXianyu != null) _richXianyu.SetContent(OfficialSkinPresets.FormatXyqCurrency(xianyu));
    }

    // ========================== 主页签切换 ==========================
    private void SwitchMainTab(MainTab tab)
    {
        // Re-selecting the current tab is ignored, which avoids a needless reload.
        if (_mainTab == tab) return;
        _mainTab = tab;
        ApplyMainTabUiState();
        // Sale loads the sell-side data. Every other tab triggers a browse refresh with true.
        if (_mainTab == MainTab.Sale)
            RefreshSellTabData();
        else
            RefreshBrowseAsync(true);
    }

    private void ApplyMainTabUiState()
    {
        _btnBuyTab?.SetSelectedState(_mainTab == MainTab.Buy);
        _btnSaleTab?.SetSelectedState(_mainTab == MainTab.Sale);
        // Any tab other than Sale counts as the browse view, so the subpage and the sell root are
        // always shown one at a time.
        var showBuy = _mainTab != MainTab.Sale;
        if (_subpage != null) _subpage.Visible = showBuy;
        if (_sellRoot != null) _sellRoot.Visible = !showBuy;
    }

    private void OnSearchTriggered()
    {
        // A missing input or text yields an empty keyword. Surrounding whitespace is trimmed so it
        // cannot affect matching.
        _keyword = _searchInput?.GetText()?.Trim() ?? "";
        if (_mainTab == MainTab.Sale)
        {
            // On the Sale tab the search only redraws local lists: the visible sub tab's list and
            // my listings. It never calls the browse refresh.
            if (_sellSubTab == SellSubTab.Bag)
                RenderSellBagGrid();
            else
                RenderSellPetsList();
            RenderMyListingsList();
            return;
        }
        RefreshBrowseAsync(true);
    }

    private void OnResetFilterPressed()
    {
        // 『复位』全复位: 搜索框 + 仙玉/银两 + 排序 + 树分类(全部)
        _keyword = "";
        _searchInput?.SetText("");
        // -1 is the "货币:全部" state in UpdateCoinFilterButtonVisual.
        _coinFilter = -1;
        _sortMode = SortMode.Default;
        _activeLeaf = TreeLeafId.AllItems;
        _selectedListingId = 0L;
        UpdateSortButtonsVisual();
        UpdateCoinFilterButtonVisual();
        // Rebuilding moves the highlight back to the all-items leaf.
        RebuildCategoryTree();
        if (_mainTab == MainTab.Sale)
        {
            // Both bag and pet lists are redrawn, not just the visible one, because the keyword
            // changed for both.
            RenderSellBagGrid();
            RenderSellPetsList();
            RenderMyListingsList();
            return;
        }
        RefreshBrowseAsync(true);
    }

    private void OnSortClicked(SortMode mode)
    {
        // Clicking the already active mode does nothing.
        if (_sortMode == mode) return;
        _sortMode = mode;
        UpdateSortButtonsVisual();
        RefreshBrowseAsync(true);
    }

    /// <summary>
    /// From any mode other than LevelDesc this goes to LevelDesc first, and later clicks alternate.
    /// So Default → LevelDesc → LevelAsc → LevelDesc.
    /// </summary>
    private void ToggleLevelSort() { _sortMode = _sortMode == SortMode.LevelDesc ? SortMode.LevelAsc : SortMode.LevelDesc; UpdateSortButtonsVisual(); RefreshBrowseAsync(true); }
    /// <summary>
    /// The price toggle starts ascending: any mode other than PriceAsc goes to PriceAsc, and
    /// PriceAsc goes to PriceDesc.
    /// </summary>
    private void TogglePriceSort() { _sortMode = _sortMode == SortMode.PriceAsc ? SortMode.PriceDesc : SortMode.PriceAsc; UpdateSortButtonsVisual(); RefreshBrowseAsync(true); }

    private void CycleCoinFilter()
    {
        // Cycles -1 → 0 → 1 → -1; any unexpected value falls back to -1.
        _coinFilter = _coinFilter switch { -1 => 0, 0 => 1, _ => -1 };
        UpdateCoinFilterButtonVisual();
        RefreshBrowseAsync(true);
    }

    private void UpdateSortButtonsVisual()
    {
        _btnSortDefault?.SetSelectedState(_sortMode == SortMode.Default);
        _btnSortDefault?.SetCaption("默认");
        var levelActive = _sortMode is SortMode.LevelAsc or SortMode.LevelDesc;
        _btnSortLevel?.SetSelectedState(levelActive);
        // The arrow in the caption shows the direction. The caption drops back to a plain label
        // whenever another mode is active.
        _btnSortLevel?.SetCaption(_sortMode switch { SortMode.LevelDesc => "等级 ↓", SortMode.LevelAsc => "等级 ↑", _ => "等级" });
        var priceActive = _sortMode is SortMode.PriceAsc or SortMode.PriceDesc;
        _btnSortPrice?.SetSelectedState(priceActive);
        _btnSortPrice?.SetCaption(_sortMode switch { SortMode.PriceAsc => "价格 ↑", SortMode.PriceDesc => "价格 ↓", _ => "价格" });
    }

    private void UpdateCoinFilterButtonVisual()
    {
        var text = _coinFilter switch { 0 => "仅看银两", 1 => "仅看仙玉", _ => "货币:全部" };
        _btnCoinFilter?.SetCaption(text);
        // The button looks toggled on whenever a specific currency (0 or 1) is chosen.
        StyleToggleButton(_btnCoinFilter, _coinFilter >= 0);
    }

    // ========================= 左栏分类树 =========================
    private void RebuildCategoryTree()
    {
        // The tree is skipped until its scroll list and content root exist.
        if (_treeScroll?.ContentRoot == null) return;
        // Old buttons are removed first because the whole tree is redrawn on each toggle or leaf
        // change.
        ClearScrollChildren(_treeScroll);
        var root = _treeScroll.ContentRoot;

        var y = 2f;
        // 全部 (始终可见, 不属于任何组)
        var allItems = TreeLeaves[0];
        AddTreeLeafButton(root, allItems, ref y);

        // 装备组: 折叠头 + 子项
        AddTreeGroup(root, TreeGroup.Equip, "装  备", ref y);
        AddTreeGroup(root, TreeGroup.Pet, "召唤兽", ref y);
        AddTreeGroup(root, TreeGroup.Props, "道  具", ref y);

        // The tree uses static child buttons rather than virtual rows, so the virtual count and
        // captions are zeroed. The height comes from the accumulated y, floored at 1. With all
        // groups collapsed, y = 2 + (TreeChildH+3) + 3*(TreeParentH+3).
        _treeScroll.VirtualItemCount = 0;
        _treeScroll.VirtualRowCaptions = Array.Empty<string>();
        _treeScroll.PrecomputedContentHeight = Math.Max(1f, y);
        _treeScroll.SyncStaticChildrenVisibility();
        _treeScroll.RefreshScrollMetrics();
    }

    private void AddTreeGroup(Control root, TreeGroup group, string groupTitle, ref float y)
    {
        // A group with no entry in _groupExpanded counts as collapsed.
        var expanded = _groupExpanded.TryGetValue(group, out var e) && e;
        var prefix = expanded ? "▼ " : "▶ ";
        var header = OfficialSkinPresets.EnsureKitChild<OfficialButton>(root, $"TreeGroup_{group}",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        header.FramePaths = OfficialSkinPresets.Frames(TreeParentBgSpec);
        header.StretchFlag = 3;
        header.PatchMargins = TreeParentPatch;
        header.CaptionText = prefix + groupTitle;
        header.FontSize = 16;
        header.ColorRgb = TreeGroupTextRgb;
        header.ColorEnterRgb = 0xFFFFFF;
        header.ColorCheckRgb = TreeGroupTextRgb;
        header.EdgeColorRgb = 0x1A120B;
        header.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(header, 2f, y, TreeBtnW, TreeParentH);
        // The handler flips the value captured at build time. This stays correct because each
        // click rebuilds the tree, and the rebuild captures the new state.
        header.Activated += () =>
        {
            _groupExpanded[group] = !expanded;
            RebuildCategoryTree();
        };
        // Every row advances y by its height plus a 3px gap.
        y += TreeParentH + 3f;

        // A collapsed group adds only its header height.
        if (!expanded) return;

        // Child leaves appear in TreeLeaves order and are filtered by group. The all-items leaf is
        // skipped because it is already drawn at the top.
        foreach (var meta in TreeLeaves)
        {
            if (meta.Leaf == TreeLeafId.AllItems) continue;
            if (meta.Group != group) continue;
            AddTreeLeafButton(root, meta, ref y);
        }
    }

    private void AddTreeLeafButton(Control root, TreeNodeMeta meta, ref float y)
    {
        var active = _activeLeaf == meta.Leaf;
        var leaf = OfficialSkinPresets.EnsureKitChild<OfficialButton>(root, $"TreeLeaf_{meta.Leaf}",
            "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        leaf.FramePaths = OfficialSkinPresets.Frames(TreeChildBtnSpec);
        leaf.StretchFlag = 3;
        leaf.PatchMargins = TreeChildPatch;
        leaf.CheckMode = 2;
        leaf.CaptionText = meta.Label;
        leaf.FontSize = 16;
        leaf.ColorRgb = TreeLeafNormalRgb;
        leaf.ColorEnterRgb = TreeLeafHoverRgb;
        leaf.ColorCheckRgb = 0xFFD966;
        leaf.EdgeColorRgb = 0x1A120B;
        leaf.EdgeLen = 1;
        leaf.EdgeColorCheckRgb = 0x1A120B;
        leaf.EdgeLenCheck = 1;
        leaf.SetSelectedState(active);
        OfficialSkinPresets.ApplyBox(leaf, 2f, y, TreeBtnW, TreeChildH);
        leaf.Activated += () =>
        {
            // Clicking the active leaf does nothing. Otherwise the tree is rebuilt to move the
            // highlight, and then browse results are reloaded.
            if (_activeLeaf == meta.Leaf) return;
            _activeLeaf = meta.Leaf;
            RebuildCategoryTree();
            RefreshBrowseAsync(true);
        };

        y += TreeChildH + 3f;
    }

    /// <summary>
    /// Linear search over TreeLeaves; an unknown _activeLeaf falls back to TreeLeaves[0].
    /// </summary>
    private TreeNodeMeta ActiveLeafMeta()
    {
        foreach (var m in TreeLeaves)
            if (m.Leaf == _activeLeaf) return m;
        return TreeLeaves[0];
    }

    /// <summary>
    /// Returns true when results need client-side filtering or sorting: any non-default sort, a set
    /// coin filter while the active leaf's Category is 1, or any leaf outside the five listed ones.
    /// For example, default sort, coin -1 and EquipAll give false, while a narrower equipment leaf
    /// gives true.
    /// </summary>
    private bool NeedsClientSubFilterOrSort()
    {
        var meta = ActiveLeafMeta();
        if (_sortMode != SortMode.Default) return true;
        if (meta.Category == 1 && _coinFilter >= 0) return true;
        if (_activeLeaf != TreeLeafId.AllItems
            && _activeLeaf != TreeLeafId.EquipAll
            && _activeLeaf != TreeLeafId.PetAll
            && _activeLeaf != TreeLeafId.PropConsumable
            && _activeLeaf != TreeLeafId.PropMaterial)
            return true;
        return false;
    }
}
