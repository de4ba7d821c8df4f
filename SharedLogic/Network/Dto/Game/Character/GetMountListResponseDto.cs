/*
 * Returns the mounts, the active ride mount id or null, and the equipped rider stone item id, with
 * Success or Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetMountListResponseDto
{
    public bool Success { get; set; }
    public string Reason { get; set; } = "";
    public List<MountInfoDto> Mounts { get; set; } = new();
    public long? ActiveRideMountId { get; set; }
    public int EquippedRiderStoneItemId { get; set; }
}
