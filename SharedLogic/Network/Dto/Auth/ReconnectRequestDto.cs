/*
 * Reconnect request that presents only a previously issued session token.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class ReconnectRequestDto
{
    public string SessionToken { get; set; } = "";
}
