/*
 * Asks for the records stored on the item at Slot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagRecordsRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
}
