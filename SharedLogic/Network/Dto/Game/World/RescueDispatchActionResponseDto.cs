/*
 * Reply to a rescue or dispatch action, with a message and the resulting state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RescueDispatchActionResponseDto
{
    public string? MessageZh { get; set; }
    public RescueDispatchStatePushDto? State { get; set; }
}
