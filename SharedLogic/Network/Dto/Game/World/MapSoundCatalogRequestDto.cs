/*
 * Catalog request with the client's hash and a switch to limit results to the current map.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapSoundCatalogRequestDto
{
    public string? ClientHash { get; set; }
    public bool CurrentMapOnly { get; set; }
}
