/*
 * Reply to using a mount item: a success flag, a Reason that defaults to empty, the equipped rider
 * stone item id, optional mount info, and the levels and growth gained.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UseMountItemResponseDto
{
    public bool Success { get; set; }
    public string Reason { get; set; } = "";
    public int EquippedRiderStoneItemId { get; set; }
    public MountInfoDto? Mount { get; set; }
    public int LevelsGained { get; set; }
    public int GrowthGained { get; set; }
}
