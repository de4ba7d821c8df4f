namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class BindActivationResponseDto
{
}
