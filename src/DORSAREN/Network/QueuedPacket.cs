namespace DORSAREN.Network
{
    /// <summary>
    /// 出站队列中的逻辑包装。
    /// ByteSize 在入队时固定，出站路径与队列统计均不再重复计算 payload 大小。
    /// Seq 预留未来接入；DeadlineMonoMs 与 CancelHandle 用于发送前的超时 / 取消判定。
    /// PacketId 用于 head 边界取消与出队匹配。
    /// </summary>
    public readonly record struct QueuedPacket<T>(
        T Payload,
        int ByteSize,
        long ConnectionGen,
        long Seq = 0L,
        long DeadlineMonoMs = 0L,
        OutboundCancellationHandle CancelHandle = null,
        long PacketId = 0L
    )
    {
        /// <summary>
        /// A handle cancellation counts even without a deadline; a zero deadline means no expiry,
        /// and the deadline instant itself already counts as expired.
        /// </summary>
        public bool IsExpiredOrCancelled(long nowMonoMs)
        {
            if (CancelHandle != null && CancelHandle.IsCancelled)
            {
                return true;
            }
            return DeadlineMonoMs > 0L && nowMonoMs >= DeadlineMonoMs;
        }
    }
}
