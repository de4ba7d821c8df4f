/*
 * Drives the short sprite animations that play when a status is applied to or removed from a
 * battle unit, and also places a group of sprites using a JSON layout. Enter and exit effects are
 * read from JSON into layers, and each layer is a Sprite2D added as a child of the unit. Each
 * effect is stored as a transition with a start tick and a duration. It is sampled once when
 * created, then again on each TickStageAVisuals call until the duration has passed, and then its
 * sprites are freed. Enter transitions are keyed by unit id and status id, so a new one replaces
 * the old; exit transitions sit in a plain list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Offsets are added to each sprite's existing Position, not assigned over it. The points,
    /// slots and bitmap_slots modes use the listed points only when a non-empty points array is
    /// present. Every other case, including those modes without points, falls through to even
    /// linear spacing.
    /// </summary>
    private static void ApplyStageALayoutToSprites(Sprite2D[] sprites, JsonElement layoutEl, JsonElement[]? layerMetas)
    {
        if (sprites.Length == 0) return;

        // With no mode or a non-string mode, the default is horizontal, and any mode not listed
        // below also gets the linear spread.
        var mode = layoutEl.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString()!
            : "horizontal";
        var offsetX = layoutEl.TryGetProperty("offset_x", out var ox)
            && ox.ValueKind == JsonValueKind.Number ? ox.GetSingle() : 0f;
        var offsetY = layoutEl.TryGetProperty("offset_y", out var oy)
            && oy.ValueKind == JsonValueKind.Number ? oy.GetSingle() : 0f;

        if (string.Equals(mode, "points", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "slots", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "bitmap_slots", System.StringComparison.OrdinalIgnoreCase))
        {
            if (layoutEl.TryGetProperty("points", out var ptsEl)
                && ptsEl.ValueKind == JsonValueKind.Array
                && ptsEl.GetArrayLength() > 0)
            {
                var count = ptsEl.GetArrayLength();
                var sourcePoints = new Vector2[count];
                // Every branch below advances p exactly once, so each array element fills exactly
                // one slot and sourcePoints has no gaps.
                var p = 0;
                foreach (var ptEl in ptsEl.EnumerateArray())
                {
                    if (ptEl.ValueKind == JsonValueKind.Object)
                    {
                        // A point may be an object with optional x and y, where a missing key
                        // gives 0, or an [x, y] array. Anything else becomes the origin but still
                        // takes a slot, so later indices stay aligned.
                        var px = ptEl.TryGetProperty("x", out var xx) ? xx.GetSingle() : 0f;
                        var py = ptEl.TryGetProperty("y", out var yy) ? yy.GetSingle() : 0f;
                        sourcePoints[p++] = new Vector2(px, py);
                    }
                    else if (ptEl.ValueKind == JsonValueKind.Array && ptEl.GetArrayLength() >= 2)
                    {
                        sourcePoints[p++] = new Vector2(ptEl[0].GetSingle(), ptEl[1].GetSingle());
                    }
                    else
                    {
                        sourcePoints[p++] = Vector2.Zero;
                    }
                }
                for (var i = 0; i < sprites.Length; i++)
                {
                    // bitmap_slots：按 bit_index 选槽位。
                    var slotIndex = i;
                    // In bitmap_slots mode, a sprite with a numeric bit_index in its meta uses
                    // that index, with negatives clamped to 0. Otherwise the sprite index is used.
                    if (string.Equals(mode, "bitmap_slots", System.StringComparison.OrdinalIgnoreCase)
                        && layerMetas != null
                        && i < layerMetas.Length
                        && layerMetas[i].TryGetProperty("bit_index", out var bi)
                        && bi.ValueKind == JsonValueKind.Number)
                    {
                        slotIndex = System.Math.Max(0, bi.GetInt32());
                    }

                    // The modulo wraps slots past the end: with 3 points, slot 4 uses point 1.
                    var pt = sourcePoints[slotIndex % sourcePoints.Length];
                    sprites[i].Position = sprites[i].Position + new Vector2(offsetX + pt.X, offsetY + pt.Y);
                }
                return;
            }
        }

        var dx = layoutEl.TryGetProperty("dx", out var dxEl)
            && dxEl.ValueKind == JsonValueKind.Number ? dxEl.GetSingle() : 26f;
        var dy = layoutEl.TryGetProperty("dy", out var dyEl)
            && dyEl.ValueKind == JsonValueKind.Number ? dyEl.GetSingle() : 0f;
        // Centering is on unless centered is exactly false, so any non-boolean value still counts
        // as true.
        var centered = !layoutEl.TryGetProperty("centered", out var cEl)
            || !(cEl.ValueKind == JsonValueKind.False);

        var n = sprites.Length;
        for (var i = 0; i < n; i++)
        {
            // With n = 3 and dx = 26, centered ranks are -1, 0 and 1, giving x offsets -26, 0 and
            // 26. Uncentered ranks give 0, 26 and 52.
            var rank = centered ? i - (n - 1) * 0.5f : i;
            sprites[i].Position = sprites[i].Position
                + new Vector2(offsetX + rank * dx, offsetY + rank * dy);
        }
    }

    /// <summary>
    /// A non-empty layers array makes each element a layer; otherwise the effect object itself is
    /// the single layer. Each layer's sprite is attached to the unit here and starts with no
    /// texture until it is sampled.
    /// </summary>
    private StageATransitionLayer[] BuildStageATransitionLayers(
        BattleUnitEntity unit,
        string? statusId,
        JsonElement fxEl,
        JsonElement? fallbackPalette)
    {
        var layerElements = new List<JsonElement>();
        if (fxEl.TryGetProperty("layers", out var layersEl)
            && layersEl.ValueKind == JsonValueKind.Array
            && layersEl.GetArrayLength() > 0)
        {
            foreach (var el in layersEl.EnumerateArray()) layerElements.Add(el);
        }
        else
        {
            layerElements.Add(fxEl);
        }

        var layers = new List<StageATransitionLayer>(layerElements.Count);
        foreach (var layerEl in layerElements)
        {
            // Only attachment 3 draws behind the parent. The z index comes from layer, then
            // layer_bias, and defaults to 1.
            var attachment = layerEl.TryGetProperty("attachment", out var att) ? att.GetInt32() : 1;
            var zIndex = layerEl.TryGetProperty("layer", out var layer)
                ? layer.GetInt32()
                : (layerEl.TryGetProperty("layer_bias", out var bias) ? bias.GetInt32() : 1);
            var x = layerEl.TryGetProperty("x", out var xe) ? xe.GetSingle() : 0f;
            var y = layerEl.TryGetProperty("y", out var ye) ? ye.GetSingle() : 0f;
            var blend = layerEl.TryGetProperty("blend", out var ble) && ble.ValueKind == JsonValueKind.String
                ? ble.GetString()!
                : "mix";
            // Frames and frame_tick are clamped to at least 1. This keeps the default duration
            // (Frames * FrameTick) positive and the tick division safe.
            var frames = layerEl.TryGetProperty("frames", out var fr) ? System.Math.Max(1, fr.GetInt32()) : 1;
            var frameTick = layerEl.TryGetProperty("frame_tick", out var ft)
                ? System.Math.Max(1, ft.GetInt32())
                : 4;

            var images = ResolveStageALayerImages(layerEl, fallbackPalette);
            var sprite = new Sprite2D
            {
                Name = "TimelineStatusTransition",
                Centered = false,
                ZIndex = zIndex,
                ShowBehindParent = attachment == 3,
                Position = new Vector2(x, y),
                Material = new CanvasItemMaterial
                {
                    BlendMode = string.Equals(blend, "add", System.StringComparison.Ordinal)
                        ? CanvasItemMaterial.BlendModeEnum.Add
                        : CanvasItemMaterial.BlendModeEnum.Mix
                }
            };
            // The status id is stored as meta on the sprite so it can be traced back to its
            // status.
            sprite.SetMeta("timeline_status_id", statusId!);
            unit.AddChild(sprite);

            layers.Add(new StageATransitionLayer
            {
                Sprite = sprite,
                Images = images,
                Frames = frames,
                FrameTick = frameTick
            });
        }

        return [.. layers];
    }

    private void StartStageAEnterTransition(
        BattleUnitEntity unit,
        int unitId,
        string? statusId,
        StatusDrawing sustainDrawing,
        JsonElement enterEl,
        TimelineOp op,
        long now)
    {
        var key = (unitId, statusId!);
        // Any running enter effect for the same unit and status is freed first, so restarting the
        // status never leaves two overlays stacked.
        if (_stageAEnterTransitions.Remove(key, out var previous))
        {
            previous.QueueFreeAll();
        }

        JsonElement? fallbackPalette = TryExtractStageAPalette(op, out var palEl) ? palEl : null;
        var layers = BuildStageATransitionLayers(unit, statusId, enterEl, fallbackPalette);
        if (layers.Length == 0)
        {
            return;
        }

        // A missing or non-positive duration_ticks falls back to the longest layer. For example,
        // layers of 6×4 and 3×10 ticks give 30.
        var durationTicks = enterEl.TryGetProperty("duration_ticks", out var dur)
            && dur.ValueKind == JsonValueKind.Number && dur.GetInt32() > 0
            ? dur.GetInt32()
            : layers.Max(l => l.Frames * l.FrameTick);
        // Sustain sprites are hidden unless hide_sustain_during_enter is exactly false.
        // TickStageAVisuals shows them again only when this flag was set.
        var hideSustain = !enterEl.TryGetProperty("hide_sustain_during_enter", out var hideEl)
            || !(hideEl.ValueKind == JsonValueKind.False);
        if (hideSustain)
        {
            foreach (var layer in sustainDrawing.AllLayers())
            {
                layer.Sprite.Visible = false;
            }
        }

        var transition = new StageALifecycleTransition
        {
            UnitId = unitId,
            StatusId = statusId!,
            Layers = layers,
            StartedTick = now,
            DurationTicks = System.Math.Max(1, durationTicks),
            SustainTarget = sustainDrawing,
            HideSustainDuringEnter = hideSustain
        };

        _stageAEnterTransitions[key] = transition;
        // Sampling at once gives the sprites their first frame on the start tick, instead of
        // showing them untextured until the next tick.
        SampleStageATransition(transition, now);
    }

    private void TryPlayStageAStatusExitFx(
        TimelineOp op,
        int unitId,
        string? statusId,
        long now)
    {
        // The status's orbits and any pending enter effect are cleared before exit_fx is checked,
        // so they are removed even when no exit effect follows.
        ClearStageAStatusState(unitId, statusId);

        if (!op.Fields.TryGetValue("exit_fx", out var fxEl) || fxEl.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The unit may already be gone or freed by the time the exit op plays; in that case no
        // sprites are created.
        var unit = _resolve(unitId);
        if (unit is null || !GodotObject.IsInstanceValid(unit)) return;

        JsonElement? fallbackPalette = TryExtractStageAPalette(op, out var palEl) ? palEl : null;
        var layers = BuildStageATransitionLayers(unit, statusId, fxEl, fallbackPalette);
        if (layers.Length == 0)
        {
            return;
        }

        var durationTicks = fxEl.TryGetProperty("duration_ticks", out var dur)
            && dur.ValueKind == JsonValueKind.Number && dur.GetInt32() > 0
            ? dur.GetInt32()
            : layers.Max(l => l.Frames * l.FrameTick);

        var transition = new StageALifecycleTransition
        {
            UnitId = unitId,
            StatusId = statusId!,
            Layers = layers,
            StartedTick = now,
            DurationTicks = System.Math.Max(1, durationTicks)
        };

        // Exit transitions are not keyed, so two exits for the same status can overlap. SetProcess
        // enables Godot's per-frame processing so the list gets ticked.
        _stageAExitTransitions.Add(transition);
        SampleStageATransition(transition, now);
        SetProcess(true);
    }

    private static void SampleStageATransition(StageALifecycleTransition trans, long now)
    {
        // Elapsed time is floored at 0, so a now earlier than the start shows frame 0.
        var tickElapsed = System.Math.Max(0L, now - trans.StartedTick);
        foreach (var layer in trans.Layers)
        {
            if (!GodotObject.IsInstanceValid(layer.Sprite)) continue;
            if (layer.Images.Frames.Length == 0 || layer.Images.Textures.Length == 0) continue;

            // Frame index is elapsed ticks divided by FrameTick; 9 ticks at FrameTick 4 gives
            // frame 2.
            var sampled = (int)(tickElapsed / System.Math.Max(1, layer.FrameTick));
            // The upper bound is the smallest of Frames, the frame-data count and the texture
            // count. Past the end, the last frame holds rather than looping.
            var maxIdx = System.Math.Min(layer.Frames, System.Math.Min(layer.Images.Frames.Length, layer.Images.Textures.Length)) - 1;
            var frameIndex = System.Math.Clamp(sampled, 0, System.Math.Max(0, maxIdx));
            var fd = layer.Images.Frames[frameIndex];
            layer.Sprite.Texture = layer.Images.Textures[frameIndex];
            // The offset is the negated frame x and y, which shifts the uncentered texture so that
            // frame point sits on the sprite position.
            layer.Sprite.Offset = new Vector2(-fd.X, -fd.Y);
        }
    }

    private void TickStageAVisuals(long sourceTick)
    {
        // Orbits whose sprite is invalid or queued for deletion are pruned. Looping backwards
        // keeps RemoveAt from skipping entries.
        for (var i = _stageAOrbits.Count - 1; i >= 0; i--)
        {
            var entry = _stageAOrbits[i];
            if (!GodotObject.IsInstanceValid(entry.Sprite) || entry.Sprite.IsQueuedForDeletion())
            {
                _stageAOrbits.RemoveAt(i);
                continue;
            }
            SampleStageAOrbit(entry, sourceTick);
        }

        if (_stageAEnterTransitions.Count > 0)
        {
            // Keys are copied to an array because entries are removed while iterating.
            foreach (var key in _stageAEnterTransitions.Keys.ToArray())
            {
                var trans = _stageAEnterTransitions[key];
                // A transition expires once elapsed ticks reach the duration. Started at 100 with
                // duration 30, it last samples at 129 and is freed at 130.
                if (sourceTick - trans.StartedTick >= trans.DurationTicks)
                {
                    trans.QueueFreeAll();
                    if (trans.HideSustainDuringEnter && trans.SustainTarget is { } sustain)
                    {
                        foreach (var sl in sustain.AllLayers())
                        {
                            // The sustain drawing may have been freed during the enter effect, so
                            // only live sprites are made visible again.
                            if (GodotObject.IsInstanceValid(sl.Sprite)
                                && !sl.Sprite.IsQueuedForDeletion())
                            {
                                sl.Sprite.Visible = true;
                            }
                        }
                    }
                    _stageAEnterTransitions.Remove(key);
                    continue;
                }
                SampleStageATransition(trans, sourceTick);
            }
        }

        for (var i = _stageAExitTransitions.Count - 1; i >= 0; i--)
        {
            var trans = _stageAExitTransitions[i];
            if (sourceTick - trans.StartedTick >= trans.DurationTicks)
            {
                trans.QueueFreeAll();
                _stageAExitTransitions.RemoveAt(i);
                continue;
            }
            SampleStageATransition(trans, sourceTick);
        }
    }

    /// <summary>
    /// Entries are only dropped from the list; their sprites are not freed here. The status match
    /// is ordinal, so a null id matches only null.
    /// </summary>
    private void ClearStageAOrbitsForStatus(int unitId, string? statusId)
    {
        for (var i = _stageAOrbits.Count - 1; i >= 0; i--)
        {
            var entry = _stageAOrbits[i];
            if (entry.UnitId != unitId) continue;
            if (!string.Equals(entry.StatusId, statusId, System.StringComparison.Ordinal)) continue;
            _stageAOrbits.RemoveAt(i);
        }
    }

    /// <summary>
    /// Exit transitions for the status are left running, so an exit effect started just after this
    /// call still plays.
    /// </summary>
    private void ClearStageAStatusState(int unitId, string? statusId)
    {
        ClearStageAOrbitsForStatus(unitId, statusId);
        var key = (unitId, statusId!);
        if (_stageAEnterTransitions.Remove(key, out var enterTrans))
        {
            enterTrans.QueueFreeAll();
        }
    }

    /// <summary>
    /// The paletted effect cache is also emptied. Orbit entries are forgotten without freeing their
    /// sprites, while transition sprites are queued for freeing.
    /// </summary>
    private void ClearAllStageAStates()
    {
        _stageAOrbits.Clear();
        foreach (var trans in _stageAEnterTransitions.Values)
        {
            trans.QueueFreeAll();
        }
        _stageAEnterTransitions.Clear();
        foreach (var trans in _stageAExitTransitions)
        {
            trans.QueueFreeAll();
        }
        _stageAExitTransitions.Clear();
        _stageAPalettedFxCache.Clear();
    }
}
