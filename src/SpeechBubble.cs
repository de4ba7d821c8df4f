/*
 * Shows a timed chat bubble that follows a target node on screen. Create stores the settings,
 * _Ready builds the text node and an optional skin view, then defers MeasureAndStart, which sizes
 * either a skin frame or a default background around the measured text, places the bubble, raises
 * Measured and starts the life tween. Each frame, _Process tracks the target's screen position
 * plus a head offset, minus a smoothed push-up amount that callers grow through PushUp. The life
 * tween holds, fades and frees the node, and AccelerateDismiss replaces it with a shorter fade.
 */
using System;
using Godot;
using Lordemex.SharedLogic.Wardrobe;
using DORSAREN.UI.OfficialKit;

public partial class SpeechBubble : Node2D
{
    private const float TEXT_WRAP_LIMIT = 100.0f;
    /// <summary>
    /// Default hold time before fading, about 8.33 seconds.
    /// </summary>
    private const float HOLD_SEC = 500f / 60f;
    private const float FADE_SEC = 0.25f;
    private const float FAST_DISMISS_SEC = 0.15f;
    private static readonly Color COLOR_TEXT = ClassicColorRules.WHITE;
    private static readonly Color COLOR_OUTLINE = ClassicColorRules.BLACK;
    private const float PUSH_SLIDE_SPEED = 18.0f;

    public Node2D Target { get; private set; }
    public float HeadOffsetY { get; private set; }
    public bool ScreenSpace { get; private set; }
    /// <summary>
    /// Height of the drawn bubble, set in MeasureAndStart and read by Measured listeners.
    /// </summary>
    public float TotalVisualHeight { get; private set; }
    public bool IsAcceleratingDismiss { get; private set; }
    public bool IsUsingOfficialDefaultBubble => !_usingSkin;
    public bool IsUsingOfficialBubbleSkin => _usingSkin;
    public int EffectiveBubbleEid => _skinChoice.Eid;
    public int EffectiveBubbleHue => _skinChoice.HueDegrees;
    public bool IsMovieMode { get; private set; }

    public int EffectiveFontSize { get; private set; } = 16;
    private string _text = string.Empty;
    private OfficialBubbleFrameSelection.Choice _skinChoice = OfficialBubbleFrameSelection.Empty;
    private float _holdSecOverride = HOLD_SEC;
    private string _tone = "normal";
    private float _bubbleW = 0f;
    private float _bubbleH = 0f;
    /// <summary>
    /// Accumulated upward shift requested through PushUp; _currentPushUpY eases toward it and never
    /// passes it.
    /// </summary>
    private float _targetPushUpY = 0f;
    private float _currentPushUpY = 0f;
    private bool _usingSkin;

    private RichTextDisplay _rt;
    private OfficialBubbleFrameView _skinView;
    private OfficialDefaultChatBubbleBg _defaultBg;
    private Tween _lifeTween;
    public event Action<SpeechBubble> Measured;

    public static SpeechBubble Create(
        Node2D target,
        string text,
        float headOffsetY = -90f,
        bool screenSpace = false,
        OfficialBubbleFrameSelection.Choice? bubbleChoice = null,
        float? holdSeconds = null,
        string tone = "normal",
        bool movieMode = false)
    {
        // A null or blank tone becomes "normal"; otherwise it is trimmed and lower-cased, so "
        // Whisper_Dark " matches "whisper_dark".
        var normalizedTone = string.IsNullOrWhiteSpace(tone) ? "normal".ToLowerInvariant() : tone.Trim().ToLowerInvariant();
        return new SpeechBubble
        {
            Target = target,
            _text = text ?? string.Empty,
            HeadOffsetY = headOffsetY,
            ScreenSpace = screenSpace,
            _skinChoice = bubbleChoice ?? OfficialBubbleFrameSelection.Empty,
            _holdSecOverride = holdSeconds is > 0.2f ? holdSeconds.Value : HOLD_SEC,
            _tone = normalizedTone,
            IsMovieMode = movieMode,
            EffectiveFontSize = 16,
            Visible = target.IsVisibleInTree()
        };
    }

    private Vector2 ResolveTargetScreenPos()
    {
        // Screen-space targets use their canvas transform directly, while world targets are mapped
        // through the follow camera.
        return ScreenSpace ? Target.GetGlobalTransformWithCanvas().Origin : SubViewportToMain(Target.GlobalPosition);
    }

    private float ResolveDynamicHeadOffsetY()
    {
        // Head offsets from world targets are multiplied by camera zoom because SubViewportToMain
        // scales world distances by the same zoom.
        if (!ScreenSpace && Target is CharacterEntity ce)
        {
            float zoom = FollowCamera.Instance?.Zoom.Y ?? 1.0f;
            return ce.GetBubbleHeadTopOffsetY() * zoom;
        }
        if (!ScreenSpace && Target is MovieActorNode mae)
        {
            float zoom = FollowCamera.Instance?.Zoom.Y ?? 1.0f;
            return mae.GetBubbleHeadTopOffsetY() * zoom;
        }
        // Battle units supply an unscaled offset whether or not ScreenSpace is set.
        if (Target is BattleUnitEntity bu)
        {
            return bu.GetBubbleHeadTopOffsetY();
        }
        return HeadOffsetY;
    }

    public void PushUp(float deltaHeight)
    {
        // Non-positive deltas are ignored, and once a fast dismiss has started the bubble stops
        // moving further up.
        if (deltaHeight > 0 && !IsAcceleratingDismiss)
        {
            _targetPushUpY += deltaHeight;
        }
    }

    public override void _Ready()
    {
        _rt = new RichTextDisplay { ZIndex = 5 };
        _rt.SetFont(OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf"));
        _rt.SetFontSize(EffectiveFontSize);
        // Three tones get an alternate text colour; every other tone uses white.
        _rt.SetDefaultColor(_tone is "aftermath_gray" or "aftermath_grey" or "whisper_dark"
            ? OfficialKitAssets.Rgb(0xF5EED8, 255) : COLOR_TEXT);
        _rt.SetOutline(COLOR_OUTLINE, 1);
        _rt.SetShadow(COLOR_OUTLINE, new Vector2I(1, 1));
        _rt.SetInteractive(false);
        AddChild(_rt);

        if (!_skinChoice.IsDefault)
        {
            _skinView = new OfficialBubbleFrameView { Name = "SkinView", ZIndex = 0 };
            AddChild(_skinView);
        }

        // Measurement waits until idle time so it runs after this node and its children are in the
        // tree.
        CallDeferred(nameof(MeasureAndStart));
    }

    public override void _Process(double delta)
    {
        // The bubble frees itself as soon as its target is gone.
        if (Target == null || !GodotObject.IsInstanceValid(Target))
        {
            QueueFree();
            return;
        }
        
        Visible = Target.IsVisibleInTree();

        // 物理滑动：当前高度平滑补偿到目标高度
        if (_currentPushUpY < _targetPushUpY)
        {
            float diff = _targetPushUpY - _currentPushUpY;
            // A gap of half a pixel or less snaps to the target to end the easing.
            if (diff <= 0.5f)
            {
                _currentPushUpY = _targetPushUpY;
            }
            else
            {
                // Exponential smoothing that does not depend on frame rate: at delta 1/60 the
                // factor is 1 - e^-0.3, about 0.26, so a 20 px gap closes by about 5.2 px.
                _currentPushUpY += diff * (1.0f - Mathf.Exp(-PUSH_SLIDE_SPEED * (float)delta));
            }
        }

        // The offset is usually negative, so subtracting the push-up moves the bubble further up
        // the screen.
        Position = ResolveTargetScreenPos() + new Vector2(0f, ResolveDynamicHeadOffsetY() - _currentPushUpY);
    }

    internal static Vector2 SubViewportToMain(Vector2 worldPos)
    {
        var cam = FollowCamera.Instance;
        if (cam is null) return worldPos;
        var camPos = cam.IsInsideTree() ? cam.GetScreenCenterPosition() : cam.GlobalPosition;
        var gr = SceneManager.GetGameRoot();
        var sv = gr as SubViewport;
        var logicalSize = sv != null && sv.Size2DOverrideStretch && sv.Size2DOverride.X > 0 && sv.Size2DOverride.Y > 0
            ? new Vector2(sv.Size2DOverride.X, sv.Size2DOverride.Y)
            : sv != null && sv.Size.X > 0 && sv.Size.Y > 0 ? new Vector2(sv.Size.X, sv.Size.Y) : OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        var containerOrigin = sv?.GetParent() is SubViewportContainer svc && svc.IsInsideTree() ? svc.GlobalPosition : Vector2.Zero;
        // Example: world (120,50), camera centre (100,50), zoom 2 and a 640x360 logical size give
        // (40,0) + (320,180) = (360,180), plus the container origin.
        return (worldPos - camPos) * cam.Zoom + logicalSize * 0.5f + containerOrigin;
    }

    private void MeasureAndStart()
    {
        // The deferred call can arrive after the node has been freed.
        if (!GodotObject.IsInstanceValid(this)) return;
        _rt.SetWidth(TEXT_WRAP_LIMIT);
        _rt.SetText(_text);
        // Width is kept between 1 and the wrap limit; empty text yields a content height of 1 or
        // less, so the font size is used instead.
        float width = Mathf.Clamp(_rt.ContentWidth, 1f, TEXT_WRAP_LIMIT);
        float height = _rt.ContentHeight > 1f ? _rt.ContentHeight : EffectiveFontSize;

        _usingSkin = false;
        // The skin is used only when Configure succeeds; otherwise the default background is
        // drawn.
        if (!_skinChoice.IsDefault && _skinView != null &&
            _skinView.Configure(_skinChoice.Eid, _skinChoice.HueDegrees, height, out Vector2 textOffset))
        {
            _usingSkin = true;
            if (_defaultBg != null && GodotObject.IsInstanceValid(_defaultBg))
                _defaultBg.Visible = false;
            OfficialBubbleFrameCatalog.TryGet(_skinChoice.Eid, out var skinEntry);
            float frameOffX = (skinEntry?.CoordOffX ?? 0) + (skinEntry?.SprOffX ?? 0);
            // When the catalog has no entry, the offsets are 0; negative UpHeightOff values are
            // clamped to 0, so only positive values raise the frame.
            float frameOffY = (skinEntry?.CoordOffY ?? 0) - Math.Max(0, skinEntry?.UpHeightOff ?? 0);
            _skinView.Position = new Vector2(
                -_skinView.BodyWidth * 0.5f + frameOffX,
                -_skinView.BodyHeight - 4f + frameOffY);
            // Centres the text on the skin's text offset.
            _rt.Position = _skinView.Position + textOffset - new Vector2(width * 0.5f, height * 0.5f);
            TotalVisualHeight = _skinView.BodyHeight + 4f + Math.Max(0, skinEntry?.UpHeightOff ?? 0);
        }
        else
        {
            _skinView?.ClearSkin();
            // Padding example: 60x18 text gives a 72x27 rectangle from (-36,-27), centred
            // horizontally with its bottom at the node origin.
            _bubbleW = width + 12f;
            _bubbleH = height + 4f + 5f;
            if (_defaultBg == null || !GodotObject.IsInstanceValid(_defaultBg))
            {
                _defaultBg = new OfficialDefaultChatBubbleBg { Name = "DefaultChatBubbleBg", ZIndex = 0 };
                AddChild(_defaultBg);
            }
            _defaultBg.Visible = true;
            _defaultBg.SetBubbleRect(-_bubbleW * 0.5f, -_bubbleH, _bubbleW, _bubbleH);
            _rt.Position = new Vector2(
                _defaultBg.Position.X + (_defaultBg.Size.X - width) * 0.5f,
                _defaultBg.Position.Y + (_defaultBg.Size.Y - height) * 0.5f);
            TotalVisualHeight = _defaultBg.Size.Y;
        }

        if (Target != null && GodotObject.IsInstanceValid(Target))
            Position = ResolveTargetScreenPos() + new Vector2(0f, ResolveDynamicHeadOffsetY() - _currentPushUpY);
        // Fired before the tween starts, so listeners can push older bubbles up by
        // TotalVisualHeight.
        Measured?.Invoke(this);
        Animate();
    }

    private void Animate()
    {
        // Skipped while a fast dismiss runs, so that fade is not replaced by a full hold.
        if (IsAcceleratingDismiss) return;
        _lifeTween?.Kill();
        _lifeTween = CreateTween();

        // The sequence is a hold, a linear alpha fade from 1 to 0 over FADE_SEC, then freeing the
        // node.
        _lifeTween.TweenInterval(_holdSecOverride);
        _lifeTween.TweenMethod(Callable.From<float>(v => Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, v)), 1f, 0f, FADE_SEC)
                  .SetTrans(Tween.TransitionType.Linear);

        _lifeTween.TweenCallback(Callable.From(QueueFree));
    }

    public void AccelerateDismiss()
    {
        // The flag makes repeat calls no-ops.
        if (IsAcceleratingDismiss || !GodotObject.IsInstanceValid(this)) return;
        IsAcceleratingDismiss = true;

        _lifeTween?.Kill();

        // Starting from the current alpha avoids a jump back to full opacity if the normal fade
        // was already under way.
        float startAlpha = Modulate.A;

        _lifeTween = CreateTween();
        _lifeTween.TweenMethod(Callable.From<float>(v => Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, v)), startAlpha, 0f, FAST_DISMISS_SEC)
                  .SetTrans(Tween.TransitionType.Linear);

        _lifeTween.TweenCallback(Callable.From(QueueFree));
    }
}
