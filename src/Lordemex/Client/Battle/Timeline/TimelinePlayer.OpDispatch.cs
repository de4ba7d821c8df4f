/*
 * Applies one timeline op to the battle scene by switching on its Op string and changing units,
 * effect sprites, sounds, the dimmed background, statuses and HUD resources. Every call first
 * brings movements, track primitives and draw order up to a sampling tick, so the op acts on
 * current positions and depths. Many cases record pending work in per-unit dictionaries instead of
 * applying it at once: delayed heights, despawns, fades, status opacity and alpha tracks. These
 * entries carry a microsecond time from TickToTimeUsec. The fx and sfx cases keep created items in
 * handle-keyed maps so that fx_stop and sfx_stop ops can find them. An unlisted op name or an
 * unknown status operation throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Lordemex.Contracts;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>
    /// sourceTick is passed only to the palette, jitter, status exit-fx and fx orbit helpers. Every
    /// other timing in the switch comes from op.T, or from the sampling tick computed first.
    /// </summary>
    private void Execute(TimelineOp op, long sourceTick)
    {
        // With ad hoc track-op injection, a completion and a cursor all present, sampling follows the
        // cursor's tick instead of the op's own tick. Otherwise it uses op.T, so every state below
        // is sampled at the moment the op was scheduled.
        var samplingTick = _adhocInjection && _completion is not null && _cursor is not null ? _cursor.Tick : op.T;
        // Movements are sampled first, then the track ops, then draw order. Depth sorting reads unit
        // positions, so running ApplyDrawOrder before SampleMovements would sort by the previous
        // frame's positions.
        SampleMovements(samplingTick); if (_adhocInjection) { AdvanceTracksAndSync(_monotonicTick); } else { TickTrackPrimitives(op.T, true); } ApplyDrawOrder(samplingTick);
        // Fields read with the indexer are required, and KeyNotFoundException is thrown when one
        // is absent. Fields read through TryGetValue are optional and change behaviour only when
        // present.
        switch (op.Op)
        {
            case "status":
                {
                    var entityId = I(op, "unit");
                    var operation = S(op, "operation");
                    // stop_drawing affects only the status drawing whose unit matches and whose
                    // Pid equals official_pid. The unit's status record is left untouched.
                    if (operation == "stop_drawing")
                    {
                        var pid = I(op, "official_pid");
                        // SingleOrDefault throws if two drawings for the unit share the pid. With
                        // no match it yields a default pair whose Value is null, so nothing is
                        // removed and control reaches the case's break.
                        var status = _statuses.SingleOrDefault(x => x.Key.unit == entityId && x.Value.Pid == pid);
                        if (status.Value is not null)
                        {
                            status.Value.QueueFreeAll(); _statuses.Remove(status.Key);
                            // The return ends Execute right after logging, so a successful stop
                            // skips the case's break.
                            GameLog.I($"[Timeline.STATUS_DRAW_STOP] unit={entityId} pid={pid}"); return;
                        }
                    }
                    else
                    {
                    var statusId = S(op, "status_id");
                    // add and decay share the program-based paths. Each of the four checks below
                    // runs on its own, so one op can start several programs at once, and any of
                    // them marks the status as handled through the official flag.
                    if (operation is "add" or "decay")
                    {
                        var official = false;
                        if (op.Fields.TryGetValue("palette_program", out var prog)) { ApplyPaletteStatus(op, prog, entityId, statusId, sourceTick); official = true; }
                        if (op.Fields.TryGetValue("alpha_program", out var alpha)) { ApplyAlphaStatus(op, alpha, entityId, statusId); official = true; }
                        if (op.Fields.TryGetValue("jitter_program", out var jitter)) { ApplyJitterStatus(op, jitter, entityId, statusId, sourceTick); official = true; }
                        if (op.Fields.ContainsKey("frame_tick")) { ApplyOfficialStatus(op, entityId, statusId); official = true; }
                        // This block runs only when none of the four program fields was present.
                        // An add without asset_id only records the status on the unit. An add with
                        // asset_id also creates a status sprite. A decay only rewrites rounds on
                        // an existing state.
                        if (!official)
                        {
                            // RemoveStatus runs first so a repeated add for the same unit and
                            // status replaces the old drawing. Without it, the later
                            // Dictionary.Add on the same key could throw.
                            if (operation == "add" && !op.Fields.ContainsKey("asset_id")) { RemoveStatus(entityId, statusId); Unit(entityId).同步状态信息(statusId, I(op, "rounds")); GameLog.I($"[Timeline.STATUS] op=add_internal unit={entityId} id={statusId} rounds={I(op, "rounds")}"); }
                            else if (operation == "add")
                            {
                                RemoveStatus(entityId, statusId);
                                // An attachment value of 3 sets ShowBehindParent, so the sprite
                                // draws under the unit's own model. Any other value draws it over
                                // the model.
                                var sprite = new Sprite2D { Name = "TimelineStatus", Centered = false, ShowBehindParent = I(op, "attachment") == 3 }; Unit(entityId).AddChild(sprite);
                                // The speed field is doubled before it is stored, so speed 3
                                // becomes 6. SetProcess(true) re-enables per-frame processing so
                                // the new sprite can advance.
                                _statuses.Add((entityId, statusId), new(sprite, EffectImages(op, "asset_id"), I(op, "frames"), I(op, "speed") * 2)); Unit(entityId).同步状态信息(statusId, I(op, "rounds")); SetProcess(true); GameLog.I($"[Timeline.STATUS] op=add unit={entityId} id={statusId}");
                            }
                            else if (Unit(entityId).取状态(statusId) is { } state) { state.回合 = I(op, "rounds"); Unit(entityId).通知状态变化(); }
                        }
                        // OnStatusAdded fires for every add, whichever path drew it, and only
                        // after the visuals above are in place.
                        if (operation == "add") OnStatusAdded(entityId, op);
                    }
                    else if (operation == "remove")
                    {
                        // 官方删除并不是立刻清空状态量：`DeleteStage`/`DeleteTranscription`
                        // 只读取 `default_clear` / `blend_clear_time` 并启动消退。不能在
                        // timeline 节点上用 SceneTreeTimer：fast_forward 的 full_complete
                        // 会停用/丢弃缓冲节点与树计时器，后续 seek 看不到结束状态。
                        // 这里用同一套游戏 tick 处理，删除 sprite 后进入官方 fade。
                        if (op.Fields.TryGetValue("fade_ticks", out var fade) &&
                            _statuses.Remove((entityId, statusId), out var timelineStatus))
                        {
                            // The fade path runs only when fade_ticks is present and a status
                            // drawing exists for the key. Its programs are cleared, but the sprite
                            // is kept for fading.
                            ClearStatusPrograms(entityId, statusId);
                            // The fade start is wall-clock microseconds converted to 60-per-second
                            // ticks, so 2,000,000 µs gives 120. The duration is stored as
                            // fade_ticks.
                            _fadingStatuses.Add((timelineStatus, (long)(Godot.Time.GetTicksUsec() * 60UL / 1_000_000UL), fade.GetInt32()));
                            GameLog.I($"[Timeline.STATUS_FADE] unit={entityId} id={statusId} ticks={fade.GetInt32()}");
                        }
                        else RemoveStatus(entityId, statusId);
                        // The exit fx and 取消状态 run after either removal path, so the unit's record
                        // is cancelled whether or not a fade started.
                        TryPlayStageAStatusExitFx(op, entityId, statusId, sourceTick);
                        Unit(entityId).取消状态(statusId);
                    }
                    else throw new NotSupportedException("[Timeline.UNKNOWN_OP] status=" + operation);
                    }
                    break;
                }
            case "fx_stop":
                {
                    var handle = S(op, "handle");
                    // Removing from _effects first means a repeated fx_stop for the same handle
                    // only logs a warning.
                    if (_effects.Remove(handle, out var effect))
                    {
                        // The validity and queued checks stop QueueFree from being called on a
                        // sprite that was already freed or queued elsewhere.
                        if (GodotObject.IsInstanceValid(effect.Sprite) && !effect.Sprite.IsQueuedForDeletion()) effect.Sprite.QueueFree();
                        // Taking the effect out of _drawings ends its sampling even when its
                        // sprite was already gone.
                        _drawings.Remove(effect);
                    }
                    else GameLog.W($"[Timeline.FX_STOP_MISSING] handle={handle} tick={op.T}");
                    break;
                }
            case "sfx_stop":
                {
                    var handle = S(op, "handle");
                    if (_sounds.Remove(handle, out var sound))
                    {
                        // The handle is dropped from _sounds even when the sound node is no longer
                        // valid, so a stale handle cannot be released twice.
                        if (GodotObject.IsInstanceValid(sound) && !sound.IsQueuedForDeletion()) sound.Release("timeline_stop");
                    }
                    else GameLog.W($"[Timeline.SFX_STOP_MISSING] handle={handle} tick={op.T}");
                    break;
                }
            case "face":
                {
                    var unitId = I(op, "unit");
                    Unit(unitId).换方向(I(op, "dir"));
                    // 角色的静态 headpic 与角色方向资源必须共享同一个语义的方向值。
                    // 官方移动/战斗资源使用 2=右；Godot 头像 profile 使用 1=右。
                    // 跳劈落地如果只把动态 profile 改成 1，而保留静态头像 profile=2，
                    // 王小二就会传送到 x=1450 还显示官方左向头像。
                    _facingDirections[unitId] = I(op, "dir");
                    // There are three outcomes. A component-based animation turns and redraws at
                    // its current SourceTick. An image-based animation is replaced by a copy that
                    // uses the new direction's images. A unit with no timeline animation only gets
                    // 换方向.
                    if (_animations.TryGetValue(unitId, out var animated))
                    {
                        if (animated.Components is { } official)
                        {
                            animated.Direction = I(op, "dir");
                            official.Turn(ActorComponentClip(unitId, animated.Op, animated.Direction));
                            official.Draw(official.SourceTick);
                            break;
                        }
                        // The animation record is copied with `with` instead of being mutated, so
                        // every collection holding the old record must be updated to the
                        // replacement.
                        var replacement = animated with { Images = ActorImagesForUnit(unitId, animated.Op, I(op, "dir")), Direction = I(op, "dir") };
                        // The replacement goes into the same index so the drawing keeps its place
                        // in _drawings. This requires the old record to be present, because
                        // IndexOf returns -1 otherwise.
                        _drawings[_drawings.IndexOf(animated)] = replacement;
                        _animations[unitId] = replacement;
                        // A held pose does not advance on its own. It is swapped into the frozen
                        // set and redrawn once with frame index 0 of the new images, so the new
                        // direction shows at once.
                        if (_frozenDrawings.Remove(animated))
                        {
                            _frozenDrawings.Add(replacement);
                            DrawFrame(replacement, animated.Image, replacement.Images, 0);
                        }
                    }
                    break;
                }
            case "bg_dim":
                // The carried-over tail is cleared on every bg_dim and is set again only when
                // carry_over is true.
                _backgroundTail = null;
                // The background box is created only once, then reused by later bg_dim ops. It
                // sits at absolute Z -3000 as the parent's first child, ignores the mouse, and
                // stays behind the battle nodes.
                if (_background is null)
                {
                    _background = ClassicPanelTemplate.ColorBox(); _background.Name = "TimelineBackground"; _background.Position = Vector2.Zero;
                    _background.MouseFilter = Control.MouseFilterEnum.Ignore; _background.ZAsRelative = false; _background.ZIndex = -3000;
                    GetParent().AddChild(_background); GetParent().MoveChild(_background, 0);
                }
                // Size and colour are rewritten on every op. The alpha comes from the value field,
                // not from the colour object.
                _background.Size = new(op.Fields["width"].GetSingle(), op.Fields["height"].GetSingle());
                var color = op.Fields["color"];
                _background.Color = new(color.GetProperty("r").GetSingle(), color.GetProperty("g").GetSingle(), color.GetProperty("b").GetSingle(), op.Fields["value"].GetSingle());
                // 官方 `SetBGSize` 是状态变更，不是 0.4 秒画面效果。`TimeStop`
                // 的 `add(70.40001)`、`fade(22)` 与 `HPSceenDark` 的
                // `add(false,1)`、`remove_entity` 都是后续边界。
                if (op.Fields.TryGetValue("carry_over", out var carry) && carry.GetBoolean())
                {
                    _backgroundTail = op;
                    // The tail remembers both the op and its start time in microseconds, for later
                    // processing of the carried-over state.
                    _backgroundTailStarted = TickToTimeUsec(op.T);
                }
                break;
            case "anim":
                // The animation starts unless suppress_facing_pose is present and true. It is
                // timed from op.T, not from the sampling tick.
                if (!op.Fields.TryGetValue("suppress_facing_pose", out var suppressPose) || !suppressPose.GetBoolean()) StartAnimation(op, TickToTimeUsec(op.T));
                break;
            case "height":
                {
                    var unitId = I(op, "unit"); var value = op.Fields["height"].GetSingle();
                    // A delayed height is keyed by unit at the time of tick op.T plus delay, so
                    // tick 100 with delay 12 targets tick 112. Dictionary.Add throws if that unit
                    // already has a pending height.
                    if (op.Fields.TryGetValue("delay_ticks", out var delay)) _actorHeightAt.Add(unitId, (TickToTimeUsec(op.T + delay.GetInt32()), value));
                    else ApplyHeight(unitId, value);
                    break;
                }
            case "move":
                {
                    var unitId = I(op, "unit"); var unit = Unit(unitId);
                    // Any keyframe track and planar track are dropped before a new motion is set,
                    // so only one source moves the unit.
                    _positionTracks.Remove(unitId);
                    CancelPlanarTrackForExternalMove(unitId);
                    if (op.Fields.TryGetValue("keys", out var keys))
                    {
                        // With keys, a keyframe track replaces any linear movement and starts at
                        // op.T.
                        _movements.Remove(unitId);
                        _positionTracks.Add(unitId, new(unit, keys, TickToTimeUsec(op.T)));
                        OnUnitMoveOp(unitId, op);
                        break;
                    }
                    var to = op.Fields["to"];
                    // The home position is captured on the unit's first move only. Later moves
                    // leave it unchanged.
                    if (!_homes.ContainsKey(unitId)) _homes[unitId] = unit.Position;
                    // A home target without an explicit x uses GetEffectiveHomePosition. Any other
                    // target, including a home target that has x, is read as a point.
                    var target = to.GetProperty("kind").GetString() == "home" && !to.TryGetProperty("x", out _) ? GetEffectiveHomePosition(unitId) : Point(to);
                    var ticks = I(op, "ticks");
                    // Zero ticks snaps to the target at once. ZIndex is the truncated Y plus
                    // ZBoost, so Y 420.6 with ZBoost 5 gives 425. Attached fx depth is then
                    // resynced.
                    if (ticks == 0) { unit.Position = target; unit.ZIndex = (int)target.Y + unit.ZBoost; SyncAttachedFxDepth(unit); _movements.Remove(unitId); }
                    else _movements[unitId] = new(unit, unit.Position, target, op.T, ticks);
                    OnUnitMoveOp(unitId, op);
                    break;
                }
            case "draw_above":
                // Each unit holds one above/until pair, and a later op overwrites it. Draw order
                // is reapplied at op.T at once so the change shows in this call.
                _drawAbove[I(op, "unit")] = (I(op, "above"), I(op, "until"));
                ApplyDrawOrder(op.T);
                break;
            case "fx":
                {
                    var layerField = op.Fields["layer"];
                    // A numeric layer is used as given. The string "top" maps to 4096 and any
                    // other string to 1. canvas_z overrides both, and the result is clamped to
                    // Godot's canvas Z range of ±4096.
                    var canvasOrder = layerField.ValueKind == JsonValueKind.Number ? layerField.GetInt32() : layerField.GetString() == "top" ? 4096 : 1;
                    if (op.Fields.TryGetValue("canvas_z", out var explicitCanvasOrder)) canvasOrder = explicitCanvasOrder.GetInt32();
                    canvasOrder = Math.Clamp(canvasOrder, -4096, 4096);
                    var sprite = new Sprite2D { Centered = false, ZIndex = canvasOrder };
                    if (op.Fields.TryGetValue("attach", out var attach))
                    {
                        // An attached fx becomes a child of the unit, so it follows the unit's
                        // position.
                        var attachedUnitId = attach.GetProperty("unit").GetInt32(); var attachedUnit = Unit(attachedUnitId);
                        attachedUnit.AddChild(sprite);
                        // 官方 `Pid.GetModelPoint(0)` 是脚底 (0,0)。`ground_locked`
                        // 仍相对脚底；不锁地的 anchor>=0 是头顶 (-模型高, 模型高)。
                        var part = attach.TryGetProperty("part", out var partField) && partField.ValueKind == JsonValueKind.Number ? partField.GetInt32() : 0;
                        var offsetX = attach.TryGetProperty("x", out var x) ? x.GetSingle() : 0f; var offsetY = attach.TryGetProperty("y", out var y) ? y.GetSingle() : 0f;
                        var groundLocked = attach.TryGetProperty("ground_locked", out var locked) && locked.ValueKind == JsonValueKind.True;
                        // Without ground_locked, the unit's stand height is subtracted. With stand
                        // height 90 and y 0, the sprite sits at y -90.
                        if (!groundLocked) offsetY -= _standHeights.GetValueOrDefault(attachedUnitId);
                        sprite.Position = new(offsetX, offsetY);
                        // Part 3 draws behind the parent, and a positive Z is lowered to -1 so it
                        // cannot rise above the model.
                        if (part == 3) { sprite.ShowBehindParent = true; if (sprite.ZIndex > 0) sprite.ZIndex = -1; }
                        else if (groundLocked && attach.TryGetProperty("z_offset", out var officialZOffset))
                        {
                            var value = officialZOffset.GetInt32();
                            // A ground-locked fx with z_offset uses an absolute Z equal to the
                            // unit's draw depth plus the offset. The offset is stored as metadata
                            // on the sprite.
                            sprite.ZAsRelative = false; sprite.ZIndex = Math.Clamp(DrawDepth(attachedUnit) + value, -4096, 4096);
                            sprite.SetMeta("timeline_ground_z_offset", value);
                        }
                        else
                        {
                            // 子物体不会成为 Godot parent，必须带上宿主的脚底深度。
                            // Pid.pos_z 是同一脚底坐标；state_png z_offset 只作为低位稳定键。
                            sprite.ZAsRelative = false;
                            // For example, depth 400, offsetY -90 and layer 1 give 400 + 90 + 1 =
                            // 491. Math.Max keeps the fx at least one step above the depth part
                            // even when the layer is zero or negative.
                            sprite.ZIndex = Math.Clamp(DrawDepth(attachedUnit) - (int)MathF.Round(offsetY) + Math.Max(1, canvasOrder), -4096, 4096);
                        }
                    }
                    else
                    {
                        // An unattached fx is placed at its screen point under the player's parent
                        // and keeps a relative Z from the layer.
                        GetParent().AddChild(sprite); sprite.Position = Point(op.Fields["screen"]);
                    }
                    if (op.Fields.TryGetValue("rotation", out var rotation)) sprite.Rotation = rotation.GetSingle();
                    sprite.SetMeta("timeline_fx_id", S(op, "fx_id"));
                    if (op.Fields.TryGetValue("draw_above_unit", out var above))
                    {
                        var target = above.GetInt32();
                        var actorDepth = DrawDepth(Unit(target));
                        // A relative Z is converted with DrawDepth so both depths compare in
                        // absolute terms. A source at 300 with an actor at 450 ends at 451.
                        var sourceDepth = sprite.ZAsRelative ? DrawDepth(sprite) : sprite.ZIndex;
                        sprite.ZAsRelative = false; sprite.ZIndex = Math.Clamp(Math.Max(sourceDepth, actorDepth + 1), -4096, 4096);
                        sprite.SetMeta("timeline_draw_above_unit", target);
                        GameLog.I($"[Timeline.FX_ORDER] unit={target} source_z={canvasOrder} actor_z={actorDepth} fx_z={DrawDepth(sprite)}");
                    }
                    // Only the exact string "add" enables additive blending. A hue or hs_index
                    // above zero switches to the dye shader, which also receives the blend flag.
                    var additive = op.Fields.TryGetValue("blend", out var blend) && blend.ValueKind == JsonValueKind.String && string.Equals(blend.GetString(), "add", StringComparison.Ordinal);
                    var fxHue = op.Fields.TryGetValue("hue", out var hue) && hue.ValueKind == JsonValueKind.Number ? hue.GetInt32() : 0;
                    var fxHs = op.Fields.TryGetValue("hs_index", out var fxHsField) && fxHsField.ValueKind == JsonValueKind.Number ? fxHsField.GetInt32() : 0;
                    if (fxHue > 0 || fxHs > 0) sprite.Material = OfficialPerformEffectDyeShader.CreateMaterial(fxHue, fxHs, additive);
                    else sprite.Material = new CanvasItemMaterial { BlendMode = additive ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Mix };
                    // Stage-A effects use their explicit Pbgm PID, never an id-based default.
                    // A negative withheld index (ProcNum=-1 / CanShow=false) stays an asset
                    // reference inside `op.Fields` and must not be drawn or substituted.
                    var item = new Drawing(sprite, ResolveStageAEffectImages(op, "fx_id"), op, false) { Started = TickToTimeUsec(op.T) };
                    // The drawing is registered before any handle is stored, so fx_stop can find
                    // it in both collections.
                    _drawings.Add(item); RegisterStageAOrbitForFx(op, sprite, sourceTick);
                    // Dictionary.Add throws if the handle is still registered from an earlier fx
                    // that was never stopped.
                    if (op.Fields.TryGetValue("handle", out var handle)) { _effects.Add(handle.GetString()!, item); sprite.SetMeta("timeline_handle", handle.GetString()); }
                    // Looping or carried drawings are sampled at op.T at once instead of waiting
                    // for a later frame.
                    if (Loops(item) || Carries(item)) Sample(item, op.T);
                    break;
                }
            case "sfx":
                {
                    var unit = op.Fields.TryGetValue("unit", out var unitField) ? unitField.GetInt32() : (int?)null;
                    // When the op has no unit, GetValueOrDefault passes 0 to the mute check, while
                    // Play still receives null.
                    if (ShouldMuteActionSfx(unit.GetValueOrDefault())) break;
                    var volume = op.Fields["volume"].GetSingle();
                    var reuse = op.Fields.TryGetValue("reuse_playing_event", out var reuseField) && reuseField.GetBoolean();
                    var sound = OfficialBattleSound.Play(this, S(op, "sfx_id"), volume, unit, reuse);
                    if (op.Fields.TryGetValue("handle", out var handleField))
                    {
                        var handle = handleField.GetString()!;
                        // A sound handle must not already be present in _sounds, or Add throws.
                        _sounds.Add(handle, sound);
                        sound.SetMeta("timeline_handle", handle);
                    }
                    break;
                }
            case "cast_notice":
                ShowCastNotice(op);
                break;
            // Both number kinds spawn on the unit with the player's _started value and the unit's
            // stand height, which is 0 when the unit has none.
            case "number": { var unitId = I(op, "unit"); TimelineNumber.Spawn(Unit(unitId), op, _started, _standHeights.GetValueOrDefault(unitId)); break; }
            case "pet_fusion_number": { var unitId = I(op, "unit"); TimelinePetFusionNumber.Spawn(Unit(unitId), op, _started, _standHeights.GetValueOrDefault(unitId)); break; }
            case "hp":
                {
                    var unitId = I(op, "unit"); var value = I(op, "value");
                    var old = Unit(unitId).气血;
                    Unit(unitId).同步气血(value);
                    // The unit counts as revived when the new value is positive and it was at zero
                    // or below, was down-dead, or was marked terminal. For example, old 0 and new
                    // 120 trigger the reset.
                    if (value > 0 && (old <= 0 || Unit(unitId).IsDownDead || _terminal.Contains(unitId)))
                    {
                        _terminal.Remove(unitId);
                        ClearTrackUnitState(unitId);
                        Unit(unitId).复活重置();
                        OnHpFeedbackUnitRevived(unitId);
                        OnSkinMountUnitRevived(unitId);
                        // An existing model-state entry is rewritten with both flags true. A
                        // timeline-animated unit then hides and pauses its native model, so only
                        // the animation sprite shows.
                        if (_modelStates.ContainsKey(unitId)) _modelStates[unitId] = (Unit(unitId), true, true);
                        if (_animations.ContainsKey(unitId)) { Unit(unitId).Model.Visible = false; Unit(unitId).Model.SetProcess(false); }
                    }
                    // OnHpChanged receives the old and new values on every hp op, revival or not.
                    OnHpChanged(unitId, old, value, op);
                    break;
                }
            case "mp": ApplyMpWithFeedback(op); break;
            case "rage":
                ApplyRageWithFeedback(op);
                break;
            case "resource":
                {
                    var resourceId = S(op, "resource_id");
                    var hud = op.Fields.TryGetValue("hud_widget", out var hudField) && hudField.ValueKind == JsonValueKind.String ? hudField.GetString() : null;
                    // max_hp and shield are handled first and never reach the 门派资源 store below.
                    if (resourceId == "max_hp") { ApplyMaxHpWithFeedback(op); break; }
                    // Shield parts become an ordered list of source_name and value pairs. A part
                    // missing either property throws.
                    if (resourceId == "shield") { Unit(I(op, "unit")).更新护盾分量(op.Fields["parts"].EnumerateArray().Select(part => (part.GetProperty("source_name").GetString()!, part.GetProperty("value").GetInt32())).ToList()); break; }
                    // The two jiuli HUD ids are handled only by TryHandleLegacyResourceOp or the
                    // combo display, and their value is not stored on the unit.
                    if (hud is "jiuli_combo" or "jiuli_action_count")
                    {
                        // `zlcs_ajdrawing`/`zlcs_ljaction` 是官方静态 HUD 数字，只显示 0..3；
                        // 战报/持久为正表示 MISSION_NOT_CLOSED，不能当成武神 aj 或伙伴 lj
                        // 的可见攻击次数。pos=-1 时官方不显示它，也不能创建 -1 精灵。
                        if (!TryHandleLegacyResourceOp(op) && hud == "jiuli_combo") JiuLiComboDisplay.Show(this, I(op, "value"));
                        break;
                    }
                    // Every other resource id is stored on the unit under that id, overwriting any
                    // previous value.
                    var unit = Unit(I(op, "unit")); var value = I(op, "value"); unit.门派资源[resourceId] = value;
                    // An overlay is ensured only for a positive value with a non-empty
                    // overlay_prefix. A count of zero layers also skips it.
                    if (value > 0 && op.Fields.TryGetValue("overlay_prefix", out var overlay) && overlay.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(overlay.GetString()))
                    {
                        // Dynamic war gauges are a separate visual sidecar, never baked into
                        // the warrior Actor. Re-showing an existing overlay retains its current
                        // frame, matching the official sequence (never restart at frame 1).
                        var count = BattleVisualRegistry.CountSequentialLayers(overlay.GetString()!);
                        if (count > 0) unit.确保资源Overlay(resourceId, count);
                    }
                    break;
                }
            case "hit": OnHitOp(op); break;
            case "spawn": SpawnActor(op); break;
            case "shape":
                {
                    var unitId = I(op, "unit"); var unit = Unit(unitId);
                    // The old animation and shadow are torn down before the model key changes, so
                    // later drawing uses only the new model.
                    if (_animations.Remove(unitId, out var old)) { unit.RemoveChild(old.Sprite); old.Sprite.QueueFree(); _drawings.Remove(old); _frozenDrawings.Remove(old); }
                    if (_shadows.Remove(unitId, out var shadow)) { unit.RemoveChild(shadow.Sprite); shadow.Sprite.QueueFree(); }
                    unit.ModelKey = S(op, "model_key"); unit.Model.SetModelKey(unit.ModelKey, unit.IsEnemy); unit.SetMeta("timeline_shape", I(op, "shape"));
                    GameLog.I($"[Timeline.SHAPE] unit={unitId} tick={op.T} shape={I(op, "shape")} model={unit.ModelKey}"); break;
                }
            case "despawn":
                {
                    var unitId = I(op, "unit"); var delay = I(op, "delay_ticks"); var deathFade = IsDeathFade(op);
                    // fast_forward 是同一个游戏 tick 开始执行；死亡淡出是游戏时间，不能
                    // 借用渲染节点的连续计时器。delay=0 只适用于战后 full materialization。
                    if (delay == 0) DespawnActor(unitId, deathFade);
                    else _visualRemovalAt.Add(unitId, (TickToTimeUsec(op.T + delay), deathFade));
                    break;
                }
            case "actor_visible":
                {
                    // There are three modes: show, hide only the warrior, or hide fully. Most
                    // branches write desired-visibility maps, and SyncTrackUnitVisibility then
                    // applies them to the nodes.
                    var unitId = I(op, "unit"); var visible = op.Fields["visible"].GetBoolean();
                    var hideWarrior = op.Fields.TryGetValue("hide_warrior", out var hide) && hide.ValueKind == JsonValueKind.True;
                    var entity = _resolve(unitId);
                    // An entity counts as alive only when resolved, valid and not queued for
                    // deletion. Each branch below checks this before touching it.
                    var alive = entity is not null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion();
                    if (visible)
                    {
                        if (alive)
                        {
                            EnsureEntityBinding(unitId, entity!);
                            RecordExternalHideWarrior(unitId, false, entity);
                            // An animation-managed unit records visibility for its timeline
                            // sprite. Any other unit records it for its native model and restores
                            // its shadow flag in the model state.
                            if (_animations.ContainsKey(unitId))
                            {
                                _animSpriteDesiredVisible[unitId] = true;
                            }
                            else
                            {
                                _nativeModelVisible[unitId] = true;
                                // 匹配原生模型的活绑定也恢复阴影（阴影独立于 Host 的
                                // 治疗/MORPH 模型可见性）。
                                if (_modelStates.TryGetValue(unitId, out var state))
                                {
                                    _modelStates[unitId] = (state.Item1, true, state.Item3);
                                }
                            }
                            // A timeline shadow gets a desired flag. Without one, the unit leaves
                            // the anim-hidden shadow set, and native-model units also get their
                            // native shadow shown.
                            if (_shadows.ContainsKey(unitId))
                            {
                                _timelineShadowDesiredVisible[unitId] = true;
                            }
                            else
                            {
                                if (_animations.ContainsKey(unitId))
                                {
                                    _animHiddenNativeShadowUnits.Remove(unitId);
                                }
                                else
                                {
                                    _animHiddenNativeShadowUnits.Remove(unitId);
                                    _nativeShadowVisible[unitId] = true;
                                }
                            }
                            SyncTrackUnitVisibility(unitId, entity!);
                        }
                        else
                        {
                            // For a dead entity only the hide_warrior record is cleared, since
                            // there are no nodes to show.
                            RecordExternalHideWarrior(unitId, false, null);
                        }
                    }
                    else if (hideWarrior)
                    {
                        // hide_warrior on a dead entity does nothing.
                        if (alive)
                        {
                            RecordExternalHideWarrior(unitId, true, entity!);
                            SyncTrackUnitVisibility(unitId, entity!);
                        }
                    }
                    else if (alive)
                    {
                        EnsureEntityBinding(unitId, entity!);
                        if (_animations.ContainsKey(unitId)) _animSpriteDesiredVisible[unitId] = false;
                        else _nativeModelVisible[unitId] = false;
                        if (_shadows.ContainsKey(unitId))
                        {
                            _timelineShadowDesiredVisible[unitId] = false;
                        }
                        else if (_animations.ContainsKey(unitId))
                        {
                            // The native shadow's visibility is saved only once, before the first
                            // hide, so repeated hides keep the first saved value.
                            if (!_nativeShadowVisible.ContainsKey(unitId))
                            {
                                var nativeShadow = entity!.GetNodeOrNull<CanvasItem>("Shadow");
                                if (nativeShadow is not null && GodotObject.IsInstanceValid(nativeShadow)) _nativeShadowVisible[unitId] = nativeShadow.Visible;
                            }
                            _animHiddenNativeShadowUnits.Add(unitId);
                        }
                        else
                        {
                            _nativeShadowVisible[unitId] = false;
                        }
                        SyncTrackUnitVisibility(unitId, entity!);
                    }
                    else
                    {
                        // 实体已失效时 Timeline 既不是 Actor 子节点，也不会收到回调，
                        // 所以只能直接隐藏时间轴自己的动画与阴影节点。
                        if (_animations.TryGetValue(unitId, out var animated) && GodotObject.IsInstanceValid(animated.Sprite))
                        {
                            animated.Sprite.Visible = false;
                        }
                        if (_shadows.TryGetValue(unitId, out var animatedShadow) && GodotObject.IsInstanceValid(animatedShadow.Sprite))
                        {
                            animatedShadow.Sprite.Visible = false;
                        }
                    }
                    // The log shows -1 when the unit has no timeline animation.
                    var summonImage = _animations.TryGetValue(unitId, out var managed) ? managed.Image : -1;
                    GameLog.I($"[Timeline.ACTOR_VISIBLE] unit={unitId} tick={op.T} visible={visible} image={summonImage}");
                    break;
                }
            case "actor_pose_hold":
                {
                    var unitId = I(op, "unit");
                    // The indexer requires an existing animation for the unit and throws
                    // KeyNotFoundException otherwise.
                    var pose = _animations[unitId];
                    _frozenDrawings.Add(pose);
                    GameLog.I($"[Timeline.ACTOR_POSE_HOLD] unit={unitId} tick={op.T} image={pose.Image}");
                    break;
                }
            case "actor_scale_y":
                {
                    var unitId = I(op, "unit"); var value = op.Fields["value"].GetSingle();
                    // Both an animation and a timeline shadow must exist for the unit, because
                    // each indexer throws when its key is missing.
                    ScaleAboutFoot(_animations[unitId].Sprite, value);
                    ScaleAboutFoot(_shadows[unitId].Sprite, value);
                    GameLog.I($"[Timeline.ACTOR_SCALE_Y] unit={unitId} tick={op.T} value={value:F8}");
                    break;
                }
            case "alpha":
                {
                    var unitId = I(op, "unit");
                    if (op.Fields.TryGetValue("samples", out var alphaSamples))
                    {
                        var now = TickToTimeUsec(op.T);
                        // Add throws if the unit already has an alpha track. The tracks are
                        // advanced at once so the first sample applies during this call.
                        _actorAlphaTracks.Add(unitId, new(alphaSamples, op.Fields["include_shadow"].GetBoolean(), now));
                        AdvanceAlphaTracks(now);
                        break;
                    }
                    var delay = I(op, "delay_ticks"); var ticks = I(op, "ticks"); var target = op.Fields["alpha"].GetSingle();
                    // Official AddLingshenSkin/DelLingshen switch is immediate. Do not
                    // create a one-frame timer that would arrive after the model itself
                    // moved to its next programmed position.
                    if (ticks == 0 && delay == 0) { _actorFades.Remove(unitId); ApplyOpacity(unitId, target); }
                    else _actorFades[unitId] = new(op.Fields["from"].GetSingle(), target, TickToTimeUsec(op.T + delay), ticks);
                    break;
                }
            case "status_alpha":
                {
                    var unitId = I(op, "unit"); var delay = I(op, "delay_ticks"); var target = op.Fields["alpha"].GetSingle();
                    // Zero delay applies at once. Otherwise the change is queued by unit, and Add
                    // throws if one is already pending.
                    if (delay == 0) ApplyStatusOpacity(unitId, target);
                    else _statusOpacityAt.Add(unitId, (TickToTimeUsec(op.T + delay), target));
                    break;
                }
            case "death":
                // clear_status_visuals is false when absent.
                ApplyDeath(I(op, "unit"), S(op, "style"), op.Fields.TryGetValue("clear_status_visuals", out var clear) && clear.GetBoolean());
                break;
            case "revive":
                ApplyRevive(op);
                break;
            case "skill_tip":
                ApplySkillTip(op);
                break;
            case "floating_text":
                ApplyFloatingText(op);
                // The floating text is applied before OnFloatingTextOp runs.
                OnFloatingTextOp(op);
                break;
            case "battle_bubble":
                ApplyBattleBubble(op);
                break;
            case "buff_layer_badge":
                ApplyBuffLayerBadge(op);
                break;
            case "unit_tint":
                ApplyUnitTintOp(op);
                break;
            case "unit_pose":
                ApplyUnitPoseOp(op);
                break;
            case "unit_scale":
                ApplyUnitScaleOp(op);
                break;
            case "battle_link":
                ApplyBattleLinkOp(op);
                break;
            case "unit_attach":
                ApplyUnitAttachOp(op);
                break;
            case "role_badge":
                ApplyRoleBadgeOp(op);
                break;
            case "tactics_mark":
                ApplyTacticsMarkOp(op);
                break;
            case "intent_telegraph":
                ApplyIntentTelegraphOp(op);
                break;
            case "foot_indicator":
                ApplyFootIndicatorOp(op);
                break;
            case "lingbao_stage":
                ApplyLingBaoStageOp(op);
                break;
            case "jump_attack":
                ApplyJumpAttackOp(op);
                // All three dash kinds run their own handler and then the shared OnDashOp, in that
                // order.
                OnDashOp(op);
                break;
            case "flash_move":
                ApplyFlashMoveOp(op);
                OnDashOp(op);
                break;
            case "force_move":
                ApplyForceMoveOp(op);
                OnDashOp(op);
                break;
            case "action_fail":
                ApplyActionFailOp(op);
                break;
            case "battle_env":
                ApplyBattleEnvOp(op);
                // battle_env updates both the environment and its overlay from the same op.
                ApplyFieldEnvOverlayOp(op);
                break;
            case "pet_bless_trigger":
                ApplyPetBlessTrigger(op);
                break;
            case "phase_step":
                ApplyPhaseStepOp(op);
                break;
            case "hp_bar_style":
                ApplyHpBarStyleOp(op);
                break;
            case "camera_cue":
                ApplyCameraCueOp(op);
                break;
            case "battle_music":
                ApplyBattleMusicOp(op);
                break;
            case "battle_voice":
                ApplyBattleVoiceOp(op);
                break;
            case "school_gauge":
                ApplySchoolGaugeOp(op);
                break;
            case "qte_prompt":
                ApplyQtePromptOp(op);
                break;
            case "war_anim_speedup":
                ApplyWarAnimSpeedupOp(op);
                // The speedup is applied before the local model sync, which gets the op's optional
                // unit.
                SyncWave9ALocalModelSpeedup(TryReadOptionalUnit(op));
                break;
            case "huanmo":
                ApplyHuanMoOp(op);
                break;
            case "com_warride":
                ApplyWarRideOp(op);
                break;
            case "war_avatar_effect":
                ApplyWarAvatarEffectOp(op);
                break;
            default:
                // Any op name not listed above ends playback of this op with an exception rather
                // than being skipped.
                throw new NotSupportedException("[Timeline.UNKNOWN_OP] " + op.Op);
        }
    }
}
