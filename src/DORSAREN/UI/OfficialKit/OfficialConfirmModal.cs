/*
 * Shows a confirm/notice dialog over a full-size input-blocking mask and reports the user's choice
 * through the Confirmed or Cancelled signals. Callers either set the exported properties, each of
 * which re-lays out the dialog once it is ready, or call OpenModal, which stores every value and
 * lays out once. RefreshModal builds the whole layout from the stored fields: it sizes the mask to
 * the parent or viewport, measures the message, then stacks the title bar, content box, optional
 * cost slot and button row. Keyboard and right-click input reach TriggerConfirm/TriggerCancel only
 * while this dialog is the topmost visible confirm dialog among its siblings. A static registry of
 * live instances lets other code ask whether any such dialog is showing.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>官服风格确认/提示弹窗（与原版 TipsWin 接近：全屏遮罩 + 标题条资源）。</summary>
[GlobalClass]
public partial class OfficialConfirmModal : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Shared by every instance; filled in _EnterTree and emptied in _ExitTree, so it holds only
    /// dialogs currently in a scene tree, plus freed objects pruned lazily by AnyActiveModal.
    /// </summary>
    static readonly HashSet<OfficialConfirmModal> LiveInstances = new();
    /// <summary>存在可见的官服确认弹窗时返回 true。</summary>
    public static bool AnyActiveModal
    {
        get
        {
            // Drops entries whose native object is already freed before calling IsVisibleInTree on
            // them; a set of hidden dialogs still answers false.
            LiveInstances.RemoveWhere(static m => !GodotObject.IsInstanceValid(m));
            foreach (var m in LiveInstances)
            {
                if (m.IsVisibleInTree()) return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Fixed to true; right-click on this dialog is consumed in _Input and routed to TriggerCancel.
    /// </summary>
    public bool BlocksRightClickClose => true;
    string _titleText = "操作确认";
    string _messageMarkup = "";
    string _confirmCaption = "确 认";
    string _cancelCaption = "取 消";
    bool _showCancelButton = true;
    bool _showCostPreview;
    string _costIconSpec = "";
    long _costOwned;
    /// <summary>
    /// Defaults to 1 for scene use, whereas OpenModal passes 0 unless told otherwise, so a dialog
    /// opened through OpenModal without a cost shows no cost slot.
    /// </summary>
    long _costRequired = 1;
    string _costItemName = "";
    /// <summary>
    /// Read through a floor of 329 in RefreshModal, so smaller values still give a 329-wide shell.
    /// </summary>
    float _modalWidth = 340;
    /// <summary>
    /// 0 means automatic height; RefreshModal only honours values above 1, and even then never
    /// shrinks below the computed content height.
    /// </summary>
    float _modalHeight;
    bool _autoHideOnAction = true;

    [Export]
    public string TitleText
    {
        get => _titleText;
        set
        {
            // Each string setter maps null to a default, skips work when the value is unchanged,
            // and re-lays out only after _Ready and outside a running refresh; values set earlier
            // are picked up by the refresh in _Ready.
            var s = value ?? "";
            if (_titleText == s) return;
            _titleText = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export(PropertyHint.MultilineText)]
    public string MessageMarkup
    {
        get => _messageMarkup;
        set
        {
            var s = value ?? "";
            if (_messageMarkup == s) return;
            _messageMarkup = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public string ConfirmCaption
    {
        get => _confirmCaption;
        set
        {
            // Only null falls back to the default caption here; an empty or blank string is kept,
            // unlike OpenModal which replaces blank captions too.
            var s = value ?? "确 认";
            if (_confirmCaption == s) return;
            _confirmCaption = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public string CancelCaption
    {
        get => _cancelCaption;
        set
        {
            var s = value ?? "取 消";
            if (_cancelCaption == s) return;
            _cancelCaption = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public bool ShowCancelButton
    {
        get => _showCancelButton;
        set { if (_showCancelButton == value) return; _showCancelButton = value; if (_readyDone && !_inRefresh) RefreshModal(); }
    }
    [Export]
    public bool ShowCostPreview
    {
        get => _showCostPreview;
        set { if (_showCostPreview == value) return; _showCostPreview = value; if (_readyDone && !_inRefresh) RefreshModal(); }
    }
    [Export]
    public string CostIconSpec
    {
        get => _costIconSpec;
        set
        {
            var s = value ?? "";
            if (_costIconSpec == s) return;
            _costIconSpec = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public long CostOwned
    {
        get => _costOwned;
        set { if (_costOwned == value) return; _costOwned = value; if (_readyDone && !_inRefresh) RefreshModal(); }
    }
    [Export]
    public long CostRequired
    {
        get => _costRequired;
        set { if (_costRequired == value) return; _costRequired = value; if (_readyDone && !_inRefresh) RefreshModal(); }
    }
    [Export]
    public string CostItemName
    {
        get => _costItemName;
        set
        {
            var s = value ?? "";
            if (_costItemName == s) return;
            _costItemName = s;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public float ModalWidth
    {
        get => _modalWidth;
        set
        {
            // Approximate comparison avoids a full relayout for float noise.
            if (Mathf.IsEqualApprox(_modalWidth, value)) return;
            _modalWidth = value;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public float ModalHeight
    {
        get => _modalHeight;
        set
        {
            if (Mathf.IsEqualApprox(_modalHeight, value)) return;
            _modalHeight = value;
            if (_readyDone && !_inRefresh) RefreshModal();
        }
    }
    [Export]
    public bool AutoHideOnAction
    {
        get => _autoHideOnAction;
        // No relayout needed: the flag is read only when TriggerConfirm or TriggerCancel runs.
        set => _autoHideOnAction = value;
    }

    /// <summary>
    /// Confirmed fires after the dialog hides (when AutoHideOnAction is on), so handlers see it
    /// already invisible.
    /// </summary>
    [Signal]
    public delegate void ConfirmedEventHandler();
    [Signal]
    public delegate void CancelledEventHandler();

    OfficialNineSlice _scrim, _windowShell, _titleBar, _titlePlate;
    OfficialRichText _titleLabel;
    OfficialButton _closeBtn;
    OfficialNineSlice _contentInset, _contentPattern;
    OfficialRichText _messageText;
    OfficialCostSlot _costSlot;
    OfficialButton _cancelBtn, _confirmBtn;
    /// <summary>
    /// Set once the children exist; until then every refresh request is ignored because the child
    /// fields are still null.
    /// </summary>
    bool _readyDone;
    /// <summary>
    /// Re-entrancy guard so a nested RefreshModal call during a layout returns instead of
    /// recursing.
    /// </summary>
    bool _inRefresh;

    /// <summary>
    /// These accessors return null until _Ready has run EnsureChildren.
    /// </summary>
    public OfficialCostSlot CostSlot => _costSlot;
    public OfficialNineSlice WindowShell => _windowShell;
    public OfficialNineSlice ContentInset => _contentInset;

    public override void _EnterTree()
    {
        base._EnterTree();

        // Registration tracks tree membership, not visibility; visibility is checked later in
        // AnyActiveModal.
        LiveInstances.Add(this);
    }

    public override void _ExitTree()
    {
        LiveInstances.Remove(this);
        base._ExitTree();
    }

    public override void _Ready()
    {
        base._Ready();
        // Stop makes the root control swallow mouse events over its whole full-screen rect.
        MouseFilter = MouseFilterEnum.Stop;
        // Children must exist before _readyDone is set, because setting it allows the refresh
        // below and any later setter refresh.
        EnsureChildren();
        _readyDone = true;
        RefreshModal();
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        // Hidden dialogs and dialogs covered by a later sibling dialog ignore input, so only one
        // stacked dialog reacts to a key press.
        if (!IsVisibleInTree() || !IsTopmostActiveConfirmModal()) return;
        if (@event is InputEventKey k && k.Pressed && !k.Echo)
        {
            if (k.Keycode == Key.Space)
            {
                // Space is marked handled even when the confirm button is hidden or disabled, so
                // it does not leak to other nodes while the dialog is on top.
                GetViewport()?.SetInputAsHandled();
                if (_confirmBtn != null && _confirmBtn.Visible && !_confirmBtn.IsDisabled) TriggerConfirm();
                return;
            }
            // Escape cancels whether or not the cancel button is shown.
            if (k.Keycode == Key.Escape)
            {
                GetViewport()?.SetInputAsHandled();
                TriggerCancel();
                return;
            }
        }
        // Mouse input is checked separately from keys; any pressed right button cancels and is
        // consumed.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
        {
            GetViewport()?.SetInputAsHandled();
            TriggerCancel();
        }
    }

    bool IsTopmostActiveConfirmModal()
    {
        // 嵌套弹窗只按绘制顺序判断。
        if (GetParent() is not Node parent) return true;
        // Only later siblings are scanned, because they draw after this one; a later visible
        // dialog with an equal or higher ZIndex counts as covering this one.
        var myIndex = GetIndex();
        var myZ = ZIndex;
        for (var i = parent.GetChildCount() - 1; i > myIndex; i--)
        {
            if (parent.GetChild(i) is not Control other || !other.IsVisibleInTree()) continue;
            if (other.ZIndex < myZ) continue;
            // Visible later siblings of any other control type are skipped, so a plain panel over
            // this dialog does not stop it from taking keys.
            if (other is OfficialConfirmModal or OfficialBuyingConfirmModal)
                return false;
        }

        return true;
    }

    // ——— 公共入口 ———
    // 打开自定义弹窗：调用方把业务数据塞进来，弹窗只管呈现。
    public void OpenModal(string title, string messageMarkup,
        string costIconSpec = "", long costOwned = 0, long costRequired = 0, string costItemName = "",
        string confirmCaption = "确 认",
        string cancelCaption = "取 消")
    {
        // Writes the backing fields directly instead of the setters, so the many changes cause one
        // refresh instead of one per property.
        _titleText = (title ?? "操作确认");
        _messageMarkup = (messageMarkup ?? "");
        _confirmCaption = string.IsNullOrWhiteSpace(confirmCaption) ? "确 认" : confirmCaption;
        // A null cancel caption hides the cancel button, leaving a single centred confirm button;
        // an empty or blank caption keeps the button with the default text.
        _showCancelButton = cancelCaption != null;
        _cancelCaption = string.IsNullOrWhiteSpace(cancelCaption) ? "取 消" : cancelCaption;
        // The cost slot appears when an icon spec is given or the required amount is positive; for
        // example costRequired 0 with a blank icon shows none.
        _showCostPreview = !string.IsNullOrWhiteSpace(costIconSpec) || costRequired > 0;
        _costIconSpec = costIconSpec ?? "";
        _costOwned = costOwned;
        _costRequired = costRequired;
        _costItemName = costItemName ?? "";
        Visible = true;
        // Before _Ready the refresh is skipped; _Ready lays out these stored values later.
        if (_readyDone) RefreshModal();
        // Moving to the last child makes this dialog the one IsTopmostActiveConfirmModal treats as
        // on top among its siblings.
        MoveToFront();
    }

    public void CloseModal(bool emitCancelled = false)
    {
        // Hides without touching AutoHideOnAction and emits Cancelled only when asked, so a silent
        // close notifies no listener.
        Visible = false;
        if (emitCancelled) EmitSignal(SignalName.Cancelled);
    }

    public void TriggerConfirm()
    {
        // With AutoHideOnAction off the dialog stays visible after emitting, leaving the caller to
        // close it.
        if (_autoHideOnAction) Visible = false;
        EmitSignal(SignalName.Confirmed);
    }

    public void TriggerCancel()
    {
        if (_autoHideOnAction) Visible = false;
        EmitSignal(SignalName.Cancelled);
    }

    void EnsureChildren()
    {
        _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ModalScrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _windowShell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "WindowShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titleBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitleBar", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titlePlate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitlePlate", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "CloseBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _contentInset = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ContentInset", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _contentPattern = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ContentPattern", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _messageText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "MessageText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _costSlot = OfficialSkinPresets.EnsureKitChild<OfficialCostSlot>(this, "CostPreviewSlot", "res://client/scripts/ui/official_kit/OfficialCostSlot.tscn");
        _cancelBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "CancelBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _confirmBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ConfirmBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");

        // Both the close button and the cancel button route to the same cancel path as Escape and
        // right-click.
        _closeBtn.Activated += TriggerCancel;
        _cancelBtn.Activated += TriggerCancel;
        _confirmBtn.Activated += TriggerConfirm;
    }

    /// <summary>
    /// Formats the value as "#c" plus six lowercase hex digits; for example 255 gives "#c0000ff".
    /// </summary>
    static string HexTag(int rgb) => string.Format("#c{0:x6}", rgb);

    // 浅底面板上把消息正文里的 #W/#Y/#G 及两种浅色标记替换为深色标记；输入为 null/空时返回空串。
    static string SanitizeLightBgMarkup(string raw)
    {
        // Single-letter tags are matched case-sensitively, so lowercase forms are left unchanged;
        // the two hex tags are matched ignoring case because HexTag emits lowercase while input
        // may use uppercase digits.
        if (string.IsNullOrEmpty(raw)) return "";
        var wHex = HexTag(2106166);
        var yHex = HexTag(10899968);
        var gHex = HexTag(1603888);
        return raw
            .Replace("#W", wHex, StringComparison.Ordinal)
            .Replace("#Y", yHex, StringComparison.Ordinal)
            .Replace("#G", gHex, StringComparison.Ordinal)
            .Replace(HexTag(16117464), wHex, StringComparison.OrdinalIgnoreCase)
            .Replace(HexTag(16767334), yHex, StringComparison.OrdinalIgnoreCase);
    }

    public void RefreshModal()
    {
        // Guards both the pre-ready state (children missing) and nested calls from setters.
        if (!_readyDone || _inRefresh) return;
        _inRefresh = true;
        try
        {
            // Size source, in order: the parent control when larger than 1x1, else this control's
            // own size if at least 200x160, else the viewport rectangle.
            var fullSize = Size;
            if (GetParent() is Control parentCtrl && parentCtrl.Size.X > 1 && parentCtrl.Size.Y > 1)
                fullSize = parentCtrl.Size;
            else if (fullSize.X < 200 || fullSize.Y < 160)
                fullSize = GetViewportRect().Size;

            // The mask never goes below 360x220 even inside a smaller parent.
            var modalW = Math.Max(360f, fullSize.X);
            var modalH = Math.Max(220f, fullSize.Y);
            OfficialSkinPresets.ApplyBox(this, 0, 0, modalW, modalH);

            // 底层全屏遮罩
            _scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
            _scrim.StretchFlag = 3;
            _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
            _scrim.AlphaByte = 110;
            _scrim.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_scrim, 0, 0, modalW, modalH);
            _scrim.RefreshVisual();

            // Shell width defaults to 340, so the inner width is 340 - 2*14 = 312 and the message
            // width is 312 - 2*12 = 288; the 120 floor never binds because the shell is at least
            // 329 wide.
            var shellW = Math.Max(329f, _modalWidth);
            const float shellLp = 14f;
            const float titleH = 31f;
            const float contentTop = 33f;
            const float buttonH = 26f;
            const float insetPad = 9f;
            const float footerGap = 10f;
            const float resourcePad = 12f;
            const float resourceTop = 10f;
            var shellInnerW = shellW - shellLp * 2;
            var resourceInnerLP = resourcePad;
            var resourceInnerW = Math.Max(120f, shellInnerW - resourceInnerLP * 2);

            // The message is sanitized once and reused for both the measuring pass and the final
            // layout below.
            var messageMarkup = SanitizeLightBgMarkup(_messageMarkup);
            _messageText.FontSize = 16;
            _messageText.SingleLine = false;
            _messageText.LineSpace = 4;
            _messageText.DefaultColorRgb = 2106166;
            _messageText.EdgeColorRgb = 1708555;
            _messageText.EdgeLen = 0;
            _messageText.BoundHeight = 0;
            // First pass: lay the text out at its final width with no height bound, purely to read
            // its content height.
            OfficialSkinPresets.ApplyBox(_messageText, 0, 0, resourceInnerW, 24);
            _messageText.SetContent(messageMarkup);
            // Falls back to 20 when no display is available, and never lets the height drop below
            // 20.
            var textH = Math.Max(20f, _messageText.Display?.ContentHeight ?? 20);
            // An explicit line break, either a newline character or a case-insensitive "#r" tag,
            // lowers the long-text threshold from 46 to 38 pixels.
            var hasLineBreak = messageMarkup.Contains('\n') || messageMarkup.Contains("#r", StringComparison.OrdinalIgnoreCase);
            var longText = textH > 46 || hasLineBreak && textH > 38;
            var hasCostPreview = _showCostPreview;
            var costRowH = hasCostPreview ? 104f : 0f;
            // Without a cost slot, a 20-high message gives max(84, 20 + 20 + 12) = 84; with a cost
            // slot, max(170, 20 + 20 + 104) = 170.
            var resourceH = hasCostPreview
                ? Math.Max(170f, textH + resourceTop * 2 + costRowH)
                : Math.Max(84f, textH + resourceTop * 2 + 12);
            // Adds the fixed title offset and footer: 84 gives 33 + 84 + 9 + 26 + 10 = 162, and
            // 170 gives 248.
            var shellH = contentTop + resourceH + insetPad + buttonH + footerGap;
            // 若调用方固定了 ModalHeight，则不小于自动计算值，优先保证内容不被裁切。
            shellH = _modalHeight > 1 ? Math.Max(shellH, _modalHeight) : shellH;
            // Applied after the ModalHeight floor, so the available space wins: inside a 220-high
            // mask the shell is capped at max(180, 196) = 196.
            shellH = Math.Min(shellH, Math.Max(180f, modalH - 24f));
            var shellX = modalW;
            // On the HUD layer at nearly full game width the shell is centred in the area left of
            // the rightmost 360 pixels; for example modalW 1280 and shellW 340 give shellX 920 and
            // an x offset of 290 instead of 470.
            if (GetParent() == UIManager.Instance?.HudLayer && modalW >= UIManager.GAME_W - 8f)
                shellX = Math.Max(shellW + 24f, modalW - 360f);
            // Rounded offsets keep the nine-slice frames on whole pixels.
            var shellRelX = Mathf.Round((shellX - shellW) / 2f);
            var shellRelY = Mathf.Round((modalH - shellH) / 2f);
            _windowShell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
            _windowShell.StretchFlag = 3;
            _windowShell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
            _windowShell.TileCenter = true;
            _windowShell.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_windowShell, shellRelX, shellRelY, shellW, shellH);
            _windowShell.RefreshVisual();

            _titleBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
            _titleBar.StretchFlag = 1;
            _titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
            _titleBar.TileCenter = true;
            OfficialSkinPresets.ApplyBox(_titleBar, shellRelX, shellRelY, shellW, titleH);
            _titleBar.RefreshVisual();

            // Plate width is 192 for the default 340 shell, and also for the 329 minimum since 233
            // exceeds 192; it is centred on the shell and 4 pixels shorter than the title bar.
            var plateW = Math.Min(192f, shellW - 96f);
            _titlePlate.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
            _titlePlate.StretchFlag = 1;
            _titlePlate.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
            _titlePlate.TileCenter = true;
            OfficialSkinPresets.ApplyBox(_titlePlate, shellRelX + (shellW - plateW) / 2f, shellRelY, plateW, titleH - 4);
            _titlePlate.RefreshVisual();

            _titleLabel.FontSize = 16;
            _titleLabel.SingleLine = true;
            _titleLabel.AlignMode = 1;
            _titleLabel.DefaultColorRgb = 0xffffff;
            _titleLabel.EdgeColorRgb = 1708555;
            _titleLabel.EdgeLen = 1;
            _titleLabel.BoundHeight = titleH - 5;
            _titleLabel.VerticalBoundAlign = 1;
            // Leaves 36 pixels on each side so the title text does not run under the close button.
            OfficialSkinPresets.ApplyBox(_titleLabel, shellRelX + 36, shellRelY + 3, shellW - 72, titleH - 5);
            _titleLabel.SetContent(_titleText);

            // 关闭 ×（位于标题条右）
            const float closeW = 18f;
            const float closeH = 18f;
            const float closeMargin = 7f;
            _closeBtn.StretchFlag = 0;
            // Placed 7 pixels in from the shell's right edge and 6 below its top.
            OfficialSkinPresets.ApplyBox(_closeBtn, shellRelX + shellW - closeW - closeMargin, shellRelY + 6, closeW, closeH);
            _closeBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));

            // 内容框 + 底纹区：正文与消耗预览都落在内容框内。
            var innerX = shellRelX + shellLp;
            var innerY = shellRelY + contentTop;
            var innerW = shellW - shellLp * 2;
            // Recomputed from the possibly clamped shell height rather than resourceH, so a capped
            // or enlarged shell changes the content box to match, with a 72-pixel minimum.
            var innerH = Math.Max(72f, shellH - contentTop - insetPad - buttonH - footerGap);
            _contentInset.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/3e5d5283f1a111f9ac460a35c675071325865a3a92daa7e08072a45faedc0c91.sp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000036:7060");
            _contentInset.StretchFlag = 3;
            _contentInset.PatchMargins = OfficialSkinPresets.ConfirmContentLightPatch;
            _contentInset.TileCenter = false;
            _contentInset.MouseFilter = MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_contentInset, innerX, innerY, innerW, innerH);
            _contentInset.RefreshVisual();

            var showPattern = innerW >= 140 && innerH >= 64;
            _contentPattern.Visible = showPattern;
            if (showPattern)
            {
                _contentPattern.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/e03e9c215d6c49b15644ae7cd1e7c884d4eba67ecae346421a1f8d1df4ecb3ac.sp@官服原始_20261027_e0:0x0000059E:10435");
                _contentPattern.StretchFlag = 3;
                _contentPattern.PatchMargins = OfficialSkinPresets.ConfirmContentPatternPatch;
                _contentPattern.TileCenter = false;
                _contentPattern.MouseFilter = MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(_contentPattern, innerX + 5, innerY + 5, innerW - 10, innerH - 10);
                _contentPattern.RefreshVisual();
            }

            var resourceInnerTop = resourceTop;
            // With a cost slot, the text area leaves room for the 104-pixel cost row plus 15
            // pixels of padding; without one, only 10 pixels top and bottom; both keep at least
            // 36.
            var messageBoundH = hasCostPreview
                ? Math.Max(36f, innerH - costRowH - resourceTop * 1.5f)
                : Math.Max(36f, innerH - resourceTop * 2);
            // Long text switches from align mode 1 to mode 0; short text keeps mode 1.
            _messageText.AlignMode = longText ? 0 : 1;
            _messageText.BoundHeight = messageBoundH;
            _messageText.VerticalBoundAlign = 1;
            _messageText.MouseFilter = MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_messageText, innerX + resourceInnerLP, innerY + resourceInnerTop, resourceInnerW, messageBoundH);
            _messageText.SetContent(messageMarkup);

            _costSlot.Visible = hasCostPreview;
            if (hasCostPreview)
            {
                _costSlot.SlotDimension = 50;
                _costSlot.NameColorRgb = 2106166;
                _costSlot.NameEdgeColorRgb = 0xffffff;
                _costSlot.NameEdgeLen = 0;
                _costSlot.SetCost(_costIconSpec, _costOwned, _costRequired, _costItemName);
                // Width is read after SetCost so the centring uses the slot's updated size, with
                // 76 as the minimum.
                var costW = Math.Max(76f, _costSlot.Size.X);
                // The slot sits 6 pixels under the message area, so it moves whenever
                // messageBoundH changes.
                var costY = innerY + resourceTop + messageBoundH + 6;
                _costSlot.Position = OfficialSkinPresets.Vec(shellRelX + (shellW - costW) / 2f, costY);
            }

            // 按钮区
            var buttonW = 88f;
            var buttonGap = 24f;
            // The button top sits 36 pixels (button height plus footer gap) above the shell's
            // bottom edge.
            var footerBottom = shellRelY + shellH - buttonH - footerGap;
            _cancelBtn.Visible = _showCancelButton;
            if (_showCancelButton)
            {
                var totalW = buttonW * 2 + buttonGap;
                // Two 88-wide buttons with a 24 gap span 200 pixels; in a 340 shell they start 70
                // pixels in, cancel on the left and confirm on the right.
                var startX = Mathf.Round(shellRelX + (shellW - totalW) / 2f);
                _cancelBtn.StretchFlag = 3;
                _cancelBtn.PatchMargins = OfficialSkinPresets.BlueSecondaryButtonPatch;
                _cancelBtn.FontSize = 16;
                _cancelBtn.ColorRgb = 16117464;
                _cancelBtn.EdgeColorRgb = 1708555;
                _cancelBtn.EdgeLen = 1;
                _cancelBtn.CaptionText = _cancelCaption;
                OfficialSkinPresets.ApplyBox(_cancelBtn, startX, footerBottom, buttonW, buttonH);
                _cancelBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040"));

                _confirmBtn.StretchFlag = 3;
                _confirmBtn.PatchMargins = OfficialSkinPresets.RedButtonPatch;
                _confirmBtn.FontSize = 16;
                _confirmBtn.ColorRgb = 16117464;
                _confirmBtn.EdgeColorRgb = 4855816;
                _confirmBtn.EdgeLen = 1;
                _confirmBtn.CaptionText = _confirmCaption;
                OfficialSkinPresets.ApplyBox(_confirmBtn, startX + buttonW + buttonGap, footerBottom, buttonW, buttonH);
                _confirmBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084"));
            }
            else
            {
                // With no cancel button, the single confirm button is centred, starting 126 pixels
                // in for a 340 shell.
                var buttonX = Mathf.Round(shellRelX + (shellW - buttonW) / 2f);
                _confirmBtn.StretchFlag = 3;
                _confirmBtn.PatchMargins = OfficialSkinPresets.RedButtonPatch;
                _confirmBtn.FontSize = 16;
                _confirmBtn.ColorRgb = 16117464;
                _confirmBtn.EdgeColorRgb = 4855816;
                _confirmBtn.EdgeLen = 1;
                _confirmBtn.CaptionText = _confirmCaption;
                OfficialSkinPresets.ApplyBox(_confirmBtn, buttonX, footerBottom, buttonW, buttonH);
                _confirmBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084"));
            }
        }
        finally
        {
            _inRefresh = false;
        }
    }
}
