/*
 * Shows a skill-name popup: a glow frame sequence behind a centred single-line label, placed
 * around an anchor point and optionally bobbing up and back down once. Setting SkillText or
 * calling Configure stores the text, and RefreshTip builds the children and sizes the control
 * around the glow and text. StartPlayback records the anchor, lifetime and motion settings and
 * turns on per-frame processing. _Process converts microseconds since the start into 60-per-second
 * ticks, scaled by the speed multiplier. It frees the node once the lifetime or an absolute
 * deadline passes and otherwise repositions it. Glow frames are loaded once and shared by all
 * instances through static fields.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 技能提示框：底光帧序列 + 居中单行技能名，可选一次上下跳动动效。
/// </summary>
[GlobalClass]
public partial class OfficialBattleSkillTip : Control
{
    /// <summary>
    /// Lifetime and motion timings are in ticks of 1/60 second at speed 1, the unit
    /// ComputeElapsedTicks produces.
    /// </summary>
    public const int DefaultLifeTicks = 60;
    public const int DefaultMotionWaitTicks = 4;
    public const int DefaultMotionStepTicks = 10;
    public const float DefaultMotionHeightPx = 18f;

    [Export] public string SkillText
    {
        get => _skillText;
        set
        {
            var t = value ?? string.Empty;
            // Null becomes empty, and an ordinally equal value returns before any refresh.
            if (string.Equals(_skillText, t, StringComparison.Ordinal)) return;
            _skillText = t;
            // Before the node is ready, _Ready performs the refresh; _inRefresh keeps a set made
            // during RefreshTip from starting a second refresh.
            if (IsNodeReady() && !_inRefresh) RefreshTip();
        }
    }
    private string _skillText = "横扫千军";

    private OfficialFramePlayer _glowBg = null!;
    private OfficialRichText _label = null!;
    private bool _inRefresh;
    private bool _playing;
    private bool _enableMotion;
    private int _lifeTicks = DefaultLifeTicks;
    private int _motionWaitTicks = DefaultMotionWaitTicks;
    private int _motionStepTicks = DefaultMotionStepTicks;
    private float _motionHeight = DefaultMotionHeightPx;
    private float _speedMultiplier = 1f;
    private Vector2 _anchorPos;
    private float _stackOffsetY;
    private ulong _startUsec;
    private ulong _expireAtUsec;
    /// <summary>
    /// A failed load is cached as an empty array and _glowLoadAttempted stays true, so it is not
    /// retried.
    /// </summary>
    private static ImageTexture[]? _cachedGlowFrames;
    private static bool _glowLoadAttempted;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshTip();
        // Processing starts here only if StartPlayback ran before the node was ready; otherwise
        // StartPlayback enables it later.
        SetProcess(_playing);
        if (_playing) UpdatePlaybackPosition(0);
    }

    public void Configure(string skillText)
    {
        // Unlike the SkillText setter, this refreshes even when the text is unchanged.
        _skillText = skillText ?? string.Empty;
        if (IsNodeReady()) RefreshTip();
    }

    /// <summary>
    /// Non-positive lifeTicks falls back to 60, speed is at least 0.01 and step is at least 1, so
    /// the motion never divides by zero. A startUsec of 0 means now, and an expireAtUsec of 0 turns
    /// the absolute deadline off.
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
        _lifeTicks = lifeTicks > 0 ? lifeTicks : DefaultLifeTicks;
        _speedMultiplier = MathF.Max(0.01f, speedMultiplier);
        _startUsec = startUsec > 0 ? startUsec : Time.GetTicksUsec();
        _expireAtUsec = expireAtUsec;
        _enableMotion = enableMotion;
        _motionWaitTicks = Math.Max(0, motionWaitTicks);
        _motionStepTicks = Math.Max(1, motionStepTicks);
        _motionHeight = MathF.Max(0f, motionHeight);
        _playing = true;
        if (IsNodeReady())
        {
            RefreshTip();
            UpdatePlaybackPosition(0);
            SetProcess(true);
        }
    }

    /// <summary>
    /// This offset is added after centring on the anchor and is reapplied at once at the current
    /// elapsed time.
    /// </summary>
    public void SetStackOffsetY(float offsetY)
    {
        _stackOffsetY = offsetY;
        if (_playing && IsNodeReady())
        {
            var elapsed = ComputeElapsedTicks(Time.GetTicksUsec());
            UpdatePlaybackPosition(elapsed);
        }
    }

    public override void _Process(double delta)
    {
        if (!_playing) return;
        var now = Time.GetTicksUsec();
        // The absolute deadline is checked before the tick lifetime and is not scaled by the speed
        // multiplier.
        if (_expireAtUsec > 0UL && now >= _expireAtUsec)
        {
            QueueFree();
            return;
        }
        var elapsed = ComputeElapsedTicks(now);
        if (elapsed >= _lifeTicks)
        {
            QueueFree();
            return;
        }
        UpdatePlaybackPosition(elapsed);
    }

    public void RefreshTip()
    {
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            EnsureChildren();
            var fontPath = ResolveSkillTipFontPath();
            _label.FontPath = fontPath;
            _label.FontSize = 18;
            _label.DefaultColorRgb = unchecked((int)0x00FFFFFFu);
            _label.EdgeColorRgb = unchecked((int)0x0000184Au);
            _label.EdgeLen = 2;
            _label.SingleLine = true;
            _label.AutoWidth = true;
            _label.AlignMode = 1;
            _label.SetContent(_skillText);
            // If the label reports no measured width, this estimates 18 px per character with a 36
            // px minimum.
            var textW = _label.Display != null && _label.Display.ContentWidth > 1f
                ? _label.Display.ContentWidth
                : MathF.Max(36f, _skillText.Length * 18f);
            var textH = _label.Display != null && _label.Display.ContentHeight > 1f
                ? _label.Display.ContentHeight
                : 22f;
            // 优先底光原件帧；加载失败时按默认尺寸布局
            var glowFrames = LoadOfficialGlowFrames();
            var glowW = glowFrames.Length > 0 && glowFrames[0] != null
                ? glowFrames[0].GetWidth()
                : 91f;
            var glowH = glowFrames.Length > 0 && glowFrames[0] != null
                ? glowFrames[0].GetHeight()
                : 18f;
            // With 91x18 glow frames and 50x22 text, w = max(91, 78) = 91, h = max(26, 28) = 28,
            // glowBoxH = 26, glowY = 1 + 1 = 2.
            var w = MathF.Ceiling(MathF.Max(glowW, textW + 28f));
            var h = MathF.Ceiling(MathF.Max(glowH + 8f, textH + 6f));
            var glowBoxH = MathF.Max(glowH, h - 2f);
            var glowY = MathF.Round((h - glowBoxH) * 0.5f) + 1f;
            _glowBg.PlayerSize = new Vector2(w, glowBoxH);
            _glowBg.FitToBox = true;
            _glowBg.Loop = glowFrames.Length > 1;
            _glowBg.AutoHideOnFinish = false;
            OfficialSkinPresets.ApplyBox(_glowBg, 0f, glowY, w, glowBoxH);
            _glowBg.SetRuntimeFrames(glowFrames);
            // The label is centred in the box, which leaves 14 px per side when the text sets the
            // width.
            var labelX = MathF.Round((w - textW) * 0.5f);
            var labelY = MathF.Round((h - textH) * 0.5f);
            _label.Position = new Vector2(labelX, labelY);
            Vector2 min = new Vector2(w, h);
            CustomMinimumSize = min;
            Size = min;
            // The size may have changed, so a playing tip is re-centred on its anchor.
            if (_playing)
            {
                var elapsed = ComputeElapsedTicks(Time.GetTicksUsec());
                UpdatePlaybackPosition(elapsed);
            }
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>等待 waitTicks 后，在 [start, start+step] 升至峰值 top=-h，
    /// [start+step, start+2*step] 返回 0。</summary>
    public static float EvaluateUpDownMotion(double elapsedTicks, int waitTicks, int stepTicks, float heightPx)
    {
        if (heightPx <= 0 || stepTicks <= 0) return 0f;
        // This is a triangle wave. With wait 4, step 10 and height 18: elapsed 9 gives 1 - |0.5 -
        // 1| = 0.5, so -9 px; elapsed 14 peaks at -18; elapsed 24 returns to 0.
        double wave = 1d - Math.Abs((elapsedTicks - waitTicks) / stepTicks - 1d);
        // This also treats NaN as zero offset, and covers before the wait and after the return.
        if (!(wave > 0d)) return 0f;
        return (float)(-heightPx * wave);
    }

    public static ImageTexture[] LoadOfficialGlowFrames()
    {
        // Later calls return the cached array without touching the asset library.
        if (_glowLoadAttempted) return _cachedGlowFrames ?? Array.Empty<ImageTexture>();
        _glowLoadAttempted = true;
        try
        {
            var entry = OfficialAssetLibrary.Describe(OfficialSkinPresets.OfficialBattleSkillTipGlowSha);
            var decoded = WasAnimCache.GetOrDecodeSkillFx(entry.AssetPath, 0, false);
            if (decoded.IsValid && decoded.Textures != null && decoded.Textures.Length > 0)
            {
                _cachedGlowFrames = decoded.Textures;
                return _cachedGlowFrames;
            }
        }
        catch (Exception ex)
        {
            GameLog.W("[OfficialBattleSkillTip] 加载官服底光原件失败: " + ex.Message);
        }
        // On failure or an empty decode, RefreshTip falls back to a 91x18 glow size and the player
        // gets no frames.
        _cachedGlowFrames = Array.Empty<ImageTexture>();
        return _cachedGlowFrames;
    }

    public static string ResolveSkillTipFontPath()
    {
        const string song = "res://client/assets/fonts/official_main_fzls.ttf";
        // The first font is used when OfficialKitAssets can load it; otherwise the second path is
        // returned unchecked.
        if (OfficialKitAssets.GetFont(song) != null) return song;
        return "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
    }

    private double ComputeElapsedTicks(ulong nowUsec)
    {
        // A start time in the future counts as zero elapsed, holding the tip at its initial
        // position.
        var elapsedUsec = (double)(nowUsec > _startUsec ? nowUsec - _startUsec : 0UL);
        // For example, 500,000 µs at multiplier 2 gives 0.5 * 60 * 2 = 60 ticks, which ends a
        // default lifetime.
        return (elapsedUsec / 1_000_000.0) * 60.0 * _speedMultiplier;
    }

    private void UpdatePlaybackPosition(double elapsedTicks)
    {
        var offY = _enableMotion
            ? EvaluateUpDownMotion(elapsedTicks, _motionWaitTicks, _motionStepTicks, _motionHeight)
            : 0f;
        // The anchor marks the tip's centre; rounding keeps the tip on whole pixels.
        float px = MathF.Round(_anchorPos.X - Size.X * 0.5f);
        float py = MathF.Round(_anchorPos.Y - Size.Y * 0.5f + offY + _stackOffsetY);
        Position = new Vector2(px, py);
    }

    private void EnsureChildren()
    {
        // Each child is created or found once by name, given its fixed settings, and then reused
        // from the fields.
        if (_glowBg == null)
        {
            _glowBg = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(this, "GlowBg", OfficialFramePlayer.ScenePath);
            _glowBg.MouseFilter = MouseFilterEnum.Ignore;
            _glowBg.Fps = 12f;
            _glowBg.Loop = true;
            _glowBg.AutoHideOnFinish = false;
            _glowBg.FitToBox = true;
        }
        if (_label == null)
        {
            _label = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "SkillLabel", OfficialRichText.ScenePath);
            _label.MouseFilter = MouseFilterEnum.Ignore;
            _label.Interactive = false;
            _label.SingleLine = true;
            _label.AutoWidth = true;
            _label.AlignMode = 1;
        }
    }
}
