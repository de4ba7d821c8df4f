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
    private void HandlePan04BoundaryEvent(Pan04BoundaryEvent ev)
    {
        // Rebinding is checked before anything else: if the unit id now resolves to a different
        // entity, every cached per-unit state belongs to the old instance, so it is dropped and
        // the event is ignored.
        var entity = _resolve != null ? _resolve(ev.Unit) : null;
        if (IsPan04EntityRebound(ev.Unit, entity)) { ClearPan04UnitState(ev.Unit); return; }
        bool valid = entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion();

        switch (ev.Kind)
        {
            case Pan04BoundaryEventKind.LingBaoPreStart:
                ClearPan04LingYuanBadge(ev.Unit);
                if (valid && !string.IsNullOrWhiteSpace(ev.AssetId))
                {
                    // The pre-phase effect lasts 40 ticks unless a later ShortAbortEnd, MainStart
                    // or End releases it by its "lingbao_pre" tag first.
                    SpawnPan04OptionalFx(ev.Unit, ev.AssetId!, entity!.Position,
                        startTick: ev.EventTick, endTick: ev.EventTick + 40.0, tag: "lingbao_pre");
                }
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PreStart tick={ev.EventTick:F1}");
                break;
            case Pan04BoundaryEventKind.LingBaoPreShortAbortEnd:
                ReleasePan04TransientFxByUnit(ev.Unit, "lingbao_pre");
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PreShortAbortEnd tick={ev.EventTick:F1}");
                break;
            case Pan04BoundaryEventKind.LingBaoMainStart:
                ReleasePan04TransientFxByUnit(ev.Unit, "lingbao_pre");
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=MainStart tick={ev.EventTick:F1}");
                break;
            case Pan04BoundaryEventKind.LingBaoPostStart:
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=PostStart tick={ev.EventTick:F1}");
                break;
            case Pan04BoundaryEventKind.LingBaoResourceCommit:
                // A zero or missing delta shows no badge, so the badge set only gains units whose
                // badge op was actually applied.
                if (valid && ev.LingYuanDelta is { } lingDelta && lingDelta != 0)
                {
                    // Badge and fail-tip ops go through ResolvePan04UiOpTick instead of using the
                    // raw event tick.
                    var badgeTick = ResolvePan04UiOpTick(ev.EventTick);
                    var badgeOp = TimelineOp.Create(badgeTick, "role_badge", new RoleBadgeOpPayload
                    {
                        Unit = ev.Unit,
                        BadgeKey = "pan04_lingyuan",
                        Label = $"灵元{lingDelta:+#;-#;0}",
                        Slot = "top_right",
                        Visible = true
                    });
                    ApplyRoleBadgeOp(badgeOp);
                    // Recording the unit lets ClearPan04LingYuanBadge skip the hide op for units
                    // that never got a badge.
                    _pan04LingYuanBadgeUnits.Add(ev.Unit);
                    GameLog.I($"[Timeline.PAN04_LINGBAO_BADGE] unit={ev.Unit} delta={lingDelta} tick={ev.EventTick:F1}");
                }
                break;
            case Pan04BoundaryEventKind.LingBaoEnd:
                ReleasePan04TransientFxByUnit(ev.Unit, "lingbao_pre");
                ClearPan04LingYuanBadge(ev.Unit);
                GameLog.I($"[Timeline.PAN04_LINGBAO_EVT] unit={ev.Unit} kind=End tick={ev.EventTick:F1}");
                break;
            case Pan04BoundaryEventKind.FlashAfterimageSpawn:
                if (valid && ev.TargetPos is { } flashPos && !string.IsNullOrWhiteSpace(ev.AssetId))
                {
                    SpawnPan04OptionalFx(ev.Unit, ev.AssetId!,
                        new Vector2((float)flashPos.X, (float)flashPos.Y),
                        ev.EventTick, ev.EventTick + Pan04FlashAfterimageDurationTicks, "flash_afterimage");
                }
                break;
            case Pan04BoundaryEventKind.ForceMoveSettled:
                // A settled position replaces the home returned by GetEffectiveHomePosition until
                // ForceMoveReturnedHome removes it; an event without a position leaves any earlier
                // settled position in place.
                if (ev.TargetPos is { } settledPos)
                    _pan04SettledStandingPos[ev.Unit] = new Vector2((float)settledPos.X, (float)settledPos.Y);
                GameLog.I($"[Timeline.PAN04_FORCE_MOVE_EVT] unit={ev.Unit} kind=Settled pos=({ev.TargetPos?.X:F1},{ev.TargetPos?.Y:F1})");
                break;
            case Pan04BoundaryEventKind.ForceMoveReturnedHome:
                _pan04SettledStandingPos.Remove(ev.Unit);
                GameLog.I($"[Timeline.PAN04_FORCE_MOVE_EVT] unit={ev.Unit} kind=ReturnedHome");
                break;
            case Pan04BoundaryEventKind.ActionFailTip:
                if (valid)
                {
                    var failTick = ResolvePan04UiOpTick(ev.EventTick);
                    // The tip text is passed through Pan04TimelineMath before display, so
                    // ev.TipText may be null or empty here.
                    var failText = Pan04TimelineMath.ResolveActionFailTipText(ev.TipText);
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
                    ApplySkillTip(failOp);
                    GameLog.I($"[Timeline.PAN04_ACTION_FAIL_TIP] unit={ev.Unit} tip='{failText}' tick={ev.EventTick:F1}");
                }
                break;
        }
    }

    private void SyncPan04UnitVisuals(int unitId)
    {
        var entity = _resolve != null ? _resolve(unitId) : null;
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        { ClearPan04UnitState(unitId); return; }
        if (IsPan04EntityRebound(unitId, entity)) { ClearPan04UnitState(unitId); return; }

        // Falls back to the current position when no home is recorded, which makes the
        // arbitrator's ground position equal to where the unit already stands.
        var home = _homes.TryGetValue(unitId, out var h)
            ? new Pan04Point(h.X, h.Y) : new Pan04Point(entity.Position.X, entity.Position.Y);
        var state = _pan04Arbitrator.GetRenderState(unitId, home);
        bool wasPlanar = _pan04ActivePlanarUnits.Contains(unitId);
        // Only these tracks write the entity position directly. A unit that was planar and whose
        // track just ended to None gets one last snap to ground, and only then leaves the active
        // planar set.
        bool externalApplies = state.ActivePlanarTrack == Pan04PlanarTrackKind.Lingjiao
            || state.ActivePlanarTrack == Pan04PlanarTrackKind.Mebius3Rest
            || state.ActivePlanarTrack == Pan04PlanarTrackKind.Mebius3Post;
        if (externalApplies || (wasPlanar && state.ActivePlanarTrack == Pan04PlanarTrackKind.None))
        {
            var groundPos = new Vector2((float)state.GroundPos.X, (float)state.GroundPos.Y);
            // The tolerance avoids rewriting position, ZIndex and attached fx depth every frame
            // when nothing moved.
            if (entity.Position.DistanceSquaredTo(groundPos) > 0.0001f)
            {
                entity.Position = groundPos;
                // ZIndex follows ground Y plus the entity's boost, so draw order keeps tracking
                // depth after the snap.
                entity.ZIndex = (int)groundPos.Y + entity.ZBoost;
                SyncAttachedFxDepth(entity);
            }
            if (state.ActivePlanarTrack == Pan04PlanarTrackKind.None)
                _pan04ActivePlanarUnits.Remove(unitId);
        }

        ApplyPan04OffsetsToUnitVisual(unitId, entity);
        if (state.IsHidden)
        {
            EnsurePan04EntityBinding(unitId, entity);
            // The native visibility is snapshotted before the unit is first hidden, so unhiding
            // can restore what was visible rather than forcing it visible.
            EnsurePan04NativeVisibilitySnapshot(unitId, entity);
            _pan04HiddenByPlanar.Add(unitId);
            SyncPan04UnitVisibility(unitId, entity);
        }
        else if (_pan04HiddenByPlanar.Remove(unitId))
        {
            SyncPan04UnitVisibility(unitId, entity);
        }
        ApplyEffectiveActorOpacity(unitId);
        // The unit stays in the touched set while any planar hide, model offset or saved base
        // alpha is still pending restoration.
        if (!state.HasAnyActiveState
            && !_pan04HiddenByPlanar.Contains(unitId)
            && !_pan04ModelOffsetUnits.Contains(unitId)
            && !_pan04BaseModelAlpha.ContainsKey(unitId))
        {
            _pan04TouchedUnits.Remove(unitId);
        }
    }
    private void ApplyPan04OffsetsToUnitVisual(int unitId, BattleUnitEntity entity)
    {
        if (_animations.TryGetValue(unitId, out var drawing)
            && GodotObject.IsInstanceValid(drawing.Sprite))
            drawing.Sprite.Position = ComputeActorSpritePosition(unitId);
        SyncEffectiveModelPosition(unitId, entity);
    }

    private void SyncEffectiveModelPosition(int unitId, BattleUnitEntity entity)
    {
        if (entity.Model == null || !GodotObject.IsInstanceValid(entity.Model)
            || entity.Model.IsQueuedForDeletion())
            return;

        bool hasJitter = _jitterState.TryGetValue(unitId, out var jitter);
        var jitterOffset = hasJitter ? jitter.Item2 : Vector2.Zero;
        double vOffset = GetPan04HeightOffset(unitId);
        double hOffset = GetPan04HorizontalOffsetX(unitId);
        // Offsets under 0.0001 count as zero so the model base can be released when effects end.
        bool needModelOffset = Math.Abs(vOffset) > 0.0001
            || Math.Abs(hOffset) > 0.0001;
        bool hasAnimSprite = _animations.ContainsKey(unitId);

        // Model offsets are applied only when there is no animation sprite; with a sprite,
        // ApplyPan04OffsetsToUnitVisual positions the sprite instead and the model is reset to its
        // base.
        if (needModelOffset && !hasAnimSprite)
        {
            // The base is captured once, preferring a base saved under Pan02, so repeated offsets
            // never accumulate on top of an already offset position.
            if (!_modelBasePositions.ContainsKey(unitId))
                _modelBasePositions[unitId] = _pan02SavedModelBases.TryGetValue(unitId, out var saved)
                    ? saved.Item1 : entity.Model.Position;
            _pan04ModelOffsetUnits.Add(unitId);
            var modelBase = _modelBasePositions[unitId];
            var baseStandH = _standHeights.GetValueOrDefault(unitId);
            float combinedH = (float)Pan04TimelineMath.CombineHeightOffset(baseStandH, vOffset);
            // Example: base Y 100 with stand height 10 and height offset 5 gives a Y of about 85
            // if CombineHeightOffset adds them, since screen Y grows downward and height is
            // subtracted.
            entity.Model.Position = new Vector2(
                modelBase.X + jitterOffset.X + (float)hOffset,
                modelBase.Y + jitterOffset.Y - combinedH);
        }
        else
        {
            _pan04ModelOffsetUnits.Remove(unitId);
            if (!_modelBasePositions.TryGetValue(unitId, out var modelBase))
                return;
            if (hasAnimSprite)
            {
                entity.Model.Position = modelBase;
                return;
            }
            if (hasJitter)
            {
                entity.Model.Position = modelBase + jitterOffset;
                return;
            }
            entity.Model.Position = modelBase;
            // The base is kept while any status jitter for this unit still needs it as an anchor.
            if (!_statusJitters.Keys.Any(k => k.Item1 == unitId))
                _modelBasePositions.Remove(unitId);
        }
    }

    private void EnsurePan04NativeVisibilitySnapshot(int unitId, BattleUnitEntity entity)
    {
        // Only the first snapshot is kept, so a unit that is hidden again still restores its
        // visibility from before the first hide.
        if (!_pan04NativeModelVisible.ContainsKey(unitId))
        {
            _pan04NativeModelVisible[unitId] = _modelStates.TryGetValue(unitId, out var modelState)
                ? modelState.Item2
                : entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && entity.Model.Visible;
        }
        if (!_pan04NativeShadowVisible.ContainsKey(unitId))
        {
            bool shadowVisible;
            if (_shadows.TryGetValue(unitId, out var shadowState))
            {
                shadowVisible = shadowState.Item2;
            }
            else
            {
                // Entities without a timeline shadow sprite fall back to a child node named
                // "Shadow".
                var legacyShadow = entity.GetNodeOrNull<CanvasItem>("Shadow");
                shadowVisible = legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow) && legacyShadow.Visible;
            }
            _pan04NativeShadowVisible[unitId] = shadowVisible;
        }
    }

    private bool GetPan04RestoredBaseModelVisible(int unitId, BattleUnitEntity entity)
    {
        // A snapshot taken for a different entity instance is discarded before being read, so a
        // rebound unit never inherits stale visibility.
        if (_pan04BoundEntityInstanceIds.TryGetValue(unitId, out var snapId)
            && snapId != entity.GetInstanceId())
            ClearPan04UnitState(unitId);
        return _pan04NativeModelVisible.TryGetValue(unitId, out var visible)
            ? visible
            : entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && entity.Model.Visible;
    }
    private bool GetPan04RestoredBaseShadowVisible(int unitId, BattleUnitEntity entity, CanvasItem? legacyShadow)
    {
        if (_pan04BoundEntityInstanceIds.TryGetValue(unitId, out var snapId)
            && snapId != entity.GetInstanceId())
            ClearPan04UnitState(unitId);
        return _pan04NativeShadowVisible.TryGetValue(unitId, out var visible)
            ? visible
            : legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow) && legacyShadow.Visible;
    }
    private bool IsPan04UnitHidden(int unitId, BattleUnitEntity? entity = null)
    {
        if (entity != null)
        {
            // A freed or dying entity reports not hidden, so callers do not act on it.
            if (!GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
                return false;
            if (_pan04BoundEntityInstanceIds.TryGetValue(unitId, out var bound)
                && bound != entity.GetInstanceId())
            {
                ClearPan04UnitState(unitId);
                return false;
            }
        }
        return _pan04HiddenByExternalOp.Contains(unitId)
            || _pan04HiddenByPlanar.Contains(unitId);
    }

    private void SyncPan04UnitVisibility(int unitId, BattleUnitEntity entity)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
            return;
        bool hidden = IsPan04UnitHidden(unitId, entity);
        bool hasAnimSprite = _animations.TryGetValue(unitId, out var drawMount)
            && GodotObject.IsInstanceValid(drawMount.Sprite);
        bool hasShadowSprite = _shadows.TryGetValue(unitId, out var shadowState)
            && GodotObject.IsInstanceValid(shadowState.Item3);
        var legacyShadow = entity.GetNodeOrNull<CanvasItem>("Shadow");
        bool hasLegacyShadow = legacyShadow != null && GodotObject.IsInstanceValid(legacyShadow);
        if (hasAnimSprite)
        {
            bool desired = _pan04AnimSpriteDesiredVisible.GetValueOrDefault(unitId, true);
            drawMount.Sprite.Visible = !hidden && desired;
            // With an animation sprite present the native model is always hidden, so that the two
            // never draw at the same time.
            if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model))
                entity.Model.Visible = false;
        }
        else if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model))
        {
            bool baseVisible = _pan04NativeModelVisible.TryGetValue(unitId, out var v)
                ? v
                : entity.Model.Visible;
            entity.Model.Visible = !hidden && baseVisible;
        }

        if (hasShadowSprite)
        {
            bool desired = _pan04TimelineShadowDesiredVisible.GetValueOrDefault(unitId, true);
            // The timeline shadow sprite takes over and the legacy shadow is hidden so they never
            // draw at once.
            shadowState.Item3.Visible = (!hidden) && desired;
            if (hasLegacyShadow)
                legacyShadow!.Visible = false;
        }
        else if (hasLegacyShadow)
        {
            bool baseVisible = _pan04NativeShadowVisible.TryGetValue(unitId, out var v)
                ? v
                : legacyShadow!.Visible;
            bool animShadowSuppressed = hasAnimSprite && _pan04AnimHiddenNativeShadowUnits.Contains(unitId);
            legacyShadow!.Visible = (!hidden) && (!_hiddenShadows.Contains(unitId)) && !animShadowSuppressed && baseVisible;
        }

        // Once the unit is visible and uses its native model, the snapshots have done their job
        // and are cleared so the next hide takes a fresh one. Shadow snapshots stay while a
        // timeline shadow sprite exists.
        if (!hidden && !hasAnimSprite)
        {
            _pan04NativeModelVisible.Remove(unitId);
            _pan04AnimSpriteDesiredVisible.Remove(unitId);
            _pan04AnimHiddenNativeShadowUnits.Remove(unitId);
            if (!hasShadowSprite)
            {
                _pan04NativeShadowVisible.Remove(unitId);
                _pan04TimelineShadowDesiredVisible.Remove(unitId);
            }
        }
    }

    private void PreemptExternalMovementForPan04(int unitId)
    {
        // Pending external movement is dropped and the unit is marked so the position tail of that
        // movement is not applied over the planar track.
        _movements.Remove(unitId);
        _positionTracks.Remove(unitId);
        _pan04SuppressedPositionTailUnits.Add(unitId);
    }

    private void CancelPan04PlanarTrackForExternalMove(int unitId)
    {
        _pan04SuppressedPositionTailUnits.Remove(unitId);
        // If the arbitrator had no planar track to cancel there is nothing to undo, but the
        // suppression mark is still cleared above.
        if (!_pan04Arbitrator.CancelPlanarTrack(unitId))
            return;
        _pan04ActivePlanarUnits.Remove(unitId);
        if (_resolve != null)
        {
            var entityAfterCancel = _resolve(unitId);
            if (entityAfterCancel != null && GodotObject.IsInstanceValid(entityAfterCancel)
                && !entityAfterCancel.IsQueuedForDeletion())
            {
                if (_pan04HiddenByPlanar.Remove(unitId))
                    SyncPan04UnitVisibility(unitId, entityAfterCancel);
                ApplyPan04OffsetsToUnitVisual(unitId, entityAfterCancel);
            }
            else
            {
                _pan04HiddenByPlanar.Remove(unitId);
                _pan04ModelOffsetUnits.Remove(unitId);
            }
        }
        else
        {
            _pan04HiddenByPlanar.Remove(unitId);
            _pan04ModelOffsetUnits.Remove(unitId);
        }
        ApplyEffectiveActorOpacity(unitId);
        RefreshPan04PersistentFlag();
    }

    private void RecordPan04ExternalHideWarrior(int unitId, bool hidden, BattleUnitEntity? entity = null)
    {
        var entityForSnapshot = entity ?? (_resolve != null ? _resolve(unitId) : null);
        if (hidden)
        {
            // Hiding is not recorded unless the entity can be bound, so every hidden unit has a
            // snapshot to restore from.
            if (!EnsurePan04EntityBinding(unitId, entityForSnapshot)) return;
            EnsurePan04NativeVisibilitySnapshot(unitId, entityForSnapshot!);
            _pan04HiddenByExternalOp.Add(unitId);
        }
        else _pan04HiddenByExternalOp.Remove(unitId);
    }

    private Vector2 GetEffectiveHomePosition(int unitId)
    {
        if (_resolve != null && IsPan04EntityRebound(unitId, _resolve.Invoke(unitId)))
            ClearPan04UnitState(unitId);
        if (_pan04SettledStandingPos.TryGetValue(unitId, out var sp)) return sp;
        if (_pan04ImmutableHomes.TryGetValue(unitId, out var imm)) return imm;
        // Throws if the unit has no settled, immutable or recorded home.
        return _homes[unitId];
    }

    /// <summary>
    /// A default home is passed because only the offsets and opacity are read, not the ground
    /// position.
    /// </summary>
    private double GetPan04HeightOffset(int unitId)
        => _pan04Arbitrator.GetRenderState(unitId, default).HeightOffset;
    private float GetPan04HorizontalOffsetX(int unitId)
        => (float)_pan04Arbitrator.GetRenderState(unitId, default).HorizontalOffsetX;
    private float GetPan04OpacityMultiplier(int unitId)
        => _pan04Arbitrator.GetRenderState(unitId, default).OpacityMultiplier;

    private void SpawnPan04OptionalFx(int unitId, string assetId, Vector2 worldPos, double startTick, double endTick, string tag)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return;
        var parent = GetParent();
        if (parent == null || !GodotObject.IsInstanceValid(parent)) return;
        try
        {
            var entry = Images(assetId, true, 0, false);
            // A missing or empty asset is skipped silently; any other failure is logged and the fx
            // dropped, so optional effects never break playback.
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
            var fx = new Pan04TransientFx
            {
                Unit = unitId,
                Sprite = sprite,
                Images = entry,
                StartTick = startTick,
                EndTick = Math.Max(startTick + 1.0, endTick),
                Tag = tag
            };
            SampleSinglePan04Fx(fx, startTick);
            _pan04TransientFx.Add(fx);
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.PAN04_FX_SKIP] unit={unitId} tag={tag} asset='{assetId}' err={ex.Message}");
        }
    }

    private void SamplePan04TransientFx(double currentTick)
    {
        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i = _pan04TransientFx.Count - 1; i >= 0; i--)
        {
            var fx = _pan04TransientFx[i];
            if (!GodotObject.IsInstanceValid(fx.Sprite) || fx.Sprite.IsQueuedForDeletion())
            { _pan04TransientFx.RemoveAt(i); continue; }
            if (currentTick >= fx.EndTick)
            {
                fx.Sprite.QueueFree();
                _pan04TransientFx.RemoveAt(i);
                continue;
            }
            SampleSinglePan04Fx(fx, currentTick);
        }
    }

    private static void SampleSinglePan04Fx(Pan04TransientFx fx, double currentTick)
    {
        int frameCount = fx.Images.Textures.Length;
        if (frameCount <= 0) return;
        double elapsed = Math.Max(0.0, currentTick - fx.StartTick);
        // The frame index wraps, so an effect longer than its animation loops.
        int frame = (int)Math.Floor(elapsed / fx.FrameTick) % frameCount;
        frame = Math.Clamp(frame, 0, frameCount - 1);
        fx.Sprite.Texture = fx.Images.Textures[frame];
        var frameData = fx.Images.Frames[frame];
        fx.Sprite.Offset = new Vector2(-frameData.X, -frameData.Y);
        if (fx.Tag == "flash_afterimage")
        {
            double span = Math.Max(1.0, fx.EndTick - fx.StartTick);
            // The afterimage fades linearly from 0.75 alpha to zero; halfway through its span
            // alpha is 0.375.
            float alpha = (float)Math.Clamp(1.0 - elapsed / span, 0.0, 1.0) * 0.75f;
            var modulate = fx.Sprite.Modulate;
            modulate.A = alpha;
            fx.Sprite.Modulate = modulate;
        }
    }

    private void ReleasePan04TransientFxByUnit(int unitId, string? tag = null)
    {
        for (int i = _pan04TransientFx.Count - 1; i >= 0; i--)
        {
            var fx = _pan04TransientFx[i];
            if (fx.Unit != unitId) continue;
            if (tag != null && !string.Equals(fx.Tag, tag, StringComparison.Ordinal)) continue;
            if (GodotObject.IsInstanceValid(fx.Sprite) && !fx.Sprite.IsQueuedForDeletion())
                fx.Sprite.QueueFree();
            _pan04TransientFx.RemoveAt(i);
        }
    }

    private void ClearPan04LingYuanBadge(int unitId)
    {
        if (!_pan04LingYuanBadgeUnits.Remove(unitId)) return;
        if (_resolve == null) return;
        // Tick 0 is used for the hide op. The unit was already removed from the set, so a second
        // clear is a no-op.
        var clearOp = TimelineOp.Create(0, "role_badge", new RoleBadgeOpPayload
        {
            Unit = unitId,
            BadgeKey = "pan04_lingyuan",
            Visible = false
        });
        ApplyRoleBadgeOp(clearOp);
    }

    private void RefreshPan04PersistentFlag()
    {
        _pan04HasPersistent = _pan04Arbitrator.HasAnyActiveState || _pan04TransientFx.Count > 0;
        // Processing is only switched on here, never off; while an arbitrator state or transient
        // fx remains, per-frame sampling keeps running.
        if (_pan04HasPersistent) SetProcess(true);
    }

    public Pan06HpFeedbackState Pan06FeedbackState => _pan06State;

    public BattleBossHpBarMount Pan06BossHpBarMount => EnsurePan06BossHpBarMount();

    public void ApplyPan06VisualSnapshot(BattleVisualSnapshotDto snapshot, int tick = 0)
    {
        EnsurePan06BossHpBarMount().ApplyVisualSnapshot(snapshot, tick);
        SyncPan06PersistenceFlag();
    }
}
