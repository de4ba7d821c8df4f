/*
 * Asks to reset the skills of one mount of a character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResetMountSkillsRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
}
