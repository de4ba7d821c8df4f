/*
 * Sends the client's catalog hash, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemCatalogRequestDto
{
    public string? ClientHash { get; set; }
}
