/*
 * One revive choice offered after a battle: a label, a target scene and coordinates, and a default
 * flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementReviveOptionDto
{
    public string? OptionId { get; set; }
    public string? Label { get; set; }
    public int TargetSceneId { get; set; }
    public int TargetX { get; set; }
    public int TargetY { get; set; }
    public bool IsDefault { get; set; }
}
