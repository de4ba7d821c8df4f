/*
 * Sets IsBattleWarRide for one mount of a character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetMountWarRideRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public bool IsBattleWarRide { get; set; }
}
