/*
 * Delivers inbound packets from a bounded queue once per frame, within a packet cap, a byte cap
 * and a time budget, and discards packets whose connection generation is no longer current. Each
 * pass peeks at the head and compares its generation with getCurrentGen. It removes the head only
 * through TryDequeueHeadIfMatches, so a head that changed between the peek and the removal is left
 * in place and peeked again. The overload without a generation argument wraps its handler in a
 * lambda and forwards the call.
 */
using System;


namespace DORSAREN.Network;

/// <summary>
/// 接收端单 Process 帧预算控制器：
/// 每帧从 InboundQueue 取 ≤ <see cref="MaxPacketsPerFrame"/> 包 / ≤ <see cref="MaxBytesPerFrame"/> 字节 / ≤ <see cref="MaxBudgetMs"/> ms，
/// 超预算停止并留队，等下一帧继续。每帧至少派发一包。
/// 纯框架逻辑，不依赖 Godot，可被单元测试驱动。
/// </summary>
public sealed class FrameBudgetPacketDispatcher<T>
{
	public int MaxPacketsPerFrame { get; }
	public int MaxBytesPerFrame { get; }
	public long MaxBudgetMs { get; }

	public FrameBudgetPacketDispatcher(
	    int maxPacketsPerFrame = 32,
	    int maxBytesPerFrame = 2 * 1024 * 1024,
	    long maxBudgetMs = 6)
	{
		// The packet and byte caps must be positive. A time budget of 0 is allowed and turns off
		// the time check in the loop.
		if (maxPacketsPerFrame <= 0) throw new ArgumentOutOfRangeException(nameof(maxPacketsPerFrame));
		if (maxBytesPerFrame <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytesPerFrame));
		if (maxBudgetMs < 0) throw new ArgumentOutOfRangeException(nameof(maxBudgetMs));
		MaxPacketsPerFrame = maxPacketsPerFrame;
		MaxBytesPerFrame = maxBytesPerFrame;
		MaxBudgetMs = maxBudgetMs;
	}

	/// <summary>
	/// 消费当前帧队列头部的包，直到队空或命中预算。
	/// generation 与当前不一致的包直接出队丢弃；派发后若 generation 发生变化则立即停止。
	/// 出队包的 ConnectionGen 会一并传给 <paramref name="onPacketWithGen"/>。
	/// </summary>
	/// <param name="queue">收包有界队列</param>
	/// <param name="getCurrentGen">当前连接 generation 读取函数</param>
	/// <param name="clock">单调时钟（Godot 侧注入）</param>
	/// <param name="onPacketWithGen">每出一条包调用一次，调用方负责分发给上层 handler</param>
	/// <param name="droppedStaleCount">输出：本帧因 generation 过期被丢弃的包数</param>
	/// <returns>本帧实际消费包数</returns>
	public int DispatchFrame(
	    BoundedWebSocketQueue<T> queue,
	    Func<long> getCurrentGen,
	    IMonotonicClock clock,
	    Action<T, long> onPacketWithGen,
	    out int droppedStaleCount)
	{
	    droppedStaleCount = 0;
	    int dispatched = 0;
	    long dispatchedBytes = 0;
	    long nowStart = clock.NowMs();
	    while (true)
	    {
	        // Limits are checked only after at least one dispatch, so a current-generation head is
	        // always dispatched even if it alone exceeds the byte cap. With the defaults the frame
	        // ends after 32 packets, after 2 MiB, or once 6 ms have passed.
	        if (dispatched > 0 && (
	            dispatched >= MaxPacketsPerFrame ||
	            dispatchedBytes >= MaxBytesPerFrame ||
	            (MaxBudgetMs > 0 && clock.NowMs() - nowStart >= MaxBudgetMs)))
	        {
	            break;
	        }
	        if (!queue.TryPeek(out QueuedPacket<T> head))
	        {
	            break;
	        }
	        long currentGen = getCurrentGen();
	        // Stale packets use up no budget. The loop continues whether or not the removal
	        // succeeded and peeks the head again.
	        if (head.ConnectionGen != currentGen)
	        {
	            if (queue.TryDequeueHeadIfMatches(head))
	            {
	                droppedStaleCount++;
	            }
	            continue;
	        }
	        // Example: with 1.9 MiB already dispatched, a 200 KiB head would pass the 2 MiB cap,
	        // so it stays queued for the next frame.
	        if (dispatched > 0 && dispatchedBytes + head.ByteSize > MaxBytesPerFrame)
	        {
	            break;
	        }
	        if (queue.TryDequeueHeadIfMatches(head))
	        {
	            onPacketWithGen(head.Payload, head.ConnectionGen);
	            dispatched++;
	            dispatchedBytes += head.ByteSize;
	            // If the handler changed the generation, the frame ends here. The remaining
	            // packets are judged against the new generation on the next call.
	            if (getCurrentGen() != currentGen)
	            {
	                break;
	            }
	        }
	    }
	    return dispatched;
	}

	/// <summary>
	/// 不需要出队 generation 标签的调用方使用的重载。
	/// </summary>
	public int DispatchFrame(
	    BoundedWebSocketQueue<T> queue,
	    Func<long> getCurrentGen,
	    IMonotonicClock clock,
	    Action<T> onPacket,
	    out int droppedStaleCount)
	{
	    return DispatchFrame(
	        queue,
	        getCurrentGen,
	        clock,
	        (payload, _) => onPacket(payload),
	        out droppedStaleCount);
	}
}
