/*
 * Asks to teleport using the record at RecordIndex on the item at Slot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagTeleportRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
    public int RecordIndex { get; set; }
}
