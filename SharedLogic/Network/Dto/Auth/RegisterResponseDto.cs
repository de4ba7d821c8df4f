/*
 * Registration reply with a success flag and the account id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class RegisterResponseDto
{
    public bool Success { get; set; }
    public long AccountId { get; set; }
}
