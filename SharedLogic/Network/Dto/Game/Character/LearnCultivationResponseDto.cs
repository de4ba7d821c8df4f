/*
 * Returns Success or Reason with an optional wallet, character and cultivation Sync.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnCultivationResponseDto
{
    public bool Success { get; set; }
    public WalletDto? Wallet { get; set; }
    public CharacterDto? Character { get; set; }
    public string? Reason { get; set; }
    public CultivationSyncDto? Sync { get; set; }
}
