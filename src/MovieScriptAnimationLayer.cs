/*
 * Plays timed sprite animations, multi-layer zoom collages and quadrant-tiled particle effects on
 * Godot nodes, and advances all of them from one Step call. Each Play or Spawn method checks its
 * input, decodes a clip through a static cache keyed by the normalized path, creates nodes under
 * the caller's parent, and appends an entry to one of three lists. Step must be called every frame
 * with a positive delta: it moves followers, fades, picks frames, counts down lifetimes and
 * removes finished entries, then recomputes the shared light-streak alpha. The Remove helpers
 * detach and free nodes, the Prune helpers drop entries whose nodes were freed elsewhere, and
 * ClearAll stops all three kinds.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
///   官服「电影特效 .was」运行时层：
///   <list type="bullet">
///     <item><description><see cref="PlaySpriteAnimation"/>——<c>PlaySpriteAnimation(filename=...)</c>，100ms ÷ speed 帧序。</description></item>
///     <item><description><see cref="PlayZoomquilt"/>——多层缩放叠画。</description></item>
///     <item><description><see cref="SpawnParticle"/>——官服象形粒子 WAS 四宫格运行时生成。</description></item>
///   </list>
///   切帧遇到空帧时<strong>不清屏</strong>，回退显示首个有效帧。
/// </summary>
public sealed class MovieScriptAnimationLayer
{
    /// <summary>一帧基准间隔（秒），按 speed 缩放。</summary>
    public const double BaseFrameIntervalSec = 0.1;

    /// <summary>官服脚本动画速度 1 单位 = 1/30 秒（来自日志：1650 ≈ 55 s）。</summary>
    public const double OfficialTicksPerSecond = 30.0;

    /// <summary>
    /// Tick count per frame used when a spec gives zero or a negative speed; at 30 ticks per second
    /// this is 8/30 ≈ 0.267 s per frame.
    /// </summary>
    public const int OfficialDefaultAnimSpeedTicks = 8;
    /// <summary>
    /// Default tick count for custom effects: 2 ticks, or 2/30 ≈ 0.067 s per frame, three times
    /// faster than the animation default.
    /// </summary>
    public const int OfficialDefaultCustomEffectSpeedTicks = 2;
    /// <summary>
    /// Ceiling of the NeedBg backdrop fade on the 0..255 alpha scale; 100 is about 39% opacity.
    /// </summary>
    private const float OfficialNeedBgMaxAlphaByte = 100f;
    /// <summary>
    /// Backdrop fade speed in alpha bytes per second, so going from 0 to the 100 ceiling takes
    /// 100/75 ≈ 1.33 s.
    /// </summary>
    private const double OfficialNeedBgFadeAlphaPerSec = 75d;

    /// <summary>
    /// Live animation entries. Every loop that can remove entries walks this list backwards, so
    /// RemoveAt during the loop never skips an item.
    /// </summary>
    private readonly List<ActiveAnimationEntry> _animations = new();
    /// <summary>
    /// Live zoom-collage entries, each owning one root node and its layer sprites.
    /// </summary>
    private readonly List<ActiveZoomquiltEntry> _zoomquilts = new();
    /// <summary>
    /// Live particle entries, each owning one Node2D layer plus its slot sprites and optional
    /// flash.
    /// </summary>
    private readonly List<ActiveParticleEntry> _particles = new();
    /// <summary>
    /// One counter shared by animations, collages and particles; it is pre-incremented, so the
    /// first suffix is 1 and node names stay unique within this instance.
    /// </summary>
    private int _nextSeq;

    /// <summary>活跃条目数（顺带清理已失效节点）。</summary>
    public int ActiveAnimationCount => PruneDeadAnimationsAndCount();
    /// <summary>
    /// Like ActiveAnimationCount, reading these counts first drops entries whose node was freed
    /// outside this class, so a read also changes the lists.
    /// </summary>
    public int ActiveZoomquiltCount => PruneDeadZoomquiltsAndCount();
    public int ActiveParticleCount => PruneDeadParticlesAndCount();

    /// <summary>本场景光带全屏扫光触发次数。</summary>
    public int LightStreakTriggerCount { get; private set; }

    /// <summary>最近一次光带扫光关联的粒子类型。</summary>
    public int LastLightStreakParType { get; private set; }

    /// <summary>当前叠加的最大光带 alpha（0..1），供 PostFx 全屏 flash。</summary>
    public float ActiveLightStreakAlpha { get; private set; }
    /// <summary>
    /// Treats an alpha at or below 0.001 as no streak, the same cut-off used to hide the flash
    /// node.
    /// </summary>
    public bool HasActiveLightStreak => ActiveLightStreakAlpha > 0.001f;

    /// <summary>只读访问全部粒子规格。</summary>
    public static IReadOnlyDictionary<int, MovieParticleVisualSpec> AllParticleSpecs => OfficialParticleSpecs;

    /// <summary>
    /// Inclusive range 50000..50004, the same five types that ResolveOfficialParticleMapping marks
    /// as follow particles.
    /// </summary>
    public static bool IsFollowParticleType(int parType)
        => parType >= 50000 && parType <= 50004;

    /// <summary>
    /// Inclusive range 60001..60006; both SpawnParticle and ResolveOfficialParticleLayout return
    /// null for these types.
    /// </summary>
    public static bool IsShaderParticleType(int parType)
        => parType >= 60001 && parType <= 60006;

    /// <summary>官服 Samiller 别名 → 物理库基础编号（10050..10053 → 10046..10049）。</summary>
    public static int ResolveSamillerBaseParType(int parType) => parType switch
    {
        10050 => 10046,
        10051 => 10047,
        10052 => 10048,
        10053 => 10049,
        _ => parType
    };

    /// <summary>
    /// Exact table lookup that reports false for an unknown type instead of substituting the
    /// fallback spec.
    /// </summary>
    public static bool TryGetParticleSpec(int parType, out MovieParticleVisualSpec spec)
        => OfficialParticleSpecs.TryGetValue(parType, out spec);

    /// <summary>
    /// Unknown types get DefaultFallbackParticle, whose values are rain with type 10001, so this
    /// lookup never fails.
    /// </summary>
    public static MovieParticleVisualSpec ResolveParticleSpec(int parType)
        => OfficialParticleSpecs.TryGetValue(parType, out var spec) ? spec : DefaultFallbackParticle;

    /// <summary>
    ///   官服 <c>GetOffsetPos</c> 象形布局：0 左上、1 右上、2 左下、3 右下。
    ///   Samiller 别名先解析到物理基础编号再取布局；计算在场景坐标系，估测叠层使用同一函数。
    /// </summary>
    /// <param name="QuadrantIndices">官服象形索引（0..3），与 <paramref name="QuadrantPositions"/> 顺序一致。</param>
    public readonly record struct OfficialParticleLayoutInfo(
        int ParType,
        int BaseResourceParType,
        bool UsesSamillerRes,
        string Stem,
        int[] QuadrantIndices,
        Vector2[] QuadrantPositions,
        int LoopStartFrame,
        int LoopEndFrame,
        bool IsFollow,
        bool HasLightStreak,
        bool Additive,
        Color? Tint);

    /// <summary>
    ///   仅解析粒子布局（不触达 WDF、不挂节点、不播放）。
    ///   - <paramref name="viewportSize"/> 省略时取 UIManager.GAME_W/H（缺省 1600×900）。
    /// </summary>
    public static OfficialParticleLayoutInfo? ResolveOfficialParticleLayout(
        int parType, Vector2? viewportSize = null)
    {
        // Shader 环境光无象形布局。
        if (IsShaderParticleType(parType))
            return null;

        // The steps below repeat the setup SpawnParticle performs, so a layout computed here
        // matches what a spawn would place; keep the two in step when changing either one.
        var spec = ResolveParticleSpec(parType);
        // A caller-given size wins; otherwise UIManager.GAME_W/H is used, with 1600×900 when
        // either is not positive.
        Vector2 vp = viewportSize ?? ResolveViewportSize();
        // Alias types 10050..10053 become 10046..10049; the base number chooses positions and loop
        // frames, while the mapping below still looks up the original type.
        int baseParType = ResolveSamillerBaseParType(parType);
        // True only when the type was an alias, i.e. the resolved base differs from the input.
        bool usesSamiTcp = baseParType != parType;
        var mapping = ResolveOfficialParticleMapping(parType, spec);
        string stem = mapping.Stem;
        int[] quadrants = mapping.Quadrants;
        bool additive = mapping.Additive;
        bool hasLight = mapping.HasLightStreak;
        Color? tint = mapping.Tint;
        // Follow is true if either the mapping row or the spec's default flag says so.
        bool isFollow = mapping.IsFollowParticle || spec.IsFollowDefault;
        // Types with no registered window return (0, -1), meaning the whole clip loops.
        var loopRange = ResolveOfficialLoopFrames(parType);

        // One position per quadrant index, in the same order; for example type 10047 has indices
        // {0, 2}, giving (0, 0) and (0, vp.Y).
        var positions = new Vector2[quadrants.Length];
        for (int i = 0; i < quadrants.Length; i++)
            positions[i] = ResolveOfficialQuadPosition(baseParType, quadrants[i], vp);

        return new OfficialParticleLayoutInfo(
            ParType: parType,
            BaseResourceParType: baseParType,
            UsesSamillerRes: usesSamiTcp,
            Stem: stem,
            QuadrantIndices: quadrants,
            QuadrantPositions: positions,
            LoopStartFrame: loopRange.Start,
            LoopEndFrame: loopRange.End,
            IsFollow: isFollow,
            HasLightStreak: hasLight,
            Additive: additive,
            Tint: tint);
    }

    /// <summary>官服脚本动画：帧间隔 = ticks × (1/30s)。</summary>
    public bool PlaySpriteAnimationOfficialTicks(Node parent, OfficialAnimationSpec spec)
    {
        // A null or freed parent, or a null spec, returns false before any loading, so false
        // always means no node was created.
        if (parent == null || !GodotObject.IsInstanceValid(parent) || spec == null)
            return false;
        if (string.IsNullOrWhiteSpace(spec.WdfKey))
            return false;

        // Trims and turns backslashes into forward slashes; this form is both the cache key and
        // the WdfKey later matched by StopAnimation.
        string normalizedKey = NormalizeWdfKey(spec.WdfKey);
        // A failed load or a clip without frames returns false with nothing added to the tree.
        if (!TryLoadClip(normalizedKey, out var clip) || clip == null || clip.FrameCount <= 0)
            return false;

        // Non-positive ticks fall back to 8; for example SpeedTicks 3 gives 3/30 = 0.1 s per
        // frame, the same as PlaySpriteAnimation at speed 1.
        int speedTicks = spec.SpeedTicks > 0 ? spec.SpeedTicks : OfficialDefaultAnimSpeedTicks;
        double frameIntervalSec = speedTicks / OfficialTicksPerSecond;
        return SpawnDecodedAnimation(parent, normalizedKey, clip, spec, frameIntervalSec);
    }

    /// <summary>
    /// Packs the loose arguments into an OfficialAnimationSpec and defers to the spec overload;
    /// note screenSpace defaults to true here, whereas PlaySpriteAnimation defaults it to false.
    /// </summary>
    public bool PlaySpriteAnimationOfficialTicks(
        Node parent,
        string wdfKey,
        Vector2 position,
        bool isOnce = true,
        int speedTicks = OfficialDefaultAnimSpeedTicks,
        bool screenSpace = true,
        bool isCenter = false,
        bool additive = false,
        int zIndex = 460,
        string id = null,
        string channel = null,
        MovieActorNode followActor = null,
        Vector2? followOffset = null,
        bool needBg = false,
        int bgColor = 0,
        int? fixAlpha = null,
        int? alignStyle = null,
        bool enableTopMost = false,
        bool adjustSizePos = false,
        float fadeInPerFrameAlpha = 0f,
        Vector2? viewportSize = null)
    {
        // A null followOffset becomes zero so later additions to the actor position are always
        // defined.
        return PlaySpriteAnimationOfficialTicks(parent, new OfficialAnimationSpec
        {
            WdfKey = wdfKey,
            Position = position,
            IsOnce = isOnce,
            SpeedTicks = speedTicks,
            ScreenSpace = screenSpace,
            IsCenter = isCenter,
            Additive = additive,
            ZIndex = zIndex,
            Id = id,
            Channel = channel,
            FollowActor = followActor,
            FollowOffset = followOffset ?? Vector2.Zero,
            NeedBg = needBg,
            BgColor = bgColor,
            FixAlpha = fixAlpha,
            AlignStyle = alignStyle,
            EnableTopMost = enableTopMost,
            AdjustSizePos = adjustSizePos,
            FadeInPerFrameAlpha = fadeInPerFrameAlpha,
            ViewportSize = viewportSize
        });
    }

    /// <summary>播放 WAS 动画并挂入场景树，成功返回 true。</summary>
    /// <param name="speed">播放速度：1.0 正常，>1 更快，&lt;1 更慢。</param>
    public bool PlaySpriteAnimation(
        Node parent,
        string wdfKey,
        Vector2 position,
        bool isOnce = true,
        float speed = 1f,
        bool screenSpace = false,
        bool isCenter = false,
        bool additive = false,
        int zIndex = 460,
        string id = null,
        string channel = null,
        MovieActorNode followActor = null,
        Vector2? followOffset = null)
    {
        // Same guards as the tick overload: no parent, a freed parent or a blank key returns
        // false.
        if (parent == null || !GodotObject.IsInstanceValid(parent)
            || string.IsNullOrWhiteSpace(wdfKey))
            return false;

        string normalizedKey = NormalizeWdfKey(wdfKey);
        // Loads through the same cache as the tick path, so one clip decoded here is reused by any
        // later call with the same key.
        if (!TryLoadClip(normalizedKey, out var clip) || clip == null || clip.FrameCount <= 0)
            return false;

        // Non-positive speed means 1; otherwise it is clamped to 0.1..8, so the interval runs from
        // 1 s down to 0.0125 s, and speed 2 gives 0.05 s.
        float s = speed > 0f ? Mathf.Clamp(speed, 0.1f, 8f) : 1f;
        double frameIntervalSec = BaseFrameIntervalSec / s;

        // The spec leaves SpeedTicks unset because the interval is already computed above; NeedBg,
        // alignment, fade and size fields keep whatever defaults OfficialAnimationSpec gives them.
        var spec = new OfficialAnimationSpec
        {
            WdfKey = wdfKey,
            Position = position,
            IsOnce = isOnce,
            ScreenSpace = screenSpace,
            IsCenter = isCenter,
            Additive = additive,
            ZIndex = zIndex,
            Id = id,
            Channel = channel,
            FollowActor = followActor,
            FollowOffset = followOffset ?? Vector2.Zero
        };

        return SpawnDecodedAnimation(parent, normalizedKey, clip, spec, frameIntervalSec);
    }

    /// <summary>官服 SpawnPartDisp2=1 自定义粒子：WasFile + 定位基准 + 跟随 actor。</summary>
    public bool SpawnCustomEffect(
        Node parent,
        string wdfKey,
        Vector2 worldPosition,
        bool playOnce = true,
        int speedTicks = OfficialDefaultCustomEffectSpeedTicks,
        MovieActorNode followActor = null,
        int layer = 0,
        int positionAnchor = 0,
        Vector2? followOffset = null,
        string id = null)
    {
        // Anchor 1 lifts the effect 40 px and anchor 2 lifts it 84 px; any other value adds
        // nothing.
        Vector2 anchorOffset = positionAnchor switch
        {
            1 => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0f, -40f),
            2 => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0f, -84f),
            _ => Vector2.Zero
        };
        // The anchor shift and the caller's offset are summed, and the sum is only used while the
        // effect follows an actor.
        Vector2 off = anchorOffset + (followOffset ?? Vector2.Zero);
        // Only an actor-bound effect on layer 1 gets z −10, below siblings at the default 0; every
        // other effect uses 460.
        int z = followActor != null && layer == 1 ? -10 : 460;
        // Always world space and never centred, so when followActor is valid the sprite tracks it
        // from the first frame.
        return PlaySpriteAnimationOfficialTicks(parent, new OfficialAnimationSpec
        {
            WdfKey = wdfKey,
            Position = worldPosition,
            IsOnce = playOnce,
            SpeedTicks = speedTicks > 0 ? speedTicks : OfficialDefaultCustomEffectSpeedTicks,
            ScreenSpace = false,
            IsCenter = false,
            Additive = false,
            ZIndex = z,
            Id = id,
            Channel = "custom_effect",
            FollowActor = followActor,
            FollowOffset = off
        });
    }

    /// <summary>官服 PlayZoomquilt：页面级多层缩放叠画；缩放到位后按 waitTimeFrames 停留再移除。</summary>
    public bool PlayZoomquilt(
        Node parent,
        int num,
        string filename,
        string path = "wzife",
        int startScale = 1,
        int endScale = 1,
        int scaleRate = 1,
        int waitTimeFrames = 0,
        bool topMost = true,
        Vector2? viewportSize = null)
    {
        // A null or freed parent, a non-positive layer count or a blank file name returns false
        // without creating nodes.
        if (parent == null || !GodotObject.IsInstanceValid(parent)
            || num <= 0 || string.IsNullOrWhiteSpace(filename))
            return false;

        Vector2 vp = viewportSize ?? ResolveViewportSize();
        // Each of up to 32 layers is looked up separately and missing ones are skipped, so fewer
        // layers than num may come back; none at all means false.
        var textures = LoadZoomquiltTextures(num, filename, path);
        if (textures.Count == 0)
            return false;

        int seq = ++_nextSeq;
        // The root sits at the viewport centre so the centred layer sprites scale around the
        // middle of the screen; topMost uses absolute z 920, otherwise z 450 relative to the
        // parent.
        var root = new Node2D
        {
            Name = $"MovieZoomquilt_{seq}",
            Position = vp * 0.5f,
            ZIndex = topMost ? 920 : 450,
            ZAsRelative = !topMost
        };
        parent.AddChild(root);

        // Values above 10 are read as percentages, so 150 becomes 1.5; values 1..10 are used as
        // is; zero or negative become 1.
        float start = startScale > 0 ? (startScale > 10 ? startScale / 100f : startScale) : 1f;
        float end = endScale > 0 ? (endScale > 10 ? endScale / 100f : endScale) : 1f;
        // Rate is thousandths of scale per tick, with 10 used when not positive and a floor of
        // 0.002; for example scaleRate 20 gives 0.02 per tick, or 0.6 per second.
        float stepRate = Math.Max(0.002f, Math.Abs(scaleRate > 0 ? scaleRate : 10) / 1000f);
        // The sign follows the direction from start to end, letting Step test arrival with one
        // comparison per direction.
        float signedRate = (end >= start ? stepRate : -stepRate) * (float)OfficialTicksPerSecond;

        var first = textures[0];
        float fitX = vp.X / Mathf.Max(1f, first.GetWidth());
        float fitY = vp.Y / Mathf.Max(1f, first.GetHeight());
        // Covers the viewport by the larger axis ratio and never shrinks below 1; an 800×600 first
        // layer on 1600×900 gives max(2, 1.5) = 2.
        float viewportFillScale = Mathf.Max(1f, Mathf.Max(fitX, fitY));
        // With a single layer the fill is divided by the smaller of start and end (at least 0.25),
        // so the image still covers the screen at that scale; fill 2 with start 0.5 gives 4.
        if (textures.Count == 1)
        {
            float baseScale = Mathf.Max(0.25f, Mathf.Min(start, end));
            viewportFillScale /= baseScale;
        }

        var sprites = new List<Sprite2D>(textures.Count);
        for (int i = 0; i < textures.Count; i++)
        {
            // Layer i is drawn above layer i−1, and ApplyZoomquiltScale halves the scale at each
            // higher index.
            var sprite = new Sprite2D
            {
                Name = $"QuiltLayer_{i}",
                Texture = textures[i],
                Centered = true,
                ZIndex = i
            };
            root.AddChild(sprite);
            sprites.Add(sprite);
        }

        // Hold after arrival is waitTimeFrames/30 s when given; otherwise 0.5 s when start and end
        // match (nothing to animate), else zero so the collage is removed on the step it arrives.
        var entry = new ActiveZoomquiltEntry
        {
            Root = root,
            Sprites = sprites,
            ViewportFitScale = viewportFillScale,
            StartScale = start,
            EndScale = end,
            CurrentScale = start,
            SignedRatePerSec = signedRate,
            HoldRemainSec = waitTimeFrames > 0
                ? waitTimeFrames / OfficialTicksPerSecond
                : Math.Abs(end - start) < 0.001f
                    ? 0.5
                    : 0.0
        };
        // Sets the start scale at once so the first drawn frame is not shown at the sprites'
        // default scale 1.
        ApplyZoomquiltScale(entry);
        _zoomquilts.Add(entry);
        return true;
    }

    /// <summary>官服 StopZoomquilt。</summary>
    public void StopAllZoomquilts()
    {
        // Backwards walk because RemoveZoomquiltAt shifts later items down.
        for (int i = _zoomquilts.Count - 1; i >= 0; i--)
            RemoveZoomquiltAt(i);
    }

    /// <summary>
    /// Shared by every animation entry point: builds the optional backdrop, the sprite, its
    /// placement and fade state, then registers an entry that Step advances.
    /// </summary>
    private bool SpawnDecodedAnimation(
        Node parent,
        string normalizedKey,
        DecodedWasClip clip,
        OfficialAnimationSpec spec,
        double frameIntervalSec)
    {
        int seq = ++_nextSeq;
        // EnableTopMost raises z to at least 920 and, below, makes z absolute instead of relative
        // to the parent.
        int baseZ = spec.EnableTopMost ? Math.Max(spec.ZIndex, 920) : spec.ZIndex;

        Vector2 vp = spec.ViewportSize ?? ResolveViewportSize();
        DORSAREN.UI.OfficialKit.OfficialNineSlice bgSlice = null;
        float bgAlphaByte = 0f;
        bool bgFadeIn = false;
        // A backdrop needs a Control parent; with a Node2D parent NeedBg is ignored and the
        // animation plays without one.
        if (spec.NeedBg && parent is Control parentCtl)
        {
            // Any exception while building the backdrop leaves bgSlice null and the animation
            // continues without it.
            try
            {
                // The child name carries seq, so each animation gets its own backdrop node rather
                // than sharing one.
                bgSlice = DORSAREN.UI.OfficialKit.OfficialSkinPresets.EnsureKitChild<DORSAREN.UI.OfficialKit.OfficialNineSlice>(
                    parentCtl, $"MovieAnimBg_{seq}", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
                if (bgSlice != null)
                {
                    bgSlice.UseSolidWhiteBase = true;
                    bgSlice.PatchMargins = Vector4I.Zero;
                    bgSlice.StretchFlag = 3;
                    // Keeps only the low 24 bits of BgColor, so a value in the top byte never
                    // reaches the tint.
                    bgSlice.TintRgb = spec.BgColor & 0x00FFFFFF;
                    bgSlice.BlockInput = false;
                    bgSlice.MouseFilter = Control.MouseFilterEnum.Ignore;
                    // One below the sprite's z so the backdrop always draws behind its animation.
                    bgSlice.ZIndex = baseZ - 1;
                    bgSlice.ZAsRelative = !spec.EnableTopMost;
                    // 多问 4：NeedBg=1 默认淡入 100/255 (40%)；FixAlpha_B 显式时即时铺设。
                    if (spec.FixAlpha.HasValue)
                    {
                        // 规格值钳位到 byte 区。
                        bgAlphaByte = Math.Clamp(spec.FixAlpha.Value, 0, 255);
                        bgFadeIn = false;
                    }
                    else
                    {
                        // Without FixAlpha the backdrop starts fully transparent and Step raises
                        // it toward 100 at 75 per second.
                        bgAlphaByte = 0f;
                        bgFadeIn = true;
                    }
                    // The float is rounded and clamped again before being stored as a byte-range
                    // integer.
                    bgSlice.AlphaByte = Mathf.Clamp(Mathf.RoundToInt(bgAlphaByte), 0, 255);
                    bgSlice.Visible = true;
                    // Sized to the whole viewport starting at the parent's origin.
                    DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(bgSlice, 0, 0, vp.X, vp.Y);
                    bgSlice.RefreshVisual();
                }
            }
            catch { bgSlice = null; }
        }

        var sprite = new Sprite2D
        {
            Name = $"MovieAnim_{seq}",
            Centered = false,
            ZIndex = baseZ,
            ZAsRelative = !spec.EnableTopMost
        };
        if (spec.Additive)
            sprite.Material = OfficialKitAssets.GetAdditiveMaterial();

        // The sprite joins the tree before its first texture is set; ApplyAnimationFrame at the
        // end fills it in.
        parent.AddChild(sprite);

        // Placement uses the first non-empty frame, clamped into range, so a clip whose early
        // frames are empty is still measured correctly.
        int displayFrame = Math.Clamp(clip.FirstNonNullFrame, 0, clip.FrameCount - 1);
        Vector2 frameSizePx = clip.Sizes[displayFrame];
        // Offsets were stored negated at decode time, so negating again gives the frame's key
        // point as a positive value for the alignment math.
        Vector2 frameOffPx = -clip.Offsets[displayFrame];

        float scaleFit = 1f;
        // 官服 ViewerAdjustObjSize：帧达到 800×600 基准且页面更大时按 vp.X/800 等比放大。
        if (spec.AdjustSizePos && (frameSizePx.X >= 800f || frameSizePx.Y >= 600f))
        {
            // Scaling applies only when the viewport is larger on at least one axis; an 800×600
            // frame on a 1600×900 viewport gets scale 1600/800 = 2.
            if (vp.X > frameSizePx.X || vp.Y > frameSizePx.Y)
            {
                scaleFit = vp.X / 800f;
                sprite.Scale = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(scaleFit, scaleFit);
            }
        }

        Vector2 fo = spec.FollowOffset;
        // Actor following wins over alignment, and a screen-space spec never follows even when an
        // actor is given.
        if (spec.FollowActor != null
            && GodotObject.IsInstanceValid(spec.FollowActor)
            && !spec.ScreenSpace)
        {
            sprite.GlobalPosition = spec.FollowActor.GlobalPosition + fo;
        }
        else if (spec.AlignStyle.HasValue)
        {
            // Alignment works in scaled units: the frame size and the position plus key point are
            // both multiplied by scaleFit before the position helper is called.
            Vector2 scaled = frameSizePx * scaleFit;
            float aivsX = (spec.Position.X + frameOffPx.X) * scaleFit;
            float aivsY = (spec.Position.Y + frameOffPx.Y) * scaleFit;
            sprite.Position = MovieScriptOverlayLayer.ComputeOfficialAdjustObjPosition(
                vp, scaled, spec.AlignStyle.Value, aivsX, aivsY);
        }
        else
        {
            // Plain case: the spec position is the node position, and ApplyAnimationFrame then
            // shifts the texture by the frame offset.
            sprite.Position = spec.Position;
        }

        // 多问 5：dsub_4CAFB0 Fix_A == 1 路径是 0/255/255 单开线性 fade（不是 100/255 RGB 赋值）。
        float initialFadeAlpha = spec.FadeInPerFrameAlpha > 0f ? 1f / 255f : 1f;
        // Fading sprites start at alpha 1/255 and Step adds FadeInPerFrameAlpha per tick; sprites
        // without a fade keep their Modulate untouched at full alpha.
        if (spec.FadeInPerFrameAlpha > 0f)
            sprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, initialFadeAlpha);

        // FrameIntervalSec is floored at 5 ms; CurrentFrame starts at the first non-empty frame;
        // FollowActor is kept only when placement used it, so Step never moves screen-space
        // sprites.
        var entry = new ActiveAnimationEntry
        {
            Sprite = sprite,
            BgSlice = bgSlice,
            BgAlphaByte = bgAlphaByte,
            BgFadeIn = bgFadeIn,
            Clip = clip,
            Id = (spec.Id ?? string.Empty).Trim(),
            WdfKey = normalizedKey,
            Channel = (spec.Channel ?? string.Empty).Trim(),
            IsOnce = spec.IsOnce,
            IsCenter = spec.IsCenter,
            FrameIntervalSec = Math.Max(0.005, frameIntervalSec),
            ElapsedSec = 0,
            CurrentFrame = clip.FirstNonNullFrame,
            FadeInPerFrameAlpha = MathF.Max(0f, spec.FadeInPerFrameAlpha),
            CurrentAlpha01 = initialFadeAlpha,
            MaxDurationSec = spec.MaxDurationSec > 0 ? spec.MaxDurationSec : 0,
            FollowActor = spec.FollowActor != null && GodotObject.IsInstanceValid(spec.FollowActor) && !spec.ScreenSpace
                ? spec.FollowActor
                : null,
            FollowOffset = fo
        };

        // The first frame is applied before the entry is registered, so the sprite is never
        // visible without a texture.
        ApplyAnimationFrame(entry);
        _animations.Add(entry);
        return true;
    }

    /// <summary>
    ///   停止一个或多个动画。<paramref name="idOrKey"/> 为东映「ID号」或 WDF 路径（支持末段匹配）。
    ///   两者皆空或传 "all" 时清空全部；<paramref name="channel"/> 可对动画与粒子的 Channel 做额外过滤。
    /// </summary>
    public int StopAnimation(string idOrKey = null, string channel = null)
    {
        // Null filters become empty strings so the checks below need no null tests.
        string key = (idOrKey ?? string.Empty).Trim();
        string ch = (channel ?? string.Empty).Trim();
        // Clears everything when both filters are empty or the key is "all" in any letter case.
        bool all = string.IsNullOrEmpty(key) && string.IsNullOrEmpty(ch)
                   || string.Equals(key, "all", StringComparison.OrdinalIgnoreCase);
        int removed = 0;
        for (int i = _animations.Count - 1; i >= 0; i--)
        {
            var entry = _animations[i];
            bool match = all;
            // A key matches by Id, by exact normalized path, or by path suffix; "fx/a.was" matches
            // a stored "pack/fx/a.was", and the last test is a plain suffix test, so "a.was" also
            // matches "xa.was".
            if (!match && !string.IsNullOrEmpty(key))
            {
                string normKey = NormalizeWdfKey(key);
                match = string.Equals(entry.Id, key, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(entry.WdfKey, normKey, StringComparison.OrdinalIgnoreCase)
                         || entry.WdfKey.EndsWith("/" + normKey, StringComparison.OrdinalIgnoreCase)
                         || entry.WdfKey.EndsWith(normKey, StringComparison.OrdinalIgnoreCase);
            }
            // The channel is used only when no key is given; once a key is present the channel
            // argument has no effect.
            if (!match && string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(ch)) match = string.Equals(entry.Channel, ch, StringComparison.OrdinalIgnoreCase);

            // Returns how many entries were removed, counting each once.
            if (match) { RemoveAnimationAt(i); removed++; }
        }
        return removed;
    }

    /// <summary>
    /// Frees every animation sprite and backdrop; entries are removed from the end so indices stay
    /// valid.
    /// </summary>
    public void StopAllAnimations()
    {
        for (int i = _animations.Count - 1; i >= 0; i--)
            RemoveAnimationAt(i);
    }

    /// <summary>播放官服象形粒子到指定 Node2D 层（渲染层 keyLayer=0，遮罩层=1）。</summary>
    public Node2D SpawnParticle(
        Node2D parentLayer,
        int parType,
        bool isFollow = false,
        MovieActorNode followActor = null,
        Vector2 worldPosition = default,
        bool followCamera = false,
        Func<FollowCamera> cameraGetter = null,
        float emitSec = 5f,
        string followId = null)
    {
        // Returns null rather than false on failure so callers can tell success by a non-null
        // layer node.
        if (parentLayer == null || !GodotObject.IsInstanceValid(parentLayer))
            return null;

        // 跳过 Shader 环境光：其语义与「文件四宫格」(.was) 完全不同，
        // 纯着色器效果由 MovieScriptPostFxLayer.ApplyShaderEffectType 处理。
        if (IsShaderParticleType(parType))
        {
            GameLog.D($"[MovieScript·Particle] parType={parType} 为纯着色器粒子，应由 MovieScriptPostFxLayer 处理，跳过 WAS 粒子生成");
            return null;
        }

        // The same spec, alias and mapping lookups as ResolveOfficialParticleLayout, so the
        // spawned layout matches that method's result.
        var spec = ResolveParticleSpec(parType);
        int baseParType = ResolveSamillerBaseParType(parType);
        var mapping = ResolveOfficialParticleMapping(parType, spec);
        string stem = mapping.Stem;
        int[] quadrants = mapping.Quadrants;
        bool additive = mapping.Additive;
        bool hasLight = mapping.HasLightStreak;
        Color? tint = mapping.Tint;
        // The caller's flag is ORed with the table flags, so a caller cannot turn following off
        // for a type the tables mark as following.
        isFollow = isFollow || mapping.IsFollowParticle || spec.IsFollowDefault;

        // 非跟随粒子 emitSec<=0 时不生成。
        if (!isFollow && emitSec <= 0f)
            return null;

        // Always uses the game size; unlike ResolveOfficialParticleLayout there is no viewport
        // override here.
        Vector2 vp = ResolveViewportSize();
        int seq = ++_nextSeq;

        // Follow particles sit at z 470, screen-filling ones at 480, so the fullscreen effects
        // draw over follow effects on the same parent.
        var layer = new Node2D
        {
            Name = $"MovieParticle_{parType}_{seq}",
            ZIndex = isFollow ? 470 : 480
        };

        var loopRange = ResolveOfficialLoopFrames(parType);
        // Frames advance one per tick (1/30 s); non-follow particles always have a finite life of
        // at least 0.01 s; FollowId prefers the explicit id, then the actor's id; light streaks
        // are only for non-follow types.
        var entry = new ActiveParticleEntry
        {
            Node = layer,
            ParType = parType,
            BaseResourceParType = baseParType,
            OfficialStem = stem,
            IsFollow = isFollow,
            FollowId = (followId ?? followActor?.ActorId ?? string.Empty).Trim(),
            FollowActor = isFollow && followActor != null && GodotObject.IsInstanceValid(followActor)
                ? followActor
                : null,
            FollowOffset = Vector2.Zero,
            FollowCamera = !isFollow && followCamera,
            CameraGetter = cameraGetter,
            ViewportSize = vp,
            // 跟随粒子 emitSec<=0 时常驻，直至显式停止。
            HasFiniteDuration = !isFollow || emitSec > 0f,
            RemainSec = !isFollow || emitSec > 0f ? Math.Max(0.01, emitSec) : 0,
            ElapsedSec = 0,
            FrameIntervalSec = 1d / OfficialTicksPerSecond,
            LoopStartFrame = loopRange.Start,
            LoopEndFrame = loopRange.End,
            HasLightStreak = hasLight && !isFollow,
            LightStreakCycleSec = 0
        };

        if (!isFollow)
        {
            // Quadrant sprites are scaled from a 1024×768 layout; at 1600×900 the factors are
            // 1.5625 horizontally and about 1.17 vertically.
            var spriteScale = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X / 1024f, vp.Y / 768f);
            foreach (int quadIndex in quadrants)
            {
                // Quadrant files are numbered from 1, so quadrant 0 of stem "rain" loads
                // "particles\tcp\rain_1.tcp".
                string subStem = $"particles\\tcp\\{stem}_{quadIndex + 1}.tcp";
                if (!TryLoadMapFxClip(subStem, out var clip) || clip == null)
                {
                    GameLog.W($"[MovieScript·Particle] 缺失官服粒子 WAS 资源 key={subStem} parType={parType}");
                    // A missing quadrant is logged and skipped, so a partial set of quadrants can
                    // still play.
                    continue;
                }
                // Positions use the base type, so alias types such as 10050 get the same edge
                // layout as 10046.
                Vector2 quadPos = ResolveOfficialQuadPosition(baseParType, quadIndex, vp);
                var sprite = new Sprite2D
                {
                    Name = $"Quad_{quadIndex + 1}",
                    Centered = false,
                    Position = quadPos,
                    Scale = spriteScale,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest
                };
                if (tint.HasValue)
                    sprite.Modulate = tint.Value;
                if (additive)
                    sprite.Material = OfficialKitAssets.GetAdditiveMaterial();

                layer.AddChild(sprite);
                // CurrentFrame −1 never equals a real frame, forcing the first ApplyParticleFrames
                // call to assign a texture.
                entry.Slots.Add(new ParticleSlotSprite { Sprite = sprite, Clip = clip, CurrentFrame = -1 });
            }
            // If every quadrant failed, the unattached layer is freed and null is returned.
            if (entry.Slots.Count == 0)
            {
                layer.QueueFree();
                return null;
            }

            if (entry.HasLightStreak)
                AttachLightStreakFlash(entry, vp);

            // 走摄像机时：节点对齐相机 top-left。
            var camProbe = cameraGetter?.Invoke();
            // Position priority: a live camera first, then a non-zero world position when not
            // following the camera, else the origin; subtracting half the viewport turns a centre
            // point into the top-left corner.
            if (camProbe != null && GodotObject.IsInstanceValid(camProbe))
                layer.GlobalPosition = camProbe.GlobalPosition - vp * 0.5f;
            else if (!followCamera && worldPosition != Vector2.Zero)
                layer.GlobalPosition = worldPosition - vp * 0.5f;
            else
                layer.GlobalPosition = Vector2.Zero; // 全屏覆盖
        }
        else
        {
            // 跟随粒子：50000..50004 加载单文件 tcp，其他类型取第一象形。
            string singleStem = parType >= 50000 && parType <= 50004
                ? $"particles\\tcp\\{stem}.tcp"
                : $"particles\\tcp\\{stem}_1.tcp";
            // If the type's own file is missing the whitefog clip is tried before giving up, so a
            // follow particle still shows something.
            if (!TryLoadMapFxClip(singleStem, out var clip) || clip == null)
            {
                if (!TryLoadMapFxClip("particles\\tcp\\whitefog.tcp", out clip) || clip == null)
                {
                    GameLog.W($"[MovieScript·Particle] 缺失官服跟随粒子 WAS 资源 key={singleStem} parType={parType}");
                    layer.QueueFree();
                    return null;
                }
            }
            var sprite = new Sprite2D
            {
                Name = "FollowSprite",
                Centered = false,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest
            };
            if (tint.HasValue)
                sprite.Modulate = tint.Value;
            if (additive)
                sprite.Material = OfficialKitAssets.GetAdditiveMaterial();
            layer.AddChild(sprite);
            entry.Slots.Add(new ParticleSlotSprite { Sprite = sprite, Clip = clip, CurrentFrame = -1 });
            // FollowOffset is zero at this point, so the layer starts exactly on the actor.
            if (entry.FollowActor != null)
                layer.GlobalPosition = entry.FollowActor.GlobalPosition + entry.FollowOffset;
            else
                layer.GlobalPosition = worldPosition;
        }

        // Frame 0 is applied before AddChild, so the layer enters the tree with textures already
        // set.
        ApplyParticleFrames(entry, 0);
        parentLayer.AddChild(layer);
        _particles.Add(entry);
        return layer;
    }

    /// <summary>停止特定 parType 的中断粒子（用于 ReleaseParts 脚本切换）。</summary>
    public int StopParticleByType(int parType)
    {
        // Matches the exact type passed to SpawnParticle; aliases are not folded, so stopping
        // 10046 leaves a running 10050 alone.
        int n = 0;
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            if (_particles[i].ParType != parType) continue;
            RemoveParticleAt(i);
            n++;
        }
        return n;
    }

    /// <summary>跟随粒子注销（GMTheChaPartCtrl::Destroy → GMPartEff::KillFollowParticle）。</summary>
    public int StopParticleByActor(string actorId)
    {
        // A blank id removes nothing and returns 0.
        if (string.IsNullOrWhiteSpace(actorId))
            return 0;
        string id = actorId.Trim();
        int n = 0;
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var entry = _particles[i];
            // Matches either the stored FollowId or the live actor's current ActorId, both
            // case-insensitively.
            bool match = string.Equals(entry.FollowId, id, StringComparison.OrdinalIgnoreCase)
                         || (entry.FollowActor != null && GodotObject.IsInstanceValid(entry.FollowActor)
                             && string.Equals(entry.FollowActor.ActorId, id, StringComparison.OrdinalIgnoreCase));
            if (!match) continue;
            RemoveParticleAt(i);
            n++;
        }
        return n;
    }

    public void StopAllParticles()
    {
        for (int i = _particles.Count - 1; i >= 0; i--)
            RemoveParticleAt(i);
    }

    /// <summary>
    /// Stops animations, then collages, then particles; the particle pass also brings
    /// ActiveLightStreakAlpha back to 0.
    /// </summary>
    public void ClearAll()
    {
        StopAllAnimations();
        StopAllZoomquilts();
        StopAllParticles();
    }

    /// <summary>逐帧推进动画与粒子。deltaSec 为自上一帧到此帧的真实秒数。</summary>
    public void Step(double deltaSec)
    {
        // Zero or negative delta returns at once, so passing 0 freezes fades, frames and lifetimes
        // for that call.
        if (deltaSec <= 0)
            return;

        // —— 推进动画 ——
        for (int i = _animations.Count - 1; i >= 0; i--)
        {
            var entry = _animations[i];
            // The sprite was freed elsewhere: its backdrop is freed here and the entry dropped
            // directly, since there is no sprite left for RemoveAnimationAt to free.
            if (entry.Sprite == null || !GodotObject.IsInstanceValid(entry.Sprite))
            {
                if (entry.BgSlice != null && GodotObject.IsInstanceValid(entry.BgSlice))
                {
                    entry.BgSlice.GetParent()?.RemoveChild(entry.BgSlice);
                    entry.BgSlice.QueueFree();
                }
                _animations.RemoveAt(i);
                continue;
            }

            // Losing the followed actor ends the whole animation rather than leaving it at its
            // last position.
            if (entry.FollowActor != null)
            {
                if (!GodotObject.IsInstanceValid(entry.FollowActor))
                {
                    RemoveAnimationAt(i);
                    continue;
                }

                entry.Sprite.GlobalPosition = entry.FollowActor.GlobalPosition + entry.FollowOffset;
            }

            // NeedBg=1 底图 alpha 0→100 按 75/s 淡入；FadeInPerFrameAlpha 为每 tick 增量（30 tick/s）。
            if (entry.BgFadeIn && entry.BgSlice != null && GodotObject.IsInstanceValid(entry.BgSlice))
            {
                // Adds delta × 75 and caps at 100; at 60 fps each step adds 1.25, reaching 100
                // after 80 steps.
                entry.BgAlphaByte = MathF.Min(OfficialNeedBgMaxAlphaByte, entry.BgAlphaByte + (float)(deltaSec * OfficialNeedBgFadeAlphaPerSec));
                entry.BgSlice.AlphaByte = Mathf.Clamp(Mathf.RoundToInt(entry.BgAlphaByte), 0, 255);
                entry.BgSlice.RefreshVisual();
                // Small tolerance so float rounding near 100 still ends the fade and stops further
                // refreshes.
                if (entry.BgAlphaByte >= OfficialNeedBgMaxAlphaByte - 0.01f)
                    entry.BgFadeIn = false;
            }
            if (entry.FadeInPerFrameAlpha > 0f && entry.CurrentAlpha01 < 0.999f)
            {
                // FadeInPerFrameAlpha is alpha bytes per tick; a value of 5 gives 5×30/255 ≈ 0.59
                // per second, so the sprite is opaque after about 1.7 s.
                float granChange = (float)(deltaSec * entry.FadeInPerFrameAlpha * OfficialTicksPerSecond / 255.0);
                entry.CurrentAlpha01 = MathF.Min(1f, entry.CurrentAlpha01 + granChange);
                entry.Sprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, entry.CurrentAlpha01);
            }

            entry.ElapsedSec += deltaSec;
            // Only a positive MaxDurationSec limits the lifetime; zero means no time cap.
            if (entry.MaxDurationSec > 0 && entry.ElapsedSec >= entry.MaxDurationSec)
            {
                RemoveAnimationAt(i);
                continue;
            }

            // The frame comes from total elapsed time, not from counted steps, so a large delta
            // skips frames instead of slowing playback; interval 0.1 s and elapsed 0.35 s give
            // tick 3.
            int ticks = (int)(entry.ElapsedSec / entry.FrameIntervalSec);
            // One-shot animations end once the tick passes the last frame; ten frames at 0.1 s are
            // removed when elapsed reaches 1.0 s.
            if (entry.IsOnce && ticks >= entry.Clip.FrameCount)
            {
                RemoveAnimationAt(i);
                continue;
            }

            // PlaySpriteAnimation 限定为 1 方向多帧，只播放第一个方向的帧序列。
            int frame = entry.Clip.FrameCount > 0 ? ticks % entry.Clip.FrameCount : 0;
            // The texture is only touched when the frame index changes, avoiding redundant
            // assignments on steps shorter than one frame.
            if (frame != entry.CurrentFrame)
            {
                entry.CurrentFrame = frame;
                ApplyAnimationFrame(entry);
            }
        }

        // —— 推进缩放特效 ——
        for (int i = _zoomquilts.Count - 1; i >= 0; i--)
        {
            var entry = _zoomquilts[i];
            // A root freed elsewhere drops the entry; its sprites are children and need no
            // separate cleanup here.
            if (entry.Root == null || !GodotObject.IsInstanceValid(entry.Root))
            {
                _zoomquilts.RemoveAt(i);
                continue;
            }

            // Arrival is tested with a 0.0001 margin in the travel direction, so float drift does
            // not keep a finished collage moving.
            bool atEnd = entry.SignedRatePerSec >= 0
                ? entry.CurrentScale >= entry.EndScale - 0.0001f
                : entry.CurrentScale <= entry.EndScale + 0.0001f;
            if (!atEnd)
            {
                // Advances and clamps; from 1.0 toward 1.5 at 0.3 per second a 1/60 s step adds
                // 0.005, and the step that would pass 1.5 sets exactly 1.5 and counts as arrival.
                float next = entry.CurrentScale + entry.SignedRatePerSec * (float)deltaSec;
                bool clamp = entry.SignedRatePerSec >= 0 ? next >= entry.EndScale : next <= entry.EndScale;
                entry.CurrentScale = clamp ? entry.EndScale : next;
                ApplyZoomquiltScale(entry);
                atEnd = clamp;
            }

            // After arrival the hold counts down; with no hold left the entry is removed in the
            // same step, otherwise on the first step after the hold reaches zero.
            if (atEnd)
            {
                if (entry.HoldRemainSec > 0)
                    entry.HoldRemainSec = Math.Max(0, entry.HoldRemainSec - deltaSec);
                else
                    RemoveZoomquiltAt(i);
            }
        }

        // —— 推进粒子 ——
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            // A particle layer freed elsewhere is only dropped from the list; nothing is left to
            // free.
            if (p.Node == null || !GodotObject.IsInstanceValid(p.Node))
            {
                _particles.RemoveAt(i);
                continue;
            }

            // A follow particle whose actor was freed is removed instead of staying at its last
            // position.
            if (p.IsFollow && p.FollowActor != null)
            {
                if (!GodotObject.IsInstanceValid(p.FollowActor))
                {
                    RemoveParticleAt(i);
                    continue;
                }
                p.Node.GlobalPosition = p.FollowActor.GlobalPosition + p.FollowOffset;
            }
            else if (!p.IsFollow && p.CameraGetter != null)
            {
                var cam = p.CameraGetter();
                if (cam != null && GodotObject.IsInstanceValid(cam))
                    p.Node.GlobalPosition = cam.GlobalPosition - p.ViewportSize * 0.5f;
            }

            p.ElapsedSec += deltaSec;
            // Ticks of 1/30 s from total elapsed time; ApplyParticleFrames turns this raw count
            // into a frame inside each slot's loop window.
            int ticks = (int)(p.ElapsedSec / p.FrameIntervalSec);
            ApplyParticleFrames(p, ticks);
            if (p.HasLightStreak)
                StepLightStreak(p, deltaSec);

            // Only finite particles count down; a follow particle spawned with emitSec ≤ 0 runs
            // until stopped.
            if (p.HasFiniteDuration)
            {
                p.RemainSec -= deltaSec;
                if (p.RemainSec <= 0)
                    RemoveParticleAt(i);
            }
        }

        // Recomputed once after all particles have stepped, so the published alpha is the maximum
        // across the current frame.
        RecomputeActiveLightStreakAlpha();
    }

    /// <summary>场景内当前所有活跃 Sprite2D，供测试或外部合成遍历。</summary>
    public IReadOnlyList<Sprite2D> GetActiveAnimations()
    {
        // Prunes freed entries first so the returned list holds only live sprites.
        PruneDeadAnimationsAndCount();
        var list = new List<Sprite2D>(_animations.Count);
        foreach (var entry in _animations)
            list.Add(entry.Sprite);
        return list;
    }

    /// <summary>场景内活跃粒子 Node2D。</summary>
    public IReadOnlyList<Node2D> GetActiveParticles()
    {
        // Same pruning as GetActiveAnimations, applied to particle layers.
        PruneDeadParticlesAndCount();
        var list = new List<Node2D>(_particles.Count);
        foreach (var p in _particles)
            list.Add(p.Node);
        return list;
    }

    /// <summary>
    /// Returns the earliest-spawned live layer of that type, or null when none is running.
    /// </summary>
    public Node2D FindActiveParticle(int parType)
    {
        PruneDeadParticlesAndCount();
        foreach (var p in _particles)
            if (p.ParType == parType)
                return p.Node;
        return null;
    }

    /// <summary>事件类粒子（官服事件粒子既跟随 actor，也由角色自身 Destroy 注销）。</summary>
    public Node2D FindFollowParticle(string actorId)
    {
        // Pruning runs before the blank-id check, so the list is cleaned even when the lookup
        // returns null.
        PruneDeadParticlesAndCount();
        if (string.IsNullOrWhiteSpace(actorId))
            return null;
        string id = actorId.Trim();
        foreach (var p in _particles)
        {
            // Only follow particles are considered, even if a non-follow entry carries a matching
            // FollowId.
            if (!p.IsFollow) continue;
            if (string.Equals(p.FollowId, id, StringComparison.OrdinalIgnoreCase)
                || (p.FollowActor != null
                    && GodotObject.IsInstanceValid(p.FollowActor)
                    && string.Equals(p.FollowActor.ActorId, id, StringComparison.OrdinalIgnoreCase)))
            {
                return p.Node;
            }
        }
        return null;
    }

    // ====================== 内部工具 ======================

    private static string NormalizeWdfKey(string raw)
        => raw.Trim().Replace('\\', '/');

    /// <summary>
    /// Static, so decoded clips are shared by all instances of this class and not cleared here;
    /// map-effect clips are stored under a "mapfx:" prefix, keeping them apart from clips of the
    /// same path loaded by TryLoadClip.
    /// </summary>
    private static readonly Dictionary<string, DecodedWasClip> ClipCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Built once on first use of the class and then only read.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, MovieParticleVisualSpec> OfficialParticleSpecs = BuildOfficialParticleSpecs();

    private static bool TryLoadClip(string normalizedKey, out DecodedWasClip clip)
    {
        if (ClipCache.TryGetValue(normalizedKey, out clip))
            return true;

        // Tries the pack lookups in TryReadPackBytes; no bytes leads to the static-texture path
        // below.
        byte[] bytes = TryReadPackBytes(normalizedKey);
        if (bytes == null || bytes.Length == 0)
        {
            // A plain image asset becomes a one-frame clip with zero offset, cached like any
            // decoded clip.
            if (OfficialUiTextureLoader.HasClassicPackAsset(normalizedKey))
            {
                var staticTexture = OfficialUiTextureLoader.LoadClassicTexture(normalizedKey);
                if (staticTexture != null)
                {
                    Vector2 size = staticTexture.GetSize();
                    clip = new DecodedWasClip
                    {
                        Textures = new[] { staticTexture },
                        Offsets = new[] { Vector2.Zero },
                        Sizes = new[] { size },
                        FirstNonNullFrame = 0,
                        FrameCount = 1
                    };
                    ClipCache[normalizedKey] = clip;
                    return true;
                }
            }
            // Failures are not cached, so a later call with the same key tries loading again.
            clip = null;
            return false;
        }

        try
        {
            var reader = WasReader.FromBytes(bytes);
            // A header that is invalid or reports no directions or frames fails without caching.
            if (!reader.IsValid || reader.DirectionNum <= 0 || reader.FrameNum <= 0)
            {
                clip = null;
                return false;
            }

            int frameCount = reader.FrameNum;
            var textures = new ImageTexture[frameCount];
            var offsets = new Vector2[frameCount];
            var sizes = new Vector2[frameCount];
            int firstValid = -1;
            // Only direction 0 is decoded; empty frames leave null slots that the frame setters
            // later replace with the first non-empty frame.
            for (int f = 0; f < frameCount; f++)
            {
                var frame = reader.GetFrame(0, f);
                if (frame == null || frame.Value.Img == null)
                    continue;

                textures[f] = ImageTexture.CreateFromImage(frame.Value.Img);
                // The frame's X and Y are stored negated, ready to be used directly as the sprite
                // Offset.
                offsets[f] = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(-frame.Value.X, -frame.Value.Y);
                sizes[f] = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(frame.Value.Width, frame.Value.Height);
                if (firstValid < 0)
                    firstValid = f;
            }

            // A clip where every frame is empty counts as a failed load.
            if (firstValid < 0)
            {
                clip = null;
                return false;
            }

            clip = new DecodedWasClip
            {
                Textures = textures,
                Offsets = offsets,
                Sizes = sizes,
                FirstNonNullFrame = firstValid,
                FrameCount = frameCount
            };
            ClipCache[normalizedKey] = clip;
            return true;
        }
        catch (Exception ex)
        {
            // Decode exceptions are logged with the key and turned into a false return.
            GameLog.W("[MovieScript·Anim] WasReader 解码失败 key=" + normalizedKey + ": " + ex.Message);
            clip = null;
            return false;
        }
    }

    /// <summary>
    ///   官服 `\particles\tcp\*.tcp` 在 WDF「地图特效」；找不到时回退到 <see cref="TryReadPackBytes"/>。
    /// </summary>
    private static byte[] TryReadMapFxBytes(string normalizedKey)
    {
        // Looks in the map-effect pack first with the key as given, then with backslashes, then
        // falls back to the general pack search.
        var data = ResourcePackRegistry.Get("地图特效", normalizedKey);
        if (data != null && data.Length > 0)
            return data;

        string backslash = normalizedKey.Replace('/', '\\');
        // The backslash form is only tried when it differs from the key, avoiding a repeated
        // lookup.
        if (!string.Equals(backslash, normalizedKey, StringComparison.Ordinal))
        {
            data = ResourcePackRegistry.Get("地图特效", backslash);
            if (data != null && data.Length > 0)
                return data;
        }

        return TryReadPackBytes(normalizedKey);
    }

    private static bool TryLoadMapFxClip(string key, out DecodedWasClip clip)
    {
        // The prefix keeps map-effect clips separate in the shared cache.
        string cacheKey = "mapfx:" + key;
        if (ClipCache.TryGetValue(cacheKey, out clip))
            return true;

        byte[] bytes = TryReadMapFxBytes(key);
        // Fewer than 16 bytes is treated as missing data and fails without caching.
        if (bytes == null || bytes.Length < 16)
        {
            clip = null;
            return false;
        }

        try
        {
            // The decode below follows the same steps as TryLoadClip; only the byte source and
            // cache key differ.
            var reader = WasReader.FromBytes(bytes);
            if (!reader.IsValid || reader.DirectionNum <= 0 || reader.FrameNum <= 0)
            {
                clip = null;
                return false;
            }

            int frameCount = reader.FrameNum;
            var textures = new ImageTexture[frameCount];
            var offsets = new Vector2[frameCount];
            var sizes = new Vector2[frameCount];
            int firstValid = -1;
            for (int f = 0; f < frameCount; f++)
            {
                var frame = reader.GetFrame(0, f);
                if (frame == null || frame.Value.Img == null)
                    continue;

                textures[f] = ImageTexture.CreateFromImage(frame.Value.Img);
                offsets[f] = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(-frame.Value.X, -frame.Value.Y);
                sizes[f] = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(frame.Value.Width, frame.Value.Height);
                if (firstValid < 0)
                    firstValid = f;
            }

            if (firstValid < 0)
            {
                clip = null;
                return false;
            }

            clip = new DecodedWasClip
            {
                Textures = textures,
                Offsets = offsets,
                Sizes = sizes,
                FirstNonNullFrame = firstValid,
                FrameCount = frameCount
            };
            ClipCache[cacheKey] = clip;
            return true;
        }
        catch (Exception ex)
        {
            GameLog.W("[MovieScript·Particle] WasReader 解码失败 key=" + key + ": " + ex.Message);
            clip = null;
            return false;
        }
    }

    /// <summary>
    ///   官服粒子循环帧区间（GMPartEff::m_loopFrameNo{1,2}）。
    ///   未登记类型返回 (0, -1)，表示整段循环不裁剪。
    /// </summary>
    private static (int Start, int End) ResolveOfficialLoopFrames(int parType)
    {
        // Keyed by the base type, so alias types share the loop window of their base; e.g. 10050
        // resolves to 10046 and gets (20, 39).
        int baseParType = ResolveSamillerBaseParType(parType);
        return baseParType switch
        {
            10001 => (10, 33),
            10002 => (10, 19),
            10014 => (29, 48),
            10005 => (0, 31),
            10009 => (9, 9),
            10060 => (20, 59),
            10061 => (0, 36),
            10003 or 10004 or 10006 or 10007 or 10008 or 10010 or
            10011 or 10013 or 10022 or 10023 or 10025 or 10027 or
            10030 or 10033 or 10042 or 10044 or 10045 or 10046 or
            10047 or 10048 or 10049 or 10057 or 10059 => (20, 39),
            _ => (0, -1)
        };
    }

    /// <summary>
    ///   官服 GMPartEff::GetOffsetPos 象形布局。
    ///   BaseParType 须已由 <see cref="ResolveSamillerBaseParType"/> 映射到物理库编号。
    /// </summary>
    private static Vector2 ResolveOfficialQuadPosition(int baseParType, int quadrantIndex, Vector2 vp)
    {
        // Edge layouts for 10046..10049 place their two quadrants on viewport corners; only these
        // four base types differ from the half-grid default.
        switch (baseParType)
        {
            case 10046: // 底部火焰：象形 2、3
                return quadrantIndex == 2 ? DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0f, vp.Y) : DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X, vp.Y);
            case 10047: // 左部火焰：象形 0、2
                return quadrantIndex == 0 ? Vector2.Zero : DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0f, vp.Y);
            case 10048: // 右部火焰：象形 1、3
                return quadrantIndex == 1 ? DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X, 0f) : DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X, vp.Y);
            case 10049: // 上部火焰：象形 0、1
                return quadrantIndex == 0 ? Vector2.Zero : DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X, 0f);
            // Half-viewport grid; on 1600×900 quadrant 1 is at (800, 0), quadrant 2 at (0, 450)
            // and quadrant 3 at (800, 450); any index above 2 lands on quadrant 3.
            default:
                // 象形 0 左上，象形 1 右上 (vp.X/2, 0)，象形 2 左下 (0, vp.Y/2)，象形 3 右下。
                return quadrantIndex switch
                {
                    0 => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0, 0),
                    1 => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X * 0.5f, 0),
                    2 => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(0, vp.Y * 0.5f),
                    _ => DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(vp.X * 0.5f, vp.Y * 0.5f),
                };
        }
    }

    /// <summary>
    /// Returned by ResolveParticleSpec for types missing from the table.
    /// </summary>
    private static readonly MovieParticleVisualSpec DefaultFallbackParticle = new(
        ParType: 10001,
        ZhName: "细雨",
        Code: "rain",
        IsFollowDefault: false,
        Amount: 56,
        LifetimeSec: 1.15f,
        ExtentX: 640f,
        ExtentY: 36f,
        DirX: -0.24f,
        DirY: 1.00f,
        SpreadDeg: 8f,
        VelMin: 260f,
        VelMax: 380f,
        GravityX: 0f,
        GravityY: 320f,
        ScaleMin: 1.6f,
        ScaleMax: 2.6f,
        ColorRgb: 0x00B8DCFF,
        AlphaByte: 185,
        Additive: false,
        LocalCoords: false
        );

    // 与官服 GMPartEff::GetOffsetPos 的用法完全一致：任选索引切片。
    private static readonly int[] Quads4 = { 0, 1, 2, 3 };
    /// <summary>
    /// Index arrays are shared across calls and returned inside layout info, so callers must not
    /// modify them.
    /// </summary>
    private static readonly int[] Quads3 = { 0, 1, 2 };
    private static readonly int[] QuadsTop2 = { 0, 1 };
    private static readonly int[] QuadsBottom2 = { 2, 3 };
    private static readonly int[] QuadsLeft2 = { 0, 2 };
    private static readonly int[] QuadsRight2 = { 1, 3 };
    private static readonly int[] QuadsFollow1 = { 0 };

    /// <summary>
    ///   官服粒子 → 文件基名 + 象形四宫格索引 + 跟随/叠加/色调/光带标志。
    /// </summary>
    private static (string Stem, int[] Quadrants, bool IsFollowParticle, bool Additive, Color? Tint, bool HasLightStreak)
        ResolveOfficialParticleMapping(int parType, MovieParticleVisualSpec spec)
    {
        // Tint shared by the alias types 10050..10053, applied over the base fire files.
        var glow = OfficialKitAssets.Rgb(0xC838FF, 235);
        switch (parType)
        {
            // The five follow types use one sprite each; 50000 reuses the whitefog file with a
            // grey tint.
            case 50001: return ("fire2", QuadsFollow1, true, true, null, false);
            case 50002: return ("blackfog", QuadsFollow1, true, false, null, false);
            case 50003: return ("redfog", QuadsFollow1, true, false, null, false);
            case 50004: return ("whitefog", QuadsFollow1, true, false, null, false);
            case 50000: return ("whitefog", QuadsFollow1, true, false, OfficialKitAssets.Rgb(0xDCDCDC, 210), false);
            case 10001: case 10028: case 10037: case 10055: case 10056: case 70003:
                return ("rain", Quads4, false, false, null, false);
            case 10002: case 10029: case 10038: case 10054:
                return ("storm", Quads4, false, false, null, false);
            case 10003: case 10026: case 10040:
                return ("snow", Quads4, false, false, null, false);
            case 10004: case 10041:
                return ("blizzard", Quads4, false, false, null, false);
            case 10005:
                // Thunder types are additive and the only rows that turn on the light-streak
                // flash.
                return ("thunder", Quads4, false, true, null, true);
            case 10006:
                return ("cloud", QuadsTop2, false, false, null, false);
            case 10007: case 70001: case 70004:
                return ("haze", Quads4, false, false, null, false);
            case 10008:
                return ("smokefog", Quads4, false, false, null, false);
            case 10009:
                return ("rainbow", QuadsTop2, false, false, null, false);
            case 10010:
                return ("firefly", Quads4, false, false, null, false);
            case 10011: case 10024: case 10039: case 10058:
                return ("sandstorm", Quads4, false, false, null, false);
            case 10012:
                return ("flower", Quads4, false, false, null, false);
            case 10013: case 10032: case 70002:
                return ("blacksmokefog", Quads4, false, false, null, false);
            case 10014: case 10031:
                return ("peachblossom", Quads4, false, false, null, false);
            case 10022:
                return ("carnival_leaves_1", Quads4, false, false, null, false);
            case 10023:
                return ("carnival_leaves_2", Quads3, false, false, null, false);
            case 10025:
                return ("carnival_sand_2", QuadsTop2, false, false, null, false);
            case 10027:
                return ("carnival_snow_2", Quads4, false, false, null, false);
            case 10030:
                return ("fly", Quads4, false, false, null, false);
            case 10033:
                return ("fly_cloud1", Quads4, false, false, null, false);
            case 10042:
                return ("tiangangstar_changsheng_max", Quads4, false, false, null, false);
            case 10043:
                return ("tiangangstar_changsheng_max", Quads4, false, false, OfficialKitAssets.Rgb(0xFFFFFF, 175), false);
            case 10044:
                return ("tiangangstar_cloud_max", Quads4, false, false, null, false);
            case 10045:
                return ("tiangangstar_cloud_min", Quads4, false, false, null, false);
            case 10046:
                return ("tiangangstar_fire_bottom", QuadsBottom2, false, false, null, false);
            case 10047:
                return ("tiangangstar_fire_left", QuadsLeft2, false, false, null, false);
            case 10048:
                return ("tiangangstar_fire_right", QuadsRight2, false, false, null, false);
            case 10049:
                return ("tiangangstar_fire_top", QuadsTop2, false, false, null, false);
            case 10050:
                return ("tiangangstar_fire_bottom", QuadsBottom2, false, false, glow, false);
            case 10051:
                return ("tiangangstar_fire_left", QuadsLeft2, false, false, glow, false);
            case 10052:
                return ("tiangangstar_fire_right", QuadsRight2, false, false, glow, false);
            case 10053:
                return ("tiangangstar_fire_top", QuadsTop2, false, false, glow, false);
            case 10057:
                return ("tiangangstar_sand_max", Quads4, false, false, null, false);
            case 10059:
                return ("tiangangstar_snow_max", Quads4, false, false, null, false);
            case 10060:
                return ("tiangangstar_snow_min", Quads4, false, false, null, false);
            case 10061:
                return ("tiangangstar_thunder_max", QuadsTop2, false, true, null, true);
            case 10062: case 10063:
                // Middle and low thunder reuse the max file and take their tint from the spec's
                // colour and alpha.
                return ("tiangangstar_thunder_max", QuadsTop2, false, true,
                    OfficialKitAssets.Rgb(spec.ColorRgb, spec.AlphaByte), true);
            case 10019: case 10064: case 10065: case 10066: case 10070: case 10072:
                // Rows from here take the additive flag and tint from the spec table, so editing
                // those spec values changes how these types look.
                return ("smokefog", Quads4, false, spec.Additive, OfficialKitAssets.Rgb(spec.ColorRgb, spec.AlphaByte), false);
            case 10017: case 10018: case 10020: case 10021: case 10036: case 10067: case 10068: case 10071:
                return ("firefly", Quads4, false, spec.Additive, OfficialKitAssets.Rgb(spec.ColorRgb, spec.AlphaByte), false);
            case 10073:
                return ("carnival_leaves_1", Quads4, false, false, OfficialKitAssets.Rgb(spec.ColorRgb, spec.AlphaByte), false);
            case 10015: case 10016: case 10034: case 10035: case 10069: case 10074:
                return ("fly", Quads4, false, spec.Additive, OfficialKitAssets.Rgb(spec.ColorRgb, spec.AlphaByte), false);
            // Any type not listed, including spec-table types with no row here, plays the rain
            // files on all four quadrants.
            default:
                return ("rain", Quads4, false, false, null, false);
        }
    }

    /// <summary>
    ///   光带脉冲：0→0.42 于 0.06 s，0.14 s 回落到 0；0.19 s 弱峰 0.28，0.36 s 归零；周期 1.15 s。
    /// </summary>
    private void AttachLightStreakFlash(ActiveParticleEntry entry, Vector2 vp)
    {
        // Counts each flash that is attached and records its type for LightStreakTriggerCount and
        // LastLightStreakParType.
        LightStreakTriggerCount++;
        LastLightStreakParType = entry.ParType;
        entry.LightStreakCycleSec = 0;
        // The pulse value at time 0 is 0, so the flash starts hidden.
        entry.LightStreakAlpha = ComputeLightStreakAlpha(0);

        try
        {
            // The flash is created under the particle's own layer node.
            var flash = DORSAREN.UI.OfficialKit.OfficialSkinPresets.EnsureKitChild<DORSAREN.UI.OfficialKit.OfficialNineSlice>(entry.Node, "LightStreak", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            if (flash != null)
            {
                flash.UseSolidWhiteBase = true;
                flash.PatchMargins = Vector4I.Zero;
                flash.StretchFlag = 3;
                flash.TintRgb = 0x00E6F2FF;
                flash.AlphaByte = Mathf.Clamp(Mathf.RoundToInt(entry.LightStreakAlpha * 255f), 0, 255);
                flash.BlockInput = false;
                flash.MouseFilter = Control.MouseFilterEnum.Ignore;
                // z 12 relative to the particle layer, drawn with the additive material over the
                // fullscreen area.
                flash.ZIndex = 12;
                flash.Material = OfficialKitAssets.GetAdditiveMaterial();
                flash.Visible = entry.LightStreakAlpha > 0.001f;
                DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(flash, 0f, 0f, vp.X, vp.Y);
                flash.RefreshVisual();
                entry.LightStreakSlice = flash;
            }
        }
        catch
        {
            entry.LightStreakSlice = null;
        }

        // Publishes the new maximum at once instead of waiting for the next Step.
        RecomputeActiveLightStreakAlpha();
    }

    private static float ComputeLightStreakAlpha(double cycleSec)
    {
        // Pulse within a 1.15 s cycle: t = 0.03 gives 0.21, t = 0.10 gives 0.42 × 0.5 = 0.21, t =
        // 0.165 gives 0.14, and from 0.36 to 1.15 it is 0.
        double t = cycleSec % 1.15;
        if (t < 0.06) return (float)(t / 0.06) * 0.42f;
        if (t < 0.14) return 0.42f * (float)(1.0 - (t - 0.06) / 0.08);
        if (t < 0.19) return (float)((t - 0.14) / 0.05) * 0.28f;
        if (t < 0.36) return 0.28f * (float)(1.0 - (t - 0.19) / 0.17);
        return 0f;
    }

    private static void StepLightStreak(ActiveParticleEntry entry, double deltaSec)
    {
        // The cycle time grows without bound; ComputeLightStreakAlpha takes it modulo 1.15.
        entry.LightStreakCycleSec += deltaSec;
        float alpha = ComputeLightStreakAlpha(entry.LightStreakCycleSec);
        entry.LightStreakAlpha = alpha;
        if (entry.LightStreakSlice != null && GodotObject.IsInstanceValid(entry.LightStreakSlice))
        {
            entry.LightStreakSlice.AlphaByte = Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255);
            entry.LightStreakSlice.Visible = alpha > 0.001f;
            entry.LightStreakSlice.RefreshVisual();
        }
    }

    private void RecomputeActiveLightStreakAlpha()
    {
        // The largest streak alpha among live streak particles, or 0 when there are none.
        float max = 0f;
        for (int i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            if (!p.HasLightStreak || p.Node == null || !GodotObject.IsInstanceValid(p.Node)) continue;
            if (p.LightStreakAlpha > max) max = p.LightStreakAlpha;
        }
        ActiveLightStreakAlpha = max;
    }

    /// <summary>按官服 GMPartEff::imgframe 语义选显当前帧（0-起点帧号统一）。</summary>
    private static void ApplyParticleFrames(ActiveParticleEntry entry, int rawFrame)
    {
        // 0-起点：电影 .was 的帧号 0 为有效首帧；-1 仅由 CurrentFrame 初值路径使用
        for (int i = 0; i < entry.Slots.Count; i++)
        {
            var slot = entry.Slots[i];
            int total = slot.Clip.FrameCount;
            if (total <= 0)
                continue;
            // 有循环区间时先播到 LoopEnd，之后在 [LoopStart, LoopEnd]（含端点）内循环；否则整段循环
            int frame;
            // A window exists only when end ≥ start and end ≥ 0; the (0, −1) default fails this
            // and loops the whole clip.
            if (entry.LoopEndFrame >= entry.LoopStartFrame && entry.LoopEndFrame >= 0)
            {
                // Window bounds are clamped to the slot's clip, so a short clip still gets a valid
                // window.
                int loopStart = Math.Clamp(entry.LoopStartFrame, 0, total - 1);
                int loopEnd = Math.Clamp(entry.LoopEndFrame, loopStart, total - 1);
                // Plays straight through up to loopEnd, then wraps inside [loopStart, loopEnd];
                // with window (20, 39) a raw frame of 45 gives 20 + 25 % 20 = 25.
                if (rawFrame <= loopEnd)
                    frame = Math.Clamp(rawFrame, 0, total - 1);
                else
                    frame = loopStart + (rawFrame - loopStart) % (loopEnd - loopStart + 1);
            }
            else
            {
                // No window: wraps over the whole clip, and the double modulo also keeps a
                // negative raw frame in range.
                frame = (rawFrame % total + total) % total;
            }
            if (frame == slot.CurrentFrame)
                continue;

            int idx = frame;
            var tex = slot.Clip.Textures[idx];
            // An empty frame shows the clip's first non-empty frame instead of clearing the
            // sprite.
            if (tex == null)
            {
                idx = slot.Clip.FirstNonNullFrame;
                tex = slot.Clip.Textures[idx];
            }
            if (tex == null)
                continue;

            // Stores the requested frame even when a fallback texture is shown, so the fallback is
            // not reassigned on every tick.
            slot.CurrentFrame = frame;
            slot.Sprite.Texture = tex;
            slot.Sprite.Offset = slot.Clip.Offsets[idx];
        }
    }

    /// <summary>按「技能特效」包与经典包依次读取原始字节。</summary>
    private static byte[] TryReadPackBytes(string normalizedKey)
    {
        // normalizedKey 已 NormalizeWdfKey（正斜杠）。
        var data = ResourcePackRegistry.Get("技能特效", normalizedKey);
        // First lookup is the skill-effect pack with forward slashes.
        if (data != null && data.Length > 0)
            return data;

        // 官服 WDF 原始路径常为反斜杠 `.was`
        string keyBackslash = ResourcePackRegistry.KeyFromAssetPath(normalizedKey);
        // The backslash form is tried only if it differs, then the same two forms are tried in the
        // classic pack.
        if (!string.Equals(keyBackslash, normalizedKey, StringComparison.Ordinal))
        {
            data = ResourcePackRegistry.Get("技能特效", keyBackslash);
            if (data != null && data.Length > 0)
                return data;
        }

        data = OfficialUiTextureLoader.ReadClassicPackBytes(normalizedKey);
        if (data != null && data.Length > 0)
            return data;

        if (!string.Equals(keyBackslash, normalizedKey, StringComparison.Ordinal))
        {
            data = OfficialUiTextureLoader.ReadClassicPackBytes(keyBackslash);
            if (data != null && data.Length > 0)
                return data;
        }

        return null;
    }

    private static List<Texture2D> LoadZoomquiltTextures(int num, string filename, string path)
    {
        // Capacity and layer count are both clamped to 1..32.
        var textures = new List<Texture2D>(Math.Clamp(num, 1, 32));
        string cleanFile = filename.Trim().Replace('\\', '/').Trim('/');
        // A null path falls back to "wzife"; both parts lose stray slashes so the joined keys have
        // none doubled.
        string cleanPath = (path ?? "wzife").Trim().Replace('\\', '/').Trim('/');
        int frameCount = Math.Clamp(num, 1, 32);

        // For each candidate the key is tried as given, then under the supplement folders with the
        // path, then without it; each key tries a plain image before a decoded clip.
        Texture2D LoadCandidate(string candidate)
        {
            foreach (string key in new[]
            {
                candidate,
                $"wdf/补充资源/电影动画/{cleanPath}/{candidate}",
                $"wdf/补充资源/电影UI/{cleanPath}/{candidate}",
                $"wdf/补充资源/电影动画/{candidate}",
                $"wdf/补充资源/电影UI/{candidate}",
            })
            {
                if (OfficialUiTextureLoader.HasClassicPackAsset(key))
                {
                    var staticTexture = OfficialUiTextureLoader.LoadClassicTexture(key);
                    if (staticTexture != null)
                        return staticTexture;
                }

                // From a decoded clip only the first non-empty frame is used as that layer's still
                // texture.
                if (!TryLoadClip(key, out var clip) || clip == null || clip.FrameCount <= 0)
                    continue;
                int idx = clip.FirstNonNullFrame;
                var tex = clip.Textures[idx];
                if (tex != null)
                    return tex;
            }
            return null;
        }

        for (int i = 0; i < frameCount; i++)
        {
            // Per layer the names i.tcp, i+1.tcp, i.png and i+1.png are tried in order, and layer
            // 0 also tries the bare file name, so both 0-based and 1-based numbering are accepted.
            var tex = LoadCandidate($"{cleanFile}/{i}.tcp")
                      ?? LoadCandidate($"{cleanFile}/{i + 1}.tcp")
                      ?? LoadCandidate($"{cleanFile}/{i}.png")
                      ?? LoadCandidate($"{cleanFile}/{i + 1}.png")
                      ?? (i == 0 ? LoadCandidate(cleanFile) : null);
            if (tex != null)
                textures.Add(tex);
        }

        return textures;
    }

    private static void ApplyZoomquiltScale(ActiveZoomquiltEntry entry)
    {
        if (entry.Root == null || !GodotObject.IsInstanceValid(entry.Root))
            return;
        // Current scale floored at 0.05 times the fill factor; 1.5 × 2 gives 3, so layer 0 is
        // drawn at 3, layer 1 at 1.5 and layer 2 at 0.75.
        float baseScale = Mathf.Max(0.05f, entry.CurrentScale) * Mathf.Max(1f, entry.ViewportFitScale);
        for (int i = 0; i < entry.Sprites.Count; i++)
        {
            var sprite = entry.Sprites[i];
            if (sprite == null || !GodotObject.IsInstanceValid(sprite))
                continue;
            // 背景层等比铺满；前景层逐层缩小一半。
            float layerScale = baseScale * Mathf.Pow(0.5f, i);
            sprite.Scale = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(layerScale, layerScale);
        }
    }

    /// <summary>按当前帧设置纹理与偏移；IsCenter 且帧无偏移时以帧尺寸居中。</summary>
    private static void ApplyAnimationFrame(ActiveAnimationEntry entry)
    {
        // Clamping keeps a stale or out-of-range CurrentFrame inside the clip's frame array.
        int frameIndex = Math.Clamp(entry.CurrentFrame, 0, entry.Clip.FrameCount - 1);
        var tex = entry.Clip.Textures[frameIndex];
        if (tex == null)
        {
            frameIndex = entry.Clip.FirstNonNullFrame;
            tex = entry.Clip.Textures[frameIndex];
        }
        if (tex == null)
            return;

        entry.Sprite.Texture = tex;
        var baseOffset = entry.Clip.Offsets[frameIndex];
        // Centring applies only when the frame has almost no offset of its own; a 64×48 frame then
        // gets offset (−32, −24).
        if (entry.IsCenter && baseOffset.LengthSquared() < 0.01f)
        {
            var size = entry.Clip.Sizes[frameIndex];
            baseOffset = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(-size.X * 0.5f, -size.Y * 0.5f);
        }
        entry.Sprite.Offset = baseOffset;
    }

    private void RemoveAnimationAt(int index)
    {
        // The entry leaves the list first, so a later failure while freeing nodes cannot leave a
        // stale entry behind.
        var entry = _animations[index];
        _animations.RemoveAt(index);
        if (entry.BgSlice != null && GodotObject.IsInstanceValid(entry.BgSlice))
        {
            // The node is detached before QueueFree so it stops drawing at once instead of at the
            // end of the frame.
            entry.BgSlice.GetParent()?.RemoveChild(entry.BgSlice);
            entry.BgSlice.QueueFree();
        }
        if (entry.Sprite != null && GodotObject.IsInstanceValid(entry.Sprite))
        {
            entry.Sprite.GetParent()?.RemoveChild(entry.Sprite);
            entry.Sprite.QueueFree();
        }
    }

    private void RemoveZoomquiltAt(int index)
    {
        var entry = _zoomquilts[index];
        // Freeing the root also takes its layer sprites with it.
        _zoomquilts.RemoveAt(index);
        if (entry.Root != null && GodotObject.IsInstanceValid(entry.Root))
        {
            entry.Root.GetParent()?.RemoveChild(entry.Root);
            entry.Root.QueueFree();
        }
    }

    private void RemoveParticleAt(int index)
    {
        var entry = _particles[index];
        _particles.RemoveAt(index);
        if (entry.LightStreakSlice != null && GodotObject.IsInstanceValid(entry.LightStreakSlice))
        {
            entry.LightStreakSlice.GetParent()?.RemoveChild(entry.LightStreakSlice);
            entry.LightStreakSlice.QueueFree();
        }
        // The entry's alpha is zeroed before recomputing, so ActiveLightStreakAlpha no longer
        // counts this particle.
        entry.LightStreakSlice = null;
        entry.LightStreakAlpha = 0f;
        if (entry.Node != null && GodotObject.IsInstanceValid(entry.Node))
        {
            entry.Node.GetParent()?.RemoveChild(entry.Node);
            entry.Node.QueueFree();
        }
        RecomputeActiveLightStreakAlpha();
    }

    /// <summary>
    /// Besides dropping entries with freed sprites, this also frees their backdrops, matching the
    /// cleanup in Step.
    /// </summary>
    private int PruneDeadAnimationsAndCount()
    {
        for (int i = _animations.Count - 1; i >= 0; i--)
        {
            if (_animations[i].Sprite == null || !GodotObject.IsInstanceValid(_animations[i].Sprite))
            {
                if (_animations[i].BgSlice != null && GodotObject.IsInstanceValid(_animations[i].BgSlice))
                {
                    _animations[i].BgSlice.GetParent()?.RemoveChild(_animations[i].BgSlice);
                    _animations[i].BgSlice.QueueFree();
                }
                _animations.RemoveAt(i);
            }
        } return _animations.Count;
    }

    private int PruneDeadZoomquiltsAndCount()
    {
        for (int i = _zoomquilts.Count - 1; i >= 0; i--)
        {
            if (_zoomquilts[i].Root == null || !GodotObject.IsInstanceValid(_zoomquilts[i].Root))
            {
                _zoomquilts.RemoveAt(i);
            }
        } return _zoomquilts.Count;
    }

    private static Vector2 ResolveViewportSize()
    {
        // Non-positive game sizes fall back to 1600×900, the default used by every path that does
        // not get a viewport size.
        float w = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
        float h = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
        return DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(w, h);
    }

    private int PruneDeadParticlesAndCount()
    {
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            if (_particles[i].Node == null || !GodotObject.IsInstanceValid(_particles[i].Node))
            {
                _particles.RemoveAt(i);
            }
        } return _particles.Count;
    }

    /// <summary>
    /// Add stores by ParType, so a repeated type would replace the earlier row.
    /// </summary>
    private static IReadOnlyDictionary<int, MovieParticleVisualSpec> BuildOfficialParticleSpecs()
    {
        var map = new Dictionary<int, MovieParticleVisualSpec>();
        void Add(MovieParticleVisualSpec spec) => map[spec.ParType] = spec;
        Add(new MovieParticleVisualSpec(10001, "细雨", "rain", false, 64, 1.15f, 680, 36, -0.22f, 1.00f, 8, 270, 390, 0, 320, 1.6f, 2.6f, 0x00B8DCFF, 185, false, false));
        Add(new MovieParticleVisualSpec(10002, "大雨", "storm", false, 140, 0.90f, 720, 40, -0.36f, 1.00f, 10, 430, 620, -30, 520, 2.0f, 3.6f, 0x0098C6FF, 215, false, false));
        Add(new MovieParticleVisualSpec(10003, "小雪", "snow", false, 58, 3.20f, 680, 60, -0.14f, 1.00f, 32, 34, 74, 6, 20, 2.6f, 5.2f, 0x00F2F8FF, 220, false, false));
        Add(new MovieParticleVisualSpec(10004, "暴雪", "blizzard", false, 132, 2.05f, 740, 80, -0.68f, 1.00f, 22, 145, 265, -45, 62, 3.0f, 6.4f, 0x00E6F2FF, 235, false, false));
        Add(new MovieParticleVisualSpec(10005, "闪电", "thunder", false, 48, 0.36f, 600, 45, 0.05f, 1.00f, 26, 400, 690, 0, 280, 3.5f, 7.5f, 0x00DCEBFF, 245, true, false));
        Add(new MovieParticleVisualSpec(10006, "乌云", "cloud", false, 28, 4.20f, 760, 180, -1.00f, 0.06f, 12, 22, 50, 0, 0, 18, 34, 0x003A4252, 150, false, false));
        Add(new MovieParticleVisualSpec(10007, "薄雾", "haze", false, 34, 4.40f, 760, 240, 1.00f, -0.04f, 18, 14, 34, 0, -3, 16, 30, 0x00DCE6EE, 115, false, false));
        Add(new MovieParticleVisualSpec(10008, "妖气", "smokefog", false, 48, 2.65f, 560, 220, 0.00f, -1.00f, 42, 26, 66, 0, -16, 8.5f, 16.5f, 0x009B4DFF, 170, true, false));
        Add(new MovieParticleVisualSpec(10009, "彩虹", "rainbow", false, 52, 3.10f, 620, 140, 0.62f, -0.34f, 24, 16, 38, 0, 4, 5.5f, 11.5f, 0x00FFE28A, 180, true, false));
        Add(new MovieParticleVisualSpec(10010, "萤火虫", "firefly", false, 42, 3.50f, 660, 280, 0.00f, -1.00f, 180, 12, 34, 0, -4, 3.0f, 5.6f, 0x00D8FF66, 228, true, false));
        Add(new MovieParticleVisualSpec(10011, "沙尘暴", "sandstorm", false, 118, 1.55f, 740, 260, -1.00f, 0.16f, 16, 250, 430, -85, 18, 3.2f, 6.8f, 0x00D8A85E, 180, false, false));
        Add(new MovieParticleVisualSpec(10012, "花瓣", "flower", false, 52, 3.40f, 700, 80, -0.44f, 1.00f, 42, 38, 84, -14, 18, 4.0f, 7.2f, 0x00FF9AC2, 225, false, false));
        Add(new MovieParticleVisualSpec(10013, "黑雾", "blacksmokefog", false, 54, 3.00f, 640, 240, 0.00f, -1.00f, 50, 20, 54, 0, -12, 12, 24, 0x00221E2B, 190, false, false));
        Add(new MovieParticleVisualSpec(10014, "桃花瓣飞舞", "peachblossom", false, 64, 3.30f, 720, 90, -0.50f, 1.00f, 45, 42, 92, -16, 16, 4.2f, 7.6f, 0x00FF82B8, 230, false, false));
        Add(new MovieParticleVisualSpec(10015, "云卷上", "dragon_cloud_up", false, 44, 2.40f, 580, 180, 0.00f, -1.00f, 44, 56, 114, 0, -26, 12, 24, 0x00C8D6E8, 160, false, false));
        Add(new MovieParticleVisualSpec(10016, "云卷下", "dragon_cloud_down", false, 44, 2.40f, 580, 180, 0.00f, 1.00f, 44, 56, 114, 0, 26, 12, 24, 0x00C8D6E8, 160, false, false));
        Add(new MovieParticleVisualSpec(10017, "旋涡流光", "sprial", false, 50, 1.40f, 220, 220, 0.00f, -1.00f, 180, 64, 145, 0, 0, 3.5f, 6.8f, 0x0066D9FF, 215, true, false));
        Add(new MovieParticleVisualSpec(10018, "冲击波", "shock", false, 58, 0.65f, 120, 120, 0, -1.00f, 180, 165, 330, 0, 0, 4.0f, 8.2f, 0x00FFF0A6, 235, true, false));
        Add(new MovieParticleVisualSpec(10019, "火球余烬", "fireball", false, 62, 1.10f, 180, 180, 0, -1.00f, 95, 82, 186, 0, -44, 4.8f, 9.4f, 0x00FF6B2B, 235, true, false));
        Add(new MovieParticleVisualSpec(10020, "鬼火弱", "carnival_ghost_1", false, 26, 2.90f, 600, 240, 0, -1.00f, 120, 16, 42, 0, -12, 4.5f, 8.5f, 0x004CF2C8, 200, true, false));
        Add(new MovieParticleVisualSpec(10021, "鬼火强", "carnival_ghost_2", false, 56, 2.70f, 640, 260, 0, -1.00f, 130, 24, 62, 0, -18, 5.5f, 10.5f, 0x0038FFBE, 225, true, false));
        Add(new MovieParticleVisualSpec(10022, "叶子弱", "carnival_leaves_1", false, 34, 3.25f, 680, 80, -0.52f, 1.00f, 38, 40, 84, -14, 20, 4.2f, 7.0f, 0x007BC950, 210, false, false));
        Add(new MovieParticleVisualSpec(10023, "叶子强", "carnival_leaves_2", false, 68, 2.90f, 720, 90, -0.62f, 1.00f, 42, 65, 128, -24, 24, 4.8f, 8.0f, 0x0062B83C, 225, false, false));
        Add(new MovieParticleVisualSpec(10024, "沙暴弱", "carnival_sand_1", false, 56, 1.80f, 700, 220, -1.00f, 0.14f, 18, 150, 260, -45, 14, 2.8f, 5.4f, 0x00D4A660, 150, false, false));
        Add(new MovieParticleVisualSpec(10025, "沙暴强", "carnival_sand_2", false, 124, 1.45f, 760, 260, -1.00f, 0.20f, 15, 270, 460, -95, 20, 3.4f, 7.2f, 0x00CC984C, 195, false, false));
        Add(new MovieParticleVisualSpec(10026, "雪弱", "carnival_snow_1", false, 44, 3.40f, 680, 60, -0.12f, 1.00f, 30, 28, 62, 4, 18, 2.4f, 4.8f, 0x00F4F9FF, 210, false, false));
        Add(new MovieParticleVisualSpec(10027, "雪强", "carnival_snow_2", false, 112, 2.30f, 740, 80, -0.52f, 1.00f, 24, 115, 215, -32, 48, 3.2f, 6.2f, 0x00EAF4FF, 235, false, false));
        Add(new MovieParticleVisualSpec(10028, "雨弱", "carnival_rain_1", false, 52, 1.20f, 680, 36, -0.20f, 1.00f, 8, 240, 350, 0, 290, 1.5f, 2.4f, 0x00C0E2FF, 175, false, false));
        Add(new MovieParticleVisualSpec(10029, "雨强", "carnival_rain_2", false, 146, 0.88f, 740, 40, -0.38f, 1.00f, 10, 440, 630, -34, 540, 2.0f, 3.6f, 0x0094C4FF, 220, false, false));
        Add(new MovieParticleVisualSpec(10030, "飞行云雾", "fly", false, 38, 3.40f, 760, 220, -1.00f, 0.08f, 16, 40, 86, 0, 0, 15, 29, 0x00F0F5FA, 145, false, false));
        Add(new MovieParticleVisualSpec(10031, "飞行花瓣", "fly_blossom", false, 46, 3.10f, 720, 140, -0.78f, 0.52f, 32, 76, 146, -20, 12, 4.0f, 7.0f, 0x00FFA2CA, 220, false, false));
        Add(new MovieParticleVisualSpec(10032, "飞行黑云", "fly_cloud_black", false, 34, 3.60f, 780, 200, -1.00f, 0.06f, 14, 46, 94, 0, 0, 18, 34, 0x002F3542, 165, false, false));
        Add(new MovieParticleVisualSpec(10033, "飞行白云1", "fly_cloud1", false, 32, 3.50f, 760, 200, -1.00f, 0.05f, 14, 36, 72, 0, 0, 16, 30, 0x00F4F8FC, 138, false, false));
        Add(new MovieParticleVisualSpec(10034, "飞行白云2", "fly_cloud2", false, 40, 3.30f, 780, 210, -1.00f, 0.07f, 15, 50, 98, 0, 0, 18, 34, 0x00ECF3FA, 148, false, false));
        Add(new MovieParticleVisualSpec(10035, "飞行白云3", "fly_cloud3", false, 48, 3.10f, 800, 220, -1.00f, 0.09f, 16, 64, 122, 0, 0, 20, 36, 0x00E2ECF7, 156, false, false));
        Add(new MovieParticleVisualSpec(10036, "飞行萤火", "fly_firefly", false, 44, 3.00f, 680, 240, -0.60f, -0.30f, 110, 28, 68, -10, -6, 3.2f, 5.8f, 0x00DCFF70, 225, true, false));
        Add(new MovieParticleVisualSpec(10037, "飞行细雨", "fly_rain1", false, 68, 1.05f, 720, 45, -0.45f, 1.00f, 10, 300, 440, -20, 340, 1.6f, 2.8f, 0x00B6DAFF, 188, false, false));
        Add(new MovieParticleVisualSpec(10038, "飞行暴雨", "fly_rain2", false, 136, 0.85f, 760, 50, -0.58f, 1.00f, 11, 460, 660, -42, 520, 2.0f, 3.5f, 0x0090C2FF, 218, false, false));
        Add(new MovieParticleVisualSpec(10039, "飞行沙暴", "fly_sandstorm", false, 102, 1.50f, 760, 240, -1.00f, 0.14f, 16, 240, 410, -80, 16, 3.0f, 6.4f, 0x00D8AA64, 178, false, false));
        Add(new MovieParticleVisualSpec(10040, "飞行小雪", "fly_snow1", false, 56, 2.90f, 720, 80, -0.42f, 1.00f, 28, 56, 110, -16, 24, 2.6f, 5.0f, 0x00F2F8FF, 218, false, false));
        Add(new MovieParticleVisualSpec(10041, "飞行暴雪", "fly_snow2", false, 120, 2.00f, 760, 90, -0.74f, 1.00f, 22, 155, 275, -48, 58, 3.2f, 6.4f, 0x00E6F2FF, 232, false, false));
        Add(new MovieParticleVisualSpec(10042, "长生强", "Tiangangstar_changsheng_max", false, 58, 2.55f, 600, 240, 0.00f, -1.00f, 45, 32, 74, 0, -20, 4.0f, 7.6f, 0x0076FFB8, 212, true, false));
        Add(new MovieParticleVisualSpec(10043, "长生弱", "Tiangangstar_changsheng_min", false, 28, 2.80f, 560, 220, 0.00f, -1.00f, 42, 20, 48, 0, -14, 3.2f, 6.2f, 0x008AFFC6, 185, true, false));
        Add(new MovieParticleVisualSpec(10044, "云雾强", "Tiangangstar_cloud_max", false, 48, 3.60f, 760, 220, -1.00f, 0.06f, 16, 36, 78, 0, 0, 18, 34, 0x00E8F0F8, 162, false, false));
        Add(new MovieParticleVisualSpec(10045, "云雾弱", "Tiangangstar_cloud_min", false, 24, 3.90f, 720, 200, -1.00f, 0.05f, 16, 22, 48, 0, 0, 14, 26, 0x00EEF4FA, 132, false, false));
        Add(new MovieParticleVisualSpec(10046, "底部火焰", "Tiangangstar_fire_bottom", false, 72, 1.35f, 640, 40, 0.00f, -1.00f, 28, 92, 178, 0, -55, 4.8f, 9.6f, 0x00FF6E24, 230, true, false));
        Add(new MovieParticleVisualSpec(10047, "左部火焰", "Tiangangstar_fire_left", false, 72, 1.35f, 40, 360, 1.00f, -0.20f, 26, 92, 178, 30, -24, 4.8f, 9.6f, 0x00FF6E24, 230, true, false));
        Add(new MovieParticleVisualSpec(10048, "右部火焰", "Tiangangstar_fire_right", false, 72, 1.35f, 40, 360, -1.00f, -0.20f, 26, 92, 178, -30, -24, 4.8f, 9.6f, 0x00FF6E24, 230, true, false));
        Add(new MovieParticleVisualSpec(10049, "上部火焰", "Tiangangstar_fire_top", false, 72, 1.35f, 640, 40, 0.00f, 1.00f, 28, 82, 160, 0, 36, 4.8f, 9.6f, 0x00FF6E24, 230, true, false));
        Add(new MovieParticleVisualSpec(10050, "底部魔焰", "Tiangangstar_moyan_bottom", false, 76, 1.40f, 640, 40, 0.00f, -1.00f, 30, 94, 182, 0, -58, 5.2f, 10.2f, 0x00B438FF, 230, true, false));
        Add(new MovieParticleVisualSpec(10051, "左部魔焰", "Tiangangstar_moyan_left", false, 76, 1.40f, 40, 360, 1.00f, -0.20f, 28, 94, 182, 32, -24, 5.2f, 10.2f, 0x00B438FF, 230, true, false));
        Add(new MovieParticleVisualSpec(10052, "右部魔焰", "Tiangangstar_moyan_right", false, 76, 1.40f, 40, 360, -1.00f, -0.20f, 28, 94, 182, -32, -24, 5.2f, 10.2f, 0x00B438FF, 230, true, false));
        Add(new MovieParticleVisualSpec(10053, "顶部魔焰", "Tiangangstar_moyan_top", false, 76, 1.40f, 640, 40, 0.00f, 1.00f, 30, 84, 164, 0, 38, 5.2f, 10.2f, 0x00B438FF, 230, true, false));
        Add(new MovieParticleVisualSpec(10054, "雨强", "Tiangangstar_rain_max", false, 148, 0.88f, 740, 40, -0.38f, 1.00f, 10, 440, 640, -36, 540, 2.0f, 3.6f, 0x0092C2FF, 220, false, false));
        Add(new MovieParticleVisualSpec(10055, "雨中", "Tiangangstar_rain_mid", false, 96, 1.02f, 700, 38, -0.28f, 1.00f, 9, 340, 490, -18, 410, 1.8f, 3.0f, 0x00A8D2FF, 200, false, false));
        Add(new MovieParticleVisualSpec(10056, "雨弱", "Tiangangstar_rain_min", false, 48, 1.22f, 660, 34, -0.18f, 1.00f, 8, 230, 340, 0, 280, 1.5f, 2.4f, 0x00C2E2FF, 175, false, false));
        Add(new MovieParticleVisualSpec(10057, "飞沙强", "Tiangangstar_sand_max", false, 122, 1.48f, 760, 260, -1.00f, 0.18f, 15, 265, 455, -92, 20, 3.2f, 7.0f, 0x00D29E54, 192, false, false));
        Add(new MovieParticleVisualSpec(10058, "飞沙弱", "Tiangangstar_sand_min", false, 54, 1.85f, 700, 220, -1.00f, 0.14f, 18, 145, 250, -42, 14, 2.6f, 5.2f, 0x00DCAD68, 152, false, false));
        Add(new MovieParticleVisualSpec(10059, "雪强", "Tiangangstar_snow_max", false, 124, 2.15f, 740, 80, -0.60f, 1.00f, 24, 130, 240, -38, 54, 3.0f, 6.2f, 0x00EAF4FF, 235, false, false));
        Add(new MovieParticleVisualSpec(10060, "雪弱", "Tiangangstar_snow_min", false, 46, 3.35f, 680, 60, -0.14f, 1.00f, 32, 30, 66, 5, 18, 2.4f, 4.8f, 0x00F4F9FF, 212, false, false));
        Add(new MovieParticleVisualSpec(10061, "雷强", "Tiangangstar_thunder_max", false, 74, 0.34f, 660, 50, 0.06f, 1.00f, 28, 460, 760, 0, 320, 4.0f, 8.6f, 0x00E2EEFF, 250, true, false));
        Add(new MovieParticleVisualSpec(10062, "雷中", "Tiangangstar_thunder_mid", false, 48, 0.40f, 620, 46, 0.04f, 1.00f, 26, 380, 640, 0, 260, 3.4f, 7.2f, 0x00CFE2FF, 235, true, false));
        Add(new MovieParticleVisualSpec(10063, "雷弱", "Tiangangstar_thunder_min", false, 28, 0.46f, 580, 42, 0.02f, 1.00f, 24, 300, 520, 0, 210, 2.8f, 5.8f, 0x00BCD6FF, 215, true, false));
        Add(new MovieParticleVisualSpec(10064, "瘴气强", "Tiangangstar_zhangqi_max", false, 66, 2.75f, 640, 240, 0.00f, -1.00f, 48, 26, 64, 0, -14, 11, 20, 0x004CE062, 168, false, false));
        Add(new MovieParticleVisualSpec(10065, "瘴气中", "Tiangangstar_zhangqi_mid", false, 44, 2.90f, 600, 220, 0.00f, -1.00f, 45, 20, 50, 0, -11, 9.5f, 17, 0x005CE06B, 148, false, false));
        Add(new MovieParticleVisualSpec(10066, "瘴气弱", "Tiangangstar_zhangqi_min", false, 26, 3.10f, 560, 200, 0.00f, -1.00f, 42, 14, 38, 0, -8, 8, 14, 0x0072E67E, 128, false, false));
        Add(new MovieParticleVisualSpec(10067, "灵光微尘", "ambient_spirit_dust", false, 40, 3.20f, 640, 260, 0.00f, -1.00f, 140, 14, 36, 0, -6, 2.6f, 5.2f, 0x009EE8FF, 195, true, false));
        Add(new MovieParticleVisualSpec(10068, "金辉星屑", "ambient_gold_spark", false, 46, 2.60f, 620, 240, 0.00f, -1.00f, 120, 22, 54, 0, -10, 3.0f, 5.8f, 0x00FFE678, 215, true, false));
        Add(new MovieParticleVisualSpec(10069, "寒霜冰晶", "ambient_frost_crystal", false, 52, 2.80f, 680, 140, -0.20f, 1.00f, 48, 32, 76, 0, 14, 3.0f, 5.8f, 0x00A8F0FF, 215, true, false));
        Add(new MovieParticleVisualSpec(10070, "灰烬余烟", "ambient_ash_ember", false, 58, 2.50f, 680, 220, -0.35f, -1.00f, 55, 26, 68, -12, -18, 3.2f, 6.2f, 0x00FF8C42, 205, true, false));
        Add(new MovieParticleVisualSpec(10071, "幽蓝磷火", "ambient_blue_wisp", false, 36, 3.10f, 620, 240, 0.00f, -1.00f, 150, 16, 42, 0, -10, 4.2f, 8.0f, 0x0052A8FF, 210, true, false));
        Add(new MovieParticleVisualSpec(10072, "赤红煞雾", "ambient_crimson_mist", false, 48, 2.85f, 640, 240, 0.00f, -1.00f, 52, 20, 52, 0, -12, 10, 19, 0x00C82E3A, 168, false, false));
        Add(new MovieParticleVisualSpec(10073, "竹叶清风", "ambient_bamboo_leaf", false, 44, 3.20f, 700, 120, -0.70f, 0.72f, 32, 62, 124, -18, 14, 4.0f, 6.8f, 0x006AD476, 218, false, false));
        Add(new MovieParticleVisualSpec(10074, "仙气祥云", "ambient_celestial_cloud", false, 36, 3.60f, 740, 200, 0.45f, -0.22f, 35, 20, 48, 0, -6, 14, 26, 0x00FFF4D6, 152, true, false));
        Add(new MovieParticleVisualSpec(50000, "脚印", "follow", true, 18, 1.40f, 10, 6, 0, 0, 15, 2, 8, 0, 0, 4.0f, 5.6f, 0x00A4927E, 178, false, false));
        Add(new MovieParticleVisualSpec(50001, "火焰焚身", "fire2", true, 38, 0.95f, 22, 28, 0, -1.00f, 38, 44, 98, 0, -56, 4.6f, 8.8f, 0x00FF5A1F, 236, true, false));
        Add(new MovieParticleVisualSpec(50002, "黑烟", "blackfog", true, 32, 1.50f, 24, 24, 0, -1.00f, 36, 24, 58, 0, -24, 8.0f, 15.0f, 0x0026242E, 195, false, false));
        Add(new MovieParticleVisualSpec(50003, "红烟", "redfog", true, 32, 1.40f, 24, 24, 0, -1.00f, 36, 26, 62, 0, -26, 7.6f, 14.2f, 0x00D93232, 198, false, false));
        Add(new MovieParticleVisualSpec(50004, "白烟", "whitefog", true, 30, 1.60f, 24, 24, 0, -1.00f, 36, 22, 52, 0, -22, 7.6f, 14.2f, 0x00EEF4FA, 182, false, false));
        Add(new MovieParticleVisualSpec(60001, "夜晚", "night_mood", false, 28, 3.80f, 720, 280, 0.00f, -1.00f, 180, 8, 20, 0, -2, 3.0f, 6.0f, 0x004C68B0, 125, false, false));
        Add(new MovieParticleVisualSpec(60002, "柔光", "soft_light", false, 34, 3.40f, 700, 260, 0.00f, -1.00f, 180, 10, 24, 0, -3, 5.0f, 9.5f, 0x00FFE8B0, 138, true, false));
        Add(new MovieParticleVisualSpec(60003, "失色", "desaturate_mood", false, 26, 3.60f, 700, 260, -0.40f, 0.20f, 40, 12, 28, 0, 0, 5.5f, 10.5f, 0x009AA0A8, 120, false, false));
        Add(new MovieParticleVisualSpec(60004, "变暗", "darken_mood", false, 30, 3.60f, 720, 260, 0.00f, -1.00f, 60, 10, 26, 0, -4, 10.0f, 18.0f, 0x00282C38, 145, false, false));
        Add(new MovieParticleVisualSpec(60005, "黄昏", "dusk_mood", false, 36, 3.50f, 720, 260, -0.50f, 0.10f, 45, 14, 32, 0, 0, 4.5f, 8.5f, 0x00E88A48, 142, true, false));
        Add(new MovieParticleVisualSpec(60006, "稍暗", "dim_mood", false, 24, 3.60f, 700, 260, 0.00f, -1.00f, 80, 8, 22, 0, -3, 8.0f, 14.0f, 0x00525C72, 125, false, false));
        Add(new MovieParticleVisualSpec(70001, "浓雾", "foggness", false, 44, 4.20f, 780, 260, 0.80f, -0.05f, 20, 16, 36, 0, -2, 20, 36, 0x00D2DCE4, 138, false, false));
        Add(new MovieParticleVisualSpec(70002, "暗域", "darkness", false, 52, 3.20f, 720, 260, 0.00f, -1.00f, 55, 18, 46, 0, -10, 14, 26, 0x001C1A24, 195, false, false));
        Add(new MovieParticleVisualSpec(70003, "细雨", "rain_tcp", false, 64, 1.15f, 680, 36, -0.22f, 1.00f, 8, 270, 390, 0, 320, 1.6f, 2.6f, 0x00B8DCFF, 185, false, false));
        Add(new MovieParticleVisualSpec(70004, "薄雾", "haze_tcp", false, 34, 4.40f, 760, 240, 1.00f, -0.04f, 18, 14, 34, 0, -3, 16, 30, 0x00DCE6EE, 115, false, false));
        return map;
    }

    /// <summary>
    /// Per-frame arrays share one index; Textures holds null for empty frames, and Offsets already
    /// hold negated frame positions.
    /// </summary>
    private sealed class DecodedWasClip
    {
        public int FirstNonNullFrame;
        public int FrameCount;
        public ImageTexture[] Textures = Array.Empty<ImageTexture>();
        public Vector2[] Offsets = Array.Empty<Vector2>();
        public Vector2[] Sizes = Array.Empty<Vector2>();
    }

    /// <summary>
    /// Everything Step needs to advance one animation; CurrentAlpha01 and FadeInPerFrameAlpha drive
    /// the sprite fade, BgAlphaByte and BgFadeIn the backdrop fade.
    /// </summary>
    private sealed class ActiveAnimationEntry
    {
        public Sprite2D Sprite;
        public DORSAREN.UI.OfficialKit.OfficialNineSlice BgSlice;
        public float BgAlphaByte;
        public bool BgFadeIn;
        public DecodedWasClip Clip;
        public bool IsOnce;
        public bool IsCenter;
        public double ElapsedSec;
        public int CurrentFrame;
        public float FadeInPerFrameAlpha;
        public double MaxDurationSec;
        public MovieActorNode FollowActor;
        public Vector2 FollowOffset;
        public string Id = string.Empty;
        public string WdfKey = string.Empty;
        public string Channel = string.Empty;
        /// <summary>
        /// Default interval of 8 ticks; SpawnDecodedAnimation always overwrites it with the
        /// computed value.
        /// </summary>
        public double FrameIntervalSec = OfficialDefaultAnimSpeedTicks / OfficialTicksPerSecond;
        public float CurrentAlpha01 = 1f;
    }

    /// <summary>
    /// Collage state; SignedRatePerSec carries the direction, HoldRemainSec the wait after arrival.
    /// </summary>
    private sealed class ActiveZoomquiltEntry
    {
        public Node2D Root;
        public float CurrentScale;
        public float StartScale;
        public float EndScale;
        public float SignedRatePerSec;
        public double HoldRemainSec;
        public List<Sprite2D> Sprites = new();
        public float ViewportFitScale = 1f;
    }

    /// <summary>
    /// One quadrant or follow sprite with its own clip; CurrentFrame −1 means no frame shown yet.
    /// </summary>
    private sealed class ParticleSlotSprite
    {
        public Sprite2D Sprite;
        public DecodedWasClip Clip;
        public int CurrentFrame = -1;
    }

    /// <summary>
    /// Lifetime, follow and camera state, loop window and light-streak state for one spawned
    /// particle layer.
    /// </summary>
    private sealed class ActiveParticleEntry
    {
        public Node2D Node;
        public int ParType;
        public int BaseResourceParType;
        public bool IsFollow;
        public MovieActorNode FollowActor;
        public Vector2 FollowOffset;
        public bool FollowCamera;
        public Func<FollowCamera> CameraGetter;
        public Vector2 ViewportSize;
        public bool HasFiniteDuration;
        public double RemainSec;
        public double ElapsedSec;
        public int LoopStartFrame;
        public bool HasLightStreak;
        public double LightStreakCycleSec;
        public float LightStreakAlpha;
        public DORSAREN.UI.OfficialKit.OfficialNineSlice LightStreakSlice;
        public string OfficialStem = string.Empty;
        public string FollowId = string.Empty;
        public double FrameIntervalSec = 1d / OfficialTicksPerSecond;
        /// <summary>
        /// −1 by default, meaning no loop window and whole-clip looping.
        /// </summary>
        public int LoopEndFrame = -1;
        public readonly List<ParticleSlotSprite> Slots = new();
    }
}
