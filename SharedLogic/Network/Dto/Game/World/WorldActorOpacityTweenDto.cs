/*
 * Plain wire data for an actor opacity tween, with no logic or range checks of its own.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>透明度渐变：Frames 帧内把透明度累加 Delta；Time、LastS 为播放进度（客户端推进）。</summary>
public class WorldActorOpacityTweenDto
{
    public int Time { get; set; }
    public int Frames { get; set; }
    public double Delta { get; set; }
    public double LastS { get; set; }
}
