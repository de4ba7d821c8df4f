/*
 * Builds and runs the login-screen announcements window: a framed body with a section header, a
 * scrollable list of announcement cards, a status hint, and a footer with refresh and confirm
 * buttons. ComputeLayoutMetrics turns the game-area size into one set of coordinates; BuildLayout
 * creates the controls from it, and ApplyFullGameAreaLayout repositions them on every open or
 * relayout. Data arrives either by SetInitialAnnouncements before opening or by TriggerFetch,
 * which starts FetchAsync. _items, _isLoading and _errorText are the shared state, and RenderList
 * turns them into cards or a status message. _fetchSeq numbers each fetch so that late results
 * from an older fetch or a closed window are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 登录页「游戏更新与公告」大窗口 — 全部使用 OfficialKit UI 套件组件拼装。
/// </summary>
public partial class LoginAnnouncementPanel : BasePanel
{
    /// <summary>
    /// Declared with new to hide the base constant; _Ready assigns it only when WindowId is still
    /// 0.
    /// </summary>
    public new const int WINDOW_ID = 66;

    // ===== 标题装饰条 =====
    private OfficialNineSlice _shellBg;
    private OfficialNineSlice _titleBar;
    private OfficialNineSlice _titlePlate;
    private OfficialRichText _titleLabel;

    // ===== 装饰与控件 =====
    private OfficialButton _closeBtn;
    private OfficialNineSlice _contentBg;
    private OfficialNineSlice _patternOverlay;
    private OfficialSectionHeader _header;
    private OfficialScrollBar _scrollBar;
    private OfficialScrollList _scrollList;
    private OfficialRichText _statusRich;
    private OfficialButton _refreshBtn;
    private OfficialButton _confirmBtn;

    /// <summary>
    /// Holds only non-null DTOs, because both SetInitialAnnouncements and FetchAsync filter nulls
    /// out. A failed fetch leaves the previous contents in place.
    /// </summary>
    private readonly List<GameAnnouncementDto> _items = new();
    private AnnouncementLayoutMetrics _layout;
    /// <summary>
    /// One-shot flag. SetInitialAnnouncements sets it, and the next OnOpened consumes it to render
    /// without fetching. OnClosed and refresh clear it.
    /// </summary>
    private bool _hasPreloadedItems;
    /// <summary>
    /// While this is true, RenderList shows only the loading hint, even if _items already has
    /// entries.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// A non-blank value makes RenderList show the error hint instead of cards. Each new fetch and
    /// each successful result reset it to null.
    /// </summary>
    private string _errorText;
    /// <summary>
    /// Generation counter, bumped by each TriggerFetch and each OnClosed. FetchAsync applies its
    /// result only if its captured number still matches.
    /// </summary>
    private int _fetchSeq;

    /// <summary>
    /// The panel draws its own chrome, so the base tier border and background are turned off here,
    /// and _Ready also hides their nodes.
    /// </summary>
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    // ===== 布局参数 =====
    private const float SidePad = 16f;
    private const float BodyY = 40f;
    private const float FooterAreaH = 54f;

    private const float HeaderH = 26f;
    private const float ScrollBarW = 14f;
    private const float ConfirmBtnW = 120f;
    private const float RefreshBtnW = 96f;
    private const float FooterBtnH = 32f;

    /// <summary>
    /// 按游戏区域尺寸计算整套布局坐标；尺寸无效时以 640 x 480 为基准。
    /// </summary>
    public static AnnouncementLayoutMetrics ComputeLayoutMetrics(float gameW, float gameH)
    {
        // A size of 1 or less counts as invalid and falls back to 640 x 480. Valid sizes are
        // floored to whole pixels.
        float winW = gameW > 1f ? MathF.Floor(gameW) : 640f;
        float winH = gameH > 1f ? MathF.Floor(gameH) : 480f;

        // 边距以极小比例自适应
        const float sidePad = SidePad;
        // Side margin is 3% of the width, clamped to 6..16. At 640 wide, floor(19.2)=19 is clamped
        // to 16.
        float bodyX = MathF.Min(sidePad, MathF.Max(6f, MathF.Floor(winW * 0.03f)));
        float bodyY = BodyY;
        // The body never gets narrower than the confirm button. At 640 it is 640-2*16=608.
        float bodyW = MathF.Max(ConfirmBtnW, winW - bodyX * 2f);
        // Footer band is 14% of the height, clamped to 40..54. At 480, floor(67.2)=67 is clamped
        // to 54.
        float footerAreaH = MathF.Min(FooterAreaH, MathF.Max(BodyY, MathF.Floor(winH * 0.14f)));
        // The body fills the space between the title area (top 40) and the footer, with at least
        // 100. At 480 it is 480-40-54=386.
        float bodyH = MathF.Max(100f, winH - bodyY - footerAreaH);

        // 内部边距按实际宽度近似等比缩放
        float innerPad = MathF.Min(12f, MathF.Max(6f, MathF.Floor(bodyW * 0.03f)));
        float innerX = bodyX + innerPad;

        // ===== 公告列表区 =====
        const float HeaderGap = 6f;
        const float scrollBarW = ScrollBarW;
        // The list width leaves room for padding on both sides, the scroll bar and a 6 px gap,
        // with at least 80. At 608 it is 608-24-14-6=564.
        float innerW = MathF.Max(80f, bodyW - innerPad * 2f - scrollBarW - HeaderGap);

        // The list starts 40 px below the body top, leaving room for the section header at body
        // top + 8.
        float scrollY = bodyY + 40f; // 顶部预置标题区
        // At bodyH 386 the list is 338 tall. The list starts 40 down but loses 48, so about 8 px
        // stay free at the body bottom.
        float scrollH = MathF.Max(48f, bodyH - 48f);
        // The bar sits just right of the list, but never past the body's inner right edge. At 640
        // both terms give 598.
        float scrollBarX = MathF.Min(bodyX + bodyW - innerPad - scrollBarW, innerX + innerW + HeaderGap);

        // 关闭按钮（放置在右上角）
        float closeBtnX = MathF.Max(4f, winW - 26f);
        float closeBtnY = 6f;

        // 横栏底部底部操作条与按钮，使用覆盖底栏：点击按钮刷新 / 点击按钮确认
        float footerH = MathF.Min(FooterBtnH, MathF.Max(HeaderH, footerAreaH - 12f));
        // Buttons are centred vertically in the footer band but kept at least 4 px above the
        // window bottom. At 480 tall: min(444, 426+11) = 437.
        float footerY = MathF.Min(winH - footerH - 4f, bodyY + bodyH + MathF.Round((footerAreaH - footerH) * 0.5f));
        // The confirm button is 24% of the width, clamped to 88..120, and is centred horizontally.
        // At 640: min(120,153)=120, x=round(260)=260.
        float confirmBtnW = MathF.Min(ConfirmBtnW, MathF.Max(88f, MathF.Floor(winW * 0.24f)));
        float confirmBtnX = MathF.Round((winW - confirmBtnW) * 0.5f);
        // Free space right of the confirm button (plus an 8 px gap), at least 64. At 640 it is
        // 640-16-388=236, so the refresh width stays 96.
        float freeRight = MathF.Max(64f, winW - sidePad - (confirmBtnX + confirmBtnW + 8f));
        float refreshBtnW = MathF.Min(RefreshBtnW, freeRight);
        // The inner max is never below winW-sidePad-refreshBtnW, so the whole expression always
        // equals that value: the refresh button is right-aligned against the side margin, at 528
        // for a 640 width.
        float refreshBtnX = MathF.Min(winW - sidePad - refreshBtnW, MathF.Max(confirmBtnX + confirmBtnW + 8f, winW - sidePad - refreshBtnW));

        return new AnnouncementLayoutMetrics(
            WinW: winW,
            WinH: winH,
            BodyX: bodyX,
            BodyY: bodyY,
            BodyW: bodyW,
            BodyH: bodyH,
            ScrollX: innerX,
            ScrollY: scrollY,
            ScrollW: innerW,
            ScrollH: scrollH,
            ScrollBarX: scrollBarX,
            ScrollBarW: scrollBarW,
            CloseBtnX: closeBtnX,
            CloseBtnY: closeBtnY,
            ConfirmBtnX: confirmBtnX,
            ConfirmBtnY: footerY,
            ConfirmBtnW: confirmBtnW,
            ConfirmBtnH: footerH,
            RefreshBtnX: refreshBtnX,
            RefreshBtnY: footerY,
            RefreshBtnW: refreshBtnW,
            RefreshBtnH: footerH);
    }

    /// <summary>
    /// The window flags are assigned before base._Ready() runs. A WindowId already set by the
    /// caller is kept.
    /// </summary>
    public override void _Ready()
    {
        if (WindowId == 0)
            WindowId = WINDOW_ID;
        Tier = ContainerTier.T2_Functional;
        HasTitleBar = false;

        IsDraggable = false;
        IsCloseable = true;
        CloseOnEsc = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();

        // GetNodeOrNull tolerates these base nodes being absent. They are hidden because the panel
        // paints its own background.
        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        GetNodeOrNull<CanvasItem>("TierBorderOverlay")?.Hide();

        BuildLayout();
        ApplyFullGameAreaLayout();
    }

    /// <summary>
    /// Creates every child once, using the layout for the current UIManager game size.
    /// ApplyFullGameAreaLayout later only moves and refreshes these same instances.
    /// </summary>
    private void BuildLayout()
    {
        _layout = ComputeLayoutMetrics(UIManager.GAME_W, UIManager.GAME_H);
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, _layout.WinW, _layout.WinH);

        const string officialTitle = "游戏更新与公告";
        // BuildWindowChrome adds the shell, title and close button to this panel and wires closing
        // to OnCloseRequested. The code then looks up TitleBar, TitlePlate and CloseBtn by name,
        // so those child names must exist after this call.
        _shellBg = OfficialModalHelper.BuildWindowChrome(this, _layout.WinW, _layout.WinH, officialTitle, OnCloseRequested, out var titleRich, 220f);
        _titleLabel = titleRich;
        _titleBar = GetNode<OfficialNineSlice>("TitleBar");
        _titlePlate = GetNode<OfficialNineSlice>("TitlePlate");
        _closeBtn = GetNode<OfficialButton>("CloseBtn");

        // 增加顶层背景皮肤，保障基础对话框无白板
        _contentBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "AnnouncementContentBg");
        // The content background covers the body box exactly. The pattern overlay below is inset 5
        // px on each side, and both ignore the mouse so clicks reach the list.
        _contentBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/3e5d5283f1a111f9ac460a35c675071325865a3a92daa7e08072a45faedc0c91.sp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000036:7060");
        _contentBg.StretchFlag = 3;
        _contentBg.PatchMargins = OfficialSkinPresets.ConfirmContentLightPatch;
        _contentBg.TileCenter = false;
        _contentBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_contentBg, _layout.BodyX, _layout.BodyY, _layout.BodyW, _layout.BodyH);
        AddChild(_contentBg);
        _contentBg.RefreshVisual();

        _patternOverlay = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "AnnouncementPatternOverlay");
        _patternOverlay.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/e03e9c215d6c49b15644ae7cd1e7c884d4eba67ecae346421a1f8d1df4ecb3ac.sp@官服原始_20261027_e0:0x0000059E:10435");
        _patternOverlay.StretchFlag = 3;
        _patternOverlay.PatchMargins = OfficialSkinPresets.ConfirmContentPatternPatch;
        _patternOverlay.TileCenter = false;
        _patternOverlay.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_patternOverlay, _layout.BodyX + 5f, _layout.BodyY + 5f, _layout.BodyW - 10f, _layout.BodyH - 10f);
        AddChild(_patternOverlay);
        _patternOverlay.RefreshVisual();

        // 实例化说明栏并完成皮肤与布局。
        _header = OfficialSkinPresets.InstantiateKit<OfficialSectionHeader>(
            "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn",
            "AnnouncementHeader");
        // The header spans the body minus 12 px on each side at body top + 8. That band lies above
        // the list, which starts at body top + 40.
        _header.HeaderWidth = _layout.BodyW - 24f;
        _header.HeaderHeight = HeaderH;
        _header.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_header, _layout.BodyX + 12f, _layout.BodyY + 8f, _layout.BodyW - 24f, HeaderH);
        _header.Configure("近期版本更新与服务公告，感谢陪伴", showHelp: false, centerTitle: true);
        AddChild(_header);

        _scrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>(
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn",
            "AnnouncementScrollBar");
        // The scroll bar is added before the list so BindScrollBar can link an already configured
        // bar.
        OfficialModalHelper.ConfigureVerticalScrollBar(_scrollBar, _layout.ScrollBarX, _layout.ScrollY, _layout.ScrollH, _layout.ScrollBarW);
        AddChild(_scrollBar);

        _scrollList = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn",
            "AnnouncementScrollList");
        OfficialSkinPresets.ApplyBox(_scrollList, _layout.ScrollX, _layout.ScrollY, _layout.ScrollW, _layout.ScrollH);
        _scrollList.ClipViewport = true;
        _scrollList.ScrollStep = 36f;
        _scrollList.BindScrollBar(_scrollBar);
        AddChild(_scrollList);

        // 中央状态提示文字 — 存储引用，由 RenderList 负责显示与隐藏
        _statusRich = OfficialModalHelper.CreateRichLabel(this, "StatusHint", _layout.ScrollX + SidePad, _layout.ScrollY + 24f, _layout.ScrollW - 32f, 80f, "",
            fontSize: 16, alignMode: 1, singleLine: false, colorRgb: 0x5C3A1E, edgeLen: 0);
        _statusRich.Visible = false;

        // 底部双按钮群组 (居中确认，右侧刷新) 直接悬浮在大窗口内
        _refreshBtn = OfficialModalHelper.CreatePresetButton(this, "RefreshBtn", "刷新公告", _layout.RefreshBtnX, _layout.RefreshBtnY, _layout.RefreshBtnW, _layout.RefreshBtnH, OnRefreshClicked, false);
        _confirmBtn = OfficialModalHelper.CreatePresetButton(this, "ConfirmBtn", "我知道了", _layout.ConfirmBtnX, _layout.ConfirmBtnY, _layout.ConfirmBtnW, _layout.ConfirmBtnH, OnCloseRequested, true);
    }

    /// <summary>
    /// Recomputes the layout from the current game size and reapplies each box. Every control is
    /// checked with IsInstanceValid, so a freed child is skipped instead of touched. The header is
    /// reconfigured with the same text, because its size changes.
    /// </summary>
    private void ApplyFullGameAreaLayout()
    {
        _layout = ComputeLayoutMetrics(UIManager.GAME_W, UIManager.GAME_H);

        OfficialSkinPresets.ApplyBox(this, 0f, 0f, _layout.WinW, _layout.WinH);

        if (GodotObject.IsInstanceValid(_shellBg))
        {
            OfficialSkinPresets.ApplyBox(_shellBg, 0f, 0f, _layout.WinW, _layout.WinH);
            _shellBg.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_titleBar))
        {
            OfficialSkinPresets.ApplyBox(_titleBar, 0f, 0f, _layout.WinW, 31f);
            _titleBar.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_titlePlate))
        {
            // The title ribbon is at most 220 wide and centred. At 640: min(220, max(120, 544)) =
            // 220, placed at x=210.
            float titleRibbonW = MathF.Min(220f, MathF.Max(ConfirmBtnW, _layout.WinW - RefreshBtnW));
            OfficialSkinPresets.ApplyBox(_titlePlate, (_layout.WinW - titleRibbonW) * 0.5f, 0f, titleRibbonW, 27f);
            _titlePlate.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_titleLabel))
        {
            // The title text spans the window minus 40 px on each side, with a minimum of 60.
            OfficialSkinPresets.ApplyBox(_titleLabel, 40f, 3f, MathF.Max(60f, _layout.WinW - 80f), HeaderH);
            _titleLabel.RefreshText();
        }

        if (GodotObject.IsInstanceValid(_closeBtn))
        {
            OfficialSkinPresets.ApplyBox(_closeBtn, _layout.CloseBtnX, _layout.CloseBtnY, 18f, 18f); // 原始尺寸 18x18
            _closeBtn.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_contentBg))
        {
            OfficialSkinPresets.ApplyBox(_contentBg, _layout.BodyX, _layout.BodyY, _layout.BodyW, _layout.BodyH);
            _contentBg.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_patternOverlay))
        {
            OfficialSkinPresets.ApplyBox(_patternOverlay, _layout.BodyX + 5f, _layout.BodyY + 5f, _layout.BodyW - 10f, _layout.BodyH - 10f);
            _patternOverlay.RefreshVisual();
        }

        if (GodotObject.IsInstanceValid(_header))
        {
            _header.HeaderWidth = _layout.BodyW - 24f;
            _header.HeaderHeight = HeaderH;
            OfficialSkinPresets.ApplyBox(_header, _layout.BodyX + 12f, _layout.BodyY + 8f, _layout.BodyW - 24f, HeaderH);
            _header.Configure("近期版本更新与服务公告，感谢陪伴", showHelp: false, centerTitle: true);
        }

        if (GodotObject.IsInstanceValid(_scrollBar))
        {
            OfficialModalHelper.ConfigureVerticalScrollBar(_scrollBar, _layout.ScrollBarX, _layout.ScrollY, _layout.ScrollH, _layout.ScrollBarW);
        }
        if (GodotObject.IsInstanceValid(_scrollList))
        {
            OfficialSkinPresets.ApplyBox(_scrollList, _layout.ScrollX, _layout.ScrollY, _layout.ScrollW, _layout.ScrollH);
            _scrollList.RefreshScrollMetrics();
        }

        if (GodotObject.IsInstanceValid(_statusRich))
        {
            OfficialSkinPresets.ApplyBox(_statusRich, _layout.ScrollX + SidePad, _layout.ScrollY + 24f, _layout.ScrollW - 32f, 80f);
            _statusRich.RefreshText();
        }

        if (GodotObject.IsInstanceValid(_refreshBtn))
        {
            OfficialSkinPresets.ApplyBox(_refreshBtn, _layout.RefreshBtnX, _layout.RefreshBtnY, _layout.RefreshBtnW, _layout.RefreshBtnH);
            _refreshBtn.RefreshVisual();
        }
        if (GodotObject.IsInstanceValid(_confirmBtn))
        {
            OfficialSkinPresets.ApplyBox(_confirmBtn, _layout.ConfirmBtnX, _layout.ConfirmBtnY, _layout.ConfirmBtnW, _layout.ConfirmBtnH);
            _confirmBtn.RefreshVisual();
        }

        // Called after all children are placed.
        SyncBackgroundNow();
    }

    /// <summary>
    /// Cards depend on ScrollW, so the list is rebuilt after the new layout. When there are no
    /// items, no load and no error, the existing empty hint is kept and only its box was moved.
    /// </summary>
    public override void Relayout()
    {
        ApplyFullGameAreaLayout();
        // Same conditions under which RenderList would show cards, the loading hint or the error
        // hint.
        if (_items.Count > 0 || _isLoading || !string.IsNullOrWhiteSpace(_errorText))
        {
            RenderList();
        }
    }

    // ===========================================
    // 获取和生命周期管理
    // ===========================================

    /// <summary>
    /// 预先注入公告数据；下次打开时直接渲染，不再发起拉取。
    /// </summary>
    public void SetInitialAnnouncements(IReadOnlyList<GameAnnouncementDto> items)
    {
        // Replaces the current items, skips null entries and treats a null list as empty. Clearing
        // the loading and error state lets the next OnOpened render these items directly.
        _items.Clear();
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item != null)
                    _items.Add(item);
            }
        }
        _errorText = null;
        _isLoading = false;
        _hasPreloadedItems = true;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        ApplyFullGameAreaLayout();

        // Preloaded data is shown once. Every later open, without new preloaded data, fetches
        // again.
        if (_hasPreloadedItems)
        {
            // 消费预加载标记，立即渲染传入的数据(公告、版本)
            _hasPreloadedItems = false;
            RenderList();
            return;
        }

        TriggerFetch();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        _hasPreloadedItems = false;
        // Invalidates any fetch still running, so its result is discarded when it completes.
        _fetchSeq++;
    }

    private void OnRefreshClicked()
    {
        // Clearing the flag here keeps a preload set while the window is open from suppressing the
        // fetch on the next open.
        _hasPreloadedItems = false; // 点击刷新强制拉取新数据
        TriggerFetch();
    }

    private void TriggerFetch()
    {
        // The new number makes every earlier FetchAsync stale. The refresh button stays disabled
        // until this fetch completes or fails.
        int seq = ++_fetchSeq;
        _isLoading = true;
        _errorText = null;
        if (GodotObject.IsInstanceValid(_refreshBtn))
            _refreshBtn.IsDisabled = true;
        RenderList();
        // Not awaited. FetchAsync catches its own exceptions and updates the UI itself.
        _ = FetchAsync(seq);
    }

    private async Task FetchAsync(int seq)
    {
        try
        {
            var result = await ServiceLocator.Get<IFeedbackAnnouncementService>()
                .FetchLoginAnnouncementsAsync(10);

            // After the await, the panel may be freed, queued for deletion, closed or refreshed
            // again. In each of those cases the result is dropped without touching state.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion() || seq != _fetchSeq)
                return;

            _isLoading = false;
            if (GodotObject.IsInstanceValid(_refreshBtn))
                _refreshBtn.IsDisabled = false;
            if (!result.Ok)
            {
                // A blank service error is replaced by a fixed message, so the error hint always
                // has some text.
                _errorText = string.IsNullOrWhiteSpace(result.Error) ? "无法连接公告服务" : result.Error;
                GameLog.W("[LoginAnnouncementPanel] 公告加载失败: " + _errorText);
            }
            else
            {
                _errorText = null;
                // Only a successful result replaces the list. On failure the old items stay but
                // are hidden behind the error hint.
                _items.Clear();
                foreach (var item in result.Items)
                {
                    if (item != null)
                        _items.Add(item);
                }
            }
            RenderList();
        }
        catch (Exception ex)
        {
            // The same staleness check as on success, so a late exception from an old fetch cannot
            // overwrite newer state.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion() || seq != _fetchSeq)
                return;

            _isLoading = false;
            _errorText = ex.Message;
            if (GodotObject.IsInstanceValid(_refreshBtn))
                _refreshBtn.IsDisabled = false;
            GameLog.W("[LoginAnnouncementPanel] 公告拉取异常: " + ex.Message);
            RenderList();
        }
    }

    /// <summary>
    /// 根据每条公告的实际内容动态计算 y 坐标和卡片高度。
    /// </summary>
    private void RenderList()
    {
        // Every render starts from an empty content root. Old cards are detached first, so they
        // leave the tree at once instead of at the end of the frame, and new cards named
        // AnnouncementCard_{index} do not clash with them.
        if (!GodotObject.IsInstanceValid(_scrollList) || _scrollList.ContentRoot == null)
            return;

        var content = _scrollList.ContentRoot;
        foreach (Node child in content.GetChildren())
        {
            content.RemoveChild(child);
            child.QueueFree();
        }

        // Priority order: loading, then error, then empty, then cards. Each status case returns
        // after ShowStatus, leaving the list empty.
        if (_isLoading)
        {
            ShowStatus("正在加载最新更新与公告...", 0x5C3A1E);
            return;
        }

        if (!string.IsNullOrWhiteSpace(_errorText))
        {
            ShowStatus("暂未获取到最新公告（" + _errorText + "），可点击“刷新公告”重试。", 0xA65200);
            return;
        }

        if (_items.Count == 0)
        {
            ShowStatus("暂无最新公告。", 0x5C3A1E);
            return;
        }

        _statusRich.Visible = false;

        // Cards are stacked from y=4 with a 4 px left inset and width ScrollW-8. Each card
        // advances curY by its real height plus 10. Two cards of 146 and 100 give 4+156+110 = 270
        // as the content height.
        float curY = 4f;
        float cardW = MathF.Max(60f, _layout.ScrollW - 8f);
        const float pad = 12f;
        float innerW = cardW - pad * 2f;

        for (int idx = 0; idx < _items.Count; idx++)
        {
            var card = BuildAnnouncementCard(content, _items[idx], idx, 4f, curY, cardW, pad, innerW);
            curY += card.Size.Y + 10f; // 按卡片实际高度累加间距
        }

        // At least 20 even for tiny content. The view is then scrolled back to the top on every
        // rebuild.
        _scrollList.PrecomputedContentHeight = MathF.Max(20f, curY);
        _scrollList.SyncStaticChildrenVisibility();
        _scrollList.RefreshScrollMetrics();
        _scrollList.ScrollToOffset(0f);
    }

    /// <summary>
    /// Zeroing the precomputed height makes the scroll metrics reflect the now empty list.
    /// </summary>
    private void ShowStatus(string message, int colorRgb)
    {
        _statusRich.DefaultColorRgb = colorRgb;
        _statusRich.EdgeLen = 0;
        _statusRich.Visible = true;
        _statusRich.SetContent(message);
        _scrollList.PrecomputedContentHeight = 0f;
        _scrollList.RefreshScrollMetrics();
    }

    /// <summary>
    /// 精细布局公告卡片：标题标签自动获取文字实际像素换行高度动态叠加，
    /// 公告详情排版块也同理，字数虽超过 100 或跨行依然不重叠不遮挡
    /// </summary>
    private static Control BuildAnnouncementCard(Control host, GameAnnouncementDto item, int index, float x, float y, float w, float pad, float innerW)
    {
        // The card is a plain Control created at a 64 px placeholder height. BuildAnnouncementCard
        // resizes it and its background at the end, once the text heights are known.
        var card = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        card.Name = $"AnnouncementCard_{index}";
        card.MouseFilter = MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(card, x, y, w, 64); // 超小预留高度初始化，后续随内容自动外扩
        host.AddChild(card);

        var bg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "CardBg");
        bg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
        bg.StretchFlag = 3;
        bg.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        bg.TileCenter = false;
        bg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(bg, 0f, 0f, w, 64f);
        card.AddChild(bg);

        // curY is the running y inside the card. It starts at the padding, and each label adds its
        // measured height (at least 22) plus a 4 px gap.
        float curY = pad;

        // A blank title falls back to a fixed text. A non-blank Version is prefixed in brackets,
        // so "1.2" and "Patch" become "[1.2] Patch".
        string title = string.IsNullOrWhiteSpace(item.Title) ? "系统公告" : item.Title.Trim();
        if (!string.IsNullOrWhiteSpace(item.Version))
            title = "[" + item.Version.Trim() + "] " + title; // 历史公告列表标记 version，与纯公告区分
        var titleRich = OfficialModalHelper.CreateRichLabel(card, "Title", pad, curY, innerW, 24f, title,
            fontSize: 18, alignMode: 0, singleLine: false, colorRgb: 0x121423, edgeLen: 0);
        titleRich.BoundHeight = 0f; // 高度由 OfficialRichText 基于实际换行决定
        titleRich.SetContent(title);
        // The height is read after SetContent with BoundHeight 0, so it is the wrapped height. A
        // 24 px one-line title moves curY from 12 to 40.
        curY += MathF.Max(22f, titleRich.Size.Y) + 4f;

        // The time row appears only when FormatPublishTime returns text. It adds at least 26, so
        // 40 becomes 66.
        string timeStr = FormatPublishTime(item.PublishTime);
        if (!string.IsNullOrEmpty(timeStr))
        {
            var timeRich = OfficialModalHelper.CreateRichLabel(card, "Time", pad, curY, innerW, 22f,
                "发布时间：" + timeStr, fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xA65200, edgeLen: 0);
            curY += MathF.Max(22f, timeRich.Size.Y) + 4f;
        }

        // Body wins over Summary. A null Summary with a blank Body yields an empty string, and
        // then no body label is created.
        string contentStr = !string.IsNullOrWhiteSpace(item.Body) ? item.Body.Trim() : (item.Summary?.Trim() ?? string.Empty);
        if (!string.IsNullOrEmpty(contentStr))
        {
            var contentRich = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                "Body");
            OfficialSkinPresets.ApplyBox(contentRich, pad, curY, innerW, 22f);
            contentRich.SingleLine = false;
            contentRich.BoundHeight = 0f; // 关键：高度随文本排版实际换行运算后完全吸合，绝不被锁死在 22
            contentRich.Interactive = false;
            contentRich.FontSize = 16;
            contentRich.DefaultColorRgb = 0x5C3A1E;
            contentRich.EdgeLen = 0;
            contentRich.LineSpace = 4;
            contentRich.MouseFilter = MouseFilterEnum.Ignore;
            card.AddChild(contentRich);

            contentRich.SetContent(contentStr);
            // No gap is added after the body. The card height is curY plus the bottom padding, at
            // least 56, so a 68 px body after 66 gives 134+12 = 146.
            curY += MathF.Max(22f, contentRich.Size.Y); // 根据段落行数计算增加的高度
        }

        float actualCardH = MathF.Max(56f, curY + pad);

        OfficialSkinPresets.ApplyBox(card, x, y, w, actualCardH);
        OfficialSkinPresets.ApplyBox(bg, 0f, 0f, w, actualCardH);
        bg.RefreshVisual();

        return card;
    }

    /// <summary>
    /// Blank input gives an empty string and hides the time row. Text that DateTimeOffset parses is
    /// shown in local time as yyyy-MM-dd HH:mm, and anything else is shown trimmed as it came.
    /// </summary>
    private static string FormatPublishTime(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        if (DateTimeOffset.TryParse(raw, out var dto))
            return dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        return raw.Trim();
    }

    /// <summary>
    /// 根据基准值、视口大小等进行比例计算后得到的一整套排版坐标。
    /// 同一窗口内的所有控件位置均从该坐标集构建。
    /// </summary>
    public readonly record struct AnnouncementLayoutMetrics(
        float WinW,
        float WinH,
        float BodyX,
        float BodyY,
        float BodyW,
        float BodyH,
        float ScrollX,
        float ScrollY,
        float ScrollW,
        float ScrollH,
        float ScrollBarX,
        float ScrollBarW,
        float CloseBtnX,
        float CloseBtnY,
        float ConfirmBtnX,
        float ConfirmBtnY,
        float ConfirmBtnW,
        float ConfirmBtnH,
        float RefreshBtnX,
        float RefreshBtnY,
        float RefreshBtnW,
        float RefreshBtnH);
}
