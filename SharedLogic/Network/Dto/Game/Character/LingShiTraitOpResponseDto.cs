/*
 * Reply to a LingShi trait operation. It carries the refreshed inventory, wallet and character,
 * the resulting trait type and level, and the silver and stamina cost. OverwriteRequired comes
 * with the existing trait type and level. The target and material identity fields mirror the
 * Expected* fields of the request DTOs.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LingShiTraitOpResponseDto
{
    public bool OverwriteRequired { get; set; }
    public string ExistingTraitType { get; set; } = "";
    public string? Reason { get; set; }
    public int ExistingTraitLevel { get; set; }
    public long? TargetUid { get; set; }
    public int? TargetItemId { get; set; }
    public long? MatUid { get; set; }
    public bool Success { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
    public CharacterDto? Character { get; set; }
    public string ResultTraitType { get; set; } = "";
    public int ResultTraitLevel { get; set; }
    public long CostSilver { get; set; }
    public int CostStamina { get; set; }
}
