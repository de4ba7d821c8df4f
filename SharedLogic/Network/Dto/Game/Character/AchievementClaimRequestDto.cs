/*
 * Requests claiming one achievement by id; ReincarnationSeq is nullable and may be omitted.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimRequestDto
{
    public string AchievementId { get; set; } = "";
    public int CharacterId { get; set; }
    public int? ReincarnationSeq { get; set; }
}
