/*
 * Shows a shop window with a paged 5×4 item grid, a price block (unit price, quantity stepper,
 * total, balance) and a buy button. Items come in two ways: passed in directly by OpenShopForNPC,
 * or fetched from ShopNet by shop id and converted in ApplyShopState. The fields _items,
 * _currentPage, _selectedItem, _quantity and _balance hold the state, and RefreshUI redraws the
 * grid, page bar and prices from them. A slot click looks up the current page's item in _slotItems
 * and selects it or raises its quantity. The buy button sends the shop id, item id and quantity,
 * then applies the returned balance and bag. BuildContent must create the controls before any
 * refresh writes into them, which is why _Ready calls it first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 商城面板（官方皮肤）。
///
/// - 顶部 5×4 物品格（居中 inset）+ 页码条（OfficialPageTurner + 「当前页/总页数」）；
/// - 中部：单价 / 数量（内联 − 编辑 + ，数量最大跟随 MaxPerBuy）/ 总额 / 金钱；
/// - 底部：购买按钮。
/// </summary>
public partial class ShopPanel : BasePanel
{
    /// <summary>
    /// Id passed to UIManager.ToggleWindow to show or hide this panel.
    /// </summary>
    public const int WINDOW_ID = 19;

    // ───── 业务状态 ─────
    private ShopCurrency _currency = ShopCurrency.Silver;
    /// <summary>
    /// Set only by OpenShopAsync; OpenShopForNPC leaves it unchanged, and OnBuyPressed sends
    /// nothing while it is empty.
    /// </summary>
    private string _shopId = "";
    /// <summary>
    /// Shown in the money row; written from a shop query result and from each successful purchase
    /// response.
    /// </summary>
    private long _balance = 0;
    /// <summary>
    /// All items across all pages; the item in slot s of page p is at index p * 20 + s.
    /// </summary>
    private List<ShopItem> _items = new();
    /// <summary>
    /// Matched against grid items by Id rather than by reference, both for the highlight and for
    /// the repeat-click check.
    /// </summary>
    private ShopItem? _selectedItem;
    /// <summary>
    /// Kept within 1..MaxPerBuy of the selected item by ClampQuantity; it stays 1 while nothing is
    /// selected.
    /// </summary>
    private int _quantity = 1;
    /// <summary>
    /// Zero-based; the page turner works in one-based pages.
    /// </summary>
    private int _currentPage = 0;

    /// <summary>
    /// Must equal the grid's cols × rows and the length of _slotItems, since both are indexed by
    /// the same slot numbers.
    /// </summary>
    private static int ItemsPerPage => 20; // 5 × 4

    // 网格槽位数据：每槽对应 ShopItem（null = 空槽）。
    private readonly ShopItem?[] _slotItems = new ShopItem?[20];

    // ───── 控件 ─────
    private OfficialItemGrid _itemGrid = null!;

    /// <summary>
    /// All controls are created in BuildContent and stay null until _Ready has run it.
    /// </summary>
    private OfficialRichText _unitPriceText = null!;
    private OfficialNumberStepper _qtyStepper = null!;
    private OfficialRichText _totalPriceText = null!;
    private OfficialRichText _goldText = null!;
    private OfficialButton _buyBtn = null!;
    private OfficialPageTurner _pageTurner = null!;

    // 布局锚点（BuildContent 写入）
    private float _pageRowY;
    private float _panelWidth;

    // ───── 属性 ─────
    // 关闭 BasePanel 的层级边框 / 背景，避免遮住官方皮肤 chrome。
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Ceiling division, e.g. 21 items gives (21 + 19) / 20 = 2 pages; an empty list gives 0, which
    /// RefreshPagination and GoToPage raise to 1.
    /// </summary>
    private int TotalPages => (_items.Count + ItemsPerPage - 1) / ItemsPerPage;

    // ───── 生命周期 ─────
    public override void _Ready()
    {
        // These flags are set before base._Ready is called.
        Tier = ContainerTier.T1_Core;
        // 标题条由 OfficialModalHelper.BuildWindowChrome 绘制。
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // 子节点需接收左键（点槽选物品）。
        MouseFilter = MouseFilterEnum.Stop;
        GameLog.D("[ShopPanel] _Ready begin");
        // Must run before ConfigureCurrency and RefreshUI, which write into the labels, grid and
        // stepper created here.
        BuildContent();
        ConfigureCurrency(ShopCurrency.Silver);
        RefreshUI();
        CenterOnGameArea();
        GameLog.D("[ShopPanel] _Ready complete");
    }

    /// <summary>
    /// Each open resets the selection, quantity, page and stepper range but keeps _items and
    /// _balance, so a reopened shop starts on page 1 with buying disabled.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[ShopPanel] OnOpened");
        _selectedItem = null;
        _quantity = 1;
        _currentPage = 0;
        _buyBtn?.SetDisabledState(true);
        _qtyStepper?.SetRange(1, 99, 1, 1);
        RefreshUI();
        CenterOnGameArea();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        GameLog.D("[ShopPanel] OnClosed");
        // Hides any tooltip opened over a slot so it does not stay on screen after the window
        // closes.
        TooltipManager.Instance?.HideTooltip();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GameLog.D("[ShopPanel] _ExitTree");
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        // Clamps again on every mouse motion the panel receives, so dragging cannot carry the
        // window outside the game area.
        if (@event is InputEventMouseMotion)
        {
            ClampToGameArea();
        }
    }

    // ───── 打开商店 ─────

    /// <summary>NPC 对话直接传入商品列表。</summary>
    public void OpenShopForNPC(List<ShopItem> items, ShopCurrency currency)
    {
        // A null list becomes empty so that TotalPages and the Count checks in RefreshGrid still
        // work.
        _items = items ?? new List<ShopItem>();
        _selectedItem = null;
        _quantity = 1;
        _currentPage = 0;
        if (_buyBtn != null) _buyBtn.SetDisabledState(true);
        _qtyStepper?.SetRange(1, 99, 1, 1);
        ConfigureCurrency(currency);
        RefreshUI();
        // Unlike OpenShopAsync, this toggles the window without first checking Visible.
        UIManager.Instance?.ToggleWindow(WINDOW_ID);
    }

    /// <summary>按 shopId 查询商店后填充。</summary>
    public async void OpenShop(string shopId) => await OpenShopAsync(shopId);

    public async Task<bool> OpenShopAsync(string shopId)
    {
        // Stored before the query, so a failed query still leaves the new id in place while the
        // old items stay displayed.
        _shopId = shopId;
        var st = await ShopNet.QueryAsync(shopId);
        // A null result or an empty ShopId counts as a failure: the method returns false without
        // touching the list, balance or selection.
        if (st == null || string.IsNullOrEmpty(st.ShopId))
        {
            GameLog.E("[ShopPanel] 商店查询失败 shopId=" + shopId);
            return false;
        }
        ApplyShopState(st);
        // Toggles only when hidden, so an already open panel stays open and just shows the new
        // contents.
        if (!Visible)
            UIManager.Instance?.ToggleWindow(WINDOW_ID);
        return true;
    }

    private void ApplyShopState(ShopStateDto st)
    {
        // Each DTO item becomes a StackableUnlimited ShopItem whose Id is the string form of
        // ItemId; that Id is what selection matching compares.
        _items = st.Items.ConvertAll(it => new ShopItem(
            it.ItemId.ToString(), "", it.Name, it.Price,
            ShopItemType.StackableUnlimited, null, it.ItemId));
        _balance = st.Balance;
        _selectedItem = null;
        _quantity = 1;
        _currentPage = 0;
        if (_buyBtn != null) _buyBtn.SetDisabledState(true);
        _qtyStepper?.SetRange(1, 99, 1, 1);
        // Any other currency string, including null, falls back to Silver.
        var cur = st.Currency switch
        {
            "hunyu" => ShopCurrency.HunYu,
            "xianyu" => ShopCurrency.Xianyu,
            _ => ShopCurrency.Silver,
        };
        ConfigureCurrency(cur);
        RefreshUI();
    }

    // ───── 布局辅助 ─────
    private string CurrencyName() => _currency switch
    {
        ShopCurrency.Xianyu => "仙玉",
        ShopCurrency.HunYu => "魂玉",
        _ => "银两",
    };

    // ───── 内容构建（官方皮肤） ─────
    private void BuildContent()
    {
        // 5×4 网格尺寸：单元格 50px，间距 2px。
        const int cols = 5;
        const int rows = 4;
        const float cellSize = 50f;
        const float gap = 2f;
        // The grid is 5 × 50 + 4 × 2 = 258 wide and 4 × 50 + 3 × 2 = 206 tall, so the inset is 270
        // × 218 with 6px added on each side.
        var gridW = cols * cellSize + (cols - 1) * gap;
        var gridH = rows * cellSize + (rows - 1) * gap;
        const float gridInset = 6f; // 网格底框比网格本身大一圈
        var insetW = gridW + gridInset * 2;
        var insetH = gridH + gridInset * 2;

        // ── 容器总尺寸 ──
        const float outerPad = 24f;                              // 内容左右 padding
        const float contentTop = 18f;                            // 底部留白
        // 270 + 2 × 24 = 318.
        var panelW = insetW + outerPad * 2;                      // ≈ 320
        _panelWidth = panelW;
        const float gridDarkTop = 39f;                           // 物品网格底板起点（标题条之下）
        const float pageRowH = 28f;                              // 页码条行高
        // 39 + 218 + 8 = 265; the page bar starts here.
        _pageRowY = gridDarkTop + insetH + 8f;                   // 网格底板下方 8px 是页码条

        // 4 行价格区：单价 / 数量 / 总额 / 金钱
        const float priceRowH = 28f;
        const float priceRowGap = 6f;
        var priceRowsTop = _pageRowY + pageRowH + 8f;
        // Prices start at 265 + 28 + 8 = 301, and four rows of 28 + 6 plus 8 reach 445, which is
        // where the buy button's top edge goes.
        var priceRowsBottom = priceRowsTop + (4 * (priceRowH + priceRowGap)) + 8f; // 8px 余量给购买按钮

        const float buyBtnH = 28f;
        // 445 + 28 + 18 = 491, matching the noted height.
        var totalH = priceRowsBottom + buyBtnH + contentTop;     // ≈ 491

        OfficialSkinPresets.ApplyBox(this, 0f, 0f, panelW, totalH);

        // ── 标题条 + 关闭按钮 ──
        OfficialModalHelper.BuildWindowChrome(
            this,
            panelW,
            totalH,
            "商 城",
            OnCloseRequested,
            out _,
            192f);

        // ── 物品网格底框 ──
        OfficialModalHelper.CreateDarkInset(
            this,
            "ShopGridInset",
            x: outerPad,
            y: gridDarkTop,
            w: insetW,
            h: insetH);

        // 物品网格本身（位于 inset 中央）
        _itemGrid = OfficialSkinPresets.InstantiateKit<OfficialItemGrid>(
            "res://client/scripts/ui/official_kit/OfficialItemGrid.tscn",
            "ShopItemGrid");
        // Columns, rows, cell size and gap repeat the constants above, so the grid fits the inset
        // exactly.
        _itemGrid.Columns = cols;
        _itemGrid.Rows = rows;
        _itemGrid.CellSize = (int)cellSize;
        _itemGrid.Gap = (int)gap;
        _itemGrid.ShowEmptySlots = true;
        _itemGrid.AllowSelection = false; // 改用槽位 SlotClicked 通知
        // Offsets the grid 6px into the inset, at (30, 45).
        var gridX = (float)outerPad + gridInset;
        var gridY = gridDarkTop + gridInset;
        OfficialSkinPresets.ApplyBox(_itemGrid, gridX, gridY, gridW, gridH);
        AddChild(_itemGrid);

        // 订阅每个槽的 SlotClicked → OnSlotClicked(idx)；用闭包捕获 idx，空槽忽略。
        for (int i = 0; i < ItemsPerPage; i++)
        {
            // The loop variable is copied because C# for-loop variables are shared across
            // iterations; without the copy every handler would see i = 20 and index past
            // _slotItems.
            var idx = i;
            var slot = _itemGrid.GetSlot(i);
            if (slot == null) continue;
            slot.AllowSelect = false;
            slot.SetMeta("official_item_grid", true);
            // Subscribed once; because the handler reads _slotItems at click time, it follows page
            // changes without being subscribed again.
            slot.SlotClicked += () =>
            {
                if (_slotItems[idx] != null) OnSlotClicked(idx);
            };
        }

        // ── 页码条（OfficialPageTurner + 「当前页/总页数」）──
        const float pageTurnerCenterW = 80f;
        const float pageTurnerSlotGap = 4f;
        var pageTurnerW = pageRowH
                          + pageTurnerSlotGap
                          + pageTurnerCenterW
                          + pageTurnerSlotGap
                          + pageRowH;
        // The turner is 28 + 4 + 80 + 4 + 28 = 144 wide, so it is centred at x = (318 − 144) / 2 =
        // 87.
        var pageTurnerX = (panelW - pageTurnerW) / 2f;
        _pageTurner = OfficialSkinPresets.InstantiateKit<OfficialPageTurner>("res://client/scripts/ui/official_kit/OfficialPageTurner.tscn", "ShopPageTurner");
        _pageTurner.ComponentHeight = pageRowH;
        _pageTurner.CenterWidth = pageTurnerCenterW;
        OfficialSkinPresets.ApplyBox(_pageTurner, pageTurnerX, _pageRowY, pageTurnerW, pageRowH);
        // PageChanged reports one-based pages; subtracting 1 matches _currentPage.
        _pageTurner.PageChanged += page1 => GoToPage(page1 - 1);
        AddChild(_pageTurner);

        // ── 价格区 ──
        const float labelColW = 60f;        // 「单价」「数量」「总额」「金钱」标签列宽
        const int labelFontSize = 16;       // 标签文字字号
        var priceValX = outerPad + labelColW + 4f;
        // Values start at 24 + 60 + 4 = 88 and are 318 − 88 − 24 = 206 wide.
        var priceValW = panelW - priceValX - outerPad;
        var priceY = priceRowsTop;

        // 单价
        _unitPriceText = CreatePriceRow("UnitPrice", "单价", outerPad, priceValX, priceY, labelColW, priceValW, priceRowH);
        priceY += priceRowH + priceRowGap;

        // 数量：左侧「数量」标签 + 一条 OfficialNumberStepper（−/编辑/+）
        OfficialModalHelper.CreateRichLabel(
            this, "QtyKey",
            x: outerPad,
            y: priceY,
            w: labelColW,
            h: priceRowH,
            text: "数量",
            fontSize: labelFontSize,
            alignMode: 1,
            singleLine: true,
            colorRgb: 16117464,
            edgeLen: 1);

        _qtyStepper = OfficialSkinPresets.InstantiateKit<OfficialNumberStepper>(
            "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn",
            "QtyStepper");
        _qtyStepper.ComponentHeight = priceRowH;
        // Leaves room for two square buttons of rowH + 4 each: max(60, 206 − 64) = 142.
        _qtyStepper.InputWidth = System.MathF.Max(60f, priceValW - (priceRowH + 4f) * 2f);
        _qtyStepper.ShowMaxButton = false; // 商品 MaxPerBuy 在物品切换时动态设置
        _qtyStepper.MinValue = 1;
        _qtyStepper.MaxValue = 99;
        _qtyStepper.Step = 1;
        OfficialSkinPresets.ApplyBox(_qtyStepper, priceValX, priceY, priceValW, priceRowH);
        AddChild(_qtyStepper);
        _qtyStepper.ApplySkinAndLayout();
        _qtyStepper.SetRange(1, 99, 1, 1);
        // Every value goes through UpdateQuantity, which caps it at the selected item's MaxPerBuy
        // and forces 1 when nothing is selected.
        _qtyStepper.ValueChanged += v => UpdateQuantity((int)v);
        priceY += priceRowH + priceRowGap;

        // 总额
        _totalPriceText = CreatePriceRow("TotalPrice", "总额", outerPad, priceValX, priceY, labelColW, priceValW, priceRowH);
        priceY += priceRowH + priceRowGap;

        // 金钱
        _goldText = CreatePriceRow("GoldBalance", "金钱", outerPad, priceValX, priceY, labelColW, priceValW, priceRowH);

        // ── 购买按钮──
        const float buyBtnW = 120f;
        var buyBtnX = (panelW - buyBtnW) / 2f;
        _buyBtn = OfficialModalHelper.CreatePresetButton(
            this,
            "BuyBtn",
            "购 买",
            x: buyBtnX,
            y: priceRowsBottom,
            w: buyBtnW,
            h: buyBtnH,
            onActivated: OnBuyPressed,
            primaryRed: true);
        // Stays disabled until OnSlotClicked selects an item; OnOpened and each shop load disable
        // it again.
        _buyBtn.SetDisabledState(true);
    }

    /// <summary>
    /// 价格块的一行 label + 值槽 + 值文字。
    /// </summary>
    private OfficialRichText CreatePriceRow(
        string key, string label,
        float x, float valX, float y,
        float lblW, float valW, float rowH)
    {
        // 左侧标签，文字 16px 居中。
        OfficialModalHelper.CreateRichLabel(
            this,
            key + "Key",
            x: x,
            y: y,
            w: lblW,
            h: rowH,
            text: label,
            fontSize: 16,
            alignMode: 1,
            singleLine: true,
            colorRgb: 16117464,
            edgeLen: 1);

        // 值栏底槽。
        OfficialModalHelper.CreateLightSlotBar(
            this,
            key + "Bar",
            x: valX,
            y: y,
            w: valW,
            h: rowH);

        // 值文字（数值颜色 1184803）。
        return OfficialModalHelper.CreateRichLabel(
            this,
            key + "Val",
            x: valX + 6f,
            y: y,
            w: valW - 12f,
            h: rowH,
            text: "",
            fontSize: 16,
            alignMode: 0,
            singleLine: true,
            colorRgb: 1184803,
            edgeLen: 0);
    }

    /// <summary>
    /// 价格文本：null 显示空白（不渲染「0」），非 null 渲染金额 + 货币名。
    /// </summary>
    private static void SetPriceText(OfficialRichText label, long? value, string currency)
    {
        // A null label is tolerated, so price writes that happen before BuildContent do nothing.
        if (label == null) return;
        if (value == null)
        {
            label.SetContent("");
            return;
        }
        var tag = OfficialSkinPresets.FormatXyqCurrency(value.Value);
        // An empty currency drops the suffix; the balance row uses this path.
        label.SetContent(string.IsNullOrEmpty(currency) ? tag : tag + "  " + currency);
    }

    // ───── UI 刷新 ─────
    private void RefreshUI()
    {
        RefreshGrid();
        RefreshPagination();
        RefreshPriceBlock();
    }

    /// <summary>本页 20 格 → 更新 OfficialItemGrid 槽位内容、选中态与库存角标；图标缺失时挂文字占位。</summary>
    private void RefreshGrid()
    {
        if (_itemGrid == null) return;
        // Example: on page 1, slot 3 shows _items[23]; any index past Count yields null and an
        // empty slot.
        var startIdx = _currentPage * ItemsPerPage;

        for (int i = 0; i < ItemsPerPage; i++)
        {
            var globalIdx = startIdx + i;
            var item = globalIdx < _items.Count ? _items[globalIdx] : null;
            _slotItems[i] = item;

            var slot = _itemGrid.GetSlot(i);
            if (slot == null) continue;

            // Uses the same Id comparison as OnSlotClicked, so the highlight follows the selected
            // item back onto its page.
            var isSelected = item != null && _selectedItem?.Id == item.Id;
            var showStockBadge = item != null && item.ShowStockBadge;
            // A badge with no Stock value renders as empty text; no badge gives null.
            string? stockText = showStockBadge ? (item!.Stock?.ToString() ?? "") : null;
            // Only Unique items are marked unavailable; empty slots pass null.
            bool? available = item != null ? item.ItemType != ShopItemType.Unique : null;

            var info = new ItemCellInfo(
                item != null,
                item?.Name ?? "",
                "",
                stockText,
                null,
                null,
                null,
                _currentPage,
                i,
                false,
                isSelected ? 1 : 0,
                false,
                ItemInstanceTooltip.Source.Bag,
                "",
                null,
                null,
                0,
                null,
                null,
                false,
                null,
                0u,
                false,
                null,
                0u,
                0L,
                null,
                null,
                false,
                item?.ItemId ?? 0,
                available,
                showStockBadge,
                null,
                false,
                false);

            // Paints every slot, empty ones included, so items from the previous page are cleared.
            ItemCellRenderer.PaintOfficialSlot(slot, info);

            // 图标缺失时在 CellExtras 容器挂一个居中文字占位。
            if (item != null && ItemIconLoader.LoadItemIcon(item.Name) == null)
            {
                var cellExtras = slot.GetNodeOrNull<Control>("CellExtras");
                if (cellExtras != null)
                {
                    // 占位文字：IconPath 或 Name 首字
                    var glyph = !string.IsNullOrEmpty(item.IconPath)
                        ? item.IconPath
                        : (string.IsNullOrEmpty(item.Name) ? "" : item.Name.Substring(0, 1));
                    if (!string.IsNullOrEmpty(glyph))
                    {
                        var glyphLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "FallbackGlyph");
                        const float cellSize = 50f;
                        // A 24px label centred in the 50px cell: y = (50 − 24) / 2 = 13.
                        OfficialSkinPresets.ApplyBox(glyphLabel, 0f, (cellSize - 24f) / 2f, cellSize, 24f);
                        glyphLabel.Interactive = false;
                        // Ignore lets clicks pass through to the slot underneath, so selecting
                        // still works.
                        glyphLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
                        glyphLabel.SingleLine = true;
                        glyphLabel.AlignMode = 1;
                        glyphLabel.BoundHeight = 24f;
                        glyphLabel.VerticalBoundAlign = 1;
                        glyphLabel.FontSize = 24;
                        glyphLabel.DefaultColorRgb = 16117464;
                        glyphLabel.EdgeColorRgb = 1708555;
                        glyphLabel.EdgeLen = 1;
                        glyphLabel.SetContent(glyph);
                        cellExtras.AddChild(glyphLabel);
                    }
                }
            }
        }
    }

    /// <summary>页码条：总页数至少 1，当前页夹在范围内后交给 OfficialPageTurner 显示。</summary>
    private void RefreshPagination()
    {
        var totalPages = System.Math.Max(1, TotalPages);
        // Pulls the page back into range when the list shrinks; with 0 items the page becomes 0
        // and the turner shows 1/1.
        _currentPage = System.Math.Clamp(_currentPage, 0, totalPages - 1);
        _pageTurner?.SetPage(_currentPage + 1, totalPages);
    }

    /// <summary>未选物品时单价/总额显示空白；否则显示单价与 单价×数量。</summary>
    private void RefreshPriceBlock()
    {
        var currency = CurrencyName();
        if (_selectedItem == null)
        {
            SetPriceText(_unitPriceText, null, currency);
            SetPriceText(_totalPriceText, null, currency);
            return;
        }

        SetPriceText(_unitPriceText, _selectedItem.UnitPrice, currency);
        // Example: unit price 150 × quantity 3 shows 450 plus the currency name.
        var total = _selectedItem.UnitPrice * _quantity;
        SetPriceText(_totalPriceText, total, currency);
    }

    private void ConfigureCurrency(ShopCurrency currency)
    {
        _currency = currency;
        RefreshPriceBlock();
        // The balance is printed without a currency name.
        SetPriceText(_goldText, _balance, "");
    }

    // ───── 交互 ─────
    /// <summary>选中槽更新。空槽无事发生。</summary>
    private void OnSlotClicked(int idx)
    {
        var item = _slotItems[idx];
        if (item == null) return;

        // 再次点同一物品视为数量 +1
        if (_selectedItem?.Id == item.Id)
        {
            UpdateQuantity(_quantity + 1);
            return;
        }

        _selectedItem = item;
        _quantity = 1;
        // The stepper's range follows the new item's MaxPerBuy, replacing the default 1..99.
        _qtyStepper?.SetRange(1, item.MaxPerBuy, 1, 1);
        _buyBtn?.SetDisabledState(false);

        GameLog.D($"[EventBus] ShopItemSelected args={{itemId={item.Id}}}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.ShopItemSelected, item.Id);

        // RefreshGrid is needed to move the highlight to the newly selected slot.
        RefreshGrid();
        RefreshPriceBlock();
    }

    private async void OnBuyPressed()
    {
        // Without a selection or a shop id, no request is made.
        if (_selectedItem == null || string.IsNullOrEmpty(_shopId)) return;
        var res = await ShopNet.BuyAsync(_shopId, _selectedItem.ItemId, _quantity);
        // A null response ends silently, with no toast and no state change.
        if (res == null) return;
        // Reason is shown whether or not the purchase succeeded.
        if (!string.IsNullOrEmpty(res.Reason))
            ToastManager.Instance?.ShowToast("", res.Reason, 2.0f, 0.4f, true);
        if (res.Success)
        {
            // The selection and quantity are kept after a purchase, so the same purchase can be
            // repeated; only the balance row is redrawn.
            _balance = res.Balance;
            ConfigureCurrency(_currency);
            if (res.Bag != null)
                DORSAREN.Net.StateApplier.ApplyItemStorage(res.Bag);
        }
    }

    private void GoToPage(int newPage)
    {
        var totalPages = System.Math.Max(1, TotalPages);
        // Out-of-range requests and the current page are ignored; the selection survives page
        // changes even when its item is no longer visible.
        if (newPage < 0 || newPage >= totalPages || newPage == _currentPage) return;
        _currentPage = newPage;
        RefreshGrid();
        RefreshPagination();
    }

    private void UpdateQuantity(int newQty)
    {
        _quantity = ClampQuantity(newQty, _selectedItem);
        // Writes the clamped value back so the stepper never shows a number above the cap.
        _qtyStepper?.SetValue(_quantity, false);
        RefreshPriceBlock();
    }

    private static int ClampQuantity(int raw, ShopItem? item)
    {
        // Example with MaxPerBuy 10: 0 → 1, 7 → 7, 12 → 10.
        if (item == null) return 1;
        if (raw < 1) return 1;
        return System.Math.Min(raw, item.MaxPerBuy);
    }

    /// <summary>主窗口限制在游戏区域内。</summary>
    private void ClampToGameArea()
    {
        // The Max(0, …) keeps the upper bound non-negative, so a panel wider or taller than the
        // game area is pinned at 0.
        var x = Mathf.Clamp(Position.X, 0, System.Math.Max(0f, UIManager.GAME_W - Size.X));
        var y = Mathf.Clamp(Position.Y, 0, System.Math.Max(0f, UIManager.GAME_H - Size.Y));
        Position = OfficialSkinPresets.Vec(x, y);
    }
}
