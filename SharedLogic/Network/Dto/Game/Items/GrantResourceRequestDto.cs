/*
 * Resource grant: a kind string, a long amount and a target account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantResourceRequestDto
{
    public string Kind { get; set; } = "";
    public long Amount { get; set; }
    public long TargetAccountId { get; set; }
}
