/*
 * Runs client-side battle visuals that sit beside the timeline: per-character SP-name bounce text,
 * cast-notice placement, and reconciling local status, death, revive and leave-field visuals with
 * authoritative state. SpawnSpNameBounce creates one node per character and records it in
 * _spBounceChars. UpdateSpBounceChars then moves those nodes with the current clock and frees them
 * when their life ends. SyncAuthoritativeStatuses collects the unit's status ids and calls
 * RemoveStatus, which in turn calls ClearStatusPrograms. The death, revive and leave-field paths
 * share the same unit-keyed dictionaries, and most of them end by turning processing off when no
 * completion is pending and no persistent visuals remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Lays the name out as one rich-text node per UTF-16 character, spaced 16 px apart and shifted
    /// left by the full lineWidth (8 px per character). For "ABC", lineWidth is 24, so the x
    /// offsets from the anchor are -24, -8 and +8, and the waits are 0, 4 and 8 ticks.
    /// </summary>
    private void SpawnSpNameBounce(
        BattleUnitEntity actor,
        string spName,
        TimelineOp op)
    {
        var channel = DamageFloatDisplay.GetOrCreateFloatLayer(actor);
        // With no float layer, nothing is created and processing is not turned on.
        if (channel == null)
        {
            return;
        }

        var font = OfficialSongFont();
        var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(actor);
        const float height = 30f;
        const int staggerTicks = 4;
        const int stepTicks = 10;
        const float charStep = 16f;
        // Every character rests 30 px above the unit's screen anchor, and the bounce height is the
        // same 30 px.
        float baseY = anchor.Y - height;
        int segmentCount = spName.Length;
        float lineWidth = segmentCount * 8f;
        // The op's life_ticks value is used only when it is a positive JSON number, otherwise 66.
        // GetInt32 throws if the number does not fit an Int32.
        int lifeTicks = op.Fields.TryGetValue("life_ticks", out var lifeEl)
            && lifeEl.ValueKind == JsonValueKind.Number
            && lifeEl.GetInt32() > 0
                ? lifeEl.GetInt32()
                : 66;
        // Once playback has started, the start time comes from the op's tick, so late spawns stay
        // in step with the timeline. Before that, the current clock is used.
        ulong startedUsec = _started > 0
            ? TickToTimeUsec(op.T)
            : Time.GetTicksUsec();

        for (int pos = 0; pos < segmentCount; pos++)
        {
            string ch = spName.Substring(pos, 1);
            float baseX = anchor.X + pos * charStep - lineWidth;
            int waitRem = pos * staggerTicks;
            var display = OfficialSkinPresets.InstantiateKit<global::DORSAREN.UI.OfficialKit.OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                $"SpBounceChar_{pos}");
            // An absolute z of 1015 keeps the text above units whatever its parent's z is, because
            // ZAsRelative is off.
            display.ZIndex = 1015;
            display.ZAsRelative = false;
            display.SingleLine = true;
            display.AutoWidth = true;
            display.FontSize = 16;
            display.FontPath = OfficialNoticeFontPath();
            display.DefaultColorRgb = 0xff00ff;
            display.EdgeColorRgb = 0x2a002a;
            display.EdgeLen = 1;
            display.MouseFilter = Control.MouseFilterEnum.Ignore;
            display.Interactive = false;
            display.ContentText = ch;
            channel.AddChild(display);
            // Display can be null. In that case only ContentText carries the character and the
            // font is not set.
            if (display.Display != null)
            {
                display.Display.SetFont(font);
                display.Display.SetText(ch);
            }

            display.Position = OfficialSkinPresets.Vec(MathF.Round(baseX), MathF.Round(baseY));
            // The unrounded base position and timing are stored so UpdateSpBounceChars can
            // recompute each frame's offset without drift.
            _spBounceChars.Add(
                new SpBounceChar(
                    display,
                    baseX,
                    baseY,
                    waitRem,
                    stepTicks,
                    height,
                    lifeTicks,
                    startedUsec));
        }

        // Turns on Godot's per-frame processing for this node so the stored characters can be
        // animated.
        SetProcess(true);
        GameLog.I(
            $"[Timeline.SP_NAME_BOUNCE] tick={op.T} unit={actor.UnitNumber} "
            + $"sp='{spName}' chars={segmentCount} anchor={anchor} life={lifeTicks}");
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries. Elapsed time is converted to
    /// ticks at 60 per second and scaled by the speed multiplier. Example: 0.5 s at multiplier 2
    /// gives 60 ticks, so a 66-tick life ends after 0.55 s.
    /// </summary>
    private void UpdateSpBounceChars(ulong nowUsec)
    {
        if (_spBounceChars.Count == 0)
        {
            return;
        }

        // The 0.01 floor stops a zero or negative multiplier from freezing time or running it
        // backwards.
        float sm = MathF.Max(0.01f, SpeedMultiplier);
        for (int i = _spBounceChars.Count - 1; i >= 0; i--)
        {
            var ch = _spBounceChars[i];
            // Drops entries whose node was freed or queued elsewhere, without freeing it again.
            if (!GodotObject.IsInstanceValid(ch.Node) || ch.Node.IsQueuedForDeletion())
            {
                _spBounceChars.RemoveAt(i);
                continue;
            }

            // If the start time is still ahead of now, as can happen with a tick-derived start,
            // elapsed is 0 and the character waits at its base position.
            double elapsed = (nowUsec > ch.StartedUsec ? nowUsec - ch.StartedUsec : 0UL)
                / 1_000_000.0 * 60.0 * sm;
            if (elapsed >= ch.LifeTicks)
            {
                ch.Node.QueueFree();
                _spBounceChars.RemoveAt(i);
                continue;
            }

            // The vertical offset comes from EvaluateUpDownMotion using this character's wait,
            // step and height. X is only re-rounded.
            float dy = OfficialBattleSkillTip.EvaluateUpDownMotion(
                elapsed,
                ch.WaitTicks,
                ch.StepTicks,
                ch.HeightPx);
            var y = MathF.Round(ch.BaseY + dy);
            ch.Node.Position = OfficialSkinPresets.Vec(MathF.Round(ch.BaseX), y);
        }
    }

    /// <summary>
    /// Outside the battle scene the raw Y is returned unchanged. Inside, Y is capped at the maximum
    /// from ComputeCastNoticeMaxY. The height used for that is the given viewport height if it
    /// exceeds 100, else GAME_H if positive, else 960. Example: rawY 900 with a cap of 850 returns
    /// 850.
    /// </summary>
    internal static float ResolveCastNoticeAnchorY(
        float rawY,
        float noticeHeight,
        bool inBattleScene,
        float viewportHeight = 0f)
    {
        if (!inBattleScene)
        {
            return rawY;
        }

        float epsilon = Lordemex.Client.Battle.UI.OfficialBattleActionBar.ComputeCastNoticeMaxY(
            viewportHeight > 100f
                ? viewportHeight
                : UIManager.GAME_H > 0 ? UIManager.GAME_H : 960f,
            noticeHeight);
        return Math.Min(rawY, epsilon);
    }

    private void PlaceCastNotice(global::DORSAREN.UI.OfficialKit.OfficialRichText notice)
    {
        // Prefers the rendered content size. Height falls back to the control's size, and then to
        // 16 when that is 1 px or less.
        float width = notice.Display?.ContentWidth ?? notice.Size.X;
        float height = notice.Display?.ContentHeight
            ?? (notice.Size.Y > 1f ? notice.Size.Y : 16f);
        bool inBattleScene = BattleScene.Instance != null
            && GodotObject.IsInstanceValid(BattleScene.Instance);
        float viewportHeight = notice.GetViewportRect().Size.Y;
        // A viewport height of 100 or less is not trusted, so the visible rect is tried next. If
        // that is also small, ResolveCastNoticeAnchorY applies its own fallback.
        if (viewportHeight <= 100f)
        {
            viewportHeight = GetViewport()?.GetVisibleRect().Size.Y ?? 0f;
        }
        float clampedY = ResolveCastNoticeAnchorY(
            _castNoticeAnchor.Y,
            height,
            inBattleScene,
            viewportHeight);
        // The anchor is in screen space. Applying the inverse canvas transform, including its
        // scale and rotation, keeps the notice fixed on screen under camera movement. The notice
        // is centred horizontally on the anchor, and its top edge sits at the clamped Y.
        var transform = notice.GetCanvasTransform().AffineInverse();
        notice.Scale = transform.Scale;
        notice.Rotation = transform.Rotation;
        notice.GlobalPosition = transform * (
            new Vector2(_castNoticeAnchor.X, clampedY) - new
                Vector2(width / 2f, 0f));
    }

    /// <summary>
    /// Sums ZIndex up the parent chain while each node is z-relative, stopping at the first
    /// non-relative node or non-CanvasItem parent. Example: a relative child with z 5 under a
    /// non-relative parent with z 10 gives 15.
    /// </summary>
    private static int DrawDepth(CanvasItem item)
    {
        int depth = item.ZIndex;
        while (item.ZAsRelative && item.GetParent() is CanvasItem parent)
        {
            depth += parent.ZIndex;
            item = parent;
        }
        return depth;
    }

    /// <summary>
    /// Removes the palette, alpha and jitter effects tied to one status and returns whether any of
    /// them existed. Status layers in _statuses are not touched here.
    /// </summary>
    private bool ClearStatusPrograms(int unit, string statusId)
    {
        bool cleared = false;
        // Only one palette is kept per unit, so it is removed only when that palette belongs to
        // this status.
        if (_palettes.TryGetValue(unit, out var palette)
            && palette.StatusId == statusId)
        {
            _palettes.Remove(unit);
            if (GodotObject.IsInstanceValid(palette.Model))
            {
                palette.Model.OfficialLightGold = Vector2.Zero;
            }

            if (_animations.TryGetValue(unit, out var paletteDrawing)
                && GodotObject.IsInstanceValid(paletteDrawing.Sprite))
            {
                // Drawings with Components get the premultiplied material back, and others get the
                // default material (null). The same material is then reported through
                // OnActorBaseMaterialChanged.
                Material restore = paletteDrawing.Components == null
                    ? null
                    : OfficialAssemblyMaterial.Premultiplied();
                paletteDrawing.Sprite.Material = restore;
                OnActorBaseMaterialChanged(unit, restore);
            }

            // The frame number is used only in the log line: the current clock in 60-per-second
            // ticks divided by the palette's FrameTicks.
            long frame = (long)(
                (Time.GetTicksUsec() * 60UL) / 1_000_000UL)
                / palette.FrameTicks;
            GameLog.I(
                $"[Timeline.PALETTE] op=remove unit={unit} id={statusId} frame={frame}");
            cleared = true;
        }

        if (_statusAlphas.Remove((unit, statusId)))
        {
            // Drops any running actor fade so it cannot override the restored alpha.
            _actorFades.Remove(unit);
            // The unit's new opacity is the lowest alpha among its remaining alpha statuses, or 1
            // if none remain. Example: remaining 0.5 and 0.7 apply 0.5. A value of 0.9999 or more
            // counts as opaque, so the override is dropped and the effective opacity is
            // recomputed.
            float restored = _statusAlphas
                .Where(pair => pair.Key.unit == unit)
                .Select(pair => pair.Value)
                .DefaultIfEmpty(1f)
                .Min();
            if (restored >= 0.9999f)
            {
                _actorOpacity.Remove(unit);
                ApplyEffectiveActorOpacity(unit);
            }
            else
            {
                ApplyOpacity(unit, restored);
            }

            GameLog.I(
                $"[Timeline.ALPHA_STATUS] op=remove unit={unit} id={statusId} "
                + $"restored={restored:F4}");
            cleared = true;
        }

        if (_statusJitters.Remove((unit, statusId)))
        {
            // Jitter state is reset only when the unit has no jitter status left. Until then the
            // remaining statuses keep shaking it.
            if (!_statusJitters.Keys.Any(key => key.unit == unit))
            {
                _jitterState.Remove(unit);
                if (_animations.TryGetValue(
                        unit,
                        out var jitterDrawing)
                    && GodotObject.IsInstanceValid(jitterDrawing.Sprite))
                {
                    jitterDrawing.Sprite.Position =
                        ComputeActorSpritePosition(unit);
                }

                // When the actor cannot be resolved, its stored model base position is dropped
                // unless the unit still has a model offset in _modelOffsetUnits.
                var jitterActor = _resolve(unit);
                if (jitterActor != null && GodotObject.IsInstanceValid(jitterActor))
                {
                    SyncEffectiveModelPosition(
                        unit,
                        jitterActor);
                }
                else if (!_modelOffsetUnits.Contains(unit))
                {
                    _modelBasePositions.Remove(unit);
                }
            }

            GameLog.I(
                $"[Timeline.JITTER_STATUS] op=remove unit={unit} id={statusId}");
            cleared = true;
        }

        return cleared;
    }

    /// <summary>
    /// Clears stage-A state, then status programs, then the status layers themselves. Processing is
    /// turned off only if something was actually removed, no completion is pending and no
    /// persistent visuals remain.
    /// </summary>
    public void RemoveStatus(int unit, string statusId)
    {
        ClearStageAStatusState(unit, statusId);
        bool cleared = ClearStatusPrograms(unit, statusId);
        if (_statuses.Remove((unit, statusId), out var sd))
        {
            sd.QueueFreeAll();
            GameLog.I(
                $"[Timeline.STATUS] op=remove unit={unit} id={statusId}");
            cleared = true;
        }

        if (!cleared)
        {
            return;
        }

        if (_completion == null && !HasPersistentVisuals)
        {
            SetProcess(false);
        }
    }

    public void SyncAuthoritativeStatuses(
        int unitId,
        IReadOnlySet<string> activeStatusNames)
    {
        // Gathers ids from every local store first, with ordinal comparison, so RemoveStatus can
        // change those stores without breaking the enumeration. Example: local {burn, slow} with
        // active {slow} removes only burn.
        var requests = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in _statuses.Keys)
        {
            if (key.unit == unitId)
            {
                requests.Add(key.id);
            }
        }

        foreach (var key in _statusAlphas.Keys)
        {
            if (key.unit == unitId)
            {
                requests.Add(key.id);
            }
        }

        foreach (var key in _statusJitters.Keys)
        {
            if (key.unit == unitId)
            {
                requests.Add(key.id);
            }
        }

        if (_palettes.TryGetValue(unitId, out var palette))
        {
            requests.Add(palette.StatusId);
        }

        foreach (var statusId in requests)
        {
            if (!activeStatusNames.Contains(statusId))
            {
                RemoveStatus(unitId, statusId);
            }
        }
    }

    /// <summary>
    /// Applies a server-decided death without blocking the timeline. Unresolvable or freed actors
    /// are ignored.
    /// </summary>
    public void ApplyAuthoritativeDeath(int unitId)
    {
        var actor = _resolve(unitId);
        if (actor == null || !GodotObject.IsInstanceValid(actor))
        {
            return;
        }

        ClearTrackUnitState(unitId);
        OnHpFeedbackUnitDowned(unitId);
        OnSkinMountUnitDowned(unitId);
        ClearCameraAfterimageUnitState(unitId);
        // A unit that is already terminal and still shows a valid frozen drawing keeps that
        // drawing. Only the down pose is restored and the model is hidden, and processing state is
        // left as it is.
        if (_terminal.Contains(unitId)
            && _animations.TryGetValue(unitId, out var frozen)
            && _frozenDrawings.Contains(frozen)
            && GodotObject.IsInstanceValid(frozen.Sprite))
        {
            actor.RestoreDownPose();
            if (actor.Model != null
                && GodotObject.IsInstanceValid(actor.Model))
            {
                actor.Model.Visible = false;
                actor.Model.SetProcess(false);
            }

            return;
        }

        // Downed status and facing are captured before the state below is cleared, because both
        // decide how the fall is replayed.
        var alreadyDowned = actor.IsDownDead || _terminal.Contains(unitId);
        int? facingDirection = _facingDirections.TryGetValue(
            unitId,
            out var sourceFacing)
            ? sourceFacing
            : null;
        _terminal.Add(unitId);
        // The unit's current drawing is detached and freed. The loop below frees other animation
        // drawings whose op names this unit, working on a snapshot because _drawings changes
        // inside it.
        if (_animations.Remove(unitId, out var drawing))
        {
            _drawings.Remove(drawing);
            _frozenDrawings.Remove(drawing);
            if (GodotObject.IsInstanceValid(drawing.Sprite))
            {
                drawing.Sprite.GetParent()
                    ?.RemoveChild(drawing.Sprite);
                drawing.Sprite.QueueFree();
            }
        }

        foreach (
            var timed in _drawings
                .Where(candidate => candidate.Animation
                    && candidate.Op.Fields.TryGetValue(
                        "unit",
                        out var unit)
                    && unit.ValueKind == JsonValueKind.Number
                    && unit.GetInt32() == unitId)
                .ToArray())
        {
            _drawings.Remove(timed);
            _frozenDrawings.Remove(timed);
            if (GodotObject.IsInstanceValid(timed.Sprite))
            {
                timed.Sprite.GetParent()
                    ?.RemoveChild(timed.Sprite);
                timed.Sprite.QueueFree();
            }
        }

        _movements.Remove(unitId);
        _positionTracks.Remove(unitId);
        _actorFades.Remove(unitId);
        _actorAlphaTracks.Remove(unitId);
        _actorHeightAt.Remove(unitId);
        _standHeights.Remove(unitId);
        _drawAbove.Remove(unitId);
        _actorOpacity.Remove(unitId);
        // Opacity is applied again only for units that have a stored track base alpha.
        if (_baseModelAlpha.ContainsKey(unitId))
        {
            ApplyEffectiveActorOpacity(unitId);
        }
        _modelStates.Remove(unitId);
        // When a client shadow replaced the actor's own Shadow node, the client shadow is freed
        // and its visibility is copied back to the actor's node.
        if (_shadows.Remove(unitId, out var hiddenShadow))
        {
            if (GodotObject.IsInstanceValid(hiddenShadow.Sprite))
            {
                hiddenShadow.Sprite.GetParent()
                    ?.RemoveChild(hiddenShadow.Sprite);
                hiddenShadow.Sprite.QueueFree();
            }

            var wantedShadow = actor.GetNodeOrNull<Node2D>("Shadow");
            if (wantedShadow != null
                && GodotObject.IsInstanceValid(wantedShadow))
            {
                wantedShadow.Visible = hiddenShadow.Visible;
            }
        }

        // With the client drawings gone, the actor's own model must be shown and processed again
        // to play the death pose.
        if (actor.Model != null && GodotObject.IsInstanceValid(actor.Model))
        {
            actor.Model.Visible = true;
            actor.Model.SetProcess(true);
        }

        if (facingDirection.HasValue)
        {
            actor.换方向(facingDirection.Value);
        }

        // The fall animation plays only for a unit not already downed. Otherwise it snaps straight
        // to the down pose.
        if (alreadyDowned)
        {
            actor.RestoreDownPose();
            GameLog.I(
                $"[Timeline.NONBLOCK_DEATH] unit={unitId} fall_anim=false");
        }
        else
        {
            actor.PlayFallToDownPose();
            GameLog.I(
                $"[Timeline.NONBLOCK_DEATH] unit={unitId} fall_anim=true");
        }

        if (_completion == null && !HasPersistentVisuals)
        {
            SetProcess(false);
        }
    }

    /// <summary>
    /// Reverses terminal state. It restores actor visibility and colour, resets the actor, and
    /// frees any frozen drawings whose op names this unit.
    /// </summary>
    public void ApplyAuthoritativeRevive(int unitId)
    {
        var actor = _resolve(unitId);
        if (actor == null || !GodotObject.IsInstanceValid(actor))
        {
            return;
        }

        ClearTrackUnitState(unitId);
        bool wasTerminal = _terminal.Remove(unitId);
        actor.Visible = true;
        actor.Modulate = Colors.White;
        actor.复活重置();
        foreach (
            var frozenDrawing in _frozenDrawings
                .Where(drawing => drawing.Op.Fields.TryGetValue(
                        "unit",
                        out var unit)
                    && unit.ValueKind == JsonValueKind.Number
                    && unit.GetInt32() == unitId)
                .ToArray())
        {
            _frozenDrawings.Remove(frozenDrawing);
            if (_animations.TryGetValue(unitId, out var active)
                && ReferenceEquals(active, frozenDrawing))
            {
                _animations.Remove(unitId);
            }

            _drawings.Remove(frozenDrawing);
            if (GodotObject.IsInstanceValid(frozenDrawing.Sprite))
            {
                frozenDrawing.Sprite.GetParent()
                    ?.RemoveChild(frozenDrawing.Sprite);
                frozenDrawing.Sprite.QueueFree();
            }
        }

        // The unit's active drawing is also dropped if the unit was terminal, if the drawing does
        // not loop, or if its action is "die", so no death image survives the revive.
        if (_animations.TryGetValue(unitId, out var activeDrawing)
            && (wasTerminal
                || !Loops(activeDrawing)
                || (activeDrawing.Op.Fields.TryGetValue(
                        "action",
                        out var action)
                    && action.GetString() == "die")))
        {
            _animations.Remove(unitId);
            _frozenDrawings.Remove(activeDrawing);
            _drawings.Remove(activeDrawing);
            if (GodotObject.IsInstanceValid(activeDrawing.Sprite))
            {
                activeDrawing.Sprite.GetParent()
                    ?.RemoveChild(activeDrawing.Sprite);
                activeDrawing.Sprite.QueueFree();
            }
        }

        // If a client drawing still remains, the client owns the model. The actor's model is then
        // hidden and not processed, and an existing model-state entry is overwritten.
        bool clientOwnsModel = _animations.ContainsKey(unitId);
        if (clientOwnsModel
            && _modelStates.ContainsKey(unitId))
        {
            _modelStates[unitId] = (actor, true, true);
        }

        if (actor.Model != null
            && GodotObject.IsInstanceValid(actor.Model))
        {
            actor.Model.Visible = !clientOwnsModel;
            actor.Model.SetProcess(!clientOwnsModel);
        }

        // Without a client drawing, model state and any client shadow are released, and the
        // actor's own Shadow node gets back the recorded visibility.
        if (!clientOwnsModel)
        {
            _modelStates.Remove(unitId);
            if (_shadows.Remove(unitId, out var shadow))
            {
                if (GodotObject.IsInstanceValid(shadow.Sprite))
                {
                    shadow.Sprite.GetParent()
                        ?.RemoveChild(shadow.Sprite);
                    shadow.Sprite.QueueFree();
                }

                var wantedShadow = actor.GetNodeOrNull<Node2D>("Shadow");
                if (wantedShadow != null
                    && GodotObject.IsInstanceValid(wantedShadow))
                {
                    wantedShadow.Visible = shadow.Visible;
                }
            }
        }

        // Status layers of the revived unit are made visible again.
        foreach (
            var ((statusUnit, _), status) in
            _statuses)
        {
            if (statusUnit != unitId)
            {
                continue;
            }

            foreach (var timed in status.AllLayers())
            {
                if (GodotObject.IsInstanceValid(timed.Sprite))
                {
                    timed.Sprite.Visible = true;
                }
            }
        }

        OnHpFeedbackUnitRevived(unitId);
        OnSkinMountUnitRevived(unitId);
        if (_completion == null && !HasPersistentVisuals)
        {
            SetProcess(false);
        }

        GameLog.I(
            $"[Timeline.NONBLOCK_REVIVE] unit={unitId} hp={actor.气血}");
    }

    /// <summary>
    /// Frees every local visual and clears all timeline state owned by a unit that leaves the field.
    /// </summary>
    public void ReleaseUnitOnLeaveField(int unitId)
    {
        // Entries in _visualActors are dropped only for negative unit ids.
        if (unitId < 0)
        {
            _visualActors.Remove(unitId);
        }

        // The entity is resolved before any state is cleared so that fading status sprites
        // parented to it can be matched below.
        var entity = _resolve(unitId);
        // Keys are snapshotted with ToArray because RemoveStatus and ClearStatusPrograms change
        // these dictionaries.
        foreach ((int unit, string id) statusKey in _statuses.Keys.Where(key => key.unit == unitId).ToArray())
        {
            RemoveStatus(unitId, statusKey.id);
        }

        // Leftover alpha entries are removed directly, without reapplying opacity, because the
        // unit is leaving.
        foreach ((int, string) alphaKey in _statusAlphas.Keys.Where(key => key.unit == unitId).ToArray())
        {
            _statusAlphas.Remove(alphaKey);
        }

        foreach ((int unit, string id) jitterKey in _statusJitters.Keys.Where(key => key.unit == unitId).ToArray())
        {
            ClearStatusPrograms(unitId, jitterKey.id);
        }

        if (_palettes.TryGetValue(unitId, out var palette))
        {
            RemoveStatus(unitId, palette.StatusId);
        }

        // A fading status is freed once its sprite is gone or queued, or once it is a child of the
        // departing entity.
        for (int i = _fadingStatuses.Count - 1; i >= 0; i--)
        {
            var (status, _, _) = _fadingStatuses[i];
            var sprite = status.Sprite;
            if (!GodotObject.IsInstanceValid(sprite) || sprite.IsQueuedForDeletion()
                || (entity != null && GodotObject.IsInstanceValid(entity)
                    && ReferenceEquals(sprite.GetParent(), entity)))
            {
                status.QueueFreeAll();
                _fadingStatuses.RemoveAt(i);
            }
        }

        // Unlike the death path, sprites here are only queued for freeing, never detached, and
        // ones already queued are skipped.
        if (_animations.Remove(unitId, out var modelOwnedDrawing))
        {
            _drawings.Remove(modelOwnedDrawing);
            _frozenDrawings.Remove(modelOwnedDrawing);
            if (GodotObject.IsInstanceValid(modelOwnedDrawing.Sprite)
                && !modelOwnedDrawing.Sprite.IsQueuedForDeletion())
            {
                modelOwnedDrawing.Sprite.QueueFree();
            }
        }

        foreach (var detached in _drawings
            .Where(candidate => candidate.Op.Fields.TryGetValue("unit", out var u)
                && u.ValueKind == JsonValueKind.Number
                && u.GetInt32() == unitId)
            .ToArray())
        {
            _drawings.Remove(detached);
            _frozenDrawings.Remove(detached);
            if (GodotObject.IsInstanceValid(detached.Sprite)
                && !detached.Sprite.IsQueuedForDeletion())
            {
                detached.Sprite.QueueFree();
            }
        }

        // Drawings attached to this unit through attach_unit are freed too, and any _effects keys
        // pointing to them are removed so no lookup reaches a freed drawing.
        foreach (var attached in _drawings
            .Where(candidate => candidate.Op.Fields.TryGetValue("attach_unit", out var aUnit)
                && aUnit.ValueKind == JsonValueKind.Number
                && aUnit.GetInt32() == unitId)
            .ToArray())
        {
            _drawings.Remove(attached);
            _frozenDrawings.Remove(attached);
            foreach (string effectKey in _effects
                .Where(pair => ReferenceEquals(pair.Value, attached))
                .Select(pair => pair.Key)
                .ToArray())
            {
                _effects.Remove(effectKey);
            }

            if (GodotObject.IsInstanceValid(attached.Sprite)
                && !attached.Sprite.IsQueuedForDeletion())
            {
                attached.Sprite.QueueFree();
            }
        }

        // Units that were drawn above this actor get their z recomputed from Y plus ZBoost, and
        // their attached effects are re-layered. The departing unit itself is skipped.
        foreach (int receiver in _drawAbove
            .Where(item => item.Value.actorId == unitId)
            .Select(item => item.Key)
            .ToArray())
        {
            _drawAbove.Remove(receiver);
            if (receiver != unitId)
            {
                var timedReceiver = _resolve(receiver);
                if (timedReceiver != null
                    && GodotObject.IsInstanceValid(timedReceiver))
                {
                    timedReceiver.ZIndex =
                        (int)timedReceiver.Position.Y + timedReceiver.ZBoost;
                    SyncAttachedFxDepth(timedReceiver);
                }
            }
        }

        if (_shadows.Remove(unitId, out var shadowForUnit)
            && GodotObject.IsInstanceValid(shadowForUnit.Sprite)
            && !shadowForUnit.Sprite.IsQueuedForDeletion())
        {
            shadowForUnit.Sprite.QueueFree();
        }

        // Removes every per-unit entry so a later unit reusing this id starts from a clean state.
        _jitterState.Remove(unitId);
        _modelBasePositions.Remove(unitId);
        _statusOpacityAt.Remove(unitId);
        _facingDirections.Remove(unitId);
        _visualRemovalAt.Remove(unitId);
        _spawnPalettes.Remove(unitId);
        _hiddenShadows.Remove(unitId);
        _spawnScales.Remove(unitId);
        _spawnSilhouettes.Remove(unitId);
        _actorOpacity.Remove(unitId);
        _actorFades.Remove(unitId);
        _actorAlphaTracks.Remove(unitId);
        _actorHeightAt.Remove(unitId);
        _modelStates.Remove(unitId);
        _movements.Remove(unitId);
        _positionTracks.Remove(unitId);
        _homes.Remove(unitId);
        _standHeights.Remove(unitId);
        _terminal.Remove(unitId);
        // Then each subsystem clears its own per-unit state, and pending work for the unit is
        // invalidated.
        ClearTrackUnitState(unitId);
        ClearMaterialUnitState(unitId);
        ClearLinkBadgeUnitState(unitId);
        ClearHudIndicatorUnitState(unitId);
        ClearHpFeedbackUnitState(unitId);
        ClearAudioUnitState(unitId);
        ClearCameraAfterimageUnitState(unitId);
        InvalidatePendingForUnit(unitId);
        ClearSchoolQteUnitState(unitId);
        ClearSkinMountUnitState(unitId);
        ResetWave9ALocalModelSpeedup(unitId);
        if (_completion == null && !HasPersistentVisuals)
        {
            SetProcess(false);
        }
    }
}
