/*
 * Upgrade outcome: success, a non-null Reason that starts empty, an optional mount and NewRealm.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UpgradeMountOrnamentResponseDto
{
    public bool Success { get; set; }
    public string Reason { get; set; } = "";
    public MountInfoDto? Mount { get; set; }
    public int NewRealm { get; set; }
}
