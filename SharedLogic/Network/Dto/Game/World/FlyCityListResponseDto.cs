/*
 * Reply that holds the fly destination cities, where the list may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FlyCityListResponseDto
{
    public List<FlyCityDto>? Cities { get; set; }
}
