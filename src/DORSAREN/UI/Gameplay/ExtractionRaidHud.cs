/*
 * Builds and drives a draggable Godot HUD window for an extraction raid: a status summary, a
 * countdown bar, a noise bar, a 4x3 grid of temporary loot slots, a feedback line and four action
 * buttons. State arrives as an ExtractionHudStateDto through ApplyState, which resyncs the local
 * countdown from the DTO; Tick then counts the displayed seconds down locally between updates.
 * EnsureBuilt creates the widget tree on the first Show and reuses it while the root panel is
 * still a valid Godot instance. Button presses go through ExecuteActionAsync, which awaits the
 * host's OnExtractionActionRequested callback, blocks further actions with _submitting until it
 * finishes, and feeds the returned DTO back into ApplyState.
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
    /// 秘境搜打撤 HUD：倒计时/临时战利品袋/低噪音脱身按钮
    /// 视觉系统库：官服原始双模式——NineSlice 窗体 + RichText 标签 + 窗口 Chrome
    /// 客户端倒计时等 Tick 本地平滑递减；结算以服务端撤离结果为准。
    /// </summary>
    public sealed class ExtractionRaidHud : IDisposable
    {
        private const int ColorGold = 0xFFD966;
        private const int ColorColdWhite = 0xF5EED8;
        private const int ColorDangerRed = 0xF81D1D;
        private const int ColorMuted = 0x8A847C;
        /// <summary>
        /// Passed as the last argument to every WrapColor call in this class, next to the colour of
        /// the wrapped fragment.
        /// </summary>
        private const string BodyHex = "#D";

        /// <summary>
        /// The nine-slice scene serves both the root window and every loot cell; the progress-bar
        /// scene and its background and fill textures serve both the timer bar and the noise bar.
        /// </summary>
        private const string NineSliceScenePath = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
        private const string ProgressBarScenePath = "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn";
        private const string ProgressBarBgTex = "res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372";
        private const string ProgressBarFillTex = "res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340";
        private const string ItemSlotNormalTex = "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860";

        private readonly Node _parentLayer;

        /// <summary>
        /// Called by ExecuteActionAsync with one of the keys "search_chest", "noise_drill",
        /// "extract_beacon" or "drop_escape" as the first argument; a non-null returned DTO is
        /// applied without forcing the window open. While this is null, the action buttons do
        /// nothing.
        /// </summary>
        public Func<string, string, Task<ExtractionHudStateDto>>? OnExtractionActionRequested { get; set; }
        public Func<Task<ExtractionHudStateDto>>? OnRefreshRequested { get; set; }

        private OfficialNineSlice? _rootPanel;
        private OfficialRichText? _titleLabel;
        private OfficialRichText? _summaryLabel;
        private OfficialRichText? _timerLabel;
        private OfficialProgressBar? _timerBar;
        private OfficialRichText? _noiseLabel;
        private OfficialProgressBar? _noiseBar;
        private OfficialRichText? _bagHeaderLabel;
        private readonly List<OfficialNineSlice> _slotFrames = new();
        private readonly List<OfficialRichText> _slotTexts = new();
        private OfficialRichText? _feedbackLabel;
        private OfficialButton? _searchChestBtn;
        private OfficialButton? _noiseDrillBtn;
        private OfficialButton? _extractBtn;
        private OfficialButton? _dropEscapeBtn;

        private bool _visible;
        private bool _submitting;
        /// <summary>
        /// Never null: it starts as a default DTO, and ApplyState replaces a null argument with a
        /// new one, so RefreshViews and Tick can read it before any server state arrives.
        /// </summary>
        private ExtractionHudStateDto _state = new();
        /// <summary>
        /// Seconds shown on the countdown. ApplyState overwrites it from the DTO and Tick lowers
        /// it; the initial 480 is only visible before the first ApplyState.
        /// </summary>
        private int _displayRemainingSec = 480;
        /// <summary>
        /// Fraction of a second carried over between Tick calls, so frame deltas smaller than one
        /// second still add up.
        /// </summary>
        private double _secAccum;
        /// <summary>
        /// Drag state: _dragOffset is the gap between the global mouse position and the panel
        /// Position at the moment the title strip was pressed.
        /// </summary>
        private bool _dragging;
        private Vector2 _dragOffset;

        /// <summary>
        /// True only when the flag is set, the panel exists and has not been freed, and the panel
        /// itself is shown; Tick and ApplyState both depend on this check.
        /// </summary>
        public bool IsVisible => _visible && _rootPanel is { } panel && GodotObject.IsInstanceValid(panel) && panel.Visible;

        /// <summary>
        /// Fixed window size; it is also doubled as a fallback viewport size when dragging and
        /// UIManager.GAME_W or GAME_H is not positive.
        /// </summary>
        private static float HudWidth => 424f;
        private static float HudHeight => 451.2f;

        public ExtractionRaidHud(Node parentLayer)
        {
            _parentLayer = parentLayer;
        }

        /// <summary>
        /// 基于服务端权威 DTO 更新本地 HUD；openIfHidden 为 true 时同时弹出窗体
        /// </summary>
        public void ApplyState(ExtractionHudStateDto state, bool openIfHidden)
        {
            // A negative RemainingSeconds is clamped to 0. The accumulator is reset so a partial
            // second left over from before is not charged against the fresh server value.
            _state = state ?? new ExtractionHudStateDto();
            _displayRemainingSec = Math.Max(0, _state.RemainingSeconds);
            _secAccum = 0;
            // A hidden HUD still stores the new state without redrawing; the next Show renders it
            // through RefreshViews.
            if (openIfHidden)
                Show();
            else if (IsVisible)
                RefreshViews();
        }

        public void Show()
        {
            EnsureBuilt();
            _visible = true;
            if (_rootPanel != null)
                _rootPanel.Visible = true;
            RefreshViews();
        }

        public void Hide()
        {
            _visible = false;
            // Clearing the drag flag here means a mouse release missed while hidden cannot leave
            // the window following the cursor once it is shown again.
            _dragging = false;
            if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
                _rootPanel.Visible = false;
        }

        public void Tick(double delta)
        {
            // The countdown does not advance while hidden, without an active run, while frozen or
            // at zero; the next ApplyState resyncs it from the server.
            if (!IsVisible || !_state.HasActiveRun || _state.IsFrozen || _displayRemainingSec <= 0)
                return;
            _secAccum += delta;
            if (_secAccum < 1.0)
                return;
            // Whole seconds are consumed and the fraction is kept: 0.7 carried plus a delta of 0.6
            // gives 1.3, so one second is removed and 0.3 remains; a 3.2 s stall removes three
            // seconds at once. Only the timer widgets are redrawn.
            int steps = (int)Math.Floor(_secAccum);
            _secAccum -= steps;
            _displayRemainingSec = Math.Max(0, _displayRemainingSec - steps);
            UpdateTimerUiOnly();
        }

        public void Dispose()
        {
            _visible = false;
            _dragging = false;
            // QueueFree defers deletion to the end of the frame; dropping every reference makes
            // IsVisible false and lets a later Show rebuild the whole tree.
            _slotFrames.Clear();
            _slotTexts.Clear();
            if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
                _rootPanel.QueueFree();
            _rootPanel = null;
            _titleLabel = null;
            _summaryLabel = null;
            _timerLabel = null;
            _timerBar = null;
            _noiseLabel = null;
            _noiseBar = null;
            _bagHeaderLabel = null;
            _feedbackLabel = null;
            _searchChestBtn = null;
            _noiseDrillBtn = null;
            _extractBtn = null;
            _dropEscapeBtn = null;
        }

        private void EnsureBuilt()
        {
            // A panel that was freed elsewhere fails IsInstanceValid and is rebuilt from scratch;
            // the slot lists are cleared further down to drop the stale cells.
            if (_rootPanel != null && GodotObject.IsInstanceValid(_rootPanel))
                return;

            // Child positions are local to the panel and stacked by a running y cursor; the window
            // itself starts at (24, 80) on the parent layer.
            float w = HudWidth;
            float h = HudHeight;
            float left = 24f;
            float top = 80f;

            _rootPanel = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(NineSliceScenePath, "ExtractionRaidHud");
            _rootPanel.AlphaByte = 255;
            // MouseFilter Stop keeps clicks on the window from propagating to controls behind it.
            _rootPanel.BlockInput = true;
            _rootPanel.MouseFilter = Control.MouseFilterEnum.Stop;
            _parentLayer.AddChild(_rootPanel);
            OfficialSkinPresets.ApplyBox(_rootPanel, left, top, w, h);
            _rootPanel.GuiInput += OnHudGuiInput;

            // The close control calls Hide, and the title label comes back through the out
            // parameter so RefreshViews can put the tier name into it.
            OfficialModalHelper.BuildWindowChrome(_rootPanel, w, h, "秘境搜打撤 · 潜行摸金", Hide, out _titleLabel, 190f);

            float inset = 16f;
            float innerW = w - inset * 2f;

            // Content starts at 35, just below the 31 px strip that OnHudGuiInput treats as the
            // drag handle.
            float y = 35f;
            float summaryH = 38f;
            var summaryBox = OfficialModalHelper.CreateDarkInset(_rootPanel, "ExtractionSummaryBox", inset, y, innerW, summaryH);
            _summaryLabel = OfficialModalHelper.CreateRichLabel(
                summaryBox, "ExtractionSummaryLabel",
                6f, 4f, innerW - 12f, summaryH - 8f,
                string.Empty, 16, 0, false, ColorGold, 1);
            y += summaryH + 6f;

            _timerLabel = OfficialModalHelper.CreateRichLabel(
                _rootPanel, "ExtractionTimerLabel",
                inset, y, innerW, 24f,
                string.Empty, 16, 0, true, ColorColdWhite, 1);
            y += 24f;
            _timerBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
                _rootPanel, "ExtractionTimerBar", ProgressBarScenePath);
            _timerBar.BgFramePaths = OfficialSkinPresets.Frames(ProgressBarBgTex);
            _timerBar.BgStretchFlag = 3;
            _timerBar.FillFramePaths = OfficialSkinPresets.Frames(ProgressBarFillTex);
            _timerBar.FillStretchFlag = 3;
            OfficialSkinPresets.ApplyBox(_timerBar, inset, y, innerW, 16f);
            _timerBar.RefreshVisual();
            y += 20f;

            _noiseLabel = OfficialModalHelper.CreateRichLabel(
                _rootPanel, "ExtractionNoiseLabel",
                inset, y, innerW, 24f,
                string.Empty, 16, 0, true, ColorColdWhite, 1);
            y += 24f;
            _noiseBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(
                _rootPanel, "ExtractionNoiseBar", ProgressBarScenePath);
            _noiseBar.BgFramePaths = OfficialSkinPresets.Frames(ProgressBarBgTex);
            _noiseBar.BgStretchFlag = 3;
            _noiseBar.FillFramePaths = OfficialSkinPresets.Frames(ProgressBarFillTex);
            _noiseBar.FillStretchFlag = 3;
            OfficialSkinPresets.ApplyBox(_noiseBar, inset, y, innerW, 16f);
            _noiseBar.RefreshVisual();
            y += 22f;

            _bagHeaderLabel = OfficialModalHelper.CreateRichLabel(
                _rootPanel, "ExtractionBagHeader",
                inset, y, innerW, 24f,
                string.Empty, 16, 0, true, ColorGold, 1);
            y += 26f;

            int cols = 4;
            int rows = 3;
            float cellGap = 6f;
            // With innerW = 424 - 32 = 392, each cell is (392 - 6 * 5) / 4 = 90.5 wide, and the
            // grid box is 3 * 38 + 4 * 6 = 138 tall.
            float cellW = (innerW - cellGap * (cols + 1)) / cols;
            float cellH = 38f;
            float bagH = rows * cellH + (rows + 1) * cellGap;
            var slotsBox = OfficialModalHelper.CreateDarkInset(_rootPanel, "ExtractionTempBagBox", inset, y, innerW, bagH);
            _slotFrames.Clear();
            _slotTexts.Clear();
            for (int i = 0; i < cols * rows; i++)
            {
                // Cells are laid out row-major: i = 5 gives row 1, col 1, placed at (6 + 96.5, 6 +
                // 44) = (102.5, 50) inside the box.
                int row = i / cols;
                int col = i % cols;
                float cellX = cellGap + col * (cellW + cellGap);
                float cellY = cellGap + row * (cellH + cellGap);
                var cell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                    slotsBox, $"LootSlot_{i}", NineSliceScenePath);
                cell.FramePaths = OfficialSkinPresets.Frames(ItemSlotNormalTex);
                cell.StretchFlag = 3;
                cell.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
                // Slot frames are display-only and do not consume mouse events.
                cell.MouseFilter = Control.MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(cell, cellX, cellY, cellW, cellH);
                cell.RefreshVisual();
                _slotFrames.Add(cell);

                var txt = OfficialModalHelper.CreateRichLabel(
                    cell, $"LootSlotText_{i}",
                    2f, 2f, cellW - 4f, cellH - 4f,
                    string.Empty, 16, 1, false, ColorColdWhite, 1);
                _slotTexts.Add(txt);
            }
            // After this the feedback label sits at y = 337 and, at 34 tall, ends at 371, just
            // above the button rows.
            y += bagH + 4;

            float feedbackH = 34f;
            _feedbackLabel = OfficialModalHelper.CreateRichLabel(
                _rootPanel, "ExtractionFeedback",
                inset, y, innerW, feedbackH,
                string.Empty, 16, 0, false, ColorColdWhite, 1);

            float buttonH = 28f;
            // The buttons are anchored to the bottom edge rather than the y cursor: halfW = (392 -
            // 6) / 2 = 193, bottom row at 451.2 - 16 - 28 = 407.2, top row at 407.2 - 6 - 28 =
            // 373.2.
            float halfW = (innerW - cellGap) * 0.5f;
            float bottomY = h - inset - buttonH;
            float topRowY = bottomY - cellGap - buttonH;

            _searchChestBtn = OfficialModalHelper.CreatePresetButton(
                _rootPanel, "ExtractionSearchChestBtn", "搜索箱子",
                inset, topRowY, halfW, buttonH,
                () => { _ = ExecuteActionAsync("search_chest"); }, true);

            _noiseDrillBtn = OfficialModalHelper.CreatePresetButton(
                _rootPanel, "ExtractionNoiseDrillBtn", "触发声响演练",
                inset + halfW + cellGap, topRowY, halfW, buttonH,
                () => { _ = ExecuteActionAsync("noise_drill"); }, false);

            _extractBtn = OfficialModalHelper.CreatePresetButton(
                _rootPanel, "ExtractionBeaconBtn", "信标读条撤离",
                inset, bottomY, halfW, buttonH,
                () => { _ = ExecuteActionAsync("extract_beacon"); }, true);

            _dropEscapeBtn = OfficialModalHelper.CreatePresetButton(
                _rootPanel, "ExtractionDropEscapeBtn", "丢包脱身",
                inset + halfW + cellGap, bottomY, halfW, buttonH,
                () => { _ = ExecuteActionAsync("drop_escape"); }, false);
        }

        private void RefreshViews()
        {
            // Does nothing before EnsureBuilt has run; Show calls it again once the tree exists.
            if (_rootPanel == null || !GodotObject.IsInstanceValid(_rootPanel))
                return;

            // Blank tier and portal names fall back to fixed default labels.
            string tierLabel = string.IsNullOrWhiteSpace(_state.TierLabelZh) ? "荒冢秘境" : _state.TierLabelZh;
            _titleLabel?.SetContent($"秘境搜打撤 · {tierLabel}");

            string portalLine = string.IsNullOrWhiteSpace(_state.NearestPortalNameZh)
                ? "乾元撤离法阵"
                : _state.NearestPortalNameZh;
            string summary = $"状态：{OfficialSkinPresets.WrapColor(ColorGold, _state.StatusZh, BodyHex)}  " +
                             $"未开宝箱：{_state.UnopenedChestsCount}  巡逻怪：{_state.ActivePatrolsCount}\n" +
                             $"最近法阵：{portalLine}";
            _summaryLabel?.SetContent(summary);

            UpdateTimerUiOnly();

            // The percentage is clamped to 0 to 100 before it picks a colour: 80 and above is red,
            // 40 to 79 gold, lower cold white; for example, 85 is shown red with the bar at 0.85.
            int noisePct = Math.Clamp(_state.NoiseAlertPct, 0, 100);
            int noiseColor = noisePct >= 80 ? ColorDangerRed
                : noisePct >= 40 ? ColorGold
                : ColorColdWhite;
            _noiseLabel?.SetContent($"脚步/开箱警戒噪音：{noisePct}% · {OfficialSkinPresets.WrapColor(noiseColor, _state.NoiseStatusZh, BodyHex)}");
            _noiseBar?.SetRatio(noisePct / 100f);

            // At least 1, so the header never reads "/0"; the count shown is PendingLootCount,
            // which this code does not compare with the length of TempLootItems.
            int maxSlots = Math.Max(1, _state.MaxLootSlots);
            _bagHeaderLabel?.SetContent($"临时摸金战利品袋（{_state.PendingLootCount}/{maxSlots} 格 · 撤离成功方可带出转正）");
            var lootItems = _state.TempLootItems ?? new List<ExtractionTempLootSlotDto>();
            // Loops over the 12 built labels, so loot items past the twelfth are not shown, and
            // cells without an item get the muted empty marker.
            for (int i = 0; i < _slotTexts.Count; i++)
            {
                if (i < lootItems.Count)
                {
                    var item = lootItems[i];
                    // The star label is clamped to 1 to 6, but the gold colour tests the raw
                    // rating (5 or more) or the easter-egg flag. Names are cut to four characters
                    // and a count is appended only above 1: a six-character name with Count 3
                    // shows its first four characters plus "x3".
                    string slot = item.IsZodiacEasterEgg ? "生肖彩蛋" : $"{Math.Clamp(item.StarRating, 1, 6)}★";
                    int itemColor = item.IsZodiacEasterEgg ? ColorGold
                        : item.StarRating >= 5 ? ColorGold : ColorColdWhite;
                    string nm = item.ItemName.Length > 4 ? item.ItemName.Substring(0, 4) : item.ItemName;
                    string cnt = item.Count > 1 ? $"x{item.Count}" : string.Empty;
                    _slotTexts[i].SetContent(OfficialSkinPresets.WrapColor(itemColor, nm + cnt + "\n" + slot, BodyHex));
                }
                else
                {
                    _slotTexts[i].SetContent(OfficialSkinPresets.WrapColor(ColorMuted, "空位", BodyHex));
                }
            }

            // A blank server message is replaced by a fixed usage hint.
            string feedback = string.IsNullOrWhiteSpace(_state.MessageZh)
                ? "点击【搜索箱子】摸金或【信标读条撤离】将临时战利品带回背包。"
                : _state.MessageZh;
            _feedbackLabel?.SetContent(feedback);
            UpdateButtonStates();
        }

        private void UpdateTimerUiOnly()
        {
            // The total is at least 60 seconds, so the ratio never divides by zero. For example,
            // 125 s left of 480 shows 02:05 / 08:00 with the bar at about 0.26; the total is shown
            // in whole minutes, so 90 s reads 01:00. The time turns red at 60 s or less.
            int totalMax = Math.Max(60, _state.TotalSeconds);
            int displaySec = Math.Clamp(_displayRemainingSec, 0, totalMax);
            int minutes = displaySec / 60;
            int seconds = displaySec % 60;
            string frozen = _state.IsFrozen ? "（已冻结演练）" : string.Empty;
            int timeColor = displaySec <= 60 ? ColorDangerRed : ColorColdWhite;
            _timerLabel?.SetContent($"撤离倒计时：{OfficialSkinPresets.WrapColor(timeColor, $"{minutes:D2}:{seconds:D2}", BodyHex)} / {totalMax / 60:D2}:00 {frozen}");
            _timerBar?.SetRatio((float)displaySec / totalMax);
        }

        private void UpdateButtonStates()
        {
            // Every button is locked during a request. Only the search button stays usable without
            // an active run, with a caption that enters the raid and opens a chest.
            bool locked = _submitting;
            if (_searchChestBtn != null) { _searchChestBtn.CaptionText = _state.HasActiveRun ? "搜索箱子" : "潜入秘境并开箱"; _searchChestBtn.SetDisabledState(locked); }
            if (_noiseDrillBtn != null) { _noiseDrillBtn.SetDisabledState(locked || !_state.HasActiveRun); }
            if (_extractBtn != null) { _extractBtn.SetDisabledState(locked || !_state.HasActiveRun); }
            if (_dropEscapeBtn != null) { _dropEscapeBtn.SetDisabledState(locked || !_state.HasActiveRun); }
        }

        private async System.Threading.Tasks.Task ExecuteActionAsync(string actionKey)
        {
            // Without a callback the method returns before setting the flag, so the buttons are
            // never left locked.
            if (_submitting || OnExtractionActionRequested == null) return;
            _submitting = true;
            UpdateButtonStates();
            try
            {
                // The result goes through ApplyState, which also resyncs the countdown. The
                // finally block clears the lock even if the callback throws, and the exception
                // then surfaces only on the discarded task.
                var retState = await OnExtractionActionRequested(actionKey, null!);
                if (retState != null)
                    ApplyState(retState, false);
            }
            finally
            {
                _submitting = false;
                UpdateButtonStates();
            }
        }

        private void OnHudGuiInput(InputEvent @event)
        {
            if (_rootPanel == null) return;
            if (@event is InputEventMouseButton mb)
            {
                if (mb.ButtonIndex == MouseButton.Left)
                {
                    // A left press whose panel-local Y is within the top 31 px starts a drag; the
                    // matching release ends it, and the events are accepted so they do not
                    // propagate further.
                    if (mb.Pressed && mb.Position.Y <= 31f)
                    {
                        _dragging = true;
                        _dragOffset = _rootPanel.GetGlobalMousePosition() - _rootPanel.Position;
                        _rootPanel.AcceptEvent();
                    }
                    else if (!mb.Pressed && _dragging)
                    {
                        _dragging = false;
                        _rootPanel.AcceptEvent();
                    }
                }
                else if (mb.ButtonIndex == MouseButton.Right && mb.Pressed)
                {
                    // Right presses are accepted and go no further than the window.
                    _rootPanel.AcceptEvent();
                }
            }
            else if (@event is InputEventMouseMotion && _dragging)
            {
                // The new position keeps the original grab offset and is clamped inside the
                // viewport; if the panel is larger than the viewport, the upper bound becomes 0
                // and the panel is pinned to that edge.
                var target = _rootPanel.GetGlobalMousePosition() - _dragOffset;
                float viewportW = UIManager.GAME_W > 0 ? UIManager.GAME_W : HudWidth * 2f;
                float viewportH = UIManager.GAME_H > 0 ? UIManager.GAME_H : HudHeight * 2f;
                float x = Mathf.Clamp(target.X, 0f, Math.Max(0f, viewportW - _rootPanel.Size.X));
                float y = Mathf.Clamp(target.Y, 0f, Math.Max(0f, viewportH - _rootPanel.Size.Y));
                _rootPanel.Position = OfficialSkinPresets.Vec(x, y);
                _rootPanel.AcceptEvent();
            }
        }
    }
}
