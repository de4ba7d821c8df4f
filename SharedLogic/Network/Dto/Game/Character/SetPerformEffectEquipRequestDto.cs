/*
 * Equips a perform effect into a named Slot, with a nullable Sid, a Hue and an HsIndex.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetPerformEffectEquipRequestDto
{
    public long CharacterId { get; set; }
    public string Slot { get; set; } = "";
    public int? Sid { get; set; }
    public int Hue { get; set; }
    public int HsIndex { get; set; }
}
