/*
 * Catalog reply with an Unchanged flag, a hash, an item count, and the items, sort table and
 * category config as JSON strings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemCatalogResponseDto
{
    public bool Success { get; set; }
    public bool Unchanged { get; set; }
    public string? Hash { get; set; }
    public int Count { get; set; }
    public string? ItemsJson { get; set; }
    /// <summary>
    /// ItemCatalogValidator accepts a null or blank value here; otherwise the text must parse to a
    /// JSON object or array, so "5" or malformed text fails.
    /// </summary>
    public string? SortTableJson { get; set; }
    public string? CategoryConfigJson { get; set; }
    public string? Reason { get; set; }
}
