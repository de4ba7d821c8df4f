/*
 * Sends queued outbound packets to the peer each frame, up to MaxSendPerFrame. Each packet it
 * removes has its cancellation handle locked as SentOnWire or DroppedBeforeSend, and the callback
 * returned by that lock is invoked. The public entry points stack up. FlushFrame adapts
 * queue.TrySendHeadAtomically. The two-helper FlushFrameWithAtomicCommit adapts a caller's
 * send-and-commit function. Both end in the three-helper overload, which owns the loop. For each
 * head, a stale generation or an expired or cancelled packet is dropped before sending. Otherwise
 * the send step runs, and its outcome decides whether to dequeue, retry next frame or stop.
 */
using System;


namespace DORSAREN.Network;

/// <summary>
/// GameSocket 出站 flush 决策引擎（纯 C# 框架内核，无 Godot 依赖）。
///
/// 职责边界：
///   - 每帧最多发送 <see cref="MaxSendPerFrame"/> 条，传输关闭或队列为空时停止。
///   - 队首 <c>ConnectionGen</c> 与当前代际不一致 → 视为上连产物，出队并以 <c>DroppedBeforeSend</c> 通知。
///   - 队首已过期 / 已取消 → 出队并以 <c>DroppedBeforeSend</c> 通知。
///   - 发送结果由 <see cref="OutboundSendOutcome"/> 区分：
///     Success → 出队并锁定 <c>SentOnWire</c>（调用方未出队时由 driver 兜底）；
///     CancelledOrExpiredBeforeSend → 出队并锁定 <c>DroppedBeforeSend</c>；
///     BusyRetryNextFrame → 队首保留，下一帧重试；
///     NotLiveStopFlush → 停止 flush。
///   - 纯决策逻辑，不依赖 Godot；可被单元测试直接驱动。
/// </summary>
public sealed class OutboundFlushDriver<T>
{
	public int MaxSendPerFrame { get; }

	public OutboundFlushDriver(int maxSendPerFrame = 32)
	{
		// A cap of zero or less is rejected, so every frame can send at least one packet.
		if (maxSendPerFrame <= 0) throw new ArgumentOutOfRangeException(nameof(maxSendPerFrame));
		MaxSendPerFrame = maxSendPerFrame;
	}

	/// <summary>
	/// 执行一帧出站 flush：对单包的发送委托给队列的 <c>TrySendHeadAtomically</c>，
	/// 由它在同一原子动作内完成发送、出队与状态锁定。
	/// </summary>
	public OutboundFlushResult FlushFrame(
	    BoundedWebSocketQueue<T> queue,
	    Func<long> getCurrentGen,
	    Func<bool> isTransportOpen,
	    Func<T, OutboundSendOutcome> sendToPeer,
	    IMonotonicClock? clock = null)
	{
	    // The same clock is passed down, so drop, send and fallback timestamps all come from one
	    // source.
	    var clk = clock ?? StopwatchMonotonicClock.Instance;
	    return FlushFrameWithAtomicCommit(
	        queue,
	        getCurrentGen,
	        isTransportOpen,
	        (QueuedPacket<T> head, Func<long, Action<OutboundWireDeliveryState, long>?> _, Func<Action<OutboundWireDeliveryState, long>?> _) =>
	        {
	            // The queue method performs the send, the removal and the lock itself, and reports
	            // alreadyDequeued. For that reason the two commit helpers are ignored here.
	            var outcome = queue.TrySendHeadAtomically(
	                head,
	                sendToPeer,
	                clk,
	                out long actionMonoMs,
	                out Action<OutboundWireDeliveryState, long>? deliveryCallback,
	                out bool alreadyDequeued);
	            return new OutboundAtomicSendStepResult(outcome, actionMonoMs, deliveryCallback, alreadyDequeued);
	        },
	        clk);
	}

	/// <summary>
	/// 调用方在自身原子块内完成发送与提交的版本：回调返回（结果码, 动作时间, 待派发回调）。
	/// 结果为 <see cref="OutboundSendOutcome.CancelledOrExpiredBeforeSend"/> 且已带回调或句柄状态已离开 <c>None</c> 时，
	/// 视为调用方已经出队。
	/// </summary>
	public OutboundFlushResult FlushFrameWithAtomicCommit(
	    BoundedWebSocketQueue<T> queue,
	    Func<long> getCurrentGen,
	    Func<bool> isTransportOpen,
	    Func<QueuedPacket<T>, Func<long, Action<OutboundWireDeliveryState, long>?>, (OutboundSendOutcome Outcome, long ActionMonoMs, Action<OutboundWireDeliveryState, long>? PendingCallback)> sendAndCommitHead,
	    IMonotonicClock? clock = null)
	{
	    return FlushFrameWithAtomicCommit(
	        queue,
	        getCurrentGen,
	        isTransportOpen,
	        (QueuedPacket<T> head, Func<long, Action<OutboundWireDeliveryState, long>?> commitSentInsideLock, Func<Action<OutboundWireDeliveryState, long>?> _) =>
	        {
	            var (outcome, actionMonoMs, pendingCallback) = sendAndCommitHead(head, commitSentInsideLock);
	            // A cancelled outcome is treated as already removed when the caller returned a
	            // callback or the handle has left None. For Success, removal is known only through
	            // commitSentInsideLock, which sets dequeuedByCallback in the final overload.
	            bool postAlreadyDequeued = outcome == OutboundSendOutcome.CancelledOrExpiredBeforeSend &&
	                                       (pendingCallback != null ||
	                                        (head.CancelHandle != null && head.CancelHandle.DeliveryState != OutboundWireDeliveryState.None));
	            return new OutboundAtomicSendStepResult(outcome, actionMonoMs, pendingCallback, postAlreadyDequeued);
	        },
	        clock);
	}

	/// <summary>
	/// FlushFrame 集群的最终收束入口。
	/// 回调第二个参数在锁内完成「出队 → LockSentOnWire」，第三个参数在锁内完成「出队 → LockDroppedBeforeSend」。
	/// </summary>
	public OutboundFlushResult FlushFrameWithAtomicCommit(
	    BoundedWebSocketQueue<T> queue,
	    Func<long> getCurrentGen,
	    Func<bool> isTransportOpen,
	    Func<QueuedPacket<T>, Func<long, Action<OutboundWireDeliveryState, long>?>, Func<Action<OutboundWireDeliveryState, long>?>, OutboundAtomicSendStepResult> sendAndCommitHead,
	    IMonotonicClock? clock = null)
	{
		int sent = 0;
		int dropped = 0;
		// Kept apart from dropped, so the result separates generation mismatches from expiry,
		// cancellation and sender-side drops.
		int staleDrop = 0;
		var clk = clock ?? StopwatchMonotonicClock.Instance;
	
		// All three conditions are checked again on every pass, so a transport that closes
		// mid-frame stops the loop before the next head.
		while (sent < MaxSendPerFrame && isTransportOpen() && queue.TryPeek(out var head))
		{
			long currentGen = getCurrentGen();
			if (head.ConnectionGen != currentGen)
			{
				// 上连产物：出队丢弃，绝不回填。
				if (queue.TryDequeueHeadAndLockDroppedBeforeSend(head, out Action<OutboundWireDeliveryState, long>? staleCallback))
				{
	                // The callback runs only when this call actually removed the head and locked
	                // its state.
	                OutboundCancellationHandle.InvokeDeliveryCallbackSafely(staleCallback, OutboundWireDeliveryState.DroppedBeforeSend, clk.NowMs());
				}
				staleDrop++;
				continue;
			}
	
			// One clock reading serves both the expiry test and the timestamp of the drop
			// callback.
			long nowMs = clk.NowMs();
			if (head.IsExpiredOrCancelled(nowMs))
			{
				if (queue.TryDequeueHeadAndLockDroppedBeforeSend(head, out Action<OutboundWireDeliveryState, long>? expCallback))
				{
					OutboundCancellationHandle.InvokeDeliveryCallbackSafely(expCallback, OutboundWireDeliveryState.DroppedBeforeSend, nowMs);
				}
				dropped++;
				continue;
			}

			// Both commit lambdas capture this flag. When a caller-side commit removes the head,
			// the flag stops the driver from removing it a second time.
			bool dequeuedByCallback = false;
			var atomicSend = sendAndCommitHead(
				head,
				(tsMonoMs) =>
				{
					if (queue.TryDequeueHeadAndLockSentOnWire(head, tsMonoMs, out var pendingCallback))
					{
						dequeuedByCallback = true;
					}
					return pendingCallback;
				},
				() =>
				{
					if (queue.TryDequeueHeadAndLockDroppedBeforeSend(head, out var pendingCallback))
					{
						dequeuedByCallback = true;
					}
					return pendingCallback;
				});

			bool alreadyDequeued = atomicSend.AlreadyDequeued || dequeuedByCallback;
			Action<OutboundWireDeliveryState, long>? callback = atomicSend.PendingCallback;
	
			switch (atomicSend.Outcome)
			{
				case OutboundSendOutcome.Success:
					{
						// An ActionMonoMs of zero or less means the step supplied no time, so the
						// current clock reading is used.
						long tsMono = atomicSend.ActionMonoMs > 0L ? atomicSend.ActionMonoMs : clk.NowMs();

						// 调用方尚未出队时，driver 兜底出队并锁定 SentOnWire。
						if (!alreadyDequeued)
						{
							// If the head can no longer be removed but its handle is still None,
							// the handle is locked directly so it still ends in SentOnWire. A
							// callback returned by the send step takes precedence over one
							// obtained here.
							if (queue.TryDequeueHeadAndLockSentOnWire(head, tsMono, out var sentCallback))
							{
								if (callback == null)
								{
									callback = sentCallback;
								}
							}
							else if (head.CancelHandle != null && head.CancelHandle.DeliveryState == OutboundWireDeliveryState.None)
							{
								head.CancelHandle.TryLockSentOnWire(tsMono, out Action<OutboundWireDeliveryState, long>? lockedCallback);
								if (callback == null)
								{
									callback = lockedCallback;
								}
							}
						}

						OutboundCancellationHandle.InvokeDeliveryCallbackSafely(callback, OutboundWireDeliveryState.SentOnWire, tsMono);
						// Only successful sends count toward MaxSendPerFrame. Drops of any kind
						// let the loop keep going in the same frame.
						sent++;
						continue;
					}
				case OutboundSendOutcome.CancelledOrExpiredBeforeSend:
					{
						long tsMono = atomicSend.ActionMonoMs > 0L ? atomicSend.ActionMonoMs : clk.NowMs();

						// 调用方尚未出队时，driver 兜底出队并锁定 DroppedBeforeSend。
						if (!alreadyDequeued)
						{
							// Mirrors the Success fallback, but locks DroppedBeforeSend and takes
							// no timestamp for the lock.
							if (queue.TryDequeueHeadAndLockDroppedBeforeSend(head, out var droppedCallback))
							{
								if (callback == null)
								{
									callback = droppedCallback;
								}
							}
							else if (head.CancelHandle != null && head.CancelHandle.DeliveryState == OutboundWireDeliveryState.None)
							{
								head.CancelHandle.TryLockDroppedBeforeSend(out Action<OutboundWireDeliveryState, long>? lockedCallback);
								if (callback == null)
								{
									callback = lockedCallback;
								}
							}
						}

						OutboundCancellationHandle.InvokeDeliveryCallbackSafely(callback, OutboundWireDeliveryState.DroppedBeforeSend, tsMono);
						dropped++;
						continue;
					}
				case OutboundSendOutcome.BusyRetryNextFrame:
					// 队首保持原位，下一帧重试。
					return new OutboundFlushResult(sent, staleDrop, dropped, true, false, 0L);
				case OutboundSendOutcome.NotLiveStopFlush:
					// 传输已不可用：停止 flush，由上层处理关闭路径。
					return new OutboundFlushResult(sent, staleDrop, dropped, false, false, 0L);
				default:
					// 未知结果：按永久失败返回，并带上当前连接代际。
					return new OutboundFlushResult(sent, staleDrop, dropped, false, true, currentGen);
			}
		}
	
		// Reached when the frame cap is hit, the transport is closed, or the queue is empty.
		return new OutboundFlushResult(sent, staleDrop, dropped, false, false, 0L);
	}
}
