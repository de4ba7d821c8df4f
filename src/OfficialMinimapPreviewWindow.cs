using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

[Godot.ScriptPath("res://client/scripts/ui/window/OfficialMinimapPreviewWindow.cs")]
public partial class OfficialMinimapPreviewWindow : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready.
    /// </summary>
    public const int WINDOW_ID = 10;

    private const float SHELL_PAD_X = 12f;
    /// <summary>
    /// Height of the dialog title bar rect set in RelayoutShell.
    /// </summary>
    private const float HEADER_H = 31f;
    /// <summary>
    /// Y offset of the map surface inside the dialog, leaving room for the title bar.
    /// </summary>
    private const float MAP_TOP = 38f;
    private const float TOOLBAR_GAP_Y = 8f;
    private const float BOTTOM_PAD = 10f;
    /// <summary>
    /// Height of one checkbox row. RelayoutShell also uses it as the extra shell width beyond the
    /// map and as the empty hint's left inset.
    /// </summary>
    private const float CHECK_ROW_H = 24f;
    private const float CHECK_GAP_X = 10f;
    private const float CHECK_GAP_Y = 4f;
    /// <summary>
    /// Layer mask sent with every GetViewAsync request and written to the load logs.
    /// </summary>
    private const int GroundNpcLayerMask = 1;
    /// <summary>
    /// Size of the path-dot sprite pool. The pool is created once, on the first successful load,
    /// and _Process never shows more dots than this.
    /// </summary>
    private const int SourceMaxPathPoints = 128;

    private OfficialDialog _dialog;
    private OfficialNineSlice _surface;
    private OfficialFramePlayer _image;
    private OfficialFramePlayer _player;
    private OfficialFramePlayer _target;
    /// <summary>
    /// Every placed marker node, with its category (1 to 6) and task-target flag.
    /// SyncCategoryVisibility and GetVisibleMarkerCount read it, and ClearMarkers frees the nodes.
    /// </summary>
    private readonly List<(Godot.Control Node, int Category, bool TaskTarget)> _markers = new();
    /// <summary>
    /// Labels that follow a live NPC entity. They are a subset of _markers and are cleared together
    /// with it.
    /// </summary>
    private readonly List<LiveOutdoorMarker> _liveMarkers = new();
    private OfficialRichText _emptyHint;
    private OfficialNineSlice _categoryBar;
    private OfficialSelectButton _allCategories;
    /// <summary>
    /// Checkboxes keyed 1 to 6, in the same order as CategoryNames. The "all" checkbox is kept
    /// apart in _allCategories.
    /// </summary>
    private readonly Dictionary<int, OfficialSelectButton> _categoryChecks = new();
    private readonly List<OfficialFramePlayer> _pathPoints = new();
    private OfficialMinimapAssets.Map _map;
    /// <summary>
    /// Scene and first-character id for which the category selections were last read from config.
    /// Setting -1 forces LoadViewAsync to read them again.
    /// </summary>
    private int _selectionSceneId = -1;
    private long _selectionCharacterId = 0;
    /// <summary>
    /// Scene currently shown. It stays -1 until the first load, so the first _Process call on a
    /// visible window starts a load.
    /// </summary>
    private int _sceneId = -1;
    private bool _loading;
    /// <summary>
    /// Set when a load is asked for while another is still running. The running load then drops its
    /// result and starts again in its finally block.
    /// </summary>
    private bool _reloadRequested;
    private string _mapTitle = "小地图";
    /// <summary>
    /// Destination in map-image pixel space (already projected). _Process draws the target sprite
    /// there while it is set.
    /// </summary>
    private Vector2? _destination;
    /// <summary>
    /// Last successful view and the scene it was fetched for. RebuildMarkersFromLiveWorld only
    /// works when _lastViewSceneId matches _sceneId.
    /// </summary>
    private OfficialMinimapViewResponseDto _lastView;
    private int _lastViewSceneId = -1;
    /// <summary>
    /// NPC revision seen by the last marker rebuild. _Process compares it with
    /// NpcManager.WorldNpcRevision to decide whether to rebuild.
    /// </summary>
    private long _lastWorldNpcRevision = -1;
    /// <summary>
    /// Entry i is the caption for category i + 1. The log in SyncCategoryVisibility names them, in
    /// order, as normal, commercial, special, teleport, task and exits.
    /// </summary>
    private static readonly string[] CategoryNames = { "普通", "商业", "特殊", "传送", "任务", "出口" };

    /// <summary>
    /// Top-left corner of the map image inside the surface, taken from the inset X and Y. Every
    /// projected map position is shifted by it.
    /// </summary>
    private Vector2 _imageOffset => OfficialSkinPresets.Vec(
        OfficialMinimapAssets.PcInsets.X, OfficialMinimapAssets.PcInsets.Y);

    // ---------- DataBoundPanel 契约 ----------

    protected override bool ShowTierBorder => false;

    protected override bool ShowTierBackground => false;

    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder,
        StoreField.Quests, StoreField.ContentMinimap
    };

    #region 自建外壳 + 官服小地图图

    /// <summary>
    /// Window flags are set before base._Ready() runs. The dialog shell, map surface, sprites and
    /// toolbar are then built, and the shell gets a placeholder layout until a map loads.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T3_Reference;   // 地图是内容而非边框表面
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();

        // The dialog is the root of all visible content. Its built-in close action goes to
        // OnCloseRequested.
        _dialog = OfficialSkinPresets.InstantiateKit<OfficialDialog>(
            "res://client/scripts/ui/official_kit/OfficialDialog.tscn", "MinimapOfficialDialog");
        _dialog.BindHostPanel(this, OnCloseRequested);
        _dialog.ShellBgFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _dialog.ShellBgStretchFlag = 3;                    // patch9：按边距九宫格展开壳
        _dialog.ShellBgMargins = OfficialSkinPresets.DialogShellPatch;
        _dialog.TitleBarFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        // The TitleBar and TitleHead child nodes may be missing from the dialog scene, so their
        // patch margins are only set when the nodes exist.
        var titleBar = _dialog.GetNodeOrNull<OfficialNineSlice>("TitleBar");
        if (titleBar != null)
        {
            titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
        }
        _dialog.TitleHeadFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        var titleHead = _dialog.GetNodeOrNull<OfficialNineSlice>("TitleHead");
        if (titleHead != null)
        {
            titleHead.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        }
        _dialog.BuiltinCloseFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068");
        _dialog.TitleFontSize = 16;
        _dialog.TitleColorRgb = 0xFFFFFF;
        AddChild(_dialog);

        // Surface that holds the map image, the markers and the dots. It blocks input and receives
        // map clicks through HandleMapInput.
        _surface = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "OfficialSmallMapImage");
        _surface.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596");
        _surface.StretchFlag = 3;
        _surface.PatchMargins = OfficialSkinPresets.DialogContentPatch;
        _surface.TileCenter = true;
        _surface.BlockInput = true;
        _dialog.AddChild(_surface);

        // Created before the player and target sprites so that it is drawn beneath them. Later
        // children of the surface are drawn on top.
        _image = MakeSprite("OfficialMapCanvas");
        // Added to the dialog after the surface, so the hint is drawn above the map area. It is
        // hidden until a load fails or finds no map.
        _emptyHint = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "EmptyMapHint");
        _emptyHint.FontSize = 16;
        _emptyHint.DefaultColorRgb = 0xF5EED8;
        _emptyHint.EdgeColorRgb = 0x1A120B;
        _emptyHint.EdgeLen = 1;
        _emptyHint.AlignMode = (int)HorizontalAlignment.Center;
        _emptyHint.VerticalBoundAlign = (int)VerticalAlignment.Center;
        _emptyHint.MouseFilter = Control.MouseFilterEnum.Ignore;
        _emptyHint.Visible = false;
        _dialog.AddChild(_emptyHint);
        _player = MakeSprite("OfficialPlayerPoint");
        _target = MakeSprite("OfficialTargetPoint");

        _surface.GuiInput += HandleMapInput;

        BuildCategoryToolbar();
        // Placeholder 320x240 layout. The real size comes from the map texture once a load
        // succeeds.
        RelayoutShell(OfficialSkinPresets.Vec(320f, 240f));
        SetMeta("show_in_battle", false);
    }

    /// <summary>
    /// Sprites are children of _surface. Only interactive ones (the exit icons) stop the mouse; the
    /// rest ignore it so clicks reach the surface's map handler.
    /// </summary>
    private OfficialFramePlayer MakeSprite(string name, bool interactive = false)
    {
        var sprite = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn", name);
        sprite.AnimSpec = string.Empty;
        sprite.Loop = false;
        sprite.AutoHideOnFinish = false;
        sprite.FitToBox = true;
        _surface.AddChild(sprite);
        sprite.MouseFilter = interactive ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        return sprite;
    }

    /// <summary>
    /// Any texture that is not an ImageTexture, including null, clears the frames and leaves the
    /// size unchanged. Textures under 16 px on either side turn off FitToBox, and the
    /// RuntimeSlot/Icon children are sized to the texture with Keep stretch, so an 8x8 dot draws at
    /// 8x8 instead of being stretched.
    /// </summary>
    private static void SetSpriteTexture(OfficialFramePlayer sprite, Texture2D tex)
    {
        if (tex is not ImageTexture imageTex)
        {
            sprite.SetRuntimeFrames(Array.Empty<ImageTexture>());
            return;
        }

        var size = imageTex.GetSize();
        sprite.FitToBox = size.X >= 16f && size.Y >= 16f;
        sprite.PlayerSize = size;
        sprite.SetRuntimeFrames(new[] { imageTex });
        sprite.CustomMinimumSize = size;
        sprite.Size = size;
        if (size.X < 16f || size.Y < 16f)
        {
            var icon = sprite.GetNodeOrNull<Control>("RuntimeSlot");
            if (icon != null)
            {
                OfficialSkinPresets.ApplyBox(icon, 0f, 0f, size.X, size.Y);
                var texture = icon.GetNodeOrNull<TextureRect>("Icon");
                if (texture != null)
                {
                    texture.StretchMode = TextureRect.StretchModeEnum.Keep;
                    OfficialSkinPresets.ApplyBox(texture, 0f, 0f, size.X, size.Y);
                }
            }
        }
    }

    /// <summary>
    /// Used for both normal and hover colours. It keeps the label catching the mouse so hover and
    /// click handlers still fire, while the inner display stays non-interactive.
    /// </summary>
    private static void ApplyMarkerColor(OfficialRichText label, int rgb)
    {
        label.DefaultColorRgb = rgb;
        label.MouseFilter = Control.MouseFilterEnum.Stop;
        label.Display?.SetInteractive(false);
    }

    /// <summary>
    /// The node name is "Chk_" plus the caption. The checkbox is refreshed once here so its size is
    /// known before the toolbar is laid out.
    /// </summary>
    private OfficialSelectButton MakeCategoryCheck(string caption)
    {
        var check = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
            "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", "Chk_" + caption);
        check.IndicatorFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        check.IndicatorSize = OfficialSkinPresets.Vec(18, 18);
        check.BtnLeftWidth = 20;
        check.LabelGap = 3;
        check.FontSize = 16;
        check.TextColorRgb = 0xF5EED8;
        check.EdgeColorRgb = 0x1A120B;
        check.EdgeLen = 1;
        check.CaptionText = caption;
        check.RefreshAll();
        return check;
    }

    /// <summary>
    /// The toolbar holds the "all" checkbox first and then six category checkboxes. Its mouse
    /// filter is Pass so that clicks on the gaps between checkboxes are not swallowed.
    /// </summary>
    private void BuildCategoryToolbar()
    {
        _categoryBar = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "OfficialNpcCategories");
        _categoryBar.FramePaths = Array.Empty<string>();
        _categoryBar.StretchFlag = 0;
        _categoryBar.BlockInput = false;
        _dialog.AddChild(_categoryBar);
        _categoryBar.MouseFilter = Control.MouseFilterEnum.Pass;

        _allCategories = MakeCategoryCheck("全部");
        _allCategories.SelectionChanged += SetAllCategories;
        _categoryBar.AddChild(_allCategories);
        for (int i = 0; i < CategoryNames.Length; i++)
        {
            // A fresh local on each pass, so every handler captures its own category number and
            // not the shared loop counter.
            int category = i + 1;
            var check = MakeCategoryCheck(CategoryNames[i]);
            check.SelectionChanged += _ =>
            {
                SyncCategoryVisibility();
                // Only categories 1 to 5 are written to config. Exits (6) are always set back to
                // checked by LoadCategorySelections.
                if (category <= 5)
                {
                    SaveCategorySelections();
                }
            };
            _categoryChecks.Add(category, check);
            _categoryBar.AddChild(check);
        }
    }

    /// <summary>
    /// Flow layout: each checkbox is at least 52 px wide and wraps to a new row (28 px lower) when
    /// it would overflow. With availWidth 280 and 60 px checks, four fit on a row (x = 0, 70, 140,
    /// 210) and the fifth wraps, so seven checks take two rows and the method returns 28 + 24 = 52.
    /// </summary>
    private float LayoutCategoryToolbar(float availWidth)
    {
        float x = 0f;
        float y = 0f;
        foreach (var child in _categoryBar.GetChildren())
        {
            if (child is not OfficialSelectButton check)
            {
                continue;
            }

            check.RefreshAll();
            float w = Mathf.Max(52, check.Size.X);
            // The x > 0 test means a checkbox wider than the whole bar still takes the first slot
            // of a row instead of leaving an empty row.
            if (x > 0 && x + w > availWidth)
            {
                x = 0;
                y += 28;
            }
            OfficialSkinPresets.ApplyBox(check, x, y, w, CHECK_ROW_H);
            x += w + CHECK_GAP_X;
        }

        return y + CHECK_ROW_H;
    }

    /// <summary>
    /// Sizes the whole window around the map surface, which is at least 280x180. For a 400x300
    /// surface, the map sits at (12, 38), the toolbar starts at y = 38 + 300 + 8 = 346, the shell
    /// is 424 wide, and its height is 346 + toolbar height + 10.
    /// </summary>
    private void RelayoutShell(Vector2 mapSurfaceSize)
    {
        float w = Mathf.Max(280f, mapSurfaceSize.X);
        float h = Mathf.Max(180f, mapSurfaceSize.Y);
        float innerW = w;
        float innerH = h;
        float shellW = innerW + CHECK_ROW_H;

        OfficialSkinPresets.ApplyBox(_surface, SHELL_PAD_X, MAP_TOP, innerW, innerH);
        _surface.RefreshVisual();
        OfficialSkinPresets.ApplyBox(_emptyHint, CHECK_ROW_H, MAP_TOP, innerW - CHECK_ROW_H, innerH);
        _emptyHint.BoundHeight = innerH;
        _emptyHint.RefreshText();
        float toolbarH = LayoutCategoryToolbar(innerW);
        float toolbarBaseY = MAP_TOP + innerH + TOOLBAR_GAP_Y;
        OfficialSkinPresets.ApplyBox(_categoryBar, SHELL_PAD_X, toolbarBaseY, innerW, toolbarH);
        float shellH = toolbarBaseY + toolbarH + BOTTOM_PAD;
        // Because shellW is at least 304, the upper bound is at least 244, so this always gives
        // 216.
        float titleHeadW = Mathf.Clamp(216f, 160f, shellW - 60f);

        OfficialSkinPresets.ApplyBox(_dialog, 0f, 0f, shellW, shellH);
        _dialog.TitleBarRect = new Rect2(0, 0, shellW, HEADER_H);
        _dialog.TitleHeadRect = new Rect2((shellW - titleHeadW) * 0.5f, 0f, titleHeadW, 27f);
        _dialog.TitleTextRect = new Rect2(28f, 4f, shellW - 56f, 22f);
        _dialog.BuiltinCloseRect = new Rect2(shellW - 26f, 6f, 18f, 18f);
        _dialog.WindowTitle = _mapTitle;
        _dialog.RefreshShell();
        // The panel's own size follows the shell, so dragging and hit tests cover the whole
        // dialog.
        CustomMinimumSize = OfficialSkinPresets.Vec(shellW, shellH);
        Size = OfficialSkinPresets.Vec(shellW, shellH);
        SyncBackgroundNow();
    }

    /// <summary>
    /// A right click anywhere inside the window closes it and marks the event handled, so the click
    /// does not reach other handlers. Any open tooltip is hidden first.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (Visible
            && @event is InputEventMouseButton mb
            && mb.ButtonIndex == MouseButton.Right
            && mb.Pressed
            && GetGlobalRect().HasPoint(mb.GlobalPosition))
        {
            TooltipManager.Instance?.HideTooltip();
            GetViewport()?.SetInputAsHandled();
            OnCloseRequested();
            return;
        }

        base._Input(@event);
    }

    /// <summary>
    /// Clearing _selectionSceneId makes the next load read the category selections again. Clearing
    /// _destination removes the old target marker.
    /// </summary>
    public override void OnOpened()
    {
        _selectionSceneId = -1;
        _destination = null;
        base.OnOpened();
        CenterOnGameArea();
    }

    public override void OnClosed()
    {
        TooltipManager.Instance?.HideTooltip();
        base.OnClosed();
    }

    /// <summary>
    /// Fire-and-forget reload. It runs only while visible and after _Ready has created the surface.
    /// </summary>
    protected override void Refresh()
    {
        if (Visible && _surface is not null)
        {
            _ = LoadViewAsync();
        }
    }

    /// <summary>
    /// Shared by all instances. It is true after a save had to use the fallback path, and it breaks
    /// ties when both config files carry the same saved stamp.
    /// </summary>
    private static bool _preferFallbackCategorySettings;
    /// <summary>
    /// Last saved stamp, kept so each save writes a strictly larger value even when the clock has
    /// not moved forward.
    /// </summary>
    private static long _lastCategorySettingsSavedTicks;
    private const string CategorySettingsSection = "Setting";
    private const string FallbackCategorySettingsPath = "user://client_config.cfg";
    private const string CategorySettingsSavedTicksKey = "smallmap_saved_ticks";

    /// <summary>
    /// Reads both files to choose one, then loads the chosen file into settings. If neither file
    /// loads, the method returns FileNotFound, reports the primary path and leaves settings
    /// unchanged. When both load, the larger saved-ticks value wins. On a tie (for example both
    /// missing the key and reading 0), the fallback wins if the shared flag is set or the fallback
    /// was modified later. An empty fallbackPath is never tried.
    /// </summary>
    public static Godot.Error LoadConfigFileWithFallback(
        Godot.ConfigFile settings,
        string primaryPath,
        string fallbackPath,
        out string loadedPath)
    {
        using var primary = new Godot.ConfigFile();
        using var fallback = new Godot.ConfigFile();
        bool primaryLoaded = primary.Load(primaryPath) == Godot.Error.Ok;
        bool fallbackLoaded = !string.IsNullOrEmpty(fallbackPath)
            && fallback.Load(fallbackPath) == Godot.Error.Ok;
        if (!primaryLoaded && !fallbackLoaded)
        {
            loadedPath = primaryPath;
            return Godot.Error.FileNotFound;
        }

        string selectedPath;
        if (primaryLoaded && fallbackLoaded)
        {
            long primaryTicks = (long)primary.GetValue(
                CategorySettingsSection, CategorySettingsSavedTicksKey, 0L);
            long fallbackTicks = (long)fallback.GetValue(
                CategorySettingsSection, CategorySettingsSavedTicksKey, 0L);
            if (fallbackTicks > primaryTicks)
            {
                selectedPath = fallbackPath;
            }
            else if (primaryTicks > fallbackTicks)
            {
                selectedPath = primaryPath;
            }
            else
            {
                ulong primaryModified = Godot.FileAccess.GetModifiedTime(primaryPath);
                ulong fallbackModified = Godot.FileAccess.GetModifiedTime(fallbackPath);
                selectedPath = _preferFallbackCategorySettings
                    || fallbackModified > primaryModified
                    ? fallbackPath
                    : primaryPath;
            }
        }
        else
        {
            selectedPath = fallbackLoaded ? fallbackPath : primaryPath;
        }

        loadedPath = selectedPath;
        return settings.Load(selectedPath);
    }

    /// <summary>
    /// Missing keys read as 0, which means unchecked, and the load result is ignored, so a missing
    /// file leaves every saved category off. Categories 1 to 4 are stored per scene, while the task
    /// category uses a single key for all scenes.
    /// </summary>
    private void LoadCategorySelections(int sceneId)
    {
        using var settings = new Godot.ConfigFile();
        string primaryPath = AssetPaths.ClientData("client_config.cfg");
        // PC 端仍沿用官服小地图的运行时设置 Key 和 `0/1` 整数形态。
        LoadConfigFileWithFallback(settings, primaryPath, FallbackCategorySettingsPath, out _);
        var characters = ClientStore.Instance.Characters;
        // When the first character is below level 10, category 1 is forced on whatever the stored
        // value is.
        bool liteRule = characters.Count > 0
                        && characters[0].Level < 10;
        for (int category = 1; category <= 4; category++)
        {
            bool storedEnabled = (int)settings.GetValue(
                    CategorySettingsSection, $"smallmapselect_{sceneId}_{category}", 0) != 0;
            _categoryChecks[category].IsSelected = storedEnabled || (category == 1 && liteRule);
        }
        _categoryChecks[5].IsSelected = (int)settings.GetValue(
            CategorySettingsSection, "maptaskselect", 0) != 0;
        // Exits are not persisted and are turned on on every load.
        _categoryChecks[6].IsSelected = true;
        _selectionSceneId = sceneId;
        // Recording the scene and the first character id stops LoadViewAsync from reading config
        // again until one of them changes.
        _selectionCharacterId = characters.FirstOrDefault()?.Id ?? 0;
        SyncCategoryVisibility();
    }

    /// <summary>
    /// Applies to all six categories, exits included. The visibility and the saved selections are
    /// then updated.
    /// </summary>
    private void SetAllCategories(bool selected)
    {
        foreach (var check in _categoryChecks.Values)
        {
            check.IsSelected = selected;
        }

        SyncCategoryVisibility();
        SaveCategorySelections();
    }

    /// <summary>
    /// The "all" checkbox mirrors whether every one of the six categories is checked. A marker is
    /// shown when its own category is checked, or when it is a task target and category 5 is
    /// checked; in that case a text label also takes category 5's colour. Exit icons are not rich
    /// text, so they are only shown or hidden.
    /// </summary>
    private void SyncCategoryVisibility()
    {
        bool all = true;
        foreach (var check in _categoryChecks.Values)
        {
            all &= check.IsSelected;
        }

        _allCategories.IsSelected = all;
        bool taskUses5 = _categoryChecks[5].IsSelected;
        foreach (var marker in _markers)
        {
            bool taskHighlight = marker.TaskTarget && taskUses5;
            marker.Node.Visible = _categoryChecks[marker.Category].IsSelected || taskHighlight;
            if (marker.Node is OfficialRichText label)
            {
                int colorCategory = taskHighlight ? 5 : marker.Category;
                ApplyMarkerColor(label,
                    OfficialMinimapAssets.MarkerColorRgb(colorCategory));
            }
        }

        // 诊断：每次分类勾选变化打印当前各类开关
        GameLog.D($"[OfficialMinimap·Categories] map={_sceneId} all={all} normal={_categoryChecks[1].IsSelected} commercial={_categoryChecks[2].IsSelected} special={_categoryChecks[3].IsSelected} teleport={_categoryChecks[4].IsSelected} task={taskUses5} exits={_categoryChecks[6].IsSelected}");
    }

    /// <summary>
    /// The saved stamp is max(now, last + 1), so two saves in the same tick get T and T + 1. The
    /// primary directory is created with System.IO, and errors or exceptions there fall through to
    /// saving at the fallback path. The shared flag records which path last saved successfully.
    /// Errors from the fallback save are returned, not caught.
    /// </summary>
    public static Godot.Error SaveConfigFileWithDirAndFallback(
        Godot.ConfigFile settings,
        string primaryPath,
        string fallbackPath,
        out string actualPath)
    {
        long savedTicks = Math.Max(
            System.DateTime.UtcNow.Ticks, _lastCategorySettingsSavedTicks + 1);
        _lastCategorySettingsSavedTicks = savedTicks;
        settings.SetValue(
            CategorySettingsSection, CategorySettingsSavedTicksKey, savedTicks);
        actualPath = primaryPath;
        try
        {
            var primaryDir = System.IO.Path.GetDirectoryName(primaryPath);
            if (!string.IsNullOrEmpty(primaryDir))
            {
                System.IO.Directory.CreateDirectory(primaryDir);
            }
            var primaryError = settings.Save(primaryPath);
            if (primaryError == Godot.Error.Ok)
            {
                _preferFallbackCategorySettings = false;
                return Godot.Error.Ok;
            }
            GameLog.W($"[OfficialMinimap·CategorySettings] 便携路径写盘失败({primaryError})，回退 {fallbackPath}: {primaryPath}");
        }
        catch (System.Exception ex)
        {
            GameLog.W($"[OfficialMinimap·CategorySettings] 建目录或写盘异常({ex.Message})，回退 {fallbackPath}: {primaryPath}");
        }
        actualPath = fallbackPath;
        var fallbackError = settings.Save(fallbackPath);
        if (fallbackError == Godot.Error.Ok)
        {
            _preferFallbackCategorySettings = true;
        }
        return fallbackError;
    }

    /// <summary>
    /// The existing file is loaded first so that keys for other scenes and other settings in the
    /// section are kept when the file is rewritten. Values are stored as 0/1 integers under the
    /// current _sceneId.
    /// </summary>
    private void SaveCategorySelections()
    {
        using var settings = new Godot.ConfigFile();
        string primaryPath = AssetPaths.ClientData("client_config.cfg");
        LoadConfigFileWithFallback(settings, primaryPath, FallbackCategorySettingsPath, out _);
        for (int category = 1; category <= 4; category++)
        {
            settings.SetValue(
                CategorySettingsSection,
                $"smallmapselect_{_sceneId}_{category}",
                _categoryChecks[category].IsSelected ? 1 : 0);
        }
        settings.SetValue(
            CategorySettingsSection,
            "maptaskselect",
            _categoryChecks[5].IsSelected ? 1 : 0);
        var saveError = SaveConfigFileWithDirAndFallback(
            settings, primaryPath, FallbackCategorySettingsPath, out string actualPath);
        GameLog.D($"[OfficialMinimap·CategorySettings] map={_sceneId} save={saveError} path={actualPath}");
    }

    /// <summary>
    /// Only one load runs at a time. A call made during a load just sets _reloadRequested, and the
    /// finally block starts one new load if the window is still visible. A result that comes back
    /// after a reload request or a scene change is discarded.
    /// </summary>
    private async Task LoadViewAsync()
    {
        if (_loading)
        {
            _reloadRequested = true;
            GameLog.D($"[OfficialMinimap·Reload] queued map={_sceneId} mask={GroundNpcLayerMask}");
            return;
        }

        _loading = true;
        _reloadRequested = false;
        try
        {
            int sceneId = SceneManager.Instance.CurrentSceneId;
            // A scene change drops the old destination and the cached view, so markers from the
            // previous scene cannot be rebuilt against the new map.
            if (_sceneId != sceneId)
            {
                _destination = null;
                _lastView = null;
                _lastViewSceneId = -1;
            }
            _sceneId = sceneId;
            _mapTitle = GameData.Instance.TryGetScene(sceneId, out string sceneName)
                && !string.IsNullOrWhiteSpace(sceneName) ? sceneName : $"场景 {sceneId}";
            // Old markers are removed before the await, so the map never shows the previous
            // scene's labels while the request is pending.
            ClearMarkers();
            // Category selections are read again only when the scene or the first character's id
            // differs from the last read.
            if (_selectionSceneId != sceneId || _selectionCharacterId !=
                (ClientStore.Instance.Characters.FirstOrDefault()?.Id ?? 0))
            {
                LoadCategorySelections(sceneId);
            }

            var service = ServiceLocator.Get<IOfficialMinimapService>();
            var view = await service.GetViewAsync(sceneId, GroundNpcLayerMask);
            if (_reloadRequested || sceneId != SceneManager.Instance.CurrentSceneId)
            {
                return;
            }

            // 服务端下发了原图资产时先应用到本地，再按场景加载图数据。
            if (view is { Success: true, MinimapAsset: not null })
            {
                OfficialMinimapAssets.ApplyServerAsset(view.MinimapAsset);
            }

            var map = OfficialMinimapAssets.LoadMap(sceneId);
            _map = map;
            // A missing texture or a failed view shows the hint in a fixed 320x220 shell and hides
            // all dots. Markers were already cleared above.
            if (map is null || map.Texture is null || view is null || !view.Success)
            {
                SetSpriteTexture(_image, null);
                _player.Hide();
                _target.Hide();
                foreach (var point in _pathPoints)
                {
                    point.Hide();
                }
                _emptyHint.Visible = true;
                _emptyHint.SetContent("该场景未提供官服小地图原图");
                RelayoutShell(OfficialSkinPresets.Vec(320f, 220f));
                CenterOnGameArea();
                return;
            }
            _emptyHint.Visible = false;

            _image.Position = _imageOffset;
            SetSpriteTexture(_image, map.Texture);
            // The surface size is the texture size plus the left/right and top/bottom insets, so
            // the image fits inside the frame at _imageOffset.
            var mapSurfaceSize = map.Texture.GetSize() + OfficialSkinPresets.Vec(
                OfficialMinimapAssets.PcInsets.X + OfficialMinimapAssets.PcInsets.Z,
                OfficialMinimapAssets.PcInsets.Y + OfficialMinimapAssets.PcInsets.W);
            RelayoutShell(mapSurfaceSize);

            SetSpriteTexture(_player, OfficialMinimapAssets.LoadSprite("point").Item1);
            SetSpriteTexture(_target, OfficialMinimapAssets.LoadSprite("target").Item1);
            _player.Show();
            // The target stays hidden here. _Process shows it once _destination is set.
            _target.Hide();
            // The path-dot pool is filled only once, on the first successful load, and is reused
            // afterwards.
            if (_pathPoints.Count == 0)
            {
                var (pathTexture, _) = OfficialMinimapAssets.LoadSprite("wpoint");
                for (int i = 0; i < SourceMaxPathPoints; i++)
                {
                    var point = MakeSprite("OfficialPathPoint_" + i.ToString());
                    SetSpriteTexture(point, pathTexture);
                    point.Hide();
                    _pathPoints.Add(point);
                }
            }
            CenterOnGameArea();

            // The view is cached before the rebuild because RebuildMarkersFromLiveWorld reads
            // _lastView and _lastViewSceneId and does nothing without them.
            _lastView = view;
            _lastViewSceneId = sceneId;
            RebuildMarkersFromLiveWorld();
            GameLog.D($"[OfficialMinimap·Preview] map={sceneId} title={_mapTitle} mask={GroundNpcLayerMask} markers={_markers.Count} server_markers={view.Markers.Count} native={map.Texture.GetSize()}");
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported through the hint. The finally block still
            // clears _loading.
            GameLog.E("[OfficialMinimap·Preview] " + ex);
            _emptyHint.Visible = true;
            _emptyHint.SetContent("官服小地图加载失败，详情已记录");
        }
        finally
        {
            _loading = false;
            if (_reloadRequested && Visible)
            {
                _ = LoadViewAsync();
            }
        }
    }

    /// <summary>
    /// Each node is detached before QueueFree so it leaves the surface's child list at once, and
    /// later child counts and reordering do not include it.
    /// </summary>
    private void ClearMarkers()
    {
        foreach (var marker in _markers)
        {
            if (marker.Node.GetParent() == _surface)
            {
                _surface.RemoveChild(marker.Node);
            }
            marker.Node.QueueFree();
        }
        _markers.Clear();
        _liveMarkers.Clear();
    }

    /// <summary>
    /// Synchronous version of the load that uses a view supplied by the caller and does not use the
    /// service or SceneManager. It hides the player and target and does not read category
    /// selections from config or fill the path-dot pool.
    /// </summary>
    public void ApplySnapshotForPreview(int sceneId, OfficialMinimapViewResponseDto view, string titleOverride = null)
    {
        _sceneId = sceneId;
        _mapTitle = !string.IsNullOrWhiteSpace(titleOverride)
            ? titleOverride
            : (GameData.Instance?.TryGetScene(sceneId, out string sceneName) == true
                && !string.IsNullOrWhiteSpace(sceneName)
                    ? sceneName
                    : $"场景 {sceneId}");
        // 预览同样先应用服务端下发的原图资产。
        if (view is { Success: true, MinimapAsset: not null })
        {
            OfficialMinimapAssets.ApplyServerAsset(view.MinimapAsset);
        }
        var map = OfficialMinimapAssets.LoadMap(sceneId);
        _map = map;
        if (map?.Texture is null || view is null || !view.Success)
        {
            SetSpriteTexture(_image, null);
            _emptyHint.Visible = true;
            _emptyHint.SetContent("该场景未提供官服小地图原图");
            RelayoutShell(OfficialSkinPresets.Vec(320f, 220f));
            return;
        }

        _emptyHint.Visible = false;
        _image.Position = _imageOffset;
        SetSpriteTexture(_image, map.Texture);
        var mapSurfaceSize = map.Texture.GetSize() + OfficialSkinPresets.Vec(
            OfficialMinimapAssets.PcInsets.X + OfficialMinimapAssets.PcInsets.Z,
            OfficialMinimapAssets.PcInsets.Y + OfficialMinimapAssets.PcInsets.W);
        RelayoutShell(mapSurfaceSize);
        _player.Hide();
        _target.Hide();
        _lastView = view;
        _lastViewSceneId = sceneId;
        RebuildMarkersFromLiveWorld();
        SyncCategoryVisibility();
    }

    /// <summary>
    /// Sets one category directly and then updates visibility. The selection is not saved to
    /// config. Unknown category numbers are ignored.
    /// </summary>
    public void SetCategorySelectionForTest(int category, bool selected)
    {
        if (_categoryChecks.TryGetValue(category, out var check))
        {
            check.IsSelected = selected;
        }
        SyncCategoryVisibility();
    }

    /// <summary>
    /// Counts visible markers, exit icons included. With onlyTaskTargets it counts only visible
    /// task targets, and only while category 5 is checked.
    /// </summary>
    public int GetVisibleMarkerCount(bool onlyTaskTargets = false)
    {
        // 任务类别(5)覆盖所有带 IsTaskTarget 的标记
        bool taskUses5 = _categoryChecks.TryGetValue(5, out var taskCheck)
            && taskCheck.IsSelected;
        int count = 0;
        foreach (var marker in _markers)
        {
            if (!marker.Node.Visible)
            {
                continue;
            }
            if (!onlyTaskTargets || (marker.TaskTarget && taskUses5))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The revision is recorded first, so an early return still stops _Process from calling this
    /// every frame. With no active NpcManager scene matching the map, every server marker is placed
    /// at its fixed position.
    /// </summary>
    private void RebuildMarkersFromLiveWorld()
    {
        ClearMarkers();
        _lastWorldNpcRevision = NpcManager.WorldNpcRevision;
        if (_map is null || _lastView is null || _lastViewSceneId != _sceneId)
        {
            return;
        }

        NpcManager npcManager = NpcManager.Instance;
        if (npcManager is null || !npcManager.HasActiveScene || npcManager.ActiveSceneId != _sceneId)
        {
            foreach (var style in _lastView.Markers)
            {
                AddMarker(style);
            }
        }
        else
        {
            var reusableStyles = new List<OfficialMinimapMarkerDto>();
            var outdoorScenarioByNpc = new Dictionary<string, OfficialMinimapMarkerDto>(StringComparer.Ordinal);
            foreach (var style in _lastView.Markers)
            {
                // Child-scene entrances, indoor markers and category-5 task targets with no NPC id
                // and no spawn id are placed at their server position right away.
                if (style.IsChildSceneEntrance || style.IsIndoor
                    || (style.Category == 5 && style.IsTaskTarget
                        && style.NpcId <= 0
                        && string.IsNullOrEmpty(style.SpawnId)))
                {
                    AddMarker(style);
                }
                else if (!string.IsNullOrEmpty(style.SpawnId))
                {
                    // Spawn-keyed styles are looked up by spawn id. If two styles share a spawn
                    // id, the later one replaces the earlier.
                    outdoorScenarioByNpc[style.SpawnId] = style;
                }
                else
                {
                    // The remaining styles are matched to live NPCs below. A style that no visible
                    // live entity matches gets no label.
                    reusableStyles.Add(style);
                }
            }

            // Indices of styles already claimed, so each style is attached to at most one entity.
            var matched = new HashSet<int>();
            foreach (var entity in npcManager.Entities)
            {
                if (entity is null || !GodotObject.IsInstanceValid(entity.Node) || !entity.Node.Visible)
                {
                    continue;
                }
                int styleIndex = MatchOutdoorMarkerStyle(reusableStyles, matched, entity);
                if (styleIndex >= 0)
                {
                    matched.Add(styleIndex);
                    AddMarker(reusableStyles[styleIndex], entity);
                }
            }
            var matchedOutdoorSpawns = new HashSet<string>(StringComparer.Ordinal);
            var visibleOutdoorSpawns = ContentSpawnManager.Instance?.GetVisibleSceneEntities(_sceneId);
            if (visibleOutdoorSpawns is not null)
            {
                foreach (var spawn in visibleOutdoorSpawns)
                {
                    matchedOutdoorSpawns.Add(spawn.SpawnId);
                    // A visible spawn with no server style gets a category-5 marker at the spawn's
                    // current grid cell, with the display position equal to the official one.
                    if (!outdoorScenarioByNpc.TryGetValue(spawn.SpawnId, out OfficialMinimapMarkerDto style))
                    {
                        var officialPos = WorldToOfficialGrid(_map, spawn.Entity.CurrentWorldPosition);
                        style = new OfficialMinimapMarkerDto
                        {
                            Name = spawn.Name,
                            Category = 5,
                            OfficialX = officialPos.X,
                            OfficialY = officialPos.Y,
                            DisplayX = officialPos.X,
                            DisplayY = officialPos.Y,
                            SpawnId = spawn.SpawnId
                        };
                    }
                    AddMarker(style, spawn.Entity);
                }
            }
            // Server spawn styles whose spawn is not visible right now are still shown, at their
            // fixed position.
            foreach (var pair in outdoorScenarioByNpc)
            {
                if (!matchedOutdoorSpawns.Contains(pair.Key))
                {
                    AddMarker(pair.Value);
                }
            }
        }

        Vector3I[] exits = OfficialMinimapAssets.ExitMarkers(_sceneId).ToArray();
        foreach (var exit in exits)
        {
            AddExit(exit);
        }
        foreach (var transfer in ContentPlayer.MinimapTransfers(_sceneId))
        {
            Vector2 pos = transfer.Item1;
            // Transfer positions are converted to grid cells of 20 world units with no Y flip,
            // e.g. (130, 47) becomes (6, 2). A transfer is skipped when an asset exit already uses
            // that cell.
            Vector2I grid = new Vector2I((int)(pos.X / 20), (int)(pos.Y / 20));
            if (!exits.Any(exit => exit.X == grid.X && exit.Y == grid.Y))
            {
                AddExit(new Vector3I(grid.X, grid.Y, 0), transfer.Item2);
            }
        }
        // The player and target sprites are moved to the end of the surface's children so they are
        // drawn above the newly added labels.
        _surface.MoveChild(_player, _surface.GetChildCount() - 1);
        _surface.MoveChild(_target, _surface.GetChildCount() - 1);
    }

    /// <summary>
    /// For an entity with a non-zero id, the first unclaimed style with that NpcId wins. Otherwise,
    /// or if no id matches, the nearest unclaimed style with exactly the same name wins, compared
    /// by squared grid distance. The method returns -1 when nothing matches.
    /// </summary>
    private int MatchOutdoorMarkerStyle(List<OfficialMinimapMarkerDto> styles, HashSet<int> matched, NpcManager.NpcEntity entity)
    {
        if (entity.Data.Id != 0)
        {
            for (int i = 0; i < styles.Count; i++)
            {
                if (!matched.Contains(i) && styles[i].NpcId == entity.Data.Id)
                {
                    return i;
                }
            }
        }

        (double x, double y) = WorldToOfficialGrid(_map, entity.CurrentWorldPosition);
        int result = -1;
        double best = double.MaxValue;
        for (int i = 0; i < styles.Count; i++)
        {
            if (matched.Contains(i)
                || !string.Equals(styles[i].Name, entity.Data.Name, StringComparison.Ordinal))
            {
                continue;
            }
            double dx = styles[i].OfficialX - x;
            double dy = styles[i].OfficialY - y;
            double dist = dx * dx + dy * dy;
            if (dist < best)
            {
                best = dist;
                result = i;
            }
        }
        return result;
    }

    /// <summary>
    /// Converts world pixels to grid cells of 20 units and flips Y so row 0 is the bottom. With
    /// WorldHeight 2000, world (100, 300) gives (5, 100 - 15 - 1) = (5, 84).
    /// </summary>
    private static (double X, double Y) WorldToOfficialGrid(OfficialMinimapAssets.Map map, Vector2 worldPos)
    {
        return (
            worldPos.X / 20.0,
            map.WorldHeight / 20.0 - worldPos.Y / 20.0 - 1.0);
    }

    /// <summary>
    /// Centres the label horizontally on the projected point, with its top edge on the point.
    /// Before the first layout the size is 0, so the minimum size gives the width.
    /// </summary>
    private Vector2 MarkerLabelPosition(OfficialRichText label, double displayX, double displayY)
    {
        float labelWidth = label.Size.X > 0 ? label.Size.X : label.GetCombinedMinimumSize().X;
        return _imageOffset
            + OfficialMinimapAssets.Project(_map, displayX, displayY)
            - OfficialSkinPresets.Vec(labelWidth * 0.5f, 0);
    }

    /// <summary>
    /// If any tracked entity is gone or hidden, the method rebuilds all markers and returns at
    /// once, because the rebuild replaces _liveMarkers. Labels move only when the entity has moved
    /// more than 0.01 grid cells.
    /// </summary>
    private void SyncLiveMarkerPositions()
    {
        for (int i = 0; i < _liveMarkers.Count; i++)
        {
            LiveOutdoorMarker marker = _liveMarkers[i];
            if (marker.Entity is null
                || !GodotObject.IsInstanceValid(marker.Entity.Node)
                || !marker.Entity.Node.Visible)
            {
                RebuildMarkersFromLiveWorld();
                return;
            }
            (double x, double y) = WorldToOfficialGrid(_map, marker.Entity.CurrentWorldPosition);
            if (Math.Abs(x - marker.LastOfficialX) > 0.01
                || Math.Abs(y - marker.LastOfficialY) > 0.01)
            {
                marker.LastOfficialX = x;
                marker.LastOfficialY = y;
                marker.Label.Position = MarkerLabelPosition(
                    marker.Label,
                    x + marker.OffsetX,
                    y + marker.OffsetY);
            }
        }
    }

    /// <summary>
    /// Offsets are the server's display position minus its official position. They keep a moving
    /// NPC's label at the same relative place the server gave it.
    /// </summary>
    private sealed class LiveOutdoorMarker
    {
        public OfficialRichText Label;
        public NpcManager.NpcEntity Entity;
        public double OffsetX;
        public double OffsetY;
        public double LastOfficialX;
        public double LastOfficialY;
    }

    /// <summary>
    /// The sprite pivot is subtracted so the pivot lands on the exit cell. A left click navigates
    /// to that cell. The tooltip shows the given label, or else the scene name for exit.Z, or the
    /// raw number when no name is found.
    /// </summary>
    private void AddExit(Vector3I exit, string label = null)
    {
        var (tex, pivot) = OfficialMinimapAssets.LoadSprite("mapjumpoint");
        var icon = MakeSprite($"OfficialExit_{exit.X}_{exit.Y}", true);
        SetSpriteTexture(icon, tex);
        icon.Position = _imageOffset + OfficialMinimapAssets.Project(_map, exit.X, exit.Y) - pivot;
        icon.GuiInput += input =>
        {
            if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && button.Pressed)
            {
                Navigate(exit.X, exit.Y);
                icon.AcceptEvent();
            }
        };
        icon.MouseEntered += () =>
        {
            string text = label ?? (GameData.Instance.TryGetScene(exit.Z, out string name) ? name : exit.Z.ToString());
            TooltipManager.Instance?.Show(ItemTooltipFactory.Info(text, ""), icon.GetGlobalRect());
        };
        icon.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        // Exits always use category 6 and are never task targets.
        _markers.Add((icon, 6, false));
        icon.Visible = _categoryChecks[6].IsSelected;
    }

    /// <summary>
    /// The displayed name prefers the live entity's current name, and indoor markers are wrapped in
    /// parentheses. The tooltip uses the unwrapped name.
    /// </summary>
    private void AddMarker(OfficialMinimapMarkerDto marker, NpcManager.NpcEntity liveEntity = null)
    {
        string rawName = liveEntity is not null && !string.IsNullOrEmpty(liveEntity.CurrentDisplayName)
            ? liveEntity.CurrentDisplayName
            : marker.Name;
        string name = marker.IsIndoor ? $"({rawName})" : rawName;
        bool taskChecked = _categoryChecks[5].IsSelected;
        // 任务目标按任务类别(5)着色与显隐
        int markerCategory = marker.IsTaskTarget && taskChecked ? 5 : marker.Category;
        // The node name comes from the spawn id, else the NPC id, else the source index when the
        // NPC id is 0.
        string nodeName = !string.IsNullOrEmpty(marker.SpawnId)
            ? "OfficialSpawn_" + marker.SpawnId
            : "OfficialNpc_" + (marker.NpcId != 0 ? marker.NpcId : marker.SourceIndex).ToString();
        var label = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            nodeName);
        label.FontSize = 16;
        label.SingleLine = true;
        label.AutoWidth = true;
        label.Interactive = false;
        label.DefaultColorRgb = OfficialMinimapAssets.MarkerColorRgb(markerCategory);
        label.EdgeColorRgb = 0x1A120B;
        label.EdgeLen = 1;
        label.ContentText = name;
        _surface.AddChild(label);
        label.MouseFilter = Control.MouseFilterEnum.Stop;
        LiveOutdoorMarker trackedOutdoorMarker = null;
        // A live-tracked label is placed at the entity's current cell plus the server's display
        // offset, and it is registered so SyncLiveMarkerPositions can move it.
        if (liveEntity is not null)
        {
            (double x, double y) = WorldToOfficialGrid(_map, liveEntity.CurrentWorldPosition);
            double offsetX = marker.DisplayX - marker.OfficialX;
            double offsetY = marker.DisplayY - marker.OfficialY;
            label.Position = MarkerLabelPosition(label, x + offsetX, y + offsetY);
            trackedOutdoorMarker = new LiveOutdoorMarker
            {
                Label = label,
                Entity = liveEntity,
                OffsetX = offsetX,
                OffsetY = offsetY,
                LastOfficialX = x,
                LastOfficialY = y
            };
            _liveMarkers.Add(trackedOutdoorMarker);
        }
        else
        {
            label.Position = MarkerLabelPosition(label, marker.DisplayX, marker.DisplayY);
        }
        // Hover colours are worked out from the checkbox state at the moment of hovering, so they
        // follow later changes to category 5.
        label.MouseEntered += () =>
        {
            int colorCategory = marker.IsTaskTarget && _categoryChecks[5].IsSelected
                ? 5
                : marker.Category;
            ApplyMarkerColor(label,
                OfficialMinimapAssets.MarkerColorRgb(colorCategory, hovered: true));
            TooltipManager.Instance?.Show(
                ItemTooltipFactory.Info(rawName, marker.Description), label.GetGlobalRect());
        };
        label.MouseExited += () =>
        {
            int colorCategory = marker.IsTaskTarget && _categoryChecks[5].IsSelected
                ? 5
                : marker.Category;
            ApplyMarkerColor(label,
                OfficialMinimapAssets.MarkerColorRgb(colorCategory));
            TooltipManager.Instance?.HideTooltip();
        };
        // A click on a marker that points into another scene navigates to that scene's target. A
        // marker that follows a live entity navigates to where the entity is now; any other marker
        // navigates to its fixed official cell.
        label.GuiInput += input =>
        {
            if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && button.Pressed)
            {
                if (marker.TargetSceneId > 0 && marker.TargetSceneId != _sceneId)
                {
                    NavigateToMarkerTarget(marker);
                }
                else if (trackedOutdoorMarker?.Entity is not null
                         && GodotObject.IsInstanceValid(trackedOutdoorMarker.Entity.Node))
                {
                    (double officialX, double officialY) = WorldToOfficialGrid(
                        _map, trackedOutdoorMarker.Entity.CurrentWorldPosition);
                    Navigate(officialX, officialY);
                }
                else
                {
                    Navigate(marker.OfficialX, marker.OfficialY);
                }
                label.AcceptEvent();
            }
        };
        _markers.Add((label, marker.Category, marker.IsTaskTarget));
        label.Visible = _categoryChecks[marker.Category].IsSelected
            || (marker.IsTaskTarget && _categoryChecks[5].IsSelected);
    }

    /// <summary>
    /// Left clicks on the surface are converted from surface coordinates to image pixels. Clicks
    /// outside the texture, such as on the frame insets, are ignored, and the point is then
    /// unprojected to grid coordinates.
    /// </summary>
    private void HandleMapInput(InputEvent input)
    {
        if (_map is null
            || _map.Texture is null
            || input is not InputEventMouseButton button
            || button.ButtonIndex != MouseButton.Left
            || !button.Pressed)
        {
            return;
        }

        var local = button.Position - _imageOffset;
        var rect = new Rect2(Vector2.Zero, _map.Texture.GetSize());
        if (!rect.HasPoint(local))
        {
            return;
        }

        var point = OfficialMinimapAssets.Unproject(_map, local);
        Navigate(point.X, point.Y);
        _surface.AcceptEvent();
    }

    /// <summary>
    /// Needs a loaded _map. The destination is stored in image-pixel space for drawing, and the
    /// current map's world height is sent with the grid coordinates.
    /// </summary>
    private void Navigate(double officialX, double officialY)
    {
        _destination = OfficialMinimapAssets.Project(_map, officialX, officialY);
        ServiceLocator.Get<IOfficialMinimapService>().NavigateTo(_sceneId, officialX, officialY, _map.WorldHeight);
    }

    /// <summary>
    /// The target sprite is drawn at the marker on the current map, while navigation uses the
    /// target scene's coordinates. The map height comes from the marker if positive, else from the
    /// cached height, else from the current map.
    /// </summary>
    private void NavigateToMarkerTarget(OfficialMinimapMarkerDto marker)
    {
        _destination = OfficialMinimapAssets.Project(_map, marker.OfficialX, marker.OfficialY);
        int mapHeight = marker.TargetMapHeight > 0
            ? marker.TargetMapHeight
            : OfficialMinimapAssets.GetCachedWorldHeight(marker.TargetSceneId);
        if (mapHeight <= 0)
        {
            mapHeight = _map.WorldHeight;
        }
        ServiceLocator.Get<IOfficialMinimapService>().NavigateTo(
            marker.TargetSceneId, marker.TargetOfficialX, marker.TargetOfficialY, mapHeight);
    }

    /// <summary>
    /// Runs only while the window is visible. It starts a load when the scene has changed, keeps
    /// markers in step with the live world, and redraws the player, the path and the destination.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible || _surface is null)
        {
            return;
        }
        if (SceneManager.Instance is not null && _sceneId != SceneManager.Instance.CurrentSceneId && !_loading)
        {
            _ = LoadViewAsync();
        }
        if (_map is null || _map.Texture is null)
        {
            return;
        }
        if (!_loading && _lastView is not null && _lastViewSceneId == _sceneId)
        {
            NpcManager npcManager = NpcManager.Instance;
            if (npcManager is not null && npcManager.HasActiveScene && npcManager.ActiveSceneId == _sceneId)
            {
                if (_lastWorldNpcRevision != NpcManager.WorldNpcRevision)
                {
                    RebuildMarkersFromLiveWorld();
                }
                else
                {
                    SyncLiveMarkerPositions();
                }
            }
        }

        var party = PartyLeader.Instance;
        if (party is not null)
        {
            var pos = party.GlobalPosition;
            // Uses the same Y-flipped 20-unit grid as WorldToOfficialGrid, then applies the image
            // offset and the sprite pivot.
            var p = OfficialMinimapAssets.Project(_map, pos.X / 20.0, _map.WorldHeight / 20.0 - pos.Y / 20.0 - 1.0);
            var player = OfficialMinimapAssets.LoadSprite("point");
            _player.Position = _imageOffset + p - player.Item2;
        }

        var path = party?.GetCurrentPath();
        var waypoint = OfficialMinimapAssets.LoadSprite("wpoint");
        int visiblePoints = 0;
        if (party is not null && party.IsMoving && path is not null)
        {
            // Path dots are placed every 6 image pixels along the remaining path, starting from
            // CurrentPathIndex. Leftover distance carries into the next segment: on a 15 px
            // segment, dots land at 6 and 12, and 3 px remain, so the next dot is 3 px into the
            // following segment.
            float spacing = 6f;
            var from = OfficialMinimapAssets.Project(_map, party.GlobalPosition.X / 20.0,
                _map.WorldHeight / 20.0 - party.GlobalPosition.Y / 20.0 - 1.0);
            for (int i = party.CurrentPathIndex; i < path.Length && visiblePoints < _pathPoints.Count; i++)
            {
                var to = OfficialMinimapAssets.Project(_map, path[i].X / 20.0, _map.WorldHeight / 20.0 - path[i].Y / 20.0 - 1.0);
                float distance = from.DistanceTo(to);
                while (distance >= spacing && visiblePoints < _pathPoints.Count)
                {
                    // Lerping by spacing/distance moves exactly spacing pixels toward the next
                    // point.
                    from = from.Lerp(to, spacing / distance);
                    distance -= spacing;
                    spacing = 6f;
                    // Dots falling outside the texture are not shown, but they still use up their
                    // spacing.
                    if (new Rect2(Vector2.Zero, _map.Texture.GetSize()).HasPoint(from))
                    {
                        var dot = _pathPoints[visiblePoints++];
                        dot.Position = _imageOffset + from - waypoint.Item2;
                        dot.Show();
                    }
                }
                spacing -= distance;
                from = to;
            }
        }
        // Pool sprites not used on this frame are hidden so dots from a longer earlier path do not
        // stay on screen.
        for (int i = visiblePoints; i < _pathPoints.Count; i++)
        {
            _pathPoints[i].Hide();
        }

        // The target stays shown for as long as _destination is set. It is cleared on open, on a
        // scene change and when a load finds a new scene.
        if (_destination is Vector2 target)
        {
            var destination = OfficialMinimapAssets.LoadSprite("target");
            _target.Position = _imageOffset + target - destination.Item2;
            _target.Show();
        }
    }
    #endregion
}
