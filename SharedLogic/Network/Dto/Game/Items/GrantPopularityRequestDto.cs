/*
 * A popularity amount as an int, for a target account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantPopularityRequestDto
{
    public int Amount { get; set; }
    public long TargetAccountId { get; set; }
}
