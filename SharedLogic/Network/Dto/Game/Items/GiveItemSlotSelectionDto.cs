/*
 * One chosen bag slot, by page and slot index, with its uid and the count to give.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GiveItemSlotSelectionDto
{
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public long Uid { get; set; }
    public int Count { get; set; }
}
