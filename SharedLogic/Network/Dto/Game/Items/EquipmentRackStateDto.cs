/*
 * Versioned list of rack slots; Slots starts as an empty list, not null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipmentRackStateDto
{
    public long SnapshotVersion { get; set; }
    public List<EquipmentRackSlotDto> Slots { get; set; } = new();
}
