namespace Lordemex.SharedLogic.Network;

/// <summary>Step timing shared by server path playback and client locomotion (classic 30 FPS frames).</summary>
public static class LocomotionTiming
{
    public const float ServerClassicFramesPerSecond = 30f;
    public const double FrameBudgetSeconds = 1d / ServerClassicFramesPerSecond;
    /// <summary>Longest frame a single step may consume, so a hitch does not teleport a walker.</summary>
    public const double FrameBudgetMaximumSeconds = 0.25d;
}
