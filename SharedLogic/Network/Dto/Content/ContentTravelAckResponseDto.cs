/*
 * Replies to a travel acknowledgement with Ok, Duplicate and Error, plus an optional
 * TeleportEventDto from the Dialogue namespace.
 */
using Lordemex.SharedLogic.Network.Dto.Dialogue;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentTravelAckResponseDto
{
    public bool Ok { get; set; }
    public bool Duplicate { get; set; }
    public string? Error { get; set; }
    public TeleportEventDto? Teleport { get; set; }
}
