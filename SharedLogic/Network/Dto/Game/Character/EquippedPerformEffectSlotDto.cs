/*
 * An equipped perform effect held as three ints: Sid, Hue and HsIndex.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquippedPerformEffectSlotDto
{
    public int Sid { get; set; }
    public int Hue { get; set; }
    public int HsIndex { get; set; }
}
