/*
 * Sets a named life skill to Level on an account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetLifeSkillRequestDto
{
    public long TargetAccountId { get; set; }
    public string SkillName { get; set; } = "";
    public int Level { get; set; }
}
