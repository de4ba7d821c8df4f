/*
 * Holds the per-call state for a scene switch, as a chain of small classes. SwitchSceneState is
 * the root: it keeps the entry snapshot, the connection generation, activeWm, and the drained
 * batch and held encounter for one switch. SameSceneSwitchState wraps it for the no-reload path,
 * and SameSceneReportState and DrainedHandoffState each wrap the one before, so any of them can
 * reach the root. ReloadSwitchState wraps the root for the reload path. The classes do little work
 * of their own; most methods store a value or pass the stored fields to a SceneManager method
 * through Owner.
 */
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Threading;

public partial class SceneManager : Node
{
    /// <summary>SwitchSceneToAsync 一次切图的共享状态（入口快照、连接代次、水位、暂存遇敌与排空批次）。</summary>
    private sealed class SwitchSceneState
    {
        /// <summary>
        /// Every delegating method in these classes reaches SceneManager through this reference,
        /// including the nested classes via Switch.Owner.
        /// </summary>
        public SceneManager Owner;
        public CancellationToken ct;
        public Func<bool> isStillValid;
        public int toSceneId;
        public long instanceOwnerId;
        public bool closeWindowsOnDeferredCommit;
        public SessionGenSnapshot entrySnap;
        public bool onlineSwitch;
        public long switchConnGen;
        public long activeWm;
        public bool hasDeferredSwitchEncounter;
        /// <summary>
        /// OnSwitchFinished releases this batch, and TryCommitDeferredDrained passes it with the
        /// switch's own settings.
        /// </summary>
        public List<(long, long, List<QueuedTeleportRequest>, bool)> deferredSwitchToDrained = new();
        public bool switchToEncounterDelivered;
        public MapMoveReportResponseDto deferredEnterEncounter;

        /// <summary>未取消、节点仍在树上、调用方复核通过、会话未换；在线切图还须同一连接代次仍在线。</summary>
        public bool IsStillValid()
        {
            // Short-circuiting means IsInsideTree is only called once IsInstanceValid has
            // confirmed Owner still exists.
            if (ct.IsCancellationRequested || !IsInstanceValid(Owner) || !Owner.IsInsideTree())
                return false;
            if (isStillValid != null && !isStillValid())
                return false;
            // A snapshot without a token skips the session comparison entirely.
            if (entrySnap.HasToken && !RuntimeDataStore.IsCurrentSession(entrySnap))
                return false;
            // Offline switches are valid once cancellation, tree, caller and session checks pass.
            if (!onlineSwitch)
                return true;
            // An online switch that started with generation 0 can never become valid.
            var net = NetworkAutoload.Instance;
            // Example: a switch started on generation 3 fails once a reconnect moves
            // ClientConnectionGen to 4, even though IsOpen is true again.
            return switchConnGen > 0L && net != null && net.IsOpen && net.ClientConnectionGen == switchConnGen;
        }

        /// <summary>
        /// This and CaptureDrainedEncounter write the same field, so whichever runs last wins.
        /// </summary>
        public void CaptureDeferredEnterEncounter(MapMoveReportResponseDto resp) => deferredEnterEncounter = resp;

        public void CaptureDrainedEncounter(MapMoveReportResponseDto resp) => deferredEnterEncounter = resp;

        public bool TryCommitDeferredDrained() => Owner.TryCommitDrainedTeleports(
            deferredSwitchToDrained, closeWindowsOnDeferredCommit, onlineSwitch, switchConnGen, entrySnap, activeWm, toSceneId, instanceOwnerId);

        /// <summary>
        /// The field is passed as stored and is not cleared, so it is null if nothing was captured.
        /// </summary>
        public void ApplyDeferredEnterEncounter() => Owner.ApplyMoveReport(deferredEnterEncounter);

        public void OnSwitchFinished() => ReleaseDrainedTeleports(deferredSwitchToDrained);

        public void DrainPendingTeleports() => Owner.RunDrainPendingTeleports();
    }

    /// <summary>同图免重载切换（reloadScene=false）的状态。</summary>
    private sealed class SameSceneSwitchState
    {
        public SwitchSceneState Switch;
        /// <summary>
        /// This list is separate from the root's deferredSwitchToDrained and is released through
        /// ReleaseSameSceneDrained.
        /// </summary>
        public List<(long, long, List<QueuedTeleportRequest>, bool)> sameSceneDrained = new();
        public MapMoveReportResponseDto sameSceneDeferredEncounter;
        public long sameSceneActiveWm;

        public void CaptureSameSceneEncounter(MapMoveReportResponseDto resp) => sameSceneDeferredEncounter = resp;

        public void CaptureDrainedEncounter(MapMoveReportResponseDto resp) => sameSceneDeferredEncounter = resp;

        public void ReleaseSameSceneDrained() => ReleaseDrainedTeleports(sameSceneDrained);

        /// <summary>
        /// Reuses the root switch's settings but substitutes sameSceneActiveWm for the root's
        /// activeWm.
        /// </summary>
        public bool TryCommitSameSceneDrained() => Switch.Owner.TryCommitDrainedTeleports(
            sameSceneDrained, Switch.closeWindowsOnDeferredCommit, Switch.onlineSwitch, Switch.switchConnGen, Switch.entrySnap,
            sameSceneActiveWm, Switch.toSceneId, Switch.instanceOwnerId);

        public void ApplySameSceneEncounter()
        {
            // Taken and cleared first, so a re-entrant apply cannot replay it.
            var resp = sameSceneDeferredEncounter;
            sameSceneDeferredEncounter = null;
            Switch.Owner.ApplyMoveReport(resp);
        }
    }

    /// <summary>同图切换的进图上报是否被同代次更新传送超越。</summary>
    private sealed class SameSceneReportState
    {
        public SameSceneSwitchState SameScene;
        public bool sameSceneSuperseded;

        /// <summary>
        /// A plain assignment, so a later call with false clears an earlier true.
        /// </summary>
        public void OnReportSuperseded(bool superseded) => sameSceneSuperseded = superseded;
    }

    /// <summary>
    /// 同图切换把已排空批次与暂存遇敌交给调用方延后收口：CommitHandoff 提交（返回是否已提交），
    /// AbortHandoff 放弃提交。
    /// </summary>
    private sealed class DrainedHandoffState
    {
        public SameSceneReportState Report;
        public List<(long, long, List<QueuedTeleportRequest>, bool)> handedOffDrained = new();
        public MapMoveReportResponseDto handedOffEncounter;
        public long handedOffConnGen;
        public long handedOffOrderSeq;
        public int handedOffSceneId;
        public long handedOffInstanceOwnerId;
        public SessionGenSnapshot handedOffEntrySnap;
        public bool handedOffOnlineSwitch;

        /// <summary>
        /// Passes itself so SceneManager can read the handedOff fields captured for the deferred
        /// commit.
        /// </summary>
        public bool CommitHandoff() => Report.SameScene.Switch.Owner.ContinueHandedOffUnifiedCommit(this);

        public void AbortHandoff() => Report.SameScene.Switch.Owner.AbortHandedOffUnifiedCommit(this);
    }

    /// <summary>重载切图（reloadScene=true）的预检遇敌与上报超越状态。</summary>
    private sealed class ReloadSwitchState
    {
        public SwitchSceneState Switch;
        public bool hasPreflightEncounter;
        public MapMoveReportResponseDto preflightEncounterResp;
        public bool reportSuperseded;

        /// <summary>丢弃预检/暂存遇敌；返回 true 表示已触发重连对位，调用方应立即退出。</summary>
        public bool AbortSwitch() => Switch.Owner.DropPreflightEncounterAndResync(this);

        /// <summary>
        /// Overwrites rather than accumulates, like the same-scene variant.
        /// </summary>
        public void OnReportSuperseded(bool superseded) => reportSuperseded = superseded;

        /// <summary>
        /// Does not check hasPreflightEncounter, so callers must decide whether a preflight
        /// response exists.
        /// </summary>
        public void ApplyPreflightEncounter() => Switch.Owner.ApplyMoveReport(preflightEncounterResp);
    }
}
