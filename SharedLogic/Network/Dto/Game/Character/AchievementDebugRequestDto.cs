/*
 * Achievement debug command: an Action string, PreviewOnly and AutoClaim flags, and a MountId
 * string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementDebugRequestDto
{
    public string Action { get; set; } = "";
    public bool PreviewOnly { get; set; }
    public bool AutoClaim { get; set; }
    public string MountId { get; set; } = "";
}
