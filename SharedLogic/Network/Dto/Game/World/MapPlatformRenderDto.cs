/*
 * Render settings made of a source order layer, the map mask layers to disable, and extra fading
 * layers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformRenderDto
{
    public int SourceOrderLayer { get; set; }
    public List<int> DisabledMapMaskLayers { get; set; } = new();
    public List<MapPlatformExtraLayerDto> ExtraLayers { get; set; } = new();
}
