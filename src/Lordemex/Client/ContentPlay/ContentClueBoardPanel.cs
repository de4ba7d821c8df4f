/*
 * A modal clue board for deduction. Open attaches a node that already holds the show payload and a
 * submit callback, and _Ready builds the prompt band, the clue area, the feedback area and three
 * buttons. With six or fewer clues the clue area is a whiteboard grid with a red-thread overlay;
 * with more it is a scrolling list. Clicks go through ToggleClue into the ordered selection and
 * then into Refresh, which rebuilds every label, button state and card from the current fields.
 * Deduce and close requests pass through SendSubmitAsync, where _pending locks input until the
 * reply chooses the victory stamp, closing on exhausted attempts, or mismatch feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Content;
using Godot;
using static DORSAREN.UI.OfficialKit.OfficialSkinPresets;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 「线索板」——多证拼合推理。
/// 线索卡片在白板上按网格排布；选中的卷宗之间牵出红线，提交后由服务端校验。
/// </summary>
public sealed partial class ContentClueBoardPanel : Node
{
    /// <summary>
    /// Goes false once Dismiss runs and stays false; every input handler and Refresh check it, so a
    /// panel that is being freed ignores late callbacks.
    /// </summary>
    public bool IsOpen => _open;
    /// <summary>
    /// Raised right after Dismiss on a matched deduction, on exhausted attempts, or on an accepted
    /// cancel; calling Dismiss from outside does not raise it.
    /// </summary>
    public event Action? Finished;

    /// <summary>
    /// Fixed window size that drives every layout figure in _Ready, such as the desk height and the
    /// centred button row.
    /// </summary>
    private static float WinW => 762f;
    private static float WinH => 560.8f;

    /// <summary>
    /// The clue count is compared with a strict greater-than: 7 or more clues use the scroll list,
    /// and 1 to 6 use the whiteboard, which at 6 clues is 2 columns by 3 rows.
    /// </summary>
    private const int MatrixThreshold = 6;
    private const string NineSliceScene = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
    private const string ItemSlotScene = "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn";
    /// <summary>
    /// Frame resource paths, wrapped by Frames() and assigned to nine-slice nodes for the
    /// whiteboard, the trim, the cards, the highlights and the fallback seal.
    /// </summary>
    private const string WhiteboardFramePath = "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084";
    private const string GoldTrimFramePath = "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204";
    private const string LightRowCardFramePath = "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604";
    private const string ItemSlotNormalFramePath = "res://client/assets/官服原始/249b0cbaf1732a951c9784398c4a02a30df06378af42103cf20057a1c00c5903.tp@官服原始_20261027_24:0x00000EB2:2192";
    private const string DarkInsetFramePath = "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248";
    private const string RedClaimFramePath = "res://client/assets/官服原始/46a964c0369a834ffc2780b3963ef7eb8da10bc9433d49697220795b192d24e9.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000115:6032";

    /// <summary>
    /// The order of selection matters: it sets the "#n" tag on each card, the order in which red
    /// threads join the pins, and which id ToggleClue evicts first when the selection is full.
    /// </summary>
    private readonly List<string> _selectedIds = new();
    /// <summary>
    /// Maps a clue id to its pin point in desk-panel coordinates. It is cleared and refilled on
    /// every whiteboard rebuild and stays empty in list mode.
    /// </summary>
    private readonly Dictionary<string, Vector2> _cardPinAnchors = new(StringComparer.Ordinal);
    private ContentPanelShowDto _panel = default!;
    /// <summary>
    /// Awaited by SendSubmitAsync; a null reply is treated as "no response from the server" and
    /// shown as mismatch feedback.
    /// </summary>
    private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> _submit = default!;
    private ContentNarrativeModalChrome.ShellRefs? _chrome;
    /// <summary>
    /// Window position captured once in _Ready; each shake starts from this point and ends on it,
    /// so repeated shakes cannot drift the window.
    /// </summary>
    private Vector2 _baseWinPos = Vector2.Zero;
    private OfficialRichText _statusLabel = default!;
    private OfficialRichText _questionLabel = default!;
    private OfficialNineSlice? _deskPanel;
    private OfficialScrollList? _cluesScroll;
    private ClueRedThreadOverlay? _threadOverlay;
    private OfficialRichText _selectionLabel = default!;
    private OfficialNineSlice _feedbackInset = default!;
    private OfficialRichText _feedbackLabel = default!;
    private OfficialButton _resetBtn = default!;
    private OfficialButton _deduceBtn = default!;
    private OfficialButton _closeBtn = default!;
    private string _feedbackText = string.Empty;
    /// <summary>
    /// Start at 0 and the board's limit, then both are overwritten by any values the server sends
    /// after a deduction; a limit of 0 means no limit is shown or enforced.
    /// </summary>
    private int _attemptCount;
    private int _maxAttempts;
    /// <summary>
    /// True only while SendSubmitAsync awaits a reply. It blocks toggle, reset, deduce and close,
    /// and Refresh disables the buttons from it.
    /// </summary>
    private bool _pending;
    private bool _open = true;
    /// <summary>
    /// Set by TriggerMismatchFeedback and cleared by toggle or reset. It strengthens the highlight
    /// alpha from 225 to 255 and switches the thread overlay to its warning colours.
    /// </summary>
    private bool _mismatchFlash;
    private Tween? _shakeTween;
    /// <summary>
    /// Frame and clue id of the last accepted toggle, used by ToggleClue to drop a second toggle of
    /// the same clue within one frame; the start value keeps the first toggle from being filtered.
    /// </summary>
    private ulong _lastToggleFrame = ulong.MaxValue;
    private string _lastToggleClueId = string.Empty;

    /// <summary>
    /// Icon names used when no keyword matches, picked by card index modulo 6; for example, index 7
    /// gives 7 % 6 = 1, the second entry.
    /// </summary>
    private static readonly string[] EvidenceIconFallbacks =
        { "金蛇信", "制造指南书", "白衣人的令牌", "藏宝图", "红灯笼", "灵饰指南书" };

    public static ContentClueBoardPanel Open(
        Node parent,
        ContentPanelShowDto panel,
        Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> submit)
    {
        // The fields are set in the initializer before AddChild, so they are already in place when
        // _Ready runs on tree entry; with no board data, _maxAttempts starts at 0.
        var node = new ContentClueBoardPanel
        {
            Name = "ContentClueBoardPanel",
            _panel = panel,
            _submit = submit,
            _maxAttempts = panel.ClueBoard?.MaxAttempts ?? 0,
        };
        parent.AddChild(node);
        return node;
    }

    public override void _Ready()
    {
        base._Ready();
        float winW = WinW;
        float winH = WinH;

        // An empty DTO stands in for missing board data so the code below can read defaults; the
        // title falls back from the board title to the panel title and then to a built-in text.
        var board = _panel.ClueBoard ?? new ContentClueBoardDataDto();
        var title = !string.IsNullOrWhiteSpace(board.BoardTitle)
            ? board.BoardTitle
            : (!string.IsNullOrWhiteSpace(_panel.Title) ? _panel.Title : "案情拼合推理板");

        // CloseByCancel is handed over as the chrome's close action, so it obeys the same reject
        // policy and _pending guard as the footer close button.
        _chrome = ContentNarrativeModalChrome.Build(this, "ClueBoard", winW, winH, title, CloseByCancel);
        // Right clicks on the overlay or the scrim reach OnOverlayInput, which treats them as a
        // close request.
        _chrome.Overlay.GuiInput += OnOverlayInput;
        _chrome.Scrim.GuiInput += OnOverlayInput;
        _chrome.Overlay.GrabFocus();

        var win = _chrome.Window;
        _baseWinPos = win.Position;

        const float pad = 24f;
        float contentW = winW - pad * 2f;

        // 提示状态行
        float y = 39f;
        // y is a vertical cursor: the prompt band starts at 39 and is 67.2 tall, then a 6 gap
        // brings y to 112.2, where the clue area starts.
        const float statusH = 24f;
        const float promptH = 67.2f;
        const float promptGap = 6f;

        // 顶部提示带
        var promptInset = OfficialModalHelper.CreateDarkInset(win, "ClueQuestionInset", pad, y, contentW, promptH);
        const float rowInset = 10f;
        float rowW = contentW - rowInset * 2f;

        // The status line and the question share the dark inset; the question label takes the
        // remaining inset height, 67.2 − 24 − 6 = 37.2.
        _statusLabel = OfficialModalHelper.CreateRichLabel(promptInset, "StatusLabel",
            rowInset, 4f, rowW, statusH, string.Empty, 14, 0, true, 0xFFD966, 1);
        _statusLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        _questionLabel = OfficialModalHelper.CreateRichLabel(promptInset, "QuestionLabel",
            rowInset, statusH + 4f, rowW, promptH - statusH - 6f, string.Empty,
            16, 0, false, 0xF5EED8, 1);
        _questionLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        y += promptH + promptGap;

        const float footerH = 134.4f;
        // The desk takes whatever height the footer leaves: 560.8 − 112.2 − 134.4 = 314.2.
        float deskH = winH - y - footerH;

        if ((board.Clues?.Count ?? 0) > MatrixThreshold)
        {
            // 线索超过 6 条：保留原滚动列表
            (_cluesScroll, _) = OfficialModalHelper.CreateScrollListWithBar(
                win, "ClueCards", pad, y, contentW, deskH, 78.4f, 14f, true);
        }
        else
        {
            // 白板：全宽铺开，线索卡钉在其上
            _deskPanel = EnsureKitChild<OfficialNineSlice>(win, "CluePaperDesk", NineSliceScene);
            _deskPanel.FramePaths = Frames(WhiteboardFramePath);
            _deskPanel.StretchFlag = 3;
            _deskPanel.PatchMargins = LightPanelPatch;
            _deskPanel.MouseFilter = Control.MouseFilterEnum.Pass;
            ApplyBox(_deskPanel, pad, y, contentW, deskH);
            _deskPanel.RefreshVisual();

            // 白板顶部金色分界线
            var headerTrim = EnsureKitChild<OfficialNineSlice>(_deskPanel, "TopScrollGoldTrim", NineSliceScene);
            headerTrim.FramePaths = Frames(GoldTrimFramePath);
            headerTrim.StretchFlag = 3;
            headerTrim.PatchMargins = DividerLineGoldPatch;
            headerTrim.MouseFilter = Control.MouseFilterEnum.Ignore;
            // A thin 4 px gold line near the top of the desk, inset 6 px on each side of the desk
            // width.
            ApplyBox(headerTrim, 6f, 4f, contentW - 12f, 4f);
            headerTrim.RefreshVisual();

            // A child of the desk, so it draws in the same coordinates as the pins stored in
            // _cardPinAnchors; RebuildClueDeskCards keeps it and the gold trim when clearing
            // cards.
            _threadOverlay = new ClueRedThreadOverlay { Name = "RedThreadOverlay", ZIndex = 6 };
            _deskPanel.AddChild(_threadOverlay);
        }
        // The selection label lands at 112.2 + 314.2 + 6 = 432.4, and the feedback inset sits 28
        // below it at 460.4.
        y += deskH + 6f;

        // 勾选 / 推演反馈区
        _selectionLabel = OfficialModalHelper.CreateRichLabel(win, "SelectionLabel", pad, y, contentW, statusH,
            string.Empty, 14, 0, true, 0xFFD966, 1);
        _selectionLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        y += 28f;

        const float feedbackH = 46.4f;
        var fbPanel = OfficialModalHelper.CreateDarkInset(win, "FeedbackInset", pad, y, contentW, feedbackH);
        _feedbackInset = fbPanel;
        _feedbackLabel = OfficialModalHelper.CreateRichLabel(fbPanel, "FeedbackLabel", 10f, 4f, contentW - 20f, feedbackH - 8f,
            string.Empty, 14, 0, false, 0xF5EED8, 1);
        _feedbackLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        // 底部按钮行（三按钮水平居中）
        float btnY = winH - 18f - 28f;
        // The three buttons span 3 × 120 + 2 × 10 = 380 and start at round((762 − 380) / 2) = 191,
        // on a row at 560.8 − 46 = 514.8.
        const float btnW = 120f, btnH = 28f, btnGap = 10f;
        float totalW = btnW * 3 + btnGap * 2;
        float startX = Mathf.Round((winW - totalW) * 0.5f);
        _resetBtn = OfficialModalHelper.CreatePresetButton(win, "ResetClueBtn", "撤回红线", startX, btnY, btnW, btnH, ResetSelection, false);
        _deduceBtn = OfficialModalHelper.CreatePresetButton(win, "DeduceBtn", "呈堂合证", startX + btnW + btnGap, btnY, btnW, btnH, SubmitDeduce, true);
        _closeBtn = OfficialModalHelper.CreatePresetButton(win, "CloseClueBtn", "暂合卷宗", startX + (btnW + btnGap) * 2f, btnY, btnW, btnH, CloseByCancel, false);

        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
        // Fills the status, question, selection and feedback texts, sets the button states and
        // builds the cards, none of which the layout above fills in.
        Refresh();
    }

    public override void _Input(InputEvent ev)
    {
        base._Input(ev);
        // When the dialogue bar is showing its abort confirmation, this panel ignores keys so
        // Escape reaches only the confirmation.
        if (!_open || ContentDialogueBar.SuppressInputForAbortConfirm) return;

        if (ev is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            // Escape is marked handled before anything else, so it does not also reach other nodes
            // whichever branch follows.
            GetViewport()?.SetInputAsHandled();
            // If the player asks to abort the whole content and it is accepted, the panel is not
            // closed here.
            if (ContentPlayer.Instance != null && ContentPlayer.Instance.RequestAbortWithConfirm())
                return;
            // Escape closes the panel only under the same rule the footer close button uses: the
            // policy is not "reject" and no request is pending.
            if (_panel.ClosePolicy != "reject" && !_pending)
                CloseByCancel();
        }
    }

    public void Dismiss()
    {
        // Guarded by _open, so repeated calls do nothing; the shake tween is killed first so it
        // does not go on moving a window that is being freed.
        if (!_open) return;
        _open = false;
        _shakeTween?.Kill();
        _shakeTween = null;
        // The chrome layer is freed separately, because the window and its controls live under
        // that layer rather than under this node.
        if (_chrome?.Layer != null && GodotObject.IsInstanceValid(_chrome.Layer))
            _chrome.Layer.QueueFree();
        _chrome = null;
        QueueFree();
    }

    private void Refresh(bool animateThread = false)
    {
        // Skipped after Dismiss or before the chrome exists, because every step below writes into
        // the chrome's controls.
        if (_chrome == null || !_open) return;

        var board = _panel.ClueBoard ?? new ContentClueBoardDataDto();
        // The required count is at least 1 even when the board says 0, so the deduce button can
        // still be enabled.
        int reqCount = Math.Max(1, board.RequiredPairCount);
        // A limit sent by the server wins; otherwise the board's own limit is used.
        int maxAtt = _maxAttempts > 0 ? _maxAttempts : board.MaxAttempts;
        // For example, a limit of 3 with 1 attempt shows " · 已推演 1/3 次", no limit with 2 attempts
        // shows the count alone, and no limit with 0 attempts shows nothing.
        string attemptTxt = maxAtt > 0 ? $" · 已推演 {_attemptCount}/{maxAtt} 次" : (_attemptCount > 0 ? $" · 已推演 {_attemptCount} 次" : string.Empty);
        _statusLabel?.SetContent(WrapColor(0xFFD966,
            $"点选 {reqCount} 张疑点卷宗拉出朱红印证丝线，齐备后点击「呈堂合证」{attemptTxt}"));
        var question = !string.IsNullOrWhiteSpace(board.Question)
            ? board.Question
            : (!string.IsNullOrWhiteSpace(_panel.Text) ? _panel.Text : "对照供词与证物细节，找出揭穿破绽的一组线索。");
        _questionLabel?.SetContent(WrapColor(0xF5EED8, question));

        // 勾选状态文字
        var picked = new List<string>();
        // Titles are listed in selection order; an id with no matching clue is skipped rather than
        // shown blank.
        foreach (var sid in _selectedIds)
        {
            var c = board.Clues.FirstOrDefault(x => string.Equals(x.Id, sid, StringComparison.Ordinal));
            if (c != null) picked.Add("「" + c.Title + "」");
        }
        var selectionTxt = picked.Count == 0
            ? $"红线牵连（0/{reqCount}）：请点选两处物证或口供"
            : $"红线牵连（{picked.Count}/{reqCount}）：{string.Join("  ━━  ", picked)}";
        _selectionLabel?.SetContent(WrapColor(0xFFD966, selectionTxt));

        // Rejection text from the last failed request is shown in red; once a toggle or reset
        // clears it, the default hint returns.
        if (!string.IsNullOrWhiteSpace(_feedbackText))
            _feedbackLabel?.SetContent(WrapColor(0xFF4D4D, "【反驳破绽】" + _feedbackText));
        else
            _feedbackLabel?.SetContent(WrapColor(0xF5EED8,
                "提示：线索间须存在时间、物证或口供矛盾/印证关系；若推演有误，案台将当场驳回。"));

        // Reset needs at least one selection, and deduce needs exactly the required count, which
        // ToggleClue never exceeds.
        _resetBtn?.SetDisabledState(_pending || _selectedIds.Count == 0);
        _deduceBtn?.SetDisabledState(_pending || _selectedIds.Count != reqCount);
        bool closeAllowed = _panel.ClosePolicy != "reject" && !_pending;
        _closeBtn?.SetDisabledState(!closeAllowed);
        // If the chrome has its own close button, it follows the same rule as the footer close
        // button.
        if (_chrome.Window.GetNodeOrNull<OfficialButton>("CloseBtn") is { } xBtn)
            xBtn.SetDisabledState(!closeAllowed);

        // The mode is chosen by which container _Ready created; only the whiteboard path redraws
        // threads.
        if (_deskPanel != null)
        {
            RebuildClueDeskCards(board, reqCount);
            UpdateThreadOverlay(animateThread);
        }
        else
            RebuildClueRows(board, reqCount);
    }

    /// <summary>白板阵列：线索卡按一列或两列网格排布，每张卡左侧配证物图标。</summary>
    private void RebuildClueDeskCards(ContentClueBoardDataDto board, int reqCount)
    {
        // Returns when the panel is in list mode.
        if (_deskPanel == null) return;
        // Pins are rebuilt from scratch, so a clue that is gone from the board no longer gets a
        // thread.
        _cardPinAnchors.Clear();
        foreach (var child in _deskPanel.GetChildren())
        {
            // Every card node is removed and freed; only the thread overlay and the gold trim
            // survive, so each Refresh builds fresh cards and fresh input handlers.
            if (child == _threadOverlay || child.Name == (StringName)"TopScrollGoldTrim") continue;
            _deskPanel.RemoveChild(child);
            child.QueueFree();
        }

        var clues = board.Clues ?? new List<ContentClueCardDto>();

        // An empty board gets one message and no pins.
        if (clues.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(_deskPanel, "EmptyClues",
                16f, 28f, _deskPanel.Size.X - 32f, 28f, "案台暂无线索卷宗可勘验。", 16, 1, true, 0x5C3A1E, 0)
                .MouseFilter = Control.MouseFilterEnum.Ignore;
            return;
        }

        const float padX = 10f, padTop = 16f;
        const float colGap = 16f;
        const float rowGap = 6f;
        // A single clue takes the full width; any other count uses two columns, and rows is the
        // ceiling of count / 2, so 5 clues give 3 rows.
        int cols = clues.Count == 1 ? 1 : 2;
        int rows = Math.Max(1, (clues.Count + cols - 1) / cols);
        // With a 714-wide desk and 2 columns: (714 − 20 − 16) / 2 = 339; the 190 floor applies to
        // the total before dividing.
        float cardW = MathF.Max(190f, _deskPanel.Size.X - padX * 2f - colGap * (cols - 1)) / cols;
        // Rows share the desk height after top and bottom padding and the row gaps; for 6 clues in
        // 3 rows: 314.2 − 16 − 10 − 12 = 276.2.
        float gridH = MathF.Max(64f, _deskPanel.Size.Y - padTop - padX - rowGap * (rows - 1));
        // Cards are capped at 99.2 tall, so a few clues do not stretch; 276.2 / 3 = 92.07 is used
        // as is.
        float cardH = MathF.Min(99.2f, gridH / rows);
        // The icon is at most 46.4 and keeps 16 px of card height free; a 92.07 card gets the full
        // 46.4.
        float iconSize = MathF.Min(46.4f, cardH - 16f);

        for (int i = 0; i < clues.Count; i++)
        {
            var c = clues[i];
            int col = i % cols;
            int row = i / cols;
            float cardX = padX + col * (cardW + colGap);
            float cardY = padTop + row * (cardH + rowGap);
            // The position in _selectedIds becomes the "#n" tag and decides whether the red
            // highlight is added.
            int idx = _selectedIds.IndexOf(c.Id);
            bool selected = idx >= 0;

            var cardBg = EnsureKitChild<OfficialNineSlice>(_deskPanel, $"DeskClueCard{i}", NineSliceScene);
            cardBg.FramePaths = Frames(LightRowCardFramePath);
            cardBg.StretchFlag = 3;
            cardBg.PatchMargins = LightRowCardPatch;
            cardBg.BlockInput = true;
            cardBg.MouseFilter = Control.MouseFilterEnum.Stop;
            cardBg.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            ApplyBox(cardBg, cardX, cardY, cardW, cardH);
            cardBg.RefreshVisual();

            // 悬停框：鼠标移入时显示
            var hoverBorder = EnsureKitChild<OfficialNineSlice>(cardBg, "HoverBorder", NineSliceScene);
            hoverBorder.FramePaths = Frames(ItemSlotNormalFramePath);
            hoverBorder.StretchFlag = 3;
            hoverBorder.PatchMargins = ItemSlotNormalPatch;
            // A half-transparent border, shown only while the mouse is over the card through the
            // handlers below.
            hoverBorder.AlphaByte = 120;
            hoverBorder.MouseFilter = Control.MouseFilterEnum.Ignore;
            hoverBorder.Visible = false;
            ApplyBox(hoverBorder, 0f, 0f, cardW, cardH);
            hoverBorder.RefreshVisual();

            if (selected) // 已勾选：红色高亮叠层
            {
                var selHi = EnsureKitChild<OfficialNineSlice>(cardBg, "SelectedHighlight", NineSliceScene);
                selHi.FramePaths = Frames(ItemSlotNormalFramePath);
                selHi.StretchFlag = 3;
                selHi.PatchMargins = ItemSlotNormalPatch;
                selHi.TintRgb = 0xC4211A;
                // The highlight is fully opaque during mismatch feedback, so the rejected pair
                // stands out.
                selHi.AlphaByte = _mismatchFlash ? 255 : 225;
                selHi.MouseFilter = Control.MouseFilterEnum.Ignore;
                ApplyBox(selHi, 0f, 0f, cardW, cardH);
                selHi.RefreshVisual();
            }

            // The id is copied per loop pass so each closure and local handler toggles its own
            // clue.
            string capturedId = c.Id;
            // The validity check is needed because the border is freed on the next rebuild while
            // these lambdas stay attached to the card.
            cardBg.MouseEntered += () => { if (GodotObject.IsInstanceValid(hoverBorder)) hoverBorder.Visible = true; };
            cardBg.MouseExited += () => { if (GodotObject.IsInstanceValid(hoverBorder)) hoverBorder.Visible = false; };
            // A left press on the card body toggles the clue; the local handler below captures
            // this pass's card and id.
            cardBg.GuiInput += OnDeskCardGuiInput;

            // 左侧证物图标
            const float iconX = 6f;
            // The icon is centred vertically and then moved 4 px down.
            float iconY = (cardH - iconSize) * 0.5f + 4f;
            var slot = EnsureKitChild<OfficialItemSlot>(cardBg, "EvidenceIconSlot", ItemSlotScene);
            slot.AllowSelect = false;
            slot.MouseFilter = Control.MouseFilterEnum.Pass;
            ApplyBox(slot, iconX, iconY, iconSize, iconSize);
            slot.RefreshVisual();

            string evName = ResolveEvidenceItemName(c, i);
            // Paints the slot as a template item named by the keyword match, with the detail, or
            // the title if the detail is empty, as its description.
            ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                true,
                evName,
                string.IsNullOrWhiteSpace(c.Detail) ? c.Title : c.Detail,
                string.Empty, string.Empty, string.Empty, string.Empty,
                0, i, false, 0, false,
                ItemInstanceTooltip.Source.Template, "", null, null, 0, null, null, false, null,
                0u, false, null, 0u, 0L, null, null, false), true);

            // 点击图标同样勾选 / 取消
            slot.SlotClicked += () => ToggleClue(capturedId, reqCount);

            // Text starts 6 px right of the icon and keeps at least 60 px of width even on narrow
            // cards.
            float textX = iconX + iconSize + 6f;
            float textW = MathF.Max(60f, cardW - textX - 6f);
            // A selected card shows its thread order in red; the others show their 1-based
            // position on the board.
            string tag = selected
                ? WrapColor(0xC4211A, $"【红线 #{idx + 1}】")
                : WrapColor(0xA65200, $"〔卷{i + 1}〕");
            string cardHint = string.IsNullOrWhiteSpace(c.SourceHint) ? string.Empty : " · " + c.SourceHint;
            OfficialModalHelper.CreateRichLabel(cardBg, "CardTitle", textX, 10f, textW, 24f,
                tag + " " + WrapColor(0x121423, c.Title) + WrapColor(0x5C3A1E, cardHint),
                14, 0, true, 0x121423, 0).MouseFilter = Control.MouseFilterEnum.Ignore;
            const float detailY = 30f;
            OfficialModalHelper.CreateRichLabel(cardBg, "CardDetail", textX, detailY, textW,
                MathF.Max(28f, cardH - detailY - 6f), c.Detail, 14, 0, false, 0x5C3A1E, 0)
                .MouseFilter = Control.MouseFilterEnum.Ignore;

            // The pin sits at the card's top centre, 6 px down, in desk coordinates; for card 0
            // with width 339 that is (179.5, 22).
            _cardPinAnchors[c.Id] = new Vector2(cardX + cardW * 0.5f, cardY + 6f);

            // AcceptEvent stops the press from reaching the desk or the overlay. The icon's
            // SlotClicked may fire in the same frame, and ToggleClue filters that duplicate.
            void OnDeskCardGuiInput(InputEvent ev)
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    ToggleClue(capturedId, reqCount);
                    cardBg.AcceptEvent();
                }
            }
        }

        // 把红线层盖到所有卡片之上
        if (_threadOverlay != null && _threadOverlay.GetParent() == _deskPanel)
            _deskPanel.MoveChild(_threadOverlay, _deskPanel.GetChildCount() - 1);
    }

    /// <summary>按已选卷宗的锚点重绘红线层。</summary>
    private void UpdateThreadOverlay(bool animate)
    {
        // Does nothing in list mode, where no overlay exists.
        if (_threadOverlay == null) return;
        // Anchors follow selection order, so threads run first → second → third; a selected id
        // with no pin is skipped.
        var anchors = new List<Vector2>(_selectedIds.Count);
        foreach (var id in _selectedIds)
            if (_cardPinAnchors.TryGetValue(id, out var pos))
                anchors.Add(pos);
        // The current flash state is passed along, so a toggle (which clears the flash) also
        // resets the thread colours.
        _threadOverlay.SetAnchors(anchors, animate, _mismatchFlash);
    }

    /// <summary>按线索文字中的关键字挑选证物图标对应的道具名，无匹配时按下标轮转兜底。</summary>
    private static string ResolveEvidenceItemName(ContentClueCardDto clue, int index)
    {
        // Title, hint and detail are searched together. The groups are tested in a fixed order and
        // the first group with any substring match wins, so a text with keywords from two groups
        // gets the earlier group's item.
        string text = $"{clue.Title} {clue.SourceHint} {clue.Detail}";
        if (text.Contains("账") || text.Contains("册") || text.Contains("簿") || text.Contains("录"))
            return "灵饰指南书";
        if (text.Contains("信") || text.Contains("函") || text.Contains("笺") || text.Contains("纸"))
            return "金蛇信";
        if (text.Contains("牌") || text.Contains("令") || text.Contains("印"))
            return "白衣人的令牌";
        if (text.Contains("图") || text.Contains("路线") || text.Contains("卷宗"))
            return "藏宝图";
        if (text.Contains("靴") || text.Contains("鞋") || text.Contains("足迹"))
            return "马靴";
        if (text.Contains("灯") || text.Contains("夜") || text.Contains("火"))
            return "红灯笼";
        if (text.Contains("香") || text.Contains("茶") || text.Contains("药") || text.Contains("酒"))
            return "百岁香";
        if (text.Contains("箱") || text.Contains("柜"))
            return "神秘宝箱";
        if (text.Contains("供") || text.Contains("证词") || text.Contains("口"))
            return "制造指南书";
        // No keyword matched: the icon is chosen by the card index, so unmatched cards still get
        // different icons.
        return EvidenceIconFallbacks[index % EvidenceIconFallbacks.Length];
    }

    /// <summary>
    /// List mode for boards over the threshold: one full-width row per clue with its own toggle
    /// button. There are no pins or threads, so the selection shows only through tags and button
    /// captions.
    /// </summary>
    private void RebuildClueRows(ContentClueBoardDataDto board, int reqCount)
    {
        // Returns when the panel is in whiteboard mode or the scroll list has no content root.
        if (_cluesScroll?.ContentRoot == null) return;
        var root = _cluesScroll.ContentRoot;
        // All rows are freed and rebuilt on every Refresh, so each row's button and handlers
        // reflect the current selection and _pending.
        foreach (var child in root.GetChildren())
        {
            root.RemoveChild(child);
            child.QueueFree();
        }

        const float pad = 6f;
        const float inh = 78.4f;
        const float btnH = 28f;
        const float toggleBtnW = 120f;
        // Row width follows the scroll list but never drops below 280.
        float w = MathF.Max(280f, _cluesScroll.Size.X - pad * 2f);
        const float cardGap = 6f;
        float y = pad;

        // With no clues, the content height is the message row plus padding: 28 + 12 = 40.
        if (board.Clues == null || board.Clues.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(root, "EmptyClues", pad, pad, w, 28f,
                "暂无线索可勘验。", 14, 1, true, 0xF5EED8, 1)
                .MouseFilter = Control.MouseFilterEnum.Ignore;
            // The scroll list is given the content height directly instead of measuring it, and is
            // then told to update visibility and metrics.
            _cluesScroll.PrecomputedContentHeight = 28f + pad * 2f;
            _cluesScroll.SyncStaticChildrenVisibility();
            _cluesScroll.RefreshScrollMetrics();
            return;
        }

        for (int i = 0; i < board.Clues.Count; i++)
        {
            var c = board.Clues[i];
            int idx = _selectedIds.IndexOf(c.Id);
            bool selected = idx >= 0;

            // Each row takes 78.4 plus a 6 gap, starting at y = 6.
            var cardBg = OfficialModalHelper.CreateLightSlotBar(root, $"ClueCard{i}", pad, y, w, inh);
            cardBg.BlockInput = true;
            cardBg.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            cardBg.RefreshVisual();

            // The title and detail leave room for the 120-wide toggle button and its margins.
            float textW = w - toggleBtnW - 30f;
            string selectedMark = selected
                ? WrapColor(0xFF4D4D, $"【已选 #{idx + 1}】 ")
                : string.Empty;
            string hint = string.IsNullOrWhiteSpace(c.SourceHint) ? string.Empty : $"（来源：{c.SourceHint}）";

            var titleLbl = OfficialModalHelper.CreateRichLabel(cardBg, "Title", 10f, 4f, textW, 24f,
                $"{selectedMark}{i + 1}. {c.Title}{hint}", 14, 0, true,
                0x121423, 0);
            titleLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            float detailY = 28f;
            var detailLbl = OfficialModalHelper.CreateRichLabel(cardBg, "Detail", 10f, detailY,
                textW, inh - 24f - 6f, c.Detail, 14, 0, false, 0x5C3A1E, 0);
            detailLbl.MouseFilter = Control.MouseFilterEnum.Ignore;

            // Copied per pass so the closure and the local handler each toggle their own row's
            // clue.
            string capturedId = c.Id;
            cardBg.GuiInput += OnCardGuiInput;

            // Both the button and a left press on the row body call ToggleClue with the same id;
            // the per-frame filter there keeps the result to one change.
            var toggleBtn = OfficialModalHelper.CreatePresetButton(cardBg, "ToggleBtn", selected ? "已选 · 取消" : "勾选线索",
                w - toggleBtnW - 6f, (inh - btnH) * 0.5f,
                toggleBtnW, btnH, () => ToggleClue(capturedId, reqCount), selected);
            // Row buttons are disabled while a request is pending, matching the guard inside
            // ToggleClue.
            toggleBtn.SetDisabledState(_pending);

            y += inh + cardGap;

            void OnCardGuiInput(InputEvent ev)
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    ToggleClue(capturedId, reqCount);
                    cardBg.AcceptEvent();
                }
            }
        }

        // After n rows, y = 6 + n × 84.4; for 8 clues that is 681.2, which sets the scrollable
        // height.
        _cluesScroll.PrecomputedContentHeight = MathF.Max(pad * 2f, y);
        _cluesScroll.SyncStaticChildrenVisibility();
        _cluesScroll.RefreshScrollMetrics();
    }

    /// <summary>
    /// Adds or removes one clue, keeping the selection at most reqCount long, then refreshes the
    /// whole panel.
    /// </summary>
    private void ToggleClue(string clueId, int reqCount)
    {
        // Ignored while a request is pending, after Dismiss, or for an empty id.
        if (_pending || !_open || string.IsNullOrEmpty(clueId)) return;
        // 同一帧内卡片与图标双订阅可能触发两次，只滤同帧重复。
        ulong f = Godot.Engine.GetProcessFrames();
        // Only the same clue in the same process frame is dropped; a different clue, or the same
        // clue in a later frame, still toggles.
        if (f == _lastToggleFrame && string.Equals(_lastToggleClueId, clueId, StringComparison.Ordinal))
            return;
        _lastToggleFrame = f;
        _lastToggleClueId = clueId;
        // Any change of selection ends the mismatch state, so the highlight and thread colours
        // return to normal on this refresh.
        _mismatchFlash = false;

        bool yes = false;
        // A clue already selected is simply removed, and the ones after it move up one place in
        // the thread order.
        int idx = _selectedIds.IndexOf(clueId);
        if (idx >= 0)
        {
            _selectedIds.RemoveAt(idx);
            SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        }
        else
        {
            // A full selection drops its oldest entries first: with a count of 2 and [A, B]
            // selected, clicking C gives [B, C].
            while (_selectedIds.Count >= reqCount)
                _selectedIds.RemoveAt(0);
            _selectedIds.Add(clueId);
            yes = true;
            // A different sound plays when this pick fills the selection to the required count.
            SfxManager.Instance?.PlayOfficialEvent(_selectedIds.Count == reqCount
                ? "ui/ui/ui_check"
                : "ui/ui/ui_click");
        }

        // Old rejection text is cleared so the feedback area shows the hint again.
        _feedbackText = string.Empty;
        // The thread animates only when a clue was added and at least two are selected, because
        // one pin has no thread to grow.
        Refresh(animateThread: yes && _selectedIds.Count >= 2);
    }

    /// <summary>
    /// Clears the whole selection, feedback and mismatch state in one step; blocked while pending
    /// or closed.
    /// </summary>
    private void ResetSelection()
    {
        if (_pending || !_open) return;
        _selectedIds.Clear();
        _feedbackText = string.Empty;
        _mismatchFlash = false;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        Refresh();
    }

    private void SubmitDeduce()
    {
        if (_pending || !_open) return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_button_click");
        // The selection is copied so later toggles cannot change the request; the task is
        // discarded because SendSubmitAsync handles its own state and UI.
        _ = SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Action = "deduce",
            ClueIds = new List<string>(_selectedIds),
        }, isCancel: false);
    }

    private void CloseByCancel()
    {
        if (_pending || !_open) return;
        // Under the "reject" policy no cancel request is sent, whatever path called this.
        if (_panel.ClosePolicy == "reject") return;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        _ = SendSubmitAsync(new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = true,
            Action = "cancel",
        }, isCancel: true);
    }

    /// <summary>
    /// Shared by deduce and cancel; isCancel selects how the reply is read.
    /// </summary>
    private async Task SendSubmitAsync(ContentPanelSubmitDto req, bool isCancel)
    {
        // Set before the first await and cleared in finally, so a second click cannot send a
        // second request.
        _pending = true;
        // The tree is taken before awaiting because the node may be freed by then; the stamp only
        // needs the tree.
        var tree = GetTree(); // _pending 期间面板可能被销毁；先缓存 tree，供胜利印章动画使用。
        // Disables the buttons and row toggles at once, before the reply arrives.
        Refresh();

        try
        {
            var resp = await _submit(req);
            // No reply: the panel stays open and shows a retry message with the shake, but only if
            // the node still exists and is open.
            if (resp == null)
            {
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    _feedbackText = "未收到服务端回包，请稍后重试。";
                    TriggerMismatchFeedback();
                }
                return;
            }

            // Matched is read only for deductions; a cancel reply that carries it still goes
            // through the cancel branch below.
            if (!isCancel && resp.Matched == true)
            {
                // 校验通过
                string summaryMsg = string.IsNullOrWhiteSpace(resp.SummaryToastZh)
                    ? "线索拼合印证成功，真相已明！"
                    : resp.SummaryToastZh;
                SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_hud_achievement");
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                // The stamp is static and hangs off the cached tree, so it plays even if the panel
                // is already gone.
                SpawnVictorySealStamp(tree, summaryMsg);
                ToastManager.Instance?.ShowToast(_panel.Title, summaryMsg, 4f, 0.4f, false);

                // Closes and raises Finished only if nothing else has dismissed the panel
                // meanwhile, so Finished fires at most once.
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    Dismiss();
                    Finished?.Invoke();
                }
                return;
            }

            // Everything below writes to this panel, so it stops if the panel was freed or
            // dismissed during the await.
            if (!GodotObject.IsInstanceValid(this) || !_open) return;

            if (isCancel)
            {
                // Cancel succeeds only if the server's reply says Ok; otherwise the server's
                // error, or a default text, is shown and the panel stays.
                if (resp.Ok)
                {
                    Dismiss();
                    Finished?.Invoke();
                }
                else
                {
                    _feedbackText = resp.Error ?? "当前案情紧张，暂不可撤出推理板。";
                    TriggerMismatchFeedback();
                }

                return;
            }

            // The server's counts replace the local ones, so the status line shows its view of
            // attempts.
            if (resp.AttemptCount.HasValue) _attemptCount = resp.AttemptCount.Value;
            if (resp.MaxAttempts.HasValue) _maxAttempts = resp.MaxAttempts.Value;

            // Closing needs all three: a limit above 0, the limit reached, and a non-empty status
            // other than "waiting" in any case. For example, 3/3 with status "failed" closes,
            // while 3/3 with "waiting" stays open.
            bool attemptExhausted = _maxAttempts > 0
                && _attemptCount >= _maxAttempts
                && !string.IsNullOrWhiteSpace(resp.Status)
                && !string.Equals(resp.Status, "waiting", StringComparison.OrdinalIgnoreCase);
            if (attemptExhausted)
            {
                // Rebuttal text is preferred over the error text, and a default is used when
                // neither is present.
                string exhaustedMsg = resp.RebuttalText ?? resp.Error ?? "推演次数已尽，此事暂且搁置。";
                SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
                ToastManager.Instance?.ShowToast(_panel.Title, exhaustedMsg, 4f, 0.4f, false);
                Dismiss();
                Finished?.Invoke();
                return;
            }

            // An ordinary mismatch: the selection is kept so the player can change one clue, and
            // the rebuttal is shown in red.
            _feedbackText = resp.RebuttalText ?? resp.Error ?? "这两条线索尚存矛盾之处，请换组重新拼合！";
            TriggerMismatchFeedback();
        }
        finally
        {
            // Runs on every exit, including early returns; the final Refresh re-enables the
            // buttons and rebuilds the cards so the stronger highlight from
            // TriggerMismatchFeedback shows.
            _pending = false;
            if (GodotObject.IsInstanceValid(this) && _open)
                Refresh();
        }
    }

    /// <summary>
    /// 失败回弹：红线转为警示色，窗口左右抖动。
    /// </summary>
    private void TriggerMismatchFeedback()
    {
        // Set before the overlay update and the later Refresh, so both pick up the warning style.
        _mismatchFlash = true;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
        // Redraws at once with no grow animation, so the whole thread turns to the warning colour.
        UpdateThreadOverlay(false);

        // The window can be gone if the chrome was already released.
        var win = _chrome?.Window;
        if (win != null && GodotObject.IsInstanceValid(win))
        {
            // A running shake is killed and the window snapped back to its base, so back-to-back
            // failures do not add up offsets.
            _shakeTween?.Kill();
            win.Position = _baseWinPos;
            _shakeTween = win.CreateTween();
            // The window swings −6, +6, −3.6 and +2.4 px, then back to base, over 0.045 × 3 + 0.04
            // × 2 = 0.215 s.
            float amp = 6f;
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(-amp, 0), 0.045f);
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(amp, 0), 0.045f);
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(-amp * 0.6f, 0), 0.045f);
            _shakeTween.TweenProperty(win, "position", _baseWinPos + new Vector2(amp * 0.4f, 0), 0.04f);
            _shakeTween.TweenProperty(win, "position", _baseWinPos, 0.04f);
        }
    }

    private static ImageTexture? TryGetVerdictSealTexture()
    {
        var imagePath = "res://client/assets/经典风格/aigc_phase25/yinyang_verdict_seal.png";

        // Returns null when the image is neither registered in the resource pack nor present as a
        // file, and the caller then builds the seal from nine-slices.
        if (!ResourcePackRegistry.Has("经典UI", "经典风格/aigc_phase25/yinyang_verdict_seal.png")
            && !Godot.FileAccess.FileExists(imagePath))
            return null;

        var was = ClassicAssetLoader.LoadWas(imagePath);
        // Only a valid, non-fallback load with at least one frame is used; its first frame is the
        // seal.
        if (was.Valid && !was.IsFallback && was.Frames.GetLength(0) > 0 && was.Frames.GetLength(1) > 0)
            return was.Frames[0, 0];

        return null;
    }

    /// <summary>
    /// 通关印章：印章从放大状态压落到位，随后抖动、镜头同震，停留片刻后淡出。
    /// </summary>
    private static void SpawnVictorySealStamp(SceneTree tree, string summaryMsg)
    {
        // Static and driven only by the tree, so it runs after the panel is gone; it stops if the
        // root is unavailable.
        if (tree?.Root == null || !GodotObject.IsInstanceValid(tree.Root)) return;
        // An empty visible rect falls back to the game's base resolution, so the centring below
        // still has a size.
        var rootVp = tree.Root.GetVisibleRect().Size;
        if (rootVp.X <= 0 || rootVp.Y <= 0)
            rootVp = Vec(UIManager.GAME_W, UIManager.GAME_H);

        // 独立的顶层 CanvasLayer，不受相机影响。
        var layer = new CanvasLayer { Name = "ClueVictorySealLayer", Layer = 120 };
        // The layer hangs on the root rather than on the panel, so dismissing the panel does not
        // cut the animation short.
        tree.Root.AddChild(layer);

        // A plain Control created through ClassDB serves as the animated stage; it ignores the
        // mouse so clicks pass under it.
        var stage = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        stage.Name = "VerdictSealStage";
        stage.MouseFilter = Control.MouseFilterEnum.Ignore;
        const float stageW = 414.4f, stageH = 217.6f;
        // Centred horizontally and placed at 45% of the free vertical space, a little above
        // centre.
        ApplyBox(stage, (rootVp.X - stageW) * 0.5f, (rootVp.Y - stageH) * 0.45f, stageW, stageH);
        // The pivot sits at 42% of the stage height, near the seal, so scaling down reads as the
        // seal pressing in place.
        stage.PivotOffset = Vec(stageW * 0.5f, stageH * 0.42f);
        // The stage starts at 2.35 times size and at alpha 110 out of 255; the tween below brings
        // it to full size and full alpha.
        stage.Scale = Vec(2.35f, 2.35f);
        stage.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 110);
        layer.AddChild(stage);

        const float sealW = 140.8f;
        // The seal is centred in the stage: (414.4 − 140.8) / 2 = 136.8.
        float sealX = (stageW - sealW) * 0.5f;
        const float sealY = 6f;
        // 真图优先；缺图时用九宫格拼出印章。
        var sealTex = TryGetVerdictSealTexture();
        // The loaded texture is used when present; otherwise a shadow, red body, gold rim and text
        // are built from nine-slices.
        if (sealTex != null)
        {
            var img = ClassicImage.Of(sealTex, true);
            img.Name = "VerdictSealImage";
            img.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            img.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            img.MouseFilter = Control.MouseFilterEnum.Ignore;
            img.RotationDegrees = -5f;
            img.PivotOffset = Vec(sealW * 0.5f, sealW * 0.5f);
            ApplyBox(img, sealX, sealY, sealW, sealW);
            stage.AddChild(img);
        }
        else
        {
            // 印章投影
            var sealShadow = EnsureKitChild<OfficialNineSlice>(stage, "VerdictSealShadow", NineSliceScene);
            sealShadow.FramePaths = Frames(DarkInsetFramePath);
            sealShadow.StretchFlag = 3;
            sealShadow.PatchMargins = DarkInsetPanelPatch;
            sealShadow.AlphaByte = 195;
            sealShadow.RotationDegrees = -6f;
            sealShadow.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The shadow is offset 6 px down and right of the body and shares its −6° tilt.
            ApplyBox(sealShadow, sealX + 6f, sealY + 6f, sealW, sealW);
            sealShadow.RefreshVisual();

            // 印体：朱红
            var sealBody = EnsureKitChild<OfficialNineSlice>(stage, "VerdictSealBody", NineSliceScene);
            sealBody.FramePaths = Frames(RedClaimFramePath);
            sealBody.StretchFlag = 3;
            sealBody.PatchMargins = RedClaimButtonPatch;
            sealBody.RotationDegrees = -6f;
            sealBody.PivotOffset = Vec(sealW * 0.5f, sealW * 0.5f);
            sealBody.MouseFilter = Control.MouseFilterEnum.Ignore;
            ApplyBox(sealBody, sealX, sealY, sealW, sealW);
            sealBody.RefreshVisual();

            // 金环
            var sealRim = EnsureKitChild<OfficialNineSlice>(sealBody, "VerdictSealGoldRim", NineSliceScene);
            sealRim.FramePaths = Frames(ItemSlotNormalFramePath);
            sealRim.StretchFlag = 3;
            sealRim.PatchMargins = ItemSlotNormalPatch;
            sealRim.AlphaByte = 235;
            sealRim.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The rim is a child of the body, so it inherits the body's rotation and sits 6 px
            // inside its edges.
            ApplyBox(sealRim, 6f, 6f, sealW - 12f, sealW - 12f);
            sealRim.RefreshVisual();

            // 印文「铁证如山」
            var sealLbl = OfficialModalHelper.CreateRichLabel(sealBody, "SealWord", 6f, 10f, sealW - 12f, sealW - 20f,
                "铁证\n如山", 36, 1, false, 0xFFFFFF, 2);
            // The outline colour and vertical alignment are set after creation, because the
            // creation call does not take them.
            sealLbl.EdgeColorRgb = 0xFF4D4D;
            sealLbl.VerticalBoundAlign = 1;
            sealLbl.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        float labelW = stageW;
        const float labelH = 52.8f;
        // The banner sits under the seal at 6 + 140.8 + 6 = 152.8 and ends at 205.6, inside the
        // 217.6 stage.
        float labelY = sealY + sealW + 6f;
        var labelBg = EnsureKitChild<OfficialNineSlice>(stage, "VictorySealBanner", NineSliceScene);
        labelBg.FramePaths = Frames(LightRowCardFramePath);
        labelBg.StretchFlag = 3;
        labelBg.PatchMargins = LightRowCardPatch;
        labelBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        ApplyBox(labelBg, 0f, labelY, labelW, labelH);
        labelBg.RefreshVisual();

        var labelRich = OfficialModalHelper.CreateRichLabel(labelBg, "SealSummary", 16f, 6f, labelW - 32f, labelH - 12f,
            summaryMsg, 16, 1, false, 0x121423, 0);
        labelRich.VerticalBoundAlign = 1;
        labelRich.MouseFilter = Control.MouseFilterEnum.Ignore;

        // The stage position is captured after ApplyBox, so the shake steps below are offsets from
        // the final spot.
        var stageBasePos = stage.Position;

        // 压落：缩放归位并淡入
        var tw = stage.CreateTween();
        // Scale and fade run together: scale settles in 0.16 s with a quint ease-out, and alpha
        // reaches full in 0.14 s.
        tw.SetParallel(true);
        tw.TweenProperty(stage, "scale", Vector2.One, 0.16f).SetTrans(Tween.TransitionType.Quint).SetEase(Tween.EaseType.Out);
        tw.TweenProperty(stage, "modulate", OfficialKitAssets.Rgb(0xFFFFFF, 255), 0.14f);
        // Everything after this runs in sequence, once the parallel drop ends.
        tw.SetParallel(false);

        // 落定后抖动
        tw.TweenCallback(Callable.From(() => SfxManager.Instance?.PlayOfficialEvent("ui/ui/Choose_brand")));
        // The stage shakes by (−10, 6), (10, −5), (−5.5, 3), (3.5, 0) and then returns, over 0.165
        // s.
        float sv = 10f;
        tw.TweenProperty(stage, "position", stageBasePos + Vec(-sv, sv * 0.6f), 0.035f);
        tw.TweenProperty(stage, "position", stageBasePos + Vec(sv, -sv * 0.5f), 0.035f);
        tw.TweenProperty(stage, "position", stageBasePos + Vec(-sv * 0.55f, sv * 0.30f), 0.035f);
        tw.TweenProperty(stage, "position", stageBasePos + Vec(sv * 0.35f, 0), 0.030f);
        tw.TweenProperty(stage, "position", stageBasePos, 0.030f);

        // 镜头同震
        var cam = tree.Root.GetCamera2D();
        // The camera tween is separate and waits 0.15 s, close to the 0.16 s drop, so the camera
        // shakes as the seal lands.
        if (cam != null && GodotObject.IsInstanceValid(cam))
        {
            // The current offset is captured and restored by the last step, so a camera that
            // already had an offset keeps it.
            var camOffset = cam.Offset;
            var ftw = cam.CreateTween();
            ftw.TweenInterval(0.15f);
            ftw.TweenProperty(cam, "offset", camOffset + Vec(-sv * 0.8f, sv * 0.5f), 0.040f);
            ftw.TweenProperty(cam, "offset", camOffset + Vec(sv * 0.8f, -sv * 0.4f), 0.040f);
            ftw.TweenProperty(cam, "offset", camOffset + Vec(-sv * 0.4f, 0), 0.040f);
            ftw.TweenProperty(cam, "offset", camOffset, 0.040f);
        }

        // 静置 1.15s 后淡出
        tw.TweenInterval(1.15f);
        // After a 1.15 s hold the stage fades out in 0.32 s, so the whole effect lasts about 0.16
        // + 0.165 + 1.15 + 0.32 ≈ 1.8 s.
        tw.TweenProperty(stage, "modulate", OfficialKitAssets.Rgb(0xFFFFFF, 0), 0.32f);
        // Freeing the layer takes the stage and everything under it, so no nodes are left behind.
        tw.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(layer)) layer.QueueFree();
        }));
    }

    private void OnOverlayInput(InputEvent ev)
    {
        if (_chrome == null || !_open) return;
        // A right click is treated like the close button and obeys the same reject policy and
        // pending rule.
        if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
        {
            if (_panel.ClosePolicy != "reject" && !_pending)
                CloseByCancel();
            // The click is accepted even when closing is not allowed, so it never falls through to
            // nodes under the modal.
            _chrome.Overlay.AcceptEvent();
        }
    }

    // ==================== 红线层 ====================

    /// <summary>
    /// 红线画布：按已选卷宗的锚点依次牵出下垂的红线，并在每个锚点画钉。
    /// </summary>
    private sealed partial class ClueRedThreadOverlay : Node2D
    {
        /// <summary>
        /// While a thread is growing, progress rises by 4.5 per second, so 0 → 1 takes about 0.22
        /// s, and each frame asks for a redraw; at 1 it stops redrawing.
        /// </summary>
        public override void _Process(double delta)
        {
            if (_progress < 1f)
            {
                _progress = Mathf.Min(1f, _progress + (float)delta * 4.5f);
                QueueRedraw();
            }
        }

        /// <summary>
        /// A copy of the caller's anchors in thread order, so later changes to the caller's list do
        /// not affect drawing.
        /// </summary>
        private readonly List<Vector2> _anchors = new();
        private bool _errorFlash;
        /// <summary>
        /// Starts at 1 so the first draw shows whole threads; it is reset to 0 only by an animated
        /// SetAnchors.
        /// </summary>
        private float _progress = 1f;

        public void SetAnchors(List<Vector2> anchors, bool animate, bool errorFlash)
        {
            _anchors.Clear();
            _anchors.AddRange(anchors);
            _errorFlash = errorFlash;
            // The grow animation is used only when asked for and there are at least two pins;
            // otherwise threads appear whole.
            _progress = animate && _anchors.Count >= 2 ? 0f : 1f;
            QueueRedraw();
        }

        /// <summary>
        /// Threads are drawn only between consecutive anchors, so n pins give n − 1 threads, all
        /// growing together at the same progress.
        /// </summary>
        public override void _Draw()
        {
            if (_anchors.Count == 0) return;

            // Each thread is drawn twice: a wide translucent danger-coloured band under a thin red
            // line; both are brighter in the error state.
            var cLine = ClassicColorRules.With(ClassicColorRules.DANGER, _errorFlash ? 0.42f : 0.24f);
            var cThread = OfficialKitAssets.Rgb(_errorFlash ? 0xFF4D4D : 0xC4211A, 238);
            var cNodeMid = OfficialKitAssets.Rgb(0xC4211A, 240);
            var cNodeCore = OfficialKitAssets.Rgb(0xFFD966, 235);

            for (int i = 0; i + 1 < _anchors.Count; i++)
            {
                var a = _anchors[i];
                var b = _anchors[i + 1];
                // The sag grows with distance up to 26 px: 100 px apart gives 13, and 200 or more
                // gives 26.
                float dist = a.DistanceTo(b);
                float sag = MathF.Min(26f, dist * 0.13f);
                // A whole thread is 14 pieces; while growing, only ceil(14 × progress) are drawn,
                // for example 7 at progress 0.5.
                int segN = Math.Max(1, (int)MathF.Ceiling(14f * _progress));
                var prev = a;
                for (int s = 1; s <= segN; s++)
                {
                    // The last piece is cut at the current progress, so the tip moves smoothly; at
                    // progress 0 one zero-length piece is drawn.
                    float tt = MathF.Min(_progress, s / 14f);
                    // The sine term is 0 at both pins and largest halfway, and positive y points
                    // down, so the thread hangs below the straight line.
                    var p = a.Lerp(b, tt) + new Vector2(0f, sag * MathF.Sin(tt * MathF.PI));
                    DrawLine(prev, p, cLine, 6f, true);
                    DrawLine(prev, p, cThread, 2.6f, true);
                    prev = p;
                }
            }

            // Pins are drawn after all threads so they sit on top of thread ends; each is three
            // rings that shrink from band colour to red to gold.
            foreach (var p in _anchors)
            {
                DrawCircle(p, 7.5f, cLine);
                DrawCircle(p, 5.2f, cNodeMid);
                DrawCircle(p, 2.5f, cNodeCore);
            }
        }
    }
}
