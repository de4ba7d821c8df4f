/*
 * Shows up to CAP pet rows in a ClassicListView, and Init must run before SetRows because it
 * creates _list. Clicks arrive through OnRowClicked: normally they select the row and raise
 * RowSelected. After a long press picks a row up (_movingIdx ≥ 0), a click on another row goes to
 * PlaceBefore instead. PlaceBefore moves the row, pulls active rows to the front, rebuilds, and
 * raises Reordered with the full ID order. _selected, _movingIdx and _rowPanels all index into
 * _rows, so they must stay aligned with it across each Rebuild.
 */
using System.Collections.Generic;
using System.Linq;

using Godot;

/// <summary>
/// 出战宠/寄售宠共用的宠物列表。
/// 每行是一个 ClassicListView 行(富文本),选中/选目标走共用 API;可选长按拎起 + 点目标行插入其前的重排。
/// 最多显示 CAP 行,超出部分不显示。
/// </summary>
public partial class PetListWidget : Control
{
    /// <summary>列表最多显示的行数</summary>
    public const int CAP = 20;
    /// <summary>
    /// Serves both as the row height passed to Configure and as the unit for the control's minimum
    /// height.
    /// </summary>
    private const int ROW_H = 26;
    /// <summary>拎起行的透明度(长按提示,动作完成后行复位)</summary>
    private const float PICKUP_ALPHA = 0.45f;

    public sealed class Row
    {
        public long Id;
        public string Name = "";
        public bool Active;
        public bool CanSummon = true;
        /// <summary>置灰行(不可用宠)的原因列表 → 悬停提示</summary>
        public List<string>? DisabledReasons;
    }

    private ClassicListView _list = null!;
    private readonly List<Row> _rows = [];
    private int _selected = -1;
    /// <summary>
    /// -1 means nothing is picked up; otherwise it is the index in _rows of the row being moved.
    /// </summary>
    private int _movingIdx = -1;
    /// <summary>行 Panel 引用(只读):调色/复位;点击走 _list.RowSelected 信号(禁止手挂 Panel 的 InputEvent)</summary>
    private readonly List<ClassicSelectableRow> _rowPanels = [];
    private Label? _movePreview;
    /// <summary>
    /// 是否启用拎起重排(长按拎起 + Reordered),由 Init 的 draggable 参数设置。
    /// </summary>
    private bool _draggable = true;

    /// <summary>点击某行:消费者决定文案(出战/取回)+发请求</summary>
    public event System.Action<int>? RowSelected;
    /// <summary>拎起-插入动作完成后发一次,给出新的整体顺序 ID 列表</summary>
    public event System.Action<List<long>>? Reordered;

    /// <summary>
    /// 构建单列 ClassicListView:宽度与可见行数决定最小尺寸,draggable 决定是否允许长按拎起。
    /// </summary>
    public void Init(int width, int visibleRows = 8, bool draggable = true)
    {
        _draggable = draggable;
        // For example, 8 visible rows give 8 * 26 + 2 = 210 pixels of minimum height.
        CustomMinimumSize = new Vector2(width, visibleRows * ROW_H + 2);
        MouseFilter = MouseFilterEnum.Ignore; // 让位子节点(ClassicListView)

        _list = new ClassicListView { Name = "PetList" };
        _list.SetAnchorsPreset(LayoutPreset.FullRect);
        _list.Configure(
            [new() { Width = 0, Align = HorizontalAlignment.Left, Rich = true }], // 单列(富文本)
            false, ROW_H, visibleRows, true, false, true);
        _list.RowSelected += OnRowClicked;
        AddChild(_list);
        AutoHideScrollbar.Attach(_list.Scroll); // 滚动条滑动自显/停滑自隐
    }

    public void SetRows(IEnumerable<Row> rows, int selectedId = -1)
    {
        // Any pending pickup is dropped because its old index would point into the new list.
        _movingIdx = -1;
        _rows.Clear();
        // Rows past CAP are discarded, so a selectedId that belongs to one of them is not found
        // and the selection is left unchanged.
        foreach (var r in rows.Take(CAP)) _rows.Add(r); // 最多 CAP 行
        Rebuild();
        if (selectedId >= 0)
        {
            // Selection happens after Rebuild because SetSelected checks the index against the
            // freshly built _rowPanels.
            int idx = _rows.FindIndex(r => r.Id == selectedId);
            if (idx >= 0) SetSelected(idx);
        }
    }

    public int Count => _rows.Count;

    /// <summary>当前选中的宠物ID(-1=未选中)</summary>
    public long SelectedId => (_selected >= 0 && _selected < _rows.Count) ? _rows[_selected].Id : -1;

    /// <summary>重建全部行并恢复选中</summary>
    private void Rebuild()
    {
        _list.Clear();
        _rowPanels.Clear();
        for (int i = 0; i < _rows.Count; i++)
        {
            _rowPanels.Add(MakeRow(i));
        }
        // Reapplies _selected by index, so after SetRows the previous index carries over onto
        // whatever row now sits there.
        _list.SetSelected(_selected);
    }

    private ClassicSelectableRow MakeRow(int idx)
    {
        var data = _rows[idx];
        int captured = idx;
        // 出战宠名字前加「【战】」
        var row = _list.AddRow([data.Active ? $"【战】{data.Name}" : data.Name]);
        // The captured index is only valid until the next Rebuild, which replaces every row and
        // handler.
        if (_draggable) row.OnLongPress += () => OnRowLongPress(captured);
        // 拎起中半透明
        if (idx == _movingIdx) row.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, PICKUP_ALPHA);
        if (!data.CanSummon)
        {
            row.Disabled = true;
            row.SetDisabledReasons(data.DisabledReasons, $"无法召唤:{data.Name}");
        }
        return row;
    }

    private void OnRowClicked(int idx)
    {
        if (_movingIdx >= 0) // 拎起中:点自己=取消,点其他行=插入其前
        {
            // Returning early keeps a placement click from also raising RowSelected.
            if (idx == _movingIdx) CancelMove();
            else PlaceBefore(idx);
            return;
        }
        SetSelected(idx);
        RowSelected?.Invoke(idx);
    }

    /// <summary>
    /// 长按拎起某行:行变半透明,并显示跟随光标的预览;之后点目标行插入其前,点自己取消。
    /// 出战宠不能拎起。
    /// </summary>
    private void OnRowLongPress(int idx)
    {
        if (_movingIdx >= 0) return; // 已拎起时忽略长按
        if (idx < 0 || idx >= _rows.Count) return;
        // Active rows cannot be picked up, and PlaceBefore's sort keeps them first, so they never
        // leave the top.
        if (_rows[idx].Active) return; // 出战宠物不能拎走
        _movingIdx = idx;
        _selected = idx;
        // 拎起中的行表现:半透明(动作完成后复位)
        if (idx < _rowPanels.Count) _rowPanels[idx].Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, PICKUP_ALPHA);
        ShowMovePreview(_rows[idx].Active ? $"【战】{_rows[idx].Name}" : _rows[idx].Name);
        GameLog.D($"[PetListWidget] 长按拎起 idx={idx} · 点目标行插入其前(再点自己取消)");
    }

    /// <summary>取消拎起:行复位,隐藏预览</summary>
    private void CancelMove()
    {
        if (_movingIdx >= 0 && _movingIdx < _rowPanels.Count) _rowPanels[_movingIdx].Modulate = ClassicColorRules.WHITE;
        _movingIdx = -1;
        HideMovePreview();
    }

    private void ShowMovePreview(string text)
    {
        if (_movePreview is null)
        {
            _movePreview = ClassicText.Body(text);
            _movePreview.TopLevel = true;
            _movePreview.MouseFilter = MouseFilterEnum.Ignore;
            _movePreview.ZIndex = 4096;
            AddChild(_movePreview);
        }
        _movePreview.Text = text;
        _movePreview.Visible = true;
    }

    private void HideMovePreview()
    {
        if (_movePreview is not null) _movePreview.Visible = false;
    }

    public override void _Process(double delta)
    {
        if (_movingIdx >= 0 && _movePreview is not null && _movePreview.Visible)
            _movePreview.GlobalPosition = GetGlobalMousePosition() + new Vector2(12, 8); // 预览跟随光标
    }

    /// <summary>
    /// 结束拎起 + 插入到指定行「其前」:
    /// 移除出发位 → 插入目标位 → 「出战宠永远在列表最前」校正 → 重建 → Reordered(List&lt;long&gt;) 通知消费者。
    /// </summary>
    private void PlaceBefore(int targetIdx)
    {
        int srcIdx = _movingIdx;
        _movingIdx = -1;
        HideMovePreview();
        // A stale source index just rebuilds the list, with no reorder and no event.
        if (srcIdx < 0 || srcIdx >= _rows.Count) { Rebuild(); return; }
        var saved = _rows[srcIdx];
        _rows.RemoveAt(srcIdx);
        // Removing the source shifts later indexes down by one. For example, with A,B,C,D, picking
        // A(0) and clicking D(3): after removal B,C,D, at = 2, giving B,C,A,D. Picking D(3) and
        // clicking B(1): at = 1, giving A,D,B,C.
        int at = srcIdx < targetIdx ? targetIdx - 1 : targetIdx;
        at = Mathf.Clamp(at, 0, _rows.Count);
        _rows.Insert(at, saved);
        // 出战宠永久最前校正(稳定排序,保持其余行的相对顺序)
        var ordered = _rows.OrderBy(r => r.Active ? 0 : 1).ToList();
        _rows.Clear();
        _rows.AddRange(ordered);
        // The selection follows the moved row to its final position after sorting.
        _selected = _rows.IndexOf(saved);
        Rebuild();
        Reordered?.Invoke(_rows.ConvertAll(r => r.Id));
        GameLog.D($"[PetListWidget] 重排:{saved.Name} 插到第 {at} 位");
    }

    public void SetSelected(int idx)
    {
        // Ignores out-of-range indexes, including any call made before rows exist.
        if (idx < 0 || idx >= _rowPanels.Count) return;
        _selected = idx;
        _list.SetSelected(idx);
    }
}
