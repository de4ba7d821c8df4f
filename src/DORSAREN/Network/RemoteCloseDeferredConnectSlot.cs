namespace DORSAREN.Network;

/// <summary>
/// 服务端关闭 drain 期间延后的 connect 请求槽位。
///
/// drain 期间到来的 connect 不立即执行，而是记录 url + opSeq；
/// drain 完成后仅当该 opSeq 仍是最新控制序且连接未处于关闭/退出中时才取出执行。
/// </summary>
/// <remarks>
/// 再次延后的请求直接覆盖旧请求（最新意图优先）。
/// </remarks>
public sealed class RemoteCloseDeferredConnectSlot
{
	private (string url, long opSeq)? _pending;

	public bool HasPending => _pending.HasValue;

	public bool TryDefer(PeerLifecycleGate peerGate, string url, long opSeq)
	{
		if (peerGate == null)
		{
			return false;
		}

		// A connect that is no longer the latest control request is not stored, so it cannot
		// replace a newer pending one.
		if (!peerGate.IsLatestControlOpSeq(opSeq))
		{
			return false;
		}

		// A null url is stored as empty, so a later take never returns null.
		_pending = (url ?? string.Empty, opSeq);
		return true;
	}

	public void Cancel()
	{
		_pending = null;
	}

	/// <summary>
	/// 查看 pending 但不取出；仍有效时返回 true。
	/// 控制序已过期或连接处于 closing/exited 时放弃 pending 并返回 false。
	/// </summary>
	public bool TryPeekIfStillLatest(PeerLifecycleGate peerGate, bool isClosingOrExited, out string url, out long opSeq)
	{
		if (!_pending.HasValue)
		{
			url = string.Empty;
			opSeq = 0;
			return false;
		}

		var (pendingUrl, pendingOpSeq) = _pending.Value;
		// A stale or blocked entry is cleared even on peek, so it cannot be run later.
		if (peerGate == null || isClosingOrExited || !peerGate.IsLatestControlOpSeq(pendingOpSeq))
		{
			_pending = null;
			url = string.Empty;
			opSeq = 0;
			return false;
		}

		url = pendingUrl;
		opSeq = pendingOpSeq;
		return true;
	}

	/// <summary>
	/// 取出 pending（无论是否有效都清空槽位）；仍有效时返回 true。
	/// </summary>
	public bool TryTakeIfStillLatest(PeerLifecycleGate peerGate, bool isClosingOrExited, out string url, out long opSeq)
	{
		if (!_pending.HasValue)
		{
			url = string.Empty;
			opSeq = 0;
			return false;
		}

		var (pendingUrl, pendingOpSeq) = _pending.Value;
		// The slot is emptied before checking, so a failed take also removes the request.
		_pending = null;
		if (peerGate == null || isClosingOrExited || !peerGate.IsLatestControlOpSeq(pendingOpSeq))
		{
			url = string.Empty;
			opSeq = 0;
			return false;
		}

		url = pendingUrl;
		opSeq = pendingOpSeq;
		return true;
	}
}
