/*
 * Shows a floating escort panel on a Godot layer that mirrors an escort state DTO and turns button
 * and tab clicks into async action requests. The host pushes state through ApplyState, or the
 * panel pulls it through OnRefreshRequested when toggled open. Each action goes through
 * OnEscortActionRequested, and the returned state replaces the cached one. Widgets are built
 * lazily on the first Show, rebuilt if the node was freed, and redrawn from _state by
 * RefreshViews. _submitting allows one request in flight and disables the buttons until it
 * finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.UI.Gameplay
{
    public sealed class GameplayEscortStepHud : IDisposable
    {
        private readonly Node _parentLayer;
        private OfficialKit.OfficialNineSlice? _rootPanel;
        private OfficialKit.OfficialRichText? _titleLabel;
        private OfficialKit.OfficialRichText? _guardBadgeLabel;
        private OfficialKit.OfficialRichText? _escortInfoLabel;
        private OfficialKit.OfficialTabGroup? _gradeTabs;
        /// <summary>
        /// Set only while RefreshViews selects a tab, so OnGradeTabChanged ignores any change
        /// callback that the selection raises and a redraw never sends a switch_grade request.
        /// </summary>
        private bool _suppressTabCallback;
        private OfficialKit.OfficialRichText? _stepBarLabel;
        private OfficialKit.OfficialProgressBar? _stepProgressBar;
        private OfficialKit.OfficialRichText? _ambushAlertLabel;
        private OfficialKit.OfficialButton? _startOrStepBtn;
        private OfficialKit.OfficialButton? _deliverBtn;
        private OfficialKit.OfficialButton? _abandonBtn;

        /// <summary>
        /// Requested visibility; IsVisible also requires a live, shown panel node.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// True while an action request is awaited; it blocks new actions and grade tab changes and
        /// disables the buttons.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Starts as an empty DTO so RefreshViews can read it before any push or response arrives.
        /// </summary>
        private EscortStatePushDto _state = new();

        /// <summary>
        /// Receives the action name, the silver grade key and a step delta; the state in the
        /// response, if any, replaces _state.
        /// </summary>
        public Func<string, string?, int, Task<EscortActionResponseDto>>? OnEscortActionRequested { get; set; }
        public Func<Task<EscortQueryResponseDto>>? OnRefreshRequested { get; set; }

        public GameplayEscortStepHud(Node parentLayer)
        {
            _parentLayer = parentLayer;
        }

        public bool IsVisible => _visible && _rootPanel != null && GodotObject.IsInstanceValid(_rootPanel) && _rootPanel.Visible;
        private static float HudWidth => 364f;
        private static float HudHeight => 328f;

        public void ApplyState(EscortStatePushDto state, bool allowAutoOpen)
        {
            // A null push is replaced with an empty DTO so later reads never hit null.
            _state = state ?? new EscortStatePushDto();
            if (allowAutoOpen && _state.AutoOpenHud)
            {
                // Show already redraws, so the refresh below would be redundant.
                Show();
                return;
            }
            // A hidden panel is not redrawn; Show redraws from the cached state when it opens.
            if (IsVisible) RefreshViews();
        }

        public void Show()
        {
            EnsureBuilt();
            _visible = true;
            if (_rootPanel != null) _rootPanel.Visible = true;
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
            if (IsVisible) Hide();
            else
            {
                Show();
                // Show draws the cached state at once; this fire-and-forget query then replaces it
                // with fresh server data.
                _ = TriggerRefreshAsync();
            }
        }

        public void Dispose()
        {
            if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel)) _rootPanel.QueueFree();
            // Clearing the field makes the next EnsureBuilt build a new panel.
            _rootPanel = null;
        }

        private void EnsureBuilt()
        {
            // Returns early while the existing panel node is still valid, so repeated Show calls
            // reuse the same widgets.
            if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel)) return;

            float panelWidth = HudWidth;
            float panelHeight = HudHeight;
            float left = 24f;
            float top = 89.6f;

            // Layout uses the running y cursor cy from the chrome down. With the 364 by 328 panel,
            // innerW is 332 and cy goes 35, 69, 99, 175.4, 199.4, 221.4, placing the alert at
            // 221.4 to 266.2, above the buttons at 284.
            _rootPanel = OfficialKit.OfficialSkinPresets.InstantiateKit<OfficialKit.OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "GameplayEscortStepHud");
            _rootPanel.AlphaByte = 255;
            _rootPanel.BlockInput = true;
            _rootPanel.MouseFilter = Control.MouseFilterEnum.Stop;
            _rootPanel.SetMeta("show_in_battle", true);
            _parentLayer.AddChild(_rootPanel);
            OfficialKit.OfficialSkinPresets.ApplyBox(_rootPanel, left, top, panelWidth, panelHeight);
            // Right-clicks on the panel are routed to OnHudGuiInput, which closes it.
            _rootPanel.GuiInput += OnHudGuiInput;

            OfficialKit.OfficialModalHelper.BuildWindowChrome(
                _rootPanel, panelWidth, panelHeight, "镖行万里 · 护航警戒", Hide, out _titleLabel, 190f);

            float innerX = 16;
            float innerW = panelWidth - innerX * 2;
            float cy = 35f;

            float inset1Height = 28;
            var inset1 = OfficialKit.OfficialModalHelper.CreateDarkInset(_rootPanel, "EscortGuardBox", innerX, cy, innerW, inset1Height);
            _guardBadgeLabel = OfficialKit.OfficialModalHelper.CreateRichLabel(
                inset1, "EscortGuardBadge", 6f, 0f, innerW - 12f, inset1Height,
                "", 16, 1, true, 0xFFD966, 1);
            cy += inset1Height + 6f;

            // Two tabs with a 6 px gap share innerW: (332 - 6) / 2 = 163 each. Tab 0 maps to grade
            // "normal" and tab 1 to "precious" in OnGradeTabChanged.
            float tabWidth = (innerW - 6f) / 2f;
            var tabBar = OfficialKit.OfficialSkinPresets.MakeOfficialTabBar(
                new[] { "官府常规镖银", "皇室珍品红镖" }, false, OnGradeTabChanged,
                1, tabWidth, 24f, 6);
            _gradeTabs = tabBar.Item1;
            _gradeTabs.Name = "EscortGradeTabs";
            _rootPanel.AddChild(_gradeTabs);
            OfficialKit.OfficialSkinPresets.ApplyBox(_gradeTabs, innerX, cy, innerW, 24);
            cy += 30;

            float inset2Height = 70.4f;
            var inset2 = OfficialKit.OfficialModalHelper.CreateDarkInset(_rootPanel, "EscortInfoBox", innerX, cy, innerW, inset2Height);
            _escortInfoLabel = OfficialKit.OfficialModalHelper.CreateRichLabel(
                inset2, "EscortInfoLabel", 6f, 4f, innerW - 12f, inset2Height - 8f, "", 16, 0, false, 0xF5EED8, 1);
            cy += inset2Height + 6f;

            _stepBarLabel = OfficialKit.OfficialModalHelper.CreateRichLabel(
                _rootPanel, "EscortStepBarLabel", innerX, cy, innerW, 24, "", 16, 0, true, 0xF5EED8, 1);
            cy += 24f;

            _stepProgressBar = OfficialKit.OfficialSkinPresets.EnsureKitChild<OfficialKit.OfficialProgressBar>(
                _rootPanel, "EscortStepProgress", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
            _stepProgressBar.BgFramePaths = OfficialKit.OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
            _stepProgressBar.BgStretchFlag = 3;
            _stepProgressBar.FillFramePaths = OfficialKit.OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
            _stepProgressBar.FillStretchFlag = 3;
            OfficialKit.OfficialSkinPresets.ApplyBox(_stepProgressBar, innerX, cy, innerW, 16);
            _stepProgressBar.RefreshVisual();
            cy += 22f;

            float alertHeight = 44.8f;
            _ambushAlertLabel = OfficialKit.OfficialModalHelper.CreateRichLabel(
                _rootPanel, "EscortAmbushAlert", innerX, cy, innerW, alertHeight, "",
                16, 0, false, 0xFFD966, 1);

            // Buttons sit 16 px above the bottom edge: 328 - 16 - 28 = 284.
            float actionY = panelHeight - 16f - 28f;
            // Three buttons with two 6 px gaps: (332 - 12) / 3, about 106.7 px each.
            float btnW = (innerW - 6f * 2) / 3f;
            _startOrStepBtn = OfficialKit.OfficialModalHelper.CreatePresetButton(
                _rootPanel, "EscortStartOrStepBtn", "接镖起程",
                innerX, actionY, btnW, 28f,
                () => _ = HandleStartOrStepAsync(), true);

            _deliverBtn = OfficialKit.OfficialModalHelper.CreatePresetButton(
                _rootPanel, "EscortDeliverBtn", "交镖结算",
                innerX + btnW + 6f, actionY, btnW, 28f,
                () => _ = HandleActionAsync("deliver"), false);

            _abandonBtn = OfficialKit.OfficialModalHelper.CreatePresetButton(
                _rootPanel, "EscortAbandonBtn", "放弃押镖",
                innerX + (btnW + 6f) * 2, actionY, btnW, 28f,
                () => _ = HandleActionAsync("abandon"), false);
        }

        private void RefreshViews()
        {
            if (_guardBadgeLabel != null)
            {
                string tpColor = _state.ForbidTeleport ? OfficialKit.OfficialSkinPresets.WrapColor(0xF81D1D, "禁传送(导标旗/月光锁)", "#D") : OfficialKit.OfficialSkinPresets.WrapColor(0xF5EED8, "✓ 传送自由", "#D");
                string flyColor = _state.ForbidFly ? OfficialKit.OfficialSkinPresets.WrapColor(0xF81D1D, "禁飞行符", "#D") : OfficialKit.OfficialSkinPresets.WrapColor(0xF5EED8, "✓ 飞行允许", "#D");
                _guardBadgeLabel.SetContent($"{tpColor} ｜ {flyColor}");
            }

            // Only a case-insensitive "normal" selects tab 0; any other key, including null,
            // selects tab 1.
            int targetTabIndex = string.Equals(_state.SilverGradeKey, "normal", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            _suppressTabCallback = true;
            try
            {
                _gradeTabs?.SelectTab(targetTabIndex);
            }
            finally
            {
                // Reset in finally so a throwing SelectTab cannot leave later tab clicks ignored.
                _suppressTabCallback = false;
            }

            if (_escortInfoLabel != null)
            {
                string progress = _state.Active
                    ? $"当前趟数：第 {_state.CurrentRing}/{_state.MaxRings} 趟（今日已完成 {_state.TodayCompletedRuns}/{_state.DailyMaxQuota} 轮）"
                    : $"当前状态：待起程（今日已完成 {_state.TodayCompletedRuns}/{_state.DailyMaxQuota} 轮）";
                string target = "收镖名宿：" + _state.TargetNpcNameZh;
                string reward = _state.RewardEstimateZh;
                _escortInfoLabel.SetContent($"{progress}\n{target}\n{reward}");
            }

            // The threshold is at least 1, avoiding a divide by zero; the count is clamped into
            // range. With threshold 0 and 150 steps, threshold becomes 1 and current 1. With
            // threshold 100 and 150 steps, current is 100 and the ratio is 1.
            int threshold = Math.Max(1, _state.AmbushThresholdSteps);
            int current = Math.Clamp(_state.AccumulatedSteps, 0, threshold);
            // An inactive escort always shows an empty bar, though the label below still prints
            // the clamped count.
            float ratio = _state.Active ? (float)current / threshold : 0f;
            _stepProgressBar?.SetRatio(ratio);

            if (_stepBarLabel != null)
            {
                _stepBarLabel.SetContent($"步数暗雷警戒：{current}/{threshold} 步｜已遭遇劫匪：{_state.TriggeredAmbushes}/{_state.MaxAmbushes} 次（不可逃跑）");
            }

            if (_ambushAlertLabel != null)
            {
                // A pending ambush battle replaces the normal notice with the banner in red.
                string warning = _state.AmbushPendingBattle
                    ? OfficialKit.OfficialSkinPresets.WrapColor(0xF81D1D, _state.AmbushBannerZh, "#D")
                    : _state.StatusNoticeZh;
                _ambushAlertLabel.SetContent(warning);
            }

            if (_startOrStepBtn != null)
            {
                // Start stays available when inactive; deliver and abandon also require an active
                // escort.
                _startOrStepBtn.SetCaption(_state.Active ? "模拟迈步(+55)" : "接镖起程");
                _startOrStepBtn.SetDisabledState(_submitting);
            }
            _deliverBtn?.SetDisabledState(_submitting || !_state.Active);
            _abandonBtn?.SetDisabledState(_submitting || !_state.Active);
        }

        private void OnGradeTabChanged(int index)
        {
            if (_suppressTabCallback || _submitting) return;
            // The grade key is changed locally before the request, so the request and later
            // redraws use the chosen grade even if the response carries no state.
            string targetGrade = index == 0 ? "normal" : "precious";
            _state.SilverGradeKey = targetGrade;
            _ = HandleActionAsync("switch_grade", targetGrade);
        }

        private async Task HandleStartOrStepAsync()
        {
            // Chooses "step" during an active escort and "start" otherwise; both use the default
            // step delta of 55.
            if (_state.Active) await HandleActionAsync("step");
            else await HandleActionAsync("start");
        }

        private async Task HandleActionAsync(string action, string? gradeOverride = null, int stepDelta = 55)
        {
            // Drops the click while another request is in flight or when no handler is attached.
            if (_submitting || OnEscortActionRequested == null) return;

            _submitting = true;
            // Redraws before awaiting so the buttons show as disabled for the whole request.
            RefreshViews();

            try
            {
                // Switch requests pass the new grade explicitly; other actions send the cached
                // key.
                string grade = gradeOverride ?? _state.SilverGradeKey;
                var res = await OnEscortActionRequested(action, grade, stepDelta);
                // A response without state keeps the previous state.
                if (res?.State != null) _state = res.State;
            }
            finally
            {
                // Runs even if the handler throws, so the buttons are always re-enabled.
                _submitting = false;
                RefreshViews();
            }
        }

        private async Task TriggerRefreshAsync()
        {
            if (OnRefreshRequested == null) return;
            var res = await OnRefreshRequested();
            // The response is applied only if the panel is still visible when it arrives. It is
            // not checked against _submitting, so it can be overwritten by an action response that
            // finishes later.
            if (res?.State != null && IsVisible)
            {
                _state = res.State;
                RefreshViews();
            }
        }

        private void OnHudGuiInput(InputEvent ev)
        {
            if (!IsVisible) return;
            if (ev is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Right)
            {
                // A right-click closes the panel only when the pointer is within it, and
                // AcceptEvent keeps the click from reaching other controls.
                if (_rootPanel != null && UiInputGuard.IsHoverWithin(_rootPanel))
                {
                    Hide();
                    _rootPanel.AcceptEvent();
                }
            }
        }
    }
}
