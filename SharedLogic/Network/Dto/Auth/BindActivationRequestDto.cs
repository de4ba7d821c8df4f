/*
 * Carries credentials, an activation code and a QQ number for binding an activation.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class BindActivationRequestDto
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ActivationCode { get; set; } = "";
    public string Qq { get; set; } = "";
}
