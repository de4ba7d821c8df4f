/*
 * Drives a hunt HUD from server-pushed state. ApplyState stores the latest DTO and restarts the
 * local countdown, then either hides everything for an inactive stage or shows a floating
 * countdown badge and, when allowed, a modal scroll. Tick is meant to run every frame: it advances
 * local time only in the clue_hunt and boss_spawned stages. It rewrites timer labels only when the
 * whole-second value changes, using cached last-rendered seconds and badge coordinates. Both UI
 * trees are built on first need and reused until Dispose queues them for freeing. Clicking the
 * badge opens the scroll, or in awaiting_ledger calls the ledger callback; right click, an outside
 * left click, Escape or its buttons close the scroll.
 */
using System;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

// ----------------------------------------------------
// 说明：阎罗密令·追凶卷轴 HUD 视图层
// ----------------------------------------------------
public sealed class SilhouetteClueHud : IDisposable
{
    /// <summary>
    /// Layer index for the scroll's CanvasLayer; Godot draws higher-numbered canvas layers above
    /// lower ones, so the modal sits over content on lower layers.
    /// </summary>
    private const int ModalCanvasLayer = 91;
    /// <summary>
    /// Scrim opacity on a 0–255 byte scale; 190 of 255 is roughly 75% opaque.
    /// </summary>
    private const int ScrimAlphaByte = 190;
    private const int OpaqueAlphaByte = 255;
    /// <summary>
    /// At or below this many remaining seconds, outside awaiting_ledger, both timers turn red and
    /// the scroll timer switches to its urgent prefix; 120 is urgent, 121 is not.
    /// </summary>
    private const int UrgentSecondsThreshold = 120;
    private const int SecondsPerMinute = 60;

    private readonly Node _parentLayer;
    private readonly Action _onOpenLedgerRequested;
    /// <summary>
    /// Latest DTO from ApplyState; null before the first push and after Dispose, and every render
    /// path reads from it.
    /// </summary>
    private SilhouetteHuntStatePushDto _currentState;

    // 服务端同步的剩余秒数与本地补算 elapsed
    private int _syncedRemainingSeconds;
    /// <summary>
    /// Seconds Tick has added since the last ApplyState; GetCurrentRemainingSeconds subtracts its
    /// floor from _syncedRemainingSeconds, so each push resets the local drift to zero.
    /// </summary>
    private float _localElapsed;

    // 阎罗追凶卷轴弹窗 (官方 Kit UI)
    private CanvasLayer _scrollLayer;
    private Control _scrollOverlay;
    private OfficialNineSlice _scrollScrim;
    private OfficialNineSlice _scrollWindowHost;
    private OfficialRichText _scrollTitleLabel;
    private OfficialRichText _scrollTimerLabel;
    private OfficialRichText _scrollClueLabel;
    private OfficialRichText _scrollStageLabel;
    private OfficialRichText _scrollStatusLabel;
    /// <summary>
    /// Preview tinted solid black both at build time and on every refresh.
    /// </summary>
    private PetModelPreview _petPreview;
    /// <summary>
    /// Key last passed to the preview's Load; RefreshScrollContents reloads only when the DTO's key
    /// differs under ordinal comparison.
    /// </summary>
    private string _loadedModelKey = string.Empty;

    // 浮动倒计时徽章 (官方 Kit UI)
    private OfficialNineSlice _badgePanel;
    private OfficialRichText _badgeTitleLabel;
    private OfficialRichText _badgeTimerLabel;
    private OfficialRichText _badgeSubLabel;
    private OfficialButton _badgeActionBtn;

    // 渲染缓存以避免逐帧写入 UI 树，仅在秒数或坐标变化时写入
    private int _lastBadgeRenderedSec = -1;
    private int _lastScrollRenderedSec = -1;
    /// <summary>
    /// int.MinValue cannot equal a computed position, so the first UpdateBadgePosition call always
    /// applies the box.
    /// </summary>
    private int _lastBadgeX = int.MinValue;
    private int _lastBadgeY = int.MinValue;

    /// <summary>
    /// Counts a freed overlay as hidden, so callers never touch a disposed node.
    /// </summary>
    public bool IsScrollVisible => _scrollOverlay != null
                                   && GodotObject.IsInstanceValid(_scrollOverlay)
                                   && _scrollOverlay.Visible;

    /// <summary>
    /// Null when there is no state or the pushed state is not active.
    /// </summary>
    public string ActiveHuntId => _currentState?.Active == true ? _currentState.HuntId : null;

    public string ActiveStage => _currentState?.Stage ?? "none";

    /// <summary>
    /// parentLayer receives both the scroll's CanvasLayer and the badge panel; with no callback,
    /// badge clicks in awaiting_ledger fall back to ShowScroll.
    /// </summary>
    public SilhouetteClueHud(Node parentLayer, Action onOpenLedgerRequested = null)
    {
        _parentLayer = parentLayer;
        _onOpenLedgerRequested = onOpenLedgerRequested;
    }

    /// <summary>
    /// allowAutoOpenScroll lets the caller veto the DTO's AutoOpenScroll flag; an already open
    /// scroll is still refreshed.
    /// </summary>
    public void ApplyState(SilhouetteHuntStatePushDto dto, bool allowAutoOpenScroll)
    {
        // A null push is ignored and the previous state stays in effect.
        if (dto == null) return;

        // Model data from the push goes to BaseModelHd before the state is stored, even when the
        // hunt turns out to be inactive.
        BaseModelHd.IngestView(dto.ModelView, dto.ModelBindings, false);
        if (!string.IsNullOrWhiteSpace(dto.TargetModelKey) && dto.ModelView != null)
        {
            BaseModelHd.RegisterEntityAlias(dto.TargetModelKey, dto.ModelView);
        }

        _currentState = dto;
        // Clamps a negative server value to zero and restarts local elapsed time; clearing both
        // render caches makes the next Tick rewrite labels even if the second value is unchanged.
        _syncedRemainingSeconds = Math.Max(0, dto.RemainingSeconds);
        _localElapsed = 0.0f;
        _lastBadgeRenderedSec = -1;
        _lastScrollRenderedSec = -1;

        // Inactive when the flag is off or the stage is one of four exact terminal or idle
        // strings; any other stage string counts as active.
        bool isActive = dto.Active && dto.Stage != "none" && dto.Stage != "completed" && dto.Stage != "expired" && dto.Stage != "burned";
        if (!isActive)
        {
            HideScroll();
            HideBadge();
            return;
        }

        // Order matters: UpdateBadgePosition returns early if the panel is not built, so building
        // must come first.
        EnsureBadgeBuilt();
        UpdateBadgeTexts();
        UpdateBadgePosition();
        if (_badgePanel != null) _badgePanel.Visible = true;

        // Auto-open needs both the caller's permission and the DTO's flag; otherwise an open
        // scroll is refreshed so it never shows stale texts.
        if (allowAutoOpenScroll && dto.AutoOpenScroll)
        {
            ShowScroll();
        }
        else if (IsScrollVisible)
        {
            RefreshScrollContents();
        }
    }

    public void ShowScroll()
    {
        // Checks only the Active flag, not the stage, before building.
        if (_currentState == null || !_currentState.Active) return;
        // Contents are written before the layer and overlay become visible, so the first shown
        // frame already has the current texts.
        EnsureScrollBuilt();
        RefreshScrollContents();
        if (_scrollLayer != null && GodotObject.IsInstanceValid(_scrollLayer)) _scrollLayer.Visible = true;
        if (_scrollOverlay != null && GodotObject.IsInstanceValid(_scrollOverlay))
        {
            _scrollOverlay.Visible = true;
            // Focus lets the overlay's GuiInput receive key presses, which the Escape handling
            // depends on.
            _scrollOverlay.GrabFocus();
        }
    }

    /// <summary>
    /// Hides without freeing, so ShowScroll can reuse the built tree; also used as the close action
    /// of the window chrome and the footer button.
    /// </summary>
    public void HideScroll()
    {
        if (_scrollOverlay != null && GodotObject.IsInstanceValid(_scrollOverlay))
        {
            _scrollOverlay.Visible = false;
        }
        if (_scrollLayer != null && GodotObject.IsInstanceValid(_scrollLayer))
        {
            _scrollLayer.Visible = false;
        }
    }

    public void HideBadge()
    {
        if (_badgePanel != null && GodotObject.IsInstanceValid(_badgePanel))
        {
            _badgePanel.Visible = false;
        }
    }

    public void Tick(double delta)
    {
        // No countdown work without active state.
        if (_currentState == null || !_currentState.Active) return;

        string st = _currentState.Stage;
        // Only these two stages advance local time; awaiting_ledger and any other stage hold the
        // countdown where it is.
        if (st == "clue_hunt" || st == "boss_spawned")
        {
            _localElapsed += (float)delta;
        }

        // Computed once per tick and shared by the badge and scroll writes.
        int rem = GetCurrentRemainingSeconds();
        string formatted = FormatMmSs(rem);

        // 1. 倒计时徽章：位置与秒级倒计时仅在变化时写入
        if (_badgePanel != null && GodotObject.IsInstanceValid(_badgePanel) && _badgePanel.Visible)
        {
            // Position is recomputed every tick to follow the quest tracker, but ApplyBox runs
            // only when the coordinates change.
            UpdateBadgePosition();
            if (_badgeTimerLabel != null && rem != _lastBadgeRenderedSec)
            {
                _lastBadgeRenderedSec = rem;
                UpdateBadgeTimerText(rem, formatted);
            }
        }

        // 2. 追凶卷轴：倒计时仅在秒级跳动时写入
        if (IsScrollVisible && _scrollTimerLabel != null && rem != _lastScrollRenderedSec)
        {
            _lastScrollRenderedSec = rem;
            UpdateScrollTimerText(rem, formatted);
        }
    }

    public void Dispose()
    {
        _currentState = null;
        // Freeing the layer takes the overlay and its children with it, so those fields are only
        // cleared; the badge is parented elsewhere and is freed separately.
        if (_scrollLayer != null && GodotObject.IsInstanceValid(_scrollLayer)) _scrollLayer.QueueFree();
        _scrollLayer = null;
        _scrollOverlay = null;
        _scrollScrim = null;
        _scrollWindowHost = null;
        _scrollTitleLabel = null;
        _scrollTimerLabel = null;
        _scrollClueLabel = null;
        _scrollStageLabel = null;
        _scrollStatusLabel = null;
        _petPreview = null;

        if (_badgePanel != null && GodotObject.IsInstanceValid(_badgePanel)) _badgePanel.QueueFree();
        _badgePanel = null;
        _badgeTitleLabel = null;
        _badgeTimerLabel = null;
        _badgeSubLabel = null;
        _badgeActionBtn = null;
    }

    /// <summary>
    /// Example: synced 300 and elapsed 12.7 gives floor 12 and returns 288; elapsed 301.0 would
    /// give -1, clamped to 0.
    /// </summary>
    private int GetCurrentRemainingSeconds()
    {
        if (_currentState == null) return 0;

        // 待结案阶段冻结倒计时
        if (_currentState.Stage == "awaiting_ledger")
        {
            return Math.Max(0, _syncedRemainingSeconds);
        }

        int elapsedSeconds = Mathf.FloorToInt(_localElapsed);
        return Math.Max(0, _syncedRemainingSeconds - elapsedSeconds);
    }

    // ----------------------------------------------------
    // 构建官方 Kit 追凶剪影弹窗
    // ----------------------------------------------------
    private void EnsureScrollBuilt()
    {
        // Built once; a freed overlay causes a fresh build.
        if (_scrollOverlay != null && GodotObject.IsInstanceValid(_scrollOverlay)) return;

        // 布局常量
        float innerPad = 24f;
        float topGap = 18f;
        float gap = 12f;
        float outerPad = 16f;
        float portraitW = 210f;
        float portraitH = 190f;
        float leftColW = portraitW + outerPad * 2f;   // 242
        float leftColH = portraitH + outerPad * 2f;   // 222
        float statusRowH = 42f;
        float bodyH = leftColH + 8f + statusRowH;     // 272
        float rightColW = 340f;
        float contentW = leftColW + gap + rightColW;  // 594
        float windowW = contentW + innerPad * 2f;
        float headerH = 36f;
        float footerH = 32f;
        // The terms follow the vertical stack laid out below: chrome offset, header, gaps,
        // divider, body, divider, footer, and a top gap.
        float windowH = 39f + headerH + 8f + 2f + 8f + bodyH + 8f + 2f + 8f + footerH + topGap;

        // When the game size is not positive, the area falls back to the window plus a margin, 832
        // by 553 with these constants.
        int gameW = UIManager.GAME_W > 0 ? UIManager.GAME_W : (int)(windowW + 190f);
        int gameH = UIManager.GAME_H > 0 ? UIManager.GAME_H : (int)(windowH + 120f);

        _scrollLayer = new CanvasLayer
        {
            Name = "SilhouetteClueModalLayer",
            Layer = ModalCanvasLayer,
            Visible = false
        };
        _parentLayer.AddChild(_scrollLayer);

        // A plain Control created by class name; it covers the whole game area and its Stop filter
        // keeps clicks from reaching UI underneath.
        _scrollOverlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _scrollOverlay.Name = "SilhouetteClueOverlay";
        _scrollOverlay.MouseFilter = Control.MouseFilterEnum.Stop;
        _scrollOverlay.FocusMode = Control.FocusModeEnum.Click;
        OfficialSkinPresets.ApplyBox(_scrollOverlay, 0, 0, gameW, gameH);
        // The overlay and the scrim share one handler, so a click on either follows the same close
        // rules.
        _scrollOverlay.GuiInput += OnScrollOverlayOrScrimInput;
        _scrollLayer.AddChild(_scrollOverlay);

        // 官方半透明阻断背景 (AlphaByte = 190)
        _scrollScrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_scrollOverlay, "SilhouetteScrollScrim", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _scrollScrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _scrollScrim.StretchFlag = 3;
        _scrollScrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _scrollScrim.AlphaByte = ScrimAlphaByte;
        _scrollScrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_scrollScrim, 0, 0, gameW, gameH);
        _scrollScrim.RefreshVisual();
        _scrollScrim.GuiInput += OnScrollOverlayOrScrimInput;

        // Centers the window; for a 1280-wide area, (1280 − 642) / 2 = 319.
        float centerX = Mathf.Round((gameW - windowW) / 2f);
        float centerY = Mathf.Round((gameH - windowH) / 2f);

        _scrollWindowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_scrollOverlay, "SilhouetteScrollWindowHost", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _scrollWindowHost.AlphaByte = OpaqueAlphaByte;
        _scrollWindowHost.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_scrollWindowHost, centerX, centerY, windowW, windowH);
        _scrollWindowHost.RefreshVisual();

        // 1. 顶部标题栏
        OfficialModalHelper.BuildWindowChrome(_scrollWindowHost, windowW, windowH, "阎罗密令 · 追凶卷轴", HideScroll, out _scrollTitleLabel, 280f);

        // 2. 顶部深色内嵌提示条
        float curY = 39f;
        OfficialNineSlice headerInset = OfficialModalHelper.CreateDarkInset(_scrollWindowHost, "ScrollHeaderInset", innerPad, curY, contentW, headerH);
        float padX = 10f;
        float timerW = 180f;
        // 594 − 20 − 180 − 6 = 388 for the notice; the timer label sits 6 to its right.
        float noticeW = contentW - padX * 2f - timerW - 6f;
        OfficialModalHelper.CreateRichLabel(headerInset, "ScrollHeaderNotice", padX, 0, noticeW, headerH, "阎罗缉凶密卷 · 依形寻踪，切忌泄露天机", 16, 0, true, 0xF5EED8, 1);
        _scrollTimerLabel = OfficialModalHelper.CreateRichLabel(headerInset, "ScrollTimerLabel", padX + noticeW + 6f, 0, timerW, headerH, "", 18, 2, true, 0xFFD966, 1);
        // 39 + 36 + 8 = 83 for the divider, then 2 for the divider and 8 of gap gives 93, where
        // the body starts.
        curY += headerH + 8f;

        // 3. 横向金色分割线
        CreateGoldDivider(_scrollWindowHost, "ScrollTopGoldDivider", innerPad, curY, contentW);
        curY += 10f;

        // 4. Body 内容区：羊皮纸底板
        OfficialNineSlice parchmentBox = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_scrollWindowHost, "SilhouetteParchmentBox", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        parchmentBox.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
        parchmentBox.StretchFlag = 3;
        parchmentBox.PatchMargins = OfficialSkinPresets.LightPanelPatch;
        parchmentBox.AlphaByte = OpaqueAlphaByte;
        parchmentBox.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(parchmentBox, innerPad, curY, leftColW, leftColH);
        parchmentBox.RefreshVisual();

        // 纯黑实心剪影
        _petPreview = new PetModelPreview
        {
            ClickToCycleAction = false,
            AutoPlay = false
        };
        _petPreview.Init(Mathf.RoundToInt(portraitW), Mathf.RoundToInt(portraitH));
        OfficialSkinPresets.ApplyBox(_petPreview, outerPad, outerPad, portraitW, portraitH);
        _petPreview.MouseFilter = Control.MouseFilterEnum.Ignore;
        _petPreview.Modulate = ClassicColorRules.BLACK; // 漆黑纯色剪影
        parchmentBox.AddChild(_petPreview);

        // Footer label
        float footY = curY + leftColH + 8f;
        OfficialNineSlice footInset = OfficialModalHelper.CreateDarkInset(_scrollWindowHost, "SilhouetteFootInset", innerPad, footY, leftColW, statusRowH);
        OfficialModalHelper.CreateRichLabel(footInset, "SilhouetteFootLabel", 6, 0, leftColW - 12f, statusRowH, "幽冥鬼影实心剪影（切忌泄露天机）", 16, 1, false, 0xF5EED8, 1);

        // 5. 右侧双列
        float rightX = innerPad + leftColW + gap;
        float rightPad = 10f;
        // Splits the 272 body height: floor((272 − 10) × 0.48) = floor(125.76) = 125 for the clue
        // card, then 272 − 125 − 10 = 137 for the progress card.
        float rightInnerW = Mathf.Floor((bodyH - rightPad) * 0.48f);
        float rightRowH = bodyH - rightInnerW - rightPad;
        float cardPad = 16f;
        float cardContentW = rightColW - cardPad * 2f;

        // 5.1 地貌判词卡片
        OfficialNineSlice rightTopCard = CreateLightRowCard(_scrollWindowHost, "ClueRowCard", rightX, curY, rightColW, rightInnerW);
        float cardContentY = 10;
        float rtCurY = cardContentY;
        OfficialModalHelper.CreateRichLabel(rightTopCard, "ClueCardHeader", cardPad, rtCurY, cardContentW, 24, "【地府栖息地貌判词】", 16, 0, true, 0x5C3A1E, 0);
        rtCurY += 24f + 2f;
        // Body height is 125 − 26 − 10 = 89, leaving the same 10 of padding at the bottom as at
        // the top.
        _scrollClueLabel = OfficialModalHelper.CreateRichLabel(rightTopCard, "ClueCardBody", cardPad, rtCurY, cardContentW, rightInnerW - rtCurY - cardContentY, "", 16, 0, false, 0x121423, 0);

        // 5.2 追凶阶段进度卡片
        float rightBottomY = curY + rightInnerW + rightPad;
        OfficialNineSlice rightBottomCard = CreateLightRowCard(_scrollWindowHost, "ProgressRowCard", rightX, rightBottomY, rightColW, rightRowH);
        float rbCurY = cardContentY;
        OfficialModalHelper.CreateRichLabel(rightBottomCard, "ProgressCardHeader", cardPad, rbCurY, cardContentW, 24, "【追凶阶段进度】", 16, 0, true, 0x5C3A1E, 0);
        rbCurY += 24f + 2f;
        float stageLabelH = 42f; // 允许两行显示
        _scrollStageLabel = OfficialModalHelper.CreateRichLabel(rightBottomCard, "ProgressStageLabel", cardPad, rbCurY, cardContentW, stageLabelH, "", 16, 0, false, 0x121423, 0);
        rbCurY += stageLabelH + 2f;
        // rbCurY is 80 here, so the status label gets 137 − 80 − 10 = 47.
        _scrollStatusLabel = OfficialModalHelper.CreateRichLabel(rightBottomCard, "ProgressStatusLabel", cardPad, rbCurY, cardContentW, rightRowH - rbCurY - cardContentY, "", 16, 0, false, 0x5C3A1E, 0);

        // 底部说明与按钮
        float bottomY = curY + bodyH + 8f;
        CreateGoldDivider(_scrollWindowHost, "ScrollBottomGoldDivider", innerPad, bottomY, contentW);
        float footerY = bottomY + 2f + 8f;
        float btnW = 120f;
        // Hint width 594 − 120 − 12 = 462; the button is right-aligned at 642 − 24 − 120 = 498.
        float hintW = contentW - btnW - gap;
        OfficialModalHelper.CreateRichLabel(_scrollWindowHost, "ScrollFooterHint", innerPad, footerY, hintW, footerH, "提示：收起卷轴后可点击右侧【阎罗密令·追凶倒计时】悬浮徽章随时重看剪影。", 16, 0, false, 0xF5EED8, 1);
        CreateGoldButton(_scrollWindowHost, "KeepHuntBtn", "收起追凶", windowW - innerPad - btnW, footerY, btnW, footerH, HideScroll);
    }

    /// <summary>
    /// Writes every scroll label from the current state and primes the scroll cache, so the next
    /// Tick skips rewriting the same second.
    /// </summary>
    private void RefreshScrollContents()
    {
        if (_currentState == null) return;

        if (_scrollTitleLabel != null)
        {
            _scrollTitleLabel.SetContent($"阎罗密令 · {_currentState.SealTitleZh}");
        }

        int rem = GetCurrentRemainingSeconds();
        _lastScrollRenderedSec = rem;
        UpdateScrollTimerText(rem, FormatMmSs(rem));

        if (_scrollClueLabel != null)
        {
            // A blank clue from the server is replaced with a fixed hint text.
            string clue = string.IsNullOrWhiteSpace(_currentState.TerrainClueZh)
                ? "判词模糊，请依鬼影轮廓在野外暗雷区寻踪。"
                : _currentState.TerrainClueZh;
            _scrollClueLabel.SetContent(clue);
        }

        if (_scrollStageLabel != null)
        {
            string stageText = BuildStageProgressText(_currentState);
            _scrollStageLabel.SetContent(stageText);
        }

        if (_scrollStatusLabel != null)
        {
            _scrollStatusLabel.SetContent(_currentState.StatusNoticeZh ?? string.Empty);
        }

        // Reloads the model only when the key changes; the entity key falls back to a prefixed
        // model key when the push has no ModelView.
        if (_petPreview != null && !string.IsNullOrWhiteSpace(_currentState.TargetModelKey))
        {
            if (!string.Equals(_loadedModelKey, _currentState.TargetModelKey, StringComparison.Ordinal))
            {
                _loadedModelKey = _currentState.TargetModelKey;
                _petPreview.Load(_loadedModelKey, false);
                _petPreview.SetEntityKey(_currentState.ModelView?.EntityKey ?? "silhouette:" + _loadedModelKey);
                _petPreview.SetAction("站立", false);
            }
            // 强制纯黑剪影
            _petPreview.Modulate = ClassicColorRules.BLACK;
        }
    }

    // ----------------------------------------------------
    // 构建官方 Kit 倒计时浮动徽章
    // ----------------------------------------------------
    private void EnsureBadgeBuilt()
    {
        // Built once; a freed panel causes a fresh build.
        if (_badgePanel != null && GodotObject.IsInstanceValid(_badgePanel)) return;

        int panelW = 280;
        int panelH = 104;
        int margin = 10;
        int pad = 8;
        // 280 − 2×10 = 260 of content width.
        int contentW = panelW - (margin * 2);

        // Instantiated standalone and added to the parent layer only after its children exist.
        _badgePanel = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "SilhouetteClueBadge");
        _badgePanel.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        _badgePanel.StretchFlag = 3;
        _badgePanel.PatchMargins = OfficialSkinPresets.TooltipCardPatch;
        _badgePanel.AlphaByte = OpaqueAlphaByte;
        _badgePanel.BlockInput = true;
        _badgePanel.MouseFilter = Control.MouseFilterEnum.Stop;
        _badgePanel.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        _badgePanel.SetMeta("show_in_battle", true);

        float titleH = 24f;
        float actionW = 60f;
        // Title width 260 − 60 − 6 = 194; the action button sits at 280 − 10 − 60 = 210 on the
        // same row.
        _badgeTitleLabel = OfficialModalHelper.CreateRichLabel(_badgePanel, "BadgeTitleLabel", margin, pad, contentW - actionW - 6, titleH, "阎罗密令 · 追凶倒计时", 16, 0, true, 0xFFD966, 1);
        _badgeActionBtn = CreateGoldButton(_badgePanel, "BadgeActionBtn", "剪影", panelW - margin - actionW, pad, actionW, titleH, OnBadgeActionPressed);

        // Timer row at 8 + 24 + 2 = 34; the sub label then starts at 60 and gets 104 − 60 − 8 =
        // 36.
        float timerY = pad + titleH + 2;
        float timerH = 24f;
        _badgeTimerLabel = OfficialModalHelper.CreateRichLabel(_badgePanel, "BadgeTimerLabel", margin, timerY, contentW, timerH, "", 16, 0, true, 0xFFD966, 1);

        float subY = timerY + timerH + 2;
        float subH = panelH - subY - pad;
        _badgeSubLabel = OfficialModalHelper.CreateRichLabel(_badgePanel, "BadgeSubLabel", margin, subY, contentW, subH, "点击随时重看纯黑剪影", 16, 0, false, 0xF5EED8, 1);

        _badgePanel.GuiInput += OnBadgeGuiInput;
        _parentLayer.AddChild(_badgePanel);
        // Placed at the origin here; ApplyState calls UpdateBadgePosition next to move it.
        OfficialSkinPresets.ApplyBox(_badgePanel, 0, 0, panelW, panelH);
        _badgePanel.RefreshVisual();
    }

    /// <summary>
    /// The ledger callback is used only in awaiting_ledger and only if one was given; ShowScroll
    /// itself does nothing without active state.
    /// </summary>
    private void OnBadgeActionPressed()
    {
        if (_currentState?.Stage == "awaiting_ledger" && _onOpenLedgerRequested != null)
        {
            _onOpenLedgerRequested.Invoke();
        }
        else
        {
            ShowScroll();
        }
    }

    /// <summary>
    /// Every pressed mouse button is consumed, but only the left one acts.
    /// </summary>
    private void OnBadgeGuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                OnBadgeActionPressed();
            }
            _badgePanel?.AcceptEvent();
        }
    }

    private void OnScrollOverlayOrScrimInput(InputEvent ev)
    {
        // Events reaching a hidden scroll are ignored and not consumed.
        if (!IsScrollVisible) return;

        if (ev is InputEventMouseButton mb && mb.Pressed)
        {
            // Right click closes anywhere; left click closes only when the pointer is not over the
            // window host, so clicks inside the window keep it open.
            if (mb.ButtonIndex == MouseButton.Right || (mb.ButtonIndex == MouseButton.Left && (_scrollWindowHost == null || !UiInputGuard.IsHoverWithin(_scrollWindowHost))))
            {
                HideScroll();
            }
            // Consumed in all pressed cases so clicks never pass through the modal.
            _scrollOverlay?.AcceptEvent();
        }
        else if (ev is InputEventKey kb && kb.Pressed && !kb.Echo && kb.Keycode == Key.Escape)
        {
            HideScroll();
            _scrollOverlay?.AcceptEvent();
        }
    }

    /// <summary>
    /// Sets the action caption, title, timer and sub line for the current stage and primes the
    /// badge cache.
    /// </summary>
    private void UpdateBadgeTexts()
    {
        if (_currentState == null) return;
        int rem = GetCurrentRemainingSeconds();
        string formattedTime = FormatMmSs(rem);

        bool awaiting = _currentState.Stage == "awaiting_ledger";
        if (_badgeActionBtn != null)
        {
            _badgeActionBtn.SetCaption(awaiting ? "结案" : "剪影");
        }
        if (_badgeTitleLabel != null)
        {
            _badgeTitleLabel.SetContent(awaiting ? $"{_currentState.SealTitleZh} · 待结案" : $"{_currentState.SealTitleZh} · 追凶倒计时");
        }

        _lastBadgeRenderedSec = rem;
        UpdateBadgeTimerText(rem, formattedTime);

        if (_badgeSubLabel != null)
        {
            // Stage-specific hint; any stage other than the two named falls back to the re-view
            // hint.
            string sub = _currentState.Stage switch
            {
                "boss_spawned" => $"速往 {_currentState.BossMapNameZh}({_currentState.BossX},{_currentState.BossY}) 缉拿",
                "awaiting_ledger" => "钦犯已伏诛 · 点击打开【阴阳双册】结案",
                _ => "点击随时重看纯黑剪影"
            };
            _badgeSubLabel.SetContent(sub);
        }
    }

    private void UpdateBadgeTimerText(int rem, string formatted)
    {
        if (_badgeTimerLabel == null || _currentState == null) return;
        // Red at or below 120 seconds unless awaiting_ledger, gold otherwise.
        int timerColor = (_currentState.Stage != "awaiting_ledger" && rem <= UrgentSecondsThreshold) ? 0xF81D1D : 0xFFD966;
        _badgeTimerLabel.SetContent(OfficialSkinPresets.WrapColor(timerColor, BuildBadgeLine(rem, formatted), "#D"));
    }

    private void UpdateScrollTimerText(int rem, string formatted)
    {
        if (_scrollTimerLabel == null) return;
        // With null state the stage comparison is still true, so the color depends only on the
        // seconds.
        int timerColor = (_currentState?.Stage != "awaiting_ledger" && rem <= UrgentSecondsThreshold) ? 0xF81D1D : 0xFFD966;
        _scrollTimerLabel.SetContent(OfficialSkinPresets.WrapColor(timerColor, BuildScrollTimerText(rem, formatted), "#D"));
    }

    /// <summary>
    /// Right-aligns the badge 8 from the edge, at GAME_W − 288, and stacks it 8 below the quest
    /// tracker's bottom offset, or below 584 when the tracker is absent.
    /// </summary>
    private void UpdateBadgePosition()
    {
        if (_badgePanel == null || !GodotObject.IsInstanceValid(_badgePanel)) return;

        int panelW = 280;
        int panelH = 104;
        int margin = 8;
        int x = UIManager.GAME_W - panelW - margin;

        Control quest = _parentLayer.GetNodeOrNull<Control>("B1QuestTracker");
        int active_bottom = quest != null ? Mathf.RoundToInt(quest.OffsetBottom) : 584;
        int y = active_bottom + margin;

        // Example with GAME_H 720: maxBottom is 624; a tracker bottom of 584 gives y 592, and 592
        // + 104 = 696 exceeds 624, so the badge moves.
        int maxBottom = UIManager.GAME_H - 96;
        if (y + panelH > maxBottom)
        {
            // Moves the badge left of the tracker at y 50; with no tracker x becomes GAME_W − 208
            // − 290 = GAME_W − 498.
            x = (quest != null ? Mathf.RoundToInt(quest.OffsetLeft) : UIManager.GAME_W - margin - 200) - panelW - 10;
            y = 50;
        }

        // 仅在坐标变化时刷新位置
        if (_lastBadgeX == x && _lastBadgeY == y) return;
        _lastBadgeX = x;
        _lastBadgeY = y;

        OfficialSkinPresets.ApplyBox(_badgePanel, x, y, panelW, panelH);
    }

    /// <summary>
    /// The dark-mine count shows the pity threshold clamped to at least 1, so a zero threshold
    /// displays as /1.
    /// </summary>
    private string BuildBadgeLine(int rem, string formatted)
    {
        if (_currentState == null) return "倒计时 " + formatted;
        return _currentState.Stage switch
        {
            "boss_spawned" => $"真凶已现形 | 剩余 {formatted}",
            "awaiting_ledger" => "阴阳双册待决",
            _ => $"剩余 {formatted} | 暗雷 {_currentState.DarkMineBattleCount}/{Math.Max(1, _currentState.PityThreshold)}",
        };
    }

    /// <summary>
    /// awaiting_ledger shows a fixed text; otherwise the prefix switches at the 120-second
    /// threshold.
    /// </summary>
    private string BuildScrollTimerText(int rem, string formatted)
    {
        if (_currentState?.Stage == "awaiting_ledger") return "待结案";
        if (rem > UrgentSecondsThreshold) return $"剩余 {formatted}";
        return $"告急 {formatted}";
    }

    /// <summary>
    /// The default arm covers clue_hunt and every other stage string; the threshold is clamped to
    /// at least 1 as on the badge.
    /// </summary>
    private static string BuildStageProgressText(global::Lordemex.SharedLogic.Network.Dto.Game.SilhouetteHuntStatePushDto dto)
    {
        return dto.Stage switch
        {
            "boss_spawned" => $"第三环节：钦犯恶灵已现形于【{dto.BossMapNameZh} ({dto.BossX},{dto.BossY})】，请前往迎战擒凶！",
            "awaiting_ledger" => "钦犯恶灵已被击败，请立即打开【阴阳双册】选择结案方式！",
            _ => $"第二环节暗雷追凶：已清扫 {dto.DarkMineBattleCount} / {Math.Max(1, dto.PityThreshold)} 场暗雷（保底必遇该剪影皮囊）。",
        };
    }

    /// <summary>
    /// Example: 125 gives 02:05; minutes are not wrapped, so 3600 gives 60:00, and negative input
    /// gives 00:00.
    /// </summary>
    private static string FormatMmSs(int totalSeconds)
    {
        int safe = Math.Max(0, totalSeconds);
        int m = safe / SecondsPerMinute;
        int s = safe % SecondsPerMinute;
        return $"{m:D2}:{s:D2}";
    }

    // ----------------------------------------------------
    // 官方 Kit 浅色行卡片
    // ----------------------------------------------------
    private static OfficialNineSlice CreateLightRowCard(Node parent, string name, float x, float y, float w, float h)
    {
        var panel = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        panel.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
        panel.StretchFlag = 3;
        panel.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        panel.AlphaByte = OpaqueAlphaByte;
        panel.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(panel, x, y, w, h);
        panel.RefreshVisual();
        return panel;
    }

    /// <summary>
    /// Fixed 2 high, matching the two 2-unit divider terms in the windowH sum.
    /// </summary>
    private static void CreateGoldDivider(Node parent, string name, float x, float y, float w)
    {
        var divider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        divider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        divider.StretchFlag = 1;
        divider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        divider.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(divider, x, y, w, 2f);
        divider.RefreshVisual();
    }

    /// <summary>
    /// Applies the gold preset, caption and box, and forwards the button's Activated event to
    /// onActivated.
    /// </summary>
    private static OfficialButton CreateGoldButton(Node parent, string name, string caption, float x, float y, float w, float h, Action onActivated)
    {
        var button = OfficialSkinPresets.EnsureKitChild<OfficialButton>(parent, name, "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.StylePresetButton(button, "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228", OfficialSkinPresets.GoldButtonPatch, false);
        button.CaptionText = caption;
        OfficialSkinPresets.ApplyBox(button, x, y, w, h);
        button.Activated += () => onActivated();
        return button;
    }
}
