/*
 * Returns catalog entries in a list that starts empty, an optional pet State, and Success or
 * Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetCutePetCatalogResponseDto
{
    public List<CutePetCatalogEntryDto> Entries { get; set; } = new();
    public bool Success { get; set; }
    public CutePetStateDto? State { get; set; }
    public string? Reason { get; set; }
}
