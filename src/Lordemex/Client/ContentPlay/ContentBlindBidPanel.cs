/*
 * Shows a modal blind-bid auction window for a server-sent content panel, lets the player choose a
 * bid, and reports the result through the submit delegate passed to Open. Open sets the panel data
 * and delegate, then adds the node; _Ready builds the layout once, and Refresh redraws the labels,
 * stepper range, quick-bid buttons and button states from _panel.BlindBid. While the panel is
 * idle, _Process rotates the two rival cards every 2.4 seconds. Both bidding and leaving go
 * through SendSubmitAsync, which sets _pending to lock the UI. The reply either dismisses the
 * panel and raises Finished, or stores the updated auction data and shows red feedback with a
 * window shake.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 鬼市（blind_bid）盲拍模态：拍品信息、两名蒙面对手的试探叫价、出价步进与快捷加价，
/// 底部操作：暗递出价 / 离开鬼市。
/// </summary>
public sealed partial class ContentBlindBidPanel : Node
{
    /// <summary>
    /// Raised after the panel dismisses itself, following an accepted bid or a successful leave
    /// request; a direct call to Dismiss does not raise it.
    /// </summary>
    public event Action? Finished;

    public bool IsOpen => _open;

    /// <summary>
    /// Server-sent panel data; after a rejected bid its BlindBid is replaced with the copy from the
    /// reply.
    /// </summary>
    private ContentPanelShowDto? _panel;

    /// <summary>
    /// Sends bid and close requests; Open must set it and _panel before _Ready runs, because both
    /// are dereferenced with the null-forgiving operator.
    /// </summary>
    private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>>? _submit;

    /// <summary>
    /// Overlay, scrim, window and layer built by the chrome helper; Dismiss sets it to null, so
    /// later callbacks check it first.
    /// </summary>
    private ContentNarrativeModalChrome.ShellRefs _chrome = null!;

    /// <summary>
    /// Window position captured right after the chrome is built; every shake starts from it and
    /// returns to it.
    /// </summary>
    private Vector2 _baseWinPos;

    private OfficialRichText _lotSummaryLabel = null!;

    private OfficialRichText _metricsLabel = null!;

    private OfficialRichText _rivalALabel = null!;

    private OfficialRichText _rivalBLabel = null!;

    private OfficialRichText _capAdviceLabel = null!;

    private OfficialNumberStepper _bidStepper = null!;

    private Control _quickRowHost = null!;

    private OfficialRichText _feedbackLabel = null!;

    private OfficialButton _bidBtn = null!;

    private OfficialButton _closeBtn = null!;

    /// <summary>
    /// Bid tracked alongside the stepper; each Refresh clamps it into [floor, maxBid].
    /// </summary>
    private long _currentBid;

    /// <summary>
    /// Kept in a field so each Refresh can redraw the last message after other state changes.
    /// </summary>
    private string _feedbackText = string.Empty;

    /// <summary>
    /// Seconds accumulated toward the next rival beat; reset to zero at 2.4.
    /// </summary>
    private double _rivalBeatSec;

    /// <summary>
    /// Drives the rival text: its parity picks which rival is raising, and its value modulo 3 picks
    /// the amount.
    /// </summary>
    private int _rivalTurn;

    /// <summary>
    /// True while a request awaits its reply; it blocks new submits, pauses the rival animation and
    /// disables the buttons.
    /// </summary>
    private bool _pending;

    private bool _open = true;

    /// <summary>
    /// Shake animation on the window; killed before each restart and on dismiss.
    /// </summary>
    private Tween? _shakeTween;

    private const int BodyFontSize = 14;

    /// <summary>
    /// Alignment codes passed to CreateRichLabel.
    /// </summary>
    private const int AlignLeft = 0;

    private const int AlignCenter = 1;

    /// <summary>
    /// Colors as 0xRRGGBB integers passed to WrapColor.
    /// </summary>
    private const int GoldHighlight = 0xFFD966;

    private const int CreamText = 0xF5EED8;

    private const int AlertRed = 0xFF4D4D;

    private const int MutedGray = 0xB8C6E0;

    /// <summary>
    /// Fixed window size; _Ready stacks the sections from y = 39 and anchors the button row 18 px
    /// above the bottom edge.
    /// </summary>
    private static float WinW => 594f;

    private static float WinH => 513.6f;

    /// <summary>在 <paramref name="parent" /> 下挂载盲拍模态。</summary>
    public static ContentBlindBidPanel Open(
        Node parent,
        ContentPanelShowDto panel,
        Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> submit)
    {
        // Panel and delegate are assigned before AddChild, so they are already in place when Godot
        // calls _Ready as the node enters a parent that is in the scene tree.
        var inst = new ContentBlindBidPanel { Name = "ContentBlindBidPanel", _panel = panel, _submit = submit };
        parent.AddChild(inst);
        return inst;
    }

    public override void _Ready()
    {
        base._Ready();
        var winW = WinW;
        var winH = WinH;
        // A blank server title falls back to the default heading.
        var title = string.IsNullOrWhiteSpace(_panel!.Title) ? "鬼市盲拍暗标" : _panel.Title;
        _chrome = ContentNarrativeModalChrome.Build(
            this,
            "BlindBid",
            winW,
            winH,
            title,
            CloseByCancel);
        // Right-click or Esc on either the overlay or the scrim goes to OnOverlayInput.
        _chrome.Overlay.GuiInput += OnOverlayInput;
        _chrome.Scrim.GuiInput += OnOverlayInput;

        // A missing BlindBid is treated as an empty DTO, and the starting bid is at least 1 even
        // when the floor price is zero or negative.
        var bid = _panel.BlindBid ?? new ContentBlindBidDataDto();
        _currentBid = Math.Max(1L, bid.FloorPrice);

        var win = _chrome.Window;
        _baseWinPos = win.Position;

        const float pad = 24f;
        // With 24 px padding on each side, innerW = 594 - 48 = 546.
        var innerW = winW - pad * 2f;

        var y = 39f;
        const float lotH = 123.2f;
        var lotParent = OfficialModalHelper.CreateDarkInset(win, "LotInfoInset", pad, y, innerW, lotH);
        // Summary fills the inset above the metrics line: height 123.2 - 38 = 85.2.
        _lotSummaryLabel = OfficialModalHelper.CreateRichLabel(lotParent,
            "LotSummary",
            10f,
            4f,
            innerW - 20f,
            lotH - 32f - 6f,
            string.Empty,
            BodyFontSize,
            AlignLeft,
            false,
            CreamText);
        _lotSummaryLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Metrics line sits at the bottom of the inset, at y = 123.2 - 32 = 91.2.
        _metricsLabel = OfficialModalHelper.CreateRichLabel(lotParent,
            "BidMetrics",
            10f,
            lotH - 28f - 4f,
            innerW - 20f,
            28f,
            string.Empty,
            BodyFontSize,
            AlignLeft,
            true,
            GoldHighlight);
        _metricsLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        y += lotH + 6f;
        const float rivalH = 67.2f;

        var rivalsRow = OfficialModalHelper.CreateDarkInset(win, "RivalsGalleryInset", pad, y, innerW, rivalH);
        const float rivalGap = 6f;
        // Two equal rival cards: (546 - 20 - 6) / 2 = 260 px each, with card B at x = 10 + 260 + 6
        // = 276.
        var wA = (innerW - 20f - rivalGap) * 0.5f;
        var hR = rivalH - 12f;
        var panelA = OfficialModalHelper.CreateDarkInset(rivalsRow, "RivalCardA", 10f, 6f, wA, hR);
        _rivalALabel = OfficialModalHelper.CreateRichLabel(panelA,
            "RivalAText",
            6f,
            4f,
            wA - 12f,
            hR - 8f,
            string.Empty,
            BodyFontSize,
            AlignLeft,
            false,
            CreamText);
        _rivalALabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        var panelB = OfficialModalHelper.CreateDarkInset(rivalsRow, "RivalCardB", 10f + wA + rivalGap, 6f, wA, hR);
        _rivalBLabel = OfficialModalHelper.CreateRichLabel(panelB,
            "RivalBText",
            6f,
            4f,
            wA - 12f,
            hR - 8f,
            string.Empty,
            BodyFontSize,
            AlignLeft,
            false,
            CreamText);
        _rivalBLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        y += rivalH + 6f;

        _capAdviceLabel = OfficialModalHelper.CreateRichLabel(win,
            "CapAdviceLabel",
            pad,
            y,
            innerW,
            24f,
            string.Empty,
            BodyFontSize,
            AlignLeft,
            true,
            GoldHighlight);
        _capAdviceLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        y += 28f;
        const float promptW = 60f;
        var promptLabel = OfficialModalHelper.CreateRichLabel(win,
            "BidAmountPrompt",
            pad,
            y,
            promptW,
            28f,
            "本次暗标出价：",
            BodyFontSize,
            AlignLeft,
            true,
            CreamText);
        promptLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        var stepperW = innerW - promptW;
        _bidStepper = OfficialSkinPresets.InstantiateKit<OfficialNumberStepper>(
            "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn",
            "BidStepper");
        OfficialSkinPresets.ApplyBox(_bidStepper, pad + promptW, y, stepperW, 28f);
        // Stepper edits update only _currentBid and the cap advice; they do not call Refresh, so
        // the range and buttons stay as they are.
        _bidStepper.ValueChanged += (val) =>
        {
            _currentBid = val;
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
            RefreshCapAdvice();
        };

        win.AddChild(_bidStepper);

        y += 34f;
        // Plain container whose children RebuildQuickBidButtons replaces on every Refresh.
        _quickRowHost = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _quickRowHost.Name = "QuickBidsHost";
        _quickRowHost.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_quickRowHost, pad, y, innerW, 28f);
        win.AddChild(_quickRowHost);

        y += 34f;
        _feedbackLabel = OfficialModalHelper.CreateRichLabel(win,
            "BidFeedback",
            pad,
            y,
            innerW,
            28f,
            string.Empty,
            BodyFontSize,
            AlignCenter,
            true,
            AlertRed);
        _feedbackLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // Two 120 px buttons with a 12 px gap form a 252 px row, centered at x = round((594 - 252)
        // / 2) = 171, at y = 513.6 - 46 = 467.6.
        const float cardW = 120f;
        const float gap = 12f;
        var rowW = cardW * 2f + gap;
        var rowX = Mathf.Round((winW - rowW) * 0.5f);
        const float btnH = 28f;
        var btnY = winH - 18f - btnH;
        _bidBtn = OfficialModalHelper.CreatePresetButton(win,
            "SubmitBidBtn",
            "暗 递 出 价",
            rowX,
            btnY,
            cardW,
            btnH,
            SubmitBidAsync,
            true);
        _closeBtn = OfficialModalHelper.CreatePresetButton(win,
            "CloseBidBtn",
            "离 开 鬼 市",
            rowX + cardW + gap,
            btnY,
            cardW,
            btnH,
            CloseByCancel);

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
        // First Refresh fills in all the content built above.
        Refresh();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Rival chatter pauses once the panel is closed or while a reply is awaited.
        if (!_open || _pending)
        {
            return;
        }

        _rivalBeatSec += delta;
        if (_rivalBeatSec >= 2.4)
        {
            _rivalBeatSec = 0;
            _rivalTurn += 1;
            SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_common_click_tick");
            // Cards are redrawn from whatever BlindBid is current, including data replaced after a
            // rejected bid.
            RefreshRivalCards(_panel?.BlindBid ?? new ContentBlindBidDataDto());
        }
    }

    public void Dismiss()
    {
        // Repeated calls do nothing, so the success path and external callers cannot free the
        // panel twice.
        if (!_open)
        {
            return;
        }

        _open = false;
        _shakeTween?.Kill();
        _shakeTween = null;
        // The chrome layer is freed separately from this node, and only if it is still a valid
        // instance.
        if (_chrome?.Layer != null && GodotObject.IsInstanceValid(_chrome.Layer))
        {
            _chrome.Layer.QueueFree();
        }

        _chrome = null;
        QueueFree();
    }

    /// <summary>
    /// Redraws everything from the panel data; does nothing once the panel is dismissed.
    /// </summary>
    private void Refresh()
    {
        if (_chrome == null || !_open)
        {
            return;
        }

        var bid = _panel!.BlindBid ?? new ContentBlindBidDataDto();
        // Lot title and description fall back to the panel's own title and text when blank.
        var lotTitle = string.IsNullOrWhiteSpace(bid.LotTitle) ? _panel.Title : bid.LotTitle;
        var lotDesc = string.IsNullOrWhiteSpace(bid.LotDesc) ? _panel.Text : bid.LotDesc;
        _lotSummaryLabel?.SetContent(
            $"{OfficialSkinPresets.WrapColor(GoldHighlight, "【" + lotTitle + "】")}" +
            $"（第 {bid.RoundNumber}/{Math.Max(1, bid.MaxRounds)} 轮）\n{lotDesc}");

        var floorMoney = ClassicColorRules.MoneyRich(bid.FloorPrice);
        var walletMoney = ClassicColorRules.MoneyRich(bid.PlayerSilver);
        var capHint = bid.PsychologicalCapHint > 0
            ? "  |  行家底价估测：" + ClassicColorRules.MoneyRich(bid.PsychologicalCapHint)
            : string.Empty;
        _metricsLabel?.SetContent($"起拍底价：{floorMoney}  |  随身银两：{walletMoney}{capHint}");

        var floor = Math.Max(1L, bid.FloorPrice);
        // Upper bound is the player's silver when positive; otherwise the larger of ten times the
        // floor and twice the cap hint, and never below the floor. Example: floor 500, silver 0,
        // hint 3000 gives max(5000, 6000) = 6000.
        var maxBid = Math.Max(floor, bid.PlayerSilver > 0 ? bid.PlayerSilver : Math.Max(floor * 10L, bid.PsychologicalCapHint * 2));
        // Step is a tenth of the floor but at least 100: floor 5000 gives 500, floor 300 gives
        // 100.
        var step = Math.Max(100L, floor / 10L);
        // Clamping keeps the bid valid after the server changes the floor or the silver.
        _currentBid = Math.Clamp(_currentBid, floor, maxBid);
        _bidStepper?.SetRange(floor, maxBid, step, _currentBid);

        RefreshRivalCards(bid);
        RefreshCapAdvice();
        RebuildQuickBidButtons(bid);
        _feedbackLabel?.SetContent(_feedbackText);

        // Leaving is blocked while the close policy is "reject" or a request is pending; the
        // chrome's own close button, looked up by name, is disabled to match.
        var canClose = _panel.ClosePolicy != "reject" && !_pending;
        _bidBtn?.SetDisabledState(_pending);
        _closeBtn?.SetDisabledState(!canClose);
        var chromeClose = _chrome.Window.GetNodeOrNull<OfficialButton>("WindowCloseBtn");
        chromeClose?.SetDisabledState(!canClose);
    }

    /// <summary>
    /// Rival text is computed locally, only from the floor price and _rivalTurn.
    /// </summary>
    private void RefreshRivalCards(ContentBlindBidDataDto bid)
    {
        // Example with floor 800: the step is 100. On turn 0, A raises to 800 + 100 × 1 = 900. On
        // turn 1, B raises to 800 + 100 × (2 + 2) = 1200.
        var floor = Math.Max(100L, bid.FloorPrice);
        var step = Math.Max(100L, floor / 8L);
        // On even turns A raises and B idles; on odd turns it is the reverse.
        var aWaving = _rivalTurn % 2 == 0;

        var speaA = floor + step * (1 + _rivalTurn % 3);
        var speaB = floor + step * (2 + (_rivalTurn + 1) % 3);
        var headerA = OfficialSkinPresets.WrapColor(GoldHighlight, "【甲席 · 蒙面斗笠客】");
        var bodyA = aWaving
            ? OfficialSkinPresets.WrapColor(
                AlertRed,
                $"刚刚轻叩竹牌，试探抬至约 {ClassicColorRules.MoneyText(speaA)} 银")
            : OfficialSkinPresets.WrapColor(MutedGray, "抱臂冷眼观望，袖口微动似仍留有余力");
        _rivalALabel?.SetContent(headerA + "\n" + bodyA);

        var headerB = OfficialSkinPresets.WrapColor(GoldHighlight, "【丙席 · 青衫暗买家】");
        var bodyB = !aWaving
            ? OfficialSkinPresets.WrapColor(
                AlertRed,
                $"低声向牙人竖指，紧跟叫价约 {ClassicColorRules.MoneyText(speaB)} 银")
            : OfficialSkinPresets.WrapColor(MutedGray, "低头拨弄算珠，正权衡此物真实成色");
        _rivalBLabel?.SetContent(headerB + "\n" + bodyB);
    }

    /// <summary>
    /// Picks one of three messages: a red warning when the bid exceeds a positive cap hint, a gold
    /// note when it is at or below the hint, and a neutral tip when there is no hint. With a hint
    /// of 3000, a bid of 3100 warns and a bid of exactly 3000 gets the gold note.
    /// </summary>
    private void RefreshCapAdvice()
    {
        var bid = _panel!.BlindBid ?? new ContentBlindBidDataDto();
        if (bid.PsychologicalCapHint > 0L && _currentBid > bid.PsychologicalCapHint)
        {
            _capAdviceLabel?.SetContent(OfficialSkinPresets.WrapColor(
                AlertRed,
                $"【同伴低语劝阻】当前出价 {ClassicColorRules.MoneyText(_currentBid)} 已越行家底线，当心落入鬼市抬价圈套！"));
            return;
        }

        if (bid.PsychologicalCapHint > 0L)
        {
            _capAdviceLabel?.SetContent(OfficialSkinPresets.WrapColor(
                GoldHighlight,
                "【同伴低语参考】尚在合理底线内，可先贴近行家估价试探牙人虚实。"));
            return;
        }

        _capAdviceLabel?.SetContent(OfficialSkinPresets.WrapColor(
            CreamText,
            "留意两名蒙面客试探节奏，稳住心气再递出暗标竹签。"));
    }

    private void RebuildQuickBidButtons(ContentBlindBidDataDto bid)
    {
        if (_quickRowHost is null)
        {
            return;
        }

        // Children are detached right away and freed later, so the new buttons never share the
        // host with nodes still waiting for deletion.
        foreach (var child in _quickRowHost.GetChildren())
        {
            _quickRowHost.RemoveChild(child);
            child.QueueFree();
        }

        if (bid.QuickBids is not { Count: > 0 })
        {
            return;
        }

        // At most four buttons share the width; with a 546 px host and three bids, each button is
        // floor((546 - 12) / 3) = 178 px.
        var count = Math.Min(4, bid.QuickBids.Count);
        var w = _quickRowHost.Size.X;
        const float gap = 6f;
        var cellW = Mathf.Floor((w - gap * Math.Max(0, count - 1)) / Math.Max(1, count));
        for (var i = 0; i < count; i++)
        {
            var quick = bid.QuickBids[i]; // 捕获局部变量，规避 closure 循环陷阱
            OfficialModalHelper.CreatePresetButton(_quickRowHost,
                $"QuickBid{i}",
                "加至 " + ClassicColorRules.MoneyText(quick),
                i * (cellW + gap),
                0f,
                cellW,
                28f,
                () =>
                {
                    // The quick amount is applied as given; the next Refresh clamps _currentBid
                    // into the stepper range.
                    _currentBid = quick;
                    _bidStepper?.SetValue(quick, false);
                    SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
                    RefreshCapAdvice();
                },
                false).SetDisabledState(_pending);
        }
    }

    /// <summary>
    /// Button callback; the guard stops a second bid while one is in flight or after dismissal.
    /// </summary>
    private async void SubmitBidAsync()
    {
        if (_pending || !_open)
        {
            return;
        }

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
        // The stepper's value takes precedence over _currentBid whenever the stepper exists.
        var bid = _bidStepper != null ? _bidStepper.Value : _currentBid;

        await SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel!.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = false,
            BidAmount = bid
        });
    }

    /// <summary>
    /// Sends a close request instead of closing locally; the panel closes only if the server
    /// replies Ok. Ignored while pending, after dismissal, or under the "reject" policy.
    /// </summary>
    private void CloseByCancel()
    {
        if (_pending || !_open)
        {
            return;
        }

        if (_panel!.ClosePolicy == "reject")
        {
            return;
        }

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        // Runs without awaiting; SendSubmitAsync handles the reply itself.
        _ = SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = true
        });
    }

    private async Task SendSubmitAsync(ContentPanelSubmitDto req)
    {
        // Sets pending and redraws before awaiting, so all buttons are disabled during the
        // request.
        _pending = true;
        Refresh();
        try
        {
            var resp = await _submit!(req);
            // With no reply, the panel stays open and shows a retry message, but only if it is
            // still alive.
            if (resp is null)
            {
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    _feedbackText = "未收到服务端报价回执，请稍后重试。";
                    TriggerBidMismatchFeedback();
                }

                return;
            }

            // A bid (never a close) counts as accepted when BidAccepted is true, or when Ok is
            // true, MatchResult is not "mismatch" (case-insensitive) and BidAccepted is not
            // explicitly false. Ok with BidAccepted null is accepted; Ok with BidAccepted false is
            // not.
            var settledAccepted = !req.Close
                                  && (resp.BidAccepted == true
                                      || (resp.Ok
                                          && !string.Equals(resp.MatchResult, "mismatch", StringComparison.OrdinalIgnoreCase)
                                          && resp.BidAccepted != false));

            if (settledAccepted)
            {
                // Toast text comes from the server summary first, then from the winning amount,
                // then from a fixed line.
                var toast = !string.IsNullOrWhiteSpace(resp.SummaryToastZh)
                    ? resp.SummaryToastZh
                    : resp.WinningBid.HasValue
                        ? "暗拍成交：" + ClassicColorRules.MoneyText(resp.WinningBid.Value) + " 两银子！"
                        : "鬼市暗标落槌成交！";
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_trade");
                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
                ToastManager.Instance?.ShowToast(_panel!.Title, toast);
                // Sounds and the toast play regardless; dismissing and raising Finished need the
                // node to still be valid and open.
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    Dismiss();
                    Finished?.Invoke();
                }

                return;
            }

            // Every remaining outcome updates this panel, so it must still be alive and open.
            if (!GodotObject.IsInstanceValid(this) || !_open)
            {
                return;
            }

            // For a close request, Ok dismisses the panel and anything else shows the error with a
            // shake.
            if (req.Close)
            {
                if (resp.Ok)
                {
                    Dismiss();
                    Finished?.Invoke();
                }
                else
                {
                    _feedbackText = resp.Error ?? "当前不可离开拍卖。";
                    TriggerBidMismatchFeedback();
                }

                return;
            }

            // New auction data replaces the panel's copy, so the Refresh in finally shows the new
            // floor, round and quick bids.
            if (resp.BlindBid != null)
            {
                _panel!.BlindBid = resp.BlindBid;
            }

            // Feedback uses the server's rebuttal first, then its error, then a default line.
            _feedbackText = resp.RebuttalText
                            ?? resp.Error
                            ?? "鬼市牙人摇头压低袖筒，似嫌此价未及心意。";
            TriggerBidMismatchFeedback();
        }
        finally
        {
            // Clears pending on every path, including early returns and exceptions; redraws only
            // while the panel is still alive.
            _pending = false;
            if (GodotObject.IsInstanceValid(this) && _open)
            {
                Refresh();
            }
        }
    }

    /// <summary>红字反馈音 + 窗体左右小摆幅抖动。</summary>
    private void TriggerBidMismatchFeedback()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
        var win = _chrome?.Window;
        if (win is null || !GodotObject.IsInstanceValid(win))
        {
            return;
        }

        // The previous shake is stopped and the window reset to its base before the new tween
        // starts.
        _shakeTween?.Kill();
        // 每次都从稳定基准位重开，避免连续抖动时累积误差
        win.Position = _baseWinPos;
        _shakeTween = win.CreateTween();
        const float amp = 6f;
        // Moves 6 px left, then 6 px right of the base, then back, in about 0.13 s.
        _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(-amp, 0), 0.045);
        _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(amp, 0), 0.045);
        _shakeTween.TweenProperty(win, "position", _baseWinPos, 0.04);
    }

    private void OnOverlayInput(InputEvent ev)
    {
        if (_chrome == null || !_open)
        {
            return;
        }

        // Passes the same closability rule that Refresh uses for the buttons, so right-click or
        // Esc can only cancel when leaving is allowed.
        ContentNarrativeModalChrome.HandleRightClickOrEsc(
            ev,
            _chrome.Overlay,
            _panel!.ClosePolicy != "reject" && !_pending,
            CloseByCancel);
    }
}
