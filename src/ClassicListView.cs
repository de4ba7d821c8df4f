// ListView：玩家/背包/坦克/邮件等列表共用。
//
// 一行 = 横向若干 Column 单元格（Label 或富文本）。拼装：表头条（ClassicPanelTemplate.MakeHeaderBar）
// + ClassicScrollList 承载（或由调用方自管滚动时挂到内部 VBox）+ ClassicSelectableRow（行选中）。
// 自管 ScrollList 时背景壳走 ClassicPanelTemplate 的 dropdown_panel 样式。
using System.Collections.Generic;
using Godot;

public partial class ClassicListView : VBoxContainer
{
    Column[] _columns = System.Array.Empty<Column>();
    bool _showHeader = true;
    /// <summary>
    /// Height in pixels given to each selectable row and to the empty-hint placeholder. It stays 26
    /// unless Configure receives a positive rowHeight.
    /// </summary>
    int _rowHeight = 26;
    bool _ownScroll = true;
    bool _fillHeight;          // 填满 ScrollList 高度（RowHeight=0，不定死行高）
    readonly List<ClassicSelectableRow> _rows = new List<ClassicSelectableRow>();
    /// <summary>
    /// Index into _rows of the current selection, with -1 meaning none. A right-click also moves it
    /// without changing any highlight, so it can point at a row that is not drawn as selected.
    /// </summary>
    int _selectedIdx = -1;
    /// <summary>
    /// Row container used only when ownScroll is false; in that mode _scroll stays null and every
    /// add method goes here instead.
    /// </summary>
    VBoxContainer _plainBox;

    // 表头与行共用：字列间距 4px / 内容左右缘内缩 6px。
    const int CELL_SEP = 4;
    const int PAD_L = 6;

    ClassicScrollList _scroll;
    string _emptyHint;
    Control _emptyNode;       // 空态占位行（加入真实行时自动摘掉）
    bool _kbNav;              // ↑/↓/Home/End 键盘导航（EnableKeyboardNavigation 显式开启）

    /// <summary>行被选中触发（index 0-based）。</summary>
    public event System.Action<int> RowSelected;
    /// <summary>右键触发（index 0-based）。</summary>
    public event System.Action<int> RowRightClicked;

    public int SelectedIndex => _selectedIdx;
    /// <summary>内建 ScrollList（外部改 separation 等）。ownScroll=false 时为 null（外部自管滚动）。</summary>
    public ClassicScrollList Scroll => _scroll;

    /// <param name="ownScroll">true = 本类自建 ClassicScrollList 容纳行；
    /// false = 行直接挂到内部 VBox 下，由调用方自管外层滚动。
    /// bgFrame=false 时跳过内建 ScrollList 的 dropdown_panel 背景壳。</param>
    public void Configure(Column[] columns, bool showHeader = true, int rowHeight = 0,
                          int maxVisibleRows = 10, bool ownScroll = true,
                          bool fillHeight = false, bool bgFrame = true) // fillHeight：填满 ScrollList 高度，RowHeight=0 不定死行高
    {
        // A null column array becomes empty, so the header gets no cells and AddRow builds empty
        // content rows.
        _columns = columns ?? System.Array.Empty<Column>();
        _showHeader = showHeader;
        _ownScroll = ownScroll;
        _fillHeight = fillHeight;
        // A rowHeight of 0 (the default) keeps the current height. For example, rowHeight 0 with
        // maxVisibleRows 10 hands RowHeight 26 and MaxVisibleRows 10 to the scroll list.
        if (rowHeight > 0) _rowHeight = rowHeight;
        // The outer box ignores the mouse so clicks fall through to the rows themselves.
        MouseFilter = Control.MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Zero separation keeps the header bar flush against the row area below it.
        AddThemeConstantOverride("separation", 0);
        if (_showHeader) AddChild(BuildHeader());
        if (_ownScroll)
        {
            _scroll = new ClassicScrollList();
            _scroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // fillHeight：RowHeight=0 不定死行高，也不设 MaxVisibleRows
            if (_fillHeight) _scroll.RowHeight = 0;
            else { _scroll.RowHeight = _rowHeight; _scroll.MaxVisibleRows = maxVisibleRows; }
            _scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            AddChild(_scroll);
            // 内建 ScrollList 框住行区 = dropdown_panel 背景壳
            if (bgFrame) ClassicPanelTemplate.ApplyStylebox(_scroll,
                ClassicPanelTemplate.NativeClassicStyle("dropdown_panel", 0, 0), "panel");
        }
        else
        {
            _plainBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            _plainBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // Two pixels between rows in the plain container; SetSpacing can override it later.
            _plainBox.AddThemeConstantOverride("separation", 2);
            AddChild(_plainBox);
        }
    }

    /// <summary>表头条 = ClassicPanelTemplate.MakeHeaderBar，每列一格表头（表头格不走富文本）。</summary>
    Control BuildHeader()
    {
        // The header bar is given the same 6px left inset and 4px cell gap that rows use, so
        // header cells line up with the row cells beneath them.
        var (header, hb) = ClassicPanelTemplate.MakeHeaderBar(PAD_L, CELL_SEP, CELL_SEP);
        foreach (var c in _columns)
        {
            // 表头格沿用列宽/对齐，固定为普通文本
            var col = new Column { Header = c.Header, Width = c.Width, Align = c.Align, Rich = false };
            hb.AddChild(MakeCell(c.Header, col, ClassicColorRules.TEXT_ON_ACCENT));
        }
        return header;
    }

    // ---------- 单元格 ----------

    static Control MakeCell(string text, Column col, Color color)
    {
        // Either a clipping wrapper around rich text or a clipped label. The sizing below applies
        // to whichever was built.
        Control cell;
        if (col.Rich)
        {
            // 富文本格：槽 = 裁剪 Control + 铺满的 RichTextDisplay
            var wrap = new Control
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ClipContents = true,
            };
            // The rich display fills the wrapper through FullRect anchors, and the wrapper clips
            // overflow. The wrapper's width therefore comes only from the size rules below.
            var rich = new RichTextDisplay { MouseFilter = Control.MouseFilterEnum.Ignore, EmojiFrameSeconds = col.EmojiFrameSeconds };
            rich.SetFontSize(16);
            rich.SetDefaultColor(color);
            rich.SetInteractive(false);            // 列表格是摆设，不吃点击
            rich.SetText(text ?? "");
            rich.SetVerticalCenter(true);          // 格垂直居中
            rich.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            wrap.AddChild(rich);
            cell = wrap;
        }
        else
        {
            // 槽内字号 16
            var lbl = ClassicText.Quality(text ?? "", color, 16, col.Align, 0);
            lbl.ClipText = true;
            lbl.VerticalAlignment = VerticalAlignment.Center;
            cell = lbl;
        }
        // A fixed column gets a minimum width and ShrinkBegin so it does not grow. For example,
        // Width 80 yields an 80px cell packed to the start.
        if (col.Width > 0)
        {
            cell.CustomMinimumSize = new Vector2(col.Width, 0);
            cell.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        }
        else
        {
            cell.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // A flexible column shares the spare width. Its minimum is MinWidth, or 1px when
            // MinWidth is 0, so it still has a positive minimum.
            cell.CustomMinimumSize = new Vector2(col.MinWidth > 0 ? col.MinWidth : 1, 0);
        }
        return cell;
    }

    // ---------- 行内容 API ----------

    public void Clear()
    {
        if (_ownScroll)
        {
            // In scroll mode the scroll list empties itself, and Fit then lets its height shrink
            // back.
            _scroll?.ClearRows();
            // 清空后需 Fit 收尾，让 ScrollList 高度跟着回落
            _scroll?.Fit();
        }
        else if (_plainBox != null)
        {
            // QueueFree defers deletion, so the old children linger until the end of the frame.
            foreach (var child in _plainBox.GetChildren(false)) child.QueueFree();
        }
        _rows.Clear();
        _selectedIdx = -1;
        // Only the reference is dropped here, so ShowEmptyHint below builds a fresh placeholder
        // rather than returning early.
        _emptyNode = null;
        ShowEmptyHint();     // 清空后立即回显占位（下一次加行自动摘掉）
    }

    /// <summary>加普通文本行。cells/colors 按列序传（colors 可缺省 = 全白）。返回新行。</summary>
    public ClassicSelectableRow AddRow(string[] cells, Color[] colors = null)
    {
        var content = new HBoxContainer();
        content.MouseFilter = Control.MouseFilterEnum.Ignore;
        content.AddThemeConstantOverride("separation", CELL_SEP); // 字列间距 4px
        for (int i = 0; i < _columns.Length; i++)
        {
            // Missing texts become empty and missing colors become white, while entries past the
            // column count are ignored. For example, with three columns and cells ["A"] and colors
            // null, the row shows "A", "", "" in white.
            string txt = cells != null && i < cells.Length ? cells[i] : "";
            Color col = colors != null && i < colors.Length ? colors[i] : ClassicColorRules.WHITE;
            content.AddChild(MakeCell(txt, _columns[i], col));
        }
        return AddRowContent(content);
    }

    /// <summary>加自定义行内容（任意 Control，如富文本格/复合控件）。返回新行。</summary>
    public ClassicSelectableRow AddRowContent(Control content)
    {
        ClearEmptyHint();                                      // 加行即摘掉空态占位
        // The index is captured at add time and used by both handlers. It stays valid because rows
        // are only appended or cleared all at once.
        int idx = _rows.Count;
        var row = new ClassicSelectableRow();
        // The row height comes from _rowHeight, which defaults to 26 unless Configure received a
        // positive value.
        row.RowHeight = _rowHeight;
        row.SetContent(content);
        // 行内容左右内缩 6px
        content.OffsetLeft = PAD_L;
        content.OffsetRight = -PAD_L;
        row.OnSelected += () =>
        {
            // Deselect every other row, so clicking the selected row again leaves it selected and
            // a row still highlighted after a right-click moved SelectedIndex is cleared too. Rows
            // don't deselect each other, so this handler is what keeps selection single.
            for (int i = 0; i < _rows.Count; i++)
                if (i != idx) _rows[i].Selected = false;
            _selectedIdx = idx;
            RowSelected?.Invoke(idx);
            // 键盘导航开启时点行拿焦点，↑/↓ 才能接走当前选中（其它列表语境下点行不抢别处焦点）
            if (_kbNav) GrabFocus();
        };
        row.GuiInput += ev =>
        {
            // 右键：记下下标并通知调用方（不翻选中态）
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                // A right-click moves SelectedIndex but leaves every row's highlight as it is; the
                // next left-click clears the old highlight wherever it is.
                _selectedIdx = idx;
                RowRightClicked?.Invoke(idx);
                // The right-click is consumed here, so it does not propagate further up the tree.
                row.AcceptEvent();
            }
        };
        // In scroll mode Fit runs after every add, so the scroll list's height tracks the row
        // count.
        if (_ownScroll) { _scroll.AddRow(row); _scroll.Fit(); }
        else _plainBox.AddChild(row);
        _rows.Add(row);
        return row;
    }

    /// <summary>分组头（如坦克类型名）：独占一行，无选中态。自管 ScrollList 时加进 ScrollList，否则挂到内部 VBox。</summary>
    public void AddGroupHeader(string text)
    {
        // Group headers are not added to _rows, so they never shift row indices and keyboard
        // navigation passes over them.
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", 6);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_bottom", 2);
        margin.AddChild(ClassicText.Label(text ?? "", 16, HorizontalAlignment.Left));
        if (_ownScroll)
        {
            _scroll.AddRow(margin);
            _scroll.Fit();
        }
        else _plainBox?.AddChild(margin);
    }

    /// <summary>改行间距。</summary>
    public void SetSpacing(int sep)
    {
        // Only one of the two containers exists, and the null-conditional calls apply the spacing
        // to whichever one it is.
        _scroll?.Content.AddThemeConstantOverride("separation", sep);
        _plainBox?.AddThemeConstantOverride("separation", sep);
    }

    /// <summary>加任意 Control 作独立卡片行（不包 ClassicSelectableRow，不参与选中）。</summary>
    public void AddCard(Control card)
    {
        // Cards are not tracked in _rows, so they take no part in selection, indices or keyboard
        // navigation.
        ClearEmptyHint();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (_ownScroll) _scroll.AddRow(card);
        else _plainBox?.AddChild(card);
    }

    /// <summary>程序化选中（只翻状态，不发 RowSelected；idx=-1 清空）。外部持有选中语义时用。</summary>
    public void SetSelected(int idx)
    {
        // Only the row at the previous index is un-highlighted before the new one is marked.
        if (_selectedIdx >= 0 && _selectedIdx < _rows.Count) _rows[_selectedIdx].Selected = false;
        _selectedIdx = idx;
        // An out-of-range idx is still stored but highlights nothing.
        if (idx >= 0 && idx < _rows.Count) _rows[idx].Selected = true;
    }

    // ---------- 键盘导航 ----------

    /// <summary>开启 ↑/↓/Home/End 键盘导航（FocusMode=All + _GuiInput）。键盘改选中时翻状态并发 RowSelected。
    /// 默认关。</summary>
    public void EnableKeyboardNavigation()
    {
        _kbNav = true;
        // Focus mode All lets the list take focus so _GuiInput receives key events.
        FocusMode = Control.FocusModeEnum.All;
    }

    public override void _GuiInput(InputEvent e)
    {
        // Navigation does nothing while it is disabled or while the list has no rows, so the
        // clamps below always have a valid range.
        if (!_kbNav || _rows.Count == 0) return;
        if (e is not InputEventKey key || !key.Pressed) return;
        // With nothing selected, movement starts from 0. For example, with five rows and no
        // selection, Down selects index 1, while Up or Home selects index 0.
        int next = _selectedIdx < 0 ? 0 : _selectedIdx;
        switch (key.Keycode)
        {
            case Key.Up: next = Mathf.Max(0, next - 1); break;
            case Key.Down: next = Mathf.Min(_rows.Count - 1, next + 1); break;
            case Key.Home: next = 0; break;
            case Key.End: next = _rows.Count - 1; break;
            // Any other key returns before AcceptEvent, so it keeps propagating to other handlers.
            default: return;
        }
        // At either end, a repeated Up or Down produces the same index, so no duplicate
        // RowSelected is raised.
        if (next != _selectedIdx)
        {
            SetSelected(next);
            RowSelected?.Invoke(next);
            // 选中滚入可见区（自管内建 ScrollList 时；外部自管滚动由调用方自理）
            if (_ownScroll && next >= 0 && next < _rows.Count)
                _scroll?.EnsureControlVisible(_rows[next]);
        }
        // The four navigation keys are consumed even when the selection did not change.
        AcceptEvent();
    }

    // ---------- 空态提示 ----------

    /// <summary>设空态提示文案（null/"" 不显示）。列表为空时显示为占位行，加入首条真实行时自动摘掉。</summary>
    public void SetEmptyHint(string text)
    {
        _emptyHint = text;
        // While the list is empty, the old placeholder is removed and rebuilt so the new text
        // shows. Null or empty text leaves no placeholder.
        if (_rows.Count == 0) { ClearEmptyHint(); ShowEmptyHint(); }
    }

    void ShowEmptyHint()
    {
        // The placeholder is not built when there is no text, when one already exists, or when
        // real rows are present.
        if (string.IsNullOrEmpty(_emptyHint) || _emptyNode != null || _rows.Count > 0) return;
        var cent = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        cent.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        cent.SizeFlagsVertical = Control.SizeFlags.ExpandFill;   // 填满视口 = 视口正中
        // The minimum height of one row keeps the placeholder from collapsing to nothing.
        cent.CustomMinimumSize = new Vector2(0, _rowHeight);      // 避免被折叠不可见
        cent.AddChild(ClassicText.Label(_emptyHint, 16, HorizontalAlignment.Center));
        if (_ownScroll) _scroll.AddRow(cent); else _plainBox?.AddChild(cent);
        _emptyNode = cent;
    }

    void ClearEmptyHint()
    {
        // The placeholder node is queued for freeing, and the reference is cleared at once so a
        // later ShowEmptyHint can rebuild it.
        if (_emptyNode != null) { _emptyNode.QueueFree(); _emptyNode = null; }
    }

    /// <summary>当前行数。</summary>
    public int RowCount => _rows.Count;

    /// <summary>列定义。Rich=true → 该格用 RichTextDisplay 富文本控件渲染；
    /// EmojiFrameSeconds 为富文本格 emoji 帧时长。</summary>
    public sealed class Column
    {
        public string Header = "";
        /// <summary>
        /// Width selects the sizing mode in MakeCell, either a fixed column or a flexible one.
        /// </summary>
        public int Width;               // >0 = 定宽列；=0 = 弹性列（ExpandFill，最小宽取 MinWidth）
        public int MinWidth;            // Width=0 时生效
        public HorizontalAlignment Align;
        public bool Rich;               // 富文本格，用 RichTextDisplay
        /// <summary>
        /// Only read for rich cells, where it is passed to the RichTextDisplay.
        /// </summary>
        public float EmojiFrameSeconds = 0.1f; // 富文本格 emoji 帧时长（秒）
    }
}
