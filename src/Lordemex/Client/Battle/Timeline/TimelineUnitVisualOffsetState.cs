/*
 * A mutable holder of a unit's timeline alpha values and force-out flags, made only of plain
 * auto-properties with no checks.
 */
namespace Lordemex.Client.Battle.Timeline
{
    /// <summary>单位时间线表现的透明度相关状态：idle 透明度与力竭隐身标记。</summary>
    public sealed class TimelineUnitVisualOffsetState
    {
        /// <summary>
        /// Alpha used while the unit is idle; no range is enforced.
        /// </summary>
        public float IdleAlpha { get; set; }
        /// <summary>时间线 alpha 缓动峰值（TweenPeak）。</summary>
        public float AlphaTweenPeak { get; set; }
        /// <summary>已显式写入力竭强制出场。</summary>
        public bool SimulatedPowerForceOut { get; set; }
        /// <summary>已显式要求力竭结束时维持隐身。</summary>
        public bool WaitForPowerForceOutHide { get; set; }
        /// <summary>仍有未消费的状态备份。</summary>
        public bool HasStatusBackup { get; set; }
    }
}
