/*
 * Raid action request: action key, room and node ids, an optional shadow squad toggle and a client
 * request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CoopRaidActionRequestDto
{
    public string? ActionKey { get; set; }
    public string? RoomId { get; set; }
    public string? NodeId { get; set; }
    public bool? EnableShadowSquads { get; set; }
    public string? ClientRequestId { get; set; }
}
