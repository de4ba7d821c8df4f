/*
 * Asks for the skill skin catalog of one character, by id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetSkillSkinCatalogRequestDto
{
    public long CharacterId { get; set; }
}
