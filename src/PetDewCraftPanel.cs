/*
 * Runs a fixed-size crafting window that shows two material counts, the stamina needed and the
 * stamina held, and a 20-cell bag, and sends a craft request when the confirm button is clicked.
 * _Ready mounts the scene, binds its nodes and renders once. Refresh re-renders and, while
 * _needQueryState is set, starts a single query RPC. QueryAsync and CraftAsync share _rpcBusy,
 * which disables the button and rejects overlapping requests, and both re-render from _state when
 * they finish. Preview mode is entered only through ApplyUiPreviewState; it pins _state and an
 * optional bag snapshot and blocks both RPCs, so the injected state is not overwritten.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 宠物「仙露丸子」制作面板。
///
/// 官方按钮皮肤与区域切片走 UI.OfficialKit，文字、按钮和物品格保持运行时可控。
/// 后端权威：每次消耗仙露小丸子(11049) × 10 + 神兽涎(11050) × 1 与活力，产出仙露丸子。
///
/// 打开 / Refresh 时主动拉取最新两种材料数量与活力余额；Inventory / Characters 变化时重新渲染。
///
/// 窗口属性：Tier=T1_Core / 尺寸取官服整窗边界 / ESC 关闭 / 关闭时 TooltipManager 兜底收起。
/// </summary>
public partial class PetDewCraftPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready before base._Ready runs.
    /// </summary>
    public const int WINDOW_ID = 78;

    /// <summary>仙露小丸子 ItemId（11049）—— 制作需要消耗的材料</summary>
    private const int XiaoItemId = 11049;

    /// <summary>神兽涎 ItemId（11050）—— 制作需要消耗的材料（触媒）</summary>
    private const int SalivaItemId = 11050;

    /// <summary>单次制作消耗的小丸子数</summary>
    private const int XiaoPerCraft = 10;

    /// <summary>单次制作消耗的神兽涎数</summary>
    private const int SalivaPerCraft = 1;

    /// <summary>单次制作消耗的活力值</summary>
    private const int StaminaPerCraft = 20;

    /// <summary>官服右侧背包固定为 5 列 × 4 行，共 20 格。</summary>
    private const int BagCols = 5;
    /// <summary>
    /// With BagCols this gives 20 slot indices, 0 to 19, which are the only grid slots bound and
    /// painted; any further slots in the grid are left untouched.
    /// </summary>
    private const int BagRows = 4;

    /// <summary>
    /// Mounted by OfficialWholeUiHost.Mount in _Ready. When the mount returns null, no nodes are
    /// bound and every render step skips its missing node.
    /// </summary>
    private const string ScenePath = "res://client/scenes/ui/official_compiled/project-pet_dew_craft.tscn";
    /// <summary>
    /// Shared prefix for the three frame and mark art paths below.
    /// </summary>
    private const string AssetBase = "res://client/assets/经典风格/官服新版经典/超级赐福";

    /// <summary>官服活动弹窗统一的「勾选覆盖」美术（与单次祝福材料满足态一致）</summary>
    private const string CheckMarkAssetPath =
        AssetBase + "/img_勾选.was";
    /// <summary>
    /// Applied to every bound bag slot in BindOfficialNodes, together with the selected frame
    /// below.
    /// </summary>
    private const string BagHoverFramePath =
        AssetBase + "/blue_frame_物品悬浮框.was";
    private const string BagSelectedFramePath =
        AssetBase + "/blue_frame_物品选中框.was";

    /// <summary>
    /// Owns the mounted scene and gives node lookup by path; it is disposed and cleared in
    /// _ExitTree.
    /// </summary>
    private OfficialWholeUiHost? _host;

    /// <summary>左侧材料格 · 第一格（仙露小丸子，原位 ItemItem）。</summary>
    private Control? _xiaoHost;
    /// <summary>
    /// The active and grey icons are toggled as a pair so that exactly one of them shows: active
    /// when the count is above zero, grey otherwise.
    /// </summary>
    private OfficialNineSlice? _xiaoActiveIcon;
    private OfficialNineSlice? _xiaoGreyIcon;
    /// <summary>
    /// Shows "count/need" with a leading tag chosen by whether the count covers one craft.
    /// </summary>
    private OfficialRichText? _xiaoCountLabel;

    /// <summary>左侧材料格 · 第二格（神兽涎，ItemItem1）。</summary>
    private Control? _salivaHost;
    private OfficialNineSlice? _salivaActiveIcon;
    private OfficialNineSlice? _salivaGreyIcon;
    private OfficialRichText? _salivaCountLabel;

    /// <summary>
    /// Read-only display fields filled with the stamina cost per craft and the current balance.
    /// </summary>
    private OfficialInput? _needStaminaEdit;
    private OfficialInput? _haveStaminaEdit;
    private OfficialButton? _confirmBtn;
    private OfficialItemGrid? _bagGrid;

    /// <summary>数据驱动的单一事实源 — 两种材料数量 + 当前活力余额。</summary>
    private PetDewCraftResponseDto? _state;

    #region overlay 预览路径（不 RPC / 不改 ClientStore）
    /// <summary>
    /// When non-null, replaces the store inventory as the source for both counts and bag cells, and
    /// switches cell building to BuildPreviewSlotInfo.
    /// </summary>
    private List<InventorySlotDto>? _previewBagSlots;
    #endregion

    /// <summary>
    /// Consumed by Refresh, which clears it before it launches a query. OnOpened sets it again
    /// outside preview mode.
    /// </summary>
    private bool _needQueryState = true;                 // 窗口打开时点亮

    /// <summary>
    /// Kept while the server reports the craft as pending, so the next click resends the same id
    /// instead of a new one. It is cleared once a response is not pending.
    /// </summary>
    private string? _pendingCraftOpId;

    /// <summary>UI overlay 静态预览：不调外部 service，阻止 RPC 覆盖 preview state。</summary>
    private bool _previewMode;

    /// <summary>
    /// Set for the duration of either RPC. It blocks new requests and drives the button's disabled
    /// look.
    /// </summary>
    private bool _rpcBusy;

    /// <summary>玩家手动拖动后不再强制居中（与 BagQuickUseWindow 同款）。</summary>
    private bool _hasManualPosition;

    /// <summary>
    /// Turns off the base tier chrome; _Ready also hides the tier nodes themselves if they exist.
    /// </summary>
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>依赖 Inventory 变化刷新 "你已拥有" 列表（制作会消耗/产出其中一种材料）；
    ///          Characters 变化刷新 "消耗活力" 余额（扣的是 IsActive 角色的 LifeStamina）。</summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.Inventory,
    };

    /// <summary>
    /// Window flags are assigned before base._Ready. The tier background and border nodes are
    /// hidden only when they are present.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        CloseOnEsc = true;
        base._Ready();
        if (GetNodeOrNull<CanvasItem>("TierBackground") is { } tierBackground)
        {
            tierBackground.Visible = false;
        }
        if (GetNodeOrNull<CanvasItem>("TierBorderOverlay") is { } tierBorderOverlay)
        {
            tierBorderOverlay.Visible = false;
        }

        _host = OfficialWholeUiHost.Mount(this, ScenePath);
        if (_host != null)
        {
            // Dragging on the inner dialog is turned off, so drags are handled by this panel
            // through OnDragMove. The window size is then fixed to the scene's bounds.
            _host.Dialog.Draggable = false;
            Size = _host.Bounds;
            CustomMinimumSize = _host.Bounds;
            CenterOnGameArea();
        }

        // Binding must follow the mount. The first render runs with _state null, so counts come
        // from the inventory or zero and the stamina need falls back to StaminaPerCraft.
        BindOfficialNodes();
        RenderAll();
    }

    public override void _ExitTree()
    {
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    /// <summary>
    /// Sets the query flag so the next visible Refresh fetches fresh data, and recenters unless the
    /// player has dragged the window.
    /// </summary>
    public override void OnOpened()
    {
        // 预览模式打开时不拉 RPC（overlay preview state 已由调用方注入）。
        if (!_previewMode) _needQueryState = true;

        // T1_Core 居中；从其它位置迁回时强制重做一次居中。
        if (!_hasManualPosition) CenterOnGameArea();
        base.OnOpened();
    }

    public override void Relayout()
    {
        // 窗口大小固定，无需变动 Size / 节点位置；仅在玩家未拖动时重新居中。
        if (!_hasManualPosition) CenterOnGameArea();
    }

    /// <summary>
    /// Marks the window as manually placed so that later Relayout or OnOpened calls stop recentring
    /// it.
    /// </summary>
    protected override void OnDragMove(Vector2 delta)
    {
        base.OnDragMove(delta);
        _hasManualPosition = true;

        // 对齐 BagQuickUseWindow / PetSuperBlessMaterialsPanel：拖动后用游戏内区域限制位置。
        float maxX = Mathf.Max(0f, UIManager.GAME_W - Size.X);
        // Mathf.Max keeps the upper bound at 0 when the window is larger than the game area. In
        // that case the position pins to 0 instead of clamping into a negative range.
        float maxY = Mathf.Max(0f, UIManager.GAME_H - Size.Y);
        Position = new Vector2(Mathf.Clamp(Position.X, 0f, maxX), Mathf.Clamp(Position.Y, 0f, maxY));
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // 关窗时收掉可能悬停在面板锚点上的 tooltip（esc 路径不补 MouseExited）。
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// In preview mode it always re-renders, even when hidden, and never queries. Otherwise it
    /// skips hidden panels. It queries only when flagged and idle, and it clears the flag first so
    /// repeated refreshes do not launch duplicate queries.
    /// </summary>
    protected override void Refresh()
    {
        if (_previewMode)
        {
            RenderAll();
            return;
        }

        if (!IsVisibleInTree())
        {
            return;
        }

        RenderAll();

        if (_needQueryState && !_rpcBusy)
        {
            _needQueryState = false;
            _ = QueryAsync();
        }
    }

    #region overlay 构建器
    /// <summary>
    /// [UI overlay 静态预览专用] 给骨架面板注入固定 state。
    /// 仅供 <see cref="OverlayUiCatalog"/> 的 UI 浏览 overlay 调用 —— 此路径绕开查询与制作两个 RPC，
    /// 避免 overlay 打开后预览 state 被服务器结果覆盖。生产代码不要调用本方法。
    /// </summary>
    public void ApplyPreviewState(PetDewCraftResponseDto state, int selectedCount = 1)
    {
        // Forwards with no bag snapshot, so ResolveCount returns the state's material counts
        // unchanged.
        ApplyUiPreviewState(state, null);
    }

    /// <summary>
    /// [UI overlay 静态预览专用] 覆盖材料格/活力表现，并可用 slot 快照预览背包。
    /// 生产路径不要调用。
    /// </summary>
    public void ApplyUiPreviewState(PetDewCraftResponseDto state, List<InventorySlotDto>? previewBag = null)
    {
        // The preview flag is set first, so later Refresh or OnOpened calls neither query nor
        // re-arm the query flag.
        _previewMode = true;
        _state = state;
        _previewBagSlots = previewBag;

        // Recenters only when the window was never dragged and still sits at the origin.
        if (!_hasManualPosition && Position == Vector2.Zero) CenterOnGameArea();
        RenderAll();
    }

    #region 官服节点绑定
    /// <summary>
    /// 官服整窗运行时绑定：按节点路径逐项从 Host 取节点；
    /// 材料格会挂上与背包物品格同款的 template tooltip。
    /// </summary>
    private void BindOfficialNodes()
    {
        // Without a host every node field stays null, and the renders skip all of them.
        if (_host == null) return;
        _xiaoHost = _host.Field<Control>("ItemItem");
        _xiaoActiveIcon = _host.Field<OfficialNineSlice>("ItemItem/ImageActiveIcon");
        // The grey icon and the count label are looked up at top level, unlike the active icon,
        // which sits under ItemItem.
        _xiaoGreyIcon = _host.Field<OfficialNineSlice>("ImageItemGrey");
        _xiaoCountLabel = _host.Field<OfficialRichText>("RichLabelNumber");

        _salivaHost = _host.Field<Control>("ItemItem1");
        _salivaActiveIcon = _host.Field<OfficialNineSlice>("ItemItem1/ImageActiveIcon");
        _salivaGreyIcon = _host.Field<OfficialNineSlice>("ImageItemGrey1");
        _salivaCountLabel = _host.Field<OfficialRichText>("RichLabelNumber1");

        // The fallback text is used only when the item table has no non-empty shown name or
        // description for the id.
        BindMaterialTooltip(_xiaoHost, XiaoItemId, "仙露小丸子", "制作仙露丸子的基础材料（每次消耗 10 个）。");
        BindMaterialTooltip(_salivaHost, SalivaItemId, "神兽涎", "制作仙露丸子的珍稀触媒（每次消耗 1 个）。");
        _needStaminaEdit = _host.Field<OfficialInput>("EditNeedTL");
        _haveStaminaEdit = _host.Field<OfficialInput>("EditHaveTL");
        // The click discards the returned task; CraftAsync itself rejects the call while busy or
        // in preview.
        _confirmBtn = _host.BindButton("ButtonConfirm", () => { _ = CraftAsync(); });
        _bagGrid = _host.Field<OfficialItemGrid>("ItemBoxItemBox/BagItemGrid");

        if (_bagGrid != null)
        {
            // Each existing slot gets the generic item-slot setup and the hover and selected frame
            // art once; null slots are skipped.
            int bagCount = BagCols * BagRows;
            for (int i = 0; i < bagCount; i++)
            {
                OfficialItemSlot? slot = _bagGrid.GetSlot(i);
                if (slot == null) continue;
                ItemCellRenderer.CreateItemSlot(null, null, new ItemSlotConfig(50, true), slot);
                slot.HoverFramePaths = OfficialSkinPresets.Frames(BagHoverFramePath);
                slot.SelectedFramePaths = OfficialSkinPresets.Frames(BagSelectedFramePath);
            }
        }
    }
    #endregion

    /// <summary>
    /// 发起查询请求拉取最新两种材料 / 活力。
    /// </summary>
    private async System.Threading.Tasks.Task QueryAsync()
    {
        // The button is disabled before the await so that a click during the query is already
        // refused by CraftAsync's guard.
        if (_previewMode || _rpcBusy) return;

        _rpcBusy = true;
        RenderConfirmState();
        try
        {
            var resp = await PetSuperBlessNetClient.QueryDewCraftAsync();
            // Stops applying the result when the panel was freed during the await.
            if (!GodotObject.IsInstanceValid(this)) return;
            // A failed query keeps the previous _state and only warns when a reason is given.
            if (resp.Success)
            {
                _state = resp;
            }
            else if (!string.IsNullOrEmpty(resp.Reason))
            {
                Feedback.Emit(FeedbackEvent.Warning, "仙露制作", resp.Reason);
            }
        }
        finally
        {
            _rpcBusy = false;
            RenderAll();
        }
    }

    /// <summary>
    /// 点击「确认」：消耗小丸子(11049) × 10 + 神兽涎(11050) × 1 合成仙露丸子。
    /// </summary>
    private async System.Threading.Tasks.Task CraftAsync()
    {
        // Same busy guard as QueryAsync, so a query and a craft never overlap.
        if (_previewMode || _rpcBusy) return;

        _rpcBusy = true;
        RenderConfirmState();
        try
        {
            // The id is generated only when none is pending. The "N" format gives 32 hex digits
            // without hyphens.
            if (string.IsNullOrEmpty(_pendingCraftOpId)) _pendingCraftOpId = System.Guid.NewGuid().ToString("N");
            // Requests exactly one craft per click.
            var (resp, pending) = await PetSuperBlessNetClient.CraftDewWithStatusAsync(1, _pendingCraftOpId);
            if (!pending) _pendingCraftOpId = null;
            if (!GodotObject.IsInstanceValid(this)) return;

            // Unlike QueryAsync, the response replaces _state even on failure, so the counts and
            // stamina shown follow the server's reply.
            _state = resp;

            if (!resp.Success)
            {
                if (!string.IsNullOrEmpty(resp.Reason))
                {
                    Feedback.Emit(FeedbackEvent.Warning, "仙露制作", resp.Reason);
                }
                return;
            }

            // 成功：服务端权威已落账（小丸子 -10 / 神兽涎 -1 / 仙露丸子 +1 / 活力扣除）。
            // 暴击 / 暂存邮箱数量由服务端决定，这里只做客户端反馈展示。
            string critSuffix = resp.CritCount > 0 ? $"（触发暴击额外 +{resp.CritCount}）" : "";
            string overflowSuffix = resp.OverflowCount > 0 ? $" · {resp.OverflowCount} 个因背包满暂存邮箱" : "";
            Feedback.Emit(
                FeedbackEvent.Success,
                "仙露制作",
                $"成功炼制 {resp.TotalProduced} 个【仙露丸子】{critSuffix}{overflowSuffix}");
        }
        finally
        {
            _rpcBusy = false;
            RenderAll();
        }
    }

    /// <summary>统一渲染入口。</summary>
    private void RenderAll()
    {
        // ── 原料共享：解析 overlay 预览 / 已登录客户端合并数量 ──
        int xiaoCount = ResolveCount(XiaoItemId, _state?.XiaoCount ?? 0);
        int salivaCount = ResolveCount(SalivaItemId, _state?.SalivaCount ?? 0);
        // A server cost of 0 or less, or no state at all, shows StaminaPerCraft, for example 20.
        int needStamina = (_state?.StaminaCostPerCraft ?? 0) > 0
            ? _state!.StaminaCostPerCraft
            : StaminaPerCraft;
        int haveStamina = ResolveStamina();

        // ── 左侧材料格 × 2 ──
        if (_xiaoActiveIcon is not null)
        {
            _xiaoActiveIcon.Visible = xiaoCount > 0;
        }

        if (_xiaoGreyIcon is not null)
        {
            _xiaoGreyIcon.Visible = xiaoCount <= 0;
        }

        if (_xiaoCountLabel is not null)
        {
            // For example, 7 small pills render as "7/10" with the shortage tag, and 10 or more
            // get the other tag.
            string colorTag = xiaoCount >= XiaoPerCraft ? "#G" : "#R";
            _xiaoCountLabel.SetContent($"{colorTag}{xiaoCount}/{XiaoPerCraft}");
        }

        if (_salivaActiveIcon is not null)
        {
            _salivaActiveIcon.Visible = salivaCount > 0;
        }

        if (_salivaGreyIcon is not null)
        {
            _salivaGreyIcon.Visible = salivaCount <= 0;
        }

        if (_salivaCountLabel is not null)
        {
            // The need is 1, so any positive count gets the satisfied tag.
            string colorTag = salivaCount >= SalivaPerCraft ? "#G" : "#R";
            _salivaCountLabel.SetContent($"{colorTag}{salivaCount}/{SalivaPerCraft}");
        }

        // ── 底部双字段 ──
        _needStaminaEdit?.SetValue($"{needStamina}");
        _haveStaminaEdit?.SetValue($"{haveStamina}");

        // ── 背包右侧 20 格 ──
        RenderBagGrid();

        // ── 按钮忙碌态 ──
        RenderConfirmState();
    }

    /// <summary>按钮 disabled可视态跟随 RPC 忙碌状态。</summary>
    private void RenderConfirmState()
    {
        _confirmBtn?.SetDisabledState(_rpcBusy);
    }

    /// <summary>
    /// 渲染右侧 20 格背包：固定 5 列 × 4 行，从 <see cref="ClientStore.Inventory"/>
    /// 取实际物品并复用通用单元格渲染器。
    /// </summary>
    private void RenderBagGrid()
    {
        if (_bagGrid == null) return;

        int bagCount = BagCols * BagRows;
        // The preview snapshot takes priority over the live store inventory.
        var source = _previewBagSlots ?? ClientStore.Instance?.Inventory;
        List<InventorySlotDto>? slots = source;

        for (int i = 0; i < bagCount; i++)
        {
            OfficialItemSlot? gridSlot = _bagGrid.GetSlot(i);
            if (gridSlot == null) continue;

            // Only page-0 entries whose SlotIndex equals the cell index are matched, and the first
            // match is used; entries on other pages never appear here.
            InventorySlotDto? dto = slots?.FirstOrDefault(s => s.PageIndex == 0 && s.SlotIndex == i);
            // In live mode the cell info comes from the shared bag builder, and the dto is used
            // only for the check-mark test below.
            ItemCellInfo info = _previewBagSlots != null
                ? BuildPreviewSlotInfo(dto, i)
                : InventoryPanel.BuildSharedBagCellInfo(1, i);
            ItemCellRenderer.PaintOfficialSlot(gridSlot, info, attachTooltip: true);

            // The check mark is added only on cells holding a positive count of either crafting
            // material.
            if (dto == null ||
                (dto.ItemId != XiaoItemId && dto.ItemId != SalivaItemId) ||
                dto.ItemCount <= 0)
                continue;

            // The mark goes into the cell's CellExtras child when it exists, with mouse input
            // ignored so that hover and tooltip still reach the slot.
            if (gridSlot.GetNodeOrNull<Control>("CellExtras") is { } extras)
            {
                var mark = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "MatCheckMark");
                mark.FramePaths = OfficialSkinPresets.Frames(CheckMarkAssetPath);
                mark.StretchFlag = 0;
                mark.MouseFilter = Control.MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(mark, 30f, 30f, 18f, 19f);
                extras.AddChild(mark);
            }
        }
    }
    #endregion

    #region overlay/展示工具
    /// <summary>
    /// 取材料当前数量：overlay 预览（_previewBagSlots==null 且 _previewMode=true）直接返回 stateFallback，
    /// 非预览场景按 itemId 合并背包；合并为 0 但 stateFallback 非 0（如没拉到背包）时回退 stateFallback。
    /// </summary>
    private int ResolveCount(int itemId, int stateFallback)
    {
        var source = _previewBagSlots ?? ClientStore.Instance?.Inventory;
        // Preview without a bag snapshot returns the state value directly. Negative item counts
        // are floored to 0 before summing.
        if (_previewMode && _previewBagSlots == null) return stateFallback;
        if (source is { Count: > 0 })
        {
            int sum = 0;
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i].ItemId == itemId) sum += System.Math.Max(0, source[i].ItemCount);
            }

            // The bag sum wins when it is positive or the state is 0. For example, a sum of 0 with
            // a state of 12 returns 12, and a sum of 5 with a state of 12 returns 5.
            if (sum > 0 || stateFallback == 0) return sum;
        }

        return stateFallback;
    }

    /// <summary>
    /// 取当前活力余额。预览模式或 state.Stamina 大于 0 时取 state.Stamina（服务端权威）；
    /// 否则取 ClientStore.Characters 中 IsActive 角色（缺省为首个角色）的 LifeStamina；都没有时为 0。
    /// </summary>
    private int ResolveStamina()
    {
        // In preview the state's stamina is returned even when it is 0. In live mode a zero value
        // falls through to the store's characters.
        if (_state != null && (_previewMode || _state.Stamina > 0)) return _state.Stamina;
        var chars = ClientStore.Instance?.Characters;
        if (chars is { Count: > 0 })
        {
            // Uses the first active character, or the first character when none is active.
            var active = chars.FirstOrDefault(c => c.IsActive) ?? chars[0];
            return active.LifeStamina;
        }

        return 0;
    }

    /// <summary>
    /// 把预览背包 slot（可能为 null）转换为 <see cref="ItemCellInfo"/>，
    /// 供 overlay 预览背包 20 格渲染。
    /// </summary>
    private static ItemCellInfo BuildPreviewSlotInfo(InventorySlotDto? dto, int slotIdx)
    {
        // A null slot or a non-positive id or count yields an empty, unoccupied cell.
        if (dto == null || dto.ItemId <= 0 || dto.ItemCount <= 0)
        {
            return new ItemCellInfo(
                false, "", "",
                null, null, null, null,
                0, slotIdx, false, 0, false,
                ItemInstanceTooltip.Source.None, "",
                null, null, 0,
                null, null, false,
                null, 0u, false, null, 0u, 0L,
                null, null, false, 0, null, false,
                null, false, false);
        }

        // Falls back to "#" plus the id when no name is found.
        string name = GameData.Instance?.GetItemNameById(dto.ItemId) ?? $"#{dto.ItemId}";
        string shown = GameData.Instance?.GetItemShownNameById(dto.ItemId) ?? name;
        string desc = (GameData.Instance is not null && GameData.Instance.TryGetItemById(dto.ItemId, out var item))
            ? (item.Desc ?? "")
            : "";

        return new ItemCellInfo(
            true, name, desc,
            dto.ItemCount > 1 ? dto.ItemCount.ToString() : null, null, null, null,
            0, slotIdx, false, 0, false,
            ItemInstanceTooltip.Source.Template, "",
            null, null, 0,
            dto.InstanceData, shown, dto.Locked,
            null, 0u, false, null, 0u, 0L,
            null, null, false, 0, null, false,
            null, false, false);
    }

    /// <summary>
    /// 给官服左侧材料格挂 tooltip：复用背包物品格的 template tooltip 机制，
    /// 显示名 / 描述优先取物品主表数据。
    /// </summary>
    private static void BindMaterialTooltip(Control? host, int itemId, string fallbackName, string fallbackDesc)
    {
        // Names and descriptions are looked up on every hover, so item-table data that loads later
        // is still used.
        if (host == null) return;
        host.MouseEntered += () =>
        {
            string name = fallbackName;
            string desc = fallbackDesc;
            if (GameData.Instance is not null && GameData.Instance.TryGetItemById(itemId, out var item))
            {
                if (!string.IsNullOrEmpty(item.ShownName)) name = item.ShownName;
                if (!string.IsNullOrEmpty(item.Desc)) desc = item.Desc;
            }

            // The anchor is taken from the current global position and size, so the tooltip
            // follows the window after it is dragged.
            var anchorRect = new Rect2(host.GlobalPosition, host.Size);
            TooltipManager.Instance?.ShowItemTooltip(
                name: name,
                brief: desc,
                footer: "",
                extended: "",
                rect: anchorRect,
                quality: null,
                iconKey: GameData.Instance?.GetItemNameById(itemId) ?? name);
        };
        // OnClosed also hides the tooltip, which covers closes that fire no MouseExited.
        host.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }
    #endregion
}
