/*
 * Drives a full-screen atmosphere layer: a static catalog maps preset ids and alias names to
 * preset metadata, and ApplyPreset or ClearPreset sets a target intensity. Each frame, _Process
 * fades a shared intensity toward that target and feeds it to a screen-space shader quad. The same
 * frame animates the sprites built from weather packs or aura clips, and fires the timed lightning
 * flashes and pulse sounds. One live node is tracked in Instance and created on demand by Ensure.
 * Aura clip paths may need a remote lookup; its results go into a static, lock-guarded map, and a
 * deferred rebuild on the main loop applies them. Ambient audio plays a decoded looping stream
 * when one decodes and otherwise falls back to a one-shot bank sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Net;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.ContentPlay;

public sealed partial class ContentAtmosphereCanvas : CanvasLayer
{
    /// <summary>
    /// Prefix for weather pack asset paths; RebuildOfficialOverlaySprites appends a pack name and
    /// ".was" to it before turning the path into a registry key.
    /// </summary>
    private const string WeatherPackDir = "client/assets/wdf/补充资源/天气/";
    /// <summary>
    /// Seconds for a full fade between 0 and 1. _Process moves intensity by dt / FadeSec, so at 60
    /// fps each frame moves it about 0.042 and a full fade takes about 24 frames.
    /// </summary>
    private const float FadeSec = 0.4f;

    /// <summary>
    /// A 2x2 white texture built on first use and shared by every instance, because it is static.
    /// </summary>
    private static Texture2D? _whitePixelTex;

    private Sprite2D? _shaderSprite;
    private ShaderMaterial? _shaderMat;
    private Node2D? _officialFxRoot;
    private AudioStreamPlayer? _ambPlayer;
    /// <summary>
    /// Null means no preset is active. _Process still runs while intensity fades out after a clear.
    /// </summary>
    private AtmospherePresetMeta? _activePreset;
    /// <summary>
    /// The sound bindings come as pairs of bank sha and subsound index, and -1 means no index. The
    /// loop pair is tried first, the ambient pair is the fallback, and the pulse pair sounds on
    /// lightning and A20 ticks.
    /// </summary>
    private string? _ambientBankSha;
    private int _ambientSubsound = -1;
    private string? _loopBankSha;
    private int _loopSubsound = -1;
    private string? _pulseBankSha;
    private int _pulseSubsound = -1;
    /// <summary>
    /// Sent as the aura lookup target only when it starts with "et1."; otherwise the aura name
    /// itself is the target.
    /// </summary>
    private string? _auraToken;
    /// <summary>
    /// The current fade level in [0, 1], which scales shader alpha and sprite alpha.
    /// _targetIntensity is 1 while a preset is applied and 0 after a clear.
    /// </summary>
    private float _intensity;
    private float _targetIntensity;
    /// <summary>
    /// Seconds since the last ApplyPreset. It feeds shader time_sec and the heartbeat curve.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Countdown to the next lightning strike. _lightningFlash is the current flash strength and
    /// decays toward 0 after each strike.
    /// </summary>
    private float _lightningTimer;
    private float _lightningFlash;
    /// <summary>
    /// Accumulates time up to 0.1 s. Each time it gets there, the shared _wasTick frame counter
    /// advances, and every overlay slot derives its frame from that counter.
    /// </summary>
    private float _wasTickTimer;
    private int _wasTick;
    /// <summary>
    /// Accumulates seconds between the A20 pulse sounds.
    /// </summary>
    private float _ambPulseTimer;
    private bool _ambientMuted;
    /// <summary>
    /// The viewport size used by the last overlay rebuild. _Process rebuilds the overlays whenever
    /// the live size differs.
    /// </summary>
    private Vector2 _builtViewportSize;
    private readonly List<WasFxOverlaySlot> _fxSlots = new();
    private readonly Random _rng = new();

    /// <summary>
    /// Set in _Ready, not in Ensure, so it stays null until the node has entered the tree.
    /// </summary>
    public static ContentAtmosphereCanvas? Instance { get; private set; }

    /// <summary>
    /// The enumerable preset catalog. BuildPresetMap indexes each entry by Id and by NameZh, and
    /// ApplyPreset then reads its shader mode, tint, vignette, weather name and aura name.
    /// </summary>
    public static readonly IReadOnlyList<AtmospherePresetMeta> Presets = new[]
    {
        new AtmospherePresetMeta("A01", "细雨斜丝", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "青瓷烟雨蒙蒙，官服细雨幕配江岸斜雾与江南雨声。", "#2B4A52", 0.22f, 0.26f, "潇潇雨影", "天气特效_下雨", 1),
        new AtmospherePresetMeta("A02", "暴雨雷霆", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "玄云压城暴雨倾盆，间歇电闪瞬白与惊雷炸响。", "#101C2C", 0.42f, 0.54f, "雷轰电掣", "天气特效_下雨", 2),
        new AtmospherePresetMeta("A03", "飞雪漫天", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "寒霜素裹大雪纷飞，官服雪幕叠斜风碎雪与寒风声。", "#B8D4EE", 0.24f, 0.30f, "雪花飘落", "天气特效_下雪", 3),
        new AtmospherePresetMeta("A04", "沙尘起风", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "漠北狂沙遮日卷尘，官服起风飞云配砂砾横扫与呼啸风声。", "#B58645", 0.30f, 0.38f, "浪淘沙", "天气特效_起风", 5),
        new AtmospherePresetMeta("A05", "秋叶凋零", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "暮秋霜风吹拂枯枫飘落，暖褐余光配落叶肃杀风声。", "#8A5226", 0.24f, 0.32f, "月影婆娑", "", 4),
        new AtmospherePresetMeta("A06", "落英缤纷", AtmosphereCategory.WeatherSeason, "四时雨雪风沙", "春风暖粉花瓣漫天飘坠，官服桃花飞舞配林间鸟鸣。", "#F5A8B8", 0.14f, 0.14f, "桃花飞舞", "", 6),
        new AtmospherePresetMeta("A07", "丁达尔林间光柱", AtmosphereCategory.LightDust, "空气光影微尘", "殿宇林窗斜射金色丁达尔光柱，浮尘微粒于光束间缓缓浮沉。", "#D8A24A", 0.16f, 0.34f, "祥云瑞气", "", 7),
        new AtmospherePresetMeta("A08", "案台摇曳烛火", AtmosphereCategory.LightDust, "空气光影微尘", "幽暗书房仅余一点烛芯微火明灭摇曳，四周压暗聚焦案几。", "#24140A", 0.44f, 0.64f, "", "", 8),
        new AtmospherePresetMeta("A09", "竹影扫阶", AtmosphereCategory.LightDust, "空气光影微尘", "翠竹拂风筛落斑驳日影，官服明月竹影配林梢清鸟声。", "#6F9658", 0.14f, 0.20f, "明月竹影", "", 9),
        new AtmospherePresetMeta("A10", "水波焦散", AtmosphereCategory.LightDust, "空气光影微尘", "深海幽蓝水波折射流动焦散光网，碎珠气泡缓缓升腾。", "#0D3A58", 0.36f, 0.44f, "荷塘涟漪", "", 10),
        new AtmospherePresetMeta("A11", "晨雾流动", AtmosphereCategory.LightDust, "空气光影微尘", "五更冷月霜白流雾贴地翻涌，晓风拂叶微凉静谧。", "#7088A6", 0.26f, 0.36f, "", "", 11),
        new AtmospherePresetMeta("A12", "幽冥鬼火瘴气", AtmosphereCategory.FantasyCrisis, "奇幻异象危机", "阴冷青绿鬼火游曳飘忽，毒瘴寒雾笼罩暗巷坊市。", "#11302A", 0.40f, 0.56f, "", "", 12),
        new AtmospherePresetMeta("A13", "夏夜流萤", AtmosphereCategory.FantasyCrisis, "奇幻异象危机", "幽蓝夏夜星光垂野，点点翠金流萤循弧线轻盈漫舞。", "#12243D", 0.30f, 0.34f, "星光熠熠", "", 13),
        new AtmospherePresetMeta("A14", "鬼市绛红提灯雾", AtmosphereCategory.FantasyCrisis, "奇幻异象危机", "绛红幽灯透过浓雾氤氲泛光，鬼市夜巷诡谲深沉。", "#4A1418", 0.34f, 0.52f, "", "", 14),
        new AtmospherePresetMeta("A15", "劫火火星余烬", AtmosphereCategory.FantasyCrisis, "奇幻异象危机", "焦烟灰烬伴赤红火星自地面升腾，官服烈焰澜翻余威未熄。", "#3B1610", 0.36f, 0.48f, "烈焰澜翻", "", 15),
        new AtmospherePresetMeta("A16", "天威紫电弧", AtmosphereCategory.FantasyCrisis, "奇幻异象危机", "苍穹紫电与神殿金芒交织闪掣，压迫威严惊心动魄。", "#3A225C", 0.26f, 0.34f, "祥云瑞气", "", 16),
        new AtmospherePresetMeta("A17", "泛黄旧忆", AtmosphereCategory.MindMontage, "心理记忆蒙太奇", "全屏宣纸暖褐棕调回忆滤镜，柔光暗角配旧尘微粒。", "#6E4F28", 0.18f, 0.46f, "", "", 17),
        new AtmospherePresetMeta("A18", "惊骇抽色留红", AtmosphereCategory.MindMontage, "心理记忆蒙太奇", "全屏水墨黑白高反差抽色，独留一点朱红触目惊心！", "#101012", 0.12f, 0.52f, "", "", 18),
        new AtmospherePresetMeta("A19", "残阳如血", AtmosphereCategory.MindMontage, "心理记忆蒙太奇", "大漠暮色赤金如血，斜阳暗角凝重悲壮渲染。", "#8C281C", 0.30f, 0.46f, "", "", 19),
        new AtmospherePresetMeta("A20", "水墨幻境", AtmosphereCategory.MindMontage, "心理记忆蒙太奇", "水墨晕染波动与柔焦迷离幻境，官服水墨游龙虚影穿梭。", "#202A38", 0.20f, 0.44f, "水墨游龙", "", 20),
    };

    /// <summary>
    /// Kept out of Presets, so it is absent from any listing of that array. It can be reached only
    /// through the map keys added in BuildPresetMap, and it selects the heartbeat tunnel branch
    /// (mode 21) of the shader.
    /// </summary>
    private static readonly AtmospherePresetMeta HeartbeatDangerAlias =
        new("HB01", "心率濒危暗红窄视", AtmosphereCategory.MindMontage, "心理记忆蒙太奇",
            "隧道暗红窄视视野随剧烈心跳节律收缩舒张，营造生死一线压迫。", "#4A070B", 0.30f, 0.78f, "", "", 21);

    /// <summary>
    /// Static initializers run in text order, so Presets and HeartbeatDangerAlias above must be
    /// declared before this field. Otherwise BuildPresetMap would read null.
    /// </summary>
    private static readonly Dictionary<string, AtmospherePresetMeta> PresetById = BuildPresetMap();

    private static Dictionary<string, AtmospherePresetMeta> BuildPresetMap()
    {
        // Keys are case-insensitive, so "a01" and "A01" find the same preset.
        var map = new Dictionary<string, AtmospherePresetMeta>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Presets)
        {
            // Plain indexer writes, so a repeated Id or name silently keeps the later entry
            // instead of throwing.
            map[item.Id] = item;
            map[item.NameZh] = item;
        }

        // Several alias keys point at the one heartbeat preset.
        map[HeartbeatDangerAlias.Id] = HeartbeatDangerAlias;
        map["heartbeat_danger"] = HeartbeatDangerAlias;
        map["heart_danger"] = HeartbeatDangerAlias;
        map["心率濒危"] = HeartbeatDangerAlias;
        map["心率濒危暗红窄视"] = HeartbeatDangerAlias;

        // Alternate names reuse entries that are already stored. Indexing by id throws
        // KeyNotFoundException during type initialization if that id ever leaves Presets.
        map["烟雨江南"] = map["A01"];
        map["雷暴倾盆"] = map["A02"];
        map["朔风大雪"] = map["A03"];
        map["黄沙漫卷"] = map["A04"];
        map["古刹丁达尔光束"] = map["A07"];
        map["暗室烛火摇曳"] = map["A08"];
        map["午后竹影筛金"] = map["A09"];
        map["东海深渊水波焦散"] = map["A10"];
        map["霜晨月浓雾"] = map["A11"];
        map["鬼市幽冥磷火"] = map["A12"];
        map["战后劫火余烬"] = map["A15"];
        map["司辰金威"] = map["A16"];
        map["惊骇抽色"] = map["A18"];
        map["blood_sunset"] = map["A19"];
        map["ink_dream"] = map["A20"];
        map["水墨虚幻梦境"] = map["A20"];

        return map;
    }

    /// <summary>
    /// Returns null for null, empty or blank input. Otherwise it trims the input and looks it up
    /// case-insensitively, so " a20 " and "ink_dream" both return the A20 preset.
    /// </summary>
    public static AtmospherePresetMeta? FindPreset(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return PresetById.TryGetValue(id.Trim(), out var preset) ? preset : null;
    }

    /// <summary>
    /// Built lazily and then reused. The shader quad scales this 2-pixel texture by half the
    /// viewport size so that it covers the screen.
    /// </summary>
    internal static Texture2D GetWhiteUnitTexture()
    {
        if (_whitePixelTex != null)
        {
            return _whitePixelTex;
        }

        byte[] pixels =
        {
            255, 255, 255, 255,
            255, 255, 255, 255,
            255, 255, 255, 255,
            255, 255, 255, 255,
        };
        // The 16 bytes are four opaque white RGBA8 pixels, which matches a 2x2 Rgba8 image.
        _whitePixelTex = ImageTexture.CreateFromImage(Image.CreateFromData(2, 2, false, Image.Format.Rgba8, pixels));
        return _whitePixelTex;
    }

    /// <summary>
    /// Returns the existing live instance if there is one. Otherwise it attaches a new node to the
    /// first valid host, trying preferredHost, then the content player, then the UI manager, then
    /// the scene tree root.
    /// </summary>
    public static ContentAtmosphereCanvas Ensure(Node? preferredHost = null)
    {
        if (Instance != null && GodotObject.IsInstanceValid(Instance))
        {
            return Instance;
        }

        var host = preferredHost;
        if (host == null || !GodotObject.IsInstanceValid(host))
        {
            host = ContentPlayer.Instance;
        }
        if (host == null || !GodotObject.IsInstanceValid(host))
        {
            host = UIManager.Instance;
        }
        if (host == null || !GodotObject.IsInstanceValid(host))
        {
            host = (Engine.GetMainLoop() as SceneTree)?.Root;
        }
        // This throws only when even the scene tree root could not be found.
        if (host == null)
        {
            throw new InvalidOperationException("ContentAtmosphereCanvas 找不到可用挂载宿主节点");
        }

        // The new node does not become Instance until _Ready runs, which happens when the host is
        // in the tree.
        var node = new ContentAtmosphereCanvas { Name = "ContentAtmosphereCanvas" };
        host.AddChild(node);
        return node;
    }

    /// <summary>
    /// Empty when no preset is active.
    /// </summary>
    public string CurrentPresetId => _activePreset?.Id ?? string.Empty;

    public string CurrentPresetTitle =>
        _activePreset is null ? "无氛围滤镜" : $"{_activePreset.Id} · {_activePreset.NameZh}";

    /// <summary>
    /// Registers this node as the live instance, puts the canvas on layer 2 and builds the child
    /// nodes.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        Instance = this;
        Layer = 2;
        BuildLayers();
    }

    /// <summary>
    /// Clears Instance only if it still points here, so a node leaving the tree late does not unset
    /// a newer instance.
    /// </summary>
    public override void _ExitTree()
    {
        StopAmbientSound();
        if (Instance == this)
        {
            Instance = null;
        }
        base._ExitTree();
    }

    /// <summary>
    /// The effects root is added first and the shader quad second, so within this layer the quad
    /// draws after the weather and aura sprites. The quad stays hidden until a preset is applied.
    /// </summary>
    private void BuildLayers()
    {
        _officialFxRoot = new Node2D { Name = "AtmosphereOfficialFxRoot" };
        AddChild(_officialFxRoot);

        _shaderMat = CreateAtmosphereShaderMaterial();
        _shaderSprite = new Sprite2D
        {
            Name = "AtmosphereShaderQuad",
            Centered = false,
            Position = Vector2.Zero,
            Texture = GetWhiteUnitTexture(),
            Material = _shaderMat,
            Visible = false,
        };
        AddChild(_shaderSprite);
        // Sizes the quad right away, because _Process only resizes it while a fade is running.
        SyncShaderQuadSize();

        // Ambient loops play through this player on the Master bus. One-shot sounds go through
        // SfxManager instead.
        _ambPlayer = new AudioStreamPlayer
        {
            Name = "AtmosphereAmbientPlayer",
            Bus = "Master",
        };
        AddChild(_ambPlayer);
    }

    /// <summary>
    /// Scales the 2x2 quad by half the viewport. A 1280x720 viewport gives a scale of (640, 360),
    /// which covers 1280x720 pixels. A missing viewport or a non-positive size falls back to the
    /// game's design resolution.
    /// </summary>
    private void SyncShaderQuadSize()
    {
        if (_shaderSprite == null || !GodotObject.IsInstanceValid(_shaderSprite))
        {
            return;
        }

        var vp = GetViewport()?.GetVisibleRect().Size
            ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        if (vp.X <= 0 || vp.Y <= 0)
        {
            vp = OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        }

        _shaderSprite.Scale = new Vector2(vp.X * 0.5f, vp.Y * 0.5f);
    }

    /// <summary>
    /// Creates a new shader and material for each call. Modes 17 and above sample the screen and
    /// output a recoloured screen with alpha equal to intensity. Lower modes output only an overlay
    /// colour, whose alpha comes from tint alpha, vignette, lightning and per-mode patterns, capped
    /// at 0.88.
    /// </summary>
    private static ShaderMaterial CreateAtmosphereShaderMaterial()
    {
        var shader = new Shader
        {
            Code = @"
shader_type canvas_item;
uniform sampler2D screen_texture : hint_screen_texture, filter_nearest;
uniform int mode = 0;
uniform float intensity = 0.0;
uniform float time_sec = 0.0;
uniform vec4 tint_color = vec4(0.0, 0.0, 0.0, 0.0);
uniform float vignette_strength = 0.0;
uniform float lightning_flash = 0.0;
uniform float heartbeat = 0.0;

float hash21(vec2 p) {
    p = fract(p * vec2(123.34, 456.21));
    p += dot(p, p + 45.32);
    return fract(p.x * p.y);
}

void fragment() {
    vec2 uv = SCREEN_UV;

    if (mode >= 17) {
        if (mode == 20) {
            uv.x += sin(uv.y * 18.0 + time_sec * 1.9) * 0.0045 * intensity;
            uv.y += cos(uv.x * 14.0 + time_sec * 1.4) * 0.0032 * intensity;
        }
        vec3 col = texture(screen_texture, clamp(uv, vec2(0.001), vec2(0.999))).rgb;
        float lum = dot(col, vec3(0.299, 0.587, 0.114));

        if (mode == 17) {
            // A17 泛黄旧忆
            vec3 sepia = vec3(lum * 1.08 + 0.06, lum * 0.94 + 0.02, lum * 0.72);
            col = mix(col, sepia, 0.78 * intensity);
        } else if (mode == 18) {
            // A18 惊骇抽色留红（水墨黑白留朱红）
            float ink = smoothstep(0.14, 0.88, lum);
            vec3 bw = vec3(mix(lum, ink, 0.34));
            float redness = col.r - max(col.g, col.b) * 1.15;
            float redMask = smoothstep(0.08, 0.28, redness);
            vec3 vividRed = vec3(min(1.0, col.r * 1.25), col.g * 0.30, col.b * 0.26);
            col = mix(col, mix(bw, vividRed, redMask), 0.92 * intensity);
        } else if (mode == 19) {
            // A19 残阳如血（暮红暗角强化赤金暖调）
            float sunDist = length(uv - vec2(0.76, 0.24));
            float sunGlow = exp(-sunDist * 4.2);
            vec3 warmBlood = vec3(min(1.0, col.r * 1.28 + sunGlow * 0.35), col.g * 0.76 + sunGlow * 0.12, col.b * 0.58);
            col = mix(col, warmBlood, 0.80 * intensity);
        } else if (mode == 20) {
            // A20 水墨幻境
            vec2 d = vec2(0.0028 * intensity);
            vec3 blur = (
                texture(screen_texture, clamp(uv + vec2(d.x, 0.0), vec2(0.001), vec2(0.999))).rgb +
                texture(screen_texture, clamp(uv - vec2(d.x, 0.0), vec2(0.001), vec2(0.999))).rgb +
                texture(screen_texture, clamp(uv + vec2(0.0, d.y), vec2(0.001), vec2(0.999))).rgb +
                texture(screen_texture, clamp(uv - vec2(0.0, d.y), vec2(0.001), vec2(0.999))).rgb
            ) * 0.25;
            col = mix(col, mix(vec3(lum * 0.96), blur, 0.58), 0.74 * intensity);
        } else if (mode == 21) {
            // HB01 心率濒危暗红窄视
            float dist = length((uv - vec2(0.5)) * vec2(1.15, 1.0));
            float pulseR = mix(0.54, 0.38, heartbeat);
            float tunnel = smoothstep(pulseR - 0.16, pulseR + 0.24, dist);
            vec3 darkCrimson = vec3(0.30 + heartbeat * 0.22, 0.02, 0.03);
            col = mix(col, darkCrimson, tunnel * 0.88 * intensity);
        }

        float vig = smoothstep(0.32, 0.88, length(uv - vec2(0.5)));
        col = mix(col, vec3(0.04, 0.03, 0.02), vig * vignette_strength * 0.45 * intensity);
        COLOR = vec4(col, intensity);
    } else {
        // A01~A16 气象与光影叠加层
        vec3 ov = tint_color.rgb;
        float oa = tint_color.a * intensity;

        float dist = length((uv - vec2(0.5)) * vec2(1.12, 1.0));
        float vig = smoothstep(0.30, 0.86, dist);
        ov = mix(ov, vec3(0.02, 0.02, 0.03), vig * 0.55);
        oa = max(oa, vig * vignette_strength * 0.55 * intensity);

        if (mode == 2 && lightning_flash > 0.01) {
            // A02 暴雨雷霆仅由着色器提供冷暗雨天色调与惊雷闪白，雨丝 100% 交给官服 天气特效_下雨.was 渲染
            ov = mix(ov, vec3(0.95, 0.97, 1.0), lightning_flash * 0.65);
            oa = max(oa, lightning_flash * 0.42 * intensity);
        } else if (mode == 4) {
            // A05 秋叶凋零（柔和微光落叶浮影）
            vec2 g = uv * vec2(16.0, 10.0) + vec2(sin(time_sec * 1.1) * 1.1, -time_sec * 1.25);
            vec2 id = floor(g);
            float rnd = hash21(id);
            float leaf = smoothstep(0.18, 0.02, length(fract(g) - 0.5)) * step(0.78, rnd);
            ov = mix(ov, vec3(0.88, 0.48, 0.20), leaf * 0.65);
            oa = max(oa, leaf * 0.32 * intensity);
        } else if (mode == 11 || mode == 12 || mode == 14) {
            // A11 晨雾 / A12 幽冥瘴气 / A14 鬼市绛红提灯雾
            float wave = 0.5 + 0.5 * sin(uv.x * 6.0 + time_sec * 0.6) * cos(uv.y * 4.5 - time_sec * 0.45);
            vec3 fogCol = mode == 12 ? vec3(0.28, 0.64, 0.48) : (mode == 14 ? vec3(0.76, 0.18, 0.22) : vec3(0.78, 0.86, 0.95));
            ov = mix(ov, fogCol, wave * 0.42);
            oa = max(oa, wave * 0.22 * intensity);
        } else if (mode == 7 || mode == 16) {
            // A07 柔和丁达尔散射光晕 / A16 天威紫电辉光（去除周期斑马硬条）
            float slant = mode == 16 ? 0.14 : 0.42;
            float broad = sin((uv.x - uv.y * slant) * 5.2 + time_sec * 0.45) * 0.5
                        + sin((uv.x - uv.y * slant) * 8.7 - time_sec * 0.30) * 0.5;
            float mask = smoothstep(0.25, 0.95, broad * 0.5 + 0.5) * (1.0 - uv.y * 0.68) * (1.0 - abs(uv.x - 0.5) * 0.45);
            vec3 beamCol = mode == 16 ? vec3(0.68, 0.42, 0.98) : vec3(1.0, 0.89, 0.58);
            ov = mix(ov, beamCol, mask * 0.52);
            oa = max(oa, mask * 0.20 * intensity);
            if (mode == 16 && lightning_flash > 0.01) {
                ov = mix(ov, vec3(0.86, 0.68, 1.0), lightning_flash * 0.62);
                oa = max(oa, lightning_flash * 0.38 * intensity);
            }
        } else if (mode == 8) {
            // A08 案台摇曳烛火
            float flicker = 0.025 * sin(time_sec * 10.5) + 0.015 * sin(time_sec * 18.0);
            float r = length(uv - vec2(0.5, 0.56));
            float dark = smoothstep(0.18 + flicker, 0.66, r);
            float core = exp(-r * 6.0) * 0.22;
            ov = mix(vec3(1.0, 0.62, 0.24), vec3(0.05, 0.02, 0.01), dark);
            oa = max(oa, max(dark * 0.66, core) * intensity);
        } else if (mode == 10) {
            // A10 水波焦散
            float c1 = sin(uv.x * 13.0 + time_sec * 1.5 + sin(uv.y * 9.0 - time_sec));
            float c2 = cos(uv.y * 11.0 - time_sec * 1.2 + cos(uv.x * 10.0));
            float web = smoothstep(0.72, 0.99, (c1 * c2) * 0.5 + 0.5);
            ov = mix(ov, vec3(0.46, 0.88, 0.98), web * 0.45);
            oa = max(oa, web * 0.16 * intensity);
        }

        if (mode == 12 || mode == 13 || mode == 15) {
            // A12 幽冥鬼火 / A13 夏夜流萤 / A15 劫火余烬
            vec2 g = uv * vec2(18.0, 11.0);
            if (mode == 15) g.y += time_sec * 1.8;
            else { g.x += sin(time_sec * 0.8 + floor(g.y)) * 0.6; g.y += cos(time_sec * 0.7 + floor(g.x)) * 0.5; }
            vec2 id = floor(g);
            vec2 f = fract(g) - 0.5;
            float rnd = hash21(id);
            float pulse = 0.5 + 0.5 * sin(time_sec * 4.0 + rnd * 20.0);
            float ddot = smoothstep(0.24, 0.03, length(f)) * step(0.68, rnd) * pulse;
            vec3 pCol = mode == 13 ? vec3(0.84, 1.0, 0.42) : (mode == 12 ? vec3(0.30, 1.0, 0.86) : vec3(1.0, 0.45, 0.18));
            ov = mix(ov, pCol, ddot * 0.95);
            oa = max(oa, ddot * 0.68 * intensity);
        }

        COLOR = vec4(ov, clamp(oa, 0.0, 0.88));
    }
}
",
        };
        return new ShaderMaterial { Shader = shader };
    }

    /// <summary>
    /// Blank, "clear" or "none" clears the preset and returns true. An unknown id logs, leaves the
    /// current state untouched and returns false. Otherwise the method stores the preset and its
    /// sound bindings and starts a fade in from the current intensity.
    /// </summary>
    public bool ApplyPreset(
        string presetId,
        string? ambientBankSha = null,
        int ambientSubsound = -1,
        string? loopBankSha = null,
        int loopSubsound = -1,
        string? pulseBankSha = null,
        int pulseSubsound = -1,
        string? auraToken = null)
    {
        if (string.IsNullOrWhiteSpace(presetId)
            || string.Equals(presetId.Trim(), "clear", StringComparison.OrdinalIgnoreCase)
            || string.Equals(presetId.Trim(), "none", StringComparison.OrdinalIgnoreCase))
        {
            ClearPreset();
            return true;
        }

        var meta = FindPreset(presetId);
        if (meta is null)
        {
            GameLog.D($"[Atmosphere] 未知氛围编号: {presetId}");
            return false;
        }

        // The stored preset is the canonical entry from the map, so Id is always the catalog id
        // even when an alias was passed.
        _activePreset = meta;
        _ambientBankSha = ambientBankSha;
        _ambientSubsound = ambientSubsound;
        _loopBankSha = loopBankSha;
        _loopSubsound = loopSubsound;
        _pulseBankSha = pulseBankSha;
        _pulseSubsound = pulseSubsound;
        _auraToken = auraToken;
        // _intensity is not reset, so switching from one preset to another starts from the present
        // fade level rather than from 0.
        _targetIntensity = 1f;
        _elapsed = 0f;
        // The first lightning strike for modes 2 and 16 comes 1.4 seconds after the apply.
        _lightningTimer = 1.4f;
        _lightningFlash = 0f;
        _ambPulseTimer = 0f;
        // Resizes the quad before showing it, so it never shows at a stale size.
        SyncShaderQuadSize();

        if (_shaderSprite != null)
        {
            _shaderSprite.Visible = true;
        }

        // Sprites and sound come after the fields above are set, because both read the new preset
        // and its bindings.
        RebuildOfficialOverlaySprites(meta);
        PlayPresetAmbientSound();
        GameLog.I($"[Atmosphere] 已切换全局氛围画布 {meta.Id} · {meta.NameZh}");
        return true;
    }

    /// <summary>
    /// Targets intensity 0 so the shader can fade out. The overlay sprites and the ambient sound
    /// are stopped at once rather than faded. The mute flag also resets, so the next preset plays
    /// its sound.
    /// </summary>
    public void ClearPreset()
    {
        _activePreset = null;
        _ambientBankSha = null;
        _ambientSubsound = -1;
        _loopBankSha = null;
        _loopSubsound = -1;
        _pulseBankSha = null;
        _pulseSubsound = -1;
        _auraToken = null;
        _targetIntensity = 0f;
        _lightningFlash = 0f;
        _ambientMuted = false;
        ClearOfficialOverlaySprites();
        StopAmbientSound();
        // The quad is hidden only if intensity is already near 0; otherwise _Process hides it once
        // the fade-out ends.
        if (_shaderSprite != null && _intensity <= 0.005f)
        {
            _shaderSprite.Visible = false;
        }

        GameLog.I("[Atmosphere] 已清除全局氛围画布");
    }

    /// <summary>
    /// Re-reads the weather effects setting and rebuilds the overlays under it. With no active
    /// preset, turning the setting off only frees any leftover sprites.
    /// </summary>
    public void RefreshWeatherFxEnabled()
    {
        var enabled = DORSAREN.Network.ClientConfig.GetWeatherFxEnabled();
        if (!enabled)
        {
            _lightningFlash = 0f;
        }

        if (_activePreset == null)
        {
            if (!enabled)
            {
                ClearOfficialOverlaySprites();
            }
            return;
        }

        RebuildOfficialOverlaySprites(_activePreset);
        UpdateShaderUniforms();
        GameLog.I($"[Atmosphere] 天气特效开关刷新 enabled={enabled} preset={_activePreset.Id}");
    }

    /// <summary>
    /// Returns early when idle. Otherwise it moves intensity toward the target: up by dt / FadeSec,
    /// capped at 1, while below the target, and down by the same step, floored at 0, otherwise.
    /// </summary>
    public override void _Process(double delta)
    {
        var dt = (float)delta;
        if (_activePreset == null && _intensity <= 0.001f)
        {
            return;
        }

        _elapsed += dt;
        var step = dt / FadeSec;
        _intensity = _targetIntensity > _intensity
            ? MathF.Min(1f, _intensity + step)
            : MathF.Max(0f, _intensity - step);

        // Both values near 0 means the fade-out is done. The quad is hidden, and from then on the
        // early return at the top applies while no preset is set.
        if (_intensity <= 0.001f && _targetIntensity <= 0.001f)
        {
            if (_shaderSprite != null)
            {
                _shaderSprite.Visible = false;
            }
            return;
        }

        // A resize during a preset rebuilds the overlays so that pixel-anchored grids cover the
        // new area.
        SyncShaderQuadSize();
        var vp = GetViewport()?.GetVisibleRect().Size
            ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        if (_activePreset != null && vp != _builtViewportSize && vp.X > 0 && vp.Y > 0)
        {
            RebuildOfficialOverlaySprites(_activePreset);
        }

        // Uniforms go first, then sprites and timed effects, so all of them use this frame's
        // intensity.
        UpdateShaderUniforms();
        UpdateOfficialOverlaySprites(dt);
        UpdatePeriodicAmbientFx(dt);
    }

    /// <summary>
    /// Preset fields are pushed only while a preset exists. After a clear, the shader keeps the
    /// last mode and tint while intensity fades out.
    /// </summary>
    private void UpdateShaderUniforms()
    {
        if (_shaderMat == null)
        {
            return;
        }

        var meta = _activePreset;
        if (meta != null)
        {
            _shaderMat.SetShaderParameter("mode", meta.ShaderMode);
            var tint = ClassicColorRules.With(Color.FromHtml(meta.TintHex), meta.TintAlpha);
            _shaderMat.SetShaderParameter("tint_color", tint);
            _shaderMat.SetShaderParameter("vignette_strength", meta.VignetteStrength);
        }

        _shaderMat.SetShaderParameter("intensity", _intensity);
        _shaderMat.SetShaderParameter("time_sec", _elapsed);
        _shaderMat.SetShaderParameter("lightning_flash", _lightningFlash);
        if (meta?.ShaderMode == 21)
        {
            // beat is the fractional part of elapsed × 1.25, one beat every 0.8 s. Two Gaussian
            // bumps sit at 0.12 (peak 1) and 0.28 (peak 0.72). At beat 0.12, systole is 1 and
            // diastole is about 0.002, so the sum is clamped to 1. The shader narrows the tunnel
            // radius from 0.54 toward 0.38 as heartbeat rises.
            var beat = _elapsed * 1.25f % 1f;
            var systole = MathF.Exp(-MathF.Pow((beat - 0.12f) / 0.06f, 2f));
            var diastole = 0.72f * MathF.Exp(-MathF.Pow((beat - 0.28f) / 0.065f, 2f));
            _shaderMat.SetShaderParameter("heartbeat", MathF.Min(1f, systole + diastole));
        }
        else
        {
            // Zeroed for every other mode so that no tunnel pulse carries over from an earlier
            // heartbeat preset.
            _shaderMat.SetShaderParameter("heartbeat", 0f);
        }
    }

    /// <summary>
    /// Muting stops the lightning and the pulses as well as the loop. Mode 2 strikes only while
    /// weather effects are enabled, and mode 16 always strikes. The early return after the
    /// lightning branch keeps the two behaviours apart.
    /// </summary>
    private void UpdatePeriodicAmbientFx(float dt)
    {
        if (_activePreset == null || _ambientMuted)
        {
            return;
        }

        if ((_activePreset.ShaderMode == 2 && DORSAREN.Network.ClientConfig.GetWeatherFxEnabled()) || _activePreset.ShaderMode == 16)
        {
            _lightningTimer -= dt;
            if (_lightningTimer <= 0f)
            {
                // The next strike comes 3.2 to 7.0 seconds later, picked uniformly.
                _lightningTimer = 3.2f + (float)_rng.NextDouble() * 3.8f;
                _lightningFlash = 0.80f;
                // A pulse binding needs both a non-empty sha and a non-negative index. Otherwise
                // the generic lightning event plays.
                if (!string.IsNullOrEmpty(_pulseBankSha) && _pulseSubsound >= 0)
                {
                    SfxManager.Instance?.PlayOfficialBankSubsound(_pulseBankSha, _pulseSubsound);
                }
                else
                {
                    SfxManager.Instance?.PlayOfficialEvent("static/scene/amb_lightning");
                }
            }

            if (_lightningFlash > 0f)
            {
                // The flash decays at 2.8 per second, so a 0.80 flash reaches 0 in about 0.29 s.
                _lightningFlash = MathF.Max(0f, _lightningFlash - dt * 2.8f);
            }
            return;
        }

        // The comparison is ordinal, which works because the stored preset carries the canonical
        // id even when an alias such as "ink_dream" was passed.
        if (_activePreset.Id == "A20")
        {
            _ambPulseTimer += dt;
            // The timer resets to 0, dropping any overshoot, so pulses come a little more than 1.6
            // s apart at low frame rates.
            if (_ambPulseTimer >= 1.6f)
            {
                _ambPulseTimer = 0f;
                if (!string.IsNullOrEmpty(_pulseBankSha) && _pulseSubsound >= 0)
                {
                    SfxManager.Instance?.PlayOfficialBankSubsound(_pulseBankSha, _pulseSubsound);
                }
                else
                {
                    SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                }
            }
        }
    }

    /// <summary>
    /// Each sprite is hidden as well as freed, because QueueFree deletes it only at the end of the
    /// frame.
    /// </summary>
    private void ClearOfficialOverlaySprites()
    {
        foreach (var slot in _fxSlots)
        {
            if (GodotObject.IsInstanceValid(slot.Sprite))
            {
                slot.Sprite.Visible = false;
                slot.Sprite.QueueFree();
            }
        }
        _fxSlots.Clear();
    }

    /// <summary>
    /// Rebuilds from scratch, so slots never pile up. Weather sprites are added only while the
    /// setting is on. The aura sprite is added when the setting is on or the preset has no weather
    /// pack. The viewport size is recorded for the resize check in _Process.
    /// </summary>
    private void RebuildOfficialOverlaySprites(AtmospherePresetMeta meta)
    {
        ClearOfficialOverlaySprites();
        if (_officialFxRoot == null || !GodotObject.IsInstanceValid(_officialFxRoot))
        {
            return;
        }

        var weatherFxEnabled = DORSAREN.Network.ClientConfig.GetWeatherFxEnabled();
        var vp = GetViewport()?.GetVisibleRect().Size
            ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        if (vp.X <= 0 || vp.Y <= 0)
        {
            vp = OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        }

        _builtViewportSize = vp;

        if (weatherFxEnabled && !string.IsNullOrEmpty(meta.OfficialWeatherName))
        {
            var key = ResourcePackRegistry.KeyFromAssetPath($"{WeatherPackDir}{meta.OfficialWeatherName}.was");
            // A missing reader or one with no frames adds no weather sprites; the shader tint
            // still applies.
            var weatherReader = OfficialUiTextureLoader.LoadClassicPackReader(key);
            if (weatherReader is not null && weatherReader.FrameNum > 0)
            {
                if (meta.OfficialWeatherName == "天气特效_下雨")
                {
                    // A01细雨：350x590 像素网格；A02暴雨：再叠一层错位网格（帧偏移 7）
                    bool isThunder = string.Equals(meta.Id, "A02", StringComparison.OrdinalIgnoreCase);
                    // The grid steps 350 px across and 590 px down. At 1280x720 the rows are at y
                    // 200 and 790, and the columns at x 50, 400, 750 and 1100, giving 8 slots.
                    float rainAlpha = isThunder ? 0.84f : 0.78f;
                    for (float y = 200; y - 224 < vp.Y; y += 590)
                    {
                        for (float x = 50; x - 160 < vp.X; x += 350)
                        {
                            AddWasSlotPx(weatherReader, new Vector2(x, y), 0, rainAlpha);
                        }
                    }
                    if (isThunder)
                    {
                        // The A02 second layer is offset by half a cell and starts 7 frames ahead.
                        // At 1280x720 that is rows at 50 and 640 and columns at 225, 575, 925 and
                        // 1275, giving 8 more slots at alpha 0.56.
                        for (float y = 50; y - 224 < vp.Y; y += 590)
                        {
                            for (float x = 225; x - 160 < vp.X; x += 350)
                            {
                                AddWasSlotPx(weatherReader, new Vector2(x, y), 7, 0.56f);
                            }
                        }
                    }
                }
                else if (meta.OfficialWeatherName == "天气特效_下雪")
                {
                    // A03飞雪：300x200 像素网格
                    for (float y = 100; y - 112 < vp.Y; y += 200)
                    {
                        // The grid steps 300 px across and 200 px down. At 1280x720 there are 4
                        // rows (y 100–700) and 5 columns (x 200–1400), giving 20 slots.
                        for (float x = 200; x - 175 < vp.X; x += 300)
                        {
                            AddWasSlotPx(weatherReader, new Vector2(x, y), 0, 0.80f);
                        }
                    }
                }
                else
                {
                    // Other weather packs get two ratio-anchored copies, plus one copy of the
                    // cloud pack when that pack loads with frames.
                    AddWasSlot(weatherReader, new Vector2(0.35f, 0.35f), vp);
                    AddWasSlot(weatherReader, new Vector2(0.75f, 0.55f), vp);
                    var windKey = ResourcePackRegistry.KeyFromAssetPath($"{WeatherPackDir}天气特效_风吹云彩.was");
                    if (OfficialUiTextureLoader.LoadClassicPackReader(windKey) is { FrameNum: > 0 } windReader)
                    {
                        AddWasSlot(windReader, new Vector2(0.55f, 0.14f), vp);
                    }
                }
            }
        }

        // Aura clips resolve by name through _auraClipMap.
        if ((weatherFxEnabled || string.IsNullOrEmpty(meta.OfficialWeatherName)) && !string.IsNullOrEmpty(meta.OfficialAuraName))
        {
            // 先查已解析的光环映射，缺失时异步请求解析光环资源，完成后重建
            if (!TryLoadOfficialAuraFrames(meta.OfficialAuraName, out var frames))
            {
                // Returning here skips nothing else, because the aura is the last step. The
                // deferred callback in FetchAuraClipAsync rebuilds once the mapping arrives.
                RequestAuraClipAsync(meta.OfficialAuraName, meta);
                return;
            }

            if (frames != null && frames.Length > 0)
            {
                // One null texture per frame. UpdateOfficialOverlaySprites creates each texture
                // the first time its frame is shown.
                var firstTexture = new Texture2D?[frames.Length];
                // This position is only the starting one; each tick recomputes it from AnchorRatio
                // and the frame offset.
                var sprite = new Sprite2D
                {
                    Centered = false,
                    Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.72f),
                    Position = new Vector2(vp.X * 0.5f, vp.Y * 0.62f),
                };
                _officialFxRoot.AddChild(sprite);
                _fxSlots.Add(new WasFxOverlaySlot
                {
                    Sprite = sprite,
                    AuraFrames = frames,
                    AuraTextures = firstTexture,
                    AnchorRatio = new Vector2(0.5f, 0.62f),
                });
            }
        }
    }

    /// <summary>
    /// Pixel-anchored slots stay put when the viewport resizes; the resize check in _Process
    /// rebuilds them instead. The first frame is set here, so the sprite is not blank until the
    /// first 0.1 s tick.
    /// </summary>
    private void AddWasSlotPx(WasReader reader, Vector2 anchorPx, int frameOffset, float alphaScale)
    {
        if (_officialFxRoot == null) return;
        var sprite = new Sprite2D
        {
            Centered = false,
            Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, alphaScale),
            Position = anchorPx,
        };
        _officialFxRoot.AddChild(sprite);
        var slot = new WasFxOverlaySlot
        {
            Sprite = sprite,
            Reader = reader,
            AnchorPx = anchorPx,
            UsePixelAnchor = true,
            FrameOffset = frameOffset,
            AlphaScale = alphaScale,
        };
        if (reader.FrameNum > 0)
        {
            // The double modulo keeps the index in range for negative values. With tick 12, offset
            // 7 and 8 frames, 19 % 8 = 3 and (3 + 8) % 8 = 3.
            var frameIndex = ((_wasTick + frameOffset) % reader.FrameNum + reader.FrameNum) % reader.FrameNum;
            var (initialTexture, initialOffsetX, initialOffsetY) = LayeredWasStack.GetCachedFrameTextureWithOffset(reader, 0, frameIndex);
            if (initialTexture is not null)
            {
                sprite.Texture = initialTexture;
                // Subtracting the frame's offset puts the frame's own origin on the anchor point.
                sprite.Position = new Vector2(anchorPx.X - initialOffsetX, anchorPx.Y - initialOffsetY);
            }
        }
        _fxSlots.Add(slot);
    }

    /// <summary>
    /// Ratio-anchored slots follow the viewport on each tick. They get no texture until the first
    /// tick, when the 0.78 modulate is replaced by AlphaScale × intensity.
    /// </summary>
    private void AddWasSlot(WasReader reader, Vector2 anchorRatio, Vector2 vp)
    {
        if (_officialFxRoot == null)
        {
            return;
        }

        var sprite = new Sprite2D
        {
            Centered = false,
            Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.78f),
            Position = new Vector2(vp.X * anchorRatio.X, vp.Y * anchorRatio.Y),
        };
        _officialFxRoot.AddChild(sprite);
        _fxSlots.Add(new WasFxOverlaySlot
        {
            Sprite = sprite,
            Reader = reader,
            AnchorRatio = anchorRatio,
            AlphaScale = 0.8f,
        });
    }

    /// <summary>
    /// Runs at most once per 0.1 s, about 10 frames per second. Every slot advances from the same
    /// _wasTick, so all overlay animations stay in step, apart from any FrameOffset.
    /// </summary>
    private void UpdateOfficialOverlaySprites(float dt)
    {
        if (_fxSlots.Count == 0)
        {
            return;
        }

        _wasTickTimer += dt;
        if (_wasTickTimer < 0.1f)
        {
            return;
        }

        // The timer resets to 0 rather than subtracting 0.1, so any time past the threshold is
        // dropped.
        _wasTickTimer = 0f;
        _wasTick++;
        var vp = GetViewport()?.GetVisibleRect().Size
            ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);

        foreach (var slot in _fxSlots)
        {
            if (!GodotObject.IsInstanceValid(slot.Sprite))
            {
                continue;
            }

            var anchorPos = slot.UsePixelAnchor
                ? slot.AnchorPx
                : new Vector2(vp.X * slot.AnchorRatio.X, vp.Y * slot.AnchorRatio.Y);

            if (slot.Reader != null && slot.Reader.FrameNum > 0)
            {
                // Same wrapped indexing as AddWasSlotPx. The fade comes through alpha, which is
                // AlphaScale times the current intensity.
                var frameIndex = ((_wasTick + slot.FrameOffset) % slot.Reader.FrameNum + slot.Reader.FrameNum) % slot.Reader.FrameNum;
                var (texture, offsetX, offsetY) = LayeredWasStack.GetCachedFrameTextureWithOffset(slot.Reader, 0, frameIndex);
                if (texture is not null)
                {
                    slot.Sprite.Texture = texture;
                    slot.Sprite.Position = new Vector2(anchorPos.X - offsetX, anchorPos.Y - offsetY);
                    slot.Sprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, slot.AlphaScale * _intensity);
                }
            }
            else if (slot.AuraFrames != null && slot.AuraFrames.Length > 0 && slot.AuraTextures != null)
            {
                // Aura slots ignore FrameOffset, and the index simply wraps over the frame count.
                var frameIndex = _wasTick % slot.AuraFrames.Length;
                var frame = slot.AuraFrames[frameIndex];
                if (slot.AuraTextures[frameIndex] == null)
                {
                    slot.AuraTextures[frameIndex] = BuildAuraFrameTexture(frame);
                }

                if (slot.AuraTextures[frameIndex] is { } texture)
                {
                    slot.Sprite.Texture = texture;
                    slot.Sprite.Position = new Vector2(anchorPos.X - frame.X, anchorPos.Y - frame.Y);
                    // The scale is applied after positioning, so the frame offset itself is not
                    // scaled.
                    slot.Sprite.Scale = new Vector2(1.35f, 1.35f);
                    slot.Sprite.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.72f * _intensity);
                }
            }
        }
    }

    /// <summary>
    /// Frame pixels must be tightly packed RGBA8 (width × height × 4 bytes). A non-positive size or
    /// empty pixel data yields null, and the slot then keeps its previous texture.
    /// </summary>
    private static Texture2D? BuildAuraFrameTexture(OfficialWardrobeLibrary.Frame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Pixels == null || frame.Pixels.Length == 0)
        {
            return null;
        }

        return ImageTexture.CreateFromImage(Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.Rgba8, frame.Pixels));
    }

    /// <summary>
    /// Returns false when no path is mapped for the name, when the path has fewer than three '/'
    /// segments, when the pack bytes are missing, when the clip decodes to no frames, or when
    /// anything throws. The pack id comes from the third segment, so for "a/b/c/d" it uses "c".
    /// </summary>
    private static bool TryLoadOfficialAuraFrames(string auraName, out OfficialWardrobeLibrary.Frame[]? frames)
    {
        frames = null;
        try
        {
            string? relPath;
            // The map is read under its lock because FetchAuraClipAsync writes to it after an
            // await that may resume off the main thread.
            lock (_auraClipMap) _auraClipMap.TryGetValue(auraName, out relPath);
            if (string.IsNullOrWhiteSpace(relPath))
            {
                return false;
            }

            var parts = relPath.Split('/');
            if (parts.Length < 3)
            {
                return false;
            }

            var packId = "官服外观_" + parts[2];
            var bytes = ResourcePackRegistry.Get(packId, relPath);
            if (bytes == null || bytes.Length <= 0)
            {
                return false;
            }

            var clip = OfficialWardrobeLibrary.DecodeClip(bytes, relPath);
            frames = clip.Frames;
            return frames != null && frames.Length > 0;
        }
        catch (Exception ex)
        {
            GameLog.D($"[Atmosphere] 加载官服光环 {auraName} 回退着色器氛围: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps aura names, effect ids and clip names to relative clip paths. It is static, so every
    /// instance shares it, and the lock on this dictionary also guards _auraInFlight.
    /// </summary>
    private static readonly Dictionary<string, string> _auraClipMap = new(StringComparer.Ordinal);
    /// <summary>
    /// Names with a lookup in progress, so that repeated rebuilds do not start duplicate requests.
    /// </summary>
    private static readonly HashSet<string> _auraInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// The token becomes the query target when it starts with "et1.". Without one, a name
    /// containing a CJK unified ideograph (U+4E00–U+9FFF) is not queried at all; every preset aura
    /// name in the catalog contains one, so those presets need a token. Otherwise the request
    /// starts unless a mapping exists or a request is already in flight.
    /// </summary>
    private void RequestAuraClipAsync(string auraName, AtmospherePresetMeta meta)
    {
        if (string.IsNullOrWhiteSpace(auraName))
        {
            return;
        }

        var safeToken = _auraToken ?? string.Empty;
        var queryTarget = !string.IsNullOrWhiteSpace(safeToken) && safeToken.StartsWith("et1.", StringComparison.Ordinal)
            ? safeToken
            : string.Empty;
        if (string.IsNullOrEmpty(queryTarget))
        {
            var hasChinese = false;
            foreach (var ch in auraName)
            {
                if (ch >= 0x4e00 && ch <= 0x9fff)
                {
                    hasChinese = true;
                    break;
                }
            }
            if (hasChinese)
            {
                return;
            }

            queryTarget = auraName;
        }

        lock (_auraClipMap)
        {
            // HashSet.Add returns false when the name is already in flight. The check and the
            // insert happen under one lock, so only one caller wins.
            if (_auraClipMap.ContainsKey(auraName) || !_auraInFlight.Add(auraName))
            {
                return;
            }
        }

        // Fire-and-forget. FetchAuraClipAsync catches its own exceptions, so the task is
        // discarded.
        _ = FetchAuraClipAsync(auraName, queryTarget, meta);
    }

    /// <summary>
    /// Because of ConfigureAwait(false), the code after the await may run off the main thread. For
    /// that reason map writes take the lock and node work is deferred.
    /// </summary>
    private async System.Threading.Tasks.Task FetchAuraClipAsync(string auraName, string queryTarget, AtmospherePresetMeta meta)
    {
        try
        {
            var runtime = await ModelBindingClient
                .ResolveRuntimeVisualAsync(new ResolveRuntimeVisualRequestDto
                {
                    Kind = "aura_clip",
                    TargetId = queryTarget,
                }, 8000)
                .ConfigureAwait(false);
            if (runtime == null || !runtime.Success)
            {
                return;
            }

            var clips = runtime.AuraClips;
            if (clips == null || clips.Count == 0)
            {
                return;
            }

            // Every returned clip is stored under its effect id and its name. The requested name
            // is then mapped to the first clip's key, so TryLoadOfficialAuraFrames can find it
            // under the name it asked for.
            lock (_auraClipMap)
            {
                foreach (var c in clips)
                {
                    if (string.IsNullOrWhiteSpace(c.ClipKey))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(c.EffectId))
                    {
                        _auraClipMap[c.EffectId] = c.ClipKey;
                    }
                    if (!string.IsNullOrWhiteSpace(c.Name))
                    {
                        _auraClipMap[c.Name] = c.ClipKey;
                    }
                }
                if (!string.IsNullOrWhiteSpace(clips[0].ClipKey))
                {
                    _auraClipMap[auraName] = clips[0].ClipKey;
                }
            }

            // Queues the rebuild on the main loop instead of touching nodes on the thread the
            // await resumed on.
            Callable.From(() =>
            {
                // By the time this runs, the node may be freed or the preset cleared.
                if (!GodotObject.IsInstanceValid(this) || _activePreset == null)
                {
                    return;
                }

                // Rebuilds only when the same preset, or another preset with the same aura, is
                // still active. A request that came back late is otherwise ignored.
                if (string.Equals(_activePreset.Id, meta.Id, StringComparison.Ordinal)
                    || string.Equals(_activePreset.OfficialAuraName, auraName, StringComparison.Ordinal))
                {
                    RebuildOfficialOverlaySprites(_activePreset);
                }
            }).CallDeferred();
        }
        catch (Exception ex)
        {
            GameLog.D($"[Atmosphere] 异步拉取官服光环 {auraName} 跳过: {ex.Message}");
        }
        finally
        {
            // The flag is cleared on every outcome. After a failure that stored no mapping, a
            // later rebuild can ask again.
            lock (_auraClipMap)
            {
                _auraInFlight.Remove(auraName);
            }
        }
    }

    /// <summary>
    /// Muting drops the player to -80 dB and sets the flag that blocks new loops and periodic
    /// effects. Unmuting restores the volume of a loop that is still playing, or starts the
    /// preset's sound again.
    /// </summary>
    public void SetAmbientMuted(bool muted)
    {
        _ambientMuted = muted;
        if (_ambPlayer == null || !GodotObject.IsInstanceValid(_ambPlayer))
        {
            return;
        }

        if (muted)
        {
            _ambPlayer.VolumeDb = -80f;
            return;
        }

        if (_activePreset != null)
        {
            if (_ambPlayer.Playing)
            {
                // The SfxManager volume, or 80 when there is none, is divided by 100, clamped to
                // [0.1, 1] and scaled by 0.45. At 80 that is 0.36, about -8.9 dB.
                var baseVol = Mathf.Clamp((SfxManager.Instance?.GetVolume() ?? 80f) / 100f, 0.1f, 1.0f);
                _ambPlayer.VolumeDb = Mathf.LinearToDb(baseVol * 0.45f);
            }
            else
            {
                PlayPresetAmbientSound();
            }
        }
    }

    /// <summary>
    /// Stops any current loop first, so that at most one stream plays. The sha and the index are
    /// chosen independently, each preferring the loop binding and falling back to the ambient one.
    /// </summary>
    private void PlayPresetAmbientSound()
    {
        StopAmbientSound();
        if (_ambientMuted)
        {
            return;
        }

        // 优先用循环绑定，缺失时回退环境音绑定
        var loopSha = !string.IsNullOrEmpty(_loopBankSha) ? _loopBankSha : _ambientBankSha;
        var loopIdx = _loopSubsound >= 0 ? _loopSubsound : _ambientSubsound;

        if (string.IsNullOrWhiteSpace(loopSha) || loopIdx < 0)
        {
            return;
        }

        if (_ambPlayer != null && GodotObject.IsInstanceValid(_ambPlayer))
        {
            try
            {
                // Plays as a loop only when a stream decodes. A null stream or an exception falls
                // through to the one-shot path below.
                var stream = OfficialAudioLoader.DecodeFsbStreamOnceBySha(loopSha, loopIdx, loop: true);
                if (stream is not null)
                {
                    var baseVol = Mathf.Clamp((SfxManager.Instance?.GetVolume() ?? 80f) / 100f, 0.1f, 1.0f);
                    _ambPlayer.Stream = stream;
                    _ambPlayer.VolumeDb = Mathf.LinearToDb(baseVol * 0.45f);
                    _ambPlayer.Play();
                    return;
                }
            }
            catch (Exception ex)
            {
                GameLog.D($"[Atmosphere] 解码环绕音 sha={loopSha} idx={loopIdx} 回退单次事件: {ex.Message}");
            }
        }

        var sfx = SfxManager.Instance;
        if (sfx == null)
        {
            return;
        }

        // The one-shot fallback always uses the ambient pair, not the pair chosen for the loop.
        sfx.PlayOfficialBankSubsound(_ambientBankSha, _ambientSubsound);
    }

    /// <summary>
    /// Clearing the stream after stopping means a later Play cannot restart the old sound.
    /// </summary>
    private void StopAmbientSound()
    {
        if (_ambPlayer != null && GodotObject.IsInstanceValid(_ambPlayer))
        {
            _ambPlayer.Stop();
            _ambPlayer.Stream = null;
        }
    }

    /// <summary>
    /// Holds one animated overlay sprite, fed either by a pack Reader or by aura frames with lazily
    /// built textures. UsePixelAnchor chooses AnchorPx over AnchorRatio × viewport, and FrameOffset
    /// shifts the slot's animation phase.
    /// </summary>
    private sealed class WasFxOverlaySlot
    {
        public Sprite2D Sprite = null!;
        public WasReader? Reader;
        public OfficialWardrobeLibrary.Frame[]? AuraFrames;
        public Texture2D?[]? AuraTextures;
        public Vector2 AnchorRatio;
        public Vector2 AnchorPx;
        public bool UsePixelAnchor;
        public int FrameOffset;
        /// <summary>
        /// Multiplied by the current intensity on each tick to give the sprite's alpha.
        /// </summary>
        public float AlphaScale = 0.8f;
    }
}
