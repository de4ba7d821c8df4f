/*
 * Catalog request carrying the client's current catalog hash, if it has one.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetCatalogRequestDto
{
    public string? ClientHash { get; set; }
}
