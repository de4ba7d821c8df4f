/*
 * Test teleport reply with a reason text and the teleport event.
 */
using Lordemex.SharedLogic.Network.Dto.Dialogue;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapTestTeleportResponseDto
{
    public string? Reason { get; set; }
    public TeleportEventDto? Teleport { get; set; }
}
