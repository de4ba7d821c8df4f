/*
 * Shows the character's storage next to one page of the bag, and turns clicks and buttons into
 * ItemStorageOpsClient requests instead of moving items locally. Refresh rebuilds StorageData from
 * ClientStore and repaints both grids. There are two layouts. The standalone window is built in
 * code: a 10×10 grid where each view page is one 100-slot physical page. The official view mounts
 * a prebuilt "storage" shell: each view page shows 20 slots, so five view pages cover one physical
 * page, and StorageAddress maps between the two. A selection is kept as an index plus a snapshot
 * of the item, which is rechecked on Refresh and again before Withdraw/Deposit sends a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

/// <summary>
/// 仓库面板。
/// 布局：左块仓库格（独立窗口 10×10，官服入口每页 20 格）；右块背包 5×4 格及背包页签。
/// </summary>
public partial class StoragePanel : DataBoundPanel
{
    /// <summary>
    /// Used as WindowId when none was assigned and the panel is not the official view;
    /// OpenStorageForNPC toggles this id.
    /// </summary>
    public const int WINDOW_ID = 24;
    /// <summary>
    /// Tier border and background are drawn only in the standalone layout and are turned off for
    /// the official shell.
    /// </summary>
    protected override bool ShowTierBorder => !OfficialView;
    protected override bool ShowTierBackground => !OfficialView;

    // 仓库槽：独立窗口 10×10，官服入口绑定同一仓库，每页展示 20 格。
    private const int SLOT_SIZE = 50;
    private const int SLOT_GAP = 4;
    private const int STORAGE_COLS = 10;
    private const int STORAGE_ROWS = 10;
    private const int BAG_COLS = 5;
    private const int BAG_ROWS = 4;        // 标准 4×5 背包 = 20 格
    /// <summary>
    /// Serves three roles: the cap on opened physical storage groups, the slot count of one
    /// official view page, and the slot count of one bag page (5×4 = 20).
    /// </summary>
    private const int STORAGE_PAGE_COUNT = 20;
    private const int BAG_COUNT = 10;

    // 布局尺寸
    private static readonly float WIN_PAD_X = 16f;
    private static readonly float CARD_GAP = 16f;
    private static readonly float INSET_PAD = 12f;
    private static readonly float TOP_Y = 41f;
    private static readonly float STORAGE_GRID_SPAN = 536f;
    private static readonly float BAG_GRID_W = 266f;
    private static readonly float BAG_GRID_H = 212f;
    /// <summary>
    /// 536 + 2×12 = 560. The grid span itself is 10 cells × 50 + 9 gaps × 4 = 536.
    /// </summary>
    private static readonly float LEFT_CARD_W = STORAGE_GRID_SPAN + INSET_PAD * 2f;
    /// <summary>
    /// The bag grid is 5×50 + 4×4 = 266, so the inner width is 266 + 34 = 300 and the right card is
    /// 324.
    /// </summary>
    private static readonly float RIGHT_INNER_W = BAG_GRID_W + 32f + 2f;
    private static readonly float RIGHT_CARD_W = RIGHT_INNER_W + INSET_PAD * 2f;
    /// <summary>
    /// 12 + 536 + 10 + 28 + 12 = 598: the grid plus the pager row of height 28.
    /// </summary>
    private static readonly float CARD_H = INSET_PAD + STORAGE_GRID_SPAN + 10f + 28f + INSET_PAD;
    /// <summary>
    /// 32 + 560 + 16 + 324 = 932 wide, and WIN_H = 41 + 598 + 16 = 655 high.
    /// </summary>
    private static readonly float WIN_W = WIN_PAD_X * 2f + LEFT_CARD_W + CARD_GAP + RIGHT_CARD_W;
    private static readonly float WIN_H = TOP_Y + CARD_H + 16f;

    /// <summary>
    /// Index of the view page, not the physical page. In the official view it runs up to five times
    /// the opened group count.
    /// </summary>
    private int _storagePage = 0;          // 0-based
    /// <summary>
    /// Opened physical pages are clamped to 1..20, then multiplied by 5 in the official view. For
    /// example, OpenedPageCount 3 gives 3 standalone pages or 15 official pages, and 0 still gives
    /// 1 or 5.
    /// </summary>
    private int MaxStoragePages =>
        Mathf.Clamp(StorageData.OpenedPageCount, 1, STORAGE_PAGE_COUNT)
        * (OfficialView ? 5 : 1);
    /// <summary>
    /// Opened bag pages clamped to 1..10. The official tab visuals use a lower bound of 2 instead.
    /// </summary>
    private int MaxBagPages =>
        Mathf.Clamp(StorageData.OpenedBagCount, 1, BAG_COUNT);
    /// <summary>
    /// Number of slots painted per view page, which is also the stride StorageAddress uses.
    /// </summary>
    private int VisibleStorageSlots => OfficialView ? STORAGE_PAGE_COUNT : 100;
    private int _bagIdx = 0;               // 0-based
    private int _storageSelected = -1;     // 选中仓库格（0-based, -1 = 未选）
    private int _bagSelected = -1;         // 选中背包格（0-based, -1 = 未选）

    // 选中时的快照：RPC 前校验一次防止 Refresh 期间漂移
    private readonly record struct SelectedSlotSnapshot(
        bool Valid,
        int Page,
        int Slot,
        long Uid,
        int ItemId,
        int Stack);

    private SelectedSlotSnapshot _storageSelectedSnap;
    private SelectedSlotSnapshot _bagSelectedSnap;

    /// <summary>可见格序号 → (物理页, 页内格)，每物理页 100 格。</summary>
    private (int Physical, int InGroup) StorageAddress(int visibleSlot)
    {
        int linear = _storagePage * VisibleStorageSlots + visibleSlot;
        return (linear / 100, linear % 100);
    }

    /// <summary>
    /// Resets both the index and the snapshot, so later checks see an invalid snapshot.
    /// </summary>
    private void ClearStorageSelection()
    {
        _storageSelected = -1;
        _storageSelectedSnap = default;
    }

    private void ClearBagSelection()
    {
        _bagSelected = -1;
        _bagSelectedSnap = default;
    }

    /// <summary>
    /// Selecting a non-item slot stores the default snapshot, which HandleWithdraw treats as
    /// changed and rejects.
    /// </summary>
    private void SetStorageSelection(int visibleIdx, int physPage, int physSlot, StorageSlotData data)
    {
        _storageSelected = visibleIdx;
        _storageSelectedSnap = data.Type == StorageSlotType.Item
            ? new SelectedSlotSnapshot(true, physPage, physSlot, data.Uid, data.ItemId, data.Stack)
            : default;
    }

    private void SetBagSelection(int bagPage, int slotIdx, StorageSlotData data)
    {
        _bagSelected = slotIdx;
        _bagSelectedSnap = data.Type == StorageSlotType.Item
            ? new SelectedSlotSnapshot(true, bagPage, slotIdx, data.Uid, data.ItemId, data.Stack)
            : default;
    }

    /// <summary>
    /// The address is recomputed from the current _storagePage. After a page change, the same
    /// visible index points to a different physical slot and fails the Page/Slot comparison. Any
    /// change in uid, item id or stack size also counts as a mismatch, as do out-of-range indices.
    /// </summary>
    private bool MatchesStorageSnapshot(int visibleIdx, SelectedSlotSnapshot snap)
    {
        if (!snap.Valid || visibleIdx < 0 || visibleIdx >= VisibleStorageSlots) return false;
        if (_storagePage < 0 || _storagePage >= MaxStoragePages) return false;
        var addr = StorageAddress(visibleIdx);
        if (addr.Physical != snap.Page || addr.InGroup != snap.Slot) return false;
        if (addr.Physical < 0 || addr.Physical >= StorageData.Pages.Count) return false;
        var page = StorageData.Pages[addr.Physical];
        if (addr.InGroup < 0 || addr.InGroup >= page.Count) return false;
        var data = page[addr.InGroup];
        return data.Type == StorageSlotType.Item
            && data.Uid == snap.Uid
            && data.ItemId == snap.ItemId
            && data.Stack == snap.Stack;
    }

    /// <summary>
    /// Same check for the bag. A bag slot index must be below 20, and the bag page must still be
    /// within the opened pages and present in StorageData.Bags.
    /// </summary>
    private bool MatchesBagSnapshot(int bagPage, int slotIdx, SelectedSlotSnapshot snap)
    {
        if (!snap.Valid || slotIdx < 0 || slotIdx >= STORAGE_PAGE_COUNT) return false;
        if (bagPage < 0 || bagPage >= MaxBagPages) return false;
        if (bagPage != snap.Page || slotIdx != snap.Slot) return false;
        if (bagPage >= StorageData.Bags.Count) return false;
        var bag = StorageData.Bags[bagPage];
        if (slotIdx >= bag.Count) return false;
        var data = bag[slotIdx];
        return data.Type == StorageSlotType.Item
            && data.Uid == snap.Uid
            && data.ItemId == snap.ItemId
            && data.Stack == snap.Stack;
    }

    // UI 引用
    private readonly Control[] _storagePanels = new Control[STORAGE_COLS * STORAGE_ROWS];
    private Control[] _bagPanels;
    private OfficialItemGrid _bagGrid;
    // 背包页签同步缓存：仅当按钮组页数变化时重建子节点，避免每次 Refresh 重建
    private OfficialTabGroup _bagTabBar;
    /// <summary>
    /// -1 forces the first SyncBagTabBar to build captions. The official path sets it to BAG_COUNT
    /// once its ten captions exist.
    /// </summary>
    private int _bagTabBarCount = -1;
    private OfficialRichText _titleLabel;
    private OfficialRichText _storageSummaryLabel;
    private OfficialRichText _bagSummaryLabel;
    private OfficialButton _withdrawBtn;
    private OfficialButton _depositBtn;
    private OfficialButton _organizeStorageBtn;
    private OfficialButton _organizeBagBtn;
    private OfficialButton _jumpPageBtn;
    private OfficialPageTurner _pageTurner;
    private OfficialInput _jumpPageInput;
    private OfficialInput _storageQtyInput;
    private OfficialInput _bagQtyInput;

    /// <summary>
    /// Takes a 1-based bag number, resyncs the tab group and selects the clamped tab. It is only
    /// assigned in the standalone layout.
    /// </summary>
    private System.Action<int> _setBagBar;

    // 一键整理冷却（防抖）
    private double _organizeAllCooldown = 0.0;
    private const double ORGANIZE_ALL_COOLDOWN_MS = 3000.0;

    // 事件回调句柄
    private Callable _pickupChangedCb;

    // —— 官服独立入口（WindowId==50）：与独立窗口共用同一仓库数据，沿用既有存取/整理协议 ——
    public bool OfficialView { get; init; }
    public const int OFFICIAL_WINDOW_ID = 50;

    private OfficialPanelShell _officialStorage;
    private OfficialKitBindings _officialBindings;

    /// <summary>
    /// WindowId is only defaulted when it is unset, so an id assigned before _Ready is kept. Tier
    /// and window flags are set before base._Ready runs.
    /// </summary>
    public override void _Ready()
    {
        if (WindowId <= 0) WindowId = OfficialView ? OFFICIAL_WINDOW_ID : WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        GameLog.D("[UI] StoragePanel._Ready");
        if (OfficialView) BuildOfficialStorage();
        else
        {
            BuildLayout();
            // 首帧依赖布局尺寸信息，布局完成后补一次居中刷新，避免“卡死在左上角”。
            CallDeferred(nameof(OnLayoutReady));
        }
        if (EquipPickupController.Instance is { } pc)
        {
            // When the pickup controller changes, both grids are repainted so that a picked slot
            // is hidden and a dropped one reappears.
            _pickupChangedCb = Callable.From(() => { RefreshStorage(); RefreshBag(); });
            pc.Connect(EquipPickupController.SignalName.PickupChanged, _pickupChangedCb);
        }
        // Needed for _Process, which runs the organize-all cooldown.
        SetProcess(true);
    }

    public override void _ExitTree()
    {
        // Disconnects only if still connected. In the official view the shell and bindings are
        // disposed too; in standalone both fields are null and the calls are skipped.
        if (EquipPickupController.Instance is { } pc
            && pc.IsConnected(EquipPickupController.SignalName.PickupChanged, _pickupChangedCb))
        {
            pc.Disconnect(EquipPickupController.SignalName.PickupChanged, _pickupChangedCb);
        }
        GameLog.D("[UI] StoragePanel._ExitTree");
        TooltipManager.Instance?.HideTooltip();
        _officialBindings?.Dispose();
        _officialStorage?.Dispose();
        base._ExitTree();
    }

    /// <summary>
    /// delta is in seconds and the cooldown is in milliseconds. At 60 fps each frame removes about
    /// 16.7 ms, so 3000 ms lasts about 180 frames. When it reaches zero, the organize-all button is
    /// enabled again.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_organizeAllCooldown > 0)
        {
            _organizeAllCooldown -= delta * 1000.0;
            if (_organizeAllCooldown <= 0)
            {
                _organizeAllCooldown = 0;
                // This field holds the "整理全部" button built in BuildStorageSide. It is null in the
                // official view, so nothing is re-enabled there.
                _organizeBagBtn?.SetDisabledState(false);
            }
        }
    }

    // ── 数据绑定：仓库+背包 ──
    protected override StoreField[] DependsOn =>
        new[] { StoreField.Storage, StoreField.Inventory, StoreField.Wallet };

    /// <summary>
    /// The order matters: StorageData is rebuilt first so that page limits and snapshots are
    /// checked against fresh data. If the page had to be pulled back because fewer pages are open,
    /// the selection is dropped outright, since its address no longer holds. Otherwise the
    /// selection survives only while its snapshot still matches.
    /// </summary>
    protected override void Refresh()
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        StorageData.RebuildFromClientStore();
        if (_storagePage >= MaxStoragePages)
        {
            _storagePage = MaxStoragePages - 1;
            ClearStorageSelection();
        }
        else if (_storageSelected >= 0 && !MatchesStorageSnapshot(_storageSelected, _storageSelectedSnap))
        {
            ClearStorageSelection();
        }

        if (_bagIdx >= MaxBagPages)
        {
            _bagIdx = MaxBagPages - 1;
            ClearBagSelection();
        }
        else if (_bagSelected >= 0 && !MatchesBagSnapshot(_bagIdx, _bagSelected, _bagSelectedSnap))
        {
            ClearBagSelection();
        }
        GameLog.D($"[StoragePanel] Refresh · 仓库={StorageData.GetTotalItemCount()} 背包={StorageData.GetBagTotalItemCount()}");
        RefreshAll();
        UpdateTitleText();
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
    }

    // ── 标题文案：测试模式提示 ──
    // 格式："仓 库"（正式）或 "仓 库 (测试模式 · 全物品 · N/2000)"（测试）。测试阈值固定 2000。
    private void UpdateTitleText()
    {
        if (_titleLabel == null) return;
        if (!StorageData.IsTestMode)
        {
            _titleLabel.SetContent("仓 库");
            return;
        }
        int used = StorageData.GetTotalItemCount();
        int threshold = 2000;
        string label = $"仓 库 (测试模式 · 全物品 · {used}/{threshold})";
        _titleLabel.SetContent(label);

        // 测试模式文案比正式版更长，标题包片同步加宽（最宽 400）
        var titlePlate = GetNodeOrNull<OfficialNineSlice>("TitlePlate");
        if (titlePlate != null)
        {
            float maxW = Size.X - 64f - 32f;
            float wantW = Mathf.Min(maxW, 400f);
            if (titlePlate.Size.X < wantW)
            {
                OfficialSkinPresets.ApplyBox(titlePlate, (Size.X - wantW) * 0.5f, 0f, wantW, 27f);
                titlePlate.RefreshVisual();
            }
        }
    }

    // ── 打开/关闭 ──
    public override void OnOpened()
    {
        base.OnOpened();
        CenterOnGameArea();
        GameLog.D("[UI] StoragePanel.OnOpened");
        // 复用已有 ItemStorageOps 协议拉仓储/背包
        ItemStorageOpsClient.QueryAsync();
        if (_storagePage >= MaxStoragePages) _storagePage = MaxStoragePages - 1;
        if (_bagIdx >= MaxBagPages) _bagIdx = MaxBagPages - 1;
        UpdateTitleText();
        RefreshAll();
    }

    /// <summary>
    /// Only the selection indices are reset, so the next open starts with nothing highlighted.
    /// </summary>
    public override void OnClosed()
    {
        GameLog.D("[UI] StoragePanel.OnClosed");
        TooltipManager.Instance?.HideTooltip();
        _storageSelected = -1;
        _bagSelected = -1;
    }

    public override string OpenSfx => "打开背包";
    public override string CloseSfx => "关闭背包";

    /// <summary>
    /// NPC 交互入口：打开仓库面板（npcId 仅用于日志）。
    /// </summary>
    public void OpenStorageForNPC(string npcId)
    {
        GameLog.D($"[UI] StoragePanel.OpenStorageForNPC npcId={npcId}");
        if (!WindowManager.Instance.IsWindowVisible(WINDOW_ID))
        {
            WindowManager.Instance.ToggleWindow(WINDOW_ID);
        }
    }

    // ───────── 布局构建 ─────────

    private void BuildLayout()
    {
        HasTitleBar = false;
        int used = StorageData.IsTestMode ? StorageData.GetTotalItemCount() : 0;
        int threshold = 2000;
        string title = StorageData.IsTestMode ? $"仓 库 (测试模式 · 全物品 · {used}/{threshold})" : "仓 库";
        float titleW = StorageData.IsTestMode ? 400f : 222f;
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, title, OnCloseRequested, out _titleLabel, titleW);

        BuildStorageSide(WIN_PAD_X, TOP_Y);
        BuildBagSide(WIN_PAD_X + LEFT_CARD_W + CARD_GAP, TOP_Y);

        // Runs after both sides are built, because it writes into the page turner, jump input and
        // summary labels created there.
        UpdatePager();
        UpdateSummaryLabels();

        CenterOnGameArea();
    }

    /// <summary>
    /// Gap spacing for the storage grid is set through a Theme constant on GridContainer. The pager
    /// row sits at y = 12 + 536 + 10 = 558. The turner is 28 + 4 + 80 + 4 + 28 = 144 wide, the jump
    /// input starts at x = 168 and the jump button at 234. Both organize buttons are right-aligned
    /// to x = 548: "整理全部" at 442 and "整理本页" at 328.
    /// </summary>
    private void BuildStorageSide(float cardX, float cardY)
    {
        var store = OfficialModalHelper.CreateDarkInset(this, "StorageSide", cardX, cardY, LEFT_CARD_W, CARD_H);
        var grid = new GridContainer
        {
            Name = "StorageGrid",
            Columns = STORAGE_COLS,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var storageTheme = new Theme();
        storageTheme.SetConstant("h_separation", "GridContainer", SLOT_GAP);
        storageTheme.SetConstant("v_separation", "GridContainer", SLOT_GAP);
        grid.Theme = storageTheme;
        OfficialSkinPresets.ApplyBox(grid, INSET_PAD, INSET_PAD, STORAGE_GRID_SPAN, STORAGE_GRID_SPAN);
        store.AddChild(grid);

        for (int i = 0; i < STORAGE_COLS * STORAGE_ROWS; i++)
        {
            BuildStorageSlot(grid, i);
        }

        float pagerY = INSET_PAD + STORAGE_GRID_SPAN + 10f;
        float pagerBtnH = 28f;
        float pagerX = INSET_PAD;
        float pageCenterW = 80f;
        float pageTurnerW = pagerBtnH + 4f + pageCenterW + 4f + pagerBtnH;
        _pageTurner = OfficialSkinPresets.InstantiateKit<OfficialPageTurner>("res://client/scripts/ui/official_kit/OfficialPageTurner.tscn", "StoragePageTurner");
        _pageTurner.ComponentHeight = pagerBtnH;
        _pageTurner.CenterWidth = pageCenterW;
        OfficialSkinPresets.ApplyBox(_pageTurner, pagerX, pagerY, pageTurnerW, pagerBtnH);
        _pageTurner.PageChanged += OnPagerChanged;
        store.AddChild(_pageTurner);

        pagerX += pageTurnerW + 12f;

        const float jumpInputW = 60f;
        // Because a placeholder is given, CreateNumericInput does not attach 1..9999 clamping.
        // HandleJumpPage clamps to the page range instead. maxLen 2 limits typing to two digits.
        _jumpPageInput = CreateNumericInput(store, "JumpPageInput",
            pagerX, pagerY, jumpInputW, pagerBtnH, string.Empty, 2, $"1-{MaxStoragePages}");
        // Pressing Enter in the jump box does the same as the jump button.
        _jumpPageInput.Submitted += (_) => HandleJumpPage();

        pagerX += jumpInputW + 6f;
        const float jumpBtnW = 72f;
        _jumpPageBtn = OfficialModalHelper.CreatePresetButton(store, "JumpPageBtn",
            "跳 转", pagerX, pagerY, jumpBtnW, pagerBtnH, HandleJumpPage);

        const float organizeBtnW = 106f;
        float rightX = LEFT_CARD_W - INSET_PAD;
        // The name says bag, but this is the organize-all button, and it is the one the cooldown
        // disables and re-enables.
        _organizeBagBtn = OfficialModalHelper.CreatePresetButton(store, "OrganizeAllBtn",
            "整理全部", rightX - organizeBtnW, pagerY, organizeBtnW, pagerBtnH,
            HandleOrganizeAll);
        _organizeStorageBtn = OfficialModalHelper.CreatePresetButton(store, "OrganizePageBtn",
            "整理本页", rightX - organizeBtnW * 2f - 8f, pagerY, organizeBtnW, pagerBtnH,
            HandleOrganizeStorage);
    }

    /// <summary>
    /// Controls are stacked with the cursor iy. The grid is centered at x = (324 − 266) / 2 = 29.
    /// Traced through: header at 12, grid at 48, tabs at 268, deposit-all at 306, divider at 350,
    /// op area from 364 returning 442, divider at 442, summaries at 456 and 486. The hint then gets
    /// max(32, 598 − 520 − 12) = 66 of height.
    /// </summary>
    private void BuildBagSide(float cardX, float cardY)
    {
        var bag = OfficialModalHelper.CreateDarkInset(this, "BagSide", cardX, cardY, RIGHT_CARD_W, CARD_H);
        float iy = INSET_PAD;

        var bagHeader = OfficialSkinPresets.InstantiateKit<OfficialSectionHeader>("res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn", "BagHeader");
        bagHeader.ShowWings = true;
        bagHeader.ShowBottomDivider = true;
        bagHeader.HeaderWidth = RIGHT_INNER_W;
        bagHeader.HeaderHeight = 28f;
        bagHeader.Configure("背 包", false, true);
        OfficialSkinPresets.ApplyBox(bagHeader, INSET_PAD, iy, RIGHT_INNER_W, 28f);
        bag.AddChild(bagHeader);
        iy += 36f;

        float gridLeftPad = (RIGHT_CARD_W - BAG_GRID_W) * 0.5f;
        _bagGrid = OfficialSkinPresets.InstantiateKit<OfficialItemGrid>("res://client/scripts/ui/official_kit/OfficialItemGrid.tscn", "BagGrid");
        _bagGrid.Columns = BAG_COLS;
        _bagGrid.Rows = BAG_ROWS;
        _bagGrid.CellSize = SLOT_SIZE;
        _bagGrid.Gap = SLOT_GAP;
        _bagGrid.ShowEmptySlots = true;
        _bagGrid.AllowSelection = false;
        OfficialSkinPresets.ApplyBox(_bagGrid, gridLeftPad, iy, BAG_GRID_W, BAG_GRID_H);
        bag.AddChild(_bagGrid);

        // The bag grid owns its slots. The panel only takes references, turns off the grid's own
        // selection and routes clicks to OnBagSlotInput.
        _bagPanels = new Control[STORAGE_PAGE_COUNT];
        for (int i = 0; i < _bagPanels.Length; i++)
        {
            // The loop variable is copied so that each lambda captures its own slot index.
            int idx = i;
            var bslot = _bagGrid.GetSlot(i);
            bslot.AllowSelect = false;
            bslot.SetMeta("official_item_grid", true);
            bslot.GuiInput += (input) => OnBagSlotInput(input, idx);
            _bagPanels[i] = bslot;
        }
        iy += BAG_GRID_H + 8f;

        // ── 背包页签按钮组 ──
        const float tabBarH = 26f;
        _bagTabBar = OfficialSkinPresets.InstantiateKit<OfficialTabGroup>("res://client/scripts/ui/official_kit/OfficialTabGroup.tscn", "BagPageTabs");
        OfficialSkinPresets.ApplyBox(_bagTabBar, INSET_PAD, iy, RIGHT_INNER_W, tabBarH);
        _bagTabBar.TabSelected += (idx) => SwitchBag(idx);
        bag.AddChild(_bagTabBar);

        // Resyncs the tab captions before selecting, so the selected index is always within the
        // current caption count.
        _setBagBar = (bag1Based) =>
        {
            SyncBagTabBar();
            if (_bagTabBar != null)
            {
                _bagTabBar.SelectedIndex = Math.Clamp(bag1Based - 1, 0, MaxBagPages - 1);
            }
        };
        SyncBagTabBar();
        iy += tabBarH + 12f;

        // ── 全部存入 · 绿色按钮 ──
        var depositAllBtn = OfficialModalHelper.CreatePresetButton(bag, "DepositAllBtn",
            "全 部 存 入", INSET_PAD, iy, RIGHT_INNER_W, 32f,
            DepositAll, primaryRed: true);
        iy += 44f;

        // ── 金色分隔线 1 ──
        AddGoldDivider(bag, "DividerTop", INSET_PAD, iy, RIGHT_INNER_W);
        iy += 14f;

        // ── 操作数量区（label + input + 取出/存入 btn）──
        iy = BuildOpArea(bag, INSET_PAD, iy, RIGHT_INNER_W);

        // ── 金色分隔线 2 ──
        AddGoldDivider(bag, "DividerBottom", INSET_PAD, iy, RIGHT_INNER_W);
        iy += 14f;

        // ── 仓库/背包汇总信息 label ──
        _storageSummaryLabel = OfficialModalHelper.CreateRichLabel(bag, "StorageSummaryLabel",
            INSET_PAD, iy, RIGHT_INNER_W, 26f, "",
            fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xFFD966, edgeLen: 1);
        iy += 30f;
        _bagSummaryLabel = OfficialModalHelper.CreateRichLabel(bag, "BagSummaryLabel",
            INSET_PAD, iy, RIGHT_INNER_W, 26f, "",
            fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xF5EED8, edgeLen: 1);
        iy += 34f;

        // ── 操作提示 label（自动撑高，避免多行文本被截断） ──
        float hintH = MathF.Max(32f, CARD_H - iy - INSET_PAD);
        OfficialModalHelper.CreateRichLabel(bag, "OperationHintLabel",
            INSET_PAD, iy, RIGHT_INNER_W, hintH,
            "左键：拿起或交换 · Shift+左键：选中拆分\n右键：单件快速存取 · Ctrl+右键：整组转移",
            fontSize: 16, alignMode: 0, singleLine: false, colorRgb: 0xB8C6E0, edgeLen: 1);
    }

    /// <summary>两行操作区："仓库数量"+输入框+"取出"；"背包数量"+输入框+"存入"。返回下一行 startY。</summary>
    private float BuildOpArea(Godot.Node parent, float x, float startY, float w)
    {
        float y = startY;
        const float rowH = 28f;
        const float labelW = 76f;
        const float btnW = 110f;
        float gapAfterInput = 6f;
        float inputX = x + labelW + gapAfterInput;
        float inputW = w - labelW - btnW - gapAfterInput - 8f;
        float btnX = x + w - btnW;

        OfficialModalHelper.CreateRichLabel(parent, "StorageQtyLbl", x, y, labelW, rowH, "仓库数量", 16, 0, true, 0xF5EED8, 1);
        _storageQtyInput = CreateNumericInput(parent, "StorageQtyInput",
            inputX, y, inputW, rowH, "1");
        _withdrawBtn = OfficialModalHelper.CreatePresetButton(parent, "WithdrawBtn", "取 出",
            btnX, y, btnW, rowH, HandleWithdraw);
        y += rowH + 10f;

        OfficialModalHelper.CreateRichLabel(parent, "BagQtyLbl", x, y, labelW, rowH, "背包数量", 16, 0, true, 0xF5EED8, 1);
        _bagQtyInput = CreateNumericInput(parent, "BagQtyInput",
            inputX, y, inputW, rowH, "1");
        _depositBtn = OfficialModalHelper.CreatePresetButton(parent, "DepositBtn", "存 入",
            btnX, y, btnW, rowH, HandleDeposit);
        y += rowH + 12f;

        return y;
    }

    /// <summary>通用单行数字输入框。</summary>
    private static OfficialInput CreateNumericInput(Godot.Node parent, string name,
        float x, float y, float w, float h, string initialText = "1", int maxLen = 4, string placeholder = "")
    {
        var input = OfficialSkinPresets.InstantiateKit<OfficialInput>("res://client/scripts/ui/official_kit/OfficialInput.tscn", name);
        input.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        input.BgStretchFlag = 3;
        input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        input.Multiline = false;
        input.InitialText = initialText;
        input.PlaceholderText = placeholder;
        input.MaxLength = maxLen;
        input.FontSize = 16;
        input.ColorRgb = 0xF5EED8;
        input.PlaceholderColorRgb = 0x9AA4B2;
        input.EdgeLen = 1;
        input.EdgeColorRgb = 0x1A120B;
        input.HorizonCenter = true;
        OfficialSkinPresets.ApplyBox(input, x, y, w, h);
        parent.AddChild(input);

        // 提交/失焦时自动 clamp（1..9999）。带占位提示的输入框（跳页）不 clamp。
        if (string.IsNullOrEmpty(placeholder))
        {
            input.Submitted += (_) => ClampInput(input);
            if (input.SingleLineEditor != null)
            {
                input.SingleLineEditor.FocusExited += () => ClampInput(input);
            }
        }
        return input;
    }

    /// <summary>
    /// A 2-pixel line that ignores the mouse, so it does not block clicks on controls beneath it.
    /// </summary>
    private static void AddGoldDivider(Godot.Node parent, string name, float x, float y, float w)
    {
        var line = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", name);
        line.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        line.StretchFlag = 1;
        line.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(line, x, y, w, 2f);
        parent.AddChild(line);
    }

    // 一键整理冷却防抖：3 秒窗口内二次调用拒绝
    private async void HandleOrganizeAll()
    {
        if (_organizeAllCooldown > 0)
        {
            GameLog.D($"[Organize] 全部冷却中 · 剩 {_organizeAllCooldown:F0}ms");
            return;
        }
        _organizeAllCooldown = ORGANIZE_ALL_COOLDOWN_MS;
        _organizeBagBtn?.SetDisabledState(true);
        GameLog.D("[Organize] 单次联合原子 RPC storage_all + bag_all · 3s 冷却已启");
        await ItemStorageOpsClient.OrganizeAsync("storage_all", 0, "bag_all", 0);
    }

    /// <summary>
    /// Each storage cell forwards its mouse input, with its visible index, to OnStorageSlotInput.
    /// </summary>
    private void BuildStorageSlot(GridContainer parent, int idx)
    {
        var slot = ItemCellRenderer.CreateItemSlot(parent, $"Slot{idx}", new ItemSlotConfig(
            SLOT_SIZE,
            AllowSelect: false,
            TransparentBackdrop: false,
            SlotGroup: "storage_slots",
            MouseFilter: Control.MouseFilterEnum.Stop,
            OnGuiInput: (input) => OnStorageSlotInput(input, idx)));
        _storagePanels[idx] = slot;
    }

    /// <summary>布局完成后再刷新一次，确保首帧测量依赖的容器尺寸已拿到。</summary>
    private void OnLayoutReady()
    {
        SyncBackgroundNow();
        CenterOnGameArea();
        GameLog.D($"[UI] StoragePanel size={Size}");
    }

    /// <summary>
    /// Clamps the page indices, then repaints the grids, tab styles, pager and labels in that
    /// order.
    /// </summary>
    private void RefreshAll()
    {
        if (_storagePage >= MaxStoragePages) _storagePage = MaxStoragePages - 1;
        if (_bagIdx >= MaxBagPages) _bagIdx = MaxBagPages - 1;
        RefreshStorage();
        RefreshBag();
        UpdateBagBtnStyles();
        UpdatePager();
        UpdateSummaryLabels();
    }

    /// <summary>
    /// Storage capacity is pages × 100. For example, 3 opened pages in standalone give 300. The bag
    /// figure counts item slots on the current bag page only, out of 20.
    /// </summary>
    private void UpdateSummaryLabels()
    {
        if (_storageSummaryLabel != null)
        {
            int used = StorageData.GetTotalItemCount();
            int maxPages = MaxStoragePages;
            int total = maxPages * STORAGE_COLS * STORAGE_ROWS;
            _storageSummaryLabel.SetContent($"仓库占用: {used}/{total}  (第 {_storagePage + 1}/{maxPages} 页)");
        }
        if (_bagSummaryLabel != null)
        {
            int usedInBag = 0;
            var bag = StorageData.Bags[_bagIdx];
            for (int i = 0; i < bag.Count; i++) if (bag[i].Type == StorageSlotType.Item) usedInBag++;
            _bagSummaryLabel.SetContent($"当前背包: 第 {_bagIdx + 1} 页  ({usedInBag}/{STORAGE_PAGE_COUNT} 格)");
        }
    }

    /// <summary>
    /// Each visible cell reads its own physical slot through StorageAddress. This relies on
    /// StorageData.Pages holding that physical page with 100 entries. Pulse indices are visible
    /// indices into _storagePanels.
    /// </summary>
    private void RefreshStorage(System.Collections.Generic.List<int> pulseIndices = null)
    {
        for (int i = 0; i < VisibleStorageSlots; i++)
        {
            var address = StorageAddress(i);
            ApplyStorageSlot(i, StorageData.Pages[address.Physical][address.InGroup]);
        }
        if (pulseIndices != null)
        {
            foreach (var idx in pulseIndices) PulseSlot(_storagePanels[idx]);
        }
    }

    /// <summary>
    /// Repaints the 20 cells of the current bag page, which must exist in StorageData.Bags.
    /// </summary>
    private void RefreshBag(System.Collections.Generic.List<int> pulseIndices = null)
    {
        var bag = StorageData.Bags[_bagIdx];
        for (int i = 0; i < STORAGE_PAGE_COUNT; i++) ApplyBagSlot(i, bag[i]);
        if (pulseIndices != null)
        {
            foreach (var idx in pulseIndices) PulseSlot(_bagPanels[idx]);
        }
    }

    /// <summary>
    /// The item id is used when it is positive and known to GameData. Otherwise the item name is
    /// tried. Empty slots, non-item slots and a missing GameData all return false.
    /// </summary>
    private static bool IsQuestStorageSlot(StorageSlotData d)
    {
        if (d == null || d.Type != StorageSlotType.Item || GameData.Instance == null) return false;
        if (d.ItemId > 0 && GameData.Instance.TryGetItemById(d.ItemId, out var item)) return item.IsQuestItem;
        return !string.IsNullOrEmpty(d.Name) && GameData.Instance.TryGetItem(d.Name, out item) && item.IsQuestItem;
    }

    /// <summary>
    /// Storage cells use selection style 1. A slot currently held by the pickup controller is drawn
    /// hidden. A stack count is shown only above 1.
    /// </summary>
    private void ApplyStorageSlot(int idx, StorageSlotData data)
    {
        bool isItem = data.Type == StorageSlotType.Item;
        bool sel = _storageSelected == idx;
        var addr = StorageAddress(idx);
        bool picked = EquipPickupController.Instance?.IsStorageSlotPicked(addr.Physical, addr.InGroup) == true;
        bool questItem = IsQuestStorageSlot(data);
        var info = new ItemCellInfo(isItem, data.Name, data.Tooltip, isItem && data.Stack > 1 ? data.Stack.ToString() : null,
            Page: addr.Physical, Slot: addr.InGroup, Disabled: false, Selection: isItem && sel ? 1 : 0,
            Hidden: picked, IsQuestItem: questItem, TooltipSource: ItemInstanceTooltip.Source.Storage,
            Uid: data.Uid, ItemId: data.ItemId, Bound: isItem && data.Bound);
        if (_storagePanels[idx] is OfficialItemSlot official) ItemCellRenderer.PaintOfficialSlot(official, info, true);
    }

    /// <summary>
    /// The lock and bound state come from the ClientStore inventory row at the same page and slot,
    /// found by a linear search for each cell. Quest items are drawn disabled, and bag cells use
    /// selection style 2.
    /// </summary>
    private void ApplyBagSlot(int idx, StorageSlotData data)
    {
        bool isItem = data.Type == StorageSlotType.Item;
        bool sel = _bagSelected == idx;
        bool picked = EquipPickupController.Instance?.IsBagSlotPicked(_bagIdx, idx) == true;
        var inv = ClientStore.Instance?.Inventory ?? new System.Collections.Generic.List<InventorySlotDto>();
        var dto = inv.FirstOrDefault(x => x.PageIndex == _bagIdx && x.SlotIndex == idx);
        bool kitLocked = dto?.Locked == true;
        bool kitBinding = dto?.Bound == true || data.Bound;
        bool kitBag = IsQuestStorageSlot(data);
        var info = new ItemCellInfo(isItem, data.Name, data.Tooltip, isItem && data.Stack > 1 ? data.Stack.ToString() : null,
            Page: _bagIdx, Slot: idx, Disabled: kitBag, Selection: isItem && sel ? 2 : 0,
            Hidden: picked, IsQuestItem: kitBag, TooltipSource: ItemInstanceTooltip.Source.Bag,
            Locked: isItem && kitLocked, Uid: data.Uid,
            ItemId: data.ItemId, Bound: isItem && kitBinding);
        if (_bagPanels[idx] is OfficialItemSlot official) ItemCellRenderer.PaintOfficialSlot(official, info, true);
    }


    /// <summary>
    /// _bagIdx is clamped into the opened page range before anything is drawn. The official view
    /// hands off to its own tab visuals. In standalone, captions "1".."N" are rebuilt only when N
    /// changes, and the tab selection is then set on every call.
    /// </summary>
    private void SyncBagTabBar()
    {
        int pages = MaxBagPages;
        if (_bagIdx >= pages) _bagIdx = pages - 1;
        else if (_bagIdx < 0) _bagIdx = 0;

        if (OfficialView)
        {
            SyncOfficialTabLockVisuals();
            return;
        }

        if (_bagTabBar == null) return;

        if (_bagTabBarCount != pages)
        {
            _bagTabBarCount = pages;
            var captions = new string[pages];
            for (int i = 0; i < pages; i++) captions[i] = (i + 1).ToString();
            _bagTabBar.Captions = captions;
            OfficialSkinPresets.StyleBagPageTabGroup(_bagTabBar, RIGHT_INNER_W, 2, 26f);
        }

        _bagTabBar.SelectedIndex = Math.Clamp(_bagIdx, 0, pages - 1);
    }

    /// <summary>
    /// In the official view, the bindings refresh their page selections. In standalone, the tab bar
    /// is set to the current 1-based page.
    /// </summary>
    private void UpdateBagBtnStyles()
    {
        SyncBagTabBar();
        if (OfficialView)
        {
            _officialBindings?.Refresh();
            return;
        }
        _setBagBar?.Invoke(_bagIdx + 1);
    }

    /// <summary>
    /// Also keeps the jump box placeholder in step with the current page range.
    /// </summary>
    private void UpdatePager()
    {
        _pageTurner?.SetPage(_storagePage + 1, MaxStoragePages);
        if (_jumpPageInput != null)
        {
            _jumpPageInput.PlaceholderText = $"1-{MaxStoragePages}";
        }
        _officialBindings?.Refresh();
        if (OfficialView) SyncOfficialTabLockVisuals();
    }

    /// <summary>
    /// Only mouse presses are handled, and the cell accepts the event so that it does not propagate
    /// further. With the left button, locked slots are ignored and an active pickup is dropped
    /// here. Shift, or the lack of a pickup controller, toggles the selection. Otherwise an item is
    /// selected and its whole stack is picked up (0 means all), and a click on an empty slot clears
    /// the selection. The right button cancels an active pickup, or quickly moves one item, or the
    /// whole stack with Ctrl.
    /// </summary>
    private void OnStorageSlotInput(InputEvent ev, int idx)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        _storagePanels[idx].AcceptEvent();
        var pos = StorageAddress(idx);
        var data = StorageData.Pages[pos.Physical][pos.InGroup];
        bool isItem = data.Type == StorageSlotType.Item;
        var pc = EquipPickupController.Instance;

        if (mb.ButtonIndex == MouseButton.Left)
        {
            // ── 左键：放下已拿起物品 / Shift 选中 / 拿起 ──
            if (data.Type == StorageSlotType.Locked) return;
            if (pc != null && pc.Active)
            {
                pc.OnTargetStorageSlot(pos.Physical, pos.InGroup, isItem); return;
            }
            // - Shift（或无拾取控制器）：切换选中
            // - 有物品：选中并拿起
            // - 空槽：取消选中
            if (isItem)
            {
                if (mb.ShiftPressed || pc == null)
                {
                    if (_storageSelected == idx) ClearStorageSelection();
                    else SetStorageSelection(idx, pos.Physical, pos.InGroup, data);
                    RefreshStorage();
                    return;
                }
            }
            if (isItem)
            {
                SetStorageSelection(idx, pos.Physical, pos.InGroup, data);
                pc?.PickStorage(pos.Physical, pos.InGroup, data.Name, 0); // 0 = 全部
                RefreshStorage();
            }
            else if (_storageSelected != -1)
            {
                ClearStorageSelection();
                RefreshStorage();
            }
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            // ── 右键：取消拾取，或快速取出一件（Ctrl = 整组）──
            if (pc != null && pc.Active)
            {
                pc.Cancel();
                return;
            }
            if (!isItem) return;
            TryMoveStorageToBag(idx, mb.CtrlPressed ? data.Stack : 1);
        }
    }

    /// <summary>
    /// Same scheme for the bag, except that locked bag slots are not skipped and Shift+right
    /// toggles the slot lock.
    /// </summary>
    private void OnBagSlotInput(InputEvent ev, int idx)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        _bagPanels[idx].AcceptEvent();
        var data = StorageData.Bags[_bagIdx][idx];
        bool isItem = data.Type == StorageSlotType.Item;
        var pc = EquipPickupController.Instance;

        if (mb.ButtonIndex == MouseButton.Left)
        {
            // ── 左键 ──
            if (pc != null && pc.Active)
            {
                pc.OnTargetBagSlot(_bagIdx, idx, isItem); return;
            }
            if (isItem)
            {
                if (mb.ShiftPressed || pc == null)
                {
                    if (_bagSelected == idx) ClearBagSelection();
                    else SetBagSelection(_bagIdx, idx, data);
                    RefreshBag();
                    return;
                }
            }
            if (isItem)
            {
                SetBagSelection(_bagIdx, idx, data);
                pc?.PickBag(_bagIdx, idx, data.Name, 0, false); // 0 = 全部
                RefreshBag();
            }
            else if (_bagSelected != -1)
            {
                ClearBagSelection();
                RefreshBag();
            }
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            // ── 右键：取消拾取 / Shift 切锁 / 快速存入一件（Ctrl = 整组）──
            if (pc != null && pc.Active)
            {
                pc.Cancel();
                return;
            }
            if (!isItem) return;
            if (mb.ShiftPressed)
            {
                // Shift+右击：切背包格子锁定（set_slot_lock RPC）
                long? uid = null;
                int? itemId = null;
                bool? newLocked = null;
                // The target lock state is the inverse of the ClientStore row's Locked flag.
                // Without a matching row that holds an item, nothing is sent.
                var inv = ClientStore.Instance?.Inventory;
                if (inv != null)
                {
                    foreach (var row in inv)
                    {
                        if (row.PageIndex == _bagIdx && row.SlotIndex == idx && row.ItemId > 0)
                        {
                            uid = row.Uid;
                            itemId = row.ItemId;
                            newLocked = !row.Locked;
                            break;
                        }
                    }
                }
                if (uid == null || itemId == null || newLocked == null) return;
                GameLog.D($"[StoragePanel] Shift+右击切锁 · bag={_bagIdx} slot={idx} target={newLocked} uid={uid}");
                // Not awaited. The new lock state appears after the store updates.
                ItemStorageOpsClient.ToggleLockAsync(_bagIdx, idx, newLocked, uid, itemId);
                return;
            }
            TryMoveBagToStorage(idx, mb.CtrlPressed ? data.Stack : 1);
        }
    }

    // ── 取出 / 存入（操作数量区按钮）──

    private void HandleWithdraw()
    {
        // 如果有拾取物品，先取消再取出（取消时退回）
        var pc = EquipPickupController.Instance;
        if (pc != null && pc.Active) pc.Cancel();

        // 取出 = 把仓库选中格的物品 (input) 数量移动到当前背包
        if (_storageSelected < 0)
        {
            GameLog.D("[Withdraw] 未选中仓库物品");
            ToastManager.Instance?.ShowToast("提示", "请先选中仓库物品（或直接右键物品快速取出）", 2.0f);
            return;
        }
        if (!_storageSelectedSnap.Valid || !MatchesStorageSnapshot(_storageSelected, _storageSelectedSnap))
        {
            ClearStorageSelection();
            RefreshStorage();
            ToastManager.Instance?.ShowToast("提示", "选中仓库物品已变化，请重新选择", 2.0f);
            return;
        }
        int count = ClampInput(_storageQtyInput);
        TryMoveStorageToBag(_storageSelected, count, _storageSelectedSnap);
    }

    /// <summary>
    /// The bag counterpart of HandleWithdraw, using the bag quantity box and snapshot.
    /// </summary>
    private void HandleDeposit()
    {
        // 如果有拾取物品，先取消再存入（取消时退回）
        var pc = EquipPickupController.Instance;
        if (pc != null && pc.Active) pc.Cancel();

        // 存入 = 把当前背包选中格的物品 (input) 数量移动到仓库
        if (_bagSelected < 0)
        {
            GameLog.D("[Deposit] 未选中背包物品");
            ToastManager.Instance?.ShowToast("提示", "请先选中背包物品（或直接右键物品快速存入）", 2.0f);
            return;
        }
        if (!_bagSelectedSnap.Valid || !MatchesBagSnapshot(_bagIdx, _bagSelected, _bagSelectedSnap))
        {
            ClearBagSelection();
            RefreshBag();
            ToastManager.Instance?.ShowToast("提示", "选中背包物品已变化，请重新选择", 2.0f);
            return;
        }
        int count = ClampInput(_bagQtyInput);
        TryMoveBagToStorage(_bagSelected, count, _bagSelectedSnap);
    }

    /// <summary>跳转到指定 page（1-base）</summary>
    private void HandleJumpPage()
    {
        if (_jumpPageInput == null) return;
        if (int.TryParse(_jumpPageInput.GetText().Trim(), out int v))
        {
            int clamped = Mathf.Clamp(v, 1, MaxStoragePages);
            OnPagerChanged(clamped);
        }
        _jumpPageInput.SetText((_storagePage + 1).ToString());
    }

    /// <summary>
    /// Changing page clears the storage selection, because the same visible index now addresses
    /// other physical slots. Only the storage grid is repainted; the bag is untouched.
    /// </summary>
    private void OnPagerChanged(int page1Based)
    {
        int target = Mathf.Clamp(page1Based, 1, MaxStoragePages);
        _storagePage = target - 1;
        ClearStorageSelection();
        RefreshStorage();
        UpdatePager();
        UpdateSummaryLabels();
        GameLog.D($"[Storage] 翻页 → 第 {target} 页");
    }

    /// <summary>
    /// Out-of-range or unchanged indices only restyle the tabs, which moves the tab highlight back
    /// to the current page. The switch sound, the selection reset and the repaint happen only on a
    /// real change.
    /// </summary>
    private void SwitchBag(int idx)
    {
        if (idx < 0 || idx >= MaxBagPages)
        {
            UpdateBagBtnStyles();
            return;
        }
        if (_bagIdx == idx)
        {
            UpdateBagBtnStyles();
            return;
        }
        // 切页音效
        SfxManager.Instance?.Play("切换");
        _bagIdx = idx;
        ClearBagSelection();
        RefreshBag();
        UpdateBagBtnStyles();
        UpdateSummaryLabels();
    }

    /// <summary>
    /// Page indices are read before the await. The official view sends its 20-slot view page index
    /// with the storage_section scope. Standalone sends the physical page with storage_page. The
    /// current bag page is organized in the same request.
    /// </summary>
    private async void HandleOrganizeStorage()
    {
        int storagePage = _storagePage;
        int bagPage = _bagIdx;
        // OfficialView 时按 20 格分段整理，否则按 100 格页整理。
        string storageScope = OfficialView ? "storage_section" : "storage_page";
        GameLog.D($"[Organize] 单次联合原子 RPC {storageScope}={storagePage} + bag_page={bagPage}");
        await ItemStorageOpsClient.OrganizeAsync(storageScope, storagePage, "bag_page", bagPage);
    }

    /// <summary>
    /// Organizes only the current bag page. The second scope is null.
    /// </summary>
    private void HandleOrganizeBag()
    {
        GameLog.D($"[Organize] RPC bag_page={_bagIdx}");
        ItemStorageOpsClient.OrganizeAsync("bag_page", _bagIdx, null, 0);
    }

    /// <summary>把 item (count 个) 放入 page · 优先合并已有同类堆 · 返回实际放入量和变动格</summary>
    private (int placed, System.Collections.Generic.List<int> indices) PlaceIntoPage(
        System.Collections.Generic.List<StorageSlotData> page, StorageSlotData item, int count)
    {
        int remaining = count;
        var indices = new System.Collections.Generic.List<int>();
        // 先合并
        for (int i = 0; i < page.Count && remaining > 0; i++)
        {
            var s = page[i];
            if (s.Type == StorageSlotType.Item && s.ItemKey == item.ItemKey && s.Stack < s.StackMax)
            {
                int add = Math.Min(s.StackMax - s.Stack, remaining);
                s.Stack += add;
                remaining -= add;
                indices.Add(i);
            }
        }
        // 再放到空格
        while (remaining > 0)
        {
            int emptySlot = page.FindIndex(s => s.Type == StorageSlotType.Empty);
            if (emptySlot < 0) break;
            int add = Math.Min(item.StackMax, remaining);
            page[emptySlot] = new StorageSlotData
            {
                Type = StorageSlotType.Item,
                ItemKey = item.ItemKey,
                Icon = item.Icon,
                Name = item.Name,
                Tooltip = item.Tooltip,
                Stack = add,
                StackMax = item.StackMax
            };
            remaining -= add;
            indices.Add(emptySlot);
        }
        return (count - remaining, indices);
    }

    /// <summary>仓库格 → 当前背包（服务端 RPC，服务端自动找位）</summary>
    private void TryMoveStorageToBag(int sIdx, int count, SelectedSlotSnapshot? expectedSnap = null)
    {
        var pos = StorageAddress(sIdx);
        var d = StorageData.Pages[pos.Physical][pos.InGroup];
        if (d.Type != StorageSlotType.Item) return;
        int bSlot = -1;
        long? uidForRpc = null;
        int? itemIdForRpc = null;
        int totalStackForRpc = 0;
        // Kind 1 marks a storage reference and Kind 0 a bag reference in both move directions.
        var src = new ItemSlotRefDto { Kind = 1, PageOrBagIndex = pos.Physical, SlotIndex = pos.InGroup };
        var dst = new ItemSlotRefDto { Kind = 0, PageOrBagIndex = _bagIdx, SlotIndex = bSlot };
        var storageList = ClientStore.Instance?.Storage;
        if (storageList != null)
        {
            foreach (var row in storageList)
            {
                if (row.PageIndex == pos.Physical && row.SlotIndex == pos.InGroup && row.ItemId > 0)
                {
                    uidForRpc = row.Uid;
                    itemIdForRpc = row.ItemId;
                    totalStackForRpc = row.ItemCount;
                    break;
                }
            }
        }
        int? expectedStack = null;
        if (expectedSnap is { Valid: true } es)
        {
            bool stale = pos.Physical != es.Page || pos.InGroup != es.Slot
                || uidForRpc != es.Uid || itemIdForRpc != es.ItemId || totalStackForRpc != es.Stack;
            if (stale)
            {
                ClearStorageSelection();
                RefreshStorage();
                ToastManager.Instance?.ShowToast("提示", "选中仓库物品已变化，请重新选择", 2.0f);
                return;
            }
            expectedStack = es.Stack;
        }
        GameLog.D($"[StorageToBag] RPC · from=storage/{_storagePage}/{sIdx} → bag/{_bagIdx}/{bSlot} cnt={count}");
        ItemStorageOpsClient.MoveAsync(src, dst, count, uidForRpc,
            itemIdForRpc, null, null, null, null, expectedStack);
    }

    /// <summary>
    /// Quest items are refused before any request is made. The destination is given as a range
    /// covering the visible window. For example, official page 7 starts at physical page 1, slot
    /// 40, with 20 slots, so the server places the item within what the player sees.
    /// </summary>
    private void TryMoveBagToStorage(int bIdx, int count, SelectedSlotSnapshot? expectedSnap = null)
    {
        var d = StorageData.Bags[_bagIdx][bIdx];
        if (d.Type != StorageSlotType.Item) return;
        if (IsQuestStorageSlot(d))
        {
            Feedback.Emit(FeedbackEvent.Warning, "仓库", "任务关键信物，不可存入仓库");
            return;
        }
        int sIdx = -1; // server 自动找空位
        long? uidForRpc = null;
        int? itemIdForRpc = null;
        int totalStackForRpc = 0;
        var src = new ItemSlotRefDto { Kind = 0, PageOrBagIndex = _bagIdx, SlotIndex = bIdx };
        var dst = new ItemSlotRefDto { Kind = 1, PageOrBagIndex = StorageAddress(0).Physical, SlotIndex = sIdx, RangeStart = StorageAddress(0).InGroup, RangeCount = VisibleStorageSlots };
        var bagList = ClientStore.Instance?.Inventory;
        if (bagList != null)
        {
            foreach (var row in bagList)
            {
                if (row.PageIndex == _bagIdx && row.SlotIndex == bIdx && row.ItemId > 0)
                {
                    uidForRpc = row.Uid;
                    itemIdForRpc = row.ItemId;
                    totalStackForRpc = row.ItemCount;
                    break;
                }
            }
        }
        int? expectedStack = null;
        if (expectedSnap is { Valid: true } es)
        {
            bool stale = _bagIdx != es.Page || bIdx != es.Slot
                || uidForRpc != es.Uid || itemIdForRpc != es.ItemId || totalStackForRpc != es.Stack;
            if (stale)
            {
                ClearBagSelection();
                RefreshBag();
                ToastManager.Instance?.ShowToast("提示", "选中背包物品已变化，请重新选择", 2.0f);
                return;
            }
            expectedStack = es.Stack;
        }
        GameLog.D($"[BagToStorage] RPC · from=bag/{_bagIdx}/{bIdx} → storage/{_storagePage}/{sIdx} cnt={count}");
        ItemStorageOpsClient.MoveAsync(src, dst, count, uidForRpc,
            itemIdForRpc, null, null, null, null, expectedStack);
    }

    /// <summary>
    /// Returns the first stack of the same key with room, else the first empty slot, else −1.
    /// </summary>
    private static int FindMoveTargetInPage(System.Collections.Generic.List<StorageSlotData> page, StorageSlotData item)
    {
        for (int i = 0; i < page.Count; i++)
        {
            var s = page[i];
            if (s.Type == StorageSlotType.Item && s.ItemKey == item.ItemKey && s.Stack < s.StackMax) return i;
        }
        for (int i = 0; i < page.Count; i++) if (page[i].Type == StorageSlotType.Empty) return i;
        return -1;
    }

    /// <summary>全部存入：当前背包所有物品存入仓库</summary>
    private void DepositAll()
    {
        GameLog.D($"[DepositAll] RPC · bag={_bagIdx}");
        ItemStorageOpsClient.DepositAllAsync(_bagIdx);
    }

    /// <summary>按 (Category, 物品键, SubCategory) 排序聚类</summary>
    private static void OrganizePage(System.Collections.Generic.List<StorageSlotData> page)
    {
        // 收集所有物品（不含锁定格 / 空）
        var byKey = new System.Collections.Generic.Dictionary<string, (StorageSlotData data, int total)>();
        foreach (var d in page)
        {
            if (d.Type != StorageSlotType.Item) continue;
            if (byKey.TryGetValue(d.ItemKey, out var e))
                byKey[d.ItemKey] = (e.data, e.total + d.Stack);
            else
                byKey[d.ItemKey] = (d, d.Stack);
        }

        // 清空所有非 Locked 格
        for (int i = 0; i < page.Count; i++)
        {
            if (page[i].Type != StorageSlotType.Locked) page[i] = StorageSlotData.MakeEmpty();
        }

        // 排序后填回（保持锁定格位置不变）
        var data = GameData.Instance;
        var sortedKeys = byKey.Keys
            .OrderBy(k => data != null && data.TryGetItem(k, out var it) ? it.Category : 99999L)
            .ThenBy(k => k, StringComparer.Ordinal)
            .ThenBy(k => data != null && data.TryGetItem(k, out var it) ? it.SubCategory : 99999L);

        // 填回非锁定格
        int writeIdx = 0;
        foreach (var k in sortedKeys)
        {
            var (sample, total) = byKey[k];
            int rem = total;
            while (rem > 0)
            {
                while (writeIdx < page.Count && page[writeIdx].Type == StorageSlotType.Locked) writeIdx++;
                if (writeIdx >= page.Count)
                {
                    GameLog.D($"[Organize] 警告: {k} 放不下 {rem} 个");
                    return;
                }
                int fill = Math.Min(sample.StackMax, rem);
                page[writeIdx] = new StorageSlotData
                {
                    Type = StorageSlotType.Item,
                    ItemKey = sample.ItemKey,
                    Icon = sample.Icon,
                    Name = sample.Name,
                    Tooltip = sample.Tooltip,
                    Stack = fill,
                    StackMax = sample.StackMax
                };
                rem -= fill;
                writeIdx++;
            }
        }
    }

    /// <summary>
    /// The pivot (25, 25) is half of SLOT_SIZE, so the cell scales around its center: up to 1.15
    /// over 0.1 s, then back to 1 over 0.1 s.
    /// </summary>
    private void PulseSlot(Control slot)
    {
        if (slot == null || !GodotObject.IsInstanceValid(slot)) return;
        slot.PivotOffset = new Vector2(25, 25);
        var tween = CreateTween();
        tween.TweenProperty(slot, "scale", new Vector2(1.15f, 1.15f), 0.1f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(slot, "scale", new Vector2(1.0f, 1.0f), 0.1f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
    }

    /// <summary>
    /// A null input returns 1 and is left untouched. Empty, non-numeric or values below 1 become 1,
    /// and values above 9999 become 9999; the result is written back. For example, "abc" and "0"
    /// both give 1.
    /// </summary>
    private static int ClampInput(OfficialInput input)
    {
        if (input == null) return 1;
        if (!int.TryParse(input.GetText(), out int v) || v < 1) v = 1;
        if (v > 9999) v = 9999;
        input.SetText(v.ToString());
        return v;
    }

    // ═════════════ 官服独立入口 ═════════════

    /// <summary>
    /// 官服独立入口：挂载编译好的 storage 面板，绑定仓库格/背包格、页签与整理按钮。
    /// </summary>
    private void BuildOfficialStorage()
    {
        _officialStorage = OfficialPanelShell.Mount(this, "storage");
        _bagPanels = new Control[20];
        for (int i = 0; i < VisibleStorageSlots; i++)
        {
            int index = i;
            var physicalSlot = (OfficialItemSlot)_officialStorage.Field(0, 0, $"ItemBoxStore.Slot{i}");
            physicalSlot.AllowSelect = false;
            physicalSlot.SetMeta("official_item_grid", true);
            physicalSlot.GuiInput += input => OnStorageSlotInput(input, index);
            _storagePanels[i] = physicalSlot;
            var bagSlot = (OfficialItemSlot)_officialStorage.Field(0, 0, $"ItemBoxBag.Slot{i}");
            bagSlot.AllowSelect = false;
            bagSlot.SetMeta("official_item_grid", true);
            bagSlot.GuiInput += input => OnBagSlotInput(input, index);
            _bagPanels[i] = bagSlot;
        }
        if (_officialStorage.Field(0, 0, "GroupButtonBagPages") is OfficialTabGroup bagTabs)
        {
            var bagBox = _officialStorage.Field(0, 0, "ItemBoxBag");
            if (bagBox != null)
            {
                OfficialSkinPresets.ApplyBox(bagTabs, bagBox.Position.X + 1f, bagTabs.Position.Y, 254f, 22f);
            }
            SyncBagTabBar();
        }
        _officialBindings = new OfficialKitBindings(_officialStorage, "storage",
            new Dictionary<string, StatField>(),
            new Dictionary<string, OfficialPanelAction>
            {
                ["整理本页"] = new(HandleOrganizeStorage),
                ["整理全部"] = new(HandleOrganizeAll),
            },
            selections: new Dictionary<string, Func<int>>
            {
                ["仓库页"] = () => _storagePage,
                ["背包页"] = () => _bagIdx,
            });
        _officialStorage.TabSelected += (_, _, groupName, index) =>
        {
            if (string.Equals(groupName, "GroupButtonStoragePages", StringComparison.Ordinal))
                HandleOfficialStorageTabSelected(index);
            else if (string.Equals(groupName, "GroupButtonBagPages", StringComparison.Ordinal))
                HandleOfficialBagTabSelected(index);
        };
        SyncOfficialTabLockVisuals();
        CustomMinimumSize = Size = _officialStorage.Size;
        SyncBackgroundNow();
        CallDeferred(nameof(CenterOnGameArea));
        GameLog.I("[OfficialStorage] entry=compiled_kit independent_entry=50 physical=100x20 view=20x100 same_store=true");
    }

    /// <summary>
    /// A storage tab counts as open while its index is below opened groups × 5. For example, 2
    /// groups open tabs 0–9, and the rest are drawn dimmed with alpha 150. Bag tabs use a floor of
    /// 2 opened pages, so the first two are drawn open even when fewer are reported. Ten bag
    /// captions are built once. Both selections are clamped into the open range.
    /// </summary>
    private void SyncOfficialTabLockVisuals()
    {
        if (!OfficialView || _officialStorage == null) return;
        int openedStoragePages = Mathf.Clamp(StorageData.OpenedPageCount, 0, STORAGE_PAGE_COUNT);
        int openedLogicalPages = openedStoragePages * 5;
        if (_officialStorage.Field(0, 0, "GroupButtonStoragePages") is OfficialTabGroup storageTabs)
        {
            var storageTabButtons = storageTabs.Buttons;
            for (int i = 0; i < storageTabButtons.Count; i++)
            {
                var button = storageTabButtons[i];
                if (button == null || !GodotObject.IsInstanceValid(button)) continue;
                bool open = i < openedLogicalPages;
                button.Modulate = open ? ClassicColorRules.WHITE : ClassicColorRules.With(ClassicColorRules.TEXT_DIM, 0.72f);
                button.AlphaByte = open ? 255 : 150;
            }
            if (openedLogicalPages > 0)
            {
                storageTabs.SelectedIndex = Math.Clamp(_storagePage, 0, openedLogicalPages - 1);
            }
        }

        int openedBagPages = Mathf.Clamp(StorageData.OpenedBagCount, 2, BAG_COUNT);
        if (_officialStorage.Field(0, 0, "GroupButtonBagPages") is OfficialTabGroup bagTabs)
        {
            if (_bagTabBarCount != BAG_COUNT)
            {
                _bagTabBarCount = BAG_COUNT;
                string[] captions = new string[BAG_COUNT];
                for (int i = 0; i < BAG_COUNT; i++) captions[i] = (i + 1).ToString();
                bagTabs.Captions = captions;
                OfficialSkinPresets.StyleBagPageTabGroup(bagTabs, 254f, 2, 22f);
            }
            var bagTabButtons = bagTabs.Buttons;
            for (int i = 0; i < bagTabButtons.Count; i++)
            {
                var button = bagTabButtons[i];
                if (button == null || !GodotObject.IsInstanceValid(button)) continue;
                bool open = i < openedBagPages;
                button.Modulate = open ? ClassicColorRules.WHITE : ClassicColorRules.With(ClassicColorRules.TEXT_DIM, 0.72f);
                button.AlphaByte = open ? 255 : 150;
            }
            bagTabs.SelectedIndex = Math.Clamp(_bagIdx, 0, openedBagPages - 1);
        }
    }

    /// <summary>
    /// An open tab navigates to that page. Any locked tab first restores the highlight, then either
    /// warns that all 20 groups are open or offers to open only the next group. For example, with 3
    /// open it offers group 4, which unlocks pages 16–20, at GetNextStorageExpandCost(3).
    /// </summary>
    private void HandleOfficialStorageTabSelected(int index)
    {
        int openedStoragePages = Mathf.Clamp(StorageData.OpenedPageCount, 0, STORAGE_PAGE_COUNT);
        int openedLogicalPages = openedStoragePages * 5;
        if (index < openedLogicalPages)
        {
            OnPagerChanged(index + 1);
            SyncOfficialTabLockVisuals();
            return;
        }

        SyncOfficialTabLockVisuals();
        if (openedStoragePages >= STORAGE_PAGE_COUNT)
        {
            Feedback.Emit(FeedbackEvent.Warning, "扩充仓库", $"仓库已达上限（{STORAGE_PAGE_COUNT} 组）");
            return;
        }

        int nextPhysicalPage = openedStoragePages + 1;
        int nextLogicalPage = openedStoragePages * 5 + 1;
        int nextLogicalPageEnd = nextPhysicalPage * 5;
        long cost = ItemStorageOpsClient.GetNextStorageExpandCost(openedStoragePages);
        OfficialModalHelper.ShowConfirm(
            "扩充仓库",
            $"当前已开通 {openedStoragePages}/{STORAGE_PAGE_COUNT} 组仓库（前 {openedLogicalPages} 页）。\n" +
            $"开通第 {nextPhysicalPage} 组仓库（解锁第 {nextLogicalPage}-{nextLogicalPageEnd} 页，共 100 格）需花费 {ClassicColorRules.MoneyRich(cost)} 银两，确认开通吗？",
            () => _ = ExpandOfficialStoragePageAsync(nextPhysicalPage, cost),
            confirmText: "确认开通",
            cancelText: "取 消");
    }

    /// <summary>
    /// Sends the group number and cost shown in the dialog. After the await it stops if the panel
    /// was freed or the request failed. On success it jumps to the first page of the newest group:
    /// 4 opened groups give (4 − 1) × 5 + 1 = 16.
    /// </summary>
    private async Task ExpandOfficialStoragePageAsync(int expectedTargetPage, long expectedCost)
    {
        var response = await ItemStorageOpsClient.ExpandStorageAsync(expectedTargetPage, expectedCost);
        if (!GodotObject.IsInstanceValid(this) || response == null || !response.Success) return;
        SyncOfficialTabLockVisuals();
        int newLogicalFirstPage = Math.Max(1, (response.OpenedStoragePages - 1) * 5 + 1);
        OnPagerChanged(newLogicalFirstPage);
    }

    /// <summary>
    /// Same flow for bag pages. With 3 opened, a locked tab offers page 4 at
    /// GetNextBagExpandCost(3). At 10 pages it only warns.
    /// </summary>
    private void HandleOfficialBagTabSelected(int index)
    {
        int openedBagPages = Mathf.Clamp(StorageData.OpenedBagCount, 2, BAG_COUNT);
        if (index < openedBagPages)
        {
            SwitchBag(index);
            SyncOfficialTabLockVisuals();
            return;
        }

        SyncOfficialTabLockVisuals();
        if (openedBagPages >= BAG_COUNT)
        {
            Feedback.Emit(FeedbackEvent.Warning, "扩充背包", $"背包已达上限（{BAG_COUNT} 页）");
            return;
        }

        int nextBag = openedBagPages + 1;
        long cost = ItemStorageOpsClient.GetNextBagExpandCost(openedBagPages);
        OfficialModalHelper.ShowConfirm(
            "扩充背包",
            $"当前已开通前 {openedBagPages}/{BAG_COUNT} 页背包。\n解锁第 {nextBag} 页背包需花费 {ClassicColorRules.MoneyRich(cost)} 银两，确认开通吗？",
            () => _ = ExpandOfficialBagPageAsync(nextBag, cost),
            confirmText: "确认开通",
            cancelText: "取 消");
    }

    /// <summary>
    /// On success it switches to the newest bag page, OpenedBagPages − 1, clamped to 0..9.
    /// </summary>
    private async Task ExpandOfficialBagPageAsync(int expectedTargetPage, long expectedCost)
    {
        var response = await ItemStorageOpsClient.ExpandBagAsync(expectedTargetPage, expectedCost);
        if (!GodotObject.IsInstanceValid(this) || response == null || !response.Success) return;
        SyncOfficialTabLockVisuals();
        SwitchBag(Math.Clamp(response.OpenedBagPages - 1, 0, BAG_COUNT - 1));
    }

}
