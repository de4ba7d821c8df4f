/*
 * Moves the party to a target scene in one of two ways. When reloadScene is false, it repositions
 * the party inside the scene that is already current. Otherwise it unloads and reloads the map
 * data, reports entry to the server, and commits the scene as ready. Both paths share the
 * _isSwitching guard, the commit flags (_sceneFullyCommitted, _committedSceneConnGen) and the
 * pending-switch markers, which later teleport draining reads. A per-call SwitchSceneState carries
 * the connection generation, the watermark and any captured encounter. When an encounter or
 * authority order can no longer be reconciled, the code forces a desync reconnect instead of
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class SceneManager : Node
{
	/// <summary>
	/// Returns true only when the same-scene placement finishes or the reloaded scene is committed.
	/// Guard failures, cancellation, exceptions, an unconfirmed entry report or being overtaken by
	/// a newer authority move all return false. The optional callbacks let the caller observe the
	/// report result and each confirmed sequence, and let it take over the finalizing of drained
	/// teleports.
	/// </summary>
	public async Task<bool> SwitchSceneToAsync(
		int toSceneId,
		int tileX,
		int tileY,
		long instanceOwnerId = 0L,
		bool exactPosition = false,
		int navLayer = 0,
		WorldPoseDto worldPose = null,
		bool defaultFade = true,
		bool reloadScene = true,
		CancellationToken ct = default,
		bool preserveMovieTheater = false,
		Func<bool> isStillValid = null,
		bool requireEnterMapReport = false,
		Action<bool> onEnterMapReportResult = null,
		long? authorityOrderWatermark = null,
		Vector2? exactWorldPixelPos = null,
		Action<long> onFinalConfirmedSeq = null,
		Action<Func<bool>, Action> deferDrainedTeleportFinalizers = null,
		bool closeWindowsOnDeferredCommit = false)
	{
		// The context object holds all per-call state, so its callback methods (encounter capture,
		// deferred drained commit, draining, finish hook) read and write the same fields as this
		// method across awaits.
		var ctx = new SwitchSceneState();
		ctx.ct = ct;
		ctx.Owner = this;
		ctx.isStillValid = isStillValid;
		ctx.toSceneId = toSceneId;
		ctx.instanceOwnerId = instanceOwnerId;
		ctx.closeWindowsOnDeferredCommit = closeWindowsOnDeferredCommit;
		// The session snapshot is taken before any await. Later checks use
		// RuntimeDataStore.IsCurrentSession to reject resyncs for a session that has since been
		// replaced.
		ctx.entrySnap = RuntimeDataStore.CaptureSessionSnapshot();
		// A switch counts as online if a report is required, a validity callback is supplied, or
		// offline fallback is not allowed. For example, false, null and fallback allowed gives an
		// offline switch with switchConnGen 0.
		ctx.onlineSwitch = requireEnterMapReport || ctx.isStillValid != null || !IsOfflineFallbackAllowed();
		// The connection generation is pinned here. Later comparisons with ClientConnectionGen
		// detect a reconnect that happened during an await. It is 0 for offline switches or when
		// no network autoload exists.
		ctx.switchConnGen = ctx.onlineSwitch ? (NetworkAutoload.Instance?.ClientConnectionGen ?? 0L) : 0L;
		// The caller's watermark is used only when it is present and non-negative. A value of 0 is
		// kept, while null or -1 falls back to the current authority sequence.
		long watermark = authorityOrderWatermark.HasValue && authorityOrderWatermark.Value >= 0L
			? authorityOrderWatermark.Value
			: AuthorityMoveOrder.PeekCurrentSeq();
		bool leaderMoving = _partyLeader != null && _partyLeader.IsMoving;
		GameLog.D($"[SceneManager·SwitchTo·hooks] mapId={ctx.toSceneId} from={CurrentSceneId} tile=({tileX},{tileY}) _partyLeader.IsMoving={leaderMoving} _isSwitching={_isSwitching}");
		// These rejections happen before _isSwitching is set, so no finally block runs and no
		// switch state is touched. At least one of the map parser or the party leader must exist.
		if (_isSwitching || !IsSceneObjectsInitialized || (_mapParser == null && _partyLeader == null) || !ctx.IsStillValid())
		{
			return false;
		}
		if (!preserveMovieTheater)
		{
			_movieTheaterHost?.ForceAbortIfActive("switch_scene");
		}

		// For the no-rebuild path, && binds tighter than ||. The switch is refused if the scene id
		// or instance owner differs, or if the scene is neither fully committed nor awaiting its
		// initial teleport confirmation.
		if (!reloadScene)
		{
			var sameScene = new SameSceneSwitchState();
			sameScene.Switch = ctx;
			if (sameScene.Switch.toSceneId != CurrentSceneId || sameScene.Switch.instanceOwnerId != CurrentInstanceOwnerId
				|| !_sceneFullyCommitted && !_initialSceneLoadedAwaitingTeleportConfirm)
			{
				GameLog.E("[SceneManager] 批准不重建的传送与当前完整提交场景不一致");
				return false;
			}
			// The flag is set only after validation. The finally block below releases drained
			// entries and clears the flag on every exit from this try.
			_isSwitching = true;
			sameScene.sameSceneDrained = new List<(long, long, List<QueuedTeleportRequest>, bool)>();
			sameScene.sameSceneDeferredEncounter = null;
			sameScene.sameSceneActiveWm = watermark;
			try
			{
				if (!ctx.IsStillValid())
				{
					return false;
				}
				CurrentNavLayer = navLayer;
				// The navigation layer is applied before the A* grid is handed to the leader and
				// the party, so pathfinding uses the grid for the new layer.
				_authoritativePlacementEpoch++;
				_mapParser?.ApplyNavigationLayer(ctx.toSceneId, navLayer);
				if (_mapParser?.AstarGrid != null)
				{
					_partyLeader?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
					PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
				}
				// The position must be applied first, because block loading and the camera snap
				// both read the leader's GlobalPosition.
				ApplyTeleportPosition(tileX, tileY, exactPosition, worldPose, exactWorldPixelPos);
				if (_partyLeader != null)
				{
					_mapParser?.LoadInitialBlocks(_partyLeader.GlobalPosition);
					// While the movie theater is active the camera is left where it is, not
					// snapped to the leader.
					if (!(_movieTheaterHost?.IsActive ?? false))
					{
						_camera?.SnapTo(_partyLeader.GlobalPosition);
					}
				}
				sameScene.sameSceneActiveWm = watermark;

				if (requireEnterMapReport)
				{
					var report = new SameSceneReportState();
					report.SameScene = sameScene;
					report.sameSceneSuperseded = false;
					// The supersession and encounter-capture methods are passed as callbacks.
					// Whether a same-scene drain runs depends on report.sameSceneSuperseded after
					// this await.
					bool reported = await ReportEnterMapForMingleiAsync(
						false,
						ctx.ct,
						ctx.isStillValid,
						watermark,
						true,
						report.OnReportSuperseded,
						null,
						null,
						sameScene.CaptureSameSceneEncounter);

					// Draining runs only when the report failed because it was superseded. Stale
					// teleports are purged first, then queued same-target no-reload teleports are
					// drained in order. For example, with watermark 10, a drain result of (true,
					// true, 12, list, …) marks the entry reported, advances both watermarks to 12,
					// reports 12 to the caller and records the list with its connection
					// generation.
					if (!reported && report.sameSceneSuperseded && ctx.IsStillValid())
					{
						long drainConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
						PurgeStalePendingTeleports(drainConnGen, watermark);
						long drainWm = watermark;
						while (ctx.IsStillValid() && HasQueuedSameTargetNoReloadTeleport(drainConnGen, drainWm, ctx.toSceneId, ctx.instanceOwnerId))
						{
							var drain = await TryDrainSameTargetNoReloadTeleportsDuringSwitchAsync(
								drainConnGen,
								drainWm,
								ctx.toSceneId,
								ctx.instanceOwnerId,
								ctx.ct,
								ctx.isStillValid,
								sameScene.CaptureDrainedEncounter);
							// A false first element means no further drain progress is possible.
							if (!drain.Item1)
							{
								break;
							}
							if (drain.Item2)
							{
								reported = true;
								drainWm = drain.Item3;
								sameScene.sameSceneActiveWm = drain.Item3;
								onFinalConfirmedSeq?.Invoke(drain.Item3);
								if (drain.Item4 != null)
								{
									sameScene.sameSceneDrained.Add((drainConnGen, drain.Item3, drain.Item4, drain.Item5));
								}
							}
							else
							{
								// An unconfirmed drain clears the reported state. The loop
								// continues only if more teleports are queued beyond the current
								// drain watermark.
								reported = false;
								if (!HasQueuedSameTargetNoReloadTeleport(drainConnGen, drainWm, ctx.toSceneId, ctx.instanceOwnerId))
								{
									break;
								}
							}
						}
					}

					onEnterMapReportResult?.Invoke(reported);
					// On failure, a captured encounter would otherwise be lost. If the same
					// connection is still open, the commit markers are cleared and a desync
					// reconnect is forced so the server can realign the client.
					if (!ctx.IsStillValid() || !reported)
					{
						sameScene.ReleaseSameSceneDrained();
						if (sameScene.sameSceneDeferredEncounter != null && !IsInBattle && ctx.onlineSwitch && ctx.switchConnGen > 0L)
						{
							var network = NetworkAutoload.Instance;
							if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
							{
								sameScene.sameSceneDeferredEncounter = null;
								_pendingUnconfirmedSwitchConnGen = 0L;
								_pendingUnconfirmedSwitchSceneId = 0;
								_sceneFullyCommitted = false;
								_committedSceneConnGen = 0L;
								network.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
							}
						}
						GameLog.W($"[SceneManager] 同图重连对位进图上报未获确认 · map={ctx.toSceneId} reported={reported}");
						return false;
					}

					// A captured encounter must not start while a newer same-generation authority
					// move targets this scene. The encounter is dropped and the session is
					// resynced instead, so the teleport queue does not stall behind a battle.
					if (sameScene.sameSceneDeferredEncounter != null && !IsInBattle
						&& ctx.onlineSwitch
						&& HasConcurrentNewerAuthorityMoveForPendingCommit(ctx.switchConnGen, sameScene.sameSceneActiveWm, ctx.toSceneId, ctx.instanceOwnerId))
					{
						GameLog.W($"[SceneManager] SwitchSceneTo 同图遇敌与更新同代次权威传送并发 · map={ctx.toSceneId} gen={ctx.switchConnGen} wm={sameScene.sameSceneActiveWm}，改走权威重连对位防遇战卡死传送队列");
						sameScene.ReleaseSameSceneDrained();
						sameScene.sameSceneDeferredEncounter = null;
						_pendingUnconfirmedSwitchConnGen = 0L;
						_pendingUnconfirmedSwitchSceneId = 0;
						_sceneFullyCommitted = false;
						_committedSceneConnGen = 0L;
						NetworkAutoload.Instance?.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
						return false;
					}

					if (_sceneFullyCommitted)
					{
						// Offline or ungenerated switches (switchConnGen 0) record the live
						// connection generation instead.
						_committedSceneConnGen = ctx.switchConnGen <= 0L
							? (NetworkAutoload.Instance?.ClientConnectionGen ?? 0L)
							: ctx.switchConnGen;
					}

					// When the caller defers finalization, the drained entries and the encounter
					// move into the handoff object. The local list is cleared so the release call
					// in the finally block sees none of the entries the handoff now owns.
					if (deferDrainedTeleportFinalizers != null)
					{
						var handoff = new DrainedHandoffState();
						handoff.Report = report;
						handoff.handedOffDrained = new List<(long, long, List<QueuedTeleportRequest>, bool)>(sameScene.sameSceneDrained);
						sameScene.sameSceneDrained.Clear();
						handoff.handedOffEncounter = sameScene.sameSceneDeferredEncounter;
						sameScene.sameSceneDeferredEncounter = null;
						handoff.handedOffConnGen = ctx.switchConnGen;
						// The order sequence is the larger of the active watermark and the
						// in-flight teleport's sequence, but only if that teleport belongs to this
						// connection generation. With watermark 12 and in-flight sequence 15 on
						// the same generation the result is 15; on a different generation it is
						// 12.
						handoff.handedOffOrderSeq = Math.Max(
							sameScene.sameSceneActiveWm,
							_inFlightTeleport != null && _inFlightTeleport.ConnectionGen == ctx.switchConnGen ? _inFlightTeleport.AuthorityOrderSeq : 0L);
						handoff.handedOffSceneId = ctx.toSceneId;
						handoff.handedOffInstanceOwnerId = ctx.instanceOwnerId;
						handoff.handedOffEntrySnap = ctx.entrySnap;
						handoff.handedOffOnlineSwitch = ctx.onlineSwitch;
						deferDrainedTeleportFinalizers(handoff.CommitHandoff, handoff.AbortHandoff);
					}
					else if (!sameScene.TryCommitSameSceneDrained())
					{
						bool hadEncounter = sameScene.sameSceneDeferredEncounter != null;
						sameScene.sameSceneDeferredEncounter = null;
						// A dropped encounter on a live, matching connection forces a resync
						// instead of leaving the client out of step.
						if (hadEncounter && !IsInBattle && !_battleTransitioning && ctx.onlineSwitch && ctx.switchConnGen > 0L)
						{
							var network = NetworkAutoload.Instance;
							if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
							{
								_pendingUnconfirmedSwitchConnGen = 0L;
								_pendingUnconfirmedSwitchSceneId = 0;
								_sceneFullyCommitted = false;
								_committedSceneConnGen = 0L;
								network.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
								return false;
							}
						}
						_sceneFullyCommitted = false;
						_committedSceneConnGen = 0L;
						// Recording the pending-unconfirmed markers makes the finally block's
						// needsDrain check schedule a drain that can finish this switch later.
						if (ctx.IsStillValid() && ctx.onlineSwitch && ctx.switchConnGen > 0L)
						{
							_pendingUnconfirmedSwitchConnGen = ctx.switchConnGen;
							_pendingUnconfirmedSwitchSceneId = ctx.toSceneId;
						}
						return false;
					}
				}
				else
				{
					// When no report is required the caller is told false, but the same-scene
					// placement still completes and returns true.
					onEnterMapReportResult?.Invoke(false);
				}

				if (preserveMovieTheater && _partyLeader != null)
				{
					// The return camera position uses the camera only when the theater is inactive
					// and the camera node is still valid. Otherwise it uses the leader's position.
					Vector2 returnCameraPos = (_movieTheaterHost?.IsActive ?? false) || _camera == null || !IsInstanceValid(_camera)
						? _partyLeader.GlobalPosition
						: _camera.GlobalPosition;
					_movieTheaterHost?.SyncWorldReturnPose(ctx.toSceneId, _partyLeader.GlobalPosition, _partyLeader.FacingDir, returnCameraPos);
				}

				if (sameScene.sameSceneDeferredEncounter != null && !IsInBattle && !_battleTransitioning)
				{
					if (!ctx.IsStillValid())
					{
						sameScene.sameSceneDeferredEncounter = null;
						return false;
					}
					// Before starting the encounter, the code rechecks for scene drift since the
					// awaits and for any newer same-generation authority teleport. Either case
					// abandons the encounter in favour of a resync.
					if (CurrentSceneId != ctx.toSceneId || CurrentInstanceOwnerId != ctx.instanceOwnerId
						|| ctx.onlineSwitch && (HasConcurrentNewerAuthorityMoveForPendingCommit(ctx.switchConnGen, sameScene.sameSceneActiveWm, ctx.toSceneId, ctx.instanceOwnerId)
							|| HasLiveSameGenTeleportAfter(ctx.switchConnGen, sameScene.sameSceneActiveWm)))
					{
						GameLog.W($"[SceneManager] SwitchSceneTo 同图遇敌与更新同代次权威传送并发或状态漂移 · map={ctx.toSceneId} curMap={CurrentSceneId} gen={ctx.switchConnGen} wm={sameScene.sameSceneActiveWm}，改走权威重连对位防遇战卡死传送队列");
						sameScene.sameSceneDeferredEncounter = null;
						_pendingUnconfirmedSwitchConnGen = 0L;
						_pendingUnconfirmedSwitchSceneId = 0;
						_sceneFullyCommitted = false;
						_committedSceneConnGen = 0L;
						NetworkAutoload.Instance?.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
						return false;
					}
					long encounterOrderSeq = Math.Max(
						sameScene.sameSceneActiveWm,
						_inFlightTeleport != null && _inFlightTeleport.ConnectionGen == ctx.switchConnGen ? _inFlightTeleport.AuthorityOrderSeq : 0L);
					ApplyEncounterWithAuthorityContext(ctx.switchConnGen, encounterOrderSeq, sameScene.ApplySameSceneEncounter);
				}

				GameLog.I($"[SceneManager] exact same-scene placement map={ctx.toSceneId} world={_partyLeader?.GlobalPosition} scope/entities preserved");
				return true;
			}
			finally
			{
				sameScene.ReleaseSameSceneDrained();
				_isSwitching = false;
			}
		}

		// The map file is checked before _isSwitching is set, so a missing map returns without
		// touching any switch state.
		string mapPath = AssetPaths.ClientAsset($"maps/{ctx.toSceneId}.map");
		if (!AssetPaths.MapExists(mapPath))
		{
			GameLog.E($"[SceneManager] SwitchSceneTo({ctx.toSceneId}) 失败 · .map 文件不存在 · 沿 fallback 不切场景 · 当前继续停留 {CurrentSceneId}");
			return false;
		}
		_isSwitching = true;
		ulong startTicks = Time.GetTicksMsec();
		ctx.activeWm = watermark;
		ctx.hasDeferredSwitchEncounter = false;
		ctx.deferredSwitchToDrained = new List<(long, long, List<QueuedTeleportRequest>, bool)>();
		ctx.switchToEncounterDelivered = false;
		// This local outlives the reload object declared inside try, so the finally block can
		// still see that a preflight encounter existed.
		bool hadPreflightEncounter = false;
		ctx.deferredEnterEncounter = null;
		try
		{
			var reload = new ReloadSwitchState();
			reload.Switch = ctx;
			if (defaultFade)
			{
				// The screen fades to opaque before any unloading, so the teardown and reload
				// below are hidden.
				await Fade(0f, 1f);
			}
			if (!ctx.IsStillValid())
			{
				return false;
			}

			// The preflight coordinates take worldPose first, then exactWorldPixelPos, then tile
			// times OCC_TRACE_CELL. The casts truncate toward zero, so an X of 10.9 becomes 10.
			int preflightX = worldPose != null
				? (int)worldPose.X
				: exactWorldPixelPos.HasValue ? (int)exactWorldPixelPos.Value.X : tileX * OCC_TRACE_CELL;
			int preflightY = worldPose != null
				? (int)worldPose.Y
				: exactWorldPixelPos.HasValue ? (int)exactWorldPixelPos.Value.Y : tileY * OCC_TRACE_CELL;
			// The target manifest is ensured before loading. preflightEntered later skips
			// BindSceneEntities and tells TryConsumePreflightEncounter whether a preflight entry
			// took place.
			var (manifestReady, preflightEntered) = await EnsureTargetMapManifestBeforeLoadAsync(
				ctx.toSceneId,
				preflightX,
				preflightY,
				navLayer,
				ctx.instanceOwnerId,
				ctx.ct,
				ctx.IsStillValid,
				ctx.onlineSwitch,
				ctx.switchConnGen,
				ctx.entrySnap);
			if (!manifestReady || !ctx.IsStillValid())
			{
				// If preflight already entered on this live connection and session, the server
				// state has moved ahead of the client, so a resync is forced. Marking the
				// encounter delivered stops the finally block from forcing a second resync for the
				// same cause.
				if (preflightEntered && ctx.switchConnGen > 0L)
				{
					var network = NetworkAutoload.Instance;
					if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
					{
						if (!ctx.entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(ctx.entrySnap))
						{
							_sceneFullyCommitted = false;
							_committedSceneConnGen = 0L;
							ctx.switchToEncounterDelivered = true;
							network.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
						}
					}
				}
				return false;
			}

			// This is the point of no return. Epochs advance, the pending markers point at this
			// switch when online, the commit flags are cleared, and the old map layers are
			// unloaded before the new map loads.
			_sceneLoadEpoch++;
			_initialSceneLoadedAwaitingTeleportConfirm = false;
			_pendingUnconfirmedSwitchConnGen = ctx.onlineSwitch ? ctx.switchConnGen : 0L;
			_pendingUnconfirmedSwitchSceneId = ctx.onlineSwitch ? ctx.toSceneId : 0;
			_pendingOfflineSwitchSceneId = 0;
			_pendingOfflineSwitchInstanceOwnerId = 0L;
			_sceneFullyCommitted = false;
			_committedSceneConnGen = 0L;
			_isSpawnPositionApplied = false;
			_mapParser?.UnloadMap();
			_mapMask?.UnloadMap();
			_mapEnvironmentFx?.UnloadMap();
			GameLog.D($"[Hook·MapParser·LoadMap] map={ctx.toSceneId} path={mapPath} _mapParser={(_mapParser == null ? "NULL" : "OK")}");
			_mapParser?.LoadMap(mapPath);
			_mapParser?.ApplyNavigationLayer(ctx.toSceneId, navLayer);
			GameLog.D($"[Hook·MapParser·LoadMap·done] map={ctx.toSceneId} mapSize={_mapParser?.MapSize ?? Vector2.Zero} astarGrid={(_mapParser?.AstarGrid == null ? "NULL" : "OK")}");
			// The transition generation is compared with _emittedSceneChangedGeneration when
			// SceneChanged is emitted at commit.
			_sceneTransitionGeneration++;
			CurrentSceneId = ctx.toSceneId;
			CurrentNavLayer = navLayer;
			CurrentInstanceOwnerId = ctx.instanceOwnerId;
			// The position is applied after the map and navigation load but before party
			// initialization, grid hookup, camera and block loading, which all depend on it.
			ApplyTeleportPosition(tileX, tileY, exactPosition, worldPose, exactWorldPixelPos);
			EnsurePartyAndHooksInitialized();
			if (_mapParser?.AstarGrid != null)
			{
				_partyLeader?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
				PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
			}
			_teleportTrigger?.RefreshForScene(ctx.toSceneId);
			if (_camera != null && _mapParser != null)
			{
				_camera.SetMapSize(_mapParser.MapSize);
				if (_partyLeader != null)
				{
					_camera.SnapTo(_partyLeader.GlobalPosition);
				}
			}
			if (_mapParser != null && _partyLeader != null)
			{
				_mapParser.LoadInitialBlocks(_partyLeader.GlobalPosition);
			}
			if (_mapMask != null)
			{
				GameLog.D($"[Hook·MapMask·LoadMap] map={ctx.toSceneId} _mapMask=OK _ySort={(_ySort == null ? "NULL" : "OK")}");
				// The mask needs its Y-sort layer and parser before it loads the map.
				_mapMask.SetYSortLayer(_ySort, _mapParser);
				_mapMask.LoadMap(mapPath);
				GameLog.D($"[Hook·MapMask·LoadMap·done] map={ctx.toSceneId}");
			}
			else
			{
				GameLog.D($"[Hook·MapMask·LoadMap] map={ctx.toSceneId} _mapMask=NULL · 跳过");
			}
			if (!preflightEntered)
			{
				BindSceneEntities(ctx.toSceneId);
			}

			// The final coordinates come from the leader, since ApplyTeleportPosition may have
			// moved it. The preflight values are used only when there is no leader.
			// TryConsumePreflightEncounter reports whether its stored position matched these
			// coordinates.
			int finalX = _partyLeader != null ? (int)_partyLeader.GlobalPosition.X : preflightX;
			int finalY = _partyLeader != null ? (int)_partyLeader.GlobalPosition.Y : preflightY;
			reload.hasPreflightEncounter = TryConsumePreflightEncounter(
				preflightEntered,
				ctx.toSceneId,
				CurrentInstanceOwnerId,
				CurrentNavLayer,
				finalX,
				finalY,
				ctx.switchConnGen,
				out reload.preflightEncounterResp,
				out bool preflightPositionMatched);
			if (reload.hasPreflightEncounter)
			{
				hadPreflightEncounter = true;
			}
			// A correction means the encounter was issued for a position that differs from where
			// the party actually stands.
			bool preflightPositionCorrected = reload.hasPreflightEncounter && !preflightPositionMatched;
			reload.reportSuperseded = false;

			bool entered;
			// A consumed preflight encounter counts as entry, so no second report is sent.
			if (reload.hasPreflightEncounter)
			{
				entered = true;
			}
			else
			{
				// Unlike the same-scene path, the fifth argument here is computed: it is true for
				// required, online or validated switches.
				entered = await ReportEnterMapForMingleiAsync(
					false,
					ctx.ct,
					ctx.IsStillValid,
					watermark,
					requireEnterMapReport || ctx.onlineSwitch || ctx.isStillValid != null,
					reload.OnReportSuperseded,
					null,
					null,
					ctx.CaptureDeferredEnterEncounter);
			}
			if (!ctx.IsStillValid())
			{
				reload.AbortSwitch();
				return false;
			}
			ctx.activeWm = watermark;

			// This uses the same drain loop as the same-scene path, keyed on ctx.activeWm.
			// Confirmed entries go to deferredSwitchToDrained and are committed only after
			// SceneChanged is emitted.
			if (!entered && reload.reportSuperseded)
			{
				long drainConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
				PurgeStalePendingTeleports(drainConnGen, watermark);
				while (ctx.IsStillValid() && HasQueuedSameTargetNoReloadTeleport(drainConnGen, ctx.activeWm, ctx.toSceneId, ctx.instanceOwnerId))
				{
					var drain = await TryDrainSameTargetNoReloadTeleportsDuringSwitchAsync(
						drainConnGen,
						ctx.activeWm,
						ctx.toSceneId,
						ctx.instanceOwnerId,
						ctx.ct,
						ctx.IsStillValid,
						ctx.CaptureDrainedEncounter);
					if (!drain.Item1)
					{
						break;
					}
					if (drain.Item2)
					{
						entered = true;
						ctx.activeWm = drain.Item3;
						onFinalConfirmedSeq?.Invoke(drain.Item3);
						if (drain.Item4 != null)
						{
							ctx.deferredSwitchToDrained.Add((drainConnGen, drain.Item3, drain.Item4, drain.Item5));
						}
					}
					else
					{
						entered = false;
						if (!HasQueuedSameTargetNoReloadTeleport(drainConnGen, ctx.activeWm, ctx.toSceneId, ctx.instanceOwnerId))
						{
							break;
						}
					}
				}
				if (!ctx.IsStillValid())
				{
					reload.AbortSwitch();
					return false;
				}
			}

			onEnterMapReportResult?.Invoke(entered);
			// onlineSwitch already covers requireEnterMapReport, so only offline switches proceed
			// without entry. takenOver means a newer same-generation teleport is pending or has
			// already been applied past this watermark.
			if ((requireEnterMapReport || ctx.onlineSwitch) && !entered)
			{
				long currentConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
				bool takenOver = currentConnGen > 0L
					&& (HasNewerSameGenPendingTeleport(currentConnGen, ctx.activeWm)
						|| AuthorityMoveOrder.IsSupersededByAppliedSameGen(currentConnGen, ctx.activeWm));
				GameLog.W($"[SceneManager] 在线/重连切图进图上报未获确认 · map={ctx.toSceneId} requireReport={requireEnterMapReport} online={ctx.onlineSwitch} takenOver={takenOver} hasDeferredEnc={ctx.deferredEnterEncounter != null}，拒绝提交就绪态");
				// If AbortSwitch returns true, it has handled the abort and the method stops here.
				if (reload.AbortSwitch())
				{
					return false;
				}
				// When taken over, the pending markers are kept so the later drain can finish on
				// this scene.
				if (takenOver)
				{
					_pendingUnconfirmedSwitchConnGen = ctx.switchConnGen > 0L ? ctx.switchConnGen : currentConnGen;
					_pendingUnconfirmedSwitchSceneId = ctx.toSceneId;
				}
				else if (ctx.onlineSwitch && !requireEnterMapReport && ctx.switchConnGen > 0L)
				{
					var network = NetworkAutoload.Instance;
					if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
					{
						_pendingUnconfirmedSwitchConnGen = 0L;
						_pendingUnconfirmedSwitchSceneId = 0;
						// An online switch that was not taken over and not explicitly required is
						// resynced, but only if the pinned connection is still the live one.
						network.ForceReconnectDesyncedSession(ctx.switchConnGen, "switch_enter_map_unconfirmed");
					}
				}
				return false;
			}

			_mapEnvironmentFx?.LoadMap(ctx.toSceneId);
			_platformSession?.BindScene(ctx.toSceneId);
			GameLog.D($"[Hook·NpcManager·SpawnForScene] map={ctx.toSceneId} NpcManager={(NpcManager.Instance == null ? "NULL" : "OK")} _ySort={(_ySort == null ? "NULL" : "OK")}");
			NpcManager.Instance?.SpawnForScene(ctx.toSceneId, _ySort, _shadowLayer);
			if (IsNarrativeWorldIsolated)
			{
				SyncNarrativeWorldIsolation(true);
			}
			GameLog.D($"[Hook·NpcManager·SpawnForScene·done] map={ctx.toSceneId}");
			MusicManager.Instance?.AutoplayMapBgm(ctx.toSceneId);
			// Loading waits for the visible area before fading in, so the reveal does not show
			// unloaded blocks.
			await WaitVisibleAreaAsync();
			if (!ctx.IsStillValid())
			{
				reload.AbortSwitch();
				return false;
			}
			if (defaultFade)
			{
				await Fade(1f, 0f);
			}
			if (!ctx.IsStillValid() || !CanCommitSceneReady())
			{
				reload.AbortSwitch();
				return false;
			}

			// Because && binds tighter than ||, this reads as (preflight encounter with a
			// response) or a deferred entry encounter.
			bool hasDeferredEncounter = reload.hasPreflightEncounter && reload.preflightEncounterResp != null || ctx.deferredEnterEncounter != null;
			ctx.hasDeferredSwitchEncounter = hasDeferredEncounter;
			bool concurrentNewer = ctx.onlineSwitch
				&& HasConcurrentNewerAuthorityMoveForPendingCommit(ctx.switchConnGen, ctx.activeWm, ctx.toSceneId, ctx.instanceOwnerId);
			// With an encounter pending, a concurrent newer authority move aborts the switch.
			// Without one, the switch yields only to a newer reload teleport or an already applied
			// supersession; otherwise it commits.
			if (concurrentNewer && hasDeferredEncounter && !IsInBattle)
			{
				GameLog.W($"[SceneManager] SwitchSceneTo 揭幕遇敌与更新同代次权威传送并发 · map={ctx.toSceneId} gen={ctx.switchConnGen} activeWm={ctx.activeWm}，改走权威重连对位防遇战卡死传送队列");
				reload.AbortSwitch();
				return false;
			}
			if (concurrentNewer && !hasDeferredEncounter)
			{
				if (HasNewerSameGenReloadTeleport(ctx.switchConnGen, ctx.activeWm)
					|| AuthorityMoveOrder.IsSupersededByAppliedSameGen(ctx.switchConnGen, ctx.activeWm))
				{
					GameLog.W($"[SceneManager] SwitchSceneTo 揭幕完成前已被更新重载权威传送超越 · map={ctx.toSceneId} gen={ctx.switchConnGen} activeWm={ctx.activeWm}，让渡排空接手不提交旧图就绪态");
					_pendingUnconfirmedSwitchConnGen = ctx.switchConnGen;
					_pendingUnconfirmedSwitchSceneId = ctx.toSceneId;
					return false;
				}
			}

			// The committed generation is 0 offline. Online, it is the pinned generation, or the
			// live generation when the pinned one is 0.
			_committedSceneConnGen = !ctx.onlineSwitch
				? 0L
				: ctx.switchConnGen <= 0L
					? (NetworkAutoload.Instance?.ClientConnectionGen ?? 0L)
					: ctx.switchConnGen;
			// The commit flag and generation are set before emitting, so SceneChanged handlers
			// already see the scene as committed.
			_sceneFullyCommitted = true;
			_emittedSceneChangedGeneration = _sceneTransitionGeneration;
			EmitSignal(SignalName.SceneChanged, ctx.toSceneId);
			// If committing the drained entries fails, the commit is rolled back. The code then
			// keeps the online pending marker (same connection and session), the offline marker
			// (fallback allowed and still on target), or neither.
			if (!ctx.TryCommitDeferredDrained())
			{
				if (reload.AbortSwitch())
				{
					return false;
				}
				_sceneFullyCommitted = false;
				_committedSceneConnGen = 0L;
				bool keepOnlinePending = false;
				if (IsInstanceValid(this) && IsInsideTree() && ctx.onlineSwitch && ctx.switchConnGen > 0L
					&& CurrentSceneId == ctx.toSceneId && CurrentInstanceOwnerId == ctx.instanceOwnerId)
				{
					var network = NetworkAutoload.Instance;
					if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
					{
						keepOnlinePending = !ctx.entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(ctx.entrySnap);
					}
				}
				bool keepOfflinePending = !ctx.onlineSwitch && IsInstanceValid(this) && IsInsideTree() && IsOfflineFallbackAllowed()
					&& CurrentSceneId == ctx.toSceneId && CurrentInstanceOwnerId == ctx.instanceOwnerId;
				if (keepOnlinePending)
				{
					_pendingUnconfirmedSwitchConnGen = ctx.switchConnGen;
					_pendingUnconfirmedSwitchSceneId = ctx.toSceneId;
					_pendingOfflineSwitchSceneId = 0;
					_pendingOfflineSwitchInstanceOwnerId = 0L;
				}
				else if (keepOfflinePending)
				{
					_pendingUnconfirmedSwitchConnGen = 0L;
					_pendingUnconfirmedSwitchSceneId = 0;
					_pendingOfflineSwitchSceneId = ctx.toSceneId;
					_pendingOfflineSwitchInstanceOwnerId = ctx.instanceOwnerId;
				}
				else
				{
					_pendingUnconfirmedSwitchConnGen = 0L;
					_pendingUnconfirmedSwitchSceneId = 0;
					_pendingOfflineSwitchSceneId = 0;
					_pendingOfflineSwitchInstanceOwnerId = 0L;
				}
				return false;
			}

			// A successful commit clears every pending marker, so no later drain tries to finish
			// this switch again.
			_pendingUnconfirmedSwitchConnGen = 0L;
			_pendingUnconfirmedSwitchSceneId = 0;
			_pendingOfflineSwitchSceneId = 0;
			_pendingOfflineSwitchInstanceOwnerId = 0L;
			if (entered)
			{
				_pendingInitialWorldSceneReady = false;
				ContentPlayer.Instance?.RetryWorldSceneReady();
			}
			// MapReady fires only on the first transition of IsMapReady to true.
			if (!IsMapReady)
			{
				IsMapReady = true;
				EmitSignal(SignalName.MapReady);
			}
			NavPlanExecutor.OnSceneReady(ctx.toSceneId);
			long encounterOrderSeq = Math.Max(
				ctx.activeWm,
				_inFlightTeleport != null && _inFlightTeleport.ConnectionGen == ctx.switchConnGen ? _inFlightTeleport.AuthorityOrderSeq : 0L);

			// Before starting an encounter, the code confirms the node is still in the tree and
			// the session is current. Offline switches always count as current.
			if (reload.hasPreflightEncounter && reload.preflightEncounterResp != null || ctx.deferredEnterEncounter != null)
			{
				bool stillInTree = IsInstanceValid(this) && IsInsideTree();
				bool sessionCurrent;
				if (ctx.onlineSwitch)
				{
					sessionCurrent = false;
					if (ctx.switchConnGen > 0L)
					{
						var network = NetworkAutoload.Instance;
						if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
						{
							sessionCurrent = !ctx.entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(ctx.entrySnap);
						}
					}
				}
				else
				{
					sessionCurrent = true;
				}
				// In this case the encounter is dropped. The method returns true only if the node
				// is still in the tree and the session is current, as when a battle has already
				// started.
				if (!stillInTree || !sessionCurrent || IsInBattle || _battleTransitioning)
				{
					ctx.switchToEncounterDelivered = true;
					ClearPendingPreflightEncounter();
					ctx.deferredEnterEncounter = null;
					return stillInTree && sessionCurrent;
				}
				// Handlers of SceneChanged or MapReady may have queued newer authority moves.
				// Starting the old encounter then would contradict the server, so the session is
				// resynced.
				if (ctx.onlineSwitch
					&& (HasConcurrentNewerAuthorityMoveForPendingCommit(ctx.switchConnGen, ctx.activeWm, ctx.toSceneId, ctx.instanceOwnerId)
						|| HasLiveSameGenTeleportAfter(ctx.switchConnGen, ctx.activeWm)))
				{
					GameLog.W($"[SceneManager] SwitchSceneTo 就绪信号回调后检测到更新同代次权威传送并发 · map={ctx.toSceneId} gen={ctx.switchConnGen} activeWm={ctx.activeWm}，禁止以旧遇敌开战并改走失步重连恢复");
					_pendingUnconfirmedSwitchConnGen = 0L;
					_pendingUnconfirmedSwitchSceneId = 0;
					_sceneFullyCommitted = false;
					_committedSceneConnGen = 0L;
					ctx.switchToEncounterDelivered = true;
					ClearPendingPreflightEncounter();
					ctx.deferredEnterEncounter = null;
					NetworkAutoload.Instance?.ForceReconnectDesyncedSession(ctx.switchConnGen, "scene_desync_resync");
					return false;
				}
			}

			if (reload.hasPreflightEncounter && reload.preflightEncounterResp != null && !IsInBattle)
			{
				// A corrected landing sets _resumeWorldAfterBattle so the new position is reported
				// after the battle ends.
				if (preflightPositionCorrected)
				{
					_resumeWorldAfterBattle = true;
					GameLog.W($"[SceneManager] SwitchSceneTo 预检遇敌最终落点经可行走格修正 · map={ctx.toSceneId} final=({finalX},{finalY}) != preflight=({preflightX},{preflightY})，置 _resumeWorldAfterBattle=true 待退战补报");
				}
				ApplyEncounterWithAuthorityContext(ctx.switchConnGen, encounterOrderSeq, reload.ApplyPreflightEncounter);
				ctx.switchToEncounterDelivered = true;
			}
			else if (ctx.deferredEnterEncounter != null && !IsInBattle)
			{
				ApplyEncounterWithAuthorityContext(ctx.switchConnGen, encounterOrderSeq, ctx.ApplyDeferredEnterEncounter);
				ctx.switchToEncounterDelivered = true;
			}

			GameLog.I($"[Perf.FirstFrame] scene_enter_ms={Time.GetTicksMsec() - startTicks} scene={ctx.toSceneId}");
			BaseModelHd.LogStats("scene_enter");
			return true;
		}
		catch (OperationCanceledException)
		{
			if (defaultFade)
			{
				ResetFadeCurtain();
			}
			return false;
		}
		catch (Exception ex)
		{
			GameLog.E($"[SceneManager] SwitchSceneToAsync({ctx.toSceneId}) 异常 · {ex}");
			if (defaultFade)
			{
				ResetFadeCurtain();
			}
			return false;
		}
		finally
		{
			// OnSwitchFinished runs first. A leftover preflight response counts for this switch
			// when the generations match, or for any generation when this switch is offline.
			ctx.OnSwitchFinished();
			bool pendingPreflight = _pendingPreflightEncounterResponse != null
				&& (ctx.switchConnGen <= 0L || _pendingPreflightEncounterConnGen == ctx.switchConnGen);
			// An encounter that existed but was never delivered, outside battle, leaves the client
			// out of step. Online on the same live session it forces a resync.
			bool abandonedEncounter = !ctx.switchToEncounterDelivered
				&& (hadPreflightEncounter || ctx.deferredEnterEncounter != null || pendingPreflight)
				&& !IsInBattle;
			if (abandonedEncounter && ctx.onlineSwitch && ctx.switchConnGen > 0L)
			{
				var network = NetworkAutoload.Instance;
				if (network != null && network.IsOpen && network.ClientConnectionGen == ctx.switchConnGen)
				{
					if (!ctx.entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(ctx.entrySnap))
					{
						_pendingUnconfirmedSwitchConnGen = 0L;
						_pendingUnconfirmedSwitchSceneId = 0;
						_sceneFullyCommitted = false;
						_committedSceneConnGen = 0L;
						network.ForceReconnectDesyncedSession(ctx.switchConnGen, "switch_abort_preflight_encounter_resync");
					}
				}
			}
			// The preflight encounter is cleared on every exit, so it cannot leak into the next
			// switch.
			ClearPendingPreflightEncounter();
			if (defaultFade)
			{
				ResetFadeCurtainIfOpaque();
			}
			_isSwitching = false;
			// A drain is needed if teleports are queued, or if the scene is uncommitted with an
			// online pending marker or an unconfirmed initial load. The drain is deferred so it
			// runs after this call has cleared _isSwitching.
			bool needsDrain = _pendingTeleports.Count > 0
				|| !_sceneFullyCommitted && (_pendingUnconfirmedSwitchConnGen > 0L || _initialSceneLoadedAwaitingTeleportConfirm);
			if (IsInstanceValid(this) && IsInsideTree() && needsDrain
				&& !_drainingTeleports && !IsInBattle && !_battleTransitioning && !_drainingReconnectPose)
			{
				Callable.From(ctx.DrainPendingTeleports).CallDeferred();
			}
		}
	}
}
