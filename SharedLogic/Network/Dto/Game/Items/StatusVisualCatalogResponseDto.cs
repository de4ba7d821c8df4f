/*
 * Catalog reply in the same shape as the other catalog replies: Hash and Unchanged, two
 * JSON-string payloads and a preview token map.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusVisualCatalogResponseDto
{
    public bool Success { get; set; }
    public bool Unchanged { get; set; }
    public string? Hash { get; set; }
    public string? StatusDefMetaJson { get; set; }
    public string? StatusEncyclopediaJson { get; set; }
    public Dictionary<string, string>? StatusPreviewTokens { get; set; }
    public string? Reason { get; set; }
}
