/*
 * Runs four small detective mini-games inside one modal window and sends the outcome through a
 * submit callback that the caller supplies. Open creates the node with the panel data, mode string
 * and callback. _Ready then builds the shared chrome, a clue strip, the stage for the chosen mode,
 * and a footer holding a status line and the submit and cancel buttons. The three animated modes
 * advance in _Process, and pointer and key handling goes through _Input; the tavern game changes
 * only when its buttons are pressed. A game that reaches its local goal calls MarkOrganSolved,
 * which enables submission, and SendSubmitAsync then posts seal values and dismisses the window on
 * an accepted or close reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using InputEvent = Godot.InputEvent;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 探案机关扩展窗体 ——
/// 1) candle_scroll_inspect 烛火照古卷
/// 2) tavern_toast_probe 茶肆酒桌心理套话
/// 3) eavesdrop_wall_listen 隔墙偷听声纹
/// 4) bronze_ring_rubbing 青铜三环与石碑拓印
/// 既可由 capability 直开，也可由 seal_lock_box + [机关:xxx] 前缀路由打开。
/// </summary>
public sealed partial class ContentDetectiveOrgansPanel : Node
{
    /// <summary>
    /// Raised just after the window dismisses itself, either because the server accepted the
    /// solution or because a close request got a non-null reply. It is not raised on a rejected
    /// submit or on a missing reply.
    /// </summary>
    public event Action? Finished;

    /// <summary>烛火照古卷：点破三处伪造破绽</summary>
    public const string ModeCandleScroll = "candle_scroll_inspect";

    /// <summary>茶肆酒桌心理探底：敬酒/拍银/诈供</summary>
    public const string ModeTavernToast = "tavern_toast_probe";

    /// <summary>隔墙偷听声纹：距离+屏息聚焦密谋</summary>
    public const string ModeEavesdropWall = "eavesdrop_wall_listen";

    /// <summary>青铜三环二十八宿与石碑拓印显影</summary>
    public const string ModeBronzeRubbing = "bronze_ring_rubbing";

    // ---- 路由前缀：[机关:xxx] ----
    private static readonly Regex RoutingPrefixRx = new(
        "^\\[\u673a\u5173:(candle_scroll_inspect|tavern_toast_probe|eavesdrop_wall_listen|bronze_ring_rubbing)\\]\\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// Skin spec passed to CreateStyledButton by both gold-styled buttons: the silver-offer move in
    /// the tavern game and the breath-hold button in the eavesdrop game.
    /// </summary>
    private const string GoldButtonSpec =
        "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228";

    /// <summary>
    /// Assigned in Open's object initializer before the node enters the tree, because _Ready, ring
    /// setup, hint texts and submission all dereference it without a null check.
    /// </summary>
    private ContentPanelShowDto _panel = default!;
    /// <summary>
    /// Selects the stage, the per-frame tick, the input branch and every mode-specific text. A
    /// value outside the four constants builds no stage and falls through to the generic texts.
    /// </summary>
    private string _mode = ModeCandleScroll;
    /// <summary>
    /// Caller-supplied round trip. A null result is treated as a missing reply and leaves the
    /// window open; it is not read as a rejection.
    /// </summary>
    private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> _submit = default!;
    private ContentNarrativeModalChrome.ShellRefs? _chrome;
    private OfficialRichText? _clueRich;
    private OfficialRichText? _statusLabel;
    private OfficialButton? _submitBtn;
    private OfficialButton? _closeBtn;
    /// <summary>
    /// True while a submit or close request awaits its reply. It blocks a second submit, the cancel
    /// path and closing by right-click or Escape.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Cleared once by Dismiss. The tick, the input handler, the overlay handler and the reply
    /// continuation all check it, so nothing runs on a torn-down window.
    /// </summary>
    private bool _open = true;
    /// <summary>
    /// Local completion flag. It is set by MarkOrganSolved or by an accepted reply, freezes the
    /// candle, tavern, eavesdrop and ring inputs, and makes CanSubmitOrgan true.
    /// </summary>
    private bool _solved;

    // ========== 烛火照影 ==========
    private readonly List<ScrollFlawSpot> _flaws = [];
    /// <summary>
    /// The dark inset behind the scroll. Clicks are converted to UV against this control, and the
    /// candle light position is derived from the mouse position local to it.
    /// </summary>
    private Control? _candleStage;
    private ShaderMaterial? _candleMaskMat;
    /// <summary>
    /// Accumulated seconds that drive the flame jitter in TickCandleScroll and the flicker in the
    /// mask shader.
    /// </summary>
    private float _candleElapsed;
    /// <summary>
    /// Set to 1 when a flaw is hit and decayed by 2.5 per second. A full flash therefore fades out
    /// in 0.4 s, briefly widening the lit circle in the mask shader.
    /// </summary>
    private float _candleFlash;

    // ========== 茶肆酒桌 ==========
    private int _tavernGuard = 70;
    /// <summary>
    /// Guard and truth are percentages that the move arithmetic keeps within 0..100. Guard starts
    /// at 70, so the silver move, which needs a guard of 55 or less, fails until a toast has
    /// lowered it.
    /// </summary>
    private int _tavernTruth;
    /// <summary>
    /// Round counter, used only to label log entries and the status line.
    /// </summary>
    private int _tavernRound;
    /// <summary>
    /// Rolling conversation log, trimmed to the latest four entries after every move. The opening
    /// line counts toward that limit, so it drops out after the fourth move.
    /// </summary>
    private readonly List<string> _tavernLogs = [];
    private OfficialProgressBar? _tavernGuardBar;
    private OfficialProgressBar? _tavernTruthBar;
    private OfficialRichText? _tavernMoodLabel;
    private OfficialRichText? _tavernLogRich;

    // ========== 隔墙偷听 ==========
    private float _listenDistance = 76; // 甜区 38~62
    /// <summary>
    /// Clarity, alert and focus all live in 0..100. Clarity eases toward a per-zone target, alert
    /// rises or falls by zone, and focus is the capture progress that solves the game at 100.
    /// </summary>
    private float _listenClarity;
    private float _listenAlert;
    private float _listenFocus;
    /// <summary>
    /// Drains by 16 per second while the breath is held and refills by 28 per second otherwise. A
    /// full bar therefore supports about 6.25 s of continuous holding.
    /// </summary>
    private float _listenStamina = 100;
    /// <summary>
    /// Set while the space key or the breath button is held down. It is cleared on release, when
    /// stamina runs out, and by Dismiss.
    /// </summary>
    private bool _holdingBreath;
    private float _listenElapsed;
    private ShaderMaterial? _waveMat;
    private OfficialProgressBar? _clarityBar;
    private OfficialProgressBar? _alertBar;
    private OfficialProgressBar? _focusBar;
    private OfficialRichText? _eavesdropSubtitle;
    private OfficialRichText? _eavesdropStateLabel;
    private OfficialSlider? _distanceSlider;
    private OfficialButton? _breathBtn;

    // ========== 青铜拓印 ==========
    private const int RubMaskW = 84;
    /// <summary>
    /// The dust mask is a low-resolution 84×48 grid stretched over the stele, 4032 cells in all, so
    /// brushing work is independent of the on-screen size.
    /// </summary>
    private const int RubMaskH = 48;
    /// <summary>
    /// RGBA8 pixel bytes for the mask, four per cell. Brushing only ever rewrites the alpha byte;
    /// the colour bytes keep their initial dust values.
    /// </summary>
    private readonly byte[] _rubBytes = new byte[RubMaskW * RubMaskH * 4];
    /// <summary>
    /// One flag per cell, so each cell adds to _rubHitCount exactly once however often it is
    /// brushed.
    /// </summary>
    private readonly bool[] _rubVisited = new bool[RubMaskW * RubMaskH];
    private int _rubHitCount;
    private bool _rubDragging;
    /// <summary>
    /// Latches to true the first time coverage reaches 65% and never resets. It gates both local
    /// solving and submission when the rings are unresolved.
    /// </summary>
    private bool _rubDone;
    private ImageTexture? _rubMaskTex;
    private Control? _rubSteleArea;
    private OfficialProgressBar? _rubBar;
    private OfficialRichText? _rubProgressLabel;
    private OfficialRichText? _rubRevealedText;

    /// <summary>
    /// Displayed ring angles chase _ringTargets every frame. Targets accumulate without wrapping,
    /// so stepping past the last option keeps the ring turning the same way instead of spinning
    /// back.
    /// </summary>
    private readonly float[] _ringAngles = new float[3];
    private readonly float[] _ringTargets = new float[3];
    /// <summary>
    /// Currently selected option per ring, always kept within 0..option count − 1 by
    /// StepBronzeRing.
    /// </summary>
    private readonly int[] _ringIndex = new int[3];
    private readonly List<string[]> _ringOptions = [];
    /// <summary>
    /// Expected option per ring. It is meaningful only where _ringHasExpected is true; otherwise
    /// the client cannot check that ring and the server decides.
    /// </summary>
    private readonly string[] _ringExpected = new string[3];
    private readonly bool[] _ringHasExpected = new bool[3];
    /// <summary>
    /// Generic outer, middle and inner ring names. They label the rows and act as a fallback when
    /// matching clue lines to a ring.
    /// </summary>
    private readonly string[] _ringLabels = { "外环", "中环", "内环" };
    private readonly OfficialRichText?[] _ringValueLabels = new OfficialRichText?[3];
    private ShaderMaterial? _bronzeDiscMat;

    public bool IsOpen => _open;

    /// <summary>
    /// Fields are set in the object initializer before AddChild, which matters because entering a
    /// tree that is already running calls _Ready, and _Ready reads them immediately.
    /// </summary>
    public static ContentDetectiveOrgansPanel Open(
        Node parent,
        ContentPanelShowDto panel,
        string mode,
        Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> submit)
    {
        var node = new ContentDetectiveOrgansPanel
        {
            Name = nameof(ContentDetectiveOrgansPanel),
            _panel = panel,
            _mode = mode,
            _submit = submit
        };
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// capability 是否直接指向四种扩展机关之一。
    /// </summary>
    public static bool IsDirectExtendedCapability(string capRef) =>
        capRef == ModeCandleScroll
        || capRef == ModeTavernToast
        || capRef == ModeEavesdropWall
        || capRef == ModeBronzeRubbing;

    /// <summary>
    /// 路由判定：
    /// ① panel_capability_ref 直接为四种机关之一；
    /// ② seal_lock_box 且 box_title / 首条 clues 携带 [机关:xxx] 前缀。
    /// </summary>
    public static bool TryDetectMode(ContentPanelShowDto panel, out string mode)
    {
        // Starts as an empty string, so every false return leaves the out value empty.
        mode = string.Empty;
        if (panel == null)
            return false;
        // The direct capability is checked first, so a capability that names a game wins over any
        // prefix in the seal-lock text.
        if (IsDirectExtendedCapability(panel.PanelCapabilityRef))
        {
            mode = panel.PanelCapabilityRef!;
            return true;
        }

        // Prefix routing applies only to the seal_lock_box capability and only when the seal box
        // data is present.
        if (panel.PanelCapabilityRef == "seal_lock_box" && panel.SealLockBox != null)
        {
            var title = panel.SealLockBox.BoxTitle ?? string.Empty;
            // The title is tried first. Only the first clue is consulted, and only when the title
            // has no prefix, so a prefix on a later clue never routes. The pattern is anchored at
            // the start, so the tag must lead the text.
            var m = RoutingPrefixRx.Match(title);
            if (!m.Success && panel.SealLockBox.Clues is { Count: > 0 })
                m = RoutingPrefixRx.Match(panel.SealLockBox.Clues[0] ?? string.Empty);
            if (m.Success)
            {
                // Group 1 can only be one of the four mode names listed in the pattern, so a
                // successful match always yields one of the mode constants.
                mode = m.Groups[1].Value;
                return true;
            }
        }

        return false;
    }

    public static string StripRoutingPrefix(string? text)
    {
        // Null and empty input both come back as an empty string, so callers can chain string
        // methods on the result.
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        // Because the pattern is anchored, only a leading tag and the whitespace after it are
        // removed. The same tag appearing later in the text is left as it is.
        return RoutingPrefixRx.Replace(text, string.Empty);
    }

    // ------------------------------------------------------------------
    // Node lifecycle
    // ------------------------------------------------------------------

    public override void _Ready()
    {
        base._Ready();
        // BoxTitle wins whenever the seal box has a non-null title, even a blank one. A blank
        // BoxTitle therefore leads to the default mode title rather than to the panel title.
        var rawTitle = StripRoutingPrefix(_panel.SealLockBox?.BoxTitle ?? _panel.Title);
        var displayTitle = string.IsNullOrWhiteSpace(rawTitle)
            ? GetDefaultModeTitle(_mode)
            : rawTitle;
        const float width = 678f;
        // The window is 678×548. With 24 px padding the inner width is 630, which the stage
        // builders receive as w.
        _chrome = ContentNarrativeModalChrome.Build(this, "DetectiveOrgan", width, 548f, displayTitle, CloseByCancel);

        // Overlay and scrim share one handler, so right-click or Escape on either follows the same
        // close rules.
        _chrome.Overlay.GuiInput += OnOverlayInput;
        _chrome.Scrim.GuiInput += OnOverlayInput;

        var win = _chrome.Window;
        const float pad = 24f;
        float innerW = width - pad * 2;
        float clueY = 39f;
        var clueInset = OfficialModalHelper.CreateDarkInset(win, "ClueInset", pad, clueY, innerW, 56f);
        _clueRich = OfficialModalHelper.CreateRichLabel(
            clueInset,
            "ClueRich",
            6f,
            4f,
            innerW - 10f,
            48f,
            BuildInitialHintText(),
            14,
            0,
            false,
            colorRgb: 16117464,
            edgeLen: 1);
        // The clue text ignores the mouse so that clicks over it are not swallowed by the label.
        _clueRich.MouseFilter = Control.MouseFilterEnum.Ignore;

        // The stage top is 39 + 62 = 101. The stage is 344 tall, and the footer begins 350 below
        // the stage top at 451, leaving a 6 px gap.
        float stageY = clueY + 62f;
        // An unknown mode builds no stage. The window still opens with the generic hint, status
        // and submit label, and _Process does nothing for it.
        switch (_mode)
        {
            case ModeCandleScroll:
                BuildCandleScrollStage(win, pad, stageY, innerW, 344f);
                break;
            case ModeTavernToast:
                BuildTavernToastStage(win, pad, stageY, innerW, 344f);
                break;
            case ModeEavesdropWall:
                BuildEavesdropWallStage(win, pad, stageY, innerW, 344f);
                break;
            case ModeBronzeRubbing:
                BuildBronzeRubbingStage(win, pad, stageY, innerW, 344f);
                break;
            default:
                break;
        }

        float footerY = stageY + 350f;
        float actionW = 226f;
        _statusLabel = OfficialModalHelper.CreateRichLabel(
            win,
            "OrganStatusLabel",
            pad,
            footerY + 4f,
            innerW - actionW - 6f,
            24f,
            GetInitialStatusText(),
            14,
            0,
            true,
            colorRgb: 16767334,
            edgeLen: 1);
        _statusLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        const float actionBtnW = 120f;
        // The submit button starts at 678 − 24 − 120 − 98 = 436 and ends at 556. The cancel button
        // starts at 564, so the two sit 8 px apart.
        float actionsStartX = width - pad - actionBtnW - 98f;
        _submitBtn = OfficialModalHelper.CreatePresetButton(
            win,
            "OrganSubmitBtn",
            GetSubmitLabel(),
            actionsStartX,
            footerY,
            actionBtnW,
            28f,
            SubmitOrganAsync,
            primaryRed: true);
        // Starts disabled unless already solved. Later, MarkOrganSolved or UpdateBronzeSolvedCheck
        // enables it once a game's condition is met.
        _submitBtn.SetDisabledState(!_solved);

        _closeBtn = OfficialModalHelper.CreatePresetButton(
            win,
            "OrganCancelBtn",
            "暂 退",
            width - pad - 90f,
            footerY,
            90f,
            28f,
            CloseByCancel,
            primaryRed: false);
        // A "reject" close policy disables both the footer cancel button and the chrome's own
        // close button if one exists. CloseByCancel checks the same policy again before doing
        // anything.
        bool allowClose = _panel.ClosePolicy != "reject";
        _closeBtn.SetDisabledState(!allowClose);
        var closeBtn = win.GetNodeOrNull<OfficialButton>("WindowCloseBtn");
        if (closeBtn != null)
            closeBtn.SetDisabledState(!allowClose);
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
    }

    private void OnOverlayInput(InputEvent ev)
    {
        if (_chrome?.Overlay == null || !_open)
            return;
        // Closing from the overlay is allowed only when no request is pending and the policy is
        // not "reject".
        bool canClose = !_pending && _panel.ClosePolicy != "reject";
        ContentNarrativeModalChrome.HandleRightClickOrEsc(ev, _chrome.Overlay, canClose, CloseByCancel);
    }

    public override void _Process(double delta)
    {
        if (!_open)
            return;
        float dt = (float)delta;
        // The tavern mode has no per-frame work; its state changes only on button presses.
        switch (_mode)
        {
            case ModeCandleScroll:
                TickCandleScroll(dt);
                break;
            case ModeEavesdropWall:
                TickEavesdropWall(dt);
                break;
            case ModeBronzeRubbing:
                TickBronzeRubbing(dt);
                break;
        }
    }

    public override void _Input(InputEvent ev)
    {
        if (!_open)
            return;

        // —— 隔墙偷听：空格按住保持屏息 ——
        if (_mode == ModeEavesdropWall && ev is InputEventKey key && key.Keycode == Key.Space)
        {
            // Pressed tracks key down and up, so the breath is held exactly as long as space is
            // held. The early return stops space from reaching the close handling below.
            _holdingBreath = key.Pressed;
            UpdateBreathButtonText();
            GetViewport()?.SetInputAsHandled();
            return;
        }

        // —— 烛火照影：单击古卷暗处点破破绽 ——
        if (_mode == ModeCandleScroll && _candleStage != null 
            && ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb
            && TryGetLocalUv(_candleStage, mb.Position, out var candleUv))
        {
            // The click is converted to UV of the stage inset itself. It is handled only when the
            // click lands inside that inset and the scroll game is active.
            HandleCandleClick(candleUv);
            GetViewport()?.SetInputAsHandled();
            return;
        }

        // —— 青铜拓印：石碑区按住鼠标左键拖拽扫尘 ——
        if (_mode == ModeBronzeRubbing && _rubSteleArea != null)
        {
            // A left press inside the stele starts a drag and paints at once. A left release
            // anywhere ends the drag, even outside the stele. Motion paints only while dragging
            // and only inside the stele.
            if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Left } rmb)
            {
                if (rmb.Pressed && TryGetLocalUv(_rubSteleArea, rmb.Position, out var pressUv))
                {
                    _rubDragging = true;
                    PaintRubAtUv(pressUv);
                    GetViewport()?.SetInputAsHandled();
                    return;
                }

                // The release is not marked as handled, so other controls still receive it.
                if (!rmb.Pressed && _rubDragging)
                {
                    _rubDragging = false;
                }
            }
            else if (ev is InputEventMouseMotion motion && _rubDragging
                     && TryGetLocalUv(_rubSteleArea, motion.Position, out var dragUv))
            {
                PaintRubAtUv(dragUv);
                GetViewport()?.SetInputAsHandled();
                return;
            }
        }

        // Right-click and non-repeating Escape are offered to the chrome helper as a close
        // request. They are then consumed whether or not closing was allowed, so they never reach
        // controls underneath.
        if (_chrome?.Window != null)
        {
            bool canClose = !_pending && _panel.ClosePolicy != "reject";
            ContentNarrativeModalChrome.HandleRightClickOrEsc(ev, _chrome.Window, canClose, CloseByCancel);
            if (ev is InputEventKey escKey && escKey.Pressed && !escKey.Echo && escKey.Keycode == Key.Escape
                || ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
            {
                GetViewport()?.SetInputAsHandled();
            }
        }
    }

    public void Dismiss()
    {
        // Safe to call more than once: the first call clears _open and later calls return
        // immediately.
        if (!_open)
            return;
        _open = false;
        // Transient input states are dropped so that no held breath or drag outlives the window.
        _holdingBreath = false;
        _rubDragging = false;
        // The chrome layer is freed separately from this node. The validity check skips a layer
        // that has already been freed.
        if (_chrome?.Layer != null && GodotObject.IsInstanceValid(_chrome.Layer))
            _chrome.Layer.QueueFree();
        _chrome = null;
        QueueFree();
    }

    // ==================================================================
    // 玩法一：烛火照古卷找破绽（candle_scroll_inspect）
    // ==================================================================

    private sealed class ScrollFlawSpot
    {
        /// <summary>
        /// Uv is a normalized anchor on the scroll canvas and is used for pin placement, proximity
        /// and hit tests. Found is never cleared once set.
        /// </summary>
        public required string Title;
        public required string Detail;
        public required Vector2 Uv;
        public bool Found;
        public OfficialRichText? ChipLabel;
        public OfficialNineSlice? PinBadge;
    }

    /// <summary>
    /// Builds a canvas inset 4 px into the stage and 290 px tall, then a background, then a dark
    /// mask over it, three hidden pins on the scroll, and three status chips in the row below at y
    /// = 300.
    /// </summary>
    private void BuildCandleScrollStage(Control win, float x, float y, float w, float h)
    {
        var stage = OfficialModalHelper.CreateDarkInset(win, "CandleStage", x, y, w, h);
        _candleStage = stage;

        // 底图：优先加载古卷贴图，缺失时用程序化纸纹
        var canvas = new Control { Name = "CandleScrollCanvas" };
        canvas.Position = new Vector2(4f, 4f);
        canvas.Size = new Vector2(w - 8f, 290f);
        canvas.MouseFilter = Control.MouseFilterEnum.Ignore;
        stage.AddChild(canvas);

        // A missing texture falls back to a white unit texture drawn by a procedural paper shader.
        // That shader paints marks at the same three UV anchors as the flaws, so the fallback
        // still shows what to find.
        var bgTex = ContentCinematicAtoms.TryLoadClassicUiPng("经典风格/aigc_phase25/candle_study_scroll.png");
        if (bgTex != null)
        {
            var bg = new TextureRect { Name = "CandleScrollBg" };
            bg.Texture = bgTex;
            bg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            bg.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
            bg.Size = canvas.Size;
            bg.MouseFilter = Control.MouseFilterEnum.Ignore;
            canvas.AddChild(bg);
        }
        else
        {
            var fallback = new TextureRect { Name = "CandleScrollFallback" };
            fallback.Texture = ContentAtmosphereCanvas.GetWhiteUnitTexture();
            fallback.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            fallback.Size = canvas.Size;
            fallback.MouseFilter = Control.MouseFilterEnum.Ignore;
            fallback.Material = CreateScrollFallbackMaterial();
            canvas.AddChild(fallback);
        }

        // The mask is added after the background, so it is drawn over it. Its material is kept so
        // TickCandleScroll can move the light each frame.
        _candleMaskMat = CreateCandleMaskMaterial();
        var mask = new TextureRect { Name = "CandleDarkMask" };
        mask.Texture = ContentAtmosphereCanvas.GetWhiteUnitTexture();
        mask.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        mask.Size = canvas.Size;
        mask.MouseFilter = Control.MouseFilterEnum.Ignore;
        mask.Material = _candleMaskMat;
        canvas.AddChild(mask);

        // 古卷上三处伪造破绽点（归一化 UV 锚点）
        _flaws.Clear();
        _flaws.Add(new ScrollFlawSpot
        {
            Title = "印章倒盖",
            Detail = "官府关防朱印上下倒置，显系伪印急盖",
            Uv = new Vector2(0.22f, 0.36f)
        });
        _flaws.Add(new ScrollFlawSpot
        {
            Title = "墨迹未干",
            Detail = "落款『戌时』二字犹反湿光，笔锋颤抖",
            Uv = new Vector2(0.54f, 0.62f)
        });
        _flaws.Add(new ScrollFlawSpot
        {
            Title = "泥靴暗印",
            Detail = "右角压有城西赤泥半枚鞋印，与供状相悖",
            Uv = new Vector2(0.81f, 0.31f)
        });

        // With w = 630 each chip is 202 px wide, placed at x = 8, 214 and 420 with 4 px gaps.
        float chipW = (w - 24f) / 3f;
        float chipY = 300f;
        for (int i = 0; i < _flaws.Count; i++)
        {
            var spot = _flaws[i];
            var pin = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                canvas,
                $"FlawPin_{i}",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            pin.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
            pin.StretchFlag = 3;
            pin.PatchMargins = OfficialSkinPresets.LightSilverSlotBarPatch;
            // The 100×28 badge is centred on the flaw anchor by subtracting half its size from the
            // anchor's pixel position on the canvas.
            pin.Position = new Vector2(spot.Uv.X * canvas.Size.X - 50f, spot.Uv.Y * canvas.Size.Y - 14f);
            pin.Size = new Vector2(100f, 28f);
            // Pins start hidden. TickCandleScroll shows them while the light is near, and a hit
            // makes them permanently visible.
            pin.Visible = false;
            pin.MouseFilter = Control.MouseFilterEnum.Ignore;
            pin.RefreshVisual();
            OfficialModalHelper.CreateRichLabel(
                    pin,
                    "PinText",
                    4f,
                    2f,
                    92f,
                    24f,
                    spot.Title,
                    14,
                    1,
                    true,
                    colorRgb: 12853530,
                    edgeLen: 0)
                .MouseFilter = Control.MouseFilterEnum.Ignore;
            spot.PinBadge = pin;

            float chipX = 8f + i * (chipW + 4f);
            var chip = OfficialModalHelper.CreateLightSlotBar(stage, $"FlawChip_{i}", chipX, chipY, chipW, 38f);
            spot.ChipLabel = OfficialModalHelper.CreateRichLabel(
                chip,
                "ChipLbl",
                8f,
                6f,
                chipW - 16f,
                26f,
                $"[待寻] 疑点 {i + 1}",
                14,
                1,
                true,
                colorRgb: 1184803,
                edgeLen: 0);
            spot.ChipLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
    }

    private void TickCandleScroll(float dt)
    {
        // Does nothing if the scroll stage was never built.
        if (_candleStage == null || _candleMaskMat == null)
            return;

        _candleElapsed += dt;
        _candleFlash = MathF.Max(0f, _candleFlash - dt * 2.5f);

        // 鼠标作为烛火：转换为 canvas 画布局部 UV。
        var globalMouse = _candleStage.GetLocalMousePosition();
        float ix = MathF.Max(1f, _candleStage.Size.X - 8f);
        var lightUv = new Vector2(
            Mathf.Clamp((globalMouse.X - 4f) / ix, 0f, 1f),
            Mathf.Clamp((globalMouse.Y - 4f) / 290f, 0f, 1f));

        // 轻微摇曳抖动，模拟烛火晃动。
        float jitterX = MathF.Sin(_candleElapsed * 3.7f) * 0.008f + MathF.Cos(_candleElapsed * 8.1f) * 0.003f;
        float jitterY = MathF.Cos(_candleElapsed * 4.3f) * 0.006f;
        lightUv.X = Mathf.Clamp(lightUv.X + jitterX, 0f, 1f);
        lightUv.Y = Mathf.Clamp(lightUv.Y + jitterY, 0f, 1f);

        _candleMaskMat.SetShaderParameter("light_uv", lightUv);
        _candleMaskMat.SetShaderParameter("time_sec", _candleElapsed);
        // Once solved, reveal_all tells the shader to lift most of the darkness and dim the warm
        // ring.
        _candleMaskMat.SetShaderParameter("reveal_all", _solved ? 1.0f : 0.0f);
        _candleMaskMat.SetShaderParameter("flash_boost", _candleFlash);

        for (int i = 0; i < _flaws.Count; i++)
        {
            var flaw = _flaws[i];
            if (flaw.PinBadge == null)
                continue;
            if (flaw.Found)
            {
                flaw.PinBadge.Visible = true;
                flaw.PinBadge.Modulate = ClassicColorRules.WHITE;
                continue;
            }

            // A pin appears while the light is within 0.16 UV of it. A click only counts within
            // 0.115, so a pin can be seen before a click on it registers.
            float d = (lightUv - flaw.Uv).Length();
            bool near = d < 0.16f;
            flaw.PinBadge.Visible = near;
            if (near)
            {
                // Pin opacity fades with distance. At d = 0.08 it is 1 − 0.5 = 0.5, and the clamp
                // keeps it between 0.18 and 0.88 while shown.
                float alpha = Mathf.Clamp(1f - d / 0.16f, 0.18f, 0.88f);
                flaw.PinBadge.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, alpha);
            }
        }
    }

    private void HandleCandleClick(Vector2 uv)
    {
        // Clicks after solving are ignored entirely, with no sound.
        if (_solved)
            return;
        foreach (var flaw in _flaws)
        {
            if (flaw.Found)
                continue;
            // Only the first unfound flaw within 0.115 of the click is taken. Each click can
            // therefore find at most one flaw, and the method returns right after it.
            if ((uv - flaw.Uv).Length() <= 0.115f)
            {
                flaw.Found = true;
                _candleFlash = 1.0f;
                if (flaw.PinBadge != null)
                {
                    flaw.PinBadge.Visible = true;
                    flaw.PinBadge.Modulate = ClassicColorRules.WHITE;
                }

                if (flaw.ChipLabel != null)
                {
                    flaw.ChipLabel.DefaultColorRgb = 948779;
                    flaw.ChipLabel.SetContent("[已破] " + flaw.Title);
                }

                SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                int found = _flaws.Count(x => x.Found);
                _clueRich?.SetContent($"【点破 · {flaw.Title}】{flaw.Detail}（进度 {found}/{_flaws.Count}）");
                // Reaching the full count solves the game. Because _solved is then set,
                // HandleCandleClick returns early on every later click.
                if (found >= _flaws.Count)
                {
                    MarkOrganSolved("三处伪造破绽已尽数点破！可呈堂定谳。");
                }
                else
                {
                    // The written total of 3 equals the number of flaws added in
                    // BuildCandleScrollStage.
                    _statusLabel?.SetContent($"已寻获 {found}/3 处破绽，继续晃动烛火照亮暗处。");
                }

                return;
            }
        }

        // Reached only when no unfound flaw was within range, so a miss plays the plain click
        // sound.
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
    }

    // ==================================================================
    // 玩法二：茶肆酒桌心理探底（tavern_toast_probe）
    // ==================================================================

    private void BuildTavernToastStage(Control win, float x, float y, float w, float h)
    {
        // The left card is fixed at 292 px wide. The log card and buttons fill the rest, which is
        // w − 322 = 308 px when w = 630.
        var stage = OfficialModalHelper.CreateDarkInset(win, "TavernStage", x, y, w, h);

        var leftPanel = OfficialModalHelper.CreateLightSlotBar(stage, "SuspectCard", 10f, 10f, 292f, h - 20f);
        OfficialModalHelper.CreateRichLabel(
            leftPanel,
            "SuspectHeader",
            12f,
            10f,
            268f,
            26f,
            "酒客 · 钱掌柜（心防态势）",
            16,
            0,
            true,
            colorRgb: 1184803,
            edgeLen: 0);

        _tavernMoodLabel = OfficialModalHelper.CreateRichLabel(
            leftPanel,
            "MoodLabel",
            12f,
            40f,
            268f,
            24f,
            "神态：正襟危坐 · 守口如瓶",
            14,
            0,
            true,
            colorRgb: 12853530,
            edgeLen: 0);

        OfficialModalHelper.CreateRichLabel(
            leftPanel,
            "GuardBarTitle",
            12f,
            76f,
            268f,
            22f,
            "对方戒备度（过高将闭口拒答）",
            14,
            0,
            true,
            colorRgb: 6044190,
            edgeLen: 0);
        _tavernGuardBar = BuildProgressBar(leftPanel, "GuardBar", 12f, 102f, 268f, 18f);
        _tavernGuardBar.Modulate = OfficialKitAssets.Rgb(12853530, 255);

        OfficialModalHelper.CreateRichLabel(
            leftPanel,
            "TruthBarTitle",
            12f,
            132f,
            268f,
            22f,
            "套话实情进度（满 100% 即吐实）",
            14,
            0,
            true,
            colorRgb: 6044190,
            edgeLen: 0);
        _tavernTruthBar = BuildProgressBar(leftPanel, "TruthBar", 12f, 158f, 268f, 18f);
        _tavernTruthBar.Modulate = OfficialKitAssets.Rgb(948779, 255);

        OfficialModalHelper.CreateRichLabel(
            leftPanel,
            "TacticTip",
            12f,
            190f,
            268f,
            124f,
            "套话要诀：\n• 戒备过高时先【敬酒松防】\n• 戒备 ≤55% 时【拍银探风】获大进\n• 实情 ≥50% 且戒备 ≤48% 一击【旧事诈供】压垮心防！",
            14,
            0,
            false,
            colorRgb: 1184803,
            edgeLen: 0);

        float tableW = w - 312f - 10f;
        var logCard = OfficialModalHelper.CreateLightSlotBar(stage, "LogCard", 312f, 10f, tableW, 242f);
        _tavernLogRich = OfficialModalHelper.CreateRichLabel(
            logCard,
            "TavernLogs",
            12f,
            10f,
            tableW - 24f,
            222f,
            string.Empty,
            14,
            0,
            false,
            colorRgb: 1184803,
            edgeLen: 0);

        // Resets the log to the single opening line, so rebuilding the stage starts a fresh
        // conversation.
        _tavernLogs.Clear();
        _tavernLogs.Add("钱掌柜轻抿苦茶，眼角余光扫过门外：「官爷找小老儿何事？昨夜早早便打烊了。」");

        // Three move buttons share the log card's width with 8 px gaps; with a 308 px card each is
        // about 97 px.
        float actionBtnW = (tableW - 16f) / 3f;
        OfficialModalHelper.CreatePresetButton(
            stage,
            "BtnToast",
            "敬酒松防",
            312f,
            266f,
            actionBtnW,
            44f,
            () => ExecuteTavernMove(0),
            primaryRed: false);

        CreateStyledButton(
            stage,
            "BtnSilver",
            "拍银探风",
            312f + actionBtnW + 8f,
            266f,
            actionBtnW,
            44f,
            GoldButtonSpec,
            OfficialSkinPresets.GoldButtonPatch,
            () => ExecuteTavernMove(1));

        OfficialModalHelper.CreatePresetButton(
            stage,
            "BtnBluff",
            "旧事诈供",
            312f + (actionBtnW + 8f) * 2f,
            266f,
            actionBtnW,
            44f,
            () => ExecuteTavernMove(2),
            primaryRed: true);

        // The first refresh draws the starting 70% guard, 0% truth and the opening line before any
        // move.
        RefreshTavernUi();
    }

    private void ExecuteTavernMove(int moveIndex)
    {
        // Moves are ignored once solved, so the round count and log freeze at the solving move.
        if (_solved)
            return;

        _tavernRound++;
        string actionDesc;
        switch (moveIndex)
        {
            case 0:
                // The toast lowers guard by 26 (floor 10) and adds 14 truth. From the start, 70/0
                // becomes 44/14.
                _tavernGuard = Math.Max(10, _tavernGuard - 26);
                _tavernTruth = Math.Min(100, _tavernTruth + 14);
                actionDesc = $"[第{_tavernRound}巡] 你满斟琥珀黄酒推盏过去，闲聊故交。钱掌柜紧绷的肩头微沉：「唉，少见官爷这般体谅市井疾苦……」";
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                break;
            case 1:
                // The silver move pays off only at guard 55 or below, adding 14 guard and 34 truth
                // (44/14 becomes 58/48). Above that it adds 22 guard and only 6 truth (70/0
                // becomes 92/6).
                if (_tavernGuard <= 55)
                {
                    _tavernGuard = Math.Min(100, _tavernGuard + 14);
                    _tavernTruth = Math.Min(100, _tavernTruth + 34);
                    actionDesc = $"[第{_tavernRound}巡] 你袖底推过半锭碎银，低问水闸船期。他咽口酒水压低嗓音：「实不相瞒……亥时三刻确有黑篷船停泊……」";
                    SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                }
                else
                {
                    _tavernGuard = Math.Min(100, _tavernGuard + 22);
                    _tavernTruth = Math.Min(100, _tavernTruth + 6);
                    actionDesc = $"[第{_tavernRound}巡] 对方眼皮一跳，抬手挡开银两：「小店合法营生，官爷拿银钱试我作甚！」（戒备大增，先敬酒！）";
                    SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
                }
                break;
            default:
                // The bluff succeeds only with truth at least 50 and guard at most 48, and success
                // jumps truth straight to 100. Continuing the example, a toast turns 58/48 into
                // 32/62, then the bluff gives truth 100 and guard 17, solved in four rounds.
                if (_tavernTruth >= 50 && _tavernGuard <= 48)
                {
                    _tavernTruth = 100;
                    _tavernGuard = Math.Max(0, _tavernGuard - 15);
                    actionDesc = $"[第{_tavernRound}巡] 你猛拍桌面点破东厢账册暗号！钱掌柜酒盏脱手险些倾翻，喘道：「莫声张！那钥匙早交给了黑衣头目，明早过江！」";
                    SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
                }
                else
                {
                    // A failed bluff adds 28 guard and 10 truth. It is the fastest way to hit the
                    // guard ceiling.
                    _tavernGuard = Math.Min(100, _tavernGuard + 28);
                    _tavernTruth = Math.Min(100, _tavernTruth + 10);
                    actionDesc = $"[第{_tavernRound}巡] 火候未到便骤然逼问，钱掌柜冷笑敛袖：「空口无凭，休要诓我！」";
                    SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
                }
                break;
        }

        // 戒备塞满仍未吐实 → 回落戒备，避免死局。
        if (_tavernGuard >= 100 && _tavernTruth < 100)
        {
            // The guard is pulled back to 62 when it reaches 100 without a confession, so the game
            // cannot lock up. For example, guard 92 plus a failed bluff caps at 100 and then
            // resets to 62.
            _tavernGuard = 62;
            actionDesc += "\n【警觉折返】钱掌柜险些起身离席，幸亏你忙打圆场压回几分戒备。";
        }

        _tavernLogs.Add(actionDesc);
        // Old entries are dropped from the front, so the log shows at most the four latest
        // entries.
        while (_tavernLogs.Count > 4)
            _tavernLogs.RemoveAt(0);

        RefreshTavernUi();
        // Truth reaches 100 through a successful bluff or when capped increments add up to it.
        // Either way the game is solved; otherwise the status line shows the current percentages.
        if (_tavernTruth >= 100)
        {
            MarkOrganSolved("钱掌柜心防瓦解，已全盘吐露水闸密约！可呈交口供。");
        }
        else
        {
            _statusLabel?.SetContent($"套话第 {_tavernRound} 巡：实情 {_tavernTruth}%，戒备 {_tavernGuard}%。");
        }
    }

    private void RefreshTavernUi()
    {
        _tavernGuardBar?.SetRatio(_tavernGuard / 100f);
        _tavernTruthBar?.SetRatio(_tavernTruth / 100f);
        if (_tavernMoodLabel != null)
        {
            // Mood checks run in priority order: full confession, then guard of 75 or more, then
            // truth of 50 or more, then the neutral mood. A high guard therefore hides progress in
            // truth.
            if (_tavernTruth >= 100)
            {
                _tavernMoodLabel.DefaultColorRgb = 948779;
                _tavernMoodLabel.SetContent("神态：面色发白 · 全盘招供");
            }
            else if (_tavernGuard >= 75)
            {
                _tavernMoodLabel.DefaultColorRgb = 12853530;
                _tavernMoodLabel.SetContent("神态：目露警疑 · 戒备森严");
            }
            else if (_tavernTruth >= 50)
            {
                _tavernMoodLabel.DefaultColorRgb = 10899968;
                _tavernMoodLabel.SetContent("神态：微醺动摇 · 欲吐还休");
            }
            else
            {
                _tavernMoodLabel.DefaultColorRgb = 1184803;
                _tavernMoodLabel.SetContent("神态：浅酌观望 · 尚可试探");
            }
        }

        _tavernLogRich?.SetContent(string.Join("\n\n", _tavernLogs));
    }

    // ==================================================================
    // 玩法三：隔墙偷听声纹聚焦（eavesdrop_wall_listen）
    // ==================================================================

    private void BuildEavesdropWallStage(Control win, float x, float y, float w, float h)
    {
        // The eavesdrop stage stacks a waveform canvas, a subtitle box and three meters on the
        // left. The distance slider and breath button sit in a right-hand column.
        var stage = OfficialModalHelper.CreateDarkInset(win, "EavesdropStage", x, y, w, h);

        // The waveform is a white unit texture drawn entirely by the wave shader.
        // TickEavesdropWall updates the shader's time, clarity and alert uniforms every frame.
        _waveMat = CreateWaveShaderMaterial();
        var waveCanvas = new TextureRect { Name = "AcousticWaveCanvas" };
        waveCanvas.Texture = ContentAtmosphereCanvas.GetWhiteUnitTexture();
        waveCanvas.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        waveCanvas.Position = new Vector2(10f, 10f);
        waveCanvas.Size = new Vector2(w - 20f, 112f);
        waveCanvas.MouseFilter = Control.MouseFilterEnum.Ignore;
        waveCanvas.Material = _waveMat;
        stage.AddChild(waveCanvas);

        var subtitleBox = OfficialModalHelper.CreateLightSlotBar(stage, "SubtitleBox", 10f, 130f, w - 20f, 68f);
        _eavesdropSubtitle = OfficialModalHelper.CreateRichLabel(
            subtitleBox,
            "SubtitleText",
            12f,
            10f,
            w - 44f,
            48f,
            "『……沙沙……亥时……水……似乎……』",
            16,
            0,
            false,
            colorRgb: 1184803,
            edgeLen: 0);

        OfficialModalHelper.CreateRichLabel(
            stage,
            "LblClarity",
            12f,
            206f,
            120f,
            24f,
            "声纹清晰度",
            14,
            0,
            true,
            colorRgb: 16117464,
            edgeLen: 1);
        _clarityBar = BuildProgressBar(stage, "ClarityBar", 136f, 211f, 214f, 16f);

        OfficialModalHelper.CreateRichLabel(
            stage,
            "LblAlert",
            12f,
            238f,
            120f,
            24f,
            "踩枝警觉度",
            14,
            0,
            true,
            colorRgb: 16731469,
            edgeLen: 1);
        _alertBar = BuildProgressBar(stage, "AlertBar", 136f, 243f, 214f, 16f);
        _alertBar.Modulate = OfficialKitAssets.Rgb(12853530, 255);

        OfficialModalHelper.CreateRichLabel(
            stage,
            "LblFocus",
            12f,
            270f,
            120f,
            24f,
            "密谋截获度",
            14,
            0,
            true,
            colorRgb: 16767334,
            edgeLen: 1);
        _focusBar = BuildProgressBar(stage, "FocusBar", 136f, 275f, 214f, 16f);
        _focusBar.Modulate = OfficialKitAssets.Rgb(948779, 255);

        _eavesdropStateLabel = OfficialModalHelper.CreateRichLabel(
            stage,
            "EavesdropHint",
            12f,
            304f,
            350f,
            26f,
            "调节站位滑块至甜区 [38~62]，并按住【屏息凝神】稳定声纹",
            14,
            0,
            true,
            colorRgb: 16767334,
            edgeLen: 1);

        // The right column starts at x = 376, so with w = 630 the slider area is 242 px wide.
        float rightX = 376f;
        float sliderW = w - rightX - 12f;
        OfficialModalHelper.CreateRichLabel(
            stage,
            "SliderTitle",
            rightX,
            206f,
            sliderW,
            24f,
            "潜伏贴墙距（0=枯枝 / 100=风噪；甜区 38~62）",
            14,
            0,
            true,
            colorRgb: 16117464,
            edgeLen: 1);

        _distanceSlider = OfficialSkinPresets.InstantiateKit<OfficialSlider>(
            "res://client/scripts/ui/official_kit/OfficialSlider.tscn",
            "DistanceSlider");
        _distanceSlider.ShowValueLabels = true;
        _distanceSlider.SliderWidth = sliderW - 44f;
        OfficialSkinPresets.ApplyBox(_distanceSlider, rightX, 234f, sliderW, 30f);
        stage.AddChild(_distanceSlider);
        // The slider spans 0..100 in steps of 1 and starts at _listenDistance, which is 76,
        // outside the sweet zone.
        _distanceSlider.SetSingleConfig(0f, 100f, _listenDistance, 1f, string.Empty);
        // Slider changes write straight into _listenDistance. The tick also writes it and moves
        // the slider when alert overflows, so the two stay in step.
        _distanceSlider.ValueChanged += value => _listenDistance = value;

        // The activation callback is a no-op. Holding is driven by the GuiInput handler below,
        // which reacts to both press and release.
        _breathBtn = CreateStyledButton(
            stage,
            "BreathHoldBtn",
            "按住屏息凝神（或按住空格）",
            rightX,
            274f,
            sliderW,
            44f,
            GoldButtonSpec,
            OfficialSkinPresets.GoldButtonPatch,
            () => { });
        // A left-button press sets the held state and a release clears it. The button caption is
        // refreshed each time to match.
        _breathBtn.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
            {
                _holdingBreath = mb.Pressed;
                UpdateBreathButtonText();
            }
        };
    }

    private void TickEavesdropWall(float dt)
    {
        // Everything stops once solved, so the meters, subtitle and waveform freeze at their last
        // values.
        if (_solved)
            return;

        _listenElapsed += dt;

        // 屏息体力：按住时消耗，松开时恢复。
        if (_holdingBreath)
        {
            _listenStamina = Math.Max(0f, _listenStamina - dt * 16f);
            // When stamina runs out, the hold is released automatically even if the key or button
            // is still down, and the caption is updated to match.
            if (_listenStamina <= 0.5f)
            {
                _holdingBreath = false;
                UpdateBreathButtonText();
            }
        }
        else
        {
            _listenStamina = Math.Min(100f, _listenStamina + dt * 28f);
        }

        float mid = 50f;
        float distOff = MathF.Abs(_listenDistance - mid);
        float targetClear;
        // There are three zones: below 28 is too close, above 66 is too far, and 28..66 is the
        // middle where clarity can grow.
        if (_listenDistance < 28f)
        {
            // 贴墙太近：碰枯枝警觉飙升但偷听清晰度受限。
            _listenAlert = Math.Min(100f, _listenAlert + dt * (_holdingBreath ? 24f : 42f));
            targetClear = 42f;
            if (_eavesdropStateLabel != null)
            {
                _eavesdropStateLabel.DefaultColorRgb = 16731469;
                _eavesdropStateLabel.SetContent("太近了！枯枝沙沙作响，速向后退至 40~60！");
            }
        }
        else if (_listenDistance > 66f)
        {
            // 离得太远：只有风声残句。
            _listenAlert = Math.Max(0f, _listenAlert - dt * 20f);
            // Too far, the clarity target falls by 0.7 per unit beyond 66 and is clamped to 6..35.
            // The starting distance of 76 gives 28, and 100 gives 11.2, while alert drains by 20
            // per second.
            targetClear = Mathf.Clamp(35f - (_listenDistance - 66f) * 0.7f, 6f, 35f);
            if (_eavesdropStateLabel != null)
            {
                _eavesdropStateLabel.DefaultColorRgb = 12109536;
                _eavesdropStateLabel.SetContent("距离过远，墙内只剩零星残句……往左靠近些。");
            }
        }
        else
        {
            // In the middle zone distFrac = 1 − |d − 50| / 22, with a floor of 0.25, and the
            // target is scaled by 1 when holding or 0.62 otherwise. Without holding it never
            // reaches the 72 needed for focus. Holding needs distFrac of at least 0.72, so roughly
            // 43.8..56.2; at 50 the target is 100, at 40 it is 54.5.
            float distFrac = Mathf.Clamp(1f - distOff / 22f, 0.25f, 1f);
            float steady = _holdingBreath ? 1f : 0.62f;
            targetClear = 100f * distFrac * steady;
            if (_holdingBreath)
                _listenAlert = Math.Max(0f, _listenAlert - dt * 15f);
            else if (_listenDistance < 38f)
                _listenAlert = Math.Min(100f, _listenAlert + dt * 14f);
            else
                _listenAlert = Math.Max(0f, _listenAlert - dt * 8f);

            if (_eavesdropStateLabel != null)
            {
                _eavesdropStateLabel.DefaultColorRgb = _holdingBreath
                    ? 3727461
                    : 16767334;
                _eavesdropStateLabel.SetContent(_holdingBreath
                    ? "已入甜区并屏息稳住！保持 2 秒录完密谋。"
                    : "距离恰当，请【按住屏息】聚焦清晰声纹！");
            }
        }

        // 警觉满格：退回远处并扣减截获度。
        if (_listenAlert >= 100f)
        {
            // When alert overflows, it drops to 42, focus loses 20, and the player is pushed back
            // to distance 72, which is in the far zone.
            _listenAlert = 42f;
            _listenFocus = Math.Max(0f, _listenFocus - 20f);
            _listenDistance = 72f;
            // The slider is moved to the new distance so the control and the state agree.
            _distanceSlider?.SetValue(_listenDistance, false);
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
        }

        // Clarity approaches its target exponentially. The factor is min(1, 7·dt), about 0.117 per
        // frame at 60 fps, so a jump in the target takes a fraction of a second to show.
        _listenClarity = Mathf.Lerp(_listenClarity, targetClear, MathF.Min(1f, dt * 7f));
        // With clarity of at least 72, focus gains 44 per second and fills from 0 in about 2.3 s.
        // Below that it decays by 10 per second, so brief lapses cost progress.
        if (_listenClarity >= 72f)
            _listenFocus = Math.Min(100f, _listenFocus + dt * 44f);
        else
            _listenFocus = Math.Max(0f, _listenFocus - dt * 10f);

        _clarityBar?.SetRatio(_listenClarity / 100f);
        _alertBar?.SetRatio(_listenAlert / 100f);
        _focusBar?.SetRatio(_listenFocus / 100f);

        if (_waveMat != null)
        {
            _waveMat.SetShaderParameter("time_sec", _listenElapsed);
            _waveMat.SetShaderParameter("clarity", _listenClarity / 100f);
            _waveMat.SetShaderParameter("alert_ratio", _listenAlert / 100f);
        }

        if (_eavesdropSubtitle != null)
        {
            // The subtitle has three tiers: full text at clarity 76 or focus near 100, partial
            // text from clarity 42, and noise otherwise.
            if (_listenFocus >= 99.5f || _listenClarity >= 76f)
            {
                _eavesdropSubtitle.SetContent("『……亥时三刻准时放水闸，账册暗匣仍藏在东厢青砖下，明日卯时过江！』");
            }
            else if (_listenClarity >= 42f)
            {
                _eavesdropSubtitle.SetContent("『……亥时三刻……水闸……账册在东厢……莫让巡夜官撞见……』");
            }
            else
            {
                _eavesdropSubtitle.SetContent("『……沙沙……亥时……水……似乎……东……』");
            }
        }

        // Focus reaching 100 is the only way this game solves itself.
        if (_listenFocus >= 100f)
        {
            MarkOrganSolved("隔墙密谋完整截获！可点击密呈所闻。");
        }
    }

    private void UpdateBreathButtonText()
    {
        // The caption follows the held state. Both the button handler and the space-key path call
        // this after changing it.
        if (_breathBtn != null)
            _breathBtn.CaptionText = _holdingBreath ? "屏息聚焦中…（松开喘气）" : "按住屏息凝神（或按住空格）";
    }

    // ==================================================================
    // 玩法四：青铜三环二十八宿 × 石碑拓印（bronze_ring_rubbing）
    // ==================================================================

    private void BuildBronzeRubbingStage(Control win, float x, float y, float w, float h)
    {
        // The stage is split into a ring disc with step buttons on the left and the dusty stele
        // with progress on the right.
        var stage = OfficialModalHelper.CreateDarkInset(win, "BronzeStage", x, y, w, h);

        // Must run before the labels and hidden text are built, because both read the ring
        // options, indices and expected values it fills in.
        InitializeBronzeRingData();

        var discBox = OfficialModalHelper.CreateLightSlotBar(stage, "BronzeDiscBox", 8f, 8f, 352f, h - 16f);
        var discTex = new TextureRect { Name = "BronzeRingDisc" };
        var bronzeTex = ContentCinematicAtoms.TryLoadClassicUiPng("经典风格/aigc_phase25/bronze_ring_compass.png");
        // Without the compass texture, a white unit texture is used and the shader is told so
        // through has_tex, which switches it to its plain bronze colour and tick marks.
        discTex.Texture = bronzeTex ?? ContentAtmosphereCanvas.GetWhiteUnitTexture();
        discTex.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        discTex.Position = new Vector2(76f, 8f);
        discTex.Size = new Vector2(200f, 200f);
        discTex.MouseFilter = Control.MouseFilterEnum.Ignore;

        _bronzeDiscMat = CreateBronzeRingShaderMaterial(bronzeTex != null);
        discTex.Material = _bronzeDiscMat;
        discBox.AddChild(discTex);

        // 三环按钮：左逆右顺转动
        for (int idx = 0; idx < 3; idx++)
        {
            // Copying the loop variable gives each lambda its own ring index. Captured directly,
            // every button would see the loop's final value of 3.
            int ringIdx = idx;
            // The ring rows are placed at y = 216, 250 and 284, below the 200 px disc.
            float rowY = 216f + idx * 34f;
            OfficialModalHelper.CreateRichLabel(
                discBox,
                $"RingLbl_{idx}",
                10f,
                rowY + 3f,
                50f,
                24f,
                _ringLabels[idx],
                14,
                0,
                true,
                colorRgb: 1184803,
                edgeLen: 0);
            OfficialModalHelper.CreatePresetButton(
                discBox,
                $"RingPrev_{idx}",
                "◀ 逆",
                62f,
                rowY,
                64f,
                28f,
                () => StepBronzeRing(ringIdx, -1),
                primaryRed: false);
            _ringValueLabels[idx] = OfficialModalHelper.CreateRichLabel(
                discBox,
                $"RingVal_{idx}",
                130f,
                rowY + 3f,
                148f,
                24f,
                _ringOptions[idx][_ringIndex[idx]],
                14,
                1,
                true,
                colorRgb: 10899968,
                edgeLen: 0);
            OfficialModalHelper.CreatePresetButton(
                discBox,
                $"RingNext_{idx}",
                "顺 ▶",
                280f,
                rowY,
                64f,
                28f,
                () => StepBronzeRing(ringIdx, 1),
                primaryRed: false);
        }

        // The stele box takes the remaining width, which is w − 378 = 252 px when w = 630.
        float rubW = w - 370f - 8f;
        var rubBox = OfficialModalHelper.CreateLightSlotBar(stage, "SteleRubBox", 370f, 8f, rubW, h - 16f);
        OfficialModalHelper.CreateRichLabel(
            rubBox,
            "SteleTitle",
            12f,
            8f,
            rubW - 24f,
            24f,
            "尘封星宿石碑（按住鼠标左键来回涂抹尘灰拓印）",
            14,
            0,
            true,
            colorRgb: 1184803,
            edgeLen: 0);

        _rubSteleArea = OfficialModalHelper.CreateDarkInset(rubBox, "SteleSurface", 12f, 38f, rubW - 24f, 214f);
        // The hidden inscription is added to the stele before the dust mask, so the mask is drawn
        // over it and brushing reveals it.
        _rubRevealedText = OfficialModalHelper.CreateRichLabel(
            _rubSteleArea,
            "HiddenInscription",
            14f,
            18f,
            rubW - 52f,
            180f,
            BuildSteleHiddenText(),
            16,
            1,
            false,
            colorRgb: 16767334,
            edgeLen: 1);
        _rubRevealedText.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 尘灰遮罩：初始全覆盖。
        for (int i = 0; i < _rubVisited.Length; i++)
        {
            // Every cell is reset to unbrushed with a near-opaque dust colour at alpha 244. Only
            // the alpha byte changes later.
            _rubVisited[i] = false;
            int o = i * 4;
            _rubBytes[o] = 68;
            _rubBytes[o + 1] = 64;
            _rubBytes[o + 2] = 58;
            _rubBytes[o + 3] = 244;
        }

        using Image maskImg = Image.CreateFromData(RubMaskW, RubMaskH, false, Image.Format.Rgba8, _rubBytes);
        // The texture is created from this first snapshot. PaintRubAtUv and AutoCompleteRubbing
        // re-upload the whole byte array after each change.
        _rubMaskTex = ImageTexture.CreateFromImage(maskImg);
        var maskRect = new TextureRect { Name = "SteleDustMask" };
        maskRect.Texture = _rubMaskTex;
        maskRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        maskRect.Position = new Vector2(2f, 2f);
        maskRect.Size = new Vector2(rubW - 28f, 210f);
        maskRect.MouseFilter = Control.MouseFilterEnum.Ignore;
        _rubSteleArea.AddChild(maskRect);

        _rubProgressLabel = OfficialModalHelper.CreateRichLabel(
            rubBox,
            "RubPercentLbl",
            12f,
            260f,
            rubW - 144f,
            24f,
            "拓印显影：0%（显影 ≥65% 并合三环解锁）",
            14,
            0,
            true,
            colorRgb: 6044190,
            edgeLen: 0);

        // The quick-brush button clears every remaining cell in one go through
        // AutoCompleteRubbing.
        OfficialModalHelper.CreatePresetButton(
            rubBox,
            "QuickBrushBtn",
            "快刷扫尘",
            rubW - 120f,
            256f,
            108f,
            28f,
            AutoCompleteRubbing,
            primaryRed: false);

        _rubBar = BuildProgressBar(rubBox, "RubProgressBar", 12f, 292f, rubW - 24f, 16f);
        _rubBar.SetRatio(0f);

        // Runs once to colour the ring labels and set the status before any interaction.
        UpdateBronzeSolvedCheck();
    }

    private void InitializeBronzeRingData()
    {
        // Cleared first, because rings are appended by index and the stage builder reads them by
        // position 0..2.
        _ringOptions.Clear();
        var defaults = new[]
        {
            new[] { "亢金龙", "角木蛟", "氐土貉", "房日兔" },
            new[] { "心月狐", "尾火虎", "奎木狼", "娄金狗" },
            new[] { "井木犴", "鬼金羊", "柳土獐", "星日马" }
        };
        string[] expectedFallback = { "角木蛟", "奎木狼", "井木犴" };
        var slots = _panel.SealLockBox?.Slots;
        // Server slots are used only when there are at least three. Otherwise all three rings use
        // the built-in options and answers.
        bool hasSlots = slots != null && slots.Count >= 3;
        for (int i = 0; i < 3; i++)
        {
            // Each ring decides on its own. A slot with no options falls back to that ring's
            // defaults and built-in answer while the other rings keep their server data.
            if (hasSlots && slots![i].Options != null && slots[i].Options.Count > 0)
            {
                var opts = slots[i].Options.ToArray();
                _ringOptions.Add(opts);
                _ringHasExpected[i] = TryResolveRingExpected(
                    slots[i],
                    _panel.SealLockBox?.Clues,
                    _ringLabels[i],
                    opts,
                    out var expected);
                _ringExpected[i] = expected;
                // The slot's current value chooses the starting option. An unknown or null value
                // starts at index 0.
                int matchIdx = Array.IndexOf(opts, slots[i].CurrentValue);
                _ringIndex[i] = matchIdx >= 0 ? matchIdx : 0;
            }
            else
            {
                _ringOptions.Add(defaults[i]);
                _ringHasExpected[i] = true;
                _ringExpected[i] = expectedFallback[i];
                _ringIndex[i] = 0;
            }

            // Each option owns an equal slice of a full turn, so four options give π/2 per step.
            // Angle and target start equal, so the disc does not animate on open.
            float step = Mathf.Tau / Math.Max(1, _ringOptions[i].Length);
            _ringTargets[i] = _ringIndex[i] * step;
            _ringAngles[i] = _ringTargets[i];
        }
    }

    private static bool TryResolveRingExpected(
        ContentSealSlotDto slot,
        IReadOnlyList<string>? boxClues,
        string ringLabel,
        string[] opts,
        out string expected)
    {
        // 1) 环位 clue 自身含唯一的选项名。
        if (!string.IsNullOrWhiteSpace(slot.Clue))
        {
            // The slot's own clue resolves the ring only if exactly one option name occurs in it
            // as an ordinal substring. Zero or several matches fall through to the box clues.
            var hit = opts.Where(o => !string.IsNullOrWhiteSpace(o) && slot.Clue.Contains(o, StringComparison.Ordinal)).ToList();
            if (hit.Count == 1)
            {
                expected = hit[0];
                return true;
            }
        }

        // 2) 多行 clues：去路由前缀后逐行匹配。
        if (boxClues != null)
        {
            foreach (var rawLine in boxClues)
            {
                var line = StripRoutingPrefix(rawLine);
                // If the slot has a label, a line counts only when it mentions that label or the
                // generic ring name. With no slot label, every line is examined. The first line
                // naming exactly one option wins.
                if (!string.IsNullOrEmpty(slot.Label)
                    && !line.Contains(slot.Label, StringComparison.Ordinal)
                    && !line.Contains(ringLabel, StringComparison.Ordinal))
                    continue;
                var hit = opts.Where(o => !string.IsNullOrWhiteSpace(o) && line.Contains(o, StringComparison.Ordinal)).ToList();
                if (hit.Count == 1)
                {
                    expected = hit[0];
                    return true;
                }
            }
        }

        // An unresolved ring leaves the expected value empty. HasClientExpectedRings then turns
        // false and checking is left to the server.
        expected = string.Empty;
        return false;
    }

    private string BuildSteleHiddenText()
    {
        // 优先使用服务端 clues（去掉路由前缀）。
        var clues = _panel.SealLockBox?.Clues;
        // Server clues replace the built-in text only when there are at least two. A single clue
        // line is not used here, and blank lines are dropped after prefix stripping.
        if (clues is { Count: > 1 })
        {
            var cleaned = clues.Select(StripRoutingPrefix).Where(s => !string.IsNullOrWhiteSpace(s));
            var joined = string.Join("\n", cleaned);
            if (!string.IsNullOrWhiteSpace(joined))
                return joined;
        }

        var slots = _panel.SealLockBox?.Slots;
        // If any ring could not be resolved, the per-slot labels and clues are listed instead,
        // with a generic calibration hint for slots without a clue.
        if (slots is { Count: >= 3 } && (!_ringHasExpected[0] || !_ringHasExpected[1] || !_ringHasExpected[2]))
        {
            var lines = slots.Take(3).Select((s, idx) =>
            {
                string lab = !string.IsNullOrWhiteSpace(s.Label) ? s.Label : _ringLabels[idx];
                string clue = !string.IsNullOrWhiteSpace(s.Clue) ? StripRoutingPrefix(s.Clue) : "按星象方位校准";
                return $"{lab}：{clue}";
            });
            return "【碑阴秘铭】\n" + string.Join("\n", lines);
        }

        // Only when every ring has a known answer, including the built-in defaults, does the
        // inscription spell out the three expected values directly.
        return "【碑阴秘铭】\n"
               + $"三环星宿校准：\n外环归【{_ringExpected[0]}】\n中环合【{_ringExpected[1]}】\n内环落【{_ringExpected[2]}】";
    }

    private void StepBronzeRing(int ringIdx, int delta)
    {
        if (_solved)
            return;
        // The wrap size is floored at 1 so an empty option list cannot divide by zero.
        int wrap = Math.Max(1, _ringOptions[ringIdx].Length);
        // The double modulo keeps the index non-negative. Stepping back from 0 with four options
        // gives ((−1 % 4) + 4) % 4 = 3.
        _ringIndex[ringIdx] = ((_ringIndex[ringIdx] + delta) % wrap + wrap) % wrap;
        float step = Mathf.Tau / wrap;
        // The target moves by one slice in the step direction. TickBronzeRubbing then eases the
        // displayed angle toward it.
        _ringTargets[ringIdx] += delta * step;
        _ringValueLabels[ringIdx]?.SetContent(_ringOptions[ringIdx][_ringIndex[ringIdx]]);
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        UpdateBronzeSolvedCheck();
    }

    private void PaintRubAtUv(Vector2 uv)
    {
        if (_rubMaskTex == null)
            return;
        // The UV maps to a mask cell and is clamped onto the grid. For example, (0.5, 0.5) lands
        // on cell (42, 24).
        int cx = Mathf.Clamp((int)(uv.X * RubMaskW), 0, RubMaskW - 1);
        int cy = Mathf.Clamp((int)(uv.Y * RubMaskH), 0, RubMaskH - 1);
        // A radius of 6 covers a disc of 113 cells when fully inside the grid. Cells outside the
        // grid are skipped, so strokes at the edge reveal fewer.
        const int radius = 6;
        bool changed = false;
        for (int oy = -radius; oy <= radius; oy++)
        {
            for (int ox = -radius; ox <= radius; ox++)
            {
                if (ox * ox + oy * oy > radius * radius)
                    continue;
                int px = cx + ox;
                int py = cy + oy;
                if (px < 0 || px >= RubMaskW || py < 0 || py >= RubMaskH)
                    continue;
                int idx = py * RubMaskW + px;
                if (_rubVisited[idx])
                    continue;
                _rubVisited[idx] = true;
                _rubHitCount++;
                _rubBytes[idx * 4 + 3] = 0;// alpha 置零露石
                changed = true;
            }
        }

        // Re-brushing cleared cells changes nothing, so the texture upload and progress update are
        // skipped.
        if (!changed)
            return;
        // The whole byte array is rebuilt into an image and uploaded, then progress and the solved
        // check are refreshed.
        using var img = Image.CreateFromData(RubMaskW, RubMaskH, false, Image.Format.Rgba8, _rubBytes);
        _rubMaskTex.Update(img);
        UpdateRubbingProgress();
    }

    private void AutoCompleteRubbing()
    {
        // Does nothing before the stage exists or once the 65% threshold has been reached.
        if (_rubMaskTex == null || _rubDone)
            return;
        for (int i = 0; i < _rubVisited.Length; i++)
        {
            if (!_rubVisited[i])
            {
                _rubVisited[i] = true;
                _rubBytes[i * 4 + 3] = 0;
            }
        }

        // After every cell is cleared the count is set to the full 4032, giving a ratio of exactly
        // 1.
        _rubHitCount = _rubVisited.Length;
        using var img = Image.CreateFromData(RubMaskW, RubMaskH, false, Image.Format.Rgba8, _rubBytes);
        _rubMaskTex.Update(img);
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
        UpdateRubbingProgress();
    }

    private void UpdateRubbingProgress()
    {
        // The ratio is cleared cells over 4032. The 65% threshold needs 2621 cells (2620 gives
        // 0.6498), about two dozen non-overlapping brush discs.
        float ratio = _rubHitCount / (float)Math.Max(1, _rubVisited.Length);
        _rubBar?.SetRatio(ratio);
        // The percentage is truncated, so 0.6502 displays as 65.
        int pct = Mathf.Clamp((int)(ratio * 100f), 0, 100);
        if (!_rubDone && ratio >= 0.65f)
        {
            _rubDone = true;
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
        }

        if (_rubProgressLabel != null)
        {
            _rubProgressLabel.DefaultColorRgb = _rubDone ? 948779 : 6044190;
            _rubProgressLabel.SetContent(_rubDone
                ? $"拓印显影：{pct}%（秘文已现，请对齐左侧三环星宿）"
                : $"拓印显影：{pct}%（显影 ≥65% 并合三环解锁）");
        }

        // Every progress change reruns the solved check, because crossing 65% can complete the
        // puzzle if the rings are already aligned.
        UpdateBronzeSolvedCheck();
    }

    private void TickBronzeRubbing(float dt)
    {
        if (_bronzeDiscMat == null)
            return;
        // Each displayed angle moves a fraction min(1, 10·dt) of the way to its target per frame,
        // then the three angles drive the matching ring bands in the shader.
        for (int i = 0; i < 3; i++)
            _ringAngles[i] = Mathf.Lerp(_ringAngles[i], _ringTargets[i], MathF.Min(1f, dt * 10f));

        _bronzeDiscMat.SetShaderParameter("rot_outer", _ringAngles[0]);
        _bronzeDiscMat.SetShaderParameter("rot_mid", _ringAngles[1]);
        _bronzeDiscMat.SetShaderParameter("rot_inner", _ringAngles[2]);
    }

    /// <summary>三环是否都已解析出期望值。</summary>
    private bool HasClientExpectedRings => _ringHasExpected[0] && _ringHasExpected[1] && _ringHasExpected[2];

    /// <summary>
    /// Submission is allowed after a local solve. In the bronze game with any ring unverifiable, a
    /// finished rubbing is enough and the server judges the rings.
    /// </summary>
    private bool CanSubmitOrgan => _solved
                                     || (_mode == ModeBronzeRubbing && _rubDone && !HasClientExpectedRings);

    private void UpdateBronzeSolvedCheck()
    {
        // With an unverifiable ring, labels stay in the neutral colour, there is no local solve,
        // and the submit button follows only the rubbing state.
        if (!HasClientExpectedRings)
        {
            for (int i = 0; i < 3; i++)
            {
                if (_ringValueLabels[i] != null)
                {
                    _ringValueLabels[i]!.DefaultColorRgb = 10899968;
                    _ringValueLabels[i]!.SetContent(_ringOptions[i][_ringIndex[i]]);
                }
            }

            _submitBtn?.SetDisabledState(!_rubDone);
            if (_statusLabel != null)
            {
                _statusLabel.DefaultColorRgb = _rubDone ? 3727461 : 16767334;
                _statusLabel.SetContent(_rubDone
                    ? "碑文已现！拨动三环对准星宿后点击按钮开启暗格。"
                    : "请先按住鼠标左键在右侧石碑刷扫尘灰，显出星宿铭文。");
            }

            return;
        }

        // Every ring is compared by exact string, and each label is coloured by its own match
        // before the overall result is used.
        bool allMatch = true;
        for (int i = 0; i < 3; i++)
        {
            string cur = _ringOptions[i][_ringIndex[i]];
            bool m = cur == _ringExpected[i];
            if (!m)
                allMatch = false;
            if (_ringValueLabels[i] != null)
            {
                _ringValueLabels[i]!.DefaultColorRgb = m ? 948779 : 10899968;
                _ringValueLabels[i]!.SetContent(cur);
            }
        }

        // A local solve needs both the finished rubbing and all three rings matching. Either
        // condition alone only updates the status hint.
        if (_rubDone && allMatch)
        {
            MarkOrganSolved("石碑拓印显形且青铜三环二十八宿合拢！可开启暗格。");
        }
        else
        {
            _statusLabel?.SetContent(_rubDone
                ? "碑文已现！请点击左侧三环按钮，对准铭文所指星宿。"
                : "请先按住鼠标左键在右侧石碑刷扫尘灰，显出星宿铭文。");
        }
    }

    // ------------------------------------------------------------------
    // 提交与文案
    // ------------------------------------------------------------------

    private void MarkOrganSolved(string statusMsg)
    {
        // Returns early once solved, so the first success message stays on screen.
        if (_solved)
            return;
        _solved = true;
        if (_statusLabel != null)
        {
            _statusLabel.DefaultColorRgb = 3727461;
            _statusLabel.SetContent(statusMsg);
        }

        // Enabling the submit button here is the usual way submission becomes available for the
        // candle, tavern and eavesdrop games.
        _submitBtn?.SetDisabledState(false);
    }

    private async void SubmitOrganAsync()
    {
        // Repeated clicks while a request is pending, after closing, or before the game allows
        // submission do nothing.
        if (_pending || !_open || !CanSubmitOrgan)
            return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
        // Sends the current seal values with Close = false, so the server evaluates them rather
        // than closing the panel.
        await SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = false,
            SealValues = BuildSubmitSealValues()
        });
    }

    private void CloseByCancel()
    {
        // Cancelling is refused while a request is pending or when the policy is "reject",
        // matching the disabled buttons.
        if (_pending || !_open || _panel.ClosePolicy == "reject")
            return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        // The task is discarded. SendSubmitAsync sets _pending synchronously before awaiting,
        // which blocks overlapping requests.
        _ = SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = true
        });
    }

    private async Task SendSubmitAsync(ContentPanelSubmitDto req)
    {
        // Both buttons are disabled for the whole round trip. Every non-closing outcome below
        // restores them.
        _pending = true;
        _submitBtn?.SetDisabledState(true);
        _closeBtn?.SetDisabledState(true);
        try
        {
            var resp = await _submit(req);
            // The window may have been dismissed or freed while waiting, so a late reply touches
            // nothing.
            if (!GodotObject.IsInstanceValid(this) || !_open)
                return;
            // With no reply, the failure is reported and the buttons are restored: submit by
            // CanSubmitOrgan, cancel by the close policy.
            if (resp == null)
            {
                _statusLabel?.SetContent("未收到服务端回包，请稍后重试。");
                _submitBtn?.SetDisabledState(!CanSubmitOrgan);
                _closeBtn?.SetDisabledState(_panel.ClosePolicy == "reject");
                return;
            }

            // A submit is accepted when Matched is true, or when Ok is set, MatchResult is not
            // "mismatch" in any letter case, and Matched is not explicitly false. So Ok with
            // Matched null counts as a success.
            if (!req.Close && (resp.Matched == true
                               || (resp.Ok
                                   && !string.Equals(resp.MatchResult, "mismatch", StringComparison.OrdinalIgnoreCase)
                                   && resp.Matched != false)))
            {
                _solved = true;
                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                Dismiss();
                Finished?.Invoke();
                return;
            }

            // Any non-null reply to a close request dismisses the window, whatever its Ok flag.
            if (req.Close)
            {
                Dismiss();
                Finished?.Invoke();
                return;
            }

            // 青铜拓印：按服务端逐环匹配结果为三环着色
            if (_mode == ModeBronzeRubbing && resp.SlotMatched != null)
            {
                // Rings are coloured only for as many entries as the reply provides, up to three.
                // Rings beyond the list keep their current colour.
                for (int r = 0; r < 3 && r < resp.SlotMatched.Count; r++)
                {
                    if (_ringValueLabels[r] != null)
                    {
                        _ringValueLabels[r]!.DefaultColorRgb = resp.SlotMatched[r]
                            ? 948779
                            : 12853530;
                        _ringValueLabels[r]!.SetContent(_ringOptions[r][_ringIndex[r]]);
                    }
                }
            }

            if (_statusLabel != null)
            {
                _statusLabel.DefaultColorRgb = 16731469;
                // The first available text is shown: rebuttal, then summary, then error, then a
                // generic retry message.
                _statusLabel.SetContent(resp.RebuttalText ?? resp.SummaryToastZh ?? resp.Error ?? "机关校验未通过，请重新核对。");
            }

            _submitBtn?.SetDisabledState(!CanSubmitOrgan);
            _closeBtn?.SetDisabledState(_panel.ClosePolicy == "reject");
        }
        finally
        {
            // Runs on every path, including the early returns and an exception thrown by the
            // callback, so the window never stays locked as pending.
            _pending = false;
        }
    }

    private List<string> BuildSubmitSealValues()
    {
        var slots = _panel.SealLockBox?.Slots;
        // The bronze game sends its three ring choices in outer, middle, inner order. With fewer
        // than three slots it falls through to the generic rule below.
        if (_mode == ModeBronzeRubbing && slots is { Count: >= 3 })
        {
            return new List<string>
            {
                _ringOptions[0][_ringIndex[0]],
                _ringOptions[1][_ringIndex[1]],
                _ringOptions[2][_ringIndex[2]]
            };
        }

        // 其余机关：含 solved 选项则提交 solved，否则取当前值或首个选项。
        if (slots is { Count: > 0 })
        {
            var outList = new List<string>(slots.Count);
            foreach (var s in slots)
            {
                // For each slot, "solved" is sent if it is among the options; otherwise the
                // current value, then the first option, then the literal "solved".
                if (s.Options != null && s.Options.Contains("solved"))
                    outList.Add("solved");
                else
                    outList.Add(!string.IsNullOrEmpty(s.CurrentValue) ? s.CurrentValue : (s.Options?.FirstOrDefault() ?? "solved"));
            }

            return outList;
        }

        // With no slots at all, a single "solved" value is sent.
        return new List<string> { "solved" };
    }

    private string BuildInitialHintText()
    {
        // 优先使用服务端下发的 clues（去路由前缀）。
        var clues = _panel.SealLockBox?.Clues;
        // The bronze game is excluded because its clues become the hidden stele text, which the
        // hint must not reveal.
        if (clues is { Count: > 0 } && _mode != ModeBronzeRubbing)
        {
            // Stripped, non-blank clues are joined with a full-width bar separator. If all are
            // blank, the built-in mode hint is used.
            var cleaned = clues.Select(StripRoutingPrefix).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            if (cleaned.Length > 0)
                return string.Join(" ｜ ", cleaned);
        }

        return _mode switch
        {
            ModeCandleScroll => "晃动鼠标准星化作烛火，在幽暗古卷上寻出并点击【印章倒盖 / 墨迹未干 / 泥靴暗印】3 处破绽。",
            ModeTavernToast => "酒肆对酌审度心理：观察对方【戒备度】与【松口进度】，交替施展敬酒、拍银与诈供撬出真话。",
            ModeEavesdropWall => "拖动站位滑块卡准甜区 [38~62]，并按住【屏息凝神】稳定声纹，避免贴墙太近踩断枯枝！",
            ModeBronzeRubbing => "先按住鼠标左键刷去右侧石碑尘灰显现秘铭，再依据铭文转动左侧青铜二十八宿三环对齐豁口。",
            _ => "请完成探案机关勘验。"
        };
    }

    private string GetInitialStatusText()
    {
        return _mode switch
        {
            ModeCandleScroll => "已寻获 0/3 处破绽，移动鼠标照亮古卷。",
            ModeTavernToast => "请选择右侧套话手段，推动钱掌柜吐露实情。",
            ModeEavesdropWall => "请向甜区移动并按住屏息收集密谋。",
            ModeBronzeRubbing => "请先在右侧石碑来回刷扫尘灰显现秘铭。",
            _ => "待勘验"
        };
    }

    private string GetSubmitLabel()
    {
        return _mode switch
        {
            ModeCandleScroll => "呈 堂 定 谳",
            ModeTavernToast => "录 呈 口 供",
            ModeEavesdropWall => "密 呈 所 闻",
            ModeBronzeRubbing => "旋 合 开 匣",
            _ => "确 认"
        };
    }

    private static string GetDefaultModeTitle(string mode)
    {
        return mode switch
        {
            ModeCandleScroll => "古卷烛火找破绽",
            ModeTavernToast => "茶肆酒桌·敬酒套话",
            ModeEavesdropWall => "隔墙偷听·声纹聚焦",
            ModeBronzeRubbing => "青铜三环盘与石碑拓印",
            _ => "探案机关"
        };
    }

    // ------------------------------------------------------------------
    // UI 助手
    // ------------------------------------------------------------------

    private static bool TryGetLocalUv(Control host, Vector2 globalMouse, out Vector2 uv)
    {
        uv = Vector2.Zero;
        if (!GodotObject.IsInstanceValid(host))
            return false;
        // The event position is mapped into the host's local space with the inverse of its
        // global-with-canvas transform, which accounts for canvas layers and scrolling.
        var xf = host.GetGlobalTransformWithCanvas().AffineInverse();
        var local = xf * globalMouse;
        // Points outside the host rectangle are rejected, and the edges count as inside. The
        // caller then ignores the event.
        if (local.X < 0f || local.Y < 0f || local.X > host.Size.X || local.Y > host.Size.Y)
            return false;
        // UV is the local position over the host size, with the divisor floored at 1 so a
        // zero-sized control cannot divide by zero.
        uv = new Vector2(local.X / MathF.Max(1f, host.Size.X), local.Y / MathF.Max(1f, host.Size.Y));
        return true;
    }

    private static OfficialButton CreateStyledButton(
        Node parent,
        string name,
        string caption,
        float x,
        float y,
        float w,
        float h,
        string spec,
        Vector4I patch,
        Action onActivated)
    {
        var btn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(parent, name, "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(btn, spec, patch, goldLightBg: false);
        btn.CaptionText = caption;
        OfficialSkinPresets.ApplyBox(btn, x, y, w, h);
        // The callback is wrapped in a lambda, so a null onActivated is simply skipped when the
        // button fires.
        btn.Activated += () => onActivated?.Invoke();
        return btn;
    }

    private static OfficialProgressBar BuildProgressBar(Node parent, string name, float x, float y, float w, float h)
    {
        // The bar and its fill share the same skin for every meter, and callers tint the whole bar
        // through Modulate afterwards.
        var bar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(parent, name, "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        bar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288");
        bar.BgStretchFlag = 3;
        bar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
        bar.FillStretchFlag = 3;
        OfficialSkinPresets.ApplyBox(bar, x, y, w, h);
        bar.RefreshVisual();
        return bar;
    }

    private static ShaderMaterial CreateScrollFallbackMaterial()
    {
        // The procedural paper shader combines a darkened border, blocky grain and faint ink rows.
        // It draws a seal at (0.22, 0.36), a wet blot at (0.54, 0.62) and a mud print at (0.81,
        // 0.31), which are the flaw anchors.
        var shader = new Shader();
        shader.Code = """
                      shader_type canvas_item;
                      void fragment() {
                          vec2 uv = UV;
                          float edge = smoothstep(0.0, 0.08, uv.x) * smoothstep(1.0, 0.92, uv.x)
                                     * smoothstep(0.0, 0.08, uv.y) * smoothstep(1.0, 0.92, uv.y);
                          float grain = fract(sin(dot(floor(uv * vec2(180.0, 90.0)), vec2(12.9898, 78.233))) * 43758.5453);
                          vec3 paper = mix(vec3(0.74, 0.65, 0.49), vec3(0.84, 0.77, 0.61), grain * 0.35 + edge * 0.45);
                          float row = smoothstep(0.45, 0.55, abs(sin(uv.x * 88.0)));
                          float inkNoise = step(0.68, fract(sin(floor(uv.y * 55.0) * 19.3 + floor(uv.x * 65.0) * 7.1) * 913.1));
                          paper = mix(paper, vec3(0.22, 0.18, 0.14), (1.0 - row) * inkNoise * 0.55 * edge);
                          float sealD = length(uv - vec2(0.22, 0.36));
                          if (sealD < 0.045 && (abs(uv.x - 0.22) > 0.032 || abs(uv.y - 0.36) > 0.032 || sin(uv.y * 220.0) > 0.2)) {
                              paper = mix(paper, vec3(0.75, 0.18, 0.14), 0.78);
                          }
                          float wetD = length(uv - vec2(0.54, 0.62));
                          if (wetD < 0.055) {
                              paper = mix(paper, vec3(0.11, 0.11, 0.13), smoothstep(0.055, 0.01, wetD) * 0.85);
                          }
                          float mudD = length((uv - vec2(0.81, 0.31)) * vec2(1.4, 0.85));
                          if (mudD < 0.048) {
                              paper = mix(paper, vec3(0.44, 0.24, 0.14), smoothstep(0.048, 0.015, mudD) * 0.75);
                          }
                          COLOR = vec4(paper * mix(0.55, 1.0, edge), 1.0);
                      }
                      """;
        return new ShaderMaterial { Shader = shader };
    }

    private static ShaderMaterial CreateCandleMaskMaterial()
    {
        var shader = new Shader();
        // The mask is dark outside a circle around light_uv whose radius flickers with time and
        // grows with flash_boost. Horizontal distance is scaled by 1.78, the opacity is capped at
        // 0.93, and a warm ring is drawn near the edge.
        shader.Code = """
                      shader_type canvas_item;
                      uniform vec2 light_uv = vec2(0.5, 0.5);
                      uniform float time_sec = 0.0;
                      uniform float reveal_all = 0.0;
                      uniform float flash_boost = 0.0;
                      void fragment() {
                          vec2 diff = (UV - light_uv) * vec2(1.78, 1.0);
                          float d = length(diff);
                          float flicker = 1.0 + sin(time_sec * 11.0) * 0.03 + cos(time_sec * 19.0) * 0.02;
                          float radius = 0.22 * flicker + flash_boost * 0.18;
                          float dark = smoothstep(radius * 0.55, radius * 1.45, d);
                          dark = mix(dark, 0.0, reveal_all * 0.85);
                          float warmRing = exp(-pow((d - radius * 0.72) * 14.0, 2.0)) * (1.0 - reveal_all * 0.7);
                          vec3 col = vec3(0.03, 0.025, 0.035);
                          col += vec3(0.95, 0.58, 0.22) * warmRing * 0.26;
                          float alpha = clamp(dark * 0.91 - flash_boost * 0.25, 0.0, 0.93);
                          COLOR = vec4(col, alpha);
                      }
                      """;
        return new ShaderMaterial { Shader = shader };
    }

    private static ShaderMaterial CreateWaveShaderMaterial()
    {
        var shader = new Shader();
        // The wave shader draws a grid background and a line that gets taller with clarity and
        // alert. Noise shrinks and the line sharpens as clarity rises, and the colour shifts
        // toward red as alert grows.
        shader.Code = """
                      shader_type canvas_item;
                      uniform float time_sec = 0.0;
                      uniform float clarity = 0.2;
                      uniform float alert_ratio = 0.0;
                      void fragment() {
                          vec2 uv = UV;
                          vec3 bg = vec3(0.07, 0.09, 0.11);
                          float grid = step(0.96, fract(uv.x * 16.0)) * 0.08 + step(0.95, fract(uv.y * 4.0)) * 0.08;
                          bg += vec3(0.18, 0.24, 0.22) * grid;

                          float amp = mix(0.08, 0.34, clarity) + alert_ratio * 0.22;
                          float wave1 = sin(uv.x * 24.0 + time_sec * 7.5) * amp * 0.55;
                          float wave2 = cos(uv.x * 53.0 - time_sec * 12.0) * amp * 0.35;
                          float noise = (fract(sin(uv.x * 210.0 + time_sec * 33.0) * 43758.5) - 0.5) * (1.0 - clarity) * 0.38;
                          float y = 0.5 + wave1 + wave2 + noise;
                          float line = exp(-abs(uv.y - y) * mix(16.0, 58.0, clarity));

                          vec3 waveCol = mix(vec3(0.45, 0.78, 0.56), vec3(0.96, 0.80, 0.35), clamp(clarity * 1.2, 0.0, 1.0));
                          waveCol = mix(waveCol, vec3(0.92, 0.26, 0.22), clamp(alert_ratio * 1.15, 0.0, 1.0));
                          COLOR = vec4(bg + waveCol * line * 1.15, 1.0);
                      }
                      """;
        return new ShaderMaterial { Shader = shader };
    }

    private static ShaderMaterial CreateBronzeRingShaderMaterial(bool hasTexture)
    {
        var shader = new Shader();
        // The disc shader splits the disc into three bands at radii 0.335 and 0.195, each rotated
        // by its own uniform with a notch along its rotated downward axis. A fixed pointer is
        // drawn in the upper half, and pixels beyond radius 0.495 are discarded.
        shader.Code = """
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
                          float notch = 0.0;
                          if (r > 0.335) {
                              ang = rot_outer;
                              rp = rot2(p, ang);
                              notch = smoothstep(0.032, 0.008, abs(rp.x)) * step(0.0, -rp.y);
                          } else if (r > 0.195) {
                              ang = rot_mid;
                              rp = rot2(p, ang);
                              notch = smoothstep(0.032, 0.008, abs(rp.x)) * step(0.0, -rp.y);
                          } else {
                              notch = smoothstep(0.032, 0.008, abs(rp.x)) * step(0.0, -rp.y);
                          }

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
                      }
                      """;
        var mat = new ShaderMaterial { Shader = shader };
        // has_tex is set only here, once at creation, according to whether the compass texture
        // loaded.
        mat.SetShaderParameter("has_tex", hasTexture ? 1f : 0f);
        return mat;
    }
}
