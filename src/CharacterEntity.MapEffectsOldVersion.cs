/*
 * Loads map aura and footprint data for a character asynchronously. Each frame it turns elapsed
 * time into whole effect ticks that drive aura phase capture, footprint spawning and fading, and
 * the placement of aura part sprites. Both loaders discard their result when the node has left the
 * tree or _mapEffectsVersion no longer matches, so only the latest request is applied. Ticks carry
 * a fractional remainder between frames. With an integrated playback, tracks advance in sub-frame
 * segments so phases are sampled at the tick where they change.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

// First-commit version of the map aura/footprint loading and drawing of CharacterEntity.HeadPathEffects.cs, written against another
// version of OfficialMapEffectPlayback (LoadAsync, Texture, Layer.OverTime, ShadowColorR...) that exists nowhere.
// CharacterEntity.HeadPathEffects.cs now uses the matching bodies of CharacterEntity.MapEffectsClosureVersion.cs. Kept out of the build (see README).
public partial class CharacterEntity : CharacterBody2D
{
    /// <summary>
    /// Effects and capabilities load concurrently, and each inner task checks the version on its
    /// own, so one may apply while the other is discarded.
    /// </summary>
    async Task LoadMapEffectsAsync(System.Text.Json.JsonElement effects, System.Text.Json.JsonElement capabilities, int version)
    {
        await Task.WhenAll(LoadEffectsAsync(), LoadCapabilitiesAsync());

        async Task LoadEffectsAsync()
        {
            var loaded = await OfficialMapEffectPlayback.LoadAsync(effects);
            if (!IsInsideTree() || version != _mapEffectsVersion) return;
            _footprintPlan = loaded.Footprint;
            // Aura time restarts at the current tick, and the first footprint is due on the next
            // tick.
            _mapAuraStart = _mapEffectTick;
            _nextFootprintTick = _mapEffectTick + 1;
            // Lower and upper auras get separate views at z -20 and 530, so the upper one draws
            // over the lower.
            if (loaded.Aura is { } lower) _lowerAura = NewAuraView(lower, "MapAuraBelow", -20);
            if (loaded.UpperAura is { } upper)
            {
                _upperAura = NewAuraView(upper, "MapAuraAbove", 530);
            }
        }

        async Task LoadCapabilitiesAsync()
        {
            var loaded = await OfficialMapEffectPlayback.LoadCapabilitiesAsync(capabilities);
            // A null result keeps the previous shadow alpha and role offset; otherwise alpha
            // changes only when present, while the offset is always replaced.
            if (!IsInsideTree() || version != _mapEffectsVersion || loaded == null) return;
            if (loaded.ShadowAlpha is { } a) _mapAuraShadowAlpha = a;
            _mapAuraRoleOffset = new Vector2(loaded.RoleOffsetX, loaded.RoleOffsetY);
        }
    }

    void TickMapEffects(double delta, WasReader.ComponentPlayback playback = null)
    {
        // With nothing loaded no tick accounting happens, so the remainder stays frozen.
        if (_lowerAura == null && _upperAura == null && _footprintPlan == null) return;
        var beforeTicks = _mapEffectRemainder;
        double advancedSeconds = 0;
        // Example: remainder 0.7 plus a frame worth 1.6 ticks gives 2.3, so two ticks run and 0.3
        // carries over.
        var exactTicks = beforeTicks + delta * TITLE_EFFECT_TICKS_PER_SEC;
        var steps = (int)exactTicks;
        _mapEffectRemainder = exactTicks - steps;
        // Tracks are advanced here only when a playback is supplied and the aura is
        // kernel-aligned.
        var integratedAura = playback != null && HasKernelAlignedAura;
        var show = ShowGroundMapEffects;
        var showFootprint = ShowFootprintEffects;
        System.Text.Json.JsonElement offsets = default;
        // Script offsets on the component playback's aura, when present, suppress phase capture
        // for the whole frame.
        var scripted = (playback ?? _componentPlayback) is { } componentPlayback
            && componentPlayback.TryGetMapEffects(out var scriptedEffects, out _)
            && scriptedEffects.TryGetProperty("aura", out var aura)
            && aura.TryGetProperty("ScriptOffsets", out offsets);
        if (!showFootprint) ClearFootprintMarks();
        if (!scripted)
        {
            // Without script offsets, phases are captured when effects are shown and reset to null
            // when hidden.
            if (show) CaptureAuraPhases(playback);
            else { if (_lowerAura != null) _lowerAura.PhaseY = null; if (_upperAura != null) _upperAura.PhaseY = null; }
        }
        // A due tick of 0 marks stopped footprints; starting to move schedules the next mark one
        // interval ahead rather than at once.
        if (showFootprint && _moving && _footprintPlan != null && _nextFootprintTick == 0)
            _nextFootprintTick = _mapEffectTick + _footprintInterval;
        for (var step = 1; step <= steps; step++)
        {
            _mapEffectTick++;
            // Phases are recaptured mid-frame only when a view's phase differs from the plan's
            // phase start at this tick.
            if (show && !scripted && integratedAura &&
                ((_lowerAura != null && _lowerAura.Phase != _lowerAura.Plan.PhaseStart(_mapEffectTick - _mapAuraStart)) ||
                 (_upperAura != null && _upperAura.Phase != _upperAura.Plan.PhaseStart(_mapEffectTick - _mapAuraStart))))
            {
                // Example: remainder 0.3 at step 2 gives (2 - 0.3) / rate seconds into the frame,
                // and tracks advance only the part not yet advanced.
                var segmentSeconds = (step - beforeTicks) / TITLE_EFFECT_TICKS_PER_SEC;
                playback.Tracks.Advance(segmentSeconds - advancedSeconds);
                advancedSeconds = segmentSeconds;
                CaptureAuraPhases(playback);
            }
            // Footprint work happens only on the due tick, which never matches while the due tick
            // is 0 and ticks are positive.
            if (_mapEffectTick != _nextFootprintTick) continue;
            if (_moving)
            {
                // Airborne marks use z 989, flight scale and the flight position; ground marks use
                // z -35 at the character's global position.
                var airborne = _flying || _flightBlend > 0f;
                var sprite = NewMapEffectSprite("OfficialFootprint", airborne ? 989 : -35);
                sprite.TopLevel = true;
                sprite.ZAsRelative = false;
                if (airborne) sprite.Scale = Vector2.One * FlightScale;
                var anchor = airborne ? GlobalPosition + FlightPosition(Vector2.Zero) : GlobalPosition;
                // Marks are top-level, so they stay where they were laid instead of following the
                // character.
                _footprintMarks.Add((sprite, _mapEffectTick, _currentDir, anchor, null));
                _nextFootprintTick += _footprintInterval;
            }
            else
            {
                // On stopping, scheduling resets, and if the plan fades, the newest mark starts
                // fading once.
                _nextFootprintTick = 0;
                if (_footprintPlan.FadeStep > 0 && _footprintMarks.Count > 0)
                {
                    var mark = _footprintMarks[^1];
                    if (mark.FadeStart == null)
                    {
                        mark.FadeStart = _mapEffectTick;
                        // The list holds value tuples, so the changed copy must be written back.
                        _footprintMarks[^1] = mark;
                    }
                }
            }
        }
        // The rest of the frame time is advanced so tracks move by exactly delta per frame.
        if (integratedAura && delta > advancedSeconds) playback.Tracks.Advance(delta - advancedSeconds);
        if (show && !scripted) CaptureAuraPhases(playback);
        // A non-zero content jump height overrides the playback stand Y and is negated.
        var standY = _contentJumpHeight != 0f ? -(int)_contentJumpHeight : playback?.MapAuraStandY ?? 0;
        RenderAura(_lowerAura);
        RenderAura(_upperAura);
        for (var i = _footprintMarks.Count - 1; i >= 0; i--)
        {
            var mark = _footprintMarks[i];
            var frame = _footprintPlan.Sample(_mapEffectTick - mark.Start, mark.Dir);
            // Alpha falls from 256 by FadeStep per tick once fading starts; for example, step 32
            // removes the mark 8 ticks later.
            var alpha = mark.FadeStart is { } fadeStart ? 256 - (_mapEffectTick - fadeStart) * _footprintPlan.FadeStep : 256L;
            if (frame == null || alpha <= 0)
            {
                mark.Sprite.Visible = false;
                mark.Sprite.QueueFree();
                _footprintMarks.RemoveAt(i);
                continue;
            }
            if (mark.FadeStart != null)
            {
                var color = mark.Sprite.Modulate;
                color.A = alpha / 256f;
                mark.Sprite.Modulate = color;
            }
            ShowMapEffect(mark.Sprite, frame, mark.Anchor);
        }
        void RenderAura(AuraView view)
        {
            if (view == null || view.Plan.Cycle.Parts == null) return;
            if (!show)
            {
                view.Sprite.Visible = false;
                return;
            }
            // Time within the plan's OverTime period drives shadow tinting, curve velocity and
            // layer choice.
            var overTime = (int)((_mapEffectTick - _mapAuraStart) % view.Plan.OverTime);
            var component = standY + (int)Mathf.Round(_mapAuraRoleOffset.Y);
            var sprite = view.Plan.Cycle.Parts[view.Phase][0, 0];
            if (sprite == null)
            {
                view.Sprite.Visible = false;
                return;
            }
            var texture = OfficialMapEffectPlayback.Texture(sprite);
            if (!ReferenceEquals(view.Sprite.Texture, texture))
            {
                view.Sprite.Texture = texture;
            }
            // From ShadowStart on, the sprite takes the inverted shadow color; otherwise it is
            // white at 0.75 alpha.
            var modulate = view.Plan.ShadowStart > 0 && overTime >= view.Plan.ShadowStart
                ? new Color((255 - view.Plan.ShadowColorR) / 255f, (255 - view.Plan.ShadowColorG) / 255f, (255 - view.Plan.ShadowColorB) / 255f)
                : new Color(Colors.White, 0.75f);
            // A capability shadow alpha replaces it with white whose alpha is lerped from the
            // current red channel.
            if (_mapAuraShadowAlpha.HasValue) modulate = new Color(1f, 1f, 1f, Mathf.Lerp(modulate.R, 1f, _mapAuraShadowAlpha.Value));
            view.Sprite.Modulate = modulate;
            view.Sprite.Visible = true;
            view.Sprite.Position = new Vector2(sprite.KeyX, view.Plan.TextureH - sprite.KeyY + component + view.Plan.Cycle.OriginalOffY);
            var positions = view.Plan.Trigger == null || view.Phase != 0
                ? view.Plan.Cycle.Pivots
                : view.Plan.Trigger.Pivots;
            for (var i = 0; i < view.Parts.Length; i++)
            {
                var part = positions != null && i < positions.Length ? positions[i] : null;
                WasReader.SpriteFrame[][] layer;
                // Layer choice runs in this order: trigger parts in phase 0, cycle parts once
                // PhaseY reaches EndTime, then the before-time parts. After that comes the late
                // layer once overTime - 1 reaches its Y, and otherwise the after-time parts.
                if (view.Plan.Trigger != null && view.Phase == 0) layer = view.Plan.Trigger.Parts;
                else if (view.Plan.Cycle.EndTime != 0 && view.PhaseY >= view.Plan.Cycle.EndTime.Value) layer = view.Plan.Cycle.Parts;
                else if (overTime < 1) layer = view.Plan.AfterPartsBeforeTime;
                else if (view.Plan.AfterCyclePartsAtOverTimeY is { } late && overTime - 1 >= late.Y) layer = late.Parts;
                else layer = view.Plan.AfterPartsAfterTime;
                // component restarts from standY for each part, dropping the role offset applied
                // to the body sprite above.
                component = standY;
                if (view.Plan.CurveVelocityY is { } velocity && overTime >= velocity.Start)
                    component -= velocity.Velocity * (int)(overTime - velocity.Start);
                component += GetMapAuraScriptOffsetY(view, i);
                var bodyAnchor = part?.MainPartActionRole ?? 0;
                // The per-body-part offset table applies when the part's anchor is -1 or more;
                // otherwise the capability role offset is used.
                if (view.Plan.RoleOffsetYByMainPart is { } byBody && bodyAnchor >= -1)
                    component += (int)Mathf.Round(byBody[bodyAnchor]);
                else component += (int)Mathf.Round(_mapAuraRoleOffset.Y);
                WasReader.SpriteFrame partSprite = null;
                var pivot = part?.Parts?.Length > 0 ? part.Parts[0] : null;
                if (pivot != null)
                {
                    // Action and direction layers are 1-based, and missing entries give null,
                    // which hides the part below.
                    partSprite = layer?.ElementAtOrDefault(pivot.ActionLayer - 1)?.ElementAtOrDefault(pivot.DirectionLayer - 1);
                    // For anchored parts, frames with OffsetY beyond ±69 are copied with OffsetY
                    // set to 0.
                    if (bodyAnchor >= 0 && partSprite is { OffsetY: > 69 or < -69 })
                        partSprite = new WasReader.SpriteFrame(
                            partSprite.Width, partSprite.Height, partSprite.KeyX, partSprite.KeyY,
                            partSprite.OffsetX, 0, partSprite.Terrain, partSprite.Auxiliary,
                            partSprite.Pixels, partSprite.IsTexture);
                }
                // Parts without a pivot, with anchor -2 or below, or without a frame are hidden.
                if (pivot == null || bodyAnchor <= -2 || partSprite == null)
                {
                    view.Parts[i].Visible = false;
                    continue;
                }
                view.Parts[i].Texture = OfficialMapEffectPlayback.Texture(partSprite);
                view.Parts[i].Position = new Vector2(
                    sprite.KeyX + pivot.X - partSprite.KeyX,
                    component - view.Plan.TextureH + partSprite.KeyY + view.Plan.Cycle.OriginalOffY + pivot.Y - (view.Plan.Cycle.OriginalOffX ? 34 : 0));
                view.Parts[i].Visible = true;
            }
        }
    }

    void CaptureAuraPhases(WasReader.ComponentPlayback playback)
    {
        // Phases are sampled at aura-relative ticks from each plan's cycle key and texture height.
        var tick = _mapEffectTick - _mapAuraStart;
        CaptureAuraPhase(_lowerAura);
        CaptureAuraPhase(_upperAura);
        void CaptureAuraPhase(AuraView view)
        {
            if (view != null) view.PhaseY = playback.Tracks.PhaseY(view.Plan.Cycle.Key, tick, view.Plan.TextureH);
        }
    }
}
