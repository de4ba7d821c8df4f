/*
 * Catalog request carrying an optional hash of the client's current copy.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class JingmaiCatalogRequestDto
{
    public string? ClientHash { get; set; }
}
