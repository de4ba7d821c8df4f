/*
 * Builds the HUD quest tracker from a compiled scene and fills a clipped scroll list with rows for
 * each tracked category from TaskRegistry. _Ready subscribes to events, finds the scene nodes,
 * builds the rows and defers a fit. RebuildContent creates the row controls.
 * RelayoutTrackerChildren stacks them and records their total height in _lastContentH.
 * TryFitToContent turns that height into the panel size, and _Process retries it every 0.25 s
 * while _fitDirty stays set. Entering battle hides the panel, and leaving it rebuilds the rows and
 * asks the registry to sync; countdown rows are rewritten once per wall-clock second.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Quest;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.World;

/// <summary>
/// HUD 任务追踪栏官服壳（whole-ui-19dbb81ae1fca73c5b0b69691989586e，200 宽），行高 24px。
/// </summary>
public partial class B1QuestTracker : BasePanel
{
    /// <summary>
    /// Chooses between ApplyExpandedLayout and ApplyCollapsedLayout; it starts expanded, so
    /// BuildOfficialTracker applies the expanded layout.
    /// </summary>
    private bool _expanded = true;
    private bool _locked;
    /// <summary>
    /// Set on the first drag motion; while it is true, RelayoutHudRightEdge leaves the panel where
    /// the user put it.
    /// </summary>
    private bool _userDragged;
    private bool _isDraggingPanel;
    private Vector2 _panelDragStart;
    private Vector2 _panelPosAtDrag;
    /// <summary>
    /// -1 means no fit has been applied yet, so the next TryFitToContent always resizes: its
    /// smallest total is 36 + 52 = 88, which is far more than 1 from -1.
    /// </summary>
    private float _lastFittedH = -1f;
    /// <summary>
    /// Stacked height of the content children from the last RelayoutTrackerChildren pass;
    /// RebuildContent sets it to 0 before adding rows.
    /// </summary>
    private float _lastContentH;
    /// <summary>
    /// Stays true until TryFitToContent sees a content height of at least 1, or until the panel is
    /// collapsed; while it is true, _Process retries once every FitRetryIntervalSec.
    /// </summary>
    private bool _fitDirty = true;
    private double _fitCheckAccum;
    private const double FitRetryIntervalSec = 0.25;
    /// <summary>
    /// Timer labels paired with their expiry in Unix seconds; RebuildContent fills the list and
    /// clears it again on each rebuild.
    /// </summary>
    private readonly List<(OfficialRichText Label, long ExpireUnixSec)> _countdownLabels = new();
    /// <summary>
    /// -1 can never equal the current Unix second, so the first UpdateLiveCountdowns after a
    /// rebuild always refreshes.
    /// </summary>
    private long _lastCountdownTickSec = -1;

    private const string ScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-19dbb81ae1fca73c5b0b69691989586e.tscn";

    protected override bool ShowTierBackground => false;
    protected override bool ShowTierBorder => false;

    public static B1QuestTracker Instance { get; private set; }

    /// <summary>
    /// When set, the locate button awaits this instead of QuestTianyanNetClient.LocateAsync, with
    /// the same quest id and quest key arguments.
    /// </summary>
    public static Func<int, string, Task<QuestTianyanLocateResponseDto>> TianyanLocateOverride { get; set; }

    public const int PANEL_W = 200;
    private const int TITLE_H = 36;
    private const int PAD = 8;
    /// <summary>
    /// Cap on the body height below the title; the expanded layout starts at this cap and
    /// TryFitToContent then shrinks it.
    /// </summary>
    private const int MAX_CONTENT_H = 400;

    /// <summary>
    /// Side of the square collapsed panel, which holds only the fold button.
    /// </summary>
    public const int COLLAPSED_SZ = 32;

    public bool IsExpanded => _expanded;

    /// <summary>官服新手任务 99001 在追踪栏内的超链接全局矩形。</summary>
    public bool TryGetTutorialNavLinkRect(out Rect2 globalRect, int preferredQuestId = 99001)
    {
        globalRect = default;
        if (!_expanded || !Visible || _scrollList == null || !GodotObject.IsInstanceValid(_scrollList)
            || _scrollList.ContentRoot == null)
            return false;

        Rect2 viewport = _scrollList.GetGlobalRect();
        if (viewport.Size.X <= 1f || viewport.Size.Y <= 1f)
            return false;

        string prefix = preferredQuestId > 0 ? $"TrackerTask_{preferredQuestId}_" : "TrackerTask_";
        return TryFindLinkInTrackerChildren(_scrollList.ContentRoot, viewport, prefix, out globalRect);
    }

    /// <summary>
    /// Checks children in order and returns the first visible rich-text row whose name has the
    /// prefix and whose display reports a link inside the viewport. The returned rectangle is the
    /// whole link rectangle, not the clipped one.
    /// </summary>
    private static bool TryFindLinkInTrackerChildren(Control contentRoot, Rect2 viewportRect, string namePrefix,
        out Rect2 globalRect)
    {
        globalRect = default;
        foreach (Node node in contentRoot.GetChildren(false))
        {
            if (node is not OfficialRichText rich || !GodotObject.IsInstanceValid(rich) || !rich.Visible)
                continue;
            if (!rich.Name.ToString().StartsWith(namePrefix, StringComparison.Ordinal))
                continue;
            if (rich.Display == null || !GodotObject.IsInstanceValid(rich.Display))
                continue;
            if (!rich.Display.TryGetFirstLinkGlobalRect(out Rect2 linkRect))
                continue;
            if (!linkRect.Intersects(viewportRect))
                continue;
            Rect2 clipped = linkRect.Intersection(viewportRect);
            // A link 20px tall with only 4px still inside the viewport is skipped, because the
            // visible part must be wider than 1px and at least 6px tall.
            if (clipped.Size.X <= 1f || clipped.Size.Y < 6f)
                continue;
            globalRect = linkRect;
            return true;
        }

        return false;
    }

    public override void _Ready()
    {
        // Published before base._Ready, so Instance is already set while the rest of setup runs.
        Instance = this;
        Tier = ContainerTier.T1_Core;
        IsDraggable = false;
        IsCloseable = false;
        base._Ready();

        // 隐藏容器卡片背景
        if (GetNodeOrNull<Control>("TierBackground") is { } tierBg)
            tierBg.Hide();

        // Stop lets header presses reach _GuiInput, which starts a drag from them.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = true;
        EnsureSubscriptions();
        // The scroll list has to exist before RebuildContent, because RebuildContent returns at
        // once when ContentRoot is null.
        BuildOfficialTracker();
        RebuildContent();
        // Deferred so the fit runs after this frame's setup; if label heights are still 0 at that
        // point, _Process retries it later.
        Callable.From(TryFitToContent).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Unhooks only what EnsureSubscriptions actually hooked, and clears each flag so that a
        // later EnsureSubscriptions can hook it again.
        if (_subscribedBus && UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered -= OnBattleEntered;
            UIEventBus.Instance.BattleExited -= OnBattleExited;
            _subscribedBus = false;
        }
        if (_subscribedRegistry && TaskRegistry.Instance != null)
        {
            TaskRegistry.Instance.TaskRegistryChanged -= OnTaskRegistryChanged;
            _subscribedRegistry = false;
        }
        // Cleared only when it still points here, so a tracker created later keeps its own
        // reference.
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    private OfficialDialog _dialog;
    private Control _panelContent;
    private OfficialNineSlice _titleBg;
    private OfficialNineSlice _taskBoxBg;
    private OfficialButton _btnTitleIcon;
    private OfficialRichText _titleLabel;
    private OfficialButton _btnEdit;
    private CanvasItem _animateEdit;
    private OfficialButton _btnUnfold;
    private OfficialButton _btnFold;
    private OfficialButton _btnDetail;
    private Control _panelBar;
    private OfficialNineSlice _barBg;
    private OfficialScrollBar _scrollBar;
    private OfficialScrollList _scrollList;

    /// <summary>
    /// Instantiates the scene as a child dialog, then looks up each named part with null-tolerant
    /// calls; a missing node only disables the feature that uses it. The scroll list is added after
    /// the dialog, so Godot draws it above the dialog; its box is set later by
    /// LayoutScrollContainer.
    /// </summary>
    private void BuildOfficialTracker()
    {
        var packed = ResourceLoader.Load<PackedScene>(ScenePath);
        _dialog = packed.Instantiate<OfficialDialog>();
        _dialog.Name = "OfficialTrackerRoot";
        _dialog.Position = Vector2.Zero;
        _dialog.BindHudSurface(this, Control.MouseFilterEnum.Ignore);
        AddChild(_dialog);

        _panelContent = _dialog.GetNodeOrNull<Control>("PanelContent");
        if (_panelContent != null)
        {
            _panelContent.Position = Vector2.Zero;
            // 436 is TITLE_H + MAX_CONTENT_H (36 + 400), the full expanded height.
            _panelContent.Size = OfficialSkinPresets.Vec(PANEL_W, 436);
            _panelContent.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        // 隐藏官服自带的移动端任务列表、拉伸层与消息遮罩层
        if (_panelContent?.GetNodeOrNull<CanvasItem>("ScrollPanelMobileTasks") is { } mobileTasks)
            mobileTasks.Visible = false;
        if (_panelContent?.GetNodeOrNull<CanvasItem>("PanelStretch") is { } stretch)
            stretch.Visible = false;
        if (_panelContent?.GetNodeOrNull<CanvasItem>("PanelMsgMask") is { } msg)
            msg.Visible = false;

        _titleBg = _panelContent?.GetNodeOrNull<OfficialNineSlice>("ImageTitleBg");
        _taskBoxBg = _panelContent?.GetNodeOrNull<OfficialNineSlice>("ImageTaskBox");
        if (_taskBoxBg != null)
        {
            _taskBoxBg.Visible = true;
            _taskBoxBg.MouseFilter = Control.MouseFilterEnum.Ignore;
            _taskBoxBg.StretchFlag = 3;
            _taskBoxBg.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
            _taskBoxBg.TileCenter = true;
            _taskBoxBg.AlphaByte = 255;
            _taskBoxBg.SetFrames(OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944"));
        }

        _btnTitleIcon = _panelContent?.GetNodeOrNull<OfficialButton>("ButtonTitleIcon");
        _titleLabel = _panelContent?.GetNodeOrNull<OfficialRichText>("RichLabelTitle");

        _btnEdit = _panelContent?.GetNodeOrNull<OfficialButton>("ButtonEdit");
        _animateEdit = _panelContent?.GetNodeOrNull<CanvasItem>("AnimateEdit");
        _btnUnfold = _panelContent?.GetNodeOrNull<OfficialButton>("ButtonUnfold");
        _btnFold = _panelContent?.GetNodeOrNull<OfficialButton>("ButtonFold");
        _btnDetail = _panelContent?.GetNodeOrNull<OfficialButton>("ButtonDetail");

        _panelBar = _panelContent?.GetNodeOrNull<Control>("PanelBar");
        _barBg = _panelBar?.GetNodeOrNull<OfficialNineSlice>("ImageBarBg");
        _scrollBar = _panelBar?.GetNodeOrNull<OfficialScrollBar>("VScrollSingleBar");

        if (_btnTitleIcon != null)
        {
            // Clicks are ignored during battle; otherwise the icon toggles window 18 through
            // UIManager.
            _btnTitleIcon.Activated += () =>
            {
                if (UIManager.Instance?.IsInBattleForUi() == true)
                    return;
                UIManager.Instance?.ToggleWindow(18);
            };
        }
        HideRemovedHeaderDecorations();
        // Both buttons call ToggleExpanded; each layout shows only one of them, unfold when
        // expanded and fold when collapsed.
        if (_btnUnfold != null)
            _btnUnfold.Activated += ToggleExpanded;
        if (_btnFold != null)
            _btnFold.Activated += ToggleExpanded;

        _scrollList = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn",
            "TrackerScroll");
        // Clipping hides rows that are scrolled outside the list's rectangle.
        _scrollList.ClipViewport = true;
        _scrollList.ScrollStep = 28f; // 28px 滚轮步长
        // Pass：滚轮事件继续向上传递到本 Control
        _scrollList.MouseFilter = Control.MouseFilterEnum.Pass;
        AddChild(_scrollList);

        // Without a bar node, the list can still be scrolled with the wheel.
        if (_scrollBar != null)
            _scrollList.BindScrollBar(_scrollBar);

        ApplyExpandedLayout();
        GameLog.I("[OfficialHud] B1QuestTracker mounted whole-ui-19dbb81ae1fca73c5b0b69691989586e (200px, TaskRegistry, OfficialKit)");
    }

    /// <summary>
    /// Pins the panel to the right edge through its offsets: expanded gives a left offset of GAME_W
    /// - 200, collapsed gives GAME_W - 32. It does nothing after a user drag.
    /// </summary>
    public void RelayoutHudRightEdge()
    {
        if (_userDragged)
            return;
        int w = _expanded ? PANEL_W : COLLAPSED_SZ;
        OffsetLeft = UIManager.GAME_W - w;
        OffsetRight = UIManager.GAME_W;
    }

    /// <summary>
    /// Blocked during battle. The X position snaps back to the right edge even after a drag, but Y
    /// is kept; collapsing at Y 120 puts the 32px square at (GAME_W - 32, 120).
    /// </summary>
    private void ToggleExpanded()
    {
        if (UIManager.Instance?.IsInBattleForUi() == true)
            return;
        _expanded = !_expanded;
        int w = _expanded ? PANEL_W : COLLAPSED_SZ;
        Position = OfficialSkinPresets.Vec(UIManager.GAME_W - w, Position.Y);
        if (_expanded)
            ApplyExpandedLayout();
        else
            ApplyCollapsedLayout();
    }

    private void OnBattleEntered()
    {
        // While the panel is hidden, _Process returns early, so countdown refresh and fit retries
        // pause until BattleExited.
        Visible = false;
        GameLog.D("[B1QuestTracker] 战斗进入 · 任务追踪栏隐藏");
    }

    private void OnBattleExited()
    {
        Visible = true;
        // Re-hooks subscriptions in case a singleton was missing when the panel was hidden.
        EnsureSubscriptions();
        _lastFittedH = -1f;
        _fitDirty = true;
        // Rebuilds from the current registry data first; if RequestSync later raises
        // TaskRegistryChanged, OnTaskRegistryChanged rebuilds again.
        RebuildContent();
        TaskRegistry.Instance?.RequestSync();
        Callable.From(TryFitToContent).CallDeferred();
        GameLog.D("[B1QuestTracker] 战斗退出 · 任务追踪栏恢复显示并同步最新任务");
    }

    public override void _Process(double delta)
    {
        // Checked every frame, so the tracker hooks into UIEventBus and TaskRegistry whenever they
        // appear, even if they are created after this panel.
        if (!_subscribedBus || !_subscribedRegistry)
            EnsureSubscriptions();

        if (!Visible)
            return;
        // A rewritten countdown can wrap to a different height, so any change marks the layout for
        // refitting.
        if (UpdateLiveCountdowns())
            _fitDirty = true;
        if (!_fitDirty)
            return;
        // The accumulator resets only when a retry actually runs, so retries happen about every
        // 0.25 s while the flag stays set.
        _fitCheckAccum += delta;
        if (_fitCheckAccum < FitRetryIntervalSec)
            return;
        _fitCheckAccum = 0;
        TryFitToContent();
    }

    /// <summary>本地每秒重算「剩余时间」，基于任务的到期 Unix 秒。</summary>
    private bool UpdateLiveCountdowns()
    {
        if (_countdownLabels.Count == 0)
            return false;

        long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (nowSec == _lastCountdownTickSec)
            return false;
        _lastCountdownTickSec = nowSec;

        bool anyChanged = false;
        for (int i = _countdownLabels.Count - 1; i >= 0; i--)
        {
            (OfficialRichText label, long expireUnixSec) = _countdownLabels[i];
            if (!GodotObject.IsInstanceValid(label))
            {
                _countdownLabels.RemoveAt(i);
                anyChanged = true;
                continue;
            }

            label.SetContent("剩余时间: " + TaskRegistry.FormatRemainingCountdown(expireUnixSec));
            anyChanged = true;
        }

        return anyChanged;
    }
    private bool _subscribedBus;
    private bool _subscribedRegistry;

    /// <summary>
    /// Safe to call repeatedly: each source is hooked only once, and only when its singleton
    /// exists.
    /// </summary>
    private void EnsureSubscriptions()
    {
        if (!_subscribedBus && UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered += OnBattleEntered;
            UIEventBus.Instance.BattleExited += OnBattleExited;
            _subscribedBus = true;
        }
        if (!_subscribedRegistry && TaskRegistry.Instance != null)
        {
            TaskRegistry.Instance.TaskRegistryChanged += OnTaskRegistryChanged;
            _subscribedRegistry = true;
        }
    }

    /// <summary>
    /// Any registry change causes a full rebuild rather than an update of single rows.
    /// </summary>
    private void OnTaskRegistryChanged()
    {
        _lastFittedH = -1f;
        _fitDirty = true;
        RebuildContent();
        Callable.From(TryFitToContent).CallDeferred();
    }

    /// <summary>按内容高度收缩展开态面板（最多 MAX_CONTENT_H）。</summary>
    private void TryFitToContent()
    {
        if (!_expanded || _scrollList?.ContentRoot == null)
        {
            _fitDirty = false;
            return;
        }

        // Restacks first, so _lastContentH reflects the current label heights and widths.
        RelayoutTrackerChildren();
        float contentH = _lastContentH;
        if (contentH < 1f)
            return;
        _fitDirty = false;

        float bodyH = Mathf.Clamp(contentH + 16f, 52f, MAX_CONTENT_H);
        float totalH = TITLE_H + bodyH;
        if (Mathf.Abs(totalH - _lastFittedH) < 1f)
            return;
        _lastFittedH = totalH;

        Size = OfficialSkinPresets.Vec(PANEL_W, totalH);
        if (_dialog != null)
            _dialog.Size = Size;
        if (_panelContent != null)
            _panelContent.Size = Size;
        if (_taskBoxBg != null)
            OfficialSkinPresets.ApplyBox(_taskBoxBg, 0, TITLE_H, PANEL_W, bodyH);
        // The scroll box comes after Size is set, and the bar sync comes after the scroll box,
        // because SyncScrollBarVisual reads Size to work out the body height.
        LayoutScrollContainer(bodyH);
        SyncScrollBarVisual();
    }

    /// <summary>
    /// Places the list at x 8, y 44, with height body - 16 (at least 20). Its width is 180 when a
    /// scrollbar is needed and 186 when it is not. The children are restacked afterwards because a
    /// width change rewraps the labels.
    /// </summary>
    private void LayoutScrollContainer(float bodyH)
    {
        if (_scrollList == null)
            return;

        const float scrollInset = 8f;
        bool needScroll = Overflow(bodyH);
        // 无滚动条时也保留右侧间距，避免文字贴边。
        float gap = needScroll ? 12f : 6f;

        OfficialSkinPresets.ApplyBox(_scrollList, scrollInset, TITLE_H + 8,
            PANEL_W - scrollInset - gap,
            Math.Max(20f, bodyH - 16));
        RelayoutTrackerChildren();
        _scrollList.RefreshScrollMetrics();
    }

    /// <summary>
    /// True when the content is more than 1px taller than the list viewport (body - 16); with a 400
    /// body, that means content above 385.
    /// </summary>
    private bool Overflow(float bodyH) => _lastContentH > bodyH - 16 + 1;
    /// <summary>
    /// 内容溢出时显示并铺设右侧滚动条。
    /// </summary>
    private void SyncScrollBarVisual()
    {
        if (_panelBar == null || _scrollList == null)
            return;
        float bodyH = Math.Max(40f, Size.Y - TITLE_H);
        bool showBar = _expanded && Overflow(bodyH);
        _panelBar.Visible = showBar;
        if (!showBar)
            return;

        // 底图与滚动条铺满整条轨道
        float barH = Math.Max(32, bodyH - 8);
        OfficialSkinPresets.ApplyBox(_panelBar, PANEL_W - 9, TITLE_H + 4, 8, barH);
        if (_barBg != null)
            OfficialSkinPresets.ApplyBox(_barBg, 0, 0, 8, barH);
        if (_scrollBar != null)
        {
            OfficialSkinPresets.ApplyBox(_scrollBar, 0, 0, 8, barH);
            _scrollList.RefreshScrollMetrics();
        }
    }

    /// <summary>
    /// Leaves only the fold button, inset 2px as a 28×28 box. The fit state is left alone;
    /// TryFitToContent clears the dirty flag while the panel is collapsed.
    /// </summary>
    private void ApplyCollapsedLayout()
    {
        Size = OfficialSkinPresets.Vec(COLLAPSED_SZ, COLLAPSED_SZ);
        if (_dialog != null)
            _dialog.Size = Size;
        if (_titleBg != null)
            _titleBg.Visible = false;
        if (_taskBoxBg != null)
            _taskBoxBg.Visible = false;
        if (_btnTitleIcon != null)
            _btnTitleIcon.Visible = false;
        if (_titleLabel != null)
            _titleLabel.Visible = false;
        if (_btnEdit != null)
            _btnEdit.Visible = false;
        if (_btnUnfold != null)
            _btnUnfold.Visible = false;
        HideRemovedHeaderDecorations();
        if (_panelBar != null)
            _panelBar.Visible = false;
        if (_scrollList != null)
            _scrollList.Visible = false;
        if (_btnFold != null)
        {
            _btnFold.Visible = true;
            OfficialSkinPresets.ApplyBox(_btnFold, 2f, 2f, COLLAPSED_SZ - 4, COLLAPSED_SZ - 4);
        }
    }

    /// <summary>
    /// Shows the header and list, sizes the panel to the full 436, then clears the fit cache and
    /// marks it dirty so that TryFitToContent shrinks the panel to its content.
    /// </summary>
    private void ApplyExpandedLayout()
    {
        if (_titleBg != null)
            _titleBg.Visible = true;
        if (_taskBoxBg != null)
            _taskBoxBg.Visible = true;
        if (_btnTitleIcon != null)
            _btnTitleIcon.Visible = true;
        if (_titleLabel != null)
            _titleLabel.Visible = true;
        // Runs again here because the expanded layout re-shows the other header nodes.
        HideRemovedHeaderDecorations();
        if (_btnUnfold != null)
            _btnUnfold.Visible = true;
        if (_btnFold != null)
            _btnFold.Visible = false;
        if (_scrollList != null)
            _scrollList.Visible = true;

        float bodyH = MAX_CONTENT_H;
        Size = OfficialSkinPresets.Vec(PANEL_W, TITLE_H + bodyH);
        if (_taskBoxBg != null)
            OfficialSkinPresets.ApplyBox(_taskBoxBg, 0, TITLE_H, PANEL_W, bodyH);
        LayoutScrollContainer(bodyH);
        _lastFittedH = -1f;
        _fitDirty = true;
        SyncScrollBarVisual();
    }

    /// <summary>
    /// 官服原始展开态自带的编辑/详情装饰：保留节点，但隐藏、禁用且不参与命中。
    /// </summary>
    private void HideRemovedHeaderDecorations()
    {
        if (_btnEdit != null)
        {
            _btnEdit.Visible = false;
            _btnEdit.MouseFilter = Control.MouseFilterEnum.Ignore;
            _btnEdit.SetDisabledState(true);
        }
        if (_animateEdit != null)
        {
            _animateEdit.Visible = false;
            if (_animateEdit is Control animateControl)
                animateControl.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
        if (_btnDetail != null)
        {
            _btnDetail.Visible = false;
            _btnDetail.MouseFilter = Control.MouseFilterEnum.Ignore;
            _btnDetail.SetDisabledState(true);
        }
    }

    /// <summary>
    /// 按追踪分类重建任务行：分类标题、剩余时间、任务文本行与「天眼定位」按钮。
    /// </summary>
    private void RebuildContent()
    {
        if (_scrollList?.ContentRoot is not Control content)
            return;

        foreach (Node child in content.GetChildren(false))
        {
            // Detached before QueueFree, so the old rows leave the child list at once and the
            // restack and link search below never see them.
            content.RemoveChild(child);
            child.QueueFree();
        }
        _countdownLabels.Clear();
        _lastCountdownTickSec = -1;

        _lastContentH = 0;
        // A rebuild always returns the list to the top.
        _scrollList.ScrollToOffset(0);

        float prefW = TrackerContentWidth();
        List<TaskRegistry.TaskCategory> data = TaskRegistry.Instance?.GetTrackedCategories();
        if (data == null || data.Count == 0)
        {
            // With no tracked categories, a single hint row is the only content; it still goes
            // through the restack and fit steps.
            var empty = OfficialModalHelper.CreateRichLabel(content, "TrackerEmptyHint",
                0, 0, prefW, 24f, "暂无追踪任务", 16, 0, true, 0xF5EED8);
            // 关闭单行与边界高度，让文本按实际高度撑开，由 RelayoutTrackerChildren 做垂直堆叠。
            empty.SingleLine = false;
            empty.BoundHeight = 0;
            empty.RefreshText();
            RelayoutTrackerChildren();
            _lastFittedH = -1f;
            _fitDirty = true;
            Callable.From(TryFitToContent).CallDeferred();
            return;
        }

        foreach (TaskRegistry.TaskCategory cat in data)
        {
            // Category "A", badge "B" and name "N" give "[A][B] 【N】"; with both empty the title is
            // just "【N】".
            string cleanCatLabel = string.IsNullOrEmpty(cat.CategoryLabel) ? string.Empty : "[" + cat.CategoryLabel + "]";
            // 衰减档位标签附加在分类标签之后。
            string decayBadge = TaskRegistry.FormatDecayBadge(cat.DecayTierTag);
            string decayPillAug = string.IsNullOrEmpty(decayBadge) ? string.Empty : "[" + decayBadge + "]";
            string titleBBCode = !string.IsNullOrEmpty(cleanCatLabel) || !string.IsNullOrEmpty(decayPillAug)
                ? $"{cleanCatLabel}{decayPillAug} 【{cat.Name}】"
                : "【" + cat.Name + "】";

            // Decay tags are checked before the category, so a main quest tagged "floor" gets
            // 0xF81D1D rather than 0xFFD966.
            int catTitleColor = 0xF5EED8;
            if (string.Equals(cat.DecayTierTag, "half", StringComparison.OrdinalIgnoreCase))
                catTitleColor = 0xFFD966;
            else if (string.Equals(cat.DecayTierTag, "floor", StringComparison.OrdinalIgnoreCase))
                catTitleColor = 0xF81D1D;
            else if (string.Equals(cat.Category, "main", StringComparison.OrdinalIgnoreCase))
                catTitleColor = 0xFFD966;

            var titleLabel = OfficialModalHelper.CreateRichLabel(content, $"TrackerTitle_{cat.QuestId}",
                0, 0, prefW, 24f, titleBBCode, 16, 0, true, catTitleColor);
            titleLabel.SingleLine = false;
            titleLabel.BoundHeight = 0;
            titleLabel.RefreshText();

            // Tracks the last control in the block, which receives the end-of-block gap.
            Control anchorNode = titleLabel;

            // Only a positive expiry adds a timer row; it is registered so that
            // UpdateLiveCountdowns rewrites it each second.
            if (cat.ExpireUnixSec is { } expireUnix && expireUnix > 0)
            {
                var timerLabel = OfficialModalHelper.CreateRichLabel(content, $"TrackerTimer_{cat.QuestId}",
                    0, 0, prefW, 24f, "剩余时间: " + TaskRegistry.FormatRemainingCountdown(expireUnix), 16, 0, true,
                    0xFFFF01);
                timerLabel.SingleLine = false;
                timerLabel.BoundHeight = 0;
                timerLabel.RefreshText();
                _countdownLabels.Add((timerLabel, expireUnix));
                anchorNode = timerLabel;
            }

            int taskLineIndex = 0;
            foreach (TaskRegistry.TaskData task in cat.Tasks)
            {
                string normalized = TaskRichText.NormalizeQuestHyperlinks(task.BBCodeText ?? string.Empty);
                // The names "TrackerTask_{QuestId}_{n}" are what TryGetTutorialNavLinkRect matches
                // by prefix; n counts from 0 within each category.
                var line = OfficialModalHelper.CreateRichLabel(content, $"TrackerTask_{cat.QuestId}_{taskLineIndex++}",
                    0, 0, prefW, 24f, normalized, 16, 0, false, 0xFFFFFF);
                line.Interactive = true;
                line.BoundHeight = 0;
                // The lambda is evaluated at link time, so links use the scene current at that
                // moment, or 0 without a SceneManager.
                line.Display?.SetCurrentSceneForLink(() => SceneManager.Instance?.CurrentSceneId ?? 0);
                line.RefreshText();

                anchorNode = line;
            }

            // 任务带模糊坐标提示时，在任务行下追加「天眼定位」按钮。
            if (TaskRegistry.HasFuzzyCoordHint(cat))
            {
                const string xClickButtonScenePath =
                    "res://client/scripts/ui/official_kit/OfficialButton.tscn";
                var tianyanBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(xClickButtonScenePath,
                    $"TianyanLocateBtn_{cat.QuestId}");
                OfficialSkinPresets.StylePresetButton(tianyanBtn,
                    "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228",
                    OfficialSkinPresets.GoldButtonPatch, true);
                tianyanBtn.CaptionText = "天眼定位";
                tianyanBtn.FontSize = 16;
                OfficialSkinPresets.ApplyBox(tianyanBtn, 0, 0, 104f, 26f);
                tianyanBtn.RefreshAll();
                // Copied into locals so the async handler uses this category's values.
                int questIdCopy = cat.QuestId;
                string questKeyCopy = cat.QuestKey ?? string.Empty;
                // Disables the button while the request runs, which blocks repeat clicks. It
                // navigates only when the response has Success true, Sync null and a positive
                // SceneId. It then emits the scene-coordinate signal and, when SceneManager and
                // PartyLeader both exist, starts pathing. The finally block restores the button
                // after early returns and exceptions too.
                tianyanBtn.Activated += async () =>
                {
                    if (!GodotObject.IsInstanceValid(tianyanBtn) || tianyanBtn.IsDisabled)
                        return;
                    tianyanBtn.IsDisabled = true;
                    tianyanBtn.CaptionText = "定位中...";
                    tianyanBtn.RefreshAll();
                    try
                    {
                        Func<int, string, Task<QuestTianyanLocateResponseDto>> locate = TianyanLocateOverride
                            ?? QuestTianyanNetClient.LocateAsync;
                        QuestTianyanLocateResponseDto res = await locate(questIdCopy, questKeyCopy);
                        if (res is not { Success: true, Sync: null, SceneId: > 0 })
                            return;
                        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.NavigateToSceneCoordRequested,
                            res.SceneId,
                            res.OfficialX,
                            res.OfficialY);
                        if (SceneManager.Instance != null && PartyLeader.Instance != null)
                        {
                            // A world height from the response or the minimap cache allows
                            // conversion to the internal grid; when no height is known, the raw
                            // coordinates are passed through.
                            int worldH = res.MapHeight > 0
                                ? res.MapHeight
                                : OfficialMinimapAssets.GetCachedWorldHeight(res.SceneId);
                            if (worldH > 0)
                            {
                                (int pathX9, int pathY30) = OfficialMapCoordinates.ToInternalGrid(
                                    worldH, res.OfficialX, res.OfficialY);
                                NavPathClient.GoTo(res.SceneId, pathX9, pathY30);
                            }
                            else
                            {
                                NavPathClient.GoTo(res.SceneId, res.OfficialX, res.OfficialY);
                            }
                        }
                    }
                    finally
                    {
                        if (GodotObject.IsInstanceValid(tianyanBtn))
                        {
                            tianyanBtn.IsDisabled = false;
                            tianyanBtn.CaptionText = "天眼定位";
                            tianyanBtn.RefreshAll();
                        }
                    }
                };
                content.AddChild(tianyanBtn);
                anchorNode = tianyanBtn;
            }

            // 每个分类块末尾使用 6px 间距。
            anchorNode?.SetMeta("tracker_gap", 6d);
        }

        RelayoutTrackerChildren();
        _lastFittedH = -1f;
        _fitDirty = true;
        Callable.From(TryFitToContent).CallDeferred();
    }

    /// <summary>
    /// Always 178, since PANEL_W is 200.
    /// </summary>
    private float TrackerContentWidth() => Math.Max(80f, PANEL_W - 22f);

    /// <summary>
    /// 按各子节点的实际内容高度自上而下堆叠，并更新滚动列表的内容总高度。
    /// </summary>
    private void RelayoutTrackerChildren()
    {
        Control content = _scrollList?.ContentRoot;
        if (content == null)
            return;
        float prefW = _scrollList.Size.X > 1 ? _scrollList.Size.X : TrackerContentWidth();
        float y = 0f;

        int childCount = content.GetChildCount(false);
        for (int i = 0; i < childCount; i++)
        {
            if (content.GetChild(i, false) is not Control c)
                continue;

            if (c is OfficialRichText rich)
            {
                if (Mathf.Abs(rich.Size.X - prefW) > 0.5f)
                {
                    rich.Size = OfficialSkinPresets.Vec(prefW, Math.Max(24f, rich.Size.Y));
                    rich.RefreshText();
                }
                float h = Math.Max(24f, rich.Display?.ContentHeight ?? rich.Size.Y);
                c.Position = new Vector2(0f, y);
                y += h;
            }
            else
            {
                c.Position = new Vector2(0f, y);
                y += Math.Max(1f, c.Size.Y);
            }

            float gap = c.HasMeta("tracker_gap") ? (float)c.GetMeta("tracker_gap").AsDouble() : 4f;
            if (i < childCount - 1)
                y += gap;
        }

        // Scroll metrics are pushed only when the total moves by more than 0.5px.
        if (Math.Abs(y - _lastContentH) > 0.5f)
        {
            _lastContentH = y;
            _scrollList.PrecomputedContentHeight = Math.Max(1f, y);
            _scrollList.SyncStaticChildrenVisibility();
            _scrollList.RefreshScrollMetrics();
        }
    }

    /// <summary>
    /// During battle, all input is swallowed and any drag is cancelled. Otherwise a left press
    /// within the top 36px of the expanded, unlocked panel starts a drag; motion moves the panel by
    /// the global mouse delta since the press, and release ends the drag.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            _isDraggingPanel = false;
            AcceptEvent();
            return;
        }

        base._GuiInput(e);
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            float headerBottomY = TITLE_H;
            if (_expanded && !_locked && mb.Position.Y <= headerBottomY)
            {
                _isDraggingPanel = true;
                _panelDragStart = mb.GlobalPosition;
                _panelPosAtDrag = Position;
                AcceptEvent();
            }
        }
        else if (e is InputEventMouseButton mb2 && !mb2.Pressed && mb2.ButtonIndex == MouseButton.Left)
        {
            _isDraggingPanel = false;
        }
        else if (e is InputEventMouseMotion motion && _isDraggingPanel)
        {
            _userDragged = true;
            Position = _panelPosAtDrag + (motion.GlobalPosition - _panelDragStart);
            AcceptEvent();
        }
    }
}
