namespace Lordemex.SharedLogic.Network.Dto.Common;

public class PingPongDto
{
}
