/*
 * Asks to upgrade one mount's ornament, naming a TargetStatType string that starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UpgradeMountOrnamentRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public string TargetStatType { get; set; } = "";
}
