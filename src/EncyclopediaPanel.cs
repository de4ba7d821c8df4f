/*
 * Builds and drives a draggable encyclopedia window: a tab strip across the top, a search box and
 * category list on the left, and on the right a dark inset with a scroll container, an item grid
 * and two state tab bars that show only on skill and status tabs. Tab data comes from
 * EncyclopediaData.Tabs. When it is empty on open, the config is fetched asynchronously and the
 * tab strip is rebuilt; a config reload clears the group cache and either rebuilds the tabs or
 * re-renders the current one. SelectTab is the central dispatch. It starts any lazy catalog load,
 * sizes the right area and hands pet and status tabs to their own renderers. For every other tab
 * it regroups categories, picks a visible category and refreshes the suggestions, the category
 * list and the grid. _tabIdx, _categoryId, _petSearch and _skillState are shared by all these
 * paths, and ItemMatchesSearch and CatHasMatch combine the search text and state filter to decide
 * what is visible.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// WINDOW id=23 游戏百科窗口
/// 历史「百科數據相關」节点在资料库移除；窗口保留为独立面板（无通道规则）。
/// 6 个 tab：召唤兽 / 技能 / 装备 / 锻造 / 灵饰 / 玉魄
/// 数据层优先读 client/data/encyclopedia_*.json，缺失/解析失败回退内置静态数据（EncyclopediaData）
/// </summary>
public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready and used as the key for every window-manager lookup in
    /// OpenSummonQuery.
    /// </summary>
    public const int WINDOW_ID = 23;

    // 圆角大卡 850×650（原 1102/800，全窗体等比缩放约 76.9%）
    private const int PANEL_W = 850;
    private const int PANEL_H = 650;
    private const int TOP_CHROME_H = 38;
    private const int TAB_BTN_H = 28;
    private const int STATE_BAR_H = 24;
    private const int TAB_GAP = 4;
    /// <summary>
    /// 850 - 2×24 = 802, so the tab strip and the gold divider both start at LEFT_X and end 24 px
    /// from the right edge.
    /// </summary>
    private const int SPAN_W = 802;          // PANEL_W - 2*TAB_LEFT_X
    private const int DIVIDER_Y = 70;
    /// <summary>
    /// BODY_Y + BODY_H = 76 + 556 = 632 = PANEL_H - 18, the same bottom margin GetRightInsetBounds
    /// uses when no state bar is shown.
    /// </summary>
    private const int BODY_Y = 76;
    private const int BODY_H = 556;

    private const int LEFT_X = 24;
    private const int LEFT_W = 172;
    private const int SEARCH_H = 28;
    /// <summary>
    /// 76 + 28 + 6 = 110: the category list starts 6 px below the search box, and 110 + 522 again
    /// ends at 632.
    /// </summary>
    private const int CAT_LIST_Y = 110;
    private const int CAT_LIST_H = 522;
    private const int CAT_ROW_H = 30;
    private const int CAT_ROW_GAP = 2;
    private const int SCROLL_BAR_W = 14;

    /// <summary>
    /// 204 + 622 = 826 = PANEL_W - LEFT_X, so the right column leaves the same 24 px margin as the
    /// left one.
    /// </summary>
    private const int RIGHT_X = 204;
    private const int RIGHT_W = 622;       // PANEL_W - LEFT_X - 4 - RIGHT_X
    private const int RIGHT_INNER_PAD = 4;
    private const int ITEM_SIZE = 50;
    private const int ITEM_GAP = 4;
    private const int GRID_INNER_W = 592;  // RIGHT_W - RIGHT_INNER_PAD*2
    /// <summary>
    /// Eleven 50 px cells with ten 4 px gaps take 590 px, which fits inside 592; a twelfth column
    /// would need 644.
    /// </summary>
    private const int AUTO_COLS = 11;      // Floor((592+4)/(50+4)) = 11

    private const int JM_CELL = 44;

    private const int ATTR_ROW_H = 30;
    private const int ATTR_ROW_GAP = 2;

    /// <summary>
    /// Index into EncyclopediaData.Tabs; SelectTab stores it before validating it, so every reader
    /// re-checks its range.
    /// </summary>
    private int _tabIdx = 0;
    /// <summary>
    /// Id of the category selected in the left list; null when no category in the current tab has a
    /// match.
    /// </summary>
    private string _categoryId = null;
    private int _jingmaiLp = 0;

    /// <summary>抑制 OnPetSearchChanged 的 _Search 回调（Tab 切换/查询跳转预填时 SetText 会触发 TextChange）</summary>
    private bool _suppressSearch = false;
    /// <summary>右侧为召唤兽 图鉴页（当前 tab=pet）</summary>
    private bool _petCodexActive = false;
    /// <summary>右侧为进度总览页（当前 tab=status）</summary>
    private bool _statusCodexActive = false;

    // ==========================================
    // U2 共享骨架节点（懒建 + 动态清理）
    // ==========================================
    /// <summary>已建页签数；EncyclopediaData.Tabs.Count 变了 = 该重建页签（修 B10：原 _tabBtns==null 一次性锁死）</summary>
    private int _builtTabCount = 0;
    /// <summary>
    /// Stops overlapping config fetches while one is in flight; cleared in the finally block so a
    /// failed fetch can be retried on the next open.
    /// </summary>
    private bool _retryingEncyclopediaLoad = false;

    /// <summary>百科详情/配置静态按需懒加载 generation 计数（与 MainSkillPanel._folderLazySeq 同模式）</summary>
    private int _tabLazySeq = 0;

    /// <summary>主导航页签（B8 U2）：百科 6 页，索引对应 EncyclopediaData.Tabs</summary>
    private OfficialTabGroup _mainTabGroup;

    /// <summary>左栏搜索（B9）</summary>
    private OfficialSearchBox _searchBox;

    /// <summary>左栏分类滚动列表（OfficialScrollList）</summary>
    private OfficialScrollList _catList;
    private Action<string> _catVirtualOnSelect;
    private string _catVirtualSelectedId;

    // ==========================================
    // 右侧：状态 tab + 9-Slice 内窗 + OfficialScrollBar + 滚动容器
    // ==========================================
    /// <summary>技能栏状态 tab（OfficialTabGroup）；index 0→全部 1→已开发，与 SKILL_STATES 对齐</summary>
    private OfficialTabGroup _skillStateBar;
    /// <summary>进度总览状态 tab（OfficialTabGroup）；index 0→全部 1→已开发 2→未开发，与 STATUS_STATES 对齐</summary>
    private OfficialTabGroup _statusStateBar;
    /// <summary>
    /// These three are laid out together by UpdateRightBounds; the scroll container's own bar is
    /// never drawn and is mirrored into _rightBar instead.
    /// </summary>
    private OfficialNineSlice _rightInset;
    private ScrollContainer _rightScroll;
    private OfficialScrollBar _rightBar;
    private GridContainer _itemGrid;
    private Control _attrFillHost;
    private OfficialScrollList _attrScrollList;
    private OfficialRichText _attrH0;
    private OfficialRichText _attrH1;
    private OfficialRichText _attrH2;
    private OfficialRichText _attrH3;

    // ==========================================
    // P0-05 召唤兽整页图鉴态（tab=pet 右侧替换为图鉴翻页，按此文件 Tab 筛选 + 搜索）
    // ==========================================
    private const int PetPageSize = 96;     // 每页 12列×8行
    /// <summary>
    /// 12 columns × 8 rows = 96 = PetPageSize.
    /// </summary>
    private const int PET_COLS = 12;
    private int _petPage = 0;
    /// <summary>pet.encyclopedia 推送后 JSON 会异步刷新 → 排队 deferred 重渲（只在图鉴态生效）</summary>
    private int _petCodexPageVersion = -1;
    /// <summary>日上限守卫：图鉴收到 METERING/limit_exceeded 后设 true，背景拉取/重试链立即终止（U8）</summary>
    private bool _petCodexDailyLimited = false;
    private bool _petCodexRefreshQueued;
    // ==========================================
    // P0-04 官方原版目录分页模式（base-items + base-equip + base-jewelry → 去重 5000）
    // ==========================================
    /// <summary>官方目录整页分页游标（与 PetPageSize 分离，避免互相影响）</summary>
    private int _officialPage = 0;
    private bool _officialCatalogHooked = false;
    /// <summary>当前主卡已挂成就详情，避免目录信号刷新重复挂接。</summary>
    private EncyclopediaItem _showingOfficialDetailItem = null;


    // ==========================================
    // 状态：2026-05-27 U2 方案 A+B 接入
    // 右侧替换为状态翻页群像预览 + 下方完整属性列表
    // 仅 tab=status 启用，其它 5 tab 零改动
    // ==========================================
    // —— 客户端流程动画（P0-23：逐步 + loading，禁止自动化玩家动作/动效）——
    private bool _statusHooksBound = false;
    private long _statusPreviewSeq = 0;
    private Control _statusHost;

    /// <summary>头部状态栏：左=进度标题，右1=刷新进度信息，右2=查看属性与称谓</summary>
    private OfficialRichText _statusHeaderTitle;
    private OfficialRichText _statusHeaderHint;

    private StatusAnimStage _statusStage;

    /// <summary>Loading 区域标签（带省略号「·」递进收束）</summary>
    private OfficialRichText _statusLoadingLabel;

    /// <summary>属性列表 OfficialScrollList（详情态；widgets line 40）</summary>
    private OfficialScrollList _statusDetailList;
    /// <summary>空列表占位文本（此前为 QA 补的缺失定义）</summary>
    private OfficialRichText _statusDetailText;

    // ==========================================
    // 数据：worldclass 6 + 技能 5 阶 + 装备 9 类 + 锻造 5 + 灵饰 2 + 玉魄 4
    // 客户端 Category.cs 已删光，EncyclopediaData 是静态数据真值来源
    // ==========================================

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PANEL_W, PANEL_H);

    /// <summary>百科无容器等级</summary>
    protected override bool ShowTierBorder => false;
    /// <summary>
    /// With the border also off, no tier decoration is drawn behind the panel.
    /// </summary>
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        // Window properties are assigned ahead of base._Ready().
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();
        GameLog.D("[UI] EncyclopediaPanel._Ready");

        // FitSize and the layout log are deferred so they run after the nodes built here have
        // joined the tree.
        BuildLayout();
        CallDeferred(MethodName.FitSize);
        CallDeferred(MethodName.LogLayoutDiag);
        // Paired with the Unsubscribe in _ExitTree; without that, reloads would keep calling into
        // a freed panel.
        ConfigReloadClient.Subscribe(OnConfigReloaded);
    }

    /// <summary>
    /// Reapplies the fixed 850×650 box at the current position; called deferred from _Ready and
    /// again on every open.
    /// </summary>
    private void FitSize()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);
        SyncBackgroundNow();
    }

    private void OnConfigReloaded()
    {
        // Clearing the cache first makes BuildGroupsFor regroup from the reloaded data on the next
        // SelectTab.
        EncyclopediaData.ClearGroupCache();
        GameLog.D("[百科] 收 ConfigReloaded · 清分组缓存 + 重渲当前 tab");
        // B10（退 1 档 baseline）：配置重载时若 Tabs.Count 已变化（服务端 JSON 加 tab）→ 重建 tab 条
        if (_builtTabCount != EncyclopediaData.Tabs.Count)
        {
            // Rebuilding goes through InitTabs, which jumps to the default tab; when the count is
            // unchanged, the current tab is simply re-rendered.
            BuildTabBar();
            InitTabs();
            return;
        }
        SelectTab(_tabIdx);
    }

    private void LogLayoutDiag()
    {
        GameLog.D("[百科·布局真值] panel.Size=" + Size + " · FixedSize=" + FixedSize + " · AUTO_COLS=" + AUTO_COLS);
    }

    public override void _ExitTree()
    {
        GameLog.D("[UI] EncyclopediaPanel._ExitTree");
        // Teardown undoes what _Ready and SelectTab set up: status hooks, the catalog hook and the
        // reload subscription. The shared tooltip is hidden so it does not stay on screen.
        CleanupStatusEncyclopedia();
        UnhookOfficialCatalog();
        ConfigReloadClient.Unsubscribe(OnConfigReloaded);
        TooltipManager.Instance?.HideTooltip();
        base._ExitTree();
    }

    public override void _Input(InputEvent @event)
    {
        // A mouse press outside the search box takes focus away from its line editor, so typing no
        // longer goes into the search. Nothing happens while the panel is hidden.
        base._Input(@event);
        if (!Visible) return;
        var se = _searchBox?.InputControl?.SingleLineEditor;
        if (@event is InputEventMouseButton mb && mb.Pressed && se != null && se.HasFocus() && _searchBox != null)
        {
            if (!_searchBox.GetGlobalRect().HasPoint(mb.GlobalPosition))
            {
                se.ReleaseFocus();
            }
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        FitSize();
        GameLog.D("[UI] EncyclopediaPanel.OnOpened");
        // LayoutConfig 异步下至或首次重建时补拉/重建
        if (EncyclopediaData.Tabs.Count == 0)
        {
            RetryLoadEncyclopediaConfigAsync();
            return;
        }
        if (_builtTabCount != EncyclopediaData.Tabs.Count)
        {
            RebuildTabsAfterConfigReady();
        }
    }

    private async Task RetryLoadEncyclopediaConfigAsync()
    {
        if (_retryingEncyclopediaLoad)
            return;
        _retryingEncyclopediaLoad = true;
        try
        {
            bool ok = await StaticDataClient.EnsureEncyclopediaConfigLoadedAsync();
            // The panel may have been freed or removed from the tree during the await, so nothing
            // is touched after that.
            if (!Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;
            // Rebuilds only when the load reported success and actually produced tabs; failures
            // are logged and never rethrown.
            if (ok && EncyclopediaData.Tabs.Count > 0)
            {
                RebuildTabsAfterConfigReady();
            }
        }
        catch (Exception ex)
        {
            GameLog.E("[EncyclopediaPanel] 百科配置补拉异常: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            _retryingEncyclopediaLoad = false;
        }
    }

    private void RebuildTabsAfterConfigReady()
    {
        // Clears the group cache before building so the tab that InitTabs reselects is grouped
        // from the fresh data.
        EncyclopediaData.ClearGroupCache();
        BuildTabBar();
        InitTabs();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Stops the status preview animation so it does not keep running while the window is
        // closed.
        StopStatusPreviewAnimation();
        GameLog.D("[UI] EncyclopediaPanel.OnClosed");
        TooltipManager.Instance?.HideTooltip();
    }

    // ==========================================
    // 布局
    // ==========================================

    private void BuildLayout()
    {
        // Builds the window frame with the title and close button; the out value it returns is
        // discarded.
        OfficialModalHelper.BuildWindowChrome(this, PANEL_W, PANEL_H, "游 戏 百 科",
            OnCloseRequested, out _, 192f);

        BuildTabBar();
        CreateGoldDivider(this, "TopGoldDivider", LEFT_X, DIVIDER_Y, SPAN_W);
        BuildLeftArea();
        BuildRightArea();
        // Build order is tab strip, divider, left area, right area. InitTabs is deferred so the
        // first SelectTab runs against nodes already in the tree, and it does nothing while Tabs
        // is empty.
        CallDeferred(MethodName.InitTabs);
    }

    /// <summary>B8 U2：WaxOfficial/视频板带 ×6（召唤兽/物品/武器/防具饰品/法术/进度总览）；坏解槽 3~7 不落盘。DORSAREN 需 1280×720 视口（ADR-0003）。</summary>
    private void BuildTabBar()
    {
        // B10（退 1 档 baseline）：可重建 → 销毁旧带，按当前 Tabs.Count 重建
        if (_mainTabGroup != null && GodotObject.IsInstanceValid(_mainTabGroup))
        {
            // QueueFree removes the old strip at frame end, and the field is replaced at once, so
            // no click on the old strip reaches the new state.
            _mainTabGroup.QueueFree();
            _mainTabGroup = null;
        }

        var tabNames = EncyclopediaData.Tabs.Select(t => t.Name).ToArray();
        _builtTabCount = tabNames.Length;
        // Clamped to 1 so an empty tab list cannot divide by zero. With 6 tabs each button is (802
        // - 4×5) / 6 ≈ 130.3 px wide; with none, the width is 802.
        int n = Math.Max(1, tabNames.Length);
        float w = (SPAN_W - TAB_GAP * (n - 1)) / (float)n;
        _mainTabGroup = OfficialSkinPresets.MakeOfficialTabBar(
            tabNames,
            false, // showInnerFrame，百科原本无内板
            OnTabClicked,
            btnW: w,
            btnH: TAB_BTN_H,
            gap: TAB_GAP).Item1; // The fixed Item1 is OfficialTabGroup

        // Placed directly under the 38 px top chrome, spanning the same 802 px as the divider.
        OfficialSkinPresets.ApplyBox(_mainTabGroup, LEFT_X, TOP_CHROME_H, SPAN_W, TAB_BTN_H);
        AddChild(_mainTabGroup);
    }

    // 检查2026-05-30 (i140)：左栏改回 9‑Slice + VScrollBar（方案A）；删 PanelContainer 的 _catPanel/_catVBox
    private void BuildLeftArea()
    {
        (_catList, var catBar) = OfficialModalHelper.CreateScrollListWithBar(
            this, "Cat",
            LEFT_X, CAT_LIST_Y, LEFT_W, CAT_LIST_H, CAT_ROW_H, SCROLL_BAR_W, withDarkBackdrop: true);
        // The row colour resolver and row activation handler are attached to the list returned by
        // the helper together with its scroll bar.
        _catList.RowColorRgbResolver = ResolveCatListRowColor;
        _catList.RowActivated += OnCatListRowActivated;

        // 百科搜索框：金边 Wax 深红（与背包姓名框区分；统一走 OfficialSearchBox 组件）
        _searchBox = OfficialSkinPresets.InstantiateKit<OfficialSearchBox>(
            "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn", "LeftSearchBox");
        _searchBox.BoxWidth = LEFT_W;
        _searchBox.BoxHeight = SEARCH_H;
        _searchBox.PlaceholderText = "搜索分类 / 条目…";
        _searchBox.AutoFilterSuggestions = true;
        _searchBox.MaxVisibleSuggestions = 6;
        OfficialSkinPresets.ApplyBox(_searchBox, LEFT_X, BODY_Y, LEFT_W, SEARCH_H);
        // Typing, submitting and picking a suggestion all feed OnPetSearchChanged; a suggestion
        // passes its chosen text.
        _searchBox.SearchChanged += OnPetSearchChanged;
        _searchBox.SearchSubmitted += OnPetSearchChanged;
        _searchBox.SuggestionSelected += (_, text) => OnPetSearchChanged(text);
        AddChild(_searchBox);
    }

    private void BuildRightArea()
    {
        // 技能栏新增进度分歧状态便捷 2 tab：全部/已开发（兼容当前文案）
        int skillTabCount = SKILL_STATES.Length;
        // Splits the 622 px right width evenly; with two states each button is (622 - 4) / 2 = 309
        // px.
        float skillTabW = (RIGHT_W - TAB_GAP * (skillTabCount - 1)) / (float)skillTabCount;
        _skillStateBar = OfficialSkinPresets.MakeOfficialTabBar(
            SKILL_STATES,
            false,
            i => SetSkillState(SKILL_STATES[i]),
            btnW: skillTabW,
            btnH: STATE_BAR_H,
            gap: TAB_GAP).Item1;
        // Hidden until SelectTab shows it for a skill tab. Both state bars share the slot at y =
        // 76, and a tab's SourceType cannot be both skill and status, so at most one is visible.
        _skillStateBar.Visible = false;
        OfficialSkinPresets.ApplyBox(_skillStateBar, RIGHT_X, 76, RIGHT_W, STATE_BAR_H);
        AddChild(_skillStateBar);

        int statusTabCount = STATUS_STATES.Length;
        float statusTabW = (RIGHT_W - TAB_GAP * (statusTabCount - 1)) / (float)statusTabCount;
        _statusStateBar = OfficialSkinPresets.MakeOfficialTabBar(
            STATUS_STATES,
            false,
            i => SetStatusState(STATUS_STATES[i]),
            btnW: statusTabW,
            btnH: STATE_BAR_H,
            gap: TAB_GAP).Item1;
        _statusStateBar.Visible = false;
        OfficialSkinPresets.ApplyBox(_statusStateBar, RIGHT_X, 76, RIGHT_W, STATE_BAR_H);
        AddChild(_statusStateBar);

        _rightInset = OfficialModalHelper.CreateDarkInset(this, "RightInset",
            RIGHT_X, BODY_Y, RIGHT_W, BODY_H);

        // 官方灰导墙替代 Godot 橙轨道 ScrollBar（与背包/宠物/技能同款右侧条）
        _rightBar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(this, "RightScrollBar",
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn");
        // Dragging the custom bar scrolls the container through OnRightScrollBarRatioChanged.
        _rightBar.RatioChanged += OnRightScrollBarRatioChanged;

        _rightScroll = CreateScroll();
        _rightScroll.Name = "RightScroll";
        _rightScroll.MouseFilter = Control.MouseFilterEnum.Stop;
        _rightScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // ShowNever hides the native bar but keeps wheel and programmatic scrolling, which the
        // custom bar relies on.
        _rightScroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        AddChild(_rightScroll);

        // 原生条仅程序同步（显行处理链与背包共用），不画出 deep 细窗
        var v = _rightScroll.GetVScrollBar();
        // Any value or range change on the hidden native bar is copied into the custom bar;
        // SyncRightScrollBar sets the ratio with emit: false, so this does not loop back into
        // OnRightScrollBarRatioChanged.
        v.ValueChanged += _ => SyncRightScrollBar();
        v.Changed += SyncRightScrollBar;

        var content = CreateMargin(RIGHT_INNER_PAD + 2, 2, RIGHT_INNER_PAD + 2, 6);
        content.MouseFilter = Control.MouseFilterEnum.Ignore;
        content.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _rightScroll.AddChild(content);

        // The grid uses AUTO_COLS columns with ITEM_GAP spacing both ways and shrinks to its
        // content instead of stretching.
        _itemGrid = CreateGrid(AUTO_COLS, ITEM_GAP, ITEM_GAP);
        _itemGrid.MouseFilter = Control.MouseFilterEnum.Ignore;
        _itemGrid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        content.AddChild(_itemGrid);
        // Starts in the no-state-bar layout; SelectTab recomputes the bounds for each tab.
        UpdateRightBounds(false);
        // 状态样式 tab 在 SelectTab("状态") 时动态建（依赖 EncyclopediaData.StatusSubTabNames）
    }

    /// <summary>技能/进度持有条（24px）仅在对应百科页出现；其它页右侧内窗上缘贴近导轨，腾出的高度用于底下 ScrollList 延伸，禁止空留 48px。</summary>
    private (float top, float height) GetRightInsetBounds(bool showStateBar)
    {
        // With a state bar, top = 76 + 24 + 6 = 106 and height = 650 - 106 - 18 = 526; without
        // one, top = 76 and height = 556, equal to BODY_H.
        float top = showStateBar ? BODY_Y + STATE_BAR_H + 6 : BODY_Y;
        const float bottomPad = 18f;
        float height = PANEL_H - top - bottomPad;
        return (top, height);
    }

    /// <summary>按分歧条有无 3 档布局刷新内窗/滚动视口/回滚条（刷新品质可见性同款）。</summary>
    private void UpdateRightBounds(bool showStateBar)
    {
        var (top, h) = GetRightInsetBounds(showStateBar);
        const float barW = 14f;
        // 右缘预留 barW：与「系统中心」右区内窗+on-tab 按钮贴合同款（官方槽位待补资产）
        OfficialSkinPresets.ApplyBox(_rightInset, RIGHT_X, top, RIGHT_W, h);

        // 622 - 6 - 14 - 2 - 2 = 598 px viewport width. The height is the inset minus 8 but never
        // below 26, so a tiny inset still leaves a usable viewport.
        float vw = RIGHT_W - 6f - barW - 2f - 2f;
        float vh = Math.Max(26f, h - 8f);
        OfficialSkinPresets.ApplyBox(_rightScroll, RIGHT_X + 4, top + 4, vw, vh);

        // The bar sits 4 px inside the inset's right edge: 204 + 622 - 4 - 14 = 808.
        OfficialModalHelper.ConfigureVerticalScrollBar(
            _rightBar, RIGHT_X + RIGHT_W - 4f - barW, top + 4f, vh, barW);
        // The attribute host exists only in some views, so it is repositioned only when it is
        // present and still valid.
        if (_attrFillHost != null && GodotObject.IsInstanceValid(_attrFillHost))
            OfficialSkinPresets.ApplyBox(_attrFillHost, RIGHT_X, top, RIGHT_W, h);
        UpdateStatusHostBounds(RIGHT_X, top, RIGHT_W, h);
    }

    private void OnRightScrollBarRatioChanged(float ratio)
    {
        if (_rightScroll == null)
            return;
        var v = _rightScroll.GetVScrollBar();
        // Converts the bar ratio into pixels. With MaxValue 1000 and Page 400 the scroll range is
        // 600, so ratio 0.5 gives ScrollVertical 300; out-of-range ratios are clamped first.
        double max = Math.Max(0, v.MaxValue - v.Page);
        _rightScroll.ScrollVertical = (int)Math.Round(max * Mathf.Clamp(ratio, 0f, 1f));
    }

    private void SyncRightScrollBar()
    {
        if (_rightScroll == null || _rightBar == null)
            return;
        var v = _rightScroll.GetVScrollBar();
        double scrollMax = Math.Max(0, v.MaxValue - v.Page);
        // The thumb size is the visible fraction, clamped to at least 8 % so it stays grabbable;
        // content of range ≤ 1 shows a full thumb.
        _rightBar.PageFraction = v.MaxValue > 1 ? Mathf.Clamp((float)(v.Page / v.MaxValue), 0.08f, 1f) : 1f;
        // A scroll range of 0.5 px or less reports ratio 0 instead of dividing by a near-zero
        // value.
        _rightBar.SetScrollRatio(scrollMax > 0.5 ? (float)(v.Value / scrollMax) : 0f, emit: false);
        _rightBar.RefreshVisual();
    }

    /// <summary>技能/状态持有条处于选中时仅显示对应条目（全部=恒真）。</summary>
    private bool ItemMatchesSearch(EncyclopediaItem it)
    {
        // 技能/进度持有条 三值筛选（门派详情按 status）
        if (_skillStateBar != null && _skillStateBar.Visible && _skillState != "全部" && it.DevelopmentStatus != _skillState)
            return false;

        // 百科搜索框
        if (_petSearch.Length == 0) return true;
        string s = _petSearch.ToLowerInvariant();
        return (it.Name != null && it.Name.ToLowerInvariant().Contains(s))
            || (it.Tooltip != null && it.Tooltip.ToLowerInvariant().Contains(s));
    }

    private bool CatHasMatch(EncyclopediaCategory cat)
    {
        // 师门：与左栏虚拟行「称谓·门派名」同款扩展搜索（经脉节点 Name+Desc，不依赖详情区已选条目）
        if (IsSchoolCategory(cat.Id))
        {
            foreach (var stream in JingmaiEncyclopediaSource.GetStreams(cat.Name))
            {
                foreach (var node in stream.Nodes)
                {
                    if (_skillState != "全部" && node.DevelopmentStatus != _skillState)
                        continue;
                    if (_petSearch.Length == 0 || node.Name.Contains(_petSearch) || node.Desc.Contains(_petSearch))
                        return true;
                }
            }
        }
        foreach (var it in cat.Items)
        {
            if (ItemMatchesSearch(it)) return true;
        }
        return false;
    }

    /// <summary>
    /// Purely a prefix test on the category id; null is never a school category.
    /// </summary>
    private static bool IsSchoolCategory(string id) => id != null && id.StartsWith("skill_师门_");

    /// <summary>
    /// 技能持有三值筛选：切换技能/状态持有 tab 时原地刷新右侧（左栏 + 条目网格）。
    /// </summary>
    public void SetSkillState(string status)
    {
        // Normalises the short label so skill items are compared against 已全部开发; the status tab
        // maps it back in SetStatusState.
        if (status == "已开发")
            status = "已全部开发";
        _skillState = status;
        int skillIndex = Array.IndexOf(SKILL_STATES, _skillState);
        // The bar's selection is written only when it differs, so a call that came from the bar
        // itself does not set it again.
        if (_skillStateBar != null && skillIndex >= 0 && _skillStateBar.SelectedIndex != skillIndex)
            _skillStateBar.SelectedIndex = skillIndex;
        if (_tabIdx < 0 || _tabIdx >= EncyclopediaData.Tabs.Count)
            return;
        var td = EncyclopediaData.Tabs[_tabIdx];
        // On the status tab, the state goes to the status filter instead, with 已全部开发 turned back
        // into 已开发.
        if (td.SourceType == "status")
        {
            // 进度页头里的“已开发 / 未开发”是同一套客户端百分比/登录状态，不再单独建一套静态状态。
            SetStatusState(status == "已全部开发" ? "已开发" : status);
            return;
        }
        // Keeps the current category only if it still exists and still has matches; otherwise the
        // first matching one is taken, which may be null.
        bool curCatValid = td.Groups.SelectMany(g => g.Categories)
            .Any(c => c.Id == _categoryId && CatHasMatch(c));
        if (!curCatValid)
            _categoryId = FirstVisibleCatId(td);
        UpdateSuggestionsForTab(td);
        RefreshCatList(td);
        RefreshItemGrid();
        GameLog.I("[百科状态筛选] status=" + _skillState);
    }

    /// <summary>进度总览专用筛选：属性/称谓页头右侧。</summary>
    public void SetStatusState(string status)
    {
        // Reverse of the mapping in SetSkillState, so both entry points store the labels used by
        // STATUS_STATES.
        if (status == "已全部开发")
            status = "已开发";
        _statusState = status;
        int idx = Array.IndexOf(STATUS_STATES, _statusState);
        if (_statusStateBar != null && idx >= 0 && _statusStateBar.SelectedIndex != idx)
            _statusStateBar.SelectedIndex = idx;
        if (_tabIdx < 0 || _tabIdx >= EncyclopediaData.Tabs.Count)
            return;
        var td = EncyclopediaData.Tabs[_tabIdx];
        // The state is stored either way, but the status view is refreshed only while the status
        // tab is showing.
        if (td.SourceType != "status")
            return;
        RefreshStatusEncyclopediaOnFilterChange();
        GameLog.I("[百科状态筛选] tab=status status=" + _statusState);
    }

    /// <summary>
    /// Walks the groups in order and returns the first category with any match; null when the
    /// filters exclude everything.
    /// </summary>
    private string FirstVisibleCatId(EncyclopediaTabData tabData)
    {
        foreach (var g in tabData.Groups)
        {
            foreach (var cat in g.Categories)
            {
                if (CatHasMatch(cat))
                    return cat.Id;
            }
        }
        return null;
    }

    private void InitTabs()
    {
        if (EncyclopediaData.Tabs.Count == 0) return;
        // An out-of-range DefaultTabIdx falls back to the first tab.
        _tabIdx = EncyclopediaData.DefaultTabIdx >= 0 && EncyclopediaData.DefaultTabIdx < EncyclopediaData.Tabs.Count
            ? EncyclopediaData.DefaultTabIdx
            : 0;
        SelectTab(_tabIdx);
    }

    private void OnTabClicked(int idx)
    {
        // Clicking the active tab does nothing, which also keeps its search text.
        if (idx == _tabIdx)
            return;

        // 切页时清掉搜索框文本（含 MAIL-E22 预填的「技能：XX」查询）与搜索关键词，
        // 否则下拉/提示框文字会残留到新页签（用户反馈被动接收不应染残文字）
        if (_searchBox != null && !string.IsNullOrEmpty(_searchBox.Text))
        {
            // The flag stays raised around SetText and closing the suggestions so
            // OnPetSearchChanged ignores anything they trigger, then the keyword itself is
            // cleared.
            _suppressSearch = true;
            _searchBox.SetText("", emitChanged: false);
            _searchBox.CloseSuggestions();
            _suppressSearch = false;
        }
        _petSearch = "";

        SelectTab(idx);
        // The tab-changed signal carries the tab's Id, not its index, and is emitted only after
        // the new tab has rendered.
        GameLog.D("[EventBus] EncyclopediaTabChanged args={tabId=" + EncyclopediaData.Tabs[idx].Id + "}");
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.EncyclopediaTabChanged,
            EncyclopediaData.Tabs[idx].Id);
    }

    public void SelectTab(int idx)
    {
        // Index and strip selection are stored before the range check, so an invalid index leaves
        // them set and renders nothing.
        _tabIdx = idx;
        if (_mainTabGroup != null)
            _mainTabGroup.SelectedIndex = idx;

        if (idx < 0 || idx >= EncyclopediaData.Tabs.Count)
        {
            GameLog.E($"[EncyclopediaPanel] SelectTab idx 越界 idx={idx} tabs.count={EncyclopediaData.Tabs.Count}");
            return;
        }
        var td = EncyclopediaData.Tabs[idx];

        // 展开/收起“分歧持有条”——技能条目按进度开启/未可用（三值持有：全部/已开发/未开发）做计算筛选
        TriggerTabLazyLoadIfNeeded(idx, td.SourceType);
        bool showSkillState = td.SourceType == "skill";
        bool showStatusState = td.SourceType == "status";
        if (_skillStateBar != null)
            _skillStateBar.Visible = showSkillState;
        if (_statusStateBar != null)
            _statusStateBar.Visible = showStatusState;

        // Either state bar pushes the inset down by 30 px; other tabs get the full body height.
        UpdateRightBounds(showSkillState || showStatusState);

        _statusCodexActive = td.SourceType == "status";
        // Leaving the status tab hides its view, since the status renderer replaces the normal
        // right-side content.
        if (!_statusCodexActive)
            HideStatusEncyclopedia();

        // P0-05：召唤兽 tab = 整页图鉴翻页态（唯一真值 XsPetConfig.attr，复用 EncyclopediaCatalog）
        _petCodexActive = td.SourceType == "pet";
        // Pet and status tabs return early with their own renderers, so they skip regrouping and
        // the category list refresh below.
        if (_petCodexActive)
        {
            RenderPetCodex();
            return;
        }

        // 状态：整页专属渲（展示头部 + 进度）
        if (_statusCodexActive)
        {
            RenderStatusEncyclopedia();
            return;
        }

        // P0-04：物品 tab 按当前 FilteredCats（官方目录分页）重建 + 再拉；非 tab=物品时取消挂接
        if (td.SourceType == "item_official")
            EnsureOfficialCatalogHook();

        // Groups are rebuilt on every selection; the category id from the previous tab is kept
        // only if it exists and matches in the new groups.
        td.Groups = EncyclopediaData.BuildGroupsFor(td.SourceType);
        // 状态筛选生效后（如灵饰-已开发）保留在视图内，避免条目丢失
        bool curValid = td.Groups.SelectMany(g => g.Categories)
            .Any(c => c.Id == _categoryId && CatHasMatch(c));
        if (string.IsNullOrEmpty(_categoryId) || !curValid)
            _categoryId = FirstVisibleCatId(td);
        UpdateSuggestionsForTab(td);
        RefreshCatList(td);
        RefreshItemGrid();
    }

    private void TriggerTabLazyLoadIfNeeded(int tabIdx, string sourceType)
    {
        if (string.IsNullOrWhiteSpace(sourceType))
            return;
        string catalogKind;
        // Maps a tab's source type to the catalog it needs. Equip, forge, ling and yupo share
        // equip_config, and unknown types need none. Already-loaded catalogs are skipped.
        switch (sourceType.Trim().ToLowerInvariant())
        {
            case "pet": // 兽决 → 召唤兽
                catalogKind = "pet";
                break;
            case "skill": // 技能类
                catalogKind = "skill";
                break;
            case "jingmai": // 经脉入口
                catalogKind = "jingmai";
                break;
            case "status": // 进度页常驻索引页
                catalogKind = "status_visual";
                break;
            case "equip":
            case "forge":
            case "ling":
            case "yupo": // 装备/锻造/灵饰/玉魄
                catalogKind = "equip_config";
                break;
            default:
                catalogKind = string.Empty;
                break;
        }

        if (string.IsNullOrEmpty(catalogKind) || StaticDataClient.IsCatalogKindLoaded(catalogKind))
            return;
        // Each new lazy request bumps the sequence, so only the latest request may re-render.
        int seq = ++_tabLazySeq;
        _ = EnsureTabLazyLoadAndRefreshAsync(tabIdx, sourceType, seq);
    }

    private async Task EnsureTabLazyLoadAndRefreshAsync(int tabIdx, string sourceType, int seq)
    {
        try
        {
            bool ok = await StaticDataClient.EnsureEncyclopediaTabLoadedAsync(sourceType);
            // A failed load, or a panel freed or removed from the tree during the await, ends the
            // chain quietly.
            if (!ok || !Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;
            Godot.Callable.From(() =>
            {
                // Runs deferred on the main loop and re-renders only if the panel is still
                // visible, on the same tab, and this is the newest request. For example, switching
                // from skill to pet before the skill load finishes changes _tabIdx, so the late
                // result is dropped.
                if (!Godot.GodotObject.IsInstanceValid(this) || !Visible || _tabIdx != tabIdx || seq != _tabLazySeq)
                    return;
                EncyclopediaData.ClearGroupCache();
                SelectTab(tabIdx);
            }).CallDeferred();
        }
        catch (Exception e)
        {
            GameLog.W("[EncyclopediaPanel] 页签按需懒加载异常 tab=" + sourceType + ": " + e.Message);
        }
    }

    /// <summary>打开百科并定位到相克查询（ATT):找它的查询）：携带查「此技能的携带兽」/ 携带兽查「它会的技能」。</summary>
    public static void OpenSummonQuery(string skillName, bool carriers)
    {
        var uiMgr = UIManager.Instance;
        var wm = uiMgr.GetWindowManager();
        // Toggles only when the window or panel is not visible, so an already open encyclopedia is
        // not closed by the toggle.
        if (!wm.IsWindowVisible(WINDOW_ID) || wm.GetPanel<EncyclopediaPanel>(WINDOW_ID)?.Visible != true)
            wm.ToggleWindow(WINDOW_ID);
        var panel = wm.GetOrCreatePanel<EncyclopediaPanel>(WINDOW_ID);
        // The query is applied deferred, after the window's own open handling in this frame.
        panel.CallDeferred(MethodName.ApplySummonQuery, skillName, carriers);
        wm.FocusWindow(WINDOW_ID);
    }

    /// <summary>过滤到对应查询视图并高亮搜索词。贴技能正解②：pet 单向查询本地化于召唤兽技能大类；
    /// skill 方向在技能中心搜索（技能库本身随召唤兽登记）。走 CallDeferred 必避开窗口打开期异步建树时点（feedback_deferred_call_for_window_open_dependency）。</summary>
    private void ApplySummonQuery(string skillName, bool carriers)
    {
        // The carriers direction searches for 技能：<skill name> on the pet tab; the other direction
        // searches the bare skill name on the skill tab.
        _petSearch = carriers ? "技能：" + skillName : skillName;
        _suppressSearch = true; // SetText 会触发 TextChange → 抑制回调避免清搜索
        _searchBox?.SetText(_petSearch, emitChanged: false);
        _suppressSearch = false;
        // The pet filter is reset to 全部 so an earlier filter cannot hide the query's results.
        _petFilter = "全部";
        // 临时兽决图鉴化（看得到但不能用）：改回文件页签
        int petTab = EncyclopediaData.Tabs.FindIndex(t => t.SourceType == (carriers ? "pet" : "skill"));
        if (petTab < 0)
        {
            GameLog.W("[百科双向查询] 未找到对应页签 方向=" + (carriers ? "pet" : "skill"));
            return;
        }
        // SelectTab, unlike OnTabClicked, does not clear _petSearch, so the query's search text
        // survives the tab switch.
        SelectTab(petTab);
        // 跳到对应查询右侧对应分类（跨 pet 技能 / skill skill 分类）并刷新高亮
        if (!carriers)
        {
            // 文件召唤兽技能大类（原设计 U3）；兽决图鉴化不再用
            string hit = EncyclopediaData.Tabs[_tabIdx].Groups
                .Where(g => g.GroupName == "召唤兽技能")
                .SelectMany(g => g.Categories)
                .FirstOrDefault(c => c.Items.Any(i => (i.SourceName ?? i.Name) == skillName))?.Id;
            if (hit != null)
            {
                _categoryId = hit;
                RefreshCatList(EncyclopediaData.Tabs[_tabIdx]);
                RefreshItemGrid();
            }
        }
        GameLog.I("[百科双向查询] 技能=" + skillName + " 方向=" + (carriers ? "携带召唤兽" : "技能介绍"));
    }
}
