/*
 * Runs a stack of full-screen shader filters and a chapter title card on a CanvasLayer for
 * movie-script playback. Command methods mostly update fields and then call SyncAllVisuals, which
 * writes those fields into shader parameters and shows or hides the filter slices and the
 * BackBufferCopy nodes between them. Step is called once per frame with dt and advances the
 * timers: filter time, the dark transition, discolor and particle expiry, blur interpolation, and
 * the chapter delay and fade. EnsureInitialized builds the node tree lazily, and every node access
 * is guarded by null and IsInstanceValid checks, so a failed build just shows no effect.
 * ExportState and RestoreState move this state through a snapshot, and RestoreState resets
 * everything before it applies the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DORSAREN.UI.OfficialKit;
using Godot;

namespace Lordemex.Client.MovieScript;

/// <summary>
/// 电影脚本后处理层（CanvasLayer layer=85），负责：
/// - 各滤镜层以 <see cref="OfficialNineSlice"/> 白底全屏片 + shader 材质实现，层间以 BackBufferCopy 衔接。
/// - 氛围类滤镜（綠晶 / 水波 / 夜深泛色 / 场景暗 / 漂浮粒子公共段 / 糊化）使用 shader 驱动的滤镜层。
/// - 场景染色（discolor）：非全局染色优先交给剧场宿主的场景染色层，否则由夜深泛色层叠加低强度颜色覆盖。
/// - 章节卡片（ShowChapterAni / HideChapterAni）：黑底 → 可选 `bck` 背景图 → 卡片→淡入→消失。
///
/// 公共行为：
/// - <see cref="Step"/> 按 dt 推进章节卡片动画时间与后处理状态（染色/糊化/粒子后处理的自动恢复同样在此推进）。
/// - 夜探为"全局常驻滤镜"，由 <see cref="SetNightEmu"/> 开启或关闭。
/// </summary>
public partial class MovieScriptPostFxLayer : CanvasLayer
{
    // ---------- Shader 资源路径 ----------
    private const string LvJingShaderPath = "res://client/shaders/movie_script/movie_lvjing.gdshader";
    private const string WaterRippleShaderPath = "res://client/shaders/movie_script/movie_water_ripple.gdshader";
    private const string NightTintShaderPath = "res://client/shaders/movie_script/movie_night_tint.gdshader";
    private const string ParticleMoodShaderPath = "res://client/shaders/movie_script/movie_particle_mood.gdshader";
    private const string BlurShaderPath = "res://client/shaders/movie_script/movie_blur.gdshader";

    /// <summary>低于此值的糊化强度视为关闭。</summary>
    public const float OfficialBlurIntensityThreshold = 0.01f;

    /// <summary>
    /// Converts blur intensity into the shader's blur_radius in SyncAllVisuals. For example, an
    /// intensity of 0.5 gives a radius of 3 px, and an intensity of 1 gives the full 6 px.
    /// </summary>
    private const float MaxBlurRadiusPx = 6f;

    // ---------- 夜深泛色画面整体压暗 ----------
    // 夜深泛色 / 场景暗的线性过渡时长（秒）。
    private const float DarkTransitionSec = 0.35f;

    /// <summary>
    /// Used only when the fade-in string is not empty, not a "none/false/0" keyword and not a
    /// number, for example "slow". The fade keeps a visible duration instead of snapping.
    /// </summary>
    private const float DefaultChapterFadeInSec = 0.6f;
    /// <summary>
    /// LayoutChapterCard clamps the card width between these two bounds, based on the viewport
    /// width minus 96.
    /// </summary>
    private const float ChapterCardMinWidth = 440f;
    private const float ChapterCardMaxWidth = 720f;
    /// <summary>
    /// Lower bound for the card height. Short content is padded up to this height, so a card with
    /// only a title is still 136 px tall.
    /// </summary>
    private const float ChapterCardMinHeight = 136f;

    /// <summary>夜探遮罩贴图资源键。</summary>
    public const string OfficialNightShadowMaskWdfKey = "wdf/补充资源/电影动画/addon/shadow_mask.tcp";

    /// <summary>
    /// Static, so every instance of this layer shares one decoded mask texture. The loaded flag is
    /// set before the load is attempted, so a failed load returns null from then on and is never
    /// retried.
    /// </summary>
    private static ImageTexture? _cachedNightShadowTex;
    private static bool _nightShadowTexLoaded;

    // ---------- 所属 boundTheaterHost 引用（用于把场景染色透传给剧场宿主） ----------
    private MovieTheaterHost? _boundTheaterHost;

    /// <summary>本层由 <see cref="MovieTheaterHost"/> 构造时绑定，用于把场景染色（discolor）透传给宿主。</summary>
    public void BindTheaterHost(MovieTheaterHost host)
    {
        // The host reference is read inside SyncAllVisuals. Syncing right away only matters when
        // the tree already exists; otherwise the next EnsureInitialized or _Ready sync picks up
        // the host.
        _boundTheaterHost = host;
        // 一旦节点树已构建，立刻同步一次，保证绑定后的染色/粒子效果不滞后。
        if (_stageRoot is not null && GodotObject.IsInstanceValid(_stageRoot))
        {
            SyncAllVisuals(ResolveViewportSize());
        }
    }

    // ---------- 节点树 ----------

    private Control? _stageRoot;

    /// <summary>
    /// Each filter is a white full-screen nine-slice whose material is the shader, followed by a
    /// BackBufferCopy. The copy snapshots the screen so the next shader in the stack reads the
    /// already filtered image.
    /// </summary>
    private OfficialNineSlice? _lvJingSlice;
    private ShaderMaterial? _lvJingMaterial;
    private BackBufferCopy? _bbcAfterLvJing;

    private OfficialNineSlice? _waterSlice;
    private ShaderMaterial? _waterMaterial;
    private BackBufferCopy? _bbcAfterWater;

    /// <summary>
    /// The night tint layer handles night darkening, scene dark and the overlay discolor. The
    /// shadow mask image sits between this layer and its BackBufferCopy.
    /// </summary>
    private OfficialNineSlice? _nightTintSlice;
    private ShaderMaterial? _nightTintMaterial;
    private ClassicImage? _nightShadowMaskImage;
    private BackBufferCopy? _bbcAfterNightTint;

    private OfficialNineSlice? _particleMoodSlice;
    private ShaderMaterial? _particleMoodMaterial;
    private BackBufferCopy? _bbcAfterParticleMood;

    /// <summary>
    /// Blur is the last filter, so no BackBufferCopy follows it.
    /// </summary>
    private OfficialNineSlice? _blurSlice;
    private ShaderMaterial? _blurMaterial;

    // ---------- 章节卡片 ----------
    // 结构：黑底 → bck → 章节卡片底 → 分割线 → 章印/标题/副标题。
    private OfficialNineSlice? _chapterBlackBackdrop;
    /// <summary>
    /// Child order under the stage root decides drawing order: the black backdrop, then the bck
    /// image, then the card root holding the background, divider and texts. All of them are drawn
    /// above the filters because they are added after the filters.
    /// </summary>
    private ClassicImage? _chapterBckImage;
    private Control? _chapterCardRoot;
    private OfficialNineSlice? _chapterCardBg;
    private OfficialNineSlice? _chapterDivider;
    private RichTextDisplay? _chapterStampDisplay;
    private RichTextDisplay? _chapterTitleDisplay;
    private RichTextDisplay? _chapterSubTitleDisplay;

    // ---------- 时间推进 ----------
    private double _lvJingTimeSec;
    /// <summary>
    /// Both times start at 0 on every new activation and only advance in Step while their effect is
    /// active. They go to the shaders as time_sec.
    /// </summary>
    private double _waterTimeSec;

    // ---------- 夜深泛色 ----------
    private float _currentDarkAmount; // 0..1，0=无泛色，1=完全压暗
    /// <summary>
    /// Set only from ComputeTargetDarkAmount, so its value is always 0, 0.48, 0.62 or 0.78. Step
    /// moves _currentDarkAmount toward it.
    /// </summary>
    private float _targetDarkAmount;

    // ---------- 场景染色（ScenceDiscolor） ----------
    private uint _discolorRgb24;
    /// <summary>
    /// Discolor state is read by SyncAllVisuals. The RGB value always holds only 24 bits, and the
    /// alpha is 0.55 for global discolor and 0.42 for scene discolor.
    /// </summary>
    private bool _discolorGlobal;
    private float _discolorAlpha;
    private double _discolorRemainSec;
    /// <summary>
    /// True after every TriggerDiscolorSeconds call. After a restore it is true only when the saved
    /// remaining time is positive, so a restored discolor with 0 s left stays on until it is
    /// cleared.
    /// </summary>
    private bool _discolorHasAutoRestore;

    // ---------- 糊化（blur） ----------
    private float _blurStartIntensity;
    /// <summary>
    /// Blur animation state. Step interpolates CurrentBlurIntensity linearly from the start value
    /// to the target over the duration, and clears _blurAnimating when the ratio reaches 1.
    /// </summary>
    private float _blurTargetIntensity;
    private double _blurElapsedSec;
    private double _blurDurationSec;
    private bool _blurAnimating;

    // ---------- 章节卡片状态 ----------
    private string _chapterTitle = string.Empty;
    /// <summary>
    /// The text and stamp are kept after HideChapterCard so that ExportState still records them.
    /// Only ResetAllImmediate and RestoreState overwrite them.
    /// </summary>
    private string _chapterSubTitle = string.Empty;
    private int _chapterStamp;
    private OfficialChapterAniSpec? _chapterSpec;
    /// <summary>
    /// Card opacity from 0 to 1. It multiplies the card, the backdrop and the bck alpha in
    /// LayoutChapterCard, and it rises linearly while _chapterFadingIn is true.
    /// </summary>
    private float _chapterCardAlpha;
    private double _chapterFadeElapsedSec;
    private double _chapterFadeDurationSec;
    private bool _chapterFadingIn;
    /// <summary>`bckDealy` 倒计时：期间 `bck` 背景不显示。</summary>
    private double _chapterBckDelayRemainSec;

    // ---------- 粒子系统后处理 shader（60001~60006） ----------
    // 键：parType（60001~60006）；值：是否自动恢复及剩余秒数（无限持续时不自动恢复）。
    private readonly Dictionary<int, ActiveParticleShaderEntry> _activeParticleShaders = new();

    /// <summary>
    /// Mutable entry, so Step can decrement RemainSec in place while it iterates the dictionary
    /// without replacing values.
    /// </summary>
    private sealed class ActiveParticleShaderEntry
    {
        public int ParType;
        /// <summary>
        /// Only meaningful when HasAutoRestore is true. Entries with infinite duration keep 0 here
        /// and never expire.
        /// </summary>
        public double RemainSec;
        public bool HasAutoRestore;
    }

    /// <summary>当前激活的粒子后处理类型集合（60001~60006，键即 parType）。</summary>
    public IReadOnlyCollection<int> ActiveParticleShaderTypes => _activeParticleShaders.Keys;

    /// <summary>指定粒子后处理类型是否激活。</summary>
    public bool IsParticleShaderActive(int parType) => _activeParticleShaders.ContainsKey(parType);

    /// <summary>指定粒子后处理类型剩余秒数（NO 持续/未激活返回 0）。</summary>
    public double GetParticleShaderRemainSec(int parType)
    {
        // Returns 0 both for an inactive type and for an infinite entry, so callers cannot tell
        // these two apart through this method alone.
        return _activeParticleShaders.TryGetValue(parType, out ActiveParticleShaderEntry? e) ? e.RemainSec : 0d;
    }

    // ---------- 水波参数 ----------
    private int _waterWavelength = 150;
    /// <summary>
    /// These defaults are restored by ResetAllImmediate. They matter only for the parameters pushed
    /// while water is inactive, because TriggerWaterEffect always overwrites them.
    /// </summary>
    private int _waterAmplitude = 80;
    private int _waterInterval = 100;

    /// <summary>
    /// Layer is set here, in _Ready and in EnsureInitialized, so the layer order holds however the
    /// node is created or first used.
    /// </summary>
    public MovieScriptPostFxLayer() : base()
    {
        Layer = 85;
    }

    /// <summary>供外部查询激活状态的只读属性。</summary>
    public int ActiveLvJingCoverId { get; private set; }
    /// <summary>
    /// These properties have private setters and change only through the command methods below,
    /// never from outside.
    /// </summary>
    public bool IsWaterEffectActive { get; private set; }
    public bool IsNightEmuOpen { get; private set; }
    public bool IsSceneDarkActive { get; private set; }
    public bool IsDiscolorActive { get; private set; }
    public bool IsDiscolorGlobal => _discolorGlobal;
    public double DiscolorRemainSec => _discolorRemainSec;
    public float CurrentBlurIntensity { get; private set; }
    /// <summary>
    /// Uses the same threshold that SyncAllVisuals uses to show the blur slice, so this property
    /// matches what is drawn.
    /// </summary>
    public bool IsBlurVisible => CurrentBlurIntensity >= OfficialBlurIntensityThreshold;
    public bool IsChapterCardVisible { get; private set; }
    /// <summary>当前章节卡片规格快照（由 `MovieScriptCommandExecutor` 传入的 `OfficialChapterAniSpec`）。</summary>
    public OfficialChapterAniSpec? ActiveChapterSpec => _chapterSpec;
    /// <summary>
    /// True only after a sync ran with night emulation open and the mask texture loaded.
    /// </summary>
    public bool IsNightShadowMaskVisible => _nightShadowMaskImage is not null
                                               && GodotObject.IsInstanceValid(_nightShadowMaskImage)
                                               && _nightShadowMaskImage.Visible;
    public bool HasActiveParticleShader => _activeParticleShaders.Count > 0;
    public int ActiveParticleShaderCount => _activeParticleShaders.Count;
    public bool IsParticleMoodLayerVisible => _particleMoodSlice is not null
                                                  && GodotObject.IsInstanceValid(_particleMoodSlice)
                                                  && _particleMoodSlice.Visible;

    /// <summary>
    /// The node tree may already exist if a command arrived before the node entered the scene tree.
    /// EnsureInitialized then returns early and only the sync runs.
    /// </summary>
    public override void _Ready()
    {
        Layer = 85;
        EnsureInitialized();
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>幂等初始化节点树。VM 命令先于场景 `_Ready()` 执行时调用方可显式拉起。</summary>
    public void EnsureInitialized()
    {
        // Every public command that calls this method also gets the layer order reapplied.
        Layer = 85;

        // A valid stage root is the marker that the tree is built. The stage root is added first,
        // so a partial build after it is never redone.
        if (_stageRoot is not null && GodotObject.IsInstanceValid(_stageRoot))
        {
            return;
        }

        Vector2 vp = ResolveViewportSize();

        // If the root Control cannot be created, nothing is built and the method returns. The next
        // call tries again, and syncing is skipped because every field stays null.
        _stageRoot = InstantiateControl("MoviePostFxStageRoot", vp);
        if (_stageRoot is null)
        {
            return;
        }

        // Each filter below adds its nodes to the root in the order written, and that order is the
        // rendering pipeline: green crystal, water, night tint with mask, particle mood, blur,
        // then the chapter card.
        AddChild(_stageRoot);

        // ① 绿晶 shader 层
        _lvJingMaterial = LoadShaderMaterial(LvJingShaderPath);
        // A missing shader leaves the material null. The slice is still created without a
        // material, and SyncAllVisuals skips parameter writes for it.
        _lvJingSlice = CreateFullScreenShaderSlice(_stageRoot, "MovieLvJingFilter", _lvJingMaterial, vp);
        _bbcAfterLvJing = CreateBackBufferCopy(_stageRoot, "MoviePostFxBbcLvJing");

        // ② 水波纹 shader 层
        _waterMaterial = LoadShaderMaterial(WaterRippleShaderPath);
        _waterSlice = CreateFullScreenShaderSlice(_stageRoot, "MovieWaterRippleFilter", _waterMaterial, vp);
        _bbcAfterWater = CreateBackBufferCopy(_stageRoot, "MoviePostFxBbcWater");

        // ③ 夜深泛色 + 场景暗 + 染色：单层 shader 承担，另挂夜探遮罩贴图。
        _nightTintMaterial = LoadShaderMaterial(NightTintShaderPath);
        _nightTintSlice = CreateFullScreenShaderSlice(_stageRoot, "MovieNightTintFilter", _nightTintMaterial, vp);
        // ClassicImage creation is wrapped separately. A failure here leaves only the mask
        // missing, and the rest of the stack is still built.
        try
        {
            // 遮罩贴图节点创建失败时，夜深泛色仍由 shader 单独呈现。
            _nightShadowMaskImage = ClassicImage.Of(null);
            _nightShadowMaskImage.Name = "MovieNightShadowMask";
            _nightShadowMaskImage.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            _nightShadowMaskImage.StretchMode = TextureRect.StretchModeEnum.Scale;
            _nightShadowMaskImage.MouseFilter = Control.MouseFilterEnum.Ignore;
            _nightShadowMaskImage.Visible = false;
            OfficialSkinPresets.ApplyBox(_nightShadowMaskImage, 0, 0, vp.X, vp.Y);
            _stageRoot.AddChild(_nightShadowMaskImage);
        }
        catch
        {
            _nightShadowMaskImage = null;
        }

        // This copy is added after the mask image, so the particle and blur shaders see the mask
        // as part of the screen.
        _bbcAfterNightTint = CreateBackBufferCopy(_stageRoot, "MoviePostFxBbcNightTint");

        // ④ 漂浮粒子公共段 shader
        _particleMoodMaterial = LoadShaderMaterial(ParticleMoodShaderPath);
        _particleMoodSlice = CreateFullScreenShaderSlice(_stageRoot, "MovieParticleMoodFilter", _particleMoodMaterial, vp);
        _bbcAfterParticleMood = CreateBackBufferCopy(_stageRoot, "MoviePostFxBbcParticleMood");

        // ⑤ 糊化（blur）层
        _blurMaterial = LoadShaderMaterial(BlurShaderPath);
        // Blur is added after every other filter, so it softens the result of all of them.
        _blurSlice = CreateFullScreenShaderSlice(_stageRoot, "MovieBlurFilter", _blurMaterial, vp);

        // ⑥ 章节卡片
        BuildChapterCard(_stageRoot, vp);

        // Pushes the current state into the new nodes, which covers commands that changed fields
        // before the tree existed.
        SyncAllVisuals(vp);
    }

    // ================================================================================
    // 公开命令入口（由 MovieScriptCommandExecutor 调用）
    // ================================================================================

    /// <summary>打开綠晶滤镜（`swdRuneAni(id)`）：`id>0` 开启，否则关闭。</summary>
    public void AddLvJing(int coverId)
    {
        // A non-positive id is routed to RemoveLvJing with its default argument 0, which always
        // clears the filter.
        EnsureInitialized();
        if (coverId <= 0)
        {
            RemoveLvJing();
            return;
        }

        // A different positive id replaces the current one. Only one cover can be active at a
        // time, and it is sent to the shader as mode.
        ActiveLvJingCoverId = coverId;
        // 新 cover 时间从 0 开始，避免跳跃式闪烁。
        _lvJingTimeSec = 0d;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>关闭綠晶滤镜（`swdRuneAni(0)`）。</summary>
    public void RemoveLvJing(int coverId = 0)
    {
        EnsureInitialized();
        // A positive id that does not match the active cover is ignored, so stopping an old cover
        // cannot cancel a newer one. An id of 0 clears whatever is active.
        if (coverId > 0 && ActiveLvJingCoverId != coverId)
        {
            return;
        }

        ActiveLvJingCoverId = 0;
        _lvJingTimeSec = 0d;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>触发水波纹滤镜（`swdWaterAni(Y,A,Z)`）。</summary>
    public void TriggerWaterEffect(int wavelength, int amplitude, int interval)
    {
        EnsureInitialized();
        // Any non-positive parameter makes the call a no-op. The water effect stays as it was and
        // is not stopped; StopWaterEffect is the way to turn it off.
        if (wavelength <= 0 || amplitude <= 0 || interval <= 0)
        {
            return;
        }

        _waterWavelength = wavelength;
        _waterAmplitude = amplitude;
        _waterInterval = interval;
        // Retriggering restarts the ripple time from 0 even while the effect is already running.
        _waterTimeSec = 0d;
        IsWaterEffectActive = true;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>关闭水波纹滤镜（`swdWaterAni(0,0,0)`）。</summary>
    public void StopWaterEffect()
    {
        EnsureInitialized();
        IsWaterEffectActive = false;
        _waterTimeSec = 0d;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>夜探查看（`CaseSeeGraph(id>0)` 开启 / `id==0` 关闭），视为"全局常驻滤镜"。</summary>
    public void SetNightEmu(bool open)
    {
        EnsureInitialized();
        // Opening only sets the target, so Step fades the darkening in over at most 0.35 s.
        // Closing snaps the current value to the new target at once, so there is no fade-out.
        IsNightEmuOpen = open;
        _targetDarkAmount = ComputeTargetDarkAmount();
        // The target is recomputed from both flags, so closing while scene dark is on snaps to
        // 0.62 rather than 0.
        if (!open)
        {
            _currentDarkAmount = _targetDarkAmount;
        }

        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>场景暗：true 时压暗场景，false 恢复。立即生效，不做过渡。</summary>
    public void SetSceneDark(bool dark)
    {
        EnsureInitialized();
        // Scene dark always snaps, in both directions. Combined with night emulation, the target
        // becomes 0.78.
        IsSceneDarkActive = dark;
        _targetDarkAmount = ComputeTargetDarkAmount();
        _currentDarkAmount = _targetDarkAmount;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>触发指定粒子后处理 shader（`TriggerParticleShader(parType,NO||&lt;正数秒&gt;)`，60001~60006）。
    /// parType 不在 60001~60006 或时长无效时返回 false 且状态不变。</summary>
    public bool TriggerParticleShader(int parType, double durationSec)
    {
        // Validation runs before EnsureInitialized, so a rejected call never builds the node tree.
        if (parType < 60001 || parType > 60006)
        {
            return false;
        }

        if (double.IsNaN(durationSec) || durationSec <= 0d)
        {
            return false;
        }

        EnsureInitialized();
        // Positive infinity is the "NO" duration: the entry never expires. Any finite positive
        // value counts down in Step.
        bool hasAutoRestore = !double.IsPositiveInfinity(durationSec);
        // The indexer replaces any entry for the same type, so retriggering resets the timer. For
        // example, 5 s with 1 s left becomes a new 5 s countdown.
        _activeParticleShaders[parType] = new ActiveParticleShaderEntry
        {
            ParType = parType,
            RemainSec = hasAutoRestore ? durationSec : 0d,
            HasAutoRestore = hasAutoRestore,
        };
        SyncAllVisuals(ResolveViewportSize());
        return true;
    }

    /// <summary>关闭指定粒子后处理 shader（`StopParticleShader()`）。无目标 shader 返回 false 且状态不变。</summary>
    public bool StopParticleShader(int parType)
    {
        // Remove both tests and deletes, so no sync happens when the type was not active.
        if (!_activeParticleShaders.Remove(parType))
        {
            return false;
        }

        SyncAllVisuals(ResolveViewportSize());
        return true;
    }

    /// <summary>关闭全部粒子后处理 shader（`StopParticleShader(-1)`）。无激活 shader 时幂等不做改动。</summary>
    public void StopAllParticleShaders()
    {
        // Skips the sync when nothing is active, so repeated calls cost nothing.
        if (_activeParticleShaders.Count == 0)
        {
            return;
        }

        _activeParticleShaders.Clear();
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>场景切换：清空夜探、场景暗与粒子后处理状态并立即同步。
    /// 章节卡片由 `HideChapterCard()` 路径清理。</summary>
    public void OnSceneChanged()
    {
        EnsureInitialized();

        // Scene changes clear darkening and particle effects only. Green crystal, water, discolor,
        // blur and the chapter card keep their state.
        IsNightEmuOpen = false;
        IsSceneDarkActive = false;
        _targetDarkAmount = 0f;
        _currentDarkAmount = 0f;
        _activeParticleShaders.Clear();

        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>`discolor(&lt;24bit RGB&gt;,&lt;全局标记&gt;)` 触发的染色。
    /// - `global=false`：宿主提供场景染色层时交给宿主染色，否则由滤镜层叠加颜色覆盖。
    /// - `global=true`：由滤镜层在 shader 后处理之上叠加低强度颜色覆盖。
    /// `durationFrames` 按 30fps 换算为秒；0 或负数时不做改动。</summary>
    public void TriggerDiscolor(uint rgb24, int durationFrames, bool global)
    {
        EnsureInitialized();

        // Zero or negative frame counts leave any current discolor untouched instead of clearing
        // it.
        if (durationFrames <= 0)
        {
            return;
        }

        // Converts at 30 frames per second. For example, 45 frames become 1.5 s, and 1 frame
        // becomes about 0.033 s.
        TriggerDiscolorSeconds(rgb24, durationFrames / 30d, global);
    }

    /// <summary>以秒为单位的染色触发入口。</summary>
    public void TriggerDiscolorSeconds(uint rgb24, double durationSec, bool global)
    {
        EnsureInitialized();

        // NaN and infinite durations are rejected, so every accepted discolor has a finite
        // countdown.
        if (durationSec <= 0d || double.IsNaN(durationSec) || double.IsInfinity(durationSec))
        {
            return;
        }

        IsDiscolorActive = true;
        // Any bits above 24 are dropped. For example, 0xFF123456 becomes 0x123456.
        _discolorRgb24 = rgb24 & 0xFFFFFFu;
        _discolorGlobal = global;
        // Global discolor is drawn by this layer at 0.55 alpha. Scene discolor uses 0.42, and
        // SyncAllVisuals may send it to the host's scene layer instead.
        _discolorAlpha = global ? 0.55f : 0.42f;
        _discolorRemainSec = durationSec;
        _discolorHasAutoRestore = true;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>`discolor(0,0)` 等价：清除染色。</summary>
    public void ClearDiscolor()
    {
        EnsureInitialized();

        IsDiscolorActive = false;
        _discolorGlobal = false;
        _discolorRgb24 = 0;
        _discolorAlpha = 0f;
        _discolorRemainSec = 0d;
        _discolorHasAutoRestore = false;
        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>`blur(intensity)` 渐变命令：从当前 blurIntensity 平滑过渡到 target（0~1；大于 1 时按百分比换算）。</summary>
    public void TriggerBlur(float targetIntensity = 0f, int durationMs = 0)
    {
        EnsureInitialized();
        // Values above 1 are read as percentages. For example, 50 becomes 0.5 and 250 clamps to 1,
        // while 0.7 stays 0.7 and negative values clamp to 0.
        float target = targetIntensity > 1f ? Mathf.Clamp(targetIntensity / 100f, 0f, 1f) : Mathf.Clamp(targetIntensity, 0f, 1f);
        // Targets below 0.01 snap to 0, so an animation toward a tiny value still ends fully off.
        _blurTargetIntensity = target < OfficialBlurIntensityThreshold ? 0f : target;
        // Starting from the current intensity lets a new blur command taken mid-animation continue
        // smoothly from where the last one stopped.
        _blurStartIntensity = CurrentBlurIntensity;
        _blurElapsedSec = 0d;
        // Negative durations are treated as 0. For example, 300 ms becomes 0.3 s.
        _blurDurationSec = Math.Max(0, durationMs) / 1000.0;
        // Durations of 0.5 ms or less apply the target right away instead of animating.
        _blurAnimating = _blurDurationSec > 0.0005;
        if (!_blurAnimating)
        {
            CurrentBlurIntensity = _blurTargetIntensity;
        }

        SyncAllVisuals(ResolveViewportSize());
    }

    /// <summary>按官服旧客户端 `SetBlur` 的 `usedTime` 帧数触发渐变。</summary>
    public void TriggerBlurOfficialFrames(float targetIntensity = 0f, int usedTimeFrames = 0)
    {
        // Non-positive frame counts mean an instant change. Positive counts are turned into
        // milliseconds by the shared constant helper.
        int durationMs = usedTimeFrames > 0
            ? Lordemex.SharedLogic.MovieScript.MovieScriptConstants.OfficialFrameToMs(usedTimeFrames)
            : 0;
        TriggerBlur(targetIntensity, durationMs);
    }

    /// <summary>取消糊化：等价 `blur(0,0)`。</summary>
    public void CancelBlur(int durationMs = 0)
    {
        TriggerBlur(0f, durationMs);
    }

    // ================================================================================
    // 章节卡片（ShowChapterAni / HideChapterAni）
    // ================================================================================

    /// <summary>出 Ani 章节卡片（标题 + 副标题 + 序号章印 + 淡入）。</summary>
    public void ShowChapterCard(string title, string subTitle, int stamp, string fadeIn)
    {
        // Null strings become empty, and every other spec field keeps the default of a new
        // OfficialChapterAniSpec. RestoreState uses this overload.
        ShowChapterCard(new OfficialChapterAniSpec
        {
            Title = title ?? string.Empty,
            SubTitle = subTitle ?? string.Empty,
            Stamp = stamp,
            FadeIn = fadeIn ?? string.Empty,
        });
    }

    /// <summary>权威入口：按 `OfficialChapterAniSpec` 应用章节卡片全部字段（文案/副标题/StampText/Bck/BlackBck/BckDealy/MainTextRGB/SubTextRGB/HueMixRGB/FadeIn kwargs）。</summary>
    public void ShowChapterCard(OfficialChapterAniSpec spec)
    {
        EnsureInitialized();

        // A null spec becomes a default spec, so the method can read its fields without null
        // checks.
        spec ??= new OfficialChapterAniSpec();
        _chapterSpec = spec;
        _chapterTitle = spec.Title ?? string.Empty;
        _chapterSubTitle = spec.SubTitle ?? string.Empty;
        _chapterStamp = spec.Stamp;

        IsChapterCardVisible = true;
        // fade 参数不可解读时按 ~0.6s 淡入处理
        float fadeInSec = ParseChapterFadeInSec(spec.FadeIn, spec.FadeInKwArgs);
        _chapterFadeElapsedSec = 0d;
        _chapterFadeDurationSec = fadeInSec;
        // A fade of 0.001 s or less shows the card fully opaque at once. Otherwise the alpha
        // starts at 0 and Step raises it.
        _chapterFadingIn = fadeInSec > 0.001f;
        _chapterCardAlpha = _chapterFadingIn ? 0f : 1f;
        // The delay is counted in frames at 30 fps. For example, 45 frames hide the backdrop and
        // bck image for the first 1.5 s.
        _chapterBckDelayRemainSec = spec.BckDelayFrames > 0 ? spec.BckDelayFrames / 30.0 : 0d;
        // Fills in texts, colours and the bck texture, then lays out the card once with the
        // starting alpha, before Step takes over.
        ApplyChapterCardContent(ResolveViewportSize());
    }

    /// <summary>收 Ani（隐藏章节卡片 + 恢复画面）。</summary>
    public void HideChapterCard()
    {
        EnsureInitialized();
        // Clears the spec and fade state but keeps the title, subtitle and stamp fields. The nodes
        // are hidden directly because Step stops laying out the card once it is no longer visible.
        IsChapterCardVisible = false;
        _chapterSpec = null;
        _chapterFadingIn = false;
        _chapterCardAlpha = 0f;
        _chapterFadeElapsedSec = 0d;
        _chapterFadeDurationSec = 0d;
        _chapterBckDelayRemainSec = 0d;

        if (_chapterBlackBackdrop is not null && GodotObject.IsInstanceValid(_chapterBlackBackdrop))
        {
            _chapterBlackBackdrop.Visible = false;
        }

        if (_chapterBckImage is not null && GodotObject.IsInstanceValid(_chapterBckImage))
        {
            _chapterBckImage.Visible = false;
            _chapterBckImage.Texture = null;
        }

        if (_chapterCardRoot is not null && GodotObject.IsInstanceValid(_chapterCardRoot))
        {
            _chapterCardRoot.Visible = false;
            // The card root is also set to zero alpha, so showing it again before the first layout
            // cannot flash it at full opacity.
            _chapterCardRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        }
    }

    // ================================================================================
    // 主推进
    // ================================================================================

    /// <summary>每帧由 <see cref="MovieTheaterHost"/> 或桥接链路推进时间状态。</summary>
    public void Step(double dt)
    {
        // A zero or negative dt does nothing at all, not even a sync, so paused callers can pass
        // 0.
        if (dt <= 0)
        {
            return;
        }

        // Builds the tree on the first Step if no command did earlier.
        EnsureInitialized();

        // 綠晶/水波时间推进
        if (ActiveLvJingCoverId > 0)
        {
            // Filter clocks only run while the filter is on, so their shader time_sec stays frozen
            // at the last value when turned off.
            _lvJingTimeSec += dt;
        }

        if (IsWaterEffectActive)
        {
            _waterTimeSec += dt;
        }

        // 夜深泛色平滑过渡
        if (Mathf.Abs(_currentDarkAmount - _targetDarkAmount) > 0.0005f)
        {
            // 按过渡时长归一化速度，确保 0.35s 内完成全程过渡
            float maxStep = (float)(dt / DarkTransitionSec);
            // The step size is dt divided by 0.35 s, so a full 0 to 1 change takes 0.35 s. For
            // example, going from 0 to 0.48 at 60 fps moves about 0.048 per frame and takes about
            // 0.17 s. The 0.001 floor keeps very small dt from stalling the transition.
            _currentDarkAmount = Mathf.MoveToward(_currentDarkAmount, _targetDarkAmount, Math.Max(0.001f, maxStep));
        }
        else
        {
            // When the gap is 0.0005 or less, the value snaps to the exact target so it settles
            // without floating-point drift.
            _currentDarkAmount = _targetDarkAmount;
        }

        // 场景染色自动恢复（按倒计时自动清零）
        if (IsDiscolorActive && _discolorHasAutoRestore)
        {
            // The countdown can go below zero by one frame's dt. ClearDiscolor then resets
            // everything and does its own sync before the sync at the end of this method.
            _discolorRemainSec -= dt;
            if (_discolorRemainSec <= 0d)
            {
                ClearDiscolor();
            }
        }

        // 粒子后处理 shader 自动恢复（TriggerParticleShader(parType,sec>0) 到期自动关闭）
        if (_activeParticleShaders.Count > 0)
        {
            // Expired keys are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws in .NET.
            List<int>? expiredParTypes = null;
            foreach (KeyValuePair<int, ActiveParticleShaderEntry> entry in _activeParticleShaders)
            {
                ActiveParticleShaderEntry p = entry.Value;
                if (!p.HasAutoRestore)
                {
                    continue;
                }

                // Each finite entry loses dt per Step. For example, a 2 s effect at 30 fps expires
                // on the 60th Step.
                p.RemainSec -= dt;
                if (p.RemainSec <= 0d)
                {
                    expiredParTypes ??= new List<int>(2);
                    expiredParTypes.Add(entry.Key);
                }
            }

            if (expiredParTypes is not null)
            {
                for (int i = 0; i < expiredParTypes.Count; i++)
                {
                    _activeParticleShaders.Remove(expiredParTypes[i]);
                }
            }
        }

        // 糊化强度动态渐变（blur(target,time)）
        if (_blurAnimating)
        {
            // The ratio is elapsed time over duration, clamped to [0, 1]. For example, with a 0.5
            // s duration, 0.25 s elapsed gives the midpoint between the start and target
            // intensity.
            _blurElapsedSec += dt;
            double ratio = _blurDurationSec > 0.0001
                ? Math.Clamp(_blurElapsedSec / _blurDurationSec, 0d, 1d)
                : 1d;
            CurrentBlurIntensity = Mathf.Lerp(_blurStartIntensity, _blurTargetIntensity, (float)ratio);
            if (ratio >= 1d)
            {
                CurrentBlurIntensity = _blurTargetIntensity;
                _blurAnimating = false;
            }

            // Once the animation has ended, any leftover value below the threshold is forced to
            // exactly 0, which matches the snapping done in TriggerBlur.
            if (CurrentBlurIntensity < OfficialBlurIntensityThreshold && !_blurAnimating)
            {
                CurrentBlurIntensity = 0f;
            }
        }

        // 章节卡片 bck 延迟倒计时 + 淡入
        if (IsChapterCardVisible)
        {
            if (_chapterBckDelayRemainSec > 0d)
            {
                // The bck delay is counted down before the fade is applied. LayoutChapterCard
                // shows the backdrop and bck once the value is 0.0001 or less.
                _chapterBckDelayRemainSec = Math.Max(0d, _chapterBckDelayRemainSec - dt);
            }

            if (_chapterFadingIn)
            {
                _chapterFadeElapsedSec += dt;
                // The alpha equals the fraction of the fade time elapsed. For example, a 0.6 s
                // fade at 60 fps reaches alpha 0.5 after 18 steps and ends at 1 after 36.
                double r = _chapterFadeDurationSec > 0.0001 ? Math.Clamp(_chapterFadeElapsedSec / _chapterFadeDurationSec, 0d, 1d) : 1d;
                _chapterCardAlpha = (float)r;
                if (r >= 1d)
                {
                    _chapterFadingIn = false;
                }
            }
        }

        // A full sync runs every Step, because shader times and interpolated values change each
        // frame even when no command arrived.
        Vector2 vp = ResolveViewportSize();
        SyncAllVisuals(vp);

        // 章节卡片在舞台区内居中
        if (IsChapterCardVisible)
        {
            // Relaid each frame so the new alpha and the bck delay take effect, and so the card
            // follows viewport size changes.
            LayoutChapterCard(vp);
        }
    }

    /// <summary>场景切换或 VM 释放时彻底清理所有特效（不做动画，直接回归默认）。</summary>
    public void ResetAllImmediate()
    {
        // Returns every field to its construction default without any transition. RestoreState
        // relies on this to start from a known state.
        ActiveLvJingCoverId = 0;
        _lvJingTimeSec = 0d;

        IsWaterEffectActive = false;
        _waterWavelength = 150;
        _waterAmplitude = 80;
        _waterInterval = 100;
        _waterTimeSec = 0d;

        IsNightEmuOpen = false;
        IsSceneDarkActive = false;
        _currentDarkAmount = 0f;
        _targetDarkAmount = 0f;

        IsDiscolorActive = false;
        _discolorGlobal = false;
        _discolorRgb24 = 0;
        _discolorAlpha = 0f;
        _discolorRemainSec = 0d;
        _discolorHasAutoRestore = false;

        _activeParticleShaders.Clear();

        _blurStartIntensity = 0f;
        _blurTargetIntensity = 0f;
        CurrentBlurIntensity = 0f;
        _blurElapsedSec = 0d;
        _blurDurationSec = 0d;
        _blurAnimating = false;

        IsChapterCardVisible = false;
        _chapterSpec = null;
        _chapterTitle = string.Empty;
        _chapterSubTitle = string.Empty;
        _chapterStamp = 0;
        _chapterCardAlpha = 0f;
        _chapterFadeElapsedSec = 0d;
        _chapterFadeDurationSec = 0d;
        _chapterFadingIn = false;
        _chapterBckDelayRemainSec = 0d;

        // Syncing before hiding the chapter nodes keeps filter visibility in step with the cleared
        // fields. The chapter nodes are then hidden directly, because sync does not touch them.
        SyncAllVisuals(ResolveViewportSize());

        // This repeats the node hiding done in HideChapterCard, so a reset works even without a
        // prior hide.
        if (_chapterBlackBackdrop is not null && GodotObject.IsInstanceValid(_chapterBlackBackdrop))
        {
            _chapterBlackBackdrop.Visible = false;
        }

        if (_chapterBckImage is not null && GodotObject.IsInstanceValid(_chapterBckImage))
        {
            _chapterBckImage.Visible = false;
            _chapterBckImage.Texture = null;
        }

        if (_chapterCardRoot is not null && GodotObject.IsInstanceValid(_chapterCardRoot))
        {
            _chapterCardRoot.Visible = false;
            _chapterCardRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);
        }
    }

    // ================================================================================
    // 状态快照 / 恢复（存读档契约）
    // ================================================================================

    /// <summary>导出可存档的后处理状态快照（绿晶/水波/夜深/染色/粒子/糊化/章节卡片）。
    /// 剩余时长为快照时刻的剩余秒数，读档后从此值重新倒计时。</summary>
    public MoviePostFxStateSnapshot ExportState()
    {
        // The array stays null when no particle effect is active. RestoreState treats null and
        // empty the same way.
        MovieParticleShaderStateSnapshot[]? particleShaderStates = null;
        if (_activeParticleShaders.Count > 0)
        {
            particleShaderStates = new MovieParticleShaderStateSnapshot[_activeParticleShaders.Count];
            int writeIndex = 0;
            foreach (KeyValuePair<int, ActiveParticleShaderEntry> entry in _activeParticleShaders)
            {
                // Remaining time is clamped at 0 for finite entries and forced to 0 for infinite
                // ones, so a restore can tell them apart by HasAutoRestore alone.
                particleShaderStates[writeIndex++] = new MovieParticleShaderStateSnapshot(
                    entry.Value.ParType,
                    entry.Value.HasAutoRestore ? Math.Max(0d, entry.Value.RemainSec) : 0d,
                    entry.Value.HasAutoRestore);
            }
        }

        // Filter clocks, the dark transition progress, blur timing, chapter fade progress and most
        // of the chapter spec are not part of the snapshot. A restore restarts them from fresh
        // values.
        return new MoviePostFxStateSnapshot(
            ActiveLvJingCoverId,
            IsWaterEffectActive,
            _waterWavelength,
            _waterAmplitude,
            _waterInterval,
            IsNightEmuOpen,
            IsSceneDarkActive,
            IsDiscolorActive,
            _discolorRgb24,
            _discolorAlpha,
            _blurTargetIntensity,
            CurrentBlurIntensity,
            IsChapterCardVisible,
            _chapterTitle,
            _chapterSubTitle,
            _chapterStamp,
            DiscolorRemainSec: _discolorRemainSec,
            DiscolorGlobal: _discolorGlobal,
            ParticleShaders: particleShaderStates);
    }

    /// <summary>从快照恢复后处理状态（先清零再按快照回填）。
    /// 水波仅在参数合法时恢复；染色与粒子后处理的剩余时长同步恢复，已过期的有限粒子后处理不回填。</summary>
    public void RestoreState(MoviePostFxStateSnapshot snapshot)
    {
        // EnsureInitialized runs first so that ResetAllImmediate and the sync below have nodes to
        // act on.
        EnsureInitialized();
        // The reset runs before the null check, so restoring a null snapshot clears every effect.
        ResetAllImmediate();

        if (snapshot == null)
        {
            return;
        }

        // Non-positive ids leave the cover at 0 from the reset. The filter clock restarts at 0.
        if (snapshot.ActiveLvJingCoverId > 0)
        {
            ActiveLvJingCoverId = snapshot.ActiveLvJingCoverId;
        }

        // Water is restored only when all three parameters are positive, which is the same rule
        // TriggerWaterEffect applies.
        if (snapshot.IsWaterEffectActive && snapshot.WaterWavelength > 0
                                         && snapshot.WaterAmplitude > 0 && snapshot.WaterInterval > 0)
        {
            _waterWavelength = snapshot.WaterWavelength;
            _waterAmplitude = snapshot.WaterAmplitude;
            _waterInterval = snapshot.WaterInterval;
            IsWaterEffectActive = true;
        }

        IsNightEmuOpen = snapshot.IsNightEmuOpen;
        IsSceneDarkActive = snapshot.IsSceneDarkActive;
        // Darkening is restored at its final value with no fade, whatever the transition progress
        // was at save time.
        _targetDarkAmount = ComputeTargetDarkAmount();
        _currentDarkAmount = _targetDarkAmount;

        IsDiscolorActive = snapshot.IsDiscolorActive;
        _discolorRgb24 = snapshot.DiscolorRgb24 & 0xFFFFFFu;
        _discolorGlobal = snapshot.DiscolorGlobal;
        // When discolor is inactive, alpha and remaining time are zeroed, even if the snapshot
        // carried values for them.
        _discolorAlpha = IsDiscolorActive ? Mathf.Clamp(snapshot.DiscolorAlpha, 0f, 1f) : 0f;
        _discolorRemainSec = IsDiscolorActive ? Math.Max(0d, snapshot.DiscolorRemainSec) : 0d;
        // Auto restore is derived from the remaining time. An active discolor saved with 0 s left
        // is restored without a countdown and stays until cleared.
        _discolorHasAutoRestore = IsDiscolorActive && _discolorRemainSec > 0d;

        if (snapshot.ParticleShaders is { Count: > 0 })
        {
            foreach (MovieParticleShaderStateSnapshot p in snapshot.ParticleShaders)
            {
                // Null entries and types outside 60001 to 60006 are skipped, which is the same
                // range check TriggerParticleShader uses.
                if (p == null || p.ParType < 60001 || p.ParType > 60006)
                {
                    continue;
                }
                // 无限持续（NO）或仍有剩余时长（Remain>0）才回填；已过期的有限 shader 不回填。
                if (!p.HasAutoRestore || p.RemainSec > 0d)
                {
                    // A later entry with the same type overwrites an earlier one, so duplicates in
                    // the snapshot collapse to the last valid entry.
                    _activeParticleShaders[p.ParType] = new ActiveParticleShaderEntry
                    {
                        ParType = p.ParType,
                        RemainSec = p.HasAutoRestore ? p.RemainSec : 0d,
                        HasAutoRestore = p.HasAutoRestore,
                    };
                }
            }
        }

        // The target blur is snapped to 0 below the threshold and clamped to 1, just like the
        // normalisation in TriggerBlur.
        _blurTargetIntensity = snapshot.TargetBlurIntensity >= OfficialBlurIntensityThreshold
            ? Mathf.Clamp(snapshot.TargetBlurIntensity, 0f, 1f)
            : 0f;
        float blurRecorded = snapshot.CurrentBlurIntensity >= OfficialBlurIntensityThreshold
            ? Mathf.Clamp(snapshot.CurrentBlurIntensity, 0f, 1f)
            : 0f;
        // Blur restarts from the saved current intensity. If the target differs by more than
        // 0.001, Step animates toward it.
        CurrentBlurIntensity = blurRecorded;
        _blurStartIntensity = blurRecorded;
        _blurAnimating = Mathf.Abs(_blurTargetIntensity - CurrentBlurIntensity) > 0.001f;
        // The blur animation that resumes after a restore always uses the 0.35 s dark transition
        // time, not the duration of the saved animation.
        _blurDurationSec = _blurAnimating ? DarkTransitionSec : 0d;
        _blurElapsedSec = 0d;

        // These fields are filled even when the card is hidden, so a later export keeps the same
        // text.
        _chapterTitle = snapshot.ChapterTitle ?? string.Empty;
        _chapterSubTitle = snapshot.ChapterSubTitle ?? string.Empty;
        _chapterStamp = snapshot.ChapterStamp;

        Vector2 vp = ResolveViewportSize();
        SyncAllVisuals(vp);

        if (snapshot.IsChapterCardVisible)
        {
            // An empty fade string makes the card appear at full alpha at once. Fields beyond
            // title, subtitle and stamp come from a new default spec.
            ShowChapterCard(_chapterTitle, _chapterSubTitle, _chapterStamp, string.Empty);
        }
    }

    // ================================================================================
    // 内部工具
    // ================================================================================

    private float ComputeTargetDarkAmount()
    {
        // 夜探与场景暗叠加时取更深的压暗。
        if (IsNightEmuOpen && IsSceneDarkActive)
        {
            // The combined state is darker than either flag alone. The order of the checks picks
            // 0.78, then 0.62 for scene dark, then 0.48 for night emulation.
            return 0.78f;
        }

        if (IsSceneDarkActive)
        {
            return 0.62f;
        }

        if (IsNightEmuOpen)
        {
            return 0.48f;
        }

        return 0f;
    }

    /// <summary>
    /// The single place where state becomes visuals. It is idempotent, so calling it several times
    /// per frame only rewrites the same parameters.
    /// </summary>
    private void SyncAllVisuals(Vector2 vp)
    {
        if (_stageRoot is not null && GodotObject.IsInstanceValid(_stageRoot))
        {
            OfficialSkinPresets.ApplyBox(_stageRoot, 0, 0, vp.X, vp.Y);
        }

        // ---------- 綠晶 ----------
        bool lvJingActive = ActiveLvJingCoverId > 0;
        // Inactive green crystal still writes mode 0 and intensity 0, so the material never keeps
        // a stale cover while its slice is hidden.
        if (_lvJingMaterial is not null && GodotObject.IsInstanceValid(_lvJingMaterial))
        {
            _lvJingMaterial.SetShaderParameter("mode", lvJingActive ? ActiveLvJingCoverId : 0);
            _lvJingMaterial.SetShaderParameter("intensity", lvJingActive ? 1.0f : 0.0f);
            _lvJingMaterial.SetShaderParameter("time_sec", (float)_lvJingTimeSec);
        }

        // The slice's visibility is what actually turns the filter on or off, because hidden
        // CanvasItems do not run their shaders.
        SyncFilterSlice(_lvJingSlice, lvJingActive, vp);

        // ---------- 水波纹 ----------
        bool waterActive = IsWaterEffectActive;
        if (_waterMaterial is not null && GodotObject.IsInstanceValid(_waterMaterial))
        {
            _waterMaterial.SetShaderParameter("wavelength", (float)_waterWavelength);
            _waterMaterial.SetShaderParameter("amplitude", (float)_waterAmplitude);
            _waterMaterial.SetShaderParameter("interval", (float)_waterInterval);
            _waterMaterial.SetShaderParameter("time_sec", (float)_waterTimeSec);
            _waterMaterial.SetShaderParameter("intensity", waterActive ? 1.0f : 0.0f);
        }

        SyncFilterSlice(_waterSlice, waterActive, vp);

        // ---------- 夜深泛色 + 场景染色（同一层） ----------
        float darkAmount = _currentDarkAmount;
        float discolorAlpha = IsDiscolorActive ? Mathf.Clamp(_discolorAlpha, 0f, 1f) : 0f;
        // Non-global discolor goes to the host only when a bound host with a valid
        // SceneDiscolorLayer exists. Otherwise it falls back to the tint overlay on this layer.
        bool sceneDiscolorApplied = IsDiscolorActive
                                    && !_discolorGlobal
                                    && _boundTheaterHost is not null
                                    && GodotObject.IsInstanceValid(_boundTheaterHost)
                                    && _boundTheaterHost.SceneDiscolorLayer is not null
                                    && GodotObject.IsInstanceValid(_boundTheaterHost.SceneDiscolorLayer);

        // The host is told every sync, so it switches its own discolor off once discolor ends,
        // turns global, or its alpha drops to 0.001 or less.
        if (_boundTheaterHost is not null && GodotObject.IsInstanceValid(_boundTheaterHost))
        {
            bool sceneApply = sceneDiscolorApplied && discolorAlpha > 0.001f;
            _boundTheaterHost.SetSceneDiscolor(sceneApply, _discolorRgb24, discolorAlpha);
        }

        // 场景染色已交由宿主时，滤镜层不再叠加染色覆盖。
        float fxTintAlpha = sceneDiscolorApplied ? 0f : discolorAlpha;

        // The night tint slice also shows for discolor alone, with no darkening, because the same
        // shader draws the tint overlay.
        bool nightTintVisible = darkAmount > 0.001f || fxTintAlpha > 0.001f;
        if (_nightTintMaterial is not null && GodotObject.IsInstanceValid(_nightTintMaterial))
        {
            // Unpacks the 24-bit colour. For example, 0x336699 gives r = 0x33/255 ≈ 0.2, g = 0.4
            // and b = 0.6.
            float r = Mathf.Clamp((_discolorRgb24 >> 16) & 0xFF, 0, 255) / 255f;
            float g = Mathf.Clamp((_discolorRgb24 >> 8) & 0xFF, 0, 255) / 255f;
            float b = Mathf.Clamp(_discolorRgb24 & 0xFF, 0, 255) / 255f;
            _nightTintMaterial.SetShaderParameter("dark_amount", darkAmount);
            _nightTintMaterial.SetShaderParameter("tint_color", new Vector4(r, g, b, 1.0f));
            _nightTintMaterial.SetShaderParameter("tint_alpha", fxTintAlpha);
        }

        SyncFilterSlice(_nightTintSlice, nightTintVisible, vp);

        // 夜探遮罩贴图仅在夜探查看时显示。
        if (_nightShadowMaskImage is not null && GodotObject.IsInstanceValid(_nightShadowMaskImage))
        {
            // The mask texture is loaded only once night emulation is open. If the load fails, the
            // image stays hidden without affecting the tint shader.
            if (IsNightEmuOpen)
            {
                ImageTexture? tex = TryLoadNightShadowMaskTexture();
                _nightShadowMaskImage.Texture = tex;
                _nightShadowMaskImage.Visible = tex is not null;
                if (tex is not null)
                {
                    OfficialSkinPresets.ApplyBox(_nightShadowMaskImage, 0, 0, vp.X, vp.Y);
                }
            }
            else
            {
                _nightShadowMaskImage.Visible = false;
            }
        }

        // ---------- 粒子后处理 shader（parType 60001~60006 weight） ----------
        bool particleActive = _activeParticleShaders.Count > 0;
        // Each particle type from 60001 to 60006 sets one shader weight to 1: night, soft light,
        // desat, darken, dusk and dim in that order. Several can be active together.
        if (_particleMoodMaterial is not null && GodotObject.IsInstanceValid(_particleMoodMaterial))
        {
            _particleMoodMaterial.SetShaderParameter(
                "night_weight", _activeParticleShaders.ContainsKey(60001) ? 1.0f : 0.0f);
            _particleMoodMaterial.SetShaderParameter(
                "soft_light_weight", _activeParticleShaders.ContainsKey(60002) ? 1.0f : 0.0f);
            _particleMoodMaterial.SetShaderParameter(
                "desat_weight", _activeParticleShaders.ContainsKey(60003) ? 1.0f : 0.0f);
            _particleMoodMaterial.SetShaderParameter(
                "darken_weight", _activeParticleShaders.ContainsKey(60004) ? 1.0f : 0.0f);
            _particleMoodMaterial.SetShaderParameter(
                "dusk_weight", _activeParticleShaders.ContainsKey(60005) ? 1.0f : 0.0f);
            _particleMoodMaterial.SetShaderParameter(
                "dim_weight", _activeParticleShaders.ContainsKey(60006) ? 1.0f : 0.0f);
        }

        SyncFilterSlice(_particleMoodSlice, particleActive, vp);

        // ---------- 糊化（blur） ----------
        float blurIntensity = Mathf.Clamp(CurrentBlurIntensity, 0f, 1f);
        // The radius scales linearly. For example, an intensity of 0.25 gives a radius of 1.5 px,
        // and below 0.01 the slice is hidden.
        bool blurActive = blurIntensity >= OfficialBlurIntensityThreshold;
        if (_blurMaterial is not null && GodotObject.IsInstanceValid(_blurMaterial))
        {
            _blurMaterial.SetShaderParameter("blur_radius", blurActive ? blurIntensity * MaxBlurRadiusPx : 0f);
        }

        SyncFilterSlice(_blurSlice, blurActive, vp);

        // ---------- BackBufferCopy 可见性（上游层启用且下游有层时才拷贝） ----------
        bool anyLvJing = lvJingActive;
        // These flags say whether any layer at or before each stage is drawing, so each copy is
        // shown only when upstream output exists for a downstream shader to read.
        bool anyWater = anyLvJing || waterActive;
        bool anyNight = anyWater || (darkAmount > 0.001f || fxTintAlpha > 0.001f) || IsNightShadowMaskVisible;
        bool anyParticle = anyNight || particleActive;

        // A copy is visible only when something upstream is drawn and some later shader is active.
        // For example, with only green crystal and blur on, all four copies are shown so blur
        // reads the filtered screen.
        SetBackBufferCopyVisible(_bbcAfterLvJing, anyLvJing && (waterActive || (darkAmount > 0.001f || fxTintAlpha > 0.001f) || particleActive || blurActive));
        SetBackBufferCopyVisible(_bbcAfterWater, anyWater && ((darkAmount > 0.001f || fxTintAlpha > 0.001f) || particleActive || blurActive));
        SetBackBufferCopyVisible(_bbcAfterNightTint, anyNight && (particleActive || blurActive));
        SetBackBufferCopyVisible(_bbcAfterParticleMood, anyParticle && blurActive);
    }

    /// <summary>
    /// Hidden slices are not resized or refreshed. A slice that becomes visible again is resized to
    /// the current viewport before it draws.
    /// </summary>
    private static void SyncFilterSlice(OfficialNineSlice? slice, bool visible, Vector2 vp)
    {
        if (slice is null || !GodotObject.IsInstanceValid(slice))
        {
            return;
        }

        slice.Visible = visible;
        if (visible)
        {
            OfficialSkinPresets.ApplyBox(slice, 0, 0, vp.X, vp.Y);
            slice.RefreshVisual();
            // Applied again on each visible sync, in case RefreshVisual recreated the child
            // drawing nodes.
            EnableParentMaterialOnChildren(slice);
        }
    }

    /// <summary>
    /// A null or freed copy is ignored, so a failed CreateBackBufferCopy only removes that one
    /// snapshot step.
    /// </summary>
    private static void SetBackBufferCopyVisible(BackBufferCopy? bbc, bool visible)
    {
        if (bbc is not null && GodotObject.IsInstanceValid(bbc))
        {
            bbc.Visible = visible;
        }
    }

    /// <summary>
    /// The backdrop and bck image share one try block, so a failure in either drops both. The card
    /// root is built separately, so it can still exist without them.
    /// </summary>
    private void BuildChapterCard(Control parent, Vector2 vp)
    {
        // 黑底层（完全不透明黑底；blackbck 时全屏压住后续画面）
        try
        {
            _chapterBlackBackdrop = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                parent, "MovieChapterBlackBackdrop", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            if (_chapterBlackBackdrop is not null)
            {
                _chapterBlackBackdrop.UseSolidWhiteBase = true;
                _chapterBlackBackdrop.PatchMargins = Vector4I.Zero;
                _chapterBlackBackdrop.StretchFlag = 3;
                _chapterBlackBackdrop.TintRgb = 0x000000;
                _chapterBlackBackdrop.AlphaByte = 0xFF;
                _chapterBlackBackdrop.BlockInput = false;
                _chapterBlackBackdrop.MouseFilter = Control.MouseFilterEnum.Ignore;
                _chapterBlackBackdrop.Visible = false;
                OfficialSkinPresets.ApplyBox(_chapterBlackBackdrop, 0, 0, vp.X, vp.Y);
                _chapterBlackBackdrop.RefreshVisual();
            }

            // bck 背景图（默认隐藏，仅当 `Bck` 非空时加载）
            _chapterBckImage = ClassicImage.Of(null);
            // KeepAspectCovered fills the full screen and crops instead of stretching, while the
            // mask image above uses plain Scale.
            _chapterBckImage.Name = "MovieChapterBckImage";
            _chapterBckImage.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            _chapterBckImage.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
            _chapterBckImage.MouseFilter = Control.MouseFilterEnum.Ignore;
            _chapterBckImage.Visible = false;
            OfficialSkinPresets.ApplyBox(_chapterBckImage, 0, 0, vp.X, vp.Y);
            parent.AddChild(_chapterBckImage);
        }
        catch
        {
            // On failure both fields are nulled, so later code sees no backdrop and no bck instead
            // of half-built nodes.
            _chapterBlackBackdrop = null;
            _chapterBckImage = null;
        }

        // Without a card root, ApplyChapterCardContent and LayoutChapterCard return early, so
        // chapter commands only change fields.
        _chapterCardRoot = InstantiateControl("MovieChapterCardRoot", vp);
        if (_chapterCardRoot is null)
        {
            return;
        }

        _chapterCardRoot.Visible = false;
        parent.AddChild(_chapterCardRoot);

        try
        {
            // 卡片底：深色对话框样式
            _chapterCardBg = OfficialModalHelper.CreateSolidContainer(
                _chapterCardRoot,
                "MovieChapterCardBg",
                0f, 0f, ChapterCardMinWidth, ChapterCardMinHeight,
                OfficialSolidContainerStyle.DarkDialog, false);

            // 金色分割线
            _chapterDivider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                _chapterCardRoot, "MovieChapterDivider", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            // EnsureKitChild may return null, in which case the card is drawn without a divider.
            if (_chapterDivider is not null)
            {
                _chapterDivider.FramePaths = OfficialSkinPresets.Frames(
                    "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
                _chapterDivider.StretchFlag = 1; // 横向拉伸
                _chapterDivider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
                _chapterDivider.AlphaByte = 0xFF;
                _chapterDivider.BlockInput = false;
                _chapterDivider.MouseFilter = Control.MouseFilterEnum.Ignore;
                _chapterDivider.RefreshVisual();
            }

            // The three text displays start with the kit's info, title and dim colours.
            // ApplyChapterCardContent replaces them with tinted or explicit colours each time a
            // card is shown.
            _chapterStampDisplay = CreateChapterRichText("MovieChapterStamp", 16, ClassicColorRules.INFO);
            _chapterTitleDisplay = CreateChapterRichText("MovieChapterTitle", 24, ClassicColorRules.TITLE);
            _chapterSubTitleDisplay = CreateChapterRichText("MovieChapterSubTitle", 18, ClassicColorRules.TEXT_DIM);

            _chapterCardRoot.AddChild(_chapterStampDisplay);
            _chapterCardRoot.AddChild(_chapterTitleDisplay);
            _chapterCardRoot.AddChild(_chapterSubTitleDisplay);
        }
        catch
        {
            // 静默降级：不阻断脚本主播放。
        }
    }

    /// <summary>
    /// Every chapter text is non-interactive, centred, and has a 2 px black outline plus a 0.72
    /// alpha shadow offset by (1, 2).
    /// </summary>
    private static RichTextDisplay CreateChapterRichText(string name, int fontSize, Color defaultColor)
    {
        RichTextDisplay d = new RichTextDisplay
        {
            Name = name,
        };
        d.SetInteractive(false);
        d.SetFontSize(fontSize);
        d.SetDefaultColor(defaultColor);
        d.SetOutline(ClassicColorRules.BLACK, 2);
        d.SetShadow(ClassicColorRules.With(ClassicColorRules.BLACK, 0.72f), new Vector2I(1, 2));
        d.SetHorizontalCenter(true);
        return d;
    }

    /// <summary>
    /// Sets the texts, colours and bck texture for the current spec, then makes the card root
    /// visible. LayoutChapterCard does the sizing and alpha.
    /// </summary>
    private void ApplyChapterCardContent(Vector2 vp)
    {
        if (_chapterCardRoot is null || !GodotObject.IsInstanceValid(_chapterCardRoot))
        {
            return;
        }

        OfficialChapterAniSpec spec = _chapterSpec ?? new OfficialChapterAniSpec();
        // The stamp line is shown only for positive stamps, and the subtitle only when it is not
        // whitespace.
        bool hasStamp = _chapterStamp > 0;
        bool hasSub = !string.IsNullOrWhiteSpace(_chapterSubTitle);

        // 染色：标题/副标题有显式 RGB 时直接使用，否则在默认色上套用色相/饱和度偏移。
        Color stampColor = ApplyHueSatTint(ClassicColorRules.INFO, spec.EffectiveStampHue, spec.EffectiveStampSat);
        // An explicit RGB is masked to 24 bits and drawn opaque. Without one, the default colour
        // is shifted by the overall hue and saturation of the spec, while the stamp always uses
        // its own effective hue and saturation.
        Color titleColor = spec.TitleColorRgb is int tc
            ? OfficialKitAssets.Rgb(tc & 0xFFFFFF, 255)
            : ApplyHueSatTint(ClassicColorRules.TITLE, spec.OverallHue, spec.OverallSat);
        Color subColor = spec.SubTitleColorRgb is int sc
            ? OfficialKitAssets.Rgb(sc & 0xFFFFFF, 255)
            : ApplyHueSatTint(ClassicColorRules.TEXT_DIM, spec.OverallHue, spec.OverallSat);

        if (_chapterStampDisplay is not null && GodotObject.IsInstanceValid(_chapterStampDisplay))
        {
            _chapterStampDisplay.Visible = hasStamp;
            _chapterStampDisplay.SetDefaultColor(stampColor);
            if (hasStamp)
            {
                // The stamp number is formatted with invariant culture, so digits do not depend on
                // the user's locale.
                _chapterStampDisplay.SetText("〔第" + _chapterStamp.ToString(CultureInfo.InvariantCulture) + "幕〕");
            }
        }

        if (_chapterTitleDisplay is not null && GodotObject.IsInstanceValid(_chapterTitleDisplay))
        {
            _chapterTitleDisplay.SetDefaultColor(titleColor);
            _chapterTitleDisplay.SetText(_chapterTitle);
        }

        if (_chapterSubTitleDisplay is not null && GodotObject.IsInstanceValid(_chapterSubTitleDisplay))
        {
            _chapterSubTitleDisplay.Visible = hasSub;
            _chapterSubTitleDisplay.SetDefaultColor(subColor);
            if (hasSub)
            {
                _chapterSubTitleDisplay.SetText(_chapterSubTitle);
            }
        }

        // bck 背景图：空串/加载失败时不设贴图，布局时该层随之隐藏
        if (_chapterBckImage is not null && GodotObject.IsInstanceValid(_chapterBckImage))
        {
            // A new texture is loaded on every show with a non-empty Bck. A null result leaves the
            // bck layer hidden during layout.
            Texture2D? bckTex = !string.IsNullOrWhiteSpace(spec.Bck) ? TryLoadChapterBckTexture(spec.Bck) : null;
            _chapterBckImage.Texture = bckTex;
        }

        // The card root becomes visible here, but its modulate alpha comes from the layout call
        // that follows. With fade-in on, it starts transparent.
        _chapterCardRoot.Visible = true;
        LayoutChapterCard(vp);
    }

    /// <summary>
    /// Called on show and every Step while the card is visible. It recomputes sizes from current
    /// text heights and applies the current alpha to the card, backdrop and bck.
    /// </summary>
    private void LayoutChapterCard(Vector2 vp)
    {
        if (_chapterCardRoot is null || !GodotObject.IsInstanceValid(_chapterCardRoot))
        {
            return;
        }

        // 受 bckDealy 约束：倒计时归零前黑底与 bck 均不显示
        OfficialChapterAniSpec spec = _chapterSpec ?? new OfficialChapterAniSpec();
        // Both the black backdrop and the bck image wait for the delay countdown. The card itself
        // shows during the delay.
        bool bckVisible = _chapterBckDelayRemainSec <= 0.0001;
        // BckAlpha is read as a byte. For example, 128 gives a bck image opacity of about 0.5 at
        // full card alpha.
        float bckAlphaNorm = Math.Clamp(spec.BckAlpha, 0, 255) / 255f;
        float chapterAlpha = Mathf.Clamp(_chapterCardAlpha, 0f, 1f);

        // 黑底层：blackbck=true 时全屏压住后续画面；按 BckAlpha 缩放不透明度
        if (_chapterBlackBackdrop is not null && GodotObject.IsInstanceValid(_chapterBlackBackdrop))
        {
            bool blackVisible = bckVisible && spec.BlackBck;
            _chapterBlackBackdrop.Visible = blackVisible;
            if (blackVisible)
            {
                _chapterBlackBackdrop.TintRgb = 0x000000;
                // The backdrop alpha follows the card fade. For example, BckAlpha 200 at card
                // alpha 0.5 gives an alpha byte of 100.
                _chapterBlackBackdrop.AlphaByte = Mathf.Clamp(Mathf.RoundToInt(spec.BckAlpha * chapterAlpha), 0, 255);
                OfficialSkinPresets.ApplyBox(_chapterBlackBackdrop, 0, 0, vp.X, vp.Y);
                _chapterBlackBackdrop.RefreshVisual();
            }
        }

        // bck 背景图层（仅在已加载贴图时可见；按 BckAlpha 调制不透明度）
        if (_chapterBckImage is not null && GodotObject.IsInstanceValid(_chapterBckImage))
        {
            bool bckImgVisible = bckVisible && _chapterBckImage.Texture is not null;
            _chapterBckImage.Visible = bckImgVisible;
            if (bckImgVisible)
            {
                OfficialSkinPresets.ApplyBox(_chapterBckImage, 0, 0, vp.X, vp.Y);
                // The bck image uses the same fade scaling as the backdrop, through Modulate
                // instead of AlphaByte.
                _chapterBckImage.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, bckAlphaNorm * chapterAlpha);
            }
        }

        // On a 1600 px wide viewport the width is min(720, max(440, 1504)) = 720, with an inner
        // width of 672. On a 500 px viewport it is 440, with an inner width of 392.
        float cardWidth = MathF.Min(ChapterCardMaxWidth, MathF.Max(ChapterCardMinWidth, vp.X - 96f));
        float cardInnerWidth = MathF.Max(280f, cardWidth - 48f);

        bool hasStamp = _chapterStamp > 0 && _chapterStampDisplay is not null && GodotObject.IsInstanceValid(_chapterStampDisplay);
        bool hasSub = !string.IsNullOrWhiteSpace(_chapterSubTitle)
                      && _chapterSubTitleDisplay is not null && GodotObject.IsInstanceValid(_chapterSubTitleDisplay);

        float stampH = 0f;
        if (hasStamp && _chapterStampDisplay is not null)
        {
            _chapterStampDisplay.SetFixedWidth(cardInnerWidth);
            // Each text height is its content height plus padding, with a floor. An empty or short
            // stamp still takes 24 px.
            stampH = MathF.Max(24f, _chapterStampDisplay.ContentHeight + 4f);
            _chapterStampDisplay.SetHeight(stampH);
            _chapterStampDisplay.Size = OfficialSkinPresets.Vec(cardInnerWidth, stampH);
        }

        float titleH = 32f;
        if (_chapterTitleDisplay is not null && GodotObject.IsInstanceValid(_chapterTitleDisplay))
        {
            _chapterTitleDisplay.SetFixedWidth(cardInnerWidth);
            titleH = MathF.Max(36f, _chapterTitleDisplay.ContentHeight + 8f);
            _chapterTitleDisplay.SetHeight(titleH);
            _chapterTitleDisplay.Size = OfficialSkinPresets.Vec(cardInnerWidth, titleH);
        }

        float subH = 0f;
        if (hasSub && _chapterSubTitleDisplay is not null)
        {
            _chapterSubTitleDisplay.SetFixedWidth(cardInnerWidth);
            subH = MathF.Max(28f, _chapterSubTitleDisplay.ContentHeight + 4f);
            _chapterSubTitleDisplay.SetHeight(subH);
            _chapterSubTitleDisplay.Size = OfficialSkinPresets.Vec(cardInnerWidth, subH);
        }

        float dividerAreaH = 2f;
        // Fixed padding plus title and divider. For example, with a 36 px title and no stamp or
        // subtitle this gives 84, which is then raised to the 136 px minimum.
        float cardInnerContentHeight = 36f + titleH + dividerAreaH + 10f;
        if (hasStamp)
        {
            cardInnerContentHeight += stampH + 6f;
        }

        if (hasSub)
        {
            cardInnerContentHeight += subH + 6f;
        }

        // The card is centred and rounded to whole pixels. For example, a 720 × 136 card in 1600 ×
        // 900 sits at (440, 382).
        float cardH = MathF.Max(ChapterCardMinHeight, cardInnerContentHeight);
        float cardX = MathF.Round((vp.X - cardWidth) * 0.5f);
        float cardY = MathF.Round((vp.Y - cardH) * 0.5f);

        OfficialSkinPresets.ApplyBox(_chapterCardRoot, cardX, cardY, cardWidth, cardH);

        if (_chapterCardBg is not null && GodotObject.IsInstanceValid(_chapterCardBg))
        {
            OfficialSkinPresets.ApplyBox(_chapterCardBg, 0, 0, cardWidth, cardH);
            _chapterCardBg.RefreshVisual();
        }

        // Texts stack from 18 px down with a 24 px left inset. The divider sits under the title,
        // inset 48 px from each side.
        float yCursor = 18f;

        if (hasStamp && _chapterStampDisplay is not null)
        {
            _chapterStampDisplay.Position = OfficialSkinPresets.Vec(24f, yCursor);
            yCursor += stampH + 6f;
        }

        if (_chapterTitleDisplay is not null && GodotObject.IsInstanceValid(_chapterTitleDisplay))
        {
            _chapterTitleDisplay.Position = OfficialSkinPresets.Vec(24f, yCursor);
            yCursor += titleH + 4f;
        }

        if (_chapterDivider is not null && GodotObject.IsInstanceValid(_chapterDivider))
        {
            _chapterDivider.Visible = true;
            OfficialSkinPresets.ApplyBox(_chapterDivider, 48f, yCursor, cardWidth - 96f, dividerAreaH);
            _chapterDivider.RefreshVisual();
            yCursor += dividerAreaH + 6f;
        }

        if (hasSub && _chapterSubTitleDisplay is not null)
        {
            _chapterSubTitleDisplay.Position = OfficialSkinPresets.Vec(24f, yCursor);
        }

        // The card's own alpha is applied last through Modulate, which also fades the background,
        // divider and texts as one group.
        _chapterCardRoot.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, chapterAlpha);
    }

    /// <summary>
    /// Keyword arguments win over the positional string. The keys are checked in the order time,
    /// duration, fade_time, sec, and the first positive number found decides the result.
    /// </summary>
    private static float ParseChapterFadeInSec(string fadeIn, string fadeInKwArgs = null)
    {
        Dictionary<string, string> kwDict = OfficialChapterAniSpec.ParseFadeInKwArgs(fadeInKwArgs);
        string[] preferredKeys = { "time", "duration", "fade_time", "sec" };
        foreach (string key in preferredKeys)
        {
            // For example, time=45 is above 10, so it is read as frames: 1.5 s. Time=2 stays 2 s,
            // and time=600 gives 20 s, clamped to 5 s.
            if (kwDict.TryGetValue(key, out string kwTime)
                && float.TryParse(kwTime, NumberStyles.Float, CultureInfo.InvariantCulture, out float kwParsed)
                && kwParsed > 0f)
            {
                // >10 视为帧（30fps）换算为秒，否则按秒直接使用
                return Mathf.Clamp(kwParsed > 10f ? kwParsed / 30f : kwParsed, 0.05f, 5f);
            }
        }

        // An empty or whitespace-only string means no fade, so the card appears at once.
        if (string.IsNullOrWhiteSpace(fadeIn))
        {
            return 0f;
        }

        string trimmed = fadeIn.Trim();
        // These three spellings turn fading off explicitly. Note that "0.0" is not in this list;
        // it reaches the numeric branch, which also returns 0.
        if (string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "0", StringComparison.Ordinal))
        {
            return 0f;
        }

        if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
        {
            if (parsed <= 0f)
            {
                return 0f;
            }

            // Same frame-or-seconds rule as the keyword path. For example, "3" means 3 s, "120"
            // means 4 s, and "0.01" clamps up to 0.05 s.
            return Mathf.Clamp(parsed > 10f ? parsed / 30f : parsed, 0.05f, 5f);
        }

        // `slow`/`fast` 等非数值字串：保留 fade 表现，取默认淡入时长
        return DefaultChapterFadeInSec;
    }

    /// <summary>在默认色（INFO/TITLE/TEXT_DIM）上套用色相偏移（度）+ 饱和度叠加（百分比），明度与透明度不变。</summary>
    private static Color ApplyHueSatTint(Color baseColor, int hueDeg, int satDelta)
    {
        // Zero hue and zero saturation change return the base colour unchanged, which skips the
        // HSV round trip.
        if (hueDeg == 0 && satDelta == 0)
        {
            return baseColor;
        }

        baseColor.ToHsv(out float h, out float s, out float v);
        // The hue is wrapped into [0, 1). For example, h = 0.1 with -90 degrees gives -0.15, and
        // adding 1 gives 0.85. Saturation +20 adds 0.2 before clamping.
        float newH = (h + hueDeg / 360f) % 1f;
        if (newH < 0f)
        {
            newH += 1f;
        }

        float newS = Mathf.Clamp(s + satDelta / 100f, 0f, 1f);
        Color tint = Color.FromHsv(newH, newS, v, baseColor.A);
        // Rebuilds the colour through 8-bit channels, so the result is rounded to byte values like
        // the explicit RGB path.
        return OfficialKitAssets.Rgb(
            (Mathf.Clamp(Mathf.RoundToInt(tint.R * 255f), 0, 255) << 16)
            | (Mathf.Clamp(Mathf.RoundToInt(tint.G * 255f), 0, 255) << 8)
            | Mathf.Clamp(Mathf.RoundToInt(tint.B * 255f), 0, 255),
            Mathf.Clamp(Mathf.RoundToInt(baseColor.A * 255f), 0, 255));
    }

    /// <summary>
    /// Loaded lazily the first time night emulation is shown. Only frame 0 of direction 0 is used,
    /// and later calls return the cached texture or the cached null.
    /// </summary>
    private static ImageTexture? TryLoadNightShadowMaskTexture()
    {
        if (_nightShadowTexLoaded)
        {
            return _cachedNightShadowTex;
        }

        // Set before the try block, so an exception or an empty resource also counts as loaded,
        // and the load is never attempted again.
        _nightShadowTexLoaded = true;
        try
        {
            byte[]? raw = ResourcePackRegistry.Get("技能特效", OfficialNightShadowMaskWdfKey);
            if (raw is null || raw.Length == 0)
            {
                return null;
            }

            // Files with no direction or no frame are rejected before GetFrame is called.
            WasReader was = WasReader.FromBytes(raw, null);
            if (!was.IsValid || was.DirectionNum <= 0 || was.FrameNum <= 0)
            {
                return null;
            }

            WasReader.FrameData? frame = was.GetFrame(0, 0);
            if (frame.HasValue && frame.Value.Img is not null)
            {
                _cachedNightShadowTex = ImageTexture.CreateFromImage(frame.Value.Img);
            }
        }
        catch
        {
            _cachedNightShadowTex = null;
        }

        return _cachedNightShadowTex;
    }

    /// <summary>bck 背景图加载：依次尝试原键与补充资源层的候选键。
    /// 优先帧图（OfficialUiTextureLoader.HasClassicPackAsset + LoadClassicTexture）；
    /// 否则走 ResourcePackRegistry 字节 + WasReader 首帧。加载失败返回 null。</summary>
    private static Texture2D? TryLoadChapterBckTexture(string bck)
    {
        if (string.IsNullOrWhiteSpace(bck))
        {
            return null;
        }

        string key = bck.Trim().Replace('\\', '/').TrimStart('/');
        // The raw key is tried first, then the supplementary movie folders, then the wdf root. The
        // first candidate that loads wins.
        string[] candidates =
        {
            key,
            "wdf/补充资源/电影UI/wzife/" + key,
            "wdf/补充资源/电影UI/" + key,
            "wdf/补充资源/电影动画/wzife/" + key,
            "wdf/补充资源/电影动画/" + key,
            "wdf/" + key,
        };

        foreach (string candidate in candidates)
        {
            // For each candidate, the frame-image loader is tried before raw bytes, so a candidate
            // that exists in both forms loads through the loader.
            if (OfficialUiTextureLoader.HasClassicPackAsset(candidate))
            {
                ImageTexture? fromTcp = OfficialUiTextureLoader.LoadClassicTexture(candidate);
                if (fromTcp is not null)
                {
                    return fromTcp;
                }
            }

            // 静态背景图为 .was 序列时取首方向首帧。
            byte[]? raw = ResourcePackRegistry.Get("技能特效", candidate);
            // Byte arrays of four bytes or fewer are skipped before parsing. Only the first frame
            // of the first direction is used.
            if (raw is not null && raw.Length > 4)
            {
                WasReader was = WasReader.FromBytes(raw, null);
                if (was.IsValid && was.FrameNum > 0)
                {
                    WasReader.FrameData? frame = was.GetFrame(0, 0);
                    if (frame.HasValue && frame.Value.Img is not null)
                    {
                        return ImageTexture.CreateFromImage(frame.Value.Img);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Creates a plain Control through ClassDB that ignores the mouse and covers the viewport. Any
    /// failure returns null instead of throwing.
    /// </summary>
    private static Control? InstantiateControl(string name, Vector2 vp)
    {
        try
        {
            GodotObject go = ClassDB.Instantiate("Control").AsGodotObject();
            if (go is not Control c)
            {
                return null;
            }

            c.Name = name;
            c.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(c, 0, 0, vp.X, vp.Y);
            return c;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one full-screen filter slice: a solid white base, so the shader's output depends only
    /// on its own logic and the screen it reads. It starts hidden.
    /// </summary>
    private static OfficialNineSlice? CreateFullScreenShaderSlice(
        Control parent, string name, ShaderMaterial? mat, Vector2 vp)
    {
        try
        {
            OfficialNineSlice? slice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            if (slice is null)
            {
                return null;
            }

            // The white base and the 0xFF alpha give the shader an opaque, uncoloured surface to
            // draw on.
            slice.UseSolidWhiteBase = true;
            slice.StretchFlag = 3;
            slice.TintRgb = 0xFFFFFF;
            slice.AlphaByte = 0xFF;
            slice.BlockInput = false;
            slice.MouseFilter = Control.MouseFilterEnum.Ignore;

            if (mat is not null)
            {
                slice.Material = mat;
            }

            slice.Visible = false;
            OfficialSkinPresets.ApplyBox(slice, 0, 0, vp.X, vp.Y);
            slice.RefreshVisual();
            // Without this, the child nodes that actually draw would use their own default
            // material and the shader on the slice would have no visible effect.
            EnableParentMaterialOnChildren(slice);
            return slice;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only children named NinePatch or Sprite are switched. Missing children are skipped.
    /// </summary>
    private static void EnableParentMaterialOnChildren(OfficialNineSlice slice)
    {
        CanvasItem? ninePatch = slice.GetNodeOrNull<CanvasItem>("NinePatch");
        if (ninePatch is not null && GodotObject.IsInstanceValid(ninePatch))
        {
            ninePatch.UseParentMaterial = true;
        }

        CanvasItem? sprite = slice.GetNodeOrNull<CanvasItem>("Sprite");
        if (sprite is not null && GodotObject.IsInstanceValid(sprite))
        {
            sprite.UseParentMaterial = true;
        }
    }

    /// <summary>
    /// Viewport mode copies the whole screen, so the next shader can sample the full output of the
    /// filters drawn before it.
    /// </summary>
    private static BackBufferCopy? CreateBackBufferCopy(Control parent, string name)
    {
        try
        {
            var bbc = new BackBufferCopy
            {
                Name = name,
                CopyMode = BackBufferCopy.CopyModeEnum.Viewport,
                Visible = false,
            };
            parent.AddChild(bbc);
            return bbc;
        }
        catch
        {
            return null;
        }
    }

    private static ShaderMaterial? LoadShaderMaterial(string resPath)
    {
        try
        {
            // Reuse mode shares one cached Shader resource. Each call still makes its own
            // ShaderMaterial, so parameters are not shared between layers.
            Shader? shader = ResourceLoader.Load<Shader>(resPath, null, ResourceLoader.CacheMode.Reuse);
            if (shader is null)
            {
                return null;
            }

            return new ShaderMaterial { Shader = shader };
        }
        catch
        {
            return null;
        }
    }

    private static Vector2 ResolveViewportSize()
    {
        // Non-positive game dimensions fall back to 1600 × 900, so layout and slice sizes are
        // never zero.
        float w = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1600f;
        float h = UIManager.GAME_H > 0 ? UIManager.GAME_H : 900f;
        return new Vector2(w, h);
    }
}
