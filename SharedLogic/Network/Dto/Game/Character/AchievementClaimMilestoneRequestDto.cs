/*
 * Requests one milestone claim; MilestoneId starts empty and ReincarnationSeq is optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimMilestoneRequestDto
{
    public string MilestoneId { get; set; } = "";
    public int CharacterId { get; set; }
    public int? ReincarnationSeq { get; set; }
}
