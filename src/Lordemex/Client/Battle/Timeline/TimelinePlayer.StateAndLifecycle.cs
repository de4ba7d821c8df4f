/*
 * Resets and tears down the timeline player's per-unit visual state, applies HUD indicator ops,
 * reports playback status, stores the visual factory callbacks and validates and warms assets for
 * a timeline before playback. ClearAllTrackStates collects every unit that any track bookkeeping
 * collection refers to, clears each one, then empties the collections, and _ExitTree runs it along
 * with the other clear routines after cancelling the pending completion and freeing owned nodes.
 * Init must run before Preload, because Preload calls the resolve callback and throws when a spawn
 * or despawn op needs a callback that was not supplied. Preload walks the ops twice: once to
 * gather spawn owners and palettes, then in timeline order to validate each op and preload its
 * assets.
 */
using Godot;
using Lordemex.Client.Battle.Visual;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.Timeline;

[Godot.ScriptPath("res://client/scripts/Battle/timeline/TimelinePlayer.cs")]
public partial class TimelinePlayer : Node
{
    /// <summary>
    /// The union is built before anything is cleared, so ClearTrackUnitState runs exactly once per
    /// unit, because the HashSet drops duplicates. It also reaches units known to only one
    /// collection. Emptying the collections first would lose the units whose per-unit state still
    /// has to be undone.
    /// </summary>
    private void ClearAllTrackStates() {
        HashSet<int> scopeUnits = [.._touchedUnits];
        foreach (int unit in _boundEntityInstanceIds.Keys) scopeUnits.Add(unit);
        foreach (int unit in _immutableHomes.Keys) scopeUnits.Add(unit);
        foreach (int unit in _settledStandingPos.Keys) scopeUnits.Add(unit);
        foreach (int unit in _nativeModelVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _nativeShadowVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _animSpriteDesiredVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _timelineShadowDesiredVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _animHiddenNativeShadowUnits) scopeUnits.Add(unit);
        foreach (int unit in _baseModelAlpha.Keys) scopeUnits.Add(unit);
        foreach (int unit in _modelOffsetUnits) scopeUnits.Add(unit);
        foreach (int unit in _suppressedPositionTailUnits) scopeUnits.Add(unit);
        foreach (int unit in _activePlanarUnits) scopeUnits.Add(unit);
        foreach (int unit in _hiddenByPlanar) scopeUnits.Add(unit);
        foreach (int unit in _hiddenByExternalOp) scopeUnits.Add(unit);
        foreach (int unit in _lingYuanBadgeUnits) scopeUnits.Add(unit);
        // Transient fx units join the scope while their entries still exist, because the list is
        // cleared right after their sprites are freed.
        foreach (var fx in _transientFx) scopeUnits.Add(fx.Unit);

        foreach (int unit in scopeUnits) ClearTrackUnitState(unit);
        foreach (var fx in _transientFx) {
            // Sprites that are already invalid or already queued are skipped, so QueueFree is
            // never called on a disposed object or called twice for one node.
            if (GodotObject.IsInstanceValid(fx.Sprite) && !fx.Sprite.IsQueuedForDeletion()) fx.Sprite.QueueFree();
        }
        _transientFx.Clear();
        _arbitrator.ClearAll();
        _boundEntityInstanceIds.Clear();
        _immutableHomes.Clear();
        _settledStandingPos.Clear();
        _nativeModelVisible.Clear();
        _nativeShadowVisible.Clear();
        _animSpriteDesiredVisible.Clear();
        _timelineShadowDesiredVisible.Clear();
        _animHiddenNativeShadowUnits.Clear();
        // Base alpha is kept for units that still have an entry in _actorOpacity and dropped for
        // all others. ToArray snapshots the keys so the dictionary is not modified while it is
        // being enumerated.
        foreach (int unit in _baseModelAlpha.Keys.Where(u => !_actorOpacity.ContainsKey(u)).ToArray()) _baseModelAlpha.Remove(unit);
        _modelOffsetUnits.Clear();
        _suppressedPositionTailUnits.Clear();
        _activePlanarUnits.Clear();
        _hiddenByPlanar.Clear();
        _hiddenByExternalOp.Clear();
        _lingYuanBadgeUnits.Clear();
        _touchedUnits.Clear();
        // Both tick counters go back to zero and the persistent flag is cleared, so the next
        // timeline starts from a fresh base.
        _monotonicTick = 0;
        _timelineBaseTick = 0;
        _trackHasPersistent = false;
    }

    /// <summary>
    /// Payloads for unit 0 are ignored. Otherwise the HUD indicator layer is created on demand, the
    /// mark is applied at the op's tick, and the persistence flag is resynced before logging.
    /// </summary>
    private void ApplyTacticsMarkOp(TimelineOp op) {
        var payload = op.ReadPayload<TacticsMarkOpPayload>();
        if (payload.Unit == 0) return;
        EnsureHudIndicators().ApplyTacticsMark(payload, op.T);
        SyncHudIndicatorPersistenceFlag();
        GameLog.I($"[Timeline.TACTICS_MARK] t={op.T} unit={payload.Unit} mark_id='{payload.MarkId}' kind='{payload.Kind}' visible={payload.Visible} text='{payload.Text}'");
    }

    /// <summary>
    /// Follows the same path as tactics marks: unit 0 is skipped, then the indicator layer applies
    /// the telegraph at op.T and the flag is resynced.
    /// </summary>
    private void ApplyIntentTelegraphOp(TimelineOp op) {
        var payload = op.ReadPayload<IntentTelegraphOpPayload>();
        if (payload.Unit == 0) return;
        EnsureHudIndicators().ApplyIntentTelegraph(payload, op.T);
        SyncHudIndicatorPersistenceFlag();
        GameLog.I($"[Timeline.INTENT_TELEGRAPH] t={op.T} unit={payload.Unit} key='{payload.IntentKey}' severity='{payload.Severity}' target={payload.TargetUnit} visible={payload.Visible} label='{payload.Label}'");
    }

    /// <summary>
    /// Follows the same unit-0 guard, apply and resync sequence for foot rings and arrows.
    /// </summary>
    private void ApplyFootIndicatorOp(TimelineOp op) {
        var payload = op.ReadPayload<FootIndicatorOpPayload>();
        if (payload.Unit == 0) return;
        EnsureHudIndicators().ApplyFootIndicator(payload, op.T);
        SyncHudIndicatorPersistenceFlag();
        GameLog.I($"[Timeline.FOOT_INDICATOR] t={op.T} unit={payload.Unit} camp='{payload.Camp}' ring={payload.ShowRing} arrow={payload.ShowArrow} angle={payload.ArrowAngleDeg:F1} visible={payload.Visible}");
    }

    /// <summary>
    /// While no indicator layer exists, nothing is ticked and the persistent flag is forced to
    /// false. Otherwise the layer advances to the given tick and the flag mirrors whether it still
    /// has active visuals.
    /// </summary>
    private void TickHudIndicators(int tick) {
        if (_hudIndicators == null) {
            _hudIndicatorHasPersistent = false;
            return;
        }
        _hudIndicators.Tick(tick);
        _hudIndicatorHasPersistent = _hudIndicators.HasActiveVisuals;
    }

    private void ClearHudIndicatorUnitState(int unit) {
        _hudIndicators?.ClearUnit(unit);
        // When the layer is null, the lifted comparison with true yields false, so the flag ends
        // up false.
        _hudIndicatorHasPersistent = _hudIndicators?.HasActiveVisuals == true;
    }

    private void ClearAllHudIndicatorStates() {
        _hudIndicators?.ClearAll();
        _hudIndicatorHasPersistent = false;
    }

    /// <summary>
    /// Playback counts as active only while a completion source exists, and _ExitTree cancels that
    /// source.
    /// </summary>
    public bool IsPlaying => _completion != null;
    /// <summary>
    /// Reports 0 until a cursor exists.
    /// </summary>
    public int CurrentTick => _cursor?.Tick ?? 0;
    /// <summary>
    /// Builds a new array on each read, holding one op per entry in _animations.
    /// </summary>
    public TimelineOp[] CurrentFacingOps =>
        _animations.Values.Select(drawing => drawing.Op).ToArray();
    public double LastPlaybackMs { get; private set; }
    readonly Dictionary<int, int> _facingDirections = [];
    readonly Dictionary<(int unit, string id), StatusDrawing> _statuses = [];
    readonly Dictionary<(int unit, string id), float> _statusAlphas = [];
    /// <summary>
    /// Per status key, stores a min, a max and an interval in ticks.
    /// </summary>
    readonly Dictionary<(int unit, string id), (int Min, int Max, int IntervalTicks)> _statusJitters = [];
    /// <summary>
    /// Statuses that are fading out, each with its start time and fade length in milliseconds.
    /// </summary>
    readonly List<(StatusDrawing Status, long StartedMs, int FadeMs)> _fadingStatuses = [];
    /// <summary>
    /// Per unit, stores the resolved entity plus a round-indicator hide flag and a
    /// moved-by-timeline flag.
    /// </summary>
    readonly Dictionary<int, (BattleUnitEntity Entity, bool HideRoundIndicator, bool MovedByTimeline)> _modelStates = [];
    readonly Dictionary<int, float> _actorOpacity = [];
    readonly Dictionary<int, (ulong Time, float Alpha)> _statusOpacityAt = [];
    readonly Dictionary<int, SpawnPalette> _spawnPalettes = [];
    readonly HashSet<int> _hiddenShadows = [];
    readonly Dictionary<int, Color> _spawnSilhouettes = [];
    readonly Dictionary<string, WasAnimCache.Entry> _palettedActorCache = [];
    readonly List<SpBounceChar> _spBounceChars = [];

    readonly Dictionary<int, ActiveBattleBubble> _battleBubbles = [];
    readonly Dictionary<(int Unit, string Buff), ActiveBuffBadge> _buffBadges = [];

    /// <summary>
    /// Every collection from here through _lingYuanBadgeUnits feeds the unit scope of
    /// ClearAllTrackStates and is emptied there. The one exception is _baseModelAlpha, which keeps
    /// entries for units present in _actorOpacity.
    /// </summary>
    readonly Dictionary<int, Vector2> _settledStandingPos = [];
    readonly Dictionary<int, bool> _nativeModelVisible = [];
    readonly Dictionary<int, bool> _nativeShadowVisible = [];
    readonly Dictionary<int, bool> _animSpriteDesiredVisible = [];
    readonly Dictionary<int, bool> _timelineShadowDesiredVisible = [];
    readonly HashSet<int> _animHiddenNativeShadowUnits = [];
    readonly Dictionary<int, float> _baseModelAlpha = [];
    readonly HashSet<int> _modelOffsetUnits = [];
    readonly HashSet<int> _suppressedPositionTailUnits = [];
    readonly HashSet<int> _activePlanarUnits = [];
    readonly HashSet<int> _hiddenByPlanar = [];
    readonly HashSet<int> _hiddenByExternalOp = [];
    readonly HashSet<int> _lingYuanBadgeUnits = [];
    /// <summary>
    /// Teardown order matters. The completion is cancelled first so an awaiting caller sees
    /// cancellation instead of a task that never finishes. Actors are then released, owned nodes
    /// are freed with the same validity and queued-for-deletion checks used elsewhere, and the
    /// per-feature clear routines run before base._ExitTree.
    /// </summary>
    public override void _ExitTree()
    {
        // TrySetCanceled does not throw when the task has already completed.
        _completion?.TrySetCanceled();
        ReleaseActors(false);
        foreach (var status in _statuses.Values) status.QueueFreeAll();
        _statuses.Clear();
        _statusAlphas.Clear();
        _statusJitters.Clear();
        _jitterState.Clear();
        _modelBasePositions.Clear();
        _statusOpacityAt.Clear();
        // Each palette's model has OfficialLightGold reset to zero before the palette map is
        // cleared, so the model is not left holding that value.
        foreach (var palette in _palettes.Values) palette.Model.OfficialLightGold = Vector2.Zero;
        _palettes.Clear();
        foreach (var fading in _fadingStatuses) fading.Status.QueueFreeAll();
        _fadingStatuses.Clear();
        _spawnPalettes.Clear();
        _hiddenShadows.Clear();
        _spawnScales.Clear();
        _spawnSilhouettes.Clear();
        _palettedActorCache.Clear();
        _background?.QueueFree();
        _castNotice?.QueueFree();
        foreach (var bounce in _spBounceChars)
        {
            if (GodotObject.IsInstanceValid(bounce.Node) && !bounce.Node.IsQueuedForDeletion()) bounce.Node.QueueFree();
        }
        _spBounceChars.Clear();
        foreach (var battleBubble in _battleBubbles.Values)
        {
            if (GodotObject.IsInstanceValid(battleBubble.Node) && !battleBubble.Node.IsQueuedForDeletion()) battleBubble.Node.QueueFree();
        }
        _battleBubbles.Clear();
        foreach (var buffBadge in _buffBadges.Values)
        {
            if (GodotObject.IsInstanceValid(buffBadge.Node) && !buffBadge.Node.IsQueuedForDeletion()) buffBadge.Node.QueueFree();
        }
        _buffBadges.Clear();
        // Track state is cleared after bubbles and badges, and then the material, link badge, HUD
        // indicator, Wave8B, Wave9A and StageA states are cleared in turn.
        ClearAllTrackStates();
        ClearAllMaterialStates();
        ClearAllLinkBadgeStates();
        ClearAllHudIndicatorStates();
        ClearAllWave8BStates();
        ClearAllWave9AStates();
        ClearAllStageAStates();
        base._ExitTree();
    }
    /// <summary>
    /// Only resolve is required. The other callbacks are optional here, but Preload later throws
    /// for spawn and despawn ops whose callback is null.
    /// </summary>
    public void Init(Func<int, BattleUnitEntity> resolve,
        Func<int, string, Vector2, bool, bool>? spawnVisual = null,
        Action<int>? removeVisual = null,
        Action<int>? removeBattlePet = null,
        Func<int,bool>? spawnBattlePet=null,
        Action<int>? removeFadedPet=null) { _resolve = resolve; _spawnVisual = spawnVisual; _removeVisual = removeVisual; _removeBattlePet = removeBattlePet; _spawnBattlePet = spawnBattlePet; _removeFadedPet=removeFadedPet; }

    public void Preload(ActionTimeline timeline)
    {
        EnsureSkillSkinIndexLoaded();
        // Seeding the map from the live animations lets a face op reload images from a unit's
        // current anim op when the timeline has no earlier anim for that unit.
        var globalAnimationOps = _animations.ToDictionary(pair => pair.Key, pair => pair.Value.Op);
        var globalFaces = new Dictionary<int, int>();
        var globalSpawnPositions = new Dictionary<int, int>();
        // Palettes are copied so that palettes gathered from this timeline do not alter the live
        // _spawnPalettes map during preload.
        var spawnPalettes = new Dictionary<int, SpawnPalette>(_spawnPalettes);
        // The first pass covers every spawn op, so the second pass can use spawn owners and
        // palettes even for spawns that appear later in the timeline.
        foreach (var timelineOp in timeline.Ops)
            if (timelineOp.Op == "spawn")
            {
                int spawnedUnit = I(timelineOp, "unit");
                if (timelineOp.Fields.TryGetValue("owner", out var ownerNode))
                    globalSpawnPositions[spawnedUnit] = ownerNode.GetInt32();
                if (timelineOp.Fields.TryGetValue("palette", out var paletteNode) && paletteNode.ValueKind == JsonValueKind.Object)
                    spawnPalettes[spawnedUnit] = ParseSpawnPalette(paletteNode);
            }
        foreach (var op in timeline.Ops)
        {
            // An op that is neither an extended op nor in this fixed list aborts the whole preload
            // at the first such op.
            if (!Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsExtendedOp(op.Op)
                && op.Op is not ("anim" or "move" or "face" or "rage" or "height" or "number" or "revive" or "bg_dim" or "status" or "fx" or "hp" or "mp" or "fx_stop" or "despawn" or "sfx" or "hit" or "sfx_stop" or "resource" or "pet_fusion_number" or "pet_bless_trigger" or "death" or "spawn" or "alpha" or "shape" or "floating_text" or "actor_visible" or "actor_scale_y" or "actor_pose_hold" or "skill_tip" or "draw_above" or "status_alpha" or "cast_notice"))
                throw new NotSupportedException("[Timeline.UNKNOWN_OP] "+op.Op);
            if (op.Op=="spawn")
            {
                // A negative unit needs both _spawnVisual and _removeVisual, while a non-negative
                // unit needs _spawnBattlePet. For example, a spawn for unit -3 with _removeVisual
                // unset throws VISUAL_FACTORY_MISSING.
                if ((I(op,"unit")<0 ? _spawnVisual==null||_removeVisual==null : _spawnBattlePet==null)) throw new InvalidOperationException("[Timeline.VISUAL_FACTORY_MISSING] unit="+I(op,"unit"));
            }
            if (op.Op == "despawn" && I(op, "unit") >= 0) {
                // Despawns of non-negative units use _removeFadedPet when IsDeathFade is true and
                // _removeBattlePet otherwise, and whichever one is chosen must be present.
                Action<int>? remove = IsDeathFade(op) ? _removeFadedPet : _removeBattlePet;
                if (remove == null) throw new InvalidOperationException("[Timeline.PET_REMOVE_CALLBACK_MISSING] unit=" + I(op, "unit"));
            }
            // A scale of zero or below is rejected, and a spawn with no scale field passes.
            if (op.Op=="spawn" && op.Fields.TryGetValue("scale",out var spawnScale)
                && spawnScale.GetSingle() <= 0f)
                throw new ArgumentOutOfRangeException(nameof(timeline), "[Timeline.SPAWN_SCALE] scale must be positive");
            if (op.Op=="anim")
            {
                PrecheckSkinMountOp(op);
                int preloadAnimationUnit = I(op,"unit");
                // The direction is resolved in order: an explicit dir field, then the last face op
                // seen so far in this pass, then the resolved entity's 方向. When resolve returns
                // null, Unit of the spawn owner is used, or Unit of the unit itself. For example,
                // an anim with no dir that follows face dir=3 uses 3.
                int preloadDirection = op.Fields.TryGetValue("dir", out var direction) ? direction.GetInt32()
                    : globalFaces.TryGetValue(preloadAnimationUnit, out int faced) ? faced
                    : (_resolve!(preloadAnimationUnit) ?? (globalSpawnPositions.TryGetValue(preloadAnimationUnit, out int ownerUnit) ? Unit(ownerUnit) : Unit(preloadAnimationUnit))).方向;
                // The op is recorded so that later face ops for this unit reload images with it.
                globalAnimationOps[preloadAnimationUnit] = op;
                // Component-based anims skip every actor-image preload below.
                if (!UseComponents(op))
                {
                ActorImagesForUnit(preloadAnimationUnit, op, preloadDirection, spawnPalettes);
                // When the unit is currently facing a different direction, images for that
                // direction are loaded as well.
                if (_facingDirections.TryGetValue(preloadAnimationUnit, out int activeFacingDirection)
                    && activeFacingDirection != preloadDirection)
                    ActorImagesForUnit(preloadAnimationUnit, op, activeFacingDirection, spawnPalettes);
                // Distinct ensures each sampled direction is loaded once, even when several
                // samples share it.
                if (op.Fields.TryGetValue("direction_samples", out var samples))
                    foreach (int sampleDirection in samples.EnumerateArray()
                        .Select(key => key.GetProperty("dir").GetInt32())
                        .Distinct())
                        ActorImagesForUnit(preloadAnimationUnit, op, sampleDirection, spawnPalettes);
                if (op.Fields.TryGetValue("shadow", out var sh) && sh.ValueKind == JsonValueKind.Object && sh.TryGetProperty("asset_id", out var si))
                    Images(si.GetString()!, true);
                if (op.Fields.TryGetValue("settle_animation", out var settleAnimation))
                    Images(settleAnimation.GetProperty("asset_id").GetString()!, direction: settleAnimation.GetProperty("dir").GetInt32());
                }
            }
            else if (op.Op=="face")
            {
                int faceUnit = I(op,"unit");
                // The face direction is always recorded, but images are reloaded only when the
                // unit has a known anim op that is not component-based.
                globalFaces[faceUnit] = I(op,"dir");
                if (globalAnimationOps.TryGetValue(faceUnit, out var faceBaseOp) && !UseComponents(faceBaseOp))
                    { ActorImagesForUnit(faceUnit, faceBaseOp, I(op, "dir"), spawnPalettes); }
            }
            else if (op.Op=="fx")
            {
                PrecheckSkinMountOp(op);
                PreloadStageAFxOp(op);
            }
            else if (op.Op=="status")
            {
                PrecheckSkinMountOp(op);
                PreloadStageAStatusOp(op);
            }
            else if (op.Op=="number")
            {
                TimelineNumber.Preload(op);
            }
            else if (op.Op=="pet_fusion_number")
            {
                TimelinePetFusionNumber.Preload(op);
            }
            else if (op.Op=="skill_tip")
            {
                DORSAREN.UI.OfficialKit.OfficialBattleSkillTip.LoadOfficialGlowFrames();
            }
            else if (op.Op=="cast_notice")
            {
                if (op.Fields.ContainsKey("font")) OfficialNoticeFont(op); else OfficialSongFont();
            }
            else if (op.Op=="sfx")
            {
                // Looping sfx are rejected outright.
                if (op.Fields.TryGetValue("loop", out var loop) && loop.GetBoolean()) throw new NotSupportedException("[Timeline.UNKNOWN_OP] sfx.loop尚未接入官服循环音轨");
                // A preload failure is rethrown as ASSET_MISSING carrying the sfx id, with the
                // original exception kept as the inner exception.
                try { OfficialBattleSound.Preload(S(op, "sfx_id")); }
                catch (Exception ex) { throw new InvalidOperationException("[Timeline.ASSET_MISSING] id=" + S(op, "sfx_id"), ex); }
            }
            else if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsPresentationOp(op.Op))
            {
                PrecheckPresentationOp(op);
                // Fx images for battle_env are preloaded only when fx_id is a non-blank string and
                // reset is absent or not literally true.
                if(op.Op=="battle_env"&&op.Fields.TryGetValue("fx_id",out var fxId)&&fxId.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(fxId.GetString())&&(!op.Fields.TryGetValue("reset",out var reset)||reset.ValueKind!=JsonValueKind.True))
                    EffectImages(op, "fx_id");
            }
            else if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsTrackOp(op.Op) || Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsAudioOp(op.Op) || Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsWave9AOp(op.Op))
            {
                // Wave9A ops get the skin-mount precheck, and other track or audio ops get the
                // track/audio precheck.
                if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsWave9AOp(op.Op)) PrecheckSkinMountOp(op);
                else PrecheckTrackOrAudioOp(op);
            }
            else if (op.Op == "pet_bless_trigger")
            {
                OfficialPetBlessVfx.Preload(op);
            }
        }
    }

    /// <summary>
    /// Stays true after playback ends for as long as any model state remains recorded.
    /// </summary>
    public bool HasControlledUnits => IsPlaying || _modelStates.Count > 0;
}
