/*
 * NPC catalog request that carries the client's cached hash.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class NpcCatalogRequestDto
{
    public string? ClientHash { get; set; }
}
