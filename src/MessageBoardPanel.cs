/*
 * Builds and runs a feedback message board window with four parts: a toolbar of category tabs, a
 * sort toggle, an admin-only hidden toggle and a post button; a scrollable list of message cards;
 * and a modal compose dialog. Data flows from MessageBoardClient.ListAsync in Refresh into the
 * _messages cache. RebuildList then tears down and recreates every card from that cache. Filter,
 * sort and hidden flags live in fields that Refresh reads, so each toolbar control changes a field
 * and then calls Refresh. Admin actions and replies go through AdminOpAsync and refetch on
 * success, while likes patch the cached item and only rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 经验反馈留言板 (F3 开关)
/// FitAndCenter 按 FixedSize 自适应尺寸; 滚动区复用 OfficialScrollList 接入 OfficialScrollBar; 全部控件按实例化 + 锚点法注入。
/// </summary>
public partial class MessageBoardPanel : BasePanel
{
    public const int WINDOW_ID = 33;
    /// <summary>
    /// Fixed window size in layout units; BuildContent, FitAndCenter and the compose dialog's
    /// centering all derive their positions from these two values.
    /// </summary>
    private const float WIN_W = 716f;
    private const float WIN_H = 762f;
    /// <summary>
    /// Character cap shared by the post body, the bug repro input and the inline reply input; the
    /// post counter changes color once the body reaches it.
    /// </summary>
    private const int MaxContentLen = 500;

    /// <summary>
    /// Toolbar filter tabs in display order. The tab bar's index selects an entry here, and its Key
    /// is sent as the category filter to ListAsync. Index 0, "all", is the default and is also the
    /// tab restored after a successful post.
    /// </summary>
    private static readonly (string Key, string Label)[] TABS = new[]
    {
        ("all", "全部"), ("talk", "💬留言"), ("idea", "💡建议"), ("bug", "🐛BUG"),
    };

    /// <summary>
    /// Header tag text per category key; a category missing from this table renders as "[?]".
    /// </summary>
    private static readonly Dictionary<string, (string Tag, int Color)> CAT_META = new()
    {
        ["talk"] = ("💬 留言", 0xFFFFFF),
        ["idea"] = ("💡 建议", 0xFFD966),
        ["bug"]  = ("🐛 BUG",  0xF81D1D),
    };

    /// <summary>
    /// Label and color for the status suffix in a card header; a null, empty or unlisted status
    /// shows no suffix.
    /// </summary>
    private static readonly Dictionary<string, (string Label, int Color)> STATUS_META = new()
    {
        ["pending"]  = ("待处理", 0x8A847C),
        ["doing"]    = ("处理中", 0xFFFFFF),
        ["fixed"]    = ("已修复", 0x6DF33A),
        ["accepted"] = ("已采纳", 0xFFD966),
    };

    /// <summary>
    /// Indexed by severity 1..4. Slot 0 is empty because a severity of 0, or null, suppresses the
    /// severity row in BuildBugMeta.
    /// </summary>
    private static readonly string[] SEV_LABEL = { "", "轻微", "一般", "严重", "崩溃" };
    /// <summary>
    /// Skin resources for the severity dropdown's header, arrow button and option rows, consumed by
    /// CreateSeverityDropdown.
    /// </summary>
    private const string DropdownHeaderAsset = "res://client/assets/官服原始/d4d9570970f9eb3cf82a67d6e354b6f7899f9983719de40732863f5e7ff83ba1.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001D:1284";
    private const string DropdownArrowBtnAsset = "res://client/assets/官服原始/4dda7030aad008052598519154ab70d39798882bb384b9e58abbbdd8be2005f6.tp@官服原始_20261027_4d:0x000014F5:2788";
    private const string DropdownRowAsset = "res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724";

    /// <summary>
    /// Window size reported to the base panel; FitAndCenter applies the same dimensions directly.
    /// </summary>
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WIN_W, WIN_H);
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Query state for Refresh: the category key comes from TABS, the sort mode toggles between
    /// "new" and "hot", and the hidden flag requests hidden messages (forced false for non-admins).
    /// </summary>
    private string _filterCat = "all";
    private string _sort = "new";
    private bool _showHidden;
    /// <summary>
    /// Only one card can show the inline editor at a time. Refresh resets this to -1 when the user
    /// is not an admin, and again after a reply posts.
    /// </summary>
    private long _replyingId = -1; // 正在内联回复的留言 id (-1 = 无)
    /// <summary>
    /// Last list returned by the server. RebuildList draws from it, and OnLike patches entries in
    /// place without refetching.
    /// </summary>
    private List<MessageItemDto> _messages = new();
    /// <summary>
    /// Set from each successful list response; it gates the hidden checkbox, the admin buttons and
    /// the inline reply editor on cards.
    /// </summary>
    private bool _isAdmin;

    // ---- 滚动区 ----
    private OfficialScrollList _list;              // 复用内 ScrollContainer
    private OfficialScrollBar _scrollBar;
    private Action<int> _setTab;                   // filterCat Tab 切换函数 (TabBar)
    private OfficialSelectButton _showHiddenChk;   // 显示隐藏 Checkbox (SelectButton, 仅 admin 显示)
    private OfficialButton _sortBtn;               // 排序切换按钮 (Preset)

    // ---- 发帖弹窗 ----
    private OfficialNineSlice _composeOverlay;     // 弹窗遮罩 (覆盖整窗)
    private Control _composeWin;                   // 发帖窗 Control
    /// <summary>
    /// Category the compose dialog will submit; it changes only through SetComposeCat.
    /// </summary>
    private string _composeCat = "talk";
    private Action<int> _setSeg;                   // 类型 Tab 切换
    /// <summary>
    /// Holds the severity, repro and hint controls and is shown only for "bug". Its height is how
    /// far LayoutComposeDialog pushes the content area down.
    /// </summary>
    private Control _bugOnly;                      // BUG 专属区
    private OfficialDropdown _severityOpt;         // 严重程度 (Kit Dropdown)
    private OfficialInput _reproEdit;              // 复现步骤
    private OfficialRichText _contentLbl;          // 内容标签 (LayoutComposeDialog 动态摆位)
    private OfficialInput _contentEdit;
    private OfficialRichText _charCount;
    private OfficialButton _composeCancelBtn;      // 取消按钮
    private OfficialButton _composeSubmitBtn;      // 提交按钮

    public override void _Ready()
    {
        // Window flags are assigned ahead of base._Ready() so they are already in place when the
        // base setup runs.
        HasTitleBar = false;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        // Stop keeps mouse events over the panel from passing through to controls underneath.
        MouseFilter = Control.MouseFilterEnum.Stop;
        GameLog.D("[MessageBoardPanel] _Ready begin");
        // All controls are created once here; message data arrives later through OnOpened and
        // Refresh.
        BuildContent();
        CallDeferred(nameof(FitAndCenter)); // 首帧尺寸未确定, 等下一帧按真实 Size 居中
        GameLog.D("[MessageBoardPanel] _Ready complete");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[MessageBoardPanel] OnOpened · 拉服务端留言");
        // Refetches on every open, reusing whatever filter, sort and hidden state remain from the
        // previous time the window was shown.
        Refresh();
    }

    /// <summary>按 FixedSize 设置尺寸 + 同步背景 + 居中</summary>
    private void FitAndCenter()
    {
        // Re-applies the fixed size after the first frame, then resyncs the background and
        // centers; centering comes last because it uses the size just set.
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    /// <summary>
    /// Lays out the window top to bottom with absolute boxes. The compose overlay is added last, so
    /// it follows the list in child order.
    /// </summary>
    private void BuildContent()
    {
        // WindowShell + 标题栏 + 关闭按钮 → 复用 OfficialModalHelper
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "众 生 留 言", OnCloseRequested, out _);

        // Slot 直接定义在窗口上 (0,0) 满窗体, WindowShell 作背景
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        // Content spans the window minus 16 on each side: 716 − 32 = 684 wide.
        var contentX = 16f;
        var contentY = 36f; // 标题栏 header 高 36 → 工具栏顶部
        var contentW = WIN_W - contentX * 2f;

        // ---- 工具栏 ----
        BuildToolbar(contentX, contentY, contentW);

        // ---- 列表区 (滚动区复用 OfficialScrollList 接入 OfficialScrollBar) ----
        var listTop = contentY + 28f + 6f;
        // The list top is 36 header + 28 toolbar + 6 gap = 70, so the list height is 762 − 70 − 36
        // = 656, leaving the footer strip for the hint label at y 730.
        const float footerH = 36f;
        var listH = WIN_H - listTop - footerH;
        (_list, _scrollBar) = OfficialModalHelper.CreateScrollListWithBar(
            this, "MsgList", contentX, listTop, contentW, listH, 28f, 14f);

        // ---- 提示文字 ----
        OfficialModalHelper.CreateRichLabel(this, "FooterHint", contentX, 730f, contentW, 26f,
            "按 F3 开关留言板 · ESC 关闭 · 你的建议与 BUG 反馈我们都会看",
            16, 1, true, 0xF5EED8, 1);

        // ---- 发帖弹窗 overlay (覆盖整窗) ----
        BuildComposeOverlay();
    }

    /// <summary>
    /// Puts the filter tabs at the left and packs the post button, sort button and checkbox from
    /// the right edge inward with 6-unit gaps.
    /// </summary>
    private void BuildToolbar(float x, float y, float w)
    {
        // Tab filter
        var (filterGroup, setTab) = OfficialSkinPresets.MakeOfficialTabBar(
            TABS.Select(t => t.Label).ToArray(), false, idx =>
            {
                // Maps the clicked tab index to its TABS key, then refetches with the new
                // category.
                _filterCat = TABS[idx].Key;
                Refresh();
            });
        _setTab = setTab;
        const float tabW = 290f;
        OfficialSkinPresets.ApplyBox(filterGroup, x, y, tabW, 28f);
        AddChild(filterGroup);

        // 排序 + 显示隐藏 Checkbox + 发表
        const float postW = 120f;
        const float sortBtnW = 100f;
        const float chkW = 100f;
        // With x = 16 and w = 684, the post button sits at 580, sort at 474 and the checkbox at
        // 368, clear of the 290-wide tab bar that ends at 306.
        var postX = x + w - postW;
        var sortX = postX - 6f - sortBtnW;
        var chkX = sortX - 6f - chkW;

        // 显示隐藏 Checkbox (SelectButton, 用 IndicatorFrames "选中/未选中"; 仅 admin 显示)
        _showHiddenChk = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
            "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", "ShowHiddenChk");
        _showHiddenChk.IndicatorFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        _showHiddenChk.IndicatorSize = OfficialSkinPresets.Vec(18f, 18f);
        _showHiddenChk.BtnLeftWidth = 24;
        _showHiddenChk.LabelGap = 4;
        _showHiddenChk.FontSize = 16;
        _showHiddenChk.TextColorRgb = 0xF5EED8;
        _showHiddenChk.EdgeColorRgb = 0x1A120B;
        _showHiddenChk.EdgeLen = 1;
        _showHiddenChk.CaptionText = "显示隐藏";
        _showHiddenChk.Visible = false; // 默认隐藏, Refresh 时按 _isAdmin 切换
        OfficialSkinPresets.ApplyBox(_showHiddenChk, chkX, y, chkW, 28f);
        // Toggling stores the flag and refetches; Refresh drops the flag again whenever the server
        // does not report admin.
        _showHiddenChk.SelectionChanged += (on) => { _showHidden = on; Refresh(); };
        AddChild(_showHiddenChk);
        _sortBtn = OfficialModalHelper.CreatePresetButton(this, "SortBtn", "排序: 最新", sortX, y,
            sortBtnW, 28f, () =>
            {
                // Flips between "new" and "hot", relabels the button to match, then refetches.
                _sort = _sort == "new" ? "hot" : "new";
                _sortBtn.SetCaption(_sort == "new" ? "排序: 最新" : "排序: 最热");
                Refresh();
            });
        // The post button only opens the compose overlay; nothing is sent until submit.
        OfficialModalHelper.CreatePresetButton(this, "PostBtn", "＋ 发表留言", postX, y,
            postW, 28f, OpenCompose, true);
    }

    // ==================== 数据刷新 ====================
    private async void Refresh()
    {
        // Fire-and-forget fetch using the current filter, sort and hidden flag. A null or
        // unsuccessful response leaves the previous list, admin state and cards untouched.
        var resp = await MessageBoardClient.ListAsync(_filterCat, _sort, _showHidden);
        if (resp == null || !resp.Success)
        {
            GameLog.D("[MessageBoardPanel] 拉列表失败");
            return;
        }
        // A null message list becomes empty, which RebuildList shows as the empty-state label.
        _messages = resp.Messages ?? new List<MessageItemDto>();
        _isAdmin = resp.IsAdmin;
        _showHiddenChk.Visible = _isAdmin;
        // Non-admins lose the hidden filter, the checkbox selection and any open inline reply, so
        // admin-only state cannot carry into their view.
        if (!_isAdmin)
        {
            _showHidden = false;
            if (_showHiddenChk.IsSelected) _showHiddenChk.SetSelectedState(false);
            _replyingId = -1;
        }
        GameLog.D($"[MessageBoardPanel] 收 {_messages.Count} 条 · admin={_isAdmin}");
        RebuildList();
    }

    /// <summary>
    /// Removes every card and redraws from _messages. Called after each refresh, after a like, and
    /// when an inline reply is opened or cancelled.
    /// </summary>
    private void RebuildList()
    {
        // Nothing can be drawn before the scroll list and its content root exist.
        if (_list?.ContentRoot == null) return;
        foreach (var ch in _list.ContentRoot.GetChildren())
        {
            // Detaching first makes old cards stop being children immediately, rather than only
            // when the queued free takes effect.
            _list.ContentRoot.RemoveChild(ch);
            ch.QueueFree();
        }

        // Card width follows the list width minus 12, never below 350; a 684-wide list gives 672.
        float innerW = Mathf.Max(350f, _list.Size.X - 12f);
        // The empty state uses a single label and a fixed 54-unit content height.
        if (_messages.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(_list.ContentRoot, "EmptyLabel", 6f, 18f, innerW, 28f,
                "这里还没有留言, 来做第一个吧 ~", 16, 1, true,
                0xF5EED8, 1);
            _list.PrecomputedContentHeight = 54f;
            _list.SyncStaticChildrenVisibility();
            _list.ScrollToOffset(0f);
            _list.RefreshScrollMetrics();
            _scrollBar?.RefreshVisual();
            return;
        }

        // Cards stack from y 6 with 8 units between them. Each BuildCard call returns its measured
        // height, so the next card starts below it.
        float y = 6f;
        foreach (var m in _messages)
        {
            float cardH = BuildCard(_list.ContentRoot, m, 6f, y, innerW);
            y += cardH + 8f;
        }
        // Content height is where the stack ends, at least 1. The following steps sync child
        // visibility, scroll back to the top and refresh the scrollbar so it matches the new
        // content.
        _list.PrecomputedContentHeight = Mathf.Max(1f, y);
        _list.SyncStaticChildrenVisibility();
        _list.ScrollToOffset(0f);
        _list.RefreshScrollMetrics();
        _scrollBar?.RefreshVisual();
    }

    // ==================== 单条留言卡片 ====================
    private float BuildCard(Node parent, MessageItemDto m, float x, float y, float w)
    {
        // Each card starts with a placeholder height of 32; the real height is only known after
        // all rows are placed and is applied near the end.
        Control card;
        var isPinned = m.IsPinned;

        // 卡片底板: 置顶卡铺 LightPanel 底板, 普通卡为纯 Control 容器
        if (isPinned)
        {
            // Pinned cards get a nine-slice background; ordinary cards are bare containers and get
            // a bottom divider instead.
            var cardBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"Card_{m.Id}");
            cardBg.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
            cardBg.StretchFlag = 3;
            cardBg.PatchMargins = OfficialSkinPresets.LightPanelPatch;
            cardBg.TileCenter = true;
            // Pass lets clicks on the card background continue on to the scroll list.
            cardBg.MouseFilter = Control.MouseFilterEnum.Pass;
            OfficialSkinPresets.ApplyBox(cardBg, x, y, w, 32f);
            parent.AddChild(cardBg);
            card = cardBg;
        }
        else
        {
            // 无底板: 纯 Control 容器作子节点的 parent
            card = (Control)ClassDB.Instantiate("Control").AsGodotObject();
            card.Name = $"Card_{m.Id}";
            card.MouseFilter = Control.MouseFilterEnum.Pass;
            OfficialSkinPresets.ApplyBox(card, x, y, w, 32f);
            parent.AddChild(card);
        }

        // 按底板适配文本色: 置顶卡 (LightPanel 亮底) 用深色字, 普通卡用浅色字
        var lightBg = isPinned;
        // Pinned backgrounds are light, so the palette switches to darker text and accents and
        // drops the text edge (edge length 0). Ordinary cards use light text with a 1-unit edge.
        var primary = isPinned ? 0x121423 : 0xFFFFFF;
        var muted = isPinned ? 0x5C3A1E : 0xF5EED8;
        var accent = isPinned ? 0xA65200 : 0xFFD966;
        var danger = isPinned ? 0xFF0000 : 0xF81D1D;
        var edgeCol = lightBg ? 0 : 0x1A120B;
        var edgeLen = lightBg ? 0 : 1;

        var padX = 10f;
        var innerW = w - padX * 2f;
        // Vertical start reuses the 10-unit horizontal padding.
        float curY = padX;

        // ---- 头部行: [分类] 作者 · · · 时间 ----
        var meta = CAT_META.TryGetValue(m.Category, out var mm) ? mm : (Tag: "?", Color: 0xFFFFFF);
        // Tag color is danger for bug, accent for idea and primary for anything else.
        var catColor = m.Category == "bug" ? danger : m.Category == "idea" ? accent : primary;
        var pin = "";
        // Pinned and hidden badges come before the category tag in the header.
        if (m.IsPinned) pin += OfficialSkinPresets.WrapColor(accent, "📌置顶 ", "#D");
        if (m.IsHidden) pin += OfficialSkinPresets.WrapColor(danger, "🚫已隐藏 ", "#D");
        var catTag = OfficialSkinPresets.WrapColor(catColor, $"[{meta.Tag}] ", "#D");
        // User text is escaped so a '#' in the name cannot start a markup sequence; the timestamp,
        // body, repro, environment and reply text are escaped the same way.
        var author = OfficialSkinPresets.WrapColor(primary, EscapeRich(m.AuthorName), "#D");
        var statusTag = "";
        if (!string.IsNullOrEmpty(m.Status) && STATUS_META.TryGetValue(m.Status, out var st))
            statusTag = $" {OfficialSkinPresets.WrapColor(st.Color, $"({st.Label})", "#D")}";
        var head = pin + catTag + author + statusTag;

        // The time label takes the right-hand 168 units, right-aligned. On a 672-wide card the
        // inner width is 652, so the header's left part gets 484.
        var timeW = 168f;
        OfficialModalHelper.CreateRichLabel(card, "HeadLeft", padX, curY, innerW - timeW,
            26f, head, 16, 0, true, primary, edgeLen);
        OfficialModalHelper.CreateRichLabel(card, "HeadTime", padX + innerW - timeW, curY,
            timeW, 26f, EscapeRich(m.CreatedAt), 16, 2,
            true, muted, edgeLen);
        curY += 30f;

        // ---- 内容 (RunField) ----
        AddWrappedRich(card, "BodyLbl", padX, curY, innerW, EscapeRich(m.Content),
            16, primary, edgeCol, edgeLen, out var bodyH);
        // Body height is measured after wrapping, so a long message pushes every row below it
        // down.
        curY += bodyH + 6f;

        // ---- BUG 专属元数据区 ----
        if (m.Category == "bug")
        {
            // Adds the bug metadata box's returned height plus a 6-unit gap.
            curY += BuildBugMeta(card, m, padX, curY, innerW, isPinned) + 6f;
        }

        // ---- 操作行: ＋1 count  [回复/置顶/隐藏/删除] ----
        var fx = padX;
        const float likeW = 46f;
        // The like button skin and the count color switch on LikedByMe; the count shows in the
        // accent color when liked.
        var likeBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn", "PlusBtn");
        OfficialSkinPresets.ApplyBox(likeBtn, fx, curY, likeW, 28f);
        OfficialSkinPresets.StylePresetButton(likeBtn,
            m.LikedByMe
                ? "res://client/assets/官服原始/3470c30e5abbb27ac104e7a877d65bfa8747ef1449aa85abd82e59db85474ea5.tp@官服原始_20261027_34:0x00000AA1:2996"
                : "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916",
            m.LikedByMe ? OfficialSkinPresets.RedSquareButtonPatch : OfficialSkinPresets.BlueSquareButtonPatch);
        likeBtn.FontSize = 16;
        likeBtn.SetCaption("＋1");
        // Captures this card's id; the like result patches the cached item rather than refetching.
        likeBtn.Activated += () => OnLike(m.Id);
        card.AddChild(likeBtn);
        fx += likeW + 6f;

        OfficialModalHelper.CreateRichLabel(card, "LikeCount", fx, curY, 36f, 28f,
            m.LikeCount.ToString(), 16, 0, true,
            m.LikedByMe ? accent : muted, edgeLen);
        // fx tracks the next free x position. After the like button (46 + 6) and the count (42),
        // the admin buttons start at 10 + 52 + 42 = 104.
        fx += 42f;

        if (_isAdmin)
        {
            const float segBtnW = 66f;
            const float fourBtnW = segBtnW + 16f;
            // The reply button appears only when there is no reply yet and this card is not
            // already being replied to. Clicking it marks this card and rebuilds so the editor
            // appears.
            if (string.IsNullOrEmpty(m.AdminReply) && _replyingId != m.Id)
            {
                OfficialModalHelper.CreatePresetButton(card, "ReplyBtn", "回复", fx, curY, segBtnW, 28f,
                    () => { _replyingId = m.Id; RebuildList(); });
                fx += segBtnW + 4f;
            }
            // Pin and hide each send the opposite of the current state and refetch on success.
            OfficialModalHelper.CreatePresetButton(card, "PinBtn", m.IsPinned ? "取消置顶" : "置顶", fx, curY, fourBtnW, 28f,
                () => OnAdminOp(m.Id, m.IsPinned ? "unpin" : "pin"));
            fx += fourBtnW + 4f;
            OfficialModalHelper.CreatePresetButton(card, "HideBtn", m.IsHidden ? "取消隐藏" : "隐藏", fx, curY, fourBtnW, 28f,
                () => OnAdminOp(m.Id, m.IsHidden ? "unhide" : "hide"));
            fx += fourBtnW + 4f;
            // Delete goes through a confirmation dialog before any request is sent.
            OfficialModalHelper.CreatePresetButton(card, "DelBtn", "删除", fx, curY, segBtnW, 28f,
                () => OnDeleteConfirm(m.Id), true);
        }
        // The action row takes 34 units whether or not admin buttons are present.
        curY += 34f;

        // ---- 回复区 (已有回复) ----
        if (!string.IsNullOrEmpty(m.AdminReply))
        {
            curY += BuildReplyBlock(card, m, padX, curY, innerW) + 6f;
        }

        // ---- 内联回复输入 ----
        if (_isAdmin && _replyingId == m.Id)
        {
            // The inline editor appears only for admins, and only on the card whose id matches
            // _replyingId.
            curY += BuildInlineReply(card, m.Id, padX, curY, innerW) + 6f;
        }

        // For an ordinary card with one body line and no extras: 10 + 30 + (26 + 6) + 34 + 4 =
        // 110.
        var cardH = curY + 4f;
        OfficialSkinPresets.ApplyBox(card, x, y, w, cardH);
        // 普通卡底部加分割线
        if (!isPinned)
        {
            // 分割线 (2px divider line)
            var divider = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "RowDivider");
            divider.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/d211d46f9eb218333ad494752cb6d8a825ee148c2cc65f4f20ed5e5dae6f7791.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001B:1076");
            divider.StretchFlag = 1;
            divider.PatchMargins = OfficialSkinPresets.DividerLinePatch;
            // The divider occupies the last 2 units of the card height across the full card width,
            // not just the padded width.
            OfficialSkinPresets.ApplyBox(divider, 0f, cardH - 2f, w, 2f);
            card.AddChild(divider);
        }
        return cardH;
    }

    /// <summary>
    /// Builds the dark box under a bug body and returns its height. Each optional row is added only
    /// when its data is present, and the box is resized to fit, at least 28 tall.
    /// </summary>
    private float BuildBugMeta(Node parent, MessageItemDto m, float x, float y, float w, bool lightBg)
    {
        var box = OfficialModalHelper.CreateDarkInset(parent, "BugMetaBox", x, y, w, 32f);
        var pad = 6f;
        var innerW = w - pad * 2f;
        float curY = pad;
        // Null severity counts as 0, and out-of-range values clamp into 0..4, so the SEV_LABEL
        // index stays in range.
        var sev = Mathf.Clamp(m.Severity ?? 0, 0, 4);
        if (sev > 0)
        {
            // Each level from 1 to 4 gets its own color; 4 and above share the first branch.
            var sevColor = sev >= 4 ? 0xF81D1D :
                sev == 3 ? 0xFFD966 :
                sev == 2 ? 0xFFFFFF : 0x8A847C;
            OfficialModalHelper.CreateRichLabel(box, "SevLbl", pad, curY, innerW, 26f,
                "严重程度: " + OfficialSkinPresets.WrapColor(sevColor, SEV_LABEL[sev], "#D"),
                16, 0, true, 0xF5EED8, 1);
            curY += 30f;
        }
        if (!string.IsNullOrEmpty(m.Repro))
        {
            AddWrappedRich(box, "ReproLbl", pad, curY, innerW, "复现步骤: " + EscapeRich(m.Repro),
                16, 0xFFFFFF, 0x1A120B, 1, out var reproH);
            curY += reproH + 4f;
        }
        // Environment entries are joined with " · "; a null or empty list adds no row.
        if (m.Env is { Count: > 0 })
        {
            AddWrappedRich(box, "EnvLbl", pad, curY, innerW, "环境: " + EscapeRich(string.Join(" · ", m.Env)),
                16, 0xF5EED8, 0x1A120B, 1, out var envH);
            curY += envH + 4f;
        }
        // With only a severity row the box is 6 + 30 + 6 = 42; with no rows it stays at the 28
        // minimum.
        var h = Mathf.Max(28f, curY + pad);
        OfficialSkinPresets.ApplyBox(box, x, y, w, h);
        return h;
    }

    /// <summary>
    /// The header line shows the reply time only when one is present, followed by the wrapped reply
    /// text. Height is 6 + 30 + text height + 6.
    /// </summary>
    private float BuildReplyBlock(Node parent, MessageItemDto m, float x, float y, float w)
    {
        var box = OfficialModalHelper.CreateDarkInset(parent, "ReplyBox", x, y, w, 32f);
        var pad = 6f;
        var innerW = w - pad * 2f;
        float curY = pad;
        OfficialModalHelper.CreateRichLabel(box, "ReplyHeader", pad, curY, innerW, 26f,
            OfficialSkinPresets.WrapColor(0xFFD966, "【开发者回复】", "#D")
            + (string.IsNullOrEmpty(m.AdminReplyAt) ? "" : "  " + EscapeRich(m.AdminReplyAt)),
            16, 0, true, 0xF5EED8, 1);
        curY += 30f;
        AddWrappedRich(box, "ReplyText", pad, curY, innerW, EscapeRich(m.AdminReply),
            16, 0xFFFFFF, 0x1A120B, 1, out var replyH);
        curY += replyH + pad;
        OfficialSkinPresets.ApplyBox(box, x, y, w, curY);
        return curY;
    }

    /// <summary>
    /// Returns 94 (60 input + 6 gap + 28 button row). The reply button reads the editor text at
    /// click time.
    /// </summary>
    private float BuildInlineReply(Node parent, long id, float x, float y, float w)
    {
        var h = 60f;
        var edit = CreateMultilineInput(parent, "InlineReplyInput", x, y, w, h, "输入开发者回复…", MaxContentLen);
        var btnW = 72f;
        var goY = y + h + 6f;
        var goX = x + w - btnW;
        var cancelX = goX - btnW - 6f;
        // Cancel clears the replying id and rebuilds, which removes the editor and shows the reply
        // button again.
        OfficialModalHelper.CreatePresetButton(parent, "InlineCancelBtn", "取 消", cancelX, goY, btnW, 28f,
            () => { _replyingId = -1; RebuildList(); });
        OfficialModalHelper.CreatePresetButton(parent, "InlineReplyBtn", "回 复", goX, goY, btnW, 28f,
            () => OnSubmitReply(id, edit.GetText()), true);
        return h + 6f + 28f;
    }

    // ==================== 发帖弹窗 ====================
    /// <summary>发帖弹窗: 遮罩 + 居中窗体.</summary>
    private void BuildComposeOverlay()
    {
        // The overlay spans the whole panel and blocks input so the list behind it cannot be used
        // while composing; it starts hidden.
        _composeOverlay = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "ComposeOverlay");
        _composeOverlay.Visible = false;
        _composeOverlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _composeOverlay.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        _composeOverlay.StretchFlag = 3;
        _composeOverlay.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
        _composeOverlay.BlockInput = true;
        AddChild(_composeOverlay);

        const float compW = 540f;
        const float compH = 354f;
        // Initial centering gives (716 − 540) / 2 = 88 across and (762 − 354) / 2 = 204 down;
        // LayoutComposeDialog later recomputes the height and y.
        var compX = (WIN_W - compW) * 0.5f;
        var compY = (WIN_H - compH) * 0.5f;

        // WindowShell + 标题栏 → 复用 OfficialModalHelper
        _composeWin = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _composeWin.Name = "ComposeWindow";
        _composeWin.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(_composeWin, compX, compY, compW, compH);
        _composeOverlay.AddChild(_composeWin);

        OfficialModalHelper.BuildWindowChrome(_composeWin, compW, compH, "发 表 留 言", CloseCompose, out _);

        const float padX = 16f;
        var innerW = compW - padX * 2f;
        float curY = 38f; // 标题栏下方 (36 header + 2 padding)

        OfficialModalHelper.CreateRichLabel(_composeWin, "TypeLabel", padX, curY, innerW, 26f,
            "类型", 16, 0, true, 0xF5EED8, 1);
        curY += 30f;

        // 类型 Tab — 复用 MakeOfficialTabBar (不重写切换逻辑)
        string[] segIds = { "talk", "idea", "bug" };
        // The tab index maps through segIds to a category, which re-lays out the dialog.
        var (segGroup, setSeg) = OfficialSkinPresets.MakeOfficialTabBar(
            new[] { "💬 留言", "💡 建议", "🐛 BUG 反馈" }, false,
            idx => SetComposeCat(segIds[idx]));
        _setSeg = setSeg;
        const float segW = 326f;
        OfficialSkinPresets.ApplyBox(segGroup, padX, curY, segW, 28f);
        _composeWin.AddChild(segGroup);
        // 38 + 30 + 38 = 106, the same content start that LayoutComposeDialog fixes as a constant.
        curY += 38f;

        // BUG 专属区容器 (默认隐藏)
        _bugOnly = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _bugOnly.Name = "BugOnlyArea";
        _bugOnly.Visible = false;
        _bugOnly.MouseFilter = Control.MouseFilterEnum.Pass;
        _composeWin.AddChild(_bugOnly);
        // Bug-area children use coordinates local to _bugOnly, starting at 0.
        float bugY = 0f;

        OfficialModalHelper.CreateRichLabel(_bugOnly, "SevTitle", 0f, bugY, innerW, 26f,
            "严重程度", 16, 0, true, 0xF5EED8, 1);
        bugY += 30f;

        _severityOpt = CreateSeverityDropdown(_bugOnly, "SeverityDropdown", 0f, bugY, 280f);
        bugY += 34f;

        OfficialModalHelper.CreateRichLabel(_bugOnly, "ReproTitle", 0f, bugY, innerW, 26f,
            "复现步骤", 16, 0, true, 0xF5EED8, 1);
        bugY += 30f;
        _reproEdit = CreateMultilineInput(_bugOnly, "ReproInput", 0f, bugY, innerW,
            60f, "例: 1. 进入战斗 2. 使用技能X 3. 画面卡住", MaxContentLen);
        bugY += 64f;

        OfficialModalHelper.CreateRichLabel(_bugOnly, "AutoEnvHint", 0f, bugY, innerW, 26f,
            "环境信息将在提交时自动附带(版本/角色/系统)", 16, 0,
            true, 0x8A847C, 1);
        bugY += 26f;

        // Total height is 30 + 34 + 30 + 64 + 26 = 184; this becomes _bugOnly.Size.Y, which
        // LayoutComposeDialog reads.
        var bugH = bugY;
        OfficialSkinPresets.ApplyBox(_bugOnly, padX, curY, innerW, bugH);

        // 内容区标签和编辑框 (可随 BUG 区展开而向下推移)
        _contentLbl = OfficialModalHelper.CreateRichLabel(_composeWin, "ContentTitle", padX, curY, innerW,
            26f, "内容", 16, 0, true, 0xF5EED8, 1);
        _contentEdit = CreateMultilineInput(_composeWin, "ContentInput", padX, curY + 26f,
            innerW, 92f, "说点什么吧…", MaxContentLen);
        // The counter updates on every edit of the body.
        _contentEdit.ValueChanged += (_) => OnContentChanged();

        // 字数统计
        _charCount = OfficialModalHelper.CreateRichLabel(_composeWin, "CharCount", padX, curY, innerW,
            26f, $"0 / {MaxContentLen}", 16, 2,
            true, 0x8A847C, 1);
        // 按钮行 (位置由 LayoutComposeDialog 动态摆布)
        const float composeBtnW = 72f;
        const float composeBtnH = 28f;
        // Both buttons are created at the origin; their real positions come from
        // LayoutComposeDialog.
        _composeCancelBtn = OfficialModalHelper.CreatePresetButton(_composeWin, "ComposeCancelBtn",
            "取 消", 0f, 0f, composeBtnW, composeBtnH, CloseCompose);
        _composeSubmitBtn = OfficialModalHelper.CreatePresetButton(_composeWin, "ComposeSubmitBtn",
            "提 交", 0f, 0f, composeBtnW, composeBtnH, OnSubmitPost, true);

        // Setting the initial category also performs the first layout, once every control it
        // positions exists.
        SetComposeCat("talk");
    }

    /// <summary>
    /// Places the content label, editor, counter and buttons below the tab bar, shifting them past
    /// the bug area when it is visible, then resizes and recenters the dialog.
    /// </summary>
    private void LayoutComposeDialog(bool isBug)
    {
        if (_composeWin == null) return;

        const float compW = 540f;
        const float pad = 16f;
        var innerW = compW - pad * 2f;
        // 公共起始 Y: 标题栏 + 类型 Tab 之后正文起, 固定 106
        const float contentStartY = 106f;
        var bugH = _bugOnly.Size.Y;
        // Talk and idea start content at 106; bug starts it at 106 + 184 + 6 = 296.
        var contentTop = isBug ? contentStartY + bugH + 6f : contentStartY;

        OfficialSkinPresets.ApplyBox(_contentLbl, pad, contentTop, innerW, 26f);
        var editY = contentTop + 26f + 4f;
        const float contentEditH = 92f;
        OfficialSkinPresets.ApplyBox(_contentEdit, pad, editY, innerW, contentEditH);
        var countY = editY + contentEditH + 4f;
        OfficialSkinPresets.ApplyBox(_charCount, pad, countY, innerW, 26f);
        const float btnW = 72f;
        const float btnH = 28f;
        // Non-bug trace: editor at 136, counter at 232, buttons at 264, dialog height 308 centered
        // at y 227. The bug case puts the buttons at 454, with height 498 at y 132.
        var rowY = countY + 26f + 6f;
        // Submit is right-aligned at x 452, and cancel sits 6 units to its left at 374.
        OfficialSkinPresets.ApplyBox(_composeSubmitBtn, compW - pad - btnW, rowY, btnW, btnH);
        OfficialSkinPresets.ApplyBox(_composeCancelBtn, compW - pad - btnW * 2f - 6f, rowY, btnW, btnH);

        var compH = rowY + btnH + 16f;
        var compX = (WIN_W - compW) * 0.5f;
        var compY = (WIN_H - compH) * 0.5f;
        OfficialSkinPresets.ApplyBox(_composeWin, compX, compY, compW, compH);

        // 重设背景尺寸
        var shell = _composeWin.GetNodeOrNull<OfficialNineSlice>("WindowShell");
        if (shell != null)
            OfficialSkinPresets.ApplyBox(shell, 0f, 0f, compW, compH);
    }

    /// <summary>
    /// Every open resets both inputs, the counter text and color, and the category tab to the first
    /// entry, then focuses the body editor.
    /// </summary>
    private void OpenCompose()
    {
        _composeOverlay.Visible = true;
        // MoveToFront keeps the overlay as the panel's last child, so it draws over everything
        // else.
        _composeOverlay.MoveToFront();
        _contentEdit.SetText("");
        _reproEdit.SetText("");
        _charCount.SetContent($"0 / {MaxContentLen}");
        _charCount.DefaultColorRgb = 0x8A847C;
        _setSeg?.Invoke(0);
        // Resets the category to talk, which hides the bug area and re-lays out the dialog for the
        // shorter form.
        SetComposeCat("talk");
        _contentEdit.MultiLineEditor?.GrabFocus();
    }

    private void CloseCompose()
    {
        // Hiding keeps any typed text; it is cleared on the next open.
        _composeOverlay.Visible = false;
    }

    private void SetComposeCat(string cat)
    {
        _composeCat = cat;
        var isBug = cat == "bug";
        _bugOnly.Visible = isBug;
        LayoutComposeDialog(isBug);
    }

    private void OnContentChanged()
    {
        // Counts the raw length including whitespace, while submission trims. The counter switches
        // color once the length reaches the cap.
        var n = _contentEdit.GetText().Length;
        _charCount.SetContent($"{n} / {MaxContentLen}");
        _charCount.DefaultColorRgb =
            n >= MaxContentLen ? 0xF81D1D : 0x8A847C;
    }

    private async void OnSubmitPost()
    {
        var content = _contentEdit.GetText().Trim();
        // Content that is empty after trimming refocuses the editor instead of sending.
        if (content.Length == 0)
        {
            _contentEdit.MultiLineEditor?.GrabFocus();
            return;
        }
        // Dropdown index 0..3 maps to severity 1..4, matching SEV_LABEL. Non-bug posts send null
        // severity and null repro, and a blank repro also goes as null.
        int? severity = _composeCat == "bug" ? _severityOpt.SelectedIndex + 1 : null;
        var repro = _composeCat == "bug" ? _reproEdit.GetText().Trim() : null;
        GameLog.D($"[MessageBoardPanel] 提交留言 cat={_composeCat} len={content.Length}");
        var ok = await MessageBoardClient.PostAsync(_composeCat, content, severity,
            string.IsNullOrEmpty(repro) ? null : repro);
        // On failure the dialog stays open with its text intact. On success it closes, the filter
        // returns to "all" and tab 0, and the list refetches.
        if (ok)
        {
            CloseCompose();
            _filterCat = "all";
            _setTab?.Invoke(0);
            Refresh();
        }
    }

    private async void OnLike(long id)
    {
        var resp = await MessageBoardClient.LikeAsync(id);
        if (resp == null || !resp.Success) return;
        // Only the cached entry changes, using the server's count and liked flag; an id no longer
        // in the cache still triggers a rebuild.
        var i = _messages.FindIndex(x => x.Id == id);
        if (i >= 0)
        {
            _messages[i].LikeCount = resp.LikeCount;
            _messages[i].LikedByMe = resp.Liked;
        }
        RebuildList();
    }

    /// <summary>
    /// Shared path for pin, unpin, hide, unhide, delete and reply requests; the list refetches only
    /// when the call reports success.
    /// </summary>
    private async void OnAdminOp(long id, string op)
    {
        if (await MessageBoardClient.AdminOpAsync(id, op))
            Refresh();
    }

    /// <summary>
    /// The delete request is issued only from the confirm callback.
    /// </summary>
    private void OnDeleteConfirm(long id)
    {
        OfficialModalHelper.ShowConfirm("删除留言", "确定删除这条留言吗?删除后无法恢复。",
            () => OnAdminOp(id, "delete"));
    }

    private async void OnSubmitReply(long id, string text)
    {
        // Null text is treated as empty, and blank replies return without sending; on success the
        // editor closes and the list refetches.
        var r = (text ?? "").Trim();
        if (r.Length == 0) return;
        if (await MessageBoardClient.AdminOpAsync(id, "reply", r))
        {
            _replyingId = -1;
            Refresh();
        }
    }

    // ==================== 工具 ====================
    // 富文本转义: # 是标记前缀, 正文中的 # 需双写转义
    private static string EscapeRich(string s) => (s ?? "").Replace("#", "##");

    /// <summary>多行富文本 (OfficialRichText), 返回实测高度</summary>
    private static OfficialRichText AddWrappedRich(Node parent, string name, float x, float y, float w,
        string text, int fontSize, int colorRgb, int edgeRgb, int edgeLen, out float measuredHeight)
    {
        // The label is placed at height 26 and added to the tree before content is set. It is then
        // resized to the measured height, returned through the out parameter.
        var rtl = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", name);
        rtl.FontSize = fontSize;
        rtl.SingleLine = false; // 正文多行
        rtl.AutoWidth = false;
        rtl.BoundHeight = -1f;
        rtl.DefaultColorRgb = colorRgb;
        rtl.EdgeColorRgb = edgeRgb;
        rtl.EdgeLen = edgeLen;
        OfficialSkinPresets.ApplyBox(rtl, x, y, w, 26f);
        parent.AddChild(rtl);
        rtl.SetContent(text);
        // The measured height is the displayed content height plus 2, at least 26; if the display
        // is unavailable, 26 plus 2 is used.
        measuredHeight = Mathf.Max(26f, (rtl.Display?.ContentHeight ?? 26f) + 2f);
        OfficialSkinPresets.ApplyBox(rtl, x, y, w, measuredHeight);
        return rtl;
    }

    /// <summary>创建多行输入框 (暗色底, 九宫格平铺)。</summary>
    private static OfficialInput CreateMultilineInput(Node parent, string name, float x, float y,
        float w, float h, string placeholder, int maxLen)
    {
        // Dark multiline input shared by the post body, the repro field and the inline reply
        // editor.
        var edit = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", name);
        edit.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        edit.BgStretchFlag = 3;
        edit.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        edit.Multiline = true;
        edit.PlaceholderText = placeholder;
        // MaxLength caps how much can be typed, so the body counter never goes past 500.
        edit.MaxLength = maxLen;
        edit.FontSize = 16;
        edit.ColorRgb = 0xFFFFFF;
        OfficialSkinPresets.ApplyBox(edit, x, y, w, h);
        parent.AddChild(edit);
        return edit;
    }

    /// <summary>创建严重程度下拉框 (Kit Dropdown + PNG 资产).</summary>
    private static OfficialDropdown CreateSeverityDropdown(Node parent, string name, float x, float y, float w)
    {
        var dropdown = OfficialSkinPresets.InstantiateKit<OfficialDropdown>(
            "res://client/scripts/ui/official_kit/OfficialDropdown.tscn", name);
        dropdown.HeaderFrames = OfficialSkinPresets.Frames(DropdownHeaderAsset);
        dropdown.HeaderStretchFlag = 1;
        dropdown.HeaderPatchMargins = new Vector4I(10, 6, 10, 6);
        dropdown.HeaderBgRect = new Rect2(0, 1, w, 25f);
        // 箭头按钮组合图
        dropdown.ArrowButtonFrames = OfficialSkinPresets.Frames(DropdownArrowBtnAsset);
        // The arrow button is a 26-unit square against the right edge of the header.
        dropdown.ArrowButtonRect = new Rect2(w - 26, 0, 26, 26);
        dropdown.ArrowButtonStretchFlag = 1;
        dropdown.ArrowButtonPatchMargins = new Vector4I(8, 8, 8, 8);
        dropdown.ArrowUpFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        dropdown.ArrowUpRect = new Rect2(w - 19, 10, 12, 6);
        dropdown.ArrowDownFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dropdown.ArrowDownRect = new Rect2(w - 19, 10, 12, 6);
        // 选中文本
        dropdown.SelectedLabelRect = new Rect2(9, 3, w - 38, 22);
        dropdown.FontSize = 16;
        dropdown.TextColorRgb = 0x121423;
        dropdown.PopupTextColorRgb = 0xF5EED8;
        dropdown.PopupFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        dropdown.PopupStretchFlag = 3;
        dropdown.PopupPatchMargins = OfficialSkinPresets.TooltipCardPatch;
        // 弹出面板 (4 行) 向下展开, 顶边 = header 底边 y:28
        var rowH = 26f;
        // Four rows of 26 plus 10 gives 114. The popup opens below the header at y 28, and the
        // list sits inset by 4 at (4, 32, w − 8, 106).
        var popHeight = rowH * 4 + 10;
        dropdown.PopupRect = new Rect2(0, 28, w, popHeight);
        // 列表与滚动条在面板内缩 4px
        dropdown.ListRect = new Rect2(4, 32, w - 8, popHeight - 8);
        dropdown.ScrollBarRect = new Rect2(w - 14, 32, 10, popHeight - 8);
        dropdown.OptionRowHeight = rowH;
        dropdown.OptionRowFrames = OfficialSkinPresets.Frames(DropdownRowAsset);
        dropdown.OptionLabels = new[]
        {
            "轻微 — 不影响游玩",
            "一般 — 体验受损",
            "严重 — 功能不可用",
            "崩溃 — 游戏卡死/闪退",
        };
        // Default index 1 submits as severity 2.
        dropdown.SelectedIndex = 1; // 默认「一般」
        OfficialSkinPresets.ApplyBox(dropdown, x, y, w, 28f);
        parent.AddChild(dropdown);
        return dropdown;
    }
}
