/*
 * Monster changes for one map in Spawned, Moved and Removed-by-Id lists, where Full marks a whole
 * snapshot and model bindings are optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapMonsterSyncDto
{
    public int MapId { get; set; }
    public bool Full { get; set; }
    public List<MapMonsterDto> Spawned { get; set; } = new();
    public List<MapMonsterDto> Moved { get; set; } = new();
    public List<long> Removed { get; set; } = new();
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
