/*
 * One rack slot: set index, part, item id, uid, bound flag and raw JSON instance data; an unset
 * JsonElement has ValueKind Undefined.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipmentRackSlotDto
{
    public int SetIndex { get; set; }
    public int Part { get; set; }
    public int ItemId { get; set; }
    public long Uid { get; set; }
    public bool Bound { get; set; }
    public JsonElement InstanceData { get; set; }
}
