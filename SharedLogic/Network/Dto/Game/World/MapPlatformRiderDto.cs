/*
 * One account riding a platform, with its current and target world position, a movement lock and
 * render settings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformRiderDto
{
    public long AccountId { get; set; }
    public float WorldX { get; set; }
    public float WorldY { get; set; }
    public float TargetWorldX { get; set; }
    public float TargetWorldY { get; set; }
    public bool MovementLocked { get; set; }
    public MapPlatformRenderDto Render { get; set; } = new();
}
