/*
 * Scroll container that lays out ItemsSource as fixed-size cells in a single column or a grid, and
 * keeps controls only for rows in and near the viewport. Cells sit under one content child whose
 * minimum size sets the scroll range. Cells that leave the window are unbound, hidden and pushed
 * onto a pool, and the pool is drawn from before new cells are made. Assigning ItemsSource
 * recycles every cell and recomputes the height. The visible range is then rebuilt in one _Process
 * pass, and again on each scroll or resize.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// 虚拟化列表/网格/树视图 (GodotDev 文档 §8.3)
/// 只实例化屏幕可见区域附近的 cell, 滚动复用, 避免 200+ 条目卡顿
/// 支持 Mode: List / Grid / Tree
/// 
/// 用法:
/// <code>
/// _vlist.MakeItem = () => new MyCell();
/// _vlist.BindItem = (cell, data, idx) => ((MyCell)cell).Bind(data);
/// _vlist.UnbindItem = (cell) => ((MyCell)cell).Unbind();
/// _vlist.ItemsSource = _dataArray;
/// </code>
/// </summary>
public partial class VirtualizedListView<TData, TCell> : ScrollContainer 
    where TData : class
    where TCell : Control, IListCell<TData>, new()
{
    [Export] public ListLayoutMode Mode { get; set; } = ListLayoutMode.List;
    /// <summary>
    /// Used as a divisor in height and index math in Grid mode, so it must be at least 1 there.
    /// </summary>
    [Export] public int Columns { get; set; } = 1;  // Grid 模式下的列数
    [Export] public Vector2 CellSize { get; set; } = new Vector2(100, 30);
    [Export] public Vector2 CellSpacing { get; set; } = Vector2.Zero;
    /// <summary>
    /// Extra rows realized above and below the viewport so short scrolls find cells already bound.
    /// </summary>
    [Export] public int BufferRows { get; set; } = 3;  // 可见区域外缓冲行数
    [Export] public ListSelectionMode SelectionMode { get; set; } = ListSelectionMode.None;

    public int SelectedIndex { get; private set; } = -1;

    // ===== 回调 =====
    public Func<TCell> MakeItem { get; set; }
    public Action<TCell, TData, int> BindItem { get; set; }
    public Action<TCell> UnbindItem { get; set; }

    // ===== 数据源 (setter 触发 RefreshAll) =====
    private IReadOnlyList<TData> _itemsSource;
    public IReadOnlyList<TData> ItemsSource
    {
        get => _itemsSource;
        // An assignment before _Ready only stores the list, because RefreshAll returns early;
        // _Ready then refreshes it.
        set { _itemsSource = value; RefreshAll(); }
    }

    // ===== 事件 =====
    public event Action<TData, int> OnItemSelected;
    public event Action<TData, int> OnItemRightClicked;
    public event Action<TData, int> OnItemDoubleClicked;

    // ===== 内部状态 =====
    private readonly Dictionary<int, TCell> _activeCells = new();
    private readonly Stack<TCell> _cellPool = new();
    private Control _content;
    /// <summary>
    /// Reset to -1 on refresh so the next update is never skipped as "same range".
    /// </summary>
    private int _lastFirstVisible = -1;
    private int _lastLastVisible = -1;

    public override void _Ready()
    {
        // Horizontal scrolling is off because cell positions assume a fixed width.
        MouseFilter = MouseFilterEnum.Stop;
        HorizontalScrollMode = ScrollMode.Disabled;
        VerticalScrollMode = ScrollMode.Auto;

        _content = new Control();
        _content.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_content);

        // Scrolling and resizing trigger the visibility update; the single _Process pass that
        // RefreshAll enables covers the first layout.
        GetVScrollBar().ValueChanged += _ => UpdateVisibleCells();
        Resized += UpdateVisibleCells;

        if (_itemsSource != null) RefreshAll();
    }

    public override void _Process(double delta)
    {
        // 响应尺寸变化: 当容器拿到有效尺寸时更新可见区
        if (Size.X > 0 && _content != null)
            UpdateVisibleCells();
        
        // Processing runs for one frame per refresh; if Size.X is still 0 in that frame, nothing
        // is laid out until the next scroll or resize.
        SetProcess(false);
    }

    /// <summary>全量刷新: 回收所有 cell, 重新计算 _content 高度</summary>
    public void RefreshAll()
    {
        // Before _Ready the content node does not exist yet, so nothing is recycled or sized.
        if (_content == null) return;

        // 回收到池
        foreach (var (idx, cell) in _activeCells)
        {
            UnbindItem?.Invoke(cell);
            cell.Visible = false;
            _cellPool.Push(cell);
        }
        _activeCells.Clear();
        _lastFirstVisible = -1;
        _lastLastVisible = -1;

        if (_itemsSource == null || _itemsSource.Count == 0)
        {
            _content.CustomMinimumSize = Vector2.Zero;
            return;
        }

        // 计算总内容高度
        float totalH = Mode == ListLayoutMode.Grid
            ? ((_itemsSource.Count + Columns - 1) / Columns) * (CellSize.Y + CellSpacing.Y) - CellSpacing.Y
            : _itemsSource.Count * (CellSize.Y + CellSpacing.Y) - CellSpacing.Y;
        // Width is taken from Size.X at refresh time.
        _content.CustomMinimumSize = new Vector2(Size.X, totalH);

        // Layout is deferred to the next frame's _Process, once the container has a size.
        SetProcess(true);
    }

    /// <summary>仅刷新某条数据 (数据变化, 不 recycle 位置)</summary>
    public void RefreshIndex(int index)
    {
        if (_itemsSource == null || index < 0 || index >= _itemsSource.Count) return;
        // Only a realized cell is rebound; an index outside the window gets bound when it scrolls
        // into view.
        if (_activeCells.TryGetValue(index, out var cell))
            BindItem?.Invoke(cell, _itemsSource[index], index);
    }

    /// <summary>滚动到指定 index 使其可见</summary>
    public void ScrollToIndex(int index)
    {
        if (_itemsSource == null || index < 0 || index >= _itemsSource.Count) return;
        int row = Mode == ListLayoutMode.Grid ? index / Columns : index;
        // Puts the row's top at the viewport top: with 3 columns and a row height of 35, index 7
        // is row 2, giving 70.
        ScrollVertical = (int)(row * (CellSize.Y + CellSpacing.Y));
    }

    /// <summary>选中指定项</summary>
    public void SetSelection(int index)
    {
        // SelectedIndex is stored even when out of range; the event fires only for a valid index.
        if (SelectionMode == ListSelectionMode.None) return;
        SelectedIndex = index;
        if (index >= 0 && index < (_itemsSource?.Count ?? 0))
            OnItemSelected?.Invoke(_itemsSource[index], index);
    }

    // ===== 可见区域管理 =====

    private void UpdateVisibleCells()
    {
        if (_itemsSource == null || _itemsSource.Count == 0) return;

        float scrollY = ScrollVertical;
        float viewportH = Size.Y;
        float rowH = CellSize.Y + CellSpacing.Y;
        int cols = Mode == ListLayoutMode.Grid ? Columns : 1;

        // Example: scrollY 100, rowH 35, viewport 140, buffer 3 gives firstRow max(0,2-3)=0 and
        // lastRow 240/35=6, plus 3, which is 9 (capped at the last row).
        int firstRow = Mathf.Max(0, (int)(scrollY / rowH) - BufferRows);
        int totalRows = (_itemsSource.Count + cols - 1) / cols;
        int lastRow = Mathf.Min(totalRows - 1, (int)((scrollY + viewportH) / rowH) + BufferRows);

        int firstVisible = firstRow * cols;
        int lastVisible = Mathf.Min(_itemsSource.Count - 1, (lastRow + 1) * cols - 1);

        // 判断是否需要重新布局
        if (firstVisible == _lastFirstVisible && lastVisible == _lastLastVisible)
            return;

        // 回收屏幕外的 cell
        var toRemove = new List<int>();
        // Indices are collected first because removing from the dictionary while enumerating it
        // would throw.
        foreach (var (idx, cell) in _activeCells)
        {
            if (idx < firstVisible || idx > lastVisible)
                toRemove.Add(idx);
        }
        foreach (int idx in toRemove)
        {
            var cell = _activeCells[idx];
            UnbindItem?.Invoke(cell);
            cell.Visible = false;
            _cellPool.Push(cell);
            _activeCells.Remove(idx);
        }

        // 为可见区域创建/复用 cell
        for (int i = firstVisible; i <= lastVisible; i++)
        {
            // Existing cells keep their binding; data changes at a visible index need
            // RefreshIndex.
            if (_activeCells.ContainsKey(i)) continue;

            // 从池取出或新建
            TCell cell = _cellPool.Count > 0 ? _cellPool.Pop() : CreateCell();
            cell.Visible = true;

            // 定位
            int row = i / cols;
            int col = i % cols;
            cell.Position = new Vector2(
                col * (CellSize.X + CellSpacing.X),
                row * (CellSize.Y + CellSpacing.Y)
            );
            // Position and size are reset on every reuse, since a pooled cell keeps its old
            // placement.
            cell.Size = CellSize;

            // 绑定数据
            BindItem?.Invoke(cell, _itemsSource[i], i);
            _activeCells[i] = cell;
        }

        // The stored range lets the next scroll event return early when no boundary row changed.
        _lastFirstVisible = firstVisible;
        _lastLastVisible = lastVisible;
    }

    private TCell CreateCell()
    {
        var cell = MakeItem != null ? MakeItem() : new TCell();
        // Cells are parented to the content node so they move with the scroll offset, and they
        // take mouse input themselves.
        cell.MouseFilter = MouseFilterEnum.Stop;
        _content.AddChild(cell);
        return cell;
    }
}
