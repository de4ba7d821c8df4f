/*
 * One minimap marker, holding both its official and display coordinates plus NPC and task flags.
 * The Target* fields and IsChildSceneEntrance describe a destination scene, that scene's map
 * height, and a position in official coordinates.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OfficialMinimapMarkerDto
{
    public string Name { get; set; } = "";
    public int Category { get; set; }
    public double OfficialX { get; set; }
    public double OfficialY { get; set; }
    public double DisplayX { get; set; }
    public double DisplayY { get; set; }
    public string? SpawnId { get; set; }
    public int NpcId { get; set; }
    public bool IsIndoor { get; set; }
    public bool IsTaskTarget { get; set; }
    public int SourceIndex { get; set; }
    public string Description { get; set; } = "";
    public int TargetSceneId { get; set; }
    public int TargetMapHeight { get; set; }
    public double TargetOfficialX { get; set; }
    public double TargetOfficialY { get; set; }
    public bool IsChildSceneEntrance { get; set; }
}
