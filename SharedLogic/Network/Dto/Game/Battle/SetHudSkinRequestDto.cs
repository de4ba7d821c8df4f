/*
 * Request body naming the HUD skin to apply; HudSkin may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetHudSkinRequestDto
{
    public string? HudSkin { get; set; }
}
