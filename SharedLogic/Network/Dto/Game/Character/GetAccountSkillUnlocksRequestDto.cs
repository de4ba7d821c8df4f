/*
 * Asks for the life skill and cultivation unlocks of one account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetAccountSkillUnlocksRequestDto
{
    public long TargetAccountId { get; set; }
}
