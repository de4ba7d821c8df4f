/*
 * One furniture item, given by string key on a named layer, at X and Y with a direction.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FurnitureItemDto
{
    public string Item { get; set; } = "";
    public string Layer { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Dir { get; set; }
}
