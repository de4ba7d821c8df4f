/*
 * Bounty accept request: task id and character id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountyAcceptRequestDto
{
    public string TaskId { get; set; } = "";
    public long CharacterId { get; set; }
}
