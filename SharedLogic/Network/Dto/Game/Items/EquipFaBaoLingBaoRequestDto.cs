/*
 * Carries a character, an item uid, a slot number and an IsLingBao flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipFaBaoLingBaoRequestDto
{
    public long CharacterId { get; set; }
    public long Uid { get; set; }
    public int Slot { get; set; }
    public bool IsLingBao { get; set; }
}
