/*
 * Skill command result with Success or Reason, the character name and a learned count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CharSkillResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string CharName { get; set; } = "";
    public int LearnedCount { get; set; }
}
