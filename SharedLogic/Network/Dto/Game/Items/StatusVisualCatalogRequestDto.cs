/*
 * Status visual catalog request with an optional client hash.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusVisualCatalogRequestDto
{
    public string? ClientHash { get; set; }
}
