/*
 * Holds grid, speed and stuck-detection constants for cross-map navigation, deriving pixel speeds
 * from WorldMotionRules.Speed instead of storing them.
 */
using Lordemex.SharedLogic.World;

/// <summary>跨图寻路执行参数(网格尺寸 + 移动速度 + 卡死判定阈值)。
/// 速度以 WorldMotionRules.Speed 为单一来源,此处仅做换算。</summary>
public static class NavTuning
{
    /// <summary>A* 网格格子边长(px)。</summary>
    public const int CellSize = 20;

    /// <summary>速度整数档:走/跑。</summary>
    public const int WalkMoveSpeed = 4;
    /// <summary>
    /// PxPerSecFor turns either integer tier into px/s through WorldMotionRules.Speed, while the
    /// Walk and Dash properties ask it by the running flag instead.
    /// </summary>
    public const int DashMoveSpeed = 5;

    /// <summary>由走/跑整数档派生 px/s。</summary>
    public static float PxPerSecFor(int moveSpeed) => (float)WorldMotionRules.Speed(moveSpeed);

    /// <summary>走速(px/s)。</summary>
    public static float WalkPxPerSec => (float)WorldMotionRules.Speed(isRunning: false);

    /// <summary>跑速(px/s)。</summary>
    public static float DashPxPerSec => (float)WorldMotionRules.Speed(isRunning: true);

    /// <summary>卡死判定:每帧进度低于此值(px)视为无进展。</summary>
    public const float ProgressEpsilonPx = 0.5f;

    /// <summary>连续无进展达到此帧数时重派移动。</summary>
    public const int StuckRetryFrames = 5;

    /// <summary>连续无进展达到此帧数时中止。</summary>
    public const int StuckAbortFrames = 10;

    /// <summary>跟随路径重派阈值(px)。</summary>
    public const float FollowRepathDist = 10f;
}
