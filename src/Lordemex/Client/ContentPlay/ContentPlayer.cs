/*
 * Runs content-driven presentation steps on the client. PlayActor routes each PresentItemDto by
 * its op string and answers "applied", "missing" or "rejected". ApplyActorTrajectory checks a
 * server-approved world trajectory against per-key command order and the current scope token, then
 * stores an ActorPlayback. _PhysicsProcess advances that playback every physics tick, moving NPC
 * and spawn entities and stepping their opacity tweens, and reports finished or failed motion
 * through AcknowledgeActor. PublishWorldView reports the camera's visible world rectangle through
 * a throttle. The scope token in _npcViewContext ties these together: when it changes, all stored
 * playback and command history are cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.World;
using Environment = System.Environment;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// Shared client-side content/cutscene player.
/// </summary>
public partial class ContentPlayer : Node
{
    /// <summary>
    /// Per-scene view state. ScopeToken is compared by AcceptActorCommand, _PhysicsProcess,
    /// PublishWorldView and DispatchWorldViewAsync. SceneReady gates both physics playback and view
    /// publishing, and WorldManaged also gates view publishing.
    /// </summary>
    private sealed record NpcViewContext(NpcManager Manager, int Scene, long Owner, long Version)
    {
        public bool SceneScopeRequested { get; set; }
        public bool SceneReady { get; set; }
        public bool WorldManaged { get; set; }
        public bool HasSceneMinimapTransfers { get; set; }
        public bool InitialProjectionSettled { get; set; }
        /// <summary>
        /// Environment resolves to System.Environment through the using alias, so this is the
        /// process tick count in milliseconds at construction, not Godot engine time.
        /// </summary>
        public long CreatedAtMs { get; } = Environment.TickCount64;
        public int EventCount { get; set; }
        public long WorldCommand { get; set; }
        public long WorldFrame { get; set; } = -1;
        public string ScopeToken { get; set; } = "";
    }

    private WorldTrajectoryDto _playerOpacity;
    /// <summary>
    /// Uses a 0–255 scale, where 255 is fully opaque. ApplyPlayerOpacity resets it to 255 when the
    /// trajectory carries no appearance opacity.
    /// </summary>
    private double _playerOpacityValue = 255d;
    private ContentCinematicAtoms _cinematicAtoms;
    private ContentDarkCinemaOverlay _darkCinema;
    private ContentDialogueBar _bar;
    private ContentScreenFx _fx;
    private Node2D _cameraAnchor;
    private CanvasLayer _abortModalLayer;
    private OfficialConfirmModal _abortConfirmModal;
    private CanvasLayer _noticeBannerLayer;
    private OfficialNineSlice _noticeBannerShell;
    private OfficialRichText _noticeBannerText;
    private Tween _noticeBannerTween;
    private int _cameraPanSeq = -1;
    private bool _playing;
    private bool _aborting;
    private int _playSessionGen;
    private Task _activeAbortTask;
    private MovieScriptPlayer _activeMoviePlayer;
    private WarScriptPlayer _activeWarScriptPlayer;
    private int _blockingHookSeq;
    private bool _seenLinesBootstrapped;
    private string _pendingBattleEncounterId;

    /// <summary>
    /// Static, so one value is shared by every ContentPlayer instance.
    /// </summary>
    private static int _sceneMinimapScene = -1;

    // 1.5 秒.
    private const long InitialProjectionWaitCapMs = 1500;

    /// <summary>
    /// Methods copy this into a local before use, so each call works with one consistent context
    /// even if the field is replaced meanwhile.
    /// </summary>
    private NpcViewContext _npcViewContext;
    private long _sceneVersion;
    private bool _npcRefreshDirty;
    private bool _npcRefreshPending;
    private ContentItemSubmitPanel _itemPanel;
    private ContentRewardDrawPanel _drawPanel;
    private CanvasLayer _wheel16Layer;
    private GameplayWheel16ModalPresenter _wheel16Presenter;
    private bool _wheel16PendingStart;
    private bool _wheel16Completing;
    private YinYangLedgerChoiceModal _ledgerModal;
    private OfficialWarQteOverlay _warQteOverlay;
    private OfficialBubbleGamePanel _bubbleGamePanel;
    private BasePanel _nativePanel;
    private Action _petSelectionClose;
    private WorldTrajectoryDto _worldPlayback;
    private (string, long, long)? _lastWorldAckKey;

    /// <summary>
    /// Reads the "target" param and turns "spawn" plus a non-blank spawn_id into
    /// "spawn:&lt;id&gt;". For example, target "spawn" with spawn_id " guard1 " gives
    /// "spawn:guard1". With no target the result is "". With a blank spawn_id it stays "spawn",
    /// which ResolveTarget cannot match.
    /// </summary>
    private static string NormalizeActorTarget(PresentItemDto item)
    {
        item.Params.TryGetValue("target", out var target);
        target ??= "";
        if (target == "spawn" && item.Params.TryGetValue("spawn_id", out var spawnId) && !string.IsNullOrWhiteSpace(spawnId))
        {
            return "spawn:" + spawnId.Trim();
        }
        return target;
    }

    /// <summary>
    /// "npc:3_17" looks up scene 3, NPC 17. Only the first two '_' parts are read, so "npc:3_17_x"
    /// resolves the same way. "spawn:abc" asks the spawn manager for "abc". Anything else,
    /// including "player" and "", gives null, as does an absent manager.
    /// </summary>
    private static NpcManager.NpcEntity ResolveTarget(string target)
    {
        if (target.StartsWith("npc:"))
        {
            string[] parts = target.Substring(4).Split('_');
            if (parts.Length >= 2 && int.TryParse(parts[0], out var sceneId) && int.TryParse(parts[1], out var npcId))
            {
                return NpcManager.Instance?.FindEntity(sceneId, npcId);
            }
        }
        if (target.StartsWith("spawn:"))
        {
            return ContentSpawnManager.Instance?.FindEntity(target.Substring(6));
        }
        return null;
    }

    /// <summary>
    /// Waits at most 2000 ms, one frame at a time, for a scene switch to finish. For a spawn target
    /// that does not resolve yet, it waits up to 1200 ms more while that spawn is still pending.
    /// Timeouts return quietly, and callers re-resolve the target themselves.
    /// </summary>
    private async Task WaitForActorReadyAsync(string target)
    {
        SceneManager sceneManager = SceneManager.Instance;
        SceneTree tree = GetTree();
        if (sceneManager is null || tree is null || !IsInstanceValid(this))
        {
            return;
        }

        ulong deadlineMs = Time.GetTicksMsec() + 2000ul;
        while (sceneManager.IsSwitching && Time.GetTicksMsec() < deadlineMs && IsInstanceValid(this))
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        // Non-spawn targets, including "" and "player", only need the scene-switch wait.
        if (!target.StartsWith("spawn:") || ResolveTarget(target) != null)
        {
            return;
        }

        string spawnKey = target.Substring(6);
        ulong spawnDeadlineMs = Time.GetTicksMsec() + 1200ul;
        while (Time.GetTicksMsec() < spawnDeadlineMs && IsInstanceValid(this))
        {
            if (ResolveTarget(target) != null)
            {
                return;
            }
            // If the manager is absent or reports no pending spawn for this key, the entity will
            // not appear by waiting, so the loop stops early.
            if (ContentSpawnManager.Instance?.HasPendingSpawn(spawnKey) != true)
            {
                break;
            }
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>
    /// Ops that address no single entity are handled first: follower visibility and the world
    /// auctions. Balloon and effect go to PlayActorVisual, which does its own waiting. Every other
    /// op waits for the target, resolves it and then switches on op.
    /// </summary>
    private async Task<string> PlayActor(PresentItemDto item)
    {
        item.Params.TryGetValue("op", out var op);
        op ??= "";

        if (op == "followers_visibility")
        {
            PartyManager party = PartyManager.Instance;
            if (party is null)
            {
                return "missing";
            }
            // The "visible" param is required and must parse as a boolean ("true" or "false", in
            // any case).
            bool visible = bool.Parse(item.Params["visible"]);
            party.SetShowFollowers(visible);
            GameLog.D($"[ContentPlayer] 跟随队员显示={visible}");
            return "applied";
        }

        if (op == "world_auction" || op == "world_group_auction")
        {
            // An empty target only waits for any scene switch to end before the director starts.
            await WaitForActorReadyAsync("");
            if (!ContentWorldAuctionDirector.CanActivateWorldAuction())
            {
                return "missing";
            }
            // The director is added as a child so it runs in the scene tree. The finally block
            // frees it whether RunAsync returns or throws, and IsInstanceValid skips the free if
            // it is already gone.
            var director = new ContentWorldAuctionDirector { Name = "WorldAuctionDirector" };
            AddChild(director);
            try
            {
                return await director.RunAsync(item);
            }
            finally
            {
                if (IsInstanceValid(director))
                {
                    director.QueueFree();
                }
            }
        }

        string target = NormalizeActorTarget(item);
        if (op == "balloon" || op == "effect")
        {
            return await PlayActorVisual(item, target, op);
        }

        await WaitForActorReadyAsync(target);

        // The player is never found by ResolveTarget, so "face" is the only non-visual op that
        // works on "player". Any other op on "player" returns "missing".
        if (target == "player" && op == "face")
        {
            PartyLeader leader = PartyLeader.Instance;
            if (leader is null)
            {
                return "missing";
            }
            if (item.Params.TryGetValue("dir", out var dirText) && int.TryParse(dirText, out var dir))
            {
                leader.SetFacing(dir);
                return "applied";
            }
            GameLog.E("[ContentPlayer] actor.face 缺/非法 dir");
            return "rejected";
        }

        NpcManager.NpcEntity entity = ResolveTarget(target);
        if (entity == null)
        {
            GameLog.D("[ContentPlayer] actor 目标不存在: " + target);
            return "missing";
        }
        // "hide" may run on an entity with no built visual. Every other op needs EnsureVisual to
        // succeed, or it is rejected.
        if (op != "hide" && !entity.EnsureVisual(null))
        {
            return "rejected";
        }

        switch (op)
        {
            case "show":
                entity.SetVisible(true);
                return "applied";
            case "hide":
                entity.SetVisible(false);
                return "applied";
            case "face":
            {
                if (item.Params.TryGetValue("dir", out var faceText) && int.TryParse(faceText, out var faceDir))
                {
                    await SmoothFaceEntityAsync(entity, faceDir);
                    return "applied";
                }
                GameLog.E("[ContentPlayer] actor.face 缺/非法 dir");
                return "rejected";
            }
            case "nick":
            {
                item.Params.TryGetValue("text", out var nick);
                entity.SetNick(nick ?? "");
                return "applied";
            }
            case "clear_title":
                entity.ClearContentTitle();
                return "applied";
            case "silent_bubble":
            {
                // Text is required. Tone defaults to "aftermath_gray", radius to 180 px and
                // duration to 4200 ms. Unparsable or non-positive numbers fall back to those
                // defaults.
                string text = item.Params.TryGetValue("text", out var rawText) ? rawText : string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "rejected";
                }
                string tone = item.Params.TryGetValue("bubble_tone", out var toneText) && !string.IsNullOrWhiteSpace(toneText)
                    ? toneText
                    : "aftermath_gray";
                int radiusPx = item.Params.TryGetValue("trigger_radius_px", out var radiusText) && int.TryParse(radiusText, out var radius) && radius > 0
                    ? radius
                    : 180;
                int durationMs = item.Params.TryGetValue("duration_ms", out var durationText) && int.TryParse(durationText, out var duration) && duration > 0
                    ? duration
                    : 4200;
                // The bubble is registered as a proximity trigger and also shown at once. The
                // duration goes from ms to seconds for the bubble, so 4200 becomes 4.2.
                WorldMapTriggerManager.Instance?.RegisterSilentBubble(target, text, tone, radiusPx, durationMs, 0);
                float headTop = entity.GetStableBubbleHeadTopOffsetY();
                BubbleManager.Instance?.ShowSilentAftermath(entity.Node, text, tone, durationMs / 1000f, headTop, false);
                return "applied";
            }
            default:
                GameLog.E("[ContentPlayer] actor 未知 op=" + op);
                return "rejected";
        }
    }

    /// <summary>
    /// Normalizes the direction into the entity's range, with negative values handled. With 8
    /// directions, -1 becomes 7 and 10 becomes 2. Math.Max keeps the modulo from dividing by zero
    /// when the count is 0. Only 8-direction entities turn gradually. Everything else snaps with a
    /// single SetDirection(dir, false).
    /// </summary>
    private async Task SmoothFaceEntityAsync(NpcManager.NpcEntity entity, int targetDir)
    {
        int directionCount = Math.Max(1, entity.ImageDirectionCount);
        int dir = (targetDir % directionCount + directionCount) % directionCount;
        SceneTree tree = directionCount == 8 ? GetTree() : null;
        if (tree is null)
        {
            entity.SetDirection(dir, false);
            return;
        }

        // Four SetDirection(dir, true) calls, 0.042 s apart, take about 0.17 s before the final
        // settle call. CreateTimer's second argument, true, lets the timer run even while the tree
        // is paused.
        for (int step = 0; step < 4; step++)
        {
            // Either node may be freed during an await, so both are checked before each step.
            if (!IsInstanceValid(this) || !IsInstanceValid(entity.Node))
            {
                return;
            }
            entity.SetDirection(dir, true);
            await ToSignal(tree.CreateTimer(0.042, true, false, false), SceneTreeTimer.SignalName.Timeout);
        }

        if (IsInstanceValid(this) && IsInstanceValid(entity.Node))
        {
            entity.SetDirection(dir, false);
        }
    }

    /// <summary>气泡头顶偏移：外观包围盒（全局）顶边相对角色原点；量不到外观时用气泡默认的 -90。</summary>
    private static float ActorBubbleOffset(Node2D actor, Rect2 bounds)
    {
        if (bounds.Size.Y <= 0f || !IsInstanceValid(actor))
        {
            return -90f;
        }
        // For example, a bounds top at y=100 and an actor origin at y=180 give -80.
        return bounds.Position.Y - actor.GlobalPosition.Y;
    }

    /// <summary>
    /// Player targets use the party leader and its AppearanceBounds; any other target uses the
    /// NPC's HitRect. Bounds stay a Func, so BubbleOffset is recomputed each time it is called,
    /// including inside PlayBalloon. An actor that is not visible in the tree returns "missing".
    /// </summary>
    private async Task<string> PlayActorVisual(PresentItemDto item, string target, string op)
    {
        await WaitForActorReadyAsync(target);

        Node2D actor;
        Func<Rect2> bounds;
        // If "player" is requested but no leader exists, control falls through to ResolveTarget,
        // which returns null for "player", so the result is "missing".
        CharacterEntity leader = target == "player" ? PartyManager.Instance?.Leader : null;
        if (leader is not null)
        {
            actor = leader;
            bounds = leader.AppearanceBounds;
        }
        else
        {
            NpcManager.NpcEntity npc = ResolveTarget(target);
            if (npc == null)
            {
                return "missing";
            }
            if (!npc.EnsureVisual(null))
            {
                return "rejected";
            }
            actor = npc.Node;
            bounds = () => npc.HitRect;
        }

        if (!actor.IsVisibleInTree())
        {
            return "missing";
        }

        float BubbleOffset() => ActorBubbleOffset(actor, bounds());

        // The call waits only when "wait" parses as true. Any other value, or none, returns right
        // after starting the visual.
        bool wait = item.Params.TryGetValue("wait", out var waitText) && bool.TryParse(waitText, out var waitValue) && waitValue;
        Node2D visual = null;

        if (op == "effect")
        {
            // "effect_key" is read with the indexer before the branch, so it must be present even
            // when the pack path is taken.
            string effectKey = item.Params["effect_key"];
            BattleEffectPlayer effect = null;
            // The pack path needs a non-empty _fx_pack and an _fx_uid that parses as a non-zero
            // uint. Offsets default to 0 and are parsed with invariant culture. Without a pack,
            // the key must be registered in BattleVisualRegistry, or no effect is made and the op
            // is rejected.
            if (item.Params.TryGetValue("_fx_pack", out var pack) && !string.IsNullOrEmpty(pack)
                && item.Params.TryGetValue("_fx_uid", out var uidText)
                && uint.TryParse(uidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid) && uid != 0u)
            {
                int offsetX = item.Params.TryGetValue("_fx_ox", out var oxText) && int.TryParse(oxText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ox) ? ox : 0;
                int offsetY = item.Params.TryGetValue("_fx_oy", out var oyText) && int.TryParse(oyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var oy) ? oy : 0;
                effect = BattleEffectPlayer.SpawnPackUidEffect(actor, actor.GlobalPosition, pack, uid, "ContentActorEffect", BattleEffectType.Magic, false, offsetX, offsetY, null);
            }
            else if (Lordemex.Client.Battle.Visual.BattleVisualRegistry.Has(effectKey))
            {
                effect = BattleEffectPlayer.SpawnEffectByName(actor, actor.GlobalPosition, effectKey, "ContentActorEffect", BattleEffectType.Magic);
            }

            if (effect is null || effect.IsQueuedForDeletion())
            {
                return "rejected";
            }
            effect.UseWorldClock = true;
            // Frames per second default to 12 when "fps" is absent or not a number.
            float fps = item.Params.TryGetValue("fps", out var fpsText) && float.TryParse(fpsText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFps) ? parsedFps : 12f;
            effect.SetFps(fps);
            visual = effect;
            GameLog.D($"[ContentActor] effect={effectKey} target={target} wait={wait}");
        }
        else
        {
            bool hasText = item.Params.TryGetValue("text", out var text) && !string.IsNullOrWhiteSpace(text);
            bool hasIcon = item.Params.TryGetValue("icon_id", out var iconText) && int.TryParse(iconText, out var iconId) && iconId > 0;
            // A balloon needs a positive icon_id, non-blank text, or both.
            if (!hasIcon && !hasText)
            {
                return "rejected";
            }
            if (hasIcon)
            {
                // int.Parse cannot fail here, because hasIcon already proved icon_id parses.
                visual = ClassicPanelTemplate.PlayBalloon(actor, int.Parse(item.Params["icon_id"]), BubbleOffset);
                // A failed icon is only fatal when there is no text to show instead.
                if (visual is null && !hasText)
                {
                    return "rejected";
                }
            }
            if (hasText)
            {
                // With an icon, the text bubble sits 18 px higher so the two do not overlap; a -90
                // offset becomes -108.
                BubbleManager.Instance?.Show(actor, text, BubbleOffset() - (hasIcon ? 18f : 0f), false, false);
            }
        }

        if (wait)
        {
            // An effect or balloon is waited on until it leaves the tree. A text-only bubble has
            // no node here, so a fixed 0.85 s timer stands in for its duration.
            if (visual is not null && IsInstanceValid(visual))
            {
                await ToSignal(visual, Node.SignalName.TreeExited);
            }
            else
            {
                SceneTree tree = GetTree();
                if (tree is not null)
                {
                    await ToSignal(tree.CreateTimer(0.85, true, false, false), SceneTreeTimer.SignalName.Timeout);
                }
            }
        }
        return "applied";
    }

    /// <summary>
    /// Uses EntityId when non-blank, otherwise BindingId, and strips a "spawn:" prefix. It then
    /// maps the id through TryResolveSpawnId, keeping the raw id when there is no manager or no
    /// mapping.
    /// </summary>
    private static string ResolveSpawnLookupId(WorldTrajectoryDto trajectory)
    {
        string id = !string.IsNullOrWhiteSpace(trajectory.EntityId) ? trajectory.EntityId : trajectory.BindingId;
        if (id.StartsWith("spawn:"))
        {
            id = id.Substring(6);
        }
        ContentSpawnManager spawns = ContentSpawnManager.Instance;
        if (spawns is null || !spawns.TryResolveSpawnId(id, out var resolved))
        {
            return id;
        }
        return resolved;
    }

    /// <summary>
    /// Returns false only for player trajectories, which are not handled here. Every other kind
    /// returns true once examined, including stale, unmatched and failed ones. The npc key matches
    /// ResolveTarget's "npc:&lt;scene&gt;_&lt;id&gt;" format; spawns use the resolved spawn id.
    /// </summary>
    private bool ApplyActorTrajectory(WorldTrajectoryDto trajectory)
    {
        if (trajectory.TargetKind == "player")
        {
            return false;
        }

        string spawnId = trajectory.TargetKind == "spawn" ? ResolveSpawnLookupId(trajectory) : "";
        string key = trajectory.TargetKind == "npc"
            ? "npc:" + trajectory.Pose.SceneId.ToString() + "_" + trajectory.EntityId
            : trajectory.TargetKind == "spawn"
                ? "spawn:" + spawnId
                : trajectory.TargetKind + ":" + trajectory.BindingId;

        // Stale or duplicate commands are dropped without an acknowledgement.
        if (!AcceptActorCommand(key, trajectory.CommandId, trajectory.Frame))
        {
            return true;
        }
        // Scene events have no entity to move, so they are acknowledged as applied at once.
        if (trajectory.TargetKind == "scene_event")
        {
            _ = AcknowledgeActor(trajectory, true, null);
            return true;
        }

        NpcManager.NpcEntity entity = null;
        if (trajectory.TargetKind == "npc" && int.TryParse(trajectory.EntityId, out var npcId))
        {
            entity = NpcManager.Instance?.FindEntity(trajectory.Pose.SceneId, npcId);
        }
        else if (trajectory.TargetKind == "spawn")
        {
            entity = ContentSpawnManager.Instance?.FindEntity(spawnId);
        }

        // This also covers unknown target kinds and NPC ids that are not numeric; the server gets
        // a negative acknowledgement.
        if (entity == null)
        {
            _ = AcknowledgeActor(trajectory, false, "批准actor没有当前场景实体");
            return true;
        }

        if (trajectory.ApplyHeading)
        {
            entity.ApplyWorldHeading(trajectory.Pose.Heading);
        }
        WorldActorAppearanceDto appearance = trajectory.Appearance;
        if (appearance != null)
        {
            entity.ApplyContentAppearance(appearance);
        }
        // The entity is first placed at the pose, with true as the second argument, before any
        // stepped motion runs. Spawns also mirror the position into the spawn manager.
        entity.ApplyContentPosition(new Vector2((float)trajectory.Pose.X, (float)trajectory.Pose.Y), true);
        if (trajectory.TargetKind == "spawn")
        {
            ContentSpawnManager.Instance?.ApplyMotionPosition(spawnId, entity.Node.GlobalPosition);
        }

        // Motion starts from the pose and heads for point 1. With zero or one point, Next equals
        // Count, so linear and axis modes have nothing to walk. A trajectory already marked
        // Completed starts as not moving.
        var playback = new ActorPlayback
        {
            Trajectory = trajectory,
            Entity = entity,
            X = trajectory.Pose.X,
            Y = trajectory.Pose.Y,
            Next = trajectory.Points.Count > 1 ? 1 : trajectory.Points.Count,
            Moving = !trajectory.Completed,
            JumpCount = trajectory.JumpCount.GetValueOrDefault(),
            Opacity = trajectory.Appearance?.Opacity ?? 255d,
        };
        // Replaces any earlier playback for the same key, so a newer command takes over
        // mid-motion.
        _actorPlayback[key] = playback;
        entity.SetContentMoving(playback.Moving);
        // Without a jump peak, any leftover jump height from an earlier command is cleared.
        if (!trajectory.JumpPeak.HasValue)
        {
            entity.ApplyContentJumpHeight(0f);
        }

        foreach (WorldActorEffectDto effect in trajectory.Effects)
        {
            // Each play_se effect that fails to play sends a negative acknowledgement. It also
            // marks the playback acknowledged, so no positive one follows when motion ends.
            if (effect.Operation == "play_se" && SfxManager.Instance?.Play(effect.ResourceRef, effect.Volume, effect.Pitch) != true)
            {
                _ = AcknowledgeActor(trajectory, false, "显式音效资源无法播放: " + effect.ResourceRef);
                playback.Acknowledged = true;
            }
        }

        // Stationary trajectories are acknowledged as applied here, because _PhysicsProcess
        // acknowledges only moving ones.
        if (!playback.Moving && !playback.Acknowledged)
        {
            playback.Acknowledged = true;
            _ = AcknowledgeActor(trajectory, true, null);
        }

        GameLog.D($"[ContentActor] approved actor={key} command={trajectory.CommandId}/{trajectory.Frame} world=({playback.X},{playback.Y}) points={trajectory.Points.Count} interpolation={trajectory.Interpolation}");
        return true;
    }

    /// <summary>
    /// Removes the first playback bound to this entity and returns at once. Returning before the
    /// next iteration keeps the dictionary enumeration valid after Remove. Command history is kept,
    /// so older commands for that key are still rejected.
    /// </summary>
    internal void ReleaseActorPlayback(NpcManager.NpcEntity entity)
    {
        foreach (var (key, playback) in _actorPlayback)
        {
            if (playback.Entity == entity)
            {
                _actorPlayback.Remove(key);
                GameLog.D($"[ContentActor] release actor={key} command={playback.Trajectory.CommandId} moving={playback.Moving} timers={playback.Trajectory.OpacityTweens.Count}");
                return;
            }
        }
    }

    internal void ResetSpawnPlayback()
    {
        // Keys are copied to a list first, because removing from a Dictionary while enumerating it
        // throws. Clearing the command history for spawn keys lets a re-created spawn accept any
        // command id again.
        foreach (string key in new List<string>(_actorCommands.Keys))
        {
            if (key.StartsWith("spawn:", StringComparison.Ordinal))
            {
                _actorCommands.Remove(key);
                _actorPlayback.Remove(key);
            }
        }
    }

    /// <summary>
    /// With no context, every command is refused. A changed scope token wipes all playback and
    /// history first. Per key, (command, frame) must rise strictly in order. If the last was (5,3),
    /// then (5,3) and (5,2) and (4,9) are refused, while (5,4) and (6,0) are accepted.
    /// </summary>
    private bool AcceptActorCommand(string key, long command, long frame)
    {
        NpcViewContext context = _npcViewContext;
        if (context is null)
        {
            return false;
        }
        if (_actorScope != context.ScopeToken)
        {
            _actorScope = context.ScopeToken;
            _actorPlayback.Clear();
            _actorCommands.Clear();
        }
        if (_actorCommands.TryGetValue(key, out var last)
            && (command < last.Item1 || (command == last.Item1 && frame <= last.Item2)))
        {
            return false;
        }
        _actorCommands[key] = (command, frame);
        return true;
    }

    /// <summary>
    /// Each physics tick moves SpeedWorldPerSecond / 60 world units, which matches the stated speed
    /// at 60 ticks per second. Playback pauses while the scene is not ready, switching or in
    /// battle. Player opacity runs under its own scope check, before the actor scope check that can
    /// end the tick.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        NpcViewContext context = _npcViewContext;
        if (context is null || !context.SceneReady)
        {
            return;
        }
        SceneManager sceneManager = SceneManager.Instance;
        if (sceneManager is null || sceneManager.IsSwitching || sceneManager.IsInBattle)
        {
            return;
        }

        if (_playerOpacity?.ScopeToken == context.ScopeToken)
        {
            PlayPlayerOpacity();
        }
        if (context.ScopeToken != _actorScope)
        {
            return;
        }

        foreach (ActorPlayback playback in _actorPlayback.Values)
        {
            WorldTrajectoryDto trajectory = playback.Trajectory;
            if (playback.Moving)
            {
                // Precondition: source_jump needs JumpPeak, and JumpCount must start at 1 or more,
                // because motion stops only when it reaches exactly 0. Each tick covers 1/(n+1) of
                // the remaining distance, which makes the motion linear. From X=0 to 30 with
                // JumpCount 3, X goes 10, 20, 30. Height (p²−(n−p)²)/2 is a parabola in n: with
                // p=2 it is 2 at n=2 and 0 at n=0.
                if (trajectory.Interpolation == "source_jump")
                {
                    WorldPointDto end = trajectory.Points[trajectory.Points.Count - 1];
                    playback.JumpCount--;
                    playback.X = (playback.X * playback.JumpCount + end.X) / (playback.JumpCount + 1);
                    playback.Y = (playback.Y * playback.JumpCount + end.Y) / (playback.JumpCount + 1);
                    double peak = trajectory.JumpPeak.Value;
                    double height = (peak * peak - Math.Pow(Math.Abs(playback.JumpCount - peak), 2d)) / 2d;
                    playback.Entity.ApplyContentJumpHeight((float)height);
                    if (playback.JumpCount == 0)
                    {
                        playback.Moving = false;
                    }
                }
                else if (trajectory.Interpolation == "source_axis_snap" && playback.Next < trajectory.Points.Count)
                {
                    WorldPointDto point = trajectory.Points[playback.Next];
                    WorldMotionRules.AdvanceAxis(ref playback.X, ref playback.Y, point.X, point.Y, trajectory.SpeedWorldPerSecond / 60d);
                    if (playback.X == point.X && playback.Y == point.Y)
                    {
                        playback.Next++;
                        playback.Moving = playback.Next < trajectory.Points.Count;
                    }
                }
                else
                {
                    PlayActorLinear(playback);
                }

                playback.Entity.ApplyContentPosition(new Vector2((float)playback.X, (float)playback.Y), false);
                if (trajectory.TargetKind == "spawn")
                {
                    ContentSpawnManager.Instance?.ApplyMotionPosition(ResolveSpawnLookupId(trajectory), playback.Entity.Node.GlobalPosition);
                }
                playback.Entity.SetContentMoving(playback.Moving);
                if (!playback.Moving && !playback.Acknowledged)
                {
                    playback.Acknowledged = true;
                    _ = AcknowledgeActor(trajectory, true, null);
                }
            }

            // Opacity tweens run whether or not the actor is moving, so fades continue after
            // motion stops.
            if (trajectory.OpacityTweens.Count > 0)
            {
                playback.Opacity = AdvanceApprovedOpacity(playback.Opacity, trajectory.OpacityTweens);
                playback.Entity.ApplyContentOpacity(playback.Opacity, trajectory.Appearance?.Transparent);
            }
        }
    }

    /// <summary>
    /// Spends the per-tick budget across waypoints and carries what is left to the next segment.
    /// With budget 5 at (0,0) and points (3,0),(3,10), the actor snaps to (3,0) with 2 left, then
    /// stops at (3,2). The heading is the last non-zero segment moved along.
    /// </summary>
    private static void PlayActorLinear(ActorPlayback playback)
    {
        WorldTrajectoryDto trajectory = playback.Trajectory;
        double budget = trajectory.SpeedWorldPerSecond / 60d;
        double headingX = 0d;
        double headingY = 0d;
        while (playback.Next < trajectory.Points.Count)
        {
            WorldPointDto point = trajectory.Points[playback.Next];
            double dx = point.X - playback.X;
            double dy = point.Y - playback.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= budget)
            {
                if (distance > 0d)
                {
                    headingX = dx;
                    headingY = dy;
                }
                playback.X = point.X;
                playback.Y = point.Y;
                budget -= distance;
                playback.Next++;
            }
            else
            {
                headingX = dx;
                headingY = dy;
                playback.X += dx / distance * budget;
                playback.Y += dy / distance * budget;
                break;
            }
        }

        // Facing is changed only for paths of three or more points with ApplyHeading, and only
        // when the heading's squared length is above 0.01.
        if (trajectory.Points.Count > 2 && trajectory.ApplyHeading && headingX * headingX + headingY * headingY > 0.01)
        {
            int dir = CharacterEntity.VectorToDir(OfficialSkinPresets.Vec((float)headingX, (float)headingY));
            playback.Entity.SetDirection(dir, true);
        }
        playback.Moving = playback.Next < trajectory.Points.Count;
    }

    /// <summary>
    /// Callers fire and forget this. Nothing is sent when the network is absent or closed. The
    /// request has a 5000 ms timeout, and its response is only logged.
    /// </summary>
    private async Task AcknowledgeActor(WorldTrajectoryDto trajectory, bool applied, string error)
    {
        NetworkAutoload network = NetworkAutoload.Instance;
        if (network is null || !network.IsOpen)
        {
            return;
        }

        var request = new ContentWorldMotionAckRequestDto
        {
            ScopeToken = trajectory.ScopeToken,
            CommandId = trajectory.CommandId,
            Frame = trajectory.Frame,
            TargetKind = trajectory.TargetKind,
            BindingId = trajectory.BindingId,
            EntityId = trajectory.EntityId,
            ActivationId = trajectory.ActivationId,
            Applied = applied,
            Error = error,
        };
        ContentWorldMotionResponseDto response = await network.SendRequestAsync<ContentWorldMotionAckRequestDto, ContentWorldMotionResponseDto>(
            "content_world_motion_ack_request", request, 5000, default, null);
        GameLog.D($"[ContentActor] ACK actor={trajectory.TargetKind}/{trajectory.BindingId} command={trajectory.CommandId} ok={response?.Ok} error={response?.Error}");
    }

    /// <summary>
    /// Stores the trajectory that PlayPlayerOpacity steps each tick and restarts the value from its
    /// appearance opacity, or from 255.
    /// </summary>
    private void ApplyPlayerOpacity(WorldTrajectoryDto trajectory)
    {
        _playerOpacity = trajectory;
        _playerOpacityValue = trajectory.Appearance?.Opacity ?? 255d;
    }

    private void PlayPlayerOpacity()
    {
        if (_playerOpacity == null || _playerOpacity.OpacityTweens.Count == 0)
        {
            return;
        }
        _playerOpacityValue = AdvanceApprovedOpacity(_playerOpacityValue, _playerOpacity.OpacityTweens);
        PartyManager.Instance?.Leader?.ApplyContentOpacity(_playerOpacityValue, _playerOpacity.Appearance?.Transparent);
    }

    /// <summary>
    /// Steps every tween once and removes finished ones in place, advancing the index only when
    /// nothing was removed. Each tick adds Delta × (progress − LastS), so a tween adds exactly
    /// Delta in total. Delta −255 over 4 frames takes 63.75 per tick, from 255 to 0. With Frames 0,
    /// the division gives infinity, Min clamps progress to 1, and the whole Delta lands in one
    /// tick.
    /// </summary>
    private static double AdvanceApprovedOpacity(double opacity, List<WorldActorOpacityTweenDto> tweens)
    {
        int index = 0;
        while (index < tweens.Count)
        {
            WorldActorOpacityTweenDto tween = tweens[index];
            tween.Time++;
            double progress = Math.Min(1d, tween.Time / (double)tween.Frames);
            opacity += tween.Delta * (progress - tween.LastS);
            tween.LastS = progress;
            if (tween.Time >= tween.Frames)
            {
                tweens.RemoveAt(index);
            }
            else
            {
                index++;
            }
        }
        return opacity;
    }

    /// <summary>
    /// Reports the view only for a ready, world-managed context with a scope token, a party leader
    /// and a matching current scene that is not switching.
    /// </summary>
    private void PublishWorldView()
    {
        NpcViewContext context = _npcViewContext;
        if (context is null || !context.SceneReady || !context.WorldManaged || string.IsNullOrWhiteSpace(context.ScopeToken))
        {
            return;
        }
        PartyLeader leader = PartyLeader.Instance;
        if (leader is null)
        {
            return;
        }
        SceneManager sceneManager = SceneManager.Instance;
        if (sceneManager is null || sceneManager.IsSwitching || context.Scene != sceneManager.CurrentSceneId)
        {
            return;
        }

        Viewport viewport = leader.GetViewport();
        // Inverting the canvas transform maps screen corners to world corners. With zoom 1 and a
        // canvas offset of (−400,−300), the screen origin maps to world (400,300).
        Transform2D canvasToWorld = viewport.GetCanvasTransform().AffineInverse();
        Rect2 visibleRect = viewport.GetVisibleRect();
        Vector2 topLeft = canvasToWorld * visibleRect.Position;
        Vector2 bottomRight = canvasToWorld * visibleRect.End;
        var worldRect = new Rect2(topLeft, bottomRight - topLeft);
        long nowMs = (long)Time.GetTicksMsec();
        // The throttle decides whether to send now, and which scope and rectangle to send.
        if (!_worldViewThrottle.TryBeginSend(context.ScopeToken, worldRect, nowMs, out var scopeToken, out var rectangle))
        {
            return;
        }
        _ = DispatchWorldViewAsync(scopeToken, rectangle);
    }

    /// <summary>
    /// Sends one view at a time and logs failures. In finally, CompleteSend reports whether a newer
    /// rectangle queued meanwhile. If the context still has that scope, the queued view is sent
    /// next; otherwise it is dropped.
    /// </summary>
    private async Task DispatchWorldViewAsync(string scopeToken, Rect2 rectangle)
    {
        try
        {
            await SendWorldInput(new ContentWorldMotionRequestDto
            {
                Operation = "view",
                View = new ContentWorldViewDto
                {
                    Left = rectangle.Position.X,
                    Top = rectangle.Position.Y,
                    Width = rectangle.Size.X,
                    Height = rectangle.Size.Y,
                },
            });
        }
        catch (Exception ex)
        {
            GameLog.E("[ContentWorld] 视野上报异常 scope=" + scopeToken + ": " + ex.Message);
        }
        finally
        {
            long nowMs = (long)Time.GetTicksMsec();
            if (_worldViewThrottle.CompleteSend(nowMs, out var nextScope, out var nextRect))
            {
                NpcViewContext context = _npcViewContext;
                if (context is not null && context.SceneReady && context.WorldManaged
                    && string.Equals(context.ScopeToken, nextScope, StringComparison.Ordinal))
                {
                    _ = DispatchWorldViewAsync(nextScope, nextRect);
                }
            }
        }
    }

    /// <summary>
    /// True when a narrative panel is open (always false here), the cinematic atoms are playing, or
    /// the dark cinema is running a modal. IsInstanceValid keeps freed nodes from counting.
    /// </summary>
    private bool HasOpenExtendedPlayback
    {
        get
        {
            if (HasOpenExtendedNarrativePanel)
            {
                return true;
            }
            if (_cinematicAtoms is not null && IsInstanceValid(_cinematicAtoms) && _cinematicAtoms.IsPlaying)
            {
                return true;
            }
            return _darkCinema is not null && IsInstanceValid(_darkCinema) && _darkCinema.IsPlayingModal;
        }
    }

    internal bool HasOpenExtendedNarrativePanel => false;

    /// <summary>
    /// Caches the node and rebuilds it through Ensure(this) once it has been freed.
    /// </summary>
    private ContentCinematicAtoms EnsureCinematicAtoms()
    {
        if (_cinematicAtoms is not null && IsInstanceValid(_cinematicAtoms))
        {
            return _cinematicAtoms;
        }
        _cinematicAtoms = ContentCinematicAtoms.Ensure(this);
        return _cinematicAtoms;
    }

    /// <summary>
    /// Same cache-and-rebuild pattern as EnsureCinematicAtoms, for the dark cinema overlay.
    /// </summary>
    private ContentDarkCinemaOverlay EnsureDarkCinema()
    {
        if (_darkCinema is not null && IsInstanceValid(_darkCinema))
        {
            return _darkCinema;
        }
        _darkCinema = ContentDarkCinemaOverlay.Ensure(this);
        return _darkCinema;
    }
}
