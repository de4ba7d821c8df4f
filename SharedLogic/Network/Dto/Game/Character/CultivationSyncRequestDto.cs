/*
 * Asks for the cultivation data of the account given by TargetAccountId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CultivationSyncRequestDto
{
    public long TargetAccountId { get; set; }
}
