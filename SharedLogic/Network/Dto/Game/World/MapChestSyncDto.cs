/*
 * Chest changes for one map, where Full marks a complete set and the Spawned list and the Removed
 * ids otherwise act as changes.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapChestSyncDto
{
    public int MapId { get; set; }
    public bool Full { get; set; }
    public bool Revived { get; set; }
    public List<MapChestDto> Spawned { get; set; } = new();
    public List<string> Removed { get; set; } = new();
}
