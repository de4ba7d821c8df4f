/*
 * Asks for the cute pet catalog for one character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetCutePetCatalogRequestDto
{
    public long CharacterId { get; set; }
}
