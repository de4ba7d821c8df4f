/*
 * Asks to learn a mount skill, by int id, for one character's mount.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LearnMountSkillRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public int SkillId { get; set; }
}
