/*
 * Versioned combined view: bag count and storage page count, bag slots as InventorySlotDto,
 * storage slots as StorageSlotDto, and both lists nullable.
 */
using Lordemex.SharedLogic.Network.Dto.Save;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemStorageStateDto
{
    public long SnapshotVersion { get; set; }
    public int BagCount { get; set; }
    public int StoragePageCount { get; set; }
    public List<InventorySlotDto>? BagSlots { get; set; }
    public List<StorageSlotDto>? StorageSlots { get; set; }
}
