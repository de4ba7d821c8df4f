/*
 * Reply to a defeat-revive confirmation: success and reason, an already-confirmed flag, an integer
 * settlement status, an optional settlement summary and an optional teleport event, the type that
 * the Dialogue import supplies.
 */
using Lordemex.SharedLogic.Network.Dto.Dialogue;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ConfirmDefeatReviveResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public bool AlreadyConfirmed { get; set; }
    public int SettlementStatus { get; set; }
    public BattleSettlementSummaryDto? Settlement { get; set; }
    public TeleportEventDto? Teleport { get; set; }
}
