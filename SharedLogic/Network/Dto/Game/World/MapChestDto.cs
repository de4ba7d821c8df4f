/*
 * One chest on the map, with its id, model and position.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapChestDto
{
    public string ChestId { get; set; } = "";
    public string? Model { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}
