/*
 * Hue choices for a mount accessory and the index of the default one.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialMountAccessoryStyleDto
{
    public int[] Hues { get; set; } = Array.Empty<int>();
    public int DefaultIndex { get; set; }
}
