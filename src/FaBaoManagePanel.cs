/*
 * Shows and manages a character's FaBao and LingBao items in a two-tab window built from a mounted
 * scene. The window has a column of four equip slots, a scrolling 5×4 grid of owned items, a
 * detail area and action buttons. All data comes from a FaBaoLingBaoNetClient snapshot for the
 * character chosen by ResolveActiveCharacterId. Refresh re-derives the selection from that
 * snapshot and the active tab, then repaints every section. Network work splits into list syncs
 * (SyncListAsync) and single actions (equip, unequip, cultivate, replenish aura); _fetchInFlight
 * and _actionInFlight allow at most one of each, and their finally blocks call
 * FlushPendingSyncIfReady to run a sync queued in the meantime. A sequence counter and
 * character-id checks after each await drop replies for an older request or another character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class FaBaoManagePanel : DataBoundPanel
{
    /// <summary>
    /// Window id handed to the base panel in _Ready.
    /// </summary>
    public const int WINDOW_ID = 75;
    /// <summary>
    /// Scene mounted into this panel by OfficialWholeUiHost in _Ready; the node paths used below
    /// are looked up through the resulting host.
    /// </summary>
    private const string OfficialScenePath = "res://client/scenes/ui/official_compiled/whole-ui-0bc4a5e66e9be5ce938e2c564e9b4cf2.tscn";

    /// <summary>
    /// Frame specs handed to OfficialSkinPresets, one for the tab group and one shared by the four
    /// red action buttons.
    /// </summary>
    private const string TabFrameSpec = "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384";
    private const string RedButtonFrameSpec = "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084";

    /// <summary>
    /// Tab indices follow the order of the two captions given to the tab group; OpenOnTab and
    /// OnTabSelected clamp any input into this range.
    /// </summary>
    private const int TAB_FABAO            = 0;
    private const int TAB_LINGBAO          = 1;
    /// <summary>
    /// Both tabs use the same four equip slot nodes; ActiveUnlockedEquipSlots decides how many are
    /// usable. The grid shows 5 × 4 = 20 cells at once and scrolls by whole rows.
    /// </summary>
    private const int EQUIP_SLOT_COUNT     = 4;
    private const int GRID_COLS            = 5;
    private const int GRID_ROWS            = 4;
    private const int GRID_SLOT_COUNT      = GRID_COLS * GRID_ROWS;

    /// <summary>
    /// _host is null until _Ready mounts the scene and again after _ExitTree. Refresh returns early
    /// without it, which also keeps the slot arrays from being read before BindOfficialNodes fills
    /// them.
    /// </summary>
    private OfficialWholeUiHost? _host;
    private OfficialTabGroup? _tabGroup;
    private OfficialScrollBar? _scrollBar;
    private OfficialButton? _btnUp;
    private OfficialButton? _btnDown;
    private OfficialButton? _btnTujian;
    private OfficialButton? _btnUse;
    private OfficialButton? _btnXiulian;
    private OfficialButton? _btnReplenishAura;

    /// <summary>每个装备槽 = 4 个 PanelItem（UI 上 SlotIdx 1..4）。</summary>
    private readonly SlotChrome[] _equippedSlots = new SlotChrome[EQUIP_SLOT_COUNT];
    /// <summary>5×4 网格可见窗口的 20 个 PanelItem。</summary>
    private readonly SlotChrome[] _ownedSlots    = new SlotChrome[GRID_SLOT_COUNT];

    private int     _activeTab        = TAB_FABAO;
    /// <summary>
    /// _selectedUid and _selectedEquipSlot together describe the selection, with 0 meaning no item.
    /// EnsureValidSelection repairs both on every Refresh.
    /// </summary>
    private long    _selectedUid      = 0;
    private int     _selectedEquipSlot = -1;   // -1 = 选择来自背包网格；>=0 = 从竖槽中选
    private int     _scrollRowOffset  = 0;     // 整行偏移；ScrollBar.Ratio 派生
    /// <summary>
    /// _fetchInFlight is true while SyncListAsync awaits the server. _inFlightSyncCharId records
    /// which character that fetch is for and is 0 when no fetch runs.
    /// </summary>
    private bool    _fetchInFlight    = false;
    private long    _inFlightSyncCharId       = 0;
    /// <summary>
    /// Generation counter for list syncs. SyncListAsync keeps the value it took and drops its reply
    /// if the counter has moved since. It is bumped on close, on character reset, and by
    /// RequestSyncList when the character changes under a running fetch.
    /// </summary>
    private int     _syncRequestSeq           = 0;
    /// <summary>
    /// Queues one forced sync that could not start because a fetch or action was running.
    /// FlushPendingSyncIfReady starts it once both flags clear.
    /// </summary>
    private bool    _pendingForceSync         = false;
    /// <summary>
    /// _inventoryDirty and _inventorySyncScheduled coalesce several Inventory changes into one
    /// deferred sync.
    /// </summary>
    private bool    _inventoryDirty           = false;
    private bool    _inventorySyncScheduled   = false;
    /// <summary>
    /// Set only by Refresh when it detects a character change and starts a sync, so OnOpened can
    /// skip a second request.
    /// </summary>
    private bool    _syncStartedDuringOpenRefresh = false;
    /// <summary>
    /// Blocks new actions and list syncs while an equip, unequip, cultivate or replenish call is
    /// awaiting.
    /// </summary>
    private bool    _actionInFlight           = false;
    /// <summary>
    /// Character whose data the panel currently shows. Refresh compares it with
    /// ResolveActiveCharacterId to detect a switch.
    /// </summary>
    private long    _lastBoundCharacterId     = 0;
    /// <summary>
    /// The four pending-cultivate fields hold the operation id of the last cultivate attempt plus
    /// the character, item uid and level it was made for. ResolveCultivateOperationId reuses the id
    /// only while all three still match.
    /// </summary>
    private long    _pendingCultivateCharId   = 0;
    private long    _pendingCultivateUid      = 0;
    private int     _pendingCultivateLevel    = 0;
    private string? _pendingCultivateOpId     = null;
    /// <summary>
    /// Last non-empty failure message from a list sync. It is shown in the name box when nothing is
    /// selected and cleared by any accepted snapshot.
    /// </summary>
    private string? _statusHint     = null;
    /// <summary>
    /// Latest server data for the bound character. It is null until a cache hit or a successful
    /// reply, and every derived property below reads from it.
    /// </summary>
    private FaBaoLingBaoNetClient.FaBaoLingBaoSnapshot? _snapshot;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Store fields this panel binds to; of these, only Inventory triggers a resync in
    /// OnDataChanged.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters,
        StoreField.PartyOrder,
        StoreField.Wallet,
        StoreField.Inventory,
    };

    /// <summary>
    /// Window flags are assigned before base._Ready, after which the base tier background and
    /// border nodes are hidden. BindOfficialNodes runs before the snapshot subscription and the
    /// first Refresh because rendering reads the slot arrays it fills.
    /// </summary>
    public override void _Ready()
    {
        WindowId     = WINDOW_ID;
        Tier         = ContainerTier.T1_Core;
        HasTitleBar  = false;
        IsDraggable  = true;
        IsCloseable  = true;
        CloseOnEsc   = true;
        MouseFilter  = Control.MouseFilterEnum.Stop;

        base._Ready();

        var bg = GetNodeOrNull<CanvasItem>("TierBackground");
        if (bg != null) bg.Visible = false;
        var border = GetNodeOrNull<CanvasItem>("TierBorderOverlay");
        if (border != null) border.Visible = false;

        _host = OfficialWholeUiHost.Mount(this, OfficialScenePath, "ImageBg");
        BindOfficialNodes();
        FaBaoLingBaoNetClient.SnapshotUpdated += OnNetSnapshotUpdated;
        Refresh();
        // Deferred so centering runs after the rest of this setup has finished.
        CallDeferred(BasePanel.MethodName.CenterOnGameArea);
    }

    public override void _ExitTree()
    {
        // SnapshotUpdated is a static event. The handler must be removed here, or the net client
        // would keep a reference to this panel and call into it after it leaves the tree.
        FaBaoLingBaoNetClient.SnapshotUpdated -= OnNetSnapshotUpdated;
        _host?.Dispose();
        _host = null;
        base._ExitTree();
    }

    /// <summary>
    /// Clears the inventory-coalescing flags, then lets the base open run. With no active character
    /// the panel resets to an empty state. Otherwise a forced list sync is requested, unless a
    /// Refresh during the base open already started one after spotting a character change.
    /// </summary>
    public override void OnOpened()
    {
        _inventoryDirty = false;
        _inventorySyncScheduled = false;
        _syncStartedDuringOpenRefresh = false;
        long charId = ResolveActiveCharacterId();
        if (charId <= 0)
        {
            // Binding to character 0 clears the selection, hint and snapshot, so data from a
            // previous character is not shown.
            ResetForActiveCharacter(0);
            base.OnOpened();
            return;
        }

        base.OnOpened();

        // 若打开时的刷新已发起同步，这里不再重复请求。
        if (!_syncStartedDuringOpenRefresh)
        {
            RequestSyncList(force: true);
        }
    }

    /// <summary>
    /// Bumping _syncRequestSeq makes a list reply still on its way be ignored. Queued syncs, dirty
    /// marks and the pending cultivate id are dropped, so the next open starts clean.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();

        _syncRequestSeq++;
        _pendingForceSync = false;
        _inventoryDirty = false;
        _inventorySyncScheduled = false;
        _syncStartedDuringOpenRefresh = false;

        ClearPendingCultivateOp();
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// Public way to show a given tab; for example, index 5 is clamped to 1. Selection and scroll
    /// reset only when the tab really changes. A forced sync follows if the panel is already
    /// visible.
    /// </summary>
    public void OpenOnTab(int tabIndex)
    {
        int clamped = Math.Clamp(tabIndex, TAB_FABAO, TAB_LINGBAO);
        if (_activeTab != clamped)
        {
            _activeTab = clamped;
            // If setting SelectedIndex raises TabSelected, OnTabSelected returns at once because
            // _activeTab already equals clamped.
            if (_tabGroup != null) _tabGroup.SelectedIndex = clamped;
            _selectedUid = 0;
            _selectedEquipSlot = -1;
            _scrollRowOffset = 0;
        }
        Refresh();
        if (IsVisibleInTree())
        {
            RequestSyncList(force: true);
        }
    }

    /// <summary>
    /// Acts only on Inventory changes, and only while the panel is visible and has a character.
    /// Several changes before the deferred call runs only re-mark the dirty flag, so they schedule
    /// a single FlushInventoryDirtySync.
    /// </summary>
    protected override void OnDataChanged(StoreField field)
    {
        if (field != StoreField.Inventory)
        {
            return;
        }
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree())
        {
            return;
        }
        if (ResolveActiveCharacterId() <= 0)
        {
            return;
        }

        _inventoryDirty = true;
        if (!_inventorySyncScheduled)
        {
            _inventorySyncScheduled = true;
            CallDeferred(MethodName.FlushInventoryDirtySync);
        }
    }

    /// <summary>
    /// The scheduled flag is cleared first so later changes can schedule again. If the panel was
    /// hidden meanwhile, the dirty mark is dropped instead of syncing.
    /// </summary>
    private void FlushInventoryDirtySync()
    {
        _inventorySyncScheduled = false;
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree())
        {
            _inventoryDirty = false;
            return;
        }
        if (!_inventoryDirty)
        {
            return;
        }

        _inventoryDirty = false;
        RequestSyncList(force: true);
    }

    /// <summary>
    /// If the active character changed, Refresh first rebinds (reset plus forced sync). It then
    /// repairs the selection before drawing any section, because every render method reads
    /// _selectedUid and _selectedEquipSlot. UpdateScrollbarMetrics runs last and clamps the row
    /// offset to the current item count.
    /// </summary>
    protected override void Refresh()
    {
        // Hidden panels do no work. The next Refresh while visible catches up, including any
        // character change.
        if (_host == null || !IsVisibleInTree()) return;

        long curCharId = ResolveActiveCharacterId();
        if (curCharId != _lastBoundCharacterId)
        {
            ResetForActiveCharacter(curCharId);
            if (curCharId > 0)
            {
                _syncStartedDuringOpenRefresh = true;
                RequestSyncList(force: true);
            }
        }

        EnsureValidSelection();
        ApplyStaticTextsForTab();
        RenderEquippedSlots();
        RenderOwnedGrid();
        RenderDetailSection();
        RenderActionButtons();
        UpdateScrollbarMetrics();
    }

    /// <summary>
    /// Clears every per-character field and bumps _syncRequestSeq so replies for the previous
    /// character are dropped. The snapshot is seeded from the net client cache when one exists, so
    /// the panel can draw while the forced sync runs. With id 0 the snapshot becomes null.
    /// </summary>
    private void ResetForActiveCharacter(long curCharId)
    {
        _lastBoundCharacterId = curCharId;
        _syncRequestSeq++;
        _selectedUid = 0;
        _selectedEquipSlot = -1;
        _scrollRowOffset = 0;
        _statusHint = null;
        _inventoryDirty = false;
        _inventorySyncScheduled = false;
        ClearPendingCultivateOp();
        _snapshot = curCharId > 0
            && FaBaoLingBaoNetClient.TryGetCached(curCharId, out var cached)
            ? cached
            : null;
    }

    /// <summary>
    /// Adopts cache updates pushed by the net client. Updates for other characters are ignored.
    /// Updates are also skipped while a forced sync is queued or a fetch for another character is
    /// still running, because a fresher reply will follow. The cached snapshot is used only if its
    /// own CharacterId matches as well.
    /// </summary>
    private void OnNetSnapshotUpdated(long charId)
    {
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree())
        {
            return;
        }
        long curCharId = ResolveActiveCharacterId();
        if (charId <= 0 || charId != curCharId)
        {
            return;
        }
        if (_pendingForceSync || (_fetchInFlight && _inFlightSyncCharId != curCharId))
        {
            return;
        }
        if (FaBaoLingBaoNetClient.TryGetCached(charId, out var cached)
            && cached != null
            && cached.CharacterId == curCharId)
        {
            _snapshot = cached;
            _statusHint = null;
            Refresh();
        }
    }

    // ========================================================================
    // 节点绑定
    // ========================================================================
    private void BindOfficialNodes()
    {
        if (_host == null) return;

        // Hides scene nodes that nothing in this panel fills or handles.
        _host.HideNodes(
            "ButtonQuestionMark",
            "ShadowPanelFabaoDetail/GroupButtonGroupButton",
            "ShadowPanelFabaoDetail/ButtonLook",
            "ShadowPanelFabaoDetail/RichLabelExpXiulian",
            "ShadowPanelFabaoDetail/RichLabelRichLabel4",
            "ShadowPanelFabaoDetail/PanelItemQnp",
            "ShadowPanelFabaoList/PanelLevel",
            "ShadowPanelFabaoList/PanelType",
            "ShadowPanelFabaoList/PanelSkillType",
            "ShadowPanelFabaoList/RichLabelRichLabel2",
            "ShadowPanelFabaoList/ButtonItem",
            "ShadowPanelFabaoList/ButtonBag",
            "PanelQnp",
            "PanelQnpDetail",
            "PanelXiuLianMult",
            "PanelXiuLianMultTips");

        // The tab group is reused as a plain two-caption switch. Its page-state and node-group
        // lists are emptied, and OnTabSelected handles a switch by re-rendering from the same
        // snapshot.
        _tabGroup = _host.Field<OfficialTabGroup>("GroupButtonTab");
        if (_tabGroup != null)
        {
            _tabGroup.Visible = true;
            _tabGroup.PageStateNames = Array.Empty<string>();
            _tabGroup.PageNodeGroups = Array.Empty<string>();
            _tabGroup.Direction = 0;
            _tabGroup.Captions = new[] { "法 宝", "灵 宝" };
            OfficialSkinPresets.StyleOfficialTabGroup(
                _tabGroup,
                TabFrameSpec,
                OfficialSkinPresets.SubHorizTabPatch);
            _tabGroup.SelectedIndex = _activeTab;
            _tabGroup.TabSelected += OnTabSelected;
        }

        // Each red button is bound, captioned and restyled through BindStyledButton. A missing
        // node leaves its field null, which the render code checks for.
        _btnTujian        = BindStyledButton("ButtonTujian",                 "图鉴",         RedButtonFrameSpec, OfficialSkinPresets.RedButtonPatch, OnTujianClicked);
        _btnUse           = BindStyledButton("ShadowPanelFabaoDetail/ButtonUse",          "佩戴",         RedButtonFrameSpec, OfficialSkinPresets.RedButtonPatch, OnUseOrTakeOffClicked);
        _btnXiulian       = BindStyledButton("ShadowPanelFabaoDetail/ButtonXiulian",      "修炼",         RedButtonFrameSpec, OfficialSkinPresets.RedButtonPatch, OnCultivateClicked);
        _btnReplenishAura = BindStyledButton("ShadowPanelFabaoDetail/ButtonNew", "补充灵气", RedButtonFrameSpec, OfficialSkinPresets.RedButtonPatch, OnReplenishAuraClicked);

        // Equip slot nodes are numbered PanelItem0 to PanelItem3. slotIndex copies the loop
        // variable so each lambda keeps its own index instead of sharing the final value of eqSI.
        for (int eqSI = 0; eqSI < EQUIP_SLOT_COUNT; eqSI++)
        {
            int slotIndex = eqSI;
            var rawSlot = _host.Field<OfficialItemSlot>($"ShadowPanelFabaoDetail/PanelEquipedFabao/PanelItem{eqSI}");
            _equippedSlots[eqSI] = WrapSceneSlot(
                rawSlot,
                onGuiInput: ev => OnEquippedSlotGuiInput(ev, slotIndex),
                onTakeOff: () => OnTakeOffSlotClicked(slotIndex));
        }

        // Cell 0 is named PanelItem and the others PanelItem_1 to PanelItem_19. visibleIdx is the
        // cell's position in the visible window; RenderOwnedGrid and OnOwnedSlotGuiInput add the
        // row offset times five to it.
        for (int gi = 0; gi < GRID_SLOT_COUNT; gi++)
        {
            int visibleIdx = gi;
            string nodeName = gi == 0 ? "PanelItem" : $"PanelItem_{gi}";
            var rawSlot = _host.Field<OfficialItemSlot>("ShadowPanelFabaoList/PanelItemBox/" + nodeName);
            _ownedSlots[gi] = WrapSceneSlot(
                rawSlot,
                onGuiInput: ev => OnOwnedSlotGuiInput(ev, visibleIdx),
                onTakeOff: null);
        }

        // Wheel input on the grid container also scrolls, so scrolling is not limited to presses
        // on a cell.
        var gridArea = _host.Field<Control>("ShadowPanelFabaoList/PanelItemBox");
        if (gridArea != null)
        {
            gridArea.GuiInput += OnGridAreaGuiInput;
        }

        // The bar reports a 0 to 1 ratio, which OnScrollRatioChanged turns back into a whole-row
        // offset.
        _scrollBar = _host.Field<OfficialScrollBar>("ShadowPanelFabaoList/PanelBar/VScrollSingleBar");
        if (_scrollBar != null)
        {
            _scrollBar.RatioChanged += OnScrollRatioChanged;
        }

        _btnUp   = _host.BindButton("ShadowPanelFabaoList/PanelBar/ButtonUp",   () => ScrollRows(-1));
        _btnDown = _host.BindButton("ShadowPanelFabaoList/PanelBar/ButtonDown", () => ScrollRows(+1));
    }

    /// <summary>
    /// Returns null when there is no host or the node is missing, so the caller's field stays null.
    /// Otherwise the button gets the preset frame and font size 16, applied by RefreshFont.
    /// </summary>
    private OfficialButton? BindStyledButton(
        string nameOrPath, string caption, string frameSpec,
        Vector4I patch, Action onActivated)
    {
        var btn = _host?.BindButton(nameOrPath, onActivated, caption);
        if (btn == null) return null;
        OfficialSkinPresets.StylePresetButton(btn, frameSpec, patch, false);
        btn.FontSize = 16;
        btn.RefreshFont();
        return btn;
    }

    /// <summary>把一个已经在 .tscn 中实例化为 OfficialItemSlot 的节点包成 <see cref="SlotChrome"/>，
    /// 挂到 GuiInput 与状态角标附属节点。</summary>
    private static SlotChrome WrapSceneSlot(
        OfficialItemSlot? rawSlot,
        Action<InputEvent>? onGuiInput,
        Action? onTakeOff)
    {
        // A missing scene node yields an empty SlotChrome whose Slot is null, and both render
        // loops skip such entries. For a present node, the CreateItemSlot call configures the
        // existing slot (existingSlot) with the given config, including the GuiInput callback. Its
        // return value is discarded because rawSlot itself is stored.
        var chrome = new SlotChrome();
        if (rawSlot == null) return chrome;

        // 用 ItemCellRenderer.CreateItemSlot 初始化已有的槽位节点。
        _ = ItemCellRenderer.CreateItemSlot(
            parent: null!,
            name: null,
            config: new ItemSlotConfig(
                Size: 50,
                TransparentBackdrop: false,
                AllowSelect: false,
                SlotGroup: string.Empty,
                MouseFilter: Control.MouseFilterEnum.Stop,
                Position: null,
                HideSelectedFrame: false,
                OnGuiInput: onGuiInput),
            existingSlot: rawSlot);

        chrome.Slot = rawSlot;

        // Overlay children are optional. Each found one is hidden at start and set to ignore the
        // mouse, so clicks fall through to the slot and its GuiInput callback.
        chrome.CntLabel = rawSlot.GetNodeOrNull<OfficialRichText>("RichLabelCnt");
        if (chrome.CntLabel != null)
        {
            chrome.CntLabel.Visible = false;
            chrome.CntLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        chrome.LockBg     = rawSlot.GetNodeOrNull<CanvasItem>("ImageLockBg");
        if (chrome.LockBg is Control lockBgCtl) lockBgCtl.MouseFilter = Control.MouseFilterEnum.Ignore;
        if (chrome.LockBg != null) chrome.LockBg.Visible = false;

        chrome.LockCenter = rawSlot.GetNodeOrNull<CanvasItem>("ImageLockCenter");
        if (chrome.LockCenter is Control lockCenterCtl) lockCenterCtl.MouseFilter = Control.MouseFilterEnum.Ignore;
        if (chrome.LockCenter != null) chrome.LockCenter.Visible = false;

        // Only equip slots pass a take-off callback. Grid slots pass null, leaving their button
        // hidden and unwired.
        chrome.TakeOffButton = rawSlot.GetNodeOrNull<OfficialButton>("ButtonTakeOff");
        if (chrome.TakeOffButton != null)
        {
            chrome.TakeOffButton.Visible = false;
            if (onTakeOff != null)
            {
                chrome.TakeOffButton.Activated += () => onTakeOff();
            }
        }

        return chrome;
    }

    // ========================================================================
    // 数据派生
    // ========================================================================
    private bool IsLingBaoTab => _activeTab == TAB_LINGBAO;

    /// <summary>灵宝页只解锁 1 格佩戴槽；法宝页解锁全部 4 格。</summary>
    private int ActiveUnlockedEquipSlots => IsLingBaoTab ? 1 : EQUIP_SLOT_COUNT;

    /// <summary>
    /// Builds a new list on each read, keeping non-null items whose IsLingBao matches the active
    /// tab, in snapshot order. With no snapshot or no items it returns an empty array. The grid,
    /// the selection and the scroll math all index into this order.
    /// </summary>
    private IReadOnlyList<FaBaoLingBaoItemDto> ActiveOwnedItems
    {
        get
        {
            if (_snapshot?.Items == null || _snapshot.Items.Count == 0)
            {
                return Array.Empty<FaBaoLingBaoItemDto>();
            }
            bool wantLingBao = IsLingBaoTab;
            return _snapshot.Items
                .Where(x => x != null && x.IsLingBao == wantLingBao)
                .ToList();
        }
    }

    /// <summary>把服务端的 FaBaoSlots / LingBaoSlots 摊平成「按 1..4 索引的已装备图鉴实例」数组，
    /// 没装备时该索引为 null（用于驱动竖列 4 槽的视觉）。</summary>
    private FaBaoLingBaoItemDto?[] ActiveEquippedItemsByUiSlot
    {
        // Slot DTOs carry 1-based Slot numbers, and anything outside 1..unlocked is skipped, so on
        // the LingBao tab only Slot 1 can fill index 0. When the slot's uid matches an owned item,
        // that item is used. Otherwise an entry is synthesized only if the slot still names a uid
        // or item id.
        get
        {
            var result = new FaBaoLingBaoItemDto?[EQUIP_SLOT_COUNT];
            if (_snapshot == null) return result;

            bool wantLingBao = IsLingBaoTab;
            int unlocked = ActiveUnlockedEquipSlots;
            var slots = wantLingBao ? _snapshot.LingBaoSlots : _snapshot.FaBaoSlots;
            var ownedByUid = ActiveOwnedItems.ToDictionary(x => x.Uid, x => x);

            if (slots != null)
            {
                foreach (var s in slots)
                {
                    if (s == null) continue;
                    if (s.IsLingBao != wantLingBao) continue;
                    int i = s.Slot - 1;
                    if (i < 0 || i >= unlocked) continue;
                    if (s.Uid > 0 && ownedByUid.TryGetValue(s.Uid, out var fromOwned))
                    {
                        result[i] = fromOwned;
                    }
                    else if (s.Uid > 0 || s.ItemId > 0)
                    {
                        result[i] = SynthesizeFromSlot(s);
                    }
                }
            }

            // Second pass: owned items that mark themselves equipped fill indices the slot list
            // left empty, without replacing entries set above. Example: FaBaoSlots lists only Slot
            // 2, and an owned item has EquippedSlot 3. Index 1 then comes from the slot list and
            // index 2 from the item.
            foreach (var item in ActiveOwnedItems)
            {
                if (!item.IsEquipped || item.EquippedSlot <= 0) continue;
                int i = item.EquippedSlot - 1;
                if (i < 0 || i >= unlocked) continue;
                if (result[i] == null) result[i] = item;
            }
            return result;
        }
    }

    /// <summary>
    /// Builds a minimal item for an equipped slot that has no owned counterpart. It copies the
    /// slot's fields and sets MaxLevel to 15 for LingBao and 9 otherwise. Fields a slot does not
    /// carry, such as costs, description and max aura, keep the DTO's default values.
    /// </summary>
    private static FaBaoLingBaoItemDto SynthesizeFromSlot(FaBaoLingBaoSlotDto s)
        => new FaBaoLingBaoItemDto
        {
            Uid       = s.Uid,
            ItemId    = s.ItemId,
            Name      = s.Name,
            IsLingBao = s.IsLingBao,
            Level     = s.Level,
            MaxLevel  = s.IsLingBao ? 15 : 9,
            Realm     = s.Realm,
            Aura      = s.Aura,
            IsEquipped = true,
            EquippedSlot = s.Slot
        };

    /// <summary>
    /// Repairs the selection in priority order. A filled, unlocked selected equip slot wins and
    /// refreshes _selectedUid from it. Otherwise a _selectedUid still in the owned list is kept.
    /// Failing that, the first owned item, then the first filled equip slot, then 0. A uid found
    /// only among synthesized equipped entries is kept only while selected through its slot.
    /// </summary>
    private void EnsureValidSelection()
    {
        var owned    = ActiveOwnedItems;
        var equipped = ActiveEquippedItemsByUiSlot;

        if (_selectedEquipSlot >= 0)
        {
            if (_selectedEquipSlot < ActiveUnlockedEquipSlots && equipped[_selectedEquipSlot] != null)
            {
                _selectedUid = equipped[_selectedEquipSlot]!.Uid;
                return;
            }
            _selectedEquipSlot = -1;
        }

        if (_selectedUid > 0 && owned.Any(x => x.Uid == _selectedUid)) return;

        if (owned.Count > 0)
        {
            _selectedUid = owned[0].Uid;
            return;
        }
        for (int i = 0; i < ActiveUnlockedEquipSlots; i++)
        {
            if (equipped[i] != null) { _selectedEquipSlot = i; _selectedUid = equipped[i]!.Uid; return; }
        }
        _selectedUid = 0;
    }

    // ========================================================================
    // 静态文字
    // ========================================================================
    private void ApplyStaticTextsForTab()
    {
        if (_host == null) return;

        // Captions depend on the tab, and the count line uses the size of the filtered owned list.
        // The exp-row caption switches once the selected item reaches max(1, MaxLevel), the same
        // test the detail row and cultivate button use.
        bool isLingBao = IsLingBaoTab;
        var owned      = ActiveOwnedItems;
        var detail     = ResolveSelectedItem();

        _host.SetRichText("RichLabelTitle", isLingBao ? "灵宝" : "法宝", 0xFFFFFF, 1, 0x1A120B);
        _host.SetRichText("ShadowPanelFabaoDetail/RichLabelRichLabel1",      isLingBao ? "已装备灵宝" : "已装备法宝", 0xF5EED8, 1, 0x1A120B);
        _host.SetRichText("ShadowPanelFabaoDetail/RichLabelShowFaBaoName",   isLingBao ? "灵宝名称" : "法宝名称",     0xF5EED8, 1, 0x1A120B);

        bool isMax = detail != null && detail.Level >= Math.Max(1, detail.MaxLevel);
        _host.SetRichText(
            "ShadowPanelFabaoDetail/RichLabelShowExpLevelUp",
            isMax ? "当前境界" : "修炼消耗",
            0xF5EED8, 1, 0x1A120B);

        _host.SetRichText(
            "ShadowPanelFabaoDetail/RichLabelShowExpXiulian",
            isLingBao ? "灵宝境界" : "当前灵气",
            0xF5EED8, 1, 0x1A120B);

        _host.SetRichText("ShadowPanelFabaoList/RichLabelRichLabel3", "左键选/右键穿脱", 0xF5EED8, 1, 0x1A120B);
        _host.SetRichText("ShadowPanelFabaoList/RichLabelNum", $"{(isLingBao ? "灵宝" : "法宝")}总数：{owned.Count}", 0xF5EED8, 1, 0x1A120B);
    }

    // ========================================================================
    // 渲染：装备竖列
    // ========================================================================
    private void RenderEquippedSlots()
    {
        // Paints all four column slots. Slots at or beyond the unlocked count (indices 1 to 3 on
        // the LingBao tab) are drawn locked and empty with a lock tooltip. A slot is highlighted
        // when selected directly or when its item has the selected uid, so an equipped item picked
        // from the grid is highlighted in both places.
        int unlocked = ActiveUnlockedEquipSlots;
        var equipped = ActiveEquippedItemsByUiSlot;

        for (int i = 0; i < EQUIP_SLOT_COUNT; i++)
        {
            var chrome = _equippedSlots[i];
            if (chrome.Slot == null || !GodotObject.IsInstanceValid(chrome.Slot)) continue;

            bool isLocked = i >= unlocked;
            var item = isLocked ? null : equipped[i];
            bool isSelected = !isLocked
                              && item != null
                              && ((_selectedEquipSlot == i) || (_selectedUid > 0 && item.Uid == _selectedUid));

            string lockReason = isLocked
                ? "非灵宝启用佩戴槽（灵宝仅可佩戴 1 件）"
                : string.Empty;

            PaintSlotChrome(chrome, item, isLocked: isLocked, isSelected: isSelected, lockReason: lockReason, equippedSlotTag: i + 1);

            // The take-off button is shown only on filled, unlocked slots and disabled while an
            // action runs. MoveToFront draws it above the painted cell.
            if (chrome.TakeOffButton != null && GodotObject.IsInstanceValid(chrome.TakeOffButton))
            {
                chrome.TakeOffButton.Visible = !isLocked && item != null;
                chrome.TakeOffButton.SetDisabledState(_actionInFlight);
                if (chrome.TakeOffButton.Visible)
                    chrome.TakeOffButton.MoveToFront();
            }
        }
    }

    // ========================================================================
    // 渲染：5×4 网格
    // ========================================================================
    private void RenderOwnedGrid()
    {
        // Maps cell c to owned index _scrollRowOffset × 5 + c; for example, offset 2 makes cell 0
        // show item 10. Cells past the end of the list paint empty. A grid highlight requires the
        // selection to come from the grid (_selectedEquipSlot < 0).
        var owned        = ActiveOwnedItems;
        int firstVisible = _scrollRowOffset * GRID_COLS;

        for (int c = 0; c < GRID_SLOT_COUNT; c++)
        {
            var chrome = _ownedSlots[c];
            if (chrome.Slot == null || !GodotObject.IsInstanceValid(chrome.Slot)) continue;

            int realIdx = firstVisible + c;
            var item    = realIdx < owned.Count ? owned[realIdx] : null;
            bool isSelected = item != null && _selectedEquipSlot < 0 && item.Uid == _selectedUid;

            PaintSlotChrome(chrome, item, isLocked: false, isSelected: isSelected, lockReason: string.Empty, equippedSlotTag: 0);
        }
    }

    /// <summary>绘制单个 SlotChrome（竖列槽 / 网格槽 共用）。</summary>
    private void PaintSlotChrome(
        SlotChrome chrome,
        FaBaoLingBaoItemDto? item,
        bool isLocked,
        bool isSelected,
        string lockReason,
        int equippedSlotTag)
    {
        // Slot is non-null here because both callers skip chromes without a valid Slot.
        var slot = chrome.Slot!;
        slot.SetDisabledState(isLocked);

        // The stack text shows #n for column slots (n is the 1-based slot number), an equipped
        // marker for grid items already worn, and nothing otherwise. Tooltip content comes from
        // BuildItemTooltip through a factory delegate.
        if (item != null && !isLocked)
        {
            var icon = FaBaoLingBaoNetClient.ResolveIcon(item.ItemId, item.Name);
            string typeTag = item.IsLingBao ? "灵宝" : (item.IsPassive ? "被动" : "主动");
            string tierTag = equippedSlotTag > 0 ? $"#{equippedSlotTag}" : (item.IsEquipped ? "佩" : string.Empty);
            bool ownedBg = true;

            ItemCellInfo info = new ItemCellInfo(
                Filled: ownedBg,
                Name: item.Name,
                FallbackDesc: item.Desc,
                StackText: tierTag,
                TypeText: typeTag,
                LevelText: item.Level > 0 ? $"Lv.{item.Level}" : string.Empty,
                QualityText: string.Empty,
                Page: -1,
                Slot: -1,
                Disabled: false,
                Selection: isSelected ? 1 : 0,
                Hidden: false,
                TooltipSource: ItemInstanceTooltip.Source.SlotManageWin,
                FooterDesc: string.Empty,
                IconOverride: icon,
                HoverSkillName: null,
                WornPart: 0,
                TooltipInstance: null,
                DisplayName: item.Name,
                Locked: false,
                OverlayWdf: null,
                OverlayHash: 0,
                Uid: item.Uid,
                OverlaySpec: null,
                CoverSpec: null,
                ItemId: item.ItemId,
                IsStackableOverride: null,
                IsStockBadge: false,
                CustomTooltipFactory: () => BuildItemTooltip(item));
            ItemCellRenderer.PaintOfficialSlot(slot, info, attachTooltip: true);
        }
        else
        {
            // Empty or locked cells get a tooltip only when a lock reason is given, which happens
            // only for locked column slots.
            ItemCellInfo lockedInfo = new ItemCellInfo(
                Filled: false,
                Name: string.Empty,
                FallbackDesc: lockReason,
                StackText: string.Empty,
                TypeText: string.Empty,
                LevelText: string.Empty,
                QualityText: string.Empty,
                Page: -1,
                Slot: -1,
                Disabled: isLocked,
                Selection: 0,
                Hidden: false,
                TooltipSource: ItemInstanceTooltip.Source.SlotManageWin,
                FooterDesc: string.Empty,
                IconOverride: null,
                HoverSkillName: null,
                WornPart: 0,
                TooltipInstance: null,
                DisplayName: null,
                Locked: false,
                OverlayWdf: null,
                OverlayHash: 0,
                Uid: 0,
                OverlaySpec: null,
                CoverSpec: null,
                ItemId: 0,
                IsStackableOverride: null,
                IsStockBadge: false,
                CustomTooltipFactory: string.IsNullOrEmpty(lockReason)
                    ? null
                    : () => ItemTooltipFactory.Info(IsLingBaoTab ? "灵宝佩戴槽" : "法宝佩戴槽", lockReason));
            ItemCellRenderer.PaintOfficialSlot(slot, lockedInfo, attachTooltip: !string.IsNullOrEmpty(lockReason));
        }

        // Overlay state is applied after painting. The count label is always hidden, and lock
        // images are raised to the front only while the slot is locked.
        slot.SetSelectedState(isSelected);
        if (chrome.CntLabel != null && GodotObject.IsInstanceValid(chrome.CntLabel))
        {
            chrome.CntLabel.Visible = false;
        }

        if (chrome.LockBg != null && GodotObject.IsInstanceValid(chrome.LockBg))
        {
            chrome.LockBg.Visible = isLocked;
            if (isLocked) chrome.LockBg.MoveToFront();
        }
        if (chrome.LockCenter != null && GodotObject.IsInstanceValid(chrome.LockCenter))
        {
            chrome.LockCenter.Visible = isLocked;
            if (isLocked) chrome.LockCenter.MoveToFront();
        }
    }

    // ========================================================================
    // 渲染：右侧详情
    // ========================================================================
    private void RenderDetailSection()
    {
        // Fills the three read-only detail boxes. With no selection, the name box carries a hint:
        // syncing text while a fetch runs or is queued, else the last sync error, else an
        // empty-tab message. For a FaBao at level 3 with MaxLevel 9, the name box shows the name
        // with 3/9, the middle box shows the compact exp and silver costs, and the last shows
        // Aura/max(Aura, MaxAura) with the realm label.
        if (_host == null) return;

        var detail = ResolveSelectedItem();
        if (detail == null)
        {
            string hint = (_fetchInFlight || _pendingForceSync)
                ? "正在同步服务端数据..."
                : (_statusHint ?? (IsLingBaoTab ? "暂无灵宝" : "暂无法宝"));
            _host.SetInputText("ShadowPanelFabaoDetail/EditFaBaoName",        hint,        readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
            _host.SetInputText("ShadowPanelFabaoDetail/EditExpLevelUp",       string.Empty, readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
            _host.SetInputText("ShadowPanelFabaoDetail/EditExpXiulian",       string.Empty, readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
            return;
        }

        string nameText = $"{detail.Name}（{detail.Level}/{Math.Max(1, detail.MaxLevel)}层）";
        // A blank RealmName falls back to a label built from the numeric Realm.
        string realmLabel = string.IsNullOrWhiteSpace(detail.RealmName) ? $"境界{detail.Realm}" : detail.RealmName;
        string expLine = detail.Level >= Math.Max(1, detail.MaxLevel)
            ? $"已满层 · {realmLabel}"
            : FormatCompactExp(detail.UpgradeExpCost) + " / " + ClassicColorRules.MoneyText(detail.UpgradeSilverCost);
        string auraLine = detail.IsLingBao
            ? $"{realmLabel} · 每{8}行动+1灵元"
            : $"{detail.Aura}/{Math.Max(detail.Aura, detail.MaxAura)}（{realmLabel}）";

        _host.SetInputText("ShadowPanelFabaoDetail/EditFaBaoName",        nameText,  readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
        _host.SetInputText("ShadowPanelFabaoDetail/EditExpLevelUp",       expLine,   readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
        _host.SetInputText("ShadowPanelFabaoDetail/EditExpXiulian",       auraLine,  readOnly: true, colorRgb: 0x121423, textOffset: OfficialSkinPresets.Vec(6, 0));
    }

    /// <summary>
    /// The three detail buttons are disabled while any action or fetch runs or a sync is queued.
    /// The use button's caption follows IsEquipped. Cultivate needs Level below max(1, MaxLevel).
    /// Replenish needs a non-LingBao item with MaxAura above 0 and Aura below it, the same checks
    /// OnReplenishAuraClicked repeats.
    /// </summary>
    private void RenderActionButtons()
    {
        var detail = ResolveSelectedItem();
        bool hasSel = detail != null;
        bool busy   = _actionInFlight || _fetchInFlight || _pendingForceSync;

        if (_btnUse != null)
        {
            _btnUse.CaptionText = detail?.IsEquipped == true ? "卸下" : "佩戴";
            _btnUse.SetDisabledState(busy || !hasSel);
        }
        if (_btnXiulian != null)
        {
            bool canCultivate = detail != null && detail.Level < Math.Max(1, detail.MaxLevel);
            _btnXiulian.CaptionText = detail != null && detail.Level >= Math.Max(1, detail.MaxLevel)
                ? "已满层"
                : "修炼";
            _btnXiulian.SetDisabledState(busy || !canCultivate);
        }
        if (_btnReplenishAura != null)
        {
            bool canReplenish = detail != null && !detail.IsLingBao && detail.MaxAura > 0 && detail.Aura < detail.MaxAura;
            _btnReplenishAura.SetDisabledState(busy || !canReplenish);
        }
    }

    // ========================================================================
    // 滚动条 / 分页
    // ========================================================================
    private void UpdateScrollbarMetrics()
    {
        // Total rows is ceil(items / 5) but never below 4, so the offset ranges over 0..rows−4.
        // Example: 23 items give 5 rows, max offset 1 and page fraction 4/5 = 0.8; 0 items give 4
        // rows, max offset 0 and fraction 1. The fraction is floored at 0.10, and the up/down
        // buttons are disabled at the two ends.
        int totalItems     = ActiveOwnedItems.Count;
        int totalRows      = Math.Max(GRID_ROWS, (totalItems + GRID_COLS - 1) / GRID_COLS);
        int maxScrollRows  = Math.Max(0, totalRows - GRID_ROWS);
        _scrollRowOffset   = Math.Clamp(_scrollRowOffset, 0, maxScrollRows);

        if (_scrollBar != null)
        {
            _scrollBar.PageFraction = totalRows > 0 ? Mathf.Clamp((float)GRID_ROWS / totalRows, 0.10f, 1.0f) : 1.0f;
            float ratio = maxScrollRows > 0 ? (float)_scrollRowOffset / maxScrollRows : 0f;
            _scrollBar.SetScrollRatio(ratio, emit: false);
            _scrollBar.RefreshVisual();
        }

        _btnUp?.SetDisabledState(_scrollRowOffset <= 0);
        _btnDown?.SetDisabledState(_scrollRowOffset >= maxScrollRows);
    }

    // ========================================================================
    // 解析当前选中
    // ========================================================================
    private FaBaoLingBaoItemDto? ResolveSelectedItem()
    {
        // Looks up the item the selection points to without changing the selection. It checks a
        // filled, unlocked selected equip slot first, then an owned item with _selectedUid, then
        // an equipped entry (possibly synthesized) with that uid. Returns null when no slot is
        // selected and _selectedUid is 0 or matches nothing.
        var owned    = ActiveOwnedItems;
        var equipped = ActiveEquippedItemsByUiSlot;
        if (_selectedEquipSlot >= 0
            && _selectedEquipSlot < ActiveUnlockedEquipSlots
            && equipped[_selectedEquipSlot] != null)
        {
            return equipped[_selectedEquipSlot];
        }
        if (_selectedUid > 0)
        {
            return owned.FirstOrDefault(x => x.Uid == _selectedUid)
                   ?? equipped.FirstOrDefault(x => x != null && x.Uid == _selectedUid);
        }
        return null;
    }

    // ========================================================================
    // Tooltip
    // ========================================================================
    private ItemTooltipFactory.TooltipContent BuildItemTooltip(FaBaoLingBaoItemDto item)
    {
        // Builds tooltip lines in a fixed order and joins them with newlines. LingBao items show a
        // per-action bonus line instead of aura and replenish cost. The tier line appears only for
        // non-LingBao items with Tier above 0, and the next-cultivate cost only below max level.
        var lines = new List<string>();
        string typeText = item.IsLingBao ? "灵宝（独立灵宝槽位）" : (item.IsPassive ? "被动法宝" : "主动法宝");
        lines.Add(OfficialSkinPresets.WrapColor(0x4DA6FF, "类型：" + typeText, "#D"));

        if (item.Tier > 0 && !item.IsLingBao)
            lines.Add($"品阶：{item.Tier} 级法宝");

        string realmLabel = !string.IsNullOrWhiteSpace(item.RealmName) ? item.RealmName : $"境界 {item.Realm}";
        lines.Add($"层数：{item.Level}/{Math.Max(1, item.MaxLevel)}（{realmLabel}）");
        if (item.IsLingBao)
        {
            lines.Add(OfficialSkinPresets.WrapColor(0xFFD966, $"战中灵元：每 {8} 次行动 +1 点", "#D"));
        }
        else
        {
            lines.Add($"灵气：{item.Aura}/{Math.Max(item.Aura, item.MaxAura)}");
            if (item.ReplenishSilverPerAura > 0)
            {
                lines.Add("补充消耗：" + ClassicColorRules.MoneyText(item.ReplenishSilverPerAura) + "/点灵气");
            }
        }
        if (!string.IsNullOrWhiteSpace(item.PassiveStatSummary))
            lines.Add(OfficialSkinPresets.WrapColor(0x0E7A2B, "属性加成：" + item.PassiveStatSummary, "#D"));
        if (item.RequiredCharLevel > 0)
            lines.Add($"佩戴要求：角色等级 ≥ {item.RequiredCharLevel}");
        if (!string.IsNullOrWhiteSpace(item.SchoolLimit))
            lines.Add("门派限制：" + item.SchoolLimit);
        if (item.Level < Math.Max(1, item.MaxLevel))
            lines.Add($"下次修炼：{item.UpgradeExpCost} 经验 + {ClassicColorRules.MoneyText(item.UpgradeSilverCost)}");
        if (!string.IsNullOrWhiteSpace(item.Desc)) lines.Add(item.Desc);
        if (item.IsEquipped)
            lines.Add(OfficialSkinPresets.WrapColor(0x0E7A2B, $"已佩戴于{(item.IsLingBao ? "灵宝" : "法宝")}第 {Math.Max(1, item.EquippedSlot)} 格", "#D"));

        return new ItemTooltipFactory.TooltipContent
        {
            Title = item.Name,
            Icon  = FaBaoLingBaoNetClient.ResolveIconLarge(item.ItemId, item.Name),
            Body  = string.Join("\n", lines),
            Id    = item.ItemId,
            Uid   = item.Uid,
            DetailOnE = true,
            IconSize = 120
        };
    }

    // ========================================================================
    // 事件处理
    // ========================================================================
    private void OnTabSelected(int tabIndex)
    {
        // Same clamp and reset as OpenOnTab, but no sync is requested. The snapshot already holds
        // both tabs' items, and ActiveOwnedItems only filters it.
        int clamped = Math.Clamp(tabIndex, TAB_FABAO, TAB_LINGBAO);
        if (_activeTab == clamped) return;
        _activeTab = clamped;
        _selectedUid = 0;
        _selectedEquipSlot = -1;
        _scrollRowOffset = 0;
        Refresh();
    }

    private void OnTujianClicked()
    {
        UIManager.Instance?.ToggleWindow(23);
    }

    /// <summary>
    /// Handles presses on 0-based column slot slotIndex; locked or empty slots ignore them.
    /// Left-click selects through the slot. Right-click selects and immediately unequips through
    /// OnTakeOffSlotClicked, which re-checks the slot.
    /// </summary>
    private void OnEquippedSlotGuiInput(InputEvent ev, int slotIndex)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        if (slotIndex < 0 || slotIndex >= ActiveUnlockedEquipSlots) return;
        var equipped = ActiveEquippedItemsByUiSlot;
        var item = equipped[slotIndex];
        if (item == null) return;

        if (mb.ButtonIndex == MouseButton.Left)
        {
            _selectedEquipSlot = slotIndex;
            _selectedUid       = item.Uid;
            Refresh();
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            _selectedEquipSlot = slotIndex;
            _selectedUid       = item.Uid;
            OnTakeOffSlotClicked(slotIndex);
        }
    }

    private void OnOwnedSlotGuiInput(InputEvent ev, int visibleIdx)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;

        // Wheel presses scroll one row, and AcceptEvent marks the event handled so it is not
        // processed again further up the tree.
        if (mb.ButtonIndex == MouseButton.WheelUp)
        {
            ScrollRows(-1);
            _ownedSlots[visibleIdx].Slot?.AcceptEvent();
            return;
        }
        if (mb.ButtonIndex == MouseButton.WheelDown)
        {
            ScrollRows(+1);
            _ownedSlots[visibleIdx].Slot?.AcceptEvent();
            return;
        }

        // Other buttons map the visible cell to an owned index and ignore empty cells past the
        // end. Right-click on a worn item unequips it from its EquippedSlot; on any other item it
        // starts equipping.
        int realIdx = _scrollRowOffset * GRID_COLS + visibleIdx;
        var owned = ActiveOwnedItems;
        if (realIdx < 0 || realIdx >= owned.Count) return;
        var item = owned[realIdx];

        if (mb.ButtonIndex == MouseButton.Left)
        {
            _selectedEquipSlot = -1;
            _selectedUid       = item.Uid;
            Refresh();
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            _selectedEquipSlot = -1;
            _selectedUid       = item.Uid;
            if (item.IsEquipped && item.EquippedSlot > 0)
                _ = ExecuteUnequipAsync(item.EquippedSlot, item.IsLingBao, item.Uid);
            else
                BeginEquipItem(item);
        }
    }

    private void OnGridAreaGuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
        if (mb.ButtonIndex == MouseButton.WheelUp)   { ScrollRows(-1); return; }
        if (mb.ButtonIndex == MouseButton.WheelDown) { ScrollRows(+1); return; }
    }

    /// <summary>
    /// Converts the bar ratio to a row offset by rounding ratio × maxRows. For example, ratio 0.6
    /// with 3 scrollable rows gives round(1.8) = 2. Only the grid and the scrollbar are repainted.
    /// </summary>
    private void OnScrollRatioChanged(float ratio)
    {
        int totalItems = ActiveOwnedItems.Count;
        int totalRows  = Math.Max(GRID_ROWS, (totalItems + GRID_COLS - 1) / GRID_COLS);
        int maxRows    = Math.Max(0, totalRows - GRID_ROWS);
        int newOffset  = maxRows > 0 ? Mathf.RoundToInt(ratio * maxRows) : 0;
        if (newOffset == _scrollRowOffset) return;

        _scrollRowOffset = newOffset;
        RenderOwnedGrid();
        UpdateScrollbarMetrics();
    }

    /// <summary>
    /// Moves by whole rows within 0..maxRows, using the same row math as UpdateScrollbarMetrics. A
    /// move that clamps back to the current offset does nothing.
    /// </summary>
    private void ScrollRows(int deltaRows)
    {
        int totalItems = ActiveOwnedItems.Count;
        int totalRows  = Math.Max(GRID_ROWS, (totalItems + GRID_COLS - 1) / GRID_COLS);
        int maxRows    = Math.Max(0, totalRows - GRID_ROWS);
        int newOffset  = Math.Clamp(_scrollRowOffset + deltaRows, 0, maxRows);
        if (newOffset == _scrollRowOffset) return;

        _scrollRowOffset = newOffset;
        RenderOwnedGrid();
        UpdateScrollbarMetrics();
    }

    /// <summary>
    /// Converts the 0-based column index into the 1-based slot number passed to the unequip
    /// request.
    /// </summary>
    private void OnTakeOffSlotClicked(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= ActiveUnlockedEquipSlots) return;
        var item = ActiveEquippedItemsByUiSlot[slotIndex];
        if (item == null) return;
        _ = ExecuteUnequipAsync(slotIndex + 1, item.IsLingBao, item.Uid);
    }

    /// <summary>
    /// The same button equips or unequips, depending on whether the selected item is worn in a
    /// positive EquippedSlot.
    /// </summary>
    private void OnUseOrTakeOffClicked()
    {
        var item = ResolveSelectedItem();
        if (item == null) return;
        if (item.IsEquipped && item.EquippedSlot > 0)
        {
            _ = ExecuteUnequipAsync(item.EquippedSlot, item.IsLingBao, item.Uid);
        }
        else
        {
            BeginEquipItem(item);
        }
    }

    /// <summary>
    /// Chooses the target slot. Items from the other tab are refused with a toast. A LingBao always
    /// goes to slot 1. A FaBao takes the first empty slot of the four; when all four are filled, a
    /// modal lists each slot with its current item, and the 0-based pick is turned into a 1-based
    /// slot.
    /// </summary>
    private void BeginEquipItem(FaBaoLingBaoItemDto item)
    {
        // Returning here while an action runs also keeps the replacement modal from opening.
        if (_actionInFlight) return;
        if (item.IsLingBao != IsLingBaoTab)
        {
            ToastManager.Instance?.ShowToast("操作受限",
                item.IsLingBao ? "请切换至灵宝页签佩戴" : "请切换至法宝页签佩戴",
                2.0f, 0.4f, true);
            return;
        }

        if (item.IsLingBao)
        {
            _ = ExecuteEquipAsync(item, 1);
            return;
        }

        var equipped = ActiveEquippedItemsByUiSlot;
        for (int i = 0; i < EQUIP_SLOT_COUNT; i++)
        {
            if (equipped[i] == null)
            {
                _ = ExecuteEquipAsync(item, i + 1);
                return;
            }
        }

        var labels = new List<string>(EQUIP_SLOT_COUNT);
        for (int i = 0; i < EQUIP_SLOT_COUNT; i++)
        {
            int slot = i + 1;
            string cur = equipped[i]?.Name ?? "空";
            labels.Add($"第 {slot} 格（当前：{cur}）");
        }
        OfficialModalHelper.ShowSelect(
            $"法宝槽已满 · 为「{item.Name}」选替换格",
            labels,
            (pickedIdx) =>
            {
                if (pickedIdx >= 0 && pickedIdx < EQUIP_SLOT_COUNT)
                {
                    _ = ExecuteEquipAsync(item, pickedIdx + 1);
                }
            });
    }

    private void OnCultivateClicked()
    {
        var item = ResolveSelectedItem();
        if (item == null) return;
        _ = ExecuteCultivateAsync(item);
    }

    /// <summary>
    /// Requests exactly the missing amount; for example, Aura 30 of MaxAura 100 asks for 70.
    /// LingBao items and items with MaxAura of 0 or less are ignored.
    /// </summary>
    private void OnReplenishAuraClicked()
    {
        var item = ResolveSelectedItem();
        if (item == null || item.IsLingBao || item.MaxAura <= 0) return;
        int needed = item.MaxAura - item.Aura;
        if (needed <= 0)
        {
            ToastManager.Instance?.ShowToast("法宝", $"「{item.Name}」灵气已满",
                2.0f, 0.4f, true);
            return;
        }
        _ = ExecuteReplenishAuraAsync(item, needed);
    }

    // ========================================================================
    // 网络
    // ========================================================================
    private void RequestSyncList(bool force)
    {
        // Starts a list sync, or queues a forced one when a fetch or action is already running. A
        // non-forced request for the character already being fetched is dropped, since that fetch
        // covers it.
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree()) return;
        long charId = ResolveActiveCharacterId();
        if (charId <= 0) return;
        if (_fetchInFlight || _actionInFlight)
        {
            if (force || _inFlightSyncCharId != charId)
            {
                _pendingForceSync = true;
            }
            // 角色已变更且当前请求仍在飞行：作废旧序号，避免旧结果把 _snapshot 写回。
            if (_fetchInFlight && _inFlightSyncCharId != charId)
            {
                _syncRequestSeq++;
            }
            return;
        }
        _ = SyncListAsync(force);
    }

    /// <summary>
    /// Called from each request's finally block. The queued forced sync starts once no fetch or
    /// action remains. If the panel is hidden or has no character, the queue is cleared instead of
    /// kept.
    /// </summary>
    private void FlushPendingSyncIfReady()
    {
        if (!_pendingForceSync) return;
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree())
        {
            _pendingForceSync = false;
            return;
        }
        if (_fetchInFlight || _actionInFlight) return;
        if (ResolveActiveCharacterId() <= 0)
        {
            _pendingForceSync = false;
            return;
        }

        _pendingForceSync = false;
        _ = SyncListAsync(force: true);
    }

    /// <summary>
    /// Takes a new sequence number and records the character before awaiting; the Refresh that
    /// follows shows the syncing state and disables actions. After the await, the reply is ignored
    /// if the panel was freed, the sequence moved, the active character changed, or the snapshot
    /// names another character. A failed reply keeps the old snapshot and updates the hint only
    /// when a message is present.
    /// </summary>
    private async Task SyncListAsync(bool force)
    {
        long charId = ResolveActiveCharacterId();
        if (charId <= 0 || _fetchInFlight) return;

        int mySeq = ++_syncRequestSeq;
        _inFlightSyncCharId = charId;
        _fetchInFlight = true;
        // Inventory changes reported before this point are covered by this fetch, so their dirty
        // mark is cleared.
        _inventoryDirty = false;
        Refresh();

        try
        {
            var result = await FaBaoLingBaoNetClient.GetListAsync(charId, force);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            long curCharId = ResolveActiveCharacterId();
            if (mySeq != _syncRequestSeq
                || curCharId != charId
                || (result.Snapshot != null && result.Snapshot.CharacterId != curCharId))
            {
                return;
            }

            if (result.Success && result.Snapshot != null)
            {
                _snapshot = result.Snapshot;
                _statusHint = null;
            }
            else if (!string.IsNullOrWhiteSpace(result.Message))
            {
                _statusHint = result.Message;
            }
        }
        finally
        {
            _fetchInFlight = false;
            _inFlightSyncCharId = 0;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
                FlushPendingSyncIfReady();
            }
            else
            {
                // A freed panel cannot run the queued sync, so the queue is discarded.
                _pendingForceSync = false;
            }
        }
    }

    /// <summary>
    /// Sends the equip request for the item's uid into 1-based targetSlot. Replies for a character
    /// that is no longer active are ignored. On success the snapshot is replaced and the item stays
    /// selected by uid. On failure a toast shows the server message and the snapshot is left alone.
    /// </summary>
    private async Task ExecuteEquipAsync(FaBaoLingBaoItemDto item, int targetSlot)
    {
        long charId = ResolveActiveCharacterId();
        if (charId <= 0 || _actionInFlight) return;

        _actionInFlight = true;
        Refresh();
        try
        {
            var result = await FaBaoLingBaoNetClient.EquipAsync(charId, item.Uid, targetSlot, item.IsLingBao);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            long curCharId = ResolveActiveCharacterId();
            if (curCharId != charId
                || (result.Snapshot != null && result.Snapshot.CharacterId != curCharId))
            {
                return;
            }

            if (result.Success && result.Snapshot != null)
            {
                _snapshot = result.Snapshot;
                _selectedUid = item.Uid;
                _selectedEquipSlot = -1;
                ToastManager.Instance?.ShowToast(
                    item.IsLingBao ? "灵宝佩戴" : "法宝佩戴",
                    $"已将「{item.Name}」佩戴至第 {targetSlot} 格",
                    2.0f, 0.4f, true);
            }
            else
            {
                ToastManager.Instance?.ShowToast(
                    item.IsLingBao ? "灵宝佩戴失败" : "法宝佩戴失败",
                    result.Message, 2.0f, 0.4f, true);
            }
        }
        finally
        {
            _actionInFlight = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
                FlushPendingSyncIfReady();
            }
        }
    }

    /// <summary>
    /// Counterpart of ExecuteEquipAsync for the item in 1-based slot. On success the uid stays
    /// selected with _selectedEquipSlot cleared, so the selection follows the item into the grid if
    /// the new snapshot lists it there.
    /// </summary>
    private async Task ExecuteUnequipAsync(int slot, bool isLingBao, long uid)
    {
        long charId = ResolveActiveCharacterId();
        if (charId <= 0 || _actionInFlight) return;

        _actionInFlight = true;
        Refresh();
        try
        {
            var result = await FaBaoLingBaoNetClient.UnequipAsync(charId, slot, isLingBao, uid);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            long curCharId = ResolveActiveCharacterId();
            if (curCharId != charId
                || (result.Snapshot != null && result.Snapshot.CharacterId != curCharId))
            {
                return;
            }

            if (result.Success && result.Snapshot != null)
            {
                _snapshot = result.Snapshot;
                _selectedEquipSlot = -1;
                _selectedUid = uid;
                ToastManager.Instance?.ShowToast(
                    isLingBao ? "灵宝卸下" : "法宝卸下",
                    $"已卸下第 {slot} 格",
                    2.0f, 0.4f, true);
            }
            else
            {
                ToastManager.Instance?.ShowToast(
                    isLingBao ? "灵宝卸下失败" : "法宝卸下失败",
                    result.Message, 2.0f, 0.4f, true);
            }
        }
        finally
        {
            _actionInFlight = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
                FlushPendingSyncIfReady();
            }
        }
    }

    /// <summary>
    /// Returns the stored id when character, uid and level all match the stored values. Otherwise
    /// it stores a new Guid in N format under the new keys. ExecuteCultivateAsync clears the stored
    /// id after any reply that is not a transport error, so an id is reused only when the same item
    /// is retried at the same level after a transport error.
    /// </summary>
    private string ResolveCultivateOperationId(long charId, FaBaoLingBaoItemDto item)
    {
        if (!string.IsNullOrEmpty(_pendingCultivateOpId)
            && _pendingCultivateCharId == charId
            && _pendingCultivateUid == item.Uid
            && _pendingCultivateLevel == item.Level)
        {
            return _pendingCultivateOpId;
        }

        _pendingCultivateCharId = charId;
        _pendingCultivateUid = item.Uid;
        _pendingCultivateLevel = item.Level;
        _pendingCultivateOpId = Guid.NewGuid().ToString("N");
        return _pendingCultivateOpId;
    }

    /// <summary>
    /// Called on close, on character reset, and after any cultivate reply that is not a transport
    /// error.
    /// </summary>
    private void ClearPendingCultivateOp()
    {
        _pendingCultivateCharId = 0;
        _pendingCultivateUid = 0;
        _pendingCultivateLevel = 0;
        _pendingCultivateOpId = null;
    }

    /// <summary>
    /// Requests one level of cultivation, sending the level the item had when clicked along with
    /// the operation id.
    /// </summary>
    private async Task ExecuteCultivateAsync(FaBaoLingBaoItemDto item)
    {
        long charId = ResolveActiveCharacterId();
        if (charId <= 0 || _actionInFlight) return;

        int requiredCurrentLevel = item.Level;
        string operationId = ResolveCultivateOperationId(charId, item);
        _actionInFlight = true;
        Refresh();
        try
        {
            var result = await FaBaoLingBaoNetClient.CultivateAsync(charId, item.Uid, 1, operationId, requiredCurrentLevel);
            // The pending id is cleared before the validity check below, so it is forgotten even
            // if the panel has been freed.
            if (!result.IsTransportError)
            {
                ClearPendingCultivateOp();
            }
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            long curCharId = ResolveActiveCharacterId();
            if (curCharId != charId
                || (result.Snapshot != null && result.Snapshot.CharacterId != curCharId))
            {
                return;
            }

            if (result.Success && result.Snapshot != null)
            {
                _snapshot = result.Snapshot;
                // NewLevel falls back to the clicked level when the reply omits it. Each cost part
                // appears only when above zero, and parts are joined with a separator. With
                // neither part, the message has no cost suffix.
                int newLevel = result.NewLevel ?? item.Level;
                string expText = (result.ExpSpent ?? 0) > 0 ? $"消耗 {result.ExpSpent} 经验" : string.Empty;
                string silverText = (result.SilverSpent ?? 0) > 0 ? $"消耗 {ClassicColorRules.MoneyText(result.SilverSpent!.Value)}" : string.Empty;
                string costText = string.Join("，", new[] { expText, silverText }.Where(s => !string.IsNullOrEmpty(s)));
                string msg = string.IsNullOrEmpty(costText)
                    ? $"「{item.Name}」修炼至第 {newLevel} 层"
                    : $"「{item.Name}」修炼至第 {newLevel} 层（{costText}）";
                ToastManager.Instance?.ShowToast(
                    item.IsLingBao ? "灵宝修炼" : "法宝修炼",
                    msg, 2.0f, 0.4f, true);
            }
            else
            {
                ToastManager.Instance?.ShowToast(
                    item.IsLingBao ? "灵宝修炼失败" : "法宝修炼失败",
                    result.Message, 2.0f, 0.4f, true);
            }
        }
        finally
        {
            _actionInFlight = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
                FlushPendingSyncIfReady();
            }
        }
    }

    /// <summary>
    /// Sends the requested amount. The toast shows AuraGained from the reply when present, else the
    /// requested amount, and adds the silver cost only when above zero.
    /// </summary>
    private async Task ExecuteReplenishAuraAsync(FaBaoLingBaoItemDto item, int amount)
    {
        long charId = ResolveActiveCharacterId();
        if (charId <= 0 || _actionInFlight) return;

        _actionInFlight = true;
        Refresh();
        try
        {
            var result = await FaBaoLingBaoNetClient.ReplenishAuraAsync(charId, item.Uid, amount);
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            long curCharId = ResolveActiveCharacterId();
            if (curCharId != charId
                || (result.Snapshot != null && result.Snapshot.CharacterId != curCharId))
            {
                return;
            }

            if (result.Success && result.Snapshot != null)
            {
                _snapshot = result.Snapshot;
                int gained = result.AuraGained ?? amount;
                long silverSpent = result.SilverSpent ?? 0;
                string silverText = silverSpent > 0 ? $"（消耗 {ClassicColorRules.MoneyText(silverSpent)}）" : string.Empty;
                ToastManager.Instance?.ShowToast(
                    "补充灵气",
                    $"「{item.Name}」灵气 +{gained}{silverText}",
                    2.0f, 0.4f, true);
            }
            else
            {
                ToastManager.Instance?.ShowToast(
                    "补充灵气失败",
                    result.Message, 2.0f, 0.4f, true);
            }
        }
        finally
        {
            _actionInFlight = false;
            if (GodotObject.IsInstanceValid(this))
            {
                Refresh();
                FlushPendingSyncIfReady();
            }
        }
    }

    // ========================================================================
    // 工具
    // ========================================================================
    private static string FormatCompactExp(long exp)
    {
        // Values of at least 10^8 or 10^4 are divided by that unit and printed with one decimal
        // and the matching unit suffix; smaller values print unchanged. Example: 25000 becomes 2.5
        // with the 10^4 suffix, while 9999 stays 9999.
        if (exp >= 100000000) return $"{exp / 100000000.0:F1}亿经验";
        if (exp >= 10000) return $"{exp / 10000.0:F1}万经验";
        return $"{exp}经验";
    }

    /// <summary>
    /// Picks the party leader when its id is set and found in the character list, else the first
    /// character flagged IsActive, else the first character. Returns 0 when there is no store or no
    /// characters; callers treat values of 0 or below as no character.
    /// </summary>
    private static long ResolveActiveCharacterId()
    {
        var store = ClientStore.Instance;
        if (store == null || store.Characters.Count == 0) return 0;

        long leaderId = store.PartyLayout?.LeaderCharacterId ?? 0;
        if (leaderId > 0)
        {
            var leader = store.Characters.FirstOrDefault(c => c.Id == leaderId);
            if (leader != null) return leader.Id;
        }
        return (store.Characters.FirstOrDefault(c => c.IsActive) ?? store.Characters[0]).Id;
    }

    /// <summary>
    /// Per-slot bundle of the slot node and its optional overlay children. Any field may be null
    /// when the scene lacks that node, and the render code checks each one before use.
    /// </summary>
    private sealed class SlotChrome
    {
        public OfficialItemSlot? Slot;
        public OfficialRichText? CntLabel;
        public CanvasItem? LockBg;
        public CanvasItem? LockCenter;
        public OfficialButton? TakeOffButton;
    }
}
