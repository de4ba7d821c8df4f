/*
 * One visible monster, whose long Id is the key that the sync Removed list refers to, and whose
 * Model defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapMonsterDto
{
    public long Id { get; set; }
    public string Model { get; set; } = "";
    public string? Name { get; set; }
    public string? Title { get; set; }
    public int Level { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
}
