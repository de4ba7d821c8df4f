/*
 * One floor in the tower list, with its label and cleared flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerFloorNodeDto
{
    public int Floor { get; set; }
    public string? LabelZh { get; set; }
    public bool IsCleared { get; set; }
}
