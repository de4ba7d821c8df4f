/*
 * Login request carrying the username, the password and a client session id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class LoginRequestDto
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ClientSessionId { get; set; } = "";
}
