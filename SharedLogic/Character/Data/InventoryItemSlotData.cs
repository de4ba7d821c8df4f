using System.Text.Json;

namespace Lordemex.SharedLogic.Character.Data;

/// <summary>One bag cell as the inventory view shows it; Picked marks a cell whose item is in hand.</summary>
public sealed record InventoryItemSlotData(
    int SlotIndex,
    int BagIndex,
    string Name,
    long ItemId,
    string CenterText,
    int Part,
    bool HasPart,
    string ItemType,
    string ItemQuality,
    string ItemLevel,
    JsonElement? InstanceData,
    bool Picked)
{
    public static InventoryItemSlotData Empty(int slotIndex, int bagIndex)
        => new(slotIndex, bagIndex, "", 0L, "", 0, false, "", "", "", null, false);
}
