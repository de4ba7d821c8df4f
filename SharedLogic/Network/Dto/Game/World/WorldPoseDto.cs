/*
 * Plain data with no validation: the coordinates are floats, while the scene, nav layer and
 * heading are integers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>大地图权威落点：场景、实例、坐标（px）、导航层与朝向。</summary>
public class WorldPoseDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public int NavLayer { get; set; }
    public int Heading { get; set; }
}
