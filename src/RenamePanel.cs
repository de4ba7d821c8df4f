/*
 * Builds a fixed 328×196 rename dialog from kit widgets and handles its input. _Ready sets the
 * window flags, lays out every child, and defers a size pass. OpenFor then fills in the title, the
 * starting text and a callback, and shows the window. Pressing Enter in the input and clicking
 * confirm both go through OnConfirm. OnConfirm checks the trimmed text, closes the window, and
 * only then passes the name to the callback. Cancel and the close button only close the window, so
 * the callback is never called.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Text;

/// <summary>
/// 改名 — 官服式输入对话框（真资源 9-slice 壳）。
/// </summary>
public partial class RenamePanel : BasePanel
{
    /// <summary>
    /// Every UIManager call in this panel uses this id to check, toggle or close it.
    /// </summary>
    public const int WINDOW_ID = 43;

    public const int PANEL_W = 328;
    public const int PANEL_H = 196;

    /// <summary>
    /// This is also the fallback that OpenFor uses when given a blank or whitespace-only title.
    /// </summary>
    private string _currentTitle = "改名";
    private OfficialRichText? _titleLabel;
    private OfficialInput? _input;
    /// <summary>
    /// OpenFor replaces this on every call, and it may be null, in which case confirming just
    /// closes the window.
    /// </summary>
    private Action<string>? _onConfirm;

    // 复制壳已自带边框/背景,禁用容器层自带,避免双叠.
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        // These are set before base._Ready() so they are already in place when it runs.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        BuildLayout();
        // The deferred call applies the box size again after _Ready has returned.
        CallDeferred(MethodName.FitSize);
    }

    private void FitSize()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);
        SyncBackgroundNow();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The size is reapplied first so CenterOnGameArea works with the final 328×196 box.
        FitSize(); CenterOnGameArea();
        _input?.SingleLineEditor?.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void BuildLayout()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);

        // 对话框底部九宫格(暗面板)
        var shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
            "WindowShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        shell.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        shell.StretchFlag = 3;
        shell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        shell.TileCenter = true;
        // Pass lets the shell receive mouse events and still hand them on to the draggable panel.
        // The title pieces below use Ignore so they never take clicks.
        shell.MouseFilter = MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(shell, 0, 0, PANEL_W, PANEL_H);
        shell.RefreshVisual();

        // 标题背景
        var titleBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
            "TitleBar", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        titleBar.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        titleBar.StretchFlag = 1;
        titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
        titleBar.TileCenter = true;
        titleBar.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titleBar, 0, 0, PANEL_W, 31);
        titleBar.RefreshVisual();

        var titlePlate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
            "TitlePlate", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        titlePlate.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        titlePlate.StretchFlag = 1;
        titlePlate.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        titlePlate.TileCenter = true;
        titlePlate.MouseFilter = MouseFilterEnum.Ignore;
        // This centres the plate: 76 + 176 = 252, which leaves 76 px on the right of the 328 px
        // panel.
        OfficialSkinPresets.ApplyBox(titlePlate, 76, 0, 176, 27);
        titlePlate.RefreshVisual();

        // 标题文本
        _titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this,
            "TitleLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _titleLabel.FontSize = 16;
        _titleLabel.SingleLine = true;
        _titleLabel.AlignMode = 1;
        _titleLabel.DefaultColorRgb = 0xFFFFFF;
        _titleLabel.EdgeColorRgb = 0x1A120B;
        _titleLabel.EdgeLen = 1;
        _titleLabel.BoundHeight = 26;
        _titleLabel.VerticalBoundAlign = 1;
        _titleLabel.MouseFilter = MouseFilterEnum.Ignore;
        // The label is centred the same way: 40 + 248 = 288, which leaves 40 px on the right.
        OfficialSkinPresets.ApplyBox(_titleLabel, 40, 3, 248, 26);
        _titleLabel.SetContent(_currentTitle);

        // 关闭钮
        var closeButton = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
            "CloseBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        closeButton.StretchFlag = 0;
        // The right edge is at 302 + 18 = 320, which keeps 8 px from the panel edge.
        OfficialSkinPresets.ApplyBox(closeButton, 302, 6, 18, 18);
        closeButton.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        closeButton.Activated += OnCloseRequested;

        var contentInset = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
            "ContentInset", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        contentInset.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        contentInset.StretchFlag = 3;
        contentInset.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        contentInset.MouseFilter = MouseFilterEnum.Ignore;
        // This leaves 16 px on each side (16 + 296 = 312) and ends at y = 142, above the buttons
        // at y = 156.
        OfficialSkinPresets.ApplyBox(contentInset, 16, 38, 296, 104);
        contentInset.RefreshVisual();

        // 底部提示文本
        var hintLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this,
            "HintLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        hintLabel.FontSize = 16;
        hintLabel.SingleLine = false;
        hintLabel.AlignMode = 0;
        hintLabel.LineSpace = 2;
        hintLabel.DefaultColorRgb = 0xF5EED8;
        hintLabel.EdgeColorRgb = 0x1A120B;
        hintLabel.EdgeLen = 1;
        hintLabel.BoundHeight = 44;
        hintLabel.VerticalBoundAlign = 1;
        hintLabel.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(hintLabel, 28, 46, 272, 44);
        // The 14 here is the same limit that OnConfirm enforces with PlayerNameRule.VisibleLength.
        hintLabel.SetContent($"请输入新名称（最多 {14} 字）：");

        // 输入框
        _input = OfficialSkinPresets.EnsureKitChild<OfficialInput>(this,
            "NameInput", "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        _input.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _input.BgStretchFlag = 3;
        _input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _input.FontSize = 16;
        _input.TextColorRgb = 0xF5EED8;
        _input.EdgeLen = 0;
        _input.PlaceholderText = "输入新名称";
        OfficialSkinPresets.ApplyBox(_input, 28, 98, 272, 28);
        if (_input.SingleLineEditor != null)
        {
            // This caps the raw characters typed. The 14-character rule in OnConfirm counts
            // visible length, and its message says colour codes are not counted, so the raw text
            // can legitimately be longer than 14.
            _input.SingleLineEditor.MaxLength = 64;
        }
        // The submitted text argument is ignored. OnConfirm reads the editor text itself, so Enter
        // and the confirm button run the same checks.
        _input.Submitted += text => OnConfirm();

        float btnW = 90, btnH = 28, gap = 24;
        // With the values above, startX = (328 − 180 − 24) / 2 = 62, so cancel spans 62–152 and
        // confirm spans 176–266. That gives a 62 px margin on both sides.
        float startX = (PANEL_W - btnW * 2 - gap) / 2f;
        // btnY = 196 − 28 − 12 = 156, which leaves a 12 px bottom margin.
        float btnY = PANEL_H - btnH - 12;

        // 「取 消」按钮
        var cancelBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
            "CancelBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(cancelBtn,
            "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            OfficialSkinPresets.BlueSecondaryButtonPatch);
        cancelBtn.CaptionText = "取 消";
        OfficialSkinPresets.ApplyBox(cancelBtn, startX, btnY, btnW, btnH);
        cancelBtn.Activated += OnCloseRequested;

        // 「确 定」按钮
        var confirmBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
            "ConfirmBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(confirmBtn,
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
            OfficialSkinPresets.RedButtonPatch);
        confirmBtn.CaptionText = "确 定";
        OfficialSkinPresets.ApplyBox(confirmBtn, startX + btnW + gap, btnY, btnW, btnH);
        confirmBtn.Activated += OnConfirm;
    }

    public void OpenFor(string title, string initial, Action<string>? onConfirm)
    {
        // A null, empty or whitespace-only title falls back to the default. The label is only
        // updated if BuildLayout has already created it.
        _currentTitle = string.IsNullOrWhiteSpace(title) ? "改名" : title;
        _titleLabel?.SetContent(_currentTitle);
        _onConfirm = onConfirm;
        // A null initial value clears the input.
        _input?.SetValue(initial ?? "");
        // The window is toggled only when it is not visible, because toggling an open window could
        // hide it. A null UIManager counts as not visible, and then nothing is opened.
        if (!(UIManager.Instance?.IsWindowVisible(WINDOW_ID) ?? false))
        {
            UIManager.Instance?.ToggleWindow(WINDOW_ID);
        }
        CallDeferred(MethodName.FitSize);
        // Focus is grabbed deferred so it happens after the window has been shown.
        _input?.SingleLineEditor?.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void OnConfirm()
    {
        string text = (_input?.SingleLineEditor?.Text ?? "").Trim();
        // Empty or all-space input is ignored silently, and the window stays open.
        if (text.Length == 0) { return; }
        // Over the limit, a failure message is shown and the window stays open so the user can
        // edit. For example, 15 visible characters is rejected here.
        if (PlayerNameRule.VisibleLength(text) > 14)
        {
            Feedback.Emit(FeedbackEvent.Fail, "改名", $"名字最多 {14} 字(颜色码不计)");
            return;
        }
        // The callback is read into a local first, so the handler stored when confirm ran is the
        // one invoked, whatever closing does to the field. It runs after the window is closed.
        var callback = _onConfirm;
        UIManager.Instance?.CloseWindow(WINDOW_ID);
        callback?.Invoke(text);
    }

    private void OnCloseRequested()
    {
        // Closing here never invokes _onConfirm.
        UIManager.Instance?.CloseWindow(WINDOW_ID);
    }
}
