/*
 * Speed levels scale linearly to pixels per second, 200 walking and 250 running. AdvanceAxis moves
 * each coordinate independently by at most one step.
 */
namespace Lordemex.SharedLogic.World;

/// <summary>大地图移动规则：速度档换算与按轴推进（客户端与服务端共用）。</summary>
public static class WorldMotionRules
{
    public const int WalkMoveSpeed = 4;
    public const int RunMoveSpeed = 5;

    /// <summary>每一速度档对应的像素/秒。</summary>
    public const double PxPerSecondPerSpeedLevel = 50d;

    /// <summary>速度档 → px/s；非正档位按 0 处理。</summary>
    public static double Speed(int moveSpeed) => Math.Max(0, moveSpeed) * PxPerSecondPerSpeedLevel;

    public static double Speed(bool isRunning) => Speed(isRunning ? RunMoveSpeed : WalkMoveSpeed);

    /// <summary>
    /// 按轴推进：X、Y 各自向目标最多走 step，差值不超过 step 的轴直接吸附到目标
    /// （斜向先走，剩下的一轴再直走；不是直线插值）。
    /// </summary>
    public static void AdvanceAxis(ref double x, ref double y, double targetX, double targetY, double step)
    {
        // NaN, infinite, zero or negative steps leave the position untouched.
        if (!double.IsFinite(step) || step <= 0d) return;
        x = StepToward(x, targetX, step);
        y = StepToward(y, targetY, step);
    }

    private static double StepToward(double value, double target, double step)
    {
        double diff = target - value;
        // Example: value 0, target 7, step 5 moves to 5, and the next call snaps to 7.
        if (Math.Abs(diff) <= step) return target;
        return value + Math.Sign(diff) * step;
    }
}
