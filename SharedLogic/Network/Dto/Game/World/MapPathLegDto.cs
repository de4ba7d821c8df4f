/*
 * One leg of a route, where Kind selects which of the other fields apply: walk targets, a scene
 * change, an NPC option or a bag item.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>寻路的一段：走到（walk / arrive_final）、切图、传送 NPC 或用传送道具。</summary>
public class MapPathLegDto
{
    public string Kind { get; set; } = "";
    public int Scene { get; set; }
    public float WalkX { get; set; }
    public float WalkY { get; set; }
    /// <summary>
    /// Intermediate points along the walk, and the list starts empty.
    /// </summary>
    public List<WorldPointDto> Waypoints { get; set; } = new();
    public int ToScene { get; set; }
    public float LandX { get; set; }
    public float LandY { get; set; }
    public int NavLayer { get; set; }
    public bool ExactPosition { get; set; }
    public bool WorldManaged { get; set; }
    public int NpcId { get; set; }
    public string? NpcNodeId { get; set; }
    public string? NpcOptionId { get; set; }
    public string? ItemUseKind { get; set; }
    /// <summary>
    /// BagPage and BagSlot find the item in the bag when a leg uses a teleport item.
    /// </summary>
    public int BagPage { get; set; }
    public int BagSlot { get; set; }
    public int EndpointIndex { get; set; }
}
