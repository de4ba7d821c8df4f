/*
 * Player presence for one map, where Left holds only ids that match MapPlayerDto.PlayerId and the
 * other three lists hold full entries.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>同图玩家在场同步（全量或增量）及本图资源清单。</summary>
public class MapPlayerSyncDto
{
    public int MapId { get; set; }
    /// <summary>
    /// When Full is set, the lists describe the whole map, not only the changes.
    /// </summary>
    public bool Full { get; set; }
    public List<MapPlayerDto> Entered { get; set; } = new();
    public List<MapPlayerDto> AppearanceChanged { get; set; } = new();
    public List<MapPlayerDto> Moved { get; set; } = new();
    public List<long> Left { get; set; } = new();
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public MapTileManifestDto? TileManifest { get; set; }
    public MapBgmHandleDto? MapBgm { get; set; }
    public List<ModelEntityViewDto>? SceneNpcViews { get; set; }
    public SceneVisualViewDto? SceneEffects { get; set; }
}
