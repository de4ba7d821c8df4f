/*
 * Builds a battle backdrop from three child layers under one node: a solid mask that covers the
 * viewport, a style pattern, and an optional looping field-effect sprite. ApplyStyle picks an
 * entry from the style table, derives the mask alpha from it, and decodes the pattern frames. It
 * then either centers small frames at their own size or bakes viewport-sized cover crops into a
 * static cache that all instances share. ApplyFieldEnvOverlay decodes an effect, places a Sprite2D
 * and turns on per-frame processing to step through its frames, while ClearFieldEnvOverlay fades
 * it out and resets it. Viewport resizes re-fit the mask and re-apply the active style, and
 * external arbitration values lower the mask alpha toward a floor.
 */
using System;
using System.Collections.Generic;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Network;
using DORSAREN;

/// <summary>
/// 战斗底幕宿主（适配官版）。
///
/// 关键职责:
///   1. 把“全屏遮罩 OfficialNineSlice + 战纹 OfficialFramePlayer”收敛成一个自给自足的 Node。
///      GDScript 只需要创建这个 Host 节点，再调用 ApplyStyle，就能得到完整的战斗底幕。
///   2. 同时容纳三类视觉合成层:
///        a) 全屏压暗遮罩（OfficialNineSlice 纯色底，随视口尺寸铺满四边）
///        b) 战纹（OfficialFramePlayer，小图居中、大图 aspect-fill 铺满）
///        c) 场地持续特效（Sprite2D 逐帧播放；清除时淡出）
///   3. Host 的生命周期 = 战斗单元。释放 Host 时子节点随 Godot 节点树级联销毁。
/// </summary>
public sealed partial class BattleBackgroundHost : Node
{
    /// <summary>
    /// A pattern whose first frame is narrower than GAME_W times this ratio is drawn centered at
    /// native size. Any wider pattern is stretched by cover-cropping to fill the viewport.
    /// </summary>
    public const float SmallPatternWidthRatio = 0.75f;
    public bool HasFieldEnvOverlay => _hasFieldEnvOverlay;
    public int ActiveFieldSkillId => _fieldEnvSkillId;
    public string ActiveFieldFxId => _fieldEnvFxId;
    public int ActiveFieldBopen => _fieldEnvBopen;
    public int BaseMaskAlpha => _baseMaskAlpha;
    public int EffectiveMaskAlpha => _effectiveMaskAlpha;

    /// <summary>
    /// Lowest alpha the arbitration will push the mask to, unless the base alpha is already lower.
    /// </summary>
    public const int MinArbitratedMaskAlpha = 48;
    /// <summary>
    /// A grade strength of 1 removes round(1 × 36) = 36 alpha from the mask.
    /// </summary>
    public const float GradeMaskReductionScale = 36f;
    /// <summary>
    /// Field-effect sprites use absolute z (ZAsRelative=false). -1000 puts them above the mask
    /// (-4000) and the pattern (-3999).
    /// </summary>
    public const int FieldEnvZBottom = -1000;
    public const int FieldEnvZForeground = 1000;
    public const float MaskOverflowPx = 4f;
    public const int StandardMaskContrastBoost = 24;
    public const int LightMaskContrastBoost = 44;
    public const int MaxBoostedBaseMaskAlpha = 230;
    /// <summary>
    /// Only bopen 3 maps to the foreground layer. Every other value, including 1, 2 and larger
    /// numbers, maps to the bottom layer.
    /// </summary>
    public static int ResolveFieldEnvZIndex(int bopen)
    {
        // For example, bopen 3 gives 1000, and bopen 2 gives -1000.
        return bopen == 3 ? FieldEnvZForeground : FieldEnvZBottom;
    }

    // 官服战幕样式表：各样式显式记录默认遮罩 alpha 与是否为宽幅底图。
    public static readonly OfficialBattleBackdropStyle[] OfficialBackdropStyles =
    {
        new("war_image", "addon/war_image.tcp", OfficialStaticUiAssets.UiTex.BattleBackdropClassic, 180, false),
        new("war_bkg_1007", "addon/war_bkg/1007.tcp", OfficialStaticUiAssets.UiTex.BattleBackdrop1007, 180, false),
        new("war_bkg_1003", "addon/war_bkg/1003.tcp", OfficialStaticUiAssets.UiTex.BattleBackdrop1003, 180, false),
        new("war_bkg_1004", "addon/war_bkg/1004.tcp", OfficialStaticUiAssets.UiTex.BattleBackdrop1004, 180, false),
        new("qixing_tiangang", "addon/war_bkg/七星天罡战斗底图.tcp", OfficialStaticUiAssets.UiTex.BattleBackdropTianGang, 100, true),
        new("qixing_disha", "addon/war_bkg/七星地煞战斗底图.tcp", OfficialStaticUiAssets.UiTex.BattleBackdropDiSha, 100, true),
        new("wb_full", "addon/wb_full.tcp", OfficialStaticUiAssets.UiTex.BattleBackdropWbFull, 100, true),
    };

    public OfficialNineSlice Overlay => _overlay;
    public OfficialFramePlayer Pattern => _pattern;
    public Sprite2D FieldEnvSprite => _fieldEnvSprite;
    public int ActiveStyleIndex => _activeStyleIndex;

    /// <summary>
    /// Safe to index because ApplyStyle always clamps _activeStyleIndex into the table's range, and
    /// its default is 0.
    /// </summary>
    public OfficialBattleBackdropStyle ActiveStyle => OfficialBackdropStyles[_activeStyleIndex];

    private OfficialNineSlice _overlay;
    private OfficialFramePlayer _pattern;
    private Sprite2D _fieldEnvSprite;
    /// <summary>
    /// Decoded frames and per-frame offsets of the current field effect. _Process and
    /// DrawFieldEnvFrame read from it.
    /// </summary>
    private WasAnimCache.Entry _fieldEnvImages;
    private string _fieldEnvFxId = string.Empty;
    private int _fieldEnvSkillId;
    /// <summary>
    /// Ticks per frame at 60 ticks per second. ApplyFieldEnvOverlay replaces non-positive values
    /// with 4.
    /// </summary>
    private double _fieldEnvImgTick = 4.0;
    private double _fieldEnvElapsedSec;
    /// <summary>
    /// -1 means no frame has been drawn yet, so the first computed index always differs from it and
    /// triggers a draw.
    /// </summary>
    private int _fieldEnvLastFrameIndex = -1;
    private Tween _fieldEnvFadeTween;
    private bool _hasFieldEnvOverlay;
    private int _fieldEnvBopen;
    /// <summary>
    /// Set only after ApplyStyle has handed frames to the pattern. RestoreDefaultPatternVisibility
    /// shows the pattern only when this is true, so an empty pattern never becomes visible.
    /// </summary>
    private bool _patternHasValidFrames;
    private int _activeStyleIndex;
    /// <summary>
    /// Base alpha before arbitration. ApplyStyle overwrites it with the boosted style alpha.
    /// </summary>
    private int _baseMaskAlpha = 180;
    private int _externalTintAlpha;
    private float _externalGradeStrength;
    private int _effectiveMaskAlpha = 180;
    /// <summary>
    /// The cache and its recorded dimensions are static, so every host shares them. All reads and
    /// writes go through this lock.
    /// </summary>
    private static readonly object AspectFillCacheLock = new();
    private static readonly Dictionary<string, ImageTexture> AspectFillBackdropCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Target size of the current cache entries. When the size changes, the whole cache is cleared.
    /// </summary>
    private static int _cachedAspectFillW;
    private static int _cachedAspectFillH;

    private Vector2 _lastViewportSize = Vector2.Zero;
    private bool _viewportSizeHooked;

    public override void _Ready()
    {
        // Children are created before the hook and the bounds sync so the overlay exists when
        // SyncOverlayBounds sizes it.
        EnsureChildren();
        // EnsureChildren may run before the node enters the tree. In that case GetViewport returns
        // null and no hook is set, so the hook is retried here.
        HookViewportSizeChanged();
        SyncOverlayBounds();
        // Processing is only needed while a multi-frame field effect is playing, and
        // ApplyFieldEnvOverlay turns it on.
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        // Processing turns itself off as soon as there is no effect or no sprite, so no separate
        // stop call is needed.
        if (!_hasFieldEnvOverlay || _fieldEnvSprite == null || !GodotObject.IsInstanceValid(_fieldEnvSprite))
        {
            SetProcess(false);
            return;
        }
        if (_fieldEnvImages == null
            || !_fieldEnvImages.IsValid
            || _fieldEnvImages.Frames == null
            || _fieldEnvImages.Frames.Length == 0)
        {
            SetProcess(false);
            return;
        }
        // Elapsed time accumulates in seconds and is converted to 60-per-second ticks. For
        // example, 0.5 s gives 30 ticks. With 4 ticks per frame that is floor(7.5) = 7, and with 5
        // frames the index wraps to 7 % 5 = 2.
        _fieldEnvElapsedSec += Math.Max(0d, delta);
        double elapsedTicks = _fieldEnvElapsedSec * 60.0;
        double tickPerFrame = _fieldEnvImgTick > 0 ? _fieldEnvImgTick : 4.0;
        int nextFrameIndex = (int)Math.Floor(elapsedTicks / tickPerFrame) % _fieldEnvImages.Frames.Length;
        // The sprite's texture is only changed when the frame index changes, not on every process
        // tick.
        if (nextFrameIndex != _fieldEnvLastFrameIndex)
            DrawFieldEnvFrame(nextFrameIndex);
    }

    public override void _ExitTree()
    {
        // Unhooking happens while GetViewport can still return the viewport the handler was added
        // to.
        UnhookViewportSizeChanged();
        KillFieldEnvFadeTween();
        _hasFieldEnvOverlay = false;
        _fieldEnvBopen = 0;
        _fieldEnvSkillId = 0;
        _fieldEnvFxId = string.Empty;
        _fieldEnvLastFrameIndex = -1;
        SetProcess(false);
    }

    private void HookViewportSizeChanged()
    {
        // The flag keeps the handler from being added twice, because both _Ready and
        // EnsureChildren call this method.
        if (_viewportSizeHooked)
            return;
        var vp = GetViewport();
        if (vp == null)
            return;
        vp.SizeChanged += OnViewportSizeChanged;
        _viewportSizeHooked = true;
    }

    private void UnhookViewportSizeChanged()
    {
        if (!_viewportSizeHooked)
            return;
        var vp = GetViewport();
        // The flag is cleared even when no viewport is found, so a later hook can add the handler
        // again.
        if (vp != null)
            vp.SizeChanged -= OnViewportSizeChanged;
        _viewportSizeHooked = false;
    }

    /// <summary>视口可见区像素尺寸，不小于 GAME_W×GAME_H。</summary>
    private Vector2 ResolveVisibleViewportSize()
    {
        var vp = GetViewport();
        // A side of 1 px or less counts as unset and falls back to the game size. Both sides are
        // also raised to at least GAME_W×GAME_H.
        Vector2 rect = vp != null ? vp.GetVisibleRect().Size : Vector2.Zero;
        float viewW = Math.Max(UIManager.GAME_W, rect.X > 1f ? rect.X : UIManager.GAME_W);
        float viewH = Math.Max(UIManager.GAME_H, rect.Y > 1f ? rect.Y : UIManager.GAME_H);
        return new Vector2(viewW, viewH);
    }

    /// <summary>
    /// 让遮罩在<b>当前视口像素</b>上铺满四边（各向外溢出 MaskOverflowPx）。
    /// </summary>
    public void SyncOverlayBounds()
    {
        var vp = ResolveVisibleViewportSize();
        // The size is recorded even when there is no overlay, so OnViewportSizeChanged compares
        // against the most recent size.
        _lastViewportSize = vp;

        if (_overlay == null || !GodotObject.IsInstanceValid(_overlay))
            return;

        // The box starts at -4 px and is 8 px wider and taller than the viewport, so no edge shows
        // through after rounding.
        float outW = vp.X + (MaskOverflowPx * 2f);
        float outH = vp.Y + (MaskOverflowPx * 2f);
        OfficialSkinPresets.ApplyBox(_overlay, -MaskOverflowPx, -MaskOverflowPx, outW, outH);
        _overlay.RefreshVisual();
    }

    private void OnViewportSizeChanged()
    {
        var vp = ResolveVisibleViewportSize();
        // The change is measured before SyncOverlayBounds updates _lastViewportSize. If the two
        // steps were swapped, the size would always look unchanged and the pattern would never be
        // rebuilt.
        bool sizeChanged = Mathf.Abs(vp.X - _lastViewportSize.X) > 0.5f
            || Mathf.Abs(vp.Y - _lastViewportSize.Y) > 0.5f;
        SyncOverlayBounds();
        // Only a real size change of more than half a pixel re-applies the style, which rebuilds
        // the cover crops for the new size.
        if (sizeChanged && _pattern != null && GodotObject.IsInstanceValid(_pattern))
            ApplyStyle(_activeStyleIndex);
    }

    /// <summary>按战幕类型给底纹遮罩额外压暗（宽幅底图加得更多），上限 MaxBoostedBaseMaskAlpha。</summary>
    public static int ComputeBoostedBaseMaskAlpha(int styleBaseAlpha, bool isWideBackdrop)
    {
        // Example: a standard style at 180 gives 180 + 24 = 204. A wide style at 100 gives 100 +
        // 44 = 144. The result is clamped to 0..230.
        int boost = isWideBackdrop ? LightMaskContrastBoost : StandardMaskContrastBoost;
        return Math.Clamp(styleBaseAlpha + boost, 0, MaxBoostedBaseMaskAlpha);
    }

    public void EnsureChildren()
    {
        // Each child is created only once. Later calls keep the existing instances, so this method
        // can be called repeatedly.
        if (_overlay == null)
        {
            _overlay = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
                "BattleMaskOverlay");
            // The overlay is a solid color with no patch margins, and its alpha comes from the
            // current effective mask alpha.
            _overlay.UseSolidWhiteBase = true;
            _overlay.StretchFlag = 3;
            _overlay.PatchMargins = new Vector4I(0, 0, 0, 0);
            _overlay.TintRgb = 0x04104A;
            _overlay.AlphaByte = _effectiveMaskAlpha;
            // The mask blocks input and stops mouse events, so clicks do not reach whatever is
            // drawn below the backdrop.
            _overlay.BlockInput = true;
            _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
            // -4000 for the mask and -3999 for the pattern keep the pattern one layer above the
            // mask and far below the field effect.
            _overlay.ZIndex = -4000;
            var vp = ResolveVisibleViewportSize();
            _lastViewportSize = vp;
            OfficialSkinPresets.ApplyBox(
                _overlay,
                -MaskOverflowPx,
                -MaskOverflowPx,
                vp.X + (MaskOverflowPx * 2f),
                vp.Y + (MaskOverflowPx * 2f));
            _overlay.SetMeta("world_input_surface", true);
            AddChild(_overlay);
            _overlay.RefreshVisual();
            HookViewportSizeChanged();
        }

        if (_pattern == null)
        {
            _pattern = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
                "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn",
                "BattlePattern");
            // Frames are supplied later through SetRuntimeFrames, so the pattern starts with no
            // animation spec.
            _pattern.AnimSpec = string.Empty;
            _pattern.Loop = false;
            _pattern.AutoHideOnFinish = false;
            _pattern.FitToBox = true;
            _pattern.MouseFilter = Control.MouseFilterEnum.Ignore;
            _pattern.ZIndex = -3999;
            AddChild(_pattern);
        }
    }

    public bool ApplyStyle(int index)
    {
        EnsureChildren();
        SyncOverlayBounds();
        // Out-of-range indices are clamped instead of rejected. For example, -1 selects style 0,
        // and 99 selects the last style.
        int clampedIndex = Math.Clamp(index, 0, OfficialBackdropStyles.Length - 1);
        var style = OfficialBackdropStyles[clampedIndex];
        _activeStyleIndex = clampedIndex;
        // The mask alpha is updated before any asset work, so it changes even when decoding fails
        // and the method returns false.
        _baseMaskAlpha = ComputeBoostedBaseMaskAlpha(style.BaseMaskAlpha, style.IsWideBackdrop);
        RefreshMaskAlpha();
        if (_pattern == null)
            return false;

        try
        {
            string sha = OfficialStaticUiAssets.GetSha(style.TextureKey);
            var asset = OfficialAssetLibrary.Describe(sha);
            var patternEntry = WasAnimCache.GetOrDecodeSkillFx(asset.AssetPath, 0, false);
            if (!patternEntry.IsValid || patternEntry.Textures == null || patternEntry.Textures.Length == 0)
            {
                // When decoding fails, the pattern is hidden but _patternHasValidFrames is left as
                // it was.
                GameLog.E($"[BattleBackgroundHost] 官服战幕解码为空 style={style.Id} key={style.TextureKey} sha={sha} path={asset.AssetPath}");
                _pattern.Visible = false;
                return false;
            }

            var frames = new List<ImageTexture>(patternEntry.Textures.Length);
            for (int i = 0; i < patternEntry.Textures.Length; i++)
            {
                if (patternEntry.Textures[i] != null)
                    frames.Add(patternEntry.Textures[i]);
            }
            if (frames.Count == 0)
            {
                GameLog.E($"[BattleBackgroundHost] 官服战幕无有效纹理帧 style={style.Id} key={style.TextureKey} sha={sha}");
                _pattern.Visible = false;
                return false;
            }

            // The first frame's size alone decides between centered and full-screen layout for
            // every frame.
            float texW = frames[0].GetWidth();
            float texH = frames[0].GetHeight();
            var viewport = ResolveVisibleViewportSize();
            float fullViewportW = viewport.X + (MaskOverflowPx * 2f);
            float fullViewportH = viewport.Y + (MaskOverflowPx * 2f);
            bool smallPattern = texW < UIManager.GAME_W * SmallPatternWidthRatio;
            float drawW = smallPattern ? texW : fullViewportW;
            float drawH = smallPattern ? texH : fullViewportH;
            // A small pattern is centered on the GAME_W×GAME_H area, not on the actual viewport
            // size.
            float patternX = smallPattern
                ? (UIManager.GAME_W - drawW) / 2f
                : -MaskOverflowPx;
            float patternY = smallPattern
                ? (UIManager.GAME_H - drawH) / 2f
                : -MaskOverflowPx;

            // 小战纹按原尺寸居中；全屏战纹预烘焙为 aspect-fill（cover）静态图，
            // 避免按容器尺寸拉伸导致纹理变形。
            ImageTexture[] patternFrames;
            if (smallPattern)
            {
                patternFrames = frames.ToArray();
            }
            else
            {
                // 分辨率变更时缓存已失效，统一清空并重建。
                int targetCacheW = Math.Max(1, (int)Mathf.Ceil(fullViewportW));
                int targetCacheH = Math.Max(1, (int)Mathf.Ceil(fullViewportH));
                lock (AspectFillCacheLock)
                {
                    if (_cachedAspectFillW != targetCacheW || _cachedAspectFillH != targetCacheH)
                    {
                        AspectFillBackdropCache.Clear();
                        _cachedAspectFillW = targetCacheW;
                        _cachedAspectFillH = targetCacheH;
                    }
                }

                patternFrames = new ImageTexture[frames.Count];
                for (int frameIdx = 0; frameIdx < frames.Count; frameIdx++)
                {
                    var baseTex = frames[frameIdx];
                    // The key combines asset hash, target size and frame index, so different
                    // styles and frames never share an entry.
                    string cacheKey = $"{sha}|{targetCacheW}|{targetCacheH}|{frameIdx}";
                    ImageTexture cachedTex;
                    lock (AspectFillCacheLock)
                        AspectFillBackdropCache.TryGetValue(cacheKey, out cachedTex);
                    if (cachedTex == null)
                    {
                        var sourceImage = baseTex.GetImage();
                        if (sourceImage != null && !sourceImage.IsEmpty())
                        {
                            var coverImage = sourceImage.Duplicate() as Image;
                            if (coverImage != null && !coverImage.IsEmpty())
                            {
                                // Cover scale is the larger of the two axis ratios. Example: an
                                // 800×600 image into 1288×728 gives scale max(1.61, 1.213) = 1.61.
                                // The image becomes 1288×966, then a centered 1288×728 region is
                                // cut at y = 119.
                                float coverScaleAsset = MathF.Max(
                                    targetCacheW / Math.Max(1f, coverImage.GetWidth()),
                                    targetCacheH / Math.Max(1f, coverImage.GetHeight()));
                                int resizedW = Math.Max(targetCacheW, (int)MathF.Round(coverImage.GetWidth() * coverScaleAsset));
                                int resizedH = Math.Max(targetCacheH, (int)MathF.Round(coverImage.GetHeight() * coverScaleAsset));
                                // The image is resized only when the size actually differs. When
                                // it already matches exactly, no crop is taken.
                                if (resizedW != coverImage.GetWidth() || resizedH != coverImage.GetHeight())
                                    coverImage.Resize(resizedW, resizedH, Image.Interpolation.Bilinear);
                                int cropX = Math.Max(0, (resizedW - targetCacheW) / 2);
                                int cropY = Math.Max(0, (resizedH - targetCacheH) / 2);
                                cachedTex = ImageTexture.CreateFromImage(
                                    resizedW == targetCacheW && resizedH == targetCacheH
                                        ? coverImage
                                        : coverImage.GetRegion(new Rect2I(cropX, cropY, targetCacheW, targetCacheH)));
                                // Only successfully baked textures are cached. The fallbacks below
                                // use the original frame unchanged and are rebuilt on the next
                                // call.
                                lock (AspectFillCacheLock)
                                    AspectFillBackdropCache[cacheKey] = cachedTex;
                            }
                            else
                            {
                                cachedTex = baseTex;
                            }
                        }
                        else
                        {
                            cachedTex = baseTex;
                        }
                    }
                    patternFrames[frameIdx] = cachedTex;
                }
            }

            // A single baked frame plays as a static image, and more than one frame loops.
            _pattern.Loop = patternFrames.Length > 1;
            _pattern.FitToBox = true;
            _pattern.PlayerSize = OfficialSkinPresets.Vec(drawW, drawH);
            OfficialSkinPresets.ApplyBox(_pattern, patternX, patternY, drawW, drawH);
            _pattern.SetRuntimeFrames(patternFrames);
            _patternHasValidFrames = true;
            // A bottom-layer field effect (bopen 1 or 2) keeps the pattern hidden. With no effect,
            // or with a foreground effect, the pattern is shown.
            _pattern.Visible = !HasFieldEnvOverlay || _fieldEnvBopen == 3;

            GameLog.I($"[BattleBackgroundHost] 应用官服战幕 style={style.Id} ({style.SourceTag}) key={style.TextureKey} sha={sha[..12]} tex={texW}x{texH} box={drawW}x{drawH} mode={(smallPattern ? "居中战纹" : "全屏战幕")} baseAlpha={_baseMaskAlpha} effAlpha={_effectiveMaskAlpha}");
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[BattleBackgroundHost] 加载官服战幕异常 style={style.Id} key={style.TextureKey}: {ex.Message}");
            // After an exception the pattern counts as having no frames, so the restore paths keep
            // it hidden.
            _patternHasValidFrames = false;
            _pattern.Visible = false;
            return false;
        }
    }

    /// <summary>
    /// 场地技能常驻环境特效。
    ///
    /// bopen=1/2 底层：Sprite2D.ZIndex=FieldEnvZBottom(-1000)，同时隐藏战纹。
    /// bopen=3 前景图层：Sprite2D.ZIndex=FieldEnvZForeground(1000)，战纹照常显示。
    /// bopen&lt;=0 或 fxId 为空时立即清除现有特效。
    /// </summary>
    /// <param name="fxId">"sha256:" 前缀的资源哈希、资源库引用或直接的资源路径。</param>
    /// <param name="blend">混合方式："add"（不区分大小写）=ADD 加法；其余为 Alpha 默认混合。</param>
    /// <param name="imgTick">单帧 tick 数（60 tick/秒；非正值按 4）。</param>
    /// <param name="drawStyle">2=OVERLAP 时按叠加定位解码，其余按默认定位。</param>
    /// <param name="campOffsetX">相对参考中心的 X 偏移（参考坐标单位）。</param>
    /// <param name="campOffsetY">相对参考中心的 Y 偏移（参考坐标单位）。</param>
    /// <param name="enemyCamp">true=敌方阵营（偏移反向）。</param>
    public bool ApplyFieldEnvOverlay(
        string fxId,
        string blend = "mix",
        double imgTick = 4.0,
        int drawStyle = /*OVERLAP*/2,
        double campOffsetX = 0,
        double campOffsetY = 0,
        bool enemyCamp = false,
        int fieldSkillId = 0,
        int bopen = 2)
    {
        EnsureChildren();
        // A non-positive bopen or a blank id acts as a clear request. It uses a zero-tick
        // transition, so the clear happens at once without a fade.
        if (bopen <= 0 || string.IsNullOrWhiteSpace(fxId))
        {
            ClearFieldEnvOverlay(0);
            return false;
        }
        try
        {
            string assetPath;
            if (fxId.StartsWith("sha256:", StringComparison.Ordinal))
            {
                // Removes the 7-character "sha256:" prefix and looks up the remaining hash in the
                // asset library.
                string sha = fxId[7..];
                assetPath = OfficialAssetLibrary.Describe(sha).AssetPath;
            }
            else if (OfficialAssetLibrary.ContainsReference(fxId))
            {
                assetPath = OfficialAssetLibrary.Describe(fxId).AssetPath;
            }
            else
            {
                // An id that is neither a hash nor a library reference is passed through as a
                // path.
                assetPath = fxId;
            }
            bool overlapPlacement = drawStyle == /*OVERLAP*/ 2;
            var imgEntry = WasAnimCache.GetOrDecodeSkillFx(
                assetPath, pairedSpRows: overlapPlacement);
            // Both textures and frame offsets must be present, because DrawFieldEnvFrame reads
            // from both.
            if (!imgEntry.IsValid || imgEntry.Textures == null || imgEntry.Textures.Length == 0
                || imgEntry.Frames == null || imgEntry.Frames.Length == 0)
            {
                GameLog.E($"[BattleBackgroundHost] 场地持续特效解码为空 field={fieldSkillId} fxId={fxId} path={assetPath}");
                return false;
            }

            int targetZIndex = ResolveFieldEnvZIndex(bopen);
            bool foreground = bopen == 3;
            // Any fade still running from an earlier clear is stopped, so its end callback cannot
            // wipe the effect that is being applied now.
            KillFieldEnvFadeTween();
            // The sprite is created once and reused. Every later call rewrites its z, position,
            // material and visibility.
            if (_fieldEnvSprite == null || !GodotObject.IsInstanceValid(_fieldEnvSprite))
            {
                _fieldEnvSprite = new Sprite2D
                {
                    Name = "BattleFieldEnvOverlay",
                    Centered = false,
                    ZAsRelative = false,
                    ZIndex = targetZIndex,
                };
                AddChild(_fieldEnvSprite);
            }

            _fieldEnvSprite.ZAsRelative = false;
            _fieldEnvSprite.ZIndex = targetZIndex;
            _fieldEnvSprite.Position = ComputeFieldEnvScreenPosition(enemyCamp, campOffsetX, campOffsetY);
            // A new material is assigned on each call. Blend is "add" only for that exact word,
            // ignoring case; any other value uses Mix.
            _fieldEnvSprite.Material = new CanvasItemMaterial
            {
                BlendMode = string.Equals(blend, "add", StringComparison.OrdinalIgnoreCase)
                    ? CanvasItemMaterial.BlendModeEnum.Add
                    : CanvasItemMaterial.BlendModeEnum.Mix,
            };
            // Full opacity is restored here because an interrupted fade may have left alpha partly
            // lowered.
            _fieldEnvSprite.Modulate = Colors.White;
            _fieldEnvSprite.Visible = true;
            _fieldEnvSprite.SetMeta("field_env_skill_id", fieldSkillId);
            _fieldEnvSprite.SetMeta("field_env_fx_id", fxId);
            _fieldEnvSprite.SetMeta("field_env_bopen", bopen);

            _fieldEnvImages = imgEntry;
            _fieldEnvFxId = fxId;
            _fieldEnvSkillId = fieldSkillId;
            _fieldEnvBopen = bopen;
            _fieldEnvImgTick = imgTick > 0 ? imgTick : 4.0;
            // Playback restarts from frame 0 for every applied effect.
            _fieldEnvElapsedSec = 0.0;
            _fieldEnvLastFrameIndex = -1;
            _hasFieldEnvOverlay = true;
            // A foreground effect leaves the pattern visible, and a bottom-layer effect hides it.
            if (foreground)
                RestoreDefaultPatternVisibility();
            else if (_pattern != null && GodotObject.IsInstanceValid(_pattern))
            {
                _pattern.Visible = false;
            }
            DrawFieldEnvFrame(0);
            // A single-frame effect is drawn once and needs no per-frame processing.
            SetProcess(imgEntry.Frames.Length > 1);

            GameLog.I($"[BattleBackgroundHost] 应用场地持续特效 field={fieldSkillId} bopen={bopen} fx={fxId} frames={imgEntry.Frames.Length} imgTick={_fieldEnvImgTick} pos={_fieldEnvSprite.Position} z={_fieldEnvSprite.ZIndex}");
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[BattleBackgroundHost] 应用场地持续特效异常 field={fieldSkillId} bopen={bopen} fx={fxId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The default of 18 ticks gives an 0.3 s fade. Positive values are clamped to 0.05..1.5 s, and
    /// 0 or less clears at once.
    /// </summary>
    public void ClearFieldEnvOverlay(int transitionTicks = 18)
    {
        KillFieldEnvFadeTween();
        // When there is nothing to fade, only the pattern is restored, which makes repeated clear
        // calls harmless.
        if (!_hasFieldEnvOverlay && (_fieldEnvSprite == null || !GodotObject.IsInstanceValid(_fieldEnvSprite) || !_fieldEnvSprite.Visible))
        {
            RestoreDefaultPatternVisibility();
            return;
        }
        float duration = transitionTicks > 0 ? Mathf.Clamp(transitionTicks / 60.0f, 0.05f, 1.5f) : 0f;
        // A tween needs the node in the tree. Without the tree, a sprite, or a positive duration,
        // state is reset at once.
        if (_fieldEnvSprite == null || !GodotObject.IsInstanceValid(_fieldEnvSprite) || duration <= 0f || !IsInsideTree())
        {
            FinalizeClearFieldEnvOverlay();
            return;
        }
        // The pattern reappears at the start of the fade, so it shows through while the effect
        // fades out.
        RestoreDefaultPatternVisibility();
        _fieldEnvFadeTween = CreateTween();
        _fieldEnvFadeTween.TweenProperty(_fieldEnvSprite, "modulate:a", 0f, duration);
        // The state reset runs only after the alpha tween ends. Killing the tween skips it.
        _fieldEnvFadeTween.TweenCallback(Callable.From(FinalizeClearFieldEnvOverlay));
    }

    private void FinalizeClearFieldEnvOverlay()
    {
        // Also clears the field that held the tween whose callback just ran.
        KillFieldEnvFadeTween();
        _hasFieldEnvOverlay = false;
        _fieldEnvBopen = 0;
        _fieldEnvSkillId = 0;
        _fieldEnvFxId = string.Empty;
        _fieldEnvElapsedSec = 0.0;
        _fieldEnvLastFrameIndex = -1;
        SetProcess(false);
        if (_fieldEnvSprite != null && GodotObject.IsInstanceValid(_fieldEnvSprite))
        {
            _fieldEnvSprite.Visible = false;
            _fieldEnvSprite.Modulate = Colors.White;
            // Dropping the texture keeps the hidden sprite from keeping the last frame alive.
            _fieldEnvSprite.Texture = null;
            _fieldEnvSprite.SetMeta("field_env_bopen", 0);
        }
        RestoreDefaultPatternVisibility();
    }
    private void RestoreDefaultPatternVisibility()
    {
        if (_pattern != null && GodotObject.IsInstanceValid(_pattern) && _patternHasValidFrames)
        {
            _pattern.Visible = true;
        }
    }

    private void KillFieldEnvFadeTween()
    {
        if (_fieldEnvFadeTween != null && _fieldEnvFadeTween.IsValid())
            _fieldEnvFadeTween.Kill();
        _fieldEnvFadeTween = null;
    }

    private void DrawFieldEnvFrame(int frameIndex)
    {
        if (_fieldEnvSprite == null
            || !GodotObject.IsInstanceValid(_fieldEnvSprite)
            || _fieldEnvImages == null
            || !_fieldEnvImages.IsValid
            || _fieldEnvImages.Frames == null
            || _fieldEnvImages.Textures == null
            || _fieldEnvImages.Frames.Length == 0)
        {
            return;
        }

        // Using the smaller of the two array lengths keeps both lookups in range when they differ.
        // The index is then clamped into 0..count-1.
        int renderCount = Math.Min(_fieldEnvImages.Frames.Length, _fieldEnvImages.Textures.Length);
        int renderIndex = Math.Clamp(frameIndex, 0, renderCount - 1);
        var frame = _fieldEnvImages.Frames[renderIndex];
        _fieldEnvSprite.Texture = _fieldEnvImages.Textures[renderIndex];
        // The sprite is not centered, so the negated X/Y of the frame entry places each frame
        // relative to the sprite position by its own recorded offset.
        _fieldEnvSprite.Offset = new Vector2(-frame.X, -frame.Y);
        _fieldEnvLastFrameIndex = renderIndex;
    }

    /// <summary>
    /// 把场地环境参考偏移换算为屏幕坐标：
    ///   参考中心 (400, 300)；己方 ref = 中心 + 偏移，敌方 ref = 中心 - 偏移。
    ///   s = ClientConfig.GetBattleFormationScalePercent() / 100（非正值按 1）。
    ///   敌方：screen = ref * 1.6 * s
    ///   己方：screenX = GAME_W - (800 - refX) * 1.6 * s；screenY = GAME_H - (600 - refY) * 1.6 * s
    /// </summary>
    public static Vector2 ComputeFieldEnvScreenPosition(bool enemyCamp, double campOffsetX, double campOffsetY)
    {
        // The enemy side mirrors the offset. For example, an enemy offset X of 50 gives refX 350,
        // and with scale 1 that maps to 350 × 1.6 = 560.
        double sign = enemyCamp ? -1.0 : 1.0;
        double refX = 400.0 + sign * campOffsetX;
        double refY = 300.0 + sign * campOffsetY;
        float discretionScale = ClientConfig.GetBattleFormationScalePercent() / 100.0f;
        if (discretionScale <= 0f)
            discretionScale = 1.0f;
        // Own-side positions are measured from the bottom-right corner. An offset of (0, 0) at
        // scale 1 gives (GAME_W - 640, GAME_H - 480).
        float screenX = enemyCamp
            ? (float)(refX * 1.6 * discretionScale)
            : (float)(UIManager.GAME_W - (800.0 - refX) * 1.6 * discretionScale);
        float screenY = enemyCamp
            ? (float)(refY * 1.6 * discretionScale)
            : (float)(UIManager.GAME_H - (600.0 - refY) * 1.6 * discretionScale);
        return new Vector2(screenX, screenY);
    }

    /// <summary>
    /// 遮罩与光效仲裁入口：记录外部额外压暗与调色强度，并刷新遮罩 alpha。
    /// </summary>
    public void SetExternalOverlayArbitration(int externalTintAlpha, float gradeStrength)
    {
        // Negative tint is treated as 0, and grade strength is limited to 0..1 before the alpha is
        // recomputed.
        _externalTintAlpha = Math.Max(0, externalTintAlpha);
        _externalGradeStrength = Math.Clamp(gradeStrength, 0f, 1f);
        RefreshMaskAlpha();
    }

    /// <summary>外部光效越强遮罩越淡，但不低于 min(基础 alpha, MinArbitratedMaskAlpha)。</summary>
    public static int ComputeEffectiveMaskAlpha(int baseMaskAlpha, int externalTintAlpha, float gradeStrength)
    {
        // Example: base 204 with grade 0.5 removes round(18) = 18 and gives 186. Adding tint 200
        // would take it to -14, which is clamped up to the floor of 48.
        int baseAlpha = Math.Clamp(baseMaskAlpha, 0, 255);
        int extraTint = Math.Max(0, externalTintAlpha);
        // Strengths of 0.005 or less count as zero, so tiny grade values do not lower the mask.
        int gradeReduction = gradeStrength > 0.005f
            ? (int)MathF.Round(Math.Clamp(gradeStrength, 0f, 1f) * GradeMaskReductionScale)
            : 0;
        int totalExtra = extraTint + gradeReduction;
        if (totalExtra <= 0)
            return baseAlpha;
        // A base below 48 becomes its own floor, so arbitration never lowers it further. For
        // example, base 30 with any extra stays 30.
        int floor = Math.Min(baseAlpha, MinArbitratedMaskAlpha);
        return Math.Clamp(baseAlpha - totalExtra, floor, baseAlpha);
    }

    private void RefreshMaskAlpha()
    {
        int alpha = ComputeEffectiveMaskAlpha(_baseMaskAlpha, _externalTintAlpha, _externalGradeStrength);
        _effectiveMaskAlpha = alpha;
        // The effective alpha is stored even before the overlay exists. EnsureChildren then builds
        // the overlay with this value.
        if (_overlay == null || !GodotObject.IsInstanceValid(_overlay))
            return;
        // The visual is refreshed only when the tint or alpha differs, which avoids redundant
        // redraws on repeated calls.
        if (_overlay.TintRgb != 0x04104A || _overlay.AlphaByte != alpha)
        {
            _overlay.TintRgb = 0x04104A;
            _overlay.AlphaByte = alpha;
            _overlay.RefreshVisual();
        }
    }
}
