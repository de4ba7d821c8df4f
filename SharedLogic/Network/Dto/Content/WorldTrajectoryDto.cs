/*
 * Describes one world trajectory command keyed by ScopeToken, CommandId and Frame, the same fields
 * that ContentWorldMotionAckRequestDto carries. TargetKind defaults to empty while EntityId and
 * BindingId are optional. Points, Effects and OpacityTweens default to empty lists. JumpPeak and
 * JumpCount stay null unless set.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>权威世界轨迹：目标、路点、插值方式与外观/透明度变化。</summary>
public class WorldTrajectoryDto
{
    public string? ScopeToken { get; set; }
    public long CommandId { get; set; }
    public long Frame { get; set; }
    public string? ActivationId { get; set; }
    public string TargetKind { get; set; } = "";
    public string? EntityId { get; set; }
    public string? BindingId { get; set; }
    public WorldPoseDto Pose { get; set; }
    public List<WorldPointDto> Points { get; set; } = new();
    public string? Interpolation { get; set; }
    public double SpeedWorldPerSecond { get; set; }
    public float? JumpPeak { get; set; }
    public int? JumpCount { get; set; }
    public bool ApplyHeading { get; set; }
    public bool Completed { get; set; }
    public WorldActorAppearanceDto? Appearance { get; set; }
    public List<WorldActorEffectDto> Effects { get; set; } = new();
    public List<WorldActorOpacityTweenDto> OpacityTweens { get; set; } = new();
}
