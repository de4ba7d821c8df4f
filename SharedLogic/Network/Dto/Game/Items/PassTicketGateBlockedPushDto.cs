/*
 * Push describing a blocked gate: gate and NPC names, a list of text lines, an unlock hint, and
 * the source and target map ids.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PassTicketGateBlockedPushDto
{
    public string? GateId { get; set; }
    public string? GateName { get; set; }
    public string? NpcName { get; set; }
    public List<string>? Lines { get; set; }
    public string? UnlockHint { get; set; }
    public int FromMapId { get; set; }
    public int TargetMapId { get; set; }
}
