/*
 * Builds and runs a modal Godot window with two tabbed pages: one for browsing and buying rescue
 * contracts, and one for picking a sweep target, a partner and a ring count to dispatch. The node
 * tree is created lazily on the first Open and reused afterwards. Open and ApplyState replace the
 * cached state DTO, ClampSelections pulls the selected indexes back into range, and RefreshViews
 * rewrites every label, list and button from that state. Button clicks go through
 * HandleRescueActionAsync or HandleDispatchActionAsync, which pass the selection to the host
 * through the two delegate properties, store the returned state and redraw. A shared _submitting
 * flag rejects new clicks and disables the action buttons while a request is awaited.
 */
using Godot;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.UI.Gameplay
{
    /// <summary>
    /// 豪杰护佑与将军办差标签 — 官方九宫窗壳、官方 TabBtn 标签栏。
    /// </summary>
    public sealed class GameplayRescueAndDispatchPanel : System.IDisposable
    {
        /// <summary>
        /// Node that EnsureBuilt adds the CanvasLayer under; it is set once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly Node _parentLayer;
        /// <summary>
        /// Top-level layer owned by this panel; Dispose queues it for freeing, which takes the
        /// whole subtree with it.
        /// </summary>
        private CanvasLayer _layer;
        /// <summary>
        /// Full-surface control that takes focus and input. Whether it exists and is still a valid
        /// instance decides both whether EnsureBuilt rebuilds and whether IsVisible can be true.
        /// </summary>
        private Control _overlay;
        private OfficialNineSlice _scrim;
        private OfficialNineSlice _windowHost;
        private OfficialRichText _windowTitle;
        private OfficialRichText _topIdentityLabel;
        private OfficialTabGroup _mainTabs;
        /// <summary>
        /// Set while RefreshViews selects the tab itself, so that any change callback raised by
        /// that call is ignored instead of re-entering RefreshViews.
        /// </summary>
        private bool _suppressMainTabCallback;

        private Control _rescuePage;
        private OfficialRichText _rescueBannerLabel;
        private OfficialScrollList _contractList;
        private OfficialScrollBar _contractBar;
        private OfficialRichText _contractDetailLabel;
        private OfficialButton _buyContractBtn;
        private OfficialButton _simWipeBtn;

        private Control _dispatchPage;
        private OfficialRichText _dispatchBannerLabel;
        private OfficialScrollList _sweepTargetList;
        private OfficialScrollBar _sweepTargetBar;
        private OfficialRichText _sweepTargetDetailLabel;
        private OfficialScrollList _partnerList;
        private OfficialScrollBar _partnerBar;
        private OfficialTabGroup _ringTabs;
        /// <summary>
        /// Same guard for the ring tabs, so a refresh-driven SelectTab cannot overwrite
        /// _selectedRingCount.
        /// </summary>
        private bool _suppressRingTabCallback;
        private OfficialScrollList _dispatchLogList;
        private OfficialScrollBar _dispatchLogBar;
        private OfficialRichText _dispatchFeedbackLabel;
        private OfficialButton _grantTokenBtn;
        private OfficialButton _unlockBadgeBtn;
        private OfficialButton _dispatchBtn;

        /// <summary>
        /// 0 shows the rescue page and 1 the dispatch page; both places that write it clamp into
        /// that range.
        /// </summary>
        private int _activeTab;
        /// <summary>
        /// Row indexes into the state lists. A new state does not reset them, so the same row
        /// position stays selected when it still exists; ClampSelections and the selection handlers
        /// keep them in range.
        /// </summary>
        private int _selectedContractIdx;
        private int _selectedSweepIdx;
        private int _selectedPartnerIdx;
        /// <summary>
        /// True while an action request is awaited; it blocks a second submission and disables the
        /// action buttons in both refresh methods.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Open and ApplyState swap a null argument for a fresh DTO, and each non-null action
        /// response replaces this object wholesale.
        /// </summary>
        private RescueDispatchStatePushDto _state = new RescueDispatchStatePushDto();
        /// <summary>
        /// Ring count sent with dispatch requests. OnRingTabChanged only produces 1, 5 or 10, and
        /// nothing resets the value when the panel closes or reopens.
        /// </summary>
        private int _selectedRingCount = 1;

        /// <summary>
        /// Host callback for the rescue buttons. It receives the action name and the selected
        /// contract id and returns the response; while it is unset, rescue clicks do nothing.
        /// </summary>
        public System.Func<string, string, System.Threading.Tasks.Task<RescueDispatchActionResponseDto>> OnRescueActionRequested { get; set; }
        /// <summary>
        /// Host callback for the dispatch buttons. It receives the action name, gameplay id,
        /// partner role id and ring count; while it is unset, dispatch clicks do nothing.
        /// </summary>
        public System.Func<string, string, string, int, System.Threading.Tasks.Task<RescueDispatchActionResponseDto>> OnDispatchActionRequested { get; set; }

        /// <summary>
        /// False before the first build, after Dispose nulls the overlay, and after Godot has freed
        /// the node. ApplyState and the async handlers use it to skip redrawing a hidden panel.
        /// </summary>
        public bool IsVisible => _overlay != null && GodotObject.IsInstanceValid(_overlay) && _overlay.Visible;

        /// <summary>
        /// Fixed window size that both the centring and the page layouts are computed from.
        /// </summary>
        private static float PanelWidth => 748f;
        private static float PanelHeight => 561.4f;

        public GameplayRescueAndDispatchPanel(Node parentLayer)
        {
            _parentLayer = parentLayer;
        }

        /// <summary>
        /// Stores the state and takes the starting tab from the DTO, clamped so that, for example,
        /// 7 becomes 1. It then builds on first use, clamps the selections and redraws before
        /// showing the layer.
        /// </summary>
        public void Open(RescueDispatchStatePushDto state)
        {
            _state = state ?? new RescueDispatchStatePushDto();
            _activeTab = Mathf.Clamp(_state.ActiveTab, 0, 1);
            // Must run before RefreshViews, which returns early while _windowHost is null.
            EnsureBuilt();
            ClampSelections();
            RefreshViews();

            if (_layer != null)
                _layer.Visible = true;
            if (_overlay != null)
            {
                _overlay.Visible = true;
                // Focus lets the overlay's GuiInput handler receive the Escape key.
                _overlay.GrabFocus();
            }
        }

        /// <summary>
        /// Always stores the pushed state, but clamping and redrawing are skipped while hidden
        /// because the next Open does both. Unlike Open, it leaves _activeTab unchanged.
        /// </summary>
        public void ApplyState(RescueDispatchStatePushDto state)
        {
            _state = state ?? new RescueDispatchStatePushDto();
            if (!IsVisible) return;
            ClampSelections();
            RefreshViews();
        }

        /// <summary>
        /// Hides the panel without freeing nodes, so the next Open reuses them. Clearing
        /// _submitting lets a reopened panel start with its buttons enabled; a request that
        /// finishes after closing still stores its state, but skips the redraw because IsVisible is
        /// then false.
        /// </summary>
        public void Close()
        {
            _submitting = false;
            if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
                _overlay.Visible = false;
            if (_layer != null && GodotObject.IsInstanceValid(_layer))
                _layer.Visible = false;
        }

        /// <summary>
        /// Queues the layer and all its children for freeing and drops both references. Because
        /// _overlay becomes null, a later Open builds a fresh tree.
        /// </summary>
        public void Dispose()
        {
            if (_layer != null && GodotObject.IsInstanceValid(_layer))
                _layer.QueueFree();
            _layer = null;
            _overlay = null;
        }

        /// <summary>
        /// Creates the node tree once; later calls return at the first check while the overlay is
        /// alive. Layout uses currentY as a top-down cursor: the identity line at 39, the tab bar
        /// at 67, and both pages from 103.
        /// </summary>
        private void EnsureBuilt()
        {
            if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
                return;

            // When the game size is unset, falls back to a surface a little larger than the panel:
            // 748+190 = 938 wide by 561.4+120 = 681.4 high.
            float surfaceWidth = UIManager.GAME_W > 0 ? UIManager.GAME_W : PanelWidth + 190;
            float surfaceHeight = UIManager.GAME_H > 0 ? UIManager.GAME_H : PanelHeight + 120;

            // Created hidden; only Open makes the layer visible.
            _layer = new CanvasLayer
            {
                Name = "GameplayRescueDispatchLayer",
                Layer = 92,
                Visible = false
            };
            _parentLayer.AddChild(_layer);

            _overlay = new Control { Name = "GameplayRescueDispatchOverlay" };
            // Stop keeps clicks from reaching UI beneath the modal.
            _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
            _overlay.FocusMode = Control.FocusModeEnum.All;
            OfficialSkinPresets.ApplyBox(_overlay, 0, 0, surfaceWidth, surfaceHeight);
            // Escape and right-click handling for the whole modal goes through OnOverlayGuiInput.
            _overlay.GuiInput += OnOverlayGuiInput;
            _layer.AddChild(_overlay);

            // The scrim covers the full surface with an alpha of 185 out of 255. It is wired to
            // the same input handler, so right-clicking on the dimmed area outside the window
            // closes the panel.
            _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "RescueDispatchScrim");
            _scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
            _scrim.StretchFlag = 3;
            _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
            _scrim.AlphaByte = 185;
            _scrim.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_scrim, 0, 0, surfaceWidth, surfaceHeight);
            _scrim.RefreshVisual();
            _scrim.GuiInput += OnOverlayGuiInput;

            // Centres the window. With the fallback surface this gives (938-748)/2 = 95 and
            // (681.4-561.4)/2 = 60.
            float panelX = Mathf.Round((surfaceWidth - PanelWidth) * 0.5f);
            float panelY = Mathf.Round((surfaceHeight - PanelHeight) * 0.5f);

            _windowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "RescueDispatchWindowHost");
            _windowHost.AlphaByte = 255;
            _windowHost.BlockInput = true;
            OfficialSkinPresets.ApplyBox(_windowHost, panelX, panelY, PanelWidth, PanelHeight);
            _windowHost.RefreshVisual();

            // Passes Close as the close action, so the title bar's close control behaves like
            // Escape.
            OfficialModalHelper.BuildWindowChrome(_windowHost, PanelWidth, PanelHeight, "豪杰护佑 · 伙伴巡查委托", Close, out _windowTitle, 280);

            float innerX = 24;
            float innerW = PanelWidth - innerX * 2;
            float currentY = 39;

            _topIdentityLabel = OfficialModalHelper.CreateRichLabel(_windowHost, "RescueDispatchTopIdentity", innerX, currentY, innerW, 24, string.Empty, 16, 0, true, 0xFFD966, 1);
            currentY += 28;

            // innerW is 748-48 = 700, so each of the two tabs is (700-6)/2 = 347 wide with a 6 gap
            // between them.
            float tabW = (innerW - 6) / 2;
            (_mainTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
                new[] { "豪杰护佑（防团灭免罚契约）", "伙伴巡查委托（三星速扫）" },
                false,
                OnMainTabChanged,
                0,
                tabW,
                28,
                6);
            _mainTabs.Name = "RescueDispatchMainTabs";
            _windowHost.AddChild(_mainTabs);
            OfficialSkinPresets.ApplyBox(_mainTabs, innerX, currentY, innerW, 28);
            currentY += 36;

            // Both pages share one rectangle and are switched by Visible in RefreshViews. Here the
            // height is 561.4-103-18 = 440.4.
            float pageH = PanelHeight - currentY - 18;

            BuildRescuePage(innerX, currentY, innerW, pageH);
            BuildDispatchPage(innerX, currentY, innerW, pageH);
        }

        /// <summary>
        /// Lays out a banner 80 high, an offer list 280 wide on the left, a detail box on the right
        /// from x = 292, and two buttons in the bottom 32 pixels.
        /// </summary>
        private void BuildRescuePage(float x, float y, float w, float h)
        {
            if (_windowHost == null) return;

            _rescuePage = new Control { Name = "RescueContractPage" };
            _rescuePage.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_rescuePage, x, y, w, h);
            _windowHost.AddChild(_rescuePage);

            float bannerH = 80;
            var banner = OfficialModalHelper.CreateDarkInset(_rescuePage, "RescueBannerBox", 0, 0, w, bannerH);
            _rescueBannerLabel = OfficialModalHelper.CreateRichLabel(
                banner, "RescueBannerLabel", 10, 4, w - 20, bannerH - 8, string.Empty, 16, 0, false, 0xF5EED8, 1);

            float splitY = bannerH + 8;
            // Leaves room for the button row plus an 8 gap: with h = 440.4 this is 440.4-88-40 =
            // 312.4.
            float splitH = h - splitY - 32 - 8;

            float leftW = 280;
            float rightX = leftW + 12;
            float rightW = w - rightX;

            var (contractList, contractBar) = OfficialModalHelper.CreateScrollListWithBar(_rescuePage, "ContractOffer", 0, splitY, leftW, splitH);
            _contractList = contractList;
            _contractBar = contractBar;
            // Activating a row updates _selectedContractIdx and redraws only this page.
            _contractList.RowActivated += OnContractSelected;

            var detailBox = OfficialModalHelper.CreateDarkInset(_rescuePage, "ContractDetailBox", rightX, splitY, rightW, splitH);
            _contractDetailLabel = OfficialModalHelper.CreateRichLabel(
                detailBox, "ContractDetailLabel", 10, 6, rightW - 20, splitH - 12, string.Empty, 16, 0, false, 0xF5EED8, 1);

            float btnY = h - 32;
            float btnW = (w - 12) * 0.5f;

            // The lambdas discard the Task with _ = so the click returns at once. The action
            // string is forwarded to the host callback unchanged.
            _buyContractBtn = OfficialModalHelper.CreatePresetButton(_rescuePage, "RescueBuyContractBtn", "签约购买豪杰护佑契约", 0, btnY, btnW, 32, () => _ = HandleRescueActionAsync("purchase_contract"), true);
            _simWipeBtn = OfficialModalHelper.CreatePresetButton(_rescuePage, "RescueSimWipeBtn", "演练团灭护佑/免罚判定", btnW + 12, btnY, btnW, 32, () => _ = HandleRescueActionAsync("simulate_wipe_test"), false);
        }

        /// <summary>
        /// Splits the page into a 46.4-high policy banner, two equal columns of 344 with a 12 gap
        /// (the right one at x = 356), and a bottom band 72 high holding the feedback line and
        /// three buttons.
        /// </summary>
        private void BuildDispatchPage(float x, float y, float w, float h)
        {
            if (_windowHost == null) return;

            _dispatchPage = new Control { Name = "SubstituteDispatchPage" };
            _dispatchPage.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(_dispatchPage, x, y, w, h);
            _windowHost.AddChild(_dispatchPage);

            float policyH = 46.4f;
            var policyBox = OfficialModalHelper.CreateDarkInset(_dispatchPage, "DispatchPolicyBox", 0, 0, w, policyH);
            _dispatchBannerLabel = OfficialModalHelper.CreateRichLabel(
                policyBox, "DispatchPolicyLabel", 10, 4, w - 20, policyH - 8, string.Empty, 16, 0, false, 0xF5EED8, 1);

            float topAreaY = policyH + 4;
            float bottomBarH = 72;
            // With h = 440.4 and topAreaY = 50.4 this is 440.4-50.4-72 = 318, so both columns end
            // at y = 368.4.
            float verticalSplitH = h - topAreaY - bottomBarH;

            float leftW = (w - 12) * 0.5f;
            float rightX = leftW + 12;
            float rightW = w - rightX;

            OfficialModalHelper.CreateRichLabel(_dispatchPage, "DispatchSweepListTitle", 0, topAreaY, leftW, 24, "可选玩法与三星碾压徽章（高难/团本锁死禁扫荡）", 16, 0, true, 0xFFD966, 1);

            float sweepListY = topAreaY + 24;
            float sweepDetailH = 73.6f;
            // The title, detail box and 4 gap are subtracted from the column: 318-24-73.6-4 =
            // 216.4.
            float sweepListH = verticalSplitH - 24 - sweepDetailH - 4;
            var (sweepList, sweepBar) = OfficialModalHelper.CreateScrollListWithBar(_dispatchPage, "SweepTarget", 0, sweepListY, leftW, sweepListH, 24);
            _sweepTargetList = sweepList;
            _sweepTargetBar = sweepBar;
            _sweepTargetList.RowActivated += OnSweepTargetSelected;

            // 74.4+216.4+4 = 294.8; the box then ends at exactly 368.4, the bottom of the column.
            float sweepDetailY = sweepListY + sweepListH + 4;
            var sweepDetailBox = OfficialModalHelper.CreateDarkInset(_dispatchPage, "SweepTargetDetailBox", 0, sweepDetailY, leftW, sweepDetailH);
            _sweepTargetDetailLabel = OfficialModalHelper.CreateRichLabel(
                sweepDetailBox, "SweepTargetDetailLabel", 6, 4, leftW - 12, sweepDetailH - 8, string.Empty, 16, 0, false, 0xF5EED8, 1);

            float rightRowY = topAreaY;
            OfficialModalHelper.CreateRichLabel(_dispatchPage, "DispatchPartnerTitle", rightX, rightRowY, rightW, 24, "伙伴巡查委托池（非主力出战伙伴均可委托）", 16, 0, true, 0xFFD966, 1);
            rightRowY += 24;
            float partnerListH = 99.2f;
            var (partnerList, partnerBar) = OfficialModalHelper.CreateScrollListWithBar(_dispatchPage, "SubstitutePartner", rightX, rightRowY, rightW, partnerListH, 24);
            _partnerList = partnerList;
            _partnerBar = partnerBar;
            _partnerList.RowActivated += OnPartnerSelected;
            rightRowY += partnerListH + 4;

            // Three tabs of (344-12)/3 ≈ 110.7 each.
            float ringTabW = (rightW - 12) / 3;
            (_ringTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
                new[] { "扫荡 1 环", "扫荡 5 环", "扫荡 10 环" },
                false,
                OnRingTabChanged,
                0,
                ringTabW,
                24,
                6);
            _ringTabs.Name = "DispatchRingTabs";
            _dispatchPage.AddChild(_ringTabs);
            OfficialSkinPresets.ApplyBox(_ringTabs, rightX, rightRowY, rightW, 24);
            rightRowY += 28;

            OfficialModalHelper.CreateRichLabel(_dispatchPage, "DispatchHistoryTitle", rightX, rightRowY, rightW, 24, "最近伙伴巡查委托流水", 16, 0, true, 0xFFD966, 1);
            rightRowY += 24;
            // Fills whatever the right column has left. After the partner list, tabs and title,
            // rightRowY is 229.6, so the height is 368.4-229.6 = 138.8.
            float dispatchLogListH = topAreaY + verticalSplitH - rightRowY;
            var (dispatchLog, dispatchLogBar) = OfficialModalHelper.CreateScrollListWithBar(_dispatchPage, "DispatchHistory", rightX, rightRowY, rightW, dispatchLogListH, 24);
            _dispatchLogList = dispatchLog;
            _dispatchLogBar = dispatchLogBar;

            // Sits 4 below the columns at y = 372.4, which leaves it above the buttons at h-32 =
            // 408.4.
            float feedbackY = topAreaY + verticalSplitH + 4;
            _dispatchFeedbackLabel = OfficialModalHelper.CreateRichLabel(_dispatchPage, "DispatchFeedbackLabel", 0, feedbackY, w, 28, string.Empty, 16, 0, true, 0xFFD966, 1);

            float btnY = h - 32;
            // (700-12)/3 ≈ 229.3 per button, placed at 0, about 235.3 and about 470.7 with 6 gaps.
            float btnW = (w - 12) / 3;
            _grantTokenBtn = OfficialModalHelper.CreatePresetButton(_dispatchPage, "GrantPatrolTokenBtn", "申领试玩巡查签×5", 0, btnY, btnW, 32, () => _ = HandleDispatchActionAsync("grant_patrol_token_demo"), false);
            _unlockBadgeBtn = OfficialModalHelper.CreatePresetButton(_dispatchPage, "UnlockCrushBadgeBtn", "演练3回合点亮碾压章", btnW + 6, btnY, btnW, 32, () => _ = HandleDispatchActionAsync("unlock_badge_trial"), false);
            _dispatchBtn = OfficialModalHelper.CreatePresetButton(_dispatchPage, "DispatchSubstituteBtn", "委托巡查领奖+札记", (btnW + 6) * 2, btnY, btnW, 32, () => _ = HandleDispatchActionAsync("dispatch"), true);
        }

        /// <summary>
        /// Brings each selected index into its list's range, or to 0 when the list is empty; for
        /// example, index 4 with 3 offers becomes 2. The refresh methods index the lists directly,
        /// so this must run after every state replacement and before RefreshViews.
        /// </summary>
        private void ClampSelections()
        {
            var offers = _state.ContractOffers;
            _selectedContractIdx = offers.Count > 0 ? Mathf.Clamp(_selectedContractIdx, 0, offers.Count - 1) : 0;

            var targets = _state.SweepTargets;
            _selectedSweepIdx = targets.Count > 0 ? Mathf.Clamp(_selectedSweepIdx, 0, targets.Count - 1) : 0;

            // 伙伴委托池的最后兜底：如果当前选中的伙伴是出战主力，则强制跳动到第一个当前非主力伙伴
            var partners = _state.SubstitutePartners;
            if (partners.Count > 0)
            {
                _selectedPartnerIdx = Mathf.Clamp(_selectedPartnerIdx, 0, partners.Count - 1);
                // If every partner is in the party, FindIndex returns -1 and the selection stays
                // on the in-party partner.
                if (partners[_selectedPartnerIdx].IsActiveInParty)
                {
                    int firstAvailableIdx = partners.FindIndex(p => !p.IsActiveInParty);
                    if (firstAvailableIdx >= 0)
                    {
                        _selectedPartnerIdx = firstAvailableIdx;
                    }
                }
            }
            else
            {
                _selectedPartnerIdx = 0;
            }
        }

        /// <summary>
        /// Returns before the first build. Otherwise it syncs the main tab, shows the matching
        /// page, rewrites the identity line and redraws both pages, including the hidden one, so
        /// switching tabs shows current data.
        /// </summary>
        private void RefreshViews()
        {
            if (_windowHost == null || !GodotObject.IsInstanceValid(_windowHost)) return;

            _suppressMainTabCallback = true;
            // The finally block clears the guard even if SelectTab throws, so later user tab
            // clicks are not swallowed.
            try { _mainTabs?.SelectTab(_activeTab); } finally { _suppressMainTabCallback = false; }

            if (_rescuePage != null) _rescuePage.Visible = _activeTab == 0;
            if (_dispatchPage != null) _dispatchPage.Visible = _activeTab == 1;

            if (_topIdentityLabel != null)
            {
                _topIdentityLabel.SetContent(
                    $"队长等级：Lv.{_state.PlayerLevel} ｜ {_state.PlayerSilverTextZh} ｜ {_state.PlayerXianyuTextZh} ｜ 巡查签：{_state.PatrolTokenCount} 枚 ｜ 办差札记：{_state.DispatchNoteCount} 册");
            }

            RefreshRescuePage();
            RefreshDispatchPage();
        }

        /// <summary>
        /// Reads _selectedContractIdx directly and relies on ClampSelections or OnContractSelected
        /// having kept it inside the offers list.
        /// </summary>
        private void RefreshRescuePage()
        {
            if (_rescueBannerLabel != null)
            {
                // Without a contract, the hero-name field is shown in red after a status prefix
                // instead of the gold contract line.
                string identityColor = _state.HasActiveContract ? OfficialSkinPresets.WrapColor(0xFFD966, $"已签约护佑豪杰：{_state.ActiveContractHeroNameZh}（可用 {_state.ActiveContractRemainingUses} 次）", "#D") : OfficialSkinPresets.WrapColor(0xF81D1D, "当前状态：" + _state.ActiveContractHeroNameZh, "#D");
                string penaltyStatus = _state.IsBeginnerExempt ? $"新手免责期（<{_state.WipePenaltyMinLevel}级免团灭扣损）" : $"严厉惩罚期（≥{_state.WipePenaltyMinLevel}级无契约团灭将扣银两/经验/耐久）";
                // A notice from the last action response replaces the policy banner until a state
                // arrives whose notice is blank.
                string notice = string.IsNullOrWhiteSpace(_state.LastWipeOrRescueNoticeZh) ? _state.WipePolicyBannerZh : _state.LastWipeOrRescueNoticeZh;
                _rescueBannerLabel.SetContent($"{identityColor} ｜ {penaltyStatus}\n{_state.ActiveContractDetailZh}\n{notice}");
            }

            var offers = _state.ContractOffers ?? new System.Collections.Generic.List<RescueContractOfferDto>();
            if (_contractList != null)
            {
                string[] rows = new string[offers.Count];
                for (int i = 0; i < offers.Count; i++)
                {
                    var o = offers[i];
                    string prefix = o.IsPermanentCollection ? "★永久 " : string.Empty;
                    rows[i] = $"{prefix}{o.HeroNameZh}（{o.CostTextZh}）";
                }

                // Rebuilds all rows, passes the current selection, and resets the bar ratio to 0
                // on every refresh.
                _contractList.SetVirtualOptions(rows, null, _selectedContractIdx);
                _contractList.Visible = true;
                _contractBar?.SetScrollRatio(0, false);
            }

            if (_contractDetailLabel != null)
            {
                if (offers.Count == 0)
                {
                    _contractDetailLabel.SetContent("暂无可签约的豪杰护佑契约。");
                }
                else
                {
                    var o = offers[_selectedContractIdx];
                    string typeText = o.IsPermanentCollection ? "永久收藏版（不随次数消耗）" : "单周契约版（团灭触发后扣除1次）";
                    string availability = o.CanPurchase ? OfficialSkinPresets.WrapColor(0xFFD966, "满足签约条件，可立即购买装配", "#D") : OfficialSkinPresets.WrapColor(0xF81D1D, o.UnavailableReasonZh, "#D");
                    _contractDetailLabel.SetContent(
                        $"【{o.HeroNameZh}】\n类型：{typeText}\n要求等级：Lv.{o.MinLevel}\n签约费用：{o.CostTextZh}\n属性折算：{o.StatScalingTextZh}\n\n能力说明：\n{o.RoleSummaryZh}\n\n状态：{availability}");
                }
            }

            // Buy needs an idle panel and a selected offer that can be purchased, so it stays
            // disabled when the list is empty. The wipe test only needs an idle panel.
            bool canPurchaseSelected = offers.Count > 0 && offers[_selectedContractIdx].CanPurchase;
            _buyContractBtn?.SetDisabledState(_submitting || !canPurchaseSelected);
            _simWipeBtn?.SetDisabledState(_submitting);
        }

        /// <summary>
        /// Redraws the banner, the three lists, the ring tab and the feedback line from _state and
        /// the current selections.
        /// </summary>
        private void RefreshDispatchPage()
        {
            if (_dispatchBannerLabel != null)
            {
                _dispatchBannerLabel.SetContent(_state.DispatchPolicyBannerZh);
            }

            var targets = _state.SweepTargets ?? new System.Collections.Generic.List<SweepGameplayTargetDto>();
            if (_sweepTargetList != null)
            {
                string[] rows = new string[targets.Count];
                for (int i = 0; i < targets.Count; i++)
                {
                    var t = targets[i];
                    // A rule block takes priority over the badge mark: a blocked target shows the
                    // block tag even when it has a badge.
                    string badgeFlag = !t.SweepAllowedByRule ? "[禁扫] " : (t.HasCrushBadge ? "★ " : "○ ");
                    rows[i] = $"{badgeFlag}{t.TitleZh}（{t.CategoryLabelZh}）";
                }

                _sweepTargetList.SetVirtualOptions(rows, null, _selectedSweepIdx);
                _sweepTargetList.Visible = true;
                _sweepTargetBar?.SetScrollRatio(0, false);
            }

            SweepGameplayTargetDto targetSelected = targets.Count > 0 ? targets[_selectedSweepIdx] : null;
            if (_sweepTargetDetailLabel != null)
            {
                if (targetSelected == null)
                {
                    _sweepTargetDetailLabel.SetContent("暂无可查询玩法。");
                }
                else
                {
                    string statusColor = targetSelected.SweepAllowedByRule ? OfficialSkinPresets.WrapColor(0xFFD966, targetSelected.BadgeStatusZh, "#D") : OfficialSkinPresets.WrapColor(0xF81D1D, "[禁扫] " + targetSelected.BlockReasonZh, "#D");
                    _sweepTargetDetailLabel.SetContent(
                        $"{statusColor}\n{targetSelected.B11DecaySummaryZh}\n预计产出：{targetSelected.EstimatedRewardZh}");
                }
            }

            var partners = _state.SubstitutePartners ?? new System.Collections.Generic.List<SubstitutePartnerOptionDto>();
            if (_partnerList != null)
            {
                string[] rows = new string[partners.Count];
                for (int i = 0; i < partners.Count; i++)
                {
                    var p = partners[i];
                    string prefix = p.IsActiveInParty ? "[主力出战]" : "[空闲可委托]";
                    rows[i] = $"{prefix} {p.NameZh} · {p.SectNameZh}（技能Lv.{p.EffectiveSkillLevel}｜札记 {p.ComprehensionNotesCount}）";
                }

                _partnerList.SetVirtualOptions(rows, null, _selectedPartnerIdx);
                _partnerList.Visible = true;
                _partnerBar?.SetScrollRatio(0, false);
            }

            // Inverse of OnRingTabChanged: 5 maps to tab 1, 10 to tab 2, and any other value to
            // the first tab.
            int ringTabIdx = _selectedRingCount switch
            {
                5 => 1,
                10 => 2,
                _ => 0
            };

            _suppressRingTabCallback = true;
            try { _ringTabs?.SelectTab(ringTabIdx); } finally { _suppressRingTabCallback = false; }

            var history = _state.RecentDispatches ?? new System.Collections.Generic.List<DispatchHistoryRowDto>();
            if (_dispatchLogList != null)
            {
                string[] rows = new string[history.Count];
                for (int i = 0; i < history.Count; i++)
                {
                    var d = history[i];
                    rows[i] = $"[{d.TimeTextZh}] {d.PartnerNameZh}→{d.GameplayTitleZh}({d.RingCount}环)：{d.RewardSummaryZh}";
                }

                // History rows are display-only; selection index 0 is always passed and no handler
                // is attached.
                _dispatchLogList.SetVirtualOptions(rows, null, 0);
                _dispatchLogList.Visible = true;
                _dispatchLogBar?.SetScrollRatio(0, false);
            }

            if (_dispatchFeedbackLabel != null)
            {
                // Shares the notice field with the rescue banner, so a message from either action
                // type shows on both pages.
                string feedback = !string.IsNullOrWhiteSpace(_state.LastWipeOrRescueNoticeZh) ? _state.LastWipeOrRescueNoticeZh : $"当前持有外派巡查签 {_state.PatrolTokenCount} 枚、办差札记 {_state.DispatchNoteCount} 册。";
                _dispatchFeedbackLabel.SetContent(feedback);
            }

            // Dispatch needs a target and at least one partner, the badge trial only a target, and
            // the token grant only an idle panel.
            bool noSelection = targetSelected == null || partners.Count == 0;
            _grantTokenBtn?.SetDisabledState(_submitting);
            _unlockBadgeBtn?.SetDisabledState(_submitting || targetSelected == null);
            _dispatchBtn?.SetDisabledState(_submitting || noSelection);
        }

        /// <summary>
        /// Handles user tab clicks. Ignored while RefreshViews is setting the tab; otherwise it
        /// clamps the index and redraws everything.
        /// </summary>
        private void OnMainTabChanged(int index)
        {
            if (_suppressMainTabCallback) return;
            _activeTab = Mathf.Clamp(index, 0, 1);
            RefreshViews();
        }

        /// <summary>
        /// Ignores rows outside the offers list and redraws only the rescue page, because nothing
        /// else depends on this selection.
        /// </summary>
        private void OnContractSelected(int index)
        {
            if (index < 0 || index >= _state.ContractOffers.Count) return;
            _selectedContractIdx = index;
            RefreshRescuePage();
        }

        private void OnSweepTargetSelected(int index)
        {
            if (index < 0 || index >= _state.SweepTargets.Count) return;
            _selectedSweepIdx = index;
            RefreshDispatchPage();
        }

        /// <summary>
        /// Accepts any row in range, including an in-party partner; ClampSelections only moves an
        /// in-party selection the next time it runs.
        /// </summary>
        private void OnPartnerSelected(int index)
        {
            if (index < 0 || index >= _state.SubstitutePartners.Count) return;
            _selectedPartnerIdx = index;
            RefreshDispatchPage();
        }

        /// <summary>
        /// Maps tab 1 to 5 rings, tab 2 to 10 and anything else to 1. No redraw is needed, because
        /// the value is only read when dispatching and when RefreshDispatchPage syncs the tab.
        /// </summary>
        private void OnRingTabChanged(int index)
        {
            if (_suppressRingTabCallback) return;
            _selectedRingCount = index switch
            {
                1 => 5,
                2 => 10,
                _ => 1
            };
        }

        /// <summary>
        /// Returns while a request is pending or no callback is set. It sets _submitting and
        /// redraws so the buttons disable before the await. A non-null response replaces the state
        /// and selections are re-clamped. The finally block clears the flag and redraws while
        /// visible, whether the call returned data, returned null or threw.
        /// </summary>
        private async System.Threading.Tasks.Task HandleRescueActionAsync(string action)
        {
            if (_submitting || OnRescueActionRequested == null) return;

            // Uses the selected offer's id, or a fixed fallback id when the offer list is empty.
            string sourceId = _state.ContractOffers.Count > 0 && _selectedContractIdx < _state.ContractOffers.Count ? _state.ContractOffers[_selectedContractIdx].ContractDefId : "contract_silver_swordsman";
            _submitting = true;
            RefreshViews();

            try
            {
                var response = await OnRescueActionRequested(action, sourceId);
                if (response != null)
                {
                    _state = response.State;
                    if (!string.IsNullOrWhiteSpace(response.MessageZh))
                    {
                        // Writing the message into the new state DTO shows it in both the rescue
                        // banner and the dispatch feedback line.
                        _state.LastWipeOrRescueNoticeZh = response.MessageZh;
                    }
                    ClampSelections();
                }
            }
            finally
            {
                _submitting = false;
                if (IsVisible) RefreshViews();
            }
        }

        /// <summary>
        /// Same submit flow as HandleRescueActionAsync, but it sends the gameplay id, partner role
        /// id and the last picked ring count.
        /// </summary>
        private async System.Threading.Tasks.Task HandleDispatchActionAsync(string action)
        {
            if (_submitting || OnDispatchActionRequested == null) return;

            // Falls back to a fixed gameplay id when there are no targets; the partner id falls
            // back to an empty string when there are no partners.
            string gameplayId = _state.SweepTargets.Count > 0 && _selectedSweepIdx < _state.SweepTargets.Count ? _state.SweepTargets[_selectedSweepIdx].GameplayId : "gp.daily.shimen";
            string partnerRoleId = _state.SubstitutePartners.Count > 0 && _selectedPartnerIdx < _state.SubstitutePartners.Count ? _state.SubstitutePartners[_selectedPartnerIdx].RoleId : string.Empty;
            _submitting = true;
            RefreshViews();

            try
            {
                var response = await OnDispatchActionRequested(action, gameplayId, partnerRoleId, _selectedRingCount);
                if (response != null)
                {
                    _state = response.State;
                    if (!string.IsNullOrWhiteSpace(response.MessageZh))
                    {
                        _state.LastWipeOrRescueNoticeZh = response.MessageZh;
                    }
                    ClampSelections();
                }
            }
            finally
            {
                _submitting = false;
                if (IsVisible) RefreshViews();
            }
        }

        /// <summary>
        /// A fresh Escape press, not a key repeat, closes the panel and consumes the event. A
        /// right-click closes it only when the pointer is outside the window host or there is no
        /// host, so right-clicks inside the window are left alone.
        /// </summary>
        private void OnOverlayGuiInput(InputEvent @event)
        {
            if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo &&
                keyEvent.Keycode == Key.Escape)
            {
                Close();
                _overlay?.AcceptEvent();
                return;
            }

            if (@event is InputEventMouseButton mouseEvent && mouseEvent.Pressed &&
                mouseEvent.ButtonIndex == MouseButton.Right)
            {
                if (_windowHost == null || !UiInputGuard.IsHoverWithin(_windowHost))
                {
                    Close();
                    _overlay?.AcceptEvent();
                }
            }
        }
    }
}
