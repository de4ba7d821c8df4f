/*
 * Describes how a map's tiles and extras are built from resource pack entries.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>地图瓦片资源清单（高清图块包、尺寸、遮罩层）与本图 NPC 视图。</summary>
public class MapTileManifestDto
{
    public int MapId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// A double, so fractional scales are allowed.
    /// </summary>
    public double SourcePixelScale { get; set; }
    public uint SourceMapUid { get; set; }
    public string? TileResourcePack { get; set; }
    public uint[]? TileEntryUids { get; set; }
    public int TileSourceWidth { get; set; }
    public int TileSourceHeight { get; set; }
    /// <summary>
    /// Per-key size arrays for tiles that do not use TileSourceWidth and TileSourceHeight.
    /// </summary>
    public Dictionary<int, int[]>? TileSizeOverrides { get; set; }
    /// <summary>
    /// Two nested int keys lead to an entry uid, and these extra tiles are sized by
    /// ExtraSourceWidth and ExtraSourceHeight.
    /// </summary>
    public Dictionary<int, Dictionary<int, uint>>? ExtraTiles { get; set; }
    public int ExtraSourceWidth { get; set; }
    public int ExtraSourceHeight { get; set; }
    public Dictionary<int, int>? MaskLayers { get; set; }
    public List<ModelEntityViewDto>? SceneNpcViews { get; set; }
    public List<ModelBindingDto>? SceneModelBindings { get; set; }
}
