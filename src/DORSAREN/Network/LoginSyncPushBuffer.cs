/*
 * Gates WebSocket delta packets by connection generation. Begin opens a window for one positive
 * generation and clears anything left queued. TryBuffer queues replay actions only while that
 * generation is open. CompleteAndDrain closes the window and returns the kept actions in arrival
 * order, and Discard closes it without returning them. All state sits under one lock, and a
 * generation of zero means the window is closed.
 */
namespace DORSAREN.Network;

/// <summary>
/// 登录全量同步期间对 WS 增量包的缓冲闸门（在 WS 读线程上同步调用）。
///
/// 逻辑：登录握手把快照持久化到本地、业务线程就绪之前这段窗口内，
/// 任何 delta/增量都以与快照<b>相同代</b>的本地基线为前提。若此刻就地更新状态，
/// 快照随后会把它整份覆写掉，那些被覆盖的变更会变成<b>永久缺失</b>。
///
/// 本类建模这段竞态窗口：窗口打开期间把 delta 包缓冲成“重放动作”（<c>Action</c>），
/// 等快照状态就绪后再按原始到达顺序重放。
/// </summary>
public sealed class LoginSyncPushBuffer
{
	private readonly object _gate = new();

	private readonly List<(Action Action, long RxSeq, bool CoveredByLoginSnapshot)> _queued = new();

	/// <summary>
	/// Zero means no window is open; otherwise this holds the generation passed to Begin.
	/// </summary>
	private long _bufferingConnGen;

	public bool IsBuffering
	{
		get { lock (_gate) { return _bufferingConnGen > 0; } }
	}

	public bool IsBufferingFor(long connGen)
	{
		if (connGen <= 0) return false;
		lock (_gate) { return _bufferingConnGen == connGen; }
	}

	public void Begin(long connGen)
	{
		if (connGen <= 0) return;
		// Calling Begin again with a new generation drops whatever was queued for the old one.
		lock (_gate) { _queued.Clear(); _bufferingConnGen = connGen; }
	}

	/// <summary>将一个重放动作排进缓冲。成功返回 true：调用方不得再就地应用该包。</summary>
	public bool TryBuffer(long connGen, Action replayAction)
	{
		// An rxSeq of 0 means the action can never be skipped at drain time, because the skip test
		// requires RxSeq > 0.
		return TryBuffer(connGen, replayAction, rxSeq: 0, coveredByLoginSnapshot: false);
	}

	/// <summary>
	/// 缓冲重放动作时携带包读线程上的服务端序列。
	/// loginResponseRxSeq &gt; 0 时仅在 Drain 阶段跳过 rx_seq ≤ loginResponse 且
	/// coveredByLoginSnapshot 为 true 的动作（快照已落盘时的重复 delta）。
	/// coveredByLoginSnapshot=false 的跨分片 delta 必须重放，避免已落盘分片错过通知。
	/// </summary>
	public bool TryBuffer(long connGen, Action replayAction, long rxSeq, bool coveredByLoginSnapshot = true)
	{
		if (connGen <= 0 || replayAction == null) return false;
		lock (_gate)
		{
			// Returns false for a stale generation or after the window has closed, so the caller
			// applies the packet in place.
			if (_bufferingConnGen != connGen) return false;
			_queued.Add((replayAction, rxSeq, coveredByLoginSnapshot));
			return true;
		}
	}

	/// <summary>
	/// 从缓冲中摘出待重放动作（按原始到达顺序），并将缓冲正式关闭。返回
	/// 空数组表示缓冲未打开或无须重放。
	/// 调用方须串行执行返回的动作。
	/// </summary>
	public Action[] CompleteAndDrain(long connGen, long loginResponseRxSeq = 0)
	{
		lock (_gate)
		{
			if (connGen <= 0 || _bufferingConnGen != connGen) return Array.Empty<Action>();
			// 快速路径：缓冲期内没有任何包。
			if (_queued.Count == 0)
			{
				_bufferingConnGen = 0;
				return Array.Empty<Action>();
			}
			// 仅跳过 rx_seq ≤ login 响应且已被快照覆盖的动作
			var decisions = new List<Action>(_queued.Count);
			foreach (var ent in _queued)
			{
				// For example, with loginResponseRxSeq 100: a covered entry at 90 is dropped, a
				// covered entry at 101 is kept, and an uncovered entry at 90 is kept.
				if (loginResponseRxSeq > 0 && ent.CoveredByLoginSnapshot && ent.RxSeq > 0 && ent.RxSeq <= loginResponseRxSeq)
					continue;
				decisions.Add(ent.Action);
			}
			_queued.Clear();
			_bufferingConnGen = 0;
			return decisions.Count == 0 ? Array.Empty<Action>() : decisions.ToArray();
		}
	}

	/// <summary>登出、鉴权过期等场景下丢弃在途缓冲。可选限定为特定连接代，避免误伤新会话的并发登录。</summary>
	public void Discard(long? onlyConnGen = null)
	{
		lock (_gate)
		{
			// A generation filter that differs from the open window leaves the queue and the
			// window untouched.
			if (onlyConnGen is { } only && _bufferingConnGen != only) return;
			_queued.Clear();
			_bufferingConnGen = 0;
		}
	}
}
