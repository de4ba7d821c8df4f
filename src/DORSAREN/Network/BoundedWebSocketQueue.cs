/*
 * Holds outbound packets in FIFO order under three limits: a packet count, a running byte total
 * and a per-packet byte size, with every read and write of the queue taken under one private lock.
 * Producers call TryEnqueue and get a new PacketId for each packet. A sender peeks at the head,
 * then passes that copy back as `expected` to one of the match-guarded removal methods or to
 * TrySendHeadAtomically. Those methods act only if the head is still that exact packet.
 * Delivery-state callbacks from the cancellation handles are handed back through out parameters so
 * they can be invoked after the lock is released, as the parameterless Clear does.
 */
using System;
using System.Collections.Generic;

namespace DORSAREN.Network
{
    /// <summary>
    /// 纯数据结构层：同时受 maxCount / maxTotalBytes 约束的有界队列。
    /// 线程敏感版本：所有状态读写均通过同一把锁保护；回调绝不在锁内调用，调用方在锁外分发。
    /// 单包超限 / 越界均在队列层显式拒绝，不依赖 ArgumentOutOfRange 标准异常。
    /// ByteSize 由入队方传入并固定存储，出队与入队均不再重复调用序列化。
    /// </summary>
    public sealed class BoundedWebSocketQueue<T>
    {
        public int MaxCount { get; }
        public int MaxTotalBytes { get; }
        public int MaxSinglePacketBytes { get; }

        /// <summary>
        /// Reads under the lock so the value matches the queue state that other threads see at the
        /// moment the lock is taken.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>
        /// Exposed as long because it mirrors the long running total, even though MaxTotalBytes is
        /// an int.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                lock (_gate)
                {
                    return _totalBytes;
                }
            }
        }

        private readonly object _gate = new object();
        private readonly Queue<QueuedPacket<T>> _queue = new Queue<QueuedPacket<T>>();
        /// <summary>
        /// Sum of ByteSize over the packets currently queued. Every removal path subtracts the
        /// removed packet's size and clamps the result at zero. Clear resets it to zero.
        /// </summary>
        private long _totalBytes;
        /// <summary>
        /// Last PacketId handed out. Pre-increment makes the first id 1, so a default QueuedPacket
        /// with PacketId 0 cannot match a queued head.
        /// </summary>
        private long _nextPacketId;

        /// <summary>
        /// All three limits must be positive, but they are not checked against each other. A
        /// MaxSinglePacketBytes larger than MaxTotalBytes is accepted.
        /// </summary>
        public BoundedWebSocketQueue(int maxCount, int maxTotalBytes, int maxSinglePacketBytes)
        {
            if (maxCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxCount));
            }
            if (maxTotalBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxTotalBytes));
            }
            if (maxSinglePacketBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSinglePacketBytes));
            }
            MaxCount = maxCount;
            MaxTotalBytes = maxTotalBytes;
            MaxSinglePacketBytes = maxSinglePacketBytes;
        }

        /// <summary>
        /// 尝试入队。
        /// maxCount 写在条件中：达到上限后额外包必返 false。
        /// 队列为空时不以"整体大小"拦截单包（单包大小由 MaxSinglePacketBytes 独立判定）。
        /// 队列非空且再加该包将超 maxTotalBytes 的，整体拒绝。
        /// 入队序号 PacketId 单调递增，供出队与取消时精准匹配。
        /// </summary>
        public bool TryEnqueue(T payload, int byteSize, long connectionGen, long seq = 0L, long deadlineMonoMs = 0L, OutboundCancellationHandle cancelHandle = null)
        {
            // Checked before taking the lock because the limit is immutable. A negative size or an
            // oversize packet is refused with false, not with an exception.
            if (byteSize < 0 || byteSize > MaxSinglePacketBytes)
            {
                return false;
            }

            lock (_gate)
            {
                if (_queue.Count >= MaxCount)
                {
                    return false;
                }
                // The total limit only applies when something is already queued. Example: with
                // MaxTotalBytes 100 and MaxSinglePacketBytes 200, a 150-byte packet enters an
                // empty queue. A following 1-byte packet is then refused because 150 + 1 > 100.
                if (_queue.Count > 0 && (_totalBytes + byteSize) > MaxTotalBytes)
                {
                    return false;
                }

                // The id is assigned inside the lock, so ids increase in the same order as queue
                // positions.
                var assignedId = ++_nextPacketId;
                _queue.Enqueue(new QueuedPacket<T>(payload, byteSize, connectionGen, seq, deadlineMonoMs, cancelHandle, assignedId));
                _totalBytes += byteSize;
                return true;
            }
        }

        /// <summary>
        /// peek 出队头：仅读取不移除。用于出站三态判定——
        /// NotLive 不得弹出丢弃，留作 stop flush（包生命周期契约）。
        /// </summary>
        public bool TryPeek(out QueuedPacket<T> packet)
        {
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    packet = default;
                    return false;
                }
                // QueuedPacket is a value type, so the caller receives a copy. The head stays in
                // place for a later match-guarded removal.
                packet = _queue.Peek();
                return true;
            }
        }

        /// <summary>
        /// Removes whatever is at the head with no identity check and does not touch the packet's
        /// cancellation handle, so no callback is produced.
        /// </summary>
        public bool TryDequeue(out QueuedPacket<T> packet)
        {
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    packet = default;
                    return false;
                }
                packet = _queue.Dequeue();
                _totalBytes = Math.Max(0L, _totalBytes - packet.ByteSize);
                return true;
            }
        }

        /// <summary>
        /// 调用方必须已持有 _gate：判断队头是否与 expected 为同一条包。
        /// </summary>
        private bool IsHeadMatchLocked(QueuedPacket<T> expected)
        {
            if (_queue.Count == 0)
            {
                return false;
            }
            var head = _queue.Peek();
            // Identity is the full field set: the unique PacketId plus every other field, with the
            // handle compared by reference and the payload by EqualityComparer<T>.Default. A stale
            // copy therefore never matches a newer head.
            return head.PacketId == expected.PacketId
                   && head.ConnectionGen == expected.ConnectionGen
                   && head.ByteSize == expected.ByteSize
                   && head.Seq == expected.Seq
                   && head.DeadlineMonoMs == expected.DeadlineMonoMs
                   && ReferenceEquals(head.CancelHandle, expected.CancelHandle)
                   && EqualityComparer<T>.Default.Equals(head.Payload, expected.Payload);
        }

        /// <summary>
        /// 仅当队头与 expected 为同一条包时才移除。用于 AlreadyCancelled：
        /// Clear 可能已在 peek 与本调用之间把这条 head 移走并替换为新包；
        /// 盲目 Dequeue 会误杀无关的新包。
        /// </summary>
        public bool TryDequeueHeadIfMatches(QueuedPacket<T> expected)
        {
            // Removes the packet without changing its handle's state. It returns false, leaving
            // the queue untouched, when the head is empty or is a different packet.
            lock (_gate)
            {
                if (!IsHeadMatchLocked(expected))
                {
                    return false;
                }
                var removed = _queue.Dequeue();
                _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                return true;
            }
        }

        /// <summary>
        /// 匹配确认通过后立即原子锁死 SentOnWire，在同一把队列锁内完成 dequeue + 状态锁死。
        /// 禁止出队与回调之间留出可被 Cancel / Clear 插入的窗口。
        /// </summary>
        public bool TryDequeueHeadAndLockSentOnWire(QueuedPacket<T> expected, long sentMonoMs, out Action<OutboundWireDeliveryState, long> callbackToInvoke)
        {
            lock (_gate)
            {
                if (!IsHeadMatchLocked(expected))
                {
                    callbackToInvoke = null;
                    return false;
                }
                var removed = _queue.Dequeue();
                _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                // The handle is locked while the queue lock is still held. The callback is
                // returned for the caller to invoke after unlocking. The handle's return value is
                // ignored, so true means only that the head was removed.
                if (removed.CancelHandle != null)
                {
                    removed.CancelHandle.TryLockSentOnWire(sentMonoMs, out callbackToInvoke);
                }
                else
                {
                    callbackToInvoke = null;
                }
                return true;
            }
        }

        /// <summary>
        /// Try-cancel 成功后必须把仍挂在队头的该包 dequeue 并锁死 DroppedBeforeSend；
        /// 避免"状态已为终态却仍占队头"的漂移结构。
        /// </summary>
        public bool TryDequeueHeadAndLockDroppedBeforeSend(QueuedPacket<T> expected, out Action<OutboundWireDeliveryState, long> callbackToInvoke)
        {
            // Same match, remove and lock-handle sequence as the SentOnWire variant, but the
            // packet ends in the dropped state.
            lock (_gate)
            {
                if (!IsHeadMatchLocked(expected))
                {
                    callbackToInvoke = null;
                    return false;
                }
                var removed = _queue.Dequeue();
                _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                if (removed.CancelHandle != null)
                {
                    removed.CancelHandle.TryLockDroppedBeforeSend(out callbackToInvoke);
                }
                else
                {
                    callbackToInvoke = null;
                }
                return true;
            }
        }

        /// <summary>
        /// 严格单次 flush 的"读头 + 判断 + 发送"原子块：empty 快照、peek 与 expected 对齐校验、
        /// BeginWireSend 与发送回调本身全部在同一把队列锁内完成。
        /// 线上可见顺序固定为 BeginWireSend → sendToPeer → queue Dequeue → LockSentOnWire / LockDroppedBeforeSend。
        /// </summary>
        public OutboundSendOutcome TrySendHeadAtomically(QueuedPacket<T> expected, Func<T, OutboundSendOutcome> sendToPeer, IMonotonicClock clock, out long sentMonoMs, out Action<OutboundWireDeliveryState, long> sentCallbackToInvoke)
            => TrySendHeadAtomically(expected, sendToPeer, clock, out sentMonoMs, out sentCallbackToInvoke, out _);

        /// <summary>
        /// 原子出队 + 锁死 / 预分类丢弃窗口内若抛异常亦解除 wire-send claim。
        /// 成功路径的可见时序：
        ///   BeginWireSend（超时再判）→ sendToPeer → queue Dequeue → 先移除 → 再 LockSentOnWire。
        /// 预分类失败与其它失败结果均解除 wire-send claim。
        /// alreadyDequeued 表达结构漂移兜底语义；必须与匹配成功时的出队动作同锁判定。
        /// </summary>
        public OutboundSendOutcome TrySendHeadAtomically(QueuedPacket<T> expected, Func<T, OutboundSendOutcome> sendToPeer, IMonotonicClock clock, out long sentMonoMs, out Action<OutboundWireDeliveryState, long> sentCallbackToInvoke, out bool alreadyDequeued)
        {
            sentMonoMs = 0L;
            sentCallbackToInvoke = null;
            alreadyDequeued = false;
            lock (_gate)
            {
                // A head that is missing or replaced is reported as NotLiveStopFlush with nothing
                // removed, so the caller stops flushing instead of discarding anything.
                if (!IsHeadMatchLocked(expected))
                {
                    return OutboundSendOutcome.NotLiveStopFlush;
                }

                var now = clock.NowMs();
                // Because of short-circuiting, TryBeginWireSend is only attempted for a packet
                // that is not already expired or cancelled. If it returns false, that counts as
                // cancelled before send.
                var preCancelled = expected.IsExpiredOrCancelled(now)
                                   || (expected.CancelHandle != null && !expected.CancelHandle.TryBeginWireSend(expected.DeadlineMonoMs, now));
                if (preCancelled)
                {
                    sentMonoMs = now;
                    // atomic 锁内直接 dequeue 并锁死，规避锁外二次 peek 与回调之间的穿插窗口。
                    var removed = _queue.Dequeue();
                    _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                    // When CancelHandle is null the call is skipped and the callback stays null,
                    // the value set at the top of the method.
                    removed.CancelHandle?.TryLockDroppedBeforeSend(out sentCallbackToInvoke);
                    alreadyDequeued = true;
                    return OutboundSendOutcome.CancelledOrExpiredBeforeSend;
                }

                OutboundSendOutcome outcome;
                try
                {
                    // sendToPeer runs while the queue lock is held. Other queue operations wait
                    // until it returns or throws.
                    outcome = sendToPeer(expected.Payload);
                }
                catch
                {
                    // 驱动发送抛出异常时发送语义仍属"未出线"，同一把锁内解除 wire-send claim，
                    // 避免句柄永久卡在 Sending 状态。
                    // 异常继续向上传播，保留外层错误语义可见。
                    expected.CancelHandle?.ReleaseWireSendClaim();
                    // The bare throw rethrows the original exception with its stack. The packet
                    // stays at the head and alreadyDequeued stays false.
                    throw;
                }
                if (outcome == OutboundSendOutcome.SentOnWire)
                {
                    // The sent timestamp is read after the send returns, whereas the pre-send drop
                    // path above records the earlier `now`.
                    sentMonoMs = clock.NowMs();
                    if (IsHeadMatchLocked(expected))
                    {
                        // 先 dequeue 再锁死：彻底消除"锁内已标记 SentOnWire 但仍占队头"的穿插窗口。
                        var removed = _queue.Dequeue();
                        _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                        removed.CancelHandle?.TryLockSentOnWire(sentMonoMs, out sentCallbackToInvoke);
                        alreadyDequeued = true;
                        return outcome;
                    }

                    // If the head no longer matches after the send, the handle of `expected` is
                    // still locked as sent. alreadyDequeued is still reported true so the caller
                    // does not try a second removal.
                    expected.CancelHandle?.TryLockSentOnWire(sentMonoMs, out sentCallbackToInvoke);
                    alreadyDequeued = true;
                    return outcome;
                }

                if (outcome == OutboundSendOutcome.CancelledOrExpiredBeforeSend)
                {
                    sentMonoMs = clock.NowMs();
                    // The claim taken by TryBeginWireSend is released before the packet is removed
                    // and marked as dropped.
                    expected.CancelHandle?.ReleaseWireSendClaim();

                    if (IsHeadMatchLocked(expected))
                    {
                        var removed = _queue.Dequeue();
                        _totalBytes = Math.Max(0L, _totalBytes - removed.ByteSize);
                        removed.CancelHandle?.TryLockDroppedBeforeSend(out sentCallbackToInvoke);
                        alreadyDequeued = true;
                        return outcome;
                    }

                    expected.CancelHandle?.TryLockDroppedBeforeSend(out sentCallbackToInvoke);
                    alreadyDequeued = true;
                    return outcome;
                }

                // Any other outcome leaves the packet at the head with its claim released, so a
                // later flush can try it again.
                expected.CancelHandle?.ReleaseWireSendClaim();
                return outcome;
            }
        }

        public int Clear(out List<Action<OutboundWireDeliveryState, long>> droppedCallbacks)
        {
            List<Action<OutboundWireDeliveryState, long>> pending = null;
            int dropped;
            lock (_gate)
            {
                // The returned count includes packets without a handle and packets whose handle
                // refused the dropped transition.
                dropped = _queue.Count;
                if (dropped > 0)
                {
                    foreach (var item in _queue)
                    {
                        if (item.CancelHandle != null && item.CancelHandle.TryLockDroppedBeforeSend(out var cb))
                        {
                            if (cb != null)
                            {
                                if (pending == null)
                                {
                                    // The list is created lazily, so droppedCallbacks is null when
                                    // no callback was collected. DispatchDroppedCallbacks treats
                                    // null as nothing to do.
                                    pending = new List<Action<OutboundWireDeliveryState, long>>();
                                }
                                pending.Add(cb);
                            }
                        }
                    }
                }
                _queue.Clear();
                _totalBytes = 0L;
            }
            droppedCallbacks = pending;
            return dropped;
        }

        public static void DispatchDroppedCallbacks(List<Action<OutboundWireDeliveryState, long>> callbacks, long nowMonoMs = 0L)
        {
            if (callbacks == null)
            {
                return;
            }
            for (int i = 0; i < callbacks.Count; i++)
            {
                // Callbacks run in queue order, each reported as DroppedBeforeSend with the given
                // timestamp, which defaults to 0.
                OutboundCancellationHandle.InvokeDeliveryCallbackSafely(callbacks[i], OutboundWireDeliveryState.DroppedBeforeSend, nowMonoMs);
            }
        }

        public int Clear()
        {
            // The callbacks are dispatched only after the inner Clear has released the lock, and
            // with a timestamp of 0.
            var dropped = Clear(out var pending);
            DispatchDroppedCallbacks(pending, 0L);
            return dropped;
        }
    }
}
