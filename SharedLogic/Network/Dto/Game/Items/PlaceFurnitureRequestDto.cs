/*
 * Furniture placement request: item name, layer string, X and Y, and a Dir int.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PlaceFurnitureRequestDto
{
    public string ItemName { get; set; } = "";
    public string Layer { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Dir { get; set; }
}
