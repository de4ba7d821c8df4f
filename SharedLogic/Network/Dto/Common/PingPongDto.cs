/*
 * Ping or pong payload carrying a single long Ts value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Common;

public class PingPongDto
{
    public long Ts { get; set; }
}
