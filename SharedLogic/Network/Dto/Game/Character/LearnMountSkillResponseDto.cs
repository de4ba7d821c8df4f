/*
 * Returns the mount, the skill's new level and the remaining skill points, with Success or Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnMountSkillResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public int NewLevel { get; set; }
    public int RemainingSkillPoints { get; set; }
}
