namespace DORSAREN.Network
{
    /// <summary>
    /// A 端严格 FIFO 单槽缓冲：
    /// - TryAcceptOrStage 按 FIFO 语义工作：队列可接收时直接入队（此时 staging 必为空）；
    ///   队列不可接收且 staging 为空时占性 staging；
    ///   staging 非空时保持既有 false 行为。
    /// - TryFlushStagedToQueue 负责把 staging 内单条 typed 包回填入队：
    ///   activeGen 已失效则直接清空 staging（FIFO 不会再把过期包写回队列）；
    ///   目标队列仍满时保持 staging（FIFO 严格单槽语义）。
    /// 全程不扫描 staging。
    /// </summary>
    public sealed class StrictFifoInboundStaging<T>
    {
        /// <summary>
        /// There is one nullable slot, so the staging area holds at most one packet and is never
        /// scanned.
        /// </summary>
        private QueuedPacket<T>? _staged;

        public bool HasStaged => _staged.HasValue;
        public int StagedCount => _staged.HasValue ? 1 : 0;

        public void Clear()
        {
            _staged = null;
        }

        /// <summary>
        /// 尝试把 staging 中唯一一条回填到队列。
        /// 返回 true 表示 staging 已处理（为空 或 已入队）：
        ///   - activeGen 已失效：直接清空，返回 true；
        ///   - 队列仍满：保持 staging，返回 false。
        /// </summary>
        public bool TryFlushStagedToQueue(BoundedWebSocketQueue<T> queue, long activeGen)
        {
            if (!_staged.HasValue)
            {
                return true;
            }

            var staged = _staged.Value;
            // A packet from an older connection generation is dropped instead of re-queued, and
            // true is returned because the slot is now empty.
            if (staged.ConnectionGen != activeGen)
            {
                _staged = null;
                return true;
            }

            // The packet is re-enqueued without its deadline, handle or Seq, and it gets a fresh
            // PacketId.
            if (queue.TryEnqueue(staged.Payload, staged.ByteSize, staged.ConnectionGen))
            {
                _staged = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// FIFO 单槽接收入口。
        /// byteSize 与 MaxSinglePacketBytes 对齐：超限直接 false。
        /// 队列能接 → TryEnqueue（保持 staging 为空）；
        /// 队列不能接且 staging 为空 → 占性 staging；
        /// 队列不能接且 staging 非空 → false（FIFO 严格不覆盖）。
        /// </summary>
        public bool TryAcceptOrStage(BoundedWebSocketQueue<T> queue, T payload, int byteSize, long connectionGen)
        {
            // This mirrors the queue's own single-packet check, so an oversized packet is rejected
            // and never staged.
            if (byteSize < 0 || byteSize > queue.MaxSinglePacketBytes)
            {
                return false;
            }

            // An occupied slot rejects even when the queue has room, so a newer packet never
            // overtakes the staged one.
            if (_staged.HasValue)
            {
                return false;
            }

            if (queue.TryEnqueue(payload, byteSize, connectionGen))
            {
                return true;
            }

            // The packet is staged only when the queue refuses it for count or total bytes, and
            // true is returned because it is now held.
            _staged = new QueuedPacket<T>(payload, byteSize, connectionGen);
            return true;
        }
    }
}
