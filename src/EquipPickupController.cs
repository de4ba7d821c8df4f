/*
 * Lets the player carry one item on the cursor between bag, storage, worn equipment, the vault's
 * memory and soul-jade regions, and equipment rack slots, then sends the matching server request.
 * A Pick method records the source in _kind and copies the source slot's uid, item id and count
 * from ClientStore into the matching _picked* group. While something is held, _Process moves the
 * ghost with the mouse. An OnTarget* handler or a sale then builds a request from that snapshot
 * plus a fresh lookup of the target, fires it without awaiting, and clears the held state.
 * Right-click cancels; a new pick is refused until the current one is dropped or cancelled.
 */
using Godot;
using System;
using DORSAREN;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 装备实拿控制器<br/>
/// 左键拿起背包、仓库、穿戴、轮回仓库或装备方案中的物品 → 光标带走幻影 → 落点派发：<br/>
/// · 背包格 → 移动 / 卸下 / 取回<br/>
/// · 部件格 → 穿戴<br/>
/// · 仓库格 / 记忆格 / 装备方案格 → 存入或交换<br/>
/// · 出售 → 用户确认后出售（Shift+S 直接出售）<br/>
/// 右键放回原位。请求带拿起时的快照，由服务器校验。
/// </summary>
public partial class EquipPickupController : CanvasLayer
{
    /// <summary>
    /// Source of the held item. None means nothing is held; Active and every drop handler branch on
    /// this value.
    /// </summary>
    private enum Kind { None, Bag, Worn, Storage, Vault, Rack }

    /// <summary>
    /// Singleton handle set in _Ready; a second instance frees itself there, and _ExitTree clears
    /// the handle.
    /// </summary>
    public static EquipPickupController Instance { get; private set; }

    /// <summary>
    /// Raised by each successful Pick method, by Cancel and by ClearStateAfterDrop, so slot UIs can
    /// redraw their picked highlight.
    /// </summary>
    [Signal]
    public delegate void PickupChangedEventHandler();

    /// <summary>当前拿起来源；拿起、放下或取消时 emit PickupChanged。</summary>
    private Kind _kind = Kind.None;
    /// <summary>
    /// Source page for Bag and Storage picks. Cancel does not reset it, so read it only together
    /// with _kind.
    /// </summary>
    private int _page;
    /// <summary>
    /// Source slot index for Bag and Storage; PickVault stores the vault index here as well.
    /// </summary>
    private int _slot;
    // Worn 来源：装备正穿的部位编号。
    private int _equipSlot;
    // 轮回仓库来源：1=记忆栏 2=魂玉仓（0=普通背包）。
    private int _vaultRegion;
    // 装备方案来源：方案编号与部位。
    private int _rackSet;
    /// <summary>
    /// Part of the held item. PickWorn sets it to the equip slot number, and OnTargetRackSlot and
    /// OnTargetWornSlot reject targets whose part differs.
    /// </summary>
    private int _part;
    /// <summary>
    /// Set only by PickBag and cleared by Cancel and ClearStateAfterDrop. It blocks memory deposit,
    /// storage deposit and sale.
    /// </summary>
    private bool _isQuestItem;
    /// <summary>
    /// Snapshot groups, one per source. Each Pick method fills its own group and nulls the rest, so
    /// drop handlers read the group that matches _kind.
    /// </summary>
    private long? _pickedBagUid;
    private int? _pickedBagItemId;
    private int? _pickedBagCount;
    private long? _pickedStorageUid;
    private int? _pickedStorageItemId;
    private int? _pickedStorageCount;
    private long? _pickedRackUid;
    private int? _pickedRackItemId;
    /// <summary>
    /// Id of the leader at pick time for a worn pick. Zero means no worn source, and drop handlers
    /// cancel when it is not positive.
    /// </summary>
    private long _pickedWornCharId;
    private long? _pickedWornUid;
    private int? _pickedWornItemId;
    // 拿起轮回仓库物品的CAS快照
    private long? _pickedVaultEntryId;
    private int? _pickedVaultItemId;
    private int? _pickedVaultCount;
    /// <summary>拿起物品的名称；亦用作外部 UI drop 的来源描述。</summary>
    private string _name = "";

    /// <summary>
    /// True from a successful pick until Cancel or a drop resets _kind.
    /// </summary>
    public bool Active => _kind != Kind.None;

    /// <summary>
    /// Two ghost nodes: an icon and a fallback letter label. ShowGhost makes one of them visible at
    /// a time.
    /// </summary>
    private TextureRect _ghostTex;
    private Label _ghostLbl;
    /// <summary>
    /// Ghost edge in pixels. _Process offsets by 22, which is half of this, so the cursor sits at
    /// the ghost's centre.
    /// </summary>
    private const int GHOST_SZ = 44;

    /// <summary>队长角色 id（活跃角色表第一位）。</summary>
    private static long LeaderId =>
        ClientStore.Instance?.Characters is { Count: > 0 } chars ? chars[0].Id : 0;

    // === 暴露给槽点击入口（仅做拿起/落点判定，执行仍在控制器）===
    public bool IsBagSlotPicked(int page, int slot) => _kind == Kind.Bag && _page == page && _slot == slot;
    public bool IsWornPicked(int equipSlot) => _kind == Kind.Worn && _equipSlot == equipSlot;
    public bool IsStorageSlotPicked(int page, int slot) => _kind == Kind.Storage && _page == page && _slot == slot;
    public bool IsVaultSlotPicked(int region, int idx) => _kind == Kind.Vault && _vaultRegion == region && _slot == idx;

    /// <summary>
    /// 若光标当前拿着背包物品，返回其来源格、部位和名称。
    /// </summary>
    public bool TryGetBagPickup(out int page, out int slot, out int part, out string name)
    {
        // The out values are filled even when no bag item is held, so callers must check the
        // return value before using them.
        page = _page; slot = _slot; part = _part; name = _name;
        return Active && _kind == Kind.Bag;
    }

    /// <summary>
    /// 带背包 UID/物品 id 快照的拿起查询。
    /// 外部 drop 编排使用此版本构建 DTO。
    /// </summary>
    public bool TryGetBagPickup(out int page, out int slot, out int part, out string name,
                                out long? uid, out int? itemId)
    {
        // uid and itemId are the snapshot taken by PickBag. They are null after a pick from any
        // other source.
        page = _page; slot = _slot; part = _part; name = _name;
        uid = _pickedBagUid;
        itemId = _pickedBagItemId;
        return Active && _kind == Kind.Bag;
    }

    /// <summary>
    /// 外部 UI 已完成读取和 DTO 构建后，调用此方法消费 pending state（清幽灵、重置 _kind）。
    /// 不发送任何请求。
    /// </summary>
    public void ConsumeExternalDrop()
    {
        // Resets the held state the same way a completed drop does, including the PickupChanged
        // signal, but plays no sound and sends nothing.
        ClearStateAfterDrop();
    }

    public override void _Ready()
    {
        // Keeps a single live controller: a duplicate node removes itself and leaves Instance
        // unchanged.
        if (Instance != null && Instance != this)
        {
            QueueFree();
            return;
        }
        Instance = this;
        // A CanvasLayer with a higher layer number draws above lower ones, so the ghost renders
        // over the inventory panels.
        Layer = 240;
        BuildGhost();
        // Using unhandled input means right-click and Shift+S reach this node only after GUI
        // controls have not consumed them.
        SetProcessUnhandledInput(true);
        GameLog.D("[EquipPickup] _Ready · 真背包拿起控制器就位");
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public override void _Process(double delta)
    {
        // Worked case: with the mouse at (100, 50), the visible ghost is placed at (78, 28) and
        // spans to (122, 72).
        if (!Active) return;
        var m = GetViewport().GetMousePosition();
        var node = _ghostTex.Visible ? _ghostTex : (Control)_ghostLbl;
        node.Position = new Vector2(m.X - 22, m.Y - 22);
    }

    /// <summary>拿起真背包物品（主背包或副背包均可）。
    /// UID/ItemId/ItemCount 快照取自 ClientStore；服务器 CAS 校验。</summary>
    public void PickBag(int page, int slot, string name, int part, bool isQuestItem = false)
    {
        // A second pick while holding is ignored, so the existing snapshot stays intact.
        if (Active) return;

        // 从 ClientStore 读取 CAS 快照
        long? uid = null; int? itemId = null; int? itemCount = null;
        var _inv = ClientStore.Instance?.Inventory;
        if (_inv != null)
        {
            // Linear scan for the first entry at this page and slot with a positive item id and
            // count. Its uid, id and count become the expected values the server compares against.
            for (int i = 0; i < _inv.Count; i++)
            {
                var s = _inv[i];
                if (s.PageIndex == page && s.SlotIndex == slot
                    && s.ItemId > 0 && s.ItemCount > 0)
                {
                    uid = s.Uid; itemId = s.ItemId; itemCount = s.ItemCount;
                    break;
                }
            }
        }
        // 空格阻断拿起
        if (uid is null || itemId is null || itemCount is null || itemCount <= 0)
        {
            GameLog.D($"[EquipPickup] PickBag aborted: ({page},{slot}) missing or empty in ClientStore");
            return;
        }

        _kind = Kind.Bag;
        _page = page; _slot = slot; _part = part; _name = name;
        // Quest status comes from the caller's flag, or else from the GameData entry for the same
        // name.
        _isQuestItem = isQuestItem || IsQuestItemByName(name);
        _pickedBagUid = uid;
        _pickedBagItemId = itemId;
        _pickedBagCount = itemCount;
        // Clearing the other groups keeps a stale storage, rack, worn or vault snapshot from
        // leaking into a later request.
        _pickedStorageUid = null;
        _pickedStorageItemId = null;
        _pickedStorageCount = null;
        _pickedRackUid = null;
        _pickedRackItemId = null;
        _pickedWornCharId = 0;
        _pickedWornUid = null;
        _pickedWornItemId = null;
        _pickedVaultEntryId = null;
        _pickedVaultItemId = null;
        _pickedVaultCount = null;
        ShowGhost(name);
        SfxManager.Instance?.Play("拿起");
        EmitSignal(SignalName.PickupChanged);
        GameLog.D($"[EquipPickup] PickBag ({page},{slot}) {name} part={part} uid={_pickedBagUid} itemId={_pickedBagItemId} count={_pickedBagCount} quest={_isQuestItem}");
    }

    /// <summary>Return true when the item name matches a quest item in GameData.</summary>
    private static bool IsQuestItemByName(string name)
    {
        // Returns false when the name is empty or GameData is not loaded, so the item is treated
        // as an ordinary item.
        if (string.IsNullOrEmpty(name) || GameData.Instance == null) return false;
        if (GameData.Instance.TryGetItem(name, out var item))
            return item.IsQuestItem;
        return false;
    }

    /// <summary>只从当前 ClientStore 快照查找装备方案 slot；未知 set/part 交给服务器判定。</summary>
    private static bool TryLookupRackSlot(int set, int part, out long? uid, out int? itemId)
    {
        // Returns the first rack entry with matching set and part and a positive item id. It
        // returns false when the slot is empty or the rack data is not loaded.
        uid = null;
        itemId = null;
        var slots = ClientStore.Instance?.EquipmentRacks?.Slots;
        if (slots == null) return false;
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (slot.SetIndex != set || slot.Part != part || slot.ItemId <= 0) continue;
            uid = slot.Uid;
            itemId = slot.ItemId;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The leader is the first character. A slot counts as present if it appears in either the uid
    /// map or the JSON slot map. The item id is read from "ItemId", then "item_id", then a GameData
    /// lookup of "Name".
    /// </summary>
    private static bool TryLookupLeaderWorn(int equipSlot, out long? wornUid, out int? wornItemId)
    {
        wornUid = null;
        wornItemId = null;
        var chars = ClientStore.Instance?.Characters;
        var leader = chars is { Count: > 0 } ? chars[0] : null;
        if (leader == null || leader.Id <= 0) return false;
        bool present = false;
        if (leader.EquipmentSlotUids != null
            && leader.EquipmentSlotUids.TryGetValue(equipSlot, out long wornUidValue))
        {
            wornUid = wornUidValue;
            present = true;
        }
        if (leader.EquipmentSlots != null
            && leader.EquipmentSlots.TryGetValue(equipSlot, out var wornEl)
            && wornEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            present = true;
            if (wornEl.TryGetProperty("ItemId", out var itemEl) && itemEl.TryGetInt32(out int iid) && iid > 0)
                wornItemId = iid;
            else if (wornEl.TryGetProperty("item_id", out var snakeItemEl) && snakeItemEl.TryGetInt32(out int snakeIid) && snakeIid > 0)
                wornItemId = snakeIid;
            else if (wornEl.TryGetProperty("Name", out var nameEl)
                     && nameEl.ValueKind == System.Text.Json.JsonValueKind.String
                     && GameData.Instance != null
                     && GameData.Instance.TryGetItem(nameEl.GetString() ?? "", out var worn)
                     && worn.Id > 0)
                wornItemId = worn.Id;
            // When the JSON slot exists but the uid map has no entry, the uid becomes 0 rather
            // than null. Worked case: a slot {"Name": ...} with no uid entry returns true with uid
            // 0 and the id from GameData.
            if (wornUid == null) wornUid = 0;
        }
        return present;
    }

    /// <summary>
    /// Rack picks are identified by set index and part, and they reuse _part instead of _slot.
    /// </summary>
    public bool IsRackSlotPicked(int set, int part) => _kind == Kind.Rack && _rackSet == set && _part == part;

    /// <summary>拿起装备方案 slot。</summary>
    public void PickRack(int set, int part, string name, long? rackUid = null, int? rackItemId = null)
    {
        if (Active) return;
        // The store lookup runs only when the caller passes neither value. If one value is
        // supplied, the other may stay null in the snapshot.
        if (rackUid == null && rackItemId == null && !TryLookupRackSlot(set, part, out rackUid, out rackItemId))
        {
            GameLog.D($"[EquipPickup] PickRack aborted: set={set} part={part} missing or empty in ClientStore");
            return;
        }

        _kind = Kind.Rack;
        _rackSet = set;
        _part = part;
        _name = name;
        _pickedBagUid = null;
        _pickedBagItemId = null;
        _pickedBagCount = null;
        _pickedStorageUid = null;
        _pickedStorageItemId = null;
        _pickedStorageCount = null;
        _pickedRackUid = rackUid;
        _pickedRackItemId = rackItemId;
        _pickedWornCharId = 0;
        _pickedWornUid = null;
        _pickedWornItemId = null;
        _pickedVaultEntryId = null;
        _pickedVaultItemId = null;
        _pickedVaultCount = null;
        ShowGhost(name);
        EmitSignal(SignalName.PickupChanged);
        GameLog.D($"[EquipPickup] rack set={set} part={part} name={name} uid={_pickedRackUid} itemId={_pickedRackItemId}");
    }

    public void OnTargetRackSlot(int set, int part)
    {
        if (!Active) return;
        // The part check runs before the same-slot check. A mismatch only warns, and the item
        // stays on the cursor.
        if (_part != part)
        {
            Feedback.Emit(FeedbackEvent.Warning, "装备方案", "装备与该部位不匹配", null);
            return;
        }
        // Dropping on the rack slot the item came from returns it without a request.
        if (IsRackSlotPicked(set, part)) { Cancel(); return; }

        // Shared request fields. The Worn branch replaces CharacterId with the character captured
        // at pick time.
        var req = new EquipmentRackRequestDto
        {
            SetIndex = set,
            Part = part,
            CharacterId = LeaderId
        };

        // Bag to rack is a "put". The request carries the bag snapshot plus the current rack
        // target contents; ExpectedRackEmpty is true when the lookup finds no item.
        if (_kind == Kind.Bag)
        {
            if (_pickedBagUid == null || _pickedBagItemId == null) { Cancel(); return; }
            req.Operation = "put";
            req.Page = _page; req.Slot = _slot;
            req.ExpectedUid = _pickedBagUid;
            req.ExpectedItemId = _pickedBagItemId;
            if (TryLookupRackSlot(set, part, out var targetUid, out var targetItemId))
            {
                req.ExpectedRackUid = targetUid;
                req.ExpectedRackItemId = targetItemId;
                req.ExpectedRackEmpty = false;
            }
            else req.ExpectedRackEmpty = true;
        }
        else if (_kind == Kind.Worn)
        {
            if (_pickedWornCharId <= 0) { Cancel(); return; }
            req.Operation = "swap_slot";
            req.CharacterId = _pickedWornCharId;
            req.ExpectedUid = _pickedWornUid;
            req.ExpectedItemId = _pickedWornItemId;
            req.ExpectedWornEmpty = false;
            if (TryLookupRackSlot(set, part, out var targetUid, out var targetItemId))
            {
                req.ExpectedRackUid = targetUid;
                req.ExpectedRackItemId = targetItemId;
                req.ExpectedRackEmpty = false;
            }
            else req.ExpectedRackEmpty = true;
        }
        else if (_kind == Kind.Rack)
        {
            if (_pickedRackUid == null && _pickedRackItemId == null) { Cancel(); return; }
            req.Operation = "move";
            req.SetIndex = _rackSet;
            req.TargetSetIndex = set;
            req.ExpectedRackUid = _pickedRackUid;
            req.ExpectedRackItemId = _pickedRackItemId;
            if (TryLookupRackSlot(set, part, out var targetUid, out var targetItemId))
            {
                req.ExpectedTargetRackUid = targetUid;
                req.ExpectedTargetRackItemId = targetItemId;
                req.ExpectedTargetRackEmpty = false;
            }
            else req.ExpectedTargetRackEmpty = true;
        }
        else return;

        // The rack service call is not awaited, and the held state is cleared at once. The view is
        // updated by whatever the service applies later.
        DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IEquipmentRackService>()
            .ExecuteAsync(req);
        ClearStateAfterDrop();
    }

    /// <summary>拿起队长正穿装备。UID 快照用于 CAS，wornItemId 仅作提示。</summary>
    public void PickWorn(int equipSlot, string name)
    {
        if (Active) return;

        // 从 ClientStore 读取 UID 快照
        long? wornUid = null;
        int? wornItemId = null;
        var chars = ClientStore.Instance?.Characters;
        var leader = chars is { Count: > 0 } ? chars[0] : null;
        // The leader is checked here as well as inside TryLookupLeaderWorn because leader.Id is
        // stored below as the owner of the snapshot.
        if (leader == null || leader.Id <= 0)
        {
            GameLog.D($"[EquipPickup] PickWorn aborted: no active leader character for slot={equipSlot}");
            return;
        }
        // An empty equip slot aborts the pick, so a worn pick always has a present slot behind it.
        if (!TryLookupLeaderWorn(equipSlot, out wornUid, out wornItemId))
        {
            GameLog.D($"[EquipPickup] PickWorn aborted: slot={equipSlot} empty in ClientStore");
            return;
        }

        // itemId hint fallback：优先使用 public ID，再尝试名称解析。
        if (wornItemId == null
            && !string.IsNullOrEmpty(name)
            && GameData.Instance != null
            && GameData.Instance.TryGetItem(name, out var itemForIid)
            && itemForIid.Id > 0)
        {
            wornItemId = itemForIid.Id;
        }

        _kind = Kind.Worn;
        _equipSlot = equipSlot;
        // Storing the equip slot as _part lets OnTargetWornSlot and OnTargetRackSlot compare parts
        // the same way for worn and bag sources.
        _part = equipSlot;
        _name = name;
        _pickedBagUid = null;
        _pickedBagItemId = null;
        _pickedBagCount = null;
        _pickedStorageUid = null;
        _pickedStorageItemId = null;
        _pickedStorageCount = null;
        _pickedRackUid = null;
        _pickedRackItemId = null;
        _pickedWornCharId = leader.Id;
        _pickedWornUid = wornUid;
        _pickedWornItemId = wornItemId;
        _pickedVaultEntryId = null;
        _pickedVaultItemId = null;
        _pickedVaultCount = null;
        ShowGhost(name);
        SfxManager.Instance?.Play("拿起");
        EmitSignal(SignalName.PickupChanged);
        GameLog.D($"[EquipPickup] PickWorn char={_pickedWornCharId} part={equipSlot} {name} uid={_pickedWornUid} itemId={_pickedWornItemId}");
    }

    /// <summary>从仓库格拿起物品。UID 快照取自 ClientStore，由服务器校验。</summary>
    public void PickStorage(int page, int slot, string name, int part)
    {
        // Follows the same path as PickBag but scans Storage, and it does not set the quest flag,
        // which stays as the last reset left it.
        if (Active) return;

        // 从 ClientStore 读取 CAS 快照
        long? uid = null; int? itemId = null; int? itemCount = null;
        var _store = ClientStore.Instance?.Storage;
        if (_store != null)
        {
            for (int i = 0; i < _store.Count; i++)
            {
                var s = _store[i];
                if (s.PageIndex == page && s.SlotIndex == slot
                    && s.ItemId > 0 && s.ItemCount > 0)
                {
                    uid = s.Uid; itemId = s.ItemId; itemCount = s.ItemCount;
                    break;
                }
            }
        }
        if (uid is null || itemId is null || itemCount is null || itemCount <= 0)
        {
            GameLog.D($"[EquipPickup] PickStorage aborted: ({page},{slot}) missing or empty in ClientStore");
            return;
        }

        _kind = Kind.Storage;
        _page = page; _slot = slot; _part = part; _name = name;
        _pickedBagUid = null;
        _pickedBagItemId = null;
        _pickedBagCount = null;
        _pickedStorageUid = uid;
        _pickedStorageItemId = itemId;
        _pickedStorageCount = itemCount;
        _pickedRackUid = null;
        _pickedRackItemId = null;
        _pickedWornCharId = 0;
        _pickedWornUid = null;
        _pickedWornItemId = null;
        _pickedVaultEntryId = null;
        _pickedVaultItemId = null;
        _pickedVaultCount = null;
        ShowGhost(name);
        SfxManager.Instance?.Play("拿起");
        EmitSignal(SignalName.PickupChanged);
        GameLog.D($"[EquipPickup] PickStorage ({page},{slot}) {name} uid={_pickedStorageUid} itemId={_pickedStorageItemId} count={_pickedStorageCount}");
    }

    /// <summary>从 ClientStore 查询记忆栏格的 CAS 快照。</summary>
    private static bool TryLookupVaultMemorySlot(int idx,
                                                 out long? entryId, out int? itemId, out int? itemCount)
    {
        // Matches on SlotIndex alone, with a positive item id and count. The entry id is the
        // server key the memory-slot requests carry.
        entryId = null;
        itemId = null;
        itemCount = null;
        var mem = ClientStore.Instance?.ReincarnationVault?.MemorySlots;
        if (mem == null) return false;
        for (int i = 0; i < mem.Count; i++)
        {
            var slot = mem[i];
            if (slot.SlotIndex == idx && slot.ItemId > 0 && slot.ItemCount > 0)
            {
                entryId = slot.EntryId;
                itemId = slot.ItemId;
                itemCount = slot.ItemCount;
                return true;
            }
        }
        return false;
    }

    /// <summary>从轮回仓库拿起物品（记忆栏或魂玉仓）。
    /// 记忆栏缺少显式快照参数 (entryId / itemId / itemCount) 时从 ClientStore 补全。</summary>
    public void PickVault(int region, int idx, string name,
                          long? entryId = null, int? itemId = null, int? itemCount = null)
    {
        if (Active) return;
        // Region 0 is the ordinary bag; this returns silently so bag items go through PickBag.
        if (region == 0) return; // 普通背包不可走此路径

        // 记忆栏源必须有服务器 entry_id / CAS 快照，否则放置会被服务器拒绝。
        if (region == 1 && (entryId == null || itemId == null || itemCount == null || itemCount <= 0))
        {
            if (!TryLookupVaultMemorySlot(idx, out var clientEntryId, out var clientItemId, out var clientCount))
            {
                GameLog.D($"[EquipPickup] PickVault aborted: memory slot={idx} missing or empty in ClientStore");
                return;
            }

            entryId ??= clientEntryId;
            itemId ??= clientItemId;
            itemCount ??= clientCount;
        }

        // Catches a caller-supplied count that is not positive. A count of 0 is not null, so the
        // fill above keeps it, and the pick is abandoned here.
        if (region == 1 && (itemCount == null || itemCount <= 0))
        {
            GameLog.D($"[EquipPickup] PickVault aborted: memory slot={idx} invalid count");
            return;
        }

        _kind = Kind.Vault;
        _vaultRegion = region;
        _slot = idx;
        _name = name;
        _pickedBagUid = null; _pickedBagItemId = null; _pickedBagCount = null;
        _pickedStorageUid = null; _pickedStorageItemId = null; _pickedStorageCount = null;
        _pickedRackUid = null; _pickedRackItemId = null;
        _pickedWornCharId = 0; _pickedWornUid = null; _pickedWornItemId = null;
        // 轮回仓库 CAS 快照（记忆栏需 entry_id，魂玉仓不记录）
        _pickedVaultEntryId  = region == 1 ? entryId : null;
        _pickedVaultItemId   = region == 1 ? itemId : null;
        _pickedVaultCount    = region == 1 ? itemCount : null;
        ShowGhost(name);
        SfxManager.Instance?.Play("拿起");
        EmitSignal(SignalName.PickupChanged);
        GameLog.D($"[EquipPickup] PickVault region={region} idx={idx} {name} entryId={_pickedVaultEntryId} itemId={_pickedVaultItemId} count={_pickedVaultCount}");
    }

    /// <summary>
    /// 轮回仓库操作统一封装：请求完成后若会话未变，
    /// 直接应用服务端返回的轮回仓库状态和背包状态。
    /// </summary>
    private static async void VaultOp(Func<System.Threading.Tasks.Task<ReincarnationVaultResponseDto>> startRequest)
    {
        // The session is captured before the request starts. A null response or a changed account
        // or session token drops the reply, so state from an earlier login is not applied.
        var reqSession = StateApplier.CaptureCurrentSession();
        var resp = await startRequest();
        if (resp == null) return;
        if (!StateApplier.IsCurrentSession(reqSession.accountId, reqSession.sessionToken)) return;
        if (resp.State != null) StateApplier.ApplyReincarnationVault(resp.State, reqSession.accountId, reqSession.sessionToken);
        if (resp.Bag != null) StateApplier.ApplyItemStorage(resp.Bag, reqSession.accountId, reqSession.sessionToken);
    }

    /// <summary>把当前拿起的背包物品放到目标记忆栏格。</summary>
    public void OnTargetVaultSlot(int region, int idx, bool targetHasItem)
    {
        if (!Active) return;
        // Dropping on the vault cell the item came from just puts it back.
        if (_kind == Kind.Vault && _vaultRegion == region && _slot == idx) { Cancel(); return; }

        // Only a bag item dropped on the memory region is accepted. Quest items are refused with a
        // warning, and the item stays held.
        if (_kind == Kind.Bag && region == 1)
        {
            if (_isQuestItem)
            {
                Feedback.Emit(FeedbackEvent.Warning, "轮回仓库", "当世任务信物不可存入轮回仓库带往来世");
                return;
            }
            // 普通背包 → 记忆栏。必须用拿起时的快照（_pickedBag*）。
            int depositPage = _page, depositSlot = _slot;
            long? depositUid = _pickedBagUid;
            int? depositItemId = _pickedBagItemId;
            int? depositSourceCount = _pickedBagCount;
            if (depositUid is null || depositItemId is null || depositSourceCount is null || depositSourceCount <= 0)
            {
                Cancel();
                return;
            }

            VaultOp(() => ReincarnationNet.DepositMemoryAsync(depositPage, depositSlot, 0,
                depositUid, depositItemId, null, depositSourceCount));
            SfxManager.Instance?.Play("放下");
        }
        else
        {
            Feedback.Emit(FeedbackEvent.Warning, "放置", "只能把背包物品放进记忆格");
            return;
        }
        ClearStateAfterDrop();
    }

    /// <summary>
    /// Builds the slot reference used by item storage moves: Kind is 1 for storage and 0 for the
    /// bag.
    /// </summary>
    private static Lordemex.SharedLogic.Network.Dto.Game.ItemSlotRefDto MakeRef(bool storage, int page, int slot)
        => new Lordemex.SharedLogic.Network.Dto.Game.ItemSlotRefDto
        {
            Kind = storage ? 1 : 0,
            PageOrBagIndex = page,
            SlotIndex = slot,
        };

    /// <summary>
    /// Moves a Bag or Storage source to a bag or storage target. Source expectations come from the
    /// pick snapshot; target expectations are looked up now.
    /// </summary>
    private void MoveCurrentTo(bool toStorage, int toPage, int toSlot)
    {
        bool fromStorage = _kind == Kind.Storage;
        var fromRef = MakeRef(fromStorage, _page, _slot);
        var toRef = MakeRef(toStorage, toPage, toSlot);
        // source：Bag 从 _pickedBag*；Storage 从 _pickedStorage*
        long? srcUid = fromStorage ? _pickedStorageUid : _pickedBagUid;
        int? srcItemId = fromStorage ? _pickedStorageItemId : _pickedBagItemId;
        int? srcCount = fromStorage ? _pickedStorageCount : _pickedBagCount;
        // target：从 ClientStore 就地 lookup 当前 slot
        long? tgtUid = null; int? tgtItemId = null; bool? tgtEmpty = null;
        {
            var ctrl = ClientStore.Instance;
            if (ctrl != null)
            {
                tgtEmpty = true;
                if (toStorage && ctrl.Storage != null)
                {
                    for (int i = 0; i < ctrl.Storage.Count; i++)
                    {
                        var s = ctrl.Storage[i];
                        if (s.PageIndex == toPage && s.SlotIndex == toSlot && s.ItemId > 0)
                        {
                            tgtUid = s.Uid; tgtItemId = s.ItemId; tgtEmpty = false; break;
                        }
                    }
                }
                else if (!toStorage && ctrl.Inventory != null)
                {
                    for (int i = 0; i < ctrl.Inventory.Count; i++)
                    {
                        var s = ctrl.Inventory[i];
                        if (s.PageIndex == toPage && s.SlotIndex == toSlot && s.ItemId > 0)
                        {
                            tgtUid = s.Uid; tgtItemId = s.ItemId; tgtEmpty = false; break;
                        }
                    }
                }
            }
        }
        GameLog.D($"[EquipPickup] 仓库 Move from k{fromRef.Kind}/{fromRef.PageOrBagIndex}/{fromRef.SlotIndex} → k{toRef.Kind}/{toRef.PageOrBagIndex}/{toRef.SlotIndex}");
        ItemStorageOpsClient.MoveAsync(
            fromRef, toRef, -1,
            srcUid, srcItemId, tgtUid, tgtItemId, tgtEmpty,
            null, srcCount);
    }

    /// <summary>把当前拿起的物品放到仓库格（从背包或另一个仓库格来）。</summary>
    public void OnTargetStorageSlot(int toPage, int toSlot, bool targetHasItem)
    {
        if (!Active) return;
        // Worn, rack and vault items are refused with a source-specific warning, and the item
        // stays held.
        if (_kind != Kind.Bag && _kind != Kind.Storage)
        {
            string reason = _kind == Kind.Vault
                ? "轮回仓库物品不能直接放入普通仓库，请先放回背包"
                : "穿戴装备不能直接放入仓库";
            Feedback.Emit(FeedbackEvent.Warning, "放置", reason);
            return;
        }
        if (_kind == Kind.Bag && _isQuestItem)
        {
            Feedback.Emit(FeedbackEvent.Warning, "仓库", "任务关键信物，不可存入仓库");
            return;
        }
        // 放回同格
        if (_kind == Kind.Storage && toPage == _page && toSlot == _slot) { Cancel(); return; }
        MoveCurrentTo(true, toPage, toSlot);
        SfxManager.Instance?.Play("放下");
        ClearStateAfterDrop();
    }

    /// <summary>放回原位 / 取消。</summary>
    public void Cancel()
    {
        // Does nothing when nothing is held, so a stray right-click raises no signal. Otherwise it
        // resets the same fields as ClearStateAfterDrop and adds a log line.
        if (_kind == Kind.None) return;
        GameLog.D($"[EquipPickup] Cancel · " + _name);
        _kind = Kind.None; _name = "";
        _isQuestItem = false;
        _pickedBagUid = null; _pickedBagItemId = null; _pickedBagCount = null;
        _pickedStorageUid = null; _pickedStorageItemId = null; _pickedStorageCount = null;
        _pickedRackUid = null; _pickedRackItemId = null;
        _pickedWornCharId = 0; _pickedWornUid = null; _pickedWornItemId = null;
        _pickedVaultEntryId = null; _pickedVaultItemId = null; _pickedVaultCount = null;
        HideGhost();
        EmitSignal(SignalName.PickupChanged);
    }

    /// <summary>操作完直接清状态（不回源，等服务器异步重绘）。</summary>
    private void ClearStateAfterDrop()
    {
        // Runs after a request is started. It does not wait for the result, and it emits
        // PickupChanged even if nothing was held.
        _kind = Kind.None; _name = "";
        _isQuestItem = false;
        _pickedBagUid = null; _pickedBagItemId = null; _pickedBagCount = null;
        _pickedStorageUid = null; _pickedStorageItemId = null; _pickedStorageCount = null;
        _pickedRackUid = null; _pickedRackItemId = null;
        _pickedWornCharId = 0; _pickedWornUid = null; _pickedWornItemId = null;
        _pickedVaultEntryId = null; _pickedVaultItemId = null; _pickedVaultCount = null;
        HideGhost();
        EmitSignal(SignalName.PickupChanged);
    }

    /// <summary>落到背包格 → 按来源移动、取回或卸下。</summary>
    public void OnTargetBagSlot(int toPage, int toSlot, bool targetHasItem)
    {
        if (!Active) return;
        // Each branch handles one source kind. The final else covers Worn, because None is
        // excluded by the Active check.
        if (_kind == Kind.Bag)
        {
            // 放回原位
            if (toPage == _page && toSlot == _slot) { Cancel(); return; }
            // 背包内拖移：从 ClientStore 就地 lookup 目标格快照。
            long? tgtUid = null; int? tgtItemId = null; bool? tgtEmpty = null;
            var _invList = ClientStore.Instance?.Inventory;
            if (_invList != null)
            {
                tgtEmpty = true;
                for (int i = 0; i < _invList.Count; i++)
                {
                    var s = _invList[i];
                    if (s.PageIndex == toPage && s.SlotIndex == toSlot && s.ItemId > 0)
                    {
                        tgtUid = s.Uid; tgtItemId = s.ItemId; tgtEmpty = false;
                        break;
                    }
                }
            }
            DORSAREN.Client.Services.ServiceLocator
                .Get<DORSAREN.Client.Services.ICharacterService>()
                .MoveItemAsync(_page, _slot, toPage, toSlot,
                    _pickedBagUid, tgtUid, null, _pickedBagItemId, tgtItemId, tgtEmpty);
            SfxManager.Instance?.Play("放下");
        }
        else if (_kind == Kind.Rack)
        {
            // Rack items can be withdrawn only into an empty bag slot. An occupied target warns
            // and keeps the item held.
            if (targetHasItem)
            {
                Feedback.Emit(FeedbackEvent.Warning, "放置", "装备只能卸到背包空格");
                return;
            }
            if (_pickedRackUid == null && _pickedRackItemId == null) { Cancel(); return; }
            // A withdraw names the source rack slot and the bag destination. It expects the rack
            // slot to still hold the picked item.
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IEquipmentRackService>().ExecuteAsync(
                new EquipmentRackRequestDto
                {
                    Operation = "withdraw",
                    SetIndex = _rackSet,
                    Part = _part,
                    Page = toPage,
                    Slot = toSlot,
                    ExpectedRackUid = _pickedRackUid,
                    ExpectedRackItemId = _pickedRackItemId,
                    ExpectedRackEmpty = false
                });
        }
        else if (_kind == Kind.Storage)
        {
            MoveCurrentTo(false, toPage, toSlot);
            SfxManager.Instance?.Play("放下");
        }
        else if (_kind == Kind.Vault)
        {
            // 轮回仓库物品放回背包。CAS 快照来自拿起时的 ClientStore。
            int vaultSlot = _slot;
            if (_vaultRegion == 1)
            {
                // 快照缺失时放回原位。
                long? withdrawEntryId = _pickedVaultEntryId;
                int? withdrawItemId = _pickedVaultItemId;
                int? withdrawSourceCount = _pickedVaultCount;
                // An incomplete memory snapshot returns the item to its cell instead of sending a
                // request the server would reject.
                if (withdrawEntryId is null || withdrawItemId is null || withdrawSourceCount is null || withdrawSourceCount <= 0)
                {
                    Cancel();
                    return;
                }

                VaultOp(() => ReincarnationNet.WithdrawMemoryAsync(vaultSlot, 0,
                    withdrawEntryId, withdrawItemId, null, withdrawSourceCount));
            }
            else if (_vaultRegion == 2)
            {
                VaultOp(() => ReincarnationNet.WithdrawHunYuAsync(vaultSlot));
            }
            SfxManager.Instance?.Play("放下");
        }
        else
        {
            // Worn items can be unequipped only into an empty bag slot. The request carries the
            // pick-time character, equip slot and snapshot.
            if (targetHasItem)
            {
                Feedback.Emit(FeedbackEvent.Warning, "放置", "穿戴装备只能放到空格子");
                return;
            }
            if (_pickedWornCharId <= 0) { Cancel(); return; }
            DORSAREN.Client.Services.ServiceLocator
                .Get<DORSAREN.Client.Services.ICharacterService>()
                .UnequipItemAsync(_pickedWornCharId, _equipSlot, toPage, toSlot,
                    _pickedWornUid, _pickedWornItemId);
        }
        ClearStateAfterDrop();
    }

    /// <summary>落到装备格 → 背包物品穿戴到队长，或与装备方案交换。</summary>
    public void OnTargetWornSlot(int wornPart)
    {
        if (!Active) return;
        // The part check comes first for every source. A wrong part warns and keeps the item held.
        if (_part != wornPart)
        {
            Feedback.Emit(FeedbackEvent.Warning, "穿戴", "该装备不能穿到此部位");
            return;
        }
        // 真背包来源按目标部件穿戴。
        if (_kind == Kind.Bag)
        {
            if (_pickedBagUid is null || _pickedBagItemId is null) { Cancel(); return; }

            // With no leader, no equip request is sent, but the held state is still cleared below.
            long charId = LeaderId;
            if (charId > 0)
            {
                DORSAREN.Client.Services.ServiceLocator
                    .Get<DORSAREN.Client.Services.ICharacterService>()
                    .EquipItemAsync(charId, _page, _slot, _pickedBagUid, _pickedBagItemId);
            }
            ClearStateAfterDrop();
        }
        else if (_kind == Kind.Rack)
        {
            if (_pickedRackUid == null && _pickedRackItemId == null) { Cancel(); return; }
            // The target worn slot is looked up now. ExpectedWornEmpty is true only when both
            // values are null, so a present slot whose uid defaulted to 0 counts as occupied.
            TryLookupLeaderWorn(_part, out var targetUid, out var targetItemId);
            bool sourceTargetEmpty = targetUid == null && targetItemId == null;
            long charId = LeaderId;
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IEquipmentRackService>().ExecuteAsync(
                new EquipmentRackRequestDto
                {
                    Operation = "swap_slot",
                    CharacterId = charId,
                    SetIndex = _rackSet,
                    Part = _part,
                    ExpectedUid = targetUid,
                    ExpectedItemId = targetItemId,
                    ExpectedWornEmpty = sourceTargetEmpty,
                    ExpectedRackUid = _pickedRackUid,
                    ExpectedRackItemId = _pickedRackItemId,
                    ExpectedRackEmpty = false
                });
            ClearStateAfterDrop();
        }
        else
        {
            Cancel();
        }
    }

    /// <summary>丢弃拿起的物品。</summary>
    public void ConfirmDiscard()
    {
        if (!Active) return;
        if (_isQuestItem)
        {
            Feedback.Emit(FeedbackEvent.Warning, "丢弃", "任务关键信物，不可丢弃");
            Cancel();
            return;
        }
        if (_kind != Kind.Bag && _kind != Kind.Worn)
        {
            Feedback.Emit(FeedbackEvent.Warning, "出售", "只能出售背包或穿戴中的物品");
            Cancel();
            return;
        }
        ShowDiscardPopup();
    }

    /// <summary>
    /// The Shift+S path: the same checks as ConfirmDiscard, but it sends the sale at once with no
    /// dialog.
    /// </summary>
    private void DiscardNow()
    {
        if (!Active) return;
        if (_isQuestItem)
        {
            Feedback.Emit(FeedbackEvent.Warning, "丢弃", "任务关键信物，不可丢弃");
            Cancel();
            return;
        }
        if (_kind != Kind.Bag && _kind != Kind.Worn)
        {
            Feedback.Emit(FeedbackEvent.Warning, "出售", "只能出售背包或穿戴中的物品");
            Cancel();
            return;
        }
        var snapshot = CaptureDiscardSnapshot();
        SendDiscard(snapshot);
        SfxManager.Instance?.Play("出售");
        ClearStateAfterDrop();
    }

    /// <summary>
    /// Input is handled only while an item is held; otherwise events pass through untouched.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Active) return;
        // Shift+S 直接出售，不弹确认。
        if (e is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.S && key.ShiftPressed)
        {
            GameLog.D("[EquipPickup] shift+S → 直接丢弃");
            DiscardNow();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Right-click is marked handled after cancelling, so other nodes do not also react to it.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
        {
            Cancel();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Immutable copy of the sale inputs. It is captured before the confirm dialog opens, so the
    /// confirm callback sends the values the dialog was shown for.
    /// </summary>
    private readonly struct DiscardSnapshot
    {
        public readonly Kind Kind;
        public readonly long CharacterId;
        public readonly int Page;
        public readonly int Slot;
        public readonly int EquipSlot;
        public readonly long? ExpectedUid;
        public readonly int? ExpectedItemId;
        public readonly int? ExpectedItemCount;

        public DiscardSnapshot(Kind kind, long characterId, int page, int slot, int equipSlot,
                               long? expectedUid, int? expectedItemId, int? expectedItemCount = null)
        {
            Kind = kind;
            CharacterId = characterId;
            Page = page;
            Slot = slot;
            EquipSlot = equipSlot;
            ExpectedUid = expectedUid;
            ExpectedItemId = expectedItemId;
            ExpectedItemCount = expectedItemCount;
        }
    }

    /// <summary>
    /// Bag snapshots use the current leader and the bag position with equip slot 0. Worn snapshots
    /// use page and slot -1 and a count of 1. Other kinds carry no expectations, and SendDiscard
    /// ignores them.
    /// </summary>
    private DiscardSnapshot CaptureDiscardSnapshot()
    {
        if (_kind == Kind.Bag)
        {
            return new DiscardSnapshot(_kind, LeaderId, _page, _slot, 0,
                _pickedBagUid, _pickedBagItemId, _pickedBagCount);
        }
        if (_kind == Kind.Worn)
        {
            return new DiscardSnapshot(_kind, _pickedWornCharId, -1, -1, _equipSlot,
                _pickedWornUid, _pickedWornItemId, 1);
        }

        return new DiscardSnapshot(_kind, 0, _page, _slot, _equipSlot,
            null, null, null);
    }

    /// <summary>
    /// Sends a bag sale only with a complete snapshot and a positive count. A worn sale needs a
    /// positive character and at least one of uid or item id. The boolean argument is false for bag
    /// and true for worn.
    /// </summary>
    private void SendDiscard(DiscardSnapshot snapshot)
    {
        var chars = DORSAREN.Client.Services.ServiceLocator
            .Get<DORSAREN.Client.Services.ICharacterService>();
        if (snapshot.Kind == Kind.Bag)
        {
            if (snapshot.ExpectedUid is null || snapshot.ExpectedItemId is null
                || snapshot.ExpectedItemCount is null || snapshot.ExpectedItemCount <= 0)
            {
                return;
            }

            chars.DiscardItemAsync(
                snapshot.CharacterId, false, snapshot.Page, snapshot.Slot, 0,
                snapshot.ExpectedUid, snapshot.ExpectedItemId, snapshot.ExpectedItemCount);
        }
        else if (snapshot.Kind == Kind.Worn)
        {
            if (snapshot.CharacterId <= 0) return;
            if (snapshot.ExpectedUid is null && snapshot.ExpectedItemId is null) return;

            chars.DiscardItemAsync(
                snapshot.CharacterId, true, -1, -1, snapshot.EquipSlot,
                snapshot.ExpectedUid, snapshot.ExpectedItemId,
                snapshot.ExpectedItemCount ?? 1);
        }
    }

    /// <summary>构建光标幻影：物品图标框与缺图时的首字母标签。</summary>
    private void BuildGhost()
    {
        // 1) 物品图标 —— 模板化
        _ghostTex = ClassicPanelTemplate.TexRect();
        _ghostTex.MouseFilter = Control.MouseFilterEnum.Ignore;
        _ghostTex.Visible = false;
        // IgnoreSize lets the icon scale into the 44-pixel box, and KeepAspectCentered avoids
        // distorting it.
        _ghostTex.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _ghostTex.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _ghostTex.CustomMinimumSize = new Vector2(GHOST_SZ, GHOST_SZ);
        _ghostTex.Size = new Vector2(GHOST_SZ, GHOST_SZ);
        AddChild(_ghostTex);

        // 2) 缺图时显示的文字首字母 —— 模板化
        _ghostLbl = ClassicText.Body("");
        _ghostLbl.MouseFilter = Control.MouseFilterEnum.Ignore;
        _ghostLbl.Visible = false;
        _ghostLbl.HorizontalAlignment = HorizontalAlignment.Center;
        _ghostLbl.VerticalAlignment = VerticalAlignment.Center;
        _ghostLbl.CustomMinimumSize = new Vector2(GHOST_SZ, GHOST_SZ);
        _ghostLbl.Size = new Vector2(GHOST_SZ, GHOST_SZ);
        _ghostLbl.AddThemeFontSizeOverride("font_size", 24);
        ClassicPanelTemplate.ApplyColor(_ghostLbl, "font_color", ClassicColorRules.ACCENT_BD);
        // 幻影 outline 用通用黑边常量
        ClassicPanelTemplate.ApplyConstant(_ghostLbl, "outline_size", 2);
        ClassicPanelTemplate.ApplyColor(_ghostLbl, "font_outline_color", ClassicColorRules.BLACK);
        AddChild(_ghostLbl);
    }

    /// <summary>
    /// Shows the item icon when one loads. Otherwise it shows a one-character label; for example, a
    /// name with no icon such as "Sword" shows "S", and an empty name shows "?".
    /// </summary>
    private void ShowGhost(string name)
    {
        // 优先显示物品图标；缺图时回退首字母。
        var tex = ItemIconLoader.LoadItemIcon(name, useBigIcon: false);
        if (tex != null)
        {
            _ghostTex.Texture = tex;
            _ghostTex.Visible = true;
            _ghostLbl.Visible = false;
        }
        else
        {
            _ghostTex.Visible = false;
            // Substring takes the first UTF-16 code unit of the name.
            _ghostLbl.Text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);
            _ghostLbl.Visible = true;
        }
    }

    private void HideGhost()
    {
        // The null checks let HideGhost run before BuildGhost has created the nodes.
        if (_ghostTex != null) _ghostTex.Visible = false;
        if (_ghostLbl != null) _ghostLbl.Visible = false;
    }

    /// <summary>
    /// Checks the quest flag again because this method can be reached directly. While the dialog is
    /// open the item stays held and the ghost keeps following the cursor.
    /// </summary>
    private void ShowDiscardPopup()
    {
        if (_isQuestItem)
        {
            Feedback.Emit(FeedbackEvent.Warning, "丢弃", "任务关键信物，不可丢弃");
            Cancel();
            return;
        }
        string n = _name;
        var snapshot = CaptureDiscardSnapshot();
        // Confirm sends the captured snapshot, plays the sale sound and clears state. The cancel
        // button goes through Cancel, which returns the item to its source.
        OfficialModalHelper.ShowConfirm("出售物品", "确定出售【" + n + "】?",
            () =>
            {
                SendDiscard(snapshot);
                SfxManager.Instance?.Play("出售");
                ClearStateAfterDrop();
            },
            onCancel: () => Cancel(), confirmText: "确认出售", cancelText: "放回去");
    }
}
