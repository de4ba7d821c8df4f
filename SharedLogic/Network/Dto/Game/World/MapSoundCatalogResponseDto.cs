/*
 * Map catalog reply with JSON strings for scenes, map points, teleport points and connections.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapSoundCatalogResponseDto
{
    public bool Success { get; set; }
    /// <summary>
    /// Hash and Unchanged pair with the request's ClientHash to check whether the client's copy is
    /// current.
    /// </summary>
    public string? Hash { get; set; }
    public string? SceneNamesJson { get; set; }
    public string? MapPointsJson { get; set; }
    public string? TeleportPointsJson { get; set; }
    public string? MapConnectionsJson { get; set; }
    public int CurrentMapId { get; set; }
    public MapTileManifestDto? TileManifest { get; set; }
    public MapBgmHandleDto? MapBgm { get; set; }
    public bool Unchanged { get; set; }
    public string? Reason { get; set; }
}
