/*
 * Asks to learn a life skill; ExpectedCurrentLevel is optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnLifeSkillRequestDto
{
    public string Skill { get; set; } = "";
    public int? ExpectedCurrentLevel { get; set; }
}
