/*
 * Builds and drives the dialogue bar's control strip (backlog, auto and skip buttons), the backlog
 * history modal and the voice-over player, and keeps the auto, skip and seen-line state that this
 * partial class reads while dialogue plays. InitDialogueControlsAndBacklog creates every one of
 * these nodes under _overlayRoot, so that root must exist before it runs. Every toggle or
 * open/close path ends in UpdateControlButtonsVisual, which restyles the buttons from the current
 * flags. The layout methods clamp positions to the smaller of the current game size and the design
 * size UIManager.GAME_W/H.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.ContentProcess;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar : Node
{
    /// <summary>
    /// Strip geometry: 78 + 6 + 74 + 6 + 92 = 256, which exactly fills the 256-wide box that
    /// LayoutDialogueControlBar places the three buttons in from left to right.
    /// </summary>
    private const float ControlBtnH = 24f;
    private const float ControlBtnGap = 6f;
    private const float BacklogBtnW = 78f;
    private const float AutoBtnW = 74f;
    private const float SkipBtnW = 92f;
    /// <summary>
    /// Backlog window size; LayoutBacklogModal centres it, and BuildBacklogModal derives the list
    /// height from it: 500 - 41 - 38 - 6 = 415.
    /// </summary>
    private const float BacklogWindowW = 660f;
    private const float BacklogWindowH = 500f;

    /// <summary>
    /// Created in InitDialogueControlsAndBacklog; every use checks for null and
    /// GodotObject.IsInstanceValid first, so callers that run before init or after the nodes are
    /// freed do nothing.
    /// </summary>
    private OfficialButton? _backlogBtn;
    private OfficialButton? _autoToggleBtn;
    private OfficialButton? _skipToggleBtn;

    /// <summary>
    /// The backlog modal subtree; the root spans the game area with MouseFilter Stop, so while it
    /// is visible clicks do not reach the dialogue underneath.
    /// </summary>
    private Control? _backlogModalRoot;
    private OfficialNineSlice? _backlogScrim;
    private Control? _backlogWindowHost;
    private OfficialRichText? _backlogTitleLabel;
    private OfficialScrollList? _backlogList;
    private OfficialScrollBar? _backlogScrollBar;
    private OfficialRichText? _backlogEmptyLabel;
    private OfficialRichText? _backlogStatusLabel;
    private OfficialButton? _backlogCloseFooterBtn;

    private AudioStreamPlayer? _voPlayer;

    /// <summary>
    /// _backlogOpen changes only in OpenBacklog and CloseBacklog; _playerAutoElapsed and
    /// _skipStepCooldown are reset to zero whenever their toggle actually changes.
    /// </summary>
    private bool _backlogOpen;
    private bool _playerAutoEnabled;
    private bool _skipToggleEnabled;
    private float _playerAutoElapsed;
    private float _skipStepCooldown;
    private const float SkipStepIntervalSec = 0.06f;

    private const string DialogueWindowAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框_bg2.tcp";
    private const string DialogueTopShadowAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_对话框投影_bg.tcp";
    internal const string DialogueNameplateAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_名字底板.tcp";
    private const string DialogueCloseBtnAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_关闭.tcp";
    private const string DialogueOptionSelectAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_选中.tcp";
    private const string DialogueOptionBulletAsset = "res://client/assets/经典风格/官服新版经典/image/对话-任务.tcp";
    private const string DialogueScrollUpAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_对话框_上箭头.tcp";
    private const string DialogueScrollDownAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/btn_对话框_下箭头.tcp";
    private const string DialogueScrollBgAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/sld_对话框_bg.tcp";
    private const string DialogueScrollThumbAsset = "res://client/assets/经典风格/官服新版经典/dialog_hd19/sld_对话框.tcp";
    private const float BoxWidth = 688f;
    private const float BoxHeight = 220f;
    private const float HeaderOverhangH = 27f;
    private const float NameplateMinW = 121f;
    private const float NameplateH = 28f;
    private const float NameplateX = 63f;
    private const float CloseBtnOffsetX = 28f;
    private const float TextInsetX = 27f;
    private const float TextWidth = 626f;
    private const float OptionLeftX = 24f;
    private const float OptionListW = 634f;
    private const float ScrollX = 664f;
    private const float ScrollBarW = 14f;
    private const float OptionRowH = 28f;
    private const float OptionRowGap = 2f;
    /// <summary>
    /// Colours are packed as 0xRRGGBB integers.
    /// </summary>
    private const int OptionNormalRedRgb = 0xFF4040;
    private const int OptionQuestGoldRgb = 0xFFD966;
    private const int OptionHoverYellowRgb = 0xFFFF66;
    private const int MovieUpperHeight = 60;
    private const int MovieLowerHeight = 120;
    private const int MaxChoiceVisibleRows = 8;
    private const int Padding = 12;
    private const int PortraitSlideFrames = 15;

    /// <summary>
    /// Marked null! because they are assigned elsewhere in the class before use; the control
    /// buttons and the backlog modal are parented under _overlayRoot.
    /// </summary>
    private Control _overlayRoot = null!;
    private OfficialNineSlice _scrim = null!;
    private OfficialNineSlice _back = null!;
    private OfficialNineSlice _topShadow = null!;
    private OfficialNineSlice _nameplateBg = null!;
    private OfficialButton _closeBtn = null!;
    private Control _movieBack = null!;
    private OfficialNineSlice _movieUpper = null!;
    private OfficialNineSlice _movieLower = null!;
    private bool _movieCurtainOpened;
    private Tween? _movieCurtainTween;
    private Control _portraitHost = null!;
    private ContentDialogueDualStage _dualStage = null!;
    private RichTextDisplay _text = null!;
    private OfficialRichText _name = null!;
    private ClassicImage _portrait = null!;
    private float _typeCooldown;
    private int _typeHanziCount;
    private ulong _lastTypeSfxMs;
    private OfficialScrollList _choices = null!;
    private OfficialScrollBar _choiceBar = null!;
    /// <summary>
    /// A non-null _pick means a choice is pending, and IsAutoPausedForDecision treats it as a
    /// reason to pause auto-advance.
    /// </summary>
    private TaskCompletionSource? _advance;
    private TaskCompletionSource<string?>? _pick;
    private TaskCompletionSource? _interjectWait;
    private Rect2 _windowBoxRect;
    private int _shown;
    private int _total;
    private int _selected;
    private bool _selectionChanged;
    private int _autoFrames;
    private int _autoDuration;
    private bool _auto;
    private bool _open;
    private bool _inBattleScoped;
    private Vector2I _gameSize;
    private float _trembleElapsed;
    private Vector2 _textBasePos;
    private OfficialNineSlice? _redAnnoCard;
    private OfficialRichText? _redAnnoLabel;
    private Sprite2D? _redAnnoSeal;
    private Tween? _redAnnoTween;
    private bool _choiceTimeoutActive;
    private float _choiceTimeoutTotal;
    private float _choiceTimeoutRemain;
    private float _incensePulseElapsed;
    private ClassicImage? _incenseCanvas;
    private ShaderMaterial? _incenseMat;
    private OfficialRichText? _incenseLabelRt;
    private bool _movieSubtitleActive;
    private Action? _onMovieSubtitleDismissed;

    /// <summary>
    /// Canvas shader for the choice countdown stick: progress is clamped to 0..1 and moves the
    /// burning tip tipX from 0.08 to 0.96, so progress 0.5 gives tipX = 0.08 + 0.5 * 0.88 = 0.52.
    /// Ember and smoke are drawn only while progress &gt; 0.005. warn &gt; 0.5 switches the flicker
    /// from a 6.5 to a 16 rad/s sine, raises the halo gain from 0.95 to 1.25 and tints the smoke.
    /// </summary>
    private const string TangIncenseShaderCode = @"
shader_type canvas_item;
uniform float progress = 1.0;
uniform float warn = 0.0;
uniform float time_sec = 0.0;

void fragment() {
    vec2 uv = UV;
    // 画布纵向分布：y=0.0..0.52 青烟上升区，y=0.52..0.96 古铜香插与暗褐线香主轴
    float stickCy = 0.72;
    float stickHalfH = 0.11;
    float holderEnd = 0.065;
    float tipX = mix(holderEnd + 0.015, 0.96, clamp(progress, 0.0, 1.0));

    vec4 outCol = vec4(0.0);

    // 1. 左侧盛唐古铜香插底座（带浮雕高光与托盘）
    float inPedestal = step(0.008, uv.x) * step(uv.x, holderEnd) * step(0.46, uv.y) * step(uv.y, 0.94);
    float inBaseLip = step(0.002, uv.x) * step(uv.x, holderEnd + 0.014) * step(0.80, uv.y) * step(uv.y, 0.96);
    float bronzeMask = max(inPedestal, inBaseLip);
    if (bronzeMask > 0.5) {
        float bevel = 1.0 - abs(uv.y - 0.68) * 2.1;
        vec3 bronze = mix(vec3(0.32, 0.22, 0.11), vec3(0.76, 0.56, 0.28), clamp(bevel, 0.0, 1.0));
        outCol = vec4(bronze, 0.98);
    }

    // 2. 底座右侧暗槽与已燃落灰区（tipX .. 0.97）
    if (uv.x > holderEnd && uv.x < 0.97 && abs(uv.y - 0.85) < 0.05) {
        vec3 trough = vec3(0.14, 0.11, 0.09);
        outCol = mix(outCol, vec4(trough, 0.80), 0.85);
    }
    if (uv.x > tipX && uv.x < 0.96 && abs(uv.y - stickCy) < stickHalfH * 0.62) {
        float grain = 0.75 + 0.25 * sin(uv.x * 260.0);
        vec3 ash = vec3(0.42, 0.40, 0.38) * grain;
        outCol = vec4(ash, 0.52);
    }

    // 3. 尚未燃尽的暗褐檀木线香本体（holderEnd .. tipX）
    if (uv.x >= holderEnd && uv.x <= tipX && abs(uv.y - stickCy) <= stickHalfH) {
        float cyl = 1.0 - abs(uv.y - stickCy) / stickHalfH;
        vec3 sandal = mix(vec3(0.24, 0.14, 0.08), vec3(0.56, 0.35, 0.19), pow(clamp(cyl, 0.0, 1.0), 0.75));
        float charEdge = smoothstep(tipX - 0.025, tipX, uv.x);
        sandal = mix(sandal, vec3(0.10, 0.07, 0.06), charEdge * 0.85);
        outCol = vec4(sandal, 0.98);
    }

    // 4. 燃点跳动朱红炭火（progress > 0.005 时燃亮，<2.5s warn 急促闪烁）
    if (progress > 0.005) {
        float flicker = warn > 0.5
            ? (0.68 + 0.32 * sin(time_sec * 16.0))
            : (0.82 + 0.18 * sin(time_sec * 6.5));
        vec2 dEmber = vec2((uv.x - tipX) * 26.0, (uv.y - stickCy) * 6.0);
        float rEmber = length(dEmber);
        float hotCore = exp(-rEmber * rEmber * 2.4) * flicker;
        float redHalo = exp(-rEmber * 1.6) * flicker;
        vec3 emberCol = mix(vec3(0.95, 0.22, 0.06), vec3(1.0, 0.88, 0.48), clamp(hotCore, 0.0, 1.0));
        float emberA = clamp(redHalo * (warn > 0.5 ? 1.25 : 0.95), 0.0, 1.0);
        outCol.rgb = mix(outCol.rgb, emberCol, emberA);
        outCol.a = max(outCol.a, emberA);

        // 5. 燃点上方袅袅上升青烟（单缕轻烟随时间摇曳）
        if (uv.y < stickCy - 0.04) {
            float rise = (stickCy - 0.04 - uv.y) / (stickCy - 0.04);
            float sway = sin(rise * 8.5 - time_sec * 4.2) * (0.008 + rise * 0.018);
            float dx = abs(uv.x - (tipX + sway));
            float width = 0.004 + rise * 0.016;
            float smoke = exp(-(dx * dx) / max(0.00001, width * width)) * (1.0 - rise) * smoothstep(0.0, 0.12, rise);
            float smokeA = clamp(smoke * 0.62, 0.0, 0.65);
            vec3 smokeCol = mix(vec3(0.76, 0.80, 0.84), vec3(0.94, 0.86, 0.82), warn * 0.35);
            outCol.rgb = mix(outCol.rgb, smokeCol, smokeA);
            outCol.a = max(outCol.a, smokeA);
        }
    }

    COLOR = outCol;
}
";

    public bool IsBacklogOpen => _backlogOpen;
    public bool PlayerAutoEnabled => _playerAutoEnabled;
    public bool SkipToggleEnabled => _skipToggleEnabled;
    /// <summary>
    /// The IsInstanceValid check makes a freed player report false instead of throwing.
    /// </summary>
    public bool IsVoiceOverPlaying =>
        _voPlayer != null && GodotObject.IsInstanceValid(_voPlayer) && _voPlayer.Playing;

    /// <summary>
    /// 等待抉择、倒计时、战斗界面或叙事面板打开时：自动推进暂停，避免 _advance 被误触发导致跳两句。
    /// </summary>
    public bool IsAutoPausedForDecision =>
        _pick != null
        || _choiceTimeoutActive
        || (!_inBattleScoped && UIManager.Instance?.IsInBattleForUi() == true)
        || (ContentPlayer.Instance?.HasOpenNarrativePanel ?? false);

    public string? CurrentLineKey => _currentLineKey;

    public int BacklogCount => _backlog.Count;

    public event Action<string>? BacklogVoiceReplayRequested;

    public IReadOnlyList<DialogueBacklogEntry> GetBacklogEntries() => _backlog.Snapshot();

    /// <summary>
    /// Rows are rebuilt only while the modal is visible, so it never keeps showing cleared entries;
    /// a closed modal rebuilds in OpenBacklog anyway.
    /// </summary>
    public void ClearBacklog()
    {
        _backlog.Clear();
        if (_backlogOpen)
            RebuildBacklogRows();
    }

    /// <summary>
    /// A null sequence is ignored and blank keys are skipped. The rest are trimmed, so " a " and
    /// "a" store the same key, matching the trim that IsLineSeen applies to its query.
    /// </summary>
    public void MergeSeenLines(IEnumerable<string>? lineKeys)
    {
        if (lineKeys == null)
            return;
        foreach (var key in lineKeys)
        {
            if (!string.IsNullOrWhiteSpace(key))
                _seenLineKeys.Add(key.Trim());
        }
    }

    /// <summary>
    /// Null or whitespace keys report unseen without touching the collection.
    /// </summary>
    public bool IsLineSeen(string? lineKey)
        => !string.IsNullOrWhiteSpace(lineKey) && _seenLineKeys.Contains(lineKey.Trim());

    /// <summary>
    /// The early return keeps redundant calls from restarting the auto timer; a real change
    /// restarts auto timing at zero and restyles the button.
    /// </summary>
    public void SetPlayerAutoEnabled(bool enabled)
    {
        if (_playerAutoEnabled == enabled)
            return;
        _playerAutoEnabled = enabled;
        _playerAutoElapsed = 0f;
        UpdateControlButtonsVisual();
    }

    /// <summary>
    /// Same pattern as SetPlayerAutoEnabled: only a real change resets the step cooldown and
    /// restyles.
    /// </summary>
    public void SetSkipToggleEnabled(bool enabled)
    {
        if (_skipToggleEnabled == enabled)
            return;
        _skipToggleEnabled = enabled;
        _skipStepCooldown = 0f;
        UpdateControlButtonsVisual();
    }

    /// <summary>
    /// Turns skip off only if it is on, then logs the reason; apart from the log line it matches
    /// ResetTemporarySkip.
    /// </summary>
    public void NotifyHardStopSkip(string reason)
    {
        if (!_skipToggleEnabled)
            return;
        _skipToggleEnabled = false;
        _skipStepCooldown = 0f;
        UpdateControlButtonsVisual();
        GameLog.D($"[ContentDialogueBar] Skip 硬停 reason={reason}");
    }

    /// <summary>
    /// Quietly clears the skip toggle with the same cooldown reset, without logging.
    /// </summary>
    public void ResetTemporarySkip()
    {
        if (_skipToggleEnabled)
        {
            _skipToggleEnabled = false;
            _skipStepCooldown = 0f;
            UpdateControlButtonsVisual();
        }
    }

    /// <summary>
    /// The voice-over player is a child of this node on the Master bus. The three buttons start
    /// hidden and only become visible through LayoutDialogueControlBar. Captions are set from the
    /// current toggles before the modal is built.
    /// </summary>
    private void InitDialogueControlsAndBacklog()
    {
        _voPlayer = new AudioStreamPlayer { Name = "DialogueVoiceOverPlayer", Bus = "Master" };
        AddChild(_voPlayer);

        _backlogBtn = CreateDialogueControlButton("DialogueBacklogBtn", "回看(H)", ToggleBacklog);
        _autoToggleBtn = CreateDialogueControlButton("DialogueAutoBtn", "自动", () => SetPlayerAutoEnabled(!_playerAutoEnabled));
        _skipToggleBtn = CreateDialogueControlButton("DialogueSkipBtn", "快进", () => SetSkipToggleEnabled(!_skipToggleEnabled));
        UpdateControlButtonsVisual();
        BuildBacklogModal();
    }

    /// <summary>
    /// Each button is styled with the blue secondary preset at font size 16 and hidden. Activated
    /// is wrapped in a lambda, so onActivated runs with no arguments on each activation.
    /// </summary>
    private OfficialButton CreateDialogueControlButton(string name, string caption, Action onActivated)
    {
        var btn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(_overlayRoot, name, "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(btn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch, false);
        btn.FontSize = 16;
        btn.CaptionText = caption;
        btn.Visible = false;
        btn.Activated += () => onActivated();
        return btn;
    }

    /// <summary>
    /// Build order matters. The scrim is added before the window host, so Godot draws the window on
    /// top of it. The scrim blocks input, and its GuiInput closes the backlog on clicks outside the
    /// window. The window host stops the mouse so clicks inside it do not fall through to the
    /// scrim.
    /// </summary>
    private void BuildBacklogModal()
    {
        _backlogModalRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _backlogModalRoot.Name = "DialogueBacklogModalRoot";
        _backlogModalRoot.MouseFilter = Control.MouseFilterEnum.Stop;
        _backlogModalRoot.Visible = false;
        OfficialSkinPresets.ApplyBox(_backlogModalRoot, 0f, 0f, UIManager.GAME_W, UIManager.GAME_H);
        _overlayRoot.AddChild(_backlogModalRoot);

        _backlogScrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_backlogModalRoot, "BacklogScrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _backlogScrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _backlogScrim.StretchFlag = 3;
        _backlogScrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _backlogScrim.AlphaByte = 156;
        _backlogScrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_backlogScrim, 0f, 0f, UIManager.GAME_W, UIManager.GAME_H);
        _backlogScrim.RefreshVisual();
        _backlogScrim.GuiInput += OnBacklogScrimInput;

        _backlogWindowHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _backlogWindowHost.Name = "BacklogWindowHost";
        _backlogWindowHost.MouseFilter = Control.MouseFilterEnum.Stop;
        _backlogModalRoot.AddChild(_backlogWindowHost);

        OfficialModalHelper.BuildWindowChrome(
            _backlogWindowHost,
            BacklogWindowW,
            BacklogWindowH,
            "对话历史回看",
            CloseBacklog,
            out _backlogTitleLabel,
            192f);

        // List area inside the window: listW = 660 - 2 * 24 = 612 and listH = 500 - 41 - 38 - 6 =
        // 415, which leaves a 38-high footer starting at y = 462.
        float contentX = 24f;
        float contentY = 41f;
        float footerH = 38f;
        float listW = BacklogWindowW - contentX * 2f;
        float listH = BacklogWindowH - contentY - footerH - 6f;
        (_backlogList, _backlogScrollBar) = OfficialModalHelper.CreateScrollListWithBar(
            _backlogWindowHost,
            "BacklogHistory",
            contentX,
            contentY,
            listW,
            listH,
            32f,
            ScrollBarW,
            true);
        // A scroll step of 32 matches the 32 passed as the third size argument to
        // CreateScrollListWithBar.
        _backlogList.ScrollStep = 32;

        // The empty-state hint sits about 42% down the list area: 41 + 415 * 0.42 ≈ 215.
        _backlogEmptyLabel = OfficialModalHelper.CreateRichLabel(
            _backlogWindowHost,
            "BacklogEmptyHint",
            contentX,
            contentY + listH * 0.42f,
            listW,
            28f,
            "暂无对话历史记录",
            16,
            1,
            true,
            0x9AA4B2,
            1);

        float footerY = BacklogWindowH - footerH;
        // The status label is listW - 120 = 492 wide, so it ends at x = 516, before the 104-wide
        // close button at x = 660 - 24 - 104 = 532.
        _backlogStatusLabel = OfficialModalHelper.CreateRichLabel(
            _backlogWindowHost,
            "BacklogStatusLabel",
            contentX,
            footerY + 2f,
            listW - 120f,
            24f,
            string.Empty,
            16,
            0,
            true,
            0xB8C6E0,
            1);
        _backlogCloseFooterBtn = OfficialModalHelper.CreatePresetButton(
            _backlogWindowHost,
            "BacklogCloseFooterBtn",
            "关闭回看",
            BacklogWindowW - contentX - 104f,
            footerY,
            104f,
            28f,
            CloseBacklog,
            false);
        _backlogCloseFooterBtn.FontSize = 16;

        // Layout at build time may run while _gameSize is still zero; LayoutBacklogModal then
        // falls back to the design size.
        LayoutBacklogModal();
    }

    /// <summary>
    /// The scrim is stretched to the clamped game size and the window is centred with at least an 8
    /// px margin. With gw = 1024, wx = round((1024 - 660) / 2) = 182. Once gw drops below 676, the
    /// margin rule pins the window at x = 8.
    /// </summary>
    private void LayoutBacklogModal()
    {
        if (_backlogModalRoot == null || !GodotObject.IsInstanceValid(_backlogModalRoot))
            return;
        float gw = MathF.Min(_gameSize.X > 0 ? _gameSize.X : UIManager.GAME_W, UIManager.GAME_W);
        float gh = MathF.Min(_gameSize.Y > 0 ? _gameSize.Y : UIManager.GAME_H, UIManager.GAME_H);
        OfficialSkinPresets.ApplyBox(_backlogModalRoot, 0f, 0f, gw, gh);
        if (_backlogScrim != null && GodotObject.IsInstanceValid(_backlogScrim))
        {
            OfficialSkinPresets.ApplyBox(_backlogScrim, 0f, 0f, gw, gh);
            _backlogScrim.RefreshVisual();
        }
        if (_backlogWindowHost != null && GodotObject.IsInstanceValid(_backlogWindowHost))
        {
            float wx = MathF.Round(MathF.Max(8f, (gw - BacklogWindowW) * 0.5f));
            float wy = MathF.Round(MathF.Max(8f, (gh - BacklogWindowH) * 0.5f));
            OfficialSkinPresets.ApplyBox(_backlogWindowHost, wx, wy, BacklogWindowW, BacklogWindowH);
        }
    }

    /// <summary>
    /// Does nothing until all three buttons exist and are valid.
    /// </summary>
    private void LayoutDialogueControlBar()
    {
        if (_backlogBtn == null || _autoToggleBtn == null || _skipToggleBtn == null)
            return;
        if (!GodotObject.IsInstanceValid(_backlogBtn)
            || !GodotObject.IsInstanceValid(_autoToggleBtn)
            || !GodotObject.IsInstanceValid(_skipToggleBtn))
            return;

        float gw = MathF.Min(_gameSize.X > 0 ? _gameSize.X : UIManager.GAME_W, UIManager.GAME_W);
        float gh = MathF.Min(_gameSize.Y > 0 ? _gameSize.Y : UIManager.GAME_H, UIManager.GAME_H);
        float boxW = 256f;
        // The strip's right edge follows the dialogue box's right edge minus the scrollbar width,
        // clamped to [264, gw - 8] so all 256 px stay on screen. A box ending at x = 900 gives
        // rightX = 886 and x = 630.
        float rightX = Math.Clamp(_windowBoxRect.End.X - ScrollBarW, boxW + 8f, gw - 8f);
        float x = rightX - boxW;
        bool window = _style == "window";
        // The window style sits 6 px above the box bottom and the other style 8 px; both are
        // clamped so the buttons stay inside the game height.
        float y = window
            ? Math.Clamp(_windowBoxRect.End.Y - ControlBtnH - 6f, 8f, gh - ControlBtnH - 6f)
            : Math.Clamp(_windowBoxRect.End.Y - ControlBtnH - 8f, 8f, gh - ControlBtnH - 8f);

        OfficialSkinPresets.ApplyBox(_backlogBtn, x, y, BacklogBtnW, ControlBtnH);
        OfficialSkinPresets.ApplyBox(_autoToggleBtn, x + BacklogBtnW + ControlBtnGap, y, AutoBtnW, ControlBtnH);
        OfficialSkinPresets.ApplyBox(_skipToggleBtn, x + BacklogBtnW + AutoBtnW + ControlBtnGap * 2f, y, SkipBtnW, ControlBtnH);

        // The buttons show only while dialogue is open and no movie subtitle is active. The
        // closing restyle refreshes the skip caption, which depends on IsCtrlSkipHeld at call
        // time.
        bool show = _open && !_movieSubtitleActive;
        _backlogBtn.Visible = show;
        _autoToggleBtn.Visible = show;
        _skipToggleBtn.Visible = show;
        UpdateControlButtonsVisual();
    }

    /// <summary>
    /// Only hides the buttons; the auto and skip flags are left as they are.
    /// </summary>
    private void HideDialogueControlBar()
    {
        if (_backlogBtn != null && GodotObject.IsInstanceValid(_backlogBtn))
            _backlogBtn.Visible = false;
        if (_autoToggleBtn != null && GodotObject.IsInstanceValid(_autoToggleBtn))
            _autoToggleBtn.Visible = false;
        if (_skipToggleBtn != null && GodotObject.IsInstanceValid(_skipToggleBtn))
            _skipToggleBtn.Visible = false;
    }

    /// <summary>
    /// Restyles all three buttons from scratch on every call, so it is safe to call after any state
    /// change.
    /// </summary>
    private void UpdateControlButtonsVisual()
    {
        if (_backlogBtn != null && GodotObject.IsInstanceValid(_backlogBtn))
            _backlogBtn.CaptionText = _backlogOpen ? "返回(H)" : "回看(H)";
        if (_autoToggleBtn != null && GodotObject.IsInstanceValid(_autoToggleBtn))
        {
            if (_playerAutoEnabled)
            {
                OfficialSkinPresets.StylePresetButton(_autoToggleBtn, "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228", OfficialSkinPresets.GoldButtonPatch, true);
                _autoToggleBtn.FontSize = 16;
                _autoToggleBtn.CaptionText = "自动:开";
            }
            else
            {
                OfficialSkinPresets.StylePresetButton(_autoToggleBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch, false);
                _autoToggleBtn.FontSize = 16;
                _autoToggleBtn.CaptionText = "自动";
            }
        }
        if (_skipToggleBtn != null && GodotObject.IsInstanceValid(_skipToggleBtn))
        {
            // The skip button turns red when the toggle is on or IsCtrlSkipHeld is true. The
            // caption reads "快进:全" when IsCtrlSkipHeld or IsF3TrialModeActive is true and "快进:已读"
            // otherwise. IsF3TrialModeActive alone, with the toggle off and Ctrl not held, leaves
            // the button blue.
            bool shortKey = IsCtrlSkipHeld();
            bool trialOn = IsF3TrialModeActive();
            if (_skipToggleEnabled || shortKey)
            {
                OfficialSkinPresets.StylePresetButton(_skipToggleBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch, false);
                _skipToggleBtn.FontSize = 16;
                _skipToggleBtn.CaptionText = shortKey || trialOn ? "快进:全" : "快进:已读";
            }
            else
            {
                OfficialSkinPresets.StylePresetButton(_skipToggleBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch, false);
                _skipToggleBtn.FontSize = 16;
                _skipToggleBtn.CaptionText = "快进";
            }
        }
    }

    /// <summary>H 键：开/关对话历史模态。</summary>
    public void ToggleBacklog()
    {
        // Dispatches on _backlogOpen, so the same key or button both opens and closes the modal.
        if (_backlogOpen)
            CloseBacklog();
        else
            OpenBacklog();
    }

    /// <summary>
    /// No-op unless dialogue is open and the modal was built. Layout and row rebuild run before the
    /// root becomes visible, so the first shown frame already holds current entries and size.
    /// MoveToFront puts the modal above other children of _overlayRoot.
    /// </summary>
    public void OpenBacklog()
    {
        if (!_open || _backlogModalRoot == null || !GodotObject.IsInstanceValid(_backlogModalRoot))
            return;
        _backlogOpen = true;
        LayoutBacklogModal();
        RebuildBacklogRows();
        _backlogModalRoot.Visible = true;
        _backlogModalRoot.MoveToFront();
        UpdateControlButtonsVisual();
    }

    /// <summary>
    /// Idempotent: repeated calls after the first return early without restyling.
    /// </summary>
    public void CloseBacklog()
    {
        if (!_backlogOpen)
            return;
        _backlogOpen = false;
        if (_backlogModalRoot != null && GodotObject.IsInstanceValid(_backlogModalRoot))
            _backlogModalRoot.Visible = false;
        UpdateControlButtonsVisual();
    }

    /// <summary>
    /// Left or right presses on the scrim close the backlog. Marking the input handled stops later
    /// viewport handlers from also acting on the same click.
    /// </summary>
    private void OnBacklogScrimInput(InputEvent input)
    {
        if (!_backlogOpen)
            return;
        if (input is InputEventMouseButton mb && mb.Pressed
            && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
        {
            CloseBacklog();
            GetViewport()?.SetInputAsHandled();
        }
    }
}
