/*
 * A character's current cute pet: shape id, visibility, level, name and stamina.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CutePetStateDto
{
    public int ShapeId { get; set; }
    public bool Visible { get; set; }
    public int Level { get; set; }
    public string Name { get; set; } = "";
    public int Stamina { get; set; }
}
