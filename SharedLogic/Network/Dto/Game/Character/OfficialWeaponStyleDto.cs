/*
 * A weapon style given as an id and a display name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialWeaponStyleDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
