/*
 * Craft operation outcome: success and reason, a destroyed flag, whether a blue affix was hit
 * along with its type, value and tier, the silver cost as a long, the proficiency change, the
 * result item id, and optional inventory, wallet and life-forge snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipCraftExOpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public bool Destroyed { get; set; }
    public bool HitBlueAffix { get; set; }
    public string? AffixType { get; set; }
    public int AffixValue { get; set; }
    public int AffixTier { get; set; }
    public long CostSilver { get; set; }
    public int ProficiencyDelta { get; set; }
    public int ResultItemId { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
}
