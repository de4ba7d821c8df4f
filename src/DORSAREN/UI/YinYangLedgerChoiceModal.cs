/*
 * Shows a two-card choice window between a yang ledger and a yin ledger, and sends the player's
 * pick to a caller-supplied callback. Open takes either a server push or prepared data, builds the
 * Godot node tree once through EnsureBuilt, fills it through BindData and shows it. A card button
 * calls SubmitChoice, which locks the window, plays the selection animation and invokes the choose
 * callback with the entry id and choice key. The caller must then pass the outcome to
 * HandleChooseResult. A failure unlocks the window for a retry; a success spawns a self-freeing
 * seal echo and a toast, then hides the window. Every defer or close path ends in CloseInternal,
 * and the _submitting flag gates submits, hovers and deferrals.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.UI;

/// <summary>
///   阴阳双册结案抉择 Modal：
///   · 双卡呈现阳册 / 阴册及各自的奖励预览
///   · 点选后朱印落下、英雄章绽放、窗口抖动
///   · 结案成功后屏中央红戳回响
/// </summary>
public sealed class YinYangLedgerChoiceModal : IDisposable
{
    /// <summary>
    /// The canvas layer is added under this node, and its scene tree also hosts the confirmation
    /// echo.
    /// </summary>
    private readonly Node _parentLayer;
    /// <summary>
    /// Used whenever Open gets no override; it receives the entry id first, then the choice key.
    /// </summary>
    private readonly Action<string, string> _defaultOnChoose;

    /// <summary>
    /// Every node field stays null until EnsureBuilt runs; EnsureBuilt builds again if the overlay
    /// has been freed.
    /// </summary>
    private CanvasLayer? _layer;
    private Control? _overlay;
    private OfficialNineSlice? _scrim;
    private OfficialNineSlice? _windowHost;
    private OfficialRichText? _windowTitleLabel;
    private OfficialRichText? _headlineLabel;
    private OfficialRichText? _subtitleLabel;
    private OfficialRichText? _statusBannerLabel;

    /// <summary>
    /// These per-side references are filled through BuildOptionCard's out parameters.
    /// ApplyChoiceSelectionVisual and ResetCardVisualState then pair them by side.
    /// </summary>
    private OfficialNineSlice? _yangCard;
    private OfficialNineSlice? _yangSelectFrame;
    private OfficialNineSlice? _yangStampBadge;
    private OfficialRichText? _yangTitleLabel;
    private OfficialRichText? _yangBadgeLabel;
    private OfficialRichText? _yangDescLabel;
    private OfficialRichText? _yangRewardsLabel;
    private OfficialButton? _yangButton;

    private OfficialNineSlice? _yinCard;
    private OfficialNineSlice? _yinSelectFrame;
    private OfficialNineSlice? _yinStampBadge;
    private OfficialRichText? _yinTitleLabel;
    private OfficialRichText? _yinBadgeLabel;
    private OfficialRichText? _yinDescLabel;
    private OfficialRichText? _yinRewardsLabel;
    private OfficialButton? _yinButton;

    /// <summary>
    /// Shared by the footer hint, the in-flight message, failure errors and the chrome-close
    /// refusal, so each write replaces the previous text.
    /// </summary>
    private OfficialRichText? _feedbackLabel;
    private OfficialButton? _hideTempButton;
    private OfficialButton? _closeChromeButton;

    /// <summary>阳册 / 阴册的大徽章英雄章（点选时呈现）。</summary>
    private Control? _yangHeroSeal;

    /// <summary>
    /// The yin counterpart is assigned directly inside BuildOptionCard rather than through an out
    /// parameter.
    /// </summary>
    private Control? _yinHeroSeal;

    /// <summary>窗口基准坐标，用于严丝合缝的抖动动画。</summary>
    private Vector2 _windowBasePos = Vector2.Zero;

    /// <summary>
    /// Holds the data bound by the latest Open; it is null before the first Open and after Dispose,
    /// and SubmitChoice and the close handlers do nothing while it is null.
    /// </summary>
    private YinYangLedgerModalData? _current;
    /// <summary>
    /// Per-open callbacks; CloseInternal clears _onDeferred and _onClosed, so each fires at most
    /// once per open.
    /// </summary>
    private Action<string, string>? _activeOnChoose;
    private Action? _onDeferred;
    private Action? _onClosed;
    /// <summary>
    /// Set by SubmitChoice and cleared by a failed result, by CloseInternal or by the next Open.
    /// While it is set, repeat submits, hover effects, deferral and chrome close are ignored.
    /// </summary>
    private bool _submitting;

    /// <summary>
    /// The panel size also drives the fallback screen size when UIManager reports no game size: 740
    /// + 190 = 930 wide.
    /// </summary>
    private static float ModalWidth => 740f;

    /// <summary>
    /// The fallback screen height is then 464 + 112 = 576.
    /// </summary>
    private static float ModalHeight => 464f;

    /// <summary>
    /// Only stores references; no nodes exist until the first Open.
    /// </summary>
    public YinYangLedgerChoiceModal(Node parentLayer, Action<string, string> onChoose)
    {
        _parentLayer = parentLayer;
        _defaultOnChoose = onChoose;
        _activeOnChoose = onChoose;
    }

    /// <summary>
    /// False before the first Open, after Dispose, and whenever CloseInternal has hidden the
    /// overlay; the input handler uses it as its guard.
    /// </summary>
    public bool IsVisible =>
        _overlay != null && GodotObject.IsInstanceValid(_overlay) && _overlay.Visible;

    /// <summary>
    /// Converts a server push into modal data, filling blank fields with fixed text, then opens
    /// with the default callback. A null push is ignored.
    /// </summary>
    public void Open(YinYangLedgerOpenPushDto dto)
    {
        if (dto == null)
        {
            return;
        }

        // The "0.#" format keeps at most one decimal, e.g. 12.34 s shows as "12.3" and 30 s as
        // "30".
        var status = dto.SpeedBonusQualified
            ? $"极速破案达成（{dto.ElapsedSeconds:0.#}s / {dto.SpeedLimitSeconds:0.#}s）：额外获赠【{dto.SpeedBonusItemNameZh}】！"
            : $"本次耗时 {dto.ElapsedSeconds:0.#}s（极速限时 {dto.SpeedLimitSeconds:0.#}s）：二选一后仍可稳定领奖。";

        // A null HuntId becomes an empty entry id. AllowHideTemp is true and AllowClose is false,
        // so the chrome close, right-click and Escape all take the deferral path.
        var modalData = new YinYangLedgerModalData
        {
            EntryId = dto.HuntId ?? string.Empty,
            WindowTitleZh = string.IsNullOrWhiteSpace(dto.SealTitleZh)
                ? "阴阳双册 · 鬼差结案"
                : "阴阳双册 · " + dto.SealTitleZh,
            HeadlineZh = string.IsNullOrWhiteSpace(dto.TitleZh) ? "阴 阳 双 册 · 择 一 结 案" : dto.TitleZh,
            SubtitleZh = string.IsNullOrWhiteSpace(dto.SubtitleZh)
                ? $"[{dto.SealTitleZh}] 已集齐残卷并镇伏主魂，请裁定呈递文书。"
                : dto.SubtitleZh,
            StatusHeaderZh = status,
            StatusHighlightGold = dto.SpeedBonusQualified,
            FooterHintZh = "若行囊空位不足，可暂先收起本册，清理后再点右侧徽章结案。",
            AllowHideTemp = true,
            AllowClose = false,
            HideTempCaptionZh = "暂先收起（清理行囊后点右侧徽章结案）",
            YangOption = MapOption(dto.YangOption, "yang", "阳册 · 官文实录", "正统功德"),
            YinOption = MapOption(dto.YinOption, "yin", "阴册 · 兰台朱批", "鬼道秘辛"),
        };

        // No deferral or close callback is passed, so on this path deferring or closing only hides
        // the window.
        Open(modalData, _defaultOnChoose, null, null);
    }

    /// <summary>
    /// May be called again while the window is open: it replaces the data and callbacks, clears any
    /// pending submit and rebinds. Null data is ignored and leaves the previous state untouched.
    /// </summary>
    public void Open(
        YinYangLedgerModalData data,
        Action<string, string>? onChooseOverride = null,
        Action? onDeferred = null,
        Action? onClosed = null)
    {
        if (data == null)
        {
            return;
        }

        _current = data;
        // A null override falls back to the constructor callback, so a previous override does not
        // carry over.
        _activeOnChoose = onChooseOverride ?? _defaultOnChoose;
        _onDeferred = onDeferred;
        _onClosed = onClosed;
        // Cleared so an unanswered submit from an earlier open cannot keep the new window locked.
        _submitting = false;
        // Building must come before binding, because BindData writes through null-conditional
        // calls that would silently skip unbuilt labels.
        EnsureBuilt();
        BindData(data);

        if (_layer != null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.Visible = true;
        }

        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
        {
            _overlay.Visible = true;
        }

        // Clears any stamp, hero seal or dimming left over from a previous choice before the
        // window is used again.
        ResetCardVisualState();
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
    }

    /// <summary>
    /// Adapts a server response. A failure uses the server reason or fixed retry text. A success
    /// without a summary names the ledger, where a choice of "yin" (any case) reads as the yin
    /// ledger and anything else, including null, as the yang ledger.
    /// </summary>
    public void HandleChooseResult(YinYangLedgerChooseResponseDto resp)
    {
        if (resp == null)
        {
            return;
        }

        if (!resp.Success)
        {
            HandleChooseResult(false, string.IsNullOrWhiteSpace(resp.Reason) ? "结案失败，请稍后重试。" : resp.Reason,
                resp.Choice);
            return;
        }

        var msg = string.IsNullOrWhiteSpace(resp.SummaryToastZh)
            ? "已录【" + (string.Equals(resp.Choice, "yin", StringComparison.OrdinalIgnoreCase) ? "阴册" : "阳册") + "】。"
            : resp.SummaryToastZh;
        HandleChooseResult(true, msg, resp.Choice);
    }

    /// <summary>
    /// On failure the window stays open: buttons re-enable, visuals reset and the error shows in
    /// the feedback label. On success a sound plays, the seal echo and a 3.6 s toast appear, and
    /// the window hides.
    /// </summary>
    public void HandleChooseResult(bool success, string summaryOrError, string? choiceKey = null)
    {
        if (!success)
        {
            _submitting = false;
            SetButtonsDisabled(false);
            ResetCardVisualState();
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
            var err = string.IsNullOrWhiteSpace(summaryOrError) ? "呈递未成，请检查条件后重试。" : summaryOrError;
            _feedbackLabel?.SetContent(OfficialSkinPresets.WrapColor(0xF81D1D, err, "#D"));
            return;
        }

        SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
        var toastMsg = string.IsNullOrWhiteSpace(summaryOrError)
            ? "已录【" + (string.Equals(choiceKey, "yin", StringComparison.OrdinalIgnoreCase) ? "阴册" : "阳册") + "】结案。"
            : summaryOrError;
        // The echo goes on its own layer under the scene root, so it outlives the hidden modal. If
        // the parent node is not in a tree, GetTree returns null and the echo is skipped.
        SpawnConfirmationSealEcho(_parentLayer.GetTree(), choiceKey, toastMsg);
        ToastManager.Instance?.ShowToast("阴阳双册", toastMsg, 3.6f, 0.4f, false);
        // notifyClose is false, so a successful choice never fires _onClosed; the stored callbacks
        // are still cleared.
        CloseInternal(notifyClose: false);
    }

    /// <summary>
    /// The public close path; it fires _onClosed at most once, then clears it.
    /// </summary>
    public void Close()
    {
        CloseInternal(notifyClose: true);
    }

    /// <summary>
    /// Freeing the canvas layer queues every child node for freeing with it. Because _overlay
    /// becomes null, a later Open rebuilds the tree and reassigns every node field. _onClosed is
    /// not invoked here.
    /// </summary>
    public void Dispose()
    {
        _current = null;
        _onDeferred = null;
        _onClosed = null;
        if (_layer != null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.QueueFree();
        }

        _layer = null;
        _overlay = null;
        _scrim = null;
        _windowHost = null;
        _hideTempButton = null;
        _closeChromeButton = null;
    }

    // ============================================================
    //  通用图层管理
    // ============================================================
    private void EnsureBuilt()
    {
        // This check makes building idempotent; it also triggers a rebuild when the overlay was
        // freed from outside.
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
        {
            return;
        }

        // Godot's GAME_W/GAME_H are used only when positive, otherwise the modal size plus a
        // margin.
        var gameW = UIManager.GAME_W > 0 ? UIManager.GAME_W : ModalWidth + 190f;
        var gameH = UIManager.GAME_H > 0 ? UIManager.GAME_H : ModalHeight + 112f;

        // The layer starts hidden, and Open shows it. The echo uses Layer 122, so it draws above
        // this modal.
        _layer = new CanvasLayer
        {
            Name = "YinYangLedgerCanvasLayer",
            Layer = 92,
            Visible = false,
        };
        _parentLayer.AddChild(_layer);

        // The full-screen overlay stops mouse events from reaching the game below. Overlay and
        // scrim both route GuiInput to OnOverlayOrScrimInput.
        _overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _overlay.Name = "YinYangLedgerOverlay";
        _overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        _overlay.FocusMode = Control.FocusModeEnum.All;
        OfficialSkinPresets.ApplyBox(_overlay, 0f, 0f, gameW, gameH);
        _overlay.GuiInput += OnOverlayOrScrimInput;
        _layer.AddChild(_overlay);

        // A full-screen dimming nine-slice at alpha 190 of 255 that also blocks input.
        _scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay,
            "LedgerScrim",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _scrim.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _scrim.StretchFlag = 3;
        _scrim.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _scrim.AlphaByte = 190;
        _scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_scrim, 0f, 0f, gameW, gameH);
        _scrim.RefreshVisual();
        _scrim.GuiInput += OnOverlayOrScrimInput;

        // Centers the panel. For example, on a 1280×720 screen the panel sits at x = (1280 − 740)
        // / 2 = 270 and y = (720 − 464) / 2 = 128.
        var panelW = ModalWidth;
        var panelH = ModalHeight;
        var panelX = Mathf.Round((gameW - panelW) * 0.5f);
        var panelY = Mathf.Round((gameH - panelH) * 0.5f);

        _windowHost = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay,
            "LedgerWindowHost",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _windowHost.AlphaByte = 255;
        _windowHost.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_windowHost, panelX, panelY, panelW, panelH);
        _windowHost.RefreshVisual();

        // The chrome adds the title label, returned through out, and a close button that calls
        // OnChromeCloseRequested.
        OfficialModalHelper.BuildWindowChrome(
            _windowHost,
            panelW,
            panelH,
            "阴阳双册 · 仪式抉择",
            OnChromeCloseRequested,
            out _windowTitleLabel,
            192f);
        // Looked up by node name; if no child has that name this stays null and BindData skips the
        // button.
        _closeChromeButton = _windowHost.GetNodeOrNull<OfficialButton>("WindowCloseBtn");

        // Content spans 740 − 2×24 = 692 px and starts 39 px down, below the chrome.
        const float padX = 24f;
        var innerW = panelW - padX * 2f;
        var y = 39f;

        // ---------------- 头部 · 三行信息窗 ----------------
        const float headerH = 76f;
        // The header inset holds three 24 px rows at y 4, 28 and 52, filling its 76 px height.
        var headerInset = OfficialModalHelper.CreateDarkInset(_windowHost, "LedgerHeaderInset", padX, y, innerW, headerH);
        const float headerPadX = 10f;
        var headerContentW = innerW - headerPadX * 2f;

        _headlineLabel = OfficialModalHelper.CreateRichLabel(
            headerInset,
            "LedgerHeadline",
            headerPadX,
            4f,
            headerContentW,
            24f,
            string.Empty,
            18,
            1,
            true,
            0xFFD966,
            1);
        // Ignore lets clicks pass through the text to the nodes underneath.
        _headlineLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        _subtitleLabel = OfficialModalHelper.CreateRichLabel(
            headerInset,
            "LedgerSubtitle",
            headerPadX,
            28f,
            headerContentW,
            24f,
            string.Empty,
            16,
            1,
            true,
            0xF5EED8,
            1);
        _subtitleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        _statusBannerLabel = OfficialModalHelper.CreateRichLabel(
            headerInset,
            "LedgerStatusBanner",
            headerPadX,
            52f,
            headerContentW,
            24f,
            string.Empty,
            16,
            1,
            true,
            0xFFD966,
            1);
        _statusBannerLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // y = 39 + 76 + 6 = 121 for the 2 px divider, then 129 for the top of the cards.
        y += headerH + 6f;
        CreateGoldDivider(_windowHost, "TopGoldDivider", padX, y, innerW);
        y += 8f;

        // ---------------- 双卡 · 阳册 / 阴册 ----------------
        const float columnGap = 12f;
        // Card width = floor((692 − 12) / 2) = 340. Despite its name, cardsBottom is the card
        // height: 464 − 129 − 74 − 6 = 255.
        var cardW = Mathf.Floor((innerW - columnGap) * 0.5f);
        const float footerReserve = 74f;
        var cardsTop = y;
        var cardsBottom = panelH - cardsTop - footerReserve - 6f;
        var cardH = cardsBottom;

        // The yang card sits at x 24; the yin card sits at 24 + 340 + 12 = 376 and ends at 716,
        // matching the right padding.
        BuildOptionCard(
            _windowHost,
            "Yang",
            padX,
            cardsTop,
            cardW,
            cardH,
            isYinSide: false,
            out _yangCard,
            out _yangSelectFrame,
            out _yangStampBadge,
            out _yangTitleLabel,
            out _yangBadgeLabel,
            out _yangDescLabel,
            out _yangRewardsLabel,
            out _yangButton);
        BuildOptionCard(
            _windowHost,
            "Yin",
            padX + cardW + columnGap,
            cardsTop,
            cardW,
            cardH,
            isYinSide: true,
            out _yinCard,
            out _yinSelectFrame,
            out _yinStampBadge,
            out _yinTitleLabel,
            out _yinBadgeLabel,
            out _yinDescLabel,
            out _yinRewardsLabel,
            out _yinButton);

        // ---------------- 底部提示 + 暂缓按钮 ----------------
        const float footerHintH = 24f;
        // The footer starts at 129 + 255 + 6 = 390. The feedback row is 24 px, and the deferral
        // button sits at 390 + 24 + 4 = 418 with a height of 28, ending at 446 inside the 464 px
        // panel.
        var footerHintTop = cardsTop + cardH + 6f;

        _feedbackLabel = OfficialModalHelper.CreateRichLabel(
            _windowHost,
            "LedgerFeedback",
            padX,
            footerHintTop,
            innerW,
            footerHintH,
            string.Empty,
            16,
            1,
            true,
            0xFFD966,
            1);
        _feedbackLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // Width = min(692, 340) = 340, centered at x = (740 − 340) / 2 = 200.
        var hideTempW = Mathf.Min(innerW, 340f);
        var hideTempX = Mathf.Round((panelW - hideTempW) * 0.5f);
        var hideTempY = footerHintTop + footerHintH + 4f;

        // The caption set here is replaced in BindData; a click goes to OnDeferredClicked.
        _hideTempButton = OfficialModalHelper.CreatePresetButton(
            _windowHost,
            "HideTempButton",
            "暂先收起（清理行囊后点右侧徽章结案）",
            hideTempX,
            hideTempY,
            hideTempW,
            28f,
            OnDeferredClicked,
            false);
    }

    // ---------------------------------------------------------------
    //  建一张阳/阴 option 卡（差异化皮肤 + 朱印 + 英雄章等细节）
    // ---------------------------------------------------------------
    private void BuildOptionCard(
        Node parent,
        string namePrefix,
        float x,
        float y,
        float w,
        float h,
        bool isYinSide,
        out OfficialNineSlice cardOut,
        out OfficialNineSlice selectFrameOut,
        out OfficialNineSlice stampBadgeOut,
        out OfficialRichText? titleLabel,
        out OfficialRichText? badgeLabel,
        out OfficialRichText? descLabel,
        out OfficialRichText? rewardsLabel,
        out OfficialButton? chooseBtn)
    {
        // Builds one card's subtree. The name prefix keeps the two cards' node names apart. Nodes
        // come back through out parameters, the hero seal is stored in its field, and the button
        // submits this side through SubmitChoice.
        var card = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent,
            namePrefix + "LedgerCard",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        // The skin and patch margins differ by side, so the two cards look different at the same
        // size.
        card.FramePaths = OfficialSkinPresets.Frames(isYinSide
            ? "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"
            : "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
        card.StretchFlag = 3;
        card.PatchMargins = isYinSide
            ? OfficialSkinPresets.DarkInsetPanelPatch
            : OfficialSkinPresets.LightPanelPatch;
        card.BlockInput = true;
        OfficialSkinPresets.ApplyBox(card, x, y, w, h);
        card.RefreshVisual();
        cardOut = card;

        // 选中态描边层
        var selectFrame = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(card,
            namePrefix + "SelectFrame",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        selectFrame.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012");
        selectFrame.StretchFlag = 3;
        selectFrame.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
        selectFrame.TintRgb = isYinSide
            ? 0xF81D1D
            : 0xA65200;
        selectFrame.AlphaByte = 85;
        selectFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(selectFrame, 0f, 0f, w, h);
        selectFrame.RefreshVisual();
        selectFrameOut = selectFrame;

        const float contentPad = 10f;
        // With a 340 px card, the content width is 340 − 20 = 320.
        var contentW = w - contentPad * 2f;

        var titleColor = isYinSide ? 0xF5EED8 : 0x121423;
        var accentColor = isYinSide ? 0xFFD966 : 0x5C3A1E;
        var textBrushRgb = isYinSide ? 0xF81D1D : 0xA65200;
        var hPosPreset = isYinSide ? 1 : 0;

        // 大徽章带来的宽度压力由 Title 让出 108 px 给徽章，二者仍视觉对称
        const float badgeMinW = 108f;
        // The title gets 320 − 108 − 6 = 206 px. The badge then starts at 10 + 206 + 6 = 222 and
        // ends at 330, leaving the 10 px right padding.
        var titleW = contentW - badgeMinW - 6f;
        titleLabel = OfficialModalHelper.CreateRichLabel(
            card,
            namePrefix + "Title",
            contentPad,
            contentPad,
            titleW,
            24f,
            string.Empty,
            18,
            0,
            true,
            accentColor,
            hPosPreset);
        titleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 标题右侧的徽章底条
        var badgeBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(card,
            namePrefix + "BadgeBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        badgeBg.FramePaths = isYinSide
            ? OfficialSkinPresets.Frames("res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328")
            : OfficialSkinPresets.Frames("res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
        badgeBg.StretchFlag = 3;
        badgeBg.PatchMargins = isYinSide
            ? OfficialSkinPresets.DarkInsetBarPatch
            : OfficialSkinPresets.LightSilverSlotBarPatch;
        badgeBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(badgeBg, contentPad + titleW + 6f, contentPad, badgeMinW, 24f);
        badgeBg.RefreshVisual();

        badgeLabel = OfficialModalHelper.CreateRichLabel(
            badgeBg,
            namePrefix + "Badge",
            4f,
            0f,
            badgeMinW - 8f,
            24f,
            string.Empty,
            16,
            1,
            true,
            textBrushRgb,
            hPosPreset);
        badgeLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // The divider sits at 10 + 24 + 4 = 38, the description at 38 + 2 + 6 = 46, and the
        // description plus a 4 px gap ends at 46 + 64 + 4 = 114.
        var bodyDividerY = contentPad + 24f + 4f;
        CreateGoldDivider(card, namePrefix + "Divider", contentPad, bodyDividerY, contentW);

        // 描述区：固定高度 64
        var descY = bodyDividerY + 2f + 6f;
        const float descH = 64f;
        descLabel = OfficialModalHelper.CreateRichLabel(
            card,
            namePrefix + "Desc",
            contentPad,
            descY,
            contentW,
            descH,
            string.Empty,
            16,
            0,
            false,
            titleColor,
            hPosPreset);
        descLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 奖励档 · 剩余高度分配
        var descBottom = descY + descH + 4f;
        const float buttonH = 32f;
        // availableH is the button's top edge: 255 − 10 − 32 = 213. The rewards box then gets
        // max(60, 213 − 114 − 6) = 93 px; the 60 px floor keeps it readable on short cards.
        var availableH = h - contentPad - buttonH;
        var rewardsBoxH = Mathf.Max(60f, availableH - descBottom - 6f);
        var rewardsBoxY = descBottom;

        var rewardsBox = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(card,
            namePrefix + "RewardsBox",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        rewardsBox.FramePaths = isYinSide
            ? OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408")
            : OfficialSkinPresets.Frames("res://client/assets/官服原始/c5d3a7b6bca317020f69349649bea37d4344b2e01a20b3fa57f988bd97c13b32.tp@官服原始_20261027_c5:0x0000135F:1328");
        rewardsBox.StretchFlag = 3;
        rewardsBox.PatchMargins = isYinSide
            ? OfficialSkinPresets.TooltipCardPatch
            : OfficialSkinPresets.LightTextBarPatch;
        rewardsBox.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(rewardsBox,
            contentPad,
            rewardsBoxY,
            contentW,
            rewardsBoxH);
        rewardsBox.RefreshVisual();

        // The label is inset 6/4 px inside the box, so here it measures 308 × 85.
        rewardsLabel = OfficialModalHelper.CreateRichLabel(
            rewardsBox,
            namePrefix + "Rewards",
            6f,
            4f,
            contentW - 12f,
            rewardsBoxH - 8f,
            string.Empty,
            16,
            0,
            false,
            titleColor,
            hPosPreset);
        rewardsLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 右下角 · 点亮印章徽章（初始隐藏，点选后显现）
        var stampBadge = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(rewardsBox,
            namePrefix + "StampBadge",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        stampBadge.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/35f79c740bf72a68049615fa6dd2359942864bf88a76541c01067c97fe937ba6.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000008A:2816");
        stampBadge.StretchFlag = 0;
        stampBadge.MouseFilter = Control.MouseFilterEnum.Ignore;
        const float stampSize = 43.2f;
        const float stampOffsetY = 28f;
        OfficialSkinPresets.ApplyBox(stampBadge,
            contentW - stampSize - 6f,
            rewardsBoxH - stampOffsetY - 4f,
            stampSize,
            stampOffsetY);
        stampBadge.Visible = false;
        stampBadge.RefreshVisual();
        stampBadgeOut = stampBadge;

        // 卡面中央 · 英雄章（点选瞬时绽放）
        const float heroSize = 83.2f;
        // Horizontally centered and placed slightly above the vertical center: x = (340 − 83.2) /
        // 2 = 128.4 and y = (255 − 83.2) × 0.48 ≈ 82.5. The centered pivot makes the ±6° tilt and
        // the scale tween turn around its middle.
        var heroSeal = new Control
        {
            Name = namePrefix + "HeroSeal",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        OfficialSkinPresets.ApplyBox(heroSeal,
            ((w - heroSize) * 0.5f),
            (h - heroSize) * 0.48f,
            heroSize,
            heroSize);
        heroSeal.PivotOffset = OfficialSkinPresets.Vec(heroSize * 0.5f, heroSize * 0.5f);
        heroSeal.RotationDegrees = isYinSide ? 6f : -6f;
        heroSeal.Visible = false;
        card.AddChild(heroSeal);
        // Fills the seal with the verdict-seal texture when available, otherwise with the stacked
        // fallback and this two-line text.
        PopulateLedgerSealVisual(heroSeal, heroSize, isYinSide ? "朱批\n成案" : "定案\n落印");

        if (isYinSide)
        {
            _yinHeroSeal = heroSeal;
        }
        else
        {
            _yangHeroSeal = heroSeal;
        }

        // 底部抉择按钮 · 阳册用主样式，阴册用次样式
        chooseBtn = OfficialModalHelper.CreatePresetButton(
            card,
            namePrefix + "ChooseBtn",
            isYinSide ? "落 印 阴 册" : "落 印 阳 册",
            contentPad,
            availableH,
            contentW,
            buttonH,
            () => SubmitChoice(isYinSide),
            !isYinSide);

        // 鼠标悬停：描边透明度随之变化
        var capturedFrame = selectFrame;
        card.MouseEntered += () => OnOptionHovered(capturedFrame, true);
        card.MouseExited += () => OnOptionHovered(capturedFrame, false);
        chooseBtn.MouseEntered += () => OnOptionHovered(capturedFrame, true);
        chooseBtn.MouseExited += () => OnOptionHovered(capturedFrame, false);
    }

    // ---------------------------------------------------------------
    //  内容绑定
    // ---------------------------------------------------------------
    private void BindData(YinYangLedgerModalData data)
    {
        _windowTitleLabel?.SetContent(data.WindowTitleZh);
        _headlineLabel?.SetContent(data.HeadlineZh);
        _subtitleLabel?.SetContent(data.SubtitleZh);

        var statusColor = data.StatusHighlightGold
            ? 0xFFD966
            : 0xF5EED8;
        _statusBannerLabel?.SetContent(
            string.IsNullOrEmpty(data.StatusHeaderZh)
                ? string.Empty
                : OfficialSkinPresets.WrapColor(statusColor, data.StatusHeaderZh, "#D"));

        BindSide(
            data.YangOption,
            false,
            _yangTitleLabel,
            _yangBadgeLabel,
            _yangDescLabel,
            _yangRewardsLabel,
            _yangButton,
            "呈递【阳册】结案");
        BindSide(
            data.YinOption,
            true,
            _yinTitleLabel,
            _yinBadgeLabel,
            _yinDescLabel,
            _yinRewardsLabel,
            _yinButton,
            "呈递【阴册】结案");

        // Because the footer hint shares the feedback label, rebinding erases any earlier error or
        // in-flight message.
        _feedbackLabel?.SetContent(
            string.IsNullOrEmpty(data.FooterHintZh)
                ? string.Empty
                : OfficialSkinPresets.WrapColor(0xF5EED8, data.FooterHintZh, "#D"));

        if (_hideTempButton != null)
        {
            _hideTempButton.Visible = data.AllowHideTemp;
            _hideTempButton.CaptionText = string.IsNullOrWhiteSpace(data.HideTempCaptionZh)
                ? "暂先收起（清理行囊后点右侧徽章结案）"
                : data.HideTempCaptionZh;
        }

        if (_closeChromeButton != null)
        {
            // The chrome close shows and is enabled when either flag allows leaving. With neither
            // flag it is hidden, and OnChromeCloseRequested would answer only with the refusal
            // text.
            var captureAllowed = data.AllowClose || data.AllowHideTemp;
            _closeChromeButton.Visible = captureAllowed;
            _closeChromeButton.SetDisabledState(!captureAllowed);
        }

        SetButtonsDisabled(false);
        ResetCardVisualState();
    }

    /// <summary>
    /// The option is read without a null check, so callers must pass a non-null option; MapOption
    /// always creates one. A non-empty preview list yields a header plus one "· " line per
    /// non-blank entry, e.g. ["A", " ", "B"] gives the header, "· A" and "· B". A null or empty
    /// list gives the header plus a fixed generic line.
    /// </summary>
    private static void BindSide(
        YinYangLedgerModalOptionData option,
        bool isYinSide,
        OfficialRichText? titleLabel,
        OfficialRichText? badgeLabel,
        OfficialRichText? descLabel,
        OfficialRichText? rewardsLabel,
        OfficialButton? button,
        string fallbackButtonText)
    {
        titleLabel?.SetContent(option.TitleZh);
        badgeLabel?.SetContent(option.BadgeZh);
        descLabel?.SetContent(option.DescriptionZh);

        var prizeHeaderRgb = isYinSide ? 0xFFD966 : 0xA65200;
        var prizeItemRgb = isYinSide ? 0xF5EED8 : 0x5C3A1E;
        var prizeHeader = OfficialSkinPresets.WrapColor(prizeHeaderRgb, "◆ 落印可得：", "#D");

        if (option.RewardPreviewLines != null && option.RewardPreviewLines.Count > 0)
        {
            // If every entry is blank, only the header line remains, because the fixed generic
            // line is used only when the list itself is empty.
            var buffer = new List<string>(option.RewardPreviewLines.Count + 1) { prizeHeader };
            foreach (var line in option.RewardPreviewLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    buffer.Add(OfficialSkinPresets.WrapColor(prizeItemRgb, "· " + line, "#D"));
                }
            }

            rewardsLabel?.SetContent(string.Join("\n", buffer));
        }
        else
        {
            rewardsLabel?.SetContent(
                prizeHeader + "\n" +
                OfficialSkinPresets.WrapColor(prizeItemRgb, "· 依此册卷宗定格命途", "#D"));
        }

        if (button != null)
        {
            // The fallback caption appears only when the title is blank, which MapOption already
            // prevents for data built from a push.
            button.CaptionText = string.IsNullOrWhiteSpace(option.TitleZh)
                ? fallbackButtonText
                : "择此呈递 · " + option.TitleZh;
        }
    }

    // ---------------------------------------------------------------
    //  谨慎裁定 · 点卡
    // ---------------------------------------------------------------
    private void SubmitChoice(bool isYinSide)
    {
        if (_submitting || _current == null)
        {
            return;
        }

        var option = isYinSide ? _current.YinOption : _current.YangOption;
        // A blank key from the option falls back to "yin" or "yang" by side.
        var choiceKey = string.IsNullOrWhiteSpace(option.ChoiceKey) ? isYinSide ? "yin" : "yang" : option.ChoiceKey;

        _submitting = true;
        SetButtonsDisabled(true);
        ApplyChoiceSelectionVisual(isYinSide);
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand");
        _feedbackLabel?.SetContent(
            OfficialSkinPresets.WrapColor(
                0xFFD966,
                "朱笔落印中，正在呈递服务端核验…",
                "#D"));
        _activeOnChoose?.Invoke(_current.EntryId, choiceKey);
    }

    /// <summary>
    /// Skipped during a submit so the chosen/unchosen alphas set by ApplyChoiceSelectionVisual are
    /// not overwritten; a frame that was already freed is also skipped.
    /// </summary>
    private void OnOptionHovered(OfficialNineSlice frame, bool entered)
    {
        if (_submitting || !GodotObject.IsInstanceValid(frame))
        {
            return;
        }

        frame.AlphaByte = entered ? 235 : 85;
        frame.RefreshVisual();
        if (entered)
        {
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        }
    }

    // ---------------------------------------------------------------
    //  选中态 / 朱印 / 英雄章 / 抉择震动
    // ---------------------------------------------------------------
    private void ApplyChoiceSelectionVisual(bool isYinSide)
    {
        var chosenCard = isYinSide ? _yinCard : _yangCard;
        var otherCard = isYinSide ? _yangCard : _yinCard;
        var chosenFrame = isYinSide ? _yinSelectFrame : _yangSelectFrame;
        var otherFrame = isYinSide ? _yangSelectFrame : _yinSelectFrame;
        var chosenStamp = isYinSide ? _yinStampBadge : _yangStampBadge;
        var otherStamp = isYinSide ? _yangStampBadge : _yinStampBadge;

        if (chosenCard != null && GodotObject.IsInstanceValid(chosenCard))
        {
            chosenCard.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 255);
        }

        if (otherCard != null && GodotObject.IsInstanceValid(otherCard))
        {
            otherCard.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 152);
        }

        if (chosenFrame != null && GodotObject.IsInstanceValid(chosenFrame))
        {
            chosenFrame.AlphaByte = 255;
            chosenFrame.RefreshVisual();
        }

        if (otherFrame != null && GodotObject.IsInstanceValid(otherFrame))
        {
            otherFrame.AlphaByte = 40;
            otherFrame.RefreshVisual();
        }

        // 朱印：点选方落印，另一侧移除
        if (otherStamp != null && GodotObject.IsInstanceValid(otherStamp))
        {
            otherStamp.Visible = false;
        }

        if (chosenStamp != null && GodotObject.IsInstanceValid(chosenStamp))
        {
            chosenStamp.Visible = true;
            // The pivot is set from the current size so the stamp scales about its center.
            chosenStamp.PivotOffset = chosenStamp.Size * 0.5f;
            chosenStamp.Scale = OfficialSkinPresets.Vec(1.4f, 1.4f);
            chosenStamp.CreateTween()
                .TweenProperty(
                    chosenStamp,
                    "scale",
                    Vector2.One,
                    0.16f)
                .SetTrans(Tween.TransitionType.Back)
                .SetEase(Tween.EaseType.Out);
        }

        // 英雄章 · 点选绽放 + 对侧隐
        var chosenHero = isYinSide ? _yinHeroSeal : _yangHeroSeal;
        var otherHero = isYinSide ? _yangHeroSeal : _yinHeroSeal;
        if (otherHero != null && GodotObject.IsInstanceValid(otherHero))
        {
            otherHero.Visible = false;
        }

        if (chosenHero != null && GodotObject.IsInstanceValid(chosenHero))
        {
            chosenHero.Visible = true;
            chosenHero.Scale = OfficialSkinPresets.Vec(2.25f, 2.25f);
            chosenHero.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 120);
            // SetParallel runs the 0.16 s scale tween and the 0.14 s fade together instead of one
            // after the other.
            var heroTween = chosenHero.CreateTween().SetParallel(true);
            heroTween.TweenProperty(chosenHero, "scale", Vector2.One, 0.16f)
                .SetTrans(Tween.TransitionType.Quint)
                .SetEase(Tween.EaseType.Out);
            heroTween.TweenProperty(chosenHero, "modulate", OfficialKitAssets.Rgb(0xFFFFFF, 255), 0.14f);
        }

        // 提交一瞬间窗口抖动
        if (_windowHost != null && GodotObject.IsInstanceValid(_windowHost))
        {
            // The first shake records the resting position and later shakes reuse it, so a new
            // shake starting mid-shake still settles at the original spot rather than at an
            // offset.
            if (_windowBasePos == Vector2.Zero)
            {
                _windowBasePos = _windowHost.Position;
            }

            var basePos = _windowBasePos;
            // Four 35 ms steps move the window to offsets (−6, 3), (6, −2.4) and (−3, 0), then
            // back to base, about 0.14 s in total.
            const float jitterNorm = 6f;
            var tween = _windowHost.CreateTween();
            tween.TweenProperty(
                    _windowHost,
                    "position",
                    basePos + OfficialSkinPresets.Vec(-jitterNorm, jitterNorm * 0.5f),
                    0.035f);
            tween.TweenProperty(
                _windowHost,
                "position",
                basePos + OfficialSkinPresets.Vec(jitterNorm, -jitterNorm * 0.4f),
                0.035f);
            tween.TweenProperty(
                _windowHost,
                "position",
                basePos + OfficialSkinPresets.Vec(-jitterNorm * 0.5f, 0f),
                0.035f);
            tween.TweenProperty(_windowHost, "position", basePos, 0.035f);
        }
    }

    /// <summary>
    /// Restores the idle look: both cards at full opacity, both frames at alpha 85, and both stamps
    /// and hero seals hidden. Each node is checked first because it may be unbuilt or freed.
    /// </summary>
    private void ResetCardVisualState()
    {
        if (_yangCard != null && GodotObject.IsInstanceValid(_yangCard))
        {
            _yangCard.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 255);
        }

        if (_yinCard != null && GodotObject.IsInstanceValid(_yinCard))
        {
            _yinCard.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 255);
        }

        if (_yangSelectFrame != null && GodotObject.IsInstanceValid(_yangSelectFrame))
        {
            _yangSelectFrame.AlphaByte = 85;
            _yangSelectFrame.RefreshVisual();
        }

        if (_yinSelectFrame != null && GodotObject.IsInstanceValid(_yinSelectFrame))
        {
            _yinSelectFrame.AlphaByte = 85;
            _yinSelectFrame.RefreshVisual();
        }

        if (_yangStampBadge != null && GodotObject.IsInstanceValid(_yangStampBadge))
        {
            _yangStampBadge.Visible = false;
        }

        if (_yinStampBadge != null && GodotObject.IsInstanceValid(_yinStampBadge))
        {
            _yinStampBadge.Visible = false;
        }

        if (_yangHeroSeal != null && GodotObject.IsInstanceValid(_yangHeroSeal))
        {
            _yangHeroSeal.Visible = false;
        }

        if (_yinHeroSeal != null && GodotObject.IsInstanceValid(_yinHeroSeal))
        {
            _yinHeroSeal.Visible = false;
        }
    }

    // ---------------------------------------------------------------
    //  「确认结案」· 红戳回响
    // ---------------------------------------------------------------
    private static ImageTexture? TryGetVerdictSealTexture()
    {
        const string fixedClassicPath = "res://client/assets/经典风格/aigc_phase25/yinyang_verdict_seal.png";
        if (!OfficialUiTextureLoader.HasClassicPackAsset("经典风格/aigc_phase25/yinyang_verdict_seal.png") &&
            !Godot.FileAccess.FileExists(fixedClassicPath))
        {
            return null;
        }

        var verdictSeal = OfficialUiTextureLoader.LoadClassicWas(fixedClassicPath);
        return verdictSeal.Valid && !verdictSeal.IsFallback && verdictSeal.Frames.GetLength(0) > 0 &&
               verdictSeal.Frames.GetLength(1) > 0
            ? verdictSeal.Frames[0, 0]
            : null;
    }

    // ---------------------------------------------------------------
    //  朱印章构件 · HeroSeal / 落印 / 回响共享
    //  优先使用经典包中的朱印 PNG，缺失时以九宫格拼出印章。
    // ---------------------------------------------------------------
    private static void PopulateLedgerSealVisual(Control host, float sealSize, string fallbackSealText)
    {
        var classicSeal = TryGetVerdictSealTexture();
        if (classicSeal != null)
        {
            var classicSealImage = ClassicImage.Of(
                classicSeal,
                true);
            classicSealImage.Name = "VerdictSealImage";
            classicSealImage.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            classicSealImage.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            classicSealImage.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(classicSealImage, 0f, 0f, sealSize, sealSize);
            host.AddChild(classicSealImage);
            return;
        }

        // The shadow is offset 6 px and added before the body, so it draws beneath it as a drop
        // shadow.
        var shadow = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(host,
            "SealShadow",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        shadow.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        shadow.StretchFlag = 3;
        shadow.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        shadow.AlphaByte = 190;
        shadow.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(shadow, 6f, 6f, sealSize, sealSize);
        shadow.RefreshVisual();

        var body = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(host,
            "SealBody",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        body.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/46a964c0369a834ffc2780b3963ef7eb8da10bc9433d49697220795b192d24e9.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000115:6032");
        body.StretchFlag = 3;
        body.PatchMargins = OfficialSkinPresets.RedClaimButtonPatch;
        body.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(body, 0f, 0f, sealSize, sealSize);
        body.RefreshVisual();

        // The rim and the text are inset 6 px on every side; for an 83.2 px hero seal they measure
        // 71.2 px.
        var rim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(body,
            "SealRim",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        rim.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
        rim.StretchFlag = 3;
        rim.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        rim.AlphaByte = 225;
        rim.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(rim, 6f, 6f, sealSize - 12f, sealSize - 12f);
        rim.RefreshVisual();

        var word = OfficialModalHelper.CreateRichLabel(
            body,
            "SealWord",
            6f,
            6f,
            sealSize - 12f,
            sealSize - 12f,
            fallbackSealText,
            24,
            1,
            false,
            0xFFFFFF,
            2);
        word.EdgeColorRgb = 0xF81D1D;
        word.VerticalBoundAlign = 1;
        word.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Static, so it works from the scene tree alone. It returns early without a valid root. When
    /// the visible rect is empty, it falls back to GAME_W/GAME_H for the screen size.
    /// </summary>
    private static void SpawnConfirmationSealEcho(SceneTree? tree, string? choiceKey, string summaryMsg)
    {
        if (tree?.Root == null || !GodotObject.IsInstanceValid(tree.Root))
        {
            return;
        }

        var rootSize = tree.Root.GetVisibleRect().Size;
        if (rootSize.X <= 0f || rootSize.Y <= 0f)
        {
            rootSize = OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        }

        // Any key other than "yin" (case-insensitive), including null, gets the yang wording.
        var isYin = string.Equals(choiceKey, "yin", StringComparison.OrdinalIgnoreCase);
        var typeText = isYin ? "阴册朱批 · 落印成案" : "阳册官文 · 铁卷定案";
        var echoLayer = new CanvasLayer
        {
            Name = "LedgerSealConfirmLayer",
            Layer = 122,
        };
        tree.Root.AddChild(echoLayer);

        const float stageW = 378f;
        const float stageH = 185.6f;

        var echoRoot = new Control
        {
            Name = "LedgerConfirmStage",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Centered horizontally and set a little above the middle: on 1280×720 that is x = (1280 −
        // 378) / 2 = 451 and y = (720 − 185.6) × 0.44 ≈ 235.1.
        OfficialSkinPresets.ApplyBox(echoRoot,
            (rootSize.X - stageW) * 0.5f,
            (rootSize.Y - stageH) * 0.44f,
            stageW,
            stageH);
        // The stage starts at 2.1× and shrinks toward a pivot just above its center, giving a
        // stamp-down effect.
        echoRoot.PivotOffset = OfficialSkinPresets.Vec(stageW * 0.5f, stageH * 0.42f);
        echoRoot.Scale = OfficialSkinPresets.Vec(2.1f, 2.1f);
        echoLayer.AddChild(echoRoot);

        const float sealSize = 121.6f;
        var sealHolder = new Control
        {
            Name = "SealHolder",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        OfficialSkinPresets.ApplyBox(sealHolder,
            (stageW - sealSize) * 0.5f,
            6f,
            sealSize,
            sealSize);
        sealHolder.RotationDegrees = isYin ? 5f : -5f;
        sealHolder.PivotOffset = OfficialSkinPresets.Vec(sealSize * 0.5f, sealSize * 0.5f);
        echoRoot.AddChild(sealHolder);
        PopulateLedgerSealVisual(sealHolder, sealSize, isYin ? "朱批\n成案" : "官文\n定案");

        // The plaque sits below the 121.6 px seal at y 131.6 and is 48 px tall, ending at 179.6
        // inside the 185.6 px stage.
        var plaqueY = sealSize + 10f;
        const float plaqueH = 48f;
        var plaque = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(echoRoot,
            "LedgerEchoPlaque",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        plaque.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
        plaque.StretchFlag = 3;
        plaque.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        plaque.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(plaque, 0f, plaqueY, stageW, plaqueH);
        plaque.RefreshVisual();

        // The caption is the colored ledger-type label followed by the summary message.
        var caption = OfficialModalHelper.CreateRichLabel(
            plaque,
            "LedgerEchoText",
            16f,
            6f,
            stageW - 32f,
            plaqueH - 12f,
            OfficialSkinPresets.WrapColor(0xF81D1D, "【" + typeText + "】", "#D")
            + " " + summaryMsg,
            16,
            1,
            false,
            0x121423,
            0);
        caption.VerticalBoundAlign = 1;
        caption.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 播 [回响] 到 Close · 总时长 ~1.5 s
        var tween = echoRoot.CreateTween();
        tween.TweenProperty(echoRoot, "scale", Vector2.One, 0.16f)
            .SetTrans(Tween.TransitionType.Quint)
            .SetEase(Tween.EaseType.Out);
        tween.TweenInterval(1.05f);
        tween.TweenProperty(
            echoRoot,
            "modulate",
            OfficialKitAssets.Rgb(0xFFFFFF, 0),
            0.3f);
        // Checks validity first, since the layer may already have been freed, e.g. along with the
        // scene root.
        tween.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(echoLayer))
            {
                echoLayer.QueueFree();
            }
        }));
    }

    // ---------------------------------------------------------------
    //  内部辅助
    // ---------------------------------------------------------------
    private void SetButtonsDisabled(bool disabled)
    {
        _yangButton?.SetDisabledState(disabled);
        _yinButton?.SetDisabledState(disabled);
    }

    /// <summary>
    /// Ignored during a submit. The callback is read before CloseInternal clears it, and runs after
    /// the window is hidden, so it may reopen the modal. _onClosed does not fire on this path.
    /// </summary>
    private void OnDeferredClicked()
    {
        if (_submitting)
        {
            return;
        }

        var callback = _onDeferred;
        CloseInternal(notifyClose: false);
        callback?.Invoke();
    }

    /// <summary>
    /// Deferral takes priority over a plain close; when neither is allowed, the window stays open
    /// and shows a refusal in the feedback label.
    /// </summary>
    private void OnChromeCloseRequested()
    {
        if (_submitting || _current == null)
        {
            return;
        }

        if (_current.AllowHideTemp)
        {
            OnDeferredClicked();
            return;
        }

        if (_current.AllowClose)
        {
            CloseInternal(notifyClose: true);
            return;
        }

        _feedbackLabel?.SetContent(
            OfficialSkinPresets.WrapColor(0xF81D1D, "阴阳仪轨既启，请先择一册落印。", "#D"));
    }

    /// <summary>放行 Esc 暂搁；遮罩按右键视作暂搁亦可。</summary>
    private void OnOverlayOrScrimInput(InputEvent ev)
    {
        if (!IsVisible)
        {
            return;
        }

        if (ev is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.Right && _current != null)
            {
                if (_current.AllowHideTemp)
                {
                    OnDeferredClicked();
                }
                else if (_current.AllowClose)
                {
                    CloseInternal(notifyClose: true);
                }
            }

            _overlay?.AcceptEvent();
            return;
        }

        // Echo repeats of a held Escape key are ignored, so holding the key acts only once.
        if (ev is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape && _current != null)
        {
            if (_current.AllowHideTemp)
            {
                OnDeferredClicked();
            }
            else if (_current.AllowClose)
            {
                CloseInternal(notifyClose: true);
            }

            _overlay?.AcceptEvent();
        }
    }

    /// <summary>
    /// Clears the submit flag. It takes _onClosed only when notifying, and clears both callbacks
    /// before invoking, so an Open started from inside the callback keeps its new callbacks. The
    /// nodes are only hidden and are reused by the next Open.
    /// </summary>
    private void CloseInternal(bool notifyClose)
    {
        _submitting = false;
        var callback = notifyClose ? _onClosed : null;
        _onClosed = null;
        _onDeferred = null;
        if (_overlay != null && GodotObject.IsInstanceValid(_overlay))
        {
            _overlay.Visible = false;
        }

        if (_layer != null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.Visible = false;
        }

        callback?.Invoke();
    }

    /// <summary>
    /// A null DTO yields all fallbacks, an empty description and an empty preview array, so
    /// BindSide never sees a null option or list.
    /// </summary>
    private static YinYangLedgerModalOptionData MapOption(
        YinYangLedgerOptionDto? dto,
        string fallbackKey,
        string fallbackTitle,
        string fallbackBadge)
    {
        return new YinYangLedgerModalOptionData
        {
            ChoiceKey = string.IsNullOrWhiteSpace(dto?.ChoiceKey) ? fallbackKey : dto.ChoiceKey,
            TitleZh = string.IsNullOrWhiteSpace(dto?.TitleZh) ? fallbackTitle : dto.TitleZh,
            BadgeZh = string.IsNullOrWhiteSpace(dto?.BadgeZh) ? fallbackBadge : dto.BadgeZh,
            DescriptionZh = dto?.DescriptionZh ?? string.Empty,
            RewardPreviewLines = dto?.RewardPreviewLines ?? Array.Empty<string>(),
        };
    }

    /// <summary>金色分割线。</summary>
    private static void CreateGoldDivider(Node parent, string name, float x, float y, float w)
    {
        var divider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent,
            name,
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        divider.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        divider.StretchFlag = 1;
        divider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        divider.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(divider, x, y, w, 2f);
        divider.RefreshVisual();
    }
}
