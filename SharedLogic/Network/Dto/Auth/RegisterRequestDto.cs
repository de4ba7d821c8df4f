/*
 * Registration request with an activation code, a QQ number and credentials; only the invite code
 * may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class RegisterRequestDto
{
    public string ActivationCode { get; set; } = "";
    public string Qq { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? InviteCode { get; set; }
}
