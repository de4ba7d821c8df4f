/*
 * Background music options for one map, where Candidates starts as an empty list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapBgmHandleDto
{
    public int MapId { get; set; }
    public List<MapBgmCandidateDto> Candidates { get; set; } = new();
}
