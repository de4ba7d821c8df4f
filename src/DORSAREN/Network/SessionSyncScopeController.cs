/*
 * Keeps the active session scope, which is a one-slot manifest semaphore plus a cancellation
 * source, under a lock. RotateScope swaps in a fresh scope, then cancels the old one outside the
 * lock, so holders of the old scope see cancellation while new callers get the new gate.
 */
namespace DORSAREN.Network;

/// <summary>单次登录会话专属的 manifest 锁与取消范围。</summary>
public sealed class SessionSyncScope
{
	public SemaphoreSlim ManifestGate { get; } = new(1, 1);
	public CancellationTokenSource Cts { get; } = new();
}

/// <summary>会话代际与后台任务：轮换时只取消旧会话。</summary>
public sealed class SessionSyncScopeController
{
	private readonly object _gate = new();
	private SessionSyncScope _active = new();

	public SessionSyncScope Current
	{
		get
		{
			lock (_gate) return _active;
		}
	}

	/// <summary>轮换到全新会话范围，并取消旧会话；返回新会话供调用方继续访问 manifest / Cts。</summary>
	public SessionSyncScope RotateScope()
	{
		SessionSyncScope previous;
		SessionSyncScope fresh;
		lock (_gate)
		{
			previous = _active;
			fresh = new SessionSyncScope();
			_active = fresh;
		}

		// Exceptions from cancelling the previous scope are ignored, so rotation always returns
		// the fresh scope.
		try { previous.Cts.Cancel(); } catch { }
		return fresh;
	}
}
