/*
 * Asks to claim all achievements for a character; ReincarnationSeq may be left unset.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimAllRequestDto
{
    public int CharacterId { get; set; }
    public int? ReincarnationSeq { get; set; }
}
