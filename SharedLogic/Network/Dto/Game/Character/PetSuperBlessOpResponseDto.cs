/*
 * Result of a super-bless operation: pet id, TempBless and SavedBless name lists with Locks,
 * optional slot views for both lists, optional PoolSkills, next roll cost, dew count, RewardedXiao
 * and an optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSuperBlessOpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long PetId { get; set; }
    /// <summary>未保存的本次结果（4 槽）。</summary>
    public List<string> TempBless { get; set; } = new();
    public List<string> SavedBless { get; set; } = new();
    public List<bool> Locks { get; set; } = new();
    public List<PetSuperBlessSlotViewDto>? SlotViews { get; set; }
    public List<PetSuperBlessSlotViewDto>? SavedSlotViews { get; set; }
    public List<string>? PoolSkills { get; set; }
    public int CostNextRoll { get; set; }
    public int DewCount { get; set; }
    public bool RewardedXiao { get; set; }
    public InventoryDto? Inventory { get; set; }
}

/// <summary>
/// Per-slot entry used by SlotViews and SavedSlotViews; it holds only Matched.
/// </summary>
public class PetSuperBlessSlotViewDto
{
    /// <summary>该槽技能是否与宠物已有技能相合。</summary>
    public bool Matched { get; set; }
}
