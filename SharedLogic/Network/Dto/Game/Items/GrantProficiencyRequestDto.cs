/*
 * A proficiency amount for one skill named by a string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantProficiencyRequestDto
{
    public string Skill { get; set; } = "";
    public int Amount { get; set; }
}
