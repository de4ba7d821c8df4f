/*
 * Drives a fixed 150x68 HUD info box. It shows the current shichen icon, an optional weather icon,
 * a live HH:MM:SS clock made from separate digit sprites, and the map name with tile coordinates.
 * _Ready mounts the hud_info shell through BuildOfficial, which hides the shell's original time
 * and content parts and moves the map label and bottom buttons directly onto the shell canvas.
 * Each frame, _Process reads the shichen and night flag from DayNightClientStore, the weather from
 * WeatherClientStore or a local preview override, the wall-clock time, the PartyLeader position
 * and the current scene name. It redraws only what changed, using the _last* fields. Textures load
 * lazily into static caches shared by every instance, and every sprite is positioned through
 * PlaceSpriteAt.
 */
using System;

using DORSAREN.UI.OfficialKit;

/// <summary>
/// A5TimeBar — 官方独立信息框 newinfo
/// 显示时辰/天气子图标、实时时钟、地图名与坐标；容器尺寸 150x68。
/// </summary>
public partial class A5TimeBar : BasePanel
{
    // 信息框容器尺寸 150x68。
    public const int PANEL_W = 150;
    public const int PANEL_H = 68;
    /// <summary>
    /// Static accessors for the constants, so callers can read the panel size without an instance.
    /// </summary>
    public static int PanelW => PANEL_W;
    public static int PanelH => PANEL_H;

    /// <summary>
    /// Display names indexed 0..11 like DayNightClientStore.CurrentShichenIdx; used here only in
    /// the day/night switch log line.
    /// </summary>
    static readonly string[] SHICHEN = { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥" };
    // 时辰起始小时（十二时辰=每 2 小时一时辰，子时 23-1）
    static readonly int[] SHICHEN_START = { 23, 1, 3, 5, 7, 9, 11, 13, 15, 17, 19, 21 };
    /// <summary>
    /// Bottom toolbar buttons: the shell field name plus the local box (x, y, width, height) each
    /// button is moved to on the canvas; BuildOfficial skips any name the shell does not provide.
    /// </summary>
    static readonly (string Name, float X, float Y, float W, float H)[] OFFICIAL_BOTTOM_BUTTONS =
    {
        ("ButtonSwitch", 7f, 49f, 19f, 16f),
        ("ButtonWorld", 29f, 43f, 31f, 24f),
        ("ButtonMap", 64f, 42f, 26f, 26f),
        ("ButtonGuide", 93f, 43f, 26f, 24f),
        ("ButtonCalendar", 120f, 44f, 21f, 25f),
    };
    static readonly Godot.ImageTexture[] _shichenTex = new Godot.ImageTexture[12];   // 时辰图标缓存
    // 天气图标缓存（0 无/1 起风/2 下雨/3 下雪）。
    static readonly Godot.ImageTexture[] _weatherTex = new Godot.ImageTexture[4];
    /// <summary>
    /// Indexed by weather code so it lines up with _weatherTex; slot 0 is null because code 0 shows
    /// no icon and LoadWeatherTex rejects it before reading this table.
    /// </summary>
    static readonly string[] WEATHER_ICON_NAMES = { null, "起风", "下雨", "下雪" };

    /// <summary>
    /// Kept so SetCoord can rebuild the label as name plus coordinates without re-reading the
    /// scene.
    /// </summary>
    string mapName = "当前地图";                           // 动态：按场景切换
    Godot.Vector2I coord = Godot.Vector2I.Zero;
    bool isDay = true;
    private OfficialFramePlayer shichenIcon;              // 时辰子图标
    /// <summary>
    /// Both change trackers start at -1, which no real value matches, so the first
    /// UpdateTimeDisplay always draws both icons.
    /// </summary>
    private int _lastShichenIdx = -1;                    // 上一次时辰（变化检测）
    private OfficialFramePlayer weatherIcon;              // 天气子图标
    private int _lastWeather = -1;                       // 上一次天气（变化检测）
    private int? _previewWeatherOverride;                // 预览天气覆盖（null = 取服务端天气）
    /// <summary>
    /// One sprite per clock character in HH MM SS order; each x position comes from CLOCK_DIGIT_X
    /// at the same index.
    /// </summary>
    private readonly OfficialFramePlayer[] _clockDigits = new OfficialFramePlayer[6];
    private OfficialFramePlayer _clockColon1;
    private OfficialFramePlayer _clockColon2;
    /// <summary>
    /// Characters currently drawn in each digit slot; starting as '\0' makes every slot load on the
    /// first tick.
    /// </summary>
    private readonly char[] _lastClockChars = new char[6];
    /// <summary>
    /// Seconds since midnight of the last drawn time, so the clock work runs at most once per
    /// second even though it is called every frame.
    /// </summary>
    private int _lastClockSecondKey = -1;
    private OfficialRichText mapLabel;                    // 官方地图文字区
    private OfficialPanelShell _shell;
    /// <summary>
    /// Set only once a real name was obtained, so a scene table that is not yet loaded keeps being
    /// retried.
    /// </summary>
    private int _lastMapNameSceneId = -1;
    /// <summary>
    /// Ignore lets clicks pass through the panel root itself; child controls keep their own
    /// filters.
    /// </summary>
    protected override Godot.Control.MouseFilterEnum RootMouseFilter => Godot.Control.MouseFilterEnum.Ignore;
    protected override bool ShowTierBackground => false;

    // 夜晚判定统一委托 DayNightClientStore.IsNight —— 与昼夜条/天气同一份服务端时钟。
    public static bool GetIsNightNow()
    {
        var store = DayNightClientStore.Instance;
        // A missing store means no server clock yet, so the method reports daytime rather than
        // guessing from local time.
        if (store == null)
        {
            GameLog.D("[A5TimeBar·GetIsNightNow] DayNightClientStore 未就绪 · 离线兜底=白天");
            return false;
        }
        bool night = store.IsNight;
        GameLog.D($"[A5TimeBar·GetIsNightNow] 沿服务端权威 · idx={store.CurrentShichenIdx}({DayNightClientStore.ShichenName(store.CurrentShichenIdx)}) 夜晚={night} (服务端已 sync={store.Initialized})");
        return night;
    }

    public override void _Ready()
    {
        Tier = ContainerTier.T3_Reference;
        base._Ready();
        SetMeta("show_in_battle", true);
        GetNode<Godot.Control>("TierBackground").Hide();
        // BuildOfficial must run first: it creates mapLabel and the sprite players that Relayout,
        // ApplyDayNightTheme and UpdateTimeDisplay write to.
        BuildOfficial();
        Relayout();
        // 初始按白昼主题化（后续每帧据服务端昼夜变化再切）
        ApplyDayNightTheme(true);   // 默认白昼，首个 UpdateTimeDisplay 会按服务端真值矫正
        UpdateTimeDisplay();
        GameLog.D("[A5TimeBar] _Ready · 初始主题=白昼 · 等 DayNightClientStore 服务端推 sync 后切真值");
    }

    /// <summary>每帧刷新时辰/天气/时钟、坐标与地图名。</summary>
    public override void _Process(double delta)
    {
        UpdateTimeDisplay();
        UpdateCoordFromPlayer();  // 坐标读玩家场景位置（20px=1 格），变才刷
        UpdateMapNameFromScene();
    }

    /// <summary>地图名自动从场景取。
    ///   场景 id 一变才刷，避免每帧碰场景树/资源。</summary>
    private void UpdateMapNameFromScene()
    {
        // A missing SceneManager yields -1, which falls into the not-ready branch below.
        int sid = SceneManager.Instance?.CurrentSceneId ?? -1;
        if (sid == _lastMapNameSceneId) return;          // 场景没换，不刷
        if (sid <= 0 || GameData.Instance == null)
        {
            // 场景表尚未就绪，地图名拿不到。
            // 不设 _lastMapNameSceneId = sid：让字典一就绪就立即补刷真实地图名。
            return;
        }
        if (GameData.Instance.TryGetScene(sid, out var nm) && !string.IsNullOrWhiteSpace(nm))
        {
            _lastMapNameSceneId = sid;                   // 仅当字典可用且名字真拿到才锁定
            SetMapName(nm);
        }
        // 名字空 → 不锁 id，下一帧继续尝试
    }

    /// <summary>格子坐标 = 玩家世界坐标/20，跟随 PartyLeader 实际位置。</summary>
    private void UpdateCoordFromPlayer()
    {
        var pl = PartyLeader.Instance;
        if (pl == null) return;
        var gp = pl.GlobalPosition;
        // The integer cast truncates toward zero: a position of (45, -30) gives tile (2, -1),
        // since -1.5 becomes -1.
        var tile = new Godot.Vector2I((int)(gp.X / 20f), (int)(gp.Y / 20f));
        // Comparing first keeps the label from being rebuilt every frame while the leader stands
        // still.
        if (tile != coord) SetCoord(tile);
    }

    // ---------------- 对外 API ----------------
    public void SetMapName(string name)
    {
        // Rebuilds the label with the stored coordinate so name and coordinates stay in one
        // string; mapLabel is null if BuildOfficial found no map field, and then nothing is shown.
        mapName = string.IsNullOrWhiteSpace(name) ? "当前地图" : name;       // 空保护（无场景）
        mapLabel?.SetContent($"{mapName}[{coord.X},{coord.Y}]");
    }
    public void SetCoord(Godot.Vector2I tile)
    {
        coord = tile;
        mapLabel?.SetContent($"{mapName}[{tile.X},{tile.Y}]");
    }
    public void SetPreviewWeather(int? weather)
    {
        // Null returns to the server weather. The immediate UpdateTimeDisplay applies the change
        // without waiting a frame; its change check sees the new value because _lastWeather still
        // holds the old one.
        _previewWeatherOverride = weather;
        UpdateTimeDisplay();
    }
    // ---------------- 布局 ----------------
    public override void Relayout()
    {
        Position = Godot.Vector2.Zero;
        var sz = OfficialSkinPresets.Vec(PANEL_W, PANEL_H);
        // The shell canvas, its ImageBackground (only if the shell exposes it) and the panel root
        // all get the same 150x68 size; child sprites are not moved because their positions are
        // absolute.
        if (_shell != null) { _shell.Canvas.CustomMinimumSize = _shell.Canvas.Size = sz; var ib=_shell.TryField("ImageBackground"); if(ib!=null) OfficialSkinPresets.ApplyBox(ib,0,0,PANEL_W,PANEL_H); }
        CustomMinimumSize = Size = sz;
        // 子节点保持声明的绝对坐标；这里只同步背景占位图。
        SyncBackgroundNow();
    }

    // ---------------- 「建造」部分 ----------------
    // 天气/时辰/时钟子图标：FitToBox=false，按源帧 1:1 显示并居中。
    private static OfficialFramePlayer CreateSpritePlayer(Godot.Control parent, string name)
    {
        // Configures the player as a static single-frame sprite: no animation spec, no loop, never
        // auto-hidden, not scaled to its box, and transparent to the mouse.
        var player = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(parent, name, "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        player.AnimSpec = string.Empty;
        player.Loop = false;
        player.AutoHideOnFinish = false;
        player.FitToBox = false;
        player.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        return player;
    }

    /// <summary>
    /// Wraps the texture in a box at least 16x16 and shifts the box so the 1:1 frame, centered
    /// inside it, starts at (targetX, targetY). Example: a 10x12 texture gives zone 16x16, scale 1
    /// and offsets 3 and 2, so the box goes to (targetX-3, targetY-2). A null player or texture, or
    /// a zero-sized texture, leaves the sprite untouched.
    /// </summary>
    private static void PlaceSpriteAt(OfficialFramePlayer player, Godot.ImageTexture tex, float targetX, float targetY)
    {
        if (player == null || tex == null) return;
        float source = tex.GetWidth();
        float sourceH = tex.GetHeight();
        if (source <= 0f || sourceH <= 0f) return;
        float zone = MathF.Max(16f, source);
        float zoneH = MathF.Max(16f, sourceH);
        float desiredW = MathF.Max(8f, source), desiredH = MathF.Max(8f, sourceH);
        // For any source at least 8 pixels in each direction, desired equals source, so scale is 1
        // and the second offset terms are 0.
        float scale = MathF.Min(desiredW / source, desiredH / sourceH);
        float offsetX = (zone - source) * 0.5f + (desiredW - source * scale) * 0.5f;
        float offsetY = (zoneH - sourceH) * 0.5f + (desiredH - sourceH * scale) * 0.5f;
        player.FitToBox = false;
        player.PlayerSize = OfficialSkinPresets.Vec(zone, zoneH);
        OfficialSkinPresets.ApplyBox(player, MathF.Round(targetX - offsetX), MathF.Round(targetY - offsetY), zone, zoneH);
        // The runtime frame replaces whatever image the player showed before.
        player.SetRuntimeFrames([tex]);
    }


    // ================= 官方 newinfo 工具栏挂载 =================
    // 昼夜、天气、时钟和中央地图坐标均来自官方子图/文本。
    private void BuildOfficial()
    {
        _shell = OfficialPanelShell.Mount(this, "hud_info", null, null);

        var canvas = _shell.Canvas;
        var timeBg = _shell.TryField("PanelContent.PanelTime.ImageTime");
        // Clearing the frames and hiding the original time background leaves only the icons and
        // clock sprites drawn here.
        if (timeBg is OfficialNineSlice timeNine) { timeNine.SetFrames(System.Array.Empty<string>()); timeNine.Visible = false; }
        else if (timeBg != null) timeBg.Visible = false;
        var clock = _shell.TryField("PanelContent.PanelTime.RichLabelCountdown");
        if (clock != null)
        {
            clock.Visible = false;   // 官方是倒计时，本客户端改实时时钟，数字由下方 6 枚官方小贴图替代
            if (clock is OfficialRichText labelCountdown) labelCountdown.SetContent(string.Empty);
        }
        // Hiding PanelContent hides everything still under it, which is why the map label and
        // buttons are reparented to the canvas below.
        var panel = _shell.TryField("PanelContent"); if (panel != null) panel.Visible = false;

        weatherIcon = CreateSpritePlayer(canvas, "WeatherIcon");
        weatherIcon.Visible = false;

        shichenIcon = CreateSpritePlayer(canvas, "ShichenIcon");

        // 时钟由独立数字 0-9/冒号小贴图拼成。
        for (int i = 0; i < CLOCK_DIGIT_NAMES.Length; i++) _clockDigits[i] = CreateSpritePlayer(canvas, CLOCK_DIGIT_NAMES[i]);
        _clockColon1 = CreateSpritePlayer(canvas, "ClockColon1");
        _clockColon2 = CreateSpritePlayer(canvas, "ClockColon2");
        // Both colons share one cached texture, placed at x 106 and 125, between the hour/minute
        // and minute/second digit pairs of CLOCK_DIGIT_X.
        var colon = LoadClockDigitTex("colon");
        if (colon != null) { PlaceSpriteAt(_clockColon1, colon, 106, 10); PlaceSpriteAt(_clockColon2, colon, 125, 10); }
        var mapText = _shell.TryField("PanelContent.RichLabelMap");
        if (mapText != null)
        {
            // keepGlobalTransform is false, so the ApplyBox coordinates are relative to the
            // canvas.
            mapText.Reparent(canvas, false);
            OfficialSkinPresets.ApplyBox(mapText, 17, 24, 116, 16);
            // An OfficialRichText is restyled in place and kept as mapLabel; any other control
            // type is left as is, and a separate MapLabel with matching box, font size, alignment
            // and colors is created instead.
            if (mapText is OfficialRichText map) { map.FontSize = 12; map.AlignMode = 1; map.SingleLine = true; map.DefaultColorRgb = 0xFFFFFF; map.EdgeColorRgb = 0x1A120B; map.EdgeLen = 1; map.Interactive = false; map.MouseFilter = Godot.Control.MouseFilterEnum.Ignore; map.SetContent($"{mapName}[{coord.X},{coord.Y}]"); mapLabel = map; }
            else mapLabel = OfficialModalHelper.CreateRichLabel(canvas, "MapLabel", 17, 24, 116, 16, $"{mapName}[{coord.X},{coord.Y}]", 12, 1, true, 0xFFFFFF, 1);
        }
        for (int i = 0; i < OFFICIAL_BOTTOM_BUTTONS.Length; i++)
        {
            var (bname, x, y, w, h) = OFFICIAL_BOTTOM_BUTTONS[i];
            var old = _shell.TryField("PanelContent.PanelButtons." + bname);
            // Buttons the shell lacks are skipped.
            if (old == null) continue;
            old.Reparent(canvas, false);                 // 直挂 Shell 画布，绝不跟随全屏残留壳
            OfficialSkinPresets.ApplyBox(old, x, y, w, h);
            if (old is OfficialButton ob)
            {
                // Only the guide button has its source offset reset before the refresh.
                if (bname=="ButtonGuide") ob.SourceOffset=Godot.Vector2.Zero;
                ob.RefreshAll();
            }
            if (bname == "ButtonMap")
            {
                // Map and guide buttons open windows through UIManager.ToggleWindow with ids 10
                // and 23; OfficialButton uses Activated and plain Godot buttons use Pressed. The
                // other three buttons get no handler here.
                if (old is OfficialButton b) b.Activated += () => UIManager.Instance.ToggleWindow(10);
                else if (old is Godot.BaseButton bb) bb.Pressed += () => UIManager.Instance.ToggleWindow(10);
            }
            else if (bname == "ButtonGuide")
            {
                if (old is OfficialButton b) b.Activated += () => UIManager.Instance.ToggleWindow(23);
                else if (old is Godot.BaseButton bb) bb.Pressed += () => UIManager.Instance.ToggleWindow(23);
            }
        }
        // Relayout runs now that the shell exists, so the canvas and ImageBackground get their
        // size.
        Relayout();
        GameLog.I("[OfficialHud] info=newinfo original_clock_weather_map_coordinates=true");
    }

    public override void _ExitTree()
    {
        // Releases the shell mounted in BuildOfficial.
        _shell?.Dispose();
        base._ExitTree();
    }

    // ---------------- 时辰/主题 ----------------
    /// <summary>昼夜/图标/时钟显示。**昼夜（夜晚主题）判定统一走 <see cref="DayNightClientStore.IsNight"/>**
    ///   ——服务端下发的唯一昼夜时钟；客户端不自行猜时辰。
    ///   天气可由 <see cref="SetPreviewWeather"/> 本地覆盖。</summary>
    private void UpdateTimeDisplay()
    {
        var day = DayNightClientStore.Instance;
        int idx = day?.CurrentShichenIdx ?? 3;                       // 0 子 .. 11 亥；没来就用 卯(3)
        // Comparing with true treats a missing store as day.
        bool night = day?.IsNight == true;                           // ← 服务端权威昼/夜
        bool newIsDay = !night;

        // 天气图标（18,6）：预览覆盖优先，否则取 WeatherClientStore。
        int weather=_previewWeatherOverride??WeatherClientStore.Instance?.Weather??0;
        bool weatherShown = weather >= 1 && weather <= 3;
        bool weatherChanged = weather != _lastWeather;
        if (weatherIcon != null && weatherChanged)
        {
            _lastWeather = weather;
            // Codes outside 1..3, or a texture that failed to load, clear the frames and hide the
            // icon.
            var wtex = weatherShown ? LoadWeatherTex(weather) : null;
            if (wtex != null) { PlaceSpriteAt(weatherIcon, wtex, 18, 6); weatherIcon.Visible = true; }
            else { weatherIcon.SetRuntimeFrames(System.Array.Empty<Godot.ImageTexture>()); weatherIcon.Visible = false; }
            GameLog.D($"[A5TimeBar] 天气图标切换 · 天气={weather}({WeatherClientStore.WeatherName(weather)}) · 显示={weatherIcon.Visible}");
        }
        // 时辰图标（天气图标可见时右移）
        if (shichenIcon != null && (idx != _lastShichenIdx || weatherChanged))
        {
            _lastShichenIdx = idx;
            var tex = LoadShichenTex(idx);
            // A missing texture keeps the previous icon; because _lastShichenIdx is already
            // updated, loading is not retried until the index or the weather changes.
            if (tex != null)
            {
                // The shichen icon is re-placed on weather changes too, because its x depends on
                // the weather icon: 36 when it shows, 24 otherwise.
                float anchorX = weatherIcon != null && weatherIcon.Visible ? 36 : 24;
                PlaceSpriteAt(shichenIcon, tex, anchorX, 6);
                shichenIcon.Visible = true;
            }
        }
        UpdateClockDisplay();

        // 昼夜主题状态沿上方的服务端判定（DayNightClientStore.IsNight）；未到达服务端时按白天。
        if (newIsDay != isDay)
        {
            isDay = newIsDay;
            // The theme is applied only on transitions; isDay starts true to match the day theme
            // set in _Ready.
            ApplyDayNightTheme(newIsDay);
            GameLog.D($"[A5TimeBar] 昼夜切换 · 到白昼={newIsDay} · idx={idx}({SHICHEN[idx]}) · 主题已切");
        }
    }

    private void UpdateClockDisplay()
    {
        var now = DateTime.Now;
        // Example: 13:05:09 gives 13*3600+5*60+9 = 47109 and the characters 1,3,0,5,0,9.
        int secKey = now.Hour * 3600 + now.Minute * 60 + now.Second;
        if (secKey == _lastClockSecondKey) return;
        _lastClockSecondKey = secKey;
        Span<char> cur = stackalloc char[6] { (char)('0' + now.Hour / 10), (char)('0' + now.Hour % 10), (char)('0' + now.Minute / 10), (char)('0' + now.Minute % 10), (char)('0' + now.Second / 10), (char)('0' + now.Second % 10) };
        for (int i = 0; i < 6; i++)
        {
            // Only slots whose character changed are reloaded, so most ticks touch just the
            // seconds digits.
            if (_clockDigits[i] is not null && _lastClockChars[i] != cur[i])
            {
                string key = cur[i].ToString();
                var tex = LoadClockDigitTex(key);
                // The character is recorded only after a successful placement, so a missing
                // texture is retried on the next tick.
                if (tex != null) { PlaceSpriteAt(_clockDigits[i], tex, CLOCK_DIGIT_X[i], 9); _clockDigits[i].Visible = true; _lastClockChars[i] = cur[i]; }
            }
        }
    }

    /// <summary>地图文字保持官方白色，昼夜不切换文字色。</summary>
    private void ApplyDayNightTheme(bool day)
    {
        // 官方仍只有一套 info 地图名颜色；勿在复用区发明昼/夜双套文字色。
        if (mapLabel != null) { mapLabel.DefaultColorRgb = 0xFFFFFF; mapLabel.RefreshText(); }
    }

    /// <summary>加载第 idx 个（0 子..11 亥）时辰图标，取自官方 UI 图并缓存。</summary>
    private static Godot.ImageTexture LoadShichenTex(int idx)
    {
        // Out-of-range indexes return null, so UpdateTimeDisplay keeps the previous icon.
        if (idx < 0 || idx >= _shichenTex.Length) return null;
        if (_shichenTex[idx] != null) return _shichenTex[idx];
        var src = OfficialHudSpec.Texture(OfficialStaticUiAssets.TimeHour(idx));
        // A source that is not an ImageTexture is copied into a new one from its image. A null
        // source caches null, which the check above treats as a miss, so the next call tries
        // again.
        var tex = src as Godot.ImageTexture ?? (src == null ? null : Godot.ImageTexture.CreateFromImage(src.GetImage()));
        _shichenTex[idx] = tex;
        return tex;
    }

    /// <summary>加载天气小图标（起风/下雨/下雪）：补充资源包内对应条目的帧 0，并缓存。</summary>
    private static Godot.ImageTexture LoadWeatherTex(int weather)
    {
        if (weather < 1 || weather > 3) return null;
        if (_weatherTex[weather] != null) return _weatherTex[weather];   // 命中缓存

        // The path comes from the icon name table; for example, code 2 selects 天气图标_下雨.was.
        string key = ResourcePackRegistry.KeyFromAssetPath("client/assets/wdf/补充资源/天气/天气图标_" + WEATHER_ICON_NAMES[weather] + ".was");
        var img = OfficialUiTextureLoader.LoadClassicPackFrame0(key).Item1;
        // Failures are logged but not cached, so the next change to that weather code tries again.
        if (img == null) { GameLog.E("[A5TimeBar] 天气图标 包+散装均缺 " + key); return null; }
        var tex = img ?? Godot.ImageTexture.CreateFromImage(img.GetImage());
        _weatherTex[weather] = tex;
        GameLog.D($"[A5TimeBar] 天气图标载入 {WEATHER_ICON_NAMES[weather]} · {tex.GetWidth()}×{tex.GetHeight()}");
        return tex;
    }

    private static readonly string[] CLOCK_DIGIT_NAMES = { "ClockHour0", "ClockHour1", "ClockMin0", "ClockMin1", "ClockSec0", "ClockSec1" };
    private static readonly float[] CLOCK_DIGIT_X = { 91, 98, 110, 117, 129, 136 };
    /// <summary>
    /// Keyed by digit character or "colon"; ordinal comparison suits these fixed ASCII keys.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Godot.ImageTexture> _clockTex = new(System.StringComparer.Ordinal);

    private static Godot.ImageTexture LoadClockDigitTex(string digitKey)
    {
        // Same pattern as LoadWeatherTex: frame 0 comes from the pack, is cached on success, and
        // is logged and retried on failure.
        if (string.IsNullOrEmpty(digitKey)) return null;
        if (_clockTex.TryGetValue(digitKey, out var cached)) return cached;
        string key = ResourcePackRegistry.KeyFromAssetPath("client/assets/wdf/补充资源/官服时辰数字/" + digitKey + ".sp");
        var img = OfficialUiTextureLoader.LoadClassicPackFrame0(key).Item1;
        if (img == null) { GameLog.E("[A5TimeBar] 时钟数字缺失 " + key); return null; }
        var tex = img ?? Godot.ImageTexture.CreateFromImage(img.GetImage());
        _clockTex[digitKey] = tex;
        return tex;
    }
}
