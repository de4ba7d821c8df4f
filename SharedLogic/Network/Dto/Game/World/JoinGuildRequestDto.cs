/*
 * Request to join a guild, naming a school and the target account id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class JoinGuildRequestDto
{
    public string School { get; set; } = "";
    public long TargetAccountId { get; set; }
}
