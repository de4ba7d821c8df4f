/*
 * Expected contents of one bag slot: uid, item id and count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SellBagExpectedSlotDto
{
    public int SlotIndex { get; set; }
    public long Uid { get; set; }
    public int ItemId { get; set; }
    public int ItemCount { get; set; }
}
