namespace Lordemex.SharedLogic.Character.Data;

/// <summary>One worn-equipment cell of the inventory view.</summary>
public sealed record InventoryWornSlotData(int Part, string PartName, string EquipName, int EquipLevel, string QualityText, bool Picked)
{
    public static InventoryWornSlotData Empty(int part, string partName) => new(part, partName, "", 0, "", false);
}
