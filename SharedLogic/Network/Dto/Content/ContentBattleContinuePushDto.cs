/*
 * Push message naming a battle to continue; the id may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentBattleContinuePushDto
{
    public string? BattleId { get; set; }
}
