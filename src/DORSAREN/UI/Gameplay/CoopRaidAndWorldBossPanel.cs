/*
 * Shows a two-tab modal overlay: one tab for a cooperative raid split across several squads, one
 * for a server-wide world boss. Its node tree is built on first open inside its own CanvasLayer,
 * and what it shows comes from cached state DTOs. The host opens a tab with OpenCoopRaid or
 * OpenWorldBoss, pushes fresh state through ApplyCoopRaidState or ApplyWorldBossState, and calls
 * Tick, which is the only thing that advances the boss countdown. Each button goes through
 * ExecuteCoopActionAsync or ExecuteBossActionAsync, which build a request DTO, await the host
 * callback and apply the returned state. A single _submitting flag lets only one request run at a
 * time across both tabs, and AllowLocalDevDemo decides whether the simulation actions are shown
 * and sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.UI.Gameplay;

/// <summary>
/// 三界战局（组队多小队团本 + 全服世界首领）风格复刻面板。
/// </summary>
public sealed class CoopRaidAndWorldBossPanel : IDisposable
{
    /// <summary>
    /// Node that receives the CanvasLayer on first build. The panel only adds a child to it and
    /// never frees it.
    /// </summary>
    private readonly Node _parentLayer;

    /// <summary>
    /// Root of everything this panel creates. Dispose frees this node, and Godot frees the whole
    /// subtree below it along with it.
    /// </summary>
    private CanvasLayer? _layer;
    /// <summary>
    /// A live _overlay is the "already built" test in EnsureBuilt, and its Visible flag is what
    /// IsVisible reports.
    /// </summary>
    private Control? _overlay;

    // 9-Slice 遮罩与主窗口底框
    private OfficialNineSlice? _scrim;
    private OfficialNineSlice? _windowHost;
    private OfficialRichText? _windowTitle;

    // 主页签
    private OfficialTabGroup? _mainTabs;
    /// <summary>
    /// Setter returned by MakeOfficialTabBar. ShowPanelAndRefresh calls it so the tab bar's
    /// highlight matches a tab chosen in code rather than by a click.
    /// </summary>
    private Action<int>? _setMainTab;
    private int _activeTab; // 0: 多小队团本, 1: 世界首领

    // ====== A. 多小队分路团本区域 ======
    private Control? _coopPage;
    private OfficialRichText? _coopHeaderLabel;
    private OfficialProgressBar? _coopBossHpBar;
    private OfficialRichText? _coopAuraLabel;
    private OfficialRichText? _coopLanesLabel;
    private OfficialRichText? _coopSquadsLabel;
    /// <summary>
    /// Checkbox for shadow AI squads. It is shown and enabled only when AllowLocalDevDemo is on.
    /// </summary>
    private OfficialSelectButton? _shadowSquadCheck;

    private OfficialInput? _roomIdInput;
    private OfficialButton? _joinRoomBtn;
    private OfficialButton? _startRaidBtn;
    private OfficialButton? _createRoomBtn;
    private OfficialButton? _solveLaneBtn;
    private OfficialButton? _settleRaidBtn;

    private OfficialRichText? _coopFeedbackLabel;

    // ====== B. 全服世界首领区域 ======
    private Control? _bossPage;
    private OfficialRichText? _bossTitleLabel;
    private OfficialProgressBar? _bossHpBar;
    private OfficialRichText? _bossStatsLabel;

    private OfficialTabGroup? _echelonTabs;
    private OfficialScrollList? _leaderboardList;
    private OfficialScrollBar? _leaderboardBar;

    private OfficialButton? _attackSimBtn;
    private OfficialButton? _force1PctBtn;
    private OfficialButton? _spawnBossBtn;
    private OfficialButton? _settleBossBtn;

    private OfficialRichText? _bossFeedbackLabel;
    /// <summary>
    /// 1-based echelon number (tab index + 1) that is sent as EchelonIndex with every boss request,
    /// including queries and settle.
    /// </summary>
    private int _selectedEchelon = 1;

    /// <summary>
    /// True while a host callback is being awaited. All actions return early while it is set, so at
    /// most one request is in flight for the whole panel.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// Set while RefreshCoopViews writes IsSelected, so the checkbox's SelectionChanged handler
    /// does not treat that write as a user toggle and send a request.
    /// </summary>
    private bool _updatingCheck;
    private bool _allowLocalDevDemo;
    /// <summary>
    /// Fractional seconds carried between Tick calls. Only whole seconds are taken off
    /// RemainingSeconds.
    /// </summary>
    private double _bossCountdownAccum;
    /// <summary>
    /// Cooldown left before Tick may send another zero-countdown query. It starts at 3 seconds and
    /// decays in every Tick, even while the panel is hidden.
    /// </summary>
    private double _bossRefreshThrottleSec;
    /// <summary>
    /// Set once a zero-countdown query returns a successful state that still reports no time left.
    /// This stops Tick from polling again until fresh state shows time remaining.
    /// </summary>
    private bool _bossZeroRefreshRequested;
    /// <summary>
    /// Set when a tab switch asks for a query while another request is running.
    /// FlushPendingTabQueryRefresh sends the query once the panel is free.
    /// </summary>
    private bool _pendingCoopQueryRefresh;
    private bool _pendingBossQueryRefresh;

    /// <summary>是否允许本地开发环境演出按钮。</summary>
    public bool AllowLocalDevDemo
    {
        get => _allowLocalDevDemo;
        // Only a real change re-syncs the dev controls. Setting the same value again does nothing.
        set
        {
            if (_allowLocalDevDemo == value) return;
            _allowLocalDevDemo = value;
            SyncDemoControlsVisibility();
        }
    }

    /// <summary>
    /// Host callbacks that turn a request into new panel state. While a callback is null, the
    /// matching actions return without doing anything.
    /// </summary>
    public Func<CoopRaidActionRequestDto, Task<CoopRaidPanelStateDto>>? OnCoopRaidActionRequested { get; set; }
    public Func<WorldBossActionRequestDto, Task<WorldBossPanelStateDto>>? OnWorldBossActionRequested { get; set; }

    /// <summary>
    /// Also checks instance validity, because the overlay can be freed by Dispose or by its parent
    /// while this wrapper still holds a reference.
    /// </summary>
    public bool IsVisible => _overlay is not null
        && GodotObject.IsInstanceValid(_overlay)
        && _overlay.Visible;

    private static float PanelWidth => 748f;
    private static float PanelHeight => 544.6f;

    /// <summary>
    /// Starts with empty DTOs so the refresh methods have something to render before any server
    /// state arrives.
    /// </summary>
    private CoopRaidPanelStateDto _coopState = new();
    private WorldBossPanelStateDto _bossState = new();

    public CoopRaidAndWorldBossPanel(Node parentLayer)
    {
        _parentLayer = parentLayer;
    }

    /// <summary>
    /// A null argument keeps the last applied coop state, so reopening the tab shows cached data
    /// until a query returns.
    /// </summary>
    public void OpenCoopRaid(CoopRaidPanelStateDto? state = null)
    {
        if (state is not null) _coopState = state;
        _activeTab = 0;
        ShowPanelAndRefresh();
    }

    public void OpenWorldBoss(WorldBossPanelStateDto? state = null)
    {
        if (state is not null) _bossState = state;
        _activeTab = 1;
        ShowPanelAndRefresh();
    }

    /// <summary>
    /// A null state is replaced by an empty DTO. Views are repainted only while the panel is
    /// visible, and otherwise ShowPanelAndRefresh repaints them on the next open.
    /// </summary>
    public void ApplyCoopRaidState(CoopRaidPanelStateDto state)
    {
        _coopState = state ?? new CoopRaidPanelStateDto();
        if (IsVisible)
        {
            RefreshCoopViews();
        }
    }

    /// <summary>
    /// Resets the accumulator so a partial second left over from the old countdown is not taken off
    /// the new value. A positive RemainingSeconds re-arms the one-time zero-countdown query in
    /// Tick.
    /// </summary>
    public void ApplyWorldBossState(WorldBossPanelStateDto state)
    {
        _bossState = state ?? new WorldBossPanelStateDto();
        _bossCountdownAccum = 0.0;
        if (_bossState.RemainingSeconds > 0)
        {
            _bossZeroRefreshRequested = false;
        }

        if (IsVisible)
        {
            RefreshBossViews();
        }
    }

    /// <summary>
    /// Drives the boss countdown and the poll at zero. Example: three frames of 0.4 s give an
    /// accumulator of 1.2, so ticks = 1, RemainingSeconds drops by one and 0.2 carries over. One
    /// slow 2.5 s frame drops it by two.
    /// </summary>
    public void Tick(double delta)
    {
        if (delta <= 0.0) return;

        // Runs before the visibility guards so the cooldown keeps running out while the panel is
        // closed or on the coop tab.
        if (_bossRefreshThrottleSec > 0.0)
        {
            _bossRefreshThrottleSec = Math.Max(0.0, _bossRefreshThrottleSec - delta);
        }

        // Counting only happens on the visible boss tab, for a session that exists and is neither
        // in the not-yet-spawned status nor in the already-settled status.
        if (!IsVisible || _activeTab != 1) return;
        if (string.IsNullOrWhiteSpace(_bossState.SessionId)) return;
        if (string.Equals(_bossState.StatusZh, "尚未降临", StringComparison.Ordinal)) return;
        if (string.Equals(_bossState.StatusZh, "本轮已结算领奖", StringComparison.Ordinal)) return;

        if (_bossState.RemainingSeconds > 0)
        {
            _bossCountdownAccum += delta;
            if (_bossCountdownAccum >= 1.0)
            {
                // Whole seconds are taken off and the fraction is kept, and Math.Max stops
                // RemainingSeconds from going below zero.
                int ticks = (int)Math.Floor(_bossCountdownAccum);
                _bossCountdownAccum -= ticks;
                _bossState.RemainingSeconds = Math.Max(0, _bossState.RemainingSeconds - ticks);
                RefreshBossCountdownAndControls();
            }
        }

        // At zero, this sends a query at most once every 3 seconds, and not while a request is
        // running. It keeps retrying until ExecuteBossActionAsync sees a successful result that
        // still reports zero and sets _bossZeroRefreshRequested.
        if (_bossState.RemainingSeconds <= 0 && !_bossZeroRefreshRequested && _bossRefreshThrottleSec <= 0.0 && !_submitting)
        {
            _bossRefreshThrottleSec = 3.0;
            // Re-syncs the controls first, because the settle button's enabled state depends on
            // RemainingSeconds having reached zero.
            SyncDemoControlsVisibility();
            _ = ExecuteBossActionAsync("query", isZeroCountdownRefresh: true);
        }
    }

    /// <summary>
    /// Only hides the nodes. The built tree and cached state are kept, so the next open reuses them
    /// without rebuilding.
    /// </summary>
    public void Close()
    {
        if (_overlay is not null && GodotObject.IsInstanceValid(_overlay))
        {
            _overlay.Visible = false;
        }

        if (_layer is not null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.Visible = false;
        }
    }

    /// <summary>
    /// QueueFree frees the layer and all its children once the current frame ends. Clearing
    /// _overlay makes EnsureBuilt build a new tree if the panel is opened again.
    /// </summary>
    public void Dispose()
    {
        if (_layer is not null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.QueueFree();
        }

        _layer = null;
        _overlay = null;
        _scrim = null;
        _windowHost = null;
        _mainTabs = null;
        _coopPage = null;
        _bossPage = null;
    }

    /// <summary>
    /// Order matters: the tree must exist before the tab setter and refreshes can reach its nodes.
    /// Both pages are refreshed so switching tabs shows cached data straight away, and the layer is
    /// shown before the overlay grabs focus.
    /// </summary>
    private void ShowPanelAndRefresh()
    {
        EnsureBuilt();
        _setMainTab?.Invoke(_activeTab);
        SyncTabPages();
        RefreshCoopViews();
        RefreshBossViews();

        if (_layer is not null)
        {
            _layer.Visible = true;
        }

        if (_overlay is not null)
        {
            _overlay.Visible = true;
            _overlay.GrabFocus();
        }
    }

    /// <summary>
    /// Builds the node tree only once, while the overlay is still valid. If UIManager reports no
    /// game size, it falls back to 938 × 664.6, which is the panel plus margins.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_overlay is not null && GodotObject.IsInstanceValid(_overlay))
        {
            return;
        }

        float gameW = UIManager.GAME_W > 0 ? UIManager.GAME_W : PanelWidth + 190f;
        float gameH = UIManager.GAME_H > 0 ? UIManager.GAME_H : PanelHeight + 120f;

        // Layer 92 draws above canvas layers with lower numbers. The layer starts hidden until
        // ShowPanelAndRefresh shows it.
        _layer = new CanvasLayer
        {
            Name = "CoopRaidAndWorldBossLayer",
            Layer = 92,
            Visible = false
        };
        _parentLayer.AddChild(_layer);

        // Full-screen control that swallows mouse input to the game below. FocusMode All lets
        // GrabFocus succeed, so Escape key events reach OnOverlayGuiInput.
        _overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _overlay.Name = "CoopRaidAndWorldBossOverlay";
        _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        _overlay.FocusMode = Control.FocusModeEnum.All;
        OfficialSkinPresets.ApplyBox(_overlay, 0, 0, gameW, gameH);
        _overlay.GuiInput += OnOverlayGuiInput;
        _layer.AddChild(_overlay);

        // 底层全屏半透明遮罩
        _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            _overlay,
            "RaidBossScrim",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _scrim.StretchFlag = 3;
        _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _scrim.AlphaByte = 185; // 约 72% 不透明度的半透明遮罩
        _scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_scrim, 0f, 0f, gameW, gameH);
        _scrim.RefreshVisual();
        // The scrim covers the overlay and uses the same handler, so a right-click anywhere
        // outside the window closes the panel.
        _scrim.GuiInput += OnOverlayGuiInput;

        // 中心主窗口底托
        float w = PanelWidth;
        float h = PanelHeight;
        // Centres the window and rounds to whole pixels. With the fallback width of 938 this gives
        // x = (938 − 748) / 2 = 95.
        float globalStartX = Mathf.Round((gameW - w) * 0.5f);
        float globalStartY = Mathf.Round((gameH - h) * 0.5f);

        _windowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
            _overlay,
            "RaidBossWindowHost",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _windowHost.AlphaByte = 255;
        _windowHost.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_windowHost, globalStartX, globalStartY, w, h);
        _windowHost.RefreshVisual();

        // 窗口头与关闭按钮
        OfficialModalHelper.BuildWindowChrome(
            _windowHost,
            w,
            h,
            "三界战局 · 团本与世界首领",
            onClose: Close,
            out _windowTitle,
            280f);

        // 主页签切换: 靠近标题栏
        float pad = 24f;
        // With w = 748 and pad = 24, mainW = 700, and each of the two tabs is (700 − 6) / 2 = 347
        // wide.
        float mainX = pad;
        float mainY = 39f;
        float mainW = w - pad * 2f;
        float mainH = 28f;
        float tabW = (mainW - 6f) * 0.5f;

        // A user tab switch repaints the new page from cached state at once and then asks for a
        // query. The query is sent now if nothing is running, or queued otherwise.
        var (tabs, setIdx) = OfficialSkinPresets.MakeOfficialTabBar(
            new[] { "多小队分路团本", "全服世界首领" },
            vertical: false,
            onChange: (idx) =>
            {
                _activeTab = idx;
                SyncTabPages();
                if (idx == 0) { RefreshCoopViews(); RequestTabQueryRefresh(0); }
                else { RefreshBossViews(); RequestTabQueryRefresh(1); }
            },
            initialIndex: _activeTab,
            btnW: tabW,
            btnH: mainH,
            gap: 6);
        _mainTabs = tabs;
        _setMainTab = setIdx;
        _mainTabs.Name = "RaidBossMainTabs";
        _windowHost.AddChild(_mainTabs);
        OfficialSkinPresets.ApplyBox(_mainTabs, mainX, mainY, mainW, mainH);

        // 子页面区域: 紧接页签下方
        float contentY = mainY + mainH + 6f;
        float contentH = h - contentY - 18f;
        BuildCoopRaidPage(mainX, contentY, mainW, contentH);
        BuildWorldBossPage(mainX, contentY, mainW, contentH);
    }

    /// <summary>
    /// Stacks rows from the top with curY and anchors the last button row to the page bottom (h −
    /// 28). The middle boxes get whatever height is left.
    /// </summary>
    private void BuildCoopRaidPage(float x, float y, float w, float h)
    {
        _coopPage = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _coopPage.Name = "CoopRaidPage";
        _coopPage.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_coopPage, x, y, w, h);
        _windowHost!.AddChild(_coopPage);

        float curY = 0f;

        // 1. 团本标题与状态栏背景
        OfficialNineSlice headBox = OfficialModalHelper.CreateDarkInset(_coopPage, "CoopHeadBox", 0f, curY, w, 42f);
        _coopHeaderLabel = OfficialModalHelper.CreateRichLabel(
            headBox,
            "CoopHeadLabel",
            10f,
            4f,
            w - 20f,
            34f,
            string.Empty,
            fontSize: 16,
            0,
            false,
            colorRgb: OfficialSkinPresets.ColoredGoldRgb,
            edgeLen: 1);
        curY += 42f + 6f;

        // 3. 总坛首领官服血条 (复用 OfficialProgressBar)
        _coopBossHpBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
            _coopPage,
            "CoopBossHpBar",
            "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        _coopBossHpBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _coopBossHpBar.BgStretchFlag = 3;
        _coopBossHpBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _coopBossHpBar.FillStretchFlag = 3;
        OfficialSkinPresets.ApplyBox(_coopBossHpBar, 0f, curY, w, 16f);
        _coopBossHpBar.RefreshVisual();
        curY += 20f;

        // 4. 动态护盾展示
        _coopAuraLabel = OfficialModalHelper.CreateRichLabel(
            _coopPage,
            "CoopAuraLabel",
            0f,
            curY,
            w,
            24f,
            string.Empty,
            fontSize: 16,
            0,
            true,
            colorRgb: OfficialSkinPresets.WarmGoldCodeRgb,
            edgeLen: 1);
        curY += 30f;

        // 5. 分路机关进度 (左侧)
        float panelGap = 12f;
        // With w = 700: leftBoxW = (700 − 12) × 0.56 = 385.28 and rightBoxW = 302.72.
        float leftBoxW = (w - panelGap) * 0.56f;
        float rightBoxW = w - panelGap - leftBoxW;
        // Reserves 84 + 18 + 4 for the rows below the boxes. With h = 453.6 and curY = 98, bodyH =
        // 249.6.
        float bodyH = h - curY - 84f - 18f - 4f;
        OfficialNineSlice lanesBox = OfficialModalHelper.CreateDarkInset(_coopPage, "CoopLanesBox", 0f, curY, leftBoxW, bodyH);
        _coopLanesLabel = OfficialModalHelper.CreateRichLabel(
            lanesBox,
            "CoopLanesLabel",
            10f,
            6f,
            leftBoxW - 20f,
            bodyH - 12f,
            string.Empty,
            fontSize: 16,
            0,
            false,
            colorRgb: OfficialSkinPresets.WarmGoldCodeRgb,
            edgeLen: 1);

        // 右侧编成
        OfficialNineSlice squadsBox = OfficialModalHelper.CreateDarkInset(_coopPage, "CoopSquadsBox", leftBoxW + panelGap, curY, rightBoxW, bodyH);
        _coopSquadsLabel = OfficialModalHelper.CreateRichLabel(
            squadsBox,
            "CoopSquadsLabel",
            10f,
            6f,
            rightBoxW - 20f,
            bodyH - 12f,
            string.Empty,
            fontSize: 16,
            0,
            false,
            colorRgb: OfficialSkinPresets.WarmGoldCodeRgb,
            edgeLen: 1);

        curY += bodyH + 6f;

        // 开关与反馈按钮合并排布
        float checkRowY = curY;

        _shadowSquadCheck = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
            "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn",
            "CoopShadowToggle");
        _shadowSquadCheck.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        _shadowSquadCheck.IndicatorSize = OfficialSkinPresets.Vec(24f, 24f);
        _shadowSquadCheck.FontSize = OfficialSkinPresets.WarmCaptionFontSize;
        _shadowSquadCheck.TextColorRgb = OfficialSkinPresets.ColoredGoldRgb;
        _shadowSquadCheck.EdgeColorRgb = OfficialSkinPresets.LabelEdgeRgb;
        _shadowSquadCheck.EdgeLen = 1;
        _shadowSquadCheck.CaptionText = "开启 AI 影子友军二/三队协同破阵";
        float checkW = 312f;
        OfficialSkinPresets.ApplyBox(_shadowSquadCheck, 0f, checkRowY, checkW, 28f);
        // Sends a toggle only for user clicks in dev mode. Programmatic updates from
        // RefreshCoopViews are filtered out by _updatingCheck.
        _shadowSquadCheck.SelectionChanged += (selected) =>
        {
            if (!_updatingCheck && _allowLocalDevDemo)
            {
                _ = ExecuteCoopActionAsync("toggle_shadow_squad", enableShadow: selected);
            }
        };
        _coopPage.AddChild(_shadowSquadCheck);

        // 反馈 Label 紧接复选框右侧
        float feedbackX = checkW + 6f;
        // Alignment value 2 and the fourth argument differ from the other labels, and the label
        // fills the rest of the row after the checkbox.
        _coopFeedbackLabel = OfficialModalHelper.CreateRichLabel(
            _coopPage,
            "CoopFeedbackLabel",
            feedbackX,
            checkRowY,
            w - feedbackX,
            28f,
            string.Empty,
            fontSize: 16,
            2,
            true,
            colorRgb: OfficialSkinPresets.ColoredGoldRgb,
            edgeLen: 1);

        // With the numbers above, the checkbox row is at 353.6, and the room row starts at 385.6
        // and ends at 413.6. That leaves 12 px above the bottom row at 425.6.
        curY = checkRowY + 28f + 4f;

        // 6. 房间加入与编队发车控制行（底部三列布局）
        float actBtnW = 60f;
        // The input takes the width the two 60 px buttons and their gaps leave (700 − 120 − 12 =
        // 568), but never less than 120.
        float actInputW = Math.Max(120f, w - (actBtnW * 2f) - 12f);

        _roomIdInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn",
            "CoopRoomIdInput");
        _roomIdInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _roomIdInput.BgStretchFlag = 3;
        _roomIdInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _roomIdInput.PlaceholderText = "输入房号加入招募厅...";
        _roomIdInput.FontSize = OfficialSkinPresets.WarmCaptionFontSize;
        _roomIdInput.ColorRgb = OfficialSkinPresets.WarmGoldCodeRgb;
        _roomIdInput.EdgeColorRgb = OfficialSkinPresets.LabelEdgeRgb;
        _roomIdInput.EdgeLen = 0;
        OfficialSkinPresets.ApplyBox(_roomIdInput, 0f, curY, actInputW, 28f);
        _coopPage.AddChild(_roomIdInput);

        // The join action reads the room id from the input when the request is built, not from
        // this lambda.
        _joinRoomBtn = OfficialModalHelper.CreatePresetButton(
            _coopPage,
            "CoopJoinRoomBtn",
            "加入团本",
            actInputW + 6f,
            curY,
            actBtnW,
            28f,
            () => _ = ExecuteCoopActionAsync("join_room"),
            primaryRed: false);

        _startRaidBtn = OfficialModalHelper.CreatePresetButton(
            _coopPage,
            "CoopStartRaidBtn",
            "发车开战",
            actInputW + actBtnW + 12f,
            curY,
            actBtnW,
            28f,
            () => _ = ExecuteCoopActionAsync("start_raid"),
            primaryRed: true);

        // 7. 测试助攻区（三列等分布局）
        float testY = h - 28f;
        float testBtnW = (w - 12f) / 3f;
        _createRoomBtn = OfficialModalHelper.CreatePresetButton(
            _coopPage,
            "CoopCreateBtn",
            "创建三路团本",
            0f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteCoopActionAsync("create_room"),
            primaryRed: false);

        _solveLaneBtn = OfficialModalHelper.CreatePresetButton(
            _coopPage,
            "CoopSolveLaneBtn",
            "破除分路机关",
            testBtnW + 6f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteCoopActionAsync("solve_lane"),
            primaryRed: true);

        _settleRaidBtn = OfficialModalHelper.CreatePresetButton(
            _coopPage,
            "CoopSettleBtn",
            "结算团本评分",
            (testBtnW + 6f) * 2f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteCoopActionAsync("settle"),
            primaryRed: false);
    }

    /// <summary>
    /// Uses the same top-down layout as the coop page: header, a 24 px HP bar, stats, echelon tabs,
    /// then a leaderboard that takes the leftover height. The feedback line and the four buttons
    /// sit at the bottom.
    /// </summary>
    private void BuildWorldBossPage(float x, float y, float w, float h)
    {
        _bossPage = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _bossPage.Name = "WorldBossPage";
        _bossPage.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_bossPage, x, y, w, h);
        _windowHost!.AddChild(_bossPage);

        float curY = 0f;

        // 1. 头部标题栏
        OfficialNineSlice headBox = OfficialModalHelper.CreateDarkInset(_bossPage, "BossHeadBox", 0f, curY, w, 42f);
        _bossTitleLabel = OfficialModalHelper.CreateRichLabel(
            headBox,
            "BossTitleLabel",
            10f,
            4f,
            w - 20f,
            34f,
            string.Empty,
            fontSize: 16,
            1,
            false,
            colorRgb: OfficialSkinPresets.ColoredGoldRgb,
            edgeLen: 1);
        curY += 42f + 6f;

        // 3. 世界首领官服血条
        _bossHpBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
            _bossPage,
            "BossGiantHpBar",
            "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        _bossHpBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _bossHpBar.BgStretchFlag = 3;
        _bossHpBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _bossHpBar.FillStretchFlag = 3;
        OfficialSkinPresets.ApplyBox(_bossHpBar, 0f, curY, w, 24f);
        _bossHpBar.RefreshVisual();
        curY += 28f;

        // 4. 血量数字与参战统计
        _bossStatsLabel = OfficialModalHelper.CreateRichLabel(
            _bossPage,
            "BossStatsLabel",
            0f,
            curY,
            w,
            24f,
            string.Empty,
            fontSize: 16,
            1,
            true,
            colorRgb: OfficialSkinPresets.WarmGoldCodeRgb,
            edgeLen: 1);
        curY += 30f;

        // 5. 三列梯队页签
        float ectBtnW = (w - 12f) / 3f;
        var (echTabs, setEchIdx) = OfficialSkinPresets.MakeOfficialTabBar(
            new[] { "第一梯队（主力全效）", "第二梯队（60%收益）", "第三梯队（40%尾刀）" },
            vertical: false,
            onChange: (idx) =>
            {
                // Picking an echelon only stores it. The next boss request sends it, and choosing
                // it does not send a request on its own.
                _selectedEchelon = idx + 1;
            },
            initialIndex: 0,
            btnW: ectBtnW,
            btnH: 24f,
            gap: 6);
        _echelonTabs = echTabs;
        _echelonTabs.Name = "BossEchelonTabs";
        _bossPage.AddChild(_echelonTabs);
        OfficialSkinPresets.ApplyBox(_echelonTabs, 0f, curY, w, 24f);
        curY += 30f;

        // 6. 全服出刀榜单 (带 9-Slice 底托滚动列表)
        float listH = h - curY - 56f - 10f;
        var (scrollList, scrollBar) = OfficialModalHelper.CreateScrollListWithBar(
            _bossPage,
            "BossLeaderboard",
            0f,
            curY,
            w,
            listH,
            rowH: 24f,
            barW: 14f,
            withDarkBackdrop: true);
        _leaderboardList = scrollList;
        _leaderboardBar = scrollBar;
        curY += listH + 4f;

        _bossFeedbackLabel = OfficialModalHelper.CreateRichLabel(
            _bossPage,
            "BossFeedbackLabel",
            0f,
            curY,
            w,
            28f,
            string.Empty,
            fontSize: 16,
            0,
            true,
            colorRgb: OfficialSkinPresets.ColoredGoldRgb,
            edgeLen: 1);

        // 底部测试按钮行位置 h - 28f
        float testY = h - 28f;
        // (700 − 18) / 4 = 170.5 per button. The buttons start at multiples of 176.5, so the
        // fourth one ends exactly at 700.
        float testBtnW = (w - 18f) * 0.25f; // 4 个按钮，留有一点空隙

        _attackSimBtn = OfficialModalHelper.CreatePresetButton(
            _bossPage,
            "BossAttackSimBtn",
            "模拟出刀报伤",
            0f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteBossActionAsync("attack_sim"),
            primaryRed: true);

        _force1PctBtn = OfficialModalHelper.CreatePresetButton(
            _bossPage,
            "BossForce1PctBtn",
            "压至1%残血",
            testBtnW + 6f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteBossActionAsync("force_1pct_hp"),
            primaryRed: false);

        _spawnBossBtn = OfficialModalHelper.CreatePresetButton(
            _bossPage,
            "BossSpawnBtn",
            "刷新降临",
            (testBtnW + 6f) * 2f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteBossActionAsync("spawn_boss"),
            primaryRed: false);

        _settleBossBtn = OfficialModalHelper.CreatePresetButton(
            _bossPage,
            "BossSettleBtn",
            "结算排行奖励",
            (testBtnW + 6f) * 3f,
            testY,
            testBtnW,
            28f,
            () => _ = ExecuteBossActionAsync("settle"),
            primaryRed: false);
    }

    /// <summary>
    /// Shows only the active page and swaps the window title. The title label comes from the chrome
    /// and may still be null before the build.
    /// </summary>
    private void SyncTabPages()
    {
        if (_coopPage is not null) _coopPage.Visible = _activeTab == 0;
        if (_bossPage is not null) _bossPage.Visible = _activeTab == 1;
        _windowTitle?.SetContent(_activeTab == 0 ? "多小队分路团本 · 协同破阵" : "全服世界首领 · 车轮战榜");
    }

    private void RefreshCoopViews()
    {
        // A missing header means the page has not been built yet, so there is nothing to repaint.
        if (_coopHeaderLabel is null) return;

        string roomDesc = _coopState.HasRoom ? $"房号：{_coopState.RoomId}" : "尚未创建房间";
        string rating = string.IsNullOrWhiteSpace(_coopState.RatingZh) ? "未结算" : _coopState.RatingZh;
        _coopHeaderLabel.SetContent($"{OfficialSkinPresets.WrapColor(OfficialSkinPresets.ColoredGoldRgb, _coopState.RaidTitleZh, "#D")}（{_coopState.ModeLabelZh}）\n{roomDesc}  ·  状态：{_coopState.StatusZh}  ·  评级：{rating}");

        // 更新总坛HP Bar
        float bossRatio = _coopState.GrandBossTotalHp > 0
            ? (float)Math.Clamp((double)_coopState.GrandBossHpPct / 100.0, 0.0, 1.0)
            : 1.0f;
        _coopBossHpBar?.SetRatio(bossRatio);

        // 总坛护盾展示
        string auraDesc = string.IsNullOrWhiteSpace(_coopState.ActiveAurasSummaryZh)
            ? "总坛首领剩余护盾：暂无护盾"
            : _coopState.ActiveAurasSummaryZh;
        _coopAuraLabel?.SetContent($"总坛气血：{_coopState.GrandBossHpPct:F1}%  ·  {auraDesc}");

        // 分路机关进度渲染
        List<string> laneLines = new()
        {
            OfficialSkinPresets.WrapColor(OfficialSkinPresets.ColoredGoldRgb, "【分路破阵机关进度】", "#D")
        };
        foreach (var lane in _coopState.Lanes)
        {
            int laneColor = lane.IsCleared ? OfficialSkinPresets.ColoredGoldRgb : OfficialSkinPresets.WarmGoldCodeRgb;
            string strippedNote = string.IsNullOrWhiteSpace(lane.AuraStrippedZh) ? string.Empty : $"（剥除：{lane.AuraStrippedZh}）";
            laneLines.Add(OfficialSkinPresets.WrapColor(laneColor, $"• {lane.LaneLabelZh} · {lane.DisplayName}：[{lane.StatusZh}] {lane.ProgressPct}%{strippedNote}", "#D"));
        }
        // A count of one means only the heading was added because there are no lanes, so a hint
        // line takes their place.
        if (laneLines.Count == 1)
        {
            laneLines.Add("暂无分路机关数据，请点击下方【创建三路团本】。");
        }
        _coopLanesLabel?.SetContent(string.Join("\n", laneLines));

        // 三路小队编成渲染
        List<string> squadLines = new()
        {
            OfficialSkinPresets.WrapColor(OfficialSkinPresets.ColoredGoldRgb, "【三路友军小队编成】", "#D")
        };
        foreach (var sq in _coopState.Squads)
        {
            string typeTag = sq.IsShadowAi ? "[影子友军]" : "[侠士主队]";
            squadLines.Add($"• {sq.LaneLabelZh} {typeTag} {sq.LeaderName}（{sq.RoleCount}角色）");
        }
        if (squadLines.Count == 1)
        {
            squadLines.Add("等待组建一/二/三路队伍...");
        }
        _coopSquadsLabel?.SetContent(string.Join("\n", squadLines));

        if (_shadowSquadCheck is not null)
        {
            // The checkbox is ticked only when both dev mode and the server's shadow flag are on.
            // Outside dev mode it always reads unticked.
            _updatingCheck = true;
            _shadowSquadCheck.IsSelected = _allowLocalDevDemo && _coopState.ShadowSquadsEnabled;
            _updatingCheck = false;
        }

        _coopFeedbackLabel?.SetContent(_coopState.MessageZh ?? string.Empty);
        // Runs after the state is applied, because whether the start button is enabled depends on
        // the room status that was just loaded.
        SyncDemoControlsVisibility();
    }

    private void RefreshBossViews()
    {
        if (_bossTitleLabel is null) return;

        string titleBanner = string.IsNullOrWhiteSpace(_bossState.TitleBannerZh)
            ? $"全服讨伐：{OfficialSkinPresets.WrapColor(OfficialSkinPresets.ColoredGoldRgb, _bossState.BossNameZh, "#D")}"
            : _bossState.TitleBannerZh;
        _bossTitleLabel.SetContent($"{titleBanner}\n状态：{_bossState.StatusZh}  ·  剩余时间：{_bossState.RemainingSeconds} 秒");

        // Unlike the coop bar, a total HP of zero shows an empty bar here.
        float hpRatio = _bossState.TotalHp > 0
            ? (float)Math.Clamp((double)_bossState.HpPercentage / 100.0, 0.0, 1.0)
            : 0.0f;
        _bossHpBar?.SetRatio(hpRatio);

        string finalDesc = string.IsNullOrWhiteSpace(_bossState.FinalBlowPlayerZh) ? "尚无" : _bossState.FinalBlowPlayerZh;
        // Remaining and total HP go through FormatDamageZh, and the percentage is shown with two
        // decimals.
        _bossStatsLabel?.SetContent($"全服共享血量：{FormatDamageZh(_bossState.RemainingHp)} / {FormatDamageZh(_bossState.TotalHp)}（{_bossState.HpPercentage:F2}%）  " +
            $"参战侠士：{_bossState.ParticipantCount} 人  ·  出刀：{_bossState.TotalRunsCount} 次  ·  尾刀：{finalDesc}");

        if (_leaderboardList is not null)
        {
            List<string> items = new();
            // The leaderboard text is rebuilt in full from the state on every refresh, keeping the
            // server's row order.
            foreach (var row in _bossState.Leaderboard)
            {
                string fbTag = row.HasFinalBlow ? " [尾刀加赏]" : string.Empty;
                
                items.Add($"第{row.Rank}名  {row.PlayerLabelZh}  |  有效伤害 {FormatDamageZh(row.TotalEffectiveDamage)}  |  有效 {row.CountedRuns}/{row.TotalRuns} 刀  |  {row.TierLabelZh}{fbTag}");
            }
            // The hint for an empty board depends on dev mode, because the simulate-attack button
            // it mentions exists only there.
            if (items.Count == 0)
            {
                items.Add(_allowLocalDevDemo
                    ? "暂无出刀记录，点击下方【模拟出刀报伤】立即上榜！"
                    : "暂无出刀记录，前往大唐边境参与真实讨伐即可上榜！");
            }
            _leaderboardList.SetVirtualOptions(items.ToArray(), selectedIndex: -1);
        }

        _bossFeedbackLabel?.SetContent(_bossState.MessageZh ?? string.Empty);
        SyncDemoControlsVisibility();
    }

    /// <summary>
    /// Lightweight repaint for Tick: it rewrites only the title line with the new seconds and
    /// re-syncs the controls, and leaves the HP bar, stats and leaderboard as they are.
    /// </summary>
    private void RefreshBossCountdownAndControls()
    {
        if (_bossTitleLabel is null) return;

        string titleBanner = string.IsNullOrWhiteSpace(_bossState.TitleBannerZh)
            ? $"全服讨伐：{OfficialSkinPresets.WrapColor(OfficialSkinPresets.ColoredGoldRgb, _bossState.BossNameZh, "#D")}"
            : _bossState.TitleBannerZh;
        _bossTitleLabel.SetContent($"{titleBanner}\n状态：{_bossState.StatusZh}  ·  剩余时间：{_bossState.RemainingSeconds} 秒");
        SyncDemoControlsVisibility();
    }

    /// <summary>
    /// Marks the tab as needing a query. The query is sent at once if nothing is running, and
    /// otherwise when the current request finishes.
    /// </summary>
    private void RequestTabQueryRefresh(int tabIndex)
    {
        if (tabIndex == 0) _pendingCoopQueryRefresh = true;
        else _pendingBossQueryRefresh = true;

        if (!_submitting)
        {
            FlushPendingTabQueryRefresh();
        }
    }

    private void FlushPendingTabQueryRefresh()
    {
        // Serves only the active tab's pending flag. A flag set for the other tab stays until that
        // tab is active again when a flush runs.
        if (_submitting || !IsVisible) return;
        if (_activeTab == 0 && _pendingCoopQueryRefresh)
        {
            _pendingCoopQueryRefresh = false;
            _ = ExecuteCoopActionAsync("query");
        }
        else if (_activeTab == 1 && _pendingBossQueryRefresh)
        {
            _pendingBossQueryRefresh = false;
            _ = ExecuteBossActionAsync("query");
        }
    }

    /// <summary>
    /// Runs one coop action. It refuses while busy or without a callback, refuses the dev actions
    /// outside dev mode, and locks the buttons. It sends the request, applies the result and then
    /// unlocks, whether the callback returned or threw.
    /// </summary>
    private async Task ExecuteCoopActionAsync(string actionKey, bool? enableShadow = null)
    {
        if (_submitting || OnCoopRaidActionRequested is null) return;
        
        // Block dev-only actions unless local dev demo is allowed
        if (!_allowLocalDevDemo)
        {
            if (string.Equals(actionKey, "toggle_shadow_squad", StringComparison.Ordinal) ||
                string.Equals(actionKey, "solve_lane", StringComparison.Ordinal))
            {
                return;
            }
        }
        
        // A direct query satisfies any queued tab-switch query, so the flush in finally does not
        // send a second one.
        if (string.Equals(actionKey, "query", StringComparison.Ordinal))
        {
            _pendingCoopQueryRefresh = false;
        }
        _submitting = true;
        SetButtonsDisabled(true);

        try
        {
            string? nodeId = null;
            // solve_lane targets the first lane in list order that is not cleared. If every lane
            // is cleared, NodeId is sent as null.
            if (string.Equals(actionKey, "solve_lane", StringComparison.Ordinal))
            {
                foreach (var lane in _coopState.Lanes)
                {
                    if (!lane.IsCleared)
                    {
                        nodeId = lane.NodeId;
                        break;
                    }
                }
            }

            string? targetRoomId = _coopState.RoomId;
            // join_room sends the trimmed text from the input. If the input is blank, it falls
            // back to the current room id.
            if (string.Equals(actionKey, "join_room", StringComparison.Ordinal))
            {
                string inputRoomId = (_roomIdInput?.GetText() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(inputRoomId))
                {
                    targetRoomId = inputRoomId;
                }
            }

            // Strip dev simulation flags outside local dev demo
            bool? safeShadowFlag = _allowLocalDevDemo ? enableShadow : false;

            var request = new CoopRaidActionRequestDto
            {
                RoomId = targetRoomId,
                ActionKey = actionKey,
                NodeId = nodeId,
                EnableShadowSquads = safeShadowFlag
            };

            var result = await OnCoopRaidActionRequested.Invoke(request);
            // A null result leaves the cached state and views as they were.
            if (result is not null)
            {
                ApplyCoopRaidState(result);
            }
        }
        finally
        {
            _submitting = false;
            SetButtonsDisabled(false);
            FlushPendingTabQueryRefresh();
        }
    }

    /// <summary>
    /// Settling is open to players only for an existing session that is neither not yet spawned nor
    /// already settled, and only once HP or time has run out.
    /// </summary>
    private bool CanPlayerSettleBossNaturally()
    {
        if (string.IsNullOrWhiteSpace(_bossState.SessionId)) return false;
        if (string.Equals(_bossState.StatusZh, "尚未降临", StringComparison.Ordinal)) return false;
        if (string.Equals(_bossState.StatusZh, "本轮已结算领奖", StringComparison.Ordinal)) return false;
        return _bossState.RemainingHp <= 0 || _bossState.RemainingSeconds <= 0;
    }

    private async Task ExecuteBossActionAsync(string actionKey, bool isZeroCountdownRefresh = false)
    {
        // Same flow as the coop action: refuse while busy or without a callback, filter the dev
        // actions, lock, send, apply and unlock.
        if (_submitting || OnWorldBossActionRequested is null) return;
        
        // Block HP simulation actions unless local dev demo is allowed
        if (!_allowLocalDevDemo)
        {
            if (string.Equals(actionKey, "attack_sim", StringComparison.Ordinal) ||
                string.Equals(actionKey, "force_1pct_hp", StringComparison.Ordinal) ||
                string.Equals(actionKey, "spawn_boss", StringComparison.Ordinal))
            {
                return;
            }
        }
        
        // Outside dev mode, settle is refused while the boss still has HP and time left. The
        // button is also disabled in that case, so this check covers calls made in code.
        if (!_allowLocalDevDemo &&
            string.Equals(actionKey, "settle", StringComparison.Ordinal) &&
            !CanPlayerSettleBossNaturally())
        {
            // 玩家不可能提前强结未斩杀的首领
            return;
        }
        
        if (string.Equals(actionKey, "query", StringComparison.Ordinal))
        {
            _pendingBossQueryRefresh = false;
        }
        _submitting = true;
        SetButtonsDisabled(true);

        try
        {
            // RawDamage is always 0, and the echelon comes from the tab last chosen on the boss
            // page.
            var request = new WorldBossActionRequestDto
            {
                SessionId = _bossState.SessionId,
                ActionKey = actionKey,
                EchelonIndex = _selectedEchelon,
                RawDamage = 0
            };

            var result = await OnWorldBossActionRequested.Invoke(request);
            if (result is not null)
            {
                ApplyWorldBossState(result);
                // Polling stops only after a successful reply that still reports zero seconds. A
                // failed reply leaves the flag clear, so Tick retries after the 3 s cooldown.
                if (isZeroCountdownRefresh && result.Success && result.RemainingSeconds <= 0)
                {
                    _bossZeroRefreshRequested = true;
                }
            }
        }
        finally
        {
            _submitting = false;
            SetButtonsDisabled(false);
            FlushPendingTabQueryRefresh();
        }
    }

    /// <summary>
    /// Re-syncs the gated controls: the dev buttons are hidden and disabled outside dev mode, join
    /// is always shown, and start needs a room in the recruiting status. Settle is always shown but
    /// enabled only when allowed, and all of them are disabled while a request runs.
    /// </summary>
    private void SyncDemoControlsVisibility()
    {
        bool isDev = _allowLocalDevDemo;
        bool isSettleAllowed = isDev || CanPlayerSettleBossNaturally();
        bool isRoomInRecruitment = _coopState.HasRoom && string.Equals(_coopState.StatusZh, "集结待发", StringComparison.Ordinal);

        if (_shadowSquadCheck is not null && GodotObject.IsInstanceValid(_shadowSquadCheck))
        {
            _shadowSquadCheck.Visible = isDev;
            _shadowSquadCheck.SetDisabledState(!isDev || _submitting);
        }

        if (_joinRoomBtn is not null && GodotObject.IsInstanceValid(_joinRoomBtn))
        {
            _joinRoomBtn.Visible = true;
            _joinRoomBtn.SetDisabledState(_submitting);
        }

        if (_startRaidBtn is not null && GodotObject.IsInstanceValid(_startRaidBtn))
        {
            _startRaidBtn.Visible = true;
            _startRaidBtn.SetDisabledState(_submitting || !isRoomInRecruitment);
        }

        if (_solveLaneBtn is not null && GodotObject.IsInstanceValid(_solveLaneBtn))
        {
            _solveLaneBtn.Visible = isDev;
            _solveLaneBtn.SetDisabledState(!isDev || _submitting);
        }

        if (_attackSimBtn is not null && GodotObject.IsInstanceValid(_attackSimBtn))
        {
            _attackSimBtn.Visible = isDev;
            _attackSimBtn.SetDisabledState(!isDev || _submitting);
        }

        if (_force1PctBtn is not null && GodotObject.IsInstanceValid(_force1PctBtn))
        {
            _force1PctBtn.Visible = isDev;
            _force1PctBtn.SetDisabledState(!isDev || _submitting);
        }

        if (_spawnBossBtn is not null && GodotObject.IsInstanceValid(_spawnBossBtn))
        {
            _spawnBossBtn.Visible = isDev;
            _spawnBossBtn.SetDisabledState(!isDev || _submitting);
        }

        if (_settleBossBtn is not null && GodotObject.IsInstanceValid(_settleBossBtn))
        {
            _settleBossBtn.Visible = true;
            _settleBossBtn.SetDisabledState(!isSettleAllowed || _submitting);
        }
    }

    /// <summary>
    /// Runs with true before each request and false after it, re-applying the same gates. It also
    /// covers the create-room and settle-raid buttons, which SyncDemoControlsVisibility does not
    /// touch.
    /// </summary>
    private void SetButtonsDisabled(bool disabled)
    {
        bool isSettleAllowed = _allowLocalDevDemo || CanPlayerSettleBossNaturally();
        bool isRoomInRecruitment = _coopState.HasRoom && string.Equals(_coopState.StatusZh, "集结待发", StringComparison.Ordinal);

        _createRoomBtn?.SetDisabledState(disabled);
        _joinRoomBtn?.SetDisabledState(disabled);
        _startRaidBtn?.SetDisabledState(disabled || !isRoomInRecruitment);
        _solveLaneBtn?.SetDisabledState(disabled || !_allowLocalDevDemo);
        _settleRaidBtn?.SetDisabledState(disabled);

        _attackSimBtn?.SetDisabledState(disabled || !_allowLocalDevDemo);
        _force1PctBtn?.SetDisabledState(disabled || !_allowLocalDevDemo);
        _spawnBossBtn?.SetDisabledState(disabled || !_allowLocalDevDemo);
        _settleBossBtn?.SetDisabledState(disabled || !isSettleAllowed);

        _shadowSquadCheck?.SetDisabledState(disabled || !_allowLocalDevDemo);
    }

    /// <summary>
    /// Uses Chinese large-number units with the invariant "." separator. For example, 123456789 →
    /// "1.23亿", 56789 → "5.7万" and 9999 → "9999". Zero and negative values are printed plainly.
    /// </summary>
    private static string FormatDamageZh(long dmg)
    {
        if (dmg >= 100000000L)
        {
            double yi = dmg / 100000000.0;
            return yi.ToString("F2", CultureInfo.InvariantCulture) + "亿";
        }
        if (dmg >= 10000L)
        {
            double wan = dmg / 10000.0;
            return wan.ToString("F1", CultureInfo.InvariantCulture) + "万";
        }
        return dmg.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A right mouse press, or an Escape press that is not a key repeat, closes the panel.
    /// AcceptEvent marks the event handled so the game below does not see it.
    /// </summary>
    private void OnOverlayGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.Right)
            {
                Close();
                _overlay?.AcceptEvent();
            }
        }
        else if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            if (key.Keycode == Key.Escape)
            {
                Close();
                _overlay?.AcceptEvent();
            }
        }
    }
}
