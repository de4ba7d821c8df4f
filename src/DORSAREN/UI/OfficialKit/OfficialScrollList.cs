/*
 * A vertical scrolling Godot control that works in one of two modes. When VirtualItemCount or
 * VirtualRowCaptions gives a row count above zero, it keeps a small pool of row nodes sized to the
 * viewport and moves and rebinds them as the scroll offset changes. Otherwise it shifts the
 * Content child and hides children outside the viewport. The scroll offset is the shared state:
 * ScrollToOffset, the mouse wheel and a linked OfficialScrollBar all change it,
 * RefreshScrollMetrics measures and clamps it, and ApplyScrollVisual draws it. An optional linked
 * search box filters source strings into the captions and records which source index each shown
 * row came from.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 竖向滚动列表：虚拟项 + 节点池（数据驱动，池化节点数随可见行数，支持几千项）；
/// 无虚拟项时把 Content 下的子节点整体滚动并按视口裁剪显隐（大厅/商铺）。
/// 虚拟项：<c>SetVirtualOptions / VirtualRowCaptions</c>，行为 <c>OfficialButton</c>（纯文本）或
/// <c>OfficialRichText</c>（<c>RowTemplateScenePath</c>）。行通过 <c>RowDragDataProvider/RowCanDropResolver/RowDropHandler</c>
/// 接入拖放。
/// </summary>
[GlobalClass]
public partial class OfficialScrollList : Control
{
    /// <summary>
    /// Used by RebuildVirtualPool whenever RowTemplateScenePath is empty.
    /// </summary>
    private const string DefaultButtonRowScene = "res://client/scripts/ui/official_kit/OfficialButton.tscn";

    /// <summary>
    /// Copied into ClipContents in _Ready; ConfigureStandardDarkVirtualList sets both together.
    /// </summary>
    [Export] public bool ClipViewport { get; set; } = true;
    /// <summary>
    /// Pixels moved per wheel notch in _GuiInput.
    /// </summary>
    [Export] public float ScrollStep { get; set; } = 28f;
    private string _scrollBarPath = "";
    [Export] public string ScrollBarPath
    {
        get => _scrollBarPath;
        set
        {
            // Null is stored as empty so the equality check and the IsNullOrEmpty unbind test
            // treat both alike; before the node is ready only the path is stored, and _Ready binds
            // it.
            var v = value ?? "";
            if (_scrollBarPath == v) return;
            _scrollBarPath = v;
            if (IsNodeReady()) BindScrollBar(string.IsNullOrEmpty(_scrollBarPath) ? null : GetNodeOrNull<OfficialScrollBar>(_scrollBarPath));
        }
    }

    /// <summary>池行场景路径（空则默认 OfficialButton.tscn）。</summary>
    [Export] public string RowTemplateScenePath { get; set; } = "";

    /// <summary>一次性配置深色标准虚拟列表（行尺寸、底图九宫、字色与描边）。</summary>
    public void ConfigureStandardDarkVirtualList(float width, float rowH = 30f, float rowGap = 4f, int captionAlign = 1)
    {
        // Clamps the inputs: a width of 10 becomes 24, a row height of 8 becomes 16, and a
        // negative gap becomes 0.
        var w = Mathf.Max(24f, width);
        var h = Mathf.Max(16f, rowH);
        var gap = Mathf.Max(0f, rowGap);
        // _inRefresh stops the property setters below (for example RowCaptionAlign) from each
        // refreshing rows mid-batch; the old value is restored so a call nested inside another
        // refresh does not clear that caller's flag.
        var wasInRefresh = _inRefresh;
        _inRefresh = true;
        try
        {
            ClipViewport = true;
            ClipContents = true;
            // With the defaults, 30 + 4 gives 34, so one wheel notch moves exactly one row pitch.
            ScrollStep = h + gap;
            CellSize = OfficialSkinPresets.Vec(w, h);
            CellGap = OfficialSkinPresets.Vec(0f, gap);
            VirtualRowFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724");
            VirtualRowStretchFlag = 3;
            // Non-zero margins make ResolveVirtualRowNinePatch use these margins as given instead
            // of its frame table.
            VirtualRowPatchMargins = new Vector4I(6, 4, 6, 4);
            VirtualRowTileCenter = true;
            RowDistinctHoverWhenUnselected = true;
            RowFontSize = 16;
            RowColorRgb = 0xF5EED8;
            RowColorEnterRgb = 0xFFFFFF;
            // Assigning through the property also sets _hasCustomRowColorCheckRgb, so selected
            // rows use this colour whatever the frames are.
            RowColorCheckRgb = 0x121423;
            RowEdgeColorRgb = 0x1A120B;
            RowEdgeLen = 1;
            RowEdgeLenCheck = 0;
            RowCaptionAlign = captionAlign;
            RowClipCaption = true;
        }
        finally
        {
            _inRefresh = wasInRefresh;
        }

        // Built rows get their nine-patch and signal wiring only when created, so a restyle is
        // applied by rebuilding the pool whenever rows or captions exist.
        if (IsNodeReady() && !_inRefresh && (_pool.Count > 0 || VirtualItemCount > 0 || (VirtualRowCaptions?.Length ?? 0) > 0))
        {
            RebuildVirtualPool();
            RefreshScrollMetrics();
        }
    }
    [Export] public string[] VirtualRowCaptions
    {
        get => _virtualRowCaptions;
        set
        {
            // The pool is rebuilt because its size is capped by the row count; VirtualItemCount is
            // left alone, and the larger of the two counts is used.
            _virtualRowCaptions = value ?? Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
            {
                RebuildVirtualPool();
                RefreshScrollMetrics();
            }
        }
    }
    private string[] _virtualRowCaptions = Array.Empty<string>();
    [Export] public string[] VirtualRowFrames { get; set; } = Array.Empty<string>();
    [Export] public int VirtualRowStretchFlag { get; set; } = 3;
    [Export] public Vector4I VirtualRowPatchMargins { get; set; } = Vector4I.Zero;
    [Export] public bool VirtualRowTileCenter { get; set; } = true;
    /// <summary>
    /// The effective row count everywhere is the larger of this and the caption count; rows past
    /// the captions bind an empty caption.
    /// </summary>
    [Export] public int VirtualItemCount { get; set; }
    /// <summary>
    /// Values below 1 are treated as 1. Items are laid out row by row, so with 2 columns item 5
    /// sits in row 2, column 1.
    /// </summary>
    [Export] public int Columns { get; set; } = 1;
    /// <summary>
    /// CellSize.Y plus CellGap.Y gives the row pitch (at least 8) used for layout, scroll height
    /// and pool size.
    /// </summary>
    [Export] public Vector2 CellSize { get; set; } = new(100, 24);
    [Export] public Vector2 CellGap { get; set; } = Vector2.Zero;

    [Export] public int RowFontSize { get; set; } = 16;
    [Export] public int RowColorRgb { get; set; } = 0xFFFFFF;
    private int _rowColorCheckRgb = 0x121423;
    /// <summary>
    /// Set by any assignment to RowColorCheckRgb and never reset; ApplyVirtualRowStyle then always
    /// uses _rowColorCheckRgb for the checked colour.
    /// </summary>
    private bool _hasCustomRowColorCheckRgb;
    [Export] public int RowColorCheckRgb
    {
        get => _rowColorCheckRgb;
        set { _rowColorCheckRgb = value; _hasCustomRowColorCheckRgb = true; }
    }
    [Export] public int RowColorEnterRgb { get; set; } = 0xFFD966;
    [Export] public int RowEdgeColorRgb { get; set; } = 0x1A120B;
    [Export] public int RowEdgeLen { get; set; } = 1;
    /// <summary>
    /// Used for selected rows only when a check frame is in effect (see ApplyVirtualRowStyle);
    /// otherwise RowEdgeLen applies.
    /// </summary>
    [Export] public int RowEdgeLenCheck { get; set; }
    /// <summary>
    /// Also makes ApplyVirtualRowStyle swap the two listed base colours for hoverGreen.
    /// </summary>
    [Export] public bool RowDistinctHoverWhenUnselected { get; set; }
    [Export] public bool RowClipCaption { get; set; } = true;
    /// <summary>
    /// When bit 1 is set and RowCaptionOffset is zero, rows get a default offset of (8, 0).
    /// </summary>
    private int _rowCaptionAlign;
    [Export] public int RowCaptionAlign
    {
        get => _rowCaptionAlign;
        set
        {
            if (_rowCaptionAlign == value) return;
            _rowCaptionAlign = value;
            // Refreshes rows without a forced rebind; OfficialButton rows are rebound on every
            // update anyway.
            if (IsNodeReady() && !_inRefresh) UpdateVirtualRows(false);
        }
    }
    private Vector2 _rowCaptionOffset = Vector2.Zero;
    [Export]
    public Vector2 RowCaptionOffset
    {
        get => _rowCaptionOffset;
        set
        {
            if (_rowCaptionOffset == value) return;
            _rowCaptionOffset = value;
            if (IsNodeReady() && !_inRefresh) UpdateVirtualRows(false);
        }
    }
    /// <summary>
    /// A display index into the current captions, not a source index; -1 means no selection.
    /// </summary>
    private int _selectedItemIndex = -1;
    [Export]
    public int SelectedItemIndex
    {
        get => _selectedItemIndex;
        set
        {
            if (_selectedItemIndex == value) return;
            _selectedItemIndex = value;
            // Unlike SetSelectedIndex, this setter skips unchanged values and does nothing to rows
            // before the node is ready.
            if (IsNodeReady() && !_inRefresh) UpdateVirtualRows(false);
        }
    }

    /// <summary>无虚拟项时的内容总高（0 = 按内容子节点包围盒计算）。</summary>
    [Export] public float PrecomputedContentHeight { get; set; }

    /// <summary>
    /// The index is a display index; map it with ResolveSourceIndex when a search filter is active.
    /// </summary>
    [Signal] public delegate void RowActivatedEventHandler(int itemIndex);
    /// <summary>池行右键（左键仍走 <see cref="RowActivated"/>）。</summary>
    [Signal] public delegate void RowRightClickedEventHandler(int itemIndex, bool ctrlPressed);
    /// <summary>悬浮虚拟行：<paramref name="globalRect"/> 为行全局矩形。</summary>
    [Signal] public delegate void RowHoveredEventHandler(int itemIndex, Rect2 globalRect);
    [Signal] public delegate void RowHoverExitedEventHandler();
    /// <summary>
    /// Emitted only from ScrollToOffset; scroll bar drags and clamping in RefreshScrollMetrics
    /// change the offset without it.
    /// </summary>
    [Signal] public delegate void ScrollOffsetChangedEventHandler(float offset);

    /// <summary>
    /// Called with a display index; results of 0 or below fall back to RowColorRgb.
    /// </summary>
    public Func<int, int> RowColorRgbResolver { get; set; }
    /// <summary>
    /// Returning true blocks left and right clicks and shows the disabled state; hover and drag are
    /// not checked against it.
    /// </summary>
    public Func<int, bool> RowDisabledResolver { get; set; }

    // ===== 虚拟行拖放 =====
    public Func<int, Variant> RowDragDataProvider { get; set; }
    /// <summary>
    /// With no resolver, every drop on a row is refused.
    /// </summary>
    public Func<int, Variant, bool> RowCanDropResolver { get; set; }
    public Action<int, Variant> RowDropHandler { get; set; }

    private Control _content;
    /// <summary>滚动内容根节点（子节点 "Content"）。</summary>
    public Control ContentRoot => _content;
    /// <summary>节点池中的行节点总数（含隐藏槽）。</summary>
    public int PooledNodeCount => _pool.Count;
    public float ScrollOffset => _scrollOffset;
    public float TotalContentHeight => _totalContentHeight;
    private OfficialScrollBar _linkedBar;
    private OfficialSearchBox _linkedSearchBox;
    private Func<string[]> _searchSourceProvider;
    private Func<string, int, string, bool> _searchPredicate;
    private Action<int[]> _searchOnFiltered;
    private string _searchEmptyFallbackCaption;
    /// <summary>上一轮搜索映射：虚拟行下标 → <see cref="_searchSourceProvider"/> 全量下标。</summary>
    public int[] FilteredSourceIndices { get; private set; } = Array.Empty<int>();

    private PackedScene _rowScene;
    private float _scrollOffset;
    private float _totalContentHeight;
    /// <summary>
    /// _pool and _poolBoundIndex are parallel: _poolBoundIndex[i] is the display index slot i
    /// currently shows, or -1 when the slot is hidden or unbound.
    /// </summary>
    private readonly List<Control> _pool = new();
    private readonly List<int> _poolBoundIndex = new();
    /// <summary>
    /// Maps each non-pool Content child to the visibility its owner intends; culling reads this
    /// rather than the current Visible flag.
    /// </summary>
    private readonly Dictionary<Control, bool> _staticBaseVisible = new();
    /// <summary>上一轮裁剪因超出视口而隐藏的静态子节点（基础可见性仍为 true）。</summary>
    private readonly HashSet<Control> _culledHidden = new();
    /// <summary>
    /// Blocks the feedback loop between ScrollToOffset pushing a ratio to the bar and the bar's
    /// RatioChanged calling back here.
    /// </summary>
    private bool _syncingBar;
    private bool _inRefresh;
    private bool _hasFilteredSourceMap;
    /// <summary>
    /// Tells SetVirtualOptions to keep the filter map that RefreshSearchFilter has just built.
    /// </summary>
    private bool _inSearchFilterApply;
    /// <summary>
    /// The pool slot under the mouse, or -1; ClearHoveredSlot emits RowHoverExited only when this
    /// was set.
    /// </summary>
    private int _hoveredSlot = -1;

    /// <summary>池化行高 + 行间距（至少 8 像素）。</summary>
    private float GetRowPitchY()
    {
        // For example a cell height of 30 with a gap of 4 gives 34, while a cell height of 4 with
        // no gap is raised to 8.
        return Mathf.Max(8f, CellSize.Y + CellGap.Y);
    }

    /// <summary>虚拟列表渲染下标 → 全量行下标（搜索过滤时按 <see cref="FilteredSourceIndices"/> 映射）。</summary>
    public int ResolveSourceIndex(int displayIndex)
    {
        if (displayIndex < 0)
        {
            return -1;
        }

        // With a map of [2, 5, 9], display 1 resolves to 5 and display 3 to -1.
        if (_hasFilteredSourceMap)
        {
            return displayIndex < FilteredSourceIndices.Length ? FilteredSourceIndices[displayIndex] : -1;
        }

        // Without a filter the index is returned unchanged when it is below the effective row
        // count.
        var virtRowsResolve = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        return displayIndex < virtRowsResolve ? displayIndex : -1;
    }

    public override void _Ready()
    {
        ClipContents = ClipViewport;
        // Stop lets wheel events reach _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
        // Without a Content child both modes do nothing: RebuildVirtualPool and ApplyScrollVisual
        // return early.
        _content = GetNodeOrNull<Control>("Content");
        if (!string.IsNullOrEmpty(ScrollBarPath)) BindScrollBar(GetNodeOrNull<OfficialScrollBar>(ScrollBarPath));
        // Runs before any culling has hidden children, so the recorded visibility is the one set
        // in the scene.
        RecordStaticChildrenVisibility();
        RebuildVirtualPool();
        RefreshScrollMetrics();
    }

    /// <summary>把某个 <see cref="OfficialScrollBar"/> 绑成本列表的滚动条（取代 <see cref="ScrollBarPath"/>）。</summary>
    public void BindScrollBar(OfficialScrollBar bar)
    {
        if (_linkedBar == bar) return;
        // The old bar is unsubscribed first so a bar that was replaced no longer moves this list.
        if (_linkedBar != null && GodotObject.IsInstanceValid(_linkedBar))
            _linkedBar.RatioChanged -= OnScrollBarRatioChanged;

        _linkedBar = bar;
        if (_linkedBar != null && GodotObject.IsInstanceValid(_linkedBar))
        {
            _linkedBar.RatioChanged += OnScrollBarRatioChanged;
            // Gives the new bar its page fraction and current ratio right away.
            if (IsNodeReady() && !_inRefresh) RefreshScrollMetrics();
        }
    }

    /// <summary>挂载与 <see cref="OfficialSearchBox"/> 的联动：搜索文本变动时按 <paramref name="sourceItemsProvider"/>
    /// （返回完整可搜索字段数组）过滤，把命中项投进本列表的虚拟条目区。</summary>
    public void AttachSearchBox(OfficialSearchBox searchBox,
        Func<string[]> sourceItemsProvider,
        Func<string, int, string, bool> predicate = null,
        Action<int[]> onFiltered = null,
        string emptyFallbackCaption = null)
    {
        // Handlers move from any earlier box to the new one, so only one box drives the filter.
        if (_linkedSearchBox != null && GodotObject.IsInstanceValid(_linkedSearchBox))
        {
            _linkedSearchBox.SearchChanged -= OnLinkedSearchChanged;
            _linkedSearchBox.SuggestionSelected -= OnLinkedSuggestionSelected;
        }

        _linkedSearchBox = searchBox;
        _searchSourceProvider = sourceItemsProvider;
        _searchPredicate = predicate;
        _searchOnFiltered = onFiltered;
        _searchEmptyFallbackCaption = emptyFallbackCaption;

        if (_linkedSearchBox != null && GodotObject.IsInstanceValid(_linkedSearchBox))
        {
            _linkedSearchBox.SearchChanged += OnLinkedSearchChanged;
            _linkedSearchBox.SuggestionSelected += OnLinkedSuggestionSelected;
        }

        // Filters at once with the box's current text, so the list matches the box before any
        // edit.
        if (_searchSourceProvider != null)
            RefreshSearchFilter(_linkedSearchBox?.Text);
        else
        {
            // With no source, the map is dropped and the captions are left unchanged.
            _hasFilteredSourceMap = false;
            FilteredSourceIndices = Array.Empty<int>();
        }
    }

    public void RefreshSearchFilter(string keyword = null)
    {
        if (_searchSourceProvider == null) return;
        // The explicit keyword wins, then the linked box's text, then empty; the result is
        // trimmed. The change handlers pass "" rather than null, so they never fall through to the
        // box text.
        var keywordText = (keyword ?? (_linkedSearchBox != null && GodotObject.IsInstanceValid(_linkedSearchBox) ? _linkedSearchBox.Text : "") ?? "").Trim();
        // Captures the source item behind the current selection so it can stay selected at its new
        // display row.
        var curSourceBeforeFilter = _selectedItemIndex >= 0 ? ResolveSourceIndex(_selectedItemIndex) : -1;

        var source = _searchSourceProvider() ?? Array.Empty<string>();
        var filteredCaptions = new List<string>(source.Length);
        var map = new List<int>(source.Length);
        for (var i = 0; i < source.Length; i++)
        {
            var text = source[i] ?? "";
            // By default an empty keyword passes everything; otherwise it is a case-insensitive
            // substring test, so "sw" matches "Sword".
            var pass = _searchPredicate != null
                ? _searchPredicate(text, i, keywordText)
                : string.IsNullOrEmpty(keywordText) || text.Contains(keywordText, StringComparison.OrdinalIgnoreCase);
            if (pass)
            {
                filteredCaptions.Add(text);
                map.Add(i);
            }
        }

        // With the selected source 5 and a new map of [2, 5, 9], the selection moves to display
        // row 1; if 5 was filtered out, the selection becomes -1.
        var filteredSelectedRow = -1;
        if (curSourceBeforeFilter >= 0)
        {
            for (var fm = 0; fm < map.Count; fm++)
            {
                if (map[fm] != curSourceBeforeFilter)
                {
                    continue;
                }

                filteredSelectedRow = fm;
                break;
            }
        }

        FilteredSourceIndices = map.ToArray();
        _hasFilteredSourceMap = true;

        string[] visible;
        // The fallback caption becomes one unmapped row that resolves to -1, and the selection is
        // cleared.
        if (filteredCaptions.Count == 0 && !string.IsNullOrEmpty(_searchEmptyFallbackCaption))
        {
            visible = new[] { _searchEmptyFallbackCaption };
            filteredSelectedRow = -1;
        }
        else
        {
            visible = filteredCaptions.ToArray();
        }

        // Reset in finally so a throwing SetVirtualOptions cannot leave later plain calls keeping
        // a stale map.
        _inSearchFilterApply = true;
        try
        {
            SetVirtualOptions(visible, VirtualRowFrames, filteredSelectedRow);
        }
        finally
        {
            _inSearchFilterApply = false;
        }

        // Runs after the new captions are applied, with the display-to-source map.
        _searchOnFiltered?.Invoke(FilteredSourceIndices);
    }

    private void OnLinkedSearchChanged(string text) => RefreshSearchFilter(text ?? "");
    /// <summary>
    /// Picking a suggestion filters by the suggestion's text; its index is ignored.
    /// </summary>
    private void OnLinkedSuggestionSelected(int _, string text) => RefreshSearchFilter(text ?? "");

    /// <summary>配置纯虚拟项列表（<paramref name="rowFrames"/> 为空则沿用 <see cref="VirtualRowFrames"/>）。</summary>
    public void SetVirtualOptions(string[] captions, string[] rowFrames = null, int selectedIndex = -1)
    {
        // Slots are about to be destroyed or rebound, so any hover state is ended first.
        ClearHoveredSlot();
        _inRefresh = true;
        try
        {
            // A plain caption update drops the earlier search mapping, so ResolveSourceIndex goes
            // back to identity.
            if (!_inSearchFilterApply)
            {
                _hasFilteredSourceMap = false;
                FilteredSourceIndices = Array.Empty<int>();
            }

            _virtualRowCaptions = captions ?? Array.Empty<string>();
            if (rowFrames != null) VirtualRowFrames = rowFrames;
            // Syncs the count to the captions, so the effective row count equals the caption
            // length.
            VirtualItemCount = _virtualRowCaptions.Length;
            PrecomputedContentHeight = 0;
            _selectedItemIndex = selectedIndex;
            // New data always starts at the top; RefreshScrollMetrics then clamps and redraws.
            _scrollOffset = 0;
            if (IsNodeReady())
            {
                RebuildVirtualPool();
                RefreshScrollMetrics();
            }
        }
        finally { _inRefresh = false; }
    }

    /// <summary>
    /// Has no equality or readiness check and does not scroll; pair it with EnsureSelectedVisible
    /// when needed.
    /// </summary>
    public void SetSelectedIndex(int index)
    {
        _selectedItemIndex = index;
        UpdateVirtualRows();
    }

    /// <summary>把指定下标所在的行直接滚到视口内（多列时按行计算）；下标为 -1 或越界时不动。</summary>
    public void EnsureSelectedVisible(int index)
    {
        // Does nothing for -1, an out-of-range index, or an empty list.
        var n = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        if (n <= 0 || index < 0 || index >= n) return;
        // Metrics may not have been measured yet (total height 0), so they are computed on demand.
        if (_totalContentHeight <= 0 && IsNodeReady()) RefreshScrollMetrics();
        var viewH = Size.Y;
        // A viewport of 1 pixel or less has not been laid out, so there is nothing to scroll into.
        if (viewH <= 1f) return;
        var cols = Math.Max(1, Columns);
        var cellSlotH = GetRowPitchY();
        // For index 7 with 2 columns, a pitch of 34 and a cell height of 30: rowTop is 3 × 34 =
        // 102 and rowBottom is 132. In a 100-pixel view at offset 0 the list scrolls to 32; a row
        // already in view causes no scroll.
        var rowTop = (index / cols) * cellSlotH;
        var rowBottom = rowTop + CellSize.Y;
        if (rowTop < _scrollOffset) ScrollToOffset(rowTop);
        else if (rowBottom > _scrollOffset + viewH) ScrollToOffset(rowBottom - viewH);
    }

    /// <summary>把当前选中行滚到视口内（复用 <see cref="EnsureSelectedVisible(int)"/> 逻辑）。</summary>
    public void EnsureSelectedVisible() => EnsureSelectedVisible(_selectedItemIndex);

    /// <summary>同一行数据下虚拟行内容变化后调用（语言切换等）：重绘池化行。
    /// 与 <c>SetVirtualOptions</c> 不同，这里保留行数据与滚动位置。</summary>
    public void RefreshVirtualRows()
    {
        if (!IsNodeReady())
        {
            return;
        }

        // Rows exist but no pool has been built yet, so this builds one instead of rebinding
        // nothing.
        if (Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0) > 0 && _pool.Count == 0)
        {
            RebuildVirtualPool();
            RefreshScrollMetrics();
            return;
        }

        // Forced rebinding keeps the scroll offset and slot positions and only refreshes what each
        // row shows.
        UpdateVirtualRows(forceRebind: true);
    }

    public void ScrollToOffset(float newOffset)
    {
        // With 340 pixels of content in a 100-pixel view the maximum is 240, so a wheel step from
        // 230 by 28 stops at 240.
        var max = Mathf.Max(0, _totalContentHeight - Size.Y);
        var v = Mathf.Clamp(newOffset, 0, max);
        // An unchanged offset returns early, so no redraw and no signal.
        if (Mathf.IsEqualApprox(_scrollOffset, v))
        {
            return;
        }

        _scrollOffset = v;
        ApplyScrollVisual();
        if (_linkedBar != null && !_syncingBar)
        {
            _syncingBar = true;
            // A maximum of 0.5 or less means there is effectively nothing to scroll, so the ratio
            // is 0. The guard keeps the bar's callback from writing the offset back.
            _linkedBar.SetScrollRatio(max > 0.5f ? _scrollOffset / max : 0, false);
            _syncingBar = false;
        }

        EmitSignal(SignalName.ScrollOffsetChanged, _scrollOffset);
    }

    /// <summary>
    /// Maps the bar ratio straight to an offset (ratio 0.5 with a maximum of 240 gives 120) without
    /// emitting ScrollOffsetChanged or updating the bar again.
    /// </summary>
    private void OnScrollBarRatioChanged(float ratio)
    {
        if (_syncingBar) return;
        _syncingBar = true;
        var max = Mathf.Max(0, _totalContentHeight - Size.Y);
        _scrollOffset = max * Mathf.Clamp(ratio, 0, 1);
        ApplyScrollVisual();
        _syncingBar = false;
    }

    /// <summary>改动内容子节点的 <c>Visible</c> 后调此方法，重新记录其基础可见性。</summary>
    public void SyncStaticChildrenVisibility() => RecordStaticChildrenVisibility();

    private void RecordStaticChildrenVisibility()
    {
        _staticBaseVisible.Clear();
        if (_content == null)
        {
            return;
        }

        foreach (var n in _content.GetChildren())
        {
            // Pool rows are managed by UpdateVirtualRows and are never culled as static children.
            if (n is not Control c || _pool.Contains(c))
            {
                continue;
            }

            // A child hidden only by the last culling pass stays base-visible.
            _staticBaseVisible[c] = c.Visible || _culledHidden.Contains(c);
        }
    }

    public void RebuildVirtualPool()
    {
        ClearHoveredSlot();
        foreach (var old in _pool)
            if (GodotObject.IsInstanceValid(old)) { old.Visible = false; old.GetParent()?.RemoveChild(old); old.QueueFree(); }
        _pool.Clear();
        _poolBoundIndex.Clear();

        var n = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        // Nothing is built without rows or without a Content node.
        if (n <= 0 || _content == null) return;

        var cols = Math.Max(1, Columns);
        var rowSlotH = GetRowPitchY();
        // Fills the visible height plus two extra rows for partly shown rows. With a 100-pixel
        // view and a pitch of 34 that is 3 + 2 = 5 rows, or 10 slots with 2 columns, capped at the
        // item count. Before layout the height counts as 1, giving 3 rows until a resize rebuilds
        // the pool.
        var viewCount = Mathf.CeilToInt(Math.Max(1f, Size.Y) / rowSlotH) + 2;
        var poolCount = Math.Min(n, viewCount * cols);
        var scenePath = string.IsNullOrEmpty(RowTemplateScenePath) ? DefaultButtonRowScene : RowTemplateScenePath;
        _rowScene = ResourceLoader.Load<PackedScene>(scenePath, null, ResourceLoader.CacheMode.Reuse);
        // If the scene fails to load the pool stays empty, and virtual mode shows no rows.
        if (_rowScene == null) return;

        for (var i = 0; i < poolCount; i++)
        {
            // Each lambda captures its own slot number and looks up the slot's current item in
            // _poolBoundIndex when the event fires, because scrolling rebinds slots.
            var capturedSlot = i;
            var row = _rowScene.Instantiate<Control>();
            row.Name = $"PoolRow{i}";
            row.Size = CellSize;
            // Only OfficialButton rows get styling, input handlers and drag forwarding; other
            // templates such as OfficialRichText only receive content in BindVirtualRow.
            if (row is OfficialButton btn)
            {
                var patch = ResolveVirtualRowNinePatch(VirtualRowFrames, VirtualRowStretchFlag, VirtualRowPatchMargins, VirtualRowTileCenter);
                btn.FramePaths = VirtualRowFrames;
                btn.StretchFlag = patch.stretch;
                btn.PatchMargins = patch.patch;
                btn.TileCenter = patch.tile;
                // 池行统一采用 CheckMode=2
                btn.CheckMode = 2;
                ApplyVirtualRowStyle(btn);
                btn.ClipCaption = RowClipCaption;
                btn.CaptionAlign = RowCaptionAlign;
                // With align 1 and a zero offset the caption gets (8, 0); with align 2 or any
                // explicit offset, RowCaptionOffset is used as given.
                btn.CaptionOffset = (RowCaptionAlign & 1) != 0 && RowCaptionOffset == Vector2.Zero
                    ? OfficialSkinPresets.Vec(8f, 0f)
                    : RowCaptionOffset;
                btn.Activated += () => OnPooledRowClicked(capturedSlot);
                btn.GuiInput += (evt) => OnPooledRowGuiInput(capturedSlot, btn, evt);
                btn.MouseEntered += () => OnPooledRowMouseEntered(capturedSlot, btn);
                btn.MouseExited += () => OnPooledRowMouseExited(capturedSlot);
                // Sends the row's get-drag, can-drop and drop callbacks to this list's slot
                // handlers; the position arguments are ignored.
                btn.SetDragForwarding(
                    Callable.From((Vector2 _) => OnPooledRowGetDragData(capturedSlot)),
                    Callable.From((Vector2 _, Variant data) => OnPooledRowCanDropData(capturedSlot, data)),
                    Callable.From((Vector2 _, Variant data) => OnPooledRowDropData(capturedSlot, data)));
            }
            _content.AddChild(row);
            _pool.Add(row);
            // Starts unbound so the first UpdateVirtualRows binds every slot.
            _poolBoundIndex.Add(-1);
        }
        UpdateVirtualRows(forceRebind: false);
    }

    public void RefreshScrollMetrics()
    {
        var n = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        if (n > 0)
        {
            var cols = Math.Max(1, Columns);
            // Rounds the row count up: 10 items in 3 columns give 4 rows. With a pitch of 34 and a
            // cell height of 30, the height is 3 × 34 + 30 = 132, with no gap after the last row.
            var rows = (n + cols - 1) / cols;
            var cellSlotH = GetRowPitchY();
            _totalContentHeight = rows > 0 ? (rows - 1) * cellSlotH + CellSize.Y : 0;
        }
        else if (PrecomputedContentHeight > 0)
        {
            _totalContentHeight = PrecomputedContentHeight;
        }
        else
        {
            // Measures the lowest bottom edge among intended-visible children still parented to
            // Content, in Content's own coordinates.
            var content = 0f;
            foreach (var kv in _staticBaseVisible)
            {
                if (kv.Value && GodotObject.IsInstanceValid(kv.Key) && kv.Key.GetParent() == _content)
                    content = Mathf.Max(content, kv.Key.Position.Y + kv.Key.Size.Y);
            }
            _totalContentHeight = content;
        }

        var max = Mathf.Max(0, _totalContentHeight - Size.Y);
        // Clamps the offset after content shrinks, so an old offset past the new end is pulled
        // back.
        _scrollOffset = Mathf.Clamp(_scrollOffset, 0, max);
        if (_linkedBar != null)
        {
            // A 100-pixel view over 2000 pixels of content gives 0.05, which is raised to the 0.08
            // minimum.
            _linkedBar.PageFraction = _totalContentHeight > 1
                ? Mathf.Clamp(Size.Y / _totalContentHeight, 0.08f, 1f)
                : 1f;
            _linkedBar.SetScrollRatio(max > 0.5f ? _scrollOffset / max : 0, false);
            _linkedBar.RefreshVisual();
        }
        ApplyScrollVisual();
    }

    private void ApplyScrollVisual()
    {
        if (_content == null) return;
        var virtRows = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        // In virtual mode Content stays at the origin and each pooled row gets the offset
        // subtracted from its own position.
        if (virtRows > 0)
        {
            _content.Position = Vector2.Zero;
            UpdateVirtualRows();
            return;
        }

        // In static mode the whole Content node moves up; rounding keeps children on whole pixels.
        _content.Position = new Vector2(0, -Mathf.Round(_scrollOffset));
        // Pool rows left from an earlier virtual list are hidden by UpdateVirtualRows now that the
        // count is 0.
        if (_pool.Count > 0) UpdateVirtualRows();
        CullStaticChildren();
    }

    /// <summary>
    /// Maps slots to consecutive items from the first visible row. At offset 100 with a pitch of 34
    /// and one column, firstRow is 2, so slot 0 shows item 2 at y = 68 - 100 = -32, partly above
    /// the view.
    /// </summary>
    private void UpdateVirtualRows(bool forceRebind = false)
    {
        if (_pool.Count == 0) return;
        var n = Math.Max(VirtualItemCount, VirtualRowCaptions?.Length ?? 0);
        // With no rows left, every slot is hidden and unbound.
        if (n <= 0)
        {
            ClearHoveredSlot();
            for (var loi = 0; loi < _pool.Count; loi++)
            {
                _pool[loi].Visible = false;
                _poolBoundIndex[loi] = -1;
            }
            return;
        }

        var cols = Math.Max(1, Columns);
        var cellSlotH = GetRowPitchY();
        var stepX = CellSize.X + CellGap.X;
        var firstRow = Math.Max(0, Mathf.FloorToInt(_scrollOffset / cellSlotH));
        var firstIndex = firstRow * cols;

        for (var slot = 0; slot < _pool.Count; slot++)
        {
            var ctrl = _pool[slot];
            var dataIndex = firstIndex + slot;
            // Slots past the last item are hidden; if the hovered slot is one of them, the hover
            // is ended.
            if (dataIndex >= n)
            {
                if (_hoveredSlot == slot)
                {
                    ClearHoveredSlot();
                }

                ctrl.Visible = false;
                _poolBoundIndex[slot] = -1;
                continue;
            }

            var row = dataIndex / cols;
            var col = dataIndex % cols;
            ctrl.Visible = true;
            ctrl.Position = new Vector2(col * stepX, row * cellSlotH - Mathf.Round(_scrollOffset));
            ctrl.Size = CellSize;

            var boundBefore = _poolBoundIndex[slot];
            // OfficialButton rows are rebound on every call so the selection, disabled state and
            // resolver colours stay current; other row types rebind only when their item changes
            // or a rebind is forced.
            var needBind = forceRebind || boundBefore != dataIndex || ctrl is OfficialButton;
            if (!needBind)
            {
                continue;
            }

            _poolBoundIndex[slot] = dataIndex;
            BindVirtualRow(ctrl, dataIndex);

            // The mouse has not moved but the item under it changed, so RowHovered is sent again
            // with the new index.
            if (_hoveredSlot == slot && (boundBefore != dataIndex || forceRebind))
            {
                EmitSignal(SignalName.RowHovered, dataIndex, new Rect2(ctrl.GlobalPosition, ctrl.Size));
            }
        }
    }

    private void BindVirtualRow(Control ctrl, int dataIndex)
    {
        // Items past the caption array (when VirtualItemCount is larger) get an empty caption.
        var caption = VirtualRowCaptions != null && dataIndex < VirtualRowCaptions.Length
            ? VirtualRowCaptions[dataIndex]
            : "";
        if (ctrl is OfficialButton btn)
        {
            ApplyVirtualRowStyle(btn, dataIndex);
            btn.ClipCaption = RowClipCaption;
            btn.CaptionAlign = RowCaptionAlign;
            btn.CaptionOffset = (RowCaptionAlign & 1) != 0 && RowCaptionOffset == Vector2.Zero
                ? OfficialSkinPresets.Vec(8f, 0f)
                : RowCaptionOffset;
            var disabled = RowDisabledResolver != null && RowDisabledResolver(dataIndex);
            btn.SetDisabledState(disabled);
            // Selection is compared against the display index, the same index space as
            // SelectedItemIndex.
            btn.SetSelectedState(dataIndex == SelectedItemIndex);
            btn.SetCaption(caption);
        }
        else if (ctrl is OfficialRichText rt)
        {
            // Rich-text rows get only the caption; they show no selection or disabled state.
            rt.SetContent(caption);
        }
    }

    /// <summary>按行底图解析九宫参数：无底图时不拉伸；显式给了边距则原样使用；
    /// 否则按已知底图取对应边距，未知底图回退为 (6,4,6,4)。</summary>
    public static (int stretch, Vector4I patch, bool tile) ResolveVirtualRowNinePatch(
        string[] framePaths, int requestedStretchFlag, Vector4I requestedPatchMargins, bool requestedTileCenter)
    {
        // Without a first frame there is nothing to stretch: no stretch, zero margins, no tiling.
        if (framePaths == null || framePaths.Length == 0 || string.IsNullOrEmpty(framePaths[0]))
        {
            return (0, Vector4I.Zero, false);
        }

        // A requested stretch flag of 0 is replaced by 3.
        var stretch = requestedStretchFlag != 0
            ? requestedStretchFlag
            : 3;
        // Zero margins mean the margins come from the table below; any other value is returned
        // unchanged.
        if (requestedPatchMargins != Vector4I.Zero)
        {
            return (stretch, requestedPatchMargins, requestedTileCenter);
        }

        // 标准深色列表行底
        const string rowBench = "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";
        // 浅色文字条
        const string lightTextBar = "res://client/assets/官服原始/c5d3a7b6bca317020f69349649bea37d4344b2e01a20b3fa57f988bd97c13b32.tp@官服原始_20261027_c5:0x0000135F:1328";
        // Only the first frame path is matched, with an exact ordinal comparison.
        var frame = framePaths[0];
        if (string.Equals(frame, rowBench, StringComparison.Ordinal))
        {
            return (stretch, new Vector4I(6, 4, 6, 4), true);
        }

        if (string.Equals(frame, lightTextBar, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.LightTextBarPatch, false);
        }

        // 横向子页签
        const string subHorizTab6 = "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384";
        if (string.Equals(frame, subHorizTab6, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.SubHorizTabPatch, false);
        }

        // 竖向页签
        const string sysVerticalTab6 = "res://client/assets/官服原始/b92c92531a5c77c4a4bef185f4a9b09e57b3b32e947c51706494769fdb7a167b.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000017:3416";
        if (string.Equals(frame, sysVerticalTab6, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.SysVerticalTabPatch, false);
        }

        // 蓝色次要按钮
        const string blueSecondaryButton = "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040";
        if (string.Equals(frame, blueSecondaryButton, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.BlueSecondaryButtonPatch, false);
        }

        // 红色按钮
        const string redButton = "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084";
        if (string.Equals(frame, redButton, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.RedButtonPatch, false);
        }

        // 金色按钮
        const string goldButton = "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228";
        if (string.Equals(frame, goldButton, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.GoldButtonPatch, false);
        }

        // 战斗列表行底（两种）
        const string battleListRowA = "res://client/assets/官服原始/03653dcc256c64c14a22e6639e93d6fc772b32bbbc185189201643870969a6e1.tp@官服原始_20261027_03:0x0000097F:1292";
        const string battleListRowB = "res://client/assets/官服原始/1971747218282ff88809a66cf13c0cc9205fbb8c2319bcca0566869fca756312.tp@官服原始_20261027_19:0x00000AA6:1292";
        if (string.Equals(frame, battleListRowA, StringComparison.Ordinal) || string.Equals(frame, battleListRowB, StringComparison.Ordinal))
        {
            return (stretch, OfficialSkinPresets.BattleListRowBgPatch, false);
        }

        // Unknown frames get margins of (6, 4, 6, 4) and keep the requested tiling.
        return (stretch, new Vector4I(6, 4, 6, 4), requestedTileCenter);
    }

    private void ApplyVirtualRowStyle(OfficialButton btn, int dataIndex = -1)
    {
        // A check frame counts as present when a custom check colour was set or
        // OfficialSkinPresets reports a light checked frame. Without one, the checked colour falls
        // back to RowColorEnterRgb, or to RowColorRgb when that is 0, and selected rows use the
        // normal edge length.
        var hasCheckFrame = _hasCustomRowColorCheckRgb || OfficialSkinPresets.UsesLightCheckedFrame(VirtualRowFrames);
        var checkRgb = hasCheckFrame
            ? _rowColorCheckRgb
            : (RowColorEnterRgb != 0 ? RowColorEnterRgb : RowColorRgb);
        var checkEdge = hasCheckFrame ? RowEdgeLenCheck : RowEdgeLen;
        var baseRgb = RowColorRgb;
        // During pool creation dataIndex is -1, so the resolver is used only when binding real
        // items.
        if (dataIndex >= 0 && RowColorRgbResolver != null)
        {
            var resolved = RowColorRgbResolver(dataIndex);
            if (resolved > 0)
            {
                baseRgb = resolved;
            }
        }
        // Runs after the resolver, so resolver results equal to either listed colour are swapped
        // as well.
        if (RowDistinctHoverWhenUnselected)
        {
            const int legacyBaseGreen = 0x168A2E;
            const int skinBaseGreen = 0x0E7A2B;
            const int hoverGreen = 0x6DF33A;
            if (baseRgb == legacyBaseGreen || baseRgb == skinBaseGreen)
            {
                baseRgb = hoverGreen;
            }
        }
        btn.DistinctHoverWhenUnselected = RowDistinctHoverWhenUnselected;
        btn.FontSize = RowFontSize;
        btn.ColorRgb = baseRgb;
        btn.ColorEnterRgb = RowColorEnterRgb;
        btn.ColorCheckRgb = checkRgb;
        btn.EdgeColorRgb = RowEdgeColorRgb;
        // Selected and unselected rows share one edge colour; only the edge length differs.
        btn.EdgeColorCheckRgb = RowEdgeColorRgb;
        btn.EdgeLen = RowEdgeLen;
        btn.EdgeLenCheck = checkEdge;
    }

    private void OnPooledRowClicked(int poolSlot)
    {
        if (poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return;
        // Reads the item bound at click time, since the slot may have been rebound after the
        // handler was wired.
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0) return;
        if (RowDisabledResolver != null && RowDisabledResolver(idx)) return;
        // The setter refreshes rows only when the index changes; the explicit UpdateVirtualRows
        // below refreshes them in every case before RowActivated is sent.
        SelectedItemIndex = idx;
        UpdateVirtualRows();
        EmitSignal(SignalName.RowActivated, idx);
    }

    /// <summary>右键池行：发出 <see cref="RowRightClicked"/> 并吞掉事件。</summary>
    private void OnPooledRowGuiInput(int poolSlot, Control rowCtrl, InputEvent @event)
    {
        // Only right-button presses are handled here; left clicks arrive through Activated.
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Right)
        {
            return;
        }

        if (poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return;
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0) return;
        if (RowDisabledResolver != null && RowDisabledResolver(idx)) return;
        EmitSignal(SignalName.RowRightClicked, idx, mb.CtrlPressed);
        // Consumes the event on the row so it goes no further.
        rowCtrl.AcceptEvent();
    }

    private void ClearHoveredSlot()
    {
        if (_hoveredSlot < 0)
        {
            return;
        }

        _hoveredSlot = -1;
        EmitSignal(SignalName.RowHoverExited);
    }

    private void OnPooledRowMouseEntered(int poolSlot, Control rowCtrl)
    {
        if (poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return;
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0 || rowCtrl == null || !GodotObject.IsInstanceValid(rowCtrl)) return;
        _hoveredSlot = poolSlot;
        EmitSignal(SignalName.RowHovered, idx, new Rect2(rowCtrl.GlobalPosition, rowCtrl.Size));
    }

    private void OnPooledRowMouseExited(int poolSlot)
    {
        // Ignored when another slot already owns the hover, for example when the new row's enter
        // arrives before the old row's exit.
        if (poolSlot < 0 || _hoveredSlot != poolSlot) return;
        _hoveredSlot = -1;
        EmitSignal(SignalName.RowHoverExited);
    }

    // ===== 虚拟行拖放 =====
    private Variant OnPooledRowGetDragData(int poolSlot)
    {
        // Returning a default Variant offers no drag data, so Godot starts no drag.
        if (RowDragDataProvider == null || poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return default;
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0) return default;
        return RowDragDataProvider(idx);
    }

    private bool OnPooledRowCanDropData(int poolSlot, Variant data)
    {
        if (RowCanDropResolver == null || poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return false;
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0) return false;
        return RowCanDropResolver(idx, data);
    }

    private void OnPooledRowDropData(int poolSlot, Variant data)
    {
        if (RowDropHandler == null || poolSlot < 0 || poolSlot >= _poolBoundIndex.Count) return;
        var idx = _poolBoundIndex[poolSlot];
        if (idx < 0) return;
        RowDropHandler(idx, data);
    }

    /// <summary>
    /// Keeps children within a 4-pixel margin of the viewport. At offset 100 with a 200-pixel view
    /// the band is 96 to 304: a child at y 300 stays visible and one at y 310 is hidden.
    /// </summary>
    private void CullStaticChildren()
    {
        var top = _scrollOffset - 4f;
        var bottom = _scrollOffset + Size.Y + 4f;
        // Rebuilt on every pass, so it holds only the children hidden by the latest cull.
        _culledHidden.Clear();
        foreach (var kv in _staticBaseVisible)
        {
            if (!GodotObject.IsInstanceValid(kv.Key)) continue;
            // A child its owner hid stays hidden whatever its position.
            if (!kv.Value) { kv.Key.Visible = false; continue; }
            var y = kv.Key.Position.Y;
            // A height of at least 1 gives zero-height children a span, so they are culled like
            // any other.
            var h = Math.Max(1f, kv.Key.Size.Y);
            kv.Key.Visible = (y + h) >= top && y <= bottom;
            if (!kv.Key.Visible) _culledHidden.Add(kv.Key);
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.WheelUp)
            {
                ScrollToOffset(_scrollOffset - ScrollStep);
                // Consuming wheel events keeps parent scroll containers from scrolling too; other
                // input passes through.
                AcceptEvent();
            }
            else if (mb.ButtonIndex == MouseButton.WheelDown)
            {
                ScrollToOffset(_scrollOffset + ScrollStep);
                AcceptEvent();
            }
        }
    }

    public override void _Notification(int what)
    {
        // A list that is hidden or leaves the tree sends RowHoverExited, so listeners drop a hover
        // for a row no longer shown.
        if (what == NotificationVisibilityChanged)
        {
            if (!IsVisibleInTree())
            {
                ClearHoveredSlot();
            }

            return;
        }

        if (what == NotificationExitTree)
        {
            ClearHoveredSlot();
            return;
        }

        // The pool size depends on the height, so a resize rebuilds any existing pool and then
        // measures again.
        if (what == NotificationResized && IsNodeReady())
        {
            if (_pool.Count > 0) RebuildVirtualPool();
            RefreshScrollMetrics();
        }
    }
}
