/*
 * Shows a vault window with relic, memory and soul-jade regions beside a five-by-four bag view,
 * and moves items between them or starts a reincarnation. The layout is built once in _Ready and
 * sized again after the frame settles. Each time the window opens, it asks the server for the
 * vault state, stores the reply through StateApplier and repaints. Painting reads the ClientStore
 * snapshot and EquipPickupController, so a cell whose item is picked up is hidden. Cell clicks
 * either hand a pickup to the controller or send deposit and withdraw requests through Op, which
 * applies the reply only if the session is unchanged.
 */
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

public partial class ReincarnationVaultPanel : DataBoundPanel
{
    public const int WINDOW_ID = 42;
    private const string LoginScenePath = "res://client/scenes/ui/login/LoginScene.tscn";
    /// <summary>
    /// Border overlay painted on filled relic cells and on every memory cell.
    /// </summary>
    private const string MemBorderSpec = "res://client/assets/官服原始/0e1f5ea47c50cfd933a3bdfd5f10077efe19883eb9cf1595ae66b5968d766a0c.tp@官服原始_20261027_0e:0x000002FE:1944";
    /// <summary>
    /// Cover painted over vault cells drawn as locked.
    /// </summary>
    private const string LockCoverSpec = "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296";
    private const int COLS = 10;
    private const int ROWS = 10;
    /// <summary>
    /// One vault page is the full 10 by 10 grid, so every page redraws all 100 cell controls.
    /// </summary>
    private const int PER_PAGE = 100;
    private const int PAGES = 25;
    private const int RelicCount = 20;
    private const int MemCount = 10;
    /// <summary>
    /// Soul-jade cells on the first page: 100 minus 20 relic and 10 memory cells leaves 70, so
    /// soul-jade indices on later pages start at 70.
    /// </summary>
    private const int HunYuP0 = 70;
    private const int BAG_COUNT = 10;

    protected override bool ShowTierBorder => false;       // 官服真窗无彩边
    protected override bool ShowTierBackground => false;

    private static readonly float VAULT_GRID_SPAN = 10 * 50 + 9 * 6;                  // 554
    private static readonly float LEFT_INSET_W = VAULT_GRID_SPAN + 20;               // 574
    /// <summary>
    /// Math.Max yields 256, the bag grid width, so the right column is 256 + 20 padding + 16 = 292.
    /// </summary>
    private static readonly float RIGHT_SIDE_W = Math.Max(254f, 256f)
                                               + 20 + 16;                            // 256+20+16
    /// <summary>
    /// The 48 covers the 24-pixel margin on both sides of the window.
    /// </summary>
    private static readonly float WIN_W = 48
                                        + LEFT_INSET_W + 16 + RIGHT_SIDE_W;                     // 48+574+16+292=930
    private static readonly float NOTE_H = 118;
    // 轮回仓库区高度按内容定 = 554 + 上下内边距 20 = 574
    private static readonly float LEFT_INSET_H = VAULT_GRID_SPAN + 20; // 574
    /// <summary>
    /// Sum of top margin, note, gap, section header, grid inset and footer space.
    /// </summary>
    private static readonly float WIN_H = 32
                                        + NOTE_H + 10 + 28 + LEFT_INSET_H
                                        + 32 + 36; // =32+118+10+28+574+32+36=830

    // ================= 节点 =================
    private readonly OfficialItemSlot[] _vaultPanels = new OfficialItemSlot[100]; // 当前页 100 格
    private OfficialItemSlot[] _bagPanels;                               // 背包 5×4
    private Action<int> _setBagBar;                                      // 背包 BAR 选中刷新
    private OfficialPageTurner _pageTurner;                              // 仓库翻页器
    private OfficialButton _startBtn;                                    // 开始轮回(条件不足时置灰,悬浮显示缺口)
    private OfficialInput _jumpInput;
    /// <summary>
    /// Zero-based page, while the page turner and jump box show it plus one.
    /// </summary>
    private int _vaultPage;   // 0..24
    private int _bagIdx;      // 0..9
    /// <summary>
    /// Kept in a field so _ExitTree can disconnect the same Callable it connected.
    /// </summary>
    private Callable _vaultChangedCb;

    public override void _Ready()
    {
        HasTitleBar = false;
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        BuildLayout();
        // Deferred so the final size, background sync and centering run after the child nodes
        // built above are in the tree.
        CallDeferred(MethodName.OnLayoutReady);
        // 仓库视图 = 背包+仓库 投影：拿起/放下一旦变化立刻重画，不等下次开窗/刷背包。
        _vaultChangedCb = Callable.From(RefreshAll);
        // If the controller does not exist yet, no live repaint is wired, and the panel only
        // refreshes on open and on store updates.
        if (EquipPickupController.Instance is { } c)
            c.Connect(EquipPickupController.SignalName.PickupChanged, _vaultChangedCb);
    }

    public override void _ExitTree()
    {
        // The IsConnected check skips Disconnect when _Ready never connected, for example when the
        // controller was missing then.
        if (EquipPickupController.Instance is { } c
            && c.IsConnected(EquipPickupController.SignalName.PickupChanged, _vaultChangedCb))
            c.Disconnect(EquipPickupController.SignalName.PickupChanged, _vaultChangedCb);
        base._ExitTree();
    }

    private void OnLayoutReady()
    {
        // Sets the minimum and actual size again after layout, so the window keeps exactly WIN_W
        // by WIN_H.
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The task is discarded and errors are handled inside RefreshFromServer, so opening never
        // waits on the network.
        _ = RefreshFromServer();   // 拉一次仓库状态，然后 RefreshAll
    }

    private async Task RefreshFromServer()
    {
        // Captures the session before awaiting, so a reply that arrives after logout or relogin is
        // dropped instead of written into the new session's store.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var res = await ReincarnationNet.QueryAsync();
        // A stale session returns before RefreshAll, so this panel does not repaint from another
        // account's data.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (res != null && res.Success && res.State != null)
            StateApplier.ApplyReincarnationVault(res.State, reqAcc, reqTok);
        else
            GameLog.E("[ReincVault] 查询失败 · " + res?.Reason);
        // Repaints on failure too, so the window shows whatever state the store already holds.
        RefreshAll();
    }

    // ================= 骨架 =================
    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "轮 回 仓 库", OnCloseRequested, out _, 192);

        // 窗底 == 容器底：清旧 CustomMinimumSize，由现在钉死。
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        const float x0 = 24;
        float topY = 36;

        // ---- 说明 ----
        float contentW = WIN_W - x0 * 2;
        var note = OfficialModalHelper.CreateDarkInset(this, "NoteInset", x0, topY, contentW, NOTE_H);
        OfficialModalHelper.CreateRichLabel(note, "NoteLabel",
            10, 6,
            contentW - 20, NOTE_H - 12,
            "【轮回仓库 · 小抄】\n" +
            "信物(1-2排)：每解锁一名角色自动收一枚,只看不可取,来世凭它再相聚~\n" +
            "记忆(第3排)：本世宝贝寄存处,满70级用;初始2格,过剧情攒「记忆之力」拓格(上限10);轮回后缩回2格但物品全留,未开格能取不能存。\n" +
            "魂玉(第4排起)：魂玉商店所购落此,满30级用;每格每世取1次,轮回后焕新可再领;只取不可存。");

        // ---- 中间:仓库区 + 背包区 并排 ----
        float midY = topY + NOTE_H + 10;
        float vaultX = x0;
        float bagX   = x0 + LEFT_INSET_W + 16;
        BuildVaultSide(vaultX, midY);
        BuildBagSide(bagX, midY);

        // ---- 底部按钮区 = 9-Slice 分隔条 ----
        float footerY = midY + 28 + 4 + LEFT_INSET_H + 10;
        var footer = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FooterDivider");
        footer.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        footer.StretchFlag = 1;
        footer.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        OfficialSkinPresets.ApplyBox(footer, x0, footerY, contentW, 6);
        AddChild(footer);

        const float startBtnW = 136, startBtnH = 28;
        // Horizontally centered: (930 - 136) / 2 = 397.
        _startBtn = OfficialModalHelper.CreatePresetButton(this, "StartReincBtn", "开 始 轮 回",
            (WIN_W - startBtnW) * 0.5f, footerY + 10, startBtnW, startBtnH, OnStartReincarnation, true);
        _startBtn.MouseEntered += () => OnStartBtnHover(true);
        _startBtn.MouseExited += () => OnStartBtnHover(false);
    }

    /// 左侧:【轮回仓库】标题 + Inset(574×574) + 10×10 共 100 格。
    private void BuildVaultSide(float x, float y)
    {
        AddSectionHeader(this, "VaultHeader", "轮回仓库", x, y, LEFT_INSET_W);
        float insetY = y + 28 + 4;
        var inset = OfficialModalHelper.CreateDarkInset(this, "VaultGridInset", x, insetY, LEFT_INSET_W, LEFT_INSET_H);

        // 100 格 = 10×10，内容区宽 554
        const float ox = 10, oy = 10;
        // Column 9 starts at 10 + 9 × 56 = 514 and ends at 564, which leaves the same 10-pixel
        // padding inside the 574 inset.
        const float step = 50 + 6; // 50 格 / 6 间隙
        for (int i = 0; i < 100; i++)
        {
            int idx = i;
            // Row-major order: gridIdx 23 is column 3, row 2, which is the order MapSlot relies on
            // when it splits a page into regions.
            int c = i % 10, r = i / 10;
            // The index is copied into idx so each lambda keeps its own cell number, not the
            // shared loop variable.
            _vaultPanels[i] = ItemCellRenderer.CreateItemSlot(inset, $"VaultSlot_{i}", new ItemSlotConfig
            {
                Size = 50, TransparentBackdrop = false, AllowSelect = false, SlotGroup = "", MouseFilter = MouseFilterEnum.Stop,
                Position = OfficialSkinPresets.Vec(ox + c * step, oy + r * step),
                HideSelectedFrame = false,
                OnGuiInput = e => OnVaultSlotInput(e, idx)
            });
        }
    }

    /// 右侧:【背包】Inset:5×4 背包格 + 页签 + 提示 + 仓库翻页 + 跳转 + 魂玉商店入口;
    /// 左键拿起/放下、右键存入记忆。
    private void BuildBagSide(float x, float y)
    {
        AddSectionHeader(this, "BagHeader", "背 包", x, y, RIGHT_SIDE_W);
        float insetY = y + 28 + 4;
        var inset = OfficialModalHelper.CreateDarkInset(this, "BagSideInset", x, insetY, RIGHT_SIDE_W, LEFT_INSET_H);

        const float p = 10;
        float innerW = RIGHT_SIDE_W - p * 2;
        // 背包格(256 宽)水平居中
        float bagGridX = p + (innerW - 256) * 0.5f;

        // 背包格绘制宿主 Control;命中在 _bagPanels
        var bagGrid = new Control
        {
            Name = "BagGridHost",
            MouseFilter = MouseFilterEnum.Pass
        };
        OfficialSkinPresets.ApplyBox(bagGrid, bagGridX, p, 256, 209);
        inset.AddChild(bagGrid);
        // The returned bar slots are not used here; hits and painting go through the slot array
        // alone.
        var (barSlots, slots) = ItemCellRenderer.CreateGrid5x4(bagGrid);
        _bagPanels = slots;
        for (int idx = 0; idx < _bagPanels.Length; idx++)
        {
            int i = idx;
            // The index is copied per iteration so each handler reports its own slot.
            _bagPanels[i].GuiInput += e => OnBagSlotInput(e, i);
        }

        float py = p + 209 + 6;
        // The tab bar passes a 1-based bag number, stored zero-based in _bagIdx.
        var (pageBar, pageSetSel) = InventoryPanel.CreateSharedBagPageTabBar(_bagIdx + 1, b =>
        {
            _bagIdx = b - 1;
            // Null-conditional because _setBagBar is assigned only after the tab bar is created on
            // the next statement.
            _setBagBar?.Invoke(b);
            RefreshBag();
        }, 254f);
        _setBagBar = pageSetSel;
        OfficialSkinPresets.ApplyBox(pageBar, p + (innerW - 254) * 0.5f, py, 254, 24);
        inset.AddChild(pageBar);
        py += 30;

        OfficialModalHelper.CreateRichLabel(inset, "BagHint",
            p, py, innerW, 28, "左键存入记忆 · 信物自动收纳只读", 16, 1, true, 0xF5EED8);
        py += 38; // 提示 28 + 间距 10

        // 仓库翻页(25 页):28 翻页键 + 80 页码 + 28 翻页键,居中。
        const float tb = 28, gw = 80;
        float totalW = tb + 4 + gw + 4 + tb;
        // The pager is 28 + 4 + 80 + 4 + 28 = 144 wide, so it starts at 10 + (272 - 144) / 2 = 74.
        float pgX = p + (innerW - totalW) * 0.5f;
        _pageTurner = OfficialSkinPresets.InstantiateKit<OfficialPageTurner>(
            "res://client/scripts/ui/official_kit/OfficialPageTurner.tscn", "VaultPageTurner");
        _pageTurner.ComponentHeight = tb;
        _pageTurner.CenterWidth = gw;
        OfficialSkinPresets.ApplyBox(_pageTurner, pgX, py, totalW, tb);
        // The turner reports 1-based pages, and GoPage clamps whatever arrives to the valid range.
        _pageTurner.PageChanged += page1 => GoPage(page1 - 1);
        inset.AddChild(_pageTurner);
        UpdatePager();
        py += tb + 10;

        // 「跳转到第 N 页」+ 确认跳转
        OfficialModalHelper.CreateRichLabel(inset, "JumpPrefix", p, py, 70, 28, "跳转到第", 16, 0, true, 0xF5EED8);
        float ix = p + 70 + 4;
        float it = 54;
        _jumpInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "JumpInput");
        OfficialSkinPresets.ApplyBox(_jumpInput, ix, py, it, 28);
        _jumpInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _jumpInput.BgStretchFlag = 3;
        _jumpInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _jumpInput.Multiline = false;
        _jumpInput.PlaceholderText = $"1-{PAGES}";
        // Two characters are enough for the highest page, 25. A larger typed number is clamped by
        // GoPage.
        _jumpInput.MaxLength = 2;
        _jumpInput.FontSize = 16;
        _jumpInput.ColorRgb = 0xFFFFFF;
        _jumpInput.HorizonCenter = true;
        _jumpInput.Submitted += _ => DoJump();
        inset.AddChild(_jumpInput);
        ix += it + 4;
        OfficialModalHelper.CreateRichLabel(inset, "JumpSuffix", ix, py, 22, 28, "页", 16, 1, true, 0xF5EED8);
        ix += 22 + 4;
        // Fills the rest of the row: ix reaches 168 here, so the width is max(60, 10 + 272 - 168)
        // = 114.
        OfficialModalHelper.CreatePresetButton(inset, "JumpBtn", "跳 转", ix, py, Math.Max(60, p + innerW - ix), 28, DoJump, false);
        py += 44;

        // 逛魂玉商店
        OfficialModalHelper.CreatePresetButton(inset, "HunYuShopBtn", "逛 魂 玉 商 店",
            p, py, innerW, 28, () => WindowManager.Instance?.GetOrCreatePanel<ShopPanel>(ShopPanel.WINDOW_ID)?.OpenShop("魂玉商店"), false);
    }

    private static void AddSectionHeader(Node parent, string name, string title, float x, float y, float w)
    {
        const float h = 28;
        var bar = OfficialSkinPresets.InstantiateKit<OfficialSectionHeader>(
            "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn", name);
        bar.ShowWings = false;
        bar.ShowBottomDivider = true;
        bar.HeaderWidth = w;
        bar.HeaderHeight = h;
        bar.Configure(title, showHelp: false);
        OfficialSkinPresets.ApplyBox(bar, x, y, w, h);
        parent.AddChild(bar);
    }

    // ================= 翻页/跳转 =================
    private void GoPage(int p)
    {
        // Out-of-range input is clamped, so typing 30 lands on page index 24 and typing 0 lands on
        // page index 0.
        p = Mathf.Clamp(p, 0, PAGES - 1);
        // Returns early on the current page, so the turner's own PageChanged event does not
        // trigger a second repaint.
        if (p == _vaultPage) return;
        _vaultPage = p;
        RefreshVault();
        UpdatePager();
    }

    private void DoJump()
    {
        // Text that does not parse leaves the page unchanged.
        if (int.TryParse(_jumpInput.GetText(), out int n)) GoPage(n - 1);
        // Always rewrites the box with the page actually shown, which replaces invalid or clamped
        // input.
        _jumpInput.SetText((_vaultPage + 1).ToString());
    }

    // 按页+格位置 映射 (区域, 实下标)。第 1 页：前 20 格信物、再 10 格记忆、其余 70 格魂玉；
    // 第 2 页起每页 100 格魂玉。
    private static (Region, int) MapSlot(int page, int gridIdx)
    {
        // Examples: page 0, cell 25 is memory index 5; page 0, cell 35 is soul-jade index 5.
        if (page == 0)
        {
            if (gridIdx < RelicCount) return (Region.Relic, gridIdx);
            if (gridIdx < RelicCount + MemCount) return (Region.Memory, gridIdx - RelicCount);
            return (Region.HunYu, gridIdx - RelicCount - MemCount);
        }
        // Example: page 2, cell 3 is soul-jade 70 + 100 + 3 = 173. Across 25 pages this gives
        // soul-jade indices 0 to 2469.
        return (Region.HunYu, HunYuP0 + (page - 1) * PER_PAGE + gridIdx);
    }

    /// <summary>
    /// A new array is built on each read. The panel reacts to changes in either the vault state or
    /// the inventory.
    /// </summary>
    protected override StoreField[] DependsOn => new[] { StoreField.ReincarnationVault, StoreField.Inventory };
    protected override void Refresh() { RefreshAll(); }   // 仓库或背包更新后重画

    /// <summary>
    /// The vault and bag are repainted together because a pickup or a server reply can change both
    /// sides at once.
    /// </summary>
    private void RefreshAll()
    {
        RefreshVault();
        RefreshBag();
        UpdatePager();
        RefreshStartBtn();          // 魂玉/等级变了 -> 开始轮回按钮锁态跟着换
    }

    /// 开始轮回按钮锁态：等级/勾魂索/银两/仙玉 任一不满足即置灰;缺口文案放悬浮提示(OnStartBtnHover)。
    private void RefreshStartBtn() => _startBtn?.SetDisabledState(MissingText(State) != null);

    /// <summary>
    /// Checks run in a fixed order, and only the first failing rule is reported. A team at level 65
    /// with a gate of 70 gets the level message even if silver is also short. Returns null only
    /// when every check passes.
    /// </summary>
    private static string MissingText(ReincarnationVaultStateDto st)
    {
        if (st == null) return "数据加载中…";
        if (st.TeamMaxLevel < st.GateReinc)
            return $"队伍最高 {st.GateReinc} 级方可轮回(当前 {st.TeamMaxLevel} 级)";
        if (st.ReincLockCount < 1)
            return "缺【无常勾魂索】·魂玉商店有售";
        if (st.SilverBalance < st.ReincCostSilver)
            return $"银两不足:需 {ClassicColorRules.MoneyText(st.ReincCostSilver)}(现有 {ClassicColorRules.MoneyText(st.SilverBalance)})";
        if (st.XianyuBalance < st.ReincCostXianyu)
            return $"仙玉不足:需 {ClassicColorRules.MoneyText(st.ReincCostXianyu)}(现有 {ClassicColorRules.MoneyText(st.XianyuBalance)})";
        return null; // 全过 -> 可轮回
    }

    // 悬浮提示：条件不足显示缺口，满足则显示本次消耗。
    private void OnStartBtnHover(bool entered)
    {
        if (!entered) TooltipManager.Instance?.HideTooltip();
        else
        {
            var st = State;
            // The ?? branch runs only when MissingText returned null, which needs a non-null
            // state, so st can be read there.
            string missing = MissingText(st)
                ?? $"本次消耗:无常勾魂索×1\n银两 {ClassicColorRules.MoneyText(st.ReincCostSilver)} · 仙玉 {ClassicColorRules.MoneyText(st.ReincCostXianyu)}\n(随今生一并湮灭)";
            TooltipManager.Instance?.Show(ItemTooltipFactory.Info("开始轮回", missing), new Rect2(_startBtn.GlobalPosition, _startBtn.Size));
        }
    }

    /// <summary>
    /// Read fresh on every use, so each paint and click sees the latest store snapshot.
    /// </summary>
    private ReincarnationVaultStateDto State => ClientStore.Instance?.ReincarnationVault;

    private void RefreshVault()
    {
        var st = State;
        // Keyed by SlotIndex for lookup during painting. SlotIndex must be unique within each
        // list, because ToDictionary throws on a repeated key.
        var rel = (st?.RelicSlots ?? new List<ReincarnationVaultSlotDto>()).ToDictionary(s => s.SlotIndex, s => s);
        var mem = (st?.MemorySlots ?? new List<ReincarnationVaultSlotDto>()).ToDictionary(s => s.SlotIndex, s => s);
        var hun = (st?.HunYuSlots ?? new List<ReincarnationVaultSlotDto>()).ToDictionary(s => s.SlotIndex, s => s);
        int memUnlocked = st?.MemoryUnlockedSlots ?? 0;
        int lv = st?.TeamMaxLevel ?? 0;
        // Without loaded state the fallbacks are level 0 against gates of 70 and 30, so memory and
        // soul-jade cells paint as locked.
        int gateMem = st?.GateMemory ?? 70;
        int lockedHunMarkers = st?.GateHunYu ?? 30;
        var tracker = EquipPickupController.Instance;

        for (int i = 0; i < PER_PAGE; i++)
        {
            // Every cell is re-mapped on each paint, so a page change needs no other bookkeeping.
            var (region, idx) = MapSlot(_vaultPage, i);
            var slot = _vaultPanels[i];
            if (region == Region.Relic)
            {
                bool has = rel.TryGetValue(idx, out var s);
                // Relics are read-only: a present relic gets the border, and an absent one is
                // blacked out with no lock cover.
                PaintCell(slot, has ? VaultInfo(s) : Empty(), has ? MemBorderSpec : null, !has);
            }
            else if (region == Region.Memory)
            {
                bool unlocked = idx < memUnlocked;
                bool has = mem.TryGetValue(idx, out var s);
                // An item above the unlocked count stays visible and unlocked, so it can still be
                // taken out of a slot that can no longer take deposits.
                bool locked = lv < gateMem || (!unlocked && !has); // 等级不足或未解锁空格 -> 锁 + 遮罩
                var info = has ? VaultInfo(s) : Empty();
                // Zone 1 is the memory region in the pickup controller. A picked item is hidden in
                // place, so the cell looks empty while it is held.
                if (tracker?.IsVaultSlotPicked(1, idx) == true) info = info with { Hidden = true };
                PaintCell(slot, info, MemBorderSpec, locked, locked ? LockCoverSpec : null);
            }
            else if (region == Region.HunYu)
            {
                // Soul-jade cells lock only by level, and their contents still paint under the
                // cover.
                bool locked = lv < lockedHunMarkers;
                bool has = hun.TryGetValue(idx, out var s);
                // Items already withdrawn in this life are painted disabled instead of removed.
                var info = has ? VaultInfo(s, disabled: s.Withdrawn) : Empty();
                if (tracker?.IsVaultSlotPicked(2, idx) == true) info = info with { Hidden = true };
                PaintCell(slot, info, null, locked, locked ? LockCoverSpec : null);
            }
        }
    }

    private void RefreshBag()
    {
        // Guards a call that arrives before BuildBagSide has created the slots.
        if (_bagPanels == null) return;
        var inv = ClientStore.Instance?.Inventory;      // 复用 ClientStore 快照
        var tracker = EquipPickupController.Instance;
        for (int i = 0; i < _bagPanels.Length; i++)
        {
            // Each slot searches the inventory for the current bag page and slot. A missing entry
            // yields an empty cell that still carries its page and slot.
            var info = BagInfo(inv?.FirstOrDefault(x => x.PageIndex == _bagIdx && x.SlotIndex == i), _bagIdx, i);
            // 已拿起格：原格隐藏。
            if (tracker?.IsBagSlotPicked(_bagIdx, i) == true) info = info with { Hidden = true };
            ItemCellRenderer.PaintOfficialSlot(_bagPanels[i], info);
        }
    }

    private void UpdatePager() => _pageTurner?.SetPage(_vaultPage + 1, PAGES, false);

    private static void PaintCell(OfficialItemSlot slot, ItemCellInfo info, string overlaySpec, bool blackMask, string coverSpec = null)
    {
        // The Wdf and hash overlay and cover fields are cleared, so only the spec paths passed
        // here decide what is drawn.
        ItemCellRenderer.PaintOfficialSlot(slot, info with { OverlayWdf = null, OverlayHash = 0, OverlaySpec = overlaySpec, BlackMask = blackMask, CoverWdf = null, CoverHash = 0, CoverSpec = coverSpec });
    }

    private static void Toast(string msg) => ToastManager.Instance?.ShowToast("", msg);

    private static ItemCellInfo Empty() => new();

    // ================= 仓库/背包格 -> ItemCellInfo =================
    private static ItemCellInfo VaultInfo(ReincarnationVaultSlotDto s, bool disabled = false)
    {
        // Item ids of zero or less count as empty.
        if (s == null || s.ItemId <= 0) return Empty();
        string name = ItemInstanceTooltip.NameOfReincVault(s);
        ItemData d = default;
        // Looks up the item by id first and falls back to the display name. If neither is found,
        // the description is empty and the item is not treated as a quest item.
        bool has = GameData.Instance != null
            && (GameData.Instance.TryGetItemById(s.ItemId, out d) || GameData.Instance.TryGetItem(name, out d));
        string def = has ? (d.Desc ?? "") : "";
        // Lock and bind flags also come from the item's instance JSON. The bind flag is combined
        // with the slot's own Bound, so either source marks the item bound.
        var (isBound, isLocked) = ItemInstanceTooltip.ResolveLockFlags(ItemInstanceTooltip.ParseInstJson(s.InstanceData));
        return new ItemCellInfo
        {
            Filled = true, Name = name, FallbackDesc = def,
            StackText = s.ItemCount > 1 ? s.ItemCount.ToString() : null,
            Page = s.Tab, Slot = s.SlotIndex, Disabled = disabled,
            TooltipSource = ItemInstanceTooltip.Source.ReincVault,
            DisplayName = ItemInstanceTooltip.ShownNameOfReincVault(s),
            Locked = isLocked,
            IsQuestItem = has && d.IsQuestItem, ItemId = s.ItemId,
            Bound = s.Bound || isBound                  // 绑定态需显示,不与 Locked 合并
        };
    }

    private static ItemCellInfo BagInfo(InventorySlotDto s, int page, int slot)
    {
        if (s == null || s.ItemId <= 0)
            return new ItemCellInfo { Page = page, Slot = slot }; // 空格
        string name = ItemInstanceTooltip.NameOf(s);
        ItemData d = default;
        bool has = GameData.Instance != null
            && (GameData.Instance.TryGetItemById(s.ItemId, out d) || GameData.Instance.TryGetItem(name, out d));
        string def = has ? (d.Desc ?? "") : "";
        // Quest items in the bag are painted disabled. Right-click deposit refuses them
        // separately.
        bool quest = has && d.IsQuestItem;
        return new ItemCellInfo
        {
            Filled = true, Name = name, FallbackDesc = def,
            StackText = s.ItemCount > 1 ? s.ItemCount.ToString() : null,
            Page = page, Slot = slot, Disabled = quest,
            // 背包格传 Bag 源，与 InventoryPanel 同形。
            TooltipSource = ItemInstanceTooltip.Source.Bag, DisplayName = ItemInstanceTooltip.ShownNameOf(s), Locked = s.Locked, IsQuestItem = quest, ItemId = s.ItemId, Bound = s.Bound
        };
    }

    // ================= 提示文案 =================
    private const string MsgMemGate = "70级才可以使用记忆仓库哦~";
    private const string MsgHunGate = "30级才可以使用魂玉仓库哦~";
    private const string MsgRelic = "信物只能查看,不能存取哦~";
    private const string MsgHunNoDeposit = "魂玉格只能取出,不能存入哦~";
    private const string MsgMemLocked = "这个记忆格还没解锁,不能存入哦~";

    // ================= 交互 =================
    private void OnVaultSlotInput(InputEvent ev, int gridIdx)
    {
        // Only button presses are handled, and releases and motion are ignored.
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        // Consumes the press so it does not reach controls underneath the cell.
        _vaultPanels[gridIdx].AcceptEvent();
        var (region, idx) = MapSlot(_vaultPage, gridIdx);
        var st = State;
        if (st == null) return;

        var tracker = EquipPickupController.Instance;
        // Zone codes match the Region values and the 1 and 2 passed to IsVaultSlotPicked.
        int wZone = region == Region.Relic ? 0 : region == Region.Memory ? 1 : 2;
        bool memUnlocked = region == Region.Memory && idx < st.MemoryUnlockedSlots;
        bool hunUnlocked = region == Region.HunYu && st.TeamMaxLevel >= st.GateHunYu; // 与 RefreshVault 同判定
        // FirstOrDefault returns null for an empty slot. Later checks treat that null as "nothing
        // to take".
        var hasMem = region == Region.Memory ? st.MemorySlots.FirstOrDefault(s => s.SlotIndex == idx) : null;
        var hasHun = region == Region.HunYu ? st.HunYuSlots.FirstOrDefault(s => s.SlotIndex == idx) : null;
        bool hasRelic = region == Region.Relic && st.RelicSlots.Any(s => s.SlotIndex == idx);
        // The level gate applies to the whole region, separately from the per-slot unlock count
        // checked through memUnlocked.
        bool memLocked = region == Region.Memory && st.TeamMaxLevel < st.GateMemory;
        bool hunLocked = region == Region.HunYu && st.TeamMaxLevel < st.GateHunYu;

        if (mb.ButtonIndex == MouseButton.Left)
        {
            // 已拿起物品：左键放入记忆格；未拿起：左键拿起记忆/魂玉格物品
            if (tracker is { Active: true })
            {
                // While an item is held, only a memory cell that passes both the level gate and
                // the unlock count accepts it. Relic and soul-jade cells refuse with a message.
                if (region == Region.Relic) { Toast(MsgRelic); return; }
                if (region == Region.HunYu) { Toast(MsgHunNoDeposit); return; }
                if (memLocked) { Toast(MsgMemGate); return; }
                if (!memUnlocked) { Toast(MsgMemLocked); return; }
                // Placement is handed to the controller. This panel repaints later through the
                // PickupChanged signal or a store update.
                tracker.OnTargetVaultSlot(wZone, idx, false);
                return;
            }
            else
            {
                if (hasRelic) { Toast(MsgRelic); return; }       // 信物视图只读
                // The gate messages appear only for occupied cells. Clicking an empty gated cell
                // does nothing.
                if (memLocked && hasMem != null) { Toast(MsgMemGate); return; }
                if (hunLocked && hasHun != null && !hasHun.Withdrawn) { Toast(MsgHunGate); return; }
                // A memory pickup passes the entry id, item id and count so the controller can
                // identify the exact stack. A soul-jade pickup passes only the index and name.
                if (region == Region.Memory && hasMem != null)
                    tracker?.PickVault(1, idx, NameById(hasMem.ItemId), hasMem.EntryId, hasMem.ItemId, hasMem.ItemCount);
                else if (region == Region.HunYu && hasHun != null && !hasHun.Withdrawn)
                    tracker?.PickVault(2, idx, NameById(hasHun.ItemId));
            }
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            // Right-click first returns a held item to where it came from before any withdraw is
            // considered.
            if (tracker is { Active: true }) { tracker.Cancel(); return; } // 还原拿起
            if (hasRelic) { Toast(MsgRelic); return; }
            if (memLocked && hasMem != null) { Toast(MsgMemGate); return; }
            if (hunLocked && hasHun != null && !hasHun.Withdrawn) { Toast(MsgHunGate); return; }
            if (region == Region.Memory && hasMem != null)
            {
                int wIdx = idx;
                // Ctrl+right-click withdraws the whole stack; a plain right-click withdraws one.
                int wCnt = mb.CtrlPressed ? hasMem.ItemCount : 1;
                // Values are copied into locals so the request sends what the cell held at click
                // time, even if the state changes before it runs.
                long wEntryId = hasMem.EntryId; int wItemId = hasMem.ItemId, wSourceCount = hasMem.ItemCount;
                _ = Op(() => ReincarnationNet.WithdrawMemoryAsync(wIdx, wCnt, wEntryId, wItemId, null, wSourceCount)); // 记忆取回:带格位+物品指纹
            }
            else if (region == Region.HunYu && hasHun != null && !hasHun.Withdrawn)
            {
                // Soul-jade withdraws need only the index, and cells already withdrawn this life
                // are filtered out above.
                int hIdx = idx; _ = Op(() => ReincarnationNet.WithdrawHunYuAsync(hIdx));
            }
        }
    }

    private void OnBagSlotInput(InputEvent ev, int slot)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        _bagPanels[slot].AcceptEvent();
        var s = ClientStore.Instance?.Inventory?.FirstOrDefault(x => x.PageIndex == _bagIdx && x.SlotIndex == slot);
        // A zero-count entry is treated as empty, as is a missing entry or a non-positive id.
        bool filled = s != null && s.ItemId > 0 && s.ItemCount > 0;
        bool inputLocked = filled && s.Locked;
        var tracker = EquipPickupController.Instance;
        if (mb.ButtonIndex == MouseButton.Left)
        {
            // 已拿起物品再点背包：左键放下
            if (tracker is { Active: true })
            {
                // The filled flag tells the controller whether the target slot is occupied.
                tracker.OnTargetBagSlot(_bagIdx, slot, filled);
                return;
            }
            else if (filled && !inputLocked)
            {
                // Locked bag items cannot be picked up.
                tracker?.PickBag(_bagIdx, slot, ItemInstanceTooltip.NameOf(s), 0);
            }
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            if (tracker is { Active: true }) { tracker.Cancel(); return; } // 已拿起再右键=还原
            if (!filled || inputLocked) return;
            // Quest items are refused before the level gate is checked, so they get their own
            // message at any level.
            if (GameData.Instance != null && GameData.Instance.TryGetItemById(s.ItemId, out var def) && def.IsQuestItem)
            { Toast("当世任务信物不可存入轮回仓库带往来世"); return; }
            if (State != null && State.TeamMaxLevel < State.GateMemory)
            { Toast(MsgMemGate); return; }
            // As with withdraws, Ctrl sends the whole stack. Bag index, slot, uid, item id and
            // count are copied so the request describes the exact item clicked.
            int dBag = _bagIdx, dSlot = slot, dCnt = mb.CtrlPressed ? s.ItemCount : 1;
            var dUid = s.Uid; var dItemId = s.ItemId; var dSourceCount = s.ItemCount;
            _ = Op(() => ReincarnationNet.DepositMemoryAsync(dBag, dSlot, dCnt, dUid, dItemId, null, dSourceCount)); // 存仓:带 Uid/itemId+count 指纹
        }
    }

    // 按 id 查物品名,找不到返回空。
    private static string NameById(int itemId)
        => GameData.Instance?.ItemsById != null && GameData.Instance.ItemsById.TryGetValue(itemId, out var d) ? (d.Name ?? "") : "";

    /// 操作成功 -> 用 StateApplier 应用权威返回（State 快照+权威背包），再统一 Refresh
    private async Task Op(Func<Task<ReincarnationVaultResponseDto>> startRequest)
    {
        Task<ReincarnationVaultResponseDto> task;
        // The session is captured before the request starts, so the check after the await compares
        // against the session that sent it.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        task = startRequest();
        var res = await task;
        // A null reply or a changed session is dropped silently: no message and no repaint.
        if (res == null || !StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        // On failure nothing is applied, and the server's reason is shown if it is not empty.
        if (!res.Success) { ShowMsg(res.Reason); return; }
        // The vault state and the bag are applied separately, and each only if the reply includes
        // it.
        if (res.State != null) StateApplier.ApplyReincarnationVault(res.State, reqAcc, reqTok);
        if (res.Bag != null) StateApplier.ApplyItemStorage(res.Bag, reqAcc, reqTok);
        RefreshAll();
    }

    private void OnStartReincarnation()
    {
        // The session is captured when the button is pressed and passed through the confirm
        // dialog, so confirming after a relogin does nothing.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var st = State;
        // Without loaded state the cost line is left out of the confirmation text.
        string costLine = st != null
            ? $"本次轮回消耗:无常勾魂索×1、银两 {ClassicColorRules.MoneyText(st.ReincCostSilver)}、仙玉 {ClassicColorRules.MoneyText(st.ReincCostXianyu)}(随今生一并湮灭)。\n"
            : "";
        OfficialModalHelper.ShowConfirm("开 始 轮 回",
            $"轮回转世后,本世角色、召唤兽、背包、装备、银两全部清空,不可恢复!\n{costLine}保留:魂玉余额 + 轮回仓库(信物/记忆/魂玉)。\n确定要轮回吗?",
            () => DoReincarnate(reqAcc, reqTok), null, "确认轮回", "再想想", 5);
    }

    private async Task DoReincarnate(long? reqAcc, string reqTok)
    {
        // Checked again before the request, since the dialog may stay open across a session
        // change.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        Task<ReincarnationExecuteResponseDto> task;
        task = ReincarnationNet.ExecuteAsync();
        var res = await task;
        // A reply for a session that ended meanwhile is ignored, so it cannot tear down a newer
        // session's UI.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok)) return;
        if (res == null || !res.Success)
        {
            ShowMsg(res?.Reason ?? "轮回失败,请稍后再试");
            return;
        }
        GameLog.I($"[ReincVault] 轮回完成 · 第 {res.NewCount} 世 · 踢回登录");
        // 拆 HUD、清本地数据，回登录界面
        UIManager.Instance?.TeardownHUD();
        ClientStore.Instance?.Clear();
        GetTree().ChangeSceneToFile(LoginScenePath);
    }

    private void ShowMsg(string msg)
    {
        // Null or empty messages show no alert.
        if (string.IsNullOrEmpty(msg)) return;
        OfficialModalHelper.ShowAlert("提 示", msg, null, "知道了");
    }

    /// <summary>
    /// The numeric values are the zone codes sent to EquipPickupController for vault cells.
    /// </summary>
    private enum Region
    {
        Relic = 0,
        Memory = 1,
        HunYu = 2,
    }
}
