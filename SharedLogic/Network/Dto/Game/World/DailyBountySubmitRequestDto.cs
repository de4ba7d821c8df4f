/*
 * Bounty submit request: task id and character id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountySubmitRequestDto
{
    public string TaskId { get; set; } = "";
    public long CharacterId { get; set; }
}
