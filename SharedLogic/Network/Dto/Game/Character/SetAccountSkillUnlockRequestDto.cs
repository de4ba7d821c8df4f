/*
 * Sets unlock state for an account skill by Category and Key, with an All flag and an optional
 * Level.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetAccountSkillUnlockRequestDto
{
    public long TargetAccountId { get; set; }
    public string Category { get; set; } = "";
    public string Key { get; set; } = "";
    public bool All { get; set; }
    public bool Unlocked { get; set; }
    public int? Level { get; set; }
}
