namespace DORSAREN.Network
{
    /// <summary>
    /// 单次 Flush 的结果（可观测）。
    /// SentCount：本轮真正发出的包数。
    /// DroppedStaleCount：因 ConnectionGen 不匹配被丢弃的旧世代包。
    /// PausedForBackpressure：本轮是否因背压而提前停止 drain（保留在队列中）。
    /// PermanentFailure：本轮是否因连接无条件不可用（非临时断链 / connection_gen 终止）而清空整个队列。
    /// FailedGen：当 PermanentFailure=true 时，被标记为不可用的 connection_gen 值（同一 gen 上限制反复清空）。
    /// DroppedCancelledOrExpiredCount：发送前因 CancelHandle / DeadlineMonoMs 被跳过且仅剔除该条包的条数。
    /// </summary>
    public readonly record struct OutboundFlushResult(
        int SentCount,
        int DroppedStaleCount,
        int DroppedCancelledOrExpiredCount,
        bool PausedForBackpressure,
        bool PermanentFailure,
        long FailedGen
    );
}
