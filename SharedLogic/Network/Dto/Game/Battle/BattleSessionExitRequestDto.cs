/*
 * Asks to leave a battle session, giving it and an optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionExitRequestDto
{
    public string SessionId { get; set; } = "";
    public string? Reason { get; set; }
}
