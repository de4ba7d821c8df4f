/*
 * Catalog request with an optional volume and a ForceAdminPreviewAll flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YingShenTuCatalogRequestDto
{
    public string? Volume { get; set; }
    public bool ForceAdminPreviewAll { get; set; }
}
