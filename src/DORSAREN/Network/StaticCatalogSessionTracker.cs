/*
 * Keeps per-session ready flags for four static catalogs and deduplicates the encyclopedia load,
 * with every field guarded by one lock. EnsureSessionScope binds the tracker to a session
 * snapshot. A different identity (account, token, normalized server origin) resets every flag. A
 * generation change on the same identity only drops the in-flight encyclopedia task. Ready flags
 * are set only for a snapshot whose Generation equals the bound one, but queries check identity
 * alone. Each reset replaces _encyScopeCts and cancels the old source after the lock is released,
 * so tasks started with the old token see cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DORSAREN.Network;

/// <summary>
/// 静态目录（物品 / NPC / 场景名 / 百科）与 session 身份 + 代际的绑定。
///
/// - ready 标记只在 session 身份与代际都匹配时才设置，身份变化时全部重置。
/// - 百科请求按 (session 代际, 连接代际) 去重，scope 变化时取消旧的 CancellationTokenSource。
/// </summary>
public sealed class StaticCatalogSessionTracker
{
	/// <summary>
	/// Every field is read and written under this lock, including from the encyclopedia task's
	/// continuation.
	/// </summary>
	private readonly object _gate = new();

	// 绑定的 session 快照。
	private SessionGenSnapshot _boundSession;

	// 各目录 ready 标记。
	private bool _itemsReady;
	private bool _npcsReady;
	private bool _sceneNamesReady;
	private bool _encyReady;

	// 百科 in-flight 请求及其所属的 session / 连接代际。
	private long _encyInflightSessionGen;
	private long _encyInflightConnGen;
	private Task<bool>? _encyInflight;

	/// <summary>
	/// Its token is passed to each encyclopedia start. It is replaced rather than reset, so earlier
	/// tokens keep pointing at the source that gets cancelled.
	/// </summary>
	private CancellationTokenSource _encyScopeCts = new();

	/// <summary>
	/// 取消 CancellationTokenSource，忽略取消过程中的异常。
	/// </summary>
	private static void CancelQuietly(CancellationTokenSource? cts)
	{
		if (cts == null) return;
		// Cancel can throw if callbacks registered on the token throw; any such exception is
		// swallowed here.
		try { cts.Cancel(); } catch { /* 忽略 */ }
	}

	/// <summary>
	/// Callers must hold _gate. The old source is returned so it can be cancelled after the lock is
	/// released.
	/// </summary>
	private CancellationTokenSource RotateEncyScopeLocked()
	{
		var oldScope = _encyScopeCts;
		_encyScopeCts = new CancellationTokenSource();
		return oldScope;
	}

	/// <summary>
	/// 确保当前静态目录绑定到给定 session。身份变化时重置 ready 标记并返回 true；
	/// 身份相同但代际变化时只丢弃百科 in-flight 并轮换 scope，返回 false。
	/// </summary>
	public bool EnsureSessionScope(SessionGenSnapshot currentSession)
	{
		CancellationTokenSource? oldScopeToCancel = null;
		bool scopeChanged = false;

		lock (_gate)
		{
			if (MatchesIdentityLocked(currentSession))
			{
				// Both Generation and ExternalConnectionGen count. The new snapshot is stored in
				// either case, so later Mark calls compare against its Generation.
				bool genChanged = _boundSession.Generation != currentSession.Generation ||
								  _boundSession.ExternalConnectionGen != currentSession.ExternalConnectionGen;
				_boundSession = currentSession;
				if (!genChanged) return false;

				// 代际变化：保留 ready 标记，只丢弃百科 in-flight 并轮换 scope。
				_encyInflight = null;
				_encyInflightSessionGen = 0;
				_encyInflightConnGen = 0;
				// Ready flags survive this case, but the encyclopedia token is replaced and the
				// old one cancelled.
				oldScopeToCancel = RotateEncyScopeLocked();
			}
			else
			{
				// 身份变化：全部重置。
				scopeChanged = true;
				_boundSession = currentSession;
				_itemsReady = false;
				_npcsReady = false;
				_sceneNamesReady = false;
				_encyReady = false;
				_encyInflight = null;
				_encyInflightSessionGen = 0;
				_encyInflightConnGen = 0;
				oldScopeToCancel = RotateEncyScopeLocked();
			}
		}

		// Cancelling outside the lock keeps token callbacks from running while _gate is held.
		CancelQuietly(oldScopeToCancel);

		return scopeChanged;
	}

	/// <summary>
	/// 清除所有绑定与 ready 标记，并取消旧 scope。
	/// </summary>
	public void ClearAll()
	{
		CancellationTokenSource? oldScopeToCancel;
		lock (_gate)
		{
			// A default snapshot has no token, so no identity matches until EnsureSessionScope
			// binds a real session.
			_boundSession = default;
			_itemsReady = false;
			_npcsReady = false;
			_sceneNamesReady = false;
			_encyReady = false;
			_encyInflight = null;
			_encyInflightSessionGen = 0;
			_encyInflightConnGen = 0;
			oldScopeToCancel = RotateEncyScopeLocked();
		}

		CancelQuietly(oldScopeToCancel);
	}

	// ------------------------------------------------------------------
	// ready 标记（代际 + 身份双条件绑定）
	// ------------------------------------------------------------------

	public void MarkItemsReady(SessionGenSnapshot snap)
	{
		lock (_gate)
		{
			// Example: a load started under Generation 3 finishes after the scope moved to 4; this
			// mark is ignored and the flag stays false.
			if (MatchesExactGenAndIdentityLocked(snap))
				_itemsReady = true;
		}
	}

	public void MarkNpcsReady(SessionGenSnapshot snap)
	{
		lock (_gate)
		{
			if (MatchesExactGenAndIdentityLocked(snap))
				_npcsReady = true;
		}
	}

	public void MarkSceneNamesReady(SessionGenSnapshot snap)
	{
		lock (_gate)
		{
			if (MatchesExactGenAndIdentityLocked(snap))
				_sceneNamesReady = true;
		}
	}

	public void MarkEncyReady(SessionGenSnapshot snap)
	{
		lock (_gate)
		{
			if (MatchesExactGenAndIdentityLocked(snap))
				_encyReady = true;
		}
	}

	/// <summary>
	/// 身份匹配且物品 / NPC / 场景名三项目录均已 ready 时返回 true。
	/// </summary>
	public bool AreRequiredCatalogsReadyFor(SessionGenSnapshot snap)
	{
		lock (_gate)
		{
			// The encyclopedia flag is not part of this check.
			return MatchesIdentityLocked(snap) && _itemsReady && _npcsReady && _sceneNamesReady;
		}
	}

	/// <summary>供调用方分项查询各目录 ready 状态。</summary>
	public bool IsItemsReadyFor(SessionGenSnapshot snap)
	{
		lock (_gate) { return MatchesIdentityLocked(snap) && _itemsReady; }
	}

	public bool IsNpcsReadyFor(SessionGenSnapshot snap)
	{
		lock (_gate) { return MatchesIdentityLocked(snap) && _npcsReady; }
	}

	public bool IsSceneNamesReadyFor(SessionGenSnapshot snap)
	{
		lock (_gate) { return MatchesIdentityLocked(snap) && _sceneNamesReady; }
	}

	public bool IsEncyReadyFor(SessionGenSnapshot snap)
	{
		lock (_gate) { return MatchesIdentityLocked(snap) && _encyReady; }
	}

	// ------------------------------------------------------------------
	// 百科 in-flight 去重
	// ------------------------------------------------------------------

	/// <summary>无 CancellationToken 版本。内部调用 <see cref="GetOrStartEncyInflight(bool, SessionGenSnapshot, long, Func{CancellationToken, Task{bool}})"/>。</summary>
	public Task<bool> GetOrStartEncyInflight(
		bool forceRefresh,
		SessionGenSnapshot snap,
		long connGen,
		Func<Task<bool>> startNew)
	{
		return GetOrStartEncyInflight(forceRefresh, snap, connGen, _ => startNew());
	}

	/// <summary>
	/// 取百科 in-flight Task 或启动一条新的。
	///
	/// 1. 非强制刷新、in-flight 未完成且 session 代际与 connGen 都一致时复用 in-flight。
	/// 2. 强制刷新或存在未完成的旧 in-flight 时轮换 scope，旧 scope 在锁外取消。
	/// 3. 新任务未完成时登记为 in-flight，完成后自动清除登记并观察其异常。
	/// </summary>
	public Task<bool> GetOrStartEncyInflight(
		bool forceRefresh,
		SessionGenSnapshot snap,
		long connGen,
		Func<CancellationToken, Task<bool>> startNew)
	{
		CancellationTokenSource? scopeToCancelNow = null;
		Task<bool> currentTask;

		lock (_gate)
		{
			// Reuse needs an unfinished task recorded for the same session Generation and the same
			// connGen, and no forced refresh.
			if (!forceRefresh
				&& _encyInflight != null && !_encyInflight.IsCompleted
				&& _encyInflightSessionGen == snap.Generation
				&& _encyInflightConnGen == connGen)
			{
				return _encyInflight;
			}

			// A completed earlier task keeps the current token. An unfinished one from any
			// generation, or a forced refresh, gets a new scope so the old task's token is
			// cancelled.
			if (forceRefresh || (_encyInflight != null && !_encyInflight.IsCompleted))
			{
				// 轮换 scope；旧 scope 在锁外取消。
				scopeToCancelNow = RotateEncyScopeLocked();
			}

			var ct = _encyScopeCts.Token;
			// startNew is called while _gate is held, so its synchronous part runs under the lock.
			var task = startNew(ct);
			if (task.IsCompleted)
			{
				// A task that completes synchronously is not recorded. The existing record is
				// cleared only if its generations equal this call's.
				if (_encyInflightSessionGen == snap.Generation && _encyInflightConnGen == connGen)
					_encyInflight = null;
				currentTask = task;
			}
			else
			{
				_encyInflight = task;
				_encyInflightSessionGen = snap.Generation;
				_encyInflightConnGen = connGen;

				// 完成后清除登记；读取 Exception 以避免 UnobservedTaskException。
				task.ContinueWith(
					t =>
					{
						_ = t.Exception;
						lock (_gate)
						{
							// The reference check keeps a late continuation from clearing a newer
							// in-flight task recorded after this one.
							if (ReferenceEquals(_encyInflight, t))
							{
								_encyInflight = null;
								_encyInflightSessionGen = 0;
								_encyInflightConnGen = 0;
							}
						}
					},
					TaskScheduler.Default);

				currentTask = task;
			}
		}

		// 取消动作发生在 lock 外。
		CancelQuietly(scopeToCancelNow);

		return currentTask;
	}

	// ------------------------------------------------------------------
	// 内部：session 身份匹配
	// ------------------------------------------------------------------

	/// <summary>
	/// session 身份匹配：accountId + token + 服务器 origin 必须一致。
	/// 无 token 或 accountId 无效时视为不匹配。
	/// </summary>
	private bool MatchesIdentityLocked(SessionGenSnapshot snap)
	{
		// Example: AccountId 0, or a snapshot without a token, never matches, even against an
		// identical bound snapshot.
		if (!snap.HasToken || snap.AccountId <= 0) return false;
		if (_boundSession.AccountId != snap.AccountId) return false;
		if (!string.Equals(_boundSession.SessionToken ?? string.Empty, snap.SessionToken ?? string.Empty, StringComparison.Ordinal))
			return false;
		// Origins are compared after normalization, with null treated as an empty string.
		var aScheme = ServerOriginNormalizer.FromHttpUrl(_boundSession.HttpBaseUrl);
		var bScheme = ServerOriginNormalizer.FromHttpUrl(snap.HttpBaseUrl);
		return string.Equals(aScheme ?? string.Empty, bScheme ?? string.Empty, StringComparison.Ordinal);
	}

	/// <summary>
	/// 精确匹配：MatchesIdentityLocked + <see cref="SessionGenSnapshot.Generation"/> 相同。
	/// </summary>
	private bool MatchesExactGenAndIdentityLocked(SessionGenSnapshot snap)
	{
		return MatchesIdentityLocked(snap) && _boundSession.Generation == snap.Generation;
	}
}
