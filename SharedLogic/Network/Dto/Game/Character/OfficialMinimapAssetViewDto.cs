/*
 * Minimap texture and projection data for one scene. It holds the world size, texture entry,
 * optional projection rectangle and insets, marker colours by category, and exit markers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialMinimapAssetViewDto
{
    public int SceneId { get; set; }
    public int SourceMapId { get; set; }
    public int WorldWidth { get; set; }
    public int WorldHeight { get; set; }
    public string? PackEntryKey { get; set; }
    /// <summary>x, y, w, h；缺省时整张贴图为投影区。</summary>
    public float[]? FullMapRect { get; set; }
    public float[]? PcOuterInsets { get; set; }
    /// <summary>标记分类 → 颜色（常态、悬停）。</summary>
    public Dictionary<int, uint[]>? MarkerColors { get; set; }
    /// <summary>每项 (x, y, 目标场景)。</summary>
    public List<int[]>? ExitMarkers { get; set; }
}
