/*
 * Reply to a meridian operation, with success or reason and the refreshed character, wallet and
 * meridian state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MeridianOpResponseDto
{
    public bool Success { get; set; }
    public CharacterDto? Character { get; set; }
    public WalletDto? Wallet { get; set; }
    public string? Reason { get; set; }
    public MeridianStateDto? State { get; set; }
}
