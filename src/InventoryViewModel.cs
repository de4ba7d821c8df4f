/*
 * Builds the display state of a bag screen for a view to bind: the selected tab and bag, the
 * twenty cells of that bag, twelve worn-equipment slots and the wallet. Activate subscribes to the
 * pickup controller and refreshes everything once. After that, a pickup change rebuilds the cells
 * and worn slots, and a bag switch rebuilds only the cells. Equip, unequip and identify only start
 * a character-service request and return at once, so the new layout has to arrive through the
 * client store. Cells read the store while logged in and fall back to static storage data
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORSAREN.Client.Services;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Save;

/// <summary>
/// 行囊 ViewModel
/// 丈：
///   此 VM 只管「浏览态」· 当前标签 / 当前背包 / 格数据 / 钱 / 耐力·活力
///   拿起态由 EquipPickupController 管 · 此处只订阅其变化
///   动作（穿戴 / 脱卸 / 鉴定）经 ICharacterService 提交 · 服务器权威落槽
///   物件名优先取 InstanceData · 否则从 GameData.Instance 出
/// </summary>
public class InventoryViewModel : ViewModelBase
{
    // ══════════════════════════ 常量 ══════════════════════════

    /// <summary>网格列数</summary>
    public const int ITEM_COLS = 5;
    /// <summary>网格行数</summary>
    public const int ITEM_ROWS = 4;
    /// <summary>背包总数</summary>
    public const int BAG_COUNT = 10;
    /// <summary>左侧 3 件槽部位号 · 头/武/鞋</summary>
    public static readonly int[] LEFT_PARTS = new[] { 1, 3, 6 };
    /// <summary>右侧 3 件槽部位号 · 饰/甲/腰</summary>
    public static readonly int[] RIGHT_PARTS = new[] { 2, 4, 5 };
    /// <summary>灵饰部位 · Slot 10-13</summary>
    public static readonly (int Part, string Name)[] LINGSHI_PARTS = new[] {
        (10, "耳饰"), (11, "佩饰"), (12, "戒指"), (13, "手镯"),
    };
    /// <summary>玉魄部位 · Slot 14/15</summary>
    public static readonly (int Part, string Name)[] YUPO_PARTS = new[] {
        (14, "玉魄·阴"), (15, "玉魄·阳"),
    };

    // ══════════════════════════ 浏览态（响应式） ══════════════════════════

    /// <summary>
    /// 当前标签索引
    /// 0: 装备
    /// 1: 灵饰
    /// 2: 玉魄
    /// </summary>
    public ReactiveProperty<int> CurrentTab { get; } = new ReactiveProperty<int>(0);

    /// <summary>当前背包 1-10</summary>
    public ReactiveProperty<int> CurrentBag { get; } = new ReactiveProperty<int>(1);

    /// <summary>当前选中灵兽索引 · 0=1 号位 / 1=2 号位</summary>
    public ReactiveProperty<int> PetSelectedIdx { get; } = new ReactiveProperty<int>(0);

    /// <summary>钱袋 · 银币 / 仙玉 / 耐力 / 最大耐力 / 活力 / 最大活力</summary>
    public ReactiveProperty<InventoryWalletData> Wallet { get; }
        = new ReactiveProperty<InventoryWalletData>(InventoryWalletData.Empty);

    /// <summary>当前背包物格 · 默认 20 格</summary>
    public ReactiveCollection<InventoryItemSlotData> GridItems { get; }
        = new ReactiveCollection<InventoryItemSlotData>();

    /// <summary>当前装备栏（装备 / 灵饰 / 玉魄部位）</summary>
    public ReactiveCollection<InventoryWornSlotData> WornSlots { get; }
        = new ReactiveCollection<InventoryWornSlotData>();

    /// <summary>默认格数</summary>
    public int GridCapacity => 20;

    // ══════════════════════════ 外部服务 + 生命周期 ══════════════════════════

    private readonly ICharacterService _charSvc;
    /// <summary>本地态账本 · 行囊页切片的数据源（未登录空态）</summary>
    private readonly DORSAREN.Autoload.ClientStore _store;
    /// <summary>
    /// Guards Activate so a second call does not add the pickup handler twice; Dispose clears it so
    /// the view model can be activated again.
    /// </summary>
    private bool _activated;

    public InventoryViewModel(ICharacterService charSvc = null,
                              DORSAREN.Autoload.ClientStore store = null)
    {
        // Construction fails with InvalidOperationException when no service is passed and none is
        // registered, so later uses of _charSvc need no null check.
        _charSvc = charSvc ?? ServiceLocator.Get<ICharacterService>()
            ?? throw new InvalidOperationException(
                "[InventoryViewModel] ICharacterService 沿 ServiceLocator 0 注册");
        // The store may still end up null; TryEquip and TryUnequip cope with that through
        // null-conditional access, while the static resolvers below read ClientStore.Instance
        // themselves instead of this field.
        _store = store ?? DORSAREN.Autoload.ClientStore.Instance;

        GameLog.D($"[InventoryViewModel] ctor · charSvc={_charSvc.GetType().Name} store={(_store == null ? "null" : "Instance")}");
    }

    /// <summary>
    /// 激活 · 订阅装备拿起广播 · 刷新 UI 切片
    /// 订阅 EquipPickupController.Instance.PickupChanged 驱动拿起态变化刷新
    /// </summary>
    public void Activate()
    {
        // Returning early keeps the subscription single; without it each extra Activate would add
        // another OnPickupChanged handler, and each pickup change would run the refresh once per
        // handler.
        if (_activated) return;
        _activated = true;

        var eq = EquipPickupController.Instance;
        // If the pickup controller does not exist yet, no subscription is made and only the
        // initial refresh happens; a later Activate will not retry while _activated is true.
        if (eq != null)
        {
            // 持方法引用 · 解绑时原样 -=
            eq.PickupChanged += OnPickupChanged;
        }

        GameLog.D("[InventoryViewModel] Activate · 订阅 Pickup(账本切片走面板 DependsOn)");
        // Apart from this call, nothing in this class refreshes the wallet again; pickup changes
        // and bag switches leave it untouched.
        RefreshAll();
    }

    public override void Dispose()
    {
        var eq = EquipPickupController.Instance;
        if (eq != null)
        {
            eq.PickupChanged -= OnPickupChanged;
        }
        _activated = false;
        GameLog.D("[InventoryViewModel] Dispose · 解绑 Pickup(账本切片由面板 DependsOn 自动解绑)");
        base.Dispose();
    }

    /// <summary>拿起态变 · 重串 GridItems + WornSlots（背包内换位即时反映）</summary>
    private void OnPickupChanged()
    {
        GameLog.D("[InventoryViewModel] OnPickupChanged · 沿拿起态变 · 重串 GridItems + WornSlots");
        // Both collections are rebuilt because a pickup can come from a bag cell or from a worn
        // slot, and the resolvers blank whichever one is picked.
        RefreshGridItems();
        RefreshWornSlots();
    }

    // ══════════════════════════ 交互方法（commands） ══════════════════════════

    /// <summary>切换标签 · 0 装备 / 1 灵饰 / 2 玉魄</summary>
    public void SwitchTab(int tabIdx)
    {
        // Out-of-range indexes and the current tab are ignored; no data is reloaded because
        // WornSlots already holds the parts of all three tabs.
        if (tabIdx < 0 || tabIdx > 2) return;
        if (CurrentTab.Value == tabIdx) return;
        CurrentTab.Value = tabIdx;
        GameLog.D($"[InventoryViewModel] SwitchTab → {tabIdx}");
    }

    /// <summary>切换背包 1-10 · 切换后刷新格数据</summary>
    public void SwitchBag(int bagNum)
    {
        // Bag numbers are 1-based here, from 1 to BAG_COUNT; choosing the current bag again
        // returns before any refresh.
        if (bagNum < 1 || bagNum > BAG_COUNT) return;
        if (CurrentBag.Value == bagNum) return;
        CurrentBag.Value = bagNum;
        GameLog.D($"[InventoryViewModel] SwitchBag → {bagNum}");
        RefreshGridItems();
    }

    /// <summary>
    /// 穿戴 一 件 · 服务器权威落槽后经账本推送回来
    /// </summary>
    /// <param name="page">捡起的物件所在包号</param>
    /// <param name="slot">捡起的物件所在槽号（0-based）</param>
    /// <returns>(bool 提交成功, string 报错)</returns>
    public (bool ok, string message) TryEquip(int page, int slot)
    {
        // The returned ok only means the request was started: the catch sees exceptions thrown
        // while starting the call, and the discarded task's later result or failure is not
        // observed here.
        try
        {
            // CharId 取账本 Characters[0]（队长）
            long charId = _store?.Characters?.FirstOrDefault()?.Id ?? 0L;
            // The leader is the first entry of the store's Characters; with no store, no
            // characters or a non-positive Id, nothing is sent and the caller gets the failure
            // message.
            if (charId <= 0)
            {
                return (false, "未识别队长");
            }

            GameLog.D($"[InventoryViewModel] TryEquip page={page} slot={slot} leader={charId}(权威页 · 不重算)");

            // 不等待 · 结果经账本推送刷新
            _ = _charSvc.EquipItemAsync(charId, page, slot);

            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[InventoryViewModel·TryEquip·EX] {e.GetType().Name} · {e.Message}");
            return (false, "穿戴失败");
        }
    }

    /// <summary>
    /// 脱卸 一 槽件 · 服务器权威卸件后经账本推送回来
    /// </summary>
    /// <param name="equipSlot">装备槽位号（1-15）</param>
    /// <returns>(bool 提交成功, string 报错)</returns>
    public (bool ok, string message) TryUnequip(int equipSlot)
    {
        try
        {
            // CharId 取账本 Characters[0]（队长）
            long charId = _store?.Characters?.FirstOrDefault()?.Id ?? 0L;
            if (charId <= 0)
            {
                return (false, "未识别队长");
            }

            // equipSlot is forwarded as given, and the same leader rule and fire-and-forget result
            // apply as in TryEquip.
            GameLog.D($"[InventoryViewModel] TryUnequip leader={charId} part={equipSlot}");

            // destPage=-1/destSlot=-1 · 后端自定目的槽位
            _ = _charSvc.UnequipItemAsync(charId, equipSlot, -1, -1);

            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[InventoryViewModel·TryUnequip·EX] {e.GetType().Name} · {e.Message}");
            return (false, "脱卸失败");
        }
    }

    /// <summary>
    /// 鉴定 一 槽件 · 服务器权威处理后经账本推送回来
    /// </summary>
    /// <param name="page">包号</param>
    /// <param name="slot">槽号（0-based）</param>
    /// <returns>(bool 提交成功, string 报错)</returns>
    public (bool ok, string message) TryIdentify(int page, int slot)
    {
        try
        {
            // Unlike equip and unequip, identify needs no leader Id, so the request is sent even
            // when the store has no characters.
            GameLog.D($"[InventoryViewModel] TryIdentify page={page} slot={slot}(权威页 · 不重算)");

            // 不等待 · 结果经账本推送刷新
            _ = _charSvc.IdentifyItemAsync(page, slot);

            return (true, "");
        }
        catch (Exception e)
        {
            GameLog.E($"[InventoryViewModel·TryIdentify·EX] {e.GetType().Name} · {e.Message}");
            return (false, "鉴定失败");
        }
    }

    /// <summary>
    /// 刷新当前背包格数据
    /// 直读 ClientStore 切片（已登录）/ StorageData 兜底（未登录占位）
    /// </summary>
    public void RefreshGridItems()
    {
        // CurrentBag is 1-based and store pages are 0-based: bag 3 reads page 2, cells 0 to 19.
        int bagIdx = CurrentBag.Value - 1; // 0-based
        var items = new List<InventoryItemSlotData>(GridCapacity);
        // GridCapacity cells are always produced, empty ones included, so the grid keeps a fixed
        // 20-entry shape however many items the page holds.
        for (int i = 0; i < GridCapacity; i++)
        {
            var slot = ResolveSlotData(bagIdx, i);
            items.Add(slot);
        }
        GridItems.Reset(items);
        GameLog.D($"[InventoryViewModel] RefreshGridItems · bag={CurrentBag.Value} count={GridCapacity}");
    }

    /// <summary>
    /// 从 ClientStore.Characters[0].EquipmentSlots 刷新装备栏切片
    /// 部位 1-6 + 灵饰 10-13 + 玉魄 14-15 · 空槽 Empty
    /// </summary>
    public void RefreshWornSlots()
    {
        // Capacity 12 is the six equipment parts plus four LINGSHI_PARTS plus two YUPO_PARTS.
        var worn = new List<InventoryWornSlotData>(12);

        // This order fixes each entry's index in WornSlots: parts 1, 3, 6, 2, 4, 5 (the LEFT_PARTS
        // then RIGHT_PARTS numbers), then 10 to 13, then 14 and 15.
        var allPlans = new List<(int Part, string Name)>
        {
            (1, "头盔"), (3, "武器"), (6, "鞋子"), (2, "项链"), (4, "衣服"), (5, "腰带"),
        };
        allPlans.AddRange(LINGSHI_PARTS);
        allPlans.AddRange(YUPO_PARTS);

        foreach (var (part, partName) in allPlans)
        {
            worn.Add(ResolveWornSlot(part, partName));
        }
        WornSlots.Reset(worn);
        GameLog.D($"[InventoryViewModel] RefreshWornSlots · count={worn.Count}");
    }

    /// <summary>从 ClientStore.Wallet 刷新钱袋 · 最大耐力 / 最大活力缺省 500</summary>
    public void RefreshWallet()
    {
        var w = _store?.Wallet;
        // When w is null the lifted comparison is false, and a maximum of zero or less is also
        // replaced by 500; with no wallet the result is 0 silver, 0 Xianyu, 0/500 stamina and
        // 0/500 vitality.
        var maxSta = w?.MaxStamina > 0 ? w.MaxStamina : 500;
        var maxVit = w?.MaxVitality > 0 ? w.MaxVitality : 500;
        Wallet.Value = new InventoryWalletData(
            w?.Silver ?? 0L,
            w?.Xianyu ?? 0L,
            w?.Stamina ?? 0,
            maxSta,
            w?.Vitality ?? 0,
            maxVit);
        GameLog.D($"[InventoryViewModel] RefreshWallet · silver={Wallet.Value.Silver} xianyu={Wallet.Value.Xianyu}");
    }

    /// <summary>整体刷新 · Activate 时调</summary>
    public void RefreshAll()
    {
        RefreshGridItems();
        RefreshWornSlots();
        RefreshWallet();
    }

    // ══════════════════════════ 数据解析 ══════════════════════════

    /// <summary>
    /// 解析单格数据 · 优先从 ClientStore.Inventory 切片读（已登录）
    /// 未登录 fallback StorageData.Bags（占位切片）
    /// </summary>
    private static InventoryItemSlotData ResolveSlotData(int bagIdx, int slotIdx)
    {
        // Because this method is static, it reads ClientStore.Instance directly; the injected
        // _store plays no part in cell data.
        var store = DORSAREN.Autoload.ClientStore.Instance;
        if (store != null && store.IsLoggedIn)
        {
            // 从账本 Inventory 按 pageIndex/slotIndex 取件
            var inventory = store.Inventory;
            // Each cell scans Inventory for its page and slot index, so one grid refresh makes 20
            // scans; a null Inventory yields null here.
            var slot = inventory?.FirstOrDefault(x => x.PageIndex == bagIdx && x.SlotIndex == slotIdx);

            // 拿起态 · 被拿起的原槽返回拿起占位
            if (EquipPickupController.Instance?.IsBagSlotPicked(bagIdx, slotIdx) == true)
            {
                // The pickup check runs before the item check, so a picked cell shows this
                // placeholder (last flag true, no name or item Id) whether or not the store still
                // lists an item there.
                return new InventoryItemSlotData(
                    slotIdx, bagIdx, "", 0L, "", 0, false, "", "", "", null, true);
            }

            if (slot != null && slot.ItemId > 0)
            {
                // A store entry counts as an item only with ItemId above 0; for the center text,
                // an ItemCount of 5 gives "5" and a count of 1 leaves it empty.
                var name = ResolveItemName(slot);

                // 数量 > 1 时显示数量
                var centerText = slot.ItemCount > 1 ? slot.ItemCount.ToString() : "";
                string itemType = ItemBadgeKit.ResolveType(slot.InstanceData);
                string itemQuality = ItemBadgeKit.ResolveQuality(slot.InstanceData);
                string itemLevel = ItemBadgeKit.ResolveLevel(slot.InstanceData);

                // InstanceData 为对象 = 装备件 · 否则 = 道具
                bool hasPart = slot.InstanceData.HasValue
                    && slot.InstanceData.Value.ValueKind == System.Text.Json.JsonValueKind.Object;
                int part = ResolveItemPart(slot);
                return new InventoryItemSlotData(
                    slotIdx, bagIdx, name, slot.ItemId, centerText,
                    part, hasPart, itemType, itemQuality, itemLevel, slot.InstanceData,
                    false);
            }

            // 空格
            return InventoryItemSlotData.Empty(slotIdx, bagIdx);
        }

        // 未登录 / ClientStore 未落地 · 用 StorageData 兜底（静态占位）
        if (bagIdx < 0 || bagIdx >= StorageData.Bags.Count)
        {
            return InventoryItemSlotData.Empty(slotIdx, bagIdx);
        }
        var slots = StorageData.Bags[bagIdx];
        if (slotIdx < 0 || slotIdx >= slots.Count)
        {
            return InventoryItemSlotData.Empty(slotIdx, bagIdx);
        }
        var cell = slots[slotIdx];
        if (cell.Type != StorageSlotType.Item)
        {
            return InventoryItemSlotData.Empty(slotIdx, bagIdx);
        }
        // Placeholder cells use item Id 1 and carry no part, badges or InstanceData; Stack 3 shows
        // "3", Stack 1 shows nothing.
        return new InventoryItemSlotData(
            slotIdx, bagIdx, cell.Name ?? "", 1L,
            cell.Stack > 1 ? cell.Stack.ToString() : "", 0, false, "", "", "", null, false);
    }

    /// <summary>
    /// 解析装备位数据 · 从 ClientStore.Characters[0].EquipmentSlots 字典切片读（1-15 部位）
    /// 未登录 / 拿起 / 无件 返回空态（Empty）
    /// 数据源：CharacterDto.EquipmentSlots · Key = 部位号(1-15)
    /// </summary>
    private static InventoryWornSlotData ResolveWornSlot(int part, string partName)
    {
        // 队长号 · ClientStore.Characters[0]
        var store = DORSAREN.Autoload.ClientStore.Instance;
        var leader = store?.Characters?.FirstOrDefault();

        // 拿起态 · 被拿起的部位显示空
        if (EquipPickupController.Instance?.IsWornPicked(part) == true
            || leader?.EquipmentSlots == null)
        {
            // A picked part, a missing leader or missing EquipmentSlots all make the slot show as
            // empty.
            return InventoryWornSlotData.Empty(part, partName);
        }

        // 单条 JsonElement 为对象 · 含 Name / Level 等整件数据
        if (leader.EquipmentSlots.TryGetValue(part, out var elem))
        {
            // The try covers JSON reads that can throw, such as GetInt32 on a Level number that is
            // not an integer in Int32 range; such a throw is logged and the slot shows empty.
            try
            {
                // 对象形 · 直读 Name + Level
                if (elem.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    string equipName = "";
                    int equipLevel = 0;

                    if (elem.TryGetProperty("Name", out var nameProp) && nameProp.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        equipName = nameProp.GetString() ?? "";
                    }

                    if (elem.TryGetProperty("Level", out var levelProp) && levelProp.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        equipLevel = levelProp.GetInt32();
                    }

                    // A slot shows only with a non-empty string Name; a Level alone is not enough,
                    // and a missing or non-number Level stays 0.
                    if (!string.IsNullOrEmpty(equipName))
                    {
                        return new InventoryWornSlotData(
                            part, partName, equipName, equipLevel, "", false);
                    }
                }
            }
            catch (Exception e)
            {
                GameLog.E($"[InventoryViewModel·ResolveWornSlot·EX] part={part} · {e.Message}");
            }
        }

        return InventoryWornSlotData.Empty(part, partName);
    }

    /// <summary>解析物件子类 · 查不到则 0</summary>
    private static int ResolveItemPart(InventorySlotDto slot)
    {
        // With no GameData or an unknown ItemId this returns 0, so the cell gets part 0.
        var data = GameData.Instance;
        if (data == null || !data.TryGetItemById(slot.ItemId, out var item))
            return 0;
        return (int)item.SubCategory;
    }

    /// <summary>
    /// 解析物件名 · 优先从 InstanceData JSON 读 Name 字段
    /// 无名时 fallback GameData.Instance 按 ItemId 反查 · 再无则 #ItemId
    /// </summary>
    private static string ResolveItemName(InventorySlotDto slot)
    {
        // Lookup order: a non-empty string Name in object-shaped InstanceData, then the catalog
        // name, then "#" plus the Id; ItemId 305 with neither name gives "#305".
        if (slot.InstanceData.HasValue
            && slot.InstanceData.Value.ValueKind == JsonValueKind.Object
            && slot.InstanceData.Value.TryGetProperty("Name", out var nameProp)
            && nameProp.ValueKind == JsonValueKind.String)
        {
            var n = nameProp.GetString();
            if (!string.IsNullOrEmpty(n))
            {
                return n;
            }
        }

        // Only a null catalog result falls through to the "#" form; an empty string from
        // GetItemNameById is returned as is.
        var item = GameData.Instance?.GetItemNameById(slot.ItemId);
        return item ?? $"#{slot.ItemId}";
    }
}
