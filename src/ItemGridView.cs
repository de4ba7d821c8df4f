/*
 * Builds a 5×4 item grid for one of ten bags, optionally with a bag tab bar, and repaints every
 * cell from client inventory data. Init must run first: it creates the cells from either the 5×4
 * template or a hand-built GridContainer, wires each cell's input to OnCellInput with its slot
 * index, builds the tab bar, paints once and subscribes Refresh to the store's InventoryChanged
 * signal. SwitchBag changes the bag, syncs the tab bar and repaints. Refresh lays the caller's
 * disabled, selection and hidden callbacks over the base cell info, and clicks go out through
 * OnLeft or OnRight along with whether the slot holds an item.
 */
using System;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 通用"物品格 + 多背包 tab"显示组件 —— 5 列 × 4 行 = 20 格/页 × 10 背包。
/// 格子外观下沉到 <see cref="ItemCellRenderer"/> 单一实现，数据从 <see cref="ClientStore.Inventory"/> 读。
/// 非静态类，每个使用方实例化一份（各持各自的页码）。
///
/// <para>构造：<see cref="Init"/>；页/背包切换走 <see cref="SwitchBag"/> → <c>_bag</c>。</para>
/// </summary>
public partial class ItemGridView : VBoxContainer
{
    public const int COLS = 5;
    public const int ROWS = 4;
    public const int PER_PAGE = COLS * ROWS;          // 20
    public const int BAGS = 10;
    public const int GAP = 4;
    public int CurrentBag => _bag;
    /// <summary>
    /// Bag 1 reads page index 0, and bag 10 reads page index 9.
    /// </summary>
    public int Page => _bag - 1;                       // ClientStore.Inventory 的 PageIndex 0..9 对应 1..10 包
    bool _patterned;                                    // true=CreateGrid5x4 模板；false=手建 GridContainer + CreateItemSlot

    // 外部覆盖：禁用 / 选中 / 隐藏判定与左右键回调。
    public Func<int, int, bool> IsDisabled;
    /// <summary>
    /// Consulted only for filled cells; an empty cell always gets selection 0.
    /// </summary>
    public Func<int, int, int> SelectionOf;
    public Func<int, int, bool> IsHidden;
    public Action<int, int, bool> OnLeft;
    public Action<int, int, bool> OnRight;
    // 无 live 数据时的备用格。null = 退回空格
    public Func<int, int, ItemCellInfo> MockFallback;

    GridContainer _grid;
    OfficialItemSlot[] _cells;
    Action<int> _setBagBar;
    int _bag = 1;
    bool _showBagBar = true;

    public void Init(bool showBagBar = true, bool patterned = false)   // 初始化：showBagBar=附带背包 tab 条，patterned=用 5×4 模板
    {
        _showBagBar = showBagBar;
        _patterned = patterned;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = 0;
        SizeFlagsVertical = 0;
        ClassicPanelTemplate.ApplyConstant(this, "separation", GAP);
        if (_patterned)
        {
            var (_, slots) = ItemCellRenderer.CreateGrid5x4(this);
            _cells = slots;
            for (int i = 0; i < _cells.Length; i++)
            {
                // Each lambda captures its own copy of the slot index rather than the loop
                // variable.
                int slotIdx = i;
                _cells[i].GuiInput += e => OnCellInput(e, slotIdx);
            }
        }
        else
        {
            _grid = ClassicPanelTemplate.Grid(COLS);
            _grid.Name = "ItemGrid";
            _grid.MouseFilter = MouseFilterEnum.Ignore;
            _grid.SizeFlagsHorizontal = 0;
            ClassicPanelTemplate.ApplyConstant(_grid, "h_separation", GAP);
            ClassicPanelTemplate.ApplyConstant(_grid, "v_separation", GAP);
            AddChild(_grid);
            // The hand-built path always makes exactly PER_PAGE cells, matching the count that
            // Refresh loops over.
            _cells = new OfficialItemSlot[PER_PAGE];
            for (int i = 0; i < PER_PAGE; i++)
            {
                int slotIdx = i;
                _cells[i] = ItemCellRenderer.CreateItemSlot(_grid, $"Cell{i}", new ItemSlotConfig(
                    Size: 50,
                    TransparentBackdrop: false,
                    AllowSelect: false,
                    SlotGroup: "",
                    MouseFilter: MouseFilterEnum.Stop,
                    Position: null,
                    HideSelectedFrame: false,
                    OnGuiInput: e => OnCellInput(e, slotIdx)));
            }
        }
        if (_showBagBar) BuildBagBar();
        Refresh();
        // If no store instance exists yet, nothing is subscribed, and the grid updates only on an
        // explicit Refresh or SwitchBag.
        ClientStore.Instance?.Connect(ClientStore.SignalName.InventoryChanged, Callable.From(Refresh));
    }

    public override void _ExitTree()
    {
        var cb = Callable.From(Refresh);
        // Disconnects only when the subscription is found, so a grid that never connected leaves
        // the tree without error.
        if (ClientStore.Instance != null && ClientStore.Instance.IsConnected(ClientStore.SignalName.InventoryChanged, cb)) ClientStore.Instance.Disconnect(ClientStore.SignalName.InventoryChanged, cb);
    }

    public void SwitchBag(int n)                              // 背包 tab 统一走这里
    {
        // An out-of-range bag number is ignored silently, so the current bag and its display stay
        // as they were.
        if (n < 1 || n > BAGS) return;
        _bag = n;
        // Null when Init ran with showBagBar false, so no tab bar is synced.
        _setBagBar?.Invoke(n);
        Refresh();
        GameLog.D($"[ItemGridView] 切背包 {n}");
    }

    /// <summary>从 ClientStore.Inventory 读当前背包的格子数据 → 渲染。
    /// 未登录时用 <see cref="MockFallback"/>，再退回空格。</summary>
    public void Refresh()
    {
        // Before Init there are no cells, so any early refresh does nothing.
        if (_cells == null) return;
        var store = ClientStore.Instance;
        // Live data is used only when logged in; otherwise each cell tries MockFallback first,
        // then falls back to an empty cell.
        bool live = store != null && store.IsLoggedIn;
        for (int s = 0; s < PER_PAGE; s++)
        {
            ItemCellInfo info = live ? BaseInfo(Page, s) : (MockFallback?.Invoke(Page, s) ?? Empty(Page, s));
            // Disabled applies only to filled cells, while hidden is asked for every cell,
            // including empty ones.
            bool dis = info.Filled && (IsDisabled?.Invoke(Page, s) ?? false);
            int sel = info.Filled ? (SelectionOf?.Invoke(Page, s) ?? 0) : 0;
            bool hid = IsHidden?.Invoke(Page, s) ?? false;
            // The with expression overrides all three display flags, so any values the base info
            // carried for them are discarded.
            info = info with { Disabled = dis, Selection = sel, Hidden = hid };
            ItemCellRenderer.PaintOfficialSlot(_cells[s], info, attachTooltip: true);
        }
    }

    /// <summary>
    /// The shared builder takes a 1-based bag number, hence page + 1 (page 0 → bag 1).
    /// </summary>
    static ItemCellInfo BaseInfo(int page, int slot) => InventoryPanel.BuildSharedBagCellInfo(page + 1, slot);

    static ItemCellInfo Empty(int page, int slot) => new ItemCellInfo(false, "", "", null, null, null, null, page, slot);

    void OnCellInput(InputEvent e, int slotIdx)
    {
        // Only mouse-button presses go further; releases, motion and other events are neither
        // accepted nor forwarded.
        if (!(e is InputEventMouseButton mb) || !mb.Pressed) return;
        _cells?[slotIdx]?.AcceptEvent();
        // Item presence comes from the store's inventory list, not the painted cell, so in mock
        // mode hasItem is false unless the store holds a matching entry.
        var slotDto = ClientStore.Instance?.Inventory?.FirstOrDefault(x => x.PageIndex == Page && x.SlotIndex == slotIdx);
        bool hasItem = slotDto != null && slotDto.ItemId > 0;
        if (mb.ButtonIndex == MouseButton.Left) OnLeft?.Invoke(Page, slotIdx, hasItem);
        else if (mb.ButtonIndex == MouseButton.Right) OnRight?.Invoke(Page, slotIdx, hasItem);
    }

    // ---------- 背包页签条 ----------
    void BuildBagBar()
    {
        var row = ClassicPanelTemplate.HBox();
        row.Name = "BagBar";
        row.MouseFilter = MouseFilterEnum.Ignore;
        row.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;  // 页签条在本容器内水平居中
        AddChild(row);

        // SwitchBag is passed as the tab callback, and the returned setter lets SwitchBag keep the
        // highlighted tab in step.
        var (bar, sb) = InventoryPanel.CreateSharedBagPageTabBar(_bag, SwitchBag, 254f);
        _setBagBar = sb;
        row.AddChild(bar);
    }
}
