/*
 * Ride outcome: success, reason, the nullable active ride mount id and an optional mount.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RideMountResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long? ActiveRideMountId { get; set; }
    public MountInfoDto? Mount { get; set; }
}
