/*
 * Skill reset outcome: success, reason, optional mount, silver spent and remaining skill points.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResetMountSkillsResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public long SilverSpent { get; set; }
    public int RemainingSkillPoints { get; set; }
}
