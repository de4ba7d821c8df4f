/*
 * Shows a modal panel where the player picks one of several quest reward options and confirms it
 * through an async callback supplied by the caller. OpenForCallback is the entry point. During
 * battle it stores the request as a single pending record, which the BattleExited event replays
 * through TryFlushDeferredCallback. Otherwise it filters the options, shows the window, rebuilds
 * one card per option, then sizes and centers the panel. Card and button clicks go through
 * SelectIndex into RefreshSelectionVisuals. Confirming awaits the callback with the chosen option
 * Id and closes only on a true result, while any close before completion fires the cancel callback
 * at most once.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Quest;
using DORSAREN.UI.OfficialKit;
using static DORSAREN.UI.OfficialKit.OfficialSkinPresets;

/// <summary>
/// 任务自选奖励面板（官服「选择奖励物品」布局，279:4666 参考复刻）。
/// WindowId 72 槽；服务器驱动由 <see cref="QuestRewardChoiceManager"/> 管理。
/// </summary>
public partial class QuestRewardChoicePanel : BasePanel
{
    /// <summary>
    /// Window slot number used with WindowManager to show, check and close this panel; _Ready also
    /// assigns it to WindowId.
    /// </summary>
    public const int WINDOW_ID = 72;
    public const float PANEL_W = 476f;

    /// <summary>
    /// Header banner box in panel coordinates is at (16, 38), sized 444×66; the quest name and
    /// subtitle labels sit 18 px inside it, at y 47 and y 73.
    /// </summary>
    private const float HeaderX = 16f;
    private const float HeaderY = 38f;
    private const float HeaderW = 444f;
    private const float HeaderH = 66f;
    /// <summary>
    /// Top of the list backdrop; the scroll list itself starts 14 px lower, at y 126, which matches
    /// ListPadY.
    /// </summary>
    private const float ListBoxY = 112f;
    private const float ListPadX = 16f;
    private const float ListPadY = 14f;
    /// <summary>
    /// Card height and gap give a content height of n·84 + (n−1)·8, e.g. 360 for four options;
    /// MaxVisibleCards caps the viewport at three cards, 268 px.
    /// </summary>
    private const float CardH = 84f;
    private const float CardGap = 8f;
    private const int MaxVisibleCards = 3;
    private const float SlotSize = 50f;
    /// <summary>
    /// FooterGap (10) is also reused as the card title's top offset, the spacing before the card's
    /// select button and the scroll bar width.
    /// </summary>
    private const float FooterGap = 10f;
    private const float FooterH = 52f;

    private OfficialNineSlice _shellBg;
    private OfficialNineSlice _titleBar;
    private OfficialNineSlice _titlePlate;
    private OfficialRichText _titleLabel;
    private OfficialButton _closeBtn;
    private OfficialNineSlice _headerBg;
    private OfficialRichText _questNameLabel;
    private OfficialRichText _subtitleLabel;
    private OfficialNineSlice _listBackdrop;
    private OfficialScrollList _scrollList;
    private OfficialScrollBar _scrollBar;
    private OfficialRichText _footerHintLabel;
    private OfficialButton _cancelBtn;
    private OfficialButton _confirmBtn;

    /// <summary>
    /// Filtered options in display order; an index here matches the card at the same index in
    /// _cardViews and the value of _selectedIndex.
    /// </summary>
    private readonly List<QuestRewardChoiceOptionDto> _choices = new();
    private readonly List<OptionCardView> _cardViews = new();
    private string _questName = "任务奖励";
    private string _subtitleHint = "请从以下奖励中任选 1 项领取（确认后立即发放）：";
    /// <summary>
    /// The confirm callback receives the chosen option Id and resolves true when the reward was
    /// granted; it and _onCancelled belong to the request currently shown.
    /// </summary>
    private Func<string, Task<bool>> _onConfirmAsync;
    private Action _onCancelled;
    /// <summary>
    /// -1 means nothing is selected; the confirm button stays disabled until a valid index is set.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// _submitting is true while the confirm callback is awaited and blocks selecting, cancelling
    /// and repeat confirms. _completed marks a successful or callback-less confirm so OnClosed
    /// skips the cancel callback. _suppressCancelOnClose is raised only inside OpenForCallback.
    /// </summary>
    private bool _submitting;
    private bool _completed;
    private bool _suppressCancelOnClose;

    /// <summary>
    /// Placeholder height until ApplyLayoutMetrics derives the real one from the option count;
    /// FixedSize reports whichever value is current.
    /// </summary>
    private float _currentPanelH = 350f;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    public override Vector2 FixedSize => Vec(PANEL_W, _currentPanelH);

    public int SelectedIndex => _selectedIndex;
    public bool HasDeferredCallback => _deferredCallback != null;
    /// <summary>
    /// Also reports true while the confirm button has not been built yet.
    /// </summary>
    public bool IsConfirmDisabled => _confirmBtn?.IsDisabled ?? true;

    // 战斗中收到的请求先缓存，退出战斗后自动补发弹窗（不覆盖正在选择的当前请求）
    private DeferredCallbackRequest _deferredCallback;
    /// <summary>
    /// Prevents subscribing OnBattleExitedForDeferred to BattleExited more than once while a
    /// request is pending.
    /// </summary>
    private bool _battleExitBound;

    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T2_Functional;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // Controls are created before the first layout pass, which sizes them for the current
        // option count (zero at this point, so the list area is one card tall).
        BuildOfficialShell();
        ApplyLayoutMetrics();
    }

    // 战斗中拦截输入
    public override void _GuiInput(InputEvent @event)
    {
        // While the UI is in battle mode, events reaching this panel are consumed so its cards and
        // buttons cannot be used mid-battle.
        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            AcceptEvent();
            return;
        }

        base._GuiInput(@event);
    }

    public override void _Input(InputEvent @event)
    {
        // While visible in battle, input skips the base handling entirely; when hidden or out of
        // battle it is passed on.
        if (Visible && UIManager.Instance?.IsInBattleForUi() == true)
        {
            return;
        }

        base._Input(@event);
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Size is recomputed before centering so CenterOnGameArea works with the height for the
        // current options.
        ApplyLayoutMetrics();
        CenterOnGameArea();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // This flag is raised while OpenForCallback installs a new request, so a close triggered
        // during that step does not fire the new request's cancel callback.
        if (_suppressCancelOnClose)
        {
            return;
        }

        if (!_completed)
        {
            // Callbacks are copied and cleared before invoking, so the cancel callback runs at
            // most once even if it closes or reopens the panel itself.
            var onCancelled = _onCancelled;
            _onCancelled = null;
            _onConfirmAsync = null;
            onCancelled?.Invoke();
        }
    }

    public override void _ExitTree()
    {
        // Unsubscribes from BattleExited so the event bus does not call back into a freed panel.
        ClearDeferredCallback();
        base._ExitTree();
    }

    /// <summary>清理战斗中缓存的延迟请求。</summary>
    public void ClearDeferredCallback()
    {
        _deferredCallback = null;
        UnbindBattleExit();
    }

    /// <summary>离开战斗后补发缓存弹窗。</summary>
    public bool TryFlushDeferredCallback()
    {
        // Returns false when nothing is stored, and also while still in battle, leaving the
        // request stored for the next BattleExited.
        if (_deferredCallback == null)
        {
            return false;
        }

        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            return false;
        }

        // The record is cleared and the handler detached before reopening, so a later BattleExited
        // cannot replay the same request a second time.
        var pending = _deferredCallback;
        _deferredCallback = null;
        UnbindBattleExit();
        OpenForCallback(
            pending.QuestName,
            pending.Choices,
            pending.OnConfirmAsync,
            pending.OnCancelled,
            pending.SubtitleHint);
        return true;
    }

    private void OnBattleExitedForDeferred()
    {
        TryFlushDeferredCallback();
    }

    private void BindBattleExit()
    {
        // Skips when already subscribed or when no event bus exists; in the latter case a stored
        // request only opens through an explicit TryFlushDeferredCallback call.
        if (_battleExitBound || UIEventBus.Instance == null)
        {
            return;
        }

        UIEventBus.Instance.BattleExited += OnBattleExitedForDeferred;
        _battleExitBound = true;
    }

    private void UnbindBattleExit()
    {
        if (!_battleExitBound || UIEventBus.Instance == null)
        {
            return;
        }

        UIEventBus.Instance.BattleExited -= OnBattleExitedForDeferred;
        _battleExitBound = false;
    }

    /// <summary>显示服务器发起的奖励选择（由 Manager 调用）。</summary>
    public void OpenForCallback(
        string questName,
        IReadOnlyList<QuestRewardChoiceOptionDto> choices,
        Func<string, Task<bool>> onConfirmAsync,
        Action onCancelled = null,
        string subtitleHint = null)
    {
        // 战斗中收到请求：缓存到战斗结束后补发，避免挡住战斗 UI
        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            // Only one pending request is kept: a second request during the same battle replaces
            // the first without running its cancel callback. Choices are copied into a new list,
            // or an empty array for null, before being stored.
            _deferredCallback = new DeferredCallbackRequest(
                questName,
                choices == null ? Array.Empty<QuestRewardChoiceOptionDto>() : new List<QuestRewardChoiceOptionDto>(choices),
                onConfirmAsync,
                onCancelled,
                subtitleHint);
            BindBattleExit();
            return;
        }

        // Outside battle, any stored request is dropped because this newer one takes over the
        // panel content.
        _deferredCallback = null;
        _suppressCancelOnClose = true;
        try
        {
            // Blank names and hints fall back to the default title and instruction text; non-blank
            // ones are trimmed.
            _questName = string.IsNullOrWhiteSpace(questName) ? "任务奖励" : questName.Trim();
            _subtitleHint = string.IsNullOrWhiteSpace(subtitleHint)
                ? "请从以下奖励中任选 1 项领取（确认后立即发放）："
                : subtitleHint.Trim();
            _onConfirmAsync = onConfirmAsync;
            _onCancelled = onCancelled;
            // Per-request state is reset so a previous confirm or submission does not carry over
            // into this one.
            _completed = false;
            _submitting = false;
            _selectedIndex = -1;

            _choices.Clear();
            if (choices != null)
            {
                foreach (QuestRewardChoiceOptionDto option in choices)
                {
                    // Null options and options with a blank Id are skipped because confirming
                    // sends the Id. For example, three options where one has Id "" produce two
                    // cards with indexes 0 and 1.
                    if (option == null || string.IsNullOrWhiteSpace(option.Id))
                    {
                        continue;
                    }

                    _choices.Add(option);
                }
            }

            if (WindowManager.Instance != null)
            {
                WindowManager.Instance.ShowWindow(WINDOW_ID);
            }

            // ShowWindow 不会触发本 BasePanel 的 OnOpened()，此处补齐打开态（位置计算仍在 ApplyLayoutMetrics）。
            if (!Visible)
            {
                Visible = true;
                OnOpened();
            }

            // Cards are rebuilt before layout. Both steps call ShouldShowScrollBar on the new
            // _choices, so the card width (412 or 394) matches the list width that
            // ApplyLayoutMetrics applies next.
            RebuildCards();
            ApplyLayoutMetrics();
            CenterOnGameArea();
            RefreshSelectionVisuals();
        }
        finally
        {
            // Cleared in finally so later closes fire the cancel callback normally, even if
            // building the cards throws.
            _suppressCancelOnClose = false;
        }
    }

    /// <summary>追加/更新滚动区内容（面板已打开时调用）。</summary>
    public void UpdateChoices(IReadOnlyList<QuestRewardChoiceOptionDto> choices)
    {
        // Uses the same filtering as OpenForCallback and keeps the title, callbacks and position.
        // It resets the selection and submitting flag and resizes the panel without re-centering
        // it.
        _choices.Clear();
        if (choices != null)
        {
            foreach (QuestRewardChoiceOptionDto option in choices)
            {
                if (option == null || string.IsNullOrWhiteSpace(option.Id))
                {
                    continue;
                }

                _choices.Add(option);
            }
        }

        _selectedIndex = -1;
        _submitting = false;
        RebuildCards();
        ApplyLayoutMetrics();
        RefreshSelectionVisuals();
    }

    public void SelectIndex(int index)
    {
        // Selection is ignored while a confirm is in flight, during battle, and for indexes
        // outside the filtered list; picking the already selected index just re-renders.
        if (_submitting)
        {
            return;
        }

        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            return;
        }

        if (index < 0 || index >= _choices.Count)
        {
            return;
        }

        _selectedIndex = index;
        RefreshSelectionVisuals();
    }

    /// <summary>
    /// Creates and styles the panel's fixed controls once; none are positioned here, because
    /// ApplyLayoutMetrics does that. The close button and the cancel button both route to
    /// OnCancelActivated.
    /// </summary>
    private void BuildOfficialShell()
    {
        _shellBg = EnsureKitChild<OfficialNineSlice>(this, "WindowShell", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _shellBg.FramePaths = Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _shellBg.StretchFlag = 3;
        _shellBg.PatchMargins = DialogShellPatch;
        _shellBg.TileCenter = true;
        _shellBg.MouseFilter = MouseFilterEnum.Pass;

        _titleBar = EnsureKitChild<OfficialNineSlice>(this, "TitleBar", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titleBar.FramePaths = Frames("res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        _titleBar.StretchFlag = 1;
        _titleBar.PatchMargins = DialogTitleBarPatch;
        _titleBar.TileCenter = true;
        _titleBar.MouseFilter = MouseFilterEnum.Ignore;

        _titlePlate = EnsureKitChild<OfficialNineSlice>(this, "TitlePlate", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _titlePlate.FramePaths = Frames("res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        _titlePlate.StretchFlag = 1;
        _titlePlate.PatchMargins = DialogTitlePlatePatch;
        _titlePlate.TileCenter = true;
        _titlePlate.MouseFilter = MouseFilterEnum.Ignore;

        _titleLabel = EnsureKitChild<OfficialRichText>(this, "TitleLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _titleLabel.FontSize = 16;
        _titleLabel.SingleLine = true;
        _titleLabel.AlignMode = 1;
        _titleLabel.DefaultColorRgb = 16777215;
        _titleLabel.EdgeColorRgb = 1708555;
        _titleLabel.EdgeLen = 1;
        _titleLabel.BoundHeight = 26f;
        _titleLabel.VerticalBoundAlign = 1;
        _titleLabel.MouseFilter = MouseFilterEnum.Ignore;
        _titleLabel.SetContent("奖励选择");

        _closeBtn = EnsureKitChild<OfficialButton>(this, "CloseBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _closeBtn.StretchFlag = 0;
        _closeBtn.SetFrames(Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        _closeBtn.Activated += OnCancelActivated;

        _headerBg = EnsureKitChild<OfficialNineSlice>(this, "HeaderBanner", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _headerBg.FramePaths = Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        _headerBg.StretchFlag = 3;
        _headerBg.PatchMargins = DarkInsetPanelPatch;
        _headerBg.MouseFilter = MouseFilterEnum.Ignore;

        _questNameLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "QuestNameLabel",
            HeaderX + 18f,
            HeaderY + 9f,
            HeaderW - 36f,
            24f,
            "【任务奖励】",
            16,
            0,
            true,
            16767334,
            1);

        // Starts with the default hint; RebuildCards replaces it with the hint of the request
        // being shown.
        _subtitleLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "SubtitleLabel",
            HeaderX + 18f,
            HeaderY + 35f,
            HeaderW - 36f,
            24f,
            _subtitleHint,
            16,
            0,
            true,
            16117464,
            1);

        _listBackdrop = EnsureKitChild<OfficialNineSlice>(this, "ListBackdrop", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _listBackdrop.FramePaths = Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
        _listBackdrop.StretchFlag = 3;
        _listBackdrop.PatchMargins = DarkInsetPanelPatch;
        _listBackdrop.MouseFilter = MouseFilterEnum.Ignore;

        _scrollList = EnsureKitChild<OfficialScrollList>(this, "ChoiceScrollList", "res://client/scripts/ui/official_kit/OfficialScrollList.tscn");
        _scrollList.ClipViewport = true;
        // One scroll step equals one card plus its gap (84 + 8 = 92), so each step moves the list
        // by exactly one card.
        _scrollList.ScrollStep = 92f;
        _scrollList.MouseFilter = MouseFilterEnum.Pass;

        _scrollBar = EnsureKitChild<OfficialScrollBar>(this, "ChoiceScrollBar", "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn");
        _scrollBar.TrackFramePaths = Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
        _scrollBar.ThumbButtonFrames = Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
        _scrollBar.UpButtonFrames = Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        _scrollBar.DownButtonFrames = Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        _scrollList.BindScrollBar(_scrollBar);

        _footerHintLabel = OfficialModalHelper.CreateRichLabel(
            this,
            "FooterHintLabel",
            18f,
            0f,
            234f,
            24f,
            "点击上方奖励卡片任选 1 项",
            16,
            0,
            true,
            16117464,
            1);

        _cancelBtn = EnsureKitChild<OfficialButton>(this, "CancelBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        StylePresetButton(
            _cancelBtn,
            "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            BlueSecondaryButtonPatch,
            false);
        _cancelBtn.CaptionText = "取 消";
        _cancelBtn.Activated += OnCancelActivated;

        _confirmBtn = EnsureKitChild<OfficialButton>(this, "ConfirmBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        StylePresetButton(
            _confirmBtn,
            "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
            RedButtonPatch,
            false);
        _confirmBtn.CaptionText = "确认领取";
        _confirmBtn.Activated += OnConfirmActivated;
    }

    /// <summary>
    /// Replaces every card in the scroll content with one card per entry of _choices, then reports
    /// the stacked height to the scroll list.
    /// </summary>
    private void RebuildCards()
    {
        _cardViews.Clear();
        // Cards go into the list's ContentRoot when it exists, otherwise into the list itself;
        // with no list at all, nothing is built, _cardViews stays empty and no card can be
        // clicked.
        Control content = _scrollList?.ContentRoot ?? _scrollList;
        if (content == null)
        {
            return;
        }

        // Children are detached before QueueFree so the old cards leave the content at once,
        // instead of lingering beside the new ones until the deferred free runs.
        foreach (Node child in content.GetChildren())
        {
            content.RemoveChild(child);
            child.QueueFree();
        }

        // Header labels are refreshed here because RebuildCards runs on every open and every
        // UpdateChoices.
        _questNameLabel?.SetContent($"【{_questName}】");
        _subtitleLabel?.SetContent(_subtitleHint);

        float viewportH = ComputeViewportHeight();
        bool showBar = ShouldShowScrollBar(viewportH);
        // Cards shrink by 18 px when the scroll bar shows, e.g. from 412 to 394 px with four
        // options.
        float cardW = 412f - (showBar ? 18f : 0f);
        float contentY = 0f;

        for (int i = 0; i < _choices.Count; i++)
        {
            // The loop index is copied because a C# for-loop variable is shared across iterations;
            // without the copy, every click handler would see _choices.Count.
            int capturedIdx = i;
            QuestRewardChoiceOptionDto option = _choices[i];

            OfficialNineSlice cardBg = InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"ChoiceCard_{i}");
            cardBg.FramePaths = Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
            cardBg.StretchFlag = 3;
            cardBg.PatchMargins = LightRowCardPatch;
            cardBg.BlockInput = true;
            ApplyBox(cardBg, 0f, contentY, cardW, CardH);
            // A left click anywhere on the card selects it and is accepted, so it does not reach
            // the panel underneath.
            cardBg.GuiInput += (InputEvent ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    SelectIndex(capturedIdx);
                    cardBg.AcceptEvent();
                }
            };
            content.AddChild(cardBg);

            float slotX = ListPadX + 1f;
            OfficialItemSlot slot = ItemCellRenderer.CreateItemSlot(
                cardBg,
                $"RewardSlot_{i}",
                new ItemSlotConfig(
                    Mathf.RoundToInt(SlotSize),
                    TransparentBackdrop: false,
                    AllowSelect: false,
                    SlotGroup: string.Empty,
                    MouseFilter: MouseFilterEnum.Stop,
                    Position: Vec(ListPadY, slotX),
                    HideSelectedFrame: false,
                    OnLeftClick: () => SelectIndex(capturedIdx)));
            PaintRewardSlot(slot, option, false);

            // The select button sits 14 px from the card's right edge: x = 412 − 74 − 14 = 324, or
            // 306 with the scroll bar. The text column runs from x 76 to 10 px before the button
            // (238 or 220 wide) and is never narrower than 140.
            float btnX = cardW - 74f - ListPadY;
            float btnY = 28f;
            float textX = 76f;
            float textW = Math.Max(140f, btnX - textX - FooterGap);
            // A Count above 1 is appended with group separators, e.g. Count 1500 shows as "Name
            // ×1,500" in a culture that uses commas; a Count of 1 or less shows the name alone.
            OfficialRichText titleLabel = OfficialModalHelper.CreateRichLabel(
                cardBg,
                $"ChoiceName_{i}",
                textX,
                FooterGap,
                textW,
                24f,
                option.Count > 1 ? $"{option.Name} ×{option.Count:N0}" : option.Name,
                16,
                0,
                true,
                1184803,
                0);
            titleLabel.MouseFilter = MouseFilterEnum.Ignore;

            string subtitle = ResolveOptionSubtitle(option);
            OfficialRichText descLabel = OfficialModalHelper.CreateRichLabel(
                cardBg,
                $"ChoiceDesc_{i}",
                textX,
                36f,
                textW,
                42f,
                subtitle,
                16,
                0,
                false,
                6044190,
                0);
            descLabel.MouseFilter = MouseFilterEnum.Ignore;

            OfficialButton selectBtn = InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn",
                $"ChoiceBtn_{i}");
            StylePresetButton(
                selectBtn,
                "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228",
                GoldButtonPatch,
                true);
            selectBtn.CaptionText = "选 择";
            ApplyBox(selectBtn, btnX, btnY, 74f, 28f);
            selectBtn.Activated += () => SelectIndex(capturedIdx);
            cardBg.AddChild(selectBtn);

            _cardViews.Add(new OptionCardView
            {
                Index = i,
                CardBg = cardBg,
                Slot = slot,
                TitleLabel = titleLabel,
                DescLabel = descLabel,
                SelectBtn = selectBtn
            });

            // No gap is added after the last card, so contentY ends at n·84 + (n−1)·8.
            contentY += CardH + (i < _choices.Count - 1 ? CardGap : 0f);
        }

        if (_scrollList != null)
        {
            // Kept at least 1 so an empty option list still gives the scroll list a positive
            // content height.
            _scrollList.PrecomputedContentHeight = MathF.Max(1f, contentY);
            _scrollList.SyncStaticChildrenVisibility();
            _scrollList.RefreshScrollMetrics();
        }
    }

    /// <summary>
    /// Height of the visible card area: room for up to three cards, but no more than the screen
    /// leaves after the surrounding chrome, and never less than one card. With two options on a
    /// 720-high area: min(176, max(84, 720−96−112−28−10−52 = 422)) = 176. With zero options the
    /// count clamps to 1, giving 84.
    /// </summary>
    private float ComputeViewportHeight()
    {
        int visibleCount = Math.Clamp(_choices.Count, 1, MaxVisibleCards);
        float fullH = visibleCount * CardH + Math.Max(0, visibleCount - 1) * CardGap;
        int viewportAreaH = ResolveVisibleAreaHeight();
        // 卡片区最大高度：只预留顶部间距 + 底部工具条
        float maxListH = MathF.Max(CardH, viewportAreaH - 96f - ListBoxY - 28f - FooterGap - FooterH);
        return MathF.Min(fullH, maxListH);
    }

    /// <summary>
    /// Takes the smaller of the configured game width (1280 if unset) and the actual viewport
    /// width, ignores viewports 100 px or narrower, and never returns less than 640.
    /// </summary>
    private int ResolveVisibleAreaWidth()
    {
        int screenW = UIManager.GAME_W > 0 ? UIManager.GAME_W : 1280;
        if (IsInsideTree())
        {
            float viewportW = GetViewportRect().Size.X;
            if (viewportW > 100f)
            {
                screenW = Math.Min(screenW, Mathf.RoundToInt(viewportW));
            }
        }

        return Math.Max(640, screenW);
    }

    /// <summary>
    /// Same rule for height, with a default of 720 and a floor of 480. At the floor the card area
    /// is max(84, 480 − 298) = 182, so three cards (268) would need scrolling.
    /// </summary>
    private int ResolveVisibleAreaHeight()
    {
        int screenH = UIManager.GAME_H > 0 ? UIManager.GAME_H : 720;
        if (IsInsideTree())
        {
            float viewportH = GetViewportRect().Size.Y;
            if (viewportH > 100f)
            {
                screenH = Math.Min(screenH, Mathf.RoundToInt(viewportH));
            }
        }

        return Math.Max(480, screenH);
    }

    /// <summary>
    /// The bar shows for more than three options, or when the full stack exceeds the viewport by
    /// more than 1 px, e.g. three cards (268) in a 182-high viewport.
    /// </summary>
    private bool ShouldShowScrollBar(float viewportH)
    {
        float fullH = _choices.Count * CardH + Math.Max(0, _choices.Count - 1) * CardGap;
        return _choices.Count > MaxVisibleCards || fullH > viewportH + 1f;
    }

    /// <summary>
    /// Derives the panel height from the card viewport and lays out every control against it. With
    /// two options: viewport 176, list backdrop 204, footer at 112 + 204 + 10 = 326, panel height
    /// 378.
    /// </summary>
    private void ApplyLayoutMetrics()
    {
        float viewportH = ComputeViewportHeight();
        float listPanelH = viewportH + 28f;
        float footerY = ListBoxY + listPanelH + FooterGap;
        _currentPanelH = footerY + FooterH;

        int screenW = ResolveVisibleAreaWidth();
        int screenH = ResolveVisibleAreaHeight();
        // The current position is clamped to stay 8 px inside the visible area; on a 1280-wide
        // screen, x is limited to 8…796. If the panel is larger than the area, maxX and maxY fall
        // back to the margin and the panel pins to the top-left.
        float margin = 8f;
        float maxX = MathF.Max(margin, screenW - PANEL_W - margin);
        float maxY = MathF.Max(margin, screenH - _currentPanelH - margin);
        float clampedX = Math.Clamp(Position.X, margin, maxX);
        float clampedY = Math.Clamp(Position.Y, margin, maxY);
        ApplyBox(this, clampedX, clampedY, PANEL_W, _currentPanelH);

        if (_shellBg != null)
        {
            ApplyBox(_shellBg, 0f, 0f, PANEL_W, _currentPanelH);
            _shellBg.RefreshVisual();
        }

        if (_titleBar != null)
        {
            ApplyBox(_titleBar, 0f, 0f, PANEL_W, 31f);
            _titleBar.RefreshVisual();
        }

        if (_titlePlate != null)
        {
            ApplyBox(_titlePlate, 150f, 0f, 176f, 27f);
            _titlePlate.RefreshVisual();
        }

        if (_titleLabel != null)
        {
            ApplyBox(_titleLabel, 40f, 3f, PANEL_W - 80f, 26f);
        }

        if (_closeBtn != null)
        {
            ApplyBox(_closeBtn, 450f, 6f, 18f, 18f);
        }

        if (_headerBg != null)
        {
            ApplyBox(_headerBg, HeaderX, HeaderY, HeaderW, HeaderH);
            _headerBg.RefreshVisual();
        }

        if (_listBackdrop != null)
        {
            ApplyBox(_listBackdrop, HeaderX, ListBoxY, HeaderW, listPanelH);
            _listBackdrop.RefreshVisual();
        }

        bool showBar = ShouldShowScrollBar(viewportH);
        float cardW = 412f - (showBar ? 18f : 0f);

        if (_scrollList != null)
        {
            // The scroll list sits at (32, 126), 16 px inside the backdrop horizontally and 14 px
            // below its top; when shown, the bar sits at x 442.
            ApplyBox(_scrollList, 32f, 126f, cardW, viewportH);
            _scrollList.SyncStaticChildrenVisibility();
            _scrollList.RefreshScrollMetrics();
        }

        if (_scrollBar != null)
        {
            _scrollBar.Visible = showBar;
            if (showBar)
            {
                ApplyBox(_scrollBar, 442f, 126f, FooterGap, viewportH);
                _scrollBar.RefreshVisual();
            }
        }

        // Footer controls are placed right to left. Confirm is at x 354 (104 wide, ending at 458)
        // and cancel is 10 px to its left at x 260 (84 wide). The hint fills from x 18 to 28 px
        // before the cancel button, 232 wide.
        float btnW = 104f;
        float cancelW = CardH;
        float confirmX = 354f;
        float cancelX = confirmX - FooterGap - cancelW;
        float btnY = footerY + 6f;
        float hintW = cancelX - 28f;

        if (_footerHintLabel != null)
        {
            ApplyBox(_footerHintLabel, 18f, footerY + 9f, hintW, 24f);
        }

        if (_cancelBtn != null)
        {
            ApplyBox(_cancelBtn, cancelX, btnY, cancelW, 28f);
            _cancelBtn.RefreshAll();
        }

        if (_confirmBtn != null)
        {
            ApplyBox(_confirmBtn, confirmX, btnY, btnW, 28f);
            _confirmBtn.RefreshAll();
        }

        SyncBackgroundNow();
    }

    /// <summary>
    /// Restyles each card, slot and select button for the current selection and submitting state.
    /// It then updates the footer hint and enables confirm only when a valid option is chosen and
    /// nothing is being submitted.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        for (int i = 0; i < _cardViews.Count; i++)
        {
            OptionCardView view = _cardViews[i];
            bool selected = i == _selectedIndex;
            view.CardBg.FramePaths = Frames(selected
                ? "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084"
                : "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
            // The selected card switches to the highlighted frame, patch and tint; unselected
            // cards go back to the frame and patch that RebuildCards used.
            view.CardBg.PatchMargins = selected ? LightPanelPatch : LightRowCardPatch;
            view.CardBg.TintRgb = selected ? 16777215 : 15722196;
            view.CardBg.RefreshVisual();

            // Slot repainting is skipped for any card that has no matching option.
            if (i < _choices.Count)
            {
                PaintRewardSlot(view.Slot, _choices[i], selected);
            }

            if (selected)
            {
                // The selected card's button takes the red style with the "已 选" caption; all
                // others revert to the gold "选 择" style.
                StylePresetButton(
                    view.SelectBtn,
                    "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                    RedButtonPatch,
                    false);
                view.SelectBtn.CaptionText = "已 选";
            }
            else
            {
                StylePresetButton(
                    view.SelectBtn,
                    "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228",
                    GoldButtonPatch,
                    true);
                view.SelectBtn.CaptionText = "选 择";
            }

            // Select buttons stay visible but are disabled while a confirm is awaited.
            view.SelectBtn.IsDisabled = _submitting;
        }

        if (_footerHintLabel != null)
        {
            if (_selectedIndex >= 0 && _selectedIndex < _choices.Count)
            {
                QuestRewardChoiceOptionDto opt = _choices[_selectedIndex];
                string label = opt.Count > 1 ? $"{opt.Name} ×{opt.Count:N0}" : opt.Name;
                // Long labels are cut to 9 characters plus an ellipsis, so a 12-character label is
                // shown as 10 characters.
                if (label.Length > 10)
                {
                    label = label.Substring(0, 9) + "…";
                }

                _footerHintLabel.DefaultColorRgb = 16767334;
                _footerHintLabel.SetContent("已选：" + label);
            }
            else
            {
                _footerHintLabel.DefaultColorRgb = 16117464;
                _footerHintLabel.SetContent("点击上方奖励卡片任选 1 项");
            }
        }

        if (_confirmBtn != null)
        {
            _confirmBtn.IsDisabled = _submitting
                || _selectedIndex < 0
                || _selectedIndex >= _choices.Count;
        }

        if (_cancelBtn != null)
        {
            _cancelBtn.IsDisabled = _submitting;
        }
    }

    /// <summary>
    /// Repaints the item slot with the resolved icon, name and subtitle; the selected flag goes
    /// both into the cell info and onto the slot itself.
    /// </summary>
    private static void PaintRewardSlot(OfficialItemSlot slot, QuestRewardChoiceOptionDto opt, bool selected)
    {
        (Texture2D icon, string displayName, string subtitle) = ResolveOptionVisual(opt);
        var info = new ItemCellInfo(
            true,
            displayName,
            subtitle,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            0,
            false,
            selected ? 1 : 0,
            false,
            ItemInstanceTooltip.Source.Bag,
            string.Empty,
            icon,
            null,
            0,
            null,
            opt.Name);
        ItemCellRenderer.PaintOfficialSlot(slot, info, true);
        slot.IsSelected = selected;
    }

    /// <summary>选择卡图标/标题：优先服务端 Icon（与发奖一致），再回退物品表与占位。</summary>
    private static (Texture2D Icon, string Name, string Subtitle) ResolveOptionVisual(QuestRewardChoiceOptionDto opt)
    {
        Texture2D icon = null;
        if (!string.IsNullOrWhiteSpace(opt.Icon)
            && opt.Icon.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
        {
            icon = OfficialKitAssets.GetTexture(opt.Icon);
        }

        if (icon == null && opt.ItemId.HasValue && opt.ItemId.Value > 0)
        {
            icon = ItemIconLoader.LoadItemIconById(opt.ItemId.Value, false);
        }

        string name = opt.Name ?? string.Empty;
        // When ItemId resolves in the item table, its non-blank name replaces the server Name for
        // the slot; the card title still shows option.Name.
        if (opt.ItemId.HasValue && opt.ItemId.Value > 0 && GameData.Instance != null
            && GameData.Instance.TryGetItemById(opt.ItemId.Value, out ItemData item))
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                name = item.Name;
            }

            if (icon == null)
            {
                icon = ItemIconLoader.LoadItemIcon(item.Name, useBigIcon: false);
            }
        }

        if (icon == null
            && string.Equals(opt.Type, "pet", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(opt.PetModel))
        {
            icon = OfficialAvatarLoader.LoadPetAvatar(opt.PetModel, 44, mutated: opt.IsMutated);
        }

        if (icon == null)
        {
            // Type is trimmed and lowercased, so " Silver " matches the silver entry; unknown and
            // null types use the default texture.
            string fallback = opt.Type?.Trim().ToLowerInvariant() switch
            {
                "silver" => "res://client/assets/官服原始/17a2beb96322854c031d53b5aadc2f1572ed9348985577a8b9a959daacb9485c.tp@官服原始_20261027_17:0x00000F74:1636",
                "reserve_silver" => "res://client/assets/官服原始/cd368459bd2ce65b9cbd2245cd23d02164428d7c753f75b4a705f0ae36efe85e.sp@官服原始_20261027_cd:0x00000545:1404",
                "xianyu" => "res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500",
                "merit" or "exp" or "reward_table" => "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528",
                _ => "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528",
            };
            if (!string.IsNullOrEmpty(fallback))
            {
                icon = OfficialKitAssets.GetTexture(fallback);
            }
        }

        if (icon == null && !string.IsNullOrWhiteSpace(name))
        {
            icon = ItemIconLoader.LoadItemIcon(name, false);
        }

        string subtitle = ResolveOptionSubtitle(opt);

        return (icon, name, subtitle);
    }

    private static string ResolveOptionSubtitle(QuestRewardChoiceOptionDto opt)
    {
        // A non-blank Desc wins after trimming. Otherwise the text depends on the normalized Type:
        // Type "PET" with IsMutated true gives the mutated-pet line, and an unknown or missing
        // Type gives the generic line.
        if (!string.IsNullOrWhiteSpace(opt.Desc))
        {
            return opt.Desc.Trim();
        }

        string type = (opt.Type ?? string.Empty).Trim().ToLowerInvariant();
        switch (type)
        {
            case "item":
                return "道具奖励 · 领取后放入行囊";
            case "pet":
                return opt.IsMutated ? "变异召唤兽奖励 · 放入召唤兽栏" : "召唤兽奖励 · 放入召唤兽栏";
            case "reward_table":
                return "随机礼包奖励 · 领取后开启发放";
            case "silver":
                return "银两奖励 · 直接计入随身银两";
            case "reserve_silver":
                return "储备金奖励 · 用于技能与修炼";
            case "xianyu":
                return "仙玉奖励 · 计入账号仙玉";
            case "merit":
                return "功德奖励 · 累积三界功德";
            case "exp":
                return "经验奖励 · 提升角色等级";
            default:
                return "任务自选奖励";
        }
    }

    private async void OnConfirmActivated()
    {
        // Repeated clicks during an awaited confirm are ignored. In battle, or with no valid
        // selection, a toast is shown and nothing is sent.
        if (_submitting)
        {
            return;
        }

        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            ToastManager.Instance?.ShowToast("操作受限", "战斗中无法领取任务选择奖励。", 2.0f, 0.4f, true);
            return;
        }

        if (_selectedIndex < 0 || _selectedIndex >= _choices.Count)
        {
            ToastManager.Instance?.ShowToast("请先选择", "请点击选择一项奖励后再确认。", 2.0f, 0.4f, true);
            return;
        }

        // The Id and callback are read before awaiting, so a later UpdateChoices or
        // OpenForCallback cannot change what this submission sends.
        string chosenId = _choices[_selectedIndex].Id;
        Func<string, Task<bool>> callback = _onConfirmAsync;
        if (callback == null)
        {
            // With no callback, the choice counts as accepted: the panel closes as completed and
            // the cancel callback is not fired.
            _completed = true;
            ClosePanelSafely();
            return;
        }

        // Setting the flag before awaiting disables the cards and buttons until the result comes
        // back.
        _submitting = true;
        RefreshSelectionVisuals();
        try
        {
            bool ok = await callback(chosenId);
            // The panel may have been freed while awaiting, so it returns at once without touching
            // its state.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            // On success, the callbacks are cleared and _completed is set before closing, so
            // OnClosed does not report a cancel. A false result leaves the panel open with the
            // selection kept, so the player can retry.
            if (ok)
            {
                _completed = true;
                _onConfirmAsync = null;
                _onCancelled = null;
                ClosePanelSafely();
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[QuestRewardChoicePanel] 确认领奖异常: {ex.Message}");
            ToastManager.Instance?.ShowToast("领奖异常", ex.Message, 2.0f, 0.4f, true);
        }
        finally
        {
            // Re-enables the controls after a failed or thrown confirm; this is skipped after
            // success because the panel has already closed.
            if (GodotObject.IsInstanceValid(this) && !_completed)
            {
                _submitting = false;
                RefreshSelectionVisuals();
            }
        }
    }

    private void OnCancelActivated()
    {
        // Cancel and close clicks are ignored while submitting or in battle, so the cancel
        // callback cannot fire during a pending confirm.
        if (_submitting)
        {
            return;
        }

        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            return;
        }

        ClosePanelSafely();
    }

    private void ClosePanelSafely()
    {
        // If WindowManager reports this window visible, the panel closes through the manager.
        // Otherwise it hides itself and calls OnClosed directly, mirroring how OpenForCallback
        // calls OnOpened.
        if (WindowManager.Instance != null && WindowManager.Instance.IsWindowVisible(WINDOW_ID))
        {
            WindowManager.Instance.CloseWindow(WINDOW_ID);
            return;
        }

        if (Visible)
        {
            Visible = false;
            OnClosed();
        }
    }

    /// <summary>
    /// Holds the controls built for one card so RefreshSelectionVisuals can restyle them by index
    /// without searching the node tree.
    /// </summary>
    private sealed class OptionCardView
    {
        public int Index { get; init; }
        public required OfficialNineSlice CardBg { get; init; }
        public required OfficialItemSlot Slot { get; init; }
        public required OfficialRichText TitleLabel { get; init; }
        public required OfficialRichText DescLabel { get; init; }
        public required OfficialButton SelectBtn { get; init; }
    }

    /// <summary>
    /// Snapshot of an OpenForCallback call received during battle; TryFlushDeferredCallback replays
    /// it later with the same arguments.
    /// </summary>
    private sealed record DeferredCallbackRequest(
        string QuestName,
        IReadOnlyList<QuestRewardChoiceOptionDto> Choices,
        Func<string, Task<bool>> OnConfirmAsync,
        Action OnCancelled,
        string SubtitleHint);
}
