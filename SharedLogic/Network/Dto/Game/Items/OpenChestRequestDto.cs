/*
 * Chest open request with a chest id, a map id, and X and Y.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OpenChestRequestDto
{
    public string ChestId { get; set; } = "";
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
