/*
 * Purchase reply: the new page count and cost, plus refreshed storage and wallet. Reason is
 * non-null and defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetBuyExtraPageResponseDto
{
    public bool Success { get; set; }
    public PetStorageStateDto? State { get; set; }
    public WalletDto? Wallet { get; set; }
    public int NewPageCount { get; set; }
    public long Cost { get; set; }
    public string Reason { get; set; } = "";
}
