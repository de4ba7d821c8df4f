/*
 * Reply to an activation bind request, holding only whether it succeeded.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class BindActivationResponseDto
{
    public bool Success { get; set; }
}
