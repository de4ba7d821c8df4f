/*
 * Serves as the base for game UI windows. On ready it sets the root mouse filter, builds a
 * full-size nine-slice background and an optional border overlay from the tier tokens, then defers
 * a z-index cleanup and a raise of the border. Input goes through two handlers: _GuiInput swallows
 * clicks and drives dragging, while _Input handles Esc closing, right-click closing on empty
 * areas, and click-to-focus, all limited to the topmost sibling panel. Every close path goes
 * through OnCloseRequested, which uses WindowManager when the id still maps to this panel, hides
 * locally otherwise, and then broadcasts WindowClosed. The shell refit calls use an attached
 * official shell first and fall back to a ClassicPanelShell child.
 */
using Godot;
using System;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Range = Godot.Range;

public abstract partial class BasePanel : Control
{
    /// <summary>
    /// Created in ApplyTierVisuals, so it is null until _Ready has run; hidden rather than removed
    /// once an official shell is attached.
    /// </summary>
    private Control bgPanel;
    /// <summary>
    /// Stays null when ShowTierBorder is false, which is why every use checks it first.
    /// </summary>
    private Panel innerLinePanel;
    /// <summary>
    /// Once this is set, the size-reset and refit calls go to it and the ClassicPanelShell child
    /// lookup is skipped.
    /// </summary>
    private OfficialPanelShell officialShell;
    /// <summary>
    /// dragStart is overwritten on every motion event, so each OnDragMove receives only the
    /// movement since the previous event.
    /// </summary>
    private bool isDragging;
    private Vector2 dragStart;

    [Export]
    public ContainerTier Tier { get; set; }

    [Export]
    public bool HasTitleBar { get; set; }

    [Export]
    public bool IsDraggable { get; set; } = false;

    [Export]
    public bool IsCloseable { get; set; }

    /// <summary>
    /// Not exported. Panels with this false are skipped when ranking the topmost panel, so an
    /// Esc-immune panel on top lets Esc reach the eligible panel beneath it.
    /// </summary>
    public bool CloseOnEsc { get; set; } = true;

    /// <summary>
    /// 由 WindowManager 分配的窗口 id（-1 = 未登记）。
    /// </summary>
    public int WindowId { get; set; } = -1;

    /// <summary>
    /// 面板内容的异步加载任务（见 WaitForContent）；默认已完成。
    /// </summary>
    public Task ContentReady { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// 排版自检与截图开关（环境变量 UI_LAYOUT_DEBUG=1 时启用）。
    /// </summary>
    public static readonly bool LayoutDebugEnabled =
        OS.GetEnvironment("UI_LAYOUT_DEBUG") == "1";

    /// <summary>
    /// 最近一次由 Esc 关闭面板时的帧号，供其他面板判断同一次按键是否已被处理。
    /// </summary>
    public static ulong LastEscClosedFrame { get; private set; }

    /// <summary>
    /// 登记面板内容的异步加载任务（见 ContentReady）。
    /// </summary>
    public void WaitForContent(Task ready) => ContentReady = ready;

    /// <summary>是否显示层级边框（框线）</summary>
    protected virtual bool ShowTierBorder => true;

    /// <summary>是否显示层级背景（底板/填充）</summary>
    protected virtual bool ShowTierBackground => true;

    /// <summary>
    /// 根节点 MouseFilter：_Ready 时设置，_Notification(Ready) 自检时若不一致会强制纠正为此值。
    /// display-only 面板可 override 为 Pass/Ignore，交互面板用默认 Stop。
    /// </summary>
    protected virtual Control.MouseFilterEnum RootMouseFilter => Control.MouseFilterEnum.Stop;

    /// <summary>面板固定尺寸（0 = 不强制 resize，走自动尺寸）</summary>
    public virtual Vector2 FixedSize => Vector2.Zero;

    /// <summary>打开时播放的 SFX 事件名</summary>
    public virtual string OpenSfx => "打开页面";

    /// <summary>关闭时播放的 SFX 事件名</summary>
    public virtual string CloseSfx => "关闭背包";

    public override void _Ready()
    {
        // Set before anything else so the ready self-check in _Notification finds the expected
        // value when a subclass calls base._Ready.
        MouseFilter = RootMouseFilter;
        ApplyTierVisuals();
        // Keeps the background and border stretched to the panel whenever its size changes.
        Resized += SyncBackground;

        // Deferred so children a subclass adds after calling base._Ready are also covered by the
        // cleanup.
        CallDeferred(nameof(NormalizeSubtreeLayerOrder));
        // Deferred for the same reason: the border must end up after content added later, so it
        // draws on top of it.
        CallDeferred(nameof(RaiseBorderOverlay));
    }

    public void NormalizeSubtreeLayerOrder()
    {
        ResetNonTopLevelPositiveZ(this);
    }

    /// <summary>
    /// Walks the whole subtree depth-first, clamping only positive ZIndex values to 0; for example,
    /// 5 becomes 0 while -2 is kept.
    /// </summary>
    private static void ResetNonTopLevelPositiveZ(Node root)
    {
        for (int i = 0; i < root.GetChildCount(); i++)
        {
            var child = root.GetChild(i);
            if (child is CanvasItem canvasItem)
            {
                // continue also skips recursing into this node, so a TopLevel node's whole subtree
                // keeps its own z-order.
                if (canvasItem.TopLevel)
                    continue;

                if (canvasItem.ZIndex > 0)
                    canvasItem.ZIndex = 0;
            }

            ResetNonTopLevelPositiveZ(child);
        }
    }

    private void RaiseBorderOverlay()
    {
        // Moving to the last index makes the border the final sibling drawn, above the content.
        if (innerLinePanel != null && GodotObject.IsInstanceValid(innerLinePanel))
            MoveChild(innerLinePanel, GetChildCount() - 1);
    }

    public override void _Notification(int what)
    {
        base._Notification(what);

        if (what == NotificationReady)
        {
            // 防误改 · 自检：任何子类经 _Ready 路径后根 MouseFilter 必须等于 RootMouseFilter。
            // 兜两件事：(a) 漏调 base._Ready 的子类；(b) 子类里某段 override 把根 MouseFilter
            // 改成了不同于 RootMouseFilter 的值。命中任一立即强制纠正并记错误日志。
            if (MouseFilter != RootMouseFilter)
            {
                GameLog.E($"[BasePanel·防穿透自检] {Name}(id={WindowId}) _Ready 后 MouseFilter={MouseFilter} ≠ {RootMouseFilter} · 已强制 {RootMouseFilter}(查子类是否漏调 base._Ready 或误改根 MouseFilter · display-only 面板请 override RootMouseFilter)");
                MouseFilter = RootMouseFilter;
            }
            // Runs only when UI_LAYOUT_DEBUG is 1; the stopwatch times just the verifier call.
            if (LayoutDebugEnabled)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                PanelLayoutVerifier.Verify(this, GetType().Name);
                sw.Stop();
                // [IC-PERF-MEASURE] 墙钟计时埋点
                var panelNameV = GetType().Name;
                GameLog.D($"[IC-PERF-MEASURE·面板自检] {panelNameV} LayoutVerifier.Verify={sw.ElapsedMilliseconds}ms");

                // Two nested deferred hops push the screenshot later than the verify, giving the
                // layout more chances to settle before capture.
                Callable.From(() =>
                {
                    Callable.From(() =>
                    {
                        var sw2 = System.Diagnostics.Stopwatch.StartNew();
                        ClassicVisualSnapshot.Capture(this, panelNameV);
                        sw2.Stop();
                        GameLog.D($"[IC-PERF-MEASURE·面板截图] {panelNameV} VisualSnapshot.Capture(存PNG)={sw2.ElapsedMilliseconds}ms");
                    }).CallDeferred();
                }).CallDeferred();
            }
        }
    }

    /// <summary>
    /// Public way to re-stretch the background immediately without waiting for a Resized signal.
    /// </summary>
    public void SyncBackgroundNow() => SyncBackground();

    private void ApplyTierVisuals()
    {
        var tokens = TierVisualConfig.Tokens[Tier];

        // Classic 官服 NineSlice 底板 · legacy 卡像素九宫（灰卡） · 填满 BasePanel 自身 Rect。
        var bg = DORSAREN.UI.OfficialKit.OfficialSkinPresets.InstantiateKit<DORSAREN.UI.OfficialKit.OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "TierBackground");
        // The background ignores the mouse and does not block input, so clicks fall through to the
        // content above it.
        bg.MouseFilter = MouseFilterEnum.Ignore;
        bg.BlockInput = false;
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        if (ShowTierBackground)
        {
            bg.FramePaths = new[] { "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008" };
            bg.StretchFlag = 3; // NINE_PATCH
            bg.PatchMargins = DORSAREN.UI.OfficialKit.OfficialSkinPresets.DialogShellPatch;
            bg.TileCenter = true;   // 卡内面平铺，不单张 sprite 拉伸模糊
        }
        else
        {
            // When no background is wanted, the node is still created and added but hidden, so
            // bgPanel is non-null afterward.
            bg.Visible = false;
        }
        bgPanel = bg;
        AddChild(bgPanel, false, InternalMode.Disabled);
        // AddChild appends at the end; moving to index 0 puts the background beneath all content.
        MoveChild(bgPanel, 0);   // design Q3: 底板垫在内容下,不挡点击

        // Without a border, innerLinePanel stays null, and RaiseBorderOverlay and SyncBackground
        // skip it.
        if (!ShowTierBorder)
        {
            return;
        }

        // 框线边框层
        innerLinePanel = ClassicPanelTemplate.PanelNode();
        innerLinePanel.Name = "TierBorderOverlay";
        innerLinePanel.MouseFilter = MouseFilterEnum.Ignore;
        innerLinePanel.SetAnchorsPreset(LayoutPreset.FullRect);
        // The fill is fully transparent, so only the border lines are visible; width, colour and
        // corner radius all come from the tier tokens.
        var innerStyle = ClassicPanelTemplate.FlatStyle(ClassicColorRules.TRANSPARENT, null, 0);
        innerStyle.BgColor = ClassicColorRules.TRANSPARENT;
        innerStyle.BorderWidthLeft = tokens.OuterBorderWidth;
        innerStyle.BorderWidthRight = tokens.OuterBorderWidth;
        innerStyle.BorderWidthTop = tokens.OuterBorderWidth;
        innerStyle.BorderWidthBottom = tokens.OuterBorderWidth;
        innerStyle.BorderColor = tokens.OuterBorderColor;
        innerStyle.CornerRadiusTopLeft = tokens.CornerRadius;
        innerStyle.CornerRadiusTopRight = tokens.CornerRadius;
        innerStyle.CornerRadiusBottomLeft = tokens.CornerRadius;
        innerStyle.CornerRadiusBottomRight = tokens.CornerRadius;
        ClassicPanelTemplate.ApplyStylebox(innerLinePanel, innerStyle);
        AddChild(innerLinePanel, false, InternalMode.Disabled);
    }

    private void SyncBackground()
    {
        // Guards calls through SyncBackgroundNow that arrive before _Ready has built the
        // background.
        if (bgPanel == null)
        {
            return;
        }

        // design Q3: 底板/边框贯穿面板全幅 FULL_RECT（填满 BasePanel 自身 Rect 含 head 区）
        // · 内容容器（VBoxContainer Body）在底板之上，不隔绝背景。
        bgPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        if (innerLinePanel != null)
        {
            innerLinePanel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }
    }

    /// <summary>
    /// Hooks for subclasses. OnClosed is called directly only on the local close path in
    /// OnCloseRequested.
    /// </summary>
    public virtual void OnOpened() { }
    public virtual void OnClosed() { }
    public virtual void OnFocused() { }

    /// <summary>查找面板自身子节点中的 ClassicPanelShell。</summary>
    private ClassicPanelShell FindClassicShell()
    {
        // Only direct children are searched, and the first match wins.
        foreach (Node child in GetChildren())
        {
            if (child is ClassicPanelShell shell)
            {
                return shell;
            }
        }

        return null;
    }

    /// <summary>
    /// 挂载官服外壳：记下外壳并隐藏面板自带的底板与边框。
    /// </summary>
    public void AttachOfficialShell(OfficialPanelShell shell)
    {
        // The built-in visuals are only hidden, so the official shell's frame replaces them
        // visually.
        officialShell = shell;
        if (bgPanel != null && GodotObject.IsInstanceValid(bgPanel))
        {
            bgPanel.Hide();
        }
        if (innerLinePanel != null && GodotObject.IsInstanceValid(innerLinePanel))
        {
            innerLinePanel.Hide();
        }
    }

    /// <summary>
    /// Public entry point, so outside code closes the panel through the same route as Esc and
    /// right-click.
    /// </summary>
    public void RequestClose() => OnCloseRequested();

    /// <summary>清掉引擎测得的旧尺寸，让壳重测（MinimumSize 被抬大后 Size 不会自己收缩）。</summary>
    public void ResetClassicShellSizeCache()
    {
        if (officialShell != null)
        {
            officialShell.ResetSizeCache();
            return;
        }

        var shell = FindClassicShell();
        if (shell == null)
        {
            return;
        }

        // In the fallback path the shell itself is not called; only the panel's own minimum size
        // is cleared, and only when a ClassicPanelShell child exists.
        CustomMinimumSize = Vector2.Zero;
    }

    /// <summary>内容变更后经壳重装（官服壳 / ClassicPanelShell 皆有效）。</summary>
    public void RefitClassicShell()
    {
        if (officialShell != null)
        {
            officialShell.RequestRefit();
            return;
        }

        // Does nothing when there is neither an official shell nor a ClassicPanelShell child.
        FindClassicShell()?.RequestRefit();
    }

    /// <summary>重装壳但只调整尺寸，不推翻内容锚点。</summary>
    public void RefitClassicShellSizeOnly()
    {
        if (officialShell != null)
        {
            officialShell.RequestRefitSizeOnly();
            return;
        }

        FindClassicShell()?.RequestRefitSizeOnly();
    }

    /// <summary>注销角色等路径：清掉临时业务状态，避免下一人秒开上一人的窗口。</summary>
    public virtual void DiscardTransientState() { }

    /// <summary>面板是否随游戏区自动居中（默认 true）。</summary>
    public virtual bool AutoCenterOnGameArea => true;

    /// <summary>给定面板尺寸，算出在游戏区内居中的坐标（不小于 0，取整）。</summary>
    public static Vector2 ComputeCenteredPosition(Vector2 panelSize, int gameW, int gameH)
    {
        // With a 400x300 panel in a 1280x720 area, x = (1280-400)*0.5 = 440 and y = 210. A
        // 1400-wide panel gives -60, which is clamped to 0.
        float x = Mathf.Round(Mathf.Max(0f, (gameW - panelSize.X) * 0.5f));
        float y = Mathf.Round(Mathf.Max(0f, (gameH - panelSize.Y) * 0.5f));
        return new Vector2(x, y);
    }

    /// <summary>居中落到游戏区正中。</summary>
    public void CenterOnGameArea()
    {
        // Uses the current Size, so it is only correct after the panel has taken its final size.
        Position = ComputeCenteredPosition(Size, UIManager.GAME_W, UIManager.GAME_H);
    }

    /// <summary>游戏区尺寸变更后的重排：默认居中。</summary>
    public virtual void Relayout() => CenterOnGameArea();

    /// <summary>停靠到游戏区左下角（聊天框上方）。</summary>
    protected void DockBottomLeftAboveChat()
    {
        // 离框 8px
        int pad = 8;
        float desiredX = pad;
        // With GAME_H 720 and a panel height of 200, y = 720-8-200 = 512.
        float desiredY = UIManager.GAME_H - pad - Size.Y;
        // A panel taller than GAME_H minus 16 is pinned to the top padding instead of going
        // off-screen upward.
        if (desiredY < pad)
        {
            desiredY = pad;
        }
        Position = new Vector2(desiredX, desiredY);
    }

    /// <summary>拖动便利方法：默认直接平移自身；子类可改写。</summary>
    protected virtual void OnDragMove(Vector2 delta) => Position += delta;

    /// <summary>
    /// 「发起关闭请求」统一入口（Esc 热键 + 右键）。
    /// 已登记的窗口经 WindowManager.CloseWindow(WindowId) 关闭；
    /// 否则直接清理临时状态、隐藏并调用 OnClosed()。最后广播 WindowClosed。
    /// </summary>
    protected void OnCloseRequested()
    {
        // The GetPanel check ensures the id still maps to this exact panel; a stale id falls back
        // to the local close path.
        if (WindowId >= 0 && WindowManager.Instance != null
            && WindowManager.Instance.GetPanel<BasePanel>(WindowId) == this)
        {
            WindowManager.Instance.CloseWindow(WindowId);
        }
        else
        {
            DiscardTransientState();
            Visible = false;
            OnClosed();
        }

        // Emitted on both paths; when the panel was never registered, it carries WindowId -1.
        UIEventBus.Instance?.EmitSignal(
            UIEventBus.SignalName.WindowClosed, WindowId);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb)
        {
            // 吞掉命中面板矩形内的点击，阻止透到地图角色。
            AcceptEvent();

            if (!IsDraggable) { return; }
            // Only the left button starts or stops a drag; other buttons are swallowed but change
            // nothing.
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed) 
                { 
                    isDragging = true; 
                    dragStart = mb.GlobalPosition; 
                } 
                else 
                { 
                    isDragging = false; 
                }
            }
        }
        else if (@event is InputEventMouseMotion mm && isDragging)
        {
            // Passes the delta since the previous motion event, then rebases dragStart so the
            // movement is not applied twice.
            OnDragMove(mm.GlobalPosition - dragStart);
            dragStart = mm.GlobalPosition;
            AcceptEvent();
        }
    }

    /// <summary>
    /// 全局输入：Esc 关闭最上层面板；右键点在非交互区域时关闭面板；点击时置顶。
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Hidden panels ignore every global input, including Esc.
        if (!Visible)
        {
            return;
        }

        // Esc：只关闭最上层可见、且允许 Esc 关闭的面板。
        if (WindowId >= 0 && CloseOnEsc && @event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo && keyEvent.Keycode == Key.Escape)
        {
            // 有选择浮层或确认弹窗时，Esc 交给它们处理。
            if (OfficialModalHelper.HasActiveSelectOverlay
                || OfficialConfirmModal.AnyActiveModal
                || OfficialBuyingConfirmModal.AnyActiveModal)
            {
                return;
            }
            if (IsTopmostVisiblePanel())
            {
                // The frame is recorded before closing, so other panels handling the same key
                // press in this frame can tell it was already used.
                LastEscClosedFrame = Engine.GetProcessFrames();
                OnCloseRequested();
                // 标记已处理，避免 Esc 继续传播。
                GetViewport()?.SetInputAsHandled();
            }
            // Returns whether or not this panel closed, so an Esc press never reaches the click
            // handling below.
            return;
        }

        // Panels that are neither registered nor closeable take no part in click handling.
        if (WindowId < 0 && !IsCloseable)
        {
            return;
        }

        if (@event is not InputEventMouseButton mbPress || !mbPress.Pressed)
        {
            return;
        }

        Vector2 p = mbPress.GlobalPosition;
        // 只处理落在本面板内、且本面板是该点最上层面板的点击。
        if (!GetGlobalRect().HasPoint(p))
        {
            return;
        }
        // Among overlapping panels, only the topmost one under the pointer reacts, so one click
        // cannot close or focus several panels.
        if (!IsTopmostPanelAtPoint(p))
        {
            return;
        }

        if (mbPress.ButtonIndex == MouseButton.Right && IsCloseable)
        {
            // The hovered control decides whether the right-click hit something interactive or
            // empty space.
            Control hit = GetViewport().GuiGetHoveredControl();
            bool allowRightClick = IsInteractiveControlHit(hit);
            GameLog.D($"[BasePanel·右键关闭] {Name}(id={WindowId}) 命中={(hit == null ? "null(空白)" : $"{hit.Name}:{hit.GetType().Name}")} · {(allowRightClick ? "交互区→放行" : "非交互区→关闭")}");
            if (!allowRightClick)
            {
                OnCloseRequested();
                AcceptEvent();
                return;
            }
        }

        // 点击非最上层的已登记面板时将其置顶。
        if (WindowId >= 0 && !IsTopmostVisiblePanel())
        {
            WindowManager.Instance?.FocusWindow(WindowId);
        }
    }

    /// <summary>右键命中的控件（或其到本面板之间的父链）是否为交互控件；是则不因右键关闭面板。</summary>
    private bool IsInteractiveControlHit(Control hit)
    {
        // Walks from the hit control up the parent chain and stops at this panel. A null hit,
        // meaning empty space, returns false and allows the close.
        for (Control control = hit; control != null && control != this; control = control.GetParent() as Control)
        {
            // 官服交互控件自行声明是否拦截右键关闭
            if (control is IOfficialInteractiveControl interactive)
            {
                if (interactive.BlocksRightClickClose)
                {
                    return true;
                }
                // A control that declares it does not block moves on to its parents instead of
                // returning false, so an interactive ancestor can still block.
                continue;
            }
            // 常见交互控件，或自行监听了 GuiInput 的控件
            if (control is BaseButton || control is LineEdit || control is TextEdit || control is Range
                || control.GetSignalConnectionList(Control.SignalName.GuiInput).Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>本面板是否为同级中最上层的可见、已登记且允许 Esc 关闭的面板。</summary>
    private bool IsTopmostVisiblePanel()
    {
        Node parent = GetParent();
        if (parent == null)
        {
            return false;
        }

        // Scans siblings from last to first, which is top to bottom in draw order, and decides on
        // the first qualifying panel, so panels under other parents are never compared.
        for (int i = parent.GetChildCount() - 1; i >= 0; i--)
        {
            if (parent.GetChild(i) is BasePanel panel
                && panel.Visible
                && panel.WindowId >= 0
                && panel.CloseOnEsc)
            {
                return ReferenceEquals(panel, this);
            }
        }

        return false;
    }

    /// <summary>本面板是否为同级中命中该点的最上层面板。</summary>
    private bool IsTopmostPanelAtPoint(Vector2 p)
    {
        Node parent = GetParent();
        if (parent == null)
        {
            return false;
        }
        // 只统计可见、且已登记或可关闭的面板；子节点顺序靠后者在上。
        BasePanel top = null;
        // Scans forward and keeps the last match, which is the topmost panel. Unlike
        // IsTopmostVisiblePanel, it also counts unregistered closeable panels and ignores
        // CloseOnEsc.
        for (int i = 0; i < parent.GetChildCount(); i++)
        {
            if (parent.GetChild(i) is BasePanel panel
                && panel.Visible
                && (panel.WindowId >= 0 || panel.IsCloseable)
                && panel.GetGlobalRect().HasPoint(p))
            {
                top = panel;
            }
        }
        return ReferenceEquals(top, this);
    }
}
