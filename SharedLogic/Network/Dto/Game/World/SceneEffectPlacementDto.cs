/*
 * One ambient effect instance on a map, with position, asset keys, blend and layer flags, timing,
 * direction and optional points.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SceneEffectPlacementDto
{
    public int InstanceId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public string? PackEntryKey { get; set; }
    public string? CompiledKey { get; set; }
    public bool CompiledAlphaReady { get; set; }
    public bool TopLayer { get; set; }
    public bool Mask { get; set; }
    public bool Additive { get; set; }
    /// <summary>
    /// FrameInterval, Interval and IntervalRange are floats, and IntervalRange is an optional array
    /// next to the single Interval.
    /// </summary>
    public float FrameInterval { get; set; }
    public int Direction { get; set; }
    public int SourceKind { get; set; }
    public float Interval { get; set; }
    public float[]? IntervalRange { get; set; }
    /// <summary>
    /// Optional array of points, each an int array, sent with WalkPackEntryKey and MoveSpeed.
    /// </summary>
    public int[][]? Points { get; set; }
    public string? WalkPackEntryKey { get; set; }
    public int MoveSpeed { get; set; }
}
