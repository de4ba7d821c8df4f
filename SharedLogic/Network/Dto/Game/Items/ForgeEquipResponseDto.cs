/*
 * Forge result: success and reason, the reforge count, optional summary and perfect-note attribute
 * text lines, and optional inventory, wallet and life-forge snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ForgeEquipResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int ReforgeCount { get; set; }
    public string? ForgeSummaryLine { get; set; }
    public string? PerfectNoteAttrLine { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
}
