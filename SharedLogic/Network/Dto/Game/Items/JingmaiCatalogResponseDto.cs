/*
 * Catalog reply carrying the catalog as one JSON string, plus a hash, an Unchanged flag, a count
 * and skill icon tokens keyed by string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class JingmaiCatalogResponseDto
{
    public bool Success { get; set; }
    public bool Unchanged { get; set; }
    public string? Hash { get; set; }
    public int Count { get; set; }
    public string? JingmaiJson { get; set; }
    public Dictionary<string, string>? SkillIconTokens { get; set; }
    public string? Reason { get; set; }
}
