/*
 * A draggable director test-stage window sorts narrative scene options and movie script summaries
 * into four top-level modules, each with its own sub-category tabs, and shows cards for the
 * current choice. The view state is three values: a module index, a sub-category index and a
 * level-3 group key. Each entry point (module tab clicks, OpenModule, OpenModuleAndSubTab,
 * SelectLevel3Group) sets them and then rebuilds the cards, also rebuilding the sub-category tabs
 * except for SelectLevel3Group, but only once the node is ready. FilterNarratives maps a module
 * and sub key to an origin and category predicate, and GetSubCategoriesForCurrentModule reuses it
 * to put item counts in the tab labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready before the base class initialises.
    /// </summary>
    public const int WINDOW_ID = 69;
    /// <summary>
    /// Module keys are compared, trimmed and case-insensitively, against narrative Origin and movie
    /// SourceOrigin; tools has no matching origin, so it never receives narratives.
    /// </summary>
    public const string ModuleOfficial = "official";
    public const string ModuleHuaji = "huaji";
    public const string ModuleProject = "project";
    public const string ModuleTools = "tools";
    /// <summary>
    /// Sub keys are the switch labels in FilterNarratives and the keys matched by
    /// OpenModuleAndSubTab and returned by CurrentSubTabKey.
    /// </summary>
    public const string SubOfficialAtoms = "official_atoms";
    public const string SubOfficialCombos = "official_combos";
    public const string SubOfficialNewDemos = "official_new_demos";
    public const string SubOfficialMovies = "official_movies";
    public const string SubOfficialStoryDemos = "official_story_demos";
    public const string SubHuajiAtoms = "huaji_atoms";
    public const string SubHuajiStoryDemos = "huaji_story_demos";
    public const string SubProjectDark8 = "project_dark8";
    public const string SubProjectInvestigation = "project_investigation";
    public const string SubProjectRuleBattle = "project_rule_battle";
    public const string SubProjectMicroScripts = "project_micro_scripts";
    public const string SubToolsTier = "tools_tier";
    public const string SubToolsWheel = "tools_wheel";
    public const string SubToolsAtmosphere = "tools_atmosphere";

    public static readonly float PANEL_W = OfficialSkinPresets.PanelStandardW;
    private static readonly float PanelH = OfficialSkinPresets.PanelStandardH;

    private static readonly float OuterPadX = OfficialSkinPresets.WindowOuterPadX;
    /// <summary>
    /// Static readonly initialisers run in textual order, so each derived value below must stay
    /// after the values it reads or it will see zero. FooterY = PanelH - 34 - 16 = PanelH - 50, and
    /// BodyH = FooterY - 106 - 8 = PanelH - 164.
    /// </summary>
    private static readonly float BottomPadY = 16f;
    private static readonly float TopBarY = 58f;
    private static readonly float TopBarH = 36f;
    private static readonly float BodyY = 106f;
    private static readonly float FooterH = 34f;
    private static readonly float FooterY = PanelH - FooterH - BottomPadY;
    private static readonly float BodyH = FooterY - BodyY - 8f;
    private static readonly float LeftPanelW = OfficialSkinPresets.SubTabRailWideW - 24f;
    /// <summary>
    /// The right card area starts 10 px past the left rail and takes the remaining width inside
    /// both outer pads.
    /// </summary>
    private static readonly float RightPanelX = OuterPadX + LeftPanelW + 10f;
    private static readonly float RightPanelW = PANEL_W - OuterPadX * 2f - LeftPanelW - 10f;

    /// <summary>
    /// ModuleKeys and ModuleNames are parallel arrays of four, so one index selects both;
    /// GetSubCategoriesForCurrentModule switches on these positions (0 official, 1 huaji, 2
    /// project, otherwise tools).
    /// </summary>
    private static readonly string[] ModuleKeys = { ModuleOfficial, ModuleHuaji, ModuleProject, ModuleTools };
    private static readonly string[] ModuleNames = { "官服库", "画迹库", "项目压测", "练度 / 裸机" };

    private static readonly (string FeatureKey, string Switch)[] RareOverrideSwitches =
    {
        (RareBugRepository.SwitchA3w11b6LambBeam, "测试模式(A3-LAMB-LEADERSHIP)"),
        (RareBugRepository.SwitchA3w11b9Fear, "测试模式(A3-FEAR-WORDS)"),
    };

    /// <summary>
    /// Index into ModuleKeys; the tab callback and OpenModule keep it in range.
    /// </summary>
    private int _currentModule;
    /// <summary>
    /// Index into the array built by GetSubCategoriesForCurrentModule; readers clamp it because it
    /// can outlive a module change.
    /// </summary>
    private int _currentSubIdx;
    private bool _narrativeBypassPassGate;
    private bool _narrativeB17WildPity;
    private bool _busy;
    private bool _syncingControls;
    private bool _syncedOnlineOnce;

    private OfficialRichText? _titleLabel;
    private OfficialTabGroup? _moduleTabs;
    private OfficialRichText? _tierLabel;
    private OfficialNineSlice? _subCategoryInset;
    private OfficialTabGroup? _subTabs;
    private OfficialScrollList? _cardList;
    private OfficialScrollBar? _cardScrollBar;
    private OfficialNineSlice? _cardListBg;
    private OfficialNineSlice? _level3GroupInset;
    private Control? _level3GroupBar;
    private OfficialRichText? _statusBarLabel;
    /// <summary>
    /// Usable card width, fixed once in BuildLayout.
    /// </summary>
    private float _cardInnerW;

    /// <summary>
    /// Working set that FilterNarratives reads; the tab counts and the cards are both derived from
    /// it.
    /// </summary>
    private readonly List<DirectorF2NarrativeSceneOptionDto> _narratives = new();
    private static readonly DirectorF2NarrativeSceneOptionDto[] FallbackNarratives = DirectorLaunchCatalog.BuildOfficialFallbackNarratives();
    private readonly List<DirectorF2NetClient.F2MovieScriptSummaryDto> _movieScripts = new();
    /// <summary>
    /// Empty means no level-3 filter; only the official atoms sub-tab consults it.
    /// </summary>
    private string _currentLevel3Key = string.Empty;
    private static readonly DirectorF2NetClient.F2MovieScriptSummaryDto[] FallbackMovieScripts = Array.Empty<DirectorF2NetClient.F2MovieScriptSummaryDto>();


    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PANEL_W, PanelH);

    /// <summary>
    /// Clamping makes an out-of-range index return the first or last key rather than throw.
    /// </summary>
    public string CurrentModuleKey => ModuleKeys[Math.Clamp(_currentModule, 0, ModuleKeys.Length - 1)];
    public string CurrentSubTabKey
    {
        get
        {
            // The array and its counts are rebuilt on every read, so each access runs several
            // narrative filters.
            var subs = GetSubCategoriesForCurrentModule();
            if (subs.Length == 0)
            {
                return string.Empty;
            }

            // For example, an index of 3 left over from the project module becomes 1 if the new
            // module has only two sub-categories.
            var idx = Math.Clamp(_currentSubIdx, 0, subs.Length - 1);
            return subs[idx].Key;
        }
    }

    public string CurrentLevel3Key => _currentLevel3Key;
    /// <summary>
    /// Each access builds a new filtered list from _movieScripts.
    /// </summary>
    public IReadOnlyList<DirectorF2NetClient.F2MovieScriptSummaryDto> OfficialMovieScripts =>
        _movieScripts.Where(IsOfficialMovieScript).ToList();
    public IReadOnlyList<DirectorF2NetClient.F2MovieScriptSummaryDto> ProjectMovieScripts =>
        _movieScripts.Where(IsProjectMovieScript).ToList();

    public override void _Ready()
    {
        // These flags are set before base._Ready runs, so they are already in place during base
        // initialisation.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();
        MouseFilter = MouseFilterEnum.Stop;

        // Fallback data is loaded before the lists are rebuilt so cards appear offline.
        // BuildLayout must come first because it creates the tab group, list and labels that the
        // rebuilds fill.
        LoadOfflineFallbacks();
        BuildLayout();
        RebuildSubCategories();
        RebuildCards();
        CenterOnGameArea();
        if (DirectorF2NetClient.IsConnected)
        {
            // The sync task is discarded without awaiting, so _Ready returns at once and the sync
            // finishes later.
            _ = SyncAllOnlineStateAsync();
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Opening the stage hides the floating narrative bar.
        DirectorNarrativeFloatingBar.HideCurrent();
        UpdateTierHeaderLabel();
        // Tabs and cards are refreshed from the current state on every open, not only on first
        // build.
        RebuildSubCategories();
        RebuildCards();
        CenterOnGameArea();
        if (DirectorF2NetClient.IsConnected)
        {
            _ = SyncAllOnlineStateAsync();
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        TooltipManager.Instance?.HideTooltip();
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        if (@event is InputEventMouseMotion)
        {
            // On each mouse motion the window is pulled back inside the game area, which keeps it
            // on screen while dragged.
            ClampToGameArea();
        }
    }

    // ═══════════════════ 对象接口 ═══════════════════

    public void OpenModule(int moduleIndex)
    {
        // Out-of-range input is clamped: 7 opens tools (index 3) and -1 opens the official module.
        var idx = Math.Clamp(moduleIndex, 0, ModuleNames.Length - 1);
        _currentModule = idx;
        // Sub index and level-3 key are per module, so both reset.
        _currentSubIdx = 0;
        _currentLevel3Key = string.Empty;
        // The IsInstanceValid check skips the tab group if it was freed.
        if (_moduleTabs != null && GodotObject.IsInstanceValid(_moduleTabs))
        {
            _moduleTabs.SelectedIndex = idx;
        }

        // Before the node is ready only the state is stored; _Ready later builds the tab bar from
        // _currentModule and rebuilds the lists.
        if (IsNodeReady())
        {
            RebuildSubCategories();
            RebuildCards();
        }
    }

    public void OpenModuleAndSubTab(string moduleKey, string subTabKey)
    {
        OpenModuleAndSubTab(moduleKey, subTabKey, null);
    }

    public void OpenModuleAndSubTab(string moduleKey, string subTabKey, string? level3Key)
    {
        // An unknown module key falls back to module 0.
        var moduleIdx = Array.FindIndex(ModuleKeys, k => string.Equals(k, moduleKey, StringComparison.OrdinalIgnoreCase));
        if (moduleIdx < 0)
        {
            moduleIdx = 0;
        }

        _currentModule = moduleIdx;
        // The sub list is read after _currentModule changes, so it belongs to the new module. For
        // example, ("PROJECT", "project_rule_battle") resolves to module 2, sub 2; an unknown sub
        // key gives 0.
        var subs = GetSubCategoriesForCurrentModule();
        var subIdx = Array.FindIndex(subs, d => string.Equals(d.Key, subTabKey, StringComparison.OrdinalIgnoreCase));
        _currentSubIdx = subIdx >= 0 ? subIdx : 0;
        // A null level3Key clears the level-3 filter.
        _currentLevel3Key = level3Key?.Trim() ?? string.Empty;

        if (_moduleTabs != null && GodotObject.IsInstanceValid(_moduleTabs))
        {
            _moduleTabs.SelectedIndex = _currentModule;
        }

        if (IsNodeReady())
        {
            RebuildSubCategories();
            RebuildCards();
        }
    }

    public void SelectLevel3Group(string level3Key)
    {
        // A blank key is ignored and the current filter is kept.
        if (string.IsNullOrWhiteSpace(level3Key))
        {
            return;
        }

        _currentLevel3Key = level3Key.Trim();
        if (IsNodeReady())
        {
            // Only cards are rebuilt because the atom tab count ignores the level-3 filter, so the
            // tab labels do not change.
            RebuildCards();
        }
    }

    public void OpenOfficialMoviesTab()
    {
        OpenModuleAndSubTab(ModuleOfficial, SubOfficialMovies);
    }

    public void SetMovieScriptsForTesting(IEnumerable<DirectorF2NetClient.F2MovieScriptSummaryDto>? scripts)
    {
        _movieScripts.Clear();
        if (scripts != null)
        {
            // The scripts are replaced with the sorted input; null leaves the list empty.
            _movieScripts.AddRange(SortMovieScripts(scripts));
        }

        if (!IsNodeReady())
        {
            return;
        }

        // Only the official module (movies tab) and the project module (micro scripts count) show
        // movie scripts.
        if (_currentModule == 0 || _currentModule == 2)
        {
            RebuildSubCategories();
            RebuildCards();
        }
    }

    // ═══════════════════ 布局构建 ═══════════════════

    private void BuildLayout()
    {
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, PANEL_W, PanelH);

        OfficialModalHelper.BuildWindowChrome(this, PANEL_W, PanelH,
            "三界总导演试演台", OnCloseRequested, out _titleLabel, 192f);

        const float tabGap = 6f;
        const float minTabW = 100f;
        // With four tabs: 100 * 4 + 6 * 3 = 418 px.
        var modTotalW = minTabW * ModuleNames.Length + tabGap * (ModuleNames.Length - 1);
        var modTabs = OfficialSkinPresets.MakeOfficialTabBar(
            ModuleNames, false, idx =>
            {
                // Reselecting the current tab returns early, so the sub index and level-3 key
                // survive.
                if (idx < 0 || idx >= ModuleNames.Length || idx == _currentModule) return;
                _currentModule = idx;
                _currentSubIdx = 0;
                _currentLevel3Key = string.Empty;
                RebuildSubCategories();
                RebuildCards();
            }, _currentModule, minTabW, TopBarH, (int)tabGap);
        _moduleTabs = modTabs.Item1;
        _moduleTabs.Name = "ModuleTabs";
        OfficialSkinPresets.ApplyBox(_moduleTabs,
            OuterPadX, TopBarY, modTotalW, TopBarH);
        AddChild(_moduleTabs);

        const float rightBtnW = 120f;
        const float rightBtnGap = 10f;
        var rightBtnX = PANEL_W - OuterPadX - rightBtnW;
        OfficialModalHelper.CreatePresetButton(this, "BtnJumpSpawn", "直飞任务怪",
            rightBtnX, TopBarY, rightBtnW, TopBarH, () => _ = TriggerJumpToActiveSpawnAsync(), true);
        var tierX = OuterPadX + modTotalW + 24f;
        // The tier label fills the gap from 24 px past the tabs to 10 px before the jump button,
        // never narrower than 60 px.
        var tierW = Math.Max(60f, rightBtnX - tierX - rightBtnGap);
        _tierLabel = OfficialModalHelper.CreateRichLabel(this, "TierStatusLabel",
            tierX, TopBarY, tierW, TopBarH, "",
            fontSize: 16, alignMode: 2, singleLine: true, colorRgb: 0xFFD966, edgeLen: 1);
        UpdateTierHeaderLabel();

        _subCategoryInset = OfficialModalHelper.CreateDarkInset(this, "SubCategoryInset",
            OuterPadX, BodyY, LeftPanelW, BodyH);

        var (list, bar) = OfficialModalHelper.CreateScrollListWithBar(
            this, "StageCardList",
            RightPanelX, BodyY, RightPanelW, BodyH, 28f, 14f, true);
        _cardList = list;
        _cardScrollBar = bar;
        // The background is looked up by name and may be null.
        _cardListBg = GetNodeOrNull<OfficialNineSlice>("StageCardListBg");
        const float Level3GroupBarH = 28f;
        // The level-3 bar overlays the top 28 px of the card area and starts hidden.
        _level3GroupInset = OfficialModalHelper.CreateDarkInset(this, "Level3GroupInset",
            RightPanelX, BodyY, RightPanelW, Level3GroupBarH);
        _level3GroupInset.Visible = false;
        _level3GroupBar = new Control
        {
            Name = "Level3GroupBar",
            MouseFilter = MouseFilterEnum.Pass,
        };
        _level3GroupInset.AddChild(_level3GroupBar);
        // The width is derived from the list size at build time, less 12 px, with a floor of 280.
        _cardInnerW = Math.Max(280f, _cardList.Size.X - 12f);

        var statusPadX = OuterPadX;
        var statusW = PANEL_W - statusPadX * 2f;
        OfficialModalHelper.CreateDarkInset(this, "StatusBarBg", statusPadX, FooterY, statusW, FooterH);
        // Status text is stored unescaped and escaped only when shown.
        _statusBarLabel = OfficialModalHelper.CreateRichLabel(this, "FooterStatusLabel",
            statusPadX + 10f, FooterY, statusW - 20f, FooterH, EscapeMarkup(_statusMessage),
            fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xF5EED8, edgeLen: 1);
    }

    private void UpdateTierHeaderLabel()
    {
        if (_tierLabel == null || !GodotObject.IsInstanceValid(_tierLabel))
        {
            return;
        }

        var lv = DirectorF2NetClient.FindBenchmarkLevel(_selectedBenchmarkLevel);
        var tier = DirectorF2NetClient.FindBenchmarkTier(_selectedBenchmarkTier);
        // Only the text before the first '·' is kept; for example, "Lv3·elite" shows as "Lv3".
        var shortLevel = lv.ShortCaption.Split('·')[0].Trim();
        var shortTier = tier.ShortCaption.Split('·')[0].Trim();
        _tierLabel.SetContent(shortLevel + " · " + shortTier);
    }

    private void SetStatus(string message)
    {
        // The message is sanitised once on store and escaped on every display.
        _statusMessage = SanitizeDisplayText(message);
        if (_statusBarLabel != null && GodotObject.IsInstanceValid(_statusBarLabel))
        {
            _statusBarLabel.SetContent(EscapeMarkup(_statusMessage));
        }
    }

    // ═══════════════════ 模块 / 子类映射 ═══════════════════

    private static bool HasOrigin(DirectorF2NarrativeSceneOptionDto opt, string origin) =>
        opt != null && !string.IsNullOrWhiteSpace(opt.Origin) &&
        string.Equals(opt.Origin.Trim(), origin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the three narrative origins pass; tools is excluded.
    /// </summary>
    private static bool IsValidNarrativeOrigin(string? origin) =>
        !string.IsNullOrWhiteSpace(origin) &&
        (string.Equals(origin.Trim(), ModuleOfficial, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(origin.Trim(), ModuleHuaji, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(origin.Trim(), ModuleProject, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null SourceOrigin gives null through ?., which never equals the key.
    /// </summary>
    private static bool IsOfficialMovieScript(DirectorF2NetClient.F2MovieScriptSummaryDto item) =>
        item != null && string.Equals(item.SourceOrigin?.Trim(), ModuleOfficial, StringComparison.OrdinalIgnoreCase);

    private static bool IsProjectMovieScript(DirectorF2NetClient.F2MovieScriptSummaryDto item) =>
        item != null && string.Equals(item.SourceOrigin?.Trim(), ModuleProject, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Atoms with a blank SubGroup are grouped under a fixed default label.
    /// </summary>
    private static string ResolveOfficialAtomSubGroup(DirectorF2NarrativeSceneOptionDto opt)
    {
        if (!string.IsNullOrWhiteSpace(opt.SubGroup))
        {
            return opt.SubGroup.Trim();
        }

        return "合集速览";
    }

    /// <summary>
    /// Origins are matched case-insensitively, categories ordinally. In most modules the last
    /// sub-tab catches everything of that origin its siblings miss, but project micro scripts also
    /// drops one archive category, so those items appear in no tab. Unmatched module or sub keys
    /// return an empty list.
    /// </summary>
    private List<DirectorF2NarrativeSceneOptionDto> FilterNarratives(string moduleKey, string subKey, bool applyLevel3Filter = true)
    {
        switch (moduleKey)
        {
            case ModuleOfficial:
                switch (subKey)
                {
                    case SubOfficialAtoms:
                        // The level-3 group filter applies only here, and only when requested and
                        // a key is set.
                        return _narratives.Where(o => HasOrigin(o, ModuleOfficial) && string.Equals(o.Category, "官服单原子", StringComparison.Ordinal)
                            && (!applyLevel3Filter || string.IsNullOrWhiteSpace(_currentLevel3Key) || string.Equals(ResolveOfficialAtomSubGroup(o), _currentLevel3Key, StringComparison.Ordinal))).ToList();
                    case SubOfficialCombos:
                        return _narratives.Where(o => HasOrigin(o, ModuleOfficial) && string.Equals(o.Category, "官服常用组合", StringComparison.Ordinal)).ToList();
                    case SubOfficialNewDemos:
                        return _narratives.Where(o => HasOrigin(o, ModuleOfficial) && string.Equals(o.Category, "官服新Demo(4组)", StringComparison.Ordinal)).ToList();
                    case SubOfficialStoryDemos:
                        return _narratives.Where(o => HasOrigin(o, ModuleOfficial) && !string.Equals(o.Category, "官服单原子", StringComparison.Ordinal)
                            && !string.Equals(o.Category, "官服常用组合", StringComparison.Ordinal) && !string.Equals(o.Category, "官服新Demo(4组)", StringComparison.Ordinal)).ToList();
                }
                break;
            case ModuleHuaji:
                switch (subKey)
                {
                    case SubHuajiAtoms:
                        // A null Category counts as empty, so it lands in atoms, not story demos.
                        return _narratives.Where(o => HasOrigin(o, ModuleHuaji) && !(o.Category ?? string.Empty).StartsWith("0.", StringComparison.Ordinal)).ToList();
                    case SubHuajiStoryDemos:
                        return _narratives.Where(o => HasOrigin(o, ModuleHuaji) && (o.Category ?? string.Empty).StartsWith("0.", StringComparison.Ordinal)).ToList();
                }
                break;
            case ModuleProject:
                switch (subKey)
                {
                    case SubProjectDark8:
                        return _narratives.Where(o => HasOrigin(o, ModuleProject) && (o.Category ?? string.Empty).StartsWith("★", StringComparison.Ordinal)).ToList();
                    case SubProjectInvestigation:
                        return _narratives.Where(o => HasOrigin(o, ModuleProject) && (o.Category ?? string.Empty).StartsWith("4.", StringComparison.Ordinal)).ToList();
                    case SubProjectRuleBattle:
                        return _narratives.Where(o => HasOrigin(o, ModuleProject) && (o.Category ?? string.Empty).StartsWith("5.", StringComparison.Ordinal)).ToList();
                    case SubProjectMicroScripts:
                        // A null Category becomes empty, matches no prefix and no archive label,
                        // and so falls into micro scripts.
                        return _narratives.Where(o => HasOrigin(o, ModuleProject) && !(o.Category ?? string.Empty).StartsWith("★", StringComparison.Ordinal)
                            && !(o.Category ?? string.Empty).StartsWith("4.", StringComparison.Ordinal) && !(o.Category ?? string.Empty).StartsWith("5.", StringComparison.Ordinal)
                            && !string.Equals(o.Category, "内部归档", StringComparison.Ordinal)).ToList();
                }
                break;
        }
        return new List<DirectorF2NarrativeSceneOptionDto>();
    }

    private SubCategoryDef[] GetSubCategoriesForCurrentModule()
    {
        switch (_currentModule)
        {
            case 0:
            {
                // The atom count skips the level-3 filter so the tab label shows the total
                // whatever group is selected.
                var atoms = FilterNarratives(ModuleOfficial, SubOfficialAtoms, false).Count;
                var combos = FilterNarratives(ModuleOfficial, SubOfficialCombos).Count;
                var newDemos = FilterNarratives(ModuleOfficial, SubOfficialNewDemos).Count;
                var movies = _movieScripts.Count(IsOfficialMovieScript);
                var storyDemos = FilterNarratives(ModuleOfficial, SubOfficialStoryDemos).Count;
                return new[]
                {
                    new SubCategoryDef(SubOfficialAtoms, $"官服单原子({atoms})"),
                    new SubCategoryDef(SubOfficialCombos, $"官服常用组合({combos})"),
                    new SubCategoryDef(SubOfficialNewDemos, $"官服新Demo({newDemos}组)"),
                    new SubCategoryDef(SubOfficialMovies, $"官服剧本库({movies})"),
                    new SubCategoryDef(SubOfficialStoryDemos, $"官服剧情Demo({storyDemos})")
                };
            }
            case 1:
            {
                var atoms = FilterNarratives(ModuleHuaji, SubHuajiAtoms).Count;
                var stories = FilterNarratives(ModuleHuaji, SubHuajiStoryDemos).Count;
                return new[]
                {
                    new SubCategoryDef(SubHuajiAtoms, $"画迹基础原子({atoms})"),
                    new SubCategoryDef(SubHuajiStoryDemos, $"画迹剧情Demo({stories})")
                };
            }
            case 2:
            {
                var dark8 = FilterNarratives(ModuleProject, SubProjectDark8).Count;
                var invest = FilterNarratives(ModuleProject, SubProjectInvestigation).Count;
                var rule = FilterNarratives(ModuleProject, SubProjectRuleBattle).Count;
                // The micro scripts count adds project-origin movie scripts to the narratives.
                var micro = FilterNarratives(ModuleProject, SubProjectMicroScripts).Count + _movieScripts.Count(IsProjectMovieScript);
                return new[]
                {
                    new SubCategoryDef(SubProjectDark8, $"★ 暗黑8招({dark8})"),
                    new SubCategoryDef(SubProjectInvestigation, $"原创探案双册({invest})"),
                    new SubCategoryDef(SubProjectRuleBattle, $"原创规则战({rule})"),
                    new SubCategoryDef(SubProjectMicroScripts, $"自研微剧本({micro})")
                };
            }
            // The default branch covers index 3 and any other value; tool tabs are fixed, and only
            // the atmosphere tab shows a count.
            default:
                return new[]
                {
                    new SubCategoryDef(SubToolsTier, "练度与开关"),
                    new SubCategoryDef(SubToolsWheel, "16格转盘预览"),
                    new SubCategoryDef(SubToolsAtmosphere, $"氛围画布({Lordemex.Client.ContentPlay.ContentAtmosphereCanvas.Presets.Count})")
                };
        }
    }
}
