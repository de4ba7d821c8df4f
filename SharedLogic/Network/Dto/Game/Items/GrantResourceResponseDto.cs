/*
 * Resource grant result with success, reason and an optional wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantResourceResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public WalletDto? Wallet { get; set; }
}
