/*
 * Gives a teleport target by scene, instance owner and integer X and Y, with ExactPosition, a
 * NavLayer, an optional WorldPose, and a nullable ReloadScene, while QueuedTeleportProbe holds a
 * plain bool.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

/// <summary>teleport_event：权威传送。ReloadScene 缺省按重载处理；CommandId/Frame 为世界指令游标。</summary>
public class TeleportEventDto
{
    public int SceneId { get; set; }
    public long InstanceOwnerId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool ExactPosition { get; set; }
    public int NavLayer { get; set; }
    public bool? ReloadScene { get; set; }
    public WorldPoseDto? WorldPose { get; set; }
    public long? CommandId { get; set; }
    public long? Frame { get; set; }
}
