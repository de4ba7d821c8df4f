/*
 * Runs the in-battle item panel: a 5×4 grid of cells mounted into a prebuilt scene and filled from
 * server bag data or, before any data is injected, from a built-in list. Open toggles the panel:
 * it awaits a "battle_items_request" reply, passes it through SetBattleBagItems into _bagSlots,
 * repaints with RenderCells, and then shows the panel unless it was closed in the meantime.
 * Clicking a usable filled cell hides the panel and hands the item to BattleCommandPanel to wait
 * for a target. Escape, right-click and the close button all go through CloseAndReturn, which
 * sends the command panel back to waiting for a command.
 */
using Godot;
using DORSAREN.UI.OfficialKit;

// 战斗道具界面 ItemBar — 战略v4 模块M7/B8
// 唯一态 # StandardPanel · T2_Functional
// 道具名称 + 数量标签，点选后关闭并返回命令面板等待目标选择
public partial class BattleItemBar : BasePanel
{
    /// <summary>战斗道具界面 · 官服原版镜像（whole-ui-f1177a64b7da85dde48af4e68b9a8b59.tscn）</summary>
    private const string DAOJU_SCENE_PATH = "res://client/scenes/ui/official_compiled/whole-ui-f1177a64b7da85dde48af4e68b9a8b59.tscn";
    /// <summary>官方道具网格：5 列 × 4 行 = 20 格</summary>
    private const int GRID_COLS = 5;
    private const int GRID_ROWS = 4;
    // grid bounds 从镜像读取；以下为 fallback
    private const float GRID_X = 20f;
    private const float GRID_Y = 32f;
    private const int GRID_GAP = 1;
    private const float GRID_W = 254f;
    private const float GRID_H = 203f;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this panel.
    /// </summary>
    public static BattleItemBar Instance { get; internal set; }

    protected override bool ShowTierBackground => false;
    protected override bool ShowTierBorder => false;

    /// <summary>
    /// Used only while _bagSlots is null. It is indexed by cell, so it must hold exactly 20
    /// entries, and a null entry is an empty cell.
    /// </summary>
    private static readonly (string name, int count)?[] TEST_ITEMS = {
        ("金创药", 12), ("小还丹", 5), ("千年保心丹", 3), ("定神香", 8),
        ("金香玉", 2), ("五龙丹", 1), ("翡翠豆腐", 4), ("佛跳墙", 1),
        null, null,
        ("清心咒", 3), ("乾坤袋", 1), null, null, null,
        null, null, null, null, null,
    };

    private OfficialWholeUiHost _host;
    private OfficialItemGrid _grid;
    /// <summary>
    /// Tracks the intent to be open apart from Visible. While Open awaits the server it is true but
    /// the panel is still hidden, so a close during the wait can cancel the pending show.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Becomes true after the first drag; Relayout then keeps the dragged spot instead of
    /// re-centring.
    /// </summary>
    private bool _hasCustomPos;
    private Vector2 _customPos;

    /// <summary>Runtime bag data from server. Null = use mock TEST_ITEMS. Empty = explicit empty bag.</summary>
    private (string id, string name, int count, int page, int slot, bool battleUsable)?[] _bagSlots;

    /// <summary>
    /// The panel starts hidden with all 20 cells prepared and painted. The tier and drag flags are
    /// set before base._Ready() runs.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        GetNodeOrNull<Control>("TierBackground")?.Hide();
        SetProcessInput(true);
        _host = OfficialWholeUiHost.Mount(this, DAOJU_SCENE_PATH);
        _host.BindButton("OfficialCloseButton", CloseAndReturn);
        // The grid origin is the ImageBg position plus the nine-slice source offset when ImageBg
        // is that type. Without ImageBg it falls back to (GRID_X, GRID_Y). Width and height always
        // come from the constants.
        var bounds = _host.Field<Control>("ImageBg");
        var gf = bounds is OfficialNineSlice fn ? fn.SourceOffset : Vector2.Zero;
        var gridX = bounds != null ? bounds.Position.X + gf.X : GRID_X;
        var gridY = bounds != null ? bounds.Position.Y + gf.Y : GRID_Y;
        _grid = OfficialSkinPresets.EnsureKitChild<OfficialItemGrid>(_host.Dialog, "ItemGrid", OfficialSkinPresets.ItemGridScenePath);
        OfficialSkinPresets.ApplyBox(_grid, gridX, gridY, GRID_W, GRID_H);
        _grid.UseSkillSlotSkin = false; // 道具格用官方 item_bg 纹理（非技能界斜角）
        _grid.ShowEmptySlots = true;
        _grid.AllowSelection = false;
        _grid.SetGridShape(GRID_COLS, GRID_ROWS, 50, GRID_GAP);
        _grid.SlotSelected += OnItemClicked;
        _grid.SlotRightClicked += _ => CloseAndReturn();
        // 20 equals GRID_COLS × GRID_ROWS. Each cell is prepared so that right-clicking it closes
        // the panel.
        for (var i = 0; i < 20; i++)
        {
            var slot = _grid.GetSlot(i);
            if (slot != null)
            {
                ItemCellRenderer.CreateItemSlot(null, null,
                    new ItemSlotConfig(Size: 50, OnRightClick: CloseAndReturn),
                    slot);
            }
        }
        RenderCells();
        Relayout();
        _isOpen = false;
        Visible = false;
        GameLog.D("[BattleItemBar] 官服战斗道具界面重建 · whole-ui-f1177a64b7da85dde48af4e68b9a8b59 · 5x4");
    }

    public override void Relayout()
    {
        // A saved position is clamped again because the panel size may have changed. The clamped
        // value is stored back so later relayouts start from it.
        Position = _hasCustomPos ? ClampToGameArea(_customPos) : CalcDefaultDockPos();
        if (_hasCustomPos)
            _customPos = Position;
    }

    /// <summary>
    /// Once dragged, the panel stays put; the default centring no longer applies.
    /// </summary>
    protected override void OnDragMove(Vector2 delta)
    {
        Position = ClampToGameArea(Position + delta);
        _hasCustomPos = true;
        _customPos = Position;
    }

    private Vector2 ClampToGameArea(Vector2 pos)
    {
        const float margin = 8f;
        // Before layout gives a real size, 295×261 stands in for the panel size.
        var panelW = Size.X > 1f ? Size.X : 295f;
        var panelH = Size.Y > 1f ? Size.Y : 261f;
        // Mathf.Max keeps maxX at least 8, so Clamp still has min ≤ max when the panel is wider
        // than the game area. The panel is then pinned at the 8 px margin; for example, x = −20
        // becomes 8.
        var maxX = Mathf.Max(margin, UIManager.GAME_W - panelW - margin);
        var maxY = Mathf.Max(margin, UIManager.GAME_H - panelH - margin);
        return OfficialSkinPresets.Vec(
            Mathf.Clamp(pos.X, margin, maxX),
            Mathf.Clamp(pos.Y, margin, maxY));
    }

    /// <summary>
    /// The size used is Size if laid out, else the host's Bounds, else 295×261. The result is the
    /// centre of the game area, passed through the same clamp as a dragged position.
    /// </summary>
    private Vector2 CalcDefaultDockPos()
    {
        // 默认居中显示
        var panelW = Size.X > 1f ? Size.X : (_host?.Bounds.X is var hostW && hostW > 1f ? _host.Bounds.X : 295f);
        var panelH = Size.Y > 1f ? Size.Y : (_host?.Bounds.Y is var hostH && hostH > 1f ? _host.Bounds.Y : 261f);
        return ClampToGameArea(OfficialSkinPresets.Vec(
            (UIManager.GAME_W - panelW) * 0.5f,
            (UIManager.GAME_H - panelH) * 0.5f));
    }

    protected void OnCloseRequested()
    {
        CloseAndReturn();
    }

    public override void _ExitTree()
    {
        TooltipManager.Instance?.HideTooltip();
        _host?.Dispose();
        // Only this panel's own reference is cleared, so a newer instance that replaced it stays
        // registered.
        if (Instance == this)
            Instance = null;
        base._ExitTree();
    }

    // ==================== 道具槽位背包数据 ====================

    /// <summary>用道具背包渲染内容格（图标 + 数量）；无服务器数据时用预置测试清单。</summary>
    private void RenderCells()
    {
        if (_grid == null) return;
        var total = 20;
        for (var i = 0; i < total; i++)
        {
            var slot = _grid.GetSlot(i);
            if (slot == null) continue;

            string itemId = null;
            int count = 0, page = 0, slotIndex = i; // fallback slotIndex = 本地 i（无服务器 data 时 bagSlot 等同）
            string itemDbId = null;
            bool battleUsable = true, hasData = false;
            // A non-null _bagSlots fully replaces TEST_ITEMS. A null entry inside it stays empty
            // rather than falling back to the built-in list.
            if (_bagSlots != null)
            {
                // 运行时真实背包数据（server 注入）
                var data = i < _bagSlots.Length ? _bagSlots[i] : null;
                if (data != null)
                {
                    itemDbId = data.Value.id;
                    itemId = data.Value.name;
                    count = data.Value.count;
                    page = data.Value.page;
                    slotIndex = data.Value.slot;
                    battleUsable = data.Value.battleUsable;
                    hasData = true;
                }
            }
            else if (TEST_ITEMS[i] is { } mock)
            {
                // 测试/降级数据
                itemId = mock.name;
                count = mock.count;
            }
            var has = !string.IsNullOrEmpty(itemId);
            // A named item with count 0 or less stays shown but is marked exhausted and dimmed
            // below.
            var missing = has && count <= 0;
            // A non-numeric or null id gives template id 0; for example, "1001" gives 1001 and
            // "abc" gives 0.
            var itemTemplateId = int.TryParse(itemDbId, out var parsedId) ? parsedId : 0;
            var isQuest = has &&
                          ItemBadgeKit.TryResolveTemplate(itemId, itemTemplateId, out var questItem) && questItem.IsQuestItem;

            // A count of 1 shows no number; only counts of 2 or more get stack text. Items marked
            // not battle-usable are painted disabled.
            ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                Filled: has,
                Name: itemId ?? "",
                FallbackDesc: missing ? "数量已耗尽" : "",
                StackText: (has && count > 1) ? count.ToString() : null,
                Page: page,
                Slot: slotIndex,
                Disabled: has && !battleUsable,
                TooltipSource: hasData ? ItemInstanceTooltip.Source.Bag : ItemInstanceTooltip.Source.Template,
                ItemId: itemTemplateId,
                IsQuestItem: isQuest));
            // 数量耗尽的格子 dim
            slot.Modulate = missing ? OfficialKitAssets.Rgb(0x8a847c, 220) : OfficialKitAssets.Rgb(0xffffff);
        }
    }

    /// <summary>Esc 或右键关闭道具界面并返回命令面板。</summary>
    public override void _Input(InputEvent ev)
    {
        base._Input(ev);
        // While hidden, neither Escape nor right-click does anything here.
        if (!IsVisibleInTree()) return;
        // Echo is excluded so that a held Escape closes only once. Marking the input as handled
        // stops other nodes from also reacting to it.
        if (ev is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            CloseAndReturn(); GetViewport().SetInputAsHandled(); return;
        }
        if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
        {
            CloseAndReturn(); GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>ItemBar 内右键始终触发关闭。</summary>
    public override void _GuiInput(InputEvent ev)
    {
        // A right press anywhere on the panel closes it, including over the grid.
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            CloseAndReturn();
            AcceptEvent();
            return;
        }
        base._GuiInput(ev);
    }

    /// <summary>打开/关闭道具界面；打开时实时向服务器查询背包。</summary>
    public async void Open()
    {
        // A second Open while the panel is visible acts as a toggle and closes it.
        if (Visible)
        {
            CloseAndReturn();
            GameLog.D("[BattleItemBar] toggle 关");
            return;
        }

        // Set before the await so that a CloseAndReturn during the request clears it and cancels
        // the show.
        _isOpen = true;
        // 实时向服务器查询当前背包（玩家道具消耗/补充不依赖缓存）
        try
        {
            var network = DORSAREN.Autoload.NetworkAutoload.Instance;
            if (network != null)
            {
                var snapshot = await network.SendRequestAsync<object, System.Collections.Generic.List<Lordemex.SharedLogic.Network.Dto.Game.BattleBagItemDto>>(
                    "battle_items_request", new { });
                // A null reply or a thrown error keeps whatever _bagSlots already held, possibly
                // the built-in list.
                if (snapshot != null)
                    SetBattleBagItems(snapshot);
            }
        }
        catch (System.Exception ex)
        {
            GameLog.E($"[BattleItemBar] 实时查询失败: {ex.Message}");
        }

        // Skips showing if the panel was closed or removed from the tree while the request was in
        // flight.
        if (!_isOpen || !IsInsideTree())
            return;

        Relayout();
        Visible = true;
    }

    public void CloseAndReturn()
    {
        // Returns early only when the panel is neither shown nor pending. A pending Open is still
        // cancelled, and the command panel is told to return.
        if (!Visible && !_isOpen)
            return;
        _isOpen = false;
        TooltipManager.Instance?.HideTooltip();
        Visible = false;
        BattleCommandPanel.Instance?.ReturnToWaitingCmd();
    }

    private void OnItemClicked(int idx)
    {
        // With bag data the item's id is passed on; with the built-in list its name is passed
        // instead.
        if (_bagSlots != null)
        {
            // 运行时背包数据（服务器数据与 mock 注入均走同一数组）
            if (idx < 0 || idx >= _bagSlots.Length || _bagSlots[idx] == null) return;
            var slot = _bagSlots[idx].Value;
            var itemId = slot.id;
            // Exhausted and non-battle items are rejected here even though they are shown in the
            // grid.
            if (slot.count <= 0) return;
            if (!slot.battleUsable)
            {
                // 不可在战斗中使用的道具：前端拦截并提示
                ToastManager.Instance?.ShowToast("道具", "「" + slot.name + "」无法在战斗中使用", 2f, 0.4f, true);
                return;
            }
            GameLog.D($"[B8] 选择道具(MVP 数据驱动): {slot.name} · id={itemId} · 等待选择目标");
            _isOpen = false;
            TooltipManager.Instance?.HideTooltip();
            Visible = false;
            BattleCommandPanel.Instance?.EnterWaitTarget("item", itemId);
            return;
        }
        if (idx < 0 || idx >= TEST_ITEMS.Length) return;
        var item = TEST_ITEMS[idx];
        if (!item.HasValue || item.Value.count <= 0) return;

        GameLog.D("[B8] 选择道具: " + item.Value.name + ",等待选择目标");
        _isOpen = false;
        TooltipManager.Instance?.HideTooltip();
        Visible = false;
        BattleCommandPanel.Instance?.EnterWaitTarget("item", item.Value.name);
    }

    /// <summary>注入服务器返回的真实背包数据并刷新显示，覆盖 TEST_ITEMS mock 数据。</summary>
    public void SetBattleBagItems(System.Collections.Generic.IReadOnlyList<Lordemex.SharedLogic.Network.Dto.Game.BattleBagItemDto> items)
    {
        // Entries go into cells by their Slot value, not by list order. Slots outside 0–19 are
        // dropped, and for a repeated slot the last entry wins. A null list gives an all-empty
        // bag, not the built-in list.
        var arr = new (string id, string name, int count, int page, int slot, bool battleUsable)?[20];
        if (items != null)
            foreach (var entry in items)
                if (entry.Slot >= 0 && entry.Slot < arr.Length)
                    arr[entry.Slot] = (entry.Id, entry.Name, entry.Count, entry.Page, entry.Slot, entry.BattleUsable);
        _bagSlots = arr;
        RenderCells();
        GameLog.D($"[BattleItemBar] SetBattleBagItems · 注入 {items?.Count ?? 0} 道具(含不可战用红禁) · 原槽位映射");
    }

    /// <summary>兜底方法：直接注入 mock 道具数组（跳过网络），覆盖 TEST_ITEMS。</summary>
    /// <param name="items">(id, name, count, page, slot) 元组数组</param>
    public void SetMvpItems((string id, string name, int count, int page, int slot)[] items)
    {
        // A null array leaves the current contents untouched, unlike SetBattleBagItems.
        if (items == null) return;
        var arr = new (string id, string name, int count, int page, int slot, bool battleUsable)?[20];
        foreach (var (id, name, count, page, slot) in items)
        {
            if (slot >= 0 && slot < arr.Length)
                arr[slot] = (id, name, count, page, slot, true);
        }
        _bagSlots = arr;
        RenderCells();
        GameLog.D($"[BattleItemBar] SetMvpItems · 注入 {items.Length} 道具 · PaintOfficialSlot 渲染");
    }

}
