/*
 * Builds a full-screen tutorial overlay that darkens the screen around a target rectangle, frames
 * the target with a looping focus animation, points at it with a bobbing pointer, and shows a card
 * with an animated spirit figure, text and an optional skip button. The children are created once
 * by EnsureChildren, from either _Ready or the first ShowGuide, whichever runs first. ShowGuide
 * normalizes the style strings. ApplyVisualSpecs then picks assets from those strings, and
 * LayoutForTarget places every child around the target. UpdateTargetRect reruns only the layout.
 * _Process bobs the pointer around the base position that LayoutForTarget stores.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>教程四方压黑遮罩 + 框框 + 箭头指示 + 精灵小人 + 对白卡片 + 跳过按钮。</summary>
[GlobalClass]
public partial class OfficialTutorialGuideOverlay : Control
{
    /// <summary>跳过按钮点击。</summary>
    [Signal]
    public delegate void SkipPressedEventHandler();
    /// <summary>跳过按钮点击回调。</summary>
    public event Action? OnSkipRequested;

    /// <summary>当前引导任务 id。</summary>
    public string CurrentGuideId => _currentGuideId;

    /// <summary>
    /// These four bars surround a rectangular hole over the target, so the darkening never covers
    /// the target itself.
    /// </summary>
    private OfficialNineSlice? _dimTop;
    private OfficialNineSlice? _dimBottom;
    private OfficialNineSlice? _dimLeft;
    private OfficialNineSlice? _dimRight;

    private OfficialFramePlayer? _focusAnim;
    private OfficialFramePlayer? _pointerAnim;

    private Control? _guideCardRoot;
    private OfficialNineSlice? _guideCardBg;
    private OfficialFramePlayer? _spiritAnim;
    private OfficialRichText? _guideText;
    private OfficialButton? _skipBtn;

    private Rect2 _targetRect;
    private string _currentGuideId = string.Empty;
    private string _focusStyle = "focus_ring";
    private string _pointerMode = "arrow_down";
    private string _spiritMood = "normal";
    private string _guideCopy = string.Empty;
    private bool _allowSkip = true;
    /// <summary>
    /// ApplyVisualSpecs sets this and LayoutDimBar reads it, so it must be set before the layout
    /// runs.
    /// </summary>
    private bool _dimMaskEnabled = false;
    /// <summary>
    /// LayoutForTarget clamps and stores this top-left pointer position. _Process adds the bob
    /// offset to it each frame.
    /// </summary>
    private Vector2 _pointerBasePos = Vector2.Zero;
    /// <summary>
    /// ShowGuide resets this, so the bob phase restarts for each new guide.
    /// </summary>
    private float _bobSec;
    private bool _built;

    public override void _Ready()
    {
        // Ignore lets clicks pass through the overlay itself. The skip button is the only child
        // set to Stop.
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorsPreset = (int)LayoutPreset.FullRect;
        // Children already built here means ShowGuide ran before _Ready, so the state it (or a
        // later HideGuide) left is kept.
        bool builtEarly = _built;
        EnsureChildren();
        if (!builtEarly)
        {
            // A freshly built overlay stays hidden and idle until ShowGuide is called.
            Visible = false;
            SetProcess(false);
        }
    }

    public override void _Process(double delta)
    {
        if (!Visible)
            return;

        _bobSec += (float)delta;
        if (_pointerAnim is not null && _pointerAnim.Visible)
        {
            // The amplitude is 4 px and the rate is 5 rad/s, so one full bob takes about 1.26 s.
            float bob = Mathf.Sin(_bobSec * 5f) * 4f;
            // Horizontal arrows bob sideways, with the sign flipped between left and right. Every
            // other mode bobs vertically.
            Vector2 offset = _pointerMode switch
            {
                "arrow_left" => new Vector2(bob, 0f),
                "arrow_right" => new Vector2(-bob, 0f),
                _ => new Vector2(0f, bob),
            };
            // The position is assigned from the base rather than incremented, so the pointer never
            // drifts from repeated frames.
            _pointerAnim.Position = _pointerBasePos + offset;
        }
    }

    /// <summary>显示教程覆盖层。</summary>
    public void ShowGuide(TutorialGuideConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        ShowGuide(
            config.TargetRect,
            config.BubbleText,
            config.FocusStyle,
            config.PointerMode,
            config.SpiritMood,
            config.AllowSkip,
            config.DimMask,
            config.GuideId);
    }

    public void ShowGuide(Rect2 targetRect, string bubbleText, string focusStyle = "focus_ring",
        string pointerMode = "arrow_down", string spiritMood = "normal", bool allowSkip = true,
        bool dimMask = false, string guideId = "")
    {
        EnsureChildren();
        // A null id or text becomes empty, so later reads never see null.
        _currentGuideId = guideId ?? string.Empty;
        _targetRect = targetRect;
        _guideCopy = bubbleText ?? string.Empty;
        // Trimming and lower-casing let a value like " Focus_Small " match the switches in
        // ApplyVisualSpecs and LayoutForTarget. Blank input falls back to the default style.
        _focusStyle = string.IsNullOrWhiteSpace(focusStyle) ? "focus_ring" : focusStyle.Trim().ToLowerInvariant();
        _pointerMode = string.IsNullOrWhiteSpace(pointerMode) ? "arrow_down" : pointerMode.Trim().ToLowerInvariant();
        _spiritMood = string.IsNullOrWhiteSpace(spiritMood) ? "normal" : spiritMood.Trim().ToLowerInvariant();
        _allowSkip = allowSkip;
        _bobSec = 0f;

        // This must run before the layout. The layout reads _dimMaskEnabled and _allowSkip, and it
        // measures the text that SetContent assigns here.
        ApplyVisualSpecs(dimMask);
        LayoutForTarget(targetRect);
        Visible = true;
        SetProcess(true);
    }

    /// <summary>仅更新目标矩形位置，不重播教学文案。</summary>
    public void UpdateTargetRect(Rect2 targetRect)
    {
        // The call is ignored while hidden, so calling it before ShowGuide or after HideGuide does
        // nothing.
        if (!Visible)
            return;
        _targetRect = targetRect;
        LayoutForTarget(targetRect);
    }

    public void HideGuide()
    {
        // Only the id, visibility and processing are reset. The looping animations and the last
        // layout stay as they are until the next ShowGuide.
        _currentGuideId = string.Empty;
        Visible = false;
        SetProcess(false);
    }

    private void EnsureChildren()
    {
        if (_built)
            return;
        _built = true;

        // The bars are added first so they draw beneath the focus frame, the pointer and the card,
        // which are added as later siblings.
        _dimTop = CreateDimMaskBar("TutorialDimTop");
        _dimBottom = CreateDimMaskBar("TutorialDimBottom");
        _dimLeft = CreateDimMaskBar("TutorialDimLeft");
        _dimRight = CreateDimMaskBar("TutorialDimRight");
        AddChild(_dimTop);
        AddChild(_dimBottom);
        AddChild(_dimLeft);
        AddChild(_dimRight);

        // The focus frame stretches to its box (FitToBox) because LayoutForTarget resizes it for
        // each target. The pointer and the spirit keep their fixed sizes.
        _focusAnim = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>("res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _focusAnim.Name = "TutorialFocusAnim";
        _focusAnim.MouseFilter = MouseFilterEnum.Ignore;
        _focusAnim.FitToBox = true;
        _focusAnim.AutoHideOnFinish = false;
        _focusAnim.Loop = true;
        _focusAnim.Fps = 12f;
        AddChild(_focusAnim);

        _pointerAnim = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>("res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _pointerAnim.Name = "TutorialPointerAnim";
        _pointerAnim.MouseFilter = MouseFilterEnum.Ignore;
        _pointerAnim.FitToBox = false;
        _pointerAnim.AutoHideOnFinish = false;
        _pointerAnim.Loop = true;
        _pointerAnim.Fps = 6f;
        AddChild(_pointerAnim);

        // The card root is a plain container. Its children are positioned in card-local
        // coordinates, so moving the root moves the whole card.
        _guideCardRoot = new Control
        {
            Name = "TutorialGuideCardRoot",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_guideCardRoot);

        _guideCardBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _guideCardBg.Name = "TutorialGuideCardBg";
        _guideCardBg.MouseFilter = MouseFilterEnum.Ignore;
        _guideCardBg.BlockInput = false;
        _guideCardBg.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944"));
        _guideCardBg.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _guideCardBg.TileCenter = false;
        _guideCardBg.AlphaByte = 255;
        _guideCardRoot.AddChild(_guideCardBg);

        _spiritAnim = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>("res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _spiritAnim.Name = "TutorialSpiritAnim";
        _spiritAnim.MouseFilter = MouseFilterEnum.Ignore;
        _spiritAnim.FitToBox = false;
        _spiritAnim.AutoHideOnFinish = false;
        _spiritAnim.Loop = true;
        _spiritAnim.Fps = 8f;
        _guideCardRoot.AddChild(_spiritAnim);

        _guideText = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _guideText.Name = "TutorialGuideText";
        _guideText.MouseFilter = MouseFilterEnum.Ignore;
        _guideText.FontSize = 16;
        _guideText.DefaultColorRgb = 0xF5EED8;
        _guideText.EdgeColorRgb = 0x1A120B;
        _guideText.EdgeLen = 1;
        _guideText.LineSpace = 4;
        _guideText.SingleLine = false;
        _guideText.AutoWidth = false;
        _guideText.Interactive = false;
        _guideText.Size = new Vector2(246, 48);
        _guideCardRoot.AddChild(_guideText);

        _skipBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _skipBtn.Name = "TutorialSkipButton";
        // Stop makes the skip button the one part of the overlay that catches mouse input.
        _skipBtn.MouseFilter = MouseFilterEnum.Stop;
        _skipBtn.StretchFlag = 0;
        _skipBtn.PatchMargins = Vector4I.Zero;
        _skipBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/经典风格/tutorial_2022/btn_skip.was"));
        // EnsureChildren builds the button only once, so this handler is subscribed only once.
        _skipBtn.Activated += OnSkipButtonActivated;
        _guideCardRoot.AddChild(_skipBtn);
    }

    private void OnSkipButtonActivated()
    {
        // The Godot signal fires first, then the C# event, so both editor connections and code
        // subscribers are notified.
        EmitSignal(SignalName.SkipPressed);
        OnSkipRequested?.Invoke();
    }

    private static OfficialNineSlice CreateDimMaskBar(string name)
    {
        OfficialNineSlice bar = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        bar.Name = name;
        bar.MouseFilter = MouseFilterEnum.Ignore;
        bar.BlockInput = false;
        bar.StretchFlag = 3;
        bar.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        bar.AlphaByte = 140;
        bar.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296"));
        // Bars start hidden. Only LayoutDimBar makes them visible, and only when dimming is
        // enabled.
        bar.Visible = false;
        return bar;
    }

    private void LayoutDimBar(OfficialNineSlice? bar, float x, float y, float w, float h)
    {
        if (bar == null)
            return;
        // Disabled dimming hides the bar. So does a bar thinner than half a pixel: for a target
        // touching the top edge, hy is 0, so the top bar hides.
        if (!_dimMaskEnabled || w <= 0.5f || h <= 0.5f)
        {
            bar.Visible = false;
            return;
        }
        bar.Visible = true;
        OfficialSkinPresets.ApplyBox(bar, x, y, w, h);
    }

    private void ApplyVisualSpecs(bool dimMask)
    {
        // Unknown style names fall back to the ring asset. The pointer and spirit switches below
        // fall back to their defaults in the same way.
        string focusPath = _focusStyle switch
        {
            "focus_small" => "res://client/assets/经典风格/tutorial_2022/focus_small.was",
            "btn_fx_frame" => "res://client/assets/经典风格/tutorial_2022/btn_fx_frame.was",
            "two_char_frame" => "res://client/assets/经典风格/tutorial_2022/two_char_frame.was",
            _ => "res://client/assets/经典风格/tutorial_2022/focus_ring.was",
        };
        _focusAnim!.PlayLoop(focusPath);

        _dimMaskEnabled = dimMask;

        string pointerPath = _pointerMode switch
        {
            "arrow_up" => "res://client/assets/经典风格/tutorial_2022/arrow_up.was",
            "arrow_left" => "res://client/assets/经典风格/tutorial_2022/arrow_left.was",
            "arrow_right" => "res://client/assets/经典风格/tutorial_2022/arrow_right.was",
            "mouse_right_click" => "res://client/assets/经典风格/tutorial_2022/mouse_right_click.was",
            _ => "res://client/assets/经典风格/tutorial_2022/arrow_down.was",
        };
        _pointerAnim!.PlayLoop(pointerPath);

        string spiritPath = _spiritMood switch
        {
            "happy" => "res://client/assets/经典风格/tutorial_2022/spirit_happy.was",
            "confused" => "res://client/assets/经典风格/tutorial_2022/spirit_confused.was",
            _ => "res://client/assets/经典风格/tutorial_2022/spirit_normal.was",
        };
        _spiritAnim!.PlayLoop(spiritPath);

        _guideText!.SetContent(_guideCopy);
        _skipBtn!.Visible = _allowSkip;
    }

    private void LayoutForTarget(Rect2 targetRect)
    {
        Rect2 viewport = GetViewportRect();
        Vector2 vp = viewport.Size;
        // The viewport may report no real size yet. In that case the layout falls back to
        // 1600x900.
        if (vp.X <= 1f || vp.Y <= 1f)
            vp = new Vector2(1600f, 900f);

        // The padding between the target and the focus frame depends on the frame style: 18 px for
        // the default ring, less for the smaller frames.
        float pad = _focusStyle switch
        {
            "focus_small" => 8f,
            "btn_fx_frame" => 10f,
            "two_char_frame" => 10f,
            _ => 18f,
        };

        // The target is treated as at least 28x24, so a tiny or empty rectangle still gets a
        // visible frame and hole.
        float tw = MathF.Max(28f, targetRect.Size.X);
        float th = MathF.Max(24f, targetRect.Size.Y);
        // The hole extends 2 px past the target and is clamped to the viewport. hx2 and hy2 are
        // clamped to at least hx and hy, so the hole size can't go negative. For example, target
        // (100,50,200,40) in 1600x900 gives a hole from (98,48) to (302,92).
        float hx = Mathf.Clamp(targetRect.Position.X - 2f, 0f, vp.X);
        float hy = Mathf.Clamp(targetRect.Position.Y - 2f, 0f, vp.Y);
        float hx2 = Mathf.Clamp(targetRect.Position.X + tw + 2f, hx, vp.X);
        float hy2 = Mathf.Clamp(targetRect.Position.Y + th + 2f, hy, vp.Y);
        float holeH = MathF.Max(0f, hy2 - hy);

        // Continuing that example: top bar 1600x48, bottom bar at y 92 with height 808, left bar
        // 98x44, right bar from x 302 with width 1298.
        LayoutDimBar(_dimTop, 0f, 0f, vp.X, hy);
        LayoutDimBar(_dimBottom, 0f, hy2, vp.X, MathF.Max(0f, vp.Y - hy2));
        LayoutDimBar(_dimLeft, 0f, hy, hx, holeH);
        LayoutDimBar(_dimRight, hx2, hy, MathF.Max(0f, vp.X - hx2), holeH);

        // The frame is not clamped to the viewport. With pad 18, the example target gets a 236x76
        // frame at (82,32).
        float fw = tw + pad * 2f;
        float fh = th + pad * 2f;
        float fx = targetRect.Position.X - pad;
        float fy = targetRect.Position.Y - pad;
        _focusAnim!.PlayerSize = new Vector2(fw, fh);
        OfficialSkinPresets.ApplyBox(_focusAnim, fx, fy, fw, fh);

        Vector2 pointerSize = _pointerMode switch
        {
            "arrow_left" or "arrow_right" => new Vector2(48f, 31f),
            "mouse_right_click" => new Vector2(24f, 32f),
            _ => new Vector2(31f, 48f),
        };
        float pcx = targetRect.Position.X + tw * 0.5f;
        float pcy = targetRect.Position.Y + th * 0.5f;
        // arrow_down (the default) and mouse_right_click sit centered above the frame. arrow_up
        // sits below it, arrow_left to its right, and arrow_right to its left. Each arrow faces
        // the target.
        _pointerBasePos = _pointerMode switch
        {
            "arrow_up" => new Vector2(pcx - pointerSize.X * 0.5f, fy + fh + 4f),
            "arrow_left" => new Vector2(fx + fw + 6f, pcy - pointerSize.Y * 0.5f),
            "arrow_right" => new Vector2(fx - pointerSize.X - 6f, pcy - pointerSize.Y * 0.5f),
            "mouse_right_click" => new Vector2(pcx - pointerSize.X * 0.5f, fy - pointerSize.Y - 4f),
            _ => new Vector2(pcx - pointerSize.X * 0.5f, fy - pointerSize.Y - 4f),
        };
        // The pointer is kept at least 8 px inside the viewport. Max keeps the clamp range valid
        // when the viewport is smaller than the pointer.
        _pointerBasePos = new Vector2(
            Mathf.Clamp(_pointerBasePos.X, 8f, MathF.Max(8f, vp.X - pointerSize.X - 8f)),
            Mathf.Clamp(_pointerBasePos.Y, 8f, MathF.Max(8f, vp.Y - pointerSize.Y - 8f)));
        OfficialSkinPresets.ApplyBox(_pointerAnim!, _pointerBasePos.X, _pointerBasePos.Y, pointerSize.X, pointerSize.Y);

        Vector2 spiritSize = _spiritMood switch
        {
            "happy" => new Vector2(78f, 106f),
            "confused" => new Vector2(73f, 60f),
            _ => new Vector2(57f, 58f),
        };
        float leftPad = 14f;
        float gap = 10f;
        float rightPad = 16f;
        float textW = 246f;
        // The spirit column is at least 74 px wide, so the text column starts at the same x for
        // the smaller spirit images.
        float spiritColW = MathF.Max(spiritSize.X, 74f);

        _guideText!.CustomMinimumSize = new Vector2(246f, 48f);
        _guideText.Size = new Vector2(246f, 48f);
        // The text is refreshed at its fixed 246x48 box before its content height is read. If
        // Display is null, the box height is used instead.
        _guideText.RefreshText();
        float textH = _guideText.Display?.ContentHeight ?? _guideText.Size.Y;
        float textBlockH = MathF.Max(48f, textH + 8f);
        // With the default spirit this gives 14+74+10+246+16 = 360 px.
        float cardW = leftPad + spiritColW + gap + textW + rightPad;
        // 33 px is reserved under the text for the skip button only when skipping is allowed.
        float cardH = MathF.Max(spiritSize.Y, textBlockH + (_allowSkip ? 33f : 0f));
        float cardHPad = 14f;
        float cardVPad = 14f;
        float cw = cardW;
        float ch = cardH + cardVPad * 2f;
        // When true, the card goes below the frame. That happens for arrow_up, or when there is
        // less than ch+64 px above the frame. For example, ch 109 and fy 32 put the card at
        // fy+fh+56 = 164.
        bool placeAbove = _pointerMode == "arrow_up" || fy < ch + 64f;
        float cx = pcx - cw * 0.5f;
        float cy = placeAbove ? fy + fh + 56f : fy - ch - 56f;
        // Horizontal arrows move the card beside the frame, vertically centered on the target, but
        // only if it fits within a 16 px margin. Otherwise the card keeps its above-or-below
        // placement.
        if (_pointerMode == "arrow_left" && fx + fw + 64f + cw <= vp.X - 16f)
        {
            cx = fx + fw + 64f;
            cy = pcy - ch * 0.5f;
        }
        else if (_pointerMode == "arrow_right" && fx - 64f - cw >= 16f)
        {
            cx = fx - 64f - cw;
            cy = pcy - ch * 0.5f;
        }

        // The card is kept 16 px inside the viewport. Max keeps the range valid on viewports
        // narrower or shorter than the card.
        cx = Mathf.Clamp(cx, 16f, MathF.Max(16f, vp.X - cw - 16f));
        cy = Mathf.Clamp(cy, 16f, MathF.Max(16f, vp.Y - ch - 16f));
        OfficialSkinPresets.ApplyBox(_guideCardRoot!, cx, cy, cw, ch);
        // The background sits at the origin because it is a child of the card root and fills it.
        OfficialSkinPresets.ApplyBox(_guideCardBg!, 0f, 0f, cw, ch);
        // The spirit is vertically centered in the card, but never closer than 6 px to the top.
        OfficialSkinPresets.ApplyBox(
            _spiritAnim!,
            leftPad,
            MathF.Max(6f, (ch - spiritSize.Y) * 0.5f),
            spiritSize.X,
            spiritSize.Y);
        float textX = leftPad + spiritColW + gap;
        OfficialSkinPresets.ApplyBox(_guideText, textX, cardVPad, textW, textBlockH);
        if (_allowSkip)
        {
            // The 95x23 button sits 14 px from the right and 10 px from the bottom. When skipping
            // is off, the button was already hidden in ApplyVisualSpecs and keeps its old
            // position.
            OfficialSkinPresets.ApplyBox(_skipBtn!, cw - 95f - cardHPad, ch - 23f - 10f, 95f, 23f);
        }
    }
}
