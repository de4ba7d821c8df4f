/*
 * Builds a row or column of OfficialButton tabs from Captions, keeps the selection off locked
 * tabs, and shows the page content bound to the selected tab. RebuildButtons creates one button
 * per caption from a shared packed scene. It wires each button's Activated event to TryActivateTab
 * and its GuiInput event to OnTabButtonGuiInput. A user selection runs TryActivateTab, then
 * SelectTab, then updates the button states, calls ApplyPageBindings and emits TabSelected. Locked
 * tabs are disabled and cannot be selected, and clicking one emits LockedTabClicked instead.
 * ApplyPageBindings toggles node groups under a scope node, applies a state name, and instantiates
 * lazy pages once per index, caching them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官方风格的页签组 (OfficialTabGroup)。
/// 负责一组水平或垂直排列的 OfficialButton，处理选中状态互斥 (RadioButton 模式)、
/// 发出选中信号 (TabSelected)，并且支持页面节点组 (PageNodeGroups) 联动显示。
/// </summary>
[GlobalClass]
public partial class OfficialTabGroup : Control
{
    /// <summary>
    /// 页签按钮场景的资源路径。
    /// </summary>
    private const string TabBtnScene = "res://client/scripts/ui/official_kit/OfficialButton.tscn";

    /// <summary>选项卡按钮的文本标题列表。</summary>
    private string[] _captions = System.Array.Empty<string>();
    /// <summary>
    /// 选项卡按钮的文本标题集。
    /// 修改时将自动重建所有的按钮实例。
    /// </summary>
    [Export]
    public string[] Captions
    {
        get => _captions;
        set
        {
            // A null value becomes an empty array, so later Length checks never see null. The
            // rebuild runs only after the node is ready, because _Ready does the first build, and
            // not while RebuildButtons is already running.
            _captions = value ?? System.Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh) RebuildButtons();
        }
    }

    /// <summary>选项卡按钮的底图贴图路径列表。</summary>
    private string[] _framePaths = System.Array.Empty<string>();
    /// <summary>
    /// 选项卡按钮的底图纹理路径集。修改时将重建所有按钮。
    /// </summary>
    [Export]
    public string[] FramePaths
    {
        get => _framePaths;
        set
        {
            // Same rule as Captions; a rebuild hands this array to every new button.
            _framePaths = value ?? System.Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh) RebuildButtons();
        }
    }

    /// <summary>布局方向。0 表示水平排列 (横向的选项卡)，1 表示垂直排列。</summary>
    [Export] public int Direction { get; set; }
    /// <summary>按钮之间的像素间距。</summary>
    [Export] public int InterGap { get; set; } = 4;
    /// <summary>按钮的独立固定大小尺寸。</summary>
    [Export] public Vector2 ButtonSize { get; set; } = Vector2.Zero;
    /// <summary>背景图片的拉伸控制方式。</summary>
    [Export] public int StretchFlag { get; set; } = 1;
    /// <summary>拉伸时的补丁图片边缘切片边距（上、右、下、左）。</summary>
    [Export] public Vector4I PatchMargins { get; set; } = Vector4I.Zero;
    /// <summary>拉伸九宫格时，是否将中间区域平铺。</summary>
    [Export] public bool TileCenter { get; set; }

    /// <summary>标题文本的字体资源路径。</summary>
    [Export] public string FontPath { get; set; } = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
    /// <summary>标题文本的字体大小。</summary>
    [Export] public int FontSize { get; set; } = 16;
    /// <summary>标题文本的字间距。</summary>
    [Export] public int FontSpace { get; set; }
    /// <summary>标题文本的偏移坐标。</summary>
    [Export] public Vector2 CaptionOffset { get; set; } = Vector2.Zero;
    /// <summary>标题文本的对齐方式。</summary>
    [Export] public int CaptionAlign { get; set; }

    /// <summary>默认的标题文本颜色。</summary>
    [Export] public int ColorRgb { get; set; } = 0xFFFFFF;
    /// <summary>鼠标悬浮时的标题文本颜色。</summary>
    [Export] public int ColorEnterRgb { get; set; }
    /// <summary>选中时的标题文本颜色。</summary>
    [Export] public int ColorCheckRgb { get; set; }
    /// <summary>禁用时的标题文本颜色。</summary>
    [Export] public int ColorDisableRgb { get; set; }

    /// <summary>默认的基础边框颜色。</summary>
    [Export] public int EdgeColorRgb { get; set; } = 0xFFFFFF;
    /// <summary>选中时的边框颜色。</summary>
    [Export] public int EdgeColorCheckRgb { get; set; } = 0xFFFFFF;
    /// <summary>鼠标悬浮时的边框颜色。</summary>
    [Export] public int EdgeColorEnterRgb { get; set; }

    /// <summary>未选中时的边框长度（高亮条长度）。</summary>
    [Export] public int EdgeLen { get; set; }
    /// <summary>选中时高亮边框的长度。</summary>
    private int _edgeLenCheck = -1;
    [Export] public int EdgeLenCheck
    {
        get => _edgeLenCheck;
        set
        {
            // An unchanged value skips the loop. Otherwise the new length is pushed to every
            // existing button, so the highlight changes without a rebuild.
            if (_edgeLenCheck == value) return;
            _edgeLenCheck = value;
            if (IsNodeReady() && !_inRefresh)
                for (var i = 0; i < _buttons.Count; i++)
                    _buttons[i].EdgeLenCheck = _edgeLenCheck;
        }
    }

    /// <summary>
    /// 当前选中的选项卡索引。修改时将自动向按钮同步选中状态。
    /// </summary>
    private int _selectedIndex;
    [Export]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Selecting a locked index is silently ignored, while negative values pass so -1 can
            // mean no selection. This setter only syncs button visuals; page bindings and
            // TabSelected come from SelectTab.
            if (value >= 0 && _lockedTabs.Contains(value)) return;
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            if (IsNodeReady() && !_inRefresh)
                for (var i = 0; i < _buttons.Count; i++)
                    _buttons[i].SetSelectedState(!_lockedTabs.Contains(i) && i == _selectedIndex);
        }
    }

    /// <summary>页面绑定节点组的相对路径。指向控制这些页面的根结点或容器节点。</summary>
    [Export] public string PageScopePath { get; set; } = "..";
    /// <summary>页面节点组字符串数组。控制每一个状态该显示哪些组节点。</summary>
    [Export] public string[] PageNodeGroups { get; set; } = System.Array.Empty<string>();
    /// <summary>页面切换时要应用的状态机状态名数组。</summary>
    [Export] public string[] PageStateNames { get; set; } = System.Array.Empty<string>();
    /// <summary>页面仅在第一次激活前懒加载的场景资源。</summary>
    [Export] public string[] LazyPageScenes { get; set; } = System.Array.Empty<string>();
    /// <summary>懒加载子页面尺寸规格，格式为“锚点左,锚点上,锚点右,锚点下,偏移左,偏移上,偏移右,偏移下”。</summary>
    [Export] public string[] LazyPageRectSpecs { get; set; } = System.Array.Empty<string>();

    /// <summary>当前管理的 OfficialButton 实例列表。</summary>
    private readonly List<OfficialButton> _buttons = new();
    /// <summary>共享的页签按钮 PackedScene 缓存。</summary>
    private static PackedScene? _sharedButtonScene;
    /// <summary>懒加载页面的实例化副本缓存映射表。</summary>
    private readonly Dictionary<int, Control> _lazyInstances = new();

    /// <summary>防重入标记。防止在刷新按钮过程中由于状态联动导致递归调用 RefreshButtons。</summary>
    private bool _inRefresh;

    /// <summary>
    /// 当页签选中时发射的信号。传递索引参数。
    /// </summary>
    [Signal]
    public delegate void TabSelectedEventHandler(int index);

    /// <summary>
    /// Indices of disabled, unselectable tabs; entries may exceed the current button count and are
    /// kept across rebuilds.
    /// </summary>
    private readonly HashSet<int> _lockedTabs = new();

    /// <summary>
    /// 指定页签是否处于锁定/禁用状态。
    /// </summary>
    /// <param name="index">页签索引（从 0 开始）。</param>
    public bool IsTabLocked(int index)
    {
        return _lockedTabs.Contains(index);
    }

    /// <summary>
    /// 获取当前页签的只读按钮列表。
    /// </summary>
    public IReadOnlyList<OfficialButton> Buttons => _buttons;

    /// <summary>
    /// 当前锁定的页签索引集合。
    /// </summary>
    public IReadOnlyCollection<int> LockedTabs => _lockedTabs;

    /// <summary>
    /// 设置锁定页签集合。
    /// </summary>
    /// <param name="lockedIndices">需要锁定的页签索引列表。</param>
    public void SetLockedTabs(IReadOnlyCollection<int>? lockedIndices)
    {
        // The set is replaced, not merged, and negative indices are dropped.
        _lockedTabs.Clear();
        if (lockedIndices != null)
            foreach (var idx in lockedIndices)
                if (idx >= 0) _lockedTabs.Add(idx);

        // Buttons are updated first so a selected locked button is cleared before a new tab is
        // picked; the switch emits TabSelected only once the node is ready.
        ApplyLockedTabStates();
        EnsureValidSelectionAfterLockChange(IsNodeReady());
    }

    private int FindFirstUnlockedTabIndex()
    {
        // Before buttons exist, the caption count is used instead. Example: 3 captions with {0,1}
        // locked returns 2; all locked returns -1.
        var count = _buttons.Count > 0 ? _buttons.Count : Captions?.Length ?? 0;
        for (var i = 0; i < count; i++)
            if (!_lockedTabs.Contains(i))
                return i;
        return -1;
    }

    /// <summary>
    /// 锁定状态变化后，若当前选中位于锁定页或尚无有效选中，则自动选中第一个可用页。
    /// <para>
    /// <paramref name="emitSignalOnSwitch"/>：为 <c>true</c> 时发射 <see cref="TabSelected"/>；
    /// <c>false</c> 时不发射信号（首帧 <c>_Ready</c> 路径）。
    /// </para>
    /// </summary>
    private void EnsureValidSelectionAfterLockChange(bool emitSignalOnSwitch)
    {
        var count = _buttons.Count > 0 ? _buttons.Count : Captions?.Length ?? 0;
        if (count <= 0) return;

        // invalid means the selection sits on a locked tab; needPick means nothing is selected but
        // some tab is free. A non-negative index past the end is neither, so it is kept.
        var invalid = _selectedIndex >= 0 && _lockedTabs.Contains(_selectedIndex);
        var needPick = _selectedIndex < 0 && FindFirstUnlockedTabIndex() >= 0;
        if (!invalid && !needPick) return;

        // The field is written directly to bypass the setter's lock check and equality shortcut;
        // the result is -1 when every tab is locked.
        var first = FindFirstUnlockedTabIndex();
        _selectedIndex = first;
        for (var i = 0; i < _buttons.Count; i++)
        {
            if (_buttons[i] == null || !GodotObject.IsInstanceValid(_buttons[i])) continue;
            _buttons[i].SetSelectedState(!_lockedTabs.Contains(i) && i == _selectedIndex);
        }
        // Before the node is ready, only the field and buttons change; _Ready applies the page
        // bindings later.
        if (!IsNodeReady()) return;
        ApplyPageBindings(_selectedIndex);
        if (emitSignalOnSwitch && _selectedIndex >= 0)
            EmitSignal(SignalName.TabSelected, _selectedIndex);
    }

    public bool TryActivateTab(int index)
    {
        // The index must map to an existing button. A locked tab reports through LockedTabClicked
        // and returns false, so callers can tell a refusal apart.
        if (index < 0 || index >= _buttons.Count) return false;
        if (_lockedTabs.Contains(index))
        {
            EmitSignal(SignalName.LockedTabClicked, index);
            return false;
        }

        // The tab sound plays only on a real change. Clicking the current tab still runs
        // SelectTab, which reapplies the bindings and emits TabSelected again.
        if (index != SelectedIndex)
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_tab_change");

        SelectTab(index);
        return true;
    }


    /// <summary>
    /// Pushes the lock set onto the buttons: locked ones get the fallback disabled colour when none
    /// is set, lose their selection and are disabled; unlocked ones are re-enabled.
    /// </summary>
    private void ApplyLockedTabStates()
    {
        for (var i = 0; i < _buttons.Count; i++)
        {
            var btn = _buttons[i];
            if (btn == null || !GodotObject.IsInstanceValid(btn)) continue;

            var locked = _lockedTabs.Contains(i);
            if (locked && btn.ColorDisableRgb == 0)
                btn.ColorDisableRgb = 0x8A847C;
            if (locked && btn.IsSelected)
                btn.SetSelectedState(false);
            btn.SetDisabledState(locked);
        }
    }

    /// <summary>
    /// Catches left clicks on locked tabs here because the disabled button is not relied on to
    /// raise Activated. Press and release are both accepted, so nothing behind reacts, but only the
    /// press emits, giving one signal per click.
    /// </summary>
    private void OnTabButtonGuiInput(int index, OfficialButton btn, InputEvent @event)
    {
        if (!_lockedTabs.Contains(index)) return;
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;

        btn.AcceptEvent();
        if (mb.Pressed)
            EmitSignal(SignalName.LockedTabClicked, index);
    }

    /// <summary>
    /// 锁定页签被点击时发射的信号。传递被点击的页签索引。
    /// </summary>
    [Signal]
    public delegate void LockedTabClickedEventHandler(int index);

    public override void _Ready()
    {
        // The container ignores the mouse so gaps between buttons pass clicks through; the child
        // buttons still get input.
        MouseFilter = MouseFilterEnum.Ignore;

        // The first pass corrects the selection using the caption count, so buttons are built with
        // the right selected state.
        EnsureValidSelectionAfterLockChange(emitSignalOnSwitch: false);

        RebuildButtons();

        // The second pass rechecks against the real button count. Neither pass emits, since this
        // is the initial state.
        EnsureValidSelectionAfterLockChange(emitSignalOnSwitch: false);

        // scope 尚未就绪时，等其 Ready 后再应用一次页面绑定。
        var scope = string.IsNullOrEmpty(PageScopePath)
            ? GetParent()
            : GetNodeOrNull(PageScopePath);
        // If the scope is not ready, the bindings wait for its Ready event so the group nodes and
        // StateBinding exist. The handler unsubscribes itself so it runs once, and it reads
        // SelectedIndex at that moment.
        if (scope != null && !scope.IsNodeReady())
        {
            void OnScopeReady()
            {
                scope.Ready -= OnScopeReady;
                ApplyPageBindings(SelectedIndex);
            }

            scope.Ready += OnScopeReady;
            return;
        }

        ApplyPageBindings(SelectedIndex);
    }

    /// <summary>
    /// 重新构造和反映当前的页签按钮建结构。
    /// 采用预加载场景实例化，并刷新尺寸、位置、样式和锁定。
    /// </summary>
    public void RebuildButtons()
    {
        // The guard stays raised for the whole build and the finally block clears it, including on
        // early returns.
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            // QueueFree defers deletion, so old buttons stay children until then; clearing the
            // list right away makes indices refer only to the new buttons.
            foreach (var btn in _buttons)
                if (GodotObject.IsInstanceValid(btn)) btn.QueueFree();

            _buttons.Clear();

            if (Captions == null || Captions.Length == 0)
                return;

            // The scene is loaded once and shared by all tab groups through the static field; if
            // loading fails, the group is left with no buttons.
            _sharedButtonScene ??= ResourceLoader.Load<PackedScene>(TabBtnScene, null, ResourceLoader.CacheMode.Reuse);
            if (_sharedButtonScene == null) return;

            var num = Captions.Length;

            for (var i = 0; i < num; i++)
            {
                var captured = i; // 闭包捕获安全
                var btn = _sharedButtonScene.Instantiate<OfficialButton>();
                btn.Name = $"TabButton{i}";

                // — 布局属性 —
                btn.Size = ButtonSize;

                // 计算位置：Direction 为 1 时纵向排列，否则横向排列
                btn.Position = Direction == 1
                    ? new Vector2(0, i * (ButtonSize.Y + InterGap))
                    : new Vector2(i * (ButtonSize.X + InterGap), 0);

                // — 样式属性 —
                btn.FramePaths = FramePaths;
                // Example: ButtonSize (120,40) with InterGap 4 places horizontal tab 2 at x =
                // 2*(120+4) = 248, and vertical tab 2 at y = 88. Any Direction other than 1 is
                // horizontal.
                btn.StretchFlag = StretchFlag;
                btn.PatchMargins = PatchMargins;
                btn.TileCenter = TileCenter;

                // — 核心按钮属性 —
                var lockedTab = _lockedTabs.Contains(i);
                btn.CheckMode = 2;
                // A locked tab is never shown selected, even when SelectedIndex points at it.
                btn.IsSelected = !lockedTab && i == SelectedIndex;
                btn.IsDisabled = lockedTab;
                btn.CaptionText = Captions[i];
                btn.FontPath = FontPath;
                btn.FontSize = FontSize;
                btn.FontSpace = FontSpace;
                btn.CaptionOffset = CaptionOffset;
                btn.CaptionAlign = CaptionAlign;

                // — 颜色状态 —
                btn.ColorRgb = ColorRgb;
                btn.ColorEnterRgb = ColorEnterRgb;
                btn.ColorCheckRgb = ColorCheckRgb;
                // Zero means unset and falls back to the same gray ApplyLockedTabStates uses.
                btn.ColorDisableRgb = ColorDisableRgb != 0
                    ? ColorDisableRgb
                    : 0x8A847C;

                // — 边框设定 (导航风格高亮线条) —
                btn.EdgeColorRgb = EdgeColorRgb;
                btn.EdgeColorCheckRgb = EdgeColorCheckRgb;
                btn.EdgeColorEnterRgb = EdgeColorEnterRgb;
                btn.EdgeLen = EdgeLen;
                btn.EdgeLenCheck = EdgeLenCheck;

                // — 禁止通用按钮音效 —
                btn.ClickSfxEvent = "";

                // Clicks route through TryActivateTab so the lock check and tab sound apply; the
                // button's own click sound was cleared above. Each lambda uses the per-iteration
                // copy of the index.
                btn.Activated += () => TryActivateTab(captured);
                btn.GuiInput += e => OnTabButtonGuiInput(captured, btn, e);

                AddChild(btn);
                _buttons.Add(btn);
            }
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>
    /// 程序化地指定选中某个编号的页签。
    /// </summary>
    /// <param name="index">页签索引。</param>
    public void SelectTab(int index)
    {
        // Out-of-range and locked indices are ignored without a signal.
        if (index < 0 || index >= _buttons.Count)
            return;
        if (_lockedTabs.Contains(index))
            return;

        // The explicit loop repeats the visual sync because the setter returns early when the
        // index is unchanged or the node is not ready.
        SelectedIndex = index;
        for (var i = 0; i < _buttons.Count; i++)
            _buttons[i].SetSelectedState(!_lockedTabs.Contains(i) && i == index);

        // Bindings are applied before the signal, so listeners see the pages already switched.
        ApplyPageBindings(index);
        EmitSignal(SignalName.TabSelected, index);
    }

    /// <summary>
    /// 根据活动页签索引，刷新受当前页签管控的页面组件显示状态。
    /// </summary>
    /// <param name="activeIndex">当前活动的页签索引。</param>
    private void ApplyPageBindings(int activeIndex)
    {
        // An empty path means the parent, as does the default "..". A missing scope leaves every
        // page untouched.
        var scope = string.IsNullOrEmpty(PageScopePath) ? GetParent() : GetNodeOrNull(PageScopePath);
        if (scope == null)
        {
            return;
        }

        // 按绑定的 PageNodeGroups 显示和隐藏不同绑定页面
        if (PageNodeGroups != null && PageNodeGroups.Length > 0)
        {
            // Inactive groups are hidden first and the active one is shown last, so a node listed
            // in both ends visible. Example: groups ["A","B|!C"] with active 0 hides B, shows C
            // through the negation, then shows A. With -1 every group is hidden.
            for (var i = 0; i < PageNodeGroups.Length; i++)
            {
                if (i != activeIndex)
                    SetGroupVisibility(scope, PageNodeGroups[i], false);
            }

            if (activeIndex >= 0 && activeIndex < PageNodeGroups.Length)
                SetGroupVisibility(scope, PageNodeGroups[activeIndex], true);
        }

        // 如果绑定页面带有 OfficialStateBinding，则切换状态
        if (PageStateNames != null && activeIndex >= 0 && activeIndex < PageStateNames.Length
                                   && !string.IsNullOrEmpty(PageStateNames[activeIndex]))
        {
            // Only a node named StateBinding directly under the scope is used; if it is absent, or
            // the state name is empty, nothing happens.
            var binding = scope.GetNodeOrNull<OfficialStateBinding>("StateBinding");
            binding?.ApplyState(PageStateNames[activeIndex]);
        }

        // 懒加载场景资源
        if (LazyPageScenes != null && LazyPageScenes.Length > 0)
        {
            // Every cached lazy page except the active one is hidden; freed instances are skipped.
            foreach (var kv in _lazyInstances)
                if (kv.Key != activeIndex && GodotObject.IsInstanceValid(kv.Value))
                    kv.Value.Hide();

            if (activeIndex >= 0 && activeIndex < LazyPageScenes.Length
                                 && !string.IsNullOrEmpty(LazyPageScenes[activeIndex]))
            {
                // The page is instantiated on first activation, or again if the earlier instance
                // was freed. Elapsed ticks are converted to milliseconds, ticks*1000/Frequency,
                // and added to the profiling total.
                if (!_lazyInstances.TryGetValue(activeIndex, out var pageCtrl) || !GodotObject.IsInstanceValid(pageCtrl))
                {
                    var ts = Stopwatch.GetTimestamp();
                    var ps = ResourceLoader.Load<PackedScene>(LazyPageScenes[activeIndex], null,
                        ResourceLoader.CacheMode.Reuse);
                    if (ps != null)
                    {
                        pageCtrl = ps.Instantiate<Control>();
                        // The layout spec is applied before AddChild, so the page enters the tree
                        // already positioned.
                        if (LazyPageRectSpecs != null && activeIndex < LazyPageRectSpecs.Length)
                            ApplyPageRectSpec(pageCtrl, LazyPageRectSpecs[activeIndex]);
                        OfficialKitAssets.ProfileSubpageInstMs +=
                            (Stopwatch.GetTimestamp() - ts) * 1000.0 / Stopwatch.Frequency;
                        scope.AddChild(pageCtrl);
                        _lazyInstances[activeIndex] = pageCtrl;
                    }
                }
                // If the scene failed to load, pageCtrl is null and nothing is shown, and the load
                // is retried on the next activation.
                pageCtrl?.Show();
            }
        }
    }

    /// <summary>
    /// 批量控制带特定名称组前缀的节点可见性（!组名 语法取反）。
    /// </summary>
    /// <param name="scope">节点搜索的父节点。</param>
    /// <param name="groupSpec">节点组匹配串，支持管道符分隔和感叹号取反。</param>
    /// <param name="visible">是否可见。</param>
    private static void SetGroupVisibility(Node scope, string groupSpec, bool visible)
    {
        if (string.IsNullOrEmpty(groupSpec)) return;
        // '|' separates node paths, empty pieces are dropped, and a leading '!' inverts. Example:
        // "Page1|!Cover" with visible true shows Page1 and hides Cover. Only CanvasItem nodes are
        // affected.
        foreach (var t in groupSpec.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var negate = t.StartsWith('!');
            var nodePath = negate ? t.Substring(1) : t;
            if (scope.GetNodeOrNull(nodePath) is CanvasItem ci)
                ci.Visible = negate ? !visible : visible;
        }
    }

    /// <summary>
    /// 应用懒加载页面的预设布局规范（锚点坐标和偏移像素值）。
    /// </summary>
    /// <param name="pageCtrl">动态实例化的页面根控件。</param>
    /// <param name="spec">以逗号分隔的布局参数字符串。</param>
    private static void ApplyPageRectSpec(Control pageCtrl, string spec)
    {
        // Eight numbers set anchors and then offsets in left, top, right, bottom order. Invariant
        // culture makes "0.5" parse the same in any locale.
        if (string.IsNullOrEmpty(spec)) return;
        var f = spec.Split(',');
        if (f.Length == 8
            && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var al)
            && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var at2)
            && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ar)
            && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ab)
            && float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var ol)
            && float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var otp)
            && float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var or)
            && float.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var ob))
        {
            pageCtrl.AnchorLeft = al;
            pageCtrl.AnchorTop = at2;
            pageCtrl.AnchorRight = ar;
            pageCtrl.AnchorBottom = ab;
            pageCtrl.OffsetLeft = ol;
            pageCtrl.OffsetTop = otp;
            pageCtrl.OffsetRight = or;
            pageCtrl.OffsetBottom = ob;
            return;
        }

        // Four numbers give position x,y and size w,h, applied only if width or height is
        // positive. Example: "10,20,300,0" gives position (10,20) and size (300,0). Any other
        // count or a parse failure keeps the page's own layout.
        if (f.Length == 4
            && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
            && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py)
            && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pw)
            && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ph)
            && (pw > 0 || ph > 0))
        {
            pageCtrl.Position = new Vector2(px, py);
            pageCtrl.Size = new Vector2(pw, ph);
        }
    }
}
