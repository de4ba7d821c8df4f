/*
 * Holds init-only tuning values for a war QTE, each with a default, so callers override only the
 * values that differ through an object initializer or a with-expression.
 */
namespace DORSAREN.wdfp.Game.QTE;

public sealed record OfficialWarQteOptions
{
    public int NeedTimes { get; init; } = 15;
    public int LeftTimes { get; init; } = 15;
    public int TotalFrames { get; init; } = 36;
    public int ClickStartFrame { get; init; } = 13;
    public int ClickEndFrame { get; init; } = 27;
    /// <summary>
    /// With the defaults, the perfect window of frames 24–27 sits inside the click window of 13–27
    /// and ends on the same frame, all within 36 total frames.
    /// </summary>
    public int PerfectStartFrame { get; init; } = 24;
    public int PerfectEndFrame { get; init; } = 27;
    public int WindowToleranceFrames { get; init; } = 2;
    public bool CanSkip { get; init; } = true;
    public string Title { get; init; } = "战斗卸势 · QTE";
    public string Hint { get; init; } = "游标滑入卸势窗时按 Space 或点击【卸势】化解敌招！";
    public string ShieldWdfKey { get; init; } = "wdf/补充资源/电影动画/addon/dun.tcp";
    public double PostHitHoldSec { get; init; } = 0.25;
}
