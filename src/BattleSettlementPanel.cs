/*
 * Shows a read-only battle settlement report and drives what the player does after a battle:
 * acknowledging it, or confirming a revive and travelling on. _Ready builds a fixed 780×564 layout
 * once and shows an empty view. OpenWithSummary, or OnOpened through
 * IBattleService.PendingSettlement, passes a summary to ApplySummary, which stores it in _summary
 * and repaints the reward row, member tabs, member stats, loot grid, detail log and footer from
 * it. While IsReviveStillPending holds, closing is disabled and all four action handlers reopen a
 * revive confirm modal whose confirmation runs ConfirmReviveAndTeleportAsync; otherwise they
 * acknowledge the settlement and close. _rpcBusy keeps the revive and ack RPCs from overlapping,
 * and the two modal fields let an open modal be reused instead of stacked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using DORSAREN.Client.Services;
using DORSAREN.Client.Services.Remote;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Character.Data;
using Godot;

/// <summary>
/// 战斗结算面板：官服系数据驱动版。
/// <list type="bullet">
///   <item>780×564 主表框，顶部奖励行（经验 / 银两 / 捕获 + 战利品预览 + 确认按钮）。</item>
///   <item>队伍成员 Tabs（横排）。</item>
///   <item>左侧成员属性结算 + 战后气血 / 伤势上限条；右侧战利品格（6 列 2 行）与结算明细滚动区。</item>
/// </list>
///
/// 本面板仅做展示，不负责实际战斗结算；数据由战斗系统或预览路径注入。
/// 复活交互规范：战败立即弹出复活确认框；用户点击【前往轮回司复活】后服务端下发传送，
/// 抵达轮回司（图 1125）后再弹出【往长安城】二次确认框，与【白无常】对话回 1001。
/// </summary>
public partial class BattleSettlementPanel : BasePanel
{
    /// <summary>
    /// Hides the base constant; _Ready copies it into WindowId, which sibling panels are also
    /// tested on in HasVisibleSiblingBasePanelAbove.
    /// </summary>
    public new const int WINDOW_ID = 76;

    /// <summary>
    /// Panel size shared by FixedSize, FitSize and BuildOfficialLayout; every fixed coordinate
    /// below assumes these two values, so changing one means rechecking the layout.
    /// </summary>
    private const float PanelW = 780f;
    private const float PanelH = 564f;

    private const float SidePad = 16f;
    /// <summary>
    /// The reward band covers y 38..120, leaving an 8 px gap above BodyTopY (128).
    /// </summary>
    private const float RewardRowY = 38f;
    private const float RewardRowH = 82f;
    private const float ColGap = 12f;
    /// <summary>
    /// Two columns of 368 plus the 12 px gap give 748, exactly the inner width 780 − 2×16; the
    /// right column therefore starts at 16 + 368 + 12 = 396.
    /// </summary>
    private const float ColW = 368f;
    private const float BodyTopY = 128f;
    private const float LeftTabsH = 28f;
    /// <summary>
    /// 128 + 28 + 6 = 162, so the left inset sits just under the member tabs and, at 340 px tall,
    /// ends at 502.
    /// </summary>
    private const float LeftInsetY = BodyTopY + LeftTabsH + 6f;
    private const float LeftInsetH = 340f;
    /// <summary>
    /// The loot inset covers y 128..276; the detail scroll starts 8 px lower at 284 and, at 218 px,
    /// also ends at 502, level with the left inset.
    /// </summary>
    private const float LootInsetH = 148f;
    private const float DetailScrollY = 284f;
    private const float DetailScrollH = 218f;
    /// <summary>
    /// The footer row spans y 514..546, inside the 564 px panel; the primary button at x 620 with
    /// width 144 ends at 764, the right edge of the content area.
    /// </summary>
    private const float FooterY = 514f;
    private const float FooterBtnW = 144f;
    private const float FooterSecBtnW = 126f;
    private const float FooterBtnH = 32f;

    // 战利品格：12 格=6 列 × 2 行。
    private const int LootGridCols = 6;
    /// <summary>
    /// Grid footprint: 6×52 + 5×6 = 342 px wide, within the 348 px inset content width, and 2×52 +
    /// 6 = 110 px tall, starting at y 34 so it ends at 144, inside the 148 px inset.
    /// </summary>
    private const int LootGridRows = 2;
    private const int LootCellSize = 52;
    private const int LootCellGap = 6;

    // 传送目的地常量。
    private const int ReincarnationSceneId = 1125;
    /// <summary>
    /// Fallback revive coordinates, used whenever the chosen option and the summary both give a
    /// value of zero or less.
    /// </summary>
    private const int ReincarnationSpawnX = 29;
    private const int ReincarnationSpawnY = 28;
    /// <summary>
    /// The Chang'an values only appear in message text here; the actual return is started through
    /// DialogueClient.OpenBaiWuChangReturnDialogue.
    /// </summary>
    private const int ChanganSceneId = 1001;
    private const int ChanganSpawnX = 387;
    private const int ChanganSpawnY = 52;

    // UI 节点。
    private OfficialRichText _titleLabel;
    private OfficialNineSlice _summaryBannerBox;
    private OfficialRewardRow _rewardRow;
    private OfficialTabGroup _memberTabs;

    private OfficialNineSlice _leftInset;
    private OfficialStatDiffList _statDiffList;
    private OfficialRichText _hpBarLabel;
    private OfficialProgressBar _hpBar;
    private OfficialRichText _hpCapBarLabel;
    private OfficialProgressBar _hpCapBar;
    private OfficialRichText _memberRuleNote;

    private OfficialNineSlice _lootInset;
    private OfficialRichText _lootHeaderLabel;
    private OfficialItemGrid _lootGrid;

    // 明细滚动区：ScrollList + 滚动条 + 富文本。
    private OfficialScrollList _detailScroll;
    private OfficialScrollBar _detailScrollBar;
    private OfficialRichText _detailRichText;

    private OfficialRichText _footerStatusLabel;
    private OfficialButton _secondaryBtn;
    private OfficialButton _primaryBtn;

    // 复活确认弹窗实例（用于去重与关闭时保证仅存一份）。
    private OfficialConfirmModal _activeReviveModal;
    /// <summary>
    /// Set right after ShowConfirm returns and cleared by the modal's own callbacks or by
    /// _ExitTree; the open methods return the stored modal while it is still a valid instance.
    /// </summary>
    private OfficialConfirmModal _activeBaiWuChangModal;

    // 状态。
    private BattleSettlementSummaryDto _summary;
    /// <summary>
    /// Reset to 0 by every ApplySummary and changed only by tab clicks; RefreshMemberTabs and
    /// RefreshMemberSection both clamp it before use.
    /// </summary>
    private int _selectedMemberIndex = 0;
    private bool _previewMode = false;
    /// <summary>
    /// True while a revive or ack RPC is in flight; the two async flows return early when it is
    /// set, and RefreshFooterButtons disables both footer buttons from it.
    /// </summary>
    private bool _rpcBusy = false;
    /// <summary>本轮是否已排队自动弹出战败复活框（避免重复刷新多次弹出）。</summary>
    private bool _reviveAutoPromptQueued = false;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override Vector2 FixedSize => OfficialSkinPresets.Vec(PanelW, PanelH);

    /// <summary>当前正在展示的结算摘要（只读）。</summary>
    public BattleSettlementSummaryDto CurrentSummary => _summary;

    /// <summary>
    /// Sets the window flags, builds all child nodes once, then shows the empty view until a
    /// summary arrives.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T2_Functional;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        base._Ready();

        BuildOfficialLayout();
        ApplyEmptyView();
        // Re-applies the fixed box once the current frame's processing is done, so any deferred
        // layout work by the base runs first.
        CallDeferred(nameof(FitSize));
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // 入场时拉齐官方布局几何，保证 NineSlice/ItemGrid 的 Size 与屏幕视觉一致。
        FitSize();
        CenterOnGameArea();
        // 主动查询 pending settlement（push 可能在客户端未订阅时丢失）。
        if (!_previewMode && _summary == null)
        {
            // ServiceLocator.Get may throw when no IBattleService is registered; the empty catch
            // leaves the empty view in place. Only runs in live mode and only before any summary
            // has been applied.
            try
            {
                var svc = ServiceLocator.Get<IBattleService>();
                if (svc.PendingSettlement != null)
                    ApplySummary(svc.PendingSettlement, autoPromptRevive: true);
            }
            catch { /* 容器未注册时静默忽略 */ }
        }
    }

    public override void OnClosed()
    {
        TooltipManager.Instance?.HideTooltip();
        base.OnClosed();
        // 关闭时若未确认，尽量异步 Ack，避免服务端 PendingSettlement 长留；战败复活路径由【前往轮回司复活】自动 Ack。
        if (!_previewMode
            && _summary is { Acked: false } sm
            && !IsReviveStillPending(sm))
        {
            // Fire-and-forget: the panel is already closing, so the result is not awaited. sm
            // holds the summary seen at close time, so the ack targets that battle even if
            // _summary changes meanwhile.
            _ = AckSettlementSafelyAsync(sm.BattleId);
        }
    }

    public override void _ExitTree()
    {
        TooltipManager.Instance?.HideTooltip();
        // Both modals are freed here so neither stays on screen once the panel leaves the tree;
        // the fields are nulled so a later open builds a fresh modal.
        DismissModalInstance(_activeReviveModal);
        _activeReviveModal = null;
        DismissModalInstance(_activeBaiWuChangModal);
        _activeBaiWuChangModal = null;
        base._ExitTree();
    }

    public override void _Input(InputEvent @event)
    {
        // 1) 若有全局确认弹窗或选择浮层处于激活，本面板不处理输入；
        // 2) 战败复活等待中：吞掉 Esc 键避免关闭面板；鼠标按键在上方没有其它面板时也不再下传。
        if (Visible
            && (OfficialConfirmModal.AnyActiveModal
                || OfficialBuyingConfirmModal.AnyActiveModal
                || OfficialModalHelper.HasActiveSelectOverlay))
        {
            // Returning without calling base._Input leaves the event entirely to the active modal
            // or overlay.
            return;
        }

        if (Visible && IsReviveStillPending(_summary))
        {
            // Only a fresh Escape press is swallowed; releases and echoes fall through.
            // Mouse-button events stop here unless a visible BasePanel sits later among the
            // siblings, while other events such as mouse motion still reach base._Input.
            if (@event is InputEventKey { Pressed: true, Echo: false } key
                && key.Keycode == Key.Escape)
            {
                GetViewport()?.SetInputAsHandled();
                return;
            }
            // 若背包等更高层 BasePanel 可见则交给基类处理。
            if (@event is InputEventMouseButton && !HasVisibleSiblingBasePanelAbove())
                return;
        }

        base._Input(@event);
    }

    /// <summary>
    /// 是否存在栈序号大于自身且可见的 <see cref="BasePanel"/> 兄弟（如 <see cref="HandInventoryPanel"/>）。
    /// </summary>
    private bool HasVisibleSiblingBasePanelAbove()
    {
        // A panel without a parent has no siblings, so nothing can be above it.
        Node p = GetParent();
        if (p == null)
        {
            return false;
        }

        // Later children are drawn on top in Godot's tree order, so only indices after this
        // panel's own are scanned; with this panel at index 3 of 6, children 4 and 5 are checked.
        int selfIdx = GetIndex(false);
        int sibCount = p.GetChildCount(false);
        for (int j = selfIdx + 1; j < sibCount; j++)
        {
            // A sibling counts only if visible and either has a window id of 0 or more or can be
            // closed.
            if (p.GetChild(j, false) is BasePanel bp && bp.Visible
                && (bp.WindowId >= 0 || bp.IsCloseable))
            {
                return true;
            }
        }

        return false;
    }

    private static void DismissModalInstance(OfficialConfirmModal modal)
    {
        // Null or already freed modals are ignored, so calling this twice on the same modal has no
        // effect the second time.
        if (modal == null || !GodotObject.IsInstanceValid(modal))
        {
            return;
        }

        // QueueFree only frees the node at the end of the frame, so it is hidden at once to
        // disappear immediately.
        modal.Visible = false;
        modal.QueueFree();
    }

    /// <summary>
    /// 外部入口：以最新结算摘要打开结算面板（战斗管线/测试按钮通用）。
    /// 调用方无需提前配置面板内容。
    /// </summary>
    public void OpenWithSummary(BattleSettlementSummaryDto summary, bool previewMode = false)
    {
        // Set before ApplySummary because the close, ack and revive paths all read it to decide
        // whether to call the server.
        _previewMode = previewMode;
        // A stale revive modal is dropped only when the new summary no longer needs a revive; if
        // it still does, the modal is kept and OpenReviveConfirmModal reuses it.
        if (!IsReviveStillPending(summary))
        {
            DismissModalInstance(_activeReviveModal);
            _activeReviveModal = null;
        }
        ApplySummary(summary, autoPromptRevive: true);
    }

    /// <summary>以预览模式打开结算面板。</summary>
    public void ApplySummaryForPreview(BattleSettlementSummaryDto summary)
    {
        // A null summary becomes an empty DTO, since ApplySummary and its refresh helpers
        // dereference the summary without null checks.
        OpenWithSummary(summary ?? new BattleSettlementSummaryDto(), previewMode: true);
    }

    // ════════════ 构建 ════════════

    private void FitSize()
    {
        // Re-applies the fixed box at the current position and syncs the background to it; called
        // deferred from _Ready and directly from OnOpened.
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PanelW, PanelH);
        SyncBackgroundNow();
    }

    private void BuildOfficialLayout()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PanelW, PanelH);

        float innerWidth = PanelW - SidePad * 2f; // 748

        // The title label gets 30% of the inner width, about 224 px of 748; the chrome close
        // button is routed to OnChromeCloseButtonPressed.
        OfficialModalHelper.BuildWindowChrome(this, PanelW, PanelH, "战斗结算", OnChromeCloseButtonPressed, out _titleLabel, innerWidth * 0.30f);

        // Created before the reward row with the same rect (16, 38, 748, 82); children added later
        // draw on top, so the row renders over this dark shell.
        _summaryBannerBox = OfficialModalHelper.CreateSolidContainer(
            this,
            "SettlementSummaryShell",
            SidePad,
            RewardRowY,
            innerWidth,
            RewardRowH,
            OfficialSolidContainerStyle.DarkDialog);

        _rewardRow = OfficialSkinPresets.EnsureKitChild<OfficialRewardRow>(
            this,
            "SettlementRewardRow",
            "res://client/scripts/ui/official_kit/OfficialRewardRow.tscn");
        _rewardRow.Position = OfficialSkinPresets.Vec(SidePad, RewardRowY);
        _rewardRow.RowWidth = innerWidth;
        _rewardRow.RowHeight = RewardRowH;
        _rewardRow.RewardCellSize = 52;
        // Only two reward cells are shown; RefreshRewardRow also passes at most two items, taken
        // from the front of the loot list.
        _rewardRow.MaxVisibleRewards = 2;
        _rewardRow.ClaimButtonCaption = "确认战报";
        _rewardRow.UnreachedButtonCaption = "待复活";
        _rewardRow.ShowCardBackground = true;
        // The row's claim button shares the footer primary button's logic, so while a revive is
        // pending it reopens the revive modal instead of acknowledging.
        _rewardRow.ClaimRequested += _ => OnRewardRowActionRequested();
        // Tooltips read the row's RewardGrid, whose slot payloads are the loot DTOs set by
        // BuildLootGridItems.
        _rewardRow.RewardItemHovered += (_, slotIdx) => ShowLootTooltip(_rewardRow?.RewardGrid, slotIdx);
        _rewardRow.RewardItemHoverExited += (_, _) => TooltipManager.Instance?.HideTooltip();

        // 队伍成员 Tab（横排）：点击时刷新下方成员明细。
        _memberTabs = OfficialSkinPresets.EnsureKitChild<OfficialTabGroup>(this, "MemberTabs", "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn");
        _memberTabs.Direction = 0;
        _memberTabs.InterGap = 4;
        _memberTabs.FontSize = 16;
        _memberTabs.CaptionAlign = 0;
        _memberTabs.Position = OfficialSkinPresets.Vec(SidePad, BodyTopY);
        OfficialSkinPresets.StyleOfficialTabGroup(_memberTabs,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch);
        // A tab click only changes the member index and repaints the left column; reward row, loot
        // grid and detail log are the same for every member.
        _memberTabs.TabSelected += (idx) =>
        {
            _selectedMemberIndex = idx;
            RefreshMemberSection();
        };

        // 左侧：成员属性结算 + 战后气血 / 伤势上限栏。
        float leftX = SidePad;
        // Left column: x 16, y 162, 368×340; every child below is positioned relative to this
        // inset.
        _leftInset = OfficialModalHelper.CreateDarkInset(this, "MemberStatsInset", leftX, LeftInsetY, ColW, LeftInsetH);

        const float insetPad = 10f;
        // 368 − 2×10 = 348 px usable width, shared by the stat list, labels and bars.
        float leftContentW = ColW - insetPad * 2f;
        _statDiffList = OfficialSkinPresets.EnsureKitChild<OfficialStatDiffList>(_leftInset, "MemberStatDiffList", "res://client/scripts/ui/official_kit/OfficialStatDiffList.tscn");
        _statDiffList.ListWidth = leftContentW;
        _statDiffList.LabelColumnWidth = 90f;
        _statDiffList.RowHeight = 26f;
        _statDiffList.RowGap = 4f;
        _statDiffList.FontSize = 16;
        _statDiffList.Position = OfficialSkinPresets.Vec(insetPad, insetPad);

        // 属性结算区高 180；其下为战后气血条 + 伤势上限条 + 规则提示。
        float statListH = 180f;
        // 10 + 180 + 6 = 196 for the HP label; the bar follows at 196 + 24 + 2 = 222.
        float hpLabelY = insetPad + statListH + 6f;
        _hpBarLabel = OfficialModalHelper.CreateRichLabel(_leftInset, "HpBarLabel", insetPad, hpLabelY, leftContentW, 24f, "战后气血：", 16, 0, true, 0xF5EED8, 1);
        float hpBarY = hpLabelY + 24f + 2f;
        _hpBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(_leftInset, "HpProgressBar", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        _hpBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _hpBar.BgStretchFlag = 3;
        _hpBar.BgPatchMargins = OfficialSkinPresets.BattleProgressTrackPatch;
        _hpBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _hpBar.FillStretchFlag = 3;
        _hpBar.FillPatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
        // The bar height reuses SidePad (16 px), so the HP bar covers y 222..238 inside the inset.
        OfficialSkinPresets.ApplyBox(_hpBar, insetPad, hpBarY, leftContentW, SidePad);
        _hpBar.RefreshVisual();

        // 伤势上限条
        float hpCapLabelY = hpBarY + SidePad + 6f;
        // Cap label at 222 + 16 + 6 = 244; cap bar at 244 + 26 = 270, covering 270..286.
        _hpCapBarLabel = OfficialModalHelper.CreateRichLabel(_leftInset, "HpCapBarLabel", insetPad, hpCapLabelY, leftContentW, 24f, "伤势上限：", 16, 0, true, 0xF5EED8, 1);
        float hpCapBarY = hpCapLabelY + 24f + 2f;
        _hpCapBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(_leftInset, "HpCapProgressBar", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        _hpCapBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _hpCapBar.BgStretchFlag = 3;
        _hpCapBar.BgPatchMargins = OfficialSkinPresets.BattleProgressTrackPatch;
        _hpCapBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _hpCapBar.FillStretchFlag = 3;
        _hpCapBar.FillPatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
        OfficialSkinPresets.ApplyBox(_hpCapBar, insetPad, hpCapBarY, leftContentW, SidePad);
        _hpCapBar.RefreshVisual();

        // Note top at 270 + 16 + 6 = 292; its height is max(28, 340 − 292 − 10) = 38.
        float memberNoteY = hpCapBarY + SidePad + 6f;
        // Max keeps the note at least one tab height tall if the rows above ever push it lower.
        float memberNoteH = MathF.Max(LeftTabsH, LeftInsetH - memberNoteY - insetPad);
        _memberRuleNote = OfficialModalHelper.CreateRichLabel(_leftInset, "MemberRuleNote", insetPad, memberNoteY, leftContentW, memberNoteH, "",
            16, 0, false, 0xFFD966, 1);

        // 右侧：战利品格 + 结算明细。右边界对齐主表框内容区（x=16 起，宽 748）。
        float rightX = 396f;
        // Right column at x 396 = 16 + 368 + 12, so it ends at 764 = 780 − 16.
        _lootInset = OfficialModalHelper.CreateDarkInset(this, "LootInset", rightX, BodyTopY, ColW, LootInsetH);
        _lootHeaderLabel = OfficialModalHelper.CreateRichLabel(_lootInset, "LootHeaderLabel", insetPad, 6f, ColW - insetPad * 2f, 24f, "战利品明细", 16, 0, true, 0xFFD966, 1);
        _lootGrid = OfficialSkinPresets.EnsureKitChild<OfficialItemGrid>(_lootInset, "LootItemGrid", "res://client/scripts/ui/official_kit/OfficialItemGrid.tscn");
        _lootGrid.AllowSelection = false;
        _lootGrid.ShowEmptySlots = true;
        _lootGrid.SetGridShape(LootGridCols, LootGridRows, LootCellSize, LootCellGap);
        // y 34 = 6 px header offset + 28, placing the grid just under the 24 px header label.
        _lootGrid.Position = OfficialSkinPresets.Vec(insetPad, 6f + 28f);
        _lootGrid.SlotHovered += (idx) => ShowLootTooltip(_lootGrid, idx);
        _lootGrid.SlotHoverExited += (_) => TooltipManager.Instance?.HideTooltip();

        ValueTuple<OfficialScrollList, OfficialScrollBar> scrollPair =
            OfficialModalHelper.CreateScrollListWithBar(
                this,
                "SettlementDetail",
                rightX,
                DetailScrollY,
                ColW,
                DetailScrollH,
                LeftTabsH,
                14f);
        _detailScroll = scrollPair.Item1;
        _detailScrollBar = scrollPair.Item2;

        // The text label exists only if the scroll list supplies a ContentRoot;
        // UpdateDetailScrollText checks _detailRichText for null to cover the case where it does
        // not.
        if (_detailScroll?.ContentRoot != null)
        {
            // 明细文本宽度按滚动区实际宽度减去列间距，至少 280。
            float detailTextW = MathF.Max(280f, _detailScroll.Size.X - ColGap);
            const float detailRichLabelH = 26f;
            _detailRichText = OfficialModalHelper.CreateRichLabel(
                _detailScroll.ContentRoot,
                "SettlementDetailRichText",
                4f,
                4f,
                detailTextW,
                detailRichLabelH,
                "",
                16, 0, false, 0xF5EED8, 1);
            _detailRichText.BoundHeight = 0f;
        }

        // Width 748 − 144 − 126 − 24 = 454, so the label spans x 16..470 and stops short of the
        // secondary button at 484.
        _footerStatusLabel = OfficialModalHelper.CreateRichLabel(this, "FooterStatusLabel", SidePad, FooterY, innerWidth - FooterBtnW - FooterSecBtnW - 24f, FooterBtnH, "", 16, 0, true, 0xF5EED8, 1);
        // 页脚按钮：副操作（回城指引）+ 主操作（确认并关闭 / 前往轮回司复活）。
        _secondaryBtn = OfficialModalHelper.CreatePresetButton(this, "SecondaryActionBtn", "回城指引", 484f, FooterY, FooterSecBtnW, FooterBtnH, OnSecondaryActionPressed);
        // Secondary spans x 484..610 and primary 620..764, leaving a 10 px gap; the secondary
        // button stays hidden until RefreshFooterButtons needs it.
        _primaryBtn = OfficialModalHelper.CreatePresetButton(this, "PrimaryActionBtn", "确认并关闭", 620f, FooterY, FooterBtnW, FooterBtnH, OnPrimaryActionPressed, primaryRed: true);
    }

    // ════════════ 数据刷新 ════════════

    private void ApplyEmptyView()
    {
        _titleLabel?.SetContent("战斗结算");
        // Claimed state leaves the row with no claim action while there is nothing to acknowledge.
        _rewardRow?.Configure("empty", "暂无战报", Array.Empty<OfficialGridItemData>(), OfficialRewardClaimState.Claimed, "当前没有待确认的战斗记录");
        _statDiffList?.ClearRows();
        // Both bars show full in the empty view, whereas RefreshMemberSection sets them to 0 when
        // a summary has no members.
        _hpBar?.SetRatio(1.0f);
        _hpCapBar?.SetRatio(1.0f);
        _hpBarLabel?.SetContent("战后气血：-");
        _hpCapBarLabel?.SetContent("伤势上限：-");
        _memberRuleNote?.SetContent("");
        _lootGrid?.ClearItems();
        // An empty item list paints every grid slot as empty, clearing any loot from an earlier
        // summary.
        PaintLootGridSlots(_lootGrid, Array.Empty<OfficialGridItemData>());
        _lootHeaderLabel?.SetContent("战利品明细（暂无掉落）");
        UpdateDetailScrollText("暂无战后明细。");
        _footerStatusLabel?.SetContent("");
        // With no summary the secondary action has nothing to do, and the primary only closes.
        if (_secondaryBtn != null) _secondaryBtn.Visible = false;
        if (_primaryBtn != null) _primaryBtn.CaptionText = "关 闭";
    }

    private void ApplySummary(BattleSettlementSummaryDto summary, bool autoPromptRevive)
    {
        // Replaces the shown summary outright; every refresh below reads from it or from the
        // parameter, never from an earlier summary.
        _summary = summary;
        _selectedMemberIndex = 0;
        // Computed once and passed to the reward row and footer, so all parts of the view agree on
        // the revive state.
        bool pendingRevive = IsReviveStillPending(summary);
        // 复活等待期间禁用 Esc / chrome 关闭。
        IsCloseable = !pendingRevive;
        CloseOnEsc = !pendingRevive;

        // RefreshMemberTabs runs before RefreshMemberSection so the tab captions and selected
        // index match the member being drawn.
        string heading = ResolveOutcomeHeadline(summary);
        _titleLabel?.SetContent($"战斗结算 · {heading}");
        RefreshRewardRow(summary, pendingRevive);
        RefreshMemberTabs(summary);
        RefreshMemberSection();
        RefreshLootGrid(summary);
        RefreshDetailLog(summary);
        RefreshFooterButtons(summary, pendingRevive);

        // 战败阵亡：结算面板立即弹出复活确认框（已排队时不重复弹窗）。
        if (autoPromptRevive && pendingRevive)
        {
            // Only one deferred prompt is queued per pending period: a second ApplySummary before
            // it runs sees the flag and skips, and a summary without a pending revive clears the
            // flag so a later defeat can prompt again.
            if (!_reviveAutoPromptQueued)
            {
                _reviveAutoPromptQueued = true;
                // Deferred so the prompt is checked after the current frame's work, when the
                // panel's visibility and tree membership are settled.
                Callable.From(TryAutoPromptReviveModal).CallDeferred();
            }
        }
        else if (!pendingRevive)
        {
            _reviveAutoPromptQueued = false;
        }
    }

    /// <summary>
    /// 延后一帧再弹出复活确认框；面板不可见或已不在等待复活时跳过。
    /// </summary>
    private void TryAutoPromptReviveModal()
    {
        // Cleared first so a skipped attempt still lets a later ApplySummary queue a new prompt.
        _reviveAutoPromptQueued = false;
        if (!Visible || !IsInsideTree())
        {
            return;
        }

        if (!IsReviveStillPending(_summary))
        {
            return;
        }

        OpenReviveConfirmModal();
    }

    /// <summary>
    /// ReviveConfirmed or status 3 always ends the wait; otherwise NeedsRevivePrompt or status 2
    /// keeps it. Status 2 with ReviveConfirmed false gives true, the same with ReviveConfirmed true
    /// gives false, and null gives false.
    /// </summary>
    private static bool IsReviveStillPending(BattleSettlementSummaryDto? summary)
    {
        if (summary == null)
            return false;
        if (summary.ReviveConfirmed || summary.SettlementStatus == 3)
            return false;
        return summary.NeedsRevivePrompt || summary.SettlementStatus == 2;
    }

    private static string ResolveOutcomeHeadline(BattleSettlementSummaryDto summary)
    {
        // Victory is tested before wipe, so a summary with both flags reads as a victory.
        if (summary.IsVictory) return "凯旋而归";
        if (summary.IsWipe) return "惜败退场";
        // EndReason matches ignore case, so "escape" or "PLAYEREXIT" also give the escape
        // headline.
        if (string.Equals(summary.EndReason, "Escape", StringComparison.OrdinalIgnoreCase)
            || string.Equals(summary.EndReason, "PlayerExit", StringComparison.OrdinalIgnoreCase))
        {
            return "脱离战斗";
        }

        // Falls back to the server's Outcome text, then to a generic heading when that is blank.
        return !string.IsNullOrWhiteSpace(summary.Outcome) ? summary.Outcome : "战斗结束";
    }

    private void RefreshRewardRow(BattleSettlementSummaryDto summary, bool pendingRevive)
    {
        if (_rewardRow == null) return;
        string outcomeTitle = summary.IsVictory ? "凯旋收获" : (summary.IsWipe ? "战败损益" : "战后结算");
        // Parts are added only for positive values and joined by two spaces; TotalExp 12345 prints
        // as "+12,345" because N0 with the invariant culture uses comma grouping.
        var sb = new StringBuilder();
        if (summary.TotalExp > 0)
            sb.Append($"经验 +{summary.TotalExp.ToString("N0", CultureInfo.InvariantCulture)}");
        if (summary.TotalSilver > 0)
        {
            if (sb.Length > 0)
                sb.Append("  ");
            sb.Append($"银两 +{OfficialSkinPresets.FormatXyqCurrency(summary.TotalSilver)}");
        }
        if (summary.SilverLostTotal > 0)
        {
            if (sb.Length > 0)
                sb.Append("  ");
            // Silver loss is wrapped in red markup and is independent of silver gained, so both
            // can appear together.
            sb.Append(OfficialSkinPresets.WrapColor(0xFF0000, "损失银两 -" + OfficialSkinPresets.FormatXyqCurrency(summary.SilverLostTotal, true, false, true), "#D"));
        }
        if (summary.CapturedPets != null && summary.CapturedPets.Count > 0)
        {
            if (sb.Length > 0)
                sb.Append("  ");
            sb.Append($"捕获 {summary.CapturedPets.Count} 只");
        }

        // When nothing was gained, lost or captured, an exemption reason takes precedence, then a
        // victory or non-victory fallback line.
        if (sb.Length == 0)
        {
            sb.Append(
                summary.IsExemptPenalty && !string.IsNullOrWhiteSpace(summary.ExemptReason)
                    ? "免除死亡惩罚（" + summary.ExemptReason + "）"
                    : summary.IsVictory
                        ? "本次战斗暂无额外掉落"
                        : "未触发额外损益");
        }

        // A pending revive always shows Unreached, which the row labels with its unreached
        // caption; otherwise Acked or status 3 shows Claimed, and anything else stays Claimable.
        int claimState = pendingRevive
            ? (int)OfficialRewardClaimState.Unreached
            : (summary.Acked || summary.SettlementStatus == 3 ? (int)OfficialRewardClaimState.Claimed : (int)OfficialRewardClaimState.Claimable);
        List<OfficialGridItemData> lootPreview = BuildLootGridItems(summary.LootItems, 2);
        _rewardRow.Configure(
            summary.BattleId,
            outcomeTitle,
            lootPreview,
            (OfficialRewardClaimState)claimState,
            sb.ToString());
        // Repainted after Configure so the two preview cells show the loot name and placement note
        // instead of bare items.
        PaintLootGridSlots(_rewardRow.RewardGrid, lootPreview);
    }

    private void RefreshMemberTabs(BattleSettlementSummaryDto summary)
    {
        if (_memberTabs == null) return;
        int count = summary.MemberChanges?.Count ?? 0;
        if (count <= 0)
        {
            // Without members a single placeholder tab is shown, and RefreshMemberSection shows
            // its no-data texts.
            _memberTabs.Captions = new[] { "队伍成员" };
            // 官服队伍首成员标签按文字宽度自适应（约 120×28）；与下方其它 Tab 的均分
            // 宽度分开处理。
            _memberTabs.ButtonSize = OfficialSkinPresets.Vec(120f, LeftTabsH);
            _memberTabs.SelectedIndex = 0;
            return;
        }

        // Blank names get a 1-based placeholder, e.g. the third unnamed member becomes 角色3.
        var memberCaptions = new string[count];
        for (int i = 0; i < count; i++)
        {
            BattleSettlementMemberChangeDto member = summary.MemberChanges![i];
            memberCaptions[i] = string.IsNullOrWhiteSpace(member.Name) ? ("角色" + (i + 1)) : member.Name!;
        }

        float totalGap = Math.Max(0, count - 1) * 4f;
        // An equal share of 368 px minus 4 px gaps, floored and clamped to 60..120: 5 members give
        // (368 − 16)/5 = 70.4, so 70; 2 members give 182, capped at 120; 8 members give 42.5,
        // floored to 42 and raised to 60.
        float tabW = MathF.Min(120f, MathF.Max(60f, MathF.Floor((ColW - totalGap) / count)));
        _memberTabs.ButtonSize = OfficialSkinPresets.Vec(tabW, LeftTabsH);
        _memberTabs.Captions = memberCaptions;
        // Keeps the index inside the new member list before selecting the tab.
        _selectedMemberIndex = Math.Clamp(_selectedMemberIndex, 0, count - 1);
        _memberTabs.SelectedIndex = _selectedMemberIndex;
    }

    private void RefreshMemberSection()
    {
        // No member data: both bars drop to 0 and the labels say so, leaving the stat list empty.
        if (_summary?.MemberChanges == null || _summary.MemberChanges.Count == 0)
        {
            _statDiffList?.ClearRows();
            _hpBar?.SetRatio(0f);
            _hpCapBar?.SetRatio(0f);
            _hpBarLabel?.SetContent("战后气血：暂无角色数据");
            _hpCapBarLabel?.SetContent("伤势上限：暂无角色数据");
            _memberRuleNote?.SetContent("");
            return;
        }

        // Clamped again because a tab click can set any index, and the member list may have been
        // replaced since.
        int idx = Math.Clamp(_selectedMemberIndex, 0, _summary.MemberChanges.Count - 1);
        BattleSettlementMemberChangeDto member = _summary.MemberChanges[idx];

        // Four status cases: dead and exempt (gold, with reason or a default), dead (red), alive
        // with level-up, or alive (both green).
        string statusText;
        if (member.Died)
        {
            statusText = member.ExemptFromDeathPenalty
                ? OfficialSkinPresets.WrapColor(0xFFD966, "阵亡（" + (string.IsNullOrWhiteSpace(member.ExemptReason) ? "免除惩罚" : member.ExemptReason!) + "）", "#n")
                : OfficialSkinPresets.WrapColor(0xF81D1D, "阵亡", "#n");
        }
        else
        {
            statusText = member.LevelUp
                ? OfficialSkinPresets.WrapColor(0x6DF33A, "存活 · 升级!", "#n")
                : OfficialSkinPresets.WrapColor(0x6DF33A, "存活", "#n");
        }

        // E.g. HpBefore 1200 and HpAfter 950 give −250, shown as gold "(-250)"; a falling cap
        // passes isWound so its loss shows in red.
        string hpDelta = FormatSignedDiff(member.HpAfter - member.HpBefore, false);
        string hpCapDelta = FormatSignedDiff(member.HpCapAfter - member.HpCapBefore, true);

        // A gain wins over a loss; when both are zero the cell is empty.
        string? expCell = member.ExpGained > 0
            ? OfficialSkinPresets.WrapColor(0x6DF33A, $"(+{member.ExpGained})", "#n")
            : member.ExpLost > 0
                ? OfficialSkinPresets.WrapColor(0xF81D1D, $"(-{member.ExpLost})", "#n")
                : string.Empty;

        string silverCell = member.SilverLost > 0
            ? OfficialSkinPresets.WrapColor(0xF81D1D, "-" + OfficialSkinPresets.FormatXyqCurrency(member.SilverLost, true, false, false), "#n")
            : "无损失";

        // The dropped count shows as at least 1, so a name with count 0 reads "×1".
        string dropCell = !string.IsNullOrWhiteSpace(member.DroppedItemName)
            ? OfficialSkinPresets.WrapColor(0xF81D1D, $"{member.DroppedItemName} ×{Math.Max(1, member.DroppedItemCount)}", "#n")
            : "无掉落";

        // Six fixed rows; the cap row is highlighted only when the cap went down.
        var rows = new System.Collections.Generic.List<OfficialStatRowData>
        {
            OfficialStatRowData.Single($"{member.Name} Lv.{member.Level}", statusText, highlight: true),
            OfficialStatRowData.Diff("气血", member.HpBefore.ToString(CultureInfo.InvariantCulture), member.HpAfter.ToString(CultureInfo.InvariantCulture), hpDelta, highlight: false),
            OfficialStatRowData.Diff("伤势上限", member.HpCapBefore.ToString(CultureInfo.InvariantCulture), member.HpCapAfter.ToString(CultureInfo.InvariantCulture), hpCapDelta, highlight: member.HpCapAfter < member.HpCapBefore),
            OfficialStatRowData.Diff("当前经验", member.ExpBefore.ToString(CultureInfo.InvariantCulture), member.ExpAfter.ToString(CultureInfo.InvariantCulture), expCell, false),
            OfficialStatRowData.Single("银两变动", silverCell),
            OfficialStatRowData.Single("背包掉落", dropCell)
        };

        _statDiffList?.SetRows(rows);

        // The denominator is the largest of MaxHp, HpCapAfter and HpAfter, and at least 1. MaxHp
        // 2000, cap 1600, HP 900 give ratios 0.45 and 0.8, so the cap label reads "1600 / 2000
        // (80%)"; all zeros give a denominator of 1 and empty bars instead of a division by zero.
        int hpDenominator = Math.Max(1, Math.Max(member.MaxHp, Math.Max(member.HpCapAfter, member.HpAfter)));
        float hpRatio = Mathf.Clamp((float)member.HpAfter / hpDenominator, 0f, 1f);
        float hpCapRatio = Mathf.Clamp((float)member.HpCapAfter / hpDenominator, 0f, 1f);
        _hpBarLabel?.SetContent($"战后气血：{member.HpAfter} / {hpDenominator}");
        _hpBar?.SetRatio(hpRatio);
        _hpCapBarLabel?.SetContent($"伤势上限：{member.HpCapAfter} / {hpDenominator} ({Mathf.RoundToInt(hpCapRatio * 100f)}%)");
        _hpCapBar?.SetRatio(hpCapRatio);
        string ruleNote;
        // Precedence: the member's own exemption, then the member's death, then a battle-wide
        // exemption, then the default sync note.
        if (member.ExemptFromDeathPenalty)
        {
            // The reason falls back from the member to the summary and then to a fixed text.
            string exemptReason = string.IsNullOrWhiteSpace(member.ExemptReason)
                ? (_summary.ExemptReason ?? "受保护免除死亡惩罚")
                : member.ExemptReason!;
            ruleNote = OfficialSkinPresets.WrapColor(0x6DF33A, "保护规则：" + exemptReason, "#D");
        }
        else if (member.Died)
        {
            ruleNote = OfficialSkinPresets.WrapColor(0xFFD966,
                "普通 PVE 阵亡（Lv>30）：已结算伤势 0.8 折损、银两、经验与随机掉格检查。",
                "#D");
        }
        else if (_summary.IsExemptPenalty && !string.IsNullOrWhiteSpace(_summary.ExemptReason))
        {
            ruleNote = OfficialSkinPresets.WrapColor(0x6DF33A, "本战规则：" + _summary.ExemptReason, "#D");
        }
        else
        {
            ruleNote = OfficialSkinPresets.WrapColor(0xC3BFDB, "战后气血、伤势上限与经验已与服务端同步落库。", "#D");
        }
        _memberRuleNote?.SetContent(ruleNote);
    }

    private void RefreshLootGrid(BattleSettlementSummaryDto summary)
    {
        if (_lootGrid == null) return;
        // A null loot list counts as zero items; overflow items are counted for the header.
        int lootCount = summary.LootItems?.Count ?? 0;
        int overflowCount = 0;
        for (int i = 0; i < lootCount; i++)
            if (summary.LootItems![i].IntoOverflow) overflowCount++;

        if (_lootHeaderLabel != null)
        {
            if (lootCount == 0)
                _lootHeaderLabel.SetContent("战利品明细（本次战斗无掉落物品）");
            else if (overflowCount > 0)
                _lootHeaderLabel.SetContent($"战利品明细 共{lootCount}项（含溢出暂存 {overflowCount} 项）");
            else
                _lootHeaderLabel.SetContent($"战利品明细 共{lootCount}项（绿标=入背包 · 金标=暂存）");
        }

        // At most 12 items fit the 6×2 grid; RefreshDetailLog lists every item once there are more
        // than 12.
        List<OfficialGridItemData> items = BuildLootGridItems(summary.LootItems, 12);
        _lootGrid.SetItems(items);
        PaintLootGridSlots(_lootGrid, items);
    }

    /// <summary>
    /// Takes the first maxCount entries of source and turns each non-null one into a grid item that
    /// keeps the DTO as Payload for painting and tooltips.
    /// </summary>
    private static List<OfficialGridItemData> BuildLootGridItems(
        IReadOnlyList<BattleSettlementLootItemDto>? source,
        int maxCount)
    {
        var items = new List<OfficialGridItemData>();
        if (source == null || source.Count == 0)
            return items;

        // Null entries are skipped without taking further ones, so [A, null, B] with maxCount 2
        // yields only [A].
        int displayCount = Math.Min(source.Count, maxCount);
        for (int i = 0; i < displayCount; i++)
        {
            BattleSettlementLootItemDto? loot = source[i];
            if (loot == null)
                continue;
            string cornerBadge = BuildLootCornerBadge(loot);
            // A positive ItemId becomes the id string; otherwise the loot name is used. Count is
            // shown as at least 1.
            items.Add(new OfficialGridItemData
            {
                ItemId = loot.ItemId > 0
                    ? loot.ItemId.ToString(CultureInfo.InvariantCulture)
                    : loot.Name,
                IconFramePaths = Array.Empty<string>(),
                Count = Math.Max(1, loot.Count),
                CornerBadgeMarkup = cornerBadge,
                Payload = loot
            });
        }

        return items;
    }

    private static string BuildLootCornerBadge(BattleSettlementLootItemDto loot)
    {
        // Overflowed loot gets a gold badge, loot placed in the bag a green one; Count 3 in
        // overflow shows "暂×3", Count 0 in the bag shows "背包".
        int count = Math.Max(1, loot.Count);
        if (loot.IntoOverflow)
        {
            string cnt = count > 1 ? $"暂×{count}" : "暂存";
            return OfficialSkinPresets.WrapColor(0xFFD966, cnt, "#n");
        }

        string bagCnt = count > 1 ? $"包×{count}" : "背包";
        return OfficialSkinPresets.WrapColor(0x6DF33A, bagCnt, "#n");
    }

    private static void PaintLootGridSlots(OfficialItemGrid grid, IReadOnlyList<OfficialGridItemData>? items)
    {
        // Runs over the grid's full capacity rather than the item count, so slots left over from a
        // previous summary are painted empty.
        if (grid == null)
            return;

        int capacity = grid.Capacity;
        // Slots past the item list, and items whose payload is not a loot DTO, fall through to the
        // empty painting at the bottom.
        for (int i = 0; i < capacity; i++)
        {
            OfficialItemSlot? slot = grid.GetSlot(i);
            if (slot == null)
                continue;

            // 有战利品的格子按掉落物绘制，其余按空槽绘制。
            if (i < items.Count)
            {
                BattleSettlementLootItemDto? loot = items[i].Payload as BattleSettlementLootItemDto;
                if (loot != null)
                {
                    // A blank name becomes a generic label with the item id; the note depends only
                    // on IntoOverflow.
                    string lootName = string.IsNullOrWhiteSpace(loot.Name) ? $"道具 #{loot.ItemId}" : loot.Name;
                    string lootNote = loot.IntoOverflow ? "背包已满，已转入溢出暂存" : "已放入背包";
                    // Passes the loot name, placement note, slot index, Uid and ItemId into the
                    // filled cell, with the remaining fields left at fixed values.
                    ItemCellRenderer.PaintOfficialSlot(slot,
                        new ItemCellInfo(
                            true, lootName, lootNote, null, null, null, null, 0, i, false, 0, false,
                            ItemInstanceTooltip.Source.Template, "", null, null, 0, null, lootName, false,
                            null, 0u, false, null, 0u, loot.Uid, null, null, false, loot.ItemId,
                            null, false, null, false, false));
                    continue;
                }
            }
            ItemCellRenderer.PaintOfficialSlot(slot,
                new ItemCellInfo(Filled: false, DisplayName: string.Empty, Slot: i));
        }
    }

    private void ShowLootTooltip(OfficialItemGrid grid, int slotIndex)
    {
        if (grid == null)
            return;
        // Hovering an empty slot or a slot without a loot payload shows nothing.
        BattleSettlementLootItemDto? loot = grid.GetItemData(slotIndex)?.Payload as BattleSettlementLootItemDto;
        if (loot == null)
            return;
        OfficialItemSlot? slot = grid.GetSlot(slotIndex);
        if (slot == null)
            return;

        string desc = string.Empty;
        // The description comes from the game item template, looked up only for a positive ItemId
        // and only when GameData is loaded.
        if (loot.ItemId > 0 && GameData.Instance != null && GameData.Instance.TryGetItemById(loot.ItemId, out ItemData tpl))
            desc = tpl.Desc ?? string.Empty;

        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(desc))
            sb.AppendLine(desc);
        // Lines in order: description if any, quantity (at least 1), source if any, then the
        // destination line, which differs for overflow and bag.
        sb.AppendLine($"数量：{Math.Max(1, loot.Count)}");
        if (!string.IsNullOrWhiteSpace(loot.Source))
            sb.AppendLine($"来源：{loot.Source}");
        if (loot.IntoOverflow)
            sb.Append("#Y去向：背包已满，已转入溢出暂存（清理背包后可在个人频道点取回）#W");
        else
            sb.Append("#G去向：已直接放入背包#W");

        // The tooltip is anchored to the slot's global rect so it opens next to the hovered cell.
        TooltipManager.Instance?.ShowItemTooltip(
            name: string.IsNullOrWhiteSpace(loot.Name) ? $"道具 #{loot.ItemId}" : loot.Name,
            brief: sb.ToString(),
            footer: "",
            extended: "",
            rect: new Rect2(slot.GlobalPosition, slot.Size),
            iconKey: loot.Name,
            uid: loot.Uid);
    }

    private void RefreshDetailLog(BattleSettlementSummaryDto summary)
    {
        // Sections are added in a fixed order, each followed by a blank line, and only when they
        // have content.
        var sb = new StringBuilder();

        // 战利品总览（超出战利品格的部分在此滚动区补充展示）
        if (summary.LootItems?.Count > 12)
        {
            // Only reached with more than 12 items; a null list makes the check false, and 12 or
            // fewer items are shown only in the grid.
            sb.AppendLine("#Y【全部战利品】#W");
            foreach (BattleSettlementLootItemDto li in summary.LootItems)
            {
                string loc = li.IntoOverflow ? "#Y[溢出暂存]#W" : "#G[入背包]#W";
                sb.AppendLine($"  · {li.Name} ×{Math.Max(1, li.Count)} {loc}");
            }
            sb.AppendLine();
        }

        // 召唤兽结算
        if (summary.PetChanges is { Count: > 0 })
        {
            // One line per pet with alive or dead tag, lifespan and loyalty before and after, and
            // experience only when gained.
            sb.AppendLine("#Y【召唤兽结算】#W");
            foreach (BattleSettlementPetChangeDto p in summary.PetChanges)
            {
                string aliveTag = p.Died ? "#R(阵亡)#W" : "#G(存活)#W";
                string expCell = p.ExpGained > 0 ? $"  经验+{p.ExpGained}" : string.Empty;
                sb.AppendLine(
                    $"  · {p.Name} Lv.{p.Level} {aliveTag}  寿命 {p.LifespanBefore}->{p.LifespanAfter}  忠诚 {p.LoyaltyBefore}->{p.LoyaltyAfter}{expCell}");
            }
            sb.AppendLine();
        }

        // 捕捉结算
        if (summary.CapturedPets is { Count: > 0 })
        {
            sb.AppendLine("#Y【捕捉召唤兽】#W");
            foreach (BattleSettlementCapturedPetDto c in summary.CapturedPets)
            {
                // The page index is printed exactly as the DTO holds it.
                string where = c.StoredInWarehouse
                    ? $"仓库第{c.StoragePageIndex}页"
                    : "随身携带";
                sb.AppendLine($"  · #G{c.Name}#W (Lv.{c.Level}) → {where}");
            }
            sb.AppendLine();
        }

        // 装备耐久结算
        if (summary.DurabilityChanges is { Count: > 0 })
        {
            sb.AppendLine("#Y【装备耐久】#W");
            foreach (BattleSettlementDurabilityDto d in summary.DurabilityChanges)
            {
                // A broken item is tagged by where it ended up: moved to the bag, left on the body
                // because the bag was full, or just broken; unbroken items get no tag.
                string tag = d.Broken
                    ? (d.UnequippedToBag
                        ? "#R[破损已卸回背包]#W"
                        : d.LeftOnBodyBagFull
                            ? "#R[破损·背包满留在身上]#W"
                            : "#R[已破损]#W")
                    : string.Empty;
                sb.AppendLine($"  · {d.ItemName}：{d.DurabilityBefore:F1} -> {d.DurabilityAfter:F1} {tag}");
            }
            sb.AppendLine();
        }

        // 死亡惩罚明细（个人频道广播）
        if (summary.PenaltyMessages is { Count: > 0 })
        {
            // Blank penalty lines are skipped, so a list of only blank strings prints a heading
            // with no entries.
            sb.AppendLine("#Y【死亡惩罚播报（个人频道）】#W");
            IEnumerable<string> penaltyLines = summary.PenaltyMessages;
            foreach (string line in penaltyLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    sb.AppendLine($"  · {line}");
            }
            sb.AppendLine();
        }

        // 豁免说明（战胜也可能有）
        if (summary.IsExemptPenalty && !string.IsNullOrWhiteSpace(summary.ExemptReason))
        {
            sb.AppendLine($"#G【豁免说明】#W{summary.ExemptReason}");
            sb.AppendLine();
        }

        // 复活引导（战败提示）
        if (summary.NeedsRevivePrompt)
        {
            // Each coordinate falls back to its constant independently, so a summary giving only a
            // scene id still shows the default X and Y. This section follows NeedsRevivePrompt
            // alone.
            int revivalSceneHint = summary.ReviveTargetSceneId > 0
                ? summary.ReviveTargetSceneId
                : ReincarnationSceneId;
            int revivalXHint = summary.ReviveTargetX > 0
                ? summary.ReviveTargetX
                : ReincarnationSpawnX;
            int revivalYHint = summary.ReviveTargetY > 0
                ? summary.ReviveTargetY
                : ReincarnationSpawnY;
            sb.AppendLine($"#Y【轮回司复活指引】#W全队阵亡需前往轮回司 ({revivalSceneHint} · {revivalXHint}, {revivalYHint}) 复活；抵达后可与【白无常】对话传回长安城 ({ChanganSceneId} · {ChanganSpawnX}, {ChanganSpawnY})。");
        }

        // Used only when every section above was empty.
        if (sb.Length == 0)
            sb.Append("本次战斗已平安结束，所有角色与召唤兽状态已同步更新。");

        // TrimEnd drops the trailing blank line left by the last section.
        UpdateDetailScrollText(sb.ToString().TrimEnd());
    }

    private void UpdateDetailScrollText(string markup)
    {
        // The text label does not exist when the scroll list had no ContentRoot, so there is
        // nothing to update.
        if (_detailRichText == null)
            return;

        _detailRichText.SetContent(markup);

        if (_detailScroll != null)
        {
            // The scroll view restarts at the top for every new text; metrics are recalculated
            // deferred, after the new content has been set.
            _detailScroll.PrecomputedContentHeight = 0f;
            _detailScroll.ScrollToOffset(0f);
            Callable.From(SyncDetailScrollMetrics).CallDeferred();
        }
    }

    private void SyncDetailScrollMetrics()
    {
        // Also checked because the deferred call can run after the scroll list was freed.
        if (_detailScroll == null || !GodotObject.IsInstanceValid(_detailScroll))
            return;

        _detailScroll.SyncStaticChildrenVisibility();
        _detailScroll.RefreshScrollMetrics();
    }

    private void RefreshFooterButtons(BattleSettlementSummaryDto summary, bool pendingRevive)
    {
        // No SceneManager counts as scene 0, which never matches the reincarnation scene.
        bool inReincarnationHall = (SceneManager.Instance?.CurrentSceneId ?? 0) == ReincarnationSceneId;

        // Three footer states: pending revive (returns early), in the reincarnation scene, or
        // anywhere else. In every state the buttons are disabled while an RPC is running.
        if (pendingRevive)
        {
            _footerStatusLabel?.SetContent(OfficialSkinPresets.WrapColor(0xFFD966, $"需前往轮回司 ({ReincarnationSceneId} · {ReincarnationSpawnX},{ReincarnationSpawnY}) 复活处置", "#D"));
            if (_secondaryBtn != null)
            {
                _secondaryBtn.Visible = true;
                _secondaryBtn.CaptionText = "查看罚则";
                _secondaryBtn.SetDisabledState(_rpcBusy);
            }
            if (_primaryBtn != null)
            {
                _primaryBtn.Visible = true;
                _primaryBtn.CaptionText = "前往轮回司复活";
                _primaryBtn.SetDisabledState(_rpcBusy);
            }
            return;
        }

        if (inReincarnationHall)
        {
            _footerStatusLabel?.SetContent(OfficialSkinPresets.WrapColor(0xFFD966, $"当前位于轮回司：可向【白无常】对话传回长安城 ({ChanganSceneId})", "#D"));
            if (_secondaryBtn != null)
            {
                _secondaryBtn.Visible = true;
                _secondaryBtn.CaptionText = "对话白无常回城";
                _secondaryBtn.SetDisabledState(_rpcBusy);
            }
        }
        else
        {
            // Outside the reincarnation scene the secondary button is hidden, and the status line
            // shows whether the report is already acknowledged.
            _footerStatusLabel?.SetContent(summary.Acked
                ? OfficialSkinPresets.WrapColor(0x6DF33A, "战报已确认", "#D")
                : OfficialSkinPresets.WrapColor(0xF5EED8, "请核对本场战斗结算明细", "#D"));
            if (_secondaryBtn != null) _secondaryBtn.Visible = false;
        }
        if (_primaryBtn != null)
        {
            _primaryBtn.Visible = true;
            // An acknowledged report only needs closing, so the caption drops the confirm wording.
            _primaryBtn.CaptionText = summary.Acked ? "关 闭" : "确认并关闭";
            _primaryBtn.SetDisabledState(_rpcBusy);
        }
    }

    // ════════════ 交互 ════════════

    private void OnChromeCloseButtonPressed()
    {
        // 复活等待时：chrome 关闭 = 重新弹一遍复活确认框，绝不允许静默关闭。
        if (IsReviveStillPending(_summary))
        {
            OpenReviveConfirmModal();
            return;
        }

        // Not awaited; ConfirmAckAndCloseAsync guards itself with _rpcBusy, so repeated clicks do
        // not send a second ack.
        _ = ConfirmAckAndCloseAsync();
    }

    /// <summary>
    /// Same routing as the footer primary button, used by the reward row's claim button.
    /// </summary>
    private void OnRewardRowActionRequested()
    {
        if (IsReviveStillPending(_summary))
        {
            OpenReviveConfirmModal();
            return;
        }

        _ = ConfirmAckAndCloseAsync();
    }

    private void OnSecondaryActionPressed()
    {
        if (IsReviveStillPending(_summary))
        {
            OpenReviveConfirmModal();
            return;
        }

        // Without a pending revive the secondary button only acts in the reincarnation scene;
        // elsewhere it is hidden and the click does nothing.
        if ((SceneManager.Instance?.CurrentSceneId ?? 0) == ReincarnationSceneId)
        {
            OpenBaiWuChangReturnConfirm();
        }
    }

    private void OnPrimaryActionPressed()
    {
        if (IsReviveStillPending(_summary))
        {
            OpenReviveConfirmModal();
            return;
        }

        _ = ConfirmAckAndCloseAsync();
    }

    /// <summary>
    /// 弹出复活确认框（公共 API）；已有弹窗时复用，其它确认弹窗激活时不弹出。
    /// 确认走 ConfirmReviveAndTeleportAsync，由服务端下发轮回司传送；取消则仅关闭弹窗查看战报。
    /// </summary>
    public OfficialConfirmModal? OpenReviveConfirmModal()
    {
        // Returns null when there is no summary or no revive pending, and also when another
        // confirm or buying modal is active, so modals never stack.
        if (_summary == null || !IsReviveStillPending(_summary))
            return null;
        if (_activeReviveModal != null && GodotObject.IsInstanceValid(_activeReviveModal))
            return _activeReviveModal;
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal)
            return null;
        BattleSettlementSummaryDto summary = _summary;
        // The default option is preferred, then the first option; the result can be null.
        BattleSettlementReviveOptionDto? option = ResolveSelectedReviveOption(summary);
        // Each coordinate takes the option's value if positive, then the summary's, then the
        // constant. A null option makes the lifted comparison false, so option null with summary X
        // 40 and Y 0 gives X 40 and Y 28.
        int revivalSceneId = option?.TargetSceneId > 0
            ? option.TargetSceneId
            : (summary.ReviveTargetSceneId > 0 ? summary.ReviveTargetSceneId : ReincarnationSceneId);
        int revivalX = option?.TargetX > 0
            ? option.TargetX
            : (summary.ReviveTargetX > 0 ? summary.ReviveTargetX : ReincarnationSpawnX);
        int revivalY = option?.TargetY > 0
            ? option.TargetY
            : (summary.ReviveTargetY > 0 ? summary.ReviveTargetY : ReincarnationSpawnY);
        // Server-provided title and message win when not blank; the destination sentence is always
        // appended to the body.
        string title = string.IsNullOrWhiteSpace(summary.RevivePromptTitle)
            ? "战败复活处置"
            : summary.RevivePromptTitle!;
        string bodyRaw = string.IsNullOrWhiteSpace(summary.RevivePromptMessage)
            ? $"你在普通战斗中全军覆没，将前往轮回司 ({revivalSceneId} · {revivalX}, {revivalY}) 重聚魂魄。"
            : summary.RevivePromptMessage!;
        string body =
            $"{bodyRaw}\n\n确认后将传往【轮回司 ({revivalSceneId} · {revivalX}, {revivalY})】，抵达后可与【白无常】对话传回长安城 ({ChanganSceneId} · {ChanganSpawnX}, {ChanganSpawnY})。";

        // Without any option the id falls back to a fixed literal, and the confirm button to a
        // fixed label.
        string optionId = option?.OptionId ?? "reincarnation_1125";
        string revivalLabel = string.IsNullOrWhiteSpace(option?.Label) ? "前往轮回司" : option.Label;
        // Declared before ShowConfirm so the callbacks capture the variable and see the assigned
        // modal by the time they run.
        OfficialConfirmModal? modalRef = null;
        modalRef = OfficialModalHelper.ShowConfirm(
            title: title,
            message: body,
            onConfirm: () =>
            {
                // Cleared only if the field still points at this modal, so a newer modal stored
                // there is not lost.
                if (ReferenceEquals(_activeReviveModal, modalRef))
                {
                    _activeReviveModal = null;
                }

                DismissModalInstance(modalRef);
                // Uses the summary captured when the modal opened, not whatever _summary holds at
                // click time.
                _ = ConfirmReviveAndTeleportAsync(summary, optionId);
            },
            onCancel: () =>
            {
                if (ReferenceEquals(_activeReviveModal, modalRef))
                {
                    _activeReviveModal = null;
                }

                DismissModalInstance(modalRef);
            },
            confirmText: revivalLabel,
            cancelText: "查看战报");
        _activeReviveModal = modalRef;
        modalRef?.MoveToFront();
        return modalRef;
    }

    /// <summary>
    /// 在轮回司弹出白无常回城确认框。确认后关闭结算面板并打开白无常回城对话；拒绝则停留在轮回司。
    /// </summary>
    public OfficialConfirmModal? OpenBaiWuChangReturnConfirm()
    {
        // Unlike the revive modal this has no summary check, so it can open after the panel has
        // closed or with no summary at all.
        if (_activeBaiWuChangModal != null && GodotObject.IsInstanceValid(_activeBaiWuChangModal))
        {
            return _activeBaiWuChangModal;
        }
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal)
        {
            return null;
        }
        string title = "轮回司回城确认";
        string body =
            $"已抵达轮回司 ({ReincarnationSceneId} · {ReincarnationSpawnX}, {ReincarnationSpawnY})。\n是否立即与【白无常】对话传回长安城 ({ChanganSceneId} · {ChanganSpawnX}, {ChanganSpawnY})？";
        OfficialConfirmModal? modalRef = null;
        modalRef = OfficialModalHelper.ShowConfirm(
            title: title,
            message: body,
            onConfirm: () =>
            {
                if (ReferenceEquals(_activeBaiWuChangModal, modalRef))
                {
                    _activeBaiWuChangModal = null;
                }

                DismissModalInstance(modalRef);
                // The panel closes only if still visible; in preview mode the return dialogue is
                // not opened.
                if (Visible)
                {
                    OnCloseRequested();
                }

                if (!_previewMode)
                {
                    DialogueClient.Instance?.OpenBaiWuChangReturnDialogue();
                }
            },
            onCancel: () =>
            {
                if (ReferenceEquals(_activeBaiWuChangModal, modalRef))
                {
                    _activeBaiWuChangModal = null;
                }

                DismissModalInstance(modalRef);
            },
            confirmText: "对话白无常",
            cancelText: "留在轮回司");
        _activeBaiWuChangModal = modalRef;
        modalRef?.MoveToFront();
        return modalRef;
    }

    private static BattleSettlementReviveOptionDto? ResolveSelectedReviveOption(BattleSettlementSummaryDto summary)
    {
        if (summary.ReviveOptions == null || summary.ReviveOptions.Count == 0)
            return null;
        // Null options are skipped in the search; with [A, B(default)] B is returned, and with no
        // default A is returned even if it is null.
        foreach (var option in summary.ReviveOptions)
        {
            if (option?.IsDefault == true)
                return option;
        }

        return summary.ReviveOptions[0];
    }

    /// <summary>
    /// 用户点击【前往轮回司复活】确认后的完整 RPC 链路：
    /// 1. RPC ConfirmReviveAsync(summary.BattleId, optionId)，失败时提示。
    /// 2. 成功后立即关闭面板；若服务端传送 push 尚未处理，则由本面板发起传送，否则等待战斗/场景切换结束。
    /// 3. 抵达轮回司后提示并弹出白无常回城确认框。
    /// </summary>
    private async Task ConfirmReviveAndTeleportAsync(BattleSettlementSummaryDto summary, string optionId)
    {
        // A second confirmation during an RPC is ignored.
        if (_rpcBusy)
        {
            return;
        }

        // Preview never calls the server: the captured summary is marked confirmed, acknowledged
        // and status 3, closing is re-enabled and the panel closes.
        if (_previewMode)
        {
            summary.ReviveConfirmed = true;
            summary.Acked = true;
            summary.SettlementStatus = 3;
            IsCloseable = true;
            CloseOnEsc = true;
            OnCloseRequested();
            return;
        }

        // Set and painted before the await so both footer buttons are disabled while the request
        // runs.
        _rpcBusy = true;
        RefreshFooterButtons(summary, pendingRevive: true);

        try
        {
            IBattleService svc = ServiceLocator.Get<IBattleService>();
            ConfirmDefeatReviveResponseDto? res = await svc.ConfirmReviveAsync(summary.BattleId, optionId);
            // On failure the panel stays open with the revive still pending; finally re-enables
            // the buttons so the player can retry.
            if (res == null || !res.Success)
            {
                Feedback.Emit(FeedbackEvent.Warning,
                    "复活确认失败",
                    res?.Reason ?? "未能完成轮回司复活确认，请重试。", null);
                return;
            }

            // A server settlement replaces _summary; otherwise the captured summary is updated,
            // taking a non-zero status from the response and 3 when it is zero.
            if (res.Settlement != null)
            {
                _summary = res.Settlement;
            }
            else
            {
                summary.ReviveConfirmed = true;
                summary.Acked = true;
                summary.SettlementStatus = res.SettlementStatus != 0 ? res.SettlementStatus : 3;
            }

            // ApplySummary cleared these for the pending revive; they are restored before the
            // panel closes.
            IsCloseable = true;
            CloseOnEsc = true;
            // 确认复活后立即关闭结算面板，不等待传送完成。
            OnCloseRequested();

            // True only for a RemoteBattleService whose ConsumeReviveTeleportPushHandledFlag
            // returns true; any other service counts as not dispatched.
            bool teleportPushAlreadyDispatched = svc is RemoteBattleService remote
                && remote.ConsumeReviveTeleportPushHandledFlag();

            // An already confirmed revive or a response without a teleport ends the flow with a
            // notice and no arrival prompt.
            if (res.AlreadyConfirmed || res.Teleport == null)
            {
                Feedback.Emit(FeedbackEvent.Notify, "已完成复活处置", "该战斗已完成复活处置。");
                return;
            }

            TeleportEventDto teleportEvent = res.Teleport;
            // No push handled yet: the panel starts the teleport itself, first marking it
            // dispatched on the remote service, and prefers DialogueClient over SceneManager.
            if (!teleportPushAlreadyDispatched)
            {
                if (svc is RemoteBattleService remote2)
                {
                    remote2.MarkReviveTeleportDispatched(teleportEvent);
                }

                bool playerTeleportStarted;
                if (DialogueClient.Instance != null)
                {
                    playerTeleportStarted = await DialogueClient.Instance.PlayTeleportAsync(teleportEvent, true);
                }
                else
                {
                    // && stops at a missing SceneManager, which counts as a teleport that did not
                    // start.
                    playerTeleportStarted = SceneManager.Instance != null
                        && await SceneManager.Instance.PlayTeleportAsync(teleportEvent, true);
                }

                // A failed start is only logged; the arrival check below then finds no
                // reincarnation scene and no prompt appears.
                if (!playerTeleportStarted)
                {
                    GameLog.W($"[BattleSettlementPanel] 轮回司传送未加载成功 scene={teleportEvent.SceneId}");
                }
            }
            else if (SceneManager.Instance != null)
            {
                // The push already started the teleport, so this waits one frame and then polls
                // each frame until battle, transition, scene switch and queued teleports are all
                // over, stopping early if the panel is freed.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                while (GodotObject.IsInstanceValid(this)
                    && (SceneManager.Instance.IsInBattle
                        || SceneManager.Instance.IsBattleTransitioning
                        || SceneManager.Instance.IsSwitching
                        || SceneManager.Instance.HasQueuedTeleports))
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
            }

            // Only an actual arrival in the reincarnation scene opens the return prompt, whichever
            // path above ran.
            if (SceneManager.Instance?.CurrentSceneId == ReincarnationSceneId)
            {
                Feedback.Emit(FeedbackEvent.Notify,
                    "抵达轮回司",
                    $"已传至轮回司 ({ReincarnationSpawnX}, {ReincarnationSpawnY})，可与【白无常】对话回长安城。");
                OpenBaiWuChangReturnConfirm();
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by ServiceLocator, is logged and reported to the
            // player instead of escaping the fire-and-forget task.
            GameLog.E($"[BattleSettlementPanel] ConfirmReviveAndTeleportAsync 异常 · {ex}");
            Feedback.Emit(FeedbackEvent.Warning, "复活异常", ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns; the footer is repainted only if the
            // panel still exists and is visible.
            _rpcBusy = false;
            if (GodotObject.IsInstanceValid(this) && Visible && _summary is { } sum)
            {
                RefreshFooterButtons(sum, IsReviveStillPending(sum));
            }
        }
    }

    /// <summary>
    /// 战斗胜利 / 惜败或非复活战斗：
    /// - 若 Acked=false 调用 AckSettlementAsync，然后关闭窗口。
    /// - 若已 Acked，直接关闭。
    /// 不触发任何传送。
    /// </summary>
    private async Task ConfirmAckAndCloseAsync()
    {
        // Ignored while a revive or ack RPC is running.
        if (_rpcBusy) return;

        // Live and unacknowledged: disable the buttons, await the ack, then close whatever the ack
        // returned; AckSettlementSafelyAsync does not throw.
        if (_summary != null && !_summary.Acked && !_previewMode)
        {
            _rpcBusy = true;
            // Only reached when no revive is pending, since every handler routes a pending revive
            // to the modal first.
            RefreshFooterButtons(_summary, pendingRevive: false);
            try
            {
                await AckSettlementSafelyAsync(_summary.BattleId);
            }
            finally
            {
                _rpcBusy = false;
            }
        }
        else if (_summary != null && _previewMode)
        {
            // Preview acknowledges locally with no RPC before closing.
            _summary.Acked = true;
            _summary.SettlementStatus = 3;
        }

        // The panel may have been freed during the await, so closing is skipped then.
        if (GodotObject.IsInstanceValid(this))
        {
            OnCloseRequested();
        }
    }

    private async Task AckSettlementSafelyAsync(string battleId)
    {
        // A blank battle id, as in an empty preview DTO, makes no call at all.
        if (string.IsNullOrWhiteSpace(battleId)) return;
        try
        {
            IBattleService svc = ServiceLocator.Get<IBattleService>();
            AckBattleSettlementResponseDto? ack = await svc.AckSettlementAsync(battleId);
            // Applied only when the shown summary is still the acknowledged battle, so a summary
            // opened during the await is left untouched; a server settlement then replaces it.
            if (ack != null && ack.Success && _summary != null && _summary.BattleId == battleId)
            {
                _summary.Acked = true;
                if (ack.Settlement != null)
                    _summary = ack.Settlement;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers close the panel even when the ack did not reach
            // the server.
            GameLog.W("[BattleSettlementPanel] AckSettlementSafelyAsync 异常 · " + ex.Message);
        }
    }

    // ════════════ Helpers ════════════

    /// <summary>
    /// 数值差值格式化为 (+N) / (-N) / 空；正数绿色（#6DF33A），负数红色（伤势 #F81D1D）或金色（#FFD966）。
    /// </summary>
    private static string FormatSignedDiff(long delta, bool isWound = false)
    {
        // +30 gives green "(+30)"; −250 gives "(-250)" with the minus from the number itself, red
        // when isWound is set and gold otherwise; 0 gives an empty string so the diff cell stays
        // blank.
        if (delta == 0) return string.Empty;
        if (delta > 0)
            return OfficialSkinPresets.WrapColor(0x6DF33A, $"(+{delta})", "#n");
        return OfficialSkinPresets.WrapColor(isWound ? 0xF81D1D : 0xFFD966, $"({delta})", "#n");
    }
}
