/*
 * Keeps Godot HUD nodes for battle units in step with a shared BattleHudIndicatorState:
 * tactics-mark and intent pins and chat bubbles stacked above the head, plus a foot indicator
 * under the unit. Each Apply or Set call updates the state first, and only when it reports a
 * change are the affected units re-synced, which creates, reconfigures, hides or frees their
 * nodes. Chat bubbles are held only in this controller, not in the state. Tick must be called
 * repeatedly to re-place head stacks and foot indicators, create nodes the state wants but lacks,
 * and free nodes of units that no longer resolve to a live entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Visual;

/// <summary>战战斗3 战斗条：数据规则在 shared <see cref="BattleHudIndicatorState"/>，Godot 节点在此同步。</summary>
public sealed class BattleHudIndicatorsController
{
    /// <summary>
    /// Lift used twice: as the head-stack start offset and inside the foot indicator's vertical
    /// offset.
    /// </summary>
    private const float HeadPinBaseLiftPx = 12f;
    private const float FootShadowCenterOffsetY = 4f;
    /// <summary>
    /// Padding added on each side of the ring when computing the foot indicator's half width.
    /// </summary>
    private const float FootArrowPadPx = 24f;
    /// <summary>
    /// Clamp range and growth rate for EstimatePinWidth; also the fallback width when a head
    /// control has no usable size.
    /// </summary>
    private const float PinMinWidthPx = 128f;
    private const float PinMaxWidthPx = 244f;
    private const float PinBaseWidthPx = 88f;
    private const float PinCharWidthPx = 14f;

    /// <summary>
    /// May return null or a freed entity; callers go through ResolveLiveEntity or check
    /// IsInstanceValid themselves.
    /// </summary>
    private readonly Func<int, BattleUnitEntity> _resolveUnit;
    /// <summary>
    /// Optional per-unit extra head lift; negative results are clamped to zero when placing the
    /// stack.
    /// </summary>
    private readonly Func<int, float>? _resolveExtraHeadLiftPx;

    /// <summary>
    /// One node per unit per kind, keyed by unit id; entries can outlive their node, so every read
    /// is paired with IsLive.
    /// </summary>
    private readonly Dictionary<int, OfficialBattleIntentPin> _tacticsPins = new();
    private readonly Dictionary<int, OfficialBattleIntentPin> _intentPins = new();
    private readonly Dictionary<int, OfficialBattleFootIndicator> _footIndicators = new();
    /// <summary>
    /// Bubbles live only here; the state does not track them, so they are cleared and hidden
    /// separately.
    /// </summary>
    private readonly Dictionary<int, OfficialBattleChatBubble> _snapshotBubbles = new();

    public BattleHudIndicatorsController(Func<int, BattleUnitEntity> resolveUnit,
        BattleFootExclusionPolicy footExclusionPolicy = BattleFootExclusionPolicy.ExcludeObservers,
        Func<int, float>? resolveExtraHeadLiftPx = null)
    {
        _resolveUnit = resolveUnit ?? throw new ArgumentNullException(nameof(resolveUnit));
        _resolveExtraHeadLiftPx = resolveExtraHeadLiftPx;
        // The foot exclusion policy only configures the state; this class never reads it directly.
        State = new BattleHudIndicatorState(footExclusionPolicy);
    }

    public BattleHudIndicatorState State { get; }

    /// <summary>是否存在需要跟单位头顶 HUD 节点。</summary>
    public bool HasActiveVisuals =>
        State.HasAnyActiveIndicators
        || _tacticsPins.Count > 0
        || _intentPins.Count > 0
        || _footIndicators.Count > 0
        || _snapshotBubbles.Count > 0;

    public void ApplyTacticsMark(TacticsMarkOpPayload payload, int tick = 0)
    {
        // The tick is forwarded to the state; nodes are only touched for the units the change
        // lists.
        var change = State.ApplyTacticsMark(payload, tick);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);
    }

    public void ApplyIntentTelegraph(IntentTelegraphOpPayload payload, int tick = 0)
    {
        var change = State.ApplyIntentTelegraph(payload, tick);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);
    }

    public void ApplyFootIndicator(FootIndicatorOpPayload payload, int tick = 0)
    {
        var change = State.ApplyFootIndicator(payload, tick);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);
    }

    public void ApplyBattleBubble(BattleBubbleOpPayload payload)
    {
        // Unit id 0 is treated as no unit and ignored.
        if (payload is null || payload.Unit == 0)
            return;

        var unitId = payload.Unit;
        // A clear flag or blank text both remove the bubble; the state is not involved.
        if (payload.Clear || string.IsNullOrWhiteSpace(payload.Text))
        {
            RemoveNode(_snapshotBubbles, unitId);
            return;
        }

        // If the unit is not live, nothing is created and any existing bubble is left for Tick to
        // free.
        var entity = ResolveLiveEntity(unitId);
        if (entity is null)
            return;

        var floatLayer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (floatLayer is null)
            return;

        // Three style names, case-insensitive, select the nine-slice look; any other value,
        // including null, falls back to dark translucent.
        var style = string.Equals(payload.Style, "nine_slice", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(payload.Style, "nineslice", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(payload.Style, "classic", StringComparison.OrdinalIgnoreCase)
            ? BattleChatBubbleStyle.NineSliceBubble
            : BattleChatBubbleStyle.DarkTranslucent;

        // A map entry whose node was freed or queued for deletion is replaced by a fresh instance.
        if (!_snapshotBubbles.TryGetValue(unitId, out var bubble) || !IsLive(bubble))
        {
            bubble = OfficialSkinPresets.InstantiateKit<OfficialBattleChatBubble>(
                "res://client/scripts/ui/official_kit/OfficialBattleChatBubble.tscn",
                $"Pan05ChatBubble_{unitId}");
            if (bubble is null)
                return;
            // Absolute z 1010 puts bubbles above tactics pins (1008) and intent pins (1007)
            // regardless of the float layer's own z.
            bubble.ZIndex = 1010;
            bubble.ZAsRelative = false;
            floatLayer.AddChild(bubble);
            _snapshotBubbles[unitId] = bubble;
        }

        bubble.Configure(payload.Text, style, 220f);
        bubble.Visible = State.VisibilityPhase != BattleHudVisibilityPhase.ExplicitHideAll;
        bubble.SetMeta("pan05_kind", "battle_bubble");
        bubble.SetMeta("pan05_unit", unitId);
        // Reconfiguring may change the bubble's size, so the whole head stack is re-laid out.
        PlaceHeadStackForUnit(unitId, entity);
    }

    public void ApplyVisualSnapshot(BattleVisualSnapshotDto? snapshot, int tick = 0)
    {
        // Snapshot is authoritative for persistent bubbles on re-inject; ClearUnit/op clear removes stale labels.
        ClearSnapshotBubbles();
        var change = State.ApplyActiveMarkSnapshot(snapshot?.ActiveMarks, tick);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);

        if (snapshot?.ActiveMarks is null)
            return;

        foreach (var mark in snapshot.ActiveMarks)
        {
            // Only marks of kind "bubble" with a unit and a non-blank label become bubbles, always
            // in the dark translucent style; other marks are left to the state.
            if (mark is null || mark.UnitNumber == 0)
                continue;
            if (!string.Equals(mark.Kind, "bubble", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.IsNullOrWhiteSpace(mark.Label))
                continue;

            ApplyBattleBubble(new BattleBubbleOpPayload
            {
                Unit = mark.UnitNumber,
                Text = mark.Label,
                Style = "dark_translucent"
            });
        }
    }

    public void SetVisibilityPhase(BattleHudVisibilityPhase phase)
    {
        var change = State.SetVisibilityPhase(phase);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);

        // Bubbles ignore state change results because the state does not know them; entity
        // visibility is applied later in PlaceHeadStackForUnit.
        var visible = phase != BattleHudVisibilityPhase.ExplicitHideAll;
        foreach (var (_, bubble) in _snapshotBubbles)
        {
            if (!IsLive(bubble))
                continue;
            bubble.Visible = visible;
        }
    }

    public void SetShowFootIndicatorInPlayback(bool show)
    {
        var change = State.SetShowFootIndicatorInPlayback(show);
        if (change.Changed)
            SyncAffectedUnits(change.AffectedUnits);
    }

    /// <summary>每帧 / 每 Tick 调用（无需更新量）。</summary>
    public void Tick(int tick)
    {
        if (!HasActiveVisuals)
            return;

        // Union of state-tracked units and units that still own nodes, so orphaned nodes are found
        // and freed even after the state dropped the unit.
        var trackedUnits = new HashSet<int>(State.TrackedUnits);
        foreach (var unitId in _tacticsPins.Keys)
            trackedUnits.Add(unitId);
        foreach (var unitId in _intentPins.Keys)
            trackedUnits.Add(unitId);
        foreach (var unitId in _footIndicators.Keys)
            trackedUnits.Add(unitId);
        foreach (var unitId in _snapshotBubbles.Keys)
            trackedUnits.Add(unitId);

        foreach (var unitId in trackedUnits.ToArray())
        {
            var entity = ResolveLiveEntity(unitId);
            if (entity is null)
            {
                // A vanished entity loses its nodes but keeps its state, unlike ClearUnit, so the
                // nodes can be recreated if the unit resolves again.
                FreeUnitVisualsOnly(unitId);
                continue;
            }

            // Only units with no map entry at all are synced here; existing entries are just
            // re-placed below.
            if (State.ShouldRenderTacticsMark(unitId) && !_tacticsPins.ContainsKey(unitId))
                SyncTacticsPin(unitId, entity);
            if (State.ShouldRenderIntentTelegraph(unitId) && !_intentPins.ContainsKey(unitId))
                SyncIntentPin(unitId, entity);
            if (State.ShouldRenderFootIndicator(unitId) && !_footIndicators.ContainsKey(unitId))
                SyncFootIndicator(unitId, entity);

            PlaceHeadStackForUnit(unitId, entity);
            if (_footIndicators.TryGetValue(unitId, out var foot) && IsLive(foot))
            {
                // Foot visibility is recomputed every tick because the entity's own visibility can
                // change without any op.
                foot.Visible = State.ShouldRenderFootIndicator(unitId) && entity.Visible;
                PlaceFootIndicator(foot);
            }
        }
    }

    public void ClearUnit(int unitId)
    {
        // Removes both state and nodes, unlike the entity-gone path in Tick.
        State.ClearUnit(unitId);
        FreeUnitVisualsOnly(unitId);
    }

    public void ClearAll()
    {
        State.ClearAll();
        FreeAllNodes(_tacticsPins);
        FreeAllNodes(_intentPins);
        FreeAllNodes(_footIndicators);
        ClearSnapshotBubbles();
    }

    /// <summary>应用唯一事实来源（DamageFloatDisplay.ResolveUnitScreenAnchor + 头顶动效抬升）。</summary>
    public void RefreshUnitLayout(int unitId)
    {
        // Unit 0 and an idle controller are skipped before any entity lookup.
        if (unitId == 0 || !HasActiveVisuals)
            return;
        var entity = ResolveLiveEntity(unitId);
        if (entity is null)
            return;
        PlaceHeadStackForUnit(unitId, entity);
    }

    private void SyncAffectedUnits(IReadOnlyList<int> unitIds)
    {
        for (var i = 0; i < unitIds.Count; i++)
            SyncUnit(unitIds[i]);
    }

    private void SyncUnit(int unitId)
    {
        var entity = ResolveLiveEntity(unitId);
        if (entity is null)
        {
            FreeUnitVisualsOnly(unitId);
            return;
        }

        // Pins are synced before placement so the head stack sees the nodes just created or
        // removed.
        SyncTacticsPin(unitId, entity);
        SyncIntentPin(unitId, entity);
        SyncFootIndicator(unitId, entity);
        PlaceHeadStackForUnit(unitId, entity);
    }

    private void SyncTacticsPin(int unitId, BattleUnitEntity entity)
    {
        // Three outcomes: no mark frees the node, a mark the state says not to render hides but
        // keeps the node, otherwise the pin is created or reused and configured.
        var mark = State.GetTacticsMark(unitId);
        if (mark is null)
        {
            RemoveNode(_tacticsPins, unitId);
            return;
        }

        if (!State.ShouldRenderTacticsMark(unitId))
        {
            if (_tacticsPins.TryGetValue(unitId, out var hiddenPin) && IsLive(hiddenPin))
                hiddenPin.Visible = false;
            return;
        }

        var floatLayer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (floatLayer is null)
            return;

        if (!_tacticsPins.TryGetValue(unitId, out var pin) || !IsLive(pin))
        {
            pin = OfficialSkinPresets.InstantiateKit<OfficialBattleIntentPin>(
                "res://client/scripts/ui/official_kit/OfficialBattleIntentPin.tscn",
                $"BattleTacticsMark_{unitId}");
            if (pin is null)
                return;
            pin.ZIndex = 1008;
            pin.ZAsRelative = false;
            floatLayer.AddChild(pin);
            _tacticsPins[unitId] = pin;
        }

        var pinMode = MapTacticsKindToPinMode(mark.Kind);
        var hasWarning = pinMode == BattleIntentPinMode.WarningTelegraph;
        // Width is set before Configure so the pin lays out its text at the estimated width.
        pin.PinWidth = EstimatePinWidth(mark.Text, hasWarning);
        pin.Configure(pinMode, mark.Text, mark.SubTagText);
        pin.Visible = entity.Visible;
        pin.SetMeta("pan05_kind", "tactics_mark");
        pin.SetMeta("pan05_unit", unitId);
        pin.SetMeta("pan05_mark_id", mark.MarkId);
        // Metadata tags let other code identify the node's kind, unit and mark without a reference
        // to this controller.
        pin.SetMeta("pan05_mark_kind", mark.Kind.ToString());
    }

    private void SyncIntentPin(int unitId, BattleUnitEntity entity)
    {
        var intent = State.GetIntentTelegraph(unitId);
        if (intent is null)
        {
            RemoveNode(_intentPins, unitId);
            return;
        }

        if (!State.ShouldRenderIntentTelegraph(unitId))
        {
            if (_intentPins.TryGetValue(unitId, out var hiddenPin) && IsLive(hiddenPin))
                hiddenPin.Visible = false;
            return;
        }

        var floatLayer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (floatLayer is null)
            return;

        if (!_intentPins.TryGetValue(unitId, out var pin) || !IsLive(pin))
        {
            pin = OfficialSkinPresets.InstantiateKit<OfficialBattleIntentPin>(
                "res://client/scripts/ui/official_kit/OfficialBattleIntentPin.tscn",
                $"BattleIntentPin_{unitId}");
            if (pin is null)
                return;
            pin.ZIndex = 1007;
            pin.ZAsRelative = false;
            floatLayer.AddChild(pin);
            _intentPins[unitId] = pin;
        }

        // The caption may gain the target's name, and the width estimate uses that final caption.
        var caption = FormatIntentCaption(intent);
        var mode = MapSeverityToPinMode(intent.Severity);
        pin.PinWidth = EstimatePinWidth(caption, mode == BattleIntentPinMode.WarningTelegraph);
        pin.Configure(mode, caption, intent.SubTagText);
        pin.Visible = entity.Visible;
        pin.SetMeta("pan05_kind", "intent_telegraph");
        pin.SetMeta("pan05_unit", unitId);
        pin.SetMeta("pan05_intent_key", intent.IntentKey);
        pin.SetMeta("pan05_severity", intent.Severity.ToString());
        pin.SetMeta("pan05_target_unit", intent.TargetUnit);
    }

    private void SyncFootIndicator(int unitId, BattleUnitEntity entity)
    {
        var foot = State.GetFootIndicator(unitId);
        if (foot is null)
        {
            RemoveNode(_footIndicators, unitId);
            return;
        }

        if (!State.ShouldRenderFootIndicator(unitId))
        {
            if (_footIndicators.TryGetValue(unitId, out var hiddenFoot) && IsLive(hiddenFoot))
                hiddenFoot.Visible = false;
            return;
        }

        // Foot indicators are children of the entity, not of the float layer, so one attached to a
        // different parent is freed and rebuilt.
        if (!_footIndicators.TryGetValue(unitId, out var indicator) || !IsLive(indicator)
            || indicator.GetParent() != entity)
        {
            RemoveNode(_footIndicators, unitId);
            indicator = OfficialSkinPresets.InstantiateKit<OfficialBattleFootIndicator>(
                "res://client/scripts/ui/official_kit/OfficialBattleFootIndicator.tscn",
                $"BattleFootIndicator_{unitId}");
            if (indicator is null)
                return;
            // 脚底效果须在模型之前绘制，避免盖住本体
            indicator.ShowBehindParent = true;
            indicator.ZAsRelative = true;
            // Relative z -2 keeps the indicator under the entity's other children.
            indicator.ZIndex = -2;
            entity.AddChild(indicator);
            _footIndicators[unitId] = indicator;
        }

        // Any camp other than Hostile, including unknown values, is shown as Friendly.
        var camp = foot.Camp == BattleFootIndicatorCamp.Hostile
            ? BattleFootCamp.Hostile
            : BattleFootCamp.Friendly;
        indicator.Configure(
            camp,
            foot.ShowRing,
            foot.ShowArrow,
            foot.ArrowAngleDeg);
        indicator.Visible = entity.Visible;
        indicator.SetMeta("pan05_kind", "foot_indicator");
        indicator.SetMeta("pan05_unit", unitId);
        indicator.SetMeta("pan05_camp", foot.Camp.ToString());
        indicator.SetMeta("pan05_show_ring", foot.ShowRing);
        indicator.SetMeta("pan05_show_arrow", foot.ShowArrow);
        indicator.SetMeta("pan05_arrow_angle", foot.ArrowAngleDeg);
        PlaceFootIndicator(indicator);
    }


    /// <summary>
    /// Stacks the visible head controls upward from a start Y: intent nearest the head, then
    /// tactics, then the bubble, each centered on the anchor X with rounded positions. Hidden
    /// controls take no space. Example: start Y 100 with 32 px pins and a 40 px bubble puts intent
    /// at 68, tactics at 32 (68 - 4 - 32) and the bubble at -12 (32 - 4 - 40).
    /// </summary>
    private void PlaceHeadStackForUnit(int unitId, BattleUnitEntity entity)
    {
        var hasIntent = _intentPins.TryGetValue(unitId, out var intentPin) && IsLive(intentPin);
        var hasTactics = _tacticsPins.TryGetValue(unitId, out var tacticsPin) && IsLive(tacticsPin);
        var hasBubble = _snapshotBubbles.TryGetValue(unitId, out var bubble) && IsLive(bubble);
        if (!hasIntent && !hasTactics && !hasBubble)
            return;

        var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(entity);
        // A null resolver or a negative result both give zero extra lift.
        var liftExtra = Mathf.Max(0f, _resolveExtraHeadLiftPx?.Invoke(unitId) ?? 0f);
        var y = BattleHudIndicatorState.ComputeHeadStackStartY(anchor.Y, HeadPinBaseLiftPx, liftExtra);

        if (hasIntent && intentPin is not null)
        {
            // Visibility is re-evaluated here each time because placement runs every tick, after
            // syncs and after bubble changes.
            intentPin.Visible = State.ShouldRenderIntentTelegraph(unitId) && entity.Visible;
            if (intentPin.Visible)
            {
                var size = ResolveHeadControlSize(intentPin, PinMinWidthPx, 32f);
                y -= size.Y;
                intentPin.Position = OfficialSkinPresets.Vec(
                    Mathf.Round(anchor.X - size.X * 0.5f),
                    Mathf.Round(y));
                y -= 4f;
            }
        }

        if (hasTactics && tacticsPin is not null)
        {
            tacticsPin.Visible = State.ShouldRenderTacticsMark(unitId) && entity.Visible;
            if (tacticsPin.Visible)
            {
                var size = ResolveHeadControlSize(tacticsPin, PinMinWidthPx, 32f);
                y -= size.Y;
                tacticsPin.Position = OfficialSkinPresets.Vec(
                    Mathf.Round(anchor.X - size.X * 0.5f),
                    Mathf.Round(y));
                y -= 4f;
            }
        }

        if (hasBubble && bubble is not null)
        {
            bubble.Visible = State.VisibilityPhase != BattleHudVisibilityPhase.ExplicitHideAll && entity.Visible;
            if (bubble.Visible)
            {
                var size = ResolveHeadControlSize(bubble, PinMinWidthPx, 32f);
                y -= size.Y;
                bubble.Position = OfficialSkinPresets.Vec(
                    Mathf.Round(anchor.X - size.X * 0.5f),
                    Mathf.Round(y));
            }
        }
    }

    /// <summary>
    /// Prefers the control's Size, then its combined minimum size, then the fallback, per axis; the
    /// minimum size is only queried when one axis is at most 0.5. Example: Size (0, 30) with
    /// minimum (150, 28) gives (150, 30).
    /// </summary>
    private static Vector2 ResolveHeadControlSize(Control control, float fallbackWidthPx, float fallbackHeightPx)
    {
        var size = control.Size;
        var combined = size.X <= 0.5f || size.Y <= 0.5f
            ? control.GetCombinedMinimumSize()
            : Vector2.Zero;
        var width = size.X > 0.5f ? size.X : combined.X > 0.5f ? combined.X : fallbackWidthPx;
        var height = size.Y > 0.5f ? size.Y : combined.Y > 0.5f ? combined.Y : fallbackHeightPx;
        return OfficialSkinPresets.Vec(width, height);
    }

    private static void PlaceFootIndicator(OfficialBattleFootIndicator foot)
    {
        // Position is in the entity's local space, offset left by half the ring plus arrow
        // padding. Example: RingDiameter 64 gives footW = round((64 + 48) * 0.5) = 56 and footY =
        // round(12 + 32) = 44, so Position (-56, -40).
        var ringDiam = Mathf.Max(32f, foot.RingDiameter);
        var footW = Mathf.Round((ringDiam + FootArrowPadPx * 2f) * 0.5f);
        var footY = Mathf.Round(HeadPinBaseLiftPx + ringDiam * 0.5f);
        foot.Position = OfficialSkinPresets.Vec(-footW, -footY + FootShadowCenterOffsetY);
    }

    private string FormatIntentCaption(BattleIntentTelegraphState intent)
    {
        // The plain label is kept when there is no target, the target cannot be resolved or has no
        // name, or the label already names it; otherwise "Attack" aimed at "Orc" becomes "Attack ·
        // Orc".
        if (intent.TargetUnit <= 0)
            return intent.Label;

        var target = _resolveUnit(intent.TargetUnit);
        if (target is null || !GodotObject.IsInstanceValid(target) || string.IsNullOrWhiteSpace(target.UnitName))
            return intent.Label;

        if (intent.Label.Contains(target.UnitName, StringComparison.Ordinal))
            return intent.Label;

        return $"{intent.Label} · {target.UnitName}";
    }

    private BattleUnitEntity? ResolveLiveEntity(int unitId)
    {
        var entity = _resolveUnit(unitId);
        // Live means non-null, not freed, and inside the scene tree; a detached entity counts as
        // gone.
        if (entity is null || !GodotObject.IsInstanceValid(entity) || !entity.IsInsideTree())
            return null;
        return entity;
    }

    /// <summary>
    /// Touches nodes only; state for the unit is kept.
    /// </summary>
    private void FreeUnitVisualsOnly(int unitId)
    {
        RemoveNode(_tacticsPins, unitId);
        RemoveNode(_intentPins, unitId);
        RemoveNode(_footIndicators, unitId);
        RemoveNode(_snapshotBubbles, unitId);
    }

    private void ClearSnapshotBubbles()
    {
        FreeAllNodes(_snapshotBubbles);
    }

    private static void RemoveNode<TNode>(Dictionary<int, TNode> map, int unitId) where TNode : Node
    {
        // The map entry is removed even when the node is already dead; QueueFree defers the actual
        // deletion.
        if (map.Remove(unitId, out var node) && IsLive(node))
            node.QueueFree();
    }

    private static void FreeAllNodes<TNode>(Dictionary<int, TNode> map) where TNode : Node
    {
        foreach (var node in map.Values)
        {
            if (IsLive(node))
                node.QueueFree();
        }

        // The map is cleared after freeing, so entries for dead nodes are dropped too.
        map.Clear();
    }

    /// <summary>
    /// A node queued for deletion counts as dead, so sync code replaces it instead of configuring
    /// it.
    /// </summary>
    private static bool IsLive(Node? node)
        => node is not null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();

    /// <summary>
    /// Unknown tactics kinds fall back to the focus mode.
    /// </summary>
    private static BattleIntentPinMode MapTacticsKindToPinMode(BattleTacticsMarkKind kind)
        => kind switch
        {
            BattleTacticsMarkKind.Support => BattleIntentPinMode.SupportMark,
            BattleTacticsMarkKind.Warning => BattleIntentPinMode.WarningTelegraph,
            _ => BattleIntentPinMode.TacticsFocus
        };

    /// <summary>
    /// Elite and Critical share the warning style; unknown severities fall back to the focus mode.
    /// </summary>
    private static BattleIntentPinMode MapSeverityToPinMode(BattleIntentSeverity severity)
        => severity switch
        {
            BattleIntentSeverity.Elite or BattleIntentSeverity.Critical => BattleIntentPinMode.WarningTelegraph,
            BattleIntentSeverity.Support => BattleIntentPinMode.SupportMark,
            _ => BattleIntentPinMode.TacticsFocus
        };

    private static float EstimatePinWidth(string caption, bool hasWarningIcon)
    {
        // An empty caption is costed as two characters; Length counts UTF-16 units, not glyph
        // widths. Example: empty caption without warning gives 88 + 28 = 116, raised to 128.
        var visibleChars = string.IsNullOrEmpty(caption) ? 2 : caption.Length;
        var iconBonus = hasWarningIcon ? 22f : 0f;
        // Example: a 10-character warning caption gives 88 + 22 + 140 = 250, clamped to 244.
        return Math.Clamp(PinBaseWidthPx + iconBonus + visibleChars * PinCharWidthPx,
            PinMinWidthPx, PinMaxWidthPx);
    }
}
