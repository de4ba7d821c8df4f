/*
 * Shows a draggable minimap panel for the current scene. Each frame, _Process compares
 * SceneManager's scene id with the last loaded one. When they differ, it loads frame 0 of a
 * matching .was image, resizes the window around it and recomputes the world-to-map scale. The
 * image sits in a TextureRect, while a same-sized overlay Control draws markers, the remaining
 * walk path, the target flag and the player dot in map-pixel coordinates. A checkbox toolbar under
 * the map filters marker categories through _catShown. Hovering shows the grid cell as a tooltip,
 * and a left click turns the pixel back into a cell and makes the party leader walk there.
 */
using Godot;

/// <summary>
/// 小地图窗口
///   布局：标题栏 / 分隔线(y=33) / 小地图(原点 9,41) /
///         +8 间距 + 分类工具栏段 / 底部分隔线
/// </summary>
public partial class MinimapWindow : BasePanel
{
    /// <summary>
    /// Resolved from the tree root in _Ready. If it is null or not found, _Process falls back to
    /// PartyLeader.Instance every frame until a leader exists.
    /// </summary>
    [Export] public NodePath PlayerPath;

    // ===== 布局值 =====
    private const int TITLE_H = 32;
    private const int PAD = 8;
    private const int BORDER_W = 1;
    private const float FADE_PERIOD = 6f;
    private const float FADE_DOT_R = 1.5f;
    /// <summary>
    /// Recomputed by SetWindowSize from the wrapped checkbox rows. _Draw uses it to place the lower
    /// divider, so it has to match the current layout.
    /// </summary>
    private float _toolbarH = 40f;
    /// <summary>
    /// Map pixels per world unit, set in LoadMinimapForScene. WorldToOverlay multiplies by these
    /// values, while the hover tooltip and HandleMapClick divide by them to get back to world
    /// units.
    /// </summary>
    private float _scaleX = 1f;
    private float _scaleY = 1f;

    // ===== 运行时 =====
    private int _mapImgW;
    private int _mapImgH;
    /// <summary>
    /// Starts at -1 so that the first frame with a real scene id triggers a load. With no
    /// SceneManager, the current id is also -1 and nothing loads.
    /// </summary>
    private int _loadedSceneId = -1;
    private ImageTexture _mapTex;
    private TextureRect _mapRect;        // 仅承载地图像素
    /// <summary>
    /// Placed at the map origin and sized to the image, so its local (0,0) is pixel (0,0) of the
    /// map.
    /// </summary>
    private Control _overlay;            // 全尺寸覆盖层：所有以地图像素坐标为原点的绘制
    private Texture2D _endFlagTex;
    private Texture2D _teleportTex;
    private PartyLeader _player;

    // 分隔线
    private Texture2D _nativeDivider;
    // 类型分类工具栏
    private ClassicCheckBox _allChk;
    /// <summary>
    /// Slot i toggles _catShown[i] and carries CAT_LABELS[i].
    /// </summary>
    private readonly ClassicCheckBox[] _catChk = new ClassicCheckBox[6];
    private HFlowContainer _catFlow;
    private Label _titleLbl;
    private bool _mapHoverTooltipShown; // 离窗/切图时 HideTooltip
    private const string ENDFLAG_WAS = "res://client/assets/经典风格/小地图/小地图_终点.was";
    private const string TELEPORT_WAS = "res://client/assets/经典风格/小地图/小地图_迷你传送阵.was";
    // 工具栏 6 个类型的显示开关
    private readonly bool[] _catShown = { true, true, true, true, true, true };
    /// <summary>
    /// Holds the "all" checkbox first, then the six category boxes, in the same order they are
    /// added to _catFlow. MeasureToolbarHeight walks this list to predict the wrapping.
    /// </summary>
    private readonly System.Collections.Generic.List<ClassicCheckBox> _allChecks = new();
    /// <summary>补充资源小地图索引：场景号 → was 路径</summary>
    private static System.Collections.Generic.Dictionary<int, string> _minimapWasIndex;
    /// <summary>
    /// Scene ids whose missing-map debug line has already been logged, so each scene logs it once.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> _minimapMissingWarned = new();

    private static readonly Color COL_TITLE_TEXT = ClassicColorRules.TITLE;
    private static readonly Color COL_NO_MAP = ClassicColorRules.LABEL;
    private static readonly Color COL_TOOLBAR_BG = ClassicColorRules.With(ClassicColorRules.BLACK, 0.9f);
    private static readonly Color COL_PLAYER = ClassicColorRules.DANGER;
    private static readonly Color COL_NPC = ClassicColorRules.TITLE;
    private static readonly Color COL_TELEPORT = ClassicColorRules.INFO;
    private static readonly Color COL_PATH_DOT = ClassicColorRules.MAP_PATH;
    private static readonly Color COL_TARGET = ClassicColorRules.MAP_TARGET;
    private static readonly Color COL_NPC_LABEL = ClassicColorRules.With(ClassicColorRules.WHITE, 0.95f);
    private static readonly Color COL_NPC_LABEL_SHADOW = ClassicColorRules.SCRIM;
    private static readonly Color COL_BTN_BG = ClassicColorRules.BTN_S_BG;
    private static readonly Color COL_BTN_BG_ON = ClassicColorRules.BTN_S_BG_PR;
    private static readonly Color COL_BTN_BORDER = ClassicColorRules.BTN_M_BDR;
    private static readonly Color COL_BTN_BORDER_ON = ClassicColorRules.TITLE;
    private static readonly Color COL_BTN_TEXT = ClassicColorRules.OUTLINE_DIM;
    private static readonly Color COL_BTN_TEXT_ON = ClassicColorRules.TITLE;
    /// <summary>
    /// Entry i labels checkbox i, which controls markers whose category casts to i.
    /// </summary>
    private static readonly string[] CAT_LABELS = { "普通", "商业", "特殊", "传送", "任务", "出口" };

    /// <summary>全局实例</summary>
    public static MinimapWindow Instance { get; private set; }

    public override void _Ready()
    {
        // Sets the static handle used by other code. _ExitTree clears it only if it still points
        // here.
        Instance = this;
        Tier = ContainerTier.T3_Reference;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        SetMeta("show_in_battle", false);
        MouseFilter = Control.MouseFilterEnum.Stop;
        SetProcessUnhandledKeyInput(true);
        // Starts hidden. BuildStructure runs here so the divider texture, labels and overlay exist
        // before the first _Draw or _Process.
        Visible = false;
        BuildStructure();
        if (PlayerPath != null)
            _player = GetTree().Root.GetNodeOrNull<PartyLeader>(PlayerPath);
    }

    public override void _ExitTree()
    {
        // Guards against an older window leaving the tree and clearing the Instance of a newer
        // one.
        if (Instance == this)
            Instance = null;
    }

    public override void _Process(double delta)
    {
        if (_player == null)
            _player = PartyLeader.Instance;
        // The scene check runs even while hidden, so the right map is already loaded when the
        // window opens.
        int currentId = SceneManager.Instance?.CurrentSceneId ?? -1;
        if (currentId != _loadedSceneId)
        {
            LoadMinimapForScene(currentId);
            UpdateTitleFromScene(currentId);
        }
        // While visible, both the panel and the overlay are redrawn every frame so the moving
        // player dot and path stay current. Once the window is hidden, a leftover hover tooltip is
        // dismissed a single time.
        if (Visible)
        {
            QueueRedraw();
            _overlay?.QueueRedraw();
            UpdateMapHoverTooltip();
            return;
        }
        if (_mapHoverTooltipShown)
        {
            TooltipManager.Instance?.HideTooltip();
            _mapHoverTooltipShown = false;
        }
    }

    public override void _Draw()
    {
        // Upper divider just below the 32-px title bar.
        DrawTextureRect(_nativeDivider,
            new Rect2(1f, 33f, Size.X - 2f, _nativeDivider.GetHeight()),
            false);
        // Size.Y - 7 - _toolbarH undoes winH = toolY + _toolbarH + 6 + 1 from SetWindowSize, so
        // this divider lands at about toolY, the top of the toolbar.
        DrawTextureRect(_nativeDivider,
            new Rect2(1f, Size.Y - 1f - 6f - _toolbarH, Size.X - 2f, _nativeDivider.GetHeight()),
            false);
        // With no texture yet, a placeholder line is drawn at the map origin. Its text depends on
        // whether a leader was found.
        if (_mapTex == null)
            DrawString(ThemeDB.FallbackFont, new Vector2(9f, 55f),
                _player == null ? "Leader 未找到" : "地图加载中...",
                HorizontalAlignment.Left, -1, 12, COL_NO_MAP);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A right press anywhere on the window closes it and consumes the event.
        if (@event is InputEventMouseButton rb && rb.ButtonIndex == MouseButton.Right && rb.Pressed)
        {
            OnCloseRequested();
            AcceptEvent();
            return;
        }
        // Mouse motion reaches the base panel only while the left button is held inside the title
        // strip (y < 33), which drives dragging. All other motion is swallowed.
        if (@event is InputEventMouseMotion mm)
        {
            if (mm.ButtonMask == MouseButtonMask.Left && mm.Position.Y < 33f)
                base._GuiInput(@event);
            return;
        }
        // A left press in the title strip goes to the base panel. Below it, the press is treated
        // as a map click and consumed.
        if (@event is InputEventMouseButton lb && lb.ButtonIndex == MouseButton.Left && lb.Pressed)
        {
            if (lb.Position.Y < 33f)
            {
                base._GuiInput(@event);
                return;
            }
            HandleMapClick(lb.Position);
            AcceptEvent();
        }
    }

    /// <summary>
    /// Left edge: 1-px border plus 8 px of padding gives 9. Top edge: the 33-px divider line plus 8
    /// px gives 41.
    /// </summary>
    private Vector2 MapOrigin() => new Vector2(BORDER_W + PAD, 41f);

    /// <summary>
    /// Scales world coordinates directly, with no offset for the grid region's origin.
    /// </summary>
    private Vector2 WorldToOverlay(Vector2 world) => new Vector2(world.X * _scaleX, world.Y * _scaleY);

    /// <summary>
    /// Dismisses the tooltip when the panel is not the hovered control, when there is no map or
    /// tooltip manager, or when the pointer is outside the image. Otherwise it shows the grid cell
    /// under the pointer.
    /// </summary>
    private void UpdateMapHoverTooltip()
    {
        if (!UiInputGuard.IsHoverWithin(this))
        {
            if (_mapHoverTooltipShown)
            {
                GameLog.D("[Minimap·防穿透] 小地图被上层面板遮挡(GuiGetHoveredControl≠本面板)· 隐藏坐标 tooltip");
                TooltipManager.Instance?.HideTooltip();
                _mapHoverTooltipShown = false;
            }
            return;
        }
        if (_mapTex == null || TooltipManager.Instance == null)
        {
            if (_mapHoverTooltipShown)
            {
                TooltipManager.Instance?.HideTooltip();
                _mapHoverTooltipShown = false;
            }
            return;
        }
        Vector2 localPos = GetLocalMousePosition() - MapOrigin();
        // The bounds are inclusive on the right and bottom edges, the same check HandleMapClick
        // uses.
        if (localPos.X < 0 || localPos.Y < 0 || localPos.X > _mapImgW || localPos.Y > _mapImgH)
        {
            if (_mapHoverTooltipShown)
            {
                TooltipManager.Instance?.HideTooltip();
                _mapHoverTooltipShown = false;
            }
            return;
        }
        // Pixel to world to cell. For example, with a scale of 0.5, a pointer 100 px into the map
        // gives 100 / 0.5 / 20 = 10, so gx is 10.
        int gx = (int)(localPos.X / _scaleX / 20f);
        int gy = (int)(localPos.Y / _scaleY / 20f);
        Vector2 mouseScreen = GetGlobalMousePosition();
        // A 2x2 rectangle at the pointer acts as the tooltip's anchor.
        Rect2 screenRect = new Rect2(mouseScreen, new Vector2(2, 2));
        string[] ttLines = { $"[{gx},{gy}]" };
        Color[] ttColors = { COL_TITLE_TEXT };
        TooltipManager.Instance?.Show(
            ItemTooltipFactory.Stats(ttLines, ttColors),
            screenRect);
        _mapHoverTooltipShown = true;
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // A fresh Tab press, with echoes ignored, toggles window 10 through WindowManager. The
        // input is then marked handled so nothing else processes it.
        if (@event is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Tab)
        {
            WindowManager.Instance?.ToggleWindow(10);
            GetViewport().SetInputAsHandled();
        }
    }

    public override void OnOpened()
    {
        // Catches a scene change that happened while hidden, before _Process runs again.
        int currentId = SceneManager.Instance?.CurrentSceneId ?? -1;
        if (currentId != _loadedSceneId)
            LoadMinimapForScene(currentId);
        CenterOnScreen();
    }

    private void BuildStructure()
    {
        // Hides the base tier background and border so the classic frame slice below replaces
        // them.
        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        GetNodeOrNull<CanvasItem>("TierBorderOverlay")?.Hide();

        var windowBg = ClassicPanelTemplate.MakeNativeClassicSlice("window", Vector2.One);
        windowBg.Name = "NativeClassicWindowFrame";
        windowBg.ShowBehindParent = true;
        AddChild(windowBg);
        // Moved to child index 0 and set to show behind its parent, so the frame draws under
        // everything else.
        MoveChild(windowBg, 0);
        windowBg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var nativeTitle = ClassicPanelTemplate.MakeNativeClassicSlice("header", Vector2.One);
        nativeTitle.Name = "TitleBg";
        AddChild(nativeTitle);
        nativeTitle.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        // The header strip is inset horizontally by header_position[0] on both sides. It starts at
        // header_position[1] and is as tall as the header asset.
        var headerPos = ClassicPanelTemplate.NativeClassicSettings.GetProperty("header_position");
        nativeTitle.OffsetLeft = headerPos[0].GetInt32();
        nativeTitle.OffsetRight = -headerPos[0].GetInt32();
        nativeTitle.OffsetTop = headerPos[1].GetInt32();
        nativeTitle.OffsetBottom = nativeTitle.OffsetTop + ClassicPanelTemplate.NativeClassicAsset("header").GetProperty("height").GetInt32();
        _nativeDivider = LoadFrame0(ClassicPanelTemplate.NativeClassicPath("divider"));
        var close = ClassicPanelTemplate.MakeNativeClassicButton("close", "", OnCloseRequested);
        close.Name = "NativeClassicClose";
        AddChild(close);
        close.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
        var closePos = ClassicPanelTemplate.NativeClassicSettings.GetProperty("close");
        // Entries 1 and 2 of the close settings act as x and y offsets. The x offset is applied
        // against the window width at this moment, before SetWindowSize runs at the end of
        // BuildStructure.
        close.Position = new Vector2(Size.X + closePos[1].GetInt32(), closePos[2].GetInt32());
        GameLog.I("[MinimapWindow] native classic window/header/close/divider; map controls preserved");
        _endFlagTex = LoadFrame0(ENDFLAG_WAS);
        _teleportTex = LoadFrame0(TELEPORT_WAS);
        var titleLbl = ClassicText.Body("", 16, HorizontalAlignment.Left, 0);
        titleLbl.AnchorLeft = 0; titleLbl.AnchorRight = 0;
        titleLbl.AnchorTop = 0;  titleLbl.AnchorBottom = 0;
        // A fixed title area from x = 9 to 201 and from y = 1 to 33, vertically centred in the
        // title bar.
        titleLbl.OffsetLeft = BORDER_W + 8; titleLbl.OffsetTop = BORDER_W;
        titleLbl.OffsetRight = BORDER_W + 8 + 192; titleLbl.OffsetBottom = 33;
        titleLbl.VerticalAlignment = VerticalAlignment.Center;
        AddChild(titleLbl);
        _titleLbl = titleLbl;

        _mapRect = ClassicPanelTemplate.TexRect();
        _mapRect.Name = "MapRect";
        _mapRect.StretchMode = TextureRect.StretchModeEnum.Scale;
        _mapRect.MouseFilter = Control.MouseFilterEnum.Ignore;
        // A placeholder minimum size until LoadMinimapForScene sizes the rect to the real image.
        _mapRect.CustomMinimumSize = new Vector2(180, 180);
        AddChild(_mapRect);

        // 地图覆盖层：独立绘制面
        _overlay = ClassicPanelTemplate.Node();
        _overlay.Name = "Overlay";
        _overlay.MouseFilter = Control.MouseFilterEnum.Ignore;
        // DrawOverlay runs on the overlay's Draw signal, so its draw calls use the overlay's local
        // space, which is map-pixel space.
        _overlay.Connect(CanvasItem.SignalName.Draw, Callable.From(DrawOverlay));
        AddChild(_overlay);

        BuildCategoryToolbar(); // 分类工具栏
        // Lays out a default 200x200 map area until the first image loads. _catFlow already exists
        // at this point, so the toolbar is placed as well.
        SetWindowSize(200, 200);
    }

    private void DrawOverlay()
    {
        // Draw order is markers, then path and flag, then the player, so the player dot ends up on
        // top. Markers draw even without a texture, but everything after them needs both a texture
        // and a player.
        if (_overlay == null) return;
        if (SceneManager.Instance?.MapParser is { } mp)
        {
            var font = ThemeDB.FallbackFont;
            var labelRects = new System.Collections.Generic.List<Rect2>();
            foreach (var m in mp.GetMinimapMarkers())
            {
                int ci = (int)m.Category;
                // Skips markers whose category is out of range or switched off in the toolbar.
                if (ci < 0 || ci >= _catShown.Length || !_catShown[ci]) continue;
                Vector2 op = WorldToOverlay(m.WorldPos);
                if (m.Type == MinimapMarkerType.Teleport)
                {
                    if (_teleportTex != null)
                    {
                        // The teleport icon is centred on the marker. A small circle stands in if
                        // the icon failed to load.
                        int tw = _teleportTex.GetWidth(), th = _teleportTex.GetHeight();
                        _overlay.DrawTextureRect(_teleportTex,
                            new Rect2(op.X - tw / 2f, op.Y - th / 2f, tw, th), false);
                    }
                    else _overlay.DrawCircle(op, 2f, COL_TELEPORT);
                }
                else
                {
                    _overlay.DrawCircle(op, 2f, COL_NPC);
                    if (!string.IsNullOrEmpty(m.Name))
                    {
                        // The label width is measured at font size 14, the same size used to draw
                        // it, so the collision boxes match the rendered text.
                        float nameW = font.GetStringSize(m.Name, HorizontalAlignment.Left, -1, 14).X;
                        // 候选标签位置，取第一个不与已有标签重叠的
                        Vector2[] candidates = {
                            new Vector2(4, -2),              // 右
                            new Vector2(-nameW / 2, -8),     // 上
                            new Vector2(-nameW / 2, 10),     // 下
                            new Vector2(-nameW - 4, -2),     // 左
                        };
                        // Tries the candidates in the order right, above, below, left. If every
                        // one overlaps, the label stays on the right.
                        Vector2 chosen = candidates[0];
                        foreach (var c in candidates)
                        {
                            var rect = new Rect2(op + c, new Vector2(nameW, 14));
                            bool overlap = false;
                            // Labels are tested only against labels already placed in this frame,
                            // not against dots or icons.
                            foreach (var r in labelRects) if (rect.Intersects(r)) { overlap = true; break; }
                            if (!overlap) { chosen = c; break; }
                        }
                        Vector2 np = op + chosen;
                        // Recorded so that later labels in the same frame steer around this one.
                        labelRects.Add(new Rect2(op + chosen, new Vector2(nameW, 14)));
                        // 四向描边阴影
                        _overlay.DrawString(font, np + new Vector2(1, 1), m.Name,
                            HorizontalAlignment.Left, -1, 14, COL_NPC_LABEL_SHADOW);
                        // Four copies offset one pixel diagonally form a dark outline before the
                        // label itself is drawn on top.
                        _overlay.DrawString(font, np + new Vector2(-1, 1), m.Name,
                            HorizontalAlignment.Left, -1, 14, COL_NPC_LABEL_SHADOW);
                        _overlay.DrawString(font, np + new Vector2(1, -1), m.Name,
                            HorizontalAlignment.Left, -1, 14, COL_NPC_LABEL_SHADOW);
                        _overlay.DrawString(font, np + new Vector2(-1, -1), m.Name,
                            HorizontalAlignment.Left, -1, 14, COL_NPC_LABEL_SHADOW);
                        _overlay.DrawString(font, np, m.Name, HorizontalAlignment.Left, -1, 14,
                            COL_NPC_LABEL);
                    }
                }
            }
        }

        // Path, flag and player dot all need a loaded map and a known leader.
        if (_mapTex == null || _player == null) return;

        // 移动中：沿剩余路径画点，终点画旗标
        if (_player.IsMoving)
        {
            var pathArr = _player.GetCurrentPath();
            // The walk starts from the player's position towards the waypoint before
            // CurrentPathIndex, clamped into the array. An empty path skips the loop.
            int startPoint = pathArr.Length > 0 ? Mathf.Clamp(_player.CurrentPathIndex - 1, 0, pathArr.Length - 1) : 0;
            // Holds the distance already covered since the last dot, carried across segment joints
            // so the spacing stays even.
            float carry = 0f;
            Vector2 prev = WorldToOverlay(_player.GlobalPosition);
            for (int i = startPoint; i < pathArr.Length; i++)
            {
                Vector2 cur = WorldToOverlay(pathArr[i]);
                float segLen = prev.DistanceTo(cur);
                // Segments of near-zero length only advance prev, which avoids dividing by almost
                // zero while keeping carry unchanged.
                if (segLen < 0.01f) { prev = cur; continue; }
                // Dots fall every FADE_PERIOD (6) px along the polyline. For example, on a 10-px
                // segment with carry 0, t = 0.6 draws a dot at 6 px and t = 1.2 ends the loop.
                // Carry becomes (1 - 0.6) * 10 = 4, so the next segment starts at t = (6 - 4) /
                // len, keeping the 6-px spacing across the joint.
                float t = (FADE_PERIOD - carry) / segLen;
                while (t <= 1f)
                {
                    _overlay.DrawCircle(prev.Lerp(cur, t), FADE_DOT_R, COL_PATH_DOT);
                    t += FADE_PERIOD / segLen;
                }
                carry = (1f - (t - FADE_PERIOD / segLen)) * segLen;
                prev = cur;
            }
            // The flag's bottom centre sits on the target. A ring, dot and cross stand in if the
            // flag icon failed to load.
            var target = WorldToOverlay(_player.PathTarget);
            if (_endFlagTex != null)
            {
                int fw = _endFlagTex.GetWidth(), fh = _endFlagTex.GetHeight();
                _overlay.DrawTextureRect(_endFlagTex,
                    new Rect2(target.X - fw / 2f, target.Y - fh, fw, fh), false);
            }
            else
            {
                _overlay.DrawCircle(target, 5, new Color(COL_TARGET, 0.4f));
                _overlay.DrawCircle(target, 2.5f, COL_TARGET);
                _overlay.DrawLine(target - new Vector2(6, 0), target + new Vector2(6, 0),
                    new Color(COL_TARGET, 0.9f), 1.5f);
                _overlay.DrawLine(target - new Vector2(0, 6), target + new Vector2(0, 6),
                    new Color(COL_TARGET, 0.9f), 1.5f);
            }
        }

        // 玩家位置
        var playerLogo = WorldToOverlay(_player.GlobalPosition);
        // A translucent halo followed by a solid dot marks the leader.
        _overlay.DrawCircle(playerLogo, 6, new Color(COL_PLAYER, 0.3f));
        _overlay.DrawCircle(playerLogo, 3, COL_PLAYER);
    }

    // ===== 补充资源小地图索引 =====

    private static System.Collections.Generic.Dictionary<int, string> MinimapWasIndex()
    {
        // Cached after the first call, even if the scan threw partway, so the folder is scanned
        // only once. A file stem such as "12_name" maps to 12. A stem with no '_' is parsed whole.
        // If two files give the same id, the later file wins.
        if (_minimapWasIndex != null) return _minimapWasIndex;
        _minimapWasIndex = new System.Collections.Generic.Dictionary<int, string>();
        string dir = AssetPaths.ClientAsset("wdf/补充资源");
        try
        {
            foreach (string file in ModelFS.GetFiles(dir, "*.was"))
            {
                string stem = System.IO.Path.GetFileNameWithoutExtension(file);
                int sep = stem.IndexOf('_');
                // When sep is 0 (a leading '_'), the whole stem is parsed, which fails, so the
                // file is skipped.
                if (int.TryParse(sep > 0 ? stem.Substring(0, sep) : stem, out int id))
                    _minimapWasIndex[id] = file;
            }
        }
        catch (System.Exception ex)
        {
            GameLog.E("[Minimap] 扫描 补充资源 失败 · " + ex.Message);
        }
        GameLog.D($"[Minimap] 补充资源小地图索引就位 · {_minimapWasIndex.Count} 场景");
        return _minimapWasIndex;
    }

    private void LoadMinimapForScene(int sceneId)
    {
        // State is reset before any lookup. A failed load leaves _mapTex null, so _Draw shows the
        // placeholder, and the scene is not retried every frame because _loadedSceneId already
        // matches.
        _loadedSceneId = sceneId;
        _mapTex = null;
        if (_mapRect != null) _mapRect.Texture = null;

        if (!MinimapWasIndex().TryGetValue(sceneId, out string path))
        {
            // If the index has no entry, tries "<id>_<scene name>.was" in the same folder. A hit
            // is written into the index for next time.
            if (GameData.Instance != null && GameData.Instance.TryGetScene(sceneId, out string sceneName)
                && !string.IsNullOrWhiteSpace(sceneName))
            {
                string guess = AssetPaths.ClientAsset($"wdf/补充资源/{sceneId}_{sceneName}.was");
                if (ModelFS.Exists(guess))
                {
                    path = guess;
                    _minimapWasIndex[sceneId] = guess;
                }
            }
            if (string.IsNullOrEmpty(path))
            {
                if (_minimapMissingWarned.Add(sceneId))
                    GameLog.D($"[Minimap] 场景 {sceneId} 无小地图散装资源(补充资源/{sceneId}_*.was)");
                return;
            }
        }

        var reader = LayeredWasStack.LoadCachedReader(path);
        if (reader == null || !reader.IsValid)
        {
            GameLog.E("[Minimap] WAS 无效或读失败: " + path);
            return;
        }
        // Only direction 0, frame 0 of the .was is used as the map image.
        var frame = reader.GetFrame(0, 0);
        if (!frame.HasValue || frame.Value.Img == null)
        {
            GameLog.E("[Minimap] 帧解码失败");
            return;
        }
        _mapImgW = frame.Value.Width;
        _mapImgH = frame.Value.Height;
        _mapTex = ImageTexture.CreateFromImage(frame.Value.Img);
        // Also writes _mapImgW and _mapImgH and rebuilds the toolbar layout for the new image
        // size.
        SetWindowSize(_mapImgW, _mapImgH);

        Vector2 origin = MapOrigin();
        if (_mapRect != null)
        {
            _mapRect.Texture = _mapTex;
            _mapRect.Position = origin;
            _mapRect.CustomMinimumSize = new Vector2(_mapImgW, _mapImgH);
            _mapRect.Size = new Vector2(_mapImgW, _mapImgH);
        }
        if (_overlay != null)
        {
            _overlay.Position = origin;
            _overlay.Size = new Vector2(_mapImgW, _mapImgH);
            _overlay.CustomMinimumSize = new Vector2(_mapImgW, _mapImgH);
        }

        var mp = SceneManager.Instance?.MapParser;
        if (mp != null)
        {
            Rect2I region = mp.GridRegion;
            float worldW = region.Size.X * 20f;
            float worldH = region.Size.Y * 20f;
            // Maps world size (grid cells × 20) onto the image minus 20 px. For example, a
            // 50×40-cell region is 1000×800 world units. On a 220×180 image, that gives scaleX =
            // 200 / 1000 = 0.2 and scaleY = 160 / 800 = 0.2. An empty region, or no MapParser,
            // gives a scale of 1.
            _scaleX = worldW > 0f ? (_mapImgW - 20f) / worldW : 1f;
            _scaleY = worldH > 0f ? (_mapImgH - 20f) / worldH : 1f;
            return;
        }
        _scaleX = 1f;
        _scaleY = 1f;
    }

    private void SetWindowSize(int mapW, int mapH)
    {
        _mapImgW = mapW;
        _mapImgH = mapH;
        // Layout: 9 px of margin on each side of the map. The toolbar starts at x = 11 and is 22
        // px narrower than the window. For example, a 200×200 map gives winW = 218, toolW = 196
        // and toolY = 249, and one toolbar row of 28 gives winH = 249 + 28 + 7 = 284.
        int winW = 18 + mapW;
        float toolX = 11f;
        float toolW = winW - 22;
        _toolbarH = MeasureToolbarHeight(toolW);
        float toolY = 41 + mapH + 8;
        if (_catFlow != null)
        {
            _catFlow.Position = new Vector2(toolX, toolY);
            _catFlow.Size = new Vector2(toolW, _toolbarH);
        }
        // Rounded up so that a fractional toolbar height never clips the last row.
        int winH = Mathf.CeilToInt(toolY + _toolbarH) + 6 + 1;
        Size = new Vector2(winW, winH);
    }

    private void HandleMapClick(Vector2 localPos)
    {
        if (_mapTex == null || _player == null) return;
        Vector2 rel = localPos - MapOrigin();
        if (rel.X < 0 || rel.Y < 0 || rel.X > _mapImgW || rel.Y > _mapImgH) return;
        // Uses the same pixel-to-cell formula as the hover tooltip, then targets the centre of
        // that cell. For example, rel (100, 60) at scale 0.5 gives cell (10, 6) and world point
        // (210, 130).
        var grid = new Vector2I((int)(rel.X / _scaleX / 20f), (int)(rel.Y / _scaleY / 20f));
        _player.MoveTo(new Vector2(grid.X * 20 + 10, grid.Y * 20 + 10));
    }

    private void CenterOnScreen()
    {
        CenterOnGameArea();
    }

    private static Texture2D LoadFrame0(string was)
    {
        // Returns null when the asset is invalid. Callers draw fallback shapes instead.
        var asset = ClassicAssetLoader.LoadWas(was);
        if (!asset.Valid) return null;
        return asset.Frames[0, 0];
    }

    public void SetPlayer(PartyLeader leader)
    {
        _player = leader;
    }

    private void BuildCategoryToolbar()
    {
        // A horizontal gap of 10 and a vertical gap of 6, the same values MeasureToolbarHeight
        // assumes.
        _catFlow = ClassicPanelTemplate.HFlow(10, 6);
        _catFlow.Name = "CatFlow";
        _catFlow.MouseFilter = Control.MouseFilterEnum.Pass;
        AddChild(_catFlow);

        _allChk = MakeCatCheckBox("全部", true);
        _allChk.Toggled += OnAllToggled;
        _catFlow.AddChild(_allChk);
        _allChecks.Add(_allChk);

        for (int i = 0; i < 6; i++)
        {
            // idx is copied so that each lambda keeps its own index instead of sharing the loop
            // variable.
            int idx = i;
            var cb = MakeCatCheckBox(CAT_LABELS[i], true);
            cb.Toggled += on => OnCatToggled(idx, on);
            _catChk[i] = cb;
            _catFlow.AddChild(cb);
            _allChecks.Add(cb);
        }
    }

    /// <summary>
    /// Simulates the flow wrapping. The first box in a row only takes its own width, and each later
    /// box adds 10 px plus its width, or starts a new row if it would pass availW. The height is
    /// rows × 28 + (rows - 1) × 6, so two rows give 62.
    /// </summary>
    private float MeasureToolbarHeight(float availW)
    {
        float rowH = 28f;
        float hSep = 10f;
        float vSep = 6f;
        float lineW = 0f;
        int rows = 1;
        foreach (var cb in _allChecks)
        {
            float w = cb.GetCombinedMinimumSize().X;
            if (lineW <= 0.01f)
                lineW = w;
            else if (lineW + hSep + w <= availW)
                lineW += hSep + w;
            else
            {
                rows++;
                lineW = w;
            }
        }
        return rows * rowH + (rows - 1) * vSep;
    }

    private ClassicCheckBox MakeCatCheckBox(string label, bool on)
    {
        var cb = ClassicPanelTemplate.MakeCheckBox(label);
        // Sets the initial state without firing Toggled.
        cb.SetPressedNoSignal(on);
        return cb;
    }

    private void OnAllToggled(bool on)
    {
        // Updates every category and its checkbox without signals, so OnCatToggled does not run
        // six times and flip the "all" box back and forth.
        for (int i = 0; i < _catShown.Length; i++)
        {
            _catShown[i] = on;
            _catChk[i]?.SetPressedNoSignal(on);
        }
        _overlay?.QueueRedraw();
    }

    private void OnCatToggled(int idx, bool on)
    {
        _catShown[idx] = on;
        bool all = true;
        // The "all" box ends up pressed only when every category is shown, and it is set without a
        // signal so OnAllToggled is not triggered.
        for (int i = 0; i < _catShown.Length; i++) if (!_catShown[i]) { all = false; break; }
        _allChk?.SetPressedNoSignal(all);
        _overlay?.QueueRedraw();
    }

    private void UpdateTitleFromScene(int sceneId)
    {
        if (_titleLbl == null || !GodotObject.IsInstanceValid(_titleLbl)) return;
        string name = null;
        // Ids of 0 or below leave the title empty. A positive id with no known name falls back to
        // a label built from the id.
        if (sceneId > 0 && GameData.Instance != null)
            GameData.Instance.TryGetScene(sceneId, out name);
        if (string.IsNullOrWhiteSpace(name))
            name = sceneId > 0 ? $"地图 {sceneId}" : "";
        _titleLbl.Text = name;
    }
}
