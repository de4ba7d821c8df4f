/*
 * Builds, on first use, a Godot HUD panel for a weekend timed race, with two event tabs, a
 * countdown and progress bar, a stats block, a leaderboard and three action buttons. Every visible
 * value is redrawn from the single cached `_state`. That state is replaced by server pushes
 * through `ApplyState` or by responses to the query and action callbacks. `Tick` must be called
 * each frame; it redraws only the countdown, and only when the whole second changes. `_submitting`
 * is set for the span of each request and disables the buttons and tab switching.
 */
using System;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.OfficialKit;

namespace DORSAREN.UI.Gameplay;

/// <summary>周末竞速 HUD（门派闯关 / 摇铃 两项赛事的倒计时、战绩与实时榜）</summary>
public sealed class GameplayTimedRaceHud : IDisposable
{
    private readonly Node _parentLayer;
    private OfficialNineSlice? _rootPanel;
    private OfficialRichText? _titleLabel;
    private OfficialTabGroup? _eventTabs;
    /// <summary>
    /// Set only while `RefreshViews` selects a tab from code, so that `OnEventTabChanged` does not
    /// take that selection as a user click and start a server query.
    /// </summary>
    private bool _suppressTabCallback;
    private OfficialRichText? _countdownLabel;
    private OfficialProgressBar? _countdownProgressBar;
    private OfficialRichText? _statsLabel;
    private OfficialScrollList? _leaderboardList;
    private OfficialScrollBar? _leaderboardBar;
    private OfficialRichText? _noticeLabel;
    private OfficialButton? _startBtn;
    private OfficialButton? _advanceBtn;
    private OfficialButton? _cleanupBtn;

    /// <summary>
    /// Never null: `ApplyState` swaps a null push for an empty DTO, so `RefreshViews` can read
    /// fields without checks.
    /// </summary>
    private TimedRaceStatePushDto _state = new TimedRaceStatePushDto();
    /// <summary>
    /// Matches tab 0. A push or query response with a non-blank `GameplayId` overwrites it.
    /// </summary>
    private string _selectedGameplayId = "gp.event.menpai_chuangguan";
    /// <summary>
    /// A -1 sentinel can never equal a computed remaining time, which is at least 0, so the next
    /// `Tick` after a reset always redraws the countdown.
    /// </summary>
    private int _lastRenderedRemainingSec = -1;
    private bool _visible;
    private bool _submitting;
    /// <summary>
    /// Time gathered since the last countdown check; `Tick` clears it after each check.
    /// </summary>
    private double _tickAccum;

    /// <summary>
    /// Called with the selected gameplay id. When unset, `RefreshFromServerAsync` does nothing and
    /// the HUD shows only pushed state.
    /// </summary>
    public Func<string, Task<TimedRaceQueryResponseDto?>>? OnQueryRaceRequested { get; set; }
    public Func<string, string, Task<TimedRaceActionResponseDto?>>? OnRaceActionRequested { get; set; }
    /// <summary>
    /// Needs the logical flag, a node that is still alive and the node's own `Visible`. A panel
    /// freed by `Dispose` therefore reads as hidden.
    /// </summary>
    public bool IsVisible => _visible && _rootPanel != null && GodotObject.IsInstanceValid(_rootPanel) && _rootPanel.Visible;

    private static float HudWidth => 420.0f;
    private static float HudHeight => 449.4f;

    public GameplayTimedRaceHud(Node parentLayer)
    {
        _parentLayer = parentLayer;
    }

    public void ApplyState(TimedRaceStatePushDto? state, bool allowAutoOpen)
    {
        _state = state ?? new TimedRaceStatePushDto();
        if (!string.IsNullOrWhiteSpace(_state.GameplayId))
        {
            _selectedGameplayId = _state.GameplayId;
        }

        // Forces the countdown to redraw on the next `Tick`, even if the new state gives the same
        // remaining second as the last one drawn.
        _lastRenderedRemainingSec = -1;
        if (_state.AutoOpenHud && allowAutoOpen)
        {
            Show();
            return;
        }

        // A hidden HUD is not redrawn here. `Show` runs `RefreshViews` later, so the newest state
        // still appears.
        if (IsVisible)
        {
            RefreshViews();
        }
    }

    public void Show()
    {
        EnsureBuilt();
        _visible = true;
        if (_rootPanel != null)
        {
            _rootPanel.Visible = true;
        }

        RefreshViews();
    }

    public void Hide()
    {
        _visible = false;
        if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
        {
            _rootPanel.Visible = false;
        }
    }

    public void Toggle()
    {
        if (IsVisible)
        {
            Hide();
        }
        else
        {
            Show();
            // `Show` first draws the cached state at once. The query then redraws again when the
            // response arrives.
            _ = RefreshFromServerAsync(_selectedGameplayId);
        }
    }

    public void Tick(double delta)
    {
        if (!IsVisible || !_state.Active)
        {
            return;
        }

        // At 60 fps (delta ≈ 0.0167 s) about 15 frames go by per check. Resetting to 0 drops the
        // overshoot, so checks land at least 0.25 s apart.
        _tickAccum += delta;
        if (_tickAccum < 0.25)
        {
            return;
        }

        _tickAccum = 0.0;
        var remain = ComputeLiveRemainingSeconds();
        if (remain != _lastRenderedRemainingSec)
        {
            UpdateCountdownVisuals(remain);
        }
    }

    public void Dispose()
    {
        if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
        {
            _rootPanel.QueueFree();
        }

        // Clearing the field makes a later `Show` call `EnsureBuilt` and rebuild the panel from
        // scratch.
        _rootPanel = null;
    }

    private void EnsureBuilt()
    {
        if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
        {
            return;
        }

        var panelW = HudWidth;
        var panelH = HudHeight;
        // With no game width the fallback is 420 + 350 + 48 = 818, which gives 818 − 420 − 350 −
        // 24 = 24. With a width of 1280 the offset is 486. The result is the first offset passed
        // to `ApplyBox` for the panel.
        float stageW = UIManager.GAME_W > 0 ? UIManager.GAME_W : panelW + 350f + 48.0f;
        var marginRight = Mathf.Max(24.0f, stageW - panelW - 350f - 24.0f);
        var topMargin = 89.6f;

        _rootPanel = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "GameplayTimedRaceHud");
        _rootPanel.AlphaByte = 255;
        _rootPanel.BlockInput = true;
        _rootPanel.MouseFilter = Control.MouseFilterEnum.Stop;
        _rootPanel.SetMeta("show_in_battle", true);
        _parentLayer.AddChild(_rootPanel);

        OfficialSkinPresets.ApplyBox(_rootPanel, marginRight, topMargin, panelW, panelH);
        _rootPanel.GuiInput += OnHudGuiInput;

        // The chrome's close action is `Hide`, so closing keeps the built nodes for reuse.
        OfficialModalHelper.BuildWindowChrome(_rootPanel, panelW, panelH, "周末竞速 · 冲关实时榜", Hide, out var titleLabel, 38.0f * 5.0f);
        _titleLabel = titleLabel;

        // `tabsY` is a running vertical cursor. With a width of 420, `innerW` is 388 and each tab
        // is (388 − 6) / 2 = 191 wide.
        var pad = 16.0f;
        var innerW = panelW - pad * 2f;
        var tabsY = 35f;
        var tabLeftW = (innerW - 6f) * 0.5f;
        var eventTabsResult = OfficialSkinPresets.MakeOfficialTabBar(
            new[] { "二十一门派闯关", "降妖伏魔摇铃" },
            false,
            OnEventTabChanged,
            0,
            tabLeftW,
            24f,
            6
        );
        _eventTabs = eventTabsResult.Item1;
        _eventTabs.Name = "TimedRaceEventTabs";
        _rootPanel.AddChild(_eventTabs);
        OfficialSkinPresets.ApplyBox(_eventTabs, pad, tabsY, innerW, 24f);
        tabsY += 30f;

        var summaryH = 113.6f;
        var summaryBox = OfficialModalHelper.CreateDarkInset(_rootPanel, "TimedRaceSummaryBox", pad, tabsY, innerW, summaryH);
        var cInnerX = 6f;
        var cInnerW = innerW - cInnerX * 2f;
        // Summary rows: countdown at y 4–28, bar at 28–44, stats from 48 with height 113.6 − 48 −
        // 4 = 61.6.
        var cy = 4f;

        _countdownLabel = OfficialModalHelper.CreateRichLabel(
            summaryBox,
            "TimedRaceCountdown",
            cInnerX,
            cy,
            cInnerW,
            24f,
            string.Empty,
            16,
            0,
            true,
            0xFFD966,
            1
        );
        cy += 24f;

        _countdownProgressBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
            summaryBox,
            "TimedRaceProgressBar",
            "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn"
        );
        _countdownProgressBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _countdownProgressBar.BgStretchFlag = 3;
        _countdownProgressBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _countdownProgressBar.FillStretchFlag = 3;
        OfficialSkinPresets.ApplyBox(_countdownProgressBar, cInnerX, cy, cInnerW, 16f);
        _countdownProgressBar.RefreshVisual();
        cy += 20f;

        _statsLabel = OfficialModalHelper.CreateRichLabel(
            summaryBox,
            "TimedRaceStats",
            cInnerX,
            cy,
            cInnerW,
            summaryH - cy - 4f,
            string.Empty,
            16,
            0,
            false,
            0xF5EED8,
            1
        );
        // The cursor goes 35 → 65 after the tabs, then 184.6 after the summary, then 208.6 after
        // the header.
        tabsY += summaryH + 6f;

        OfficialModalHelper.CreateRichLabel(_rootPanel, "TimedRaceRankHeader", pad, tabsY, innerW, 24f, "全服竞速实时速通榜（按关数与耗时结算）", 16, 0, true, 0xFFD966, 1);
        tabsY += 24f;

        // With a height of 449.4 the list is 449.4 − 208.6 − 98 = 142.8 tall. The 98 leaves room
        // below for the notice and the buttons.
        var listH = panelH - tabsY - 80f - 18f;
        var (leaderboardList, leaderboardBar) = OfficialModalHelper.CreateScrollListWithBar(
            _rootPanel,
            "TimedRaceLeaderboard",
            pad,
            tabsY,
            innerW,
            listH,
            24f,
            14f,
            true
        );
        _leaderboardList = leaderboardList;
        _leaderboardBar = leaderboardBar;
        tabsY += listH + 6f;

        var noticeH = 36.8f;
        _noticeLabel = OfficialModalHelper.CreateRichLabel(_rootPanel, "TimedRaceNotice", pad, tabsY, innerW, noticeH, string.Empty, 16, 0, false, 0xB8C6E0, 1);

        // Buttons sit at 449.4 − 46 = 403.4. Each is (388 − 12) / 3 ≈ 125.3 wide with 6 px gaps.
        // The action strings are sent unchanged to `OnRaceActionRequested`.
        var btnY = panelH - 18f - 28f;
        var btnW = (innerW - 12f) / 3f;
        _startBtn = OfficialModalHelper.CreatePresetButton(_rootPanel, "TimedRaceStartBtn", "立即开赛", pad, btnY, btnW, 28f, () => HandleRaceActionAsync("start"), false);
        _advanceBtn = OfficialModalHelper.CreatePresetButton(_rootPanel, "TimedRaceAdvanceBtn", "模拟冲关", pad + btnW + 6f, btnY, btnW, 28f, () => HandleRaceActionAsync("advance_stage"), true);
        _cleanupBtn = OfficialModalHelper.CreatePresetButton(_rootPanel, "TimedRaceCleanupBtn", "超时清场", pad + (btnW + 6f) * 2f, btnY, btnW, 28f, () => HandleRaceActionAsync("timeout_cleanup"), false);
    }

    private void RefreshViews()
    {
        if (_rootPanel == null || !GodotObject.IsInstanceValid(_rootPanel))
        {
            return;
        }

        // The id is compared without regard to case. Any id other than the bell-race id maps to
        // tab 0.
        var isRing = string.Equals(_selectedGameplayId, "gp.event.lingdang", StringComparison.OrdinalIgnoreCase);
        _suppressTabCallback = true;
        try
        {
            _eventTabs?.SelectTab(isRing ? 1 : 0);
        }
        finally
        {
            _suppressTabCallback = false;
        }

        // A blank title keeps the text already shown instead of clearing it.
        if (_titleLabel != null && !string.IsNullOrWhiteSpace(_state.TitleZh))
        {
            _titleLabel.SetContent($"{_state.TitleZh} · 实时竞速");
        }

        var remainSec = ComputeLiveRemainingSeconds();
        UpdateCountdownVisuals(remainSec);

        if (_statsLabel != null)
        {
            var stageLine = $"关数：{_state.ClearedStages}/{_state.TotalStages}（{_state.CompletionPct:0.0}%）";
            var scoreLine = $"积分：{_state.ScorePoints} ｜ 宝箱波次：{_state.SpawnedChestWaves}/{_state.TotalChestWaves}";
            _statsLabel.SetContent($"{stageLine} ｜ {scoreLine}\n{_state.NextTargetHintZh}\n{_state.WheelTriggerHintZh}");
        }

        if (_leaderboardList != null)
        {
            // A null leaderboard is drawn as an empty list. `focus` ends on the last row flagged
            // as self, or 0 if no row is.
            var rows = _state.Leaderboard ?? new System.Collections.Generic.List<TimedRaceLeaderboardRowDto>();
            var labels = new string[rows.Count];
            var focus = 0;
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var mine = r.IsSelf ? "★ " : string.Empty;
                labels[i] = $"{mine}第{r.Rank}名 {r.PlayerNameZh} ｜ {r.ClearedStages}关 · {r.ScorePoints}分 · {r.ElapsedTextZh}";
                if (r.IsSelf)
                {
                    focus = i;
                }
            }

            _leaderboardList.SetVirtualOptions(labels, null, focus);
            _leaderboardList.Visible = true;
            _leaderboardBar?.SetScrollRatio(0f, false);
        }

        if (_noticeLabel != null)
        {
            _noticeLabel.SetContent(_state.StatusNoticeZh);
        }

        // Start is locked while a race runs, cleanup only works while it runs, and advance is
        // locked only by a pending request.
        _startBtn?.SetCaption(_state.Active ? "计时进行中" : "立即开赛");
        _startBtn?.SetDisabledState(_submitting || _state.Active);
        _advanceBtn?.SetDisabledState(_submitting);
        _cleanupBtn?.SetDisabledState(_submitting || !_state.Active);
    }

    /// <summary>
    /// When the race is active and has an expiry, the time is worked out from the local UTC clock
    /// rather than the pushed seconds. Integer division truncates, so 90 900 ms left shows 90, and
    /// a past expiry clamps to 0.
    /// </summary>
    private int ComputeLiveRemainingSeconds()
    {
        if (!_state.Active)
        {
            return Math.Max(0, _state.RemainingSeconds);
        }

        if (_state.ExpiresAtUnixMs > 0)
        {
            var deltaMs = _state.ExpiresAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return (int)Math.Max(0L, deltaMs / 1000L);
        }

        return Math.Max(0, _state.RemainingSeconds);
    }

    private void UpdateCountdownVisuals(int remSec)
    {
        _lastRenderedRemainingSec = remSec;
        // The total is clamped to at least 1 so the division cannot be by zero. For example, 150 s
        // left of 600 gives a ratio of 0.25. An inactive race shows a full bar.
        var total = Math.Max(1, _state.TotalSeconds);
        var ratio = _state.Active ? Mathf.Clamp((float)remSec / total, 0.0f, 1f) : 1f;
        _countdownProgressBar?.SetRatio(ratio);

        if (_countdownLabel != null)
        {
            // Minutes are not capped at 59: 150 s reads "02:30" and 3700 s reads "61:40".
            var m = remSec / 60;
            var s = remSec % 60;
            var clock = $"{m:00}:{s:00}";
            var colored = OfficialSkinPresets.WrapColor(
                !_state.Active ? 0xFFD966 :
                remSec <= 120 ? 0xF81D1D : 0xFFD966,
                clock,
                "#D"
            );
            _countdownLabel.SetContent($"剩余时间：{colored} ｜ {_state.PhaseTitleZh}");
        }
    }

    private void OnEventTabChanged(int index)
    {
        // Clicks during a pending request are dropped. The next `RefreshViews` reselects the tab
        // that matches `_selectedGameplayId`.
        if (_suppressTabCallback || _submitting)
        {
            return;
        }

        var nextId = index == 1 ? "gp.event.lingdang" : "gp.event.menpai_chuangguan";
        if (string.Equals(_selectedGameplayId, nextId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _selectedGameplayId = nextId;
        _ = RefreshFromServerAsync(nextId);
    }

    /// <summary>
    /// Sets `_submitting` and redraws so the buttons lock while the query is in flight. The
    /// `finally` block unlocks them even if the callback throws.
    /// </summary>
    private async Task RefreshFromServerAsync(string gameplayId)
    {
        if (OnQueryRaceRequested == null)
        {
            return;
        }

        _submitting = true;
        RefreshViews();
        try
        {
            var resp = await OnQueryRaceRequested(gameplayId);
            if (resp != null)
            {
                // A successful response replaces the whole state. A null response keeps the old
                // state, and only the button lock changes.
                _state = resp.State;
                if (!string.IsNullOrWhiteSpace(_state.GameplayId))
                {
                    _selectedGameplayId = _state.GameplayId;
                }
            }
        }
        finally
        {
            _submitting = false;
            if (IsVisible)
            {
                RefreshViews();
            }
        }
    }

    /// <summary>
    /// The `_submitting` guard stops a second action from starting before the first response
    /// arrives.
    /// </summary>
    private async Task HandleRaceActionAsync(string action)
    {
        if (_submitting || OnRaceActionRequested == null)
        {
            return;
        }

        _submitting = true;
        RefreshViews();
        try
        {
            var resp = await OnRaceActionRequested(_selectedGameplayId, action);
            if (resp != null)
            {
                _state = resp.State;
                if (!string.IsNullOrWhiteSpace(resp.MessageZh))
                {
                    // A non-blank server message overrides the notice text carried inside the
                    // returned state.
                    _state.StatusNoticeZh = resp.MessageZh;
                }
            }
        }
        finally
        {
            _submitting = false;
            if (IsVisible)
            {
                RefreshViews();
            }
        }
    }

    private void OnHudGuiInput(InputEvent @event)
    {
        // A right-click inside the panel closes the HUD. `AcceptEvent` keeps the click from
        // reaching nodes behind it.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right && _rootPanel != null && UiInputGuard.IsHoverWithin(_rootPanel))
        {
            Hide();
            _rootPanel.AcceptEvent();
        }
    }
}
