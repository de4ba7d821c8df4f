/*
 * Draws full-screen effects on a canvas layer above the scene: a colored overlay tweened for
 * fades, tone pulses and flashes, a centered text card that a click or key can skip, two
 * camera-offset shakes, and a snapshot-or-overlay cover for scene travel. Play picks an effect by
 * name and awaits it, and every overlay change goes through TweenTo, so only one overlay tween
 * lives at a time. Fade_out and intertitle set this instance as the static ActiveCurtain; fade_in,
 * EndTravel or leaving the tree clear it when this instance holds it. The simple shake is stepped
 * in _Process, while the frame-counted shake and tone are stepped in _PhysicsProcess. A travel
 * runs CoverTravel, then RevealTravel, then EndTravel, which frees the snapshot and resets the
 * overlay.
 */
using System;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.ContentProcess;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 全屏效果层：黑幕淡入淡出、闪白、色调、画面震动、字幕。
/// 转场只提供 source.fade0/source.fade1。
/// </summary>
public sealed partial class ContentScreenFx : CanvasLayer
{
    /// <summary>
    /// Frame-counted tone and shake state. Both are ticked only from _PhysicsProcess, so their
    /// lengths are counted in physics frames rather than seconds.
    /// </summary>
    private readonly SourceTonePlayback _sourceTone = new();
    private readonly SourceScreenShake _sourceShake = new();
    private ColorRect _overlay = null!;
    private OfficialRichText? _intertitleLabel;
    private OfficialRichText? _intertitleHintLabel;
    private OfficialNineSlice? _intertitleClickCatcher;
    /// <summary>
    /// Camera and resting offset captured when the frame-counted shake starts, and restored when it
    /// stops.
    /// </summary>
    private Camera2D? _shakeTarget;
    private Vector2 _shakeOrigin;
    /// <summary>
    /// Smoothed horizontal offset of the frame-counted shake; a nonzero value means the camera is
    /// still displaced and needs restoring.
    /// </summary>
    private float _sourceShakeSmoothX;
    /// <summary>
    /// State of the decaying shake stepped in _Process; _simpleShakeTcs completes when it ends, is
    /// replaced by a new Shake, or the node leaves the tree.
    /// </summary>
    private bool _simpleShakeActive;
    private float _simpleShakeElapsed;
    private float _simpleShakeDuration;
    private float _simpleShakeAmplitude;
    private Camera2D? _simpleShakeTarget;
    private Vector2 _simpleShakeOrigin;
    private TaskCompletionSource? _simpleShakeTcs;
    /// <summary>
    /// Overlay tween in flight; each TweenTo kills it and replaces it.
    /// </summary>
    private Tween? _overlayTween;
    private Tween? _intertitleTween;
    /// <summary>
    /// Completed by a skip click or key. _intertitleWaiting gates both input paths, so input after
    /// the card ends does nothing.
    /// </summary>
    private TaskCompletionSource? _intertitleSkipTcs;
    private bool _intertitleWaiting;
    /// <summary>
    /// Screenshot shown by the source.fade0 cover; while it is set, TransferFade fades it instead
    /// of the overlay.
    /// </summary>
    private TextureRect? _travelSnapshot;

    /// <summary>当前持有全屏黑幕的实例（effect=fade_out/intertitle）。</summary>
    internal static ContentScreenFx? ActiveCurtain { get; private set; }
    /// <summary>
    /// Counts the curtain as opaque from 0.85 alpha, so a fade_out near its end already qualifies;
    /// a freed node or overlay reads as not opaque instead of throwing.
    /// </summary>
    internal bool IsCurtainOpaque
    {
        get
        {
            return GodotObject.IsInstanceValid(this) && IsInsideTree() && Visible
                   && _overlay != null && GodotObject.IsInstanceValid(_overlay) && _overlay.Color.A >= 0.85f;
        }
    }

    public static ContentScreenFx Attach(Node host)
    {
        // Layer 100 draws this canvas layer above lower-numbered layers, so the overlay covers
        // them.
        var fx = new ContentScreenFx { Layer = 100 };
        host.AddChild(fx);
        // The overlay starts as fully transparent black and ignores the mouse, so it never blocks
        // clicks; the anchors stretch it over the whole viewport.
        fx._overlay = new ColorRect
        {
            Color = ClassicColorRules.With(ClassicColorRules.BLACK, 0f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1,
        };
        fx.AddChild(fx._overlay);
        return fx;
    }

    public override void _Process(double delta)
    {
        if (!_simpleShakeActive) return;
        // A camera freed mid-shake ends the shake and releases its awaiter without touching the
        // dead node.
        if (_simpleShakeTarget == null || !GodotObject.IsInstanceValid(_simpleShakeTarget))
        {
            FinishSimpleShake();
            return;
        }
        _simpleShakeElapsed += (float)delta;
        // At the end the camera snaps back to its recorded offset, so no residual offset remains.
        if (_simpleShakeElapsed >= _simpleShakeDuration)
        {
            _simpleShakeTarget.Offset = _simpleShakeOrigin;
            FinishSimpleShake();
            return;
        }
        // Decay is the squared remaining fraction. At half the duration it is 0.25, so amplitude 8
        // keeps x within ±2 px and y within ±1.1 px. Y runs 1.37 times faster than x at 0.55 of
        // the amplitude, so the path is not a straight line. The 0.001 floor guards the division.
        float progress = Mathf.Clamp(_simpleShakeElapsed / MathF.Max(0.001f, _simpleShakeDuration), 0f, 1f);
        float decay = 1f - progress;
        decay *= decay;
        float x = MathF.Sin(_simpleShakeElapsed * 44f) * _simpleShakeAmplitude * decay;
        float y = MathF.Cos(_simpleShakeElapsed * 44f * 1.37f) * (_simpleShakeAmplitude * 0.55f) * decay;
        _simpleShakeTarget.Offset = _simpleShakeOrigin + OfficialSkinPresets.Vec(x, y);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Tone ticks every physics frame; the shake ticks only while it is active.
        _sourceTone.Tick();
        if (_sourceShake.Active)
        {
            _sourceShake.Tick();
            var camera = _shakeTarget;
            if (camera != null && GodotObject.IsInstanceValid(camera))
            {
                // Divides by zoom so the shake keeps its on-screen size: offset 6 at zoom 2 moves
                // the camera 3 world units, which is 6 screen pixels. Zoom is floored at 0.01.
                float offsetInGameSpace = _sourceShake.Offset / MathF.Max(0.01f, camera.Zoom.X);
                // Moves 55% of the way toward the target each frame, which softens jumps between
                // shake steps.
                _sourceShakeSmoothX = Mathf.Lerp(_sourceShakeSmoothX, offsetInGameSpace, 0.55f);
                // Small vertical wobble of 22% of the current horizontal magnitude. It is driven
                // by engine ticks, so it keeps moving even when x holds still.
                float micro = MathF.Sin(Time.GetTicksMsec() * 0.038f) * MathF.Abs(_sourceShakeSmoothX) * 0.22f;
                camera.Offset = _shakeOrigin
                    + OfficialSkinPresets.Vec(_sourceShakeSmoothX, micro);
            }
        }
        else
        {
            var camera = _shakeTarget;
            // Restores the camera once after the shake stops. The nonzero smoothed value marks
            // that the camera was displaced, and zeroing it stops the reset from repeating every
            // frame.
            if (_sourceShakeSmoothX != 0f && camera != null && GodotObject.IsInstanceValid(camera))
                camera.Offset = _shakeOrigin;
            _sourceShakeSmoothX = 0f;
        }
    }

    // ---------------- 字幕 + 按键跳过 ----------------
    public override void _Input(InputEvent @event)
    {
        // Keys count only while a skippable card is waiting; echo events are excluded, so a held
        // key skips once.
        if (!_intertitleWaiting) return;
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && (key.Keycode is Key.Space or Key.Enter or Key.KpEnter))
        {
            // TrySetResult does nothing if the wait already ended or was cancelled.
            _intertitleSkipTcs?.TrySetResult();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _ExitTree()
    {
        // Kills the overlay tween and raises its Finished signal by hand, so any TweenTo awaiting
        // it resumes instead of waiting forever.
        _overlayTween?.Kill();
        _overlayTween?.EmitSignal(Tween.SignalName.Finished);
        CancelIntertitle();
        if (ActiveCurtain == this) ActiveCurtain = null;
        _sourceTone.Clear();
        var camera = _shakeTarget;
        // Offsets are restored only for shakes still running, so a finished shake does not
        // overwrite offsets set since.
        if (camera != null && GodotObject.IsInstanceValid(camera) && _sourceShake.Active)
            camera.Offset = _shakeOrigin;
        if (_simpleShakeActive && _simpleShakeTarget != null && GodotObject.IsInstanceValid(_simpleShakeTarget))
            _simpleShakeTarget.Offset = _simpleShakeOrigin;
        FinishSimpleShake();
    }

    /// <summary>
    /// Takes the source out of the field before completing it, so the field never holds a finished
    /// task; with no shake active this only clears the flag.
    /// </summary>
    private void FinishSimpleShake()
    {
        _simpleShakeActive = false;
        var tcs = _simpleShakeTcs;
        _simpleShakeTcs = null;
        tcs?.TrySetResult();
    }

    // ---------------- 公开效果入口 ----------------
    public async Task PlaySourceShake(int power, int speed, int frames)
    {
        // Only the first of overlapping calls captures the camera and origin. A restart while
        // active keeps the first origin, so the camera returns to its real resting offset.
        if (!_sourceShake.Active)
        {
            _shakeTarget = GetViewport().GetCamera2D();
            if (_shakeTarget != null) _shakeOrigin = _shakeTarget.Offset;
            _sourceShakeSmoothX = 0f;
        }
        _sourceShake.Start(power, speed, frames);
        // The await counts speed physics frames; frames is only passed to Start.
        for (int tick = 0; tick < speed; tick++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        }
    }

    public async Task PlaySourceTone(int r, int g, int b, int gray, int frames, bool wait)
    {
        // Zero or negative frames means 18 physics frames.
        int duration = frames > 0 ? frames : 18;
        _sourceTone.Begin(this, r, g, b, gray, duration);
        // With wait false the call returns at once and the tone keeps running in _PhysicsProcess.
        while (wait && !_sourceTone.Done)
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
    }

    /// <param name="effect">fade_out|fade_in|shake|flash|tone|intertitle</param>
    /// <param name="durationMs">毫秒；&lt;=0 时取 300。</param>
    /// <param name="colorHex">#RRGGBB；空或无效时 fade_out/fade_in 用黑色，其余用白色。</param>
    public async Task Play(string effect, string? colorHex, int durationMs, int strength, string? intertitle = null)
    {
        if (durationMs <= 0) durationMs = 300;
        float sec = durationMs / 1000f;
        Color baseColor = ParseColor(colorHex, effect is "fade_out" or "fade_in" ? ClassicColorRules.BLACK : ClassicColorRules.WHITE);
        switch (effect)
        {
            case "tone":
                // Tone rises to 35% alpha, holds, then falls. For 1000 ms that is 0.38 s up, 0.24
                // s wait and 0.38 s down. Below about 316 ms the 0.12 s floors make the whole
                // pulse longer than requested.
                _overlayTween?.Kill();
                float holdSeconds = MathF.Max(0.12f, sec * 0.38f);
                float delaySeconds = MathF.Max(0f, sec * 0.24f);
                float releaseSeconds = MathF.Max(0.12f, sec * 0.38f);
                _overlay.Color = ClassicColorRules.With(baseColor, 0f);
                await TweenTo(ClassicColorRules.With(baseColor, 0.35f), holdSeconds);
                // Delays of 10 ms or less skip the timer. The timer keeps counting while the tree
                // is paused.
                if (delaySeconds > 0.01f)
                    await ToSignal(GetTree().CreateTimer(delaySeconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
                await TweenTo(ClassicColorRules.With(baseColor, 0f), releaseSeconds);
                break;
            case "shake":
                // Nonpositive strength means 8 pixels.
                await Shake(sec, strength <= 0 ? 8 : strength);
                break;
            case "fade_out":
                // The curtain is claimed before the fade starts, so this instance already holds it
                // during the fade.
                ActiveCurtain = this;
                await TweenTo(ClassicColorRules.With(baseColor, 1f), sec);
                if (!string.IsNullOrWhiteSpace(intertitle))
                    await ShowIntertitleAsync(intertitle!);
                break;
            case "fade_in":
                // Hides the card without awaiting it. The overlay is forced opaque first, so the
                // fade starts from full cover even without a preceding fade_out.
                HideIntertitleAnimated(sec);
                _overlay.Color = ClassicColorRules.With(baseColor, 1f);
                await TweenTo(ClassicColorRules.With(baseColor, 0f), sec);
                // Releases the curtain only if this instance still holds it.
                if (ActiveCurtain == this) ActiveCurtain = null;
                break;
            case "intertitle":
                if (!string.IsNullOrWhiteSpace(intertitle))
                {
                    // Blank text does nothing and does not claim the curtain.
                    ActiveCurtain = this;
                    await ShowIntertitleAsync(intertitle!);
                }
                break;
            case "flash":
                _overlayTween?.Kill();
                // Flash jumps to 85% alpha and fades over 70% of the duration; the 300 ms default
                // gives 0.21 s.
                _overlay.Color = ClassicColorRules.With(baseColor, 0.85f);
                await TweenTo(ClassicColorRules.With(baseColor, 0f), sec * 0.7f);
                break;
        }
    }

    private async Task TweenTo(Color target, float dur)
    {
        // Only one overlay tween runs at a time. The killed tween is replaced by the new target,
        // and its awaiter is released.
        _overlayTween?.Kill();
        _overlayTween?.EmitSignal(Tween.SignalName.Finished);
        _overlayTween = CreateTween();
        _overlayTween.TweenProperty(_overlay, "color", target, dur)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        await ToSignal(_overlayTween, Tween.SignalName.Finished);
    }

    /// <summary>全屏字幕：到时自动继续（默认 2.4s），或点击画面/空格/回车跳过。</summary>
    public async Task ShowIntertitleAsync(string text, float autoSeconds = 2.4f, bool allowClickSkip = true)
    {
        // A new card ends the previous card's wait: its skip task is cancelled, and the earlier
        // Task.WhenAny completes with that cancelled task.
        _intertitleTween?.Kill();
        _intertitleSkipTcs?.TrySetCanceled();
        _intertitleSkipTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _intertitleWaiting = allowClickSkip;
        // Checked before ??= fills the field, so the GuiInput handler below is attached only when
        // the field was empty or its node invalid, not on every card.
        var firstClickCatcherCreation = _intertitleClickCatcher == null
            || !GodotObject.IsInstanceValid(_intertitleClickCatcher);
        _intertitleClickCatcher ??= OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            this,
            "IntertitleClickCatcher",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _intertitleClickCatcher.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _intertitleClickCatcher.StretchFlag = 3;
        _intertitleClickCatcher.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _intertitleClickCatcher.AlphaByte = 0; // 透明，只用于吸收输入。
        // The catcher spans the full game area and is shown and blocking only when skipping is
        // allowed.
        _intertitleClickCatcher.BlockInput = allowClickSkip;
        _intertitleClickCatcher.MouseDefaultCursorShape = allowClickSkip
            ? Control.CursorShape.PointingHand
            : Control.CursorShape.Arrow;
        OfficialSkinPresets.ApplyBox(
            _intertitleClickCatcher,
            0,
            0,
            UIManager.GAME_W,
            UIManager.GAME_H);
        _intertitleClickCatcher.RefreshVisual();
        _intertitleClickCatcher.Visible = allowClickSkip;
        if (firstClickCatcherCreation)
            _intertitleClickCatcher.GuiInput += ev =>
            {
                // A left or right press completes the skip; the waiting flag keeps clicks after
                // the card ends from doing anything.
                if (!_intertitleWaiting) return;
                if (ev is InputEventMouseButton mb && mb.Pressed
                    && mb.ButtonIndex is MouseButton.Left or MouseButton.Right)
                {
                    _intertitleSkipTcs?.TrySetResult();
                    _intertitleClickCatcher?.GetViewport()?.SetInputAsHandled();
                }
            };
        _intertitleLabel ??= OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
            this, "FadeIntertitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _intertitleLabel.FontSize = 24;
        _intertitleLabel.DefaultColorRgb = 0xFFD966;
        _intertitleLabel.EdgeColorRgb = 0x1A120B;
        _intertitleLabel.EdgeLen = 1;
        _intertitleLabel.AlignMode = 1; // 内容居中。
        _intertitleLabel.SingleLine = false;
        _intertitleLabel.Interactive = false;
        _intertitleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        // 文本块：LEFT=72,TOP=36,WIDTH=Width-144,HEIGHT=Height-72
        _intertitleLabel.BoundHeight = UIManager.GAME_H - 72;
        _intertitleLabel.VerticalBoundAlign = 1;
        // Width has a floor of 280 on a narrow game area.
        OfficialSkinPresets.ApplyBox(_intertitleLabel, 72, 36, MathF.Max(280, UIManager.GAME_W - 144), UIManager.GAME_H - 72);
        _intertitleLabel.SetContent(text.Trim());
        // The text starts transparent and fades in through the tween below.
        _intertitleLabel.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        _intertitleLabel.Visible = true;
        _intertitleHintLabel ??= OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
            this, "FadeIntertitleHint", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _intertitleHintLabel.FontSize = 16;
        _intertitleHintLabel.DefaultColorRgb = 0xF5EED8;
        _intertitleHintLabel.EdgeColorRgb = 0x1A120B;
        _intertitleHintLabel.EdgeLen = 1;
        _intertitleHintLabel.AlignMode = 1;
        _intertitleHintLabel.SingleLine = true;
        _intertitleHintLabel.Interactive = false;
        _intertitleHintLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        _intertitleHintLabel.BoundHeight = 24;
        // The hint sits in a 24-high row whose top is 78 above the bottom edge, within the same
        // side margins as the text.
        OfficialSkinPresets.ApplyBox(
            _intertitleHintLabel,
            72,
            UIManager.GAME_H - 54 - 24,
            MathF.Max(280, UIManager.GAME_W - 144),
            24);
        _intertitleHintLabel.SetContent("点击屏幕继续");
        _intertitleHintLabel.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        _intertitleHintLabel.Visible = allowClickSkip;
        // Parallel, so the text (to full alpha over 0.45 s) and the hint (to 72% over 0.55 s) fade
        // in together.
        _intertitleTween = CreateTween().SetParallel(true);
        _intertitleTween.TweenProperty(_intertitleLabel, "modulate:a", 1f, 0.45)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        if (allowClickSkip)
        {
            _intertitleTween.TweenProperty(_intertitleHintLabel, "modulate:a", 0.72f, 0.55)
                .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        }

        // Auto-advance takes at least 0.6 s. The timer starts now, so the fade-in counts toward
        // it.
        var wait = WaitAutoAdvanceAsync(MathF.Max(0.6f, autoSeconds));
        // Whichever ends first wins. A cancelled skip task also ends the wait without throwing,
        // because WhenAny does not rethrow.
        if (allowClickSkip) await Task.WhenAny(wait, _intertitleSkipTcs.Task);
        else await wait;
        // The click layer and hint are hidden, but the text stays visible at full alpha until
        // HideIntertitleAnimated or CancelIntertitle removes it.
        _intertitleWaiting = false;
        if (_intertitleClickCatcher != null && GodotObject.IsInstanceValid(_intertitleClickCatcher))
        {
            _intertitleClickCatcher.BlockInput = false;
            _intertitleClickCatcher.Visible = false;
            _intertitleClickCatcher.RefreshVisual();
        }
        if (_intertitleHintLabel != null && GodotObject.IsInstanceValid(_intertitleHintLabel))
            _intertitleHintLabel.Visible = false;
        if (_intertitleLabel != null && GodotObject.IsInstanceValid(_intertitleLabel))
            _intertitleLabel.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 1f);
        _intertitleSkipTcs = null;
    }

    private async Task WaitAutoAdvanceAsync(float seconds)
    {
        // Outside the tree there is no SceneTree to create a timer, so the wait ends at once.
        if (!IsInsideTree()) return;
        await ToSignal(GetTree().CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>fade_in 时收起字幕：点击层与提示立即隐藏，字幕淡出后隐藏。</summary>
    public void HideIntertitleAnimated(float dur)
    {
        _intertitleWaiting = false;
        // Ends a pending wait as a normal skip rather than a cancellation.
        _intertitleSkipTcs?.TrySetResult();
        _intertitleSkipTcs = null;
        if (_intertitleClickCatcher != null && GodotObject.IsInstanceValid(_intertitleClickCatcher))
        {
            _intertitleClickCatcher.BlockInput = false;
            _intertitleClickCatcher.Visible = false;
            _intertitleClickCatcher.RefreshVisual();
        }
        if (_intertitleHintLabel != null && GodotObject.IsInstanceValid(_intertitleHintLabel))
            _intertitleHintLabel.Visible = false;
        // Without a visible label there is nothing to fade.
        if (_intertitleLabel == null || !GodotObject.IsInstanceValid(_intertitleLabel)
            || !_intertitleLabel.Visible) return;
        _intertitleTween?.Kill();
        var label = _intertitleLabel;
        _intertitleTween = CreateTween();
        // The fade lasts at least 0.15 s.
        _intertitleTween.TweenProperty(label, "modulate:a", 0f, MathF.Max(0.15f, dur))
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _intertitleTween.TweenCallback(Callable.From(() =>
        {
            // Uses the captured label and checks it is still valid, because the node may be freed
            // before the tween ends.
            if (GodotObject.IsInstanceValid(label)) label.Visible = false;
        }));
    }

    /// <summary>
    /// Unlike HideIntertitleAnimated, this cancels the pending wait and hides the text at once,
    /// with no fade.
    /// </summary>
    internal void CancelIntertitle()
    {
        _intertitleWaiting = false;
        _intertitleSkipTcs?.TrySetCanceled();
        _intertitleSkipTcs = null;
        _intertitleTween?.Kill();
        if (_intertitleClickCatcher != null && GodotObject.IsInstanceValid(_intertitleClickCatcher))
        {
            _intertitleClickCatcher.BlockInput = false;
            _intertitleClickCatcher.Visible = false;
            _intertitleClickCatcher.RefreshVisual();
        }
        if (_intertitleHintLabel != null && GodotObject.IsInstanceValid(_intertitleHintLabel))
            _intertitleHintLabel.Visible = false;
        if (_intertitleLabel != null && GodotObject.IsInstanceValid(_intertitleLabel))
            _intertitleLabel.Visible = false;
    }

    /// <summary>相机偏移衰减震动；没有相机时只等待时长。</summary>
    private async Task Shake(float dur, int pixels)
    {
        var cam = GetViewport().GetCamera2D();
        if (cam == null)
        {
            await ToSignal(GetTree().CreateTimer(dur, true, false, false), SceneTreeTimer.SignalName.Timeout);
            return;
        }
        // A new shake first restores the previous shake's camera and releases its awaiter, so
        // offsets never stack.
        if (_simpleShakeActive && _simpleShakeTarget != null && GodotObject.IsInstanceValid(_simpleShakeTarget))
            _simpleShakeTarget.Offset = _simpleShakeOrigin;
        FinishSimpleShake();

        _simpleShakeTarget = cam;
        _simpleShakeOrigin = cam.Offset;
        // Amplitude is at least 1 px and duration at least 0.05 s.
        _simpleShakeAmplitude = MathF.Max(1f, pixels);
        _simpleShakeDuration = MathF.Max(0.05f, dur);
        _simpleShakeElapsed = 0f;
        _simpleShakeActive = true;
        _simpleShakeTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes from _Process when time runs out, from a later Shake, or from _ExitTree.
        await _simpleShakeTcs.Task;
    }

    private static Color ParseColor(string? hex, Color fallback)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            // If FromHtml throws, the fallback color is used.
            try { return Color.FromHtml(hex); } catch { }
        }
        return fallback;
    }

    // ---------------- 转场幕布 ----------------
    public async Task CoverTravel(string transition)
    {
        switch (transition)
        {
            case "source.fade0":
                // Waits until the frame has been drawn, so the viewport texture holds the finished
                // frame before it is copied.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using (var image = GetViewport().GetTexture().GetImage())
                {
                    // A missing capture throws instead of covering with nothing.
                    if (image == null || image.IsEmpty())
                        throw new InvalidOperationException("travel.snapshot_missing: 当前渲染视口没有截图");
                    _travelSnapshot = ClassicPanelTemplate.TexRect();
                    _travelSnapshot.Name = "ContentTravelSnapshot";
                    _travelSnapshot.Texture = ImageTexture.CreateFromImage(image);
                    _travelSnapshot.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                    _travelSnapshot.MouseFilter = Control.MouseFilterEnum.Ignore;
                    // It is added after the overlay, so it draws above the overlay, stretched over
                    // the full rect.
                    AddChild(_travelSnapshot);
                    _travelSnapshot.SetAnchorsAndOffsetsPreset(
                        Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize, 0);
                    GameLog.I($"[ContentTravelFX] cover transition={transition} frames=0 snapshot={image.GetWidth()}x{image.GetHeight()}");
                }
                break;
            case "source.fade1":
                // Starts clear and steps the overlay to opaque white over 15 physics frames.
                _overlay.Color = ClassicColorRules.TRANSPARENT;
                await TransferFade(15, true);
                GameLog.I($"[ContentTravelFX] cover transition={transition} frames=15");
                break;
            default:
                GameLog.I($"[ContentTravelFX] cover transition={transition} frames=0");
                break;
        }
    }

    public async Task RevealTravel(string transition)
    {
        // Fades the remaining cover out over 25 physics frames; other transitions reveal at once.
        if (transition is "source.fade0" or "source.fade1")
            await TransferFade(25, false);
        GameLog.I($"[ContentTravelFX] reveal transition={transition} frames={(transition == "source.fade2" ? 0 : 25)}");
    }

    private async Task TransferFade(int frames, bool covering)
    {
        for (int frame = 1; frame <= frames; frame++)
        {
            // Integer math: with 15 frames, frame 1 gives 17/255 and frame 15 gives 255. Covering
            // ends fully opaque and revealing ends at exactly 0, and the first step is already off
            // the start value.
            int amount = 255 * frame / frames;
            float alpha = (covering ? amount : 255 - amount) / 255f;
            // The snapshot fades through its modulate. Without a snapshot, the overlay becomes
            // white at that alpha.
            if (_travelSnapshot != null)
                _travelSnapshot.Modulate = new Color(1, 1, 1, alpha);
            else
                _overlay.Color = new Color(1, 1, 1, alpha);
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        }
    }

    public void EndTravel()
    {
        // Runs after RevealTravel: drops any card, releases the curtain if this instance holds it,
        // frees the snapshot and returns the overlay to the transparent black that Attach set.
        CancelIntertitle();
        if (ActiveCurtain == this) ActiveCurtain = null;
        _travelSnapshot?.QueueFree();
        _travelSnapshot = null;
        _overlay.Color = ClassicColorRules.With(ClassicColorRules.BLACK, 0f);
    }
}
