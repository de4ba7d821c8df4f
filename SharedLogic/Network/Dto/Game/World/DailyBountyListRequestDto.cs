/*
 * Bounty list request; a null LevelTier leaves the tier unset.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountyListRequestDto
{
    public int? LevelTier { get; set; }
}
