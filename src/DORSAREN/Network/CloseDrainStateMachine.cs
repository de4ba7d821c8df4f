namespace DORSAREN.Network;

/// <summary>
/// drain Tick 评估结果（纯 C# 判断）。
/// gen 相等：按 InboundQueue + staged + peer 可读包数评估。
/// gen 不等：中止 drain（AbortedByGenChange）。
/// </summary>
public readonly record struct CloseDrainTickResult(
	bool DrainActive,
	bool ReadyToFireDisconnected,
	int CloseCode,
	string CloseReason,
	bool AbortedByGenChange
);

/// <summary>
/// 收包 vs 服务端关闭排空 状态机。
///
/// 服务端发起关闭时不立即收场，而是先把关闭前已收到的包排空，
/// 待无剩余包后再触发 disconnected；客户端主动关闭时不进入 drain。
///
/// 纯 C#，无 Godot 依赖；可被单元测试驱动。
/// </summary>
public sealed class CloseDrainStateMachine
{
	/// <summary>
	/// Declared volatile so the flag can be read without a lock. The other fields are not volatile
	/// and depend on single-threaded access.
	/// </summary>
	private volatile bool _clientInitiatedClose;
	private long? _drainingGen;
	private int _drainingCloseCode;
	private string _drainingCloseReason = string.Empty;

	/// <summary>客户端主动进入正常关闭的标志。</summary>
	public bool ClientInitiatedClose => _clientInitiatedClose;

	/// <summary>当前是否处于 drain 状态。</summary>
	public bool IsDrainingRemoteClose => _drainingGen.HasValue;

	/// <summary>Drain 期间的连接代际。</summary>
	public long? DrainingGen => _drainingGen;

	/// <summary>Drain 期间的关闭码。</summary>
	public int DrainingCloseCode => _drainingCloseCode;

	/// <summary>Drain 期间的关闭原因。</summary>
	public string DrainingCloseReason => _drainingCloseReason;

	// ==================================================================
	// 生命周期入口
	// ==================================================================

	/// <summary>新连接启动时调用：重置所有状态。</summary>
	public void OnNewConnectStarted()
	{
		_clientInitiatedClose = false;
		_drainingGen = null;
		_drainingCloseCode = 0;
		_drainingCloseReason = string.Empty;
	}

	/// <summary>客户端主动关闭前调用：标记主动关闭并清除 drain 状态。</summary>
	public void OnClientInitiatedClose()
	{
		_clientInitiatedClose = true;
		_drainingGen = null;
		_drainingCloseCode = 0;
		_drainingCloseReason = string.Empty;
	}

	/// <summary>强制中止：清除所有 drain 状态。</summary>
	public void OnForceAbort()
	{
		_drainingGen = null;
		_drainingCloseCode = 0;
		_drainingCloseReason = string.Empty;
	}

	/// <summary>
	/// 开始服务端关闭的 drain。
	/// 若客户端已主动关闭 → 返回 false，不进入 drain。
	/// </summary>
	public bool BeginRemoteCloseDrain(long closingGen, int closeCode, string? closeReason = null)
	{
		// After a client close, a server close frame ends the connection straight away instead of
		// starting a drain.
		if (ClientInitiatedClose)
		{
			return false;
		}
		_drainingGen = closingGen;
		_drainingCloseCode = closeCode;
		_drainingCloseReason = closeReason ?? string.Empty;
		return true;
	}

	/// <summary>
	/// 每轮 Tick 调用。评估顺序：
	/// 1. gen 不等 → 中止 drain，AbortedByGenChange = true。
	/// 2. peer + staged + inbound 均为 0 → ReadyToFireDisconnected = true，清 drain 状态。
	/// 3. 其他 → DrainActive = true，继续等下一帧评估。
	/// </summary>
	/// <param name="currentGen">当前连接 gen。</param>
	/// <param name="peerAvailablePackets">peer 侧仍可读取的包数。</param>
	/// <param name="inboundQueueCount">InboundQueue 当前包数。</param>
	/// <param name="stagedCount">仍在 staged 中等待转入 InboundQueue 的包数。</param>
	public CloseDrainTickResult StepDrain(
		long currentGen,
		int peerAvailablePackets,
		int inboundQueueCount,
		int stagedCount = 0)
	{
		// When no drain is active, a zero result with nothing fired is returned.
		if (!IsDrainingRemoteClose)
		{
			return new CloseDrainTickResult(false, false, 0, string.Empty, false);
		}

		// gen 已变化 → 中止 drain。
		if (currentGen != DrainingGen!.Value)
		{
			_drainingGen = null;
			_drainingCloseCode = 0;
			_drainingCloseReason = string.Empty;
			return new CloseDrainTickResult(false, false, 0, string.Empty, true);
		}

		// Negative counts are treated as empty, so a bad counter cannot keep the drain open
		// forever.
		bool noRemainingPackages =
			peerAvailablePackets <= 0 &&
			inboundQueueCount <= 0 &&
			stagedCount <= 0;

		if (noRemainingPackages)
		{
			// The code and reason are read before the state is reset, because the disconnect
			// result must still carry them.
			int closeCode = _drainingCloseCode;
			string closeReason = _drainingCloseReason;
			_drainingGen = null;
			_drainingCloseCode = 0;
			_drainingCloseReason = string.Empty;
			return new CloseDrainTickResult(false, true, closeCode, closeReason, false);
		}

		return new CloseDrainTickResult(true, false, _drainingCloseCode, _drainingCloseReason, false);
	}
}
