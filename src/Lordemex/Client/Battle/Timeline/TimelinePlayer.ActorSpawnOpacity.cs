/*
 * Drives actor presentation from timeline ops: field environment overlays, pet bless effects,
 * spawning and despawning of battle pets and visual actors, and time-driven position, alpha,
 * height, fade and status-opacity changes. AdvanceActorTails is the per-refresh entry point. It
 * replays position tracks and tails first, then alpha tracks, scheduled removals, height changes,
 * fades and status opacity, in that fixed order. Actor opacity is a stored base alpha per unit
 * combined with a track multiplier, and the model's own alpha is captured once so it can be
 * restored later. Most per-unit dictionaries here are keyed by unit id and are cleared together in
 * DespawnActor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.Client.Battle.Timeline;
using Lordemex.Client.Battle.UI;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Only logs diagnostics and changes no state. The asset id comes from "asset_id", falling back
    /// to "cutin_asset_id" when that is missing or empty.
    /// </summary>
    private static void PrecheckPresentationOp(TimelineOp op)
    {
        var assetId = TryReadOptionalString(op, "asset_id");
        if (string.IsNullOrEmpty(assetId))
        {
            assetId = TryReadOptionalString(op, "cutin_asset_id");
        }

        var hasAsset = !string.IsNullOrEmpty(assetId);
        // The short-circuit means an empty id never reaches either library lookup, so packed is
        // false whenever has_asset is false.
        var packed = hasAsset
            && (OfficialAssetLibrary.ContainsReference(assetId)
                || OfficialUiTextureLoader.HasClassicPackAsset(assetId));
        GameLog.D($"[Timeline.PAN01_PRECHECK] t={op.T} op={op.Op} unit={TryReadOptionalUnit(op)} fields={op.Fields.Count} has_asset={hasAsset} packed={packed}");
    }

    /// <summary>
    /// Returns without touching anything when the payload carries no field skill, bopen, fx id,
    /// persistent HP flag or timeout delta and is not a reset.
    /// </summary>
    private void ApplyFieldEnvOverlayOp(TimelineOp op)
    {
        var env = op.ReadPayload<BattleEnvOpPayload>();
        var hasPayload = env.FieldSkillId > 0
            || env.Bopen != 0
            || !string.IsNullOrWhiteSpace(env.FxId)
            || env.PersistentEnemyHp
            || env.TurnTimeoutDeltaSec != 0;
        if (!hasPayload && !env.Reset)
        {
            return;
        }

        var host = BattleLayer.ActiveInstance?.BackgroundHost;
        // Any of reset, a non-positive bopen or a blank fx id takes the clearing path. For
        // example, bopen=3 with an empty FxId still clears the overlay, the forced enemy HP
        // display and the timeout delta. The host may be null, but the scene and timeout updates
        // still run.
        if (env.Reset || env.Bopen <= 0 || string.IsNullOrWhiteSpace(env.FxId))
        {
            host?.ClearFieldEnvOverlay(env.TransitionTicks);
            BattleScene.Instance?.SetFieldForceShowEnemyHp(false);
            UpdateFieldTurnTimeoutDelta(0, 0, 0);
            GameLog.I($"[Timeline.BATTLE_ENV] t={op.T} reset=true bopen={env.Bopen} field={env.FieldSkillId} transition={env.TransitionTicks}");
            return;
        }

        // Non-positive or blank values fall back to defaults: blend "mix", image tick 4 and draw
        // style 2.
        host?.ApplyFieldEnvOverlay(
            env.FxId,
            string.IsNullOrWhiteSpace(env.Blend) ? "mix" : env.Blend,
            env.ImgTick > 0 ? env.ImgTick : 4,
            env.DrawStyle > 0 ? env.DrawStyle : 2,
            env.CampOffsetX,
            env.CampOffsetY,
            env.EnemyCamp,
            env.FieldSkillId,
            env.Bopen);
        BattleScene.Instance?.SetFieldForceShowEnemyHp(env.PersistentEnemyHp);
        UpdateFieldTurnTimeoutDelta(env.FieldSkillId, env.TurnTimeoutDeltaSec, env.Bopen);
        GameLog.I($"[Timeline.BATTLE_ENV] t={op.T} reset=false bopen={env.Bopen} field={env.FieldSkillId} fx={env.FxId} persistent_hp={env.PersistentEnemyHp} timeout_delta={env.TurnTimeoutDeltaSec}");
    }

    /// <summary>
    /// Ignores ops whose "unit" is missing or not a JSON number, and units that no longer resolve
    /// to a live node.
    /// </summary>
    private void ApplyPetBlessTrigger(TimelineOp op)
    {
        if (!op.Fields.TryGetValue("unit", out var unitElement) || unitElement.ValueKind != JsonValueKind.Number)
        {
            return;
        }

        var unit = unitElement.GetInt32();
        var entity = _resolve(unit);
        if (entity == null || !GodotObject.IsInstanceValid(entity))
        {
            return;
        }

        // The speed callback is read lazily by the effect. When the player's own multiplier is at
        // or below 0.01 it falls back to the scene-wide multiplier.
        Visual.OfficialPetBlessVfx.Play(
            entity,
            op,
            () => SpeedMultiplier > 0.01f ? SpeedMultiplier : BattleScene.全局速度倍率
        );
    }

    /// <summary>
    /// Checks "unit", "source_unit", "host_unit" and "focus_unit" in that order and returns the
    /// first that is a number fitting in an int. Returns 0 when none match, which cannot be told
    /// apart from a real unit 0.
    /// </summary>
    private static int TryReadOptionalUnit(TimelineOp op)
    {
        if (op.Fields.TryGetValue("unit", out var unitElement)
            && unitElement.ValueKind == JsonValueKind.Number
            && unitElement.TryGetInt32(out var unit))
        {
            return unit;
        }

        if (op.Fields.TryGetValue("source_unit", out var sourceElement)
            && sourceElement.ValueKind == JsonValueKind.Number
            && sourceElement.TryGetInt32(out var source))
        {
            return source;
        }

        if (op.Fields.TryGetValue("host_unit", out var hostElement)
            && hostElement.ValueKind == JsonValueKind.Number
            && hostElement.TryGetInt32(out var host))
        {
            return host;
        }

        if (op.Fields.TryGetValue("focus_unit", out var focusElement)
            && focusElement.ValueKind == JsonValueKind.Number
            && focusElement.TryGetInt32(out var focus))
        {
            return focus;
        }

        return 0;
    }

    /// <summary>
    /// Never returns null. A missing key, a non-string value or a null string all yield an empty
    /// string.
    /// </summary>
    private static string TryReadOptionalString(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    // Authoritative movement runs independently of presentation frames. A
    // low render rate can cross several timeline entries in one refresh; all
    // crossed ownership and waits must retain their original order.
    private void AdvanceActorTails(ulong time)
    {
        // Iterates a snapshot so exhausted tracks can be removed from the dictionary inside the
        // loop.
        foreach (var (id, track) in _positionTracks.ToArray())
        {
            while (track.Next < track.Keys.GetArrayLength())
            {
                var key = track.Keys[track.Next];
                // A key applies once the speed-scaled ticks elapsed since the track started reach
                // its tick. Refresh times before the start apply nothing. Several keys can apply
                // in one refresh, in array order.
                if (time < track.Started || ElapsedTicksSince(time, track.Started, SpeedMultiplier) < key.GetProperty("tick").GetInt32())
                {
                    break;
                }

                track.Unit.Position = Point(key);
                // Depth follows screen Y plus a per-unit boost. For example, Y=120.7 with ZBoost 5
                // gives ZIndex 125.
                track.Unit.ZIndex = (int)track.Unit.Position.Y + track.Unit.ZBoost;
                SyncAttachedFxDepth(track.Unit);
                track.Next++;
            }

            if (track.Next == track.Keys.GetArrayLength())
            {
                _positionTracks.Remove(id);
            }
        }

        // Frozen drawings are tails that already settled into a death, so they are never replayed.
        foreach (var drawing in _animations.Values
                     .Where(d => d.Op.Fields.ContainsKey("position_tail") && !_frozenDrawings.Contains(d))
                     .ToArray())
        {
            // Converts the refresh time into an absolute timeline tick, so tail sample ticks
            // compare against op.T plus the elapsed ticks.
            var source = drawing.Op.T + ElapsedTicksSince(time, drawing.Started, SpeedMultiplier);
            var samples = drawing.Op.Fields["position_tail"];
            var unit = I(drawing.Op, "unit");
            var entity = Unit(unit);
            // For a suppressed unit the cursor jumps to the end, so no tail positions are written.
            // The duration and settle handling below still run.
            if (_suppressedPositionTailUnits.Contains(unit))
            {
                drawing.NextTailPosition = samples.GetArrayLength();
            }
            while (drawing.NextTailPosition < samples.GetArrayLength())
            {
                var key = samples[drawing.NextTailPosition];
                if (key.GetProperty("tick").GetInt32() > source)
                {
                    break;
                }

                entity.Position = Point(key.GetProperty("point"));
                entity.ZIndex = (int)entity.Position.Y + entity.ZBoost;
                SyncAttachedFxDepth(entity);
                drawing.NextTailPosition++;
            }

            // Before the end tick the drawing is sampled normally. Once the end is reached the
            // tail settles, either into a follow-up animation or into a death.
            var end = drawing.Op.T + I(drawing.Op, "duration");
            if (source < end)
            {
                Sample(drawing, source);
                continue;
            }

            if (drawing.Op.Fields.TryGetValue("settle_animation", out var settleAnimation))
            {
                // The follow-up starts at the exact end moment in real time, not at this refresh.
                // A late refresh therefore does not shift it later.
                StartAnimation(
                    settleAnimation.Deserialize<TimelineOp>()!,
                    drawing.Started + TimelineMath.TickDeltaToUsec(end - drawing.Op.T, SpeedMultiplier));
                GameLog.I($"[Timeline.ACTOR_TAIL_END] unit={entity.UnitNumber} tick={end}");
            }
            else
            {
                // Without "settle_animation" the op must carry "settle_death". After the death is
                // applied the drawing is frozen so this branch runs only once.
                var death = drawing.Op.Fields["settle_death"];
                ApplyDeath(
                    death.GetProperty("unit").GetInt32(),
                    death.GetProperty("style").GetString()!,
                    false);
                _frozenDrawings.Add(drawing);
                GameLog.I($"[Timeline.ACTOR_TAIL_END] unit={entity.UnitNumber} tick={end} op=death");
            }
        }

        // Alpha tracks run after positions and before scheduled removals, so an actor removed this
        // refresh still gets its final alpha first.
        AdvanceAlphaTracks(time);

        // Entries are not removed here. DespawnActor drops the unit's _visualRemovalAt entry
        // itself.
        foreach (var (id, removal) in _visualRemovalAt.ToArray())
        {
            if (time >= removal.At)
            {
                DespawnActor(id, removal.DeathFade);
            }
        }

        foreach (var (id, change) in _actorHeightAt.ToArray())
        {
            if (time >= change.At)
            {
                ApplyHeight(id, change.Height);
                _actorHeightAt.Remove(id);
            }
        }

        foreach (var (id, fade) in _actorFades.ToArray())
        {
            if (time < fade.Start)
            {
                continue;
            }

            // Converts microseconds to 60-per-second ticks without the speed multiplier. For
            // example, 500000 us gives 30 ticks, which is halfway through a 60-tick fade. A
            // zero-tick fade counts as finished immediately and jumps to its target.
            var elapsedTicks = (time - fade.Start) * 60f / 1_000_000f;
            var finished = elapsedTicks >= fade.Ticks;
            ApplyOpacity(id, finished ? fade.To : Mathf.Lerp(fade.From, fade.To, elapsedTicks / fade.Ticks));
            if (finished)
            {
                _actorFades.Remove(id);
            }
        }

        foreach (var (id, status) in _statusOpacityAt.ToArray())
        {
            if (time >= status.Time)
            {
                // Status opacity changes are one-shot: each applies once its time passes and is
                // then discarded.
                ApplyStatusOpacity(id, status.Alpha);
                _statusOpacityAt.Remove(id);
            }
        }
    }

    /// <summary>
    /// Alpha sample ticks convert to microseconds at 60 per second, unscaled by speed. For example,
    /// tick 30 becomes Started + 500000 us.
    /// </summary>
    private void AdvanceAlphaTracks(ulong time)
    {
        foreach (var (id, track) in _actorAlphaTracks.ToArray())
        {
            while (track.Next < track.Samples.GetArrayLength())
            {
                var sample = track.Samples[track.Next];
                var tick = sample.GetProperty("tick").GetInt32();
                if (time < track.Started + (ulong)(tick * 1_000_000L) / 60UL)
                {
                    break;
                }

                var alpha = sample.GetProperty("alpha").GetSingle();
                ApplyOpacity(id, alpha);
                // The shadow's alpha is overwritten directly with the sample value and is not
                // combined with any base or track multiplier.
                if (track.IncludeShadow && _shadows.TryGetValue(id, out var shadow))
                {
                    var modulate = shadow.Sprite.Modulate;
                    modulate.A = alpha;
                    shadow.Sprite.Modulate = modulate;
                }
                track.Next++;
                GameLog.I($"[Timeline.ACTOR_ALPHA] unit={id} tick={tick} alpha={alpha:F8}");
            }

            if (track.Next == track.Samples.GetArrayLength())
            {
                _actorAlphaTracks.Remove(id);
            }
        }
    }

    /// <summary>
    /// Non-negative ids spawn battle pets. Negative ids spawn visual actors that copy the owner's
    /// model key and side. Every spawn failure throws, with no partial recovery.
    /// </summary>
    private void SpawnActor(TimelineOp op)
    {
        var id = I(op, "unit"); var owner = I(op, "owner");
        if (id >= 0)
        {
            if (!_spawnBattlePet(id)) throw new InvalidOperationException("[Timeline.PET_SPAWN_FAILED] id=" + id);
            var battlePet = Unit(id);
            // Home and current position both take the spawn point, so later returns go back to
            // where the unit appeared.
            battlePet.HomePosition = battlePet.Position = Point(op.Fields["pos"]);
            battlePet.ZIndex = (int)battlePet.Position.Y + battlePet.ZBoost;
            ApplySpawnOptions(id, battlePet, op, false);
            OnUnitSpawned(id, op);
            GameLog.I($"[Timeline.BATTLE_PET_SPAWN] unit={id} source={owner} tick={op.T} pos={battlePet.Position}");
            return;
        }
        // A negative id may be live only once. Reusing it before DespawnActor throws.
        if (_visualActors.Contains(id)) throw new InvalidOperationException("[Timeline.VISUAL_ID] id=" + id);
        var source = Unit(owner);
        if (!_spawnVisual(id, source.ModelKey, Point(op.Fields["pos"]), source.IsEnemy)) throw new InvalidOperationException("[Timeline.VISUAL_SPAWN_FAILED] id=" + id);
        _visualActors.Add(id);
        var actor = Unit(id); // Ordinary actors own their movement sprite; the suppressed scene card remains invisible.
        actor.Model.Visible = false;
        actor.Model.SetProcess(false);
        actor.GetNode<CanvasItem>("Shadow").Visible = false;
        actor.GetNode<CanvasItem>("NameLabel").Visible = false;
        actor.BloodBar.Visible = false;
        ApplySpawnOptions(id, actor, op, true);
        GameLog.I($"[Timeline.SPAWN] unit={id} source={owner} tick={op.T}");
    }

    /// <summary>
    /// A negative id must still be registered as a visual actor or this throws. Status and tail
    /// sprites are freed before the actor itself is removed. The final removal uses the visual,
    /// faded-pet or battle-pet path depending on the id sign and deathFade.
    /// </summary>
    private void DespawnActor(int id, bool deathFade = false)
    {
        if (id < 0 && !_visualActors.Remove(id)) throw new InvalidOperationException("[Timeline.VISUAL_ID] id=" + id);
        var entity = _resolve(id);
        foreach (var key in _statuses.Keys.Where(k => k.Item1 == id).ToArray()) RemoveStatus(id, key.Item2);
        foreach (var key in _statusAlphas.Keys.Where(k => k.Item1 == id).ToArray()) _statusAlphas.Remove(key);
        foreach (var key in _statusJitters.Keys.Where(k => k.Item1 == id).ToArray()) ClearStatusPrograms(id, key.Item2);
        if (_palettes.TryGetValue(id, out var owned)) RemoveStatus(id, owned.StatusId);
        // Walks backwards so RemoveAt does not skip the entry that shifts into the freed index.
        for (var index = _fadingStatuses.Count - 1; index >= 0; index--)
        {
            var owner = _fadingStatuses[index].Status.Sprite;
            // A fading status is dropped if its sprite is already gone or is parented under this
            // unit, and all of its layers are freed with it.
            if (!GodotObject.IsInstanceValid(owner) || owner.IsQueuedForDeletion() || (entity != null && owner.GetParent() == entity))
            {
                foreach (var layer in _fadingStatuses[index].Status.AllLayers())
                    if (GodotObject.IsInstanceValid(layer.Sprite) && !layer.Sprite.IsQueuedForDeletion()) layer.Sprite.QueueFree();
                _fadingStatuses.RemoveAt(index);
            }
        }
        _jitterState.Remove(id); _modelBasePositions.Remove(id); _statusOpacityAt.Remove(id); _facingDirections.Remove(id);
        if (_animations.Remove(id, out var drawing)) { _drawings.Remove(drawing); _frozenDrawings.Remove(drawing); }
        // Tail drawings for this unit are found by their "unit" field, because they may not be the
        // unit's primary animation entry.
        foreach (var tail in _drawings.Where(d => d.Op.Fields.TryGetValue("unit", out var unit) && unit.GetInt32() == id).ToArray())
        {
            _drawings.Remove(tail); _frozenDrawings.Remove(tail);
            foreach (var name in _effects.Where(pair => ReferenceEquals(pair.Value, tail)).Select(pair => pair.Key).ToArray()) _effects.Remove(name);
            if (GodotObject.IsInstanceValid(tail.Sprite) && !tail.Sprite.IsQueuedForDeletion()) tail.Sprite.QueueFree();
        }
        // Units that were promoted to draw above this one lose the promotion and return to Y-based
        // depth.
        foreach (var promoted in _drawAbove.Where(pair => pair.Value.Item2 == id).Select(pair => pair.Key).ToArray())
        {
            _drawAbove.Remove(promoted);
            if (promoted != id)
            {
                var promotedEntity = _resolve(promoted);
                if (promotedEntity != null) { promotedEntity.ZIndex = (int)promotedEntity.Position.Y + promotedEntity.ZBoost; SyncAttachedFxDepth(promotedEntity); }
            }
        }
        _visualRemovalAt.Remove(id); _spawnPalettes.Remove(id); _hiddenShadows.Remove(id); _spawnScales.Remove(id);
        _spawnSilhouettes.Remove(id);
        _actorOpacity.Remove(id); _actorFades.Remove(id); _actorAlphaTracks.Remove(id); _actorHeightAt.Remove(id);
        _modelStates.Remove(id);
        _shadows.Remove(id); _movements.Remove(id); _positionTracks.Remove(id); _homes.Remove(id); _standHeights.Remove(id); _terminal.Remove(id);
        ClearTrackUnitState(id);
        ClearMaterialUnitState(id);
        ClearLinkBadgeUnitState(id);
        ClearHudIndicatorUnitState(id);
        ClearHpFeedbackUnitState(id);
        ClearAudioUnitState(id);
        ClearCameraAfterimageUnitState(id);
        InvalidatePendingForUnit(id);
        ClearSchoolQteUnitState(id);
        ClearSkinMountUnitState(id);
        // Do not retain a stale comparison override when an owner id is reused.
        ResetWave9ALocalModelSpeedup(id);
        if (id < 0) _removeVisual(id); else if (deathFade) _removeFadedPet(id); else _removeBattlePet(id); GameLog.I($"[Timeline.DESPAWN] unit={id}");
    }

    /// <summary>
    /// Rescales Y while moving the sprite's offset proportionally, so the foot point stays in
    /// place. For example, offset Y -40 at scale 1 becomes -20 at scale 0.5. Scale.Y must be
    /// nonzero.
    /// </summary>
    private static void ScaleAboutFoot(Sprite2D sprite, float y)
    {
        sprite.Position = new Vector2(sprite.Position.X, sprite.Position.Y * (y / sprite.Scale.Y));
        sprite.Scale = new Vector2(sprite.Scale.X, y);
    }

    /// <summary>
    /// Stores the base alpha first so that a later track-multiplier change can recombine it.
    /// </summary>
    private void ApplyOpacity(int id, float alpha)
    {
        _actorOpacity[id] = alpha;
        ApplyEffectiveActorOpacity(id);
    }

    private void ApplyEffectiveActorOpacity(int id)
    {
        var hasBase = _actorOpacity.TryGetValue(id, out var baseAlpha);
        // A unit with no stored base alpha is treated as fully opaque before the track multiplier
        // is applied.
        var targetAlpha = hasBase ? baseAlpha : 1f;
        var extraAlpha = GetTrackOpacityMultiplier(id);
        // The track multiplier counts as active only when it differs from 1 by more than 0.0001.
        var hasExtra = Math.Abs(extraAlpha - 1f) > 0.0001f;
        var effectiveAlpha = TimelineMath.CombineOpacity(targetAlpha, extraAlpha);

        if (_animations.TryGetValue(id, out var drawing) && GodotObject.IsInstanceValid(drawing.Sprite))
        {
            var modulate = drawing.Sprite.Modulate;
            modulate.A = effectiveAlpha;
            drawing.Sprite.Modulate = modulate;
        }

        if (_resolve != null && _resolve(id) is { } entity
            && GodotObject.IsInstanceValid(entity)
            && entity.Model != null
            && GodotObject.IsInstanceValid(entity.Model))
        {
            // With neither opacity state active, do not create a model-owned
            // baseline merely to write the value that already exists.
            if (!hasExtra && !hasBase && !_baseModelAlpha.ContainsKey(id))
            {
                return;
            }
            // On the first change, the model's current alpha is captured as its baseline, and the
            // effective alpha is combined with that baseline rather than replacing it.
            if (hasExtra || hasBase)
            {
                if (!_baseModelAlpha.TryGetValue(id, out var modelAlpha))
                {
                    modelAlpha = entity.Model.Modulate.A;
                    _baseModelAlpha[id] = modelAlpha;
                }

                var modulate = entity.Model.Modulate;
                modulate.A = TimelineMath.CombineOpacity(modelAlpha, effectiveAlpha);
                entity.Model.Modulate = modulate;
            }
            else if (_baseModelAlpha.Remove(id, out var modelAlpha))
            {
                // When both opacity states have ended, the captured baseline is written back and
                // forgotten.
                var modulate = entity.Model.Modulate;
                modulate.A = modelAlpha;
                entity.Model.Modulate = modulate;
            }
        }
    }

    /// <summary>
    /// X is the jitter offset plus the track's horizontal offset. Y is the stand height scaled by
    /// the sprite's Y scale, negated to lift it upward, plus the jitter offset. For example, height
    /// 10, scale 1.5 and jitter Y 2 give Y = -13.
    /// </summary>
    private Vector2 ComputeActorSpritePosition(int unit)
    {
        var horizontalState = _jitterState.TryGetValue(unit, out var state) ? state.Item2 : Vector2.Zero;
        var scale = _animations.TryGetValue(unit, out var drawing) && GodotObject.IsInstanceValid(drawing.Sprite)
            ? drawing.Sprite.Scale.Y
            : _spawnScales.GetValueOrDefault(unit, 1f);
        var height = (float)TimelineMath.CombineHeightOffset(_standHeights.GetValueOrDefault(unit), GetTrackHeightOffset(unit));
        var hiddenX = GetTrackHorizontalOffsetX(unit);
        return new Vector2(horizontalState.X + hiddenX, (-height * scale) + horizontalState.Y);
    }

    /// <summary>
    /// Sets the alpha on every status the unit owns and logs how many were changed, which is 0 when
    /// it has none.
    /// </summary>
    private void ApplyStatusOpacity(int unit, float alpha)
    {
        var count = 0;
        foreach (var ((owner, _), drawing) in _statuses)
        {
            if (owner != unit) continue;
            drawing.SetAlpha(alpha);
            count++;
        }
        GameLog.I($"[Timeline.STATUS_ALPHA] unit={unit} alpha={alpha:F8} count={count}");
    }

    private void ApplyHeight(int unit, float height)
    {
        // A zero height removes the entry, so lookups fall back to the default instead of storing
        // an explicit 0.
        if (height == 0f) _standHeights.Remove(unit);
        else _standHeights[unit] = height;
        // Only the animated sprite is repositioned immediately. Other sprites pick up the new
        // height when their position is next computed.
        if (_animations.TryGetValue(unit, out var drawing) && GodotObject.IsInstanceValid(drawing.Sprite)) drawing.Sprite.Position = ComputeActorSpritePosition(unit);
    }
}
