/*
 * Asks for the permission map of the account given by TargetAccountId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetAccountPermissionsRequestDto
{
    public long TargetAccountId { get; set; }
}
