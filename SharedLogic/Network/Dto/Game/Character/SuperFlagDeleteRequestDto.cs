/*
 * Deletes the record at Index from the item at Slot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagDeleteRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
    public int Index { get; set; }
}
