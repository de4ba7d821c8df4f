/*
 * Plays server-issued content for scene confirmation, travel and world movement, keyed to whatever
 * object `_npcViewContext` holds at the moment. `ConfirmSceneReady` first asks for a scene scope
 * and then sends a ready request carrying the scope token; the narrative and world entry points
 * poll frame by frame until the context reports `SceneReady`. Travel starts from a prepare
 * message, which is deduplicated by activation id. It covers the screen, sends a "covered"
 * receipt, switches maps through `SceneManager`, confirms the new scene, reveals the screen and
 * sends an "applied" or "failed" receipt, which is cached for replays. World inputs carry a fresh
 * request id and the scope token. Returned trajectories are played with stale command/frame pairs
 * dropped, and `_Process` acknowledges a trajectory once the leader stops at its last point. After
 * each await, the context is compared by reference so that a response meant for a replaced scene
 * is dropped.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using Lordemex.SharedLogic.Network.Dto.Game;
using Environment = System.Environment;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 内容播放器：播放服务器下发的内容指令（场景确认、传送、世界移动）。
/// </summary>
public partial class ContentPlayer : Node
{
    /// <summary>
    /// Last server-authorized world pose, written through `CacheWorldPlacement` by scene-ready
    /// handling and by `CacheTravelPlacement`; it is static, so it holds a single value for the
    /// whole process.
    /// </summary>
    public static WorldPoseDto? AuthorizedPlacement { get; private set; }
    /// <summary>
    /// True only when the connection is open, the current context is world-managed and its scene is
    /// the loaded scene; `RouteWorldMove` uses it to choose server-hosted movement over local
    /// pathing.
    /// </summary>
    public static bool RequiresWorldHost =>
        NetworkAutoload.Instance is { IsOpen: true } && Instance?._npcViewContext is { WorldManaged: true } context &&
        context.Scene == SceneManager.Instance?.CurrentSceneId;

    /// <summary>
    /// Two requests run in sequence, and the ready request needs the token returned by the scope
    /// request. Each response is applied only if `_npcViewContext` is still the same object that
    /// was passed in.
    /// </summary>
    private async Task ConfirmSceneReady(NetworkAutoload net,NpcViewContext context)
    {
        try
        {
            // 这一处必须 await，不能 fire-and-forget：协议要求 receive-before-create。
            // request/response 是正常消息往返，5s 超时足以覆盖弱网重连。
            var scope=await net.SendRequestAsync<ContentSceneScopeRequestDto,ContentSceneScopeResponseDto>(
                "content_scene_scope_request",
                new ContentSceneScopeRequestDto
                {
                    SceneId=context.Scene,
                    InstanceOwnerId=context.Owner,
                    SceneVersion=context.Version
                });
            // A scene switch during the await replaces the context; stopping here keeps an old
            // reply from marking the new scene.
            if (!ReferenceEquals(context,_npcViewContext)) return;
            if (scope is null||!scope.Ok)
            {
                // A rejected or missing scope response clears the requested flag, so the context
                // is not left looking as if a request is in flight.
                context.SceneScopeRequested=false;
                GameLog.D($"[ContentScene] 上下文尚未确认 scene={context.Scene} error={scope?.Error}");
                return;
            }
            // The token is reused by the ready request, by every world input and by the travel
            // "applied" receipt.
            context.ScopeToken=scope.ScopeToken;
            context.WorldManaged=scope.WorldManaged;
            var ready=await net.SendRequestAsync<ContentSceneReadyRequestDto,ContentSceneScopeResponseDto>(
                "content_scene_ready_request",
                new ContentSceneReadyRequestDto
                {
                    SceneId=context.Scene,
                    InstanceOwnerId=context.Owner,
                    SceneVersion=context.Version,
                    ScopeToken=scope.ScopeToken
                });
            if (!ReferenceEquals(context,_npcViewContext)) return;
            // Both flags become true only for a non-null reply with Ok and Ready both set; a null
            // reply leaves them false.
            context.SceneScopeRequested=ready is {Ok:true,Ready:true};
            context.SceneReady=context.SceneScopeRequested;
            context.HasSceneMinimapTransfers=ready?.HasSceneMinimapTransfers??false;
            context.EventCount=ready?.EventCount??0;
            // Only world-managed scenes snap the leader to the server pose, and the rest of the
            // party is then moved to the leader's new position.
            if (context.WorldManaged&&ready?.WorldPose is {} worldPose)
            {
                CacheWorldPlacement(worldPose);
                PartyLeader.Instance?.TeleportTo(new Vector2((float)worldPose.X,(float)worldPose.Y));
                PartyManager.Instance?.TeleportAll(PartyLeader.Instance!.GlobalPosition);
            }
            if (context.SceneReady) QueueNpcRefresh();
            GameLog.D($"[ContentScene] 场景就绪 scene={context.Scene} instance={context.Owner} ok={ready?.Ok} events={ready?.EventCount} duplicate={ready?.Duplicate} error={ready?.Error}");
        }
        catch (OperationCanceledException)
        {
            // A cancelled request (connection lost) clears only the requested flag; `SceneReady`
            // keeps its previous value.
            context.SceneScopeRequested=false;
            GameLog.D("[ContentScene] 连接中断，待场景同步后重新确认");
        }
    }

    /// <summary>交谈/商店开始前等待当前场景确认就绪，超时后照常继续。</summary>
    public async Task EnsureSceneReadyForNarrativeAsync(int timeoutMs=1500)
    {
        // The captured reference lets the loop stop waiting once the scene context is replaced.
        var context=_npcViewContext;
        if (context is null) return;
        if (!context.SceneReady) QueueSceneReady();
        // The wait is floored at 100 ms, so a `timeoutMs` of 0 still waits up to 100 ms. On
        // timeout the method returns normally and the caller proceeds anyway.
        var deadline=Environment.TickCount64+Math.Max(100,timeoutMs);
        while (!context.SceneReady&&ReferenceEquals(context,_npcViewContext)&&Environment.TickCount64<deadline)
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
    }
 
    /// <summary>
    /// An activation that is still playing is ignored. An activation that already finished resends
    /// its cached receipt (applied or failed) instead of playing the travel again.
    /// </summary>
    private void OnTravelPrepare(ContentTravelPrepareDto prepare)
    {
        var id=prepare.ActivationId;if (_travelPlaying.Contains(id)) return;
        if (_travelReceipts.TryGetValue(id,out var cached)) {_=SendTravelReceipt(cached);return;}
        _travelPlaying.Add(id);_=PlayTravel(prepare);
    }

    private async Task PlayTravel(ContentTravelPrepareDto prepare)
    {
        // Declared outside the try block so the finally block can end and free the effect,
        // whatever the outcome.
        ContentScreenFx? fx=null;
        try
        {
            ResetCameraImmediate();
            while (SceneManager.Instance!.IsSwitching)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            var source=AssetPaths.ClientAsset($"maps/{prepare.WorldPose.SceneId}.map");
            // A missing target map throws before anything is covered, and the catch block turns
            // that into a "failed" receipt.
            if (!AssetPaths.MapExists(source)) throw new InvalidOperationException("travel.map_missing: "+source);
            fx=ContentScreenFx.Attach(this);
            await fx.CoverTravel(prepare.TransitionRef);
            // The server must answer the "covered" phase with Ok and a teleport event; otherwise
            // the travel fails with the server's error text or a fallback message.
            var covered=await SendTravelReceipt(new(){RunId=prepare.RunId,ActivationId=prepare.ActivationId,Phase="covered"});
            if (covered is not{Ok:true,Teleport:{} teleport}) throw new InvalidOperationException(covered?.Error??"传送覆盖回执没有响应");

            // 传送必须复用 SceneManager 的切图入口，
            // 否则服务器已经通知传送完成，本地世界身份却仍停在旧地图。
            if (!await SceneManager.Instance!.PlayTeleportAsync(teleport,false)) throw new InvalidOperationException("传送地图加载失败");
            // PlayTeleportAsync 已同步应用上下文；目标场景仍需单独确认 scope ready。
            if (NetworkAutoload.Instance is not{IsOpen:true}||_npcViewContext is not {} context) throw new InvalidOperationException("传送目标没有实际场景上下文");
            // The target scene needs its own scope/ready handshake, because switching maps only
            // applies the context.
            await ConfirmSceneReady(NetworkAutoload.Instance,context);
            // Fails if the context was replaced during confirmation or the server did not report
            // it ready.
            if (!ReferenceEquals(context,_npcViewContext)||!context.SceneReady) throw new InvalidOperationException("传送目标未真实Ready");
            await fx.RevealTravel(prepare.TransitionRef);
            var receipt=new ContentTravelAckRequestDto{RunId=prepare.RunId,ActivationId=prepare.ActivationId,Phase="applied",ScopeToken=context.ScopeToken};
            // The receipt is cached before it is sent, so a repeated prepare replays the same
            // "applied" receipt even if this send gets no reply.
            _travelReceipts[prepare.ActivationId]=receipt;
            var applied=await SendTravelReceipt(receipt);
            if (applied?.Ok!=true) throw new InvalidOperationException(applied?.Error??"传送揭幕回执没有响应");
            GameLog.I($"[ContentTravel] applied run={prepare.RunId} activation={prepare.ActivationId} scope={context.ScopeToken} world={PartyLeader.Instance!.GlobalPosition}");
        }
        catch (Exception error)
        {
            // Every exception, including a missing map or a rejected receipt, ends as a cached
            // "failed" receipt that carries the exception message.
            GameLog.E($"[ContentTravel] failed run={prepare.RunId} activation={prepare.ActivationId} error={error}");
            var failed=new ContentTravelAckRequestDto{RunId=prepare.RunId,ActivationId=prepare.ActivationId,Phase="failed",Error=error.Message};
            _travelReceipts[prepare.ActivationId]=failed;
            await SendTravelReceipt(failed);
        }
        finally
        {
            // The effect is freed only if it was attached; a failure before `Attach` leaves `fx`
            // null.
            if (fx is not null){fx.EndTravel();fx.QueueFree();}
            // Removing the id after the receipt is cached means a later prepare with the same id
            // goes to the receipt cache.
            _travelPlaying.Remove(prepare.ActivationId);
        }
    }

    private async Task<ContentTravelAckResponseDto?> SendTravelReceipt(ContentTravelAckRequestDto receipt)
    {
        // With the connection closed nothing is sent and null is returned, which the travel steps
        // treat as a failure.
        if (NetworkAutoload.Instance is not {IsOpen:true} network) return null;
        var response=await network.SendRequestAsync<ContentTravelAckRequestDto,ContentTravelAckResponseDto>("content_travel_ack_request",receipt);
        GameLog.D($"[ContentTravel] ACK run={receipt.RunId} activation={receipt.ActivationId} phase={receipt.Phase} ok={response?.Ok} duplicate={response?.Duplicate} error={response?.Error}");
        return response;
    }
    /// <summary>缓存传送落点，并把当前场景的世界指令游标推进到该传送事件。</summary>
    public void CacheTravelPlacement(TeleportEventDto teleport)
    {
        // Clearing the pending playback stops `_Process` from acknowledging a trajectory from
        // before the teleport.
        CacheWorldPlacement(teleport.WorldPose);
        _worldPlayback=null;
        // The cursor moves only when the teleport carries both a command and a frame and matches
        // the current scene and owner. `ApplyWorldTrajectory` then drops any trajectory at or
        // before that point.
        if (teleport.CommandId is {} command&&teleport.Frame is {} frame&&
            _npcViewContext is {} context&&context.Scene==teleport.SceneId&&context.Owner==teleport.InstanceOwnerId)
        { context.WorldCommand=command;context.WorldFrame=frame; }
    }
    /// <summary>请求场景确认并逐帧等待就绪，最多等待 5 秒。</summary>
    public async Task<bool> EnsureWorldSceneReady()
    {
        // Unlike the narrative wait, this always queues a request and reports whether the scene is
        // ready.
        var context=_npcViewContext;if (context is null) return false;
        QueueSceneReady();
        // The deadline is 5000 ms in Godot engine ticks. The loop also ends early if the context
        // is replaced or the connection closes, and the method then returns false.
        var deadlineMsec=Time.GetTicksMsec()+5000ul;
        while (ReferenceEquals(context,_npcViewContext)&&!context.SceneReady&&NetworkAutoload.Instance is {IsOpen:true})
        {
            if (Time.GetTicksMsec()>=deadlineMsec)
            {
                GameLog.W($"[ContentWorldMotion] EnsureWorldSceneReady 5s 超时退出 scene={context.Scene}");
                return false;
            }
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
        }
        return ReferenceEquals(context,_npcViewContext)&&context.SceneReady;
    }
    public async Task RouteWorldMove(PartyLeader leader,Vector2 target)
    {
        // Nothing moves until the scene is confirmed; a false result drops the move silently.
        if (!await EnsureWorldSceneReady()) return;
        // Server-hosted movement applies only when `RequiresWorldHost` holds; otherwise the leader
        // paths locally.
        if (RequiresWorldHost) await MoveWorldTo(target);
        else leader.TryMoveTo(target);
    }
    public void RetryWorldSceneReady()=>QueueSceneReady();
    public static void CacheWorldPlacement(WorldPoseDto pose)=>AuthorizedPlacement=pose;
    public Task<WorldTrajectoryDto?> MoveWorldTo(Vector2 target)=>WorldInput("move_to",target);
    /// <summary>
    /// The face target is optional; when it is null, the request carries null X and Y.
    /// </summary>
    public Task<WorldTrajectoryDto?> StopWorld(Vector2? faceTarget=null)=>WorldInput("stop",faceTarget);
    private async Task<WorldTrajectoryDto?> WorldInput(string operation,Vector2? target)
    {
        var response=await SendWorldInput(new ContentWorldMotionRequestDto{Operation=operation,X=target?.X,Y=target?.Y});
        return response?.Trajectory;
    }
    public async Task<bool> ActionWorld() { var r=await SendWorldInput(new ContentWorldMotionRequestDto{Operation="action"}); return r is{Ok:true}; }
    public async Task<bool> DirectionWorld(int heading,bool dash) { var r=await SendWorldInput(new ContentWorldMotionRequestDto{Operation="direction",Heading=heading,Dash=dash}); return r is{Ok:true}; }
    public async Task<bool> MiddleWorld(bool pressed) { var r=await SendWorldInput(new ContentWorldMotionRequestDto{Operation="middle",Pressed=pressed}); return r is{Ok:true}; }
    /// <summary>
    /// Returns the scope token only when the scene is ready and world-managed, the token is not
    /// blank, the scene matches the loaded one and no switch is running; otherwise it returns null.
    /// </summary>
    public string? WorldInputScope =>
        _npcViewContext is { SceneReady:true,WorldManaged:true } context &&
        !string.IsNullOrWhiteSpace(context.ScopeToken) &&
        context.Scene==SceneManager.Instance?.CurrentSceneId &&
        SceneManager.Instance?.IsSwitching!=true
            ? context.ScopeToken
            : null;

    private async Task<ContentWorldMotionResponseDto?> SendWorldInput(ContentWorldMotionRequestDto input)
    {
        var context=_npcViewContext;
        // The checks match `WorldInputScope`, except that a missing `SceneManager` does not block
        // input. Any failed check returns null before a request is built.
        if (context is null||!context.SceneReady||string.IsNullOrWhiteSpace(context.ScopeToken)||
            SceneManager.Instance is {IsSwitching:true}||(SceneManager.Instance is not null&&context.Scene!=SceneManager.Instance.CurrentSceneId)||
            NetworkAutoload.Instance is not {IsOpen:true} network) return null;
        // Stop 先在本地立即停止播放，再提交给服务器。
        if (input.Operation=="stop") PartyLeader.Instance?.StopPlaybackOnly();
        // Each input gets a fresh id, written as 32 hex digits with no dashes.
        input.RequestId=Guid.NewGuid().ToString("N");
        input.ScopeToken=context.ScopeToken;
        var response=await network.SendRequestAsync<ContentWorldMotionRequestDto,ContentWorldMotionResponseDto>("content_world_motion_request",input);
        // A reply that arrives after the context was replaced is discarded, trajectory included.
        if (!ReferenceEquals(context,_npcViewContext)) return null;
        // 权威拒绝也可能携带最新轨迹；必须覆盖本地乐观位置。
        if (response?.Trajectory is {} rejected) ApplyWorldTrajectory(rejected);
        // A rejected input still returns null, even after its trajectory was applied above.
        if (response is null||!response.Ok) { GameLog.E($"[ContentWorld] 输入拒绝 op={input.Operation} error={response?.Error??"未收到响应"}"); return null; }
        return response;
    }
    /// <summary>按权威轨迹播放玩家：丢弃旧帧，偏差过大时瞬移，再跟随路径。</summary>
    private void ApplyWorldTrajectory(WorldTrajectoryDto trajectory)
    {
        var context=_npcViewContext;
        // The trajectory must match the context's token, scene and owner. If
        // `ApplyActorTrajectory` returns true, the trajectory is handled there and player playback
        // is skipped.
        if (context is null||context.ScopeToken!=trajectory.ScopeToken||context.Scene!=trajectory.Pose.SceneId||context.Owner!=trajectory.Pose.InstanceOwnerId||ApplyActorTrajectory(trajectory)) return;
        // Ordering is by command, then frame. With a cursor of 5/10: 5/10 and 4/99 are dropped,
        // while 5/11 and 6/0 are accepted.
        if (trajectory.CommandId<context.WorldCommand||(trajectory.CommandId==context.WorldCommand&&trajectory.Frame<=context.WorldFrame)) { GameLog.D($"[ContentWorld] 丢弃旧轨迹 command={trajectory.CommandId} frame={trajectory.Frame} current={context.WorldCommand}/{context.WorldFrame}"); return; }
        context.WorldCommand=trajectory.CommandId;context.WorldFrame=trajectory.Frame;
        var leader=PartyLeader.Instance;if (leader is null) return;
        var serverPosition=new Vector2((float)trajectory.Pose.X,(float)trajectory.Pose.Y);
        // The leader jumps straight to the pose when the trajectory has an activation id, when its
        // interpolation is "source_jump" (case-insensitive) or when the leader is more than 64
        // units away.
        var immediateTeleport=!string.IsNullOrEmpty(trajectory.ActivationId)||string.Equals(trajectory.Interpolation,"source_jump",StringComparison.OrdinalIgnoreCase)||
            leader.GlobalPosition.DistanceTo(serverPosition)>64;
        if (immediateTeleport) leader.TeleportTo(serverPosition);
        if (trajectory.ApplyHeading) leader.SetFacing(ContentNpcHeading.ImageRow(8,trajectory.Pose.Heading));
        if (trajectory.Appearance is {} appearance) PartyManager.Instance?.Leader?.ApplyContentAppearance(appearance);
        // 隐身是权威可见性状态；方向命令常落在同帧稍后，不能由外观帧意外恢复。
        ApplyPlayerOpacity(trajectory);
        // When the trajectory sets no heading, path following keeps the current facing.
        var preserveHeading=!trajectory.ApplyHeading;
        if (!trajectory.Completed)
        {
            var points=trajectory.Points.Select(point=>new Vector2((float)point.X,(float)point.Y)).ToList();
            var droppedCurrentWaypoint=false;
            // Example: for points [A,B,C] without a teleport, A is dropped; if the leader is
            // within 12 units of B, B is dropped as well, leaving [C]. The loop never removes the
            // last point.
            if (!immediateTeleport&&points.Count>1)
            {
                // 客户端已位于 waypoints[0] 与 waypoints[1] 之间；若每次都从第一个点重走，
                // 角色会在折点前来回回弹。因此丢弃第一个点，并跳过已到达的后续点。
                points.RemoveAt(0);
                droppedCurrentWaypoint=true;
                while (points.Count>1&&leader.GlobalPosition.DistanceTo(points[0])<=12f) points.RemoveAt(0);
            }
            // The final argument is true only when the first point was kept, which is the case
            // after a teleport or for a single point.
            if (points.Count>0)
                leader.TryFollowServerPath(points,(float)trajectory.SpeedWorldPerSecond,trajectory.Interpolation,trajectory.JumpPeak??0f,trajectory.JumpCount??0,preserveHeading,!droppedCurrentWaypoint);
        }
        else if (!immediateTeleport)
        {
            // For a completed trajectory, a leader still moving and more than 2 units off walks to
            // the final pose at no less than walking speed. Otherwise the leader snaps into place
            // if within 2 units, and playback stops.
            var distance=leader.GlobalPosition.DistanceTo(serverPosition);
            if (distance>2&&leader.IsMoving) leader.TryFollowServerPath(new[]{serverPosition},(float)Math.Max(NavTuning.WalkPxPerSec,trajectory.SpeedWorldPerSecond),trajectory.Interpolation,trajectory.JumpPeak??0f,trajectory.JumpCount??0,preserveHeading,false);
            else { if (distance<=2) leader.GlobalPosition=serverPosition; leader.StopPlaybackOnly(); }
        }
        // 移动速度倍率随权威轨迹速度更新；完成帧恢复常速。
        var speedScale=trajectory.Completed?1f:(float)Math.Clamp(trajectory.SpeedWorldPerSecond/Math.Max(1d,NavTuning.WalkPxPerSec),1d,3d);
        // The scale is the speed divided by walking speed, clamped to 1–3: twice walking speed
        // gives 2, slower than walking gives 1, five times gives 3, and a completed trajectory
        // gives 1.
        PartyManager.Instance?.Leader?.SetMoveSpeedScale(speedScale);
        // The trajectory is kept so that `_Process` can acknowledge it once the leader stops at
        // its end.
        _worldPlayback=trajectory;GameLog.D($"[ContentWorld] 播放 command={trajectory.CommandId} frame={trajectory.Frame} world={leader.GlobalPosition} points={trajectory.Points.Count} speed={trajectory.SpeedWorldPerSecond} completed={trajectory.Completed}");
    }
    public override void _Process(double delta)
    {
        // The world view is published every frame, before the playback check.
        PublishWorldView();
        var playback=_worldPlayback;
        // Arrival is checked only when a playback is pending and the leader has stopped moving.
        if (playback is null||PartyLeader.Instance is not {IsMoving:false} leader) return;
        // A trajectory with no points is cleared without an acknowledgement.
        if (playback.Points is null||playback.Points.Count==0) { _worldPlayback=null;return; }
        var lastPoint=playback.Points[^1];
        // Stopping within 3 units of the last point counts as arrival; a stop 5 units away keeps
        // waiting.
        if (leader.GlobalPosition.DistanceTo(new Vector2((float)lastPoint.X,(float)lastPoint.Y))>3f) return;
        _worldPlayback=null;
        // The acknowledgement task is not awaited, so the frame does not wait for the network.
        AcknowledgeWorld(playback);
    }
    // 领取回执槽位：同一 scope/command/frame 只回执一次。
    internal bool TryReserveWorldAck(WorldTrajectoryDto trajectory)
    {
        // A null scope counts as an empty string. Only the most recent key is remembered, so keys
        // A, B, A reserve three times.
        var key=(trajectory.ScopeToken??string.Empty,trajectory.CommandId,trajectory.Frame);
        if (_lastWorldAckKey==key) return false;
        _lastWorldAckKey=key;
        return true;
    }
    private async Task AcknowledgeWorld(WorldTrajectoryDto trajectory)
    {
        // The slot is reserved before the connection check, so a closed connection still uses up
        // this key.
        if (!TryReserveWorldAck(trajectory)) { GameLog.D($"[ContentWorld] 跳过重复播放回执 command={trajectory.CommandId} frame={trajectory.Frame}"); return; }
        if (NetworkAutoload.Instance is not {IsOpen:true} network) return;
        // Acknowledgements always target the player and report the trajectory as applied.
        var ack=new ContentWorldMotionAckRequestDto { ScopeToken=trajectory.ScopeToken,CommandId=trajectory.CommandId,Frame=trajectory.Frame,TargetKind="player",ActivationId=trajectory.ActivationId,Applied=true };
        var response=await network.SendRequestAsync<ContentWorldMotionAckRequestDto,ContentWorldMotionResponseDto>("content_world_motion_ack_request",ack);
        GameLog.D($"[ContentWorld] 播放回执 command={trajectory.CommandId} ok={response?.Ok} error={response?.Error}");
    }
}
