/*
 * Shows a read-only history of chat lines in the battle HUD. Channel tabs filter the lines, and
 * buttons page up, page down and clear the current channel. Lines arrive from ChatClient pushes,
 * system-message callbacks and a history request. Each line is stored twice: once in a mixed list
 * tagged with its channel and once in a per-channel list. RefreshMessages rebuilds the rich text
 * from whichever list the active tab selects, recomputes the scroll metrics and scrolls to the
 * bottom. Async and deferred callbacks can outlive the nodes, so every entry point first checks
 * IsPanelAndMsgAreaValid, and _ExitTree raises a flag and unregisters the network callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// A4 · 聊天面板内嵌底部区（战斗 HUD · D4 重做）
///
/// 战斗 HUD 底部内嵌区 · 「历史已发言内容 ⓢ 直接展示」区
/// 不是玩家自发聊天窗口（取消 LineEdit + 发送 Button）
///
///   · 「历史展示区 + 顶部频道 tab + 右下工具按钮」
///     · 无背景渐变
///
/// 【频道逻辑】
///   · 常驻 tab：全部 / 世界 / 系统 / 个人
///   · 工具按钮：向上翻页 / 向下翻页 / 清空当前频道
/// </summary>
public partial class A4ChatPanel : BasePanel
{
    // —— view ——

    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Fallback panel width used by RelayoutChatElements before the control has a real Size, and
    /// the basis for the tab width in BuildStructure.
    /// </summary>
    public const int PANEL_WIDTH = 350;
    public const int CHAT_GAP = 10;
    private const int PAD = 6;
    private const int CHANNEL_TAB_H = 24;
    private const int CHANNEL_GAP = 2;
    private const int TOOLBAR_H = 22;
    private const int TOOLBTN_SZ = 20;
    private const int FONT_SIZE_MSG = 16;
    private const int FONT_SIZE_TAB = 16;

    private OfficialNineSlice _chatBg;
    private OfficialScrollList _msgScrollList;
    private OfficialScrollBar _msgScrollBar;
    private OfficialRichText _msgText;
    private OfficialButton[] _tabButtons;
    private OfficialButton[] _toolButtons;
    private bool _disposedOrExited;

    public float BottomReservedHeight => _bottomReservedHeight;

    /// <summary>
    /// Maps tab position to channel number, skipping channel 1 ("—"), so there are four tabs for
    /// channels 0, 2, 3 and 4.
    /// </summary>
    private static readonly int[] DISPLAY_CHANNELS =
        new[] { 0, 2, 3, 4 }; // 全部/世界/系统/个人

    /// <summary>
    /// CHANNELS, CHANNEL_COLORS and CHANNEL_DESC are parallel arrays indexed by channel number
    /// 0..4.
    /// </summary>
    public static readonly string[] CHANNELS = new[] { "全部", "—", "世界", "系统", "个人" };
    public static readonly string[] CHANNEL_COLORS = new[] { "FFFFF0", "8FB0CC", "E74C3C", "58D68D", "FF9FE0" };
    public static readonly string[] CHANNEL_DESC =
        new[] { "所有频道消息混排",
                "",
                "全服世界频道",
                "系统全服广播（只读）",
                "仅对你生效的系统通知" };

    public int ChannelCount => CHANNELS.Length;

    // —— 频道 ——

    private int activeChannel = 0;  // 0=全部

    // —— 聊天缓存 ——

    private readonly List<(int, string)> allMessages = new();  // 全部
    /// <summary>
    /// One list per channel number. Slot 0 is never read for display, because the 全部 view reads
    /// allMessages instead. AddMsg indexes this array directly, so callers must pass a channel
    /// within 0..4.
    /// </summary>
    private readonly List<string>[] channelMessages = new List<string>[5];

    /// <summary>
    /// Fills every slot up front so AddMsg and ClearMessages never meet a null list.
    /// </summary>
    public A4ChatPanel()
    {
        for (var i = 0; i < channelMessages.Length; i++)
            channelMessages[i] = new List<string>();
    }

    // 节点异步销毁后 MsgText/MsgScroll 成 Godot 已释放对象 · 异步/定时回调入口先检整个子树有效性
    private bool IsPanelAndMsgAreaValid()
        => !_disposedOrExited && GodotObject.IsInstanceValid(this)
            && _msgText != null && GodotObject.IsInstanceValid(_msgText)
            && _msgScrollList != null && GodotObject.IsInstanceValid(_msgScrollList);

    /// <summary>
    /// The order matters. The tier is set before base._Ready. BuildStructure must create _msgText
    /// and the scroll list before RefreshMessages, or the validity check makes the refresh a no-op.
    /// The height sync is deferred because Size may not be final yet.
    /// </summary>
    public override void _Ready()
    {
        // Cleared here so a node that re-enters the tree accepts callbacks again.
        _disposedOrExited = false;
        Tier = ContainerTier.T2_Functional;
        base._Ready();
        SetMeta("show_in_battle", true);
        BuildStructure();
        RefreshMessages();
        RegisterChatNetwork();
        CallDeferred(nameof(SyncMsgAreaHeight));
    }

    public override void _ExitTree()
    {
        // Set first so that any history await or deferred call still pending bails out at its
        // validity check.
        _disposedOrExited = true;
        if (_chatRegistered)
        {
            ChatClient.Unregister(OnChatPush, OnNetSystemMessage);
            _chatRegistered = false;
        }
        base._ExitTree();
    }
    /// <summary>
    /// 底部避让 · 框底上移 reserve 高度 + 同步历史区高度
    /// 传 0 即恢复
    /// </summary>
    public void SetBottomReservedHeight(float reservedPx)
    {
        if (_disposedOrExited || !GodotObject.IsInstanceValid(this)) return;
        // Keeps at least 180px of panel height. For example, a GAME_H of 720 would allow at most
        // 540px of reserve.
        var maxReserve = Mathf.Max(0f, UIManager.GAME_H - 180f);  // 至少给 180 内容区
        var clamped = Mathf.Clamp(reservedPx, 0f, maxReserve);
        // Skips the work when both the stored reserve and the actual OffsetBottom already match
        // within half a pixel, so repeated calls with the same value do not relayout.
        if (Mathf.Abs(_bottomReservedHeight - clamped) < 0.5f &&
            Mathf.Abs(OffsetBottom + clamped) < 0.5f) return;
        _bottomReservedHeight = clamped;
        // A negative bottom offset lifts the panel's lower edge by the reserved amount.
        OffsetBottom = -clamped;
        SyncMsgAreaHeight();
        // Runs a second pass on the next frame, once the new Size has taken effect, and then
        // scrolls to the bottom.
        CallDeferred(nameof(SyncMsgAreaHeightAfterResize));
    }

    private void SyncMsgAreaHeight()
    {
        if (!IsPanelAndMsgAreaValid()) return;
        // Repositions the nodes first, then refreshes the messages so the text reflows at the new
        // width.
        RelayoutChatElements();
        RefreshMessages();  // 按新尺寸重排
        GameLog.D($"[chat·client] msgArea 高度同步 = {_msgScrollList.Size.Y}(OfficialScrollList)");
    }

    // CallDeferred 延后一帧 · 尺寸生效后再同步一次并滚到底
    private void SyncMsgAreaHeightAfterResize()
    {
        if (!IsInsideTree() || !IsPanelAndMsgAreaValid()) return;
        SyncMsgAreaHeight();
        ScrollToBottom();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Only repositions on resize and does not rebuild the text; RelayoutChatElements reflows
        // only when the width changes.
        if (what == NotificationResized && IsPanelAndMsgAreaValid())
            RelayoutChatElements();
    }

    // —— 聊天网络订阅 ——

    private bool _chatRegistered;
    /// <summary>
    /// Per-instance flag; nothing in this class resets it, so the hotkey summary is appended at
    /// most once per panel.
    /// </summary>
    private bool _hotkeyHelpShown;

    // 接收 chat_push + 系统推送 · 已连上则请历史
    private void RegisterChatNetwork()
    {
        if (!_chatRegistered)
        {
            // When registration fails, _chatRegistered stays false and no history is requested.
            // The panel then works offline and shows only locally appended lines.
            if (!ChatClient.Register(OnChatPush, OnNetSystemMessage))
            {
                GameLog.D("[chat·client] net 未就绪 · 跳注册(离线/单机)");
                return;
            }
            _chatRegistered = true;
            GameLog.D("[chat·client] 注册 chat_push + SystemChatMessage 回调 OK");
        }
        // 已连上则直接请历史
        if (ChatClient.IsOpen)
            _ = RequestHistoryAsync();
    }

    // 系统推送 → 系统频道
    private void OnNetSystemMessage(string text)
    {
        if (!IsPanelAndMsgAreaValid()) return;
        // Channel 3 is 系统. The text is wrapped in #G…#W markup before being stored.
        AppendMessage(3, $"#G[系统] {text}#W");
    }

    private async Task RequestHistoryAsync()
    {
        // Validity is checked after the await because the panel may have been freed while the
        // request was pending. A null result leaves the existing cache untouched.
        var hist = await ChatClient.HistoryAsync();
        if (hist == null || !IsPanelAndMsgAreaValid()) return;
        // History replaces the whole cache, both the mixed list and every per-channel list, so
        // earlier local lines are dropped.
        allMessages.Clear();
        for (var i = 0; i < channelMessages.Length; i++)
            channelMessages[i].Clear();
        foreach (var m in hist.Messages)
            AddMsg(m.Channel, FormatPush(m));
        RefreshMessages();
        GameLog.D($"[chat·client] 历史载入 · {hist.Messages.Count} 条");
        // Runs after the cache is cleared and refilled, so the hotkey summary is not wiped by the
        // history load.
        MaybeBroadcastHotkeyHelp();
    }

    /// <summary>登录就绪后播一次快捷键速览到系统频道 · 每次登录只播一次</summary>
    private void MaybeBroadcastHotkeyHelp()
    {
        if (_hotkeyHelpShown || !IsPanelAndMsgAreaValid()) return;
        _hotkeyHelpShown = true;
        AppendMessage(3, HotkeyRegistry.BuildLoginHelp());
        GameLog.D("[chat·client] 快捷键速览已播系统频道(本次登录)");
    }

    private void OnChatPush(ChatPushDto m)
    {
        if (m == null || !IsPanelAndMsgAreaValid()) return;
        // Every push is stored. In addition, world lines from a sender id above 0 get a head
        // bubble, and system lines with non-blank text go to the top banner.
        AppendMessage(m.Channel, FormatPush(m));
        if (m.Channel == 2 && m.SenderId > 0)
            BubbleManager.Instance?.ShowPlayerChat(m);  // 头顶气泡
        else if (m.Channel == 3 && !string.IsNullOrWhiteSpace(m.Text))
            OfficialTopRumorBanner.Broadcast(m.Text);  // 系统公告 → 顶条
        GameLog.D($"[chat·client] 收 · ch={m.Channel} from={m.SenderName}({m.SenderId}) text={m.Text}");
    }

    private string FormatPush(ChatPushDto m)
    {
        // Example: channel 2 from sender A with text "hi" gives "#c8FB0CC[世界] #DA#D：hi".
        var c = GetChannelColor(m.Channel);
        var name = GetChannelName(m.Channel);
        return $"#c{c}[{name}] #D{m.SenderName}#D：{m.Text}";
    }

    // —— 构建 ——

    private void BuildStructure()
    {
        int n = DISPLAY_CHANNELS.Length; // 4 格频道 tab
        // With 4 tabs: (350 - 12 - 3×2) / 4 = 332 / 4 = 83px per tab.
        float tabW = (float)(PANEL_WIDTH - 12 - (n - 1) * 2) / n; // (338-6)/4 ≈ 83

        _tabButtons = new OfficialButton[n];

        // Size.Y can still be 0 before layout, so the background starts at least 300px tall. The
        // FullRect anchors then make it follow the panel.
        float panelH = MathF.Max(300f, Size.Y);
        _chatBg = OfficialModalHelper.CreateSolidContainer(
            this, "ChatBg", 0f, 0f, PANEL_WIDTH, panelH, OfficialSolidContainerStyle.DarkDialog);
        _chatBg.SetAnchorsPreset(LayoutPreset.FullRect);

        for (int i = 0; i < n; i++)
        {
            // Copied into a loop-local so each tab's Activated lambda captures its own channel
            // number, not the loop counter.
            int channel = DISPLAY_CHANNELS[i];
            float x = PAD + i * (tabW + CHANNEL_GAP);
            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", $"Tab_{CHANNELS[channel]}");
            OfficialSkinPresets.StylePresetButton(btn,
                "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
                OfficialSkinPresets.SubHorizTabPatch);
            btn.CaptionText = CHANNELS[channel];
            btn.FontSize = FONT_SIZE_TAB;
            btn.CheckMode = OfficialButton.CheckModeEnum.DockButton;
            OfficialSkinPresets.ApplyBox(btn, x, PAD, tabW, CHANNEL_TAB_H);
            btn.Activated += () => SwitchChannel(channel);
            AddChild(btn);
            _tabButtons[i] = btn;
        }

        // 滚动条 + 滚动列表
        _msgScrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>(
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "MsgScrollBar");
        AddChild(_msgScrollBar);
        _msgScrollList = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "MsgScrollList");
        // Clipping hides lines outside the viewport, and each wheel step moves 28px. Pass lets
        // mouse events also reach parents.
        _msgScrollList.ClipViewport = true;
        _msgScrollList.ScrollStep = 28f;
        _msgScrollList.MouseFilter = MouseFilterEnum.Pass;  // 事件继续向上传播
        AddChild(_msgScrollList);
        _msgScrollList.BindScrollBar(_msgScrollBar);

        var innerW = ResolveMessageTextWidth();
        // Falls back to the list node itself when it exposes no ContentRoot.
        var scrollHost = _msgScrollList.ContentRoot ?? (Node)_msgScrollList;
        _msgText = OfficialModalHelper.CreateRichLabel(
            scrollHost, "MsgArea", 0f, 0f, innerW, 24f, string.Empty, FONT_SIZE_MSG);
        _msgText.Interactive = true;
        _msgText.BoundHeight = 0;
        if (_msgText.Display != null)
        {
            // Links resolve against the current scene id, or 0 when there is no SceneManager.
            _msgText.Display.SetCurrentSceneForLink(() => SceneManager.Instance?.CurrentSceneId ?? 0);
            _msgText.Display.ActionLinkClicked += OnActionLink;  // 溢出取回链
        }

        BuildToolbar();
        RelayoutChatElements();
        ApplyTabStyles();
    }

    // 初始文本宽 · 扣滚动条 14 与间隔 4
    private float ResolveMessageTextWidth()
    {
        const float economyPad = 14f;
        // 330 - 14 - 4 = 312, so the 120 floor never applies here. RelayoutChatElements later
        // resizes from the real panel width.
        return MathF.Max(120f, 330f - economyPad - 2f * 2f);
    }

    private void RelayoutChatElements()
    {
        // Before layout, Size is zero. Width then falls back to PANEL_WIDTH and height to the game
        // height minus the reserve, at least 300.
        var panelW = Size.X > 1f ? Size.X : PANEL_WIDTH;
        var panelH = Size.Y > 1f ? Size.Y : MathF.Max(300f, UIManager.GAME_H - _bottomReservedHeight);

        if (_chatBg != null && GodotObject.IsInstanceValid(_chatBg))
            OfficialSkinPresets.ApplyBox(_chatBg, 0f, 0f, panelW, panelH);

        int tabY = 32;  // 历史区顶 y
        int histMarginBottom = 30;  // 历史正文壳底侧空 30
        // Example: a panel 300px tall gives a history height of 300 - 32 - 30 = 238px, never below
        // 32.
        float histH = MathF.Max(32f, panelH - tabY - histMarginBottom);

        float scrollbarW = 14f;   // 滚动条宽 14
        float textPad = 10f;  // 历史区左内边距
        // Example: a panel 350px wide gives an inner width of 350 - 20 - 14 - 4 = 312px.
        var innerW = MathF.Max(120f, panelW - textPad * 2f - scrollbarW - 4f);

        if (_msgScrollBar != null && GodotObject.IsInstanceValid(_msgScrollBar))
            OfficialModalHelper.ConfigureVerticalScrollBar(_msgScrollBar,
                panelW - 6f - scrollbarW, tabY, histH, scrollbarW);
        if (_msgScrollList != null && GodotObject.IsInstanceValid(_msgScrollList))
            OfficialSkinPresets.ApplyBox(_msgScrollList, textPad, tabY, innerW, histH);
        if (_msgText != null && GodotObject.IsInstanceValid(_msgText))
        {
            // 宽度方向：只有宽度变化时才 RefreshText · 避免反复重排
            if (Mathf.Abs(_msgText.Size.X - innerW) > 0.5f)
            {
                _msgText.Size = OfficialSkinPresets.Vec(innerW, MathF.Max(24f, _msgText.Size.Y));
                _msgText.RefreshText();          // 按新宽重排 BBCode · 拿高度
            }

            // 高度用 Display 实测内容高度
            var preH = MathF.Max(24f, _msgText.Display?.ContentHeight ?? _msgText.Size.Y);
            // Content height comes from the measured display height when one is available,
            // otherwise from the label's own height, with a 24px floor. The scroll range is
            // computed from it.
            _msgScrollList.PrecomputedContentHeight = preH;
            _msgScrollList.SyncStaticChildrenVisibility();
            _msgScrollList.RefreshScrollMetrics();
        }

        // 工具按钮群右下对齐 · 内缘 PAD
        if (_toolButtons != null && _toolButtons.Length > 0)
        {
            int n = _toolButtons.Length;
            int sz = TOOLBTN_SZ;
            int gap = 4;
            // Three buttons: 3×20 + 2×4 = 68px wide. Their left edge is at 350 - 6 - 68 = 276, and
            // their top at panelH - 26, but never above the history top at 32.
            int groupW = n * sz + (n - 1) * gap;
            float startX = panelW - PAD - groupW;
            float y = MathF.Max(tabY, panelH - PAD - sz);
            for (int i = 0; i < n; i++)
            {
                if (_toolButtons[i] != null && GodotObject.IsInstanceValid(_toolButtons[i]))
                    OfficialSkinPresets.ApplyBox(_toolButtons[i],
                        startX + i * (sz + gap), y, sz, sz);
            }
        }
    }

    // 由 SetBottomReservedHeight 设置 · 抬高框底
    private float _bottomReservedHeight = 0;

    private void BuildToolbar()
    {
        // 右侧 3 按钮 · 翻页↑/翻页↓/清空
        var defs = new[] { ("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128", "向上翻页", (Action)ScrollUp),
                           ("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128", "向下翻页", ScrollDown),
                           ("res://client/assets/官服原始/f33a90d5d153868ddc96e2177016030fa9d7225bb7b0739ff2740056cfe43b73.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003B0:1708", "清空当前频道", ClearMessages) };
        _toolButtons = new OfficialButton[defs.Length];
        int sz = TOOLBTN_SZ;
        int gap = 4;
        int groupW = defs.Length * sz + (defs.Length - 1) * gap;
        // 344 - 68 = 276 matches the relayout position for the default width. The top is 0 until
        // RelayoutChatElements moves the buttons to the bottom row.
        float startX = 344 - groupW;
        for (int i = 0; i < defs.Length; i++)
        {
            float x = startX + i * (sz + gap);
            // Deconstructing into loop-locals gives each button's handlers their own action and
            // tooltip text.
            var (heading, tip, act) = defs[i];
            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", $"ToolBtn_{i}");
            // 清空按钮整张拉伸 · 翻页按钮不拉伸
            btn.StretchFlag = i == 2 ? OfficialButton.StretchFlagEnum.AcrossQuad
                                     : OfficialButton.StretchFlagEnum.NoBorder;
            btn.FramePaths = OfficialSkinPresets.Frames(heading);
            OfficialSkinPresets.ApplyBox(btn, x, 0, sz, sz);
            btn.Activated += () => act();
            // The tooltip is anchored to the button's on-screen rectangle at hover time.
            btn.MouseEntered += () => TooltipManager.Instance?.Show(
                ItemTooltipFactory.Info(tip, null, null, null),
                new Rect2(btn.GlobalPosition, btn.Size));
            btn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
            AddChild(btn);
            _toolButtons[i] = btn;
        }
    }

    // —— style ——

    private void ApplyTabStyles()
    {
        if (_tabButtons == null) return;
        for (int i = 0; i < _tabButtons.Length; i++)
        {
            // Compares by channel number through DISPLAY_CHANNELS, because tab positions and
            // channel numbers differ.
            bool isOn = DISPLAY_CHANNELS[i] == activeChannel;
            _tabButtons[i]?.SetSelectedState(isOn);
        }
    }

    private void SwitchChannel(int idx)
    {
        // idx is a channel number (0, 2, 3 or 4), not a tab position.
        activeChannel = idx;
        ApplyTabStyles();
        RefreshMessages();
    }

    /// <summary>
    /// 溢出取回链 · action="retrieve" arg=物品 id · 其余动作仅记日志
    /// </summary>
    private async void OnActionLink(string action, string arg)
    {
        GameLog.D($"[chat·诊断] OnActionLink action='{action}' arg='{arg}'");
        // Any other action, or an argument that is not a number, stops after the log line.
        if (action != "retrieve" || !long.TryParse(arg, out var itemId)) return;
        // The method is async void, so failures are caught here and reported as a fail event
        // instead of escaping.
        try
        {
            var rsp = await InventoryOverflowClient.RetrieveAsync(itemId);
            // The inventory is applied only when the response carries one. The success event is
            // emitted for any response that does not throw, with the reason possibly null.
            if (rsp?.Inventory is { } inv) StateApplier.ApplyInventory(inv);
            Feedback.Emit(FeedbackEvent.Success, "取回", rsp?.Reason, "拿起");
        }
        catch (System.Exception e)
        {
            Feedback.Emit(FeedbackEvent.Fail, "取回", e.Message, null);
        }
    }

    // —— 消息展示 ——

    private void RefreshMessages()
    {
        if (!IsPanelAndMsgAreaValid()) return;
        var lines = new List<string>();

        if (activeChannel == 0)  // 全部
        {
            // The channel tag is ignored here; the mixed list already holds the lines in arrival
            // order.
            foreach (var (ch, line) in allMessages)
                lines.Add(line);
        }
        else
        {
            foreach (var line in channelMessages[activeChannel])
                lines.Add(line);
        }

        // Lines are joined with newlines; an empty channel sets empty content.
        _msgText.SetContent(string.Join("\n", lines));

        // 内容高度优先用 Display 实测
        var preH = MathF.Max(24f, _msgText.Display?.ContentHeight ?? _msgText.Size.Y);
        _msgScrollList.PrecomputedContentHeight = preH;
        _msgScrollList.SyncStaticChildrenVisibility();
        _msgScrollList.RefreshScrollMetrics();
        // Every refresh jumps to the end, including tab switches and clears, which drops any
        // manual scroll position.
        ScrollToBottom();
    }

    private void ScrollToBottom()
    {
        if (IsPanelAndMsgAreaValid())
            _msgScrollList.ScrollToOffset(float.MaxValue);
    }

    /// <summary>
    /// 追加一条消息 · channelIdx 频道下标 · bbcodeText BBCode 文本
    /// 当前频道或「全部」可见时刷新消息行
    /// </summary>
    public void AppendMessage(int channelIdx, string bbcodeText)
    {
        // Only channels 1..4 are accepted. Channel 1 has no tab, so its lines show only under 全部.
        if (channelIdx < 1 || channelIdx >= channelMessages.Length) return;
        if (!IsPanelAndMsgAreaValid()) return;
        AddMsg(channelIdx, bbcodeText);
        // Lines for a channel that is not in view are still stored and appear when its tab is
        // opened.
        if (activeChannel == 0 || activeChannel == channelIdx)
            RefreshMessages();
    }

    private void AddMsg(int ch, string text)
    {
        // Each message goes into both stores, so ClearMessages must remove it from both to keep
        // the views consistent.
        allMessages.Add((ch, text));
        channelMessages[ch].Add(text);
    }

    public string GetChannelName(int idx)
    {
        // Indices at or beyond the array length give an empty name.
        if (idx >= CHANNELS.Length) return "";
        return CHANNELS[idx];
    }

    // 越界回退默认色
    public string GetChannelColor(int idx)
    {
        if (idx >= CHANNEL_COLORS.Length) return "FFFFF0";
        return CHANNEL_COLORS[idx];
    }

    private void ScrollUp()
    {
        if (IsPanelAndMsgAreaValid())
            _msgScrollList.ScrollToOffset(_msgScrollList.ScrollOffset - _msgScrollList.ScrollStep * 2);
    }

    private void ScrollDown()
    {
        if (IsPanelAndMsgAreaValid())
            _msgScrollList.ScrollToOffset(_msgScrollList.ScrollOffset + _msgScrollList.ScrollStep * 2);
    }

    private void ClearMessages()
    {
        if (!IsPanelAndMsgAreaValid()) return;
        // Under 全部, everything is cleared. The loop starts at 1 because slot 0 is not used for
        // display.
        if (activeChannel == 0)  // 全部
        {
            allMessages.Clear();
            for (int i = 1; i < channelMessages.Length; i++)
                channelMessages[i].Clear();
        }
        else
        {
            // Drops only this channel's entries from the mixed list, so the other channels keep
            // their lines under 全部.
            allMessages.RemoveAll(m => m.Item1 == activeChannel);
            channelMessages[activeChannel].Clear();
        }
        RefreshMessages();
    }
}
