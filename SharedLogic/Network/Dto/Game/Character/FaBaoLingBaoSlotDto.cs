/*
 * One slot entry with the IsLingBao flag, slot number, item uid and id, name, level, realm and
 * aura.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FaBaoLingBaoSlotDto
{
    public bool IsLingBao { get; set; }
    public int Slot { get; set; }
    public long Uid { get; set; }
    public int ItemId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public int Realm { get; set; }
    public int Aura { get; set; }
}
