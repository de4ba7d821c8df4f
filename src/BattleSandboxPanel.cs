/*
 * Builds and runs an in-battle debug panel in Godot. The user locks a unit from the current battle
 * snapshot and sends sandbox commands for it: edit HP, MP, rage and per-unit resources, force a
 * skill cast at a chosen target, or add, remove and clear statuses. Each change goes out as a
 * BattleSandboxCommandRequestDto through BattleSandboxClient, and after a successful command the
 * panel redraws from the snapshot and resource map in the reply, not from what was typed. A
 * catalog request fills the skill, status and resource lists, while the local battle service
 * supplies a snapshot at once so the unit list is not empty while the reply is pending.
 * ApplySnapshotToPanel is the common funnel: it reorders units, repairs selections and rebuilds
 * every list that depends on the selected unit. A shared _busy flag holds back commands and
 * unforced catalog loads while a request is pending, and a session id check drops replies that
 * belong to a battle other than the current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.Client.Services.Remote;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
public partial class BattleSandboxPanel : BasePanel
{
    /// <summary>
    /// Window id assigned to the base panel in _Ready.
    /// </summary>
    public const int WINDOW_ID = 77;
    public static readonly float PANEL_W = 816f;
    static readonly float PanelH = 572f;
    static readonly float OuterPadX = 16f;
    static readonly float TopBarY = 39f;
    static readonly float TopBarH = 28f;
    /// <summary>
    /// The body starts below the tab bar with an 8-unit gap: 39 + 28 + 8 = 75.
    /// </summary>
    static readonly float BodyY = TopBarY + TopBarH + 8f;
    static readonly float FooterH = 24f;
    /// <summary>
    /// The footer sits 10 above the bottom edge: 572 - 10 - 24 = 538.
    /// </summary>
    static readonly float FooterY = PanelH - 10f - FooterH;
    /// <summary>
    /// The body stops 8 above the footer: 538 - 8 - 75 = 455. The unit column and the right inset
    /// share this height.
    /// </summary>
    static readonly float BodyH = FooterY - 8f - BodyY;
    static readonly float LeftColW = 240f;
    /// <summary>
    /// The right column starts after the 240-wide unit column and a 12 gap: 16 + 240 + 12 = 268.
    /// </summary>
    static readonly float RightColX = OuterPadX + LeftColW + 12f;
    /// <summary>
    /// It runs to the right padding, so it is 816 - 16 - 268 = 532 wide.
    /// </summary>
    static readonly float RightColW = PANEL_W - OuterPadX - RightColX;
    static readonly float RightPad = 10f;
    /// <summary>
    /// Inner content band inside the right inset: x = 268 + 10 = 278, width = 532 - 20 = 512. All
    /// three pages are laid out inside this band.
    /// </summary>
    static readonly float InnerX = RightColX + RightPad;
    static readonly float InnerW = RightColW - RightPad * 2f;
    static readonly float ScrollBarW = 14f;
    /// <summary>
    /// The number of captions fixes the page index range that SwitchPage clamps to, and the tab bar
    /// width computed in BuildLayout.
    /// </summary>
    static readonly string[] PageTabNames = { "属性与资源", "强制施法", "状态操控" };

    /// <summary>
    /// Frame resource passed by each of the five list rebuilds to SetVirtualOptions.
    /// </summary>
    const string DarkListFramePath = "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";

    int _currentPage;
    /// <summary>
    /// Battle session id last learned from the live battle service or from a server reply. It is
    /// used when no live id can be read, and it is the comparison point in IsSessionResponseStale.
    /// </summary>
    string _sessionId;
    /// <summary>
    /// Number of the locked unit. 0 means none, and EnsureUnitLocked rejects that before any
    /// command is sent.
    /// </summary>
    int _selectedUnitNumber;
    /// <summary>
    /// Instance id of the selected unit, or null when the snapshot gives a blank one. It is sent
    /// with each command next to the unit number and cleared when the session changes.
    /// </summary>
    string _selectedUnitInstanceId;
    /// <summary>
    /// Cast target number. 0 means automatic targeting, and ApplySnapshotToPanel resets it to 0
    /// when that unit disappears from the snapshot.
    /// </summary>
    int _selectedTargetUnitNumber;
    string _selectedResourceName = string.Empty;
    /// <summary>
    /// Skill key sent with force_cast. It holds the entry's Id, or its numeric SkillId as text when
    /// Id is blank.
    /// </summary>
    string _selectedSkillId = string.Empty;
    string _selectedSkillDisplay = string.Empty;
    /// <summary>
    /// Catalog selection for adding and active selection for removal are kept apart, so picking a
    /// catalog row does not change which status gets removed.
    /// </summary>
    string _selectedCatalogStatusName = string.Empty;
    string _selectedActiveStatusName = string.Empty;
    /// <summary>
    /// Values of the selected unit as last synced from a snapshot. SendSetStatsAsync compares the
    /// inputs against these and sends only the fields that differ.
    /// </summary>
    int? _baselineHp;
    int? _baselineMaxHp;
    int? _baselineTrueMaxHp;
    int? _baselineMp;
    int? _baselineMaxMp;
    int? _baselineRage;
    bool _includePassiveSkills;
    bool _catalogLoaded;
    /// <summary>
    /// Shared by catalog loads and commands. While it is set, ExecuteCommandAsync refuses to run
    /// and LoadCatalogAsync returns unless forced.
    /// </summary>
    bool _busy;

    BattleSessionSnapshotDto _snapshot;
    /// <summary>
    /// Snapshot units sorted player side first, then by number. A unit list row index maps straight
    /// into this list, which OnUnitRowActivated, ResolveUnitRowColor and CycleCastTargetUnit rely
    /// on.
    /// </summary>
    readonly List<BattleSessionUnitDto> _orderedUnits = new List<BattleSessionUnitDto>();
    /// <summary>
    /// Resource values keyed by unit number, then by resource name with ordinal comparison. The map
    /// is replaced only when a reply carries one, and cleared when the session changes.
    /// </summary>
    readonly Dictionary<int, Dictionary<string, int>> _unitResources = new Dictionary<int, Dictionary<string, int>>();
    readonly List<BattleSandboxSkillEntryDto> _allSkills = new List<BattleSandboxSkillEntryDto>();
    /// <summary>
    /// The filtered lists are index-aligned with the rows last handed to their scroll lists, so a
    /// row activation resolves by plain indexing.
    /// </summary>
    readonly List<BattleSandboxSkillEntryDto> _filteredSkills = new List<BattleSandboxSkillEntryDto>();
    readonly List<BattleSandboxStatusEntryDto> _allStatuses = new List<BattleSandboxStatusEntryDto>();
    readonly List<BattleSandboxStatusEntryDto> _filteredStatuses = new List<BattleSandboxStatusEntryDto>();
    readonly List<BattleSandboxResourceEntryDto> _allResources = new List<BattleSandboxResourceEntryDto>();
    /// <summary>
    /// Internal status names in the same order as the active status rows, so a row index resolves
    /// to the name to remove.
    /// </summary>
    readonly List<string> _activeStatusNames = new List<string>();

    /// <summary>
    /// Each control built for a page is registered in that page's bucket so SwitchPage can show or
    /// hide the page as a whole. A control left out of its bucket would stay visible on every page.
    /// </summary>
    readonly List<Control> _pageStatsControls = new List<Control>();
    readonly List<Control> _pageCastControls = new List<Control>();
    readonly List<Control> _pageStatusControls = new List<Control>();

    OfficialRichText _titleLabel;
    OfficialTabGroup _pageTabs;
    OfficialSelectButton _dumpOnQCheckbox;

    OfficialScrollList _unitList;
    OfficialRichText _unitSummaryLabel;
    OfficialRichText _statusBarLabel;

    OfficialInput _hpInput;
    OfficialInput _maxHpInput;
    OfficialInput _mpInput;
    OfficialInput _maxMpInput;
    OfficialInput _rageInput;

    OfficialScrollList _resourceList;
    OfficialRichText _resourceSelectedLabel;
    OfficialInput _resourceValueInput;

    OfficialRichText _castTargetLabel;
    OfficialSelectButton _includePassiveCheckbox;
    OfficialSearchBox _skillSearchBox;
    OfficialScrollList _skillList;
    OfficialRichText _selectedSkillLabel;

    OfficialScrollList _activeStatusList;
    OfficialSearchBox _statusSearchBox;
    OfficialInput _statusDurationInput;
    OfficialScrollList _catalogStatusList;

    /// <summary>
    /// Static, so the setting lives for the process independently of any panel instance. The
    /// top-bar checkbox writes it, and OnOpened pushes it back into the checkbox.
    /// </summary>
    public static bool AlsoPrintSystemDumpOnQ { get; private set; }
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PANEL_W, PanelH);

    public override void _Ready()
    {
        Name = "BattleSandboxPanel";
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        MouseFilter = MouseFilterEnum.Stop;

        base._Ready();
        BuildLayout();
        // All page controls are created visible, so switching to page 0 is what hides the cast and
        // status pages after the build.
        SwitchPage(0);
        CenterPanelOnGameArea();
        // The local snapshot is applied first so the unit list fills at once. The catalog request
        // is fire-and-forget, and its reply rebuilds the lists again.
        RefreshLocalSnapshot();
        _ = LoadCatalogAsync();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        if (_dumpOnQCheckbox != null && GodotObject.IsInstanceValid(_dumpOnQCheckbox))
        {
            _dumpOnQCheckbox.SetSelectedState(AlsoPrintSystemDumpOnQ);
        }
        RefreshLocalSnapshot();
        // The load is forced only while no catalog has been loaded. A reopen during a pending
        // request therefore still fetches the first catalog, but once a catalog exists a busy
        // panel skips the refresh.
        _ = LoadCatalogAsync(forceRefresh: !_catalogLoaded);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// The position is clamped on each mouse motion so dragging cannot push the panel outside the
    /// game area.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        if (@event is InputEventMouseMotion)
        {
            ClampToGameArea();
        }
    }

    /// <summary>
    /// Locks onto a unit on request from outside the panel. A number of 0 or less keeps the current
    /// selection, and ApplySnapshotToPanel may still replace the number with the first unit if the
    /// snapshot lacks it. Before the node is ready no request is made, because _Ready loads the
    /// catalog itself. Afterwards, a missing catalog triggers a full load, while a loaded one only
    /// refreshes the session, snapshot and resources.
    /// </summary>
    public void FocusUnit(int unitNumber)
    {
        if (unitNumber > 0)
        {
            _selectedUnitNumber = unitNumber;
        }
        RefreshLocalSnapshot();
        if (IsNodeReady())
        {
            if (!_catalogLoaded)
            {
                _ = LoadCatalogAsync();
            }
            else
            {
                _ = RefreshCatalogSnapshotOnlyAsync();
            }
        }
    }

    void BuildLayout()
    {
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, PANEL_W, PanelH);
        OfficialModalHelper.BuildWindowChrome(
            this,
            PANEL_W,
            PanelH,
            "战内单位沙盒操控台 (Q)",
            OnCloseRequested,
            out _titleLabel,
            250f);

        float tabSpacing = 6f;
        float tabWidth = 106f;
        // Three tabs of 106 with two gaps of 6: 318 + 12 = 330.
        float tabsTotalWidth = tabWidth * PageTabNames.Length + tabSpacing * (PageTabNames.Length - 1);
        (_pageTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
            PageTabNames,
            false,
            SwitchPage,
            0,
            tabWidth,
            TopBarH,
            (int)tabSpacing);
        _pageTabs.Name = "SandboxPageTabs";
        OfficialSkinPresets.ApplyBox(_pageTabs, OuterPadX, TopBarY, tabsTotalWidth, TopBarH);
        AddChild(_pageTabs);

        float refreshWidth = 72f;
        float refreshX = PANEL_W - OuterPadX - refreshWidth;
        // The refresh button always forces the load, so it runs even while _busy is set.
        OfficialModalHelper.CreatePresetButton(this, "BtnRefreshSandbox", "刷 新", refreshX, TopBarY, refreshWidth, TopBarH, delegate { _ = LoadCatalogAsync(forceRefresh: true); }, primaryRed: false);

        // The checkbox starts 16 after the tabs (16 + 330 + 16 = 362) and may extend to 12 short
        // of the refresh button at 728, which gives 354. The 190 floor only applies if that space
        // shrinks.
        float checkboxX = OuterPadX + tabsTotalWidth + 16f;
        float checkboxMaxW = Mathf.Max(190f, refreshX - checkboxX - 12f);
        _dumpOnQCheckbox = CreateDarkCheckBox(
            this,
            "ChkDumpOnQ",
            "Q键同时输出系统差值报告",
            checkboxX,
            TopBarY + 2f,
            checkboxMaxW,
            AlsoPrintSystemDumpOnQ);
        // The toggle writes the static flag immediately and reports the new state in the footer.
        _dumpOnQCheckbox.SelectionChanged += (selected) =>
        {
            AlsoPrintSystemDumpOnQ = selected;
            SetStatus(selected
                ? "已开启：按 Q 聚焦单位时同步向系统频道打印差值报告。"
                : "已关闭：按 Q 仅打开/聚焦战内沙盒操控台。");
        };

        OfficialSectionHeader unitHeader = CreateSectionHeader(this, "UnitListHeader", "在场单位（点击锁定）", OuterPadX, BodyY, LeftColW, TopBarH);
        unitHeader.ShowWings = false;

        // The unit list sits under its header: y = 75 + 28 + 4 = 107, height = 455 - 32 = 423,
        // with rows 28 high.
        float unitListY = BodyY + TopBarH + 4f;
        float unitListHeight = BodyH - TopBarH - 4f;
        var (unitList, _) = OfficialModalHelper.CreateScrollListWithBar(
            this,
            "UnitList",
            OuterPadX,
            unitListY,
            LeftColW,
            unitListHeight,
            28f,
            ScrollBarW);
        _unitList = unitList;
        // Dead units get a tinted row through the resolver. Their labels also carry a marker set
        // in RebuildUnitList.
        _unitList.RowColorRgbResolver = ResolveUnitRowColor;
        _unitList.RowActivated += OnUnitRowActivated;

        OfficialModalHelper.CreateDarkInset(this, "RightMainInset", RightColX, BodyY, RightColW, BodyH);
        float innerCursor = BodyY + RightPad;
        _unitSummaryLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "UnitSummaryLabel",
            InnerX,
            innerCursor,
            InnerW,
            24f,
            "当前未锁定单位：请先进入战斗或悬停单位按 Q",
            16,
            0,
            true,
            0xFFD966,
            1);
        // The summary label takes the top 24 of the inset plus a 6 gap, so pages start at 85 + 30
        // = 115.
        innerCursor += 24f + 6f;

        float innerTopY = innerCursor;
        // Pages end 10 above the inset bottom: 75 + 455 - 10 = 520.
        float innerBottomY = BodyY + BodyH - RightPad;
        // All three pages are built in the same region and overlap. Only the visibility set by
        // SwitchPage keeps them apart.
        BuildStatsPage(innerTopY, innerBottomY);
        BuildForceCastPage(innerTopY, innerBottomY);
        BuildStatusPage(innerTopY, innerBottomY);

        _statusBarLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "SandboxStatusBar",
            OuterPadX,
            FooterY,
            PANEL_W - OuterPadX * 2f,
            FooterH,
            "就绪：管理员专属战内沙盒操控台，所有变更走服务端权威执行。",
            16,
            0,
            true,
            0xF5EED8,
            1);
    }

    void BuildStatsPage(float topY, float bottomY)
    {
        float y = topY;
        OfficialSectionHeader quickHeader = CreateSectionHeader(this, "StatsQuickHeader", "一键快捷状态", InnerX, y, InnerW, TopBarH);
        _pageStatsControls.Add(quickHeader);
        y += TopBarH + 4f;

        float quickBtnGap = 6f;
        // Four quick buttons with three gaps of 6 across 512: floor(494 / 4) = 123 each.
        float quickBtnWidth = Mathf.Floor((InnerW - quickBtnGap * 3f) / 4f);
        // The quick mode strings are passed through unchanged as QuickMode in a quick_state
        // command.
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnQuickFull", "满血满蓝满怒", InnerX, y, quickBtnWidth, TopBarH, delegate { _ = SendQuickStateAsync("full"); }, primaryRed: true));
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnQuickOneHp", "残血 1 HP", InnerX + (quickBtnWidth + quickBtnGap) * 1f, y, quickBtnWidth, TopBarH, delegate { _ = SendQuickStateAsync("one_hp"); }, primaryRed: false));
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnQuickKill", "直接击杀", InnerX + (quickBtnWidth + quickBtnGap) * 2f, y, quickBtnWidth, TopBarH, delegate { _ = SendQuickStateAsync("kill"); }, primaryRed: false));
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnQuickRevive", "满状态复活", InnerX + (quickBtnWidth + quickBtnGap) * 3f, y, quickBtnWidth, TopBarH, delegate { _ = SendQuickStateAsync("revive"); }, primaryRed: false));
        y += TopBarH + 8f;

        OfficialSectionHeader attrHeader = CreateSectionHeader(this, "StatsAttrHeader", "基础属性编辑", InnerX, y, InnerW, TopBarH);
        _pageStatsControls.Add(attrHeader);
        y += TopBarH + 4f;

        float colGap = 16f;
        // Two columns: floor((512 - 16) / 2) = 248 each. Each input is 248 - 72 - 4 = 172 wide
        // after its label.
        float colW = Mathf.Floor((InnerW - colGap) / 2f);
        float labelW = 72f;
        float inputW = colW - labelW - 4f;
        float leftCol = InnerX;
        float rightCol = InnerX + colW + colGap;

        _hpInput = CreateLabeledInput(this, "Hp", "当前气血", leftCol, y, labelW, inputW, _pageStatsControls);
        _maxHpInput = CreateLabeledInput(this, "MaxHp", "气血上限", rightCol, y, labelW, inputW, _pageStatsControls);
        y += 32f;
        _mpInput = CreateLabeledInput(this, "Mp", "当前魔法", leftCol, y, labelW, inputW, _pageStatsControls);
        _maxMpInput = CreateLabeledInput(this, "MaxMp", "魔法上限", rightCol, y, labelW, inputW, _pageStatsControls);
        y += 32f;
        _rageInput = CreateLabeledInput(this, "Rage", "当前愤怒", leftCol, y, labelW, inputW, _pageStatsControls);

        _pageStatsControls.Add(
            OfficialModalHelper.CreatePresetButton(
                this,
                "BtnApplyStats",
                "应用基础属性",
                rightCol,
                y,
                colW,
                TopBarH,
                delegate { _ = SendSetStatsAsync(); },
                primaryRed: true));
        y += TopBarH + 8f;

        OfficialSectionHeader resHeader = CreateSectionHeader(this, "StatsResHeader", "门派资源调节", InnerX, y, InnerW, TopBarH);
        _pageStatsControls.Add(resHeader);
        y += TopBarH + 4f;

        float resListW = 270f;
        // The resource list fills to the page bottom, with 120 as a floor. At y = 347 its height
        // is 520 - 347 = 173.
        float resListH = Mathf.Max(120f, bottomY - y);
        var (resourceList, resourceBar) = OfficialModalHelper.CreateScrollListWithBar(
            this,
            "ResourceList",
            InnerX,
            y,
            resListW,
            resListH,
            28f,
            ScrollBarW);
        _resourceList = resourceList;
        _resourceList.RowActivated += OnResourceRowActivated;
        TrackScrollListNodes("ResourceList", resourceList, resourceBar, _pageStatsControls);

        // The editor column sits right of the 270-wide list: x = 278 + 270 + 12 = 560, width = 278
        // + 512 - 560 = 230.
        float resRightX = InnerX + resListW + 12f;
        float resRightW = InnerX + InnerW - resRightX;
        float resCursor = y;
        _resourceSelectedLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "ResSelectedLabel",
            resRightX,
            resCursor,
            resRightW,
            24f,
            "请从左侧选择门派资源",
            16,
            0,
            true,
            0xFFD966,
            1);
        _pageStatsControls.Add(_resourceSelectedLabel);
        resCursor += 30f;

        _resourceValueInput = CreateLabeledInput(this, "ResourceVal", "设定值", resRightX, resCursor, 60f, resRightW - 60f - 4f, _pageStatsControls);
        resCursor += 34f;

        _pageStatsControls.Add(
            OfficialModalHelper.CreatePresetButton(
                this,
                "BtnApplyResource",
                "设置门派资源",
                resRightX,
                resCursor,
                resRightW,
                TopBarH,
                delegate { _ = SendSetResourceAsync(overrideValue: null); },
                primaryRed: true));
        resCursor += TopBarH + 8f;

        float resQuickW = Mathf.Floor((resRightW - 6f) / 2f);
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnResZero", "清零 (0)", resRightX, resCursor, resQuickW, TopBarH, delegate { _ = SendSetResourceAsync(overrideValue: 0); }, primaryRed: false));
        // The cap is read at click time, so a resource without a positive cap is set to the
        // fallback of 10.
        _pageStatsControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnResMax", "拉满上限", resRightX + resQuickW + 6f, resCursor, resQuickW, TopBarH, delegate { _ = SendSetResourceAsync(overrideValue: GetSelectedResourceCap()); }, primaryRed: false));
    }

    void BuildForceCastPage(float topY, float bottomY)
    {
        float y = topY;
        OfficialSectionHeader castHeader = CreateSectionHeader(this, "CastHeader", "全量已注册技能检索与强制释放", InnerX, y, InnerW, TopBarH);
        _pageCastControls.Add(castHeader);
        y += TopBarH + 4f;

        float targetLabelW = 174f;
        _castTargetLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "CastTargetLabel",
            InnerX,
            y,
            targetLabelW,
            TopBarH,
            "目标：自动选择",
            16,
            0,
            true,
            0xFFD966,
            1);
        _pageCastControls.Add(_castTargetLabel);

        float targetBtnX = InnerX + targetLabelW + 4f;
        float targetBtnW = 60f;
        float cycleW = 76f;
        float selfW = 60f;
        // Target 0 is sent as the automatic choice. The label is refreshed here because these
        // buttons change the target without a snapshot update.
        _pageCastControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnTargetAuto", "自动", targetBtnX, y, targetBtnW, TopBarH, delegate { _selectedTargetUnitNumber = 0; UpdateCastTargetLabel(); }, primaryRed: false));
        targetBtnX += targetBtnW + 4f;
        _pageCastControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnTargetCycle", "换目标", targetBtnX, y, cycleW, TopBarH, CycleCastTargetUnit, primaryRed: false));
        targetBtnX += cycleW + 4f;
        _pageCastControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnTargetSelf", "自身", targetBtnX, y, selfW, TopBarH, delegate { _selectedTargetUnitNumber = _selectedUnitNumber; UpdateCastTargetLabel(); }, primaryRed: false));
        targetBtnX += selfW + 6f;

        // After the three target buttons, targetBtnX ends at 666, so the checkbox gets max(90, 790
        // - 666) = 124.
        float checkboxMaxW = Mathf.Max(90f, InnerX + InnerW - targetBtnX);
        _includePassiveCheckbox = CreateDarkCheckBox(this, "ChkIncludePassive", "含被动", targetBtnX, y + 2f, checkboxMaxW, _includePassiveSkills);
        _includePassiveCheckbox.SelectionChanged += (selected) =>
        {
            _includePassiveSkills = selected;
            RebuildFilteredSkillList();
        };
        _pageCastControls.Add(_includePassiveCheckbox);
        y += TopBarH + 6f;

        _skillSearchBox = OfficialSkinPresets.EnsureKitChild<OfficialSearchBox>(
            this,
            "SkillSearchBox",
            "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn");
        _skillSearchBox.PlaceholderText = "输入技能 ID、名称或门派筛选...";
        _skillSearchBox.BoxWidth = InnerW;
        _skillSearchBox.BoxHeight = TopBarH;
        OfficialSkinPresets.ApplyBox(_skillSearchBox, InnerX, y, InnerW, TopBarH);
        // Each edit or submit refilters the whole skill catalog. No request is made.
        _skillSearchBox.SearchChanged += (_) => RebuildFilteredSkillList();
        _skillSearchBox.SearchSubmitted += (_) => RebuildFilteredSkillList();
        _pageCastControls.Add(_skillSearchBox);
        y += TopBarH + 6f;

        float actionRowH = TopBarH;
        // The action row is pinned to the page bottom at 520 - 28 = 492.
        float actionRowY = bottomY - actionRowH;
        // The skill list spans from the search row end (y = 215) to 8 above the action row: 492 -
        // 8 - 215 = 269.
        float skillListH = Mathf.Max(120f, actionRowY - 8f - y);
        var (skillList, skillBar) = OfficialModalHelper.CreateScrollListWithBar(
            this,
            "SkillCatalog",
            InnerX,
            y,
            InnerW,
            skillListH,
            28f,
            ScrollBarW);
        _skillList = skillList;
        _skillList.RowActivated += OnSkillRowActivated;
        TrackScrollListNodes("SkillCatalog", skillList, skillBar, _pageCastControls);

        float castBtnW = 156f;
        _selectedSkillLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "SelectedSkillLabel",
            InnerX,
            actionRowY,
            InnerW - castBtnW - 12f,
            actionRowH,
            "未选择技能：请从列表点击技能",
            16,
            0,
            true,
            0xF5EED8,
            1);
        _pageCastControls.Add(_selectedSkillLabel);

        _pageCastControls.Add(
            OfficialModalHelper.CreatePresetButton(
                this,
                "BtnForceCast",
                "立即强制释放",
                InnerX + InnerW - castBtnW,
                actionRowY,
                castBtnW,
                actionRowH,
                delegate { _ = SendForceCastAsync(); },
                primaryRed: true));
    }

    void BuildStatusPage(float topY, float bottomY)
    {
        float y = topY;
        OfficialSectionHeader activeHeader = CreateSectionHeader(this, "ActiveStatusHeader", "当前单位已挂状态（点击选中）", InnerX, y, InnerW, TopBarH);
        _pageStatusControls.Add(activeHeader);
        y += TopBarH + 4f;

        float activeListH = 100f;
        float activeBtnW = 144f;
        // The active list leaves room for a 144-wide button column: 512 - 144 - 12 = 356.
        float activeListW = InnerW - activeBtnW - 12f;
        var (activeStatusList, activeBar) = OfficialModalHelper.CreateScrollListWithBar(
            this,
            "ActiveStatuses",
            InnerX,
            y,
            activeListW,
            activeListH,
            28f,
            ScrollBarW);
        _activeStatusList = activeStatusList;
        _activeStatusList.RowActivated += OnActiveStatusRowActivated;
        TrackScrollListNodes("ActiveStatuses", activeStatusList, activeBar, _pageStatusControls);

        float activeBtnX = InnerX + activeListW + 12f;
        _pageStatusControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnRemoveStatus", "移除选中状态", activeBtnX, y + 4f, activeBtnW, TopBarH, delegate { _ = SendRemoveStatusAsync(); }, primaryRed: false));
        _pageStatusControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnClearStatuses", "清空全部状态", activeBtnX, y + TopBarH + 12f, activeBtnW, TopBarH, delegate { _ = SendClearStatusesAsync(); }, primaryRed: true));
        y += activeListH + 8f;

        OfficialSectionHeader addHeader = CreateSectionHeader(this, "AddStatusHeader", "全量官服状态检索与附加", InnerX, y, InnerW, TopBarH);
        _pageStatusControls.Add(addHeader);
        y += TopBarH + 4f;

        float addBtnW = 130f;
        float addInputW = 66f;
        float durationLabelW = 44f;
        // The search box shares its row with the duration label, the input and the add button: 512
        // - 130 - 66 - 44 - 18 = 254.
        float statusSearchW = InnerW - addBtnW - addInputW - durationLabelW - 18f;
        _statusSearchBox = OfficialSkinPresets.EnsureKitChild<OfficialSearchBox>(
            this,
            "StatusSearchBox",
            "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn");
        _statusSearchBox.PlaceholderText = "输入状态名/ID/分类筛选...";
        _statusSearchBox.BoxWidth = statusSearchW;
        _statusSearchBox.BoxHeight = TopBarH;
        OfficialSkinPresets.ApplyBox(_statusSearchBox, InnerX, y, statusSearchW, TopBarH);
        _statusSearchBox.SearchChanged += (_) => RebuildFilteredStatusList();
        _statusSearchBox.SearchSubmitted += (_) => RebuildFilteredStatusList();
        _pageStatusControls.Add(_statusSearchBox);

        float durationRowX = InnerX + statusSearchW + 6f;
        _pageStatusControls.Add(OfficialModalHelper.CreateRichLabel(this, "DurationLbl", durationRowX, y, durationLabelW, TopBarH, "回合", 16, 1, true, 0xF5EED8, 1));
        durationRowX += durationLabelW + 6f;
        // The initial 3 matches the fallback SendAddStatusAsync uses for a blank or unparsable
        // duration.
        _statusDurationInput = CreateDarkInput(this, "StatusDurationInput", durationRowX, y + 1f, addInputW, 26f, "3");
        _pageStatusControls.Add(_statusDurationInput);
        durationRowX += addInputW + 6f;
        _pageStatusControls.Add(OfficialModalHelper.CreatePresetButton(this, "BtnAddStatus", "挂上选中状态", durationRowX, y, addBtnW, TopBarH, delegate { _ = SendAddStatusAsync(); }, primaryRed: true));
        y += TopBarH + 6f;

        // The catalog starts at y = 287 + 34 = 321 and fills to 520, which is 199 high.
        float catalogH = Mathf.Max(120f, bottomY - y);
        var (catalogStatusList, catalogBar) = OfficialModalHelper.CreateScrollListWithBar(
            this,
            "StatusCatalog",
            InnerX,
            y,
            InnerW,
            catalogH,
            28f,
            ScrollBarW);
        _catalogStatusList = catalogStatusList;
        _catalogStatusList.RowActivated += OnCatalogStatusRowActivated;
        TrackScrollListNodes("StatusCatalog", catalogStatusList, catalogBar, _pageStatusControls);
    }

    /// <summary>
    /// Adds a scroll list, its bar and, if one exists, the background node named from the prefix to
    /// a page bucket, so page switching hides all three together.
    /// </summary>
    void TrackScrollListNodes(string prefix, OfficialScrollList list, OfficialScrollBar bar, List<Control> bucket)
    {
        var background = GetNodeOrNull<Control>($"{prefix}Bg");
        if (background != null)
        {
            bucket.Add(background);
        }
        bucket.Add(list);
        bucket.Add(bar);
    }

    void SwitchPage(int pageIndex)
    {
        // Out-of-range indexes are clamped into 0 to 2, so exactly one bucket is shown.
        _currentPage = Math.Clamp(pageIndex, 0, PageTabNames.Length - 1);
        SetControlListVisible(_pageStatsControls, _currentPage == 0);
        SetControlListVisible(_pageCastControls, _currentPage == 1);
        SetControlListVisible(_pageStatusControls, _currentPage == 2);
    }

    static void SetControlListVisible(List<Control> controls, bool visible)
    {
        foreach (var c in controls)
        {
            // Freed or null controls are skipped instead of touched.
            if (c != null && GodotObject.IsInstanceValid(c))
            {
                c.Visible = visible;
            }
        }
    }

    /// <summary>
    /// Returns a session id only when the registered battle service is the remote implementation
    /// and its current id is non-empty. An exception from the lookup is swallowed and treated as no
    /// live session, so callers fall back to _sessionId.
    /// </summary>
    string ResolveLiveSessionId()
    {
        try
        {
            if (ServiceLocator.Get<IBattleService>() is RemoteBattleService remote
                && !string.IsNullOrEmpty(remote.CurrentBattleSessionId))
            {
                return remote.CurrentBattleSessionId;
            }
        }
        catch
        {
        }

        return null;
    }

    string ResolveEffectiveSessionId()
    {
        return ResolveLiveSessionId() ?? _sessionId;
    }

    /// <summary>
    /// A reply without a session id is never stale. If a live id exists, a different reply id is
    /// stale. If there is no live id, the reply id is compared with the remembered _sessionId, and
    /// it is accepted when neither is known. Example: live A with reply B is stale, while no live
    /// id with remembered A and reply A is accepted.
    /// </summary>
    bool IsSessionResponseStale(string respSessionId)
    {
        if (string.IsNullOrEmpty(respSessionId))
        {
            return false;
        }

        string live = ResolveLiveSessionId();
        if (!string.IsNullOrEmpty(live) && !string.Equals(live, respSessionId, StringComparison.Ordinal))
        {
            return true;
        }

        if (string.IsNullOrEmpty(live) && !string.IsNullOrEmpty(_sessionId)
            && !string.Equals(_sessionId, respSessionId, StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    void RefreshLocalSnapshot()
    {
        try
        {
            string live = ResolveLiveSessionId();
            // A changed live session invalidates the instance id and the cached resources, which
            // belong to the previous battle.
            if (!string.IsNullOrEmpty(live) && !string.Equals(_sessionId, live, StringComparison.Ordinal))
            {
                _sessionId = live;
                _selectedUnitInstanceId = null;
                _unitResources.Clear();
            }

            BattleSessionSnapshotDto snap = ServiceLocator.Get<IBattleService>().GetSnapshot();
            if (snap != null)
            {
                // No resource map is passed, so the cached per-unit resources stay as they are.
                // Exceptions from the service are swallowed, leaving the panel unchanged.
                ApplySnapshotToPanel(snap, unitResources: null);
            }
        }
        catch
        {
        }
    }

    async System.Threading.Tasks.Task LoadCatalogAsync(bool forceRefresh = false)
    {
        if (_busy && !forceRefresh)
        {
            return;
        }

        _busy = true;
        SetStatus("正在向服务端拉取全量技能 / 状态 / 门派资源目录...");

        try
        {
            // Execution resumes here after the await, and the validity check stops work on a panel
            // that was freed in the meantime.
            BattleSandboxCatalogResponseDto resp = await BattleSandboxClient.GetCatalogAsync(true);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            if (resp == null)
            {
                SetStatus("目录拉取失败：未连接服务器或请求超时。", isError: true);
                return;
            }

            if (!resp.Success)
            {
                SetStatus("目录拉取被拒：" + (resp.Reason ?? "无管理员权限"), isError: true);
                return;
            }

            // The stale check runs before the reply's session id is adopted. Otherwise a late
            // reply from an old battle would overwrite the current id.
            if (IsSessionResponseStale(resp.SessionId))
            {
                SetStatus("战斗会话已切换，已忽略过期目录响应。");
                return;
            }

            if (!string.IsNullOrEmpty(resp.SessionId))
            {
                _sessionId = resp.SessionId;
            }

            // The catalog lists are replaced wholesale: skills sorted by SkillId, statuses by
            // StatusId and then by ordinal name, so row order is stable between loads.
            _catalogLoaded = true;
            _allSkills.Clear();
            if (resp.Skills != null)
            {
                _allSkills.AddRange(resp.Skills.OrderBy(s => s.SkillId));
            }

            _allStatuses.Clear();
            if (resp.Statuses != null)
            {
                _allStatuses.AddRange(resp.Statuses.OrderBy(s => s.StatusId).ThenBy(s => s.Name, StringComparer.Ordinal));
            }

            _allResources.Clear();
            // Detailed resource entries take priority. Plain names are used only when none arrive,
            // and each gets a fixed cap of 99.
            if (resp.ResourceEntries != null && resp.ResourceEntries.Count > 0)
            {
                _allResources.AddRange(resp.ResourceEntries);
            }
            else if (resp.Resources != null)
            {
                foreach (string resName in resp.Resources)
                {
                    _allResources.Add(new BattleSandboxResourceEntryDto { Name = resName, Cap = 99 });
                }
            }

            // With no resource chosen yet, the first entry is preselected so the set and max
            // buttons have a target.
            if (string.IsNullOrEmpty(_selectedResourceName) && _allResources.Count > 0)
            {
                _selectedResourceName = _allResources[0].Name;
            }

            // A reply without a snapshot reuses the stored one, so the lists still rebuild with
            // the new resources.
            ApplySnapshotToPanel(resp.Snapshot ?? _snapshot, resp.UnitResources);
            RebuildFilteredSkillList();
            RebuildFilteredStatusList();
            SetStatus($"目录已就绪：技能 {_allSkills.Count} · 状态 {_allStatuses.Count} · 门派资源 {_allResources.Count}");
        }
        finally
        {
            // Runs on every exit, including the early returns, so _busy is cleared whatever the
            // outcome.
            _busy = false;
        }
    }

    /// <summary>
    /// Sends the same request as LoadCatalogAsync but ignores _busy, reports nothing, and keeps the
    /// catalog lists. Only the session id, snapshot and per-unit resources are taken from a
    /// successful, current reply.
    /// </summary>
    async System.Threading.Tasks.Task RefreshCatalogSnapshotOnlyAsync()
    {
        BattleSandboxCatalogResponseDto resp = await BattleSandboxClient.GetCatalogAsync(true);
        if (!GodotObject.IsInstanceValid(this) || resp == null || !resp.Success)
        {
            return;
        }

        if (IsSessionResponseStale(resp.SessionId))
        {
            return;
        }

        if (!string.IsNullOrEmpty(resp.SessionId))
        {
            _sessionId = resp.SessionId;
        }

        ApplySnapshotToPanel(resp.Snapshot ?? _snapshot, resp.UnitResources);
    }

    void ApplySnapshotToPanel(BattleSessionSnapshotDto snapshot, Dictionary<int, Dictionary<string, int>> unitResources)
    {
        // A null snapshot keeps the previous one, so callers may pass a reply's missing snapshot
        // directly.
        if (snapshot != null)
        {
            _snapshot = snapshot;
        }

        if (unitResources != null)
        {
            _unitResources.Clear();
            foreach (var kv in unitResources)
            {
                // Each inner map is copied with ordinal comparison, so later changes to the
                // reply's dictionaries do not reach the cache.
                _unitResources[kv.Key] = new Dictionary<string, int>(kv.Value, StringComparer.Ordinal);
            }
        }

        _orderedUnits.Clear();
        if (_snapshot?.Units != null)
        {
            _orderedUnits.AddRange(_snapshot.Units.OrderBy(u => u.IsPlayerSide ? 0 : 1).ThenBy(u => u.Number));
        }

        // If the locked number is not in the snapshot, the first ordered unit is chosen, which
        // also turns an initial 0 into a real unit. With no units, the number is left unchanged.
        if (_orderedUnits.Count > 0 && !_orderedUnits.Any(u => u.Number == _selectedUnitNumber))
        {
            _selectedUnitNumber = _orderedUnits[0].Number;
        }

        if (_selectedTargetUnitNumber > 0 && !_orderedUnits.Any(u => u.Number == _selectedTargetUnitNumber))
        {
            _selectedTargetUnitNumber = 0;
        }

        // The unit list is rebuilt first. Field sync comes next and also resets the resource
        // input, followed by the lists that depend on the selected unit and finally the target
        // label.
        RebuildUnitList();
        SyncSelectedUnitFields();
        RebuildResourceList();
        RebuildActiveStatusList();
        UpdateCastTargetLabel();
    }

    BattleSessionUnitDto GetSelectedUnit()
    {
        return _orderedUnits.FirstOrDefault(u => u.Number == _selectedUnitNumber);
    }

    /// <summary>
    /// Returns 0 for living units and for out-of-range indexes, and a fixed tint for units that are
    /// not alive.
    /// </summary>
    int ResolveUnitRowColor(int index)
    {
        if (index < 0 || index >= _orderedUnits.Count)
        {
            return 0;
        }
        return _orderedUnits[index].IsAlive ? 0 : 0x9AA4B2;
    }

    void RebuildUnitList()
    {
        if (_unitList == null)
        {
            return;
        }

        var labels = new string[_orderedUnits.Count];
        int labelSel = -1;
        for (int i = 0; i < _orderedUnits.Count; i++)
        {
            BattleSessionUnitDto u = _orderedUnits[i];
            if (u.Number == _selectedUnitNumber)
            {
                labelSel = i;
            }

            string side = u.IsPlayerSide ? "友" : "敌";
            string dead = u.IsAlive ? string.Empty : " [倒]";
            // Example label: a player-side unit 3 that is down reads "[友]#3 name [倒]".
            labels[i] = $"[{side}]#{u.Number} {u.Name}{dead}";
        }

        // labelSel stays -1 when the locked unit is missing, so no row is highlighted.
        _unitList.SetVirtualOptions(labels, OfficialSkinPresets.Frames(DarkListFramePath), labelSel);
    }

    void OnUnitRowActivated(int index)
    {
        if (index < 0 || index >= _orderedUnits.Count)
        {
            return;
        }

        SelectUnit(_orderedUnits[index].Number);
    }

    /// <summary>
    /// Only the per-unit views are rebuilt. The unit list labels stay as they are and only the
    /// highlighted row moves, which is -1 for an unknown number.
    /// </summary>
    void SelectUnit(int unitNumber)
    {
        _selectedUnitNumber = unitNumber;
        int index = _orderedUnits.FindIndex(u => u.Number == _selectedUnitNumber);
        _unitList?.SetSelectedIndex(index);
        SyncSelectedUnitFields();
        RebuildResourceList();
        RebuildActiveStatusList();
    }

    void SyncSelectedUnitFields()
    {
        BattleSessionUnitDto u = GetSelectedUnit();
        // Without a selected unit, every baseline is cleared. Any typed stat then differs from
        // null and would be sent.
        if (u == null)
        {
            _selectedUnitInstanceId = null;
            _baselineHp = null;
            _baselineMaxHp = null;
            _baselineTrueMaxHp = null;
            _baselineMp = null;
            _baselineMaxMp = null;
            _baselineRage = null;
            _unitSummaryLabel?.SetContent("当前未锁定单位：请先进入战斗后按 Q 锁定目标");
            return;
        }

        _selectedUnitInstanceId = string.IsNullOrWhiteSpace(u.InstanceId) ? null : u.InstanceId;
        _baselineHp = u.Hp;
        _baselineMaxHp = u.MaxHp;
        // A non-positive TrueMaxHp falls back to MaxHp. For example, MaxHp 1000 with TrueMaxHp 0
        // gives a baseline of 1000.
        _baselineTrueMaxHp = u.TrueMaxHp > 0 ? u.TrueMaxHp : u.MaxHp;
        _baselineMp = u.Mp;
        _baselineMaxMp = u.MaxMp;
        _baselineRage = u.Rage;

        string view = u.IsPlayerSide ? "我方" : "敌方";
        string alive = u.IsAlive ? "存活" : "倒地";
        // ResumeStatuses is counted whenever that list exists, even if it is empty. StatusNames is
        // only used when ResumeStatuses is null.
        int statusCount = u.ResumeStatuses?.Count ?? u.StatusNames?.Count ?? 0;
        _unitSummaryLabel?.SetContent($"[{view}] #{u.Number} {u.Name} ({alive}) | HP {u.Hp}/{u.MaxHp} | MP {u.Mp}/{u.MaxMp} | 怒 {u.Rage} | 状态 {statusCount}");

        // Invariant culture keeps the text in the form TryParseOptionalInt reads back.
        _hpInput?.SetValue(u.Hp.ToString(CultureInfo.InvariantCulture));
        _maxHpInput?.SetValue(u.MaxHp.ToString(CultureInfo.InvariantCulture));
        _mpInput?.SetValue(u.Mp.ToString(CultureInfo.InvariantCulture));
        _maxMpInput?.SetValue(u.MaxMp.ToString(CultureInfo.InvariantCulture));
        _rageInput?.SetValue(u.Rage.ToString(CultureInfo.InvariantCulture));

        SyncSelectedResourceInput();
    }

    void RebuildResourceList()
    {
        if (_resourceList == null)
        {
            return;
        }

        Dictionary<string, int> unitRes;
        // A unit with no cached map shows 0 for every resource.
        _unitResources.TryGetValue(_selectedUnitNumber, out unitRes);

        var labels = new string[_allResources.Count];
        int selIndex = -1;
        for (int i = 0; i < _allResources.Count; i++)
        {
            BattleSandboxResourceEntryDto res = _allResources[i];
            int current = 0;
            if (unitRes != null && unitRes.TryGetValue(res.Name, out int val))
            {
                current = val;
            }

            if (string.Equals(res.Name, _selectedResourceName, StringComparison.Ordinal))
            {
                selIndex = i;
            }

            // A positive cap adds a suffix, so an entry with value 5 and cap 99 reads "name：5/99".
            string capLabel = res.Cap > 0 ? $"/{res.Cap}" : string.Empty;
            labels[i] = $"{res.Name}：{current}{capLabel}";
        }

        _resourceList.SetVirtualOptions(labels, OfficialSkinPresets.Frames(DarkListFramePath), selIndex);
        SyncSelectedResourceInput();
    }

    void OnResourceRowActivated(int index)
    {
        if (index < 0 || index >= _allResources.Count)
        {
            return;
        }

        _selectedResourceName = _allResources[index].Name;
        SyncSelectedResourceInput();
    }

    /// <summary>
    /// Shows the selected resource and overwrites the value input with its current amount. Any
    /// typed but unsent value is lost whenever the unit, the list or the selection refreshes.
    /// </summary>
    void SyncSelectedResourceInput()
    {
        if (string.IsNullOrEmpty(_selectedResourceName))
        {
            _resourceSelectedLabel?.SetContent("请从左侧选择门派资源");
            return;
        }

        int cap = GetSelectedResourceCap();
        int current = 0;
        Dictionary<string, int> unitRes;
        if (_unitResources.TryGetValue(_selectedUnitNumber, out unitRes) && unitRes.TryGetValue(_selectedResourceName, out int val))
        {
            current = val;
        }

        string capText = cap > 0 ? $"上限 {cap}" : "无固定上限";
        _resourceSelectedLabel?.SetContent($"{_selectedResourceName}（当前 {current} · {capText}）");
        _resourceValueInput?.SetValue(current.ToString(CultureInfo.InvariantCulture));
    }

    int GetSelectedResourceCap()
    {
        BattleSandboxResourceEntryDto entry = _allResources.FirstOrDefault(r => string.Equals(r.Name, _selectedResourceName, StringComparison.Ordinal));
        // A missing entry or a cap of 0 or less falls back to 10. This value feeds the label and
        // the max button.
        return entry == null || entry.Cap <= 0 ? 10 : entry.Cap;
    }

    void RebuildFilteredSkillList()
    {
        if (_skillList == null)
        {
            return;
        }

        string filter = (_skillSearchBox?.Text ?? string.Empty).Trim();
        _filteredSkills.Clear();
        foreach (BattleSandboxSkillEntryDto s in _allSkills)
        {
            // Passive skills are dropped before text matching unless the checkbox is on.
            if (!_includePassiveSkills && s.IsPassive)
            {
                continue;
            }

            // A non-empty filter keeps a skill if it appears, ignoring case, in its name, Id,
            // numeric SkillId, school or category. For example, "12" matches SkillId 1203.
            if (!string.IsNullOrEmpty(filter)
                && !s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.Id.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.SkillId.ToString(CultureInfo.InvariantCulture).Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.School.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.Category.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _filteredSkills.Add(s);
        }

        int selIndex = -1;
        var labels = new string[_filteredSkills.Count];
        for (int i = 0; i < _filteredSkills.Count; i++)
        {
            BattleSandboxSkillEntryDto s = _filteredSkills[i];
            // The label shows the school, or the category when the school is blank.
            string school = string.IsNullOrWhiteSpace(s.School) ? s.Category : s.School;
            string passive = s.IsPassive ? " [被动]" : string.Empty;
            labels[i] = $"[{s.SkillId}] {s.Name} ({school}){passive}";
            // The highlight is matched on Id, so the chosen skill stays marked while it remains in
            // the filtered rows.
            if (!string.IsNullOrEmpty(_selectedSkillId) && string.Equals(s.Id, _selectedSkillId, StringComparison.Ordinal))
            {
                selIndex = i;
            }
        }

        _skillList.SetVirtualOptions(labels, OfficialSkinPresets.Frames(DarkListFramePath), selIndex);
    }

    void OnSkillRowActivated(int index)
    {
        if (index < 0 || index >= _filteredSkills.Count)
        {
            return;
        }

        BattleSandboxSkillEntryDto entry = _filteredSkills[index];
        // A blank Id falls back to the numeric SkillId as text.
        _selectedSkillId = !string.IsNullOrWhiteSpace(entry.Id) ? entry.Id : entry.SkillId.ToString(CultureInfo.InvariantCulture);
        _selectedSkillDisplay = $"[{entry.SkillId}] {entry.Name}";
        _selectedSkillLabel?.SetContent("已选技能：" + _selectedSkillDisplay);
    }

    void CycleCastTargetUnit()
    {
        if (_orderedUnits.Count == 0)
        {
            _selectedTargetUnitNumber = 0;
            UpdateCastTargetLabel();
            return;
        }

        // An automatic target (0) or a vanished target gives -1, so the cycle starts at the first
        // unit. With three units, index 2 wraps to 0.
        int idx = _orderedUnits.FindIndex(u => u.Number == _selectedTargetUnitNumber);
        idx = (idx + 1) % _orderedUnits.Count;
        _selectedTargetUnitNumber = _orderedUnits[idx].Number;
        UpdateCastTargetLabel();
    }

    void UpdateCastTargetLabel()
    {
        if (_castTargetLabel == null)
        {
            return;
        }

        if (_selectedTargetUnitNumber <= 0)
        {
            _castTargetLabel.SetContent("目标：自动选择");
            return;
        }

        BattleSessionUnitDto target = _orderedUnits.FirstOrDefault(u => u.Number == _selectedTargetUnitNumber);
        // A target number with no matching unit still shows its number.
        _castTargetLabel.SetContent(target != null ? $"目标：#{target.Number} {target.Name}" : $"目标：#{_selectedTargetUnitNumber}");
    }

    void RebuildActiveStatusList()
    {
        if (_activeStatusList == null)
        {
            return;
        }

        _activeStatusNames.Clear();
        BattleSessionUnitDto u = GetSelectedUnit();
        var merged = new List<(string internalName, string label)>();
        // Detailed ResumeStatuses take priority. Bare StatusNames are used only when that list is
        // missing or empty, and their labels are the names themselves.
        if (u?.ResumeStatuses != null && u.ResumeStatuses.Count > 0)
        {
            foreach (BattleSessionStatusDto st in u.ResumeStatuses)
            {
                // A 2-turn status with 3 layers reads "name (2回 x3)". Permanent statuses show
                // their fixed marker instead of a turn count.
                string duration = st.Permanent ? "永久" : $"{st.RemainingDuration}回";
                string layer = st.Layer > 1 ? $" x{st.Layer}" : string.Empty;
                merged.Add((st.Name, $"{st.Name} ({duration}{layer})"));
            }
        }
        else if (u?.StatusNames != null && u.StatusNames.Count > 0)
        {
            foreach (string name in u.StatusNames)
            {
                merged.Add((name, name));
            }
        }

        // The previous choice is kept if it is still present. Otherwise the first row is chosen,
        // and an empty list clears the choice so removal is refused.
        if (merged.Count > 0 && !merged.Any(e => string.Equals(e.internalName, _selectedActiveStatusName, StringComparison.Ordinal)))
        {
            _selectedActiveStatusName = merged[0].internalName;
        }
        else if (merged.Count == 0)
        {
            _selectedActiveStatusName = string.Empty;
        }

        var labels = new string[merged.Count];
        int selIndex = -1;
        for (int i = 0; i < merged.Count; i++)
        {
            (string internalName, string label) pair = merged[i];
            _activeStatusNames.Add(pair.internalName);
            labels[i] = pair.label;
            if (string.Equals(pair.internalName, _selectedActiveStatusName, StringComparison.Ordinal))
            {
                selIndex = i;
            }
        }

        _activeStatusList.SetVirtualOptions(labels, OfficialSkinPresets.Frames(DarkListFramePath), selIndex);
    }

    void OnActiveStatusRowActivated(int index)
    {
        if (index < 0 || index >= _activeStatusNames.Count)
        {
            return;
        }

        _selectedActiveStatusName = _activeStatusNames[index];
    }

    void RebuildFilteredStatusList()
    {
        if (_catalogStatusList == null)
        {
            return;
        }

        string filter = (_statusSearchBox?.Text ?? string.Empty).Trim();
        _filteredStatuses.Clear();
        foreach (BattleSandboxStatusEntryDto s in _allStatuses)
        {
            // A non-empty filter keeps a status if it appears, ignoring case, in its name, display
            // name, category or numeric StatusId.
            if (!string.IsNullOrEmpty(filter)
                && !s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.Category.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !s.StatusId.ToString(CultureInfo.InvariantCulture).Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _filteredStatuses.Add(s);
        }

        int selIndex = -1;
        var labels = new string[_filteredStatuses.Count];
        for (int i = 0; i < _filteredStatuses.Count; i++)
        {
            BattleSandboxStatusEntryDto s = _filteredStatuses[i];
            // A blank category is labelled with a fixed default word.
            string category = string.IsNullOrWhiteSpace(s.Category) ? "状态" : s.Category;
            labels[i] = $"[{s.StatusId}] {s.Name} ({category})";
            if (!string.IsNullOrEmpty(_selectedCatalogStatusName) && string.Equals(s.Name, _selectedCatalogStatusName, StringComparison.Ordinal))
            {
                selIndex = i;
            }
        }

        _catalogStatusList.SetVirtualOptions(labels, OfficialSkinPresets.Frames(DarkListFramePath), selIndex);
    }

    void OnCatalogStatusRowActivated(int index)
    {
        if (index < 0 || index >= _filteredStatuses.Count)
        {
            return;
        }

        BattleSandboxStatusEntryDto entry = _filteredStatuses[index];
        _selectedCatalogStatusName = entry.Name;
        // The duration input is overwritten only when the entry has a positive default. Otherwise
        // the last typed duration is kept.
        if (entry.DefaultDurationTurns > 0)
        {
            _statusDurationInput?.SetValue(entry.DefaultDurationTurns.ToString(CultureInfo.InvariantCulture));
        }

        SetStatus($"已选状态：[{entry.StatusId}] {entry.Name}（默认 {entry.DefaultDurationTurns} 回合）");
    }

    /// <summary>
    /// Checks only that a number has been chosen, not that the unit is still in the snapshot. The
    /// server judges the rest.
    /// </summary>
    bool EnsureUnitLocked()
    {
        if (_selectedUnitNumber <= 0)
        {
            SetStatus("请先在左侧选择或按 Q 悬停锁定一个在场战斗单位。", isError: true);
            return false;
        }
        return true;
    }

    async System.Threading.Tasks.Task SendQuickStateAsync(string quickMode)
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        // The quick mode is sent as given, and ExecuteCommandAsync adds the session and instance
        // ids.
        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "quick_state",
            UnitNumber = _selectedUnitNumber,
            QuickMode = quickMode
        });
    }

    async System.Threading.Tasks.Task SendSetStatsAsync()
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        // Blank or non-integer inputs become null, and null fields are left out of the request.
        int? hp = TryParseOptionalInt(_hpInput?.GetValue());
        int? maxHp = TryParseOptionalInt(_maxHpInput?.GetValue());
        int? mp = TryParseOptionalInt(_mpInput?.GetValue());
        int? maxMp = TryParseOptionalInt(_maxMpInput?.GetValue());
        int? rage = TryParseOptionalInt(_rageInput?.GetValue());

        var req = new BattleSandboxCommandRequestDto
        {
            Action = "set_stats",
            UnitNumber = _selectedUnitNumber
        };

        bool anyChange = false;
        // The nullable comparison counts a missing baseline as a change. With baseline 500 and
        // input 500, HP is not sent.
        if (hp.HasValue && hp != _baselineHp)
        {
            req.Hp = hp.Value;
            anyChange = true;
        }
        if (maxHp.HasValue && maxHp != _baselineMaxHp)
        {
            req.MaxHp = maxHp.Value;
            // TrueMaxHp is sent only when the new maximum differs from the baseline true maximum.
            // With MaxHp 1000 and TrueMaxHp 1200, entering 1200 sends only MaxHp, while entering
            // 1500 sends both.
            if (_baselineTrueMaxHp != maxHp.Value)
            {
                req.TrueMaxHp = maxHp.Value;
            }
            anyChange = true;
        }
        if (mp.HasValue && mp != _baselineMp)
        {
            req.Mp = mp.Value;
            anyChange = true;
        }
        if (maxMp.HasValue && maxMp != _baselineMaxMp)
        {
            req.MaxMp = maxMp.Value;
            anyChange = true;
        }
        if (rage.HasValue && rage != _baselineRage)
        {
            req.Rage = rage.Value;
            anyChange = true;
        }

        // When nothing differs, no request is made and the footer says so.
        if (!anyChange)
        {
            SetStatus("基础属性相对当前快照无变化，未发送修改。");
            return;
        }

        await ExecuteCommandAsync(req);
    }

    async System.Threading.Tasks.Task SendSetResourceAsync(int? overrideValue)
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedResourceName))
        {
            SetStatus("请先从左侧选择一项门派资源。", isError: true);
            return;
        }

        // An override value from a button takes priority over the typed value.
        int? value = overrideValue ?? TryParseOptionalInt(_resourceValueInput?.GetValue());
        if (!value.HasValue)
        {
            SetStatus("门派资源设定值必须是有效整数。", isError: true);
            return;
        }

        // Resource changes go out under the same set_stats action as stats, told apart by
        // ResourceName and ResourceValue.
        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "set_stats",
            UnitNumber = _selectedUnitNumber,
            ResourceName = _selectedResourceName,
            ResourceValue = value.Value
        });
    }

    async System.Threading.Tasks.Task SendForceCastAsync()
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedSkillId))
        {
            SetStatus("请先从技能列表中选择要强制释放的技能。", isError: true);
            return;
        }

        // TargetUnitNumber 0 is sent for automatic targeting. The presentation view is null when
        // no battle scene instance exists.
        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "force_cast",
            UnitNumber = _selectedUnitNumber,
            TargetUnitNumber = _selectedTargetUnitNumber,
            SkillId = _selectedSkillId,
            PresentationView = BattleScene.Instance?.CapturePresentationView()
        });
    }

    async System.Threading.Tasks.Task SendAddStatusAsync()
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedCatalogStatusName))
        {
            SetStatus("请先在下方状态目录中选中要附加的状态。", isError: true);
            return;
        }

        // A blank or unparsable duration falls back to 3. Other integers, including 0 or
        // negatives, are sent unchanged.
        int duration = TryParseOptionalInt(_statusDurationInput?.GetValue()) ?? 3;
        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "add_status",
            UnitNumber = _selectedUnitNumber,
            StatusName = _selectedCatalogStatusName,
            DurationTurns = duration
        });
    }

    async System.Threading.Tasks.Task SendRemoveStatusAsync()
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedActiveStatusName))
        {
            SetStatus("当前单位暂无可移除的选中状态。", isError: true);
            return;
        }

        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "remove_status",
            UnitNumber = _selectedUnitNumber,
            StatusName = _selectedActiveStatusName
        });
    }

    async System.Threading.Tasks.Task SendClearStatusesAsync()
    {
        if (!EnsureUnitLocked())
        {
            return;
        }

        await ExecuteCommandAsync(new BattleSandboxCommandRequestDto
        {
            Action = "clear_statuses",
            UnitNumber = _selectedUnitNumber
        });
    }

    /// <summary>
    /// While another request is pending, the command is refused, not queued, and the footer says
    /// so.
    /// </summary>
    async System.Threading.Tasks.Task ExecuteCommandAsync(BattleSandboxCommandRequestDto req)
    {
        if (_busy)
        {
            SetStatus("上一条沙盒指令正在执行，请稍候...");
            return;
        }

        // Both ids are stamped here, so the Send methods only fill the action fields.
        req.SessionId = ResolveEffectiveSessionId();
        req.UnitInstanceId = _selectedUnitInstanceId;

        _busy = true;
        SetStatus($"正在执行 {req.Action} (#{req.UnitNumber})...");

        try
        {
            BattleSandboxCommandResponseDto resp = await BattleSandboxClient.SendCommandAsync(req);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            if (resp == null)
            {
                SetStatus("指令失败：未连接服务器或请求超时。", isError: true);
                return;
            }

            // A stale reply is dropped before its session id is taken. A current reply's id is
            // adopted even when the command is then rejected.
            if (IsSessionResponseStale(resp.SessionId))
            {
                SetStatus("战斗会话已切换，已忽略过期沙盒响应。");
                return;
            }

            if (!string.IsNullOrEmpty(resp.SessionId))
            {
                _sessionId = resp.SessionId;
            }

            if (!resp.Success)
            {
                // The reason is shown, or the message when no reason is given.
                SetStatus("指令被拒：" + (resp.Reason ?? resp.Message), isError: true);
                return;
            }

            // The battle scene applies the result before the panel rebuilds. If the reply has no
            // snapshot, the panel keeps its previous one.
            BattleScene.Instance?.ApplySandboxResult(resp);
            ApplySnapshotToPanel(resp.Snapshot, resp.UnitResources);

            string text = !string.IsNullOrWhiteSpace(resp.Message) ? resp.Message : $"{req.Action} 执行成功";
            // A presentation error is appended to the success text and is not treated as a
            // failure.
            if (!string.IsNullOrWhiteSpace(resp.PresentationError))
            {
                text += "（演出提示：" + resp.PresentationError + "）";
            }

            SetStatus(text);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Gets or creates the named header child from its scene, sets its size and title without help,
    /// and places it.
    /// </summary>
    static OfficialSectionHeader CreateSectionHeader(Node parent, string name, string title, float x, float y, float w, float h)
    {
        var header = OfficialSkinPresets.EnsureKitChild<OfficialSectionHeader>(
            parent,
            name,
            "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn");
        header.HeaderWidth = w;
        header.HeaderHeight = h;
        header.Configure(title, showHelp: false);
        OfficialSkinPresets.ApplyBox(header, x, y, w, h);
        return header;
    }

    /// <summary>
    /// Gets or creates the named select button and styles it as a 16-unit indicator plus caption.
    /// The row is 26 high and capped at maxW.
    /// </summary>
    static OfficialSelectButton CreateDarkCheckBox(Node parent, string name, string caption, float x, float y,
        float maxW, bool initialChecked)
    {
        var btn = OfficialSkinPresets.EnsureKitChild<OfficialSelectButton>(
            parent,
            name,
            "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn");
        btn.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        btn.IndicatorSize = OfficialSkinPresets.Vec(16f, 16f);
        btn.LabelGap = 6;
        btn.FontSize = 16;
        btn.TextColorRgb = 0xF5EED8;
        btn.EdgeColorRgb = 0x1A120B;
        btn.EdgeLen = 1;
        btn.CaptionText = caption;
        OfficialSkinPresets.ApplyBox(btn, x, y, maxW, 26f);
        btn.SetSelectedState(initialChecked);
        return btn;
    }

    /// <summary>
    /// Creates a label and an input 4 to its right, both 26 high, and registers both in the page
    /// bucket so they switch with the page.
    /// </summary>
    static OfficialInput CreateLabeledInput(Node parent, string key, string labelText, float x, float y,
        float labelW, float inputW, List<Control> pageBucket)
    {
        var lbl = OfficialModalHelper.CreateRichLabel(parent, "Lbl_" + key, x, y, labelW, 26f, labelText, 16, 0, true, 0xF5EED8, 1);
        pageBucket.Add(lbl);
        var input = CreateDarkInput(parent, "Input_" + key, x + labelW + 4f, y, inputW, 26f, "");
        pageBucket.Add(input);
        return input;
    }

    /// <summary>
    /// Gets or creates the named input and sets its background, text colors and starting text
    /// before placing it.
    /// </summary>
    static OfficialInput CreateDarkInput(Node parent, string name, float x, float y, float w, float h,
        string initialText)
    {
        var input = OfficialSkinPresets.EnsureKitChild<OfficialInput>(
            parent,
            name,
            "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        input.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        input.BgStretchFlag = 3;
        input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        input.FontSize = 16;
        input.ColorRgb = 0xF5EED8;
        input.PlaceholderColorRgb = 0x9AA4B2;
        input.EdgeLen = 0;
        input.InitialText = initialText;
        OfficialSkinPresets.ApplyBox(input, x, y, w, h);
        return input;
    }

    /// <summary>
    /// Returns null for blank text or anything that is not a plain integer. For example, " 42 "
    /// gives 42, "+7" gives 7, while "1,000" and "3.5" give null.
    /// </summary>
    static int? TryParseOptionalInt(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;
    }

    /// <summary>
    /// Writes the footer message in a red color for errors and the normal text color otherwise. It
    /// does nothing once the label is gone.
    /// </summary>
    void SetStatus(string msg, bool isError = false)
    {
        if (_statusBarLabel == null || !GodotObject.IsInstanceValid(_statusBarLabel))
        {
            return;
        }

        _statusBarLabel.DefaultColorRgb = isError ? 0xD92B2B : 0xF5EED8;
        _statusBarLabel.SetContent(msg);
    }

    void CenterPanelOnGameArea()
    {
        // Centres the panel in the game area. If the area is too small for centring to leave 8,
        // the 8 floor keeps the panel that far from the top-left corner.
        float x = Mathf.Max(8f, (UIManager.GAME_W - PANEL_W) * 0.5f);
        float y = Mathf.Max(8f, (UIManager.GAME_H - PanelH) * 0.5f);
        Position = OfficialSkinPresets.Vec(x, y);
    }

    void ClampToGameArea()
    {
        // If the game area is smaller than the panel, the maximum becomes 0 and the panel is
        // pinned to the left or top edge.
        float maxX = Mathf.Max(0f, UIManager.GAME_W - PANEL_W);
        float maxY = Mathf.Max(0f, UIManager.GAME_H - PanelH);
        Position = OfficialSkinPresets.Vec(
            Mathf.Clamp(Position.X, 0f, maxX),
            Mathf.Clamp(Position.Y, 0f, maxY));
    }
}
