/*
 * Teleport outcome: success, an optional reason and an optional wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagTeleportResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public WalletDto? Wallet { get; set; }
}
