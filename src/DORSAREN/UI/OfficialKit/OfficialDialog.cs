/*
 * Draws a dialog chrome (background, title bar, title head, title text, close button) on child
 * nodes and handles how it closes and moves. _Ready finds the children by fixed names, wires close
 * buttons and calls RefreshShell, which copies the exported layout properties onto those children.
 * The dialog runs in one of three modes: standalone, where it drags by its top strip and closes on
 * right-click or ESC; host-managed after BindHostPanel; or HUD surface after BindHudSurface. In
 * the host-managed and HUD modes, dragging, right-click and key closing are switched off, and
 * CloseWindow is routed to the host. _Ready reads the mode flags, so a bind call made before the
 * node is ready decides its mouse filter and whether close buttons are wired.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官方对话框壳。
///
/// 两种模式：
/// <list type="bullet">
///   <item>自动模式 — 像 <see cref="Panel"/> 一样放进场景树，可拖拽。
///   需要像背包一样覆盖半屏，请把 <see cref="Draggable"/> 设为 <c>false</c>。</item>
///   <item>宿主模式 — 由 <see cref="WindowManager"/> 创建，已经提供了拖拽、层级、
///   分辨率响应与 F/ESC 关闭。这时本节点只承载 ShellBg/Title/CloseButton。</item>
/// </list>
/// </summary>
[GlobalClass]
public partial class OfficialDialog : Control, IOfficialInteractiveControl
{
    // ---------------------------------------------------------------- 节点引用
    private OfficialNineSlice? _shellBg;
    /// <summary>
    /// Like _shellBg, these are resolved by child name in _Ready; any that stays null is skipped by
    /// RefreshShell.
    /// </summary>
    private OfficialNineSlice? _titleBar;
    private OfficialNineSlice? _titleHead;
    private OfficialRichText? _titleLabel;
    private OfficialButton? _builtinClose;

    // ---------------------------------------------------------------- 拖拽状态
    private bool _dragging;
    /// <summary>
    /// Cursor position minus dialog position at press time, so the grabbed point stays under the
    /// cursor: dialog at (100,50), press at (130,60) gives (30,10), and moving the mouse to
    /// (200,80) puts the dialog at (170,70).
    /// </summary>
    private Vector2 _dragOffset;

    /// <summary>非宿主模式下，命中本控件时阻止外层的右键关闭。</summary>
    public bool BlocksRightClickClose => !_isHostManaged;

    // ---------------------------------------------------------------- 信号
    [Signal]
    public delegate void ClosedEventHandler();

    /// <summary>对话框底板九宫所用的套件场景与底图。</summary>
    public const string KIT_SCENE = OfficialSkinPresets.NineSliceScenePath;
    public const string DIALOG_BG_ASSET = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";

    [Export] public string WindowSourceId { get; set; } = "";
    private string _windowTitle = "";

    [Export] public bool Draggable { get; set; } = true;
    /// <summary>
    /// Local Y limit for starting a drag, and also the fallback title bar height when TitleBarRect
    /// has zero size.
    /// </summary>
    [Export] public float DragBarHeight { get; set; } = 34f;
    [Export] public bool RightClickClose { get; set; } = true;
    /// <summary>
    /// When this resolves to an OfficialButton, only that button is wired to close; otherwise the
    /// fixed candidate names are tried.
    /// </summary>
    [Export] public string CloseButtonPath { get; set; } = "";

    [Export] public bool StretchWidthToStage { get; set; }
    [Export] public bool StretchHeightToStage { get; set; }
    [Export] public Vector2 StageSizeDelta { get; set; } = Vector2.Zero;

    private string[] _shellBgFrames = Array.Empty<string>();
    [Export] public int ShellBgStretchFlag { get; set; } = 3;
    [Export] public Vector4I ShellBgMargins { get; set; } = Vector4I.Zero;
    [Export] public string[] TitleBarFrames { get; set; } = Array.Empty<string>();
    [Export] public string[] TitleHeadFrames { get; set; } = Array.Empty<string>();
    [Export] public int TitleFontSize { get; set; } = 16;
    [Export] public int TitleColorRgb { get; set; } = 0xFFFFFF;
    [Export] public string[] BuiltinCloseFrames { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Re-entry guard: the setters and RefreshShell itself skip refreshing while a refresh is
    /// already running.
    /// </summary>
    private bool _inRefresh;

    // ---------------------------------------------------------------- 宿主模式
    private bool _isHostManaged;
    private bool _isHudSurface;
    /// <summary>
    /// Kept so that _Ready reapplies the HUD filter instead of choosing Pass or Stop.
    /// </summary>
    private MouseFilterEnum _hudSurfaceMouseFilter = MouseFilterEnum.Ignore;
    private Control? _hostOwner;
    /// <summary>
    /// When set, this takes priority over closing through the owner in CloseWindow.
    /// </summary>
    private Action? _hostCloseCallback;

    public bool IsHostManaged => _isHostManaged;

    /// <summary>True when this dialog is used as a WindowManager HUD surface rather than a modal dialog.</summary>
    public bool IsHudSurface => _isHudSurface;

    /// <summary>把宿主节点暴露给现有代码。</summary>
    public Control? HostPanel => _hostOwner;

    // ---------------------------------------------------------------- 属性 Setter
    [Export]
    public Rect2 TitleBarRect { get; set; }
    /// <summary>
    /// These rects are in the dialog's local coordinates; a zero size hides the title text, and
    /// only the title bar falls back to a computed size.
    /// </summary>
    [Export]
    public Rect2 TitleHeadRect { get; set; }
    [Export]
    public Rect2 TitleTextRect { get; set; }
    [Export]
    public Rect2 BuiltinCloseRect { get; set; }

    [Export] public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            // Null becomes empty, and an unchanged title returns early so no refresh runs.
            string next = value ?? "";
            if (string.Equals(_windowTitle, next, StringComparison.Ordinal)) return;
            _windowTitle = next;
            // Before the node is ready the children are not resolved yet; _Ready refreshes anyway.
            if (IsNodeReady() && !_inRefresh) RefreshShell();
        }
    }

    /// <summary>外壳背景帧。</summary>
    [Export] public string[] ShellBgFrames
    {
        get => _shellBgFrames;
        set
        {
            // Unlike WindowTitle there is no equality check, so every assignment refreshes once
            // ready.
            _shellBgFrames = value ?? Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh) RefreshShell();
        }
    }

    // ---------------------------------------------------------------- 生命周期
    public override void _Ready()
    {
        // HUD uses the stored filter, host mode passes events on to the host, and standalone stops
        // them so clicks don't reach what is underneath.
        MouseFilter = _isHudSurface
            ? _hudSurfaceMouseFilter
            : _isHostManaged ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Stop;
        if (_isHostManaged)
        {
            // The window host owns ESC/F closing. Letting the same dialog listen to
            // unhandled keys makes one key press close/reopen the Official chrome twice.
            SetProcessUnhandledKeyInput(false);
        }

        _shellBg = GetNodeOrNull<OfficialNineSlice>("ShellBg");
        _titleBar = GetNodeOrNull<OfficialNineSlice>("TitleBar");
        _titleHead = GetNodeOrNull<OfficialNineSlice>("TitleHead");
        _titleLabel = GetNodeOrNull<OfficialRichText>("TitleLabel");
        _builtinClose = GetNodeOrNull<OfficialButton>("CloseButton");
        // HUD surfaces never close, so no close button is wired for them.
        if (_builtinClose is not null && !_isHudSurface) _builtinClose.Activated += CloseWindow;
        if (!_isHudSurface) BindCompiledCloseButtons();

        RefreshShell();
    }

    /// <summary>把官方产物挂到 WindowManager 提供的窗口壳上。</summary>
    public void BindHostPanel(Control owner, Action? onCloseRequested = null)
    {
        _isHostManaged = true;
        _isHudSurface = false;
        _hostOwner = owner;
        _hostCloseCallback = onCloseRequested;
        _dragging = false;
        // Turning these off makes the standalone drag and right-click paths inert even if a guard
        // were skipped.
        Draggable = false;
        RightClickClose = false;
        // Set here too because the bind may come after _Ready has already chosen a filter.
        MouseFilter = Control.MouseFilterEnum.Pass;
        // ESC/F closing belongs to the window host, so this node stops listening for unhandled
        // keys.
        SetProcessUnhandledKeyInput(false);
    }


    /// <summary>作为 HUD 表面挂到宿主节点上；此模式下不拖拽、不关闭。</summary>
    public void BindHudSurface(Control owner, Control.MouseFilterEnum mouseFilter = Control.MouseFilterEnum.Ignore)
    {
        // HUD mode also sets the host flag, so every host-mode early return applies, plus the
        // HUD-only ones.
        _isHostManaged = true;
        _isHudSurface = true;
        _hudSurfaceMouseFilter = mouseFilter;
        _hostOwner = owner;
        _hostCloseCallback = static () => { };
        _dragging = false;
        Draggable = false;
        RightClickClose = false;
        MouseFilter = mouseFilter;
        SetProcessUnhandledKeyInput(false);
    }

    /// <summary>
    /// 把属性同步到子节点。子节点由编译器完全重建，属性仍是逻辑布局的来源，
    /// 不要只依赖这里才能恢复状态。
    /// </summary>
    public void RefreshShell()
    {
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            if (_shellBg is not null)
            {
                // The pattern is false for both null and empty arrays, and in either case the
                // piece is hidden.
                bool visible = ShellBgFrames is { Length: > 0 };
                _shellBg.Visible = visible;
                if (visible)
                {
                    _shellBg.Position = Vector2.Zero;
                    // The background takes the dialog's Size only at refresh time, so a later
                    // resize needs another RefreshShell.
                    _shellBg.Size = Size;
                    _shellBg.StretchFlag = ShellBgStretchFlag;
                    _shellBg.PatchMargins = ShellBgMargins;
                    _shellBg.TileCenter = true;
                    _shellBg.SetFrames(ShellBgFrames!);
                }
            }

            if (_titleBar is not null)
            {
                bool visible = TitleBarFrames is { Length: > 0 };
                _titleBar.Visible = visible;
                if (visible)
                {
                    _titleBar.Position = TitleBarRect.Position;
                    // A zero-size rect falls back to the full dialog width by DragBarHeight; a
                    // dialog 400 wide with the default 34 gets a 400x34 bar.
                    _titleBar.Size = TitleBarRect.Size != Vector2.Zero
                        ? TitleBarRect.Size
                        : OfficialSkinPresets.Vec(Size.X, DragBarHeight);
                    _titleBar.StretchFlag = 1;
                    _titleBar.TileCenter = true;
                    _titleBar.SetFrames(TitleBarFrames!);
                }
            }

            if (_titleHead is not null)
            {
                bool visible = TitleHeadFrames is { Length: > 0 };
                _titleHead.Visible = visible;
                if (visible)
                {
                    _titleHead.Position = TitleHeadRect.Position;
                    // There is no fallback, so a zero rect gives a zero-size head.
                    _titleHead.Size = TitleHeadRect.Size;
                    _titleHead.StretchFlag = 1;
                    _titleHead.TileCenter = true;
                    _titleHead.SetFrames(TitleHeadFrames!);
                }
            }

            if (_titleLabel is not null)
            {
                // Both a non-empty title and a non-zero rect are required.
                bool visible = !string.IsNullOrEmpty(WindowTitle) && TitleTextRect.Size != Vector2.Zero;
                _titleLabel.Visible = visible;
                if (visible)
                {
                    _titleLabel.Position = TitleTextRect.Position;
                    _titleLabel.Size = TitleTextRect.Size;
                    _titleLabel.FontSize = TitleFontSize;
                    _titleLabel.DefaultColorRgb = TitleColorRgb;
                    _titleLabel.EdgeColorRgb = 0x1A120B; // 编译器用黑字衬底，保持同一种可读性
                    _titleLabel.EdgeLen = 1;
                    _titleLabel.SingleLine = true;
                    _titleLabel.BoundHeight = TitleTextRect.Size.Y;
                    _titleLabel.VerticalBoundAlign = 1;
                    _titleLabel.AlignMode = 1; // Center
                    _titleLabel.SetContent(WindowTitle);
                }
            }

            if (_builtinClose is not null)
            {
                bool visible = BuiltinCloseFrames is { Length: > 0 };
                _builtinClose.Visible = visible;
                if (visible)
                {
                    _builtinClose.Position = BuiltinCloseRect.Position;
                    _builtinClose.Size = BuiltinCloseRect.Size;
                    _builtinClose.SetFrames(BuiltinCloseFrames!);
                }
            }
        }
        finally
        {
            // This runs even on an exception, so a failed refresh does not block all later ones.
            _inRefresh = false;
        }
    }

    /// <summary>
    /// 把官方产物里的关闭按钮接到 <see cref="CloseWindow"/>。
    /// </summary>
    private void BindCompiledCloseButtons()
    {
        // 优先使用编译器明确记录的关闭按钮路径，否则按常见的关闭按钮节点名匹配。
        if (!string.IsNullOrEmpty(CloseButtonPath) &&
            GetNodeOrNull(CloseButtonPath) is OfficialButton specified)
        {
            // Returning here keeps the candidate names from also being wired.
            specified.Activated += CloseWindow;
            return;
        }

        ReadOnlySpan<string> candidates =
        [
            "MainMap/ButtonClose", "ButtonClose", "ButtonHideWnd",
            "SourceDialogClose", "MainMap/SourceDialogClose", "MainMap/Close"
        ];
        foreach (string path in candidates)
        {
            if (GetNodeOrNull(path) is not OfficialButton button) continue;
            // Every candidate that exists is wired, so several buttons may close the same dialog.
            button.Activated += CloseWindow;
        }
    }

    // ---------------------------------------------------------------- 关闭 / 刷新
    public void CloseWindow()
    {
        // Cleared before the HUD return, so even a HUD surface drops any stale drag state.
        _dragging = false;
        if (_isHudSurface) return;

        if (_isHostManaged)
        {
            // Order of choice: the callback, then a BasePanel owner, then hiding any other owner;
            // the dialog itself stays visible in host mode.
            if (_hostCloseCallback is not null) _hostCloseCallback();
            else if (_hostOwner is BasePanel basePanel)
            {
                // Track the WindowEngine-created instance, never the static registry template.
                if (basePanel.WindowId >= 0) WindowManager.Instance?.CloseWindow(basePanel.WindowId);
                else
                {
                    basePanel.DiscardTransientState();
                    basePanel.Visible = false;
                }
            }
            else if (_hostOwner is not null)
            {
                _hostOwner.Visible = false;
            }
            // Raised on every host-managed close path, whichever one was taken.
            EmitSignal(SignalName.Closed);
        }
        else
        {
            Hide();
            EmitSignal(SignalName.Closed);
        }
    }

    /// <summary>重新打开已关闭的窗口，并移到同级节点最前。</summary>
    public void ReopenWindow()
    {
        Show();
        // In host mode, stacking order is left to the host.
        if (!_isHostManaged) MoveToFront();
    }

    // ---------------------------------------------------------------- GUI 事件
    public override void _GuiInput(InputEvent @event)
    {
        // The host provides dragging and ordering, so handling them here would run them twice.
        if (_isHostManaged) return; // 宿主窗口按窗口管理器约定处理事件

        if (@event is InputEventMouseButton mb)
        {
            // Any mouse press, of any button, raises the standalone dialog above its siblings.
            if (mb.Pressed) MoveToFront();

            if (mb.ButtonIndex == MouseButton.Right && mb.Pressed && RightClickClose)
            {
                CloseWindow();
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Left && Draggable)
            {
                // Only presses in the top strip start a drag: with DragBarHeight 34, a press at
                // local y=20 drags and one at y=40 does not.
                if (mb.Pressed && mb.Position.Y <= DragBarHeight)
                {
                    _dragging = true;
                    _dragOffset = GetGlobalMousePosition() - GlobalPosition;
                    AcceptEvent();
                }
                else if (!mb.Pressed && _dragging)
                {
                    _dragging = false;
                    AcceptEvent();
                }
            }
            // Every mouse button event ends here, whether or not it was consumed.
            return;
        }

        if (@event is InputEventMouseMotion && _dragging)
        {
            GlobalPosition = GetGlobalMousePosition() - _dragOffset;
            AcceptEvent();
        }
    }

    /// <summary>
    /// 独立（非宿主、非 HUD）窗体在可见时，右键点在自身空白背景上即关闭，
    /// 并把事件标记为已处理，避免右键继续穿透到下面的场景。
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // _Input sees the click before GUI dispatch, so a right-click over child controls still
        // reaches this check.
        if (!_isHostManaged && !_isHudSurface && RightClickClose
                && IsVisibleInTree()
                && @event is InputEventMouseButton rightMb && rightMb.Pressed
                && rightMb.ButtonIndex == MouseButton.Right)
        {
            // Window exposes a global point. Do not reuse the target monitor's local point:
            // on another monitor it can accidentally look inside the current dialog.
            Vector2 pos = rightMb.GlobalPosition;
            // The point must lie inside this dialog and this must be the topmost visible
            // standalone dialog among its siblings there.
            if (GetGlobalRect().HasPoint(pos) && IsTopmostStandaloneDialogAtPoint(pos))
            {
                // 仅当命中的是自己（或降为 Ignore 的纯背景子控件）时才收口，
                // 避免把写信等自有的右键命中区一并遮挡。
                Control? hit = GetViewport()?.GuiGetHoveredControl();
                // A null hit, the dialog itself, or one of its descendants counts; any other
                // control under the cursor is left alone.
                if (hit == null || hit == this || IsAncestorOf(hit))
                {
                    // Native edit boxes, buttons, scroll areas, sliders and controls
                    // that declare their own GUI event handling keep priority.
                    // Window closes only when it owns an empty backdrop hit.
                    if (!IsInteractiveChildHit(hit))
                    {
                        // Marked handled before closing so the click does not reach the scene
                        // below.
                        GetViewport()?.SetInputAsHandled();
                        CloseWindow();
                    }
                }
            }
        }
    }

    private bool IsTopmostStandaloneDialogAtPoint(Vector2 pos)
    {
        Node? parent = GetParent();
        // With no parent there are no siblings to compare, so the dialog counts as topmost.
        if (parent is null) return true;
        OfficialDialog? top = null;
        // Later siblings are drawn above earlier ones.
        for (int i = 0; i < parent.GetChildCount(); ++i)
        {
            if (parent.GetChild(i) is not OfficialDialog peer || peer._isHostManaged
                || peer._isHudSurface || !peer.IsVisibleInTree()) continue;
            // Later siblings overwrite earlier ones, so the last one containing the point wins: if
            // siblings A and B both contain it, top ends as B and A's call returns false.
            if (peer.GetGlobalRect().HasPoint(pos)) top = peer;
        }
        return top is null || top == this;
    }

    private bool IsInteractiveChildHit(Control? hit)
    {
        // Walks from the hit control up through its ancestors, stopping before this dialog.
        for (Control? cursor = hit; cursor is not null && cursor != this;
                cursor = cursor.GetParent() as Control)
        {
            if (cursor is IOfficialInteractiveControl exposed)
            {
                // The control's own flag decides; false means keep checking its ancestors.
                if (exposed.BlocksRightClickClose) return true;
                continue;
            }
            if (cursor is BaseButton or LineEdit or TextEdit or Godot.Range or ItemList or Tree)
                return true;
            // Any control with a connected GuiInput handler counts as interactive.
            if (cursor.GetSignalConnectionList(Control.SignalName.GuiInput).Count > 0)
                return true;
        }
        // Reached for a null hit or a chain of plain controls only, which means empty background.
        return false;
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Host-managed dialogs leave ESC to the host, and hidden dialogs ignore it.
        if (_isHostManaged || !IsVisibleInTree()) return;

        // Echo events are skipped so holding ESC closes only once.
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.Escape)
        {
            CloseWindow();
            // Marked handled after closing so other nodes don't also react to the same ESC.
            GetViewport()?.SetInputAsHandled();
        }
    }
}
