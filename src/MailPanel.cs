/*
 * Builds and drives the mail window: a selectable mail list on the left, the selected mail's
 * header, scrolling body and attachment slots on the right, and claim, claim-all and delete-read
 * buttons in the footer. _Ready builds every node once. After that, each data change (a live
 * snapshot from MailNetClient.SyncUpdated, a preview snapshot, a selection or a local action)
 * updates _mails and the selection, then calls RefreshView. RefreshView rebuilds the list rows,
 * repaints the detail area and re-enables the buttons from that state. In preview mode, actions
 * change _mails in place and recompute the counts and badge locally. In live mode they go through
 * MailNetClient while _isBusy locks the buttons.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 邮箱窗口：左侧邮件列表，右侧正文与附件区，底部领取与清理操作。
/// </summary>
public partial class MailPanel : BasePanel
{
    // ─────────────────────────────────────────────────────────────
    // 常量
    // ─────────────────────────────────────────────────────────────
    public const int WINDOW_ID = 73;

    /// <summary>
    /// Outer window size. FixedSize and FitSize both use it, and the empty-state box and footer
    /// positions are derived from it.
    /// </summary>
    private const float PanelW = 832f;
    private const float PanelH = 510f;

    private const float LeftColX = 16f;
    private const float LeftColW = 340f;
    /// <summary>
    /// Puts the right column flush with the same 16px margin on the right: 832 - 16 - 450 = 366.
    /// The left column ends at 16 + 340 = 356, which leaves a 10px gap between the columns.
    /// </summary>
    private const float RightColX = PanelW - LeftColX - 450f;
    private const float RightColW = 450f;
    private const float ColY = 66f;
    private const float ColH = 382f;
    /// <summary>
    /// Height of one list row. Rows are stacked every CardH + 6 = 80px. The detail header
    /// background and labels also use 74 as their y origin.
    /// </summary>
    private const float CardH = 74f;
    private const float DetailBodyH = 192f;
    private const int AttachmentSlotSize = 60;
    /// <summary>
    /// Number of attachment slot nodes created in BuildLayout. Attachments past this many on a mail
    /// are not shown.
    /// </summary>
    private const int MaxAttachmentSlots = 5;

    private const string NineSliceScene = "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn";
    private const string RichTextScene = "res://client/scripts/ui/official_kit/OfficialRichText.tscn";
    private const string ButtonScene = "res://client/scripts/ui/official_kit/OfficialButton.tscn";
    private const string ScrollBarScene = "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn";
    private const string ScrollListScene = "res://client/scripts/ui/official_kit/OfficialScrollList.tscn";

    private const string InsetPanelFrame = "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248";
    private const string InputBgFrame = "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332";
    private const string ScrollTrackFrame = "res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312";
    private const string ScrollThumbFrame = "res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796";
    private const string ScrollUpFrame = "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128";
    private const string ScrollDownFrame = "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128";
    private const string FoodIconFrame = "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528";

    // ─────────────────────────────────────────────────────────────
    // 数据状态
    // ─────────────────────────────────────────────────────────────
    private readonly List<MailSummaryDto> _mails = new();
    /// <summary>
    /// UID of the highlighted mail. It is empty only when there are no mails. Snapshot and delete
    /// paths reset it to the first mail when the stored UID is no longer in _mails.
    /// </summary>
    private string _selectedMailUid = string.Empty;
    private int _unreadCount;
    private int _unclaimedCount;
    /// <summary>
    /// Guards BindEvents and UnbindEvents so the MailNetClient handlers are subscribed at most
    /// once, however many times open, close and exit-tree run.
    /// </summary>
    private bool _eventsBound;
    /// <summary>
    /// True while a live network action is running. All three buttons are disabled during that
    /// time, and every action handler returns early.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set by ApplySnapshotForPreview. While it is true, live sync and new-mail events are ignored
    /// and actions only change the local list.
    /// </summary>
    private bool _previewMode;

    // ─────────────────────────────────────────────────────────────
    // UI 节点
    // ─────────────────────────────────────────────────────────────
    private OfficialRichText? _summaryHint;

    private OfficialNineSlice? _listBg;
    private OfficialScrollList? _mailList;
    private OfficialScrollBar? _mailScrollBar;

    private OfficialNineSlice? _detailBg;
    private OfficialNineSlice? _detailHeaderBg;
    private OfficialRichText? _detailTitle;
    private OfficialRichText? _detailMeta;
    private OfficialScrollList? _bodyScroll;
    private OfficialScrollBar? _bodyScrollBar;
    private OfficialRichText? _bodyText;

    private OfficialRichText? _attachHeader;
    private OfficialRichText? _noAttachHint;
    /// <summary>
    /// Fixed pool of MaxAttachmentSlots slots. They are created once and then shown, hidden and
    /// repainted by RefreshSelectedDetail, never rebuilt.
    /// </summary>
    private readonly List<OfficialItemSlot> _attachmentSlots = new();
    private OfficialNineSlice? _claimedStamp;

    private OfficialNineSlice? _emptyStateBox;
    private OfficialRichText? _emptyTitle;
    private OfficialRichText? _emptyDesc;

    private OfficialRichText? _footerStatus;

    private OfficialButton? _claimBtn;
    private OfficialButton? _claimAllBtn;
    private OfficialButton? _deleteReadBtn;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PanelW, PanelH);

    // ─────────────────────────────────────────────────────────────
    // 生命周期
    // ─────────────────────────────────────────────────────────────
    public override void _Ready()
    {
        // Window properties are assigned before base._Ready so they are already in place when the
        // base class runs.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();
        BuildLayout();
        // The first refresh runs with an empty _mails, so the panel starts in its empty state
        // until a snapshot arrives.
        RefreshView();
        // Applies the size again on a later idle step, after the rest of this frame's setup has
        // run.
        CallDeferred(MethodName.FitSize);
    }

    public override void OnOpened()
    {
        // Handlers are bound before the list request below, so a SyncUpdated raised for that
        // request reaches this panel.
        MailNetClient.EnsurePushHandlersRegistered();
        BindEvents();

        base.OnOpened();
        FitSize();
        CenterOnGameArea();

        // Preview mode keeps whatever snapshot was injected and never touches the network.
        if (_previewMode) return;
        // Shows the cached snapshot right away, if there is one. The fresh list request that
        // follows replaces it when its SyncUpdated arrives.
        if (MailNetClient.TryGetCachedSnapshot(out var cache) && cache != null)
            ApplySnapshotInternal(cache, keepPreviewFlag: false);
        _ = MailNetClient.ListMailsAsync(includeClaimed: false);
    }

    public override void OnClosed()
    {
        // Unsubscribing on close means a hidden panel does not rebuild its UI on every sync.
        // OnOpened subscribes again.
        UnbindEvents();
        base.OnClosed();
    }

    public override void _ExitTree()
    {
        // Also unbinds when the node leaves the tree, so the event sources never keep a reference
        // to a freed panel. The _eventsBound flag makes the second call a no-op after OnClosed.
        UnbindEvents();
        base._ExitTree();
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        // While the panel is visible during battle, every input event is marked handled, so it
        // does not propagate further.
        if (!Visible) return;
        if (UIManager.Instance?.IsInBattleForUi() == true)
            GetViewport()?.SetInputAsHandled();
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        // Inside the panel, GUI events are accepted and stop here during battle. The action
        // handlers check the same battle condition again.
        if (UIManager.Instance?.IsInBattleForUi() == true) { AcceptEvent(); return; }
    }

    /// <summary>
    /// A null snapshot becomes an empty one. keepPreviewFlag: true turns preview mode on, which
    /// blocks live updates from then on.
    /// </summary>
    public void ApplySnapshotForPreview(MailListResponseDto dto) =>
        ApplySnapshotInternal(dto ?? new MailListResponseDto(), keepPreviewFlag: true);

    public void SelectMailForPreview(string mailUid)
    {
        // Null becomes empty. RefreshView then falls back to the first mail through
        // GetSelectedMail. Unlike OnSelectMail, this does not mark the mail read.
        _selectedMailUid = mailUid ?? string.Empty;
        RefreshView();
    }

    // ─────────────────────────────────────────────────────────────
    // 尺寸
    // ─────────────────────────────────────────────────────────────
    private void FitSize()
    {
        // Re-asserts the fixed 832x510 box at the panel's current position, then syncs the base
        // background to it.
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PanelW, PanelH);
        SyncBackgroundNow();
    }

    // ─────────────────────────────────────────────────────────────
    // 布局构建
    // ─────────────────────────────────────────────────────────────
    private void BuildLayout()
    {
        // The root box is set first, because every child below is placed in panel-local
        // coordinates against this 832x510 frame.
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PanelW, PanelH);

        var shell = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "WindowShell", NineSliceScene);
        shell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        shell.StretchFlag = 3;
        shell.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        shell.TileCenter = true;
        shell.MouseFilter = MouseFilterEnum.Pass;
        OfficialSkinPresets.ApplyBox(shell, 0, 0, PanelW, PanelH);
        shell.RefreshVisual();

        var titleBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitleBar", NineSliceScene);
        titleBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
        titleBar.StretchFlag = 1;
        titleBar.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
        titleBar.TileCenter = true;
        titleBar.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titleBar, 0, 0, PanelW, 31f);
        titleBar.RefreshVisual();

        var titlePlate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TitlePlate", NineSliceScene);
        titlePlate.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
        titlePlate.StretchFlag = 1;
        titlePlate.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
        titlePlate.TileCenter = true;
        titlePlate.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(titlePlate, 308, 0, 216, 27);
        titlePlate.RefreshVisual();

        var title = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel", RichTextScene);
        title.FontSize = 18;
        title.SingleLine = true;
        title.AlignMode = 1;
        title.DefaultColorRgb = 0xFFFFFF;
        title.EdgeColorRgb = 0x1A120B;
        title.EdgeLen = 1;
        title.BoundHeight = 26f;
        title.VerticalBoundAlign = 1;
        title.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(title, 40, 3, 752, 26);
        title.SetContent("三界驿站 · 邮箱");

        var closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "CloseBtn", ButtonScene);
        closeBtn.StretchFlag = 0;
        OfficialSkinPresets.ApplyBox(closeBtn, PanelW - 26, 6, 18, 18);
        closeBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        closeBtn.Activated += OnCloseRequested;

        // The summary hint spans the left column plus 40px. Its text is set by RefreshView.
        _summaryHint = OfficialModalHelper.CreateRichLabel(this, "SummaryHint", 18, 36, LeftColW + 40, 24, string.Empty, fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xF5EED8);
        _summaryHint.MouseFilter = MouseFilterEnum.Ignore;
        OfficialModalHelper.CreateRichLabel(this, "ExpireHint", RightColX + 60, 36, RightColW - 60, 24, "请及时查收邮件附件，到期自动清理", fontSize: 16, alignMode: 2, singleLine: true, colorRgb: 0xB8C6E0).MouseFilter = MouseFilterEnum.Ignore;

        _listBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "MailListInsetBg", NineSliceScene);
        _listBg.FramePaths = OfficialSkinPresets.Frames(InsetPanelFrame);
        _listBg.StretchFlag = 3;
        _listBg.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        _listBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_listBg, LeftColX, ColY, LeftColW, ColH);
        _listBg.RefreshVisual();

        _mailScrollBar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(this, "MailScrollBar", ScrollBarScene);
        _mailScrollBar.TrackFramePaths = OfficialSkinPresets.Frames(ScrollTrackFrame);
        _mailScrollBar.ThumbButtonFrames = OfficialSkinPresets.Frames(ScrollThumbFrame);
        _mailScrollBar.UpButtonFrames = OfficialSkinPresets.Frames(ScrollUpFrame);
        _mailScrollBar.DownButtonFrames = OfficialSkinPresets.Frames(ScrollDownFrame);
        // The list scrollbar sits at x 338, just right of the list viewport, which spans x 22 to
        // 336. Both start at y 72 and are ColH - 12 = 370 tall.
        OfficialSkinPresets.ApplyBox(_mailScrollBar, LeftColW - 2, 72, 12, ColH - 12);

        _mailList = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(this, "MailScrollList", ScrollListScene);
        _mailList.ClipViewport = true;
        _mailList.Columns = 1;
        OfficialSkinPresets.ApplyBox(_mailList, LeftColX + 6, 72, LeftColW - 26, ColH - 12);
        // Links the list to its scrollbar by a sibling node path. The scrollbar node must
        // therefore keep the name "MailScrollBar" under this panel.
        _mailList.ScrollBarPath = "../MailScrollBar";

        _detailBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "DetailInsetBg", NineSliceScene);
        _detailBg.FramePaths = OfficialSkinPresets.Frames(InsetPanelFrame);
        _detailBg.StretchFlag = 3;
        _detailBg.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        _detailBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_detailBg, RightColX, ColY, RightColW, ColH);
        _detailBg.RefreshVisual();

        _detailHeaderBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "DetailHeaderBg", NineSliceScene);
        _detailHeaderBg.FramePaths = OfficialSkinPresets.Frames(InputBgFrame);
        _detailHeaderBg.StretchFlag = 3;
        _detailHeaderBg.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _detailHeaderBg.MouseFilter = MouseFilterEnum.Ignore;
        // Header strip inside the detail column, inset 8px on each side: x 374, y 74, 434 wide.
        OfficialSkinPresets.ApplyBox(_detailHeaderBg, RightColX + 8, CardH, RightColW - 16, 62);
        _detailHeaderBg.RefreshVisual();

        _detailTitle = OfficialModalHelper.CreateRichLabel(this, "DetailTitle", RightColX + 16, CardH + 4, RightColW - 32, 26, string.Empty, fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xFFD966);
        _detailTitle.MouseFilter = MouseFilterEnum.Ignore;
        _detailMeta = OfficialModalHelper.CreateRichLabel(this, "DetailMeta", RightColX + 16, CardH + 34, RightColW - 32, 24, string.Empty, fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xB8C6E0);
        _detailMeta.MouseFilter = MouseFilterEnum.Ignore;

        _bodyScrollBar = OfficialSkinPresets.EnsureKitChild<OfficialScrollBar>(this, "BodyScrollBar", ScrollBarScene);
        _bodyScrollBar.TrackFramePaths = OfficialSkinPresets.Frames(ScrollTrackFrame);
        _bodyScrollBar.ThumbButtonFrames = OfficialSkinPresets.Frames(ScrollThumbFrame);
        _bodyScrollBar.UpButtonFrames = OfficialSkinPresets.Frames(ScrollUpFrame);
        _bodyScrollBar.DownButtonFrames = OfficialSkinPresets.Frames(ScrollDownFrame);
        OfficialSkinPresets.ApplyBox(_bodyScrollBar, RightColX + RightColW - 18, CardH + 68, 12, DetailBodyH);

        _bodyScroll = OfficialSkinPresets.EnsureKitChild<OfficialScrollList>(this, "BodyScrollList", ScrollListScene);
        _bodyScroll.ClipViewport = true;
        _bodyScroll.Columns = 1;
        OfficialSkinPresets.ApplyBox(_bodyScroll, RightColX + 10, CardH + 68, RightColW - 30, DetailBodyH);
        _bodyScroll.ScrollBarPath = "../BodyScrollBar";
        // The body label is created only if the scroll list exposes a ContentRoot. Otherwise
        // _bodyText stays null and RefreshSelectedDetail skips the body.
        if (_bodyScroll.ContentRoot != null)
        {
            _bodyText = OfficialModalHelper.CreateRichLabel(_bodyScroll.ContentRoot, "MailBodyRichText",
                4, 4, RightColW - 40, DetailBodyH - 8, string.Empty,
                fontSize: 16, alignMode: 0, singleLine: false, colorRgb: 0xF5EED8);
            _bodyText.LineSpace = 4;
            _bodyText.MouseFilter = MouseFilterEnum.Ignore;
        }

        _attachHeader = OfficialModalHelper.CreateRichLabel(this, "AttachHeader",
            RightColX + 12, ColY + ColH - 106, RightColW - 24, 24, "邮件附件",
            fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xFFD966);
        _attachHeader.MouseFilter = MouseFilterEnum.Ignore;

        _noAttachHint = OfficialModalHelper.CreateRichLabel(this, "NoAttachHint",
            RightColX + 12, ColY + ColH - 60, RightColW - 24, 26, "本封信件未随附财物或道具",
            fontSize: 16, alignMode: 1, singleLine: true, colorRgb: 0xB8C6E0);
        _noAttachHint.MouseFilter = MouseFilterEnum.Ignore;

        // Clearing the pool first keeps it at exactly MaxAttachmentSlots entries, even if
        // BuildLayout runs again.
        _attachmentSlots.Clear();
        float attachStartX = RightColX + 12;
        // Slots sit in one row at y = 382 + 66 - 78 = 370. Each is 60px wide, placed 65px apart
        // starting at x 378, so slot 4 starts at 638 and ends at 698.
        float attachStartY = ColH + ColY - 78;
        for (int i = 0; i < MaxAttachmentSlots; i++)
        {
            var slot = ItemCellRenderer.CreateItemSlot(this, $"AttachSlot_{i}", new ItemSlotConfig(
                AttachmentSlotSize,
                TransparentBackdrop: false,
                AllowSelect: false,
                SlotGroup: string.Empty,
                MouseFilter: MouseFilterEnum.Stop,
                Position: OfficialSkinPresets.Vec(attachStartX + (i * 65f), attachStartY),
                HideSelectedFrame: true));
            // Slots start hidden. RefreshSelectedDetail shows only as many as the selected mail
            // has attachments.
            slot.Visible = false;
            _attachmentSlots.Add(slot);
        }

        _claimedStamp = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ClaimedStamp", NineSliceScene);
        _claimedStamp.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/35f79c740bf72a68049615fa6dd2359942864bf88a76541c01067c97fe937ba6.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000008A:2816");
        _claimedStamp.StretchFlag = 0;
        _claimedStamp.MouseFilter = MouseFilterEnum.Ignore;
        // The stamp goes at x 734, y 384, which is right of the slot row. RefreshSelectedDetail
        // raises it to the top of the draw order when it is shown.
        OfficialSkinPresets.ApplyBox(_claimedStamp, RightColX + 368, attachStartY + 14, 68, 32);
        _claimedStamp.RefreshVisual();
        _claimedStamp.Visible = false;

        // The empty-state box covers both columns, at 16 to 816 wide. RefreshView shows it in
        // place of the list and detail nodes when there are no mails.
        _emptyStateBox = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "EmptyMailBox", NineSliceScene);
        _emptyStateBox.FramePaths = OfficialSkinPresets.Frames(InsetPanelFrame);
        _emptyStateBox.StretchFlag = 3;
        _emptyStateBox.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
        _emptyStateBox.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_emptyStateBox, LeftColX, ColY, PanelW - 32, ColH);
        _emptyStateBox.RefreshVisual();

        _emptyTitle = OfficialModalHelper.CreateRichLabel(_emptyStateBox, "EmptyMailTitle", 20, 128, PanelW - 72, 30, "三界驿站暂无来信", fontSize: 18, alignMode: 1, singleLine: true, colorRgb: 0xFFD966);
        _emptyTitle.MouseFilter = MouseFilterEnum.Ignore;
        _emptyDesc = OfficialModalHelper.CreateRichLabel(_emptyStateBox, "EmptyMailDesc", 40, 172, PanelW - 112, 76, "任务补发、副本秘宝、背包溢出转存及官府书信\n均会经由三界驿站寄送至此，请随时留意上方邮箱红点。", fontSize: 16, alignMode: 1, singleLine: false, colorRgb: 0xF5EED8);
        _emptyDesc.LineSpace = 5;
        _emptyDesc.MouseFilter = MouseFilterEnum.Ignore;
        _emptyStateBox.Visible = false;

        _footerStatus = OfficialModalHelper.CreateRichLabel(this, "FooterStatus", 18, PanelH - 46, 410, 26, string.Empty, fontSize: 16, alignMode: 0, singleLine: true, colorRgb: 0xF5EED8);
        _footerStatus.MouseFilter = MouseFilterEnum.Ignore;

        const float footerBtnH = 30f;
        // Footer buttons are laid out right to left with 12px gaps: delete-read at 706, claim-all
        // at 706 - 122 = 584, claim-selected at 584 - 122 = 462. The delete button's right edge is
        // 816, the same margin as the columns.
        float footerY = 462f;
        float rightEdgeX = 706f;
        float deleteReadX = rightEdgeX - 12f - 110f;
        float claimAllX = deleteReadX - 12f - 110f;

        _claimBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ClaimSelectedBtn", ButtonScene);
        OfficialSkinPresets.StylePresetButton(_claimBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch);
        _claimBtn.CaptionText = "领取附件";
        _claimBtn.FontSize = 16;
        _claimBtn.ColorRgb = 0xF5EED8;
        _claimBtn.EdgeColorRgb = 0x1A120B;
        _claimBtn.EdgeLen = 1;
        OfficialSkinPresets.ApplyBox(_claimBtn, claimAllX, footerY, 110, footerBtnH);
        _claimBtn.RefreshAll();
        _claimBtn.Activated += OnClaimSelectedPressed;

        _claimAllBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ClaimAllBtn", ButtonScene);
        OfficialSkinPresets.StylePresetButton(_claimAllBtn, "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228", OfficialSkinPresets.GoldButtonPatch);
        _claimAllBtn.CaptionText = "一键领取";
        _claimAllBtn.FontSize = 16;
        _claimAllBtn.ColorRgb = 0x121423;
        _claimAllBtn.EdgeLen = 0;
        OfficialSkinPresets.ApplyBox(_claimAllBtn, deleteReadX, footerY, 110, footerBtnH);
        _claimAllBtn.RefreshAll();
        _claimAllBtn.Activated += OnClaimAllPressed;

        _deleteReadBtn = OfficialModalHelper.CreatePresetButton(this, "DeleteReadBtn", "清理已读", rightEdgeX, footerY, 110, footerBtnH, OnDeleteReadPressed, false);
        _deleteReadBtn.RefreshAll();
    }

    // ─────────────────────────────────────────────────────────────
    // 数据同步与渲染
    // ─────────────────────────────────────────────────────────────
    private void ApplySnapshotInternal(MailListResponseDto dto, bool keepPreviewFlag)
    {
        // Every snapshot sets the mode, so a live snapshot leaves preview mode and a preview
        // snapshot enters it.
        _previewMode = keepPreviewFlag;
        _mails.Clear();
        if (dto.Mails != null) _mails.AddRange(dto.Mails);
        // Negative counters from the snapshot are clamped to 0 before they reach the labels and
        // the badge fallback.
        _unreadCount = System.Math.Max(0, dto.UnreadCount);
        _unclaimedCount = System.Math.Max(0, dto.UnclaimedAttachmentCount);

        // Keeps the current selection if that UID is still present, comparing ordinally. Otherwise
        // it selects the first mail. With no mails, the selection is cleared.
        if (_mails.Count == 0) _selectedMailUid = string.Empty;
        else if (string.IsNullOrEmpty(_selectedMailUid) || !_mails.Any(m => string.Equals(m.MailUid, _selectedMailUid, System.StringComparison.Ordinal)))
            _selectedMailUid = _mails[0].MailUid;

        // Only preview snapshots set the badge here. In live mode MailHudButton sets it from
        // MailNetClient.SyncUpdated.
        if (keepPreviewFlag)
            BadgeManager.Set("邮箱", ComputeDistinctBadgeCount());

        RefreshView();
    }

    /// <summary>
    /// Single repaint path used by every state change. It toggles empty versus populated nodes,
    /// rewrites both count labels, then rebuilds rows, detail and buttons, in that order.
    /// </summary>
    private void RefreshView()
    {
        // An empty list shows the empty-state box in place of the whole list and detail area. The
        // attachment slots and stamp are hidden by RefreshSelectedDetail instead.
        bool isEmpty = _mails.Count == 0;
        if (_emptyStateBox != null) _emptyStateBox.Visible = isEmpty;
        if (_listBg != null) _listBg.Visible = !isEmpty;
        if (_mailList != null) _mailList.Visible = !isEmpty;
        if (_mailScrollBar != null) _mailScrollBar.Visible = !isEmpty;
        if (_detailBg != null) _detailBg.Visible = !isEmpty;
        if (_detailHeaderBg != null) _detailHeaderBg.Visible = !isEmpty;
        if (_detailTitle != null) _detailTitle.Visible = !isEmpty;
        if (_detailMeta != null) _detailMeta.Visible = !isEmpty;
        if (_bodyScroll != null) _bodyScroll.Visible = !isEmpty;
        if (_bodyScrollBar != null) _bodyScrollBar.Visible = !isEmpty;
        if (_attachHeader != null) _attachHeader.Visible = !isEmpty;
        if (_noAttachHint != null) _noAttachHint.Visible = !isEmpty;

        if (_summaryHint != null)
        {
            // Example: 5 mails with 2 unread and 1 claimable show "共 5 封信件 · 未读 2 封 · 待领 1 封". The
            // counts come from the snapshot or from RecalcPreviewCounts, not from recounting
            // _mails here.
            string text = isEmpty ? "当前邮箱空空如也" : $"共 {_mails.Count} 封信件 · 未读 {_unreadCount} 封 · 待领 {_unclaimedCount} 封";
            _summaryHint.SetContent(text);
        }
        if (_footerStatus != null)
            _footerStatus.SetContent(isEmpty ? "暂无待处理邮件" : $"未读 {_unreadCount} 封 · 待领附件 {_unclaimedCount} 封");

        RebuildMailList();
        RefreshSelectedDetail();
        RefreshActionButtons();
    }

    private void RebuildMailList()
    {
        // Rows are rebuilt from scratch on every refresh. There is no diffing, so any change to a
        // mail is picked up the next time RefreshView runs.
        if (_mailList?.ContentRoot == null) return;
        Control root = _mailList.ContentRoot;
        // Each child is removed before QueueFree so it leaves the content root immediately. The
        // new rows are then the only children, even though freeing happens later.
        foreach (Node child in root.GetChildren())
        {
            root.RemoveChild(child);
            child.QueueFree();
        }

        // With no mails, the content height is reset and the list is scrolled to the top, so a
        // later refill does not keep an old scroll offset.
        if (_mails.Count == 0)
        {
            _mailList.PrecomputedContentHeight = 0;
            _mailList.SyncStaticChildrenVisibility();
            _mailList.RefreshScrollMetrics();
            _mailList.ScrollToOffset(0);
            return;
        }

        // Rows are 310px wide, inside the 314px viewport, starting 2px in from the left and 2px
        // down from the top.
        float rowW = LeftColW - 30;
        float cursorY = 2f;
        foreach (var mail in _mails)
        {
            bool isSelected = string.Equals(mail.MailUid, _selectedMailUid, System.StringComparison.Ordinal);
            // Status 0 is treated as unread here and by the badge count. Unread rows get a dot;
            // other rows get a text tag.
            bool isUnread = mail.Status == 0;
            bool isClaimed = IsMailClaimed(mail);

            var row = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(NineSliceScene, "MailRow_" + mail.MailUid);
            row.StretchFlag = 3;
            row.MouseFilter = MouseFilterEnum.Stop;

            if (isSelected)
            {
                row.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
                row.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
            }
            else
            {
                row.FramePaths = OfficialSkinPresets.Frames(InputBgFrame);
                row.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            }
            OfficialSkinPresets.ApplyBox(row, 2, cursorY, rowW, CardH);
            row.RefreshVisual();
            root.AddChild(row, false, InternalMode.Disabled);

            // The UID is captured in a local copy for the click handler, so the row always selects
            // its own mail.
            string uidCopy = mail.MailUid;
            row.GuiInput += (InputEvent ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                    OnSelectMail(uidCopy);
            };

            if (isUnread)
            {
                var dotIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(row, "UnreadDot", NineSliceScene);
                dotIcon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/a0be81930dcc2e365297fe4a4cafbc4cdaec58f69272c91efed93a7cce3f72d8.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000083:1256");
                dotIcon.StretchFlag = 0;
                dotIcon.MouseFilter = MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(dotIcon, 8, 15, 12, 12);
                dotIcon.RefreshVisual();
            }
            else
            {
                // Read rows show "[领]" once the mail counts as claimed and "[读]" otherwise. On the
                // light selected card the text is dark with no outline.
                string tag = isClaimed ? "[领]" : "[读]";
                int stampColor = isSelected ? 0x5C3A1E : 0xB8C6E0;
                var stampLbl = OfficialModalHelper.CreateRichLabel(row, "StateTag", 4, 8, 38, 26, tag, fontSize: 16, alignMode: 1, singleLine: true, colorRgb: stampColor, edgeLen: isSelected ? 0 : 1);
                stampLbl.MouseFilter = MouseFilterEnum.Ignore;
            }

            // The attachment marker is drawn only while the attachments are still claimable by
            // IsMailClaimed's test, so it disappears once claimed.
            if (mail.HasAttachments && !isClaimed)
            {
                var attachIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(row, "AttachIcon", NineSliceScene);
                attachIcon.FramePaths = OfficialSkinPresets.Frames(FoodIconFrame);
                attachIcon.StretchFlag = 0;
                attachIcon.MouseFilter = MouseFilterEnum.Ignore;
                attachIcon.Modulate = ClassicColorRules.WHITE;
                OfficialSkinPresets.ApplyBox(attachIcon, rowW - 24, 13, LeftColX, LeftColX);
                attachIcon.RefreshVisual();
            }

            // The title starts at x 24 after the unread dot and at 44 after the wider state tag.
            // It loses 28px on the right when the attachment marker is present. Example: unread
            // with marker, 310 - 24 - 28 = 258px.
            float titleX = isUnread ? 24f : 44f;
            float titleW = rowW - titleX - (mail.HasAttachments && !isClaimed ? 28f : 8f);
            int titleCol = isSelected ? 0x121423 : (isUnread ? 0xFFD966 : 0xF5EED8);
            // Title text is cut to fit the label width minus 2px, and neither width goes below
            // 40px.
            var titleLbl = OfficialModalHelper.CreateRichLabel(row, "RowTitle", titleX, 8, System.Math.Max(40f, titleW), 26, FitSingleLineText(mail.Title, System.Math.Max(40f, titleW - 2), 16), fontSize: 16, alignMode: 0, singleLine: true, colorRgb: titleCol, edgeLen: isSelected ? 0 : 1);
            titleLbl.MouseFilter = MouseFilterEnum.Ignore;

            int secColor = isSelected ? 0x5C3A1E : 0xB8C6E0;
            string leftMeta = "[" + FormatSenderType(mail.SenderType) + "]" + mail.SenderName;
            // The sender label gets 310 - 102 = 208px, leaving the right 92px for the
            // remaining-days label at x 218.
            float senderW = System.Math.Max(60f, rowW - 102f);
            var senderLbl = OfficialModalHelper.CreateRichLabel(row, "RowSender", 8f, 40f, senderW, 24f, FitSingleLineText(leftMeta, senderW - 2, 16), fontSize: 16, alignMode: 0, singleLine: true, colorRgb: secColor, edgeLen: isSelected ? 0 : 1);
            senderLbl.MouseFilter = MouseFilterEnum.Ignore;

            var daysLbl = OfficialModalHelper.CreateRichLabel(row, "RowDays", rowW - 92f, 40f, 84f, 24f, FormatRemainingDays(mail.ExpireAtUnixSec), fontSize: 16, alignMode: 2, singleLine: true, colorRgb: secColor, edgeLen: isSelected ? 0 : 1);
            daysLbl.MouseFilter = MouseFilterEnum.Ignore;

            // Advances by the row height plus a 6px gap. Three mails end at 2 + 3 × 80 = 242,
            // which becomes the content height.
            cursorY += CardH + 6f;
        }

        // The scroll list is given the total stacked height directly, at least 1, rather than
        // measuring its children.
        _mailList.PrecomputedContentHeight = System.Math.Max(1f, cursorY);
        _mailList.SyncStaticChildrenVisibility();
        _mailList.RefreshScrollMetrics();
    }

    private void RefreshSelectedDetail()
    {
        // The only null case here is an empty list, because GetSelectedMail falls back to the
        // first mail whenever any mail exists.
        var selected = GetSelectedMail();
        if (selected == null)
        {
            for (int s = 0; s < _attachmentSlots.Count; s++) _attachmentSlots[s].Visible = false;
            if (_claimedStamp != null) _claimedStamp.Visible = false;
            return;
        }

        // A blank title falls back to "系统信件". The list row still shows the raw title.
        if (_detailTitle != null) _detailTitle.SetContent(string.IsNullOrWhiteSpace(selected.Title) ? "系统信件" : selected.Title);
        if (_detailMeta != null)
        {
            string sendTime = FormatUnixTimeLocal(selected.CreatedAtUnixSec);
            string days = FormatRemainingDays(selected.ExpireAtUnixSec);
            _detailMeta.SetContent($"发件人：{selected.SenderName} · {sendTime} · {days}");
        }
        if (_bodyText != null && _bodyScroll != null)
        {
            string body = string.IsNullOrWhiteSpace(selected.Body) ? "（正文无内容）" : selected.Body;
            // BoundHeight is cleared before SetContent, and the label's Size.Y is read right after
            // it to size the scroll content.
            _bodyText.BoundHeight = 0f;
            _bodyText.SetContent(body);
            // The body is never shorter than the 184px viewport. Example: Size.Y 300 gives bodyH
            // 314 and a content height of 322. A short body gives bodyH 184 and content 192, which
            // is exactly the viewport.
            float bodyH = System.Math.Max(DetailBodyH - 8f, _bodyText.Size.Y + 14f);
            OfficialSkinPresets.ApplyBox(_bodyText, 4, 4, RightColW - 40, bodyH);
            _bodyScroll.PrecomputedContentHeight = bodyH + 8f;
            _bodyScroll.SyncStaticChildrenVisibility();
            _bodyScroll.RefreshScrollMetrics();
            // Each newly shown mail starts scrolled to the top of its body.
            _bodyScroll.ScrollToOffset(0f);
        }

        bool claimed = IsMailClaimed(selected);
        var attach = selected.Attachments ?? new List<MailAttachmentPreviewDto>();
        // Attachments are shown only when the flag is set and the list is non-empty. A null list
        // is treated as empty.
        bool hasAttach = selected.HasAttachments && attach.Count > 0;

        if (_attachHeader != null)
        {
            string head = !hasAttach ? "邮件附件（无附件）" : claimed ? "邮件附件（已领取）" : "邮件附件（待领取）";
            _attachHeader.SetContent(head);
        }
        if (_noAttachHint != null) _noAttachHint.Visible = !hasAttach;

        for (int s = 0; s < _attachmentSlots.Count; s++)
        {
            var slot = _attachmentSlots[s];
            // Slot s shows attachment s. Unused slots, and all slots when there are no
            // attachments, are hidden. A mail with 7 attachments fills slots 0 to 4.
            if (!hasAttach || s >= attach.Count)
            {
                slot.Visible = false;
                continue;
            }
            slot.Visible = true;
            var att = attach[s];
            var cellInfo = BuildAttachmentCellInfo(att, s, claimed);
            ItemCellRenderer.PaintOfficialSlot(slot, cellInfo, attachTooltip: true);
            // Claimed attachments are drawn with a grey tint at partial alpha. Unclaimed ones use
            // plain white.
            slot.Modulate = claimed ? OfficialKitAssets.Rgb(0xB4B8C2, 215) : ClassicColorRules.WHITE;
        }

        if (_claimedStamp != null)
        {
            _claimedStamp.Visible = hasAttach && claimed;
            // Moving the stamp to the last child makes Godot draw it above the slots, which were
            // added before it.
            if (_claimedStamp.Visible) MoveChild(_claimedStamp, GetChildCount() - 1);
        }
    }

    private void RefreshActionButtons()
    {
        var selected = GetSelectedMail();
        // This is CanClaimMail(selected) with the busy and null checks added. The single-claim
        // button follows the same rule its handler checks.
        bool selectedHasUnclaimedAttach = !_isBusy && selected != null && selected.HasAttachments && !IsMailClaimed(selected) && selected.Status != 4 && selected.Status != 3;
        // Claim-all and delete-read are enabled when at least one mail in the whole list
        // qualifies, regardless of the selection.
        bool canClaimAll = !_isBusy && _mails.Any(CanClaimMail);
        bool canDeleteRead = !_isBusy && _mails.Any(CanDeleteReadMail);

        if (_claimBtn != null) { _claimBtn.IsDisabled = !selectedHasUnclaimedAttach; _claimBtn.RefreshAll(); }
        if (_claimAllBtn != null)
        {
            _claimAllBtn.IsDisabled = !canClaimAll;
            // The claim-all colours are reapplied on every refresh, including a separate disabled
            // text colour.
            _claimAllBtn.ColorRgb = 0x121423;
            _claimAllBtn.ColorDisableRgb = 0x5C3A1E;
            _claimAllBtn.EdgeColorRgb = 0x1A120B;
            _claimAllBtn.EdgeLen = 0;
            _claimAllBtn.RefreshAll();
        }
        if (_deleteReadBtn != null) { _deleteReadBtn.IsDisabled = !canDeleteRead; _deleteReadBtn.RefreshAll(); }
    }

    private MailSummaryDto? GetSelectedMail()
    {
        // An empty UID, or one that is no longer in the list, resolves to the first mail. The
        // result is null only when _mails is empty.
        if (string.IsNullOrEmpty(_selectedMailUid)) return _mails.Count > 0 ? _mails[0] : null;
        var match = _mails.FirstOrDefault(m => string.Equals(m.MailUid, _selectedMailUid, System.StringComparison.Ordinal));
        if (match == null && _mails.Count > 0) match = _mails[0];
        return match;
    }

    private void OnSelectMail(string mailUid)
    {
        // Selecting an unread mail marks it read. Preview mode does this locally; live mode sends
        // MarkReadAsync without awaiting it, so the row stays unread until a new snapshot arrives.
        _selectedMailUid = mailUid;
        var current = GetSelectedMail();
        if (current != null && current.Status == 0)
        {
            if (_previewMode)
            {
                current.Status = 1;
                // Preview mode recounts unread from the local statuses, then recomputes the badge
                // from the same list.
                _unreadCount = _mails.Count(m => m.Status == 0);
                BadgeManager.Set("邮箱", ComputeDistinctBadgeCount());
            }
            else _ = MailNetClient.MarkReadAsync(current.MailUid);
        }
        RefreshView();
    }

    private void OnClaimSelectedPressed()
    {
        // Every action handler refuses to run while busy or during battle, as well as being
        // blocked by the disabled button state.
        if (_isBusy || UIManager.Instance?.IsInBattleForUi() == true) return;
        var mail = GetSelectedMail();
        if (mail == null || !CanClaimMail(mail)) return;

        if (_previewMode)
        {
            // Preview claims set status 2 and a claim time. Either one alone makes IsMailClaimed
            // true, so the mail stops being claimable and becomes deletable.
            mail.Status = 2;
            mail.ClaimedAtUnixSec = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            RecalcPreviewCounts();
            RefreshView();
            return;
        }
        // Live claims go through RunActionAsync, which locks the buttons until the call finishes,
        // then repaints from whatever _mails holds by then.
        _ = RunActionAsync(() => MailNetClient.ClaimMailAsync(mail.MailUid));
    }

    private void OnClaimAllPressed()
    {
        if (_isBusy || UIManager.Instance?.IsInBattleForUi() == true) return;
        if (!_mails.Any(CanClaimMail)) return;

        if (_previewMode)
        {
            // One timestamp is shared by every mail claimed in this batch.
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var m in _mails)
                if (CanClaimMail(m)) { m.Status = 2; m.ClaimedAtUnixSec = now; }
            RecalcPreviewCounts();
            RefreshView();
            return;
        }
        _ = RunActionAsync(MailNetClient.ClaimAllMailsAsync);
    }

    private void OnDeleteReadPressed()
    {
        if (_isBusy || UIManager.Instance?.IsInBattleForUi() == true) return;
        if (!_mails.Any(CanDeleteReadMail)) return;

        if (_previewMode)
        {
            // Removes exactly the mails whose delete button condition holds, then repairs the
            // selection the same way ApplySnapshotInternal does.
            _mails.RemoveAll(CanDeleteReadMail);
            if (_mails.Count == 0) _selectedMailUid = string.Empty;
            else if (!_mails.Any(m => string.Equals(m.MailUid, _selectedMailUid, System.StringComparison.Ordinal)))
                _selectedMailUid = _mails[0].MailUid;
            RecalcPreviewCounts();
            RefreshView();
            return;
        }
        _ = RunActionAsync(MailNetClient.DeleteReadMailsAsync);
    }

    /// <summary>
    /// Wraps one live action: lock the buttons, await it, then unlock and repaint even if it
    /// throws. The exception still propagates to the caller's discarded task.
    /// </summary>
    private async Task RunActionAsync(System.Func<Task> action)
    {
        _isBusy = true;
        RefreshActionButtons();
        try { await action(); }
        finally
        {
            _isBusy = false;
            // The panel may have been freed while the await was pending, so it repaints only if
            // this instance is still valid.
            if (GodotObject.IsInstanceValid(this)) RefreshView();
        }
    }

    /// <summary>
    /// Preview-only recount of the header and footer counters and the badge from the local list,
    /// used after local claims and deletes.
    /// </summary>
    private void RecalcPreviewCounts()
    {
        _unreadCount = _mails.Count(m => m.Status == 0);
        _unclaimedCount = _mails.Count(CanClaimMail);
        BadgeManager.Set("邮箱", ComputeDistinctBadgeCount());
    }

    private int ComputeDistinctBadgeCount() => DistinctBadgeCount(_mails, _unreadCount, _unclaimedCount);

    /// <summary>邮箱红点数；实时快照由 <see cref="MailHudButton"/> 按同一口径设置。</summary>
    internal static int DistinctBadgeCount(IReadOnlyCollection<MailSummaryDto> mails, int unread, int unclaimed)
    {
        // With no mail details, the larger of the two counters is used, because the overlap
        // between them is unknown.
        if (mails.Count == 0) return System.Math.Max(unread, unclaimed);
        // Counts each mail once even when it is both unread and claimable. Example: A unread and
        // claimable, B read and claimable, C unread with no attachments gives 3, not 2 + 2 = 4.
        return mails.Count(m => m.Status == 0 || CanClaimMail(m));
    }

    // ─────────────────────────────────────────────────────────────
    // 静态辅助
    // ─────────────────────────────────────────────────────────────
    private static bool IsMailClaimed(MailSummaryDto mail) =>
        mail.Status == 2 || mail.ClaimedAtUnixSec != null;

    /// <summary>
    /// A mail is claimable only if it has attachments, IsMailClaimed is false (status is not 2 and
    /// there is no claim time), and its status is neither 3 nor 4.
    /// </summary>
    private static bool CanClaimMail(MailSummaryDto mail) =>
        mail.HasAttachments && !IsMailClaimed(mail) && mail.Status != 4 && mail.Status != 3;

    /// <summary>
    /// Deletable only when status is 1 or 2 and there is nothing left to claim. An unread mail is
    /// never deleted, and neither is a read mail with unclaimed attachments.
    /// </summary>
    private static bool CanDeleteReadMail(MailSummaryDto mail) =>
        (mail.Status == 1 || mail.Status == 2) && (!mail.HasAttachments || IsMailClaimed(mail));

    /// <summary>
    /// Converts one attachment preview into a slot's cell data. The slot index becomes Slot, and
    /// the claimed flag only changes the footer status text.
    /// </summary>
    private static ItemCellInfo BuildAttachmentCellInfo(MailAttachmentPreviewDto att, int slotIndex, bool claimed)
    {
        // A missing kind is treated as "item". Kind is trimmed and lower-cased before matching.
        string kind = (att.Kind ?? "item").Trim().ToLowerInvariant();
        // Item stacks of 1 or less show no count. Currency overrides this below and always shows
        // its amount.
        string countText = att.Count <= 1 ? string.Empty : FormatCompactCount(att.Count);
        string showName = !string.IsNullOrWhiteSpace(att.Name) ? att.Name : ResolveDefaultAttachmentName(att);
        Texture2D? icon = null;
        if (kind == "currency")
        {
            icon = ResolveCurrencyTexture(att.ResourceKey, showName);
            countText = FormatCompactCount(att.Count);
        }
        else if (kind == "pet" || kind == "partner")
        {
            icon = OfficialKitAssets.GetTexture("res://client/assets/官服原始/69cff0cadb8aa290102668976d7304a7454739caf996a70cf87677bdef6f4b62.sp@官服原始_20261027_69:0x0000139B:3904")
                ?? OfficialKitAssets.GetTexture("res://client/assets/官服原始/0e0dfdd134294ebfd7ddc1abc6f4f9fa4e4c626f5af3451f5cac9e0a3a822fc7.tp@官服原始_20261027_0e:0x00000161:3260");
        }
        else if ((att.ItemTemplateId ?? 0) <= 0)
        {
            // Attachments without a positive template id get a fixed generic icon. Those with a
            // template id get no override, and their id is passed on as ItemId.
            icon = OfficialKitAssets.GetTexture("res://client/assets/官服原始/f02c7c7def9e9680a1ce4438a41c08fdbce6970534dc44d0707695144315c94b.sp@官服原始_20261027_f0:0x00000408:2108")
                ?? OfficialKitAssets.GetTexture(FoodIconFrame);
        }

        // Items get "绑定" or "物品" depending on the bound flag. Currency, pet and partner get fixed
        // labels.
        string typeTag = kind switch { "currency" => "货币", "pet" => "召唤兽", "partner" => "伙伴", _ => att.IsBound ? "绑定" : "物品" };
        // Shown in the slot's footer. Bound and unclaimed attachments say so.
        string status = claimed ? "状态：已领取" : (att.IsBound ? "绑定 · 待领取" : "待领取");
        return new ItemCellInfo(
            Filled: true,
            Name: showName,
            FallbackDesc: $"{showName} ×{System.Math.Max(1L, att.Count):N0}",
            StackText: countText,
            TypeText: typeTag,
            LevelText: string.Empty,
            QualityText: string.Empty,
            Page: 0,
            Slot: slotIndex,
            Disabled: false,
            TooltipSource: ItemInstanceTooltip.Source.Template,
            FooterDesc: status,
            IconOverride: icon,
            ItemId: att.ItemTemplateId ?? 0);
    }

    /// <summary>
    /// Chooses a currency icon by substring tests on the lower-cased key or the display name. The
    /// first match wins, and anything else gets the generic icon.
    /// </summary>
    private static Texture2D? ResolveCurrencyTexture(string resourceKey, string displayName)
    {
        string key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
        // The reserve check comes first because "reserve_silver" also contains "silver". Its
        // default name "储备金" contains neither "储备"-free text nor "银", so this order gives it the
        // reserve icon.
        if (key.Contains("reserve") || displayName.Contains("储备")) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/cd368459bd2ce65b9cbd2245cd23d02164428d7c753f75b4a705f0ae36efe85e.sp@官服原始_20261027_cd:0x00000545:1404");
        if (key.Contains("silver") || displayName.Contains("银")) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/3ddf016020a3773510befa54790ec75c38c37291290374fc1d202e039fe1cf63.sp@官服原始_20261027_3d:0x0000157B:1495");
        if (key.Contains("jade") || key.Contains("xianyu") || displayName.Contains("玉")) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500");
        return OfficialKitAssets.GetTexture(FoodIconFrame);
    }

    /// <summary>
    /// Fallback name when the attachment has none. The key is lower-cased but not trimmed, and the
    /// "pet" check uses Kind exactly as given.
    /// </summary>
    private static string ResolveDefaultAttachmentName(MailAttachmentPreviewDto att)
    {
        return (att.ResourceKey ?? string.Empty).ToLowerInvariant() switch
        {
            "silver" => "银两",
            "reserve_silver" => "储备金",
            "gold_coin" => "金币",
            "xianyu" => "仙玉",
            "bind_jade" => "绑定仙玉",
            _ => att.Kind == "pet" ? "召唤兽" : "系统赠礼"
        };
    }

    /// <summary>
    /// Shortens large counts with one optional decimal. Example: 123456 gives "12.3万", 150000000
    /// gives "1.5亿", 9999 gives "9999", and 0 or a negative gives an empty string.
    /// </summary>
    private static string FormatCompactCount(long count)
    {
        if (count >= 100000000L) return $"{count / 100000000.0:0.#}亿";
        if (count >= 10000L) return $"{count / 10000.0:0.#}万";
        return count <= 0L ? string.Empty : count.ToString();
    }

    /// <summary>
    /// Maps a sender type to its list tag. A null or unknown type shows "系统".
    /// </summary>
    private static string FormatSenderType(string senderType)
    {
        return (senderType ?? "system").ToLowerInvariant() switch
        {
            "quest" => "任务",
            "raid" => "副本",
            "world_boss" => "首领",
            "gm" => "官府",
            "overflow" => "补发",
            _ => "系统"
        };
    }

    /// <summary>
    /// Rounds the time left up to whole days. Example: 90000s left gives 90000/86400 ≈ 1.04, which
    /// rounds to "剩余 2 天". Zero or less means no expiry, and an expiry already passed shows "即将到期".
    /// </summary>
    private static string FormatRemainingDays(long expireAtUnixSec)
    {
        if (expireAtUnixSec <= 0) return "长期有效";
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long remain = expireAtUnixSec - now;
        if (remain <= 0) return "即将到期";
        int days = System.Math.Max(1, (int)System.Math.Ceiling(remain / 86400.0));
        return $"剩余 {days} 天";
    }

    /// <summary>
    /// A non-positive timestamp shows "刚刚". Otherwise the time is shown in local time as month-day
    /// hour:minute.
    /// </summary>
    private static string FormatUnixTimeLocal(long unixSec)
    {
        if (unixSec <= 0) return "刚刚";
        return System.DateTimeOffset.FromUnixTimeSeconds(unixSec).ToLocalTime().ToString("MM-dd HH:mm");
    }

    /// <summary>
    /// Cuts text to fit a pixel width with a trailing ellipsis, measured with the panel's font.
    /// </summary>
    private static string FitSingleLineText(string text, float maxWidthPx, int fontSize, int minCharsFallback = 15)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        FontFile? official = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (official == null)
        {
            // Without the font, it cuts by character count instead. With the default of 15, a
            // 20-character title keeps 14 characters plus "…".
            return text.Length > minCharsFallback ? text.Substring(0, System.Math.Max(1, minCharsFallback - 1)) + "…" : text;
        }
        float w = official.GetStringSize(text, HorizontalAlignment.Left, fontSize: fontSize).X;
        if (w <= maxWidthPx) return text;
        // Removes one character at a time from the end, measuring each candidate, until one fits.
        // If not even one character plus "…" fits, it returns just "…".
        for (int take = text.Length - 1; take >= 1; take--)
        {
            string c = text.Substring(0, take) + "…";
            if (official.GetStringSize(c, HorizontalAlignment.Left, fontSize: fontSize).X <= maxWidthPx) return c;
        }
        return "…";
    }

    // ─────────────────────────────────────────────────────────────
    // 事件管理
    // ─────────────────────────────────────────────────────────────
    private void OnMailSyncUpdated(MailListResponseDto snapshot)
    {
        // A live snapshot never overwrites an injected preview.
        if (_previewMode) return;
        ApplySnapshotInternal(snapshot, keepPreviewFlag: false);
    }

    private void OnNewMailNotified(MailNewNotifyEventDto notify)
    {
        // A new-mail push only triggers a refetch while the panel is visible. The resulting
        // SyncUpdated then rebuilds the view.
        if (_previewMode || !Visible) return;
        _ = MailNetClient.ListMailsAsync(includeClaimed: false);
    }

    private void BindEvents()
    {
        // Repeated opens do not add duplicate subscriptions, which would otherwise apply each
        // snapshot twice.
        if (_eventsBound) return;
        MailNetClient.SyncUpdated += OnMailSyncUpdated;
        MailNetClient.NewMailNotified += OnNewMailNotified;
        _eventsBound = true;
    }

    private void UnbindEvents()
    {
        // A no-op when already unbound, so OnClosed and _ExitTree can both call it.
        if (!_eventsBound) return;
        MailNetClient.SyncUpdated -= OnMailSyncUpdated;
        MailNetClient.NewMailNotified -= OnNewMailNotified;
        _eventsBound = false;
    }
}
