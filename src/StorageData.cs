/*
 * Keeps the client-side grids of warehouse pages and bag slots that the storage UI reads, rebuilt
 * from the Storage and Inventory lists in ClientStore. The static constructor fills fixed-size
 * grids with empty slots. HookClientStoreSignals then subscribes to the two change signals and
 * runs a first rebuild. Each rebuild blanks every slot, then writes in the DTOs whose page and
 * slot fall inside the grid, turning item ids into display data through GameData: the name, a
 * first-character icon, the stack cap and a markup tooltip. After construction this class writes
 * the inner lists only element by element, so outside references to them stay current.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Save;

public static class StorageData
{
    /// <summary>
    /// Grid sizes are 20 pages of 100 slots and 10 bags of 20 slots, fixed at construction. DTO
    /// positions outside them are dropped.
    /// </summary>
    public const int TEST_PAGE_COUNT = 20;
    public const int TEST_PAGE_CAP = 100;
    public const int TEST_BAG_COUNT = 10;
    public const int TEST_BAG_CAP = 20;
    /// <summary>
    /// This stack cap applies to stackable items with no positive StackLimit and to ids that
    /// GameData does not know.
    /// </summary>
    public const int STACK_DEFAULT_NO_LIMIT = 99;

    public static List<List<StorageSlotData>> Pages = new List<List<StorageSlotData>>();
    public static List<List<StorageSlotData>> Bags = new List<List<StorageSlotData>>();
    public static bool IsTestMode = false;
    public static int OpenedPageCount = 0;
    public static int OpenedBagCount = 2;
    /// <summary>
    /// Guards against connecting the signals twice. It is set only after both connections are made.
    /// </summary>
    private static bool _hooked = false;

    static StorageData()
    {
        InitEmptyContainers();
    }

    /// <summary>
    /// Example: a stackable item with StackLimit 0 gives 99, a stackable item with 20 gives 20, and
    /// a non-stackable item gives 1 whatever its limit.
    /// </summary>
    private static int StackCap(ItemData item)
    {
        if (item.Stackable)
        {
            if (item.StackLimit <= 0)
            {
                return STACK_DEFAULT_NO_LIMIT;
            }
            return item.StackLimit;
        }
        return 1;
    }

    private static void InitEmptyContainers()
    {
        Pages = new List<List<StorageSlotData>>(TEST_PAGE_COUNT);
        for (int p = 0; p < TEST_PAGE_COUNT; p++)
        {
            var page = new List<StorageSlotData>(TEST_PAGE_CAP);
            for (int s = 0; s < TEST_PAGE_CAP; s++)
            {
                page.Add(StorageSlotData.MakeEmpty());
            }
            Pages.Add(page);
        }

        Bags = new List<List<StorageSlotData>>(TEST_BAG_COUNT);
        for (int b = 0; b < TEST_BAG_COUNT; b++)
        {
            var bag = new List<StorageSlotData>(TEST_BAG_CAP);
            for (int s = 0; s < TEST_BAG_CAP; s++)
            {
                bag.Add(StorageSlotData.MakeEmpty());
            }
            Bags.Add(bag);
        }
    }

    /// <summary>
    /// Once a call has succeeded, later calls return at once. If ClientStore has no instance yet,
    /// it logs and leaves _hooked false, so a later call can try again. The rebuild at the end
    /// picks up data that arrived before the signals were connected.
    /// </summary>
    public static void HookClientStoreSignals()
    {
        if (_hooked)
        {
            return;
        }
        var store = ClientStore.Instance;
        if (store == null)
        {
            GameLog.E("[StorageData] HookClientStoreSignals 失败 · ClientStore.Instance==null");
            return;
        }
        store.Connect(ClientStore.SignalName.StorageChanged, Callable.From(OnStorageChanged));
        store.Connect(ClientStore.SignalName.InventoryChanged, Callable.From(OnInventoryChanged));
        _hooked = true;
        GameLog.D("[StorageData] HookClientStoreSignals · Connect StorageChanged + InventoryChanged");
        RebuildFromClientStore();
    }

    /// <summary>
    /// Only the pages are rebuilt here; the bag grid stays as it is until InventoryChanged fires.
    /// </summary>
    private static void OnStorageChanged()
    {
        RebuildStorageFromClientStore();
        GameLog.D($"[StorageData] OnStorageChanged · rebuild Pages · used={GetTotalItemCount()}");
    }

    private static void OnInventoryChanged()
    {
        RebuildBagsFromClientStore();
        GameLog.D($"[StorageData] OnInventoryChanged · rebuild Bags · used={GetBagTotalItemCount()}");
    }

    public static void RebuildFromClientStore()
    {
        RebuildStorageFromClientStore();
        RebuildBagsFromClientStore();
    }

    /// <summary>
    /// Clearing first means that a slot the server no longer lists becomes empty. A missing store
    /// or a null Storage list leaves every page empty. If two DTOs name the same page and slot, the
    /// later one in the list wins.
    /// </summary>
    private static void RebuildStorageFromClientStore()
    {
        List<StorageSlotDto> storage = ClientStore.Instance?.Storage;
        for (int p = 0; p < Pages.Count; p++)
        {
            for (int s = 0; s < Pages[p].Count; s++)
            {
                Pages[p][s] = StorageSlotData.MakeEmpty();
            }
        }
        if (storage == null)
        {
            return;
        }
        foreach (var dto in storage)
        {
            // Page or slot indexes out of range are skipped without logging, for example PageIndex
            // 20 or SlotIndex 100 with the current grid.
            if (dto.PageIndex >= 0 && dto.PageIndex < Pages.Count
                && dto.SlotIndex >= 0 && dto.SlotIndex < Pages[dto.PageIndex].Count)
            {
                Pages[dto.PageIndex][dto.SlotIndex] = MapStorageDtoToSlotData(dto);
            }
        }
    }

    private static void RebuildBagsFromClientStore()
    {
        // Inventory DTOs use PageIndex as the bag number. Otherwise this follows the storage
        // rebuild, including clearing first and letting the last duplicate win.
        List<InventorySlotDto> inventory = ClientStore.Instance?.Inventory;
        for (int b = 0; b < Bags.Count; b++)
        {
            for (int s = 0; s < Bags[b].Count; s++)
            {
                Bags[b][s] = StorageSlotData.MakeEmpty();
            }
        }
        if (inventory == null)
        {
            return;
        }
        foreach (var dto in inventory)
        {
            if (dto.PageIndex >= 0 && dto.PageIndex < Bags.Count
                && dto.SlotIndex >= 0 && dto.SlotIndex < Bags[dto.PageIndex].Count)
            {
                Bags[dto.PageIndex][dto.SlotIndex] = MapInventoryDtoToSlotData(dto);
            }
        }
    }

    private static StorageSlotData MapStorageDtoToSlotData(StorageSlotDto dto)
    {
        // An id that GameData does not know still yields an Item slot. It keeps the count,
        // binding, instance data and Uid, with key "#" plus the id, icon "?" and a cap of
        // STACK_DEFAULT_NO_LIMIT.
        if (!TryFindItemDataById(dto.ItemId, out string name, out ItemData item))
        {
            return new StorageSlotData
            {
                Type = StorageSlotType.Item,
                ItemKey = $"#{dto.ItemId}",
                Icon = "?",
                Name = $"未知{dto.ItemId}",
                Tooltip = $"模板缺失 ItemId={dto.ItemId}",
                Stack = dto.ItemCount,
                StackMax = STACK_DEFAULT_NO_LIMIT,
                ItemId = dto.ItemId,
                Bound = dto.Bound,
                InstanceData = dto.InstanceData?.GetRawText(),
                Uid = dto.Uid
            };
        }
        // ItemKey and Name are both the template name. InstanceData keeps the raw JSON text, or
        // null when the DTO has none.
        return new StorageSlotData
        {
            Type = StorageSlotType.Item,
            ItemKey = name,
            Icon = ResolveIcon(name),
            Name = name,
            Tooltip = BuildTooltipFromItemData(item),
            Stack = dto.ItemCount,
            StackMax = StackCap(item),
            ItemId = dto.ItemId,
            Bound = dto.Bound,
            InstanceData = dto.InstanceData?.GetRawText(),
            Uid = dto.Uid
        };
    }

    /// <summary>
    /// Uses the same field-for-field rules as MapStorageDtoToSlotData, so bag slots and page slots
    /// have the same shape.
    /// </summary>
    private static StorageSlotData MapInventoryDtoToSlotData(InventorySlotDto dto)
    {
        if (!TryFindItemDataById(dto.ItemId, out string name, out ItemData item))
        {
            return new StorageSlotData
            {
                Type = StorageSlotType.Item,
                ItemKey = $"#{dto.ItemId}",
                Icon = "?",
                Name = $"未知{dto.ItemId}",
                Tooltip = $"模板缺失 ItemId={dto.ItemId}",
                Stack = dto.ItemCount,
                StackMax = STACK_DEFAULT_NO_LIMIT,
                ItemId = dto.ItemId,
                Bound = dto.Bound,
                InstanceData = dto.InstanceData?.GetRawText(),
                Uid = dto.Uid
            };
        }
        return new StorageSlotData
        {
            Type = StorageSlotType.Item,
            ItemKey = name,
            Icon = ResolveIcon(name),
            Name = name,
            Tooltip = BuildTooltipFromItemData(item),
            Stack = dto.ItemCount,
            StackMax = StackCap(item),
            ItemId = dto.ItemId,
            Bound = dto.Bound,
            InstanceData = dto.InstanceData?.GetRawText(),
            Uid = dto.Uid
        };
    }

    /// <summary>
    /// Returns false, with a null name and default data, when GameData has no instance or has no
    /// template for the id.
    /// </summary>
    public static bool TryFindItemDataById(int itemId, out string name, out ItemData data)
    {
        var gameData = GameData.Instance;
        if (gameData != null && gameData.TryGetItemById(itemId, out data))
        {
            name = data.Name;
            return true;
        }
        name = null;
        data = default;
        return false;
    }

    /// <summary>
    /// The icon is the first character of the name, or "?" when the name is null or empty.
    /// </summary>
    private static string ResolveIcon(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "?";
        }
        return name.Substring(0, 1);
    }

    /// <summary>
    /// Lines are separated by the two characters backslash and n, not by a newline character.
    /// Optional lines appear only when their value is present. The category line is always written,
    /// and the stackable line always ends the text with no separator after it.
    /// </summary>
    private static string BuildTooltipFromItemData(ItemData item)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(item.Desc))
        {
            sb.Append("#I").Append(item.Desc).Append("#W\\n");
        }
        sb.Append("总类: ").Append(item.Category).Append("\\n");
        // JSON-backed fields like this one are printed only when they hold a number; null, missing
        // or string values drop the line.
        if (item.Grade.ValueKind == JsonValueKind.Number)
        {
            sb.Append("阶品: ").Append(item.Grade.GetInt32()).Append("\\n");
        }
        AppendIntField(sb, "级别限制", item.LevelLimit);
        AppendStrField(sb, "性别限制", item.UseTargetGender());
        AppendStrField(sb, "角色限制", item.UseTargetModels());
        if (item.Price.ValueKind == JsonValueKind.Number)
        {
            sb.Append("价格: ").Append(ClassicColorRules.MoneyRich(item.Price.GetInt32())).Append("\\n");
        }
        if (!string.IsNullOrEmpty(item.EquipSlot))
        {
            sb.Append("装备槽: ").Append(item.EquipSlot).Append("\\n");
        }
        if (!string.IsNullOrEmpty(item.Effect))
        {
            sb.Append("效果: ").Append(item.Effect).Append("\\n");
        }
        // Recovery amounts of zero or less are left out.
        if (item.HpRecover.ValueKind == JsonValueKind.Number && item.HpRecover.GetInt32() > 0)
        {
            sb.Append("气血恢复: ").Append(item.HpRecover.GetInt32()).Append("\\n");
        }
        if (item.MpRecover.ValueKind == JsonValueKind.Number && item.MpRecover.GetInt32() > 0)
        {
            sb.Append("魔法恢复: ").Append(item.MpRecover.GetInt32()).Append("\\n");
        }
        if (!string.IsNullOrEmpty(item.Color))
        {
            sb.Append("颜色: ").Append(item.Color).Append("\\n");
        }
        // Attributes are shown as the raw text of their JSON object.
        if (item.Attrs.ValueKind == JsonValueKind.Object)
        {
            sb.Append("属性: ").Append(item.Attrs.GetRawText()).Append("\\n");
        }
        if (!string.IsNullOrEmpty(item.Desc2))
        {
            sb.Append("#S").Append(item.Desc2).Append("#W\\n");
        }
        sb.Append("可叠加: ").Append(item.Stackable ? "是" : "否");
        return sb.ToString();
    }

    /// <summary>
    /// Accepts a numeric or string JSON value; any other kind adds nothing.
    /// </summary>
    private static void AppendIntField(StringBuilder sb, string label, JsonElement val)
    {
        if (val.ValueKind == JsonValueKind.Number)
        {
            sb.Append(label).Append(": ").Append(val.GetInt32()).Append("\\n");
            return;
        }
        if (val.ValueKind == JsonValueKind.String)
        {
            sb.Append(label).Append(": ").Append(val.GetString()).Append("\\n");
        }
    }

    /// <summary>
    /// Overload for plain strings: a null or empty value adds nothing.
    /// </summary>
    private static void AppendStrField(StringBuilder sb, string label, string val)
    {
        if (!string.IsNullOrEmpty(val))
        {
            sb.Append(label).Append(": ").Append(val).Append("\\n");
        }
    }

    /// <summary>
    /// Objects and booleans match none of the branches and add nothing.
    /// </summary>
    private static void AppendStrField(StringBuilder sb, string label, JsonElement val)
    {
        if (val.ValueKind == JsonValueKind.Null || val.ValueKind == JsonValueKind.Undefined)
        {
            return;
        }
        if (val.ValueKind == JsonValueKind.String)
        {
            sb.Append(label).Append(": ").Append(val.GetString()).Append("\\n");
            return;
        }
        if (val.ValueKind == JsonValueKind.Number)
        {
            sb.Append(label).Append(": ").Append(val.GetInt32()).Append("\\n");
            return;
        }
        // Arrays are joined with "/", so [1,"a"] prints "label: 1/a". Elements that are neither
        // strings nor numbers are skipped, and an array with none left adds no line.
        if (val.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var element in val.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    parts.Add(element.GetString());
                }
                else if (element.ValueKind == JsonValueKind.Number)
                {
                    parts.Add(element.GetInt32().ToString());
                }
            }
            if (parts.Count > 0)
            {
                sb.Append(label).Append(": ").Append(string.Join("/", parts)).Append("\\n");
            }
        }
    }

    /// <summary>
    /// Counts occupied slots, not items: a slot holding a stack of 50 counts once.
    /// </summary>
    public static int GetTotalItemCount()
    {
        int count = 0;
        foreach (var page in Pages)
        {
            foreach (var slot in page)
            {
                if (slot.Type == StorageSlotType.Item)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Gives the same slot count for the bag grid and is logged after each inventory rebuild.
    /// </summary>
    public static int GetBagTotalItemCount()
    {
        int count = 0;
        foreach (var bag in Bags)
        {
            foreach (var slot in bag)
            {
                if (slot.Type == StorageSlotType.Item)
                {
                    count++;
                }
            }
        }
        return count;
    }
}
