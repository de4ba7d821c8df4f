/*
 * Route query from a start scene, position and layer to a target, given either as coordinates or
 * as an NPC or spawn id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>寻路请求：坐标为格（px / 20）。</summary>
public class MapPathfindRequestDto
{
    public int FromScene { get; set; }
    /// <summary>
    /// Given in cells, so a start at pixel 410 becomes 20.5.
    /// </summary>
    public float FromX { get; set; }
    public float FromY { get; set; }
    public int FromLayer { get; set; }
    public int ToScene { get; set; }
    public float ToX { get; set; }
    public float ToY { get; set; }
    public int ToLayer { get; set; }
    public string? TargetNpcName { get; set; }
    public string? TargetNpcId { get; set; }
    public string? TargetSpawnId { get; set; }
    public bool CurrentMapOnly { get; set; }
    public bool PreviewMapRoute { get; set; }
    /// <summary>
    /// These Allow switches list which ways of travel the route may use.
    /// </summary>
    public bool AllowFly { get; set; }
    public bool AllowCityFlag { get; set; }
    public bool AllowSuperFlag { get; set; }
}
