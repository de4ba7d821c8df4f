/*
 * Turns battle-timeline boundary events into client visuals: LingBao phase FX and badges,
 * force-move standing positions, flash afterimages and action fail tips. It also keeps each unit's
 * position, model offset and visibility in step with the arbitrator's render state.
 * HandleBoundaryEvent switches on the event kind and either spawns or releases tagged transient FX
 * sprites, shows or clears a badge, records or drops a settled standing position, or applies a
 * skill tip. SyncTrackUnitVisuals reads the arbitrator state for a unit, snaps the entity to the
 * ground position when an external planar track applies or has just ended, and then applies
 * offsets, visibility and opacity. Per-unit dictionaries and sets hold snapshots of native
 * visibility and model base positions, and several paths clear that state first when the bound
 * entity instance has changed. Transient FX live in one list that SampleTransientFx advances each
 * tick and prunes on expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using Lordemex.Client.Battle.Visual;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    private void HandleBoundaryEvent(BoundaryEvent ev)
    {
        // With no resolver the entity is null, so valid below is false and only the bookkeeping
        // branches take effect.
        var entity = _resolve != null ? _resolve(ev.Unit) : null;
        // The rebound check runs before the switch, so a rebound unit has its track state cleared
        // and the whole event is dropped, including kinds such as ForceMoveSettled that never
        // touch the entity.
        if (IsEntityRebound(ev.Unit, entity)) { ClearTrackUnitState(ev.Unit); return; }
        // valid gates only the visual spawns and UI ops; releases, badge clears and
        // standing-position bookkeeping still run for a missing or dying entity.
        bool valid = entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion();

        switch (ev.Kind)
        {
            case BoundaryEventKind.LingBaoPreStart:
                // Clears any LingYuan badge left over from an earlier cycle before the new pre
                // phase starts.
                ClearLingYuanBadge(ev.Unit);
                if (valid && !string.IsNullOrWhiteSpace(ev.AssetId))
                {
                    // The pre FX lasts 40 ticks from the event tick at the entity's current
                    // position. It carries the tag "lingbao_pre" so ShortAbortEnd, MainStart and
                    // End can release it early.
                    SpawnOptionalFx(ev.Unit, ev.AssetId!, entity!.Position,
                        startTick: ev.EventTick, endTick: ev.EventTick + 40.0, tag: "lingbao_pre");
                }
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PreStart tick={ev.EventTick:F1}");
                break;
            case BoundaryEventKind.LingBaoPreShortAbortEnd:
                ReleaseTransientFxByUnit(ev.Unit, "lingbao_pre");
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PreShortAbortEnd tick={ev.EventTick:F1}");
                break;
            case BoundaryEventKind.LingBaoMainStart:
                ReleaseTransientFxByUnit(ev.Unit, "lingbao_pre");
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=MainStart tick={ev.EventTick:F1}");
                break;
            case BoundaryEventKind.LingBaoPostStart:
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PostStart tick={ev.EventTick:F1}");
                break;
            case BoundaryEventKind.LingBaoResourceCommit:
                // A null or zero delta shows no badge, so the badge only ever reports a real gain
                // or loss.
                if (valid && ev.LingYuanDelta is { } lingDelta && lingDelta != 0)
                {
                    // Badge and fail-tip ops go through ResolveUiOpTick instead of using the
                    // raw event tick.
                    var badgeTick = ResolveUiOpTick(ev.EventTick);
                    // The "+#;-#;0" format always prints a sign. For example, a delta of 3 gives
                    // the suffix "+3" and a delta of -2 gives "-2".
                    var badgeOp = TimelineOp.Create(badgeTick, "role_badge", new RoleBadgeOpPayload
                    {
                        Unit = ev.Unit,
                        BadgeKey = "pan04_lingyuan",
                        Label = $"灵元{lingDelta:+#;-#;0}",
                        Slot = "top_right",
                        Visible = true
                    });
                    ApplyRoleBadgeOp(badgeOp);
                    // Recording the unit lets ClearLingYuanBadge skip the hide op for units
                    // that never got a badge.
                    _lingYuanBadgeUnits.Add(ev.Unit);
                    // Logs the raw event tick, not the resolved badge tick.
                    GameLog.I($"[Timeline.PAN04_LINGBAO_BADGE] unit={ev.Unit} delta={lingDelta} tick={ev.EventTick:F1}");
                }
                break;
            case BoundaryEventKind.LingBaoEnd:
                // End releases the pre FX as well, in case no MainStart or ShortAbortEnd came
                // first.
                ReleaseTransientFxByUnit(ev.Unit, "lingbao_pre");
                ClearLingYuanBadge(ev.Unit);
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=End tick={ev.EventTick:F1}");
                break;
            case BoundaryEventKind.FlashAfterimageSpawn:
                if (valid && ev.TargetPos is { } flashPos && !string.IsNullOrWhiteSpace(ev.AssetId))
                {
                    // The afterimage goes at the event's target position rather than the entity's,
                    // and it fades out over FlashAfterimageDurationTicks in
                    // SampleSingleTransientFx.
                    SpawnOptionalFx(ev.Unit, ev.AssetId!,
                        new Vector2((float)flashPos.X, (float)flashPos.Y),
                        ev.EventTick, ev.EventTick + FlashAfterimageDurationTicks, "flash_afterimage");
                }
                break;
            case BoundaryEventKind.ForceMoveSettled:
                if (ev.TargetPos is { } settledPos)
                    _settledStandingPos[ev.Unit] = new Vector2((float)settledPos.X, (float)settledPos.Y);
                GameLog.I($"[Timeline.PAN04_FORCE_MOVE_EVT] unit={ev.Unit} kind=Settled pos=({ev.TargetPos?.X:F1},{ev.TargetPos?.Y:F1})");
                break;
            case BoundaryEventKind.ForceMoveReturnedHome:
                _settledStandingPos.Remove(ev.Unit);
                GameLog.I($"[Timeline.PAN04_FORCE_MOVE_EVT] unit={ev.Unit} kind=ReturnedHome");
                break;
            case BoundaryEventKind.ActionFailTip:
                if (valid)
                {
                    var failTick = ResolveUiOpTick(ev.EventTick);
                    // The tip text is passed through TimelineMath before display, so
                    // ev.TipText may be null or empty here.
                    var failText = TimelineMath.ResolveActionFailTipText(ev.TipText);
                    // The fail tip is built by hand as a raw field dictionary with ordinal keys
                    // "unit" and "text", rather than through TimelineOp.Create.
                    var failOp = new TimelineOp
                    {
                        T = failTick,
                        Op = "skill_tip",
                        Fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
                        {
                            ["unit"] = JsonSerializer.SerializeToElement(ev.Unit),
                            ["text"] = JsonSerializer.SerializeToElement(failText)
                        }
                    };
                    // The resolved text is used both for display and for the log line, so the log
                    // shows what the player saw.
                    ApplySkillTip(failOp);
                    GameLog.I($"[Timeline.PAN04_ACTION_FAIL_TIP] unit={ev.Unit} tip='{failText}' tick={ev.EventTick:F1}");
                }
                break;
        }
    }

    private void SyncTrackUnitVisuals(int unitId)
    {
        var entity = _resolve != null ? _resolve(unitId) : null;
        // A missing, freed or queued-for-deletion entity means nothing can be drawn, so all track
        // state for the unit is dropped.
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        { ClearTrackUnitState(unitId); return; }
        if (IsEntityRebound(unitId, entity)) { ClearTrackUnitState(unitId); return; }

        // Without a recorded home, the entity's current position serves as the home passed to the
        // arbitrator.
        var home = _homes.TryGetValue(unitId, out var h)
            ? new PlanarPoint(h.X, h.Y) : new PlanarPoint(entity.Position.X, entity.Position.Y);
        var state = _arbitrator.GetRenderState(unitId, home);
        bool wasPlanar = _activePlanarUnits.Contains(unitId);
        // Only these three planar tracks move the entity's own ground position; other tracks act
        // through height and horizontal offsets alone.
        bool externalApplies = state.ActivePlanarTrack == PlanarTrackKind.Lingjiao
            || state.ActivePlanarTrack == PlanarTrackKind.Mebius3Rest
            || state.ActivePlanarTrack == PlanarTrackKind.Mebius3Post;
        // The wasPlanar case covers the first sync after a planar track ends, so the entity is
        // snapped once to the ground position the arbitrator reports before tracking stops.
        if (externalApplies || (wasPlanar && state.ActivePlanarTrack == PlanarTrackKind.None))
        {
            var groundPos = new Vector2((float)state.GroundPos.X, (float)state.GroundPos.Y);
            // A squared distance above 0.0001, about 0.01 px, is needed before the position,
            // ZIndex and attached FX depth are rewritten.
            if (entity.Position.DistanceSquaredTo(groundPos) > 0.0001f)
            {
                entity.Position = groundPos;
                // Depth sorting follows Y. For example, Y = 250.7 with ZBoost 3 gives ZIndex 253.
                entity.ZIndex = (int)groundPos.Y + entity.ZBoost;
                SyncAttachedFxDepth(entity);
            }
            if (state.ActivePlanarTrack == PlanarTrackKind.None)
                _activePlanarUnits.Remove(unitId);
        }

        ApplyTrackOffsetsToUnitVisual(unitId, entity);
        // The native visibility is snapshotted before the unit joins the hidden set, so
        // SyncTrackUnitVisibility can later restore what the model showed before the track hid it.
        if (state.IsHidden)
        {
            EnsureEntityBinding(unitId, entity);
            EnsureNativeVisibilitySnapshot(unitId, entity);
            _hiddenByPlanar.Add(unitId);
            SyncTrackUnitVisibility(unitId, entity);
        }
        else if (_hiddenByPlanar.Remove(unitId))
        {
            // Visibility is resynced only when the planar hide is actually lifted, not on every
            // unhidden sync.
            SyncTrackUnitVisibility(unitId, entity);
        }
        ApplyEffectiveActorOpacity(unitId);
        // A unit leaves the touched set only once nothing is left to restore: no arbitrator state,
        // no planar hide, no model offset and no saved base alpha.
        if (!state.HasAnyActiveState
            && !_hiddenByPlanar.Contains(unitId)
            && !_modelOffsetUnits.Contains(unitId)
            && !_baseModelAlpha.ContainsKey(unitId))
        {
            _touchedUnits.Remove(unitId);
        }
    }
    private void ApplyTrackOffsetsToUnitVisual(int unitId, BattleUnitEntity entity)
    {
        // When an animation sprite exists, the track offsets move the sprite, and
        // SyncEffectiveModelPosition then puts the model back at its base.
        if (_animations.TryGetValue(unitId, out var drawing)
            && GodotObject.IsInstanceValid(drawing.Sprite))
            drawing.Sprite.Position = ComputeActorSpritePosition(unitId);
        SyncEffectiveModelPosition(unitId, entity);
    }

    private void SyncEffectiveModelPosition(int unitId, BattleUnitEntity entity)
    {
        // A missing or dying model leaves offsets and base positions untouched.
        if (entity.Model == null || !GodotObject.IsInstanceValid(entity.Model)
            || entity.Model.IsQueuedForDeletion())
            return;

        // Item2 of the jitter entry is the offset added on top of the model base.
        bool hasJitter = _jitterState.TryGetValue(unitId, out var jitter);
        var jitterOffset = hasJitter ? jitter.Item2 : Vector2.Zero;
        // Both offsets come from a fresh arbitrator render state; values within 0.0001 of zero
        // count as no offset.
        double vOffset = GetTrackHeightOffset(unitId);
        double hOffset = GetTrackHorizontalOffsetX(unitId);
        bool needModelOffset = Math.Abs(vOffset) > 0.0001
            || Math.Abs(hOffset) > 0.0001;
        bool hasAnimSprite = _animations.ContainsKey(unitId);

        // Model offsets are applied only when there is no animation sprite; with a sprite,
        // ApplyTrackOffsetsToUnitVisual positions the sprite instead and the model is reset to its
        // base.
        if (needModelOffset && !hasAnimSprite)
        {
            // The base is captured once, preferring a base saved by the tint/pose/scale state, so repeated offsets
            // never accumulate on top of an already offset position.
            if (!_modelBasePositions.ContainsKey(unitId))
                _modelBasePositions[unitId] = _savedModelBases.TryGetValue(unitId, out var saved)
                    ? saved.Item1 : entity.Model.Position;
            _modelOffsetUnits.Add(unitId);
            var modelBase = _modelBasePositions[unitId];
            // A unit with no stand height uses 0, so only the track height offset applies.
            var baseStandH = _standHeights.GetValueOrDefault(unitId);
            float combinedH = (float)TimelineMath.CombineHeightOffset(baseStandH, vOffset);
            // Height is subtracted because Y grows downward in Godot 2D. For example, base
            // (100,200), jitter (1,0), hOffset 5 and combined height 30 give (106,170).
            entity.Model.Position = new Vector2(
                modelBase.X + jitterOffset.X + (float)hOffset,
                modelBase.Y + jitterOffset.Y - combinedH);
        }
        else
        {
            _modelOffsetUnits.Remove(unitId);
            // With no captured base, the model was never offset here and there is nothing to
            // restore.
            if (!_modelBasePositions.TryGetValue(unitId, out var modelBase))
                return;
            if (hasAnimSprite)
            {
                entity.Model.Position = modelBase;
                return;
            }
            if (hasJitter)
            {
                // The base is kept while jitter is active, because jitter keeps moving the model
                // relative to it.
                entity.Model.Position = modelBase + jitterOffset;
                return;
            }
            entity.Model.Position = modelBase;
            // The base is dropped only when no status jitter for this unit remains, so the next
            // offset captures a fresh base.
            if (!_statusJitters.Keys.Any(k => k.Item1 == unitId))
                _modelBasePositions.Remove(unitId);
        }
    }

    private void EnsureNativeVisibilitySnapshot(int unitId, BattleUnitEntity entity)
    {
        // Each snapshot is taken once and is kept until SyncTrackUnitVisibility removes it. A
        // model state from _modelStates is preferred over Model.Visible, which may already be
        // hidden by another effect.
        if (!_nativeModelVisible.ContainsKey(unitId))
        {
            _nativeModelVisible[unitId] = _modelStates.TryGetValue(unitId, out var modelState)
                ? modelState.Item2
                : entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && entity.Model.Visible;
        }
        if (!_nativeShadowVisible.ContainsKey(unitId))
        {
            bool shadowVisible;
            if (_shadows.TryGetValue(unitId, out var shadowState))
            {
                shadowVisible = shadowState.Item2;
            }
            else
            {
                // Without a timeline shadow entry, the snapshot falls back to a child node named
                // "Shadow" on the entity.
                var legacyShadow = entity.GetNodeOrNull<CanvasItem>("Shadow");
                shadowVisible = legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow) && legacyShadow.Visible;
            }
            _nativeShadowVisible[unitId] = shadowVisible;
        }
    }

    private bool GetRestoredBaseModelVisible(int unitId, BattleUnitEntity entity)
    {
        // If the unit is now bound to a different entity instance, its state is cleared first, so
        // a snapshot taken from the old entity is never returned.
        if (_boundEntityInstanceIds.TryGetValue(unitId, out var snapId)
            && snapId != entity.GetInstanceId())
            ClearTrackUnitState(unitId);
        // With no snapshot left, the model's live visibility is the answer, and a missing model
        // counts as not visible.
        return _nativeModelVisible.TryGetValue(unitId, out var visible)
            ? visible
            : entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && entity.Model.Visible;
    }
    private bool GetRestoredBaseShadowVisible(int unitId, BattleUnitEntity entity, CanvasItem? legacyShadow)
    {
        // Applies the same rebinding guard as for the model before reading the shadow snapshot.
        if (_boundEntityInstanceIds.TryGetValue(unitId, out var snapId)
            && snapId != entity.GetInstanceId())
            ClearTrackUnitState(unitId);
        return _nativeShadowVisible.TryGetValue(unitId, out var visible)
            ? visible
            : legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow) && legacyShadow.Visible;
    }
    private bool IsTrackUnitHidden(int unitId, BattleUnitEntity? entity = null)
    {
        // Called without an entity, the rebinding check is skipped and only the hide sets decide.
        if (entity != null)
        {
            // A freed or dying entity reports not hidden, so callers never try to hide it.
            if (!GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
                return false;
            if (_boundEntityInstanceIds.TryGetValue(unitId, out var bound)
                && bound != entity.GetInstanceId())
            {
                ClearTrackUnitState(unitId);
                return false;
            }
        }
        // A unit is hidden if either an external hide op or a planar track hides it; lifting one
        // source leaves the other in force.
        return _hiddenByExternalOp.Contains(unitId)
            || _hiddenByPlanar.Contains(unitId);
    }

    private void SyncTrackUnitVisibility(int unitId, BattleUnitEntity entity)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
            return;
        bool hidden = IsTrackUnitHidden(unitId, entity);
        bool hasAnimSprite = _animations.TryGetValue(unitId, out var drawMount)
            && GodotObject.IsInstanceValid(drawMount.Sprite);
        bool hasShadowSprite = _shadows.TryGetValue(unitId, out var shadowState)
            && GodotObject.IsInstanceValid(shadowState.Item3);
        var legacyShadow = entity.GetNodeOrNull<CanvasItem>("Shadow");
        bool hasLegacyShadow = legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow);
        // With an animation sprite, the sprite becomes the visible body: the model is kept hidden,
        // and the sprite shows only if the unit is not hidden and its desired flag, which defaults
        // to true, allows it.
        if (hasAnimSprite)
        {
            bool desired = _animSpriteDesiredVisible.GetValueOrDefault(unitId, true);
            drawMount.Sprite.Visible = !hidden && desired;
            if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model))
                entity.Model.Visible = false;
        }
        else if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model))
        {
            bool baseVisible = _nativeModelVisible.TryGetValue(unitId, out var v)
                ? v
                : entity.Model.Visible;
            entity.Model.Visible = !hidden && baseVisible;
        }

        // A timeline shadow sprite replaces the legacy "Shadow" node, which is kept hidden while
        // the sprite exists.
        if (hasShadowSprite)
        {
            bool desired = _timelineShadowDesiredVisible.GetValueOrDefault(unitId, true);
            shadowState.Item3.Visible = (!hidden) && desired;
            if (hasLegacyShadow)
                legacyShadow!.Visible = false;
        }
        else if (hasLegacyShadow)
        {
            bool baseVisible = _nativeShadowVisible.TryGetValue(unitId, out var v)
                ? v
                : legacyShadow!.Visible;
            bool animShadowSuppressed = hasAnimSprite && _animHiddenNativeShadowUnits.Contains(unitId);
            // The legacy shadow shows only if the unit is not hidden, its shadow is not separately
            // hidden, an animation sprite does not suppress it, and it was visible before.
            legacyShadow!.Visible = (!hidden) && (!_hiddenShadows.Contains(unitId)) && !animShadowSuppressed && baseVisible;
        }

        // Once the unit is shown with no animation sprite, the snapshots are dropped so the next
        // hide takes a fresh one. Shadow entries are kept while a timeline shadow sprite still
        // exists.
        if (!hidden && !hasAnimSprite)
        {
            _nativeModelVisible.Remove(unitId);
            _animSpriteDesiredVisible.Remove(unitId);
            _animHiddenNativeShadowUnits.Remove(unitId);
            if (!hasShadowSprite)
            {
                _nativeShadowVisible.Remove(unitId);
                _timelineShadowDesiredVisible.Remove(unitId);
            }
        }
    }

    /// <summary>
    /// Drops any running movement and position track for the unit and marks its position tail as
    /// suppressed, so only the planar track moves it.
    /// </summary>
    private void PreemptExternalMovementForTrack(int unitId)
    {
        _movements.Remove(unitId);
        _positionTracks.Remove(unitId);
        _suppressedPositionTailUnits.Add(unitId);
    }

    private void CancelPlanarTrackForExternalMove(int unitId)
    {
        // The suppression is lifted even when no planar track was active, so an external move can
        // always proceed.
        _suppressedPositionTailUnits.Remove(unitId);
        // If the arbitrator had no planar track to cancel, none of the visual cleanup below runs.
        if (!_arbitrator.CancelPlanarTrack(unitId))
            return;
        _activePlanarUnits.Remove(unitId);
        if (_resolve != null)
        {
            var entityAfterCancel = _resolve(unitId);
            if (entityAfterCancel != null && GodotObject.IsInstanceValid(entityAfterCancel)
                && !entityAfterCancel.IsQueuedForDeletion())
            {
                // Visibility is resynced only when the planar track was hiding the unit; offsets
                // are reapplied in every case so the model or sprite drops its track offset.
                if (_hiddenByPlanar.Remove(unitId))
                    SyncTrackUnitVisibility(unitId, entityAfterCancel);
                ApplyTrackOffsetsToUnitVisual(unitId, entityAfterCancel);
            }
            else
            {
                // When no live entity exists, only the bookkeeping is cleared, since there is
                // nothing to draw.
                _hiddenByPlanar.Remove(unitId);
                _modelOffsetUnits.Remove(unitId);
            }
        }
        else
        {
            _hiddenByPlanar.Remove(unitId);
            _modelOffsetUnits.Remove(unitId);
        }
        ApplyEffectiveActorOpacity(unitId);
        // Recomputed after the cancel so processing stays on while other tracks or FX remain.
        RefreshTrackPersistentFlag();
    }

    private void RecordExternalHideWarrior(int unitId, bool hidden, BattleUnitEntity? entity = null)
    {
        var entityForSnapshot = entity ?? (_resolve != null ? _resolve(unitId) : null);
        if (hidden)
        {
            // A hide is recorded only when the entity binding succeeds, so the snapshot and
            // rebinding checks always have an instance to compare; an unhide always goes through.
            if (!EnsureEntityBinding(unitId, entityForSnapshot)) return;
            EnsureNativeVisibilitySnapshot(unitId, entityForSnapshot!);
            _hiddenByExternalOp.Add(unitId);
        }
        else _hiddenByExternalOp.Remove(unitId);
    }

    private Vector2 GetEffectiveHomePosition(int unitId)
    {
        if (_resolve != null && IsEntityRebound(unitId, _resolve.Invoke(unitId)))
            ClearTrackUnitState(unitId);
        // Priority order is settled standing position, then immutable home, then home. The last
        // lookup uses the indexer and throws KeyNotFoundException when none are recorded.
        if (_settledStandingPos.TryGetValue(unitId, out var sp)) return sp;
        if (_immutableHomes.TryGetValue(unitId, out var imm)) return imm;
        return _homes[unitId];
    }

    private double GetTrackHeightOffset(int unitId)
        => _arbitrator.GetRenderState(unitId, default).HeightOffset;
    private float GetTrackHorizontalOffsetX(int unitId)
        => (float)_arbitrator.GetRenderState(unitId, default).HorizontalOffsetX;
    private float GetTrackOpacityMultiplier(int unitId)
        => _arbitrator.GetRenderState(unitId, default).OpacityMultiplier;

    private void SpawnOptionalFx(int unitId, string assetId, Vector2 worldPos, double startTick, double endTick, string tag)
    {
        // An FX spawn is optional: a blank asset, a missing parent, empty textures or an exception
        // all skip it without affecting the event that asked for it.
        if (string.IsNullOrWhiteSpace(assetId)) return;
        var parent = GetParent();
        if (parent == null || !GodotObject.IsInstanceValid(parent)) return;
        try
        {
            var entry = Images(assetId, true, 0, false);
            if (!entry.IsValid || entry.Textures == null || entry.Textures.Length == 0) return;
            var sprite = new Sprite2D
            {
                Name = $"Pan04Fx_{tag}_{unitId}",
                Centered = false,
                Position = worldPos,
                ZAsRelative = false,
                ZIndex = Math.Clamp((int)worldPos.Y + 20, -4096, 4096)
            };
            sprite.SetMeta("timeline_fx_id", assetId);
            parent.AddChild(sprite);
            // EndTick is at least one tick after StartTick, so even a zero-length request shows
            // one sampled frame before expiry.
            var fx = new TransientFx
            {
                Unit = unitId,
                Sprite = sprite,
                Images = entry,
                StartTick = startTick,
                EndTick = Math.Max(startTick + 1.0, endTick),
                Tag = tag
            };
            // Sampling once at the start tick assigns a texture right away, so the new sprite is
            // not drawn empty before the next tick.
            SampleSingleTransientFx(fx, startTick);
            _transientFx.Add(fx);
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.PAN04_FX_SKIP] unit={unitId} tag={tag} asset='{assetId}' err={ex.Message}");
        }
    }

    private void SampleTransientFx(double currentTick)
    {
        // Iterating backward lets RemoveAt drop entries without skipping the next one.
        for (int i = _transientFx.Count - 1; i >= 0; i--)
        {
            var fx = _transientFx[i];
            // Sprites freed elsewhere are only unlisted, not freed again.
            if (!GodotObject.IsInstanceValid(fx.Sprite) || fx.Sprite.IsQueuedForDeletion())
            { _transientFx.RemoveAt(i); continue; }
            // Expiry is inclusive: the sprite is freed on the first tick at or past EndTick.
            if (currentTick >= fx.EndTick)
            {
                fx.Sprite.QueueFree();
                _transientFx.RemoveAt(i);
                continue;
            }
            SampleSingleTransientFx(fx, currentTick);
        }
    }

    private static void SampleSingleTransientFx(TransientFx fx, double currentTick)
    {
        int frameCount = fx.Images.Textures.Length;
        if (frameCount <= 0) return;
        double elapsed = Math.Max(0.0, currentTick - fx.StartTick);
        // Frames loop over the elapsed time. For example, elapsed 7, FrameTick 2 and 3 frames give
        // floor(3.5) = 3, and 3 % 3 = 0; the clamp keeps the index within the texture array.
        int frame = (int)Math.Floor(elapsed / fx.FrameTick) % frameCount;
        frame = Math.Clamp(frame, 0, frameCount - 1);
        fx.Sprite.Texture = fx.Images.Textures[frame];
        var frameData = fx.Images.Frames[frame];
        // The frame data's X and Y are negated into the sprite offset, so each frame is shifted by
        // its own stored amount relative to the FX position.
        fx.Sprite.Offset = new Vector2(-frameData.X, -frameData.Y);
        if (fx.Tag == "flash_afterimage")
        {
            double span = Math.Max(1.0, fx.EndTick - fx.StartTick);
            // Afterimage alpha falls linearly from 0.75 to 0 over the FX span. For example, span
            // 20 and elapsed 5 give 0.75 × 0.75 = 0.5625.
            float alpha = (float)Math.Clamp(1.0 - elapsed / span, 0.0, 1.0) * 0.75f;
            var modulate = fx.Sprite.Modulate;
            modulate.A = alpha;
            fx.Sprite.Modulate = modulate;
        }
    }

    /// <summary>
    /// A null tag releases every FX of the unit; a tag releases only matching FX, compared
    /// ordinally.
    /// </summary>
    private void ReleaseTransientFxByUnit(int unitId, string? tag = null)
    {
        for (int i = _transientFx.Count - 1; i >= 0; i--)
        {
            var fx = _transientFx[i];
            if (fx.Unit != unitId) continue;
            if (tag != null && !string.Equals(fx.Tag, tag, StringComparison.Ordinal)) continue;
            if (GodotObject.IsInstanceValid(fx.Sprite) && !fx.Sprite.IsQueuedForDeletion())
                fx.Sprite.QueueFree();
            _transientFx.RemoveAt(i);
        }
    }

    private void ClearLingYuanBadge(int unitId)
    {
        // Remove both tests and clears membership, so units that never got a badge send no hide
        // op; the unit is unlisted even when the resolver is missing.
        if (!_lingYuanBadgeUnits.Remove(unitId)) return;
        if (_resolve == null) return;
        // The hide op uses tick 0 rather than a resolved UI tick.
        var clearOp = TimelineOp.Create(0, "role_badge", new RoleBadgeOpPayload
        {
            Unit = unitId,
            BadgeKey = "pan04_lingyuan",
            Visible = false
        });
        ApplyRoleBadgeOp(clearOp);
    }

    private void RefreshTrackPersistentFlag()
    {
        // The flag is set from active arbitrator state or live FX, and processing is switched on
        // when it is true; nothing here switches processing off.
        _trackHasPersistent = _arbitrator.HasAnyActiveState || _transientFx.Count > 0;
        if (_trackHasPersistent) SetProcess(true);
    }

    public HpFeedbackState FeedbackState => _hpFeedbackState;

    /// <summary>
    /// Each read goes through EnsureBossHpBarMount, which returns the mount to use.
    /// </summary>
    public BattleBossHpBarMount BossHpBarMount => EnsureBossHpBarMount();

    public void ApplyHpFeedbackVisualSnapshot(BattleVisualSnapshotDto snapshot, int tick = 0)
    {
        EnsureBossHpBarMount().ApplyVisualSnapshot(snapshot, tick);
        // The HP feedback persistence flag is synced after the snapshot is applied, so it reflects
        // the state the snapshot just set.
        SyncHpFeedbackPersistenceFlag();
    }
}
