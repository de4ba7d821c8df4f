/*
 * Asks to reset the character on the account TargetAccountId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResetCharacterRequestDto
{
    public long TargetAccountId { get; set; }
}
