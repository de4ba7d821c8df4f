/*
 * Tears down spawned battle actors and, on each tick, places, orders and draws the timeline's
 * units and effect drawings. ReleaseActors despawns every visual actor and clears the per-actor
 * tables, optionally sparing actors still fading out. SampleMovements and ApplyDrawOrder set unit
 * positions and depths, and both then call SyncAttachedFxDepth so child effects and attached
 * drawings stay layered around the unit. Sample chooses an image and direction for a drawing at a
 * tick and passes them to DrawFrame or to the drawing's components. ApplySpawnOptions records
 * per-actor scale, palette, silhouette and opacity, using ParseSpawnPalette to read the palette
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>
    /// With keepDeathFades false every per-actor table is emptied; with it true, actors whose
    /// _visualRemovalAt entry has a true second item form the pending set and keep their fade,
    /// opacity, palette, drawing and model state.
    /// </summary>
    public void ReleaseActors(bool keepDeathFades = false)
    {
        // Iterating a snapshot keeps the loop valid even if DespawnActor changes _visualActors
        // while it runs.
        foreach (var id in _visualActors.ToArray())
            DespawnActor(id, false);
        // The pending set must be built here, before _visualRemovalAt is pruned further down,
        // because that pruning itself filters on this set.
        var pending = keepDeathFades
            ? _visualRemovalAt.Where(pair => pair.Value.Item2).Select(pair => pair.Key).ToHashSet()
            : [];
        _positionTracks.Clear();
        _actorFades.Clear();
        _actorHeightAt.Clear();
        foreach (var key in _statusAlphas.Keys.Where(key => !pending.Contains(key.Item1)).ToArray())
            _statusAlphas.Remove(key);
        foreach (var key in _statusJitters.Keys.Where(key => !pending.Contains(key.Item1)).ToArray())
            ClearStatusPrograms(key.Item1, key.Item2);
        foreach (var id in _actorOpacity.Keys.Where(id => !pending.Contains(id)).ToArray())
        {
            _actorOpacity.Remove(id);
            // Once the override is gone, opacity is recomputed for actors with a recorded base
            // alpha, so their model returns to its base look.
            if (_baseModelAlpha.ContainsKey(id))
                ApplyEffectiveActorOpacity(id);
        }
        foreach (var id in _spawnPalettes.Keys.Where(id => !pending.Contains(id)).ToArray())
            _spawnPalettes.Remove(id);
        foreach (var id in _hiddenShadows.Where(id => !pending.Contains(id)).ToArray())
            _hiddenShadows.Remove(id);
        foreach (var id in _spawnScales.Keys.Where(id => !pending.Contains(id)).ToArray())
            _spawnScales.Remove(id);
        foreach (var id in _spawnSilhouettes.Keys.Where(id => !pending.Contains(id)).ToArray())
            _spawnSilhouettes.Remove(id);
        foreach (var id in _actorAlphaTracks.Keys.Where(
            id => !pending.Contains(id)).ToArray())
            _actorAlphaTracks.Remove(id);
        foreach (var id in _visualRemovalAt.Keys.Where(id => !pending.Contains(id)).ToArray())
            _visualRemovalAt.Remove(id);
        // Each released animation drawing is freed and also dropped from _drawings and
        // _frozenDrawings, so neither list keeps a freed sprite.
        foreach (var (id, drawing) in _animations.Where(pair => !pending.Contains(pair.Key)).ToArray())
        {
            drawing.Sprite.QueueFree();
            _drawings.Remove(drawing);
            _frozenDrawings.Remove(drawing);
            _animations.Remove(id);
        }
        // Restores the model's saved visibility (Item2) and processing flag (Item3), skipping
        // nodes that are already freed.
        foreach (var (id, state) in _modelStates.Where(pair => !pending.Contains(pair.Key)).ToArray())
        {
            if (GodotObject.IsInstanceValid(state.Item1))
            {
                state.Item1.Model.Visible = state.Item2;
                state.Item1.Model.SetProcess(state.Item3);
            }
            _modelStates.Remove(id);
        }
        // Frees the substitute shadow node in Item3 and restores the saved visibility of the
        // unit's own "Shadow" child.
        foreach (var (id, state) in _shadows.Where(pair => !pending.Contains(pair.Key)).ToArray())
        {
            if (GodotObject.IsInstanceValid(state.Item3))
                state.Item3.QueueFree();
            if (GodotObject.IsInstanceValid(state.Item1) && state.Item1.GetNodeOrNull<Node2D>("Shadow") is { } shadow)
                shadow.Visible = state.Item2;
            _shadows.Remove(id);
        }
        // Looping effects are freed whether or not their actor is pending.
        foreach (var (key, drawing) in _effects.Where(pair => Loops(pair.Value)).ToArray())
        {
            drawing.Sprite.QueueFree();
            _drawings.Remove(drawing);
            _effects.Remove(key);
        }
        // Frees each drawing Carries accepts, unless it belongs to a pending actor: animation
        // drawings are matched by their "unit" field, other drawings by the "unit" of their
        // "attach" object.
        foreach (var drawing in _drawings.Where(
            drawing => Carries(drawing)
                && !(drawing.Animation
                    ? pending.Contains(I(drawing.Op, "unit"))
                    : drawing.Op.Fields.TryGetValue("attach", out var side)
                        && pending.Contains(side.GetProperty("unit").GetInt32()))).ToArray())
        {
            if (GodotObject.IsInstanceValid(drawing.Sprite))
                drawing.Sprite.QueueFree();
            _drawings.Remove(drawing);
        }
        _standHeights.Clear();
        _terminal.Clear();
        _facingDirections.Clear();
        ClearAllTrackStates();
        // HP feedback, audio and camera afterimage state survive a release that keeps death fades.
        if (!keepDeathFades)
        {
            ClearAllHpFeedbackStates();
            ClearAllAudioStates();
            ClearAllCameraAfterimageStates();
        }
    }

    /// <summary>
    /// Each movement's fraction t is (tick - At) / Ticks clamped to 0..1; for example At 10, Ticks
    /// 20 and tick 15 give t 0.25, and a zero-tick movement snaps straight to To.
    /// </summary>
    private void SampleMovements(int tick)
    {
        foreach (var movement in _movements.Values)
        {
            var t = movement.Ticks == 0
                ? 1f
                : Mathf.Clamp((tick - movement.At) / (float)movement.Ticks, 0f, 1f);
            movement.Unit.Position = movement.From.Lerp(movement.To, t);
            // The moving entity's depth is recomputed from its position every
            // frame, so it passes in front of / behind other entities.
            movement.Unit.ZIndex = (int)movement.Unit.Position.Y + movement.Unit.ZBoost;
            SyncAttachedFxDepth(movement.Unit);
            OnMovementSampled(movement.Unit.UnitNumber, movement.From, movement.To, t);
        }
    }

    /// <summary>
    /// Each _drawAbove entry keeps an entity at least one step above another entity until its
    /// expiry tick; entries whose entity no longer resolves to a valid node are dropped.
    /// </summary>
    private void ApplyDrawOrder(int tick)
    {
        foreach (var (id, (above, until)) in _drawAbove.ToArray())
        {
            var drawn = _resolve(id);
            if (drawn == null || !GodotObject.IsInstanceValid(drawn))
            {
                _drawAbove.Remove(id);
                continue;
            }

            // At/after its expiry tick the entity falls back to its own ground
            // height.
            var own = (int)drawn.Position.Y + drawn.ZBoost;
            if (tick < until)
            {
                var other = _resolve(above);
                // Own depth 300 against another entity at 305 gives 306; if the other entity is
                // gone, the entity stays at its own depth but the entry lasts until expiry.
                drawn.ZIndex = other != null && GodotObject.IsInstanceValid(other)
                    ? Math.Max(own, other.ZIndex + 1)
                    : own;
            }
            else
            {
                drawn.ZIndex = own;
                _drawAbove.Remove(id);
            }
            SyncAttachedFxDepth(drawn);
        }
    }

    /// <summary>
    /// Runs three passes over the unit's depth: ground-offset children first, then the unit's own
    /// effects above them, then drawings that name this unit. Depths are clamped to -4096..4096,
    /// the range Godot accepts for ZIndex.
    /// </summary>
    private void SyncAttachedFxDepth(BattleUnitEntity unit)
    {
        var unitDepth = DrawDepth(unit);
        var topGroundFx = unitDepth;
        foreach (var child in unit.GetChildren().OfType<Sprite2D>())
        {
            if (!GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion() || !child.HasMeta("timeline_ground_z_offset"))
                continue;
            // A unit at depth 200 with visible ground offsets -1 and +3 puts those children at 199
            // and 203, so topGroundFx becomes 203.
            var offset = child.GetMeta("timeline_ground_z_offset").AsInt32();
            var depth = Math.Clamp(unitDepth + offset, -4096, 4096);
            child.ZAsRelative = false;
            child.ZIndex = depth;
            if (child.Visible)
                topGroundFx = Math.Max(topGroundFx, depth);
        }
        // Unit effects are then lifted to one above the highest visible ground effect, 204 in the
        // example above.
        var groundEffectDepth = Math.Clamp(topGroundFx + 1, -4096, 4096);
        foreach (var child in unit.GetChildren().OfType<Sprite2D>())
        {
            if (!GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion() || !child.Visible
                || !child.HasMeta("timeline_fx_id") || child.ShowBehindParent || child.HasMeta("timeline_ground_z_offset"))
                continue;
            // Unit-owned effects are lifted above the unit and its ground
            // effects; one that is already drawn higher keeps its depth.
            var childDepth = child.ZAsRelative ? DrawDepth(child) : child.ZIndex;
            if (childDepth >= groundEffectDepth)
                continue;
            child.ZAsRelative = false;
            child.ZIndex = groundEffectDepth;
        }
        // Only non-animation drawings whose "timeline_draw_above_unit" meta equals this unit's
        // number are raised, to at least one above the unit.
        foreach (var attached in _drawings)
        {
            var sprite = attached.Sprite;
            if (attached.Animation || !GodotObject.IsInstanceValid(sprite) || sprite.IsQueuedForDeletion()
                || !sprite.Visible || sprite.ShowBehindParent
                || !sprite.HasMeta("timeline_draw_above_unit")
                || sprite.GetMeta("timeline_draw_above_unit").AsInt32() != unit.UnitNumber)
                continue;
            var depth = Math.Clamp(unitDepth + 1, -4096, 4096);
            var currentDepth = sprite.ZAsRelative ? DrawDepth(sprite) : sprite.ZIndex;
            if (currentDepth >= depth)
                continue;
            sprite.ZAsRelative = false;
            sprite.ZIndex = depth;
        }
    }

    /// <summary>
    /// Non-animation drawings that do not loop are hidden from their "until" tick on. local is the
    /// real tick count since the op started, never negative, while sampleLocal is the
    /// cadence-adjusted position used to pick images.
    /// </summary>
    private void Sample(Drawing drawing, int tick)
    {
        var op = drawing.Op;
        if (!drawing.Animation && !Loops(drawing) && tick >= I(op, "until"))
        {
            drawing.Sprite.Visible = false;
            return;
        }
        var local = Math.Max(0, tick - op.T);
        int image, direction;
        int sampleLocal;
        if (drawing.Animation)
        {
            var unit = I(op, "unit");
            // The unit's model speed scales how fast its frames advance.
            var cadence = GetUnitModelSpeedMultiplier(unit);
            var duration = I(op, "duration");
            sampleLocal = AdvanceWave9ASampleLocal(drawing, tick, cadence);
            // A looping animation wraps sampleLocal by its duration (duration 12 and sampleLocal
            // 30 give 6); a non-looping one holds at the duration.
            if (op.Fields["loop"].GetBoolean())
                sampleLocal = duration > 0 ? sampleLocal % duration : 0;
            else if (duration > 0)
                sampleLocal = Math.Min(sampleLocal, duration);
            // Takes the last sample whose tick is not after sampleLocal; LINQ's Last throws when
            // none matches, so the first sample must sit at tick 0 or earlier.
            image = op.Fields["samples"].EnumerateArray().Last(key => key.GetProperty("tick").GetInt32() <= sampleLocal)
                .GetProperty("image").GetInt32();
        }
        else
        {
            // An effect with no target unit advances at cadence 1; otherwise it follows the target
            // unit's effect speed.
            var fxTargetUnit = TryGetFxTargetUnit(op);
            var fxCadence = fxTargetUnit == 0 ? 1f : GetUnitFxSpeedMultiplier(fxTargetUnit);
            sampleLocal = AdvanceWave9ASampleLocal(drawing, tick, fxCadence);
            // For a looping effect, sampleLocal 25 with img_tick 4 and image_count 5 gives image
            // 25 / 4 = 6, then 6 % 5 = 1.
            if (Loops(drawing)) image = sampleLocal / I(op, "img_tick") % I(op, "image_count");
            else if (op.Fields.TryGetValue("image_samples", out var imageSamples))
            {
                // With a first sample at tick 100 and sampleLocal 7, the chosen sample is the last
                // one at or before tick 107.
                var first = imageSamples[0].GetProperty("tick").GetInt32();
                // Image samples are relative to the first recorded tick.
                image = imageSamples.EnumerateArray()
                    .Last(key => key.GetProperty("tick").GetInt32() <= sampleLocal + first)
                    .GetProperty("image").GetInt32();
            }
            else image = (int)Math.Floor(sampleLocal / op.Fields["img_tick"].GetDouble());
        }
        // Direction samples are looked up by the real local tick, not by the cadence-scaled one.
        direction = op.Fields.TryGetValue("direction_samples", out var turns)
            ? turns.EnumerateArray().Last(key => key.GetProperty("tick").GetInt32() <= local)
                .GetProperty("dir").GetInt32()
            : drawing.Direction;
        if (drawing.Animation)
            _facingDirections[I(op, "unit")] = direction;
        // Whole-image drawings switch to the image set of the new direction;
        // component drawings turn their components instead.
        var images = drawing.Components == null && direction != drawing.Direction
            ? ActorImagesForUnit(I(op, "unit"), op, direction, null)
            : drawing.Images;
        // drawing.Direction is written only after the turn check below, so components turn once
        // for each direction change.
        if (drawing.Components != null)
        {
            // Component samples map the sampled tick to the source tick to draw.
            var sourceTick = sampleLocal;
            if (op.Fields.TryGetValue("component_samples", out var pose))
                sourceTick = pose.EnumerateArray()
                    .Last(key => key.GetProperty("tick").GetInt32() <= sampleLocal)
                    .GetProperty("source_tick").GetInt32();
            if (op.Fields.TryGetValue("direction_samples", out var rotation))
            {
                var rotationDirection = rotation.EnumerateArray()
                    .Last(key => key.GetProperty("tick").GetInt32() <= local)
                    .GetProperty("dir").GetInt32();
                if (rotationDirection != drawing.Direction)
                    drawing.Components.Turn(ActorComponentClip(I(op, "unit"), op, rotationDirection));
            }
            drawing.Direction = direction;
            drawing.Image = image;
            drawing.Components.Draw(sourceTick);
        }
        else
        {
            drawing.Images = images;
            drawing.Direction = direction;
            DrawFrame(drawing, image, images, local);
        }
        // y_offsets are indexed by local and added to the offset DrawFrame just set; after the
        // array ends, no extra offset is applied.
        if (op.Fields.TryGetValue("y_offsets", out var yOffsets) && local < yOffsets.GetArrayLength())
            drawing.Sprite.Offset += new Vector2(0, yOffsets[local].GetSingle());
    }

    private void DrawFrame(Drawing drawing, int image, WasAnimCache.Entry images, int local = 0)
    {
        drawing.Image = image;
        var op = drawing.Op;
        // The image wraps by the frame count: image 9 with 4 frames draws frame 1.
        var frameIndex = images.Frames.Length == 0 ? 0 : image % images.Frames.Length;
        var frame = images.Frames[frameIndex];
        drawing.Sprite.Texture = images.Textures[frameIndex];
        if (drawing.Animation)
        {
            drawing.Sprite.SetMeta("timeline_hit_image", frame.Img);
            drawing.Sprite.SetMeta("timeline_draw_dir", drawing.Direction);
            // Logs only when the drawn direction or image changes, not on every frame.
            if (drawing.LoggedDirection != drawing.Direction || drawing.LoggedImage != image)
            {
                var unit = I(op, "unit");
                GameLog.I($"[Timeline.FACING_FRAME] unit={unit} tick={op.T + ElapsedTicksSince(Time.GetTicksUsec(), drawing.Started, SpeedMultiplier)} " +
                    $"action={S(op, "action")} dir={drawing.Direction} image={image} entity_dir={Unit(unit).方向}");
                drawing.LoggedDirection = drawing.Direction;
                drawing.LoggedImage = image;
            }
        }
        var movementOffset = Vector2.Zero;
        // Keys describe a path in segments, each lasting its key's stay_ticks plus space_ticks and
        // interpolated across that whole span. Keys (0,0) with stay 2 and space 8, then (10,0), at
        // local 5 give (5,0); past the last segment the offset rests on the final key.
        if(!drawing.Animation && op.Fields.TryGetValue("keys", out var keys))
        {
            movementOffset = new Vector2(keys[0].GetProperty("x").GetSingle(), keys[0].GetProperty("y").GetSingle());
            if (keys.GetArrayLength() > 1)
            {
                var anchor = 0;
                for (var index = 0; index + 1 < keys.GetArrayLength(); index++)
                {
                    var current = keys[index];
                    var next = keys[index + 1];
                    var segmentTicks = current.GetProperty("stay_ticks").GetInt32() + current.GetProperty("space_ticks").GetInt32();
                    var currentPosition = new Vector2(current.GetProperty("x").GetSingle(), current.GetProperty("y").GetSingle());
                    var nextPosition = new Vector2(next.GetProperty("x").GetSingle(), next.GetProperty("y").GetSingle());
                    if (local <= anchor + segmentTicks)
                    {
                        movementOffset = segmentTicks > 0
                            ? currentPosition.Lerp(nextPosition, Mathf.Clamp((local - anchor) / (float)segmentTicks, 0f, 1f))
                            : nextPosition;
                        break;
                    }
                    movementOffset = nextPosition;
                    anchor += segmentTicks;
                }
            }
        }
        // A rotated sprite with a screen point moves its node there, so the
        // rotation pivots on the frame's hotspot.
        if (drawing.Sprite.Rotation != 0f &&
            op.Fields.TryGetValue("screen", out var screen))
        {
            drawing.Sprite.Position = Point(screen) + movementOffset;
            drawing.Sprite.Offset = new Vector2(-frame.X, -frame.Y);
            return;
        }
        // Without rotation the node stays put and the key offset and hotspot both go into Offset.
        drawing.Sprite.Offset = movementOffset + new Vector2(-frame.X, -frame.Y);
    }

    /// <summary>
    /// Scale must be positive or the call throws; a scale within 0.0001 of 1 removes the entry, so
    /// only non-default scales are stored.
    /// </summary>
    private void ApplySpawnOptions(
        int id, BattleUnitEntity entity, TimelineOp op, bool defaultOpaque)
    {
        if (op.Fields.TryGetValue("hide_shadow", out var hideShadow) && hideShadow.GetBoolean())
        {
            _hiddenShadows.Add(id);
            if (entity.GetNodeOrNull<CanvasItem>("Shadow") is { } hiddenShadow)
                hiddenShadow.Visible = false;
        }
        else
        {
            _hiddenShadows.Remove(id);
        }
        var scale = op.Fields.TryGetValue("scale", out var scaleElement) ? scaleElement.GetSingle() : 1f;
        if (scale <= 0f)
            throw new ArgumentOutOfRangeException(nameof(op), "[Timeline.SPAWN_SCALE] scale must be positive");
        if (Mathf.Abs(scale - 1f) > 0.0001f) _spawnScales[id] = scale;
        else _spawnScales.Remove(id);
        if (op.Fields.TryGetValue("palette", out var paletteEl)
            && paletteEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            _spawnPalettes[id] = ParseSpawnPalette(paletteEl);
        else _spawnPalettes.Remove(id);
        var hasSilhouette = op.Fields.TryGetValue("silhouette", out var silhouette) && silhouette.GetBoolean();
        var hasAlpha = op.Fields.TryGetValue("alpha", out var alpha);
        if (hasSilhouette)
        {
            // A silhouette uses a fixed grey tint whose alpha comes from "alpha" or defaults to
            // 0.9; an alpha of 0.999 or more is also turned into 0.9, so a silhouette is never
            // fully opaque.
            var mask = hasAlpha ? alpha.GetSingle() : 0.9f;
            if (mask >= 0.999f) mask = 0.9f;
            _spawnSilhouettes[id] = new Color(0.28f, 0.28f, 0.30f, mask);
            ApplyOpacity(id, mask);
        }
        else
        {
            _spawnSilhouettes.Remove(id);
            // With neither a silhouette nor an alpha, opacity is set to 1 only when defaultOpaque
            // is true; otherwise it is left as it was.
            if (hasAlpha) ApplyOpacity(id, alpha.GetSingle());
            else if (defaultOpaque) ApplyOpacity(id, 1f);
        }
    }

    /// <summary>
    /// Missing fields get defaults: an empty pp and program, selections [0], adaptive true, tint
    /// only for a literal true. Operations are cloned so they outlive the source JSON document. The
    /// call throws when the program and the operations array are both missing.
    /// </summary>
    private static SpawnPalette ParseSpawnPalette(System.Text.Json.JsonElement el)
    {
        var pp = el.TryGetProperty("pp", out var ppEl) && ppEl.ValueKind == System.Text.Json.JsonValueKind.String ? ppEl.GetString()! : "";
        var program = el.TryGetProperty("program", out var programEl) && programEl.ValueKind == System.Text.Json.JsonValueKind.String ? programEl.GetString()! : "";
        var bytes = System.Text.Encoding.ASCII.GetBytes(program);
        var selections = el.TryGetProperty("selections", out var selectionsEl) && selectionsEl.ValueKind == System.Text.Json.JsonValueKind.Array ? selectionsEl.EnumerateArray().Select(item => item.GetInt32()).ToArray() : [0];
        var adaptive = !el.TryGetProperty("adaptive_ranges", out var adaptiveEl) || adaptiveEl.GetBoolean();
        var tintAllNodes = el.TryGetProperty("tint_all_nodes", out var tintAllNodesEl) && tintAllNodesEl.ValueKind == System.Text.Json.JsonValueKind.True;
        var operations = el.TryGetProperty("operations", out var operationsEl) && operationsEl.ValueKind == System.Text.Json.JsonValueKind.Array ? operationsEl.Clone() : default;
        if (bytes.Length == 0 && operations.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new System.IO.InvalidDataException("[Timeline.SPAWN_PALETTE] missing program and operations");
        var opsSignature = operations.ValueKind == System.Text.Json.JsonValueKind.Array ? operations.GetRawText() : "";
        // The first argument joins every parsed input into one string, so palettes built from
        // equal inputs get equal strings.
        return new SpawnPalette($"{pp}|{program}|{string.Join(',', selections)}|{adaptive}|{opsSignature}|{tintAllNodes}", bytes, selections, adaptive, operations, tintAllNodes);
    }
}
