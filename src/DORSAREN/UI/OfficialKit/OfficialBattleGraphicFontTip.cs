/*
 * Shows one short battle text line on a tinted nine-slice badge, with a shadow copy of the text
 * drawn one pixel below the main text, and floats it over time until it removes itself. Text and
 * tone changes go through RefreshTip, which measures the text, sizes the badge around it and
 * recenters both labels. StartPlayback records the anchor and timing and turns on per-frame
 * processing. It may be called before the node is ready, in which case _Ready applies the stored
 * state. Each frame, _Process turns elapsed microseconds into scaled 60-per-second ticks, moves
 * the badge, and frees it at its tick lifetime or absolute deadline.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 战斗战报图形化提示（回蓝 / 回气血 / 最大气血），对齐官服 <c>CTip</c> 的
/// 半透明底板 + 阴影文字 + 上下浮动。
/// </summary>
[GlobalClass]
public partial class OfficialBattleGraphicFontTip : Control
{
    /// <summary>与官服 CTip 默认生命周期（约 1 秒）对齐。</summary>
    public const int DefaultLifeTicks = 60;

    /// <summary>准备时间（ticks）。</summary>
    public const int DefaultMotionWaitTicks = 8;

    /// <summary>单段位移时间（ticks）。</summary>
    public const int DefaultMotionStepTicks = 10;

    /// <summary>上浮高度（像素）。</summary>
    public const float DefaultMotionHeightPx = 30f;

    private string _tipText = "+120 MP";
    private BattleGraphicTipTone _tone = BattleGraphicTipTone.Neutral;

    /// <summary>
    /// Playback parameters are overwritten and clamped by StartPlayback; these defaults apply only
    /// until then.
    /// </summary>
    private int _lifeTicks = DefaultLifeTicks;
    private int _motionWaitTicks = DefaultMotionWaitTicks;
    private int _motionStepTicks = DefaultMotionStepTicks;
    private float _motionHeight = DefaultMotionHeightPx;
    private float _speedMultiplier = 1f;

    private OfficialNineSlice? _badgeBg;
    private OfficialRichText? _shadowLabel;
    private OfficialRichText? _glyphLabel;
    /// <summary>
    /// Guards against re-entry: RefreshTip returns at once if it is already running, and the
    /// property setters skip refreshing while it runs.
    /// </summary>
    private bool _inRefresh;
    /// <summary>
    /// Set only by StartPlayback. _Ready and _Process read it to decide whether the badge animates.
    /// </summary>
    private bool _playing;
    private bool _enableMotion;
    private Vector2 _anchorPos;
    private float _stackOffsetY;
    /// <summary>
    /// Start of the elapsed-time measurement in engine microseconds. An _expireAtUsec of zero means
    /// no absolute deadline, so only the tick lifetime applies.
    /// </summary>
    private ulong _startUsec;
    private ulong _expireAtUsec;

    [Export]
    public string TipText
    {
        get => _tipText;
        set
        {
            // Null becomes empty, and an ordinal-equal value returns early, so assigning the same
            // text causes no relayout.
            var next = value ?? string.Empty;
            if (string.Equals(_tipText, next, StringComparison.Ordinal))
            {
                return;
            }

            _tipText = next;
            // Before the node is ready the value is only stored; the RefreshTip call in _Ready
            // applies it later.
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshTip();
            }
        }
    }

    [Export]
    public BattleGraphicTipTone Tone
    {
        get => _tone;
        set
        {
            if (_tone == value)
            {
                return;
            }

            _tone = value;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshTip();
            }
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshTip();
        // Processing is enabled here only when StartPlayback ran before the node was ready. The
        // badge is then placed at tick zero so it does not appear for a frame at its default
        // position.
        SetProcess(_playing);
        if (_playing)
        {
            UpdatePlaybackPosition(0);
        }
    }

    /// <summary>
    /// Sets text and tone together and refreshes once, rather than once per property setter.
    /// </summary>
    public void Configure(string text, BattleGraphicTipTone tone)
    {
        _tipText = text ?? string.Empty;
        _tone = tone;
        if (IsNodeReady())
        {
            RefreshTip();
        }
    }

    /// <summary>
    /// A non-empty tag wins over the text: it is trimmed and lowercased, so " MP " matches "mp" and
    /// gives MpBlue. Otherwise the text is scanned: the two cannot-revive phrases are checked
    /// before the injury and upper-limit phrases, so text containing both kinds gives Alert.
    /// </summary>
    public static BattleGraphicTipTone ResolveTone(string colorTag, string text)
    {
        var tag = (colorTag ?? string.Empty).Trim().ToLowerInvariant();
        if (tag is "blue" or "mp" or "cyan")
        {
            return BattleGraphicTipTone.MpBlue;
        }

        if (tag is "wound" or "max_hp" or "orange")
        {
            return BattleGraphicTipTone.MaxHpWound;
        }

        if (tag is "red" or "alert" or "gold" or "warning")
        {
            return BattleGraphicTipTone.Alert;
        }

        var t = text ?? string.Empty;
        if (t.Contains("无法复活", StringComparison.Ordinal) || t.Contains("禁复活", StringComparison.Ordinal))
        {
            return BattleGraphicTipTone.Alert;
        }

        if (t.Contains("伤势", StringComparison.Ordinal) || t.Contains("上限", StringComparison.Ordinal))
        {
            return BattleGraphicTipTone.MaxHpWound;
        }

        return BattleGraphicTipTone.Neutral;
    }

    /// <summary>
    /// 在播放层启动一条图形化提示（与技能 tip 同一条上浮堆栈）。
    /// </summary>
    public void StartPlayback(
        Vector2 anchorScreenPos,
        int lifeTicks = DefaultLifeTicks,
        ulong startUsec = 0UL,
        float speedMultiplier = 1f,
        bool enableMotion = true,
        int motionWaitTicks = DefaultMotionWaitTicks,
        int motionStepTicks = DefaultMotionStepTicks,
        float motionHeight = DefaultMotionHeightPx,
        ulong expireAtUsec = 0UL)
    {
        _anchorPos = anchorScreenPos;
        // A lifetime of zero or less falls back to 60 ticks.
        _lifeTicks = lifeTicks > 0 ? lifeTicks : DefaultLifeTicks;
        // The speed is floored at 0.01 so elapsed ticks always advance; zero or a negative speed
        // would freeze the tip forever.
        _speedMultiplier = MathF.Max(0.01f, speedMultiplier);
        // A start time of 0 means start now.
        _startUsec = startUsec > 0UL ? startUsec : Godot.Time.GetTicksUsec();
        _expireAtUsec = expireAtUsec;
        _enableMotion = enableMotion;
        _motionWaitTicks = Math.Max(0, motionWaitTicks);
        _motionStepTicks = Math.Max(1, motionStepTicks);
        _motionHeight = MathF.Max(0f, motionHeight);
        _playing = true;

        // When the node is not yet ready, _Ready performs these steps.
        if (IsNodeReady())
        {
            RefreshTip();
            UpdatePlaybackPosition(0);
            SetProcess(true);
        }
    }

    /// <summary>
    /// The offset is added after the motion offset, letting a caller push several tips apart. It is
    /// reapplied at the current elapsed time so the badge moves without waiting for the next frame.
    /// </summary>
    public void SetStackOffsetY(float offsetY)
    {
        _stackOffsetY = offsetY;
        if (_playing && IsNodeReady())
        {
            UpdatePlaybackPosition(ComputeElapsedTicks(Godot.Time.GetTicksUsec()));
        }
    }

    public override void _Process(double delta)
    {
        if (!_playing)
        {
            return;
        }

        var nowUsec = Godot.Time.GetTicksUsec();
        // The absolute deadline is checked before the tick lifetime, and either one frees the
        // node.
        if (_expireAtUsec > 0 && nowUsec >= _expireAtUsec)
        {
            QueueFree();
            return;
        }

        var elapsed = ComputeElapsedTicks(nowUsec);
        // For example, at speed 2, after 0.5 s the elapsed value is 60 ticks, which reaches the
        // default lifetime and frees the node.
        if (elapsed >= _lifeTicks)
        {
            QueueFree();
            return;
        }

        UpdatePlaybackPosition(elapsed);
    }

    /// <summary>
    /// Restyles both labels for the current tone, measures the main label, then sizes the badge and
    /// the control from that measurement. Position depends on size, so an active playback is
    /// repositioned at the end.
    /// </summary>
    public void RefreshTip()
    {
        if (_inRefresh)
        {
            return;
        }

        _inRefresh = true;
        try
        {
            EnsureChildren();
            ResolvePalette(_tone, out var textRgb, out var edgeRgb, out var badgeRgb);

            var fontPath = OfficialBattleSkillTip.ResolveSkillTipFontPath();
            const int fontSize = 16;

            // The shadow uses the edge color as its fill at alpha 220 and sits one pixel lower,
            // which gives the drop-shadow look.
            _shadowLabel!.FontPath = fontPath;
            _shadowLabel.FontSize = fontSize;
            _shadowLabel.DefaultColorRgb = edgeRgb;
            _shadowLabel.EdgeColorRgb = edgeRgb;
            _shadowLabel.EdgeLen = 2;
            _shadowLabel.AlphaByte = 220;
            _shadowLabel.SingleLine = true;
            _shadowLabel.AutoWidth = true;
            _shadowLabel.AlignMode = 1;
            _shadowLabel.SetContent(_tipText);

            _glyphLabel!.FontPath = fontPath;
            _glyphLabel.FontSize = fontSize;
            _glyphLabel.DefaultColorRgb = textRgb;
            _glyphLabel.EdgeColorRgb = edgeRgb;
            _glyphLabel.EdgeLen = 2;
            _glyphLabel.AlphaByte = 255;
            _glyphLabel.SingleLine = true;
            _glyphLabel.AutoWidth = true;
            _glyphLabel.AlignMode = 1;
            _glyphLabel.SetContent(_tipText);

            // When the label reports no usable size, the size is estimated. For example, "+120 MP"
            // has 7 characters, giving a width of max(28, 98) = 98 and a fixed height of 18.
            var glyphW = _glyphLabel.Display != null && _glyphLabel.Display.ContentWidth > 1f
                ? _glyphLabel.Display.ContentWidth
                : MathF.Max(28f, _tipText.Length * 14f);
            var glyphH = _glyphLabel.Display != null && _glyphLabel.Display.ContentHeight > 1f
                ? _glyphLabel.Display.ContentHeight
                : 18f;

            // The badge adds 16 px of width and 4 px of height, with minimums of 46 by 22. Text 60
            // by 18 gives a 76 by 22 badge and a text offset of (8, 2).
            var badgeW = MathF.Ceiling(MathF.Max(46f, glyphW + 16f));
            var badgeH = MathF.Ceiling(MathF.Max(22f, glyphH + 4f));

            _badgeBg!.TintRgb = badgeRgb;
            _badgeBg.AlphaByte = 195;
            OfficialSkinPresets.ApplyBox(_badgeBg, 0f, 0f, badgeW, badgeH);
            _badgeBg.RefreshVisual();

            var textOffsetX = MathF.Round((badgeW - glyphW) * 0.5f);
            var textOffsetY = MathF.Round((badgeH - glyphH) * 0.5f);
            _shadowLabel.Position = OfficialSkinPresets.Vec(textOffsetX, textOffsetY + 1f);
            _glyphLabel.Position = OfficialSkinPresets.Vec(textOffsetX, textOffsetY);

            var size = OfficialSkinPresets.Vec(badgeW, badgeH);
            // Both sizes are set so the centering in UpdatePlaybackPosition uses the new badge
            // size.
            CustomMinimumSize = size;
            Size = size;

            if (_playing)
            {
                UpdatePlaybackPosition(ComputeElapsedTicks(Godot.Time.GetTicksUsec()));
            }
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private static void ResolvePalette(
        BattleGraphicTipTone tone,
        out int textRgb,
        out int edgeRgb,
        out int badgeRgb)
    {
        switch (tone)
        {
            case BattleGraphicTipTone.MpBlue:
                textRgb = 0x7FD4FF;
                edgeRgb = 0x082654;
                badgeRgb = 0x103B78;
                break;
            case BattleGraphicTipTone.MaxHpWound:
                textRgb = 0xFFD9A0;
                edgeRgb = 0x5C1208;
                badgeRgb = 0x4A1812;
                break;
            case BattleGraphicTipTone.Alert:
                textRgb = 0xFFE680;
                edgeRgb = 0x5C0E0E;
                badgeRgb = 0x521212;
                break;
            default:
                textRgb = 0xFFFFFF;
                edgeRgb = 0x102244;
                badgeRgb = 0x142A4E;
                break;
        }
    }

    /// <summary>
    /// A clock reading before the start counts as zero. For example, 500000 µs gives 30 ticks, and
    /// at speed 1.5 that becomes 45.
    /// </summary>
    private double ComputeElapsedTicks(ulong nowUsec)
    {
        var elapsedUsec = nowUsec > _startUsec ? nowUsec - _startUsec : 0UL;
        var localTicks = elapsedUsec / 1_000_000d * 60d;
        return localTicks * _speedMultiplier;
    }

    /// <summary>
    /// Centers the badge on the anchor, then adds the motion and stack offsets to Y and rounds to
    /// whole pixels.
    /// </summary>
    private void UpdatePlaybackPosition(double elapsedTicks)
    {
        var yOffset = _enableMotion
            ? OfficialBattleSkillTip.EvaluateUpDownMotion(elapsedTicks, _motionWaitTicks, _motionStepTicks, _motionHeight)
            : 0f;

        Position = OfficialSkinPresets.Vec(
            MathF.Round(_anchorPos.X - Size.X * 0.5f),
            MathF.Round(_anchorPos.Y - Size.Y * 0.5f + yOffset + _stackOffsetY));
    }

    /// <summary>
    /// Called from both _Ready and RefreshTip; the null checks create each child only once.
    /// Per-tone styling is reapplied later by RefreshTip.
    /// </summary>
    private void EnsureChildren()
    {
        if (_badgeBg == null)
        {
            _badgeBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                this,
                "BadgeBg",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _badgeBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
            _badgeBg.StretchFlag = 3;
            _badgeBg.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
            _badgeBg.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_shadowLabel == null)
        {
            _shadowLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
                this,
                "ShadowLabel",
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _shadowLabel.MouseFilter = MouseFilterEnum.Ignore;
            _shadowLabel.Interactive = false;
            _shadowLabel.SingleLine = true;
            _shadowLabel.AutoWidth = true;
            _shadowLabel.AlignMode = 1;
        }

        if (_glyphLabel == null)
        {
            _glyphLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
                this,
                "GlyphLabel",
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _glyphLabel.MouseFilter = MouseFilterEnum.Ignore;
            _glyphLabel.Interactive = false;
            _glyphLabel.SingleLine = true;
            _glyphLabel.AutoWidth = true;
            _glyphLabel.AlignMode = 1;
        }
    }
}
