/*
 * Tower action result with a message and the resulting tower state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerActionResponseDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public TowerStatePushDto? State { get; set; }
}
