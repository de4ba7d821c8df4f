/*
 * Applies per-unit battle timeline ops to the scene: death, revive, skill tips, floating text,
 * chat bubbles, buff layer badges and the status-added HP-bar reveal. ApplyDeath and ApplyRevive
 * share the _terminal set and the animation stores (_animations, _frozenDrawings, _drawings), so a
 * revive knows whether it follows a death and must drop frozen frames. Op times become display
 * times through TickToTimeUsec once playback has started; otherwise the current clock is used.
 * Bubbles and badges are kept in dictionaries, and the Update methods free expired or invalid
 * entries and re-place the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DtoTimelineOp = Lordemex.SharedLogic.Network.Dto.Game.TimelineOp;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Godot.Node
{
    /// <summary>
    /// Downs a unit by clearing its track, HP feedback, skin mount and camera afterimage state. The
    /// "vanish" style hides the whole unit. Any other style restores the down pose and, while an
    /// animation entry exists for the unit, hides the model and stops its processing.
    /// </summary>
    private void ApplyDeath(int unit, string style, bool clearStatusVisuals = false)
    {
        ClearTrackUnitState(unit);
        OnHpFeedbackUnitDowned(unit);
        OnSkinMountUnitDowned(unit);
        ClearCameraAfterimageUnitState(unit);
        // ApplyRevive removes the unit from this set and treats a successful removal as coming
        // back from death.
        _terminal.Add(unit);
        var target = Unit(unit);
        if (style == "vanish") target.Visible = false;
        else
        {
            target.RestoreDownPose();
            if (_animations.ContainsKey(unit))
            {
                target.Model.Visible = false;
                target.Model.SetProcess(false);
            }
        }
        if (clearStatusVisuals)
        {
            // RemoveStatus 会从索引中删除键；先物化键集合再逐个移除。
            foreach (var key in _statuses.Keys.Where(key => key.unit == unit).ToArray()) RemoveStatus(unit, key.id);
            foreach (var key in _statusAlphas.Keys.Where(key => key.unit == unit).ToArray()) RemoveStatus(unit, key.id);
            foreach (var key in _statusJitters.Keys.Where(key => key.unit == unit).ToArray()) RemoveStatus(unit, key.id);
            // Palettes are keyed by unit alone, so the palette is removed through the status id it
            // stores.
            if (_palettes.TryGetValue(unit, out var palette)) RemoveStatus(unit, palette.StatusId);
        }
    }

    /// <summary>
    /// Revives a unit. The track state is cleared before the unit is resolved, so it is reset even
    /// when the unit cannot be found; in that case the unit stays in _terminal.
    /// </summary>
    private void ApplyRevive(DtoTimelineOp op)
    {
        var unitId = I(op, "unit");
        ClearTrackUnitState(unitId);
        var target = _resolve(unitId);
        if (target == null || !GodotObject.IsInstanceValid(target)) return;
        // HP is optional and is synced only when it is a JSON number.
        if (op.Fields.TryGetValue("hp", out var hp) && hp.ValueKind == JsonValueKind.Number)
            target.同步气血(hp.GetInt32());
        var fromTerminal = _terminal.Remove(unitId);
        target.Visible = true;
        // Resets the modulate to white so any tint applied before the revive is cleared.
        target.Modulate = Colors.White;
        target.复活重置();
        // Discards every frozen drawing whose op targets this unit, and drops the unit's current
        // animation when it is one of them.
        foreach (var stale in _frozenDrawings.Where(d =>
                     d.Op.Fields.TryGetValue("unit", out var unit) && unit.ValueKind == JsonValueKind.Number &&
                     unit.GetInt32() == unitId).ToArray())
        {
            _frozenDrawings.Remove(stale);
            if (_animations.TryGetValue(unitId, out var current) && ReferenceEquals(current, stale)) _animations.Remove(unitId);
            _drawings.Remove(stale);
            if (GodotObject.IsInstanceValid(stale.Sprite))
            {
                // The sprite is detached first so it leaves the tree at once instead of lingering
                // until QueueFree frees it at the end of the frame.
                stale.Sprite.GetParent()?.RemoveChild(stale.Sprite);
                stale.Sprite.QueueFree();
            }
        }
        if (_animations.TryGetValue(unitId, out var frozen))
        {
            // animation die 的冻结末帧不能跨越复活保留；最终模型帧必须由正常生命状态接管。
            if (fromTerminal || (frozen.Op.Fields.TryGetValue("action", out var action) &&
                                 action.GetString() == "die"))
            {
                _animations.Remove(unitId);
                _frozenDrawings.Remove(frozen);
                _drawings.Remove(frozen);
                if (GodotObject.IsInstanceValid(frozen.Sprite))
                {
                    frozen.Sprite.GetParent()?.RemoveChild(frozen.Sprite);
                    frozen.Sprite.QueueFree();
                }
            }
        }
        // An animation that is still present is one that survived the check above, so the model
        // stays hidden and the animation keeps drawing the unit.
        if (_animations.ContainsKey(unitId))
        {
            if (_modelStates.ContainsKey(unitId))
                _modelStates[unitId] = (target, true, true);
            if (target.Model is { } groupedModel && GodotObject.IsInstanceValid(groupedModel))
            {
                groupedModel.Visible = false;
                groupedModel.SetProcess(false);
            }
        }
        else
        {
            // With no animation left, the model becomes visible and processes again, the model
            // state entry is dropped and any stored shadow replacement is freed.
            if (target.Model is { } model && GodotObject.IsInstanceValid(model))
            {
                model.Visible = true;
                model.SetProcess(true);
            }
            _modelStates.Remove(unitId);
            if (_shadows.Remove(unitId, out var shadow))
            {
                if (GodotObject.IsInstanceValid(shadow.Item3))
                {
                    shadow.Item3.GetParent()?.RemoveChild(shadow.Item3);
                    shadow.Item3.QueueFree();
                }
                // Item2 holds the visibility the unit's own "Shadow" child gets back.
                if (target.GetNodeOrNull<Node2D>("Shadow") is { } restored &&
                    GodotObject.IsInstanceValid(restored))
                    restored.Visible = shadow.Item2;
            }
        }
        // Makes every status layer sprite of the unit visible again.
        foreach (var (key, status) in _statuses)
            if (key.unit == unitId)
                foreach (var layer in status.AllLayers())
                    if (GodotObject.IsInstanceValid(layer.Sprite)) layer.Sprite.Visible = true;
        OnHpFeedbackUnitRevived(unitId);
        OnSkinMountUnitRevived(unitId);
        GameLog.I($"[Timeline.REVIVE] unit={unitId} hp={target.气血}");
    }

    /// <summary>
    /// Shows a skill tip above a unit. It needs a numeric "unit", non-empty "text" and a resolvable
    /// unit; otherwise nothing happens.
    /// </summary>
    private void ApplySkillTip(DtoTimelineOp op)
    {
        if (!op.Fields.TryGetValue("unit", out var unitV) || unitV.ValueKind != JsonValueKind.Number)
            return;
        var unitId = unitV.GetInt32();
        string? text =
            op.Fields.TryGetValue("text", out var textV) && textV.ValueKind == JsonValueKind.String ? textV.GetString() : null;
        if (string.IsNullOrEmpty(text)) return;
        var unit = _resolve(unitId);
        if (unit == null || !GodotObject.IsInstanceValid(unit)) return;
        int lifeTicks =
            op.Fields.TryGetValue("life_ticks", out var lifeV) && lifeV.ValueKind == JsonValueKind.Number ? lifeV.GetInt32() : 60;
        // Timeline timing is used only when a completion is set and playback has started.
        // Otherwise the tip starts now and the expiry passed is 0.
        var hasPlayer = _completion != null && _started != 0;
        var started = hasPlayer ? TickToTimeUsec(op.T) : Time.GetTicksUsec();
        var expireAt = (ulong)(hasPlayer ? (long)TickToTimeUsec(op.T + lifeTicks) : 0L);
        try
        {
            DamageFloatDisplay.SpawnSkillTip(unit, text, lifeTicks, expireAt, started, SpeedMultiplier);
            ClientDiag.V($"[Timeline.SKILL_TIP·OK] unit=#{unitId}({unit.UnitName}) text='{text}' life_ticks={lifeTicks}");
        }
        catch (Exception e) { GameLog.E("[Timeline.SKILL_TIP·ERR] " + e.Message); }
    }

    /// <summary>
    /// Works like ApplySkillTip, but whitespace-only text is also rejected and timeline timing
    /// depends only on _started being positive.
    /// </summary>
    private void ApplyFloatingText(DtoTimelineOp op)
    {
        if (!op.Fields.TryGetValue("unit", out var unitValue) ||
            unitValue.ValueKind != JsonValueKind.Number)
            return;
        var unitId = unitValue.GetInt32();
        var text = op.Fields.TryGetValue("text", out var textValue) &&
                   textValue.ValueKind == JsonValueKind.String ? textValue.GetString() : null;
        if (string.IsNullOrWhiteSpace(text)) return;
        var unit = _resolve(unitId);
        if (unit == null || !GodotObject.IsInstanceValid(unit)) return;
        var color = TryReadOptionalString(op, "color");
        var lifeTicks = op.Fields.TryGetValue("life_ticks", out var lifeValue) &&
                        lifeValue.ValueKind == JsonValueKind.Number ? lifeValue.GetInt32() : 60;
        var spawnUsec = _started > 0 ? TickToTimeUsec(op.T) : Time.GetTicksUsec();
        var expireUsec = (ulong)(_started > 0 ? (long)TickToTimeUsec(op.T + lifeTicks) : 0L);
        // The tone is resolved from the optional "color" field together with the text.
        var tone = DORSAREN.UI.OfficialKit.OfficialBattleGraphicFontTip.ResolveTone(color, text);
        try
        {
            DamageFloatDisplay.SpawnGraphicFontTip(
                unit, text, tone, lifeTicks, expireUsec, spawnUsec, SpeedMultiplier);
            ClientDiag.V($"[Timeline.FLOATING_TEXT·OK] unit=#{unitId}({unit.UnitName}) text='{text}' color='{color}' tone={tone} life_ticks={lifeTicks}");
        }
        catch (Exception exception) { GameLog.E("[Timeline.FLOATING_TEXT·ERR] " + exception.Message); }
    }

    /// <summary>
    /// Keeps at most one bubble per unit. Any existing bubble is freed first, so a new op replaces
    /// it, and a clear flag or blank text leaves the unit with no bubble. Unit 0 is ignored.
    /// </summary>
    private void ApplyBattleBubble(DtoTimelineOp op)
    {
        var payload = op.ReadPayload<BattleBubbleOpPayload>();
        if (payload.Unit == 0) return;
        if (_battleBubbles.Remove(payload.Unit, out var existing) &&
            GodotObject.IsInstanceValid(existing.Node) && !existing.Node.IsQueuedForDeletion())
            existing.Node.QueueFree();
        if (payload.Clear || string.IsNullOrWhiteSpace(payload.Text))
        {
            GameLog.I($"[Timeline.BATTLE_BUBBLE] op=clear unit={payload.Unit}");
            return;
        }
        var unit = _resolve(payload.Unit);
        if (unit == null || !GodotObject.IsInstanceValid(unit) || !unit.IsInsideTree()) return;
        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(unit);
        if (layer == null) return;
        // "nine_slice", "nineslice" and "classic", in any letter case, select NineSlice. Any other
        // value, including null, falls back to Wechat.
        var styleName = string.Equals(payload.Style, "nine_slice", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(payload.Style, "nineslice", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(payload.Style, "classic", StringComparison.OrdinalIgnoreCase)
            ? DORSAREN.UI.OfficialKit.BattleChatBubbleStyle.NineSlice
            : DORSAREN.UI.OfficialKit.BattleChatBubbleStyle.Wechat;
        var bubble = DORSAREN.UI.OfficialKit.OfficialSkinPresets.InstantiateKit<DORSAREN.UI.OfficialKit.OfficialBattleChatBubble>(
            "res://client/scripts/ui/official_kit/OfficialBattleChatBubble.tscn", $"BattleBubble_{payload.Unit}");
        // The absolute z index 1010 keeps bubbles above buff badges, which use 1005.
        bubble.ZIndex = 1010;
        bubble.ZAsRelative = false;
        bubble.Configure(payload.Text, styleName);
        layer.AddChild(bubble);
        // A non-positive duration falls back to 180 ticks.
        var ticks = payload.DurationTicks > 0 ? payload.DurationTicks : 180;
        // Without a started timeline, ticks count at 60 per second scaled by speed, with the speed
        // floored at 0.01. For example, 180 ticks at speed 2 give 180 × 1,000,000 / 120 =
        // 1,500,000 µs.
        var expireUsec = _started > 0
            ? TickToTimeUsec(op.T + ticks)
            : Time.GetTicksUsec() + (ulong)(ticks * 1_000_000d / (60d * Math.Max(0.01, SpeedMultiplier)));
        var active = new ActiveBattleBubble(bubble, unit, expireUsec);
        _battleBubbles[payload.Unit] = active;
        PlaceBattleBubble(active);
        // Turns on per-frame processing so the bubble can follow the unit and be freed when it
        // expires.
        SetProcess(true);
        GameLog.I($"[Timeline.BATTLE_BUBBLE] op=show unit={payload.Unit} style={styleName} ticks={ticks} text='{payload.Text}'");
    }

    /// <summary>
    /// Creates, updates or removes one badge per (unit, buff id) key, then re-stacks all badges of
    /// that unit.
    /// </summary>
    private void ApplyBuffLayerBadge(DtoTimelineOp op)
    {
        var payload = op.ReadPayload<BuffLayerBadgeOpPayload>();
        if (payload.Unit == 0 || string.IsNullOrWhiteSpace(payload.BuffId)) return;
        var key = (payload.Unit, payload.BuffId);
        // A badge is removed when it is hidden, or when it is not permanent and has no stacks and
        // no remaining turns.
        if (!payload.Visible || (!payload.Permanent && payload.Stacks <= 0 && payload.RemainingTurns <= 0))
        {
            if (_buffBadges.Remove(key, out var removed) && GodotObject.IsInstanceValid(removed.Node) && !removed.Node.IsQueuedForDeletion())
                removed.Node.QueueFree();
            UpdateBuffBadgesForUnit(payload.Unit);
            GameLog.I($"[Timeline.BUFF_LAYER_BADGE] op=remove unit={payload.Unit} buff='{payload.BuffId}'");
            return;
        }
        var unit = _resolve(payload.Unit);
        if (unit == null || !GodotObject.IsInstanceValid(unit) || !unit.IsInsideTree()) return;
        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(unit);
        if (layer == null) return;
        // Reuses the stored badge while its node is still valid and not queued for deletion;
        // otherwise a new one is built and stored.
        if (!_buffBadges.TryGetValue(key, out var active) ||
            !GodotObject.IsInstanceValid(active.Node) || active.Node.IsQueuedForDeletion())
        {
            var node = DORSAREN.UI.OfficialKit.OfficialSkinPresets.InstantiateKit<DORSAREN.UI.OfficialKit.OfficialBattleBuffBadge>(
                "res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.tscn", $"BuffBadge_{payload.Unit}_{payload.BuffId}");
            node.ZIndex = 1005;
            node.ZAsRelative = false;
            node.Scale = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(RoleBadgeBaseScale, RoleBadgeBaseScale);
            layer.AddChild(node);
            active = new ActiveBuffBadge(node, unit);
            _buffBadges[key] = active;
        }
        active.Node.Configure(payload.BuffId, payload.Stacks, payload.RemainingTurns, payload.Permanent, payload.ShowRedDot);
        UpdateBuffBadgesForUnit(payload.Unit);
        SetProcess(true);
        GameLog.I($"[Timeline.BUFF_LAYER_BADGE] op=upsert unit={payload.Unit} buff='{payload.BuffId}' stacks={payload.Stacks} turns={payload.RemainingTurns} permanent={payload.Permanent}");
    }
    /// <summary>
    /// Iterates a copy so entries can be removed inside the loop. A bubble is dropped once now
    /// reaches its expiry or when its node or unit is no longer valid.
    /// </summary>
    private void UpdateBattleBubbles(ulong nowUsec)
    {
        if (_battleBubbles.Count == 0) return;
        foreach (var (unitId, active) in _battleBubbles.ToArray())
        {
            if (nowUsec >= active.ExpireAtUsec || !GodotObject.IsInstanceValid(active.Node) || !GodotObject.IsInstanceValid(active.Unit))
            {
                if (GodotObject.IsInstanceValid(active.Node) && !active.Node.IsQueuedForDeletion()) active.Node.QueueFree();
                _battleBubbles.Remove(unitId);
                continue;
            }
            PlaceBattleBubble(active);
        }
    }
    /// <summary>
    /// Centers the bubble horizontally on the unit's screen anchor, with its bottom 22 px above the
    /// anchor, rounded to whole pixels. For example, anchor (400, 300) and size (120, 40) give
    /// position (340, 238).
    /// </summary>
    private static void PlaceBattleBubble(ActiveBattleBubble active)
    {
        var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(active.Unit);
        var bubbleSize = active.Node.Size;
        active.Node.Position = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(
            MathF.Round(anchor.X - bubbleSize.X * 0.5f),
            MathF.Round(anchor.Y - bubbleSize.Y - 22f));
    }

    /// <summary>
    /// Frees badges whose node or unit is gone or out of the tree, then re-stacks each remaining
    /// unit once, using a set to skip duplicates.
    /// </summary>
    private void UpdateBuffBadges()
    {
        if (_buffBadges.Count == 0) return;
        var units = new HashSet<int>();
        foreach (var (key, active) in _buffBadges.ToArray())
        {
            if (!GodotObject.IsInstanceValid(active.Node) || !GodotObject.IsInstanceValid(active.Unit) || !active.Unit.IsInsideTree())
            {
                if (GodotObject.IsInstanceValid(active.Node) && !active.Node.IsQueuedForDeletion()) active.Node.QueueFree();
                _buffBadges.Remove(key);
                continue;
            }
            units.Add(key.Unit);
        }
        foreach (var unitId in units) UpdateBuffBadgesForUnit(unitId);
    }

    private void UpdateBuffBadgesForUnit(int unitId)
    {
        // Dictionary 没有稳定展示顺序。按 Buff 名称的 ordinal 顺序排列，每行只增加 height + 4。
        // 这样已有徽标不会因哈希迭代顺序而移动。
        var ordered = _buffBadges.Where(pair => pair.Key.Unit == unitId &&
                GodotObject.IsInstanceValid(pair.Value.Node) && GodotObject.IsInstanceValid(pair.Value.Unit))
            .OrderBy(pair => pair.Key.Buff, StringComparer.Ordinal).Select(pair => pair.Value).ToArray();
        // Badge height includes scale. For example, with an anchor Y of 300 and a height of 20,
        // index 0 sits at Y 272 and index 1 at Y 248.
        for (var index = 0; index < ordered.Length; index++)
        {
            var active = ordered[index];
            var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(active.Unit);
            var badgeWidth = active.Node.Size.X * active.Node.Scale.X;
            var badgeHeight = active.Node.Size.Y * active.Node.Scale.Y;
            active.Node.Position = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(
                MathF.Round(anchor.X - badgeWidth * 0.5f),
                MathF.Round(anchor.Y - badgeHeight - 8f - index * (badgeHeight + 4f)));
        }
    }

    /// <summary>
    /// The HP bar is revealed only when "reveal_hp_bar" is the JSON literal true.
    /// </summary>
    private void OnStatusAdded(int unitId, DtoTimelineOp op)
    {
        if (op.Fields.TryGetValue("reveal_hp_bar", out var reveal) && reveal.ValueKind == JsonValueKind.True)
        {
            var unit = Unit(unitId);
            unit.RevealBloodBar();
            ClientDiag.V($"[Timeline.STATUS_REVEAL_HP] #{unitId}({unit.UnitName})");
        }
    }
}
