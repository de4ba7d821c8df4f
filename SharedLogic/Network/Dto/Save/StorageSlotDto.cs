/*
 * One storage slot, shaped like InventorySlotDto's serialized fields without Locked, with its
 * instance data kept as raw JSON.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Save;

public class StorageSlotDto
{
    public long Uid { get; set; }
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public int ItemId { get; set; }
    public int ItemCount { get; set; }
    public JsonElement? InstanceData { get; set; }
    public bool Bound { get; set; }
}
