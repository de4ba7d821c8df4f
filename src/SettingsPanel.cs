/*
 * Builds a settings window on top of a mounted compiled scene: it hides some of the scene's nodes,
 * turns one bottom button into a feedback opener, and fills four tab pages with dropdowns,
 * checkboxes, radio options, sliders and a button. Every control factory registers a refresh
 * closure in _refreshActions. RefreshAllControls sets _syncing and runs all of them, pulling
 * current values from ClientConfig, managers and stores into the controls. Any user change runs
 * its setter and then a full refresh, except slider drags, which only update their own label. Each
 * open rebuilds the whole layout when the font file list has changed, then refreshes and pulls
 * server config.
 */
using System;
using System.Collections.Generic;
using DORSAREN.Autoload;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.UI;
using Lordemex.Client.ContentPlay;

/// <summary>
/// 官服原版 设置 窗口（ws.13 · SettingsPanel）：
/// 与 WsLayerRoot 官服原始逐坐标对齐（560×544 编译态）。
/// 四页：显示与缩放（含字体）/ 音频音量 / 战斗与界面 / 更多选项（寻路消耗）。
/// </summary>
public partial class SettingsPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready; this is the number this panel is registered under with the
    /// base window system.
    /// </summary>
    public const int WINDOW_ID = 13;

    /// <summary>
    /// Scene mounted by BuildLayout; the node paths later given to HideNodes, BindButton,
    /// SetRichText and Field are looked up inside this scene, so renaming its nodes silently breaks
    /// those calls.
    /// </summary>
    private const string SettingsWholeScenePath =
        "res://client/scenes/ui/official_compiled/whole-ui-3b0c4e4527e63870ed957e69369adb0c.tscn";

    /// <summary>
    /// Frame paths for the two line pieces AddSectionHeader draws on either side of each section
    /// title.
    /// </summary>
    private const string SectionLeftLine =
        "res://client/assets/官服原始/" +
        "4a443210d0c253469d2a794fdbf21132111f4b103b30b1b7257b51bbed5364a6.sp@官服原始_20261027_4a:0x00000644:620";

    private const string SectionRightLine =
        "res://client/assets/官服原始/" +
        "ac3145728a5ad0df0180177dbe9539e6eaa62e9508add100b34dbdf795596395.sp@官服原始_20261027_ac:0x00000486:612";

    /// <summary>BtnChooseFrameStyleGreen.png · 选项勾选指示 22×23（官服原版直出绿色勾），idle 态（帧 0）。</summary>
    private const string CheckIndicatorAsset =
        "res://client/assets/官服原始/" +
        "0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048";

    /// <summary>SelectBg\TanKuang.png · 252×30 下拉头板条 tile 拉伸。</summary>
    private const string DropdownHeaderAsset =
        "res://client/assets/官服原始/" +
        "d4d9570970f9eb3cf82a67d6e354b6f7899f9983719de40732863f5e7ff83ba1.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001D:1284";

    /// <summary>ComBoxSelectFrameStyle0.png · 24×24 箭头按钮。</summary>
    private const string DropdownArrowBtnAsset =
        "res://client/assets/官服原始/" +
        "4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";

    /// <summary>ListBg\back03.png · 251×25 选项行。</summary>
    private const string DropdownRowAsset =
        "res://client/assets/官服原始/" +
        "ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";

    /// <summary>
    /// Dropdown index i stands for element i of these tables; getters map a saved percent back with
    /// Array.IndexOf, so a percent missing from the table gives -1, which the dropdown refresh
    /// clamps to row 0.
    /// </summary>
    private static readonly int[] ZOOM_PCTS = OfficialSettingsOptions.CameraZoom;
    private static readonly int[] FORMATION_SCALE_PCTS = OfficialSettingsOptions.FormationScale;

    /// <summary>
    /// Null before the first BuildLayout and after DisposeHost; RefreshAllControls returns at once
    /// while it is null.
    /// </summary>
    private OfficialWholeUiHost _host;
    /// <summary>
    /// Font names the current layout was built from; the font dropdown's options and its index
    /// lookup both use this array, so the two stay aligned only while it is unchanged, which is why
    /// OnOpened rebuilds when FontFiles() returns a different list.
    /// </summary>
    private string[] _fontFiles = Array.Empty<string>();
    /// <summary>
    /// True only while RefreshAllControls pushes stored values into controls; every control handler
    /// returns early while it is set, so programmatic updates do not run setters, persist values
    /// again or start a nested refresh.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// One closure per data-bound control, added by the Add* factories in build order; cleared on
    /// every rebuild and dispose so closures for freed controls are dropped.
    /// </summary>
    private readonly List<Action> _refreshActions = new List<Action>();

    /// <summary>
    /// Refresh is left empty; the character name and id rows are written by RefreshAllControls
    /// instead.
    /// </summary>
    protected override StoreField[] DependsOn => new[] { StoreField.Characters };
    protected override void Refresh() { }

    public override void _Ready()
    {
        // Window properties are set before base._Ready runs, and the layout is built only after
        // the base is ready.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = IsCloseable = true;
        base._Ready();
        BuildLayout();
    }

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void OnOpened()
    {
        base.OnOpened();
        // 字体目录变化时重建整页布局
        string[] currentFonts = OfficialSettingsOptions.FontFiles();
        // SequenceEqual compares element by element in order, so a reordered listing also counts
        // as a change and forces a full rebuild.
        if (_fontFiles == null || !System.Linq.Enumerable.SequenceEqual(_fontFiles, currentFonts))
        {
            DisposeHost();
            BuildLayout();
        }
        // Runs even when nothing was rebuilt, so values changed elsewhere while the panel was
        // closed show up on open.
        RefreshAllControls();
        AutoBattleNetClient.PullConfig(); // 跨端以服务器 ClientConfig 为准
        GameLog.D($"[Settings] opened whole-ui official compiled pages (560x544); project settings bound");
    }

    public override void _ExitTree()
    {
        // Tears down the host and its root before the base class handles leaving the tree.
        DisposeHost();
        base._ExitTree();
    }

    /// <summary>
    /// Order matters: refresh closures are dropped first so nothing touches controls about to be
    /// freed, then the host is disposed, then a leftover "OfficialWholeUiRoot" node is detached at
    /// once and queued for freeing, because QueueFree alone would keep it as a child until frame
    /// end while BuildLayout may mount a new one in the same call.
    /// </summary>
    private void DisposeHost()
    {
        _refreshActions.Clear();
        _host?.Dispose();
        _host = null;
        var staleRoot = GetNodeOrNull<Control>("OfficialWholeUiRoot");
        if (staleRoot != null)
        {
            RemoveChild(staleRoot);
            staleRoot.QueueFree();
        }
    }

    /// <summary>
    /// 挂载官服整页，隐藏不搬的按钮，底栏按钮改作「问题反馈」，再逐页构建四个分页控件。
    /// </summary>
    private void BuildLayout()
    {
        // Clears old closures, then reads the font list before building optionMap, since the
        // "directory_fonts" options come from it.
        _refreshActions.Clear();
        _fontFiles = OfficialSettingsOptions.FontFiles();
        IReadOnlyDictionary<string, string[]> optionMap = OfficialPanelShell.BuildSettingsOptionSources(_fontFiles);
        // Every later lookup in this method goes through the host returned here.
        _host = OfficialWholeUiHost.Mount(this, SettingsWholeScenePath, "ImageBg", Array.Empty<string>());
        SyncBackgroundNow();
        _host.HideNodes(
            "ButtonQuestionMark",
            "ImageHighlightOnlineRecharge",
            "ImageHighlightFight",
            "PanelBottom/ButtonSaveConfig",
            "PanelBottom/ButtonPackageCard",
            "PanelBottom/ButtonQuitGame");
        _host.BindButton("PanelBottom/ButtonSellGameCard", OnReportFeedback, captionOverride: "问题反馈");
        var tab = _host.Field<OfficialTabGroup>("GroupButtonSubSetting");
        // Tab indices 0 to 3 map to the four page builders; an index missing from the dictionary
        // means that page is skipped with no error.
        Dictionary<int, Control> pages = _host.PreloadLazySubpages(tab);
        if (pages.TryGetValue(0, out Control graph)) BuildGraphicPage(graph, optionMap);
        if (pages.TryGetValue(1, out Control audio)) BuildAudioPage(audio);
        if (pages.TryGetValue(2, out Control battle)) BuildBattlePage(battle, optionMap);
        if (pages.TryGetValue(3, out Control more)) BuildMorePage(more);
        // Controls are created with placeholder state; this first refresh loads real values into
        // all of them.
        RefreshAllControls();
        GameLog.I($"[OfficialFusion] settings entry=whole_ui_560x544 tabs=4 fonts={_fontFiles.Length}");
    }

    /// <summary>账户区（Nickname/ID 只读）+ 全部页签控件回读配置态。</summary>
    private void RefreshAllControls()
    {
        if (_host == null) return;
        // The flag is reset in finally so an exception from any getter cannot leave it stuck true,
        // which would make every control ignore user input.
        _syncing = true;
        try
        {
            var characters = ClientStore.Instance?.Characters;
            // The first character is shown as the account; with no store or an empty list the rows
            // fall back to "游侠" and "--".
            var lead = characters != null && characters.Count > 0 ? characters[0] : null;
            _host.SetRichText("PanelBottom/RichLabelName", "名称：" + (lead?.Name ?? "游侠"));
            _host.SetRichText("PanelBottom/RichLabelId", "I   D：" + (lead != null ? lead.Id.ToString() : "--"));
            // Closures run in registration order: graphic page, audio, battle, then more.
            for (int i = 0; i < _refreshActions.Count; i++) _refreshActions[i]();
        }
        finally { _syncing = false; }
    }

    /// <summary>隐藏分页根下「既有占位控件」，只动既有子节点，不增删官服节点。</summary>
    private static void HideExistingChildren(Control page)
    {
        // Walks children from the last index down and only hides them; it must run before the page
        // builder adds its own controls, otherwise those would be hidden too.
        for (int i = page.GetChildCount(); i-- > 0;)
        {
            if (page.GetChild(i) is CanvasItem item) item.Visible = false;
        }
    }

    #region 页签 1 · 显示与缩放（官服原版 GraphicSetting 面板坐标）

    private void BuildGraphicPage(Control page, IReadOnlyDictionary<string, string[]> optionMap)
    {
        // 战斗中禁止切换分辨率/界面缩放
        bool CanResize() => UIManager.Instance?.IsInBattleForUi() != true;
        HideExistingChildren(page);
        AddSectionHeader(page, "SecDisplay", 14, "显示与缩放");
        // Getter prefers the manager's current preset; without a manager it uses the saved index,
        // or 5 when that is negative. The setter ignores indices outside ResolutionPresets.All.
        AddLabeledDropdown(page, "DropDownListCompResolution", "画面分辨率", 44, 30,
            optionMap["project_resolution"],
            () => UIManager.Instance != null
                ? UIManager.Instance.CurrentResolutionPresetIndex
                : (ClientConfig.GetResolutionIndex() is var ri && ri >= 0 ? ri : 5),
            idx =>
            {
                if (idx >= 0 && idx < ResolutionPresets.All.Length)
                    UIManager.Instance?.ApplyResolution(idx, persist: true);
            },
            CanResize);
        AddLabeledDropdown(page, "DropDownListCompCameraZoom", "镜头缩放", 80, 28,
            optionMap["project_camera_zoom"],
            () => Array.IndexOf(ZOOM_PCTS, ClientConfig.GetCameraZoomPercent()),
            idx => OnCameraZoomSelected(idx));
        AddLabeledDropdown(page, "DropDownListCompUiScale", "界面缩放", 116, 26,
            optionMap["project_ui_scale"],
            () => {
                // A percent absent from UI_SCALE_PCTS maps to row 0 here instead of -1; for
                // example a resolved 117 selects the first entry.
                int resolved = UIManager.Instance?.UiScalePercent
                    ?? ClientConfig.GetUiScalePercent();
                int hit = Array.IndexOf(UIManager.UI_SCALE_PCTS, resolved);
                return hit >= 0 ? hit : 0;
            },
            idx =>
            {
                if (idx >= 0 && idx < UIManager.UI_SCALE_PCTS.Length)
                    UIManager.Instance?.ApplyUiScale(UIManager.UI_SCALE_PCTS[idx], persist: true);
            },
            CanResize);
        AddLabeledDropdown(page, "DropDownListCompFont", "字体选择", 152, 24,
            optionMap["directory_fonts"],
            () => Array.IndexOf(
                _fontFiles,
                FontRegistry.Instance?.CurrentCustomFontName() is { Length: > 0 } name
                    ? name
                    : FontRegistry.DefaultFontFile),
            idx =>
            {
                // Applies the chosen file from the fonts directory; on failure a feedback message
                // carries the returned error, and the refresh afterwards puts the dropdown back on
                // whatever font is really active.
                if (idx < 0 || idx >= _fontFiles.Length) return;
                var result = FontRegistry.Instance.ApplyCustomFontFromFile(AssetPaths.ClientAsset("fonts/" + _fontFiles[idx]));
                if (!result.ok) Feedback.Emit(FeedbackEvent.Fail, "字体", result.error);
                RefreshAllControls();
            });
        AddSectionHeader(page, "SecCosmetic", 196, "外观与场景");
        // Garment and mount rows share one option list; each setter saves the scope index and then
        // has OfficialComponentRuntime refresh the visible scopes.
        AddLabeledDropdown(page, "DropDownListCompGarment", "锦衣显示", 228, 22,
            optionMap["project_cosmetic_scope"],
            ClientConfig.GetGarmentViewScope,
            idx =>
            {
                ClientConfig.SetGarmentViewScope(idx);
                OfficialComponentRuntime.RefreshViewScopes();
            });
        AddLabeledDropdown(page, "DropDownListCompMount", "祥瑞显示", 264, 20,
            optionMap["project_cosmetic_scope"],
            ClientConfig.GetMountViewScope,
            idx =>
            {
                ClientConfig.SetMountViewScope(idx);
                OfficialComponentRuntime.RefreshViewScopes();
            });
        AddCheckBox(page, "SelectButtonWeather", "显示场景天气特效", 24, 306, 188,
            ClientConfig.GetWeatherFxEnabled, on =>
            {
                ClientConfig.SetWeatherFxEnabled(on);
                WeatherFxOverlay.Instance?.RefreshEnabled();
                ContentAtmosphereCanvas.Instance?.RefreshWeatherFxEnabled();
                // 规则条天气环境符：与天气特效同总闸
                BattleNarrativeRuleBannerHud.Instance?.RefreshWeatherFxEnabled();
            });
    }

    #endregion

    #region 页签 2~4 · 音频音量 / 战斗与界面 / 更多选项

    private void BuildAudioPage(Control page)
    {
        HideExistingChildren(page);
        AddSectionHeader(page, "SecAudio", 18, "音频音量");
        AddVolumeRow(page, "CScrollMusicVolume", "音乐音量", 58,
            () => MusicManager.Instance?.GetMusicVolume() ?? ClientConfig.GetMusicVolume(),
            val =>
            {
                MusicManager.Instance?.SetMusicVolume(val);
                ClientConfig.SetMusicVolume(Mathf.RoundToInt(val)); // 持久化 settings.cfg
            });
        AddVolumeRow(page, "CScrollSfxVolume", "音效音量", 106,
            () => SfxManager.Instance?.GetVolume() ?? ClientConfig.GetSfxVolume(),
            val =>
            {
                SfxManager.Instance?.SetVolume(val);
                ClientConfig.SetSfxVolume(Mathf.RoundToInt(val));
            });
        // 后台继续播放声音
        AddSectionHeader(page, "SecAudioBg", 162, "后台播放");
        AddCheckBox(page, "SelectButtonBackgroundPlay", "窗口切到后台时继续播放声音", 24, 198, 260,
            ClientConfig.GetBackgroundPlay, on =>
            {
                ClientConfig.SetBackgroundPlay(on); // 即时 + 落盘
                if (MusicManager.Instance != null) MusicManager.Instance.BackgroundPlay = on;
            });
    }

    private void BuildBattlePage(Control page, IReadOnlyDictionary<string, string[]> optionMap)
    {
        HideExistingChildren(page);
        // 战斗与界面：站位缩放（官服 FormationRate）
        AddSectionHeader(page, "SecPresentation", 14, "战斗站位");
        AddLabeledDropdown(page, "DropDownListCompFormationScale", "站位缩放", 48, 26,
            optionMap["project_formation_scale"],
            () => Array.IndexOf(FORMATION_SCALE_PCTS, ClientConfig.GetBattleFormationScalePercent()),
            idx => OnFormationScaleSelected(idx));
        AddSectionHeader(page, "SecBars", 96, "战斗状态条");
        // Each bar setting is written through BattleBarSettings with the scene tree, which it
        // receives to apply the change.
        AddCheckBox(page, "SelectButtonMpBar", "显示魔法条", 24, 128, 120,
            () => BattleBarSettings.ShowMpBar,
            on => BattleBarSettings.SetShowMpBar(on, GetTree()));
        AddCheckBox(page, "SelectButtonRageBar", "显示怒气条", 154, 128, 120,
            () => BattleBarSettings.ShowRageBar,
            on => BattleBarSettings.SetShowRageBar(on, GetTree()));
        AddCheckBox(page, "SelectButtonSpBar", "显示行动条", 284, 128, 116,
            () => BattleBarSettings.ShowSpBar,
            on => BattleBarSettings.SetShowSpBar(on, GetTree()));
        AddSectionHeader(page, "SecActionBarPos", 172, "行动条位置");
        // The three options share the group "ActionBarPosition"; the handler ignores deselect
        // events, so only the newly chosen one writes a position, and the refresh then sets each
        // button from the stored position.
        AddRadioOption(page, "SelectButtonActionBarTop", "上方", 24, 204, 110,
            "ActionBarPosition",
            () => BattleBarSettings.ActionBarPosition == BattleActionBarPosition.Top,
            () => BattleBarSettings.SetActionBarPosition(BattleActionBarPosition.Top, GetTree()));
        AddRadioOption(page, "SelectButtonActionBarLeft", "左方", 154, 204, 110,
            "ActionBarPosition",
            () => BattleBarSettings.ActionBarPosition == BattleActionBarPosition.Left,
            () => BattleBarSettings.SetActionBarPosition(BattleActionBarPosition.Left, GetTree()));
        AddRadioOption(page, "SelectButtonActionBarBottom", "下方", 284, 204, 110,
            "ActionBarPosition",
            () => BattleBarSettings.ActionBarPosition == BattleActionBarPosition.Bottom,
            () => BattleBarSettings.SetActionBarPosition(BattleActionBarPosition.Bottom, GetTree()));
        // 自动战斗开关 + 自动方案打开入口
        AddSectionHeader(page, "SecAutoBattle", 248, "自动战斗");
        // Toggling goes through SetAutoBattle, which also saves the store and updates the status
        // panel.
        AddCheckBox(page, "SelectButtonAutoBattle", "启用自动战斗", 24, 282, 148,
            () => AutoBattlePlanStore.AutoEnabled, SetAutoBattle);
        // The plan button toggles window 57; it has no refresh closure, so nothing on it follows
        // stored state.
        AddActionButton(page, "ButtonAutoPlan", "自动方案", 196, 279, 104, 28, () =>
            UIManager.Instance?.ToggleWindow(57));
    }

    /// <summary>
    /// 更多选项页（官服：模式切换/公聊降级/精灵降级/帮我的/妖兽图鉴）——
    /// 这些项在客户端中剥离，保留「跨图寻路许可」旗标。
    /// </summary>
    private void BuildMorePage(Control page)
    {
        // Each checkbox reads and writes a NavPathSettings property directly, with no separate
        // save call here.
        HideExistingChildren(page);
        AddSectionHeader(page, "SecNav", 18, "跨图寻路许可");
        AddCheckBox(page, "SelectButtonFly", "智能寻路允许消耗飞行符", 24, 54, 260,
            () => NavPathSettings.AllowFly, on => NavPathSettings.AllowFly = on);
        AddCheckBox(page, "SelectButtonCityFlag", "智能寻路允许消耗城市合成旗", 24, 90, 260,
            () => NavPathSettings.AllowCityFlag, on => NavPathSettings.AllowCityFlag = on);
        AddCheckBox(page, "SelectButtonSuperFlag", "智能寻路允许消耗超级合成旗", 24, 126, 260,
            () => NavPathSettings.AllowSuperFlag, on => NavPathSettings.AllowSuperFlag = on);
    }

    #endregion

    #region 复刻控件工场

    /// <summary>官服 UILabelTitle：「─ 线 ─ 标题文案 ─ 线 ─」——双线 + 居中文案。</summary>
    private static void AddSectionHeader(Control parent, string name, float y, string title)
    {
        var left = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", name + "_Left");
        left.FramePaths = OfficialSkinPresets.Frames(SectionLeftLine);
        left.StretchFlag = OfficialNineSlice.StretchMode.Tile;
        left.PatchMargins = new Vector4I(1, 0, 6, 0);
        left.TileCenter = true;
        OfficialSkinPresets.ApplyBox(left, 15, y + 7, 132, 5);
        parent.AddChild(left, false, Node.InternalMode.Disabled);
        var right = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", name + "_Right");
        right.FramePaths = OfficialSkinPresets.Frames(SectionRightLine);
        right.StretchFlag = OfficialNineSlice.StretchMode.Tile;
        right.PatchMargins = new Vector4I(6, 0, 1, 0);
        right.TileCenter = true;
        OfficialSkinPresets.ApplyBox(right, 263, y + 7, 132, 5);
        parent.AddChild(right, false, Node.InternalMode.Disabled);
        var text = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", name + "_Title");
        text.FontSize = 16;
        text.DefaultColorRgb = 0x121423; // 官服标题深色
        text.EdgeColorRgb = 0xFFFFFF;
        text.EdgeLen = 1;
        text.AlignMode = 1; // center
        OfficialSkinPresets.ApplyBox(text, 147, y, 116, 24);
        parent.AddChild(text, false, Node.InternalMode.Disabled);
        // Text is set after the node has been added to its parent.
        text.SetContent(title);
    }

    /// <summary>官服 LabelLeft + DropDownListComp 复刻（RichText 左标签 + 自绘下拉 256×27）。</summary>
    private void AddLabeledDropdown(Control parent, string dropdownName, string labelText, float y, int zOrder,
        string[] options, Func<int> getter, Action<int> setter, Func<bool> enabledGetter = null)
    {
        // Label spans x 24 to 112 and the dropdown x 118 to 374; the label box sits 4 px lower
        // than the dropdown.
        var label = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", dropdownName + "_Label");
        label.FontSize = 16;
        label.DefaultColorRgb = 0x121423;
        label.EdgeColorRgb = 0xFFFFFF;
        label.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(label, 24, y + 4, 88, 24);
        parent.AddChild(label, false, Node.InternalMode.Disabled);
        label.SetContent(labelText);

        var dd = OfficialSkinPresets.InstantiateKit<OfficialDropdown>("res://client/scripts/ui/official_kit/OfficialDropdown.tscn", dropdownName);
        dd.HeaderFrames = OfficialSkinPresets.Frames(DropdownHeaderAsset);
        dd.HeaderStretchFlag = OfficialNineSlice.StretchMode.Tile;
        dd.HeaderPatchMargins = new Vector4I(10, 6, 10, 6);
        dd.HeaderBgRect = new Rect2(0, 1, 256, 25);
        dd.ArrowButtonFrames = OfficialSkinPresets.Frames(DropdownArrowBtnAsset);
        dd.ArrowButtonRect = new Rect2(230, 0, 26, 26);
        dd.ArrowButtonStretchFlag = OfficialNineSlice.StretchMode.Tile;
        dd.ArrowButtonPatchMargins = new Vector4I(8, 8, 8, 8);
        // 展开态箭头帧 · 叠层 12×6
        dd.ArrowUpFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/" +
            "8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        dd.ArrowUpRect = new Rect2(237, 10, 12, 6);
        dd.ArrowDownFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/" +
            "23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dd.ArrowDownRect = new Rect2(237, 10, 12, 6);
        dd.SelectedLabelRect = new Rect2(9, 2, 218, 23);
        dd.FontSize = 16;
        dd.TextColorRgb = 0x121423;
        dd.PopupTextColorRgb = 0xF5EED8;
        dd.PopupFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/" +
            "94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        dd.PopupStretchFlag = 3;
        dd.PopupPatchMargins = OfficialSkinPresets.TooltipCardPatch;
        // Popup height is rows times 24 plus 10, clamped to 52 through 154: 3 options give 82, 1
        // gives 34 raised to 52, 8 give 202 cut to 154. Null options count as one row.
        float popupHeight = Mathf.Clamp(((options != null ? options.Length : 1) * 24f) + 10f, 52f, 154f);
        // The popup opens 28 px below the header top; list and scroll bar start 4 px lower and are
        // 8 px shorter than the popup.
        dd.PopupRect = new Rect2(0, 28, 256, popupHeight);
        dd.ListRect = new Rect2(4, 32, 248, popupHeight - 8);
        dd.ScrollBarRect = new Rect2(242, 32, 10, popupHeight - 8);
        dd.OptionRowHeight = 24f;
        dd.OptionRowFrames = OfficialSkinPresets.Frames(DropdownRowAsset);
        dd.OptionLabels = options ?? Array.Empty<string>();
        OfficialSkinPresets.ApplyBox(dd, 118, y, 256, 27);
        parent.AddChild(dd, false, Node.InternalMode.Disabled);
        // Only the first argument, the index, is used; during a refresh the handler does nothing.
        dd.OptionSelected += (idx, _) =>
        {
            if (_syncing) return;
            setter?.Invoke(idx);
            RefreshAllControls();
        };
        // Disables the dropdown when enabledGetter exists and returns false, then clamps the
        // getter's index into the option range, so -1 or an empty list shows row 0.
        _refreshActions.Add(() =>
        {
            if (!GodotObject.IsInstanceValid(dd)) return;
            dd.IsDisabled = enabledGetter != null && !enabledGetter();
            int idx = getter != null ? getter() : 0;
            dd.SelectedIndex = Mathf.Clamp(idx, 0, Math.Max(0, dd.OptionLabels.Length - 1));
        });
    }

    /// <summary>官服 SelectButton 复刻·选项指示+文案（绿色勾）。</summary>
    private void AddCheckBox(Control parent, string nodeName, string caption, float x, float y, float w,
        Func<bool> getter, Action<bool> setter)
    {
        // The 22×22 indicator sits in a 28 px left area with a 2 px gap to the caption, which is
        // prefixed with a color tag in the same dark color as TextColorRgb.
        var cb = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", nodeName);
        cb.IndicatorFrames = OfficialSkinPresets.Frames(CheckIndicatorAsset);
        cb.IndicatorSize = OfficialSkinPresets.Vec(22, 22);
        cb.BtnLeftWidth = 28;
        cb.LabelGap = 2;
        cb.FontSize = 16;
        cb.TextColorRgb = 0x121423;
        cb.EdgeLen = 0;
        cb.CaptionText = OfficialSkinPresets.ColorTag(0x121423) + caption;
        OfficialSkinPresets.ApplyBox(cb, x, y, w, 24);
        parent.AddChild(cb, false, Node.InternalMode.Disabled);
        // User toggles run the setter and then a full refresh, so any other control depending on
        // the same setting updates too.
        cb.SelectionChanged += sel =>
        {
            if (_syncing) return;
            setter?.Invoke(sel);
            RefreshAllControls();
        };
        _refreshActions.Add(() =>
        {
            // A missing getter shows the box unchecked.
            if (GodotObject.IsInstanceValid(cb)) cb.IsSelected = getter != null && getter();
        });
    }

    /// <summary>官服 SearchTingSetting 的 OptionButton（指示+文案·组单选）。</summary>
    private void AddRadioOption(Control parent, string nodeName, string caption, float x, float y, float w,
        string selectionGroup, Func<bool> isSelectedGetter, Action onSelected)
    {
        // Built like AddCheckBox but placed in a selection group, so selecting one member involves
        // the others in that group.
        var cb = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", nodeName);
        cb.SelectionGroup = selectionGroup;
        cb.IndicatorFrames = OfficialSkinPresets.Frames(CheckIndicatorAsset);
        cb.IndicatorSize = OfficialSkinPresets.Vec(22, 22);
        cb.BtnLeftWidth = 28;
        cb.LabelGap = 2;
        cb.FontSize = 16;
        cb.TextColorRgb = 0x121423;
        cb.EdgeLen = 0;
        cb.CaptionText = OfficialSkinPresets.ColorTag(0x121423) + caption;
        OfficialSkinPresets.ApplyBox(cb, x, y, w, 24);
        parent.AddChild(cb, false, Node.InternalMode.Disabled);
        cb.SelectionChanged += sel =>
        {
            // Deselect events are dropped; only selecting an option runs onSelected.
            if (_syncing || !sel) return;
            onSelected?.Invoke();
            RefreshAllControls();
        };
        _refreshActions.Add(() =>
        {
            if (GodotObject.IsInstanceValid(cb)) cb.IsSelected = isSelectedGetter != null && isSelectedGetter();
        });
    }

    /// <summary>官服 CScrollLine 复刻·横向滑块 + 右侧百分比。</summary>
    private void AddVolumeRow(Control parent, string sliderName, string labelText, float y,
        Func<float> getter, Action<float> setter)
    {
        // Label spans x 24 to 104, slider 106 to 330, and the percent text 336 to 390.
        var label = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", sliderName + "_Label");
        label.FontSize = 16;
        label.DefaultColorRgb = 0x121423;
        label.EdgeColorRgb = 0xFFFFFF;
        label.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(label, 24, y + 4, 80, 24);
        parent.AddChild(label, false, Node.InternalMode.Disabled);
        label.SetContent(labelText);

        var slider = OfficialSkinPresets.InstantiateKit<OfficialSlider>("res://client/scripts/ui/official_kit/OfficialSlider.tscn", sliderName);
        slider.ShowValueLabels = false;
        slider.SliderWidth = 224;
        OfficialSkinPresets.ApplyBox(slider, 106, y, 224, 28);
        parent.AddChild(slider, false, Node.InternalMode.Disabled);
        // Range is 0 to 100 in steps of 1, starting from the getter's value, or 80 when there is
        // no getter.
        slider.SetSingleConfig(0f, 100f, getter?.Invoke() ?? 80f, 1f, "%");

        var valText = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", sliderName + "_Value");
        valText.FontSize = 16;
        valText.DefaultColorRgb = 0x121423;
        valText.EdgeLen = 0;
        OfficialSkinPresets.ApplyBox(valText, 336, y + 4, 54, 24);
        parent.AddChild(valText, false, Node.InternalMode.Disabled);

        // Unlike the other controls, a slider change does not call RefreshAllControls; it runs the
        // setter and updates only its own percent label.
        slider.ValueChanged += v =>
        {
            if (_syncing) return;
            setter?.Invoke(v);
            valText.SetContent($"{Mathf.RoundToInt(v)}%");
        };
        _refreshActions.Add(() =>
        {
            if (!GodotObject.IsInstanceValid(slider)) return;
            // Stored values are clamped to 0 to 100 before reaching the slider, and the label
            // shows the rounded value, for example 62.6 as "63%".
            float v = Mathf.Clamp(getter?.Invoke() ?? 80f, 0f, 100f);
            slider.SetValue(v);
            valText.SetContent($"{Mathf.RoundToInt(v)}%");
        });
    }

    /// <summary>官服 UIBottonBottonBtn 复刻（蓝色次级按钮 9-slice），用于战斗页「自动方案」入口。</summary>
    private static OfficialButton AddActionButton(Control parent, string name, string caption,
        float x, float y, float w, float h, Action onActivated)
    {
        // The only factory with no refresh closure and no _syncing check; it is static because it
        // reads no instance state.
        var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
        btn.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/" +
            "5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040");
        btn.StretchFlag = OfficialNineSlice.StretchMode.Tile;
        btn.PatchMargins = OfficialSkinPresets.BlueSecondaryButtonPatch;
        btn.TileCenter = true;
        btn.CaptionText = caption;
        btn.FontSize = 16;
        btn.ColorRgb = 0xFFFFFF;
        btn.EdgeColorRgb = 0x000000;
        btn.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(btn, x, y, w, h);
        parent.AddChild(btn, false, Node.InternalMode.Disabled);
        // The Activated event is wired only when a callback is given.
        if (onActivated != null) btn.Activated += () => onActivated();
        return btn;
    }

    #endregion

    #region 控件回调

    private void SetAutoBattle(bool on)
    {
        // The flag is stored and saved before the status panel is touched; with no panel, only the
        // stored flag changes.
        AutoBattlePlanStore.AutoEnabled = on;
        AutoBattlePlanStore.Save();
        var panel = AutoBattleStatusPanel.Instance;
        if (panel != null)
        {
            if (on)
            {
                // Falls back to an array of 10 null names when the panel has no cached ally names,
                // then tells the battle scene, if any, that auto battle started.
                panel.Activate(panel.CachedAllyNames ?? new string[10], panel.CachedAllyInstanceIds);
                // 开启自动战斗 → 通知战场补触发一批行动
                BattleScene.Instance?.OnAutoBattleActivated();
            }
            else panel.Deactivate();
        }
        GameLog.D($"[Settings] 自动战斗 → {on}");
    }

    private void OnCameraZoomSelected(long idx)
    {
        // Out-of-range indices, including -1, are ignored, so nothing is saved.
        if (idx < 0 || idx >= ZOOM_PCTS.Length) return;
        int pct = ZOOM_PCTS[(int)idx];
        // The percent is saved first, so even with no camera the new zoom holds for the next map.
        ClientConfig.SetCameraZoomPercent(pct);           // 持久化 settings.cfg
        // 大地图相机存在时实时应用
        var cam = FollowCamera.Instance;
        bool live = cam != null && GodotObject.IsInstanceValid(cam);
        if (live) cam.ApplyZoomPercent(pct);
        GameLog.D($"[Settings] 镜头缩放 → {pct}% · camera={(live ? "即时应用" : "无大地图相机·下次进生效")}");
    }

    private void OnFormationScaleSelected(long idx)
    {
        // Same guard-save-apply pattern as camera zoom, using the formation table and the battle
        // scene.
        if (idx < 0 || idx >= FORMATION_SCALE_PCTS.Length) return;
        int pct = FORMATION_SCALE_PCTS[(int)idx];
        ClientConfig.SetBattleFormationScalePercent(pct);
        // 已在场上才当场重排（下一场也按新值摆）
        BattleScene battle = BattleScene.Instance;
        bool live = battle != null && GodotObject.IsInstanceValid(battle);
        // Only a valid live battle is repositioned; otherwise the saved percent takes effect in a
        // later battle.
        if (live) battle.RepositionForFormationScale();
        GameLog.D($"[Settings] 战斗占位缩放 → {pct}% · battle={(live ? "即时重排" : "无战斗·下场生效")}");
    }

    /// <summary>
    /// Opens window 67 through UIManager, or through WindowManager when UIManager is missing; with
    /// neither, the player gets a failure message and nothing opens.
    /// </summary>
    private void OnReportFeedback()
    {
        // 「问题反馈」：UIManager 主路径优先，WindowManager 路径为回退。
        UIManager ui = UIManager.Instance;
        if (ui != null)
        {
            ui.ShowWindow(67);
            GameLog.I("[Settings·反馈] 打开问题反馈面板");
            return;
        }
        WindowManager wm = WindowManager.Instance;
        if (wm != null)
        {
            wm.ShowWindow(67);
            GameLog.I("[Settings·反馈] 经 WindowManager 打开问题反馈面板");
        }
        else
        {
            // 玩家可见的「暂不可用」提示
            Feedback.Emit(FeedbackEvent.Fail, "问题反馈", "反馈窗口尚未就绪 · 稍后再试");
            GameLog.W("[Settings·反馈] UIManager/WindowManager 未就绪，无法打开 PlayerFeedbackPanel");
        }
    }

    #endregion
}
