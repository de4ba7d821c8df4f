/*
 * Settles a reconnect pose request when the scene is already in battle or entering one.
 * ResolveReconnectOrderSeq replaces the request's order sequence with the battle-entry authority
 * sequence when that entry belongs to the same connection generation and is not older.
 * TryFinishSupersededReconnectInBattle uses the resulting sequence to choose between two paths:
 * commit the battle as the reconnect's success, or clear the committed-scene state and force a
 * session resync. Queued teleports carry their connection generation and authority sequence so
 * they can be compared with the reconnect request.
 */
using DORSAREN.Network;
using Godot;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Linq;

public partial class SceneManager : Node
{
	private readonly Dictionary<string, int> _narrativeIsolationTokens = new Dictionary<string, int>(StringComparer.Ordinal);

	private readonly BattleLayerReconnectStateMachine _battleStateMachine = new();

	public int CurrentSceneId { get; private set; } = 1001;
	private sealed class QueuedTeleportRequest
	{
		public TeleportEventDto Dto { get; }
		public bool DefaultFade { get; }
		public TaskCompletionSource<bool> Tcs { get; }
		public long ConnectionGen { get; } // 后台截获时的连通代次，用于判定和消费时点的连通代次是否一致
		public long AuthorityOrderSeq { get; } // 服务端权威传送顺序号
		public bool EnterMapConfirmed { get; set; }
		public QueuedTeleportRequest(
			TeleportEventDto dto,
			bool defaultFade,
			TaskCompletionSource<bool> tcs,
			long connectionGen,
			long authorityOrderSeq)
		{
			Dto = dto;
			DefaultFade = defaultFade;
			Tcs = tcs;
			ConnectionGen = connectionGen;
			AuthorityOrderSeq = authorityOrderSeq;
		}
	}
	private sealed class PendingReconnectPoseRequest
	{
		public WorldPoseDto Pose;
		/// <summary>
		/// A null delegate counts as still valid.
		/// </summary>
		public Func<bool> IsStillValid;
		public TaskCompletionSource<bool> Tcs;
		public CancellationToken ReconnectCt;
		public long ExpectedConnGen;
		public long AuthorityOrderSeq;
		public long Seq;
	}
	private readonly Queue<QueuedTeleportRequest> _pendingTeleports = new();
	private readonly List<TaskCompletionSource<bool>> _battleExitWaiters = new();
	public string LastServerMovieScriptError { get; private set; } = string.Empty;

	private readonly AuthorityMoveOrderCoordinator _fallbackAuthorityMoveOrder = new();

	// 诊断开关（同其它 MXY_DIAG*）：非 "1" 不打。
	private static readonly bool DiagOcclusion = System.Environment.GetEnvironmentVariable("MXY_DIAG_OCCLUSION") == "1";
	private Godot.Vector2I _occTraceCell = new(int.MinValue, int.MinValue);

	/// <summary>
	/// Example: battle entered under generation 5 at sequence 12, and a request expecting
	/// generation 5 with base 10. This returns 12 and sets the flag true. A zero or different
	/// generation, or a battle sequence below the base, returns the base with the flag false.
	/// </summary>
	private long ResolveReconnectOrderSeq(long baseOrderSeq, out bool ownedBySameGenTeleportOrNewer, PendingReconnectPoseRequest req) {
		if (_battleEnteredAuthorityConnGen > 0 && _battleEnteredAuthorityConnGen == req.ExpectedConnGen && _battleEnteredAuthorityOrderSeq >= baseOrderSeq) {
			ownedBySameGenTeleportOrNewer = true;
			return Math.Max(baseOrderSeq, _battleEnteredAuthorityOrderSeq);
		}
		ownedBySameGenTeleportOrNewer = false;
		return baseOrderSeq;
	}
	/// <summary>
	/// Returns false only when the scene is neither in battle nor transitioning into one, so the
	/// caller must settle the request itself. Every true return means the request was handled here.
	/// </summary>
	private bool TryFinishSupersededReconnectInBattle(long checkOrderSeq, bool allowDirectCommitIfNoNewer, PendingReconnectPoseRequest req, CancellationToken linkedCt) {
		if (!IsInBattle && !_battleTransitioning) {
			return false;
		}
		bool stillValid = !linkedCt.IsCancellationRequested
			&& GodotObject.IsInstanceValid(this)
			&& IsInsideTree()
			&& (req.IsStillValid == null || req.IsStillValid());
		// Cancellation, a freed or detached node, or a failed validity check resolves the request
		// as false without touching scene state.
		if (!stillValid) {
			req.Tcs.TrySetResult(false);
			return true;
		}
		long effectiveSeq = ResolveReconnectOrderSeq(checkOrderSeq, out bool ownedBySameGenTeleportOrNewer, req);
		// Commit is permitted if the caller allows it directly or if a same-generation battle
		// entry owns the sequence.
		bool canCommit = allowDirectCommitIfNoNewer | ownedBySameGenTeleportOrNewer;
		QueuedTeleportRequest newerTeleport = FindLatestSelfContainedNewerTeleport(req.ExpectedConnGen, effectiveSeq);
		// A newer self-contained teleport, or an already applied same-generation move past this
		// sequence, also blocks the commit.
		if (!canCommit || newerTeleport != null || AuthorityMoveOrder.IsSupersededByAppliedSameGen(req.ExpectedConnGen, effectiveSeq)) {
			GameLog.W($"[SceneManager] CompleteSupersededReconnectPoseAsync 检测到已入战且存在未落位权威传送，禁止死等战期冻结传送队列，触发权威重连对位收口 · connGen={req.ExpectedConnGen} seq={effectiveSeq}");
			// Both the committed flag and its generation are cleared before the forced reconnect,
			// so the scene is not treated as committed for this generation.
			_sceneFullyCommitted = false;
			_committedSceneConnGen = 0;
			DORSAREN.Autoload.NetworkAutoload.Instance?.ForceReconnectDesyncedSession(req.ExpectedConnGen, "reconnect_battle_teleport_conflict_resync");
			req.Tcs.TrySetResult(false);
			return true;
		}
		GameLog.I($"[SceneManager] CompleteSupersededReconnectPoseAsync 替代传送已落地并进入确认战局，同步推进应用序号并提交代次释放重连遮罩 · connGen={req.ExpectedConnGen} seq={effectiveSeq}");
		CommitSupersededReconnectBattleSuccess(req, effectiveSeq);
		return true;
	}
	/// <summary>
	/// Returns whether the battle entry owns the teleport's sequence and outputs the effective
	/// sequence for later comparisons.
	/// </summary>
	private bool IsTeleportOwnedBySameGenOrNewer(QueuedTeleportRequest tp, out long effectiveSeq, PendingReconnectPoseRequest req) {
		effectiveSeq = ResolveReconnectOrderSeq(tp.AuthorityOrderSeq, out bool ownedBySameGenTeleportOrNewer, req);
		return ownedBySameGenTeleportOrNewer;
	}
}
