/*
 * Asks for the perform effect catalog of one character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetPerformEffectCatalogRequestDto
{
    public long CharacterId { get; set; }
}
