/*
 * Draws animated weather effects as sprites on a canvas layer, but only while the enable flag is
 * on and the active weather is 1, 2 or 3 (wind, rain and snow in the corner packs loaded). Rebuild
 * is the single entry point for every state change: it frees all sprites, records the visible
 * viewport size, derives scale and speed, resets every timer, builds the corner and scattered
 * instances for the weather, and draws their first frames. _Process then advances two frame
 * clocks: the corner instances step every 0.1s/speed, and the scattered instances step every
 * 0.05s. It also runs fixed-interval spawners that keep scattered effects appearing. The wind and
 * rain spawners share one random generator and one edge toggle, and they reuse the pack readers
 * stored by the last Build call for that weather.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Network;
using Godot;

/// <summary>
/// 官方 WDF <c>补充资源/官服天气</c> 天气特效包播放板（天气风 / 雨 / 雪）。
/// 动画方案：
///   ① 两个角落主实例按相同速度同帧循环。风 speed=2、雨 speed=2、雪 speed=1；
///   ② 主特效帧周期 0.1s/speed；杂件帧周期恒 0.05s；
///   ③ 风：角落锚点 (0,10) 与 (w,h-10)；随机风线 x 取 [w/20,19w/20)，y 以 1/4 概率落在上下 h/10 边缘带（上下交替），否则全高随机；
///   ④ 风·随机风线 1 / 2 各按固定间隔 spawn；
///   ⑤ 雨·涟漪从 3 个镜像包中随机取一，区域随机（左右 w/5 交替）与上下边缘 h/4 交替各占一半，播完即移除；
///   ⑥ 开关关闭时不初始化任何实例。
/// 天气、开关、预览或视口变化时 <see cref="ClearInstances"/> 直接移除实例后按视口矩形重建；
/// 杂件靠固定间隔 spawn 保持始终有进行中的实例。
/// </summary>
public partial class WeatherFxOverlay : CanvasLayer
{
    /// <summary>9 级官服缩放契约（dm_weather_r9_v2）：设计基准视口宽度。</summary>
    public const float OFFICIAL_BASE_WIDTH = 1024f;

    /// <summary>官服速度基准常量：雪 1、风沙/雨 2（speed1≈10fps/speed2≈20fps）。</summary>
    public const int SPEED_SNOW = 1;
    /// <summary>
    /// The main frame period is 0.1/speed, so speed 2 steps every 0.05s and speed 1 steps every
    /// 0.1s.
    /// </summary>
    public const int SPEED_WIND_RAIN = 2;

    /// <summary>特效压缩包键的公共前缀（与 OfficialGameData 打包一致）。</summary>
    public const string PACK_PREFIX = "wdf/补充资源/官服天气/";

    /// <summary>特效基础帧间隔秒（100ms≈10fps）。</summary>
    private const float BASE_FRAME_INTERVAL = 0.1f;

    /// <summary>零散预设特效 spawn 固定间隔。</summary>
    private const float WIND_LINE1_SPAWN_INTERVAL = 0.8f;
    /// <summary>
    /// Intervals are in seconds. A scattered instance lives for about (FrameNum − startFrame) ×
    /// 0.05s, so instances whose packs outlast the interval overlap until the cap below stops new
    /// ones.
    /// </summary>
    private const float WIND_LINE2_SPAWN_INTERVAL = 1.6f;
    private const float RAIN_RIPPLE_SPAWN_INTERVAL = 0.45f;
    /// <summary>杂件上限(触顶则本次 spawn 跳过,等下一个节律)。</summary>
    private const int MAX_AMBIENT_FX = 8;

    // 显隐开关：true=启用/false=强制清空。初始化后立即生效。
    private bool _enabled = true;

    // 特效层挂载点
    private Node2D _root;

    // 当前构建状态
    private Vector2 _builtViewport = Vector2.Zero;
    /// <summary>
    /// Example: a visible width of 1920 gives 1920/1024 = 1.875, which is applied to every sprite's
    /// Scale.
    /// </summary>
    private float _currentScale = 1f;          // = 视口宽 / OFFICIAL_BASE_WIDTH
    private int _currentSpeed = 2;             // 官服速度基准 2/2/1（风沙/雨/雪）

    // 天气（仅 1..3 走特效）；预览覆盖优先，不依赖后端投影
    private int _weather;
    /// <summary>
    /// When this is non-null it overrides the store's weather. Null means no preview is active.
    /// </summary>
    private int? _previewWeather;

    // 角落主特效
    private float _mainAnimTimer;
    /// <summary>
    /// Each corner sprite shows frame _mainTick % FrameNum, so the two corners stay on the same
    /// frame when their packs have equal frame counts.
    /// </summary>
    private int _mainTick;          // 单调递增帧相位
    private readonly List<MainFxInstance> _mainInstances = new();

    // 零散预设（随机风线 / 雨涟漪）
    private float _ambientAnimTimer;
    private int _ambientTick;
    private float _ambientTimer1;     // 风线1 / 雨涟漪 固定间隔
    private float _ambientTimer2;
    /// <summary>
    /// Wind lines and rain ripples share this toggle, so their top/bottom or left/right alternation
    /// interleaves when both kinds of spawn run.
    /// </summary>
    private bool _edgeToggle;         // 边缘交替
    /// <summary>
    /// The fixed seed makes placement sequences repeat from one run to the next for the same
    /// sequence of calls.
    /// </summary>
    private readonly System.Random _rng = new(20261122);
    private readonly List<AmbientFxInstance> _ambientInstances = new();
    /// <summary>
    /// These readers are reassigned by BuildWind and BuildRain. The spawners use them only while
    /// the matching weather is active.
    /// </summary>
    private WasReader _windLine1Reader;
    private WasReader _windLine2Reader;
    private WasReader[] _rainRippleReaders = Array.Empty<WasReader>();

    /// <summary>单例。</summary>
    public static WeatherFxOverlay Instance { get; private set; }

    /// <summary>生效天气：预览值优先，缺省回退真实天气。</summary>
    public int ActiveWeather => _previewWeather ?? _weather;

    /// <summary>当前特效缩放（= 视口宽 / 1024，9 级缩放契约）。</summary>
    public float CurrentScale => _currentScale;

    /// <summary>当前特效速度基准（风沙/雨 2、雪 1）。</summary>
    public int CurrentSpeed => _currentSpeed;

    /// <summary>场景内活动特效实例总数（探针计数）。</summary>
    public int ActiveInstanceCount => _mainInstances.Count + _ambientInstances.Count;

    public override void _Ready()
    {
        Instance = this;
        // Layer 1 draws above the default canvas layer 0.
        Layer = 1;

        _root = new Node2D { Name = "WeatherFxRoot" };
        AddChild(_root);

        // The flag is read before the first Rebuild so that a disabled overlay never creates
        // instances.
        _enabled = ClientConfig.GetWeatherFxEnabled();

        var store = WeatherClientStore.Instance;
        if (store != null)
        {
            // This subscription is removed in _ExitTree so that a freed overlay is not called
            // back.
            store.WeatherChanged += OnWeatherChanged;
            _weather = store.Weather;
        }

        GameLog.D($"[WeatherFxOverlay] _Ready · 开关={_enabled} · 初始天气={ActiveWeather}");
        // If the viewport size is still zero here, Rebuild creates nothing. _Process later sees a
        // size that differs from the recorded zero and rebuilds.
        Rebuild();
    }

    public override void _ExitTree()
    {
        var store = WeatherClientStore.Instance;
        if (store != null) store.WeatherChanged -= OnWeatherChanged;
        // The singleton is cleared only when it still points at this node.
        if (Instance == this) Instance = null;
    }

    private void OnWeatherChanged(int weather)
    {
        _weather = weather;
        // The real weather is always stored, so clearing a preview rebuilds with the current
        // value. While a preview is active, no rebuild happens.
        if (_previewWeather.HasValue) return;
        GameLog.D($"[WeatherFxOverlay] 天气变化 → {weather}({WeatherClientStore.WeatherName(weather)}) · 重建官服特效");
        Rebuild();
    }

    /// <summary>开关由界面改写 <see cref="ClientConfig.GetWeatherFxEnabled"/> 后广播：立即重建 / 清空。</summary>
    public void RefreshEnabled()
    {
        _enabled = ClientConfig.GetWeatherFxEnabled();
        GameLog.D($"[WeatherFxOverlay] 开关刷新 → {_enabled}");
        Rebuild();
    }

    /// <summary>仅调试预览；0~3 固定显示该天气，小于 0 取消预览。</summary>
    public void SetPreviewWeather(int weather)
    {
        // Example: 5 clamps to 3, and -1 becomes null. A preview of 0 keeps the overlay empty,
        // because Rebuild builds only for 1..3.
        _previewWeather = weather < 0 ? null : Mathf.Clamp(weather, 0, 3);
        Rebuild();
    }

    public void ClearPreviewWeather() => SetPreviewWeather(-1);

    /// <summary>宿主主动推视口矩形重建。</summary>
    public void RebuildForViewport(Vector2 viewportSize) => Rebuild(viewportSize);

    public override void _Process(double delta)
    {
        var weather = ActiveWeather;
        // A disabled flag or a weather outside 1..3 means no instances exist, so nothing is
        // advanced.
        if (!_enabled || weather < 1 || weather > 3) return;

        // 视口变化(横竖屏/缩放)→重建。取实际可视矩形而非 Window.Size,保证覆盖画面(官服 r9)。
        var vp = GetViewport();
        var viewport = vp == null ? Vector2.Zero : vp.GetVisibleRect().Size;
        // Zero or missing sizes are ignored here. Any real size that differs from the built one
        // triggers a full rebuild.
        if (viewport.X > 0f && viewport.Y > 0f && viewport != _builtViewport)
        {
            Rebuild(viewport);
            // Returning skips this frame's advance, because Rebuild has already drawn the first
            // frames.
            return;
        }

        float delta32 = (float)delta;

        // ——— 主特效帧推进（0.1s/speed）———
        float mainPeriod = BASE_FRAME_INTERVAL / Math.Max(1, _currentSpeed);
        _mainAnimTimer += delta32;
        if (_mainAnimTimer >= mainPeriod)
        {
            // Subtracting keeps the remainder for the next frame. At most one step happens per
            // _Process call, even if delta spans several periods.
            _mainAnimTimer -= mainPeriod;
            _mainTick++;
            UpdateMainFrames();
        }

        // ——— 杂件（零散预设）恒 20fps(0.05) ———
        const float ambientPeriod = 0.05f;
        _ambientAnimTimer += delta32;
        if (_ambientAnimTimer >= ambientPeriod)
        {
            _ambientAnimTimer -= ambientPeriod;
            _ambientTick++;
            UpdateAmbientFrames();
        }

        // ——— 零散预设固定间隔 spawn ———
        TickAmbientSpawners(delta32, weather);
    }

    // ———————————————————————————————
    // 构建
    // ———————————————————————————————

    private void Rebuild(Vector2? viewportOverride = null)
    {
        // Sprites are freed before the _root check, so every rebuild starts empty.
        ClearInstances();
        if (_root == null) return;

        // A pushed size wins over the visible rect. With no viewport at all, the recorded size is
        // zero.
        _builtViewport = viewportOverride ?? GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        int weather = ActiveWeather;
        if (!_enabled || weather < 1 || weather > 3) return;

        float w = _builtViewport.X;
        float h = _builtViewport.Y;
        // With a zero size the recorded _builtViewport stays zero, which lets _Process detect the
        // real size later.
        if (w <= 0f || h <= 0f) return;

        _currentScale = w / OFFICIAL_BASE_WIDTH;     // r9_v3：1024 基准等比
        _currentSpeed = weather == 3 ? SPEED_SNOW : SPEED_WIND_RAIN;   // 风沙 2、雨 2、雪 1

        // Resetting the ticks and spawn timers makes a fresh build start on frame 0, with the full
        // interval before the next spawn.
        _mainAnimTimer = 0f;
        _mainTick = 0;
        _ambientAnimTimer = 0f;
        _ambientTick = 0;
        _ambientTimer1 = 0f;
        _ambientTimer2 = 0f;

        // 官服 dm_weather_oppsite 方案（角落预设 + 零散预设）。
        switch (weather)
        {
            case 1: BuildWind(w, h); break;
            case 2: BuildRain(w, h); break;
            case 3: BuildSnow(w, h); break;
        }

        // With _mainTick at 0, each corner shows frame 0. The ambient pass draws each start frame
        // and advances its index by one.
        UpdateMainFrames();        // 以当前 tick 重设首帧
        UpdateAmbientFrames();

        GameLog.D($"[WeatherFxOverlay] 官服实例重建 · 天气={weather}({WeatherClientStore.WeatherName(weather)}) · scale={_currentScale:F3} · speed={_currentSpeed} · 主={_mainInstances.Count} · 附={_ambientInstances.Count} · 视口={w}×{h}");
    }

    private void ClearInstances()
    {
        foreach (var inst in _mainInstances)
        {
            // QueueFree defers deletion. The validity check skips sprites that were already freed
            // elsewhere.
            if (GodotObject.IsInstanceValid(inst.Sprite)) inst.Sprite.QueueFree();
        }
        _mainInstances.Clear();

        foreach (var inst in _ambientInstances)
        {
            if (GodotObject.IsInstanceValid(inst.Sprite)) inst.Sprite.QueueFree();
        }
        _ambientInstances.Clear();
    }

    /// <summary>风（角落风带×2 + 随机风线1/2，对应实例 8-9）。</summary>
    private void BuildWind(float w, float h)
    {
        var left = LoadFx("wind/风沙左.tcp");
        var right = LoadFx("wind/风沙右.tcp");
        // Anchors sit at the top-left (0,10) and bottom-right (w,h−10) corners. Missing packs are
        // skipped, so a corner can be absent.
        if (left != null)  AddMainInstance(left,  new Vector2(0f, 10f));              // 实例 8
        if (right != null) AddMainInstance(right, new Vector2(w, h - 10f));            // 实例 9
        _windLine1Reader = LoadFx("wind/随机风线1.tcp");
        _windLine2Reader = LoadFx("wind/随机风线2.tcp");
        // 初始各 spawn 一个实例(seedPhase 错峰)
        SpawnWindLine(_windLine1Reader, w, h, 3);
        SpawnWindLine(_windLine2Reader, w, h, 5);
    }

    /// <summary>雨（角落×2 + 涟漪池，对应实例 10-11）。</summary>
    private void BuildRain(float w, float h)
    {
        var left = LoadFx("rain/雨左.tcp");
        var right = LoadFx("rain/雨右.tcp");
        // Rain corners are anchored at mid-height on the left and right edges.
        if (left != null)  AddMainInstance(left,  new Vector2(0f, h * 0.5f));          // 实例 10
        if (right != null) AddMainInstance(right, new Vector2(w, h * 0.5f));           // 实例 11
        _rainRippleReaders = new[]
        {
            LoadFx("rain/涟漪a_mirror.tcp"),
            LoadFx("rain/涟漪b_mirror.tcp"),
            LoadFx("rain/涟漪c_mirror.tcp"),
        };
        // Start frames are 0, 5 and 10 modulo each chosen pack's frame count. Spawns can be
        // skipped by the cap or by a missing pack.
        for (int i = 0; i < 3; i++) SpawnRainRipple(w, h, i * 5);   // 初始涟漪 3 个
    }

    /// <summary>雪（角落×2，对应实例 12-13）。</summary>
    private void BuildSnow(float w, float h)
    {
        var left = LoadFx("snow/雪左.tcp");
        var right = LoadFx("snow/雪右.tcp");
        if (left != null)  AddMainInstance(left,  new Vector2(0f, h * 0.5f));          // 实例 12
        if (right != null) AddMainInstance(right, new Vector2(w, h * 0.5f));           // 实例 13
    }

    /// <summary>零散预设固定间隔 spawn 节律。</summary>
    private void TickAmbientSpawners(float dt, int active)
    {
        float w = _builtViewport.X, h = _builtViewport.Y;
        if (w <= 0f || h <= 0f) return;
        // Snow (3) has no scattered spawner, so it only ever has corner instances.
        if (active == 1)            // 风：随机风线1 / 风线2 各自间隔
        {
            _ambientTimer1 += dt;
            // The timer resets to 0 rather than subtracting, so overshoot is dropped and the real
            // spacing is slightly over 0.8s.
            if (_ambientTimer1 >= WIND_LINE1_SPAWN_INTERVAL) { _ambientTimer1 = 0f; SpawnWindLine(_windLine1Reader, w, h, 0); }
            _ambientTimer2 += dt;
            if (_ambientTimer2 >= WIND_LINE2_SPAWN_INTERVAL) { _ambientTimer2 = 0f; SpawnWindLine(_windLine2Reader, w, h, 0); }
        }
        else if (active == 2)       // 雨：涟漪
        {
            _ambientTimer1 += dt;
            if (_ambientTimer1 >= RAIN_RIPPLE_SPAWN_INTERVAL) { _ambientTimer1 = 0f; SpawnRainRipple(w, h, 0); }
        }
    }

    /// <summary>风·随机风线 spawn（播完即移除，循环靠 spawn 节律保持始终有进行中的实例）。</summary>
    private void SpawnWindLine(WasReader reader, float w, float h, int seedPhase)
    {
        // An invalid or empty reader produces no spawn. The timer has still reset, so the next
        // attempt waits a full interval.
        if (reader == null || !reader.IsValid || reader.FrameNum <= 0 || _root == null) return;
        // Once 8 scattered instances are active, this spawn is dropped, not queued.
        if (_ambientInstances.Count >= MAX_AMBIENT_FX) return;                   // 触顶跳过，等下一节律
        // x 取 [w/20,19w/20)
        float x = w / 20f + (float)_rng.NextDouble() * Math.Max(1f, (19f * w / 20f) - (w / 20f));
        float y;
        // With probability 1/4 the line lands in an edge band: the top [0, h/10) when the toggle
        // is true, otherwise the bottom [9h/10, h). The toggle flips only on these edge spawns.
        if (_rng.Next(0, 4) == 0)                                    // edge 区 p=0.25
        {
            y = _edgeToggle ? (float)_rng.NextDouble() * (h / 10f)
                            : h * 9f / 10f + (float)_rng.NextDouble() * (h / 10f);
            _edgeToggle = !_edgeToggle;
        }
        else y = (float)_rng.NextDouble() * h;
        // Wind lines are non-looping, so UpdateAmbientFrames removes each one after its last
        // frame.
        AddAmbientInstance(reader, new Vector2(x, y), seedPhase % reader.FrameNum, false);
    }

    /// <summary>雨·随机/边缘涟漪 spawn（播完即移除）。</summary>
    private void SpawnRainRipple(float w, float h, int seedPhase)
    {
        if (_rainRippleReaders.Length == 0 || _root == null) return;
        if (_ambientInstances.Count >= MAX_AMBIENT_FX) return;                   // 触顶跳过
        // The pick is uniform over the three slots. A slot whose pack failed to load ends this
        // spawn without placing anything.
        var reader = _rainRippleReaders[_rng.Next(0, _rainRippleReaders.Length)];
        if (reader == null || !reader.IsValid || reader.FrameNum <= 0) return;
        float x, y;
        // Side branch: x falls in the left fifth [0, w/5) when the toggle is true, otherwise in
        // the right fifth [4w/5, w), and y ranges over the full height.
        if (_rng.Next(0, 2) == 1)                                    // 区域随机 p=0.50
        {
            x = _edgeToggle ? (float)_rng.NextDouble() * (w / 5f)
                            : w * 4f / 5f + (float)_rng.NextDouble() * (w / 5f);
            y = (float)_rng.NextDouble() * h;
        }
        else                                                          // edge 交替 p=0.50
        {
            // Edge branch: x falls in the middle [w/5, 4w/5), and y falls in the top quarter or
            // the bottom quarter depending on the toggle.
            x = w / 5f + (float)_rng.NextDouble() * (w * 3f / 5f);
            y = _edgeToggle ? (float)_rng.NextDouble() * (h / 4f)
                            : h * 3f / 4f + (float)_rng.NextDouble() * (h / 4f);
        }
        // Unlike in SpawnWindLine, the toggle flips on every ripple, whichever branch placed it.
        _edgeToggle = !_edgeToggle;
        AddAmbientInstance(reader, new Vector2(x, y), seedPhase % reader.FrameNum, false);
    }

    /// <summary>角落主特效帧循环（0.1s/speed，self_loop）。</summary>
    private void UpdateMainFrames()
    {
        foreach (var inst in _mainInstances)
        {
            if (inst.Reader == null || !inst.Reader.IsValid || inst.Reader.FrameNum == 0) continue;
            int frameIndex = _mainTick % inst.Reader.FrameNum;
            // Layer 0 of the reader is used. The returned offsets let the frame's reference point
            // be aligned to the anchor.
            var (texture, texWOffset, texHOffset) = LayeredWasStack.GetCachedFrameTextureWithOffset(inst.Reader, 0, frameIndex);
            if (texture != null)
            {
                inst.Sprite.Texture = texture;
                // Scale and position are reapplied every step, so a changed _currentScale shows up
                // without recreating the sprite.
                inst.Sprite.Scale = new Vector2(_currentScale, _currentScale);
                inst.Sprite.Offset = new Vector2(-texWOffset, -texHOffset);
                inst.Sprite.Position = inst.Anchor;
            }
        }
    }

    /// <summary>零散预设特效帧推进（非循环实例动画播完即移除；循环实例回到首帧）。</summary>
    private void UpdateAmbientFrames()
    {
        // Iterating backwards lets RemoveAt run without skipping the next element.
        for (int i = _ambientInstances.Count - 1; i >= 0; i--)
        {
            var inst = _ambientInstances[i];
            if (inst.Reader == null || !inst.Reader.IsValid || inst.Reader.FrameNum == 0)
            {
                if (GodotObject.IsInstanceValid(inst.Sprite)) inst.Sprite.QueueFree();
                _ambientInstances.RemoveAt(i);
                continue;
            }

            // Example: FrameNum 6 and start frame 5. The first step draws frame 5 and moves to 6,
            // and the next step removes the instance, so it lives 2 ticks.
            if (inst.FrameIndex >= inst.Reader.FrameNum)
            {
                if (inst.Loop)
                {
                    inst.FrameIndex = 0;
                }
                else
                {
                    if (GodotObject.IsInstanceValid(inst.Sprite)) inst.Sprite.QueueFree();
                    _ambientInstances.RemoveAt(i);
                    continue;
                }
            }

            var (texture, texWOffset, texHOffset) = LayeredWasStack.GetCachedFrameTextureWithOffset(inst.Reader, 0, inst.FrameIndex);
            if (texture != null)
            {
                inst.Sprite.Texture = texture;
                inst.Sprite.Scale = new Vector2(_currentScale, _currentScale);
                inst.Sprite.Offset = new Vector2(-texWOffset, -texHOffset);
                inst.Sprite.Position = inst.Anchor;
            }
            // The index advances even when no texture came back, so a missing frame does not stall
            // the animation.
            inst.FrameIndex++;
        }
    }

    // ———————————————————————————————
    // 资源与实例
    // ———————————————————————————————

    /// <summary>读取官方 WDF 特效压缩包 <c>wdf/补充资源/官服天气/&lt;相对路径&gt;</c>（9 级契约）。</summary>
    private static WasReader LoadFx(string relativeTcpPath)
    {
        // Backslashes become forward slashes so that either separator maps to the same pack key.
        string packKey = PACK_PREFIX + relativeTcpPath.Replace('\\', '/');
        var reader = OfficialUiTextureLoader.LoadClassicPackReader(packKey);
        // A missing pack is logged and returned as null. Every caller checks for null before
        // adding or spawning.
        if (reader == null)
            GameLog.E("[WeatherFxOverlay] 官服天气特效包键缺失: " + packKey);
        return reader;
    }

    private void AddMainInstance(WasReader reader, Vector2 anchor)
    {
        if (_root == null) return;

        var sprite = new Sprite2D
        {
            Centered = false,
            Scale = new Vector2(_currentScale, _currentScale),
            Position = anchor,
        };
        // Sprites hang under _root, so ClearInstances and the lists must both track them. Freeing
        // only the list entries would leak sprites.
        _root.AddChild(sprite);
        _mainInstances.Add(new MainFxInstance { Sprite = sprite, Reader = reader, Anchor = anchor });
    }

    private void AddAmbientInstance(WasReader reader, Vector2 anchor, int startFrame, bool loop)
    {
        if (_root == null) return;

        var sprite = new Sprite2D
        {
            Centered = false,
            Scale = new Vector2(_currentScale, _currentScale),
            Position = anchor,
        };
        _root.AddChild(sprite);
        _ambientInstances.Add(new AmbientFxInstance
        {
            Sprite = sprite,
            Reader = reader,
            Anchor = anchor,
            FrameIndex = startFrame,
            Loop = loop,
        });
    }

    /// <summary>
    /// Corner instance: a sprite fixed at its anchor, whose frame is derived from the shared
    /// _mainTick rather than stored per instance.
    /// </summary>
    private sealed class MainFxInstance
    {
        public Sprite2D Sprite;
        public WasReader Reader;
        public Vector2 Anchor;
    }

    /// <summary>
    /// Scattered instance: it carries its own next FrameIndex, and Loop decides whether it wraps to
    /// frame 0 or is removed after the last frame.
    /// </summary>
    private sealed class AmbientFxInstance
    {
        public Sprite2D Sprite;
        public WasReader Reader;
        public Vector2 Anchor;
        public int FrameIndex;
        public bool Loop;
    }
}
