/*
 * Minimap reply: success, an optional asset view, and a marker list that starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialMinimapViewResponseDto
{
    public bool Success { get; set; }
    public OfficialMinimapAssetViewDto? MinimapAsset { get; set; }
    public List<OfficialMinimapMarkerDto> Markers { get; set; } = new();
}
