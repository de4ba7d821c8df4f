/*
 * One inventory slot: page and slot indexes, item id and count, raw JSON instance data, and lock
 * and bind flags. The members marked JsonIgnore are computed from the indexes and are left out of
 * the wire format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Save;

public class InventorySlotDto
{
    public long Uid { get; set; }
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public int ItemId { get; set; }
    public int ItemCount { get; set; }
    public JsonElement? InstanceData { get; set; }
    public bool Locked { get; set; }
    public bool Bound { get; set; }

    /// <summary>1-based position in blocks of 2000 per bag: bag 1 slot 4 is 2005.</summary>
    [JsonIgnore] public int Pos => PageIndex * 2000 + SlotIndex + 1;
    [JsonIgnore] public int ItemStorageId => PageIndex;
    [JsonIgnore] public int SlotNumber => SlotIndex;
}
