/*
 * Dew craft reply: crit, overflow and total counts, the Xiao and Saliva counts, per-craft and
 * current stamina, and refreshed inventory and wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetDewCraftResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int CritCount { get; set; }
    public int OverflowCount { get; set; }
    public int TotalProduced { get; set; }
    public int XiaoCount { get; set; }
    public int SalivaCount { get; set; }
    public int StaminaCostPerCraft { get; set; }
    public int Stamina { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
