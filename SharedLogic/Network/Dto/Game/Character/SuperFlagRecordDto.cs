/*
 * One saved location: Scene, X, Y and an optional Note.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SuperFlagRecordDto
{
    public int Scene { get; set; }
    public string? Note { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
