/*
 * Shows a full-screen lock-box puzzle. The player turns each slot through its option list and
 * sends the chosen values through a caller-supplied submit delegate, or switches to a rubbing view
 * and wipes a dust mask off a stone slab to reveal clue text. Open attaches the node, and _Ready
 * builds the window, seeds the selections from the panel data and calls Refresh. Cycling a slot,
 * toggling rub mode, and starting or finishing a submit each end in Refresh, which rebuilds the
 * dynamic children from current state. _pending blocks overlapping submits, and _open stays false
 * after Dismiss so that late callbacks and per-frame work do nothing. _Process eases the first
 * three ring angles into a shader, while _Input paints into a byte mask that is re-uploaded as a
 * texture.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Content;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.ContentPlay;

/// <summary>沉浸剧本「锁匣机括」专属暗格全屏界面：三环铜锁拨转开锁，并可切换石碑拓印扫尘显铭</summary>
public sealed partial class ContentSealLockBoxPanel : Node
{
    /// <summary>
    /// Set by Open before the node enters the tree, which is why later methods dereference it with
    /// the null-forgiving operator; a submit reply can replace its SealLockBox.
    /// </summary>
    private ContentPanelShowDto? _panel;
    /// <summary>
    /// Awaited by SendSubmitAsync; a null result is treated as no reply from the server.
    /// </summary>
    private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>>? _submit;
    /// <summary>
    /// Set to null by Dismiss; Refresh and OnOverlayInput return early while it is null.
    /// </summary>
    private ContentNarrativeModalChrome.ShellRefs? _chrome;
    /// <summary>
    /// Window position captured once in _Ready; every shake starts from it and ends on it, so
    /// repeated shakes never drift the window.
    /// </summary>
    private Vector2 _baseWinPos;

    private OfficialRichText? _cluesLabel;
    private OfficialRichText? _attemptLabel;
    private OfficialNineSlice? _tumblerStage;
    private OfficialScrollList? _slotsScroll;
    private OfficialRichText? _feedbackLabel;
    private OfficialButton? _verifyBtn;
    private OfficialButton? _rubModeBtn;
    private OfficialButton? _closeBtn;

    /// <summary>
    /// One entry per slot in SlotIndex order, so entry i belongs to column or row i;
    /// VerifySealAsync sends a copy of this list as SealValues.
    /// </summary>
    private readonly List<string> _selectedValues = new();
    /// <summary>
    /// Per-slot verdict from the last server reply; null means no verdict is shown, and any slot
    /// change clears it.
    /// </summary>
    private List<bool>? _slotMatched;
    private string _feedbackText = string.Empty;
    /// <summary>
    /// True from the start of a submit until its finally block; while set, buttons are disabled and
    /// input handlers return early.
    /// </summary>
    private bool _pending;
    private bool _open = true;
    private Tween? _shakeTween;

    // 刮研拓印 (石碑刷墨 / Rubbing) 资源参量
    private bool _rubMode;
    /// <summary>
    /// Makes the mask initialise only on the first rubbing view, so wiped progress survives
    /// switching views and rebuilding.
    /// </summary>
    private bool _steleInit;
    private bool _steleDragging;
    /// <summary>
    /// The dust mask is only 84 by 42 texels and is stretched over the slab, so each texel covers a
    /// block of screen pixels.
    /// </summary>
    private const int SteleMaskW = 84;
    private const int SteleMaskH = 42;
    private int _steleClearedCount;
    /// <summary>
    /// Four bytes (RGBA) per texel, 14112 in all; a wiped texel has alpha 0.
    /// </summary>
    private readonly byte[] _steleBytes = new byte[SteleMaskW * SteleMaskH * 4];
    /// <summary>
    /// 3528 flags, one per texel; _steleClearedCount counts the true ones and drives the progress
    /// percentage.
    /// </summary>
    private readonly bool[] _steleCleared = new bool[SteleMaskW * SteleMaskH];
    /// <summary>
    /// Created once and later updated in place, so the TextureRect in each rebuilt view shows the
    /// same wiped state.
    /// </summary>
    private ImageTexture? _steleDustTex;
    /// <summary>
    /// Reset to null on every stage rebuild and set again only by the rubbing view; _Input ignores
    /// events while it is null.
    /// </summary>
    private Control? _steleSurface;
    private OfficialRichText? _steleStatusRt;

    // 罗盘铜环 shader 材质与三环旋转角度
    private ShaderMaterial? _compassRingMat;
    /// <summary>
    /// Angles in radians for the outer, middle and inner ring; _ringAngles eases toward
    /// _ringTargetAngles each frame, and only the first three slots drive them.
    /// </summary>
    private readonly float[] _ringAngles = new[] { 0f, 0f, 0f };
    private readonly float[] _ringTargetAngles = new[] { 0f, 0f, 0f };

    /// <summary>
    /// Up to four slots use the fixed tumbler stage; more slots use the scrolling row list instead.
    /// </summary>
    private const int TumblerMaxSlots = 4;

    /// <summary>
    /// Raised right after Dismiss when a seal check succeeds or a close request is accepted.
    /// </summary>
    public event Action? Finished;
    public bool IsOpen => _open;

    private static float WinW => 650f;
    private static float WinH => 536f;

    /// <summary>
    /// The object initializer sets the panel and delegate before AddChild, so _Ready finds them
    /// already in place.
    /// </summary>
    public static ContentSealLockBoxPanel Open(Node parent, ContentPanelShowDto panel, Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> submit)
    {
        var node = new ContentSealLockBoxPanel { Name = nameof(ContentSealLockBoxPanel), _panel = panel, _submit = submit };
        parent.AddChild(node);
        return node;
    }

    public override void _Ready()
    {
        base._Ready();
        float winW = WinW, winH = WinH;
        // Falls back to a fixed default title when the panel title is blank.
        string t = string.IsNullOrWhiteSpace(_panel!.Title) ? "青铜八卦三环锁" : _panel.Title;

        _chrome = ContentNarrativeModalChrome.Build(this, "SealLockBox", winW, winH, t, CloseByCancel);
        // Both the overlay and the scrim route input to OnOverlayInput, so right-click or Esc can
        // close the panel from either layer.
        _chrome.Overlay.GuiInput += OnOverlayInput;
        _chrome.Scrim.GuiInput += OnOverlayInput;
        // Must run before Refresh, because the verify button state and every column read
        // _selectedValues.
        SyncSelectedDefaultsFromPanel();

        var win = _chrome.Window;
        _baseWinPos = win.Position;
        float padX = 24f;
        float innerW = winW - padX * 2f;
        // Vertical layout cursor. After the 76.8-high clue inset and a 6 gap it reaches 121.8,
        // leaving 536 - 121.8 - 80 = 334.2 for the slot area above the footer.
        float y = 39f;

        var clueInset = OfficialModalHelper.CreateDarkInset(win, "SealClueInset", padX, y, innerW, 76.8f);
        _attemptLabel = OfficialModalHelper.CreateRichLabel(clueInset, "AttemptLabel", 10, 4, innerW - 20, 24, string.Empty, 14, 0, true, 0xFFD966, 1);
        _attemptLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The clue label sits below the attempt row and gets the rest of the inset height: 76.8 -
        // 24 - 6 = 46.8.
        _cluesLabel = OfficialModalHelper.CreateRichLabel(clueInset, "CluesLabel", 10, 28, innerW - 20, 76.8f - 24 - 6, string.Empty, 14, 0, false, 0xF5EED8, 1);
        _cluesLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        y += 76.8f + 6f;

        float footerH = 80f;
        float availableH = winH - y - footerH;

        // A null SealLockBox or null Slots counts as zero slots, which still selects the tumbler
        // stage.
        float onlySlotsCount = (_panel.SealLockBox ?? new ContentSealLockBoxDataDto()).Slots?.Count ?? 0;
        // Exactly one of _tumblerStage and _slotsScroll is created here; Refresh picks its rebuild
        // path by checking whether _tumblerStage is null.
        if (onlySlotsCount <= TumblerMaxSlots)
        {
            _tumblerStage = OfficialModalHelper.CreateDarkInset(win, "BronzeTumblerStage", padX, y, innerW, availableH);
            // The two trims carry fixed names, so RebuildBronzeTumblerColumns can skip them while
            // clearing the stage.
            var topTrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_tumblerStage, "TopBronzeTrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            topTrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            topTrim.StretchFlag = 3;
            topTrim.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            topTrim.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(topTrim, 6, 4, innerW - 12, 4);
            topTrim.RefreshVisual();

            var botTrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_tumblerStage, "BottomBronzeTrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            botTrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            botTrim.StretchFlag = 3;
            botTrim.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            botTrim.MouseFilter = Control.MouseFilterEnum.Ignore;
            // Mirrors the top trim at the bottom of the stage, 8 above its lower edge.
            OfficialSkinPresets.ApplyBox(botTrim, 6, availableH - 8, innerW - 12, 4);
            botTrim.RefreshVisual();
        }
        else
        {
            var (scroll, _) = OfficialModalHelper.CreateScrollListWithBar(win, "SealSlots", padX, y, innerW, availableH, 64f, 14f, true);
            _slotsScroll = scroll;
        }
        // The feedback line sits 4 below the slot area, inside the 80-high footer band.
        float feedbackY = y + availableH + 4;

        _feedbackLabel = OfficialModalHelper.CreateRichLabel(win, "SealFeedback", padX, feedbackY, innerW, 24, string.Empty, 14, 1, true, 0xFF4D4D, 1);
        _feedbackLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        float btnW = 76f, gap = 10f;
        float totalBtnW = btnW * 3f + gap * 2f;
        // Centres three 76-wide buttons with two 10 gaps (248 in total): round((650 - 248) / 2) =
        // 201; btnY = 536 - 46 = 490.
        float btnStartX = Mathf.Round((winW - totalBtnW) * 0.5f);
        float btnY = winH - 18 - 28;

        _verifyBtn = OfficialModalHelper.CreatePresetButton(win, "VerifySealBtn", "合 榫 开 锁", btnStartX, btnY, btnW, 28, VerifySealAsync, true);
        _rubModeBtn = OfficialModalHelper.CreatePresetButton(win, "ToggleRubBtn", "石 碑 拓 印", btnStartX + btnW + gap, btnY, btnW, 28, ToggleRubMode, false);
        _closeBtn = OfficialModalHelper.CreatePresetButton(win, "CloseSealBtn", "暂 先 离 开", btnStartX + (btnW + gap) * 2f, btnY, btnW, 28, CloseByCancel, false);

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
        Refresh();
    }

    /// <summary>每帧将三环角度向目标插值，并写入铜环 shader 的旋转参数</summary>
    public override void _Process(double delta)
    {
        // Stops when the panel is closed, when no compass material exists, or when the stage node
        // has been freed.
        if (!_open || _compassRingMat == null || !GodotObject.IsInstanceValid(_tumblerStage)) return;
        float dt = (float)delta;
        for (int i = 0; i < 3; i++)
        {
            // The weight min(1, dt*10) closes about a sixth of the gap per frame at 60 fps (dt ≈
            // 0.0167); any frame of 0.1 s or longer snaps the ring straight to its target.
            _ringAngles[i] = Mathf.Lerp(_ringAngles[i], _ringTargetAngles[i], Mathf.Min(1f, dt * 10f));
        }
        // Index 0 drives the outer ring, 1 the middle and 2 the inner, matching the shader's
        // radius bands.
        _compassRingMat.SetShaderParameter("rot_outer", _ringAngles[0]);
        _compassRingMat.SetShaderParameter("rot_mid", _ringAngles[1]);
        _compassRingMat.SetShaderParameter("rot_inner", _ringAngles[2]);
    }

    // ------------------ 石碑刮研拓印 (Rubbing) 交互逻辑 ------------------

    public override void _Input(InputEvent ev)
    {
        // Runs in _Input rather than through GUI input, so painting sees mouse events before
        // controls do; it acts only in rub mode while a live slab exists.
        if (!_open || !_rubMode || _steleSurface == null || !GodotObject.IsInstanceValid(_steleSurface)) return;

        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // A press starts a stroke only when it lands inside the slab; a press elsewhere is
            // left for other nodes.
            if (mb.Pressed && TryGetLocalUv(_steleSurface, mb.Position, out Vector2 uv))
            {
                _steleDragging = true;
                PaintSteleAt(uv);
                GetViewport()?.SetInputAsHandled();
            }
            else if (!mb.Pressed)
            {
                // Any left-button release ends the stroke, even one outside the slab.
                _steleDragging = false;
            }
        }
        else if (ev is InputEventMouseMotion mm && _steleDragging && TryGetLocalUv(_steleSurface, mm.Position, out Vector2 uv2))
        {
            PaintSteleAt(uv2);
            GetViewport()?.SetInputAsHandled();
        }
    }

    /// <summary>
    /// Blocked while a submit is pending or after closing. The stroke is reset so a held button
    /// cannot carry painting into the other view, and Refresh then rebuilds the stage with the
    /// other view.
    /// </summary>
    private void ToggleRubMode()
    {
        if (_pending || !_open) return;
        _rubMode = !_rubMode;
        _steleDragging = false;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        Refresh();
    }

    /// <summary>
    /// A second call does nothing because _open is already false. It kills any running shake, frees
    /// the chrome layer and this node, and does not raise Finished itself; its callers do that.
    /// </summary>
    public void Dismiss()
    {
        if (!_open) return;
        _open = false;
        _steleDragging = false;
        _shakeTween?.Kill();
        _shakeTween = null;
        if (_chrome?.Layer != null && GodotObject.IsInstanceValid(_chrome.Layer)) _chrome.Layer.QueueFree();
        _chrome = null;
        QueueFree();
    }

    // ------------------ 三环八卦拨转 (Tumblers) 交互逻辑 ------------------

    private void SyncSelectedDefaultsFromPanel()
    {
        // Selection order follows SlotIndex, the same order every rebuild uses, so indexes line up
        // across methods.
        var ordered = (_panel!.SealLockBox ?? new()).Slots.OrderBy(s => s.SlotIndex).ToList();
        _selectedValues.Clear();
        for (int i = 0; i < ordered.Count; i++)
        {
            var s = ordered[i];
            // Prefers the slot's CurrentValue, then its first option, and otherwise uses an empty
            // string.
            string? val = !string.IsNullOrWhiteSpace(s.CurrentValue) ? s.CurrentValue : (s.Options.Count > 0 ? s.Options[0] : string.Empty);
            _selectedValues.Add(val);
            if (i < 3)
            {
                int idx = s.Options.FindIndex(o => string.Equals(o, val, StringComparison.Ordinal));
                // Ring angle = option index × 2π / option count. With 8 options and the value at
                // index 3, the angle is 3π/4; a value not found in the options gives 0.
                float targetA = (Mathf.Max(0, idx) * (Mathf.Tau / Mathf.Max(1, s.Options.Count)));
                _ringTargetAngles[i] = targetA;
                // Setting both the current and target angle makes the ring start in place without
                // an easing sweep.
                _ringAngles[i] = targetA;
            }
        }
    }

    /// <summary>
    /// Rebuilds labels, button states and the slot area from current fields; returns early once the
    /// panel has been dismissed.
    /// </summary>
    private void Refresh()
    {
        if (_chrome == null || !_open) return;
        var box = _panel!.SealLockBox ?? new();
        string hint = string.IsNullOrWhiteSpace(box.BoxTitle) ? _panel.Title : box.BoxTitle;
        // The attempts counter appears only when MaxAttempts is positive.
        string attempt = box.MaxAttempts > 0
            ? $"{hint} · 青铜八卦天干轮 · 已试 {box.AttemptsUsed} / {box.MaxAttempts} 次"
            : $"{hint} · 青铜八卦天干轮";
        _attemptLabel?.SetContent(attempt);

        // Server clues are numbered from 1; without clues it falls back to the panel text and then
        // to a built-in instruction.
        string clues = box.Clues != null && box.Clues.Count > 0
            ? string.Join("\n", box.Clues.Select((c, idx) => $"{idx + 1}. {c}"))
            : _panel.Text ?? "请对照案卷线索依次拨动三列八卦铜环，合榫对位后开锁；也可点击【石碑拓印】扫尘显铭。";
        _cluesLabel?.SetContent(clues);
        _feedbackLabel?.SetContent(_feedbackText);

        // Closing is allowed unless the policy is "reject" or a submit is pending; the same rule
        // disables both the footer button and the chrome's WindowCloseBtn.
        bool canClose = _panel.ClosePolicy != "reject" && !_pending;
        _verifyBtn?.SetDisabledState(_pending || _selectedValues.Count == 0);
        if (_rubModeBtn != null)
        {
            _rubModeBtn.CaptionText = _rubMode ? "返 回 三 环" : "石 碑 拓 印";
            // The rubbing view lives inside the tumbler stage, so it is not available in the
            // scrolling list layout.
            _rubModeBtn.SetDisabledState(_pending || _tumblerStage == null);
        }
        _closeBtn?.SetDisabledState(!canClose);
        var btnClose = _chrome.Window.GetNodeOrNull<OfficialButton>("WindowCloseBtn");
        btnClose?.SetDisabledState(!canClose);

        if (_tumblerStage != null)
        {
            RebuildBronzeTumblerColumns(box);
        }
        else
        {
            RebuildSlotRows(box);
        }
    }

    /// <summary>
    /// Rebuilds the whole tumbler stage on each Refresh, either as compass plus columns or as the
    /// rubbing view.
    /// </summary>
    private void RebuildBronzeTumblerColumns(ContentSealLockBoxDataDto box)
    {
        if (_tumblerStage == null) return;
        foreach (Node child in _tumblerStage.GetChildren())
        {
            if (child.Name != "TopBronzeTrim" && child.Name != "BottomBronzeTrim")
            {
                // Detaching before QueueFree takes old nodes out of the tree at once, so new
                // children added under the same names keep those names.
                _tumblerStage.RemoveChild(child);
                child.QueueFree();
            }
        }
        // These references point at nodes just freed; the compass or rubbing branch below sets
        // them again.
        _compassRingMat = null;
        _steleSurface = null;
        _steleStatusRt = null;

        if (_rubMode)
        {
            BuildSteleRubbingView(box);
            return;
        }

        var ordered = (box.Slots ?? new()).OrderBy(s => s.SlotIndex).ToList();
        if (ordered.Count == 0) return;

        float padX = 16f, gap = 10f;
        float startX = padX;

        // 三环以内时左侧显示 shader 驱动的同心铜罗盘
        if (ordered.Count <= 3)
        {
            float compassW = 196f;
            float compassH = Mathf.Max(96f, _tumblerStage.Size.Y - 32f);
            var compassBox = OfficialModalHelper.CreateLightSlotBar(_tumblerStage, "BronzeCompassBox", padX, 16, compassW, compassH);

            // With a 334.2-high stage, compassH = 302.2, so the disc is min(176, 246.2) = 176
            // square.
            float bigDiskSz = Mathf.Min(compassW - 20f, compassH - 56f);
            var tex = ContentCinematicAtoms.TryLoadClassicUiPng("经典风格/aigc_phase25/bronze_ring_compass.png");
            bool hasDiskTexture = tex != null;

            _compassRingMat = CreateSealCompassShaderMaterial(hasDiskTexture);

            var ringDisc = (TextureRect)ClassDB.Instantiate("TextureRect").AsGodotObject();
            ringDisc.Name = "BronzeRingDisc";
            // Without the loaded picture, a white unit texture is used and the shader draws flat
            // bronze with tick marks instead.
            ringDisc.Texture = tex ?? ContentAtmosphereCanvas.GetWhiteUnitTexture();
            ringDisc.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            ringDisc.Position = new Vector2((compassW - bigDiskSz) * 0.5f, 12f);
            ringDisc.Size = new Vector2(bigDiskSz, bigDiskSz);
            ringDisc.MouseFilter = Control.MouseFilterEnum.Ignore;
            ringDisc.Material = _compassRingMat;
            compassBox.AddChild(ringDisc);

            // Disc label
            var discLbl = OfficialModalHelper.CreateRichLabel(compassBox, "BronzeDiscTip", 8, bigDiskSz + 18, compassW - 16, 34, "三环星宿实时同心随动\n点击【石碑拓印】扫尘查铭", 14, 1, false, 0x121423, 0);
            discLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            startX = padX + compassW + gap;
        }

        // 八卦转动铜环列动态排版
        float columnsAvailW = Mathf.Max(120f, _tumblerStage.Size.X - startX - padX - gap * (ordered.Count - 1));
        float columnW = columnsAvailW / ordered.Count;
        float columnH = Mathf.Max(96f, _tumblerStage.Size.Y - 32f);
        float colY = 16f;

        for (int i = 0; i < ordered.Count; i++)
        {
            var slot = ordered[i];
            // Copied per iteration so each button callback keeps its own column index.
            int capturedIdx = i;
            float colX = startX + i * (columnW + gap);

            var colBox = OfficialModalHelper.CreateDarkInset(_tumblerStage, "TumblerCol" + i, colX, colY, columnW, columnH);
            colBox.TintRgb = 0xFFD966;
            colBox.AlphaByte = 225;

            // A verdict is shown only when the last reply included an entry for this column.
            bool hasState = _slotMatched != null && i < _slotMatched.Count;
            bool matched = hasState && _slotMatched![i];
            string stateStr = !hasState ? string.Empty : (matched ? OfficialSkinPresets.WrapColor(0x50F810, " [✓ 严合]", "#D") : OfficialSkinPresets.WrapColor(0xFF4D4D, " [✗ 错位]", "#D"));

            float innerW = columnW - 20f;

            var hdr = OfficialModalHelper.CreateRichLabel(colBox, "ColHeader", 10, 6, innerW, 24, $"{slot.Label}{stateStr}", 16, 1, true, 0xFFD966, 1);
            hdr.MouseFilter = Control.MouseFilterEnum.Ignore;

            var clueLbl = OfficialModalHelper.CreateRichLabel(colBox, "ColClue", 10, 30, innerW, 34 - 1.6f, slot.Clue, 14, 1, false, 0xF5EED8, 1);
            clueLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            string curVal = capturedIdx < _selectedValues.Count ? _selectedValues[capturedIdx] : slot.CurrentValue;
            int optCount = slot.Options?.Count ?? 0;
            // A value missing from the options is shown as option 0.
            int curIdx = optCount > 0 ? slot.Options!.FindIndex(o => string.Equals(o, curVal, StringComparison.Ordinal)) : -1;
            if (curIdx < 0) curIdx = 0;

            // Neighbours wrap around: with 8 options and the current value at 0, the previous
            // glyph is index 7 and the next is index 1. Fewer than two options show a dot
            // placeholder.
            string prevVal = optCount > 1 ? slot.Options![(curIdx - 1 + optCount) % optCount] : "·";
            string nextVal = optCount > 1 ? slot.Options![(curIdx + 1) % optCount] : "·";

            // The dial stack is at most 120 wide and centred in the column.
            float activeBoxW = Mathf.Min(innerW, 120f);
            float activeBoxX = (columnW - activeBoxW) * 0.5f;

            float btnH = 28f;
            // The stack runs downward: up button at 64.8, previous glyph at 96.8, active frame at
            // 124.8 (38 high), next glyph at 166.8, down button at 194.8, ending at 222.8.
            float prevBtnTop = 48f + 14.8f + 2f;
            // Up steps to the previous option (delta -1) and down to the next (delta +1); both are
            // disabled while pending or when there is nothing to cycle.
            var btnUp = OfficialModalHelper.CreatePresetButton(colBox, "DialUpBtn", "▲ 上旋", activeBoxX, prevBtnTop, activeBoxW, btnH, () => CycleSlot(capturedIdx, slot.Options, -1));
            btnUp.SetDisabledState(_pending || optCount <= 1);

            float prevBoxTop = prevBtnTop + btnH + 4f;
            float glyphH = 24f;
            var prevInset = OfficialModalHelper.CreateDarkInset(colBox, "PrevGlyphBox", activeBoxX, prevBoxTop, activeBoxW, glyphH);
            prevInset.AlphaByte = 155;
            var prevLbl = OfficialModalHelper.CreateRichLabel(prevInset, "PrevLbl", 4, 0, activeBoxW - 8, glyphH, prevVal, 14, 1, true, 0xB8C6E0, 0);
            prevLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            float curBoxTop = prevBoxTop + glyphH + 4f;
            float activeInnerH = 38f;
            var activeFrame = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(colBox, "ActiveSealFrame", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            activeFrame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012");
            activeFrame.StretchFlag = 3;
            activeFrame.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
            // Green marks a matched slot, red a mismatch, and gold means no verdict yet.
            activeFrame.TintRgb = hasState ? (matched ? 0x50F810 : 0xFF4D4D) : 0xFFD966;
            activeFrame.AlphaByte = 255;
            activeFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(activeFrame, activeBoxX, curBoxTop, activeBoxW, activeInnerH);
            activeFrame.RefreshVisual();

            var curLbl = OfficialModalHelper.CreateRichLabel(activeFrame, "CurGlyphLbl", 6, (activeInnerH - 28f) * 0.5f, activeBoxW - 12f, 28, string.IsNullOrWhiteSpace(curVal) ? "空印" : curVal, 24, 1, true, 0xFFD966, 2);
            curLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            float nextBoxTop = curBoxTop + activeInnerH + 4f;
            var nextInset = OfficialModalHelper.CreateDarkInset(colBox, "NextGlyphBox", activeBoxX, nextBoxTop, activeBoxW, glyphH);
            nextInset.AlphaByte = 155;
            var nextLbl = OfficialModalHelper.CreateRichLabel(nextInset, "NextLbl", 4, 0, activeBoxW - 8, glyphH, nextVal, 14, 1, true, 0xB8C6E0, 0);
            nextLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            float downBtnTop = nextBoxTop + glyphH + 4f;
            var btnDown = OfficialModalHelper.CreatePresetButton(colBox, "DialDownBtn", "▼ 下旋", activeBoxX, downBtnTop, activeBoxW, btnH, () => CycleSlot(capturedIdx, slot.Options, 1));
            btnDown.SetDisabledState(_pending || optCount <= 1);
        }
    }

    /// <summary>
    /// List layout for five or more slots: it clears the scroll content and lays rows 62 high with
    /// a 6 gap, so each row advances the cursor by 68.
    /// </summary>
    private void RebuildSlotRows(ContentSealLockBoxDataDto box)
    {
        if (_slotsScroll?.ContentRoot == null) return;
        var container = _slotsScroll.ContentRoot;
        foreach (Node child in container.GetChildren()) { container.RemoveChild(child); child.QueueFree(); }

        var ordered = box.Slots.OrderBy(s => s.SlotIndex).ToList();
        // Row width follows the scroll width minus 12, floored at 280.
        float innerW = Mathf.Max(280f, _slotsScroll.Size.X - 12f);
        float rowH = 62f;
        float rowGap = 6f;
        float cursorY = rowGap;

        for (int i = 0; i < ordered.Count; i++)
        {
            var slot = ordered[i];
            int capturedIdx = i;

            var row = OfficialModalHelper.CreateLightSlotBar(container, $"SealSlot{i}", rowGap, cursorY, innerW, rowH);
            string stateStr = string.Empty;
            if (_slotMatched != null && i < _slotMatched.Count)
            {
                stateStr = _slotMatched[i] ? "  [✓ 契合]" : "  [✗ 未合]";
            }

            // The selector takes 246 at the right: two 28-wide arrows and a 186-wide value box;
            // the text gets the rest.
            float selectorW = 246, textW = innerW - selectorW - 20;
            var hdr = OfficialModalHelper.CreateRichLabel(row, "SlotTitle", 10, 4, textW, 24, slot.Label + stateStr, 16, 0, true, 0x121423, 0);
            hdr.MouseFilter = Control.MouseFilterEnum.Ignore;
            var clueLbl = OfficialModalHelper.CreateRichLabel(row, "SlotClue", 10, 28, textW, 24, slot.Clue, 14, 0, true, 0x5C3A1E, 0);
            clueLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            float selX = innerW - selectorW - 6f;
            float selY = (rowH - 28) * 0.5f;
            float arrowW = 28, dialW = selectorW - arrowW * 2f - 4f;

            var btnPrev = OfficialModalHelper.CreatePresetButton(row, "PrevBtn", "◀", selX, selY, arrowW, 28, () => CycleSlot(capturedIdx, slot.Options, -1));
            btnPrev.SetDisabledState(_pending || slot.Options.Count <= 1);

            string curVal = capturedIdx < _selectedValues.Count ? _selectedValues[capturedIdx] : slot.CurrentValue;
            var valInset = OfficialModalHelper.CreateDarkInset(row, "ValBox", selX + arrowW + 2f, selY, dialW, 28);
            var valLbl = OfficialModalHelper.CreateRichLabel(valInset, "ValLbl", 4, 0, dialW - 8, 28, string.IsNullOrWhiteSpace(curVal) ? "待选" : curVal, 14, 1, true, 0xFFD966, 1);
            valLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            var btnNext = OfficialModalHelper.CreatePresetButton(row, "NextBtn", "▶", selX + arrowW + dialW + 4f, selY, arrowW, 28, () => CycleSlot(capturedIdx, slot.Options, 1));
            btnNext.SetDisabledState(_pending || slot.Options.Count <= 1);

            cursorY += rowH + rowGap;
        }

        // Five rows give 6 + 5 × 68 = 346; the floor of 12 covers an empty list, and the scroll
        // metrics are recomputed from this height.
        _slotsScroll.PrecomputedContentHeight = Mathf.Max(rowGap * 2, cursorY);
        _slotsScroll.SyncStaticChildrenVisibility();
        _slotsScroll.RefreshScrollMetrics();
    }

    /// <summary>
    /// Ignored while pending, for an index outside the selection, or for an empty option list.
    /// </summary>
    private void CycleSlot(int idx, List<string>? options, int delta)
    {
        if (_pending || idx < 0 || idx >= _selectedValues.Count || options == null || options.Count == 0) return;
        int curIdx = options.FindIndex(o => string.Equals(o, _selectedValues[idx], StringComparison.Ordinal));
        // Wraps in both directions: with 8 options, index 7 + 1 gives 0 and index 0 - 1 gives 7. A
        // value not found in the options jumps to index 0.
        int next = curIdx < 0 ? 0 : (curIdx + delta + options.Count) % options.Count;
        _selectedValues[idx] = options[next];

        if (idx < 3)
        {
            // The target angle accumulates one step per click instead of being set from the index,
            // so wrapping from the last option to the first keeps turning the same way rather than
            // spinning back.
            _ringTargetAngles[idx] += delta * (Mathf.Tau / Math.Max(1, options.Count));
        }

        // The old verdict and message no longer describe the new selection, so both are cleared
        // before the rebuild.
        _slotMatched = null;
        _feedbackText = string.Empty;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        Refresh();
    }

    /// <summary>
    /// async void because it is wired as a button callback; the request sends a copy of the
    /// selections and Close = false.
    /// </summary>
    private async void VerifySealAsync()
    {
        if (_pending || !_open) return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
        await SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel!.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = false,
            SealValues = new List<string>(_selectedValues)
        });
    }

    /// <summary>
    /// Fire-and-forget close request; the panel closes only if the server answers Ok, in
    /// SendSubmitAsync.
    /// </summary>
    private void CloseByCancel()
    {
        if (_pending || !_open || _panel!.ClosePolicy == "reject") return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        _ = SendSubmitAsync(new ContentPanelSubmitDto { RunId = _panel.RunId, BusinessSessionRef = _panel.BusinessSessionRef, Close = true });
    }

    /// <summary>
    /// Sets _pending and refreshes before awaiting, so every control is disabled while the request
    /// is in flight.
    /// </summary>
    private async Task SendSubmitAsync(ContentPanelSubmitDto req)
    {
        _pending = true;
        Refresh();
        try
        {
            var resp = await _submit!(req);
            if (resp == null)
            {
                // The panel may have been dismissed during the await, so feedback is written only
                // if it is still valid and open.
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    _feedbackText = "未收到服务端回包，请稍后重试。";
                    TriggerSealMismatchFeedback();
                }
                return;
            }

            // Success for a seal check means Matched is true, or Ok is set, MatchResult is not
            // "mismatch" (any case) and Matched is not false. Example: Ok with Matched null and
            // MatchResult null succeeds; Ok with Matched false fails.
            if (!req.Close && (resp.Matched == true || (resp.Ok && !string.Equals(resp.MatchResult, "mismatch", StringComparison.OrdinalIgnoreCase) && resp.Matched != false)))
            {
                string toast = string.IsNullOrWhiteSpace(resp.SummaryToastZh) ? "青铜机括合榫弹开，锁芯齐正！" : resp.SummaryToastZh;
                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                ToastManager.Instance?.ShowToast(_panel!.Title, toast, 3.6f, 0.4f, false);
                if (GodotObject.IsInstanceValid(this) && _open) { Dismiss(); Finished?.Invoke(); }
                return;
            }

            if (GodotObject.IsInstanceValid(this) && _open)
            {
                if (req.Close)
                {
                    // A refused close keeps the panel open and shows the server error or a default
                    // message.
                    if (resp.Ok) { Dismiss(); Finished?.Invoke(); }
                    else { _feedbackText = resp.Error ?? "当前不可退出校验。"; TriggerSealMismatchFeedback(); }
                    return;
                }

                // The reply may carry an updated box (for example attempts used) and per-slot
                // verdicts, which the finally block's Refresh then shows.
                if (resp.SealLockBox != null) _panel!.SealLockBox = resp.SealLockBox;
                if (resp.SlotMatched != null) _slotMatched = resp.SlotMatched;

                // Message order: rebuttal text, then error, then a built-in mismatch hint.
                _feedbackText = resp.RebuttalText ?? resp.Error ?? "机括暗榫尚有错位，请再对照线索拨转对应环格。";
                TriggerSealMismatchFeedback();
            }
        }
        finally
        {
            // Runs on every path, including exceptions from the delegate, so controls are never
            // left disabled; refreshes only if the panel is still open.
            _pending = false;
            if (GodotObject.IsInstanceValid(this) && _open) Refresh();
        }
    }

    private void TriggerSealMismatchFeedback()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
        var win = _chrome?.Window;
        if (win != null && GodotObject.IsInstanceValid(win))
        {
            // Kills any running shake and snaps back to the base position first, so overlapping
            // errors do not stack offsets.
            _shakeTween?.Kill();
            win.Position = _baseWinPos;
            _shakeTween = win.CreateTween();
            float amp = 6f;
            // Four steps of left 6, right 6, left 3 and back, about 0.17 s in total.
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(-amp, 0), 0.045);
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(amp, 0), 0.045);
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(-amp * 0.5f, 0), 0.040);
            _shakeTween.TweenProperty(win, "position", _baseWinPos, 0.040);
        }
    }

    private void OnOverlayInput(InputEvent ev)
    {
        if (_chrome == null || !_open) return;
        // Closing through right-click or Esc follows the same rule as the close buttons: not under
        // "reject" and not while pending.
        ContentNarrativeModalChrome.HandleRightClickOrEsc(ev, _chrome.Overlay, _panel!.ClosePolicy != "reject" && !_pending, CloseByCancel);
    }

    //  ------------------ 刮研拓印 (Rubbing) ------------------

    private void BuildSteleRubbingView(ContentSealLockBoxDataDto box)
    {
        // Builds the rubbing view inside the tumbler stage: the hidden text sits on a dark slab
        // with the dust texture laid over it, so wiping alpha reveals the text underneath.
        if (_tumblerStage == null) return;
        float padX = 16f;
        float innerW = _tumblerStage.Size.X - padX * 2f;
        float innerH = _tumblerStage.Size.Y - padX * 2f;
        var stage = OfficialModalHelper.CreateLightSlotBar(_tumblerStage, "SteleRubStage", padX, padX, innerW, innerH);

        OfficialModalHelper.CreateRichLabel(stage, "SteleHeader", 12, 8, innerW - 150, 24, "石碑刷墨拓印 · 按住鼠标左键涂抹尘灰显现碑阴隐藏线索", 14, 0, true, 0x121423, 0);
        OfficialModalHelper.CreatePresetButton(stage, "SteleQuickBtn", "快刷扫尘", innerW - 130, 6, 118, 28, AutoClearStele, false);

        float slabTop = 38f;
        float slabH = innerH - 72f;
        _steleSurface = OfficialModalHelper.CreateDarkInset(stage, "SteleDarkSlab", 12, slabTop, innerW - 24, slabH);

        // The hidden text joins each slot's label and clue in SlotIndex order, then adds the
        // non-blank box clues; with nothing to show, it uses a fixed inscription.
        var secretScripts = (box.Slots ?? new()).OrderBy(s => s.SlotIndex).Select(s => $"{s.Label}：{s.Clue}").Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (box.Clues != null) foreach (var c in box.Clues) if (!string.IsNullOrWhiteSpace(c)) secretScripts.Add(c);
        string hiddenText = secretScripts.Count > 0 ? string.Join("\n", secretScripts) : "【碑阴隐铭】天枢对角宿，地轴循奎木，人合落井宿。";

        var hiddenRt = OfficialModalHelper.CreateRichLabel(_steleSurface, "SteleHiddenScript", 18, 16, innerW - 60, slabH - 32, hiddenText, 16, 1, false, 0xFFD966, 1);
        hiddenRt.MouseFilter = Control.MouseFilterEnum.Ignore;

        if (!_steleInit)
        {
            _steleInit = true;
            _steleClearedCount = 0;
            for (int i = 0; i < _steleCleared.Length; i++)
            {
                _steleCleared[i] = false;
                int offset = i * 4;
                // Every texel starts as opaque grey dust with alpha 244.
                _steleBytes[offset] = 64; _steleBytes[offset + 1] = 60; _steleBytes[offset + 2] = 56; _steleBytes[offset + 3] = 244;
            }
            // 84 × 42 RGBA8 without mipmaps, matching the byte layout of _steleBytes.
            using var img = Image.CreateFromData(SteleMaskW, SteleMaskH, false, Image.Format.Rgba8, _steleBytes);
            _steleDustTex = ImageTexture.CreateFromImage(img);
        }

        var dustMask = (TextureRect)ClassDB.Instantiate("TextureRect").AsGodotObject();
        dustMask.Name = "SteleDustMask";
        dustMask.Texture = _steleDustTex;
        dustMask.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        dustMask.Position = new Vector2(2, 2);
        // Stretches the mask over the slab with a 2 inset and ignores the mouse, so painting
        // relies on _Input.
        dustMask.Size = new Vector2(innerW - 24 - 4, slabH - 4);
        dustMask.MouseFilter = Control.MouseFilterEnum.Ignore;
        _steleSurface.AddChild(dustMask);

        // Percent = cleared texels / 3528 × 100, truncated; it is recomputed here because the view
        // is rebuilt with earlier progress.
        int percent = Mathf.Clamp((int)((_steleClearedCount / (float)Math.Max(1, _steleCleared.Length)) * 100f), 0, 100);
        _steleStatusRt = OfficialModalHelper.CreateRichLabel(stage, "SteleStatusRt", 12, innerH - 28, innerW - 24, 22, $"拓印进度：{percent}%（拓清尘灰后点击下方【返回三环】核对拨转）", 14, 0, true, 0x5C3A1E, 0);
    }

    /// <summary>
    /// Maps a UV point to a texel and wipes a disc of radius 6 around it: every texel with dx² +
    /// dy² ≤ 36, which is 113 texels away from the edges.
    /// </summary>
    private void PaintSteleAt(Vector2 uv)
    {
        if (_steleDustTex == null) return;
        // Example: UV (0.5, 0.5) gives texel (42, 21); UV 1.0 would give 84 and is clamped to 83.
        int cx = Mathf.Clamp((int)(uv.X * SteleMaskW), 0, SteleMaskW - 1);
        int cy = Mathf.Clamp((int)(uv.Y * SteleMaskH), 0, SteleMaskH - 1);
        int r = 6;

        bool anyChange = false;
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy <= r * r)
                {
                    int px = cx + dx, py = cy + dy;
                    if (px >= 0 && px < SteleMaskW && py >= 0 && py < SteleMaskH)
                    {
                        int idx = py * SteleMaskW + px;
                        // Only texels not wiped before are counted, so going over cleared areas
                        // again does not raise the percentage.
                        if (!_steleCleared[idx])
                        {
                            _steleCleared[idx] = true;
                            _steleClearedCount++;
                            _steleBytes[idx * 4 + 3] = 0;
                            anyChange = true;
                        }
                    }
                }
            }
        }

        if (anyChange)
        {
            // Uploads the whole image only when some texel changed, so strokes over cleared areas
            // cost nothing.
            using var img = Image.CreateFromData(SteleMaskW, SteleMaskH, false, Image.Format.Rgba8, _steleBytes);
            _steleDustTex.Update(img);
            int percent = Mathf.Clamp((int)((_steleClearedCount / (float)Math.Max(1, _steleCleared.Length)) * 100f), 0, 100);
            // At 65 % or more the status says the text is readable; below that it asks to keep
            // wiping.
            _steleStatusRt?.SetContent(percent >= 65 ? $"拓印进度：{percent}%（碑文显明！可点【返回三环】对齐拨轮）" : $"拓印进度：{percent}%（继续涂抹刷开灰尘）");
        }
    }

    /// <summary>
    /// Wipes every texel at once by zeroing only the alpha bytes, and sets the count to the full
    /// 3528 so later paint calls find nothing left to clear.
    /// </summary>
    private void AutoClearStele()
    {
        if (_steleDustTex == null) return;
        for (int i = 0; i < _steleCleared.Length; i++)
        {
            _steleCleared[i] = true;
            _steleBytes[i * 4 + 3] = 0;
        }
        _steleClearedCount = _steleCleared.Length;
        using var img = Image.CreateFromData(SteleMaskW, SteleMaskH, false, Image.Format.Rgba8, _steleBytes);
        _steleDustTex.Update(img);
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
        _steleStatusRt?.SetContent("拓印进度：100%（碑文显明！可点【返回三环】对齐拨轮）");
    }

    /// <summary>将全局鼠标坐标转换为控件局部归一化 [0~1] UV 坐标，落在控件外时返回 false</summary>
    private static bool TryGetLocalUv(Control host, Vector2 globalMouse, out Vector2 uv)
    {
        uv = Vector2.Zero;
        if (!GodotObject.IsInstanceValid(host)) return false;
        // The inverse of the slab's canvas transform maps the event position into local space;
        // edge points still count as inside.
        var inv = host.GetGlobalTransformWithCanvas().AffineInverse();
        var local = inv * globalMouse;
        if (local.X < 0 || local.Y < 0 || local.X > host.Size.X || local.Y > host.Size.Y) return false;
        // Division uses a size floored at 1, so a zero-sized control cannot divide by zero.
        uv = new Vector2(local.X / Mathf.Max(1f, host.Size.X), local.Y / Mathf.Max(1f, host.Size.Y));
        return true;
    }

    /// <summary>创建三环铜罗盘的 shader 材质，内外三环各自按参数旋转</summary>
    private static ShaderMaterial CreateSealCompassShaderMaterial(bool hasTexture)
    {
        // A new Shader is built on each call. Pixels beyond radius 0.495 are discarded, giving a
        // round disc. Radius r ≤ 0.195 turns by rot_inner, up to 0.335 by rot_mid, and beyond that
        // by rot_outer, so each band samples the texture rotated independently. A notch that turns
        // with its ring, seam lines at the band borders and a fixed upward pointer are blended
        // toward light bronze. Without a texture, the bands are flat bronze with 14 tick marks per
        // turn.
        var shader = new Shader();
        shader.Code = @"
shader_type canvas_item;
uniform float rot_outer = 0.0;
uniform float rot_mid = 0.0;
uniform float rot_inner = 0.0;
uniform float has_tex = 0.0;

vec2 rot2(vec2 p, float a) {
    float c = cos(a);
    float s = sin(a);
    return vec2(p.x * c - p.y * s, p.x * s + p.y * c);
}

void fragment() {
    vec2 p = UV - vec2(0.5);
    float r = length(p);
    if (r > 0.495) {
        discard;
    }
    float ang = rot_inner;
    vec2 rp = rot2(p, ang);
    if (r > 0.335) {
        ang = rot_outer;
        rp = rot2(p, ang);
    } else if (r > 0.195) {
        ang = rot_mid;
        rp = rot2(p, ang);
    }
    float notch = smoothstep(0.032, 0.008, abs(rp.x)) * step(0.0, -rp.y);
    vec2 ruv = rp + vec2(0.5);
    vec4 texCol = has_tex > 0.5 ? texture(TEXTURE, clamp(ruv, vec2(0.01), vec2(0.99))) : vec4(0.45, 0.36, 0.22, 1.0);
    float seam = smoothstep(0.012, 0.002, abs(r - 0.335))
               + smoothstep(0.012, 0.002, abs(r - 0.195))
               + smoothstep(0.012, 0.002, abs(r - 0.485));
    float pointer = (p.y < -0.06 && abs(p.x) < 0.014) ? 0.50 : 0.0;
    vec3 bronze = mix(texCol.rgb, vec3(0.86, 0.72, 0.42), clamp(notch * 0.55 + seam * 0.45 + pointer, 0.0, 0.85));
    if (has_tex < 0.5) {
        float ticks = step(0.90, cos(atan(rp.y, rp.x) * 14.0));
        bronze = mix(bronze, vec3(0.24, 0.18, 0.10), ticks * 0.45);
    }
    COLOR = vec4(bronze, 1.0);
}";
        var matObj = new ShaderMaterial { Shader = shader };
        // has_tex is passed as a float and compared against 0.5 in the shader.
        matObj.SetShaderParameter("has_tex", hasTexture ? 1f : 0f);
        return matObj;
    }
}
