/*
 * Asks to exchange skill points for one character's mount by id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExchangeMountSkillPointRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
}
