/*
 * One raid squad: lane label, leader, role count and shadow AI flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CoopRaidSquadDto
{
    public string? LaneLabelZh { get; set; }
    public string? LeaderName { get; set; }
    public int RoleCount { get; set; }
    public bool IsShadowAi { get; set; }
}
