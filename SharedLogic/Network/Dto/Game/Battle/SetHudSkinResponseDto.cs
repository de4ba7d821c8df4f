/*
 * Reply to a HUD skin change: a success flag, an optional reason and the resulting skin.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetHudSkinResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? HudSkin { get; set; }
}
