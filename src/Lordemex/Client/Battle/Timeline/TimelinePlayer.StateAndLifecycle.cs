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
    private void ClearAllPan04States() {
        HashSet<int> scopeUnits = [.._pan04TouchedUnits];
        foreach (int unit in _pan04BoundEntityInstanceIds.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04ImmutableHomes.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04SettledStandingPos.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04NativeModelVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04NativeShadowVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04AnimSpriteDesiredVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04TimelineShadowDesiredVisible.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04AnimHiddenNativeShadowUnits) scopeUnits.Add(unit);
        foreach (int unit in _pan04BaseModelAlpha.Keys) scopeUnits.Add(unit);
        foreach (int unit in _pan04ModelOffsetUnits) scopeUnits.Add(unit);
        foreach (int unit in _pan04SuppressedPositionTailUnits) scopeUnits.Add(unit);
        foreach (int unit in _pan04ActivePlanarUnits) scopeUnits.Add(unit);
        foreach (int unit in _pan04HiddenByPlanar) scopeUnits.Add(unit);
        foreach (int unit in _pan04HiddenByExternalOp) scopeUnits.Add(unit);
        foreach (int unit in _pan04LingYuanBadgeUnits) scopeUnits.Add(unit);
        foreach (var fx in _pan04TransientFx) scopeUnits.Add(fx.Unit);

        foreach (int unit in scopeUnits) ClearPan04UnitState(unit);
        foreach (var fx in _pan04TransientFx) {
            if (GodotObject.IsInstanceValid(fx.Sprite) && !fx.Sprite.IsQueuedForDeletion()) fx.Sprite.QueueFree();
        }
        _pan04TransientFx.Clear();
        _pan04Arbitrator.ClearAll();
        _pan04BoundEntityInstanceIds.Clear();
        _pan04ImmutableHomes.Clear();
        _pan04SettledStandingPos.Clear();
        _pan04NativeModelVisible.Clear();
        _pan04NativeShadowVisible.Clear();
        _pan04AnimSpriteDesiredVisible.Clear();
        _pan04TimelineShadowDesiredVisible.Clear();
        _pan04AnimHiddenNativeShadowUnits.Clear();
        foreach (int unit in _pan04BaseModelAlpha.Keys.Where(u => !_actorOpacity.ContainsKey(u)).ToArray()) _pan04BaseModelAlpha.Remove(unit);
        _pan04ModelOffsetUnits.Clear();
        _pan04SuppressedPositionTailUnits.Clear();
        _pan04ActivePlanarUnits.Clear();
        _pan04HiddenByPlanar.Clear();
        _pan04HiddenByExternalOp.Clear();
        _pan04LingYuanBadgeUnits.Clear();
        _pan04TouchedUnits.Clear();
        _pan04MonotonicTick = 0;
        _pan04TimelineBaseTick = 0;
        _pan04HasPersistent = false;
    }

    private void ApplyTacticsMarkOp(TimelineOp op) {
        var payload = op.ReadPayload<TacticsMarkOpPayload>();
        if (payload.Unit == 0) return;
        EnsurePan05HudIndicators().ApplyTacticsMark(payload, op.T);
        SyncPan05PersistenceFlag();
        GameLog.I($"[Timeline.TACTICS_MARK] t={op.T} unit={payload.Unit} mark_id='{payload.MarkId}' kind='{payload.Kind}' visible={payload.Visible} text='{payload.Text}'");
    }

    private void ApplyIntentTelegraphOp(TimelineOp op) {
        var payload = op.ReadPayload<IntentTelegraphOpPayload>();
        if (payload.Unit == 0) return;
        EnsurePan05HudIndicators().ApplyIntentTelegraph(payload, op.T);
        SyncPan05PersistenceFlag();
        GameLog.I($"[Timeline.INTENT_TELEGRAPH] t={op.T} unit={payload.Unit} key='{payload.IntentKey}' severity='{payload.Severity}' target={payload.TargetUnit} visible={payload.Visible} label='{payload.Label}'");
    }

    private void ApplyFootIndicatorOp(TimelineOp op) {
        var payload = op.ReadPayload<FootIndicatorOpPayload>();
        if (payload.Unit == 0) return;
        EnsurePan05HudIndicators().ApplyFootIndicator(payload, op.T);
        SyncPan05PersistenceFlag();
        GameLog.I($"[Timeline.FOOT_INDICATOR] t={op.T} unit={payload.Unit} camp='{payload.Camp}' ring={payload.ShowRing} arrow={payload.ShowArrow} angle={payload.ArrowAngleDeg:F1} visible={payload.Visible}");
    }

    private void TickPan05HudIndicators(int tick) {
        if (_pan05HudIndicators == null) {
            _pan05HasPersistent = false;
            return;
        }
        _pan05HudIndicators.Tick(tick);
        _pan05HasPersistent = _pan05HudIndicators.HasActiveVisuals;
    }

    private void ClearPan05UnitState(int unit) {
        _pan05HudIndicators?.ClearUnit(unit);
        _pan05HasPersistent = _pan05HudIndicators?.HasActiveVisuals == true;
    }

    private void ClearAllPan05States() {
        _pan05HudIndicators?.ClearAll();
        _pan05HasPersistent = false;
    }

    public bool IsPlaying => _completion != null;
    public int CurrentTick => _cursor?.Tick ?? 0;
    public TimelineOp[] CurrentFacingOps =>
        _animations.Values.Select(drawing => drawing.Op).ToArray();
    public double LastPlaybackMs { get; private set; }
    readonly Dictionary<int, int> _facingDirections = [];
    readonly Dictionary<(int unit, string id), StatusDrawing> _statuses = [];
    readonly Dictionary<(int unit, string id), float> _statusAlphas = [];
    readonly Dictionary<(int unit, string id), (int Min, int Max, int IntervalTicks)> _statusJitters = [];
    readonly List<(StatusDrawing Status, long StartedMs, int FadeMs)> _fadingStatuses = [];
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

    readonly Dictionary<int, Vector2> _pan04SettledStandingPos = [];
    readonly Dictionary<int, bool> _pan04NativeModelVisible = [];
    readonly Dictionary<int, bool> _pan04NativeShadowVisible = [];
    readonly Dictionary<int, bool> _pan04AnimSpriteDesiredVisible = [];
    readonly Dictionary<int, bool> _pan04TimelineShadowDesiredVisible = [];
    readonly HashSet<int> _pan04AnimHiddenNativeShadowUnits = [];
    readonly Dictionary<int, float> _pan04BaseModelAlpha = [];
    readonly HashSet<int> _pan04ModelOffsetUnits = [];
    readonly HashSet<int> _pan04SuppressedPositionTailUnits = [];
    readonly HashSet<int> _pan04ActivePlanarUnits = [];
    readonly HashSet<int> _pan04HiddenByPlanar = [];
    readonly HashSet<int> _pan04HiddenByExternalOp = [];
    readonly HashSet<int> _pan04LingYuanBadgeUnits = [];
    public override void _ExitTree()
    {
        _completion?.TrySetCanceled();
        ReleaseActors(false);
        foreach (var status in _statuses.Values) status.QueueFreeAll();
        _statuses.Clear();
        _statusAlphas.Clear();
        _statusJitters.Clear();
        _jitterState.Clear();
        _modelBasePositions.Clear();
        _statusOpacityAt.Clear();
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
        ClearAllPan04States();
        ClearAllPan02States();
        ClearAllPan03States();
        ClearAllPan05States();
        ClearAllWave8BStates();
        ClearAllWave9AStates();
        ClearAllStageAStates();
        base._ExitTree();
    }
    public void Init(Func<int, BattleUnitEntity> resolve,
        Func<int, string, Vector2, bool, bool>? spawnVisual = null,
        Action<int>? removeVisual = null,
        Action<int>? removeBattlePet = null,
        Func<int,bool>? spawnBattlePet=null,
        Action<int>? removeFadedPet=null) { _resolve = resolve; _spawnVisual = spawnVisual; _removeVisual = removeVisual; _removeBattlePet = removeBattlePet; _spawnBattlePet = spawnBattlePet; _removeFadedPet=removeFadedPet; }

    public void Preload(ActionTimeline timeline)
    {
        EnsurePan12SkillSkinIndexLoaded();
        var globalAnimationOps = _animations.ToDictionary(pair => pair.Key, pair => pair.Value.Op);
        var globalFaces = new Dictionary<int, int>();
        var globalSpawnPositions = new Dictionary<int, int>();
        var spawnPalettes = new Dictionary<int, SpawnPalette>(_spawnPalettes);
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
            if (!Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsExtendedOp(op.Op)
                && op.Op is not ("anim" or "move" or "face" or "rage" or "height" or "number" or "revive" or "bg_dim" or "status" or "fx" or "hp" or "mp" or "fx_stop" or "despawn" or "sfx" or "hit" or "sfx_stop" or "resource" or "pet_fusion_number" or "pet_bless_trigger" or "death" or "spawn" or "alpha" or "shape" or "floating_text" or "actor_visible" or "actor_scale_y" or "actor_pose_hold" or "skill_tip" or "draw_above" or "status_alpha" or "cast_notice"))
                throw new NotSupportedException("[Timeline.UNKNOWN_OP] "+op.Op);
            if (op.Op=="spawn")
            {
                if ((I(op,"unit")<0 ? _spawnVisual==null||_removeVisual==null : _spawnBattlePet==null)) throw new InvalidOperationException("[Timeline.VISUAL_FACTORY_MISSING] unit="+I(op,"unit"));
            }
            if (op.Op == "despawn" && I(op, "unit") >= 0) {
                Action<int>? remove = IsDeathFade(op) ? _removeFadedPet : _removeBattlePet;
                if (remove == null) throw new InvalidOperationException("[Timeline.PET_REMOVE_CALLBACK_MISSING] unit=" + I(op, "unit"));
            }
            if (op.Op=="spawn" && op.Fields.TryGetValue("scale",out var spawnScale)
                && spawnScale.GetSingle() <= 0f)
                throw new ArgumentOutOfRangeException(nameof(timeline), "[Timeline.SPAWN_SCALE] scale must be positive");
            if (op.Op=="anim")
            {
                PrecheckPan12Op(op);
                int preloadAnimationUnit = I(op,"unit");
                int preloadDirection = op.Fields.TryGetValue("dir", out var direction) ? direction.GetInt32()
                    : globalFaces.TryGetValue(preloadAnimationUnit, out int faced) ? faced
                    : (_resolve!(preloadAnimationUnit) ?? (globalSpawnPositions.TryGetValue(preloadAnimationUnit, out int ownerUnit) ? Unit(ownerUnit) : Unit(preloadAnimationUnit))).方向;
                globalAnimationOps[preloadAnimationUnit] = op;
                if (!UseComponents(op))
                {
                ActorImagesForUnit(preloadAnimationUnit, op, preloadDirection, spawnPalettes);
                if (_facingDirections.TryGetValue(preloadAnimationUnit, out int activeFacingDirection)
                    && activeFacingDirection != preloadDirection)
                    ActorImagesForUnit(preloadAnimationUnit, op, activeFacingDirection, spawnPalettes);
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
                globalFaces[faceUnit] = I(op,"dir");
                if (globalAnimationOps.TryGetValue(faceUnit, out var faceBaseOp) && !UseComponents(faceBaseOp))
                    { ActorImagesForUnit(faceUnit, faceBaseOp, I(op, "dir"), spawnPalettes); }
            }
            else if (op.Op=="fx")
            {
                PrecheckPan12Op(op);
                PreloadStageAFxOp(op);
            }
            else if (op.Op=="status")
            {
                PrecheckPan12Op(op);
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
                if (op.Fields.TryGetValue("loop", out var loop) && loop.GetBoolean()) throw new NotSupportedException("[Timeline.UNKNOWN_OP] sfx.loop尚未接入官服循环音轨");
                try { OfficialBattleSound.Preload(S(op, "sfx_id")); }
                catch (Exception ex) { throw new InvalidOperationException("[Timeline.ASSET_MISSING] id=" + S(op, "sfx_id"), ex); }
            }
            else if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsPan01ExtendedOp(op.Op))
            {
                PrecheckPan01Op(op);
                if(op.Op=="battle_env"&&op.Fields.TryGetValue("fx_id",out var pan01FxId)&&pan01FxId.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(pan01FxId.GetString())&&(!op.Fields.TryGetValue("reset",out var pan01Reset)||pan01Reset.ValueKind!=JsonValueKind.True))
                    EffectImages(op, "fx_id");
            }
            else if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsPan04Op(op.Op) || Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsPan08Op(op.Op) || Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsWave9AOp(op.Op))
            {
                if (Lordemex.SharedLogic.Network.Dto.Game.TimelineOpNames.IsWave9AOp(op.Op)) PrecheckPan12Op(op);
                else PrecheckPan04OrPan08Op(op);
            }
            else if (op.Op == "pet_bless_trigger")
            {
                OfficialPetBlessVfx.Preload(op);
            }
        }
    }

    public bool HasControlledUnits => IsPlaying || _modelStates.Count > 0;
}
