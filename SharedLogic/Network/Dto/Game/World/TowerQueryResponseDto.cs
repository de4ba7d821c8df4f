/*
 * Response payload that wraps the tower state, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerQueryResponseDto
{
    public TowerStatePushDto? State { get; set; }
}
