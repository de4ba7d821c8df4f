/*
 * One encyclopedia entry view: an id, the original and source ids, a gift flag, name, level, brief
 * and detail text, two icon asset refs and an optional DetailToken.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EncyclopediaItemViewDto
{
    public string? Id { get; set; }
    public int OriginalId { get; set; }
    public int[]? SourceIds { get; set; }
    public bool IsGift { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string Brief { get; set; } = "";
    public string Detail { get; set; } = "";
    public OfficialAssetRefDto? Icon50 { get; set; }
    public OfficialAssetRefDto? Icon120 { get; set; }
    public string? DetailToken { get; set; }
}
