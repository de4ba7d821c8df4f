/*
 * Builds and drives a modal Godot overlay for two tower-climb modes, showing one tower's floors,
 * affixes, progress and weekly pool from a pushed TowerStatePushDto. Player actions go out through
 * OnTowerActionRequested. Open builds the node tree once through EnsureBuilt, then SyncSelections
 * picks the tower and floor and RefreshViews repaints every widget from _state. Tab switches,
 * floor clicks and the four bottom buttons all go through HandleTowerActionAsync, which sets
 * _submitting, awaits the callback, adopts the returned state and repaints. Close only hides the
 * nodes, while Dispose frees them so the next Open rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.OfficialKit;

namespace DORSAREN.UI.Gameplay
{
    /// <summary>
    /// 本地双塔试炼玩法浮窗对话框（雁塔地宫 100层 &amp; 大雁塔迷踪 30层）。
    /// 采用官方原版 9 宫格切片组件（OfficialTabGroup、OfficialNineSlice、OfficialRichText、OfficialScrollList）搭建。
    /// </summary>
    public sealed class GameplayTowerClimbPanel : IDisposable
    {
        /// <summary>
        /// Node that receives the CanvasLayer on first build; Dispose frees only that layer, never
        /// this parent.
        /// </summary>
        private readonly Node _parentLayer;
        private CanvasLayer? _layer;
        private Control? _overlay;
        private OfficialNineSlice? _scrim;
        private OfficialNineSlice? _windowHost;
        private OfficialRichText? _windowTitle;

        // 上排双塔多标签
        private OfficialTabGroup? _towerTabs;
        /// <summary>
        /// Raised only while RefreshViews calls SelectTab, so OnTowerTabChanged ignores a selection
        /// made in code and does not send a select_floor request back to the handler.
        /// </summary>
        private bool _suppressTabCallback;

        // 说明横幅
        private OfficialRichText? _summaryBannerLabel;

        // 左侧层级滚动选择列表
        private OfficialScrollList? _floorList;
        private OfficialScrollBar? _floorBar;

        // 右侧词缀预览区
        private OfficialRichText? _floorHeaderLabel;
        private OfficialProgressBar? _floorProgressBar;
        private OfficialRichText? _affixPreviewLabel;
        private OfficialRichText? _xianyuPoolLabel;
        private OfficialProgressBar? _xianyuPoolBar;

        // 下方反馈与操作栏
        private OfficialRichText? _feedbackLabel;
        private OfficialButton? _challengeBtn;
        private OfficialButton? _rollbackBtn;
        private OfficialButton? _weeklySettleBtn;
        private OfficialButton? _sweepBtn;

        /// <summary>
        /// Index into _state.Towers that survives state replacements; SyncSelections and
        /// RefreshViews re-clamp it whenever the list may have changed size.
        /// </summary>
        private int _selectedTowerIdx;
        /// <summary>
        /// True while an action request is awaited: HandleTowerActionAsync refuses new requests and
        /// RefreshViews disables the buttons. Close also clears it.
        /// </summary>
        private bool _submitting;

        // 回调：触发塔玩法动作 (towerKind, action="select_floor"|"challenge"|"sweep"|"rollback"|"settle_weekly", floor)
        public Func<string, string, int, Task<TowerActionResponseDto?>>? OnTowerActionRequested { get; set; }

        /// <summary>
        /// Checks that Godot has not freed the overlay before reading Visible, so this is false
        /// before the first build and after Dispose.
        /// </summary>
        public bool IsVisible => _overlay != null && GodotObject.IsInstanceValid(_overlay) && _overlay.Visible;

        /// <summary>
        /// Fixed window size, also used in EnsureBuilt to derive a fallback screen size (938 by
        /// 645) when UIManager reports none.
        /// </summary>
        private static float PanelWidth => 748f;
        private static float PanelHeight => 525f;

        /// <summary>
        /// Never null: Open and ApplyState swap a null argument for a fresh DTO.
        /// </summary>
        private TowerStatePushDto _state = new TowerStatePushDto();
        /// <summary>
        /// A floor number, not a list row, sent with requests; SyncSelections overwrites it from
        /// the tower's SelectedFloor.
        /// </summary>
        private int _selectedFloorNumber = 1;

        public GameplayTowerClimbPanel(Node parentLayer)
        {
            _parentLayer = parentLayer;
        }

        /// <summary>
        /// The order matters: widgets must exist before SyncSelections and RefreshViews write into
        /// them, and the overlay is shown and focused last so Escape presses reach
        /// OnOverlayGuiInput.
        /// </summary>
        public void Open(TowerStatePushDto state)
        {
            _state = state ?? new TowerStatePushDto();
            EnsureBuilt();
            SyncSelections();
            RefreshViews();
            if (_layer != null)
            {
                _layer.Visible = true;
            }
            if (_overlay != null)
            {
                _overlay.Visible = true;
                _overlay.GrabFocus();
            }
        }

        /// <summary>
        /// Stores the state even while hidden but skips the repaint; a later Open replaces _state
        /// with its own argument anyway.
        /// </summary>
        public void ApplyState(TowerStatePushDto state)
        {
            _state = state ?? new TowerStatePushDto();
            if (!IsVisible) return;
            SyncSelections();
            RefreshViews();
        }

        /// <summary>
        /// Keeps the node tree for reuse by the next Open. A request still in flight keeps running,
        /// and its finally block clears _submitting again.
        /// </summary>
        public void Close()
        {
            _submitting = false;
            if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
            {
                _overlay.Visible = false;
            }
            if (_layer != null && GodotObject.IsInstanceValid(_layer))
            {
                _layer.Visible = false;
            }
        }

        /// <summary>
        /// QueueFree defers deleting the layer and all its children; nulling the fields makes
        /// IsVisible false and forces EnsureBuilt to rebuild everything.
        /// </summary>
        public void Dispose()
        {
            if (_layer != null && GodotObject.IsInstanceValid(_layer))
            {
                _layer.QueueFree();
            }
            _layer = null;
            _overlay = null;
        }

        private void EnsureBuilt()
        {
            // Building is skipped when the overlay exists and is valid, so it runs once unless the
            // tree was disposed or freed.
            if (_overlay != null && GodotObject.IsInstanceValid(_overlay)) return;

            // A non-positive UIManager size means no screen size is known, so the panel size plus
            // margins is used.
            float gameW = UIManager.GAME_W > 0 ? UIManager.GAME_W : (PanelWidth + 190f);
            float gameH = UIManager.GAME_H > 0 ? UIManager.GAME_H : (PanelHeight + 120f);

            _layer = new CanvasLayer
            {
                Name = "GameplayTowerClimbLayer",
                Layer = 92,
                Visible = false
            };
            _parentLayer.AddChild(_layer);

            // The full-screen overlay stops mouse events from reaching lower layers and takes
            // focus so it can receive key input.
            _overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
            _overlay.Name = "GameplayTowerOverlay";
            _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
            _overlay.FocusMode = Control.FocusModeEnum.All;
            OfficialSkinPresets.ApplyBox(_overlay, 0, 0, gameW, gameH);
            _overlay.GuiInput += OnOverlayGuiInput;
            _layer.AddChild(_overlay);

            _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                _overlay, "TowerScrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
            _scrim.StretchFlag = 3;
            _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
            // The scrim is drawn at 185 of 255 alpha so the scene behind stays faintly visible; it
            // also forwards input so a right click on it closes the panel.
            _scrim.AlphaByte = 185;
            _scrim.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_scrim, 0, 0, gameW, gameH);
            _scrim.RefreshVisual();
            _scrim.GuiInput += OnOverlayGuiInput;

            // 暗房中央窗口宿主
            float w = PanelWidth;
            float h = PanelHeight;
            // Centers the window in whole pixels; with a 1280-wide screen, x = (1280 - 748) / 2 =
            // 266.
            float x = Mathf.Round((gameW - w) * 0.5f);
            float y = Mathf.Round((gameH - h) * 0.5f);

            _windowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                _overlay, "TowerWindowHost", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _windowHost.AlphaByte = 255;
            _windowHost.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_windowHost, x, y, w, h);
            _windowHost.RefreshVisual();

            // 1. 官服标题栏与右上角关闭按钮
            OfficialModalHelper.BuildWindowChrome(_windowHost, w, h, "双塔试炼 · 选层与词缀总览", Close, out _windowTitle, 192f);

            // Layout runs top-down: innerW = 748 - 48 = 700, and cy starts at 39 below the title
            // bar, moving down as each row is placed.
            float inset = 24f;
            float innerW = w - inset * 2f;
            float cy = 39f;

            // 2. 上排双塔标签栏
            float tabW = (innerW - 6f) / 2f;
            (_towerTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
                new[] { "雁塔地宫（1~100层深渊）", "九转大雁塔迷踪（1~30层）" }, false, OnTowerTabChanged, 0, tabW, 28f, 6);
            // OnTowerTabChanged treats the tab index as an index into _state.Towers, so these two
            // fixed captions assume that order; each tab is (700 - 6) / 2 = 347 wide.
            _towerTabs.Name = "TowerSelectTabs";
            _windowHost.AddChild(_towerTabs);
            OfficialSkinPresets.ApplyBox(_towerTabs, inset, cy, innerW, 28f);
            // After the tab row cy is 73; after the banner and its gap it becomes 119.
            cy += 34f;

            // 规则速览横幅
            float bannerH = 38f;
            var bannerBox = OfficialModalHelper.CreateDarkInset(_windowHost, "TowerRuleBannerBox", inset, cy, innerW, bannerH);
            _summaryBannerLabel = OfficialModalHelper.CreateRichLabel(bannerBox, "TowerRuleBannerLabel",
                10f, 4f, innerW - 20f, bannerH - 8f, string.Empty, 16, 0, false, 0xFFD966, 1);
            cy += bannerH + 8f;

            // 3. 核心左右双分栏容器区域
            float bottomFeedbackY = PanelHeight - 32f - 24f - 27f;
            // The bottom area starts at 525 - 83 = 442, leaving 442 - 119 = 323 of height for the
            // list and the detail box.
            float contentH = bottomFeedbackY - cy;

            // --- 左侧：层级滚动选择列表 ---
            float leftW = 280f;
            (_floorList, _floorBar) = OfficialModalHelper.CreateScrollListWithBar(
                _windowHost, "TowerFloor", inset, cy, leftW, contentH, 28f, 14f, true);
            // The event passes a row index, which OnFloorItemSelected turns into a floor number
            // through FloorNodes.
            _floorList.RowActivated += OnFloorItemSelected;

            // --- 右侧：层级详细词缀预览框 ---
            float gap = 12f;
            // Right box is 700 - 280 - 12 = 408 wide, starting at x = 24 + 280 + 12 = 316.
            float rightW = innerW - leftW - gap;
            float rightX = inset + leftW + gap;
            var rightDetailBox = OfficialModalHelper.CreateDarkInset(_windowHost, "TowerRightDetailBox", rightX, cy, rightW, contentH);

            // 逐层百分比进度
            float ch = 10f;
            float innerRightW = rightW - ch * 2f;
            // Header is 41.6 tall, then a 4 gap puts the progress bar at 51.6 and the affix text
            // at 75.6.
            float dy = 6f;
            _floorHeaderLabel = OfficialModalHelper.CreateRichLabel(rightDetailBox, "TowerFloorHeader",
                ch, dy, innerRightW, 41.6f, string.Empty, 18, 0, false, 0xFFD966, 1);
            dy += 45.6f;

            _floorProgressBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
                rightDetailBox, "TowerFloorProgress", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
            _floorProgressBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
            _floorProgressBar.BgStretchFlag = 3;
            _floorProgressBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
            _floorProgressBar.FillStretchFlag = 3;
            OfficialSkinPresets.ApplyBox(_floorProgressBar, ch, dy, innerRightW, 16f);
            _floorProgressBar.RefreshVisual();
            dy += 24f;

            // 词缀预览文本
            float previewH = contentH - dy - 67.2f;
            // Its height is 323 - 75.6 - 67.2 = 180.2, ending at 255.8, just above the pool label
            // at 323 - 60.8 = 262.2; the pool bar sits 28 lower at 290.2.
            _affixPreviewLabel = OfficialModalHelper.CreateRichLabel(rightDetailBox, "TowerAffixPreview",
                ch, dy, innerRightW, previewH, string.Empty, 16, 0, false, 0xF5EED8, 1);
            
            // 仙玉池说明与进度
            float currentPoolY = contentH - 60.8f;
            _xianyuPoolLabel = OfficialModalHelper.CreateRichLabel(rightDetailBox, "TowerXianyuPoolLabel",
                ch, currentPoolY, innerRightW, 24f, string.Empty, 16, 0, true, 0xB8C6E0, 1);
            
            _xianyuPoolBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
                rightDetailBox, "TowerXianyuPoolBar", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
            _xianyuPoolBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
            _xianyuPoolBar.BgStretchFlag = 3;
            _xianyuPoolBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
            _xianyuPoolBar.FillStretchFlag = 3;
            OfficialSkinPresets.ApplyBox(_xianyuPoolBar, ch, currentPoolY + 24f + 4f, innerRightW, 10f);
            _xianyuPoolBar.RefreshVisual();

            // 4. 下方状态反馈栏
            float feedbackY = PanelHeight - 18f - 32f - 24f;
            // Feedback row at 525 - 74 = 451, directly above the buttons at 475.
            _feedbackLabel = OfficialModalHelper.CreateRichLabel(_windowHost, "TowerFeedbackLabel",
                inset, feedbackY, innerW, 24f, string.Empty, 16, 0, true, 0xFFD966, 1);

            // 5. 底部操作按钮栏
            float btnY = PanelHeight - 18f - 32f;
            float btnGap = 6f;
            // Four equal buttons with three gaps: (700 - 18) / 4 = 170.5 wide each.
            float btnW = (innerW - btnGap * 3f) / 4f;

            // The button handlers discard the task and pass no floor, so each uses
            // _selectedFloorNumber; only the challenge button passes true as the last argument.
            _sweepBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "TowerSweepBtn", "一键扫荡",
                inset, btnY, btnW, 32f, () => _ = HandleTowerActionAsync("sweep"), false);

            _rollbackBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "TowerRollbackBtn", "回退10层",
                inset + (btnW + btnGap), btnY, btnW, 32f, () => _ = HandleTowerActionAsync("rollback"), false);

            _weeklySettleBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "TowerWeeklySettleBtn", "领周评仙玉",
                inset + (btnW + btnGap) * 2f, btnY, btnW, 32f, () => _ = HandleTowerActionAsync("settle_weekly"), false);

            _challengeBtn = OfficialModalHelper.CreatePresetButton(_windowHost, "TowerChallengeBtn", "挑战本层",
                inset + (btnW + btnGap) * 3f, btnY, btnW, 32f, () => _ = HandleTowerActionAsync("challenge"), true);
        }

        private void SyncSelections()
        {
            // With no towers the current selection is left as it is.
            if (_state.Towers.Count == 0) return;

            // 如果正在战斗中，自动吸附到战斗中的塔类型
            if (!string.IsNullOrEmpty(_state.ActiveGameplayId))
            {
                // Matches the active gameplay id case-insensitively; if no tower matches, the
                // previous index is kept.
                int idx = _state.Towers.FindIndex(t => string.Equals(t.GameplayId, _state.ActiveGameplayId, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) _selectedTowerIdx = idx;
            }

            // Keeps the index valid when the list shrinks, e.g. index 1 with a single tower
            // becomes 0.
            int clampedIdx = Math.Clamp(_selectedTowerIdx, 0, _state.Towers.Count - 1);
            _selectedTowerIdx = clampedIdx;

            var activeTower = _state.Towers[_selectedTowerIdx];
            // The floor always comes from the state's SelectedFloor, discarding any local choice
            // it does not confirm.
            _selectedFloorNumber = activeTower.SelectedFloor;
        }

        /// <summary>
        /// Repaints every widget from _state and _submitting; it also runs around each request so
        /// button states follow the in-flight flag.
        /// </summary>
        private void RefreshViews()
        {
            if (_state.Towers.Count == 0) return;

            _selectedTowerIdx = Math.Clamp(_selectedTowerIdx, 0, _state.Towers.Count - 1);
            var activeTower = _state.Towers[_selectedTowerIdx];

            // 同步标签选中态，不触发切换回调
            _suppressTabCallback = true;
            // try/finally makes sure the suppression flag is lowered even if SelectTab throws.
            try
            {
                _towerTabs?.SelectTab(_selectedTowerIdx);
            }
            finally
            {
                _suppressTabCallback = false;
            }

            // 说明横幅
            if (_summaryBannerLabel != null)
            {
                _summaryBannerLabel.SetContent($"{activeTower.NpcLocationZh} ｜ {activeTower.ModeRuleSummaryZh}");
            }

            // 左侧层列表
            if (_floorList != null)
            {
                var floorNames = new string[activeTower.FloorNodes.Count];
                // Highlights the row whose Floor equals SelectedFloor, or row 0 if none does;
                // cleared floors get a check-mark prefix.
                int activeIdx = 0;
                for (int i = 0; i < activeTower.FloorNodes.Count; i++)
                {
                    var node = activeTower.FloorNodes[i];
                    string clearedMark = node.IsCleared ? "✓ " : string.Empty;
                    floorNames[i] = clearedMark + node.LabelZh;
                    if (node.Floor == activeTower.SelectedFloor)
                    {
                        activeIdx = i;
                    }
                }
                _floorList.SetVirtualOptions(floorNames, null, activeIdx);
                _floorList.Visible = true;
                // The scroll position is reset to the top on every repaint.
                _floorBar?.SetScrollRatio(0.0f, false);
            }

            // 层通关百分比
            if (_floorProgressBar != null)
            {
                // E.g. 25 cleared of 100 gives 0.25; a MaxFloor of zero yields 0 instead of
                // dividing by zero.
                float ratio = activeTower.MaxFloor > 0 ? activeTower.HighestClearedFloor / (float)activeTower.MaxFloor : 0f;
                _floorProgressBar.SetRatio(ratio);
            }

            // 右侧层级详细与 AI 词缀预览
            if (_floorHeaderLabel != null)
            {
                string eliteBadge = activeTower.IsSelectedFloorElite ? OfficialSkinPresets.WrapColor(0xF81D1D, "【逢5强化精英层】", "#D") : "【常规层】";
                _floorHeaderLabel.SetContent($"第 {activeTower.SelectedFloor}/{activeTower.MaxFloor} 层 {eliteBadge}（最高已通：{activeTower.HighestClearedFloor} 层）\n{activeTower.SelectedFloorAiDescZh}");
            }

            if (_affixPreviewLabel != null)
            {
                var sb = new List<string>();
                // Lines are collected and joined with newlines; elite-only affixes get colored
                // bullets.
                sb.Add(OfficialSkinPresets.WrapColor(0xFFD966, $"下一逢5强化层：第 {activeTower.NextEliteFloor} 层｜今日已推：{activeTower.DailyAdvanceUsed}/{activeTower.DailyAdvanceCap} 层", "#D"));
                sb.Add("扫荡铁律：" + activeTower.SweepPolicyDescZh);
                sb.Add("");
                sb.Add(OfficialSkinPresets.WrapColor(0xFFD966, "【本层词缀与首领AI机制预览】", "#D"));
                
                foreach (var affix in activeTower.SelectedFloorAffixes)
                {
                    string tag = affix.IsEliteOnly ? OfficialSkinPresets.WrapColor(0xFFD966, "• " + affix.TitleZh, "#D") : "• " + affix.TitleZh;
                    sb.Add($"{tag}：{affix.EffectDescZh}");
                }
                _affixPreviewLabel.SetContent(string.Join("\n", sb));
            }

            if (_xianyuPoolLabel != null && _xianyuPoolBar != null)
            {
                // Towers with weekly settlement show the estimate and pool bar; the others hide
                // the bar and show fixed monthly first-clear text.
                if (activeTower.SupportsWeeklySettle)
                {
                    _xianyuPoolLabel.Visible = true;
                    _xianyuPoolBar.Visible = true;
                    _xianyuPoolLabel.SetContent($"本周预估仙玉俸禄：{activeTower.WeeklyXianyuEstimate} 仙玉 ｜ 全服周池已发 {activeTower.WeeklyPoolIssued}/{activeTower.WeeklyPoolCap}");
                    
                    // Clamped, so issued 1200 of a 1000 cap shows a full bar, and a zero cap shows
                    // empty.
                    float poolRatio = activeTower.WeeklyPoolCap > 0 ? activeTower.WeeklyPoolIssued / (float)activeTower.WeeklyPoolCap : 0f;
                    _xianyuPoolBar.SetRatio(Math.Clamp(poolRatio, 0f, 1f));
                }
                else
                {
                    _xianyuPoolLabel.Visible = true;
                    _xianyuPoolBar.Visible = false;
                    _xianyuPoolLabel.SetContent("月度首通模式：每层首通必得乾坤丹/熔炼钨金，每月1日重置首通位图。");
                }
            }

            // 反馈提示栏
            if (_feedbackLabel != null)
            {
                // HandleTowerActionAsync may overwrite this status text with the action's own
                // result message afterwards.
                _feedbackLabel.SetContent(_state.StatusMessageZh);
            }

            // Rollback and weekly settlement need both the mode's support flag and today's
            // permission; challenge and sweep are blocked only while a request is pending.
            _rollbackBtn?.SetDisabledState(_submitting || !activeTower.SupportsRollback || !activeTower.CanRollbackToday);
            _weeklySettleBtn?.SetDisabledState(_submitting || !activeTower.SupportsWeeklySettle || !activeTower.CanWeeklySettle);
            _challengeBtn?.SetDisabledState(_submitting);
            _challengeBtn?.SetCaption($"挑战第 {activeTower.SelectedFloor} 层");
            _sweepBtn?.SetDisabledState(_submitting);
        }

        private void OnTowerTabChanged(int index)
        {
            // Ignores tab changes made in code and out-of-range indices, then asks the handler to
            // select the tower's stored floor; the new tab is repainted only once a response
            // arrives.
            if (_suppressTabCallback || index < 0 || index >= _state.Towers.Count) return;
            _selectedTowerIdx = index;
            var towerState = _state.Towers[index];
            _selectedFloorNumber = towerState.SelectedFloor;
            _ = HandleTowerActionAsync("select_floor", _selectedFloorNumber);
        }

        private void OnFloorItemSelected(int index)
        {
            if (_selectedTowerIdx < 0 || _selectedTowerIdx >= _state.Towers.Count) return;
            var activeTower = _state.Towers[_selectedTowerIdx];
            // Row indices line up with FloorNodes because RefreshViews builds the list from them
            // in the same order.
            if (index < 0 || index >= activeTower.FloorNodes.Count) return;

            _selectedFloorNumber = activeTower.FloorNodes[index].Floor;
            _ = HandleTowerActionAsync("select_floor", _selectedFloorNumber);
        }

        /// <summary>
        /// Sends the selected tower's GameplayId, the action and a floor to the handler, then
        /// adopts any returned state.
        /// </summary>
        private async Task HandleTowerActionAsync(string action, int? overrideFloor = null)
        {
            // While one request is pending, others are dropped; a tab click meanwhile still
            // changes _selectedTowerIdx.
            if (_submitting || OnTowerActionRequested == null) return;
            if (_selectedTowerIdx < 0 || _selectedTowerIdx >= _state.Towers.Count) return;
            var activeTower = _state.Towers[_selectedTowerIdx];
            int targetFloor = overrideFloor ?? _selectedFloorNumber;
            // A non-positive floor falls back to the tower's SelectedFloor.
            if (targetFloor <= 0)
            {
                targetFloor = activeTower.SelectedFloor;
            }

            // Set before the repaint so the buttons are disabled during the await.
            _submitting = true;
            RefreshViews();
            string? resultFeedback = null;

            try
            {
                var response = await OnTowerActionRequested.Invoke(activeTower.GameplayId, action, targetFloor);
                // A null response or null State leaves _state unchanged and produces no result
                // message.
                if (response?.State != null)
                {
                    _state = response.State;
                    SyncSelections();
                    RefreshViews();
                    if (_feedbackLabel != null)
                    {
                        // Success and failure messages get different colors.
                        int feedbackColor = response.Success ? 0xFFD966 : 0xF81D1D;
                        resultFeedback = OfficialSkinPresets.WrapColor(feedbackColor, response.MessageZh, "#D");
                    }
                }
            }
            finally
            {
                // The result message is written after RefreshViews, because RefreshViews resets
                // the label to StatusMessageZh.
                _submitting = false;
                RefreshViews();
                if (resultFeedback != null && _feedbackLabel != null)
                {
                    _feedbackLabel.SetContent(resultFeedback);
                }
            }
        }

        /// <summary>
        /// A right click or a first Escape press (key repeats ignored) closes the panel;
        /// AcceptEvent on the overlay marks the event handled.
        /// </summary>
        private void OnOverlayGuiInput(InputEvent ev)
        {
            if (!IsVisible) return;
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                Close();
                _overlay?.AcceptEvent();
                return;
            }
            if (ev is InputEventKey ke && ke.Pressed && !ke.Echo && ke.Keycode == Key.Escape)
            {
                Close();
                _overlay?.AcceptEvent();
            }
        }
    }
}
