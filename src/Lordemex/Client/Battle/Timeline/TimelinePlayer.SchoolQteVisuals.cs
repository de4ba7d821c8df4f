/*
 * Mirrors school gauge, QTE prompt, stance transformation and animation speedup state from the
 * battle timeline onto Godot nodes. Timeline ops and visual snapshots go first to the shared
 * `_schoolQteState`, which decides what is accepted, applied, removed or expired. The methods here
 * then copy its results onto gauge pins, the combo and action-count displays, unit metadata and
 * overlay sprites. `TickSchoolQte` advances that state every frame, animates overlay sprites and
 * repositions gauge pins. All methods share `_genericGauges`, `_qtePin`, `_huanMoFxVisuals` and
 * `_qteStartedOpTick`, and most state-changing entry points end with
 * `SyncSchoolQtePersistenceFlag`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// School gauge, QTE and speedup visuals.
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>
    /// No node is touched here. The accepted rates are stored in the shared state and read back
    /// every frame through the speed multiplier getters; the fx rate drives overlay playback in
    /// `TickHuanMoFxVisuals`.
    /// </summary>
    public void ApplyWarAnimSpeedupOp(TimelineOp op)
    {
        var payload = op.ReadPayload<WarAnimSpeedupOpPayload>();
        // A zero unit id is dropped before it reaches the state, so nothing is logged for it.
        if (payload.Unit == 0)
        {
            return;
        }

        var result = _schoolQteState.ApplyWarAnimSpeedupOp(payload);
        if (!result.Accepted)
        {
            return;
        }

        SyncSchoolQtePersistenceFlag();
        GameLog.I($"[Timeline.PAN11_WAR_ANIM_SPEEDUP] t={op.T} unit={result.Unit} cleared={result.Cleared} " +
                  $"model_rate={result.EffectiveModelRate:F2} fx_rate={result.EffectiveFxRate:F2} dur_ticks={payload.DurationTicks}");
    }

    public float GetUnitModelSpeedMultiplier(int unit)
    {
        return _schoolQteState.GetUnitModelSpeedMultiplier(unit);
    }

    /// <summary>
    /// `TickHuanMoFxVisuals` uses this value to scale how fast a unit's overlay sprite advances
    /// through its frames.
    /// </summary>
    public float GetUnitFxSpeedMultiplier(int unit)
    {
        return _schoolQteState.GetUnitFxSpeedMultiplier(unit);
    }

    public void ApplyHuanMoOp(TimelineOp op)
    {
        var payload = op.ReadPayload<HuanMoOpPayload>();
        if (payload.Unit == 0)
        {
            return;
        }

        var result = _schoolQteState.ApplyHuanMoOp(payload);
        if (!result.Accepted)
        {
            return;
        }

        // A result can be accepted with `Cleared` false and `Current` null; then only the
        // persistence flag is synced and the op is logged with action 'clear'.
        if (result.Cleared)
        {
            ClearHuanMoVisual(payload.Unit);
        }
        else if (result.Current != null)
        {
            SyncHuanMoVisual(result.Current);
        }

        SyncSchoolQtePersistenceFlag();
        GameLog.I($"[Timeline.PAN11_HUANMO] t={op.T} unit={payload.Unit} cleared={result.Cleared} " +
                  $"action='{result.Current?.Action ?? "clear"}' form='{result.Current?.FormKey ?? string.Empty}' " +
                  $"stage={result.Current?.Stage ?? 0} seq={result.Current?.Sequence ?? 0}");
    }

    public void ApplySchoolQteVisualSnapshot(BattleVisualSnapshotDto snapshot)
    {
        // A null snapshot is treated as a reset of all school gauge / QTE state.
        if (snapshot == null)
        {
            ClearAllSchoolQteStates();
            return;
        }

        // A null `IsFull` counts as a partial snapshot.
        bool isFull = snapshot.IsFull == true;
        if (isFull)
        {
            // On a full snapshot the prompt pin is freed up front. `TickSchoolQte` then rebuilds
            // it from `ActiveQte` if the state still holds a prompt.
            _qteStartedOpTick = null;
            HideAndFreeQteVisual();
        }

        // A full snapshot is applied even when its gauge list is null or empty, so the state can
        // drop every stale gauge. A partial snapshot only applies when it carries entries.
        if (isFull || snapshot.SchoolGauges is { Count: > 0 })
        {
            var gaugeResult = _schoolQteState.ApplySchoolGaugeSnapshots(snapshot.SchoolGauges, isFull);
            for (var i = 0; i < gaugeResult.RemovedEntries.Count; i++)
            {
                var removed = gaugeResult.RemovedEntries[i];
                // Only generic-mode gauges own a pin in `_genericGauges`. Removed entries of the
                // two JiuLi modes are covered by the shared displays, which are refreshed below
                // from the primary entry.
                if (removed.Mode == SchoolGaugeMode.GenericGauge)
                {
                    RemoveGenericGaugePin(SchoolQteSpeedupState.BuildGaugeKey(removed.Unit, removed.Mode, removed.SchoolKey, removed.ResourceId));
                }
            }

            var hasCurrentJiuLiCombo = false;
            var hasCurrentJiuLiActionCount = false;
            for (var i = 0; i < gaugeResult.AppliedEntries.Count; i++)
            {
                var entry = gaugeResult.AppliedEntries[i];
                if (entry.Mode == SchoolGaugeMode.SchoolJiuLi)
                {
                    hasCurrentJiuLiCombo = true;
                }
                else if (entry.Mode == SchoolGaugeMode.SchoolJiuLiActionCount)
                {
                    hasCurrentJiuLiActionCount = true;
                }
                else
                {
                    RenderGenericGauge(entry);
                }
            }

            // The combo display shows the primary combo from the state, not the entry just
            // applied. On a full snapshot with no combo left, it is set to 0 and hidden.
            if (isFull || hasCurrentJiuLiCombo)
            {
                var primaryCombo = _schoolQteState.GetPrimaryJiuLiCombo();
                if (primaryCombo != null)
                {
                    JiuLiComboDisplay.SetValueImmediate(this, primaryCombo.Value, true);
                }
                else
                {
                    JiuLiComboDisplay.SetValueImmediate(this, 0, visible: false);
                }
            }

            // Same rule as the combo display, using the action-count total from
            // `ResolveActionCountTotal`.
            if (isFull || hasCurrentJiuLiActionCount)
            {
                var primaryActionCount = _schoolQteState.GetPrimaryJiuLiActionCount();
                if (primaryActionCount != null)
                {
                    var total = ResolveActionCountTotal(primaryActionCount);
                    JiuLiActionCountDisplay.SetValueImmediate(this, primaryActionCount.Value, total, true);
                }
                else
                {
                    JiuLiActionCountDisplay.SetValueImmediate(this, 0, 0, visible: false);
                }
            }
        }

        if (isFull || snapshot.UnitStances is { Count: > 0 })
        {
            _schoolQteState.ApplyUnitStanceSnapshots(snapshot.UnitStances, isFull);
            if (isFull)
            {
                // Keys are copied first because ClearHuanMoVisual removes entries from the
                // dictionary during the loop.
                foreach (var unitId in _huanMoFxVisuals.Keys.ToArray())
                {
                    if (!_schoolQteState.ActiveHuanMoStates.ContainsKey(unitId))
                    {
                        ClearHuanMoVisual(unitId);
                    }
                }
            }

            // Every active transformation is resynced; SyncHuanMoVisual returns early when
            // the unit already shows the same asset.
            foreach (var entry in _schoolQteState.ActiveHuanMoStates.Values)
            {
                SyncHuanMoVisual(entry);
            }
        }

        SyncSchoolQtePersistenceFlag();
    }

    /// <summary>
    /// `SyncHuanMoVisual` returns early when the unit cannot be resolved, and `RenderGenericGauge`
    /// then falls back to a floating pin. Calling this once the unit is live re-applies both from
    /// stored state without any new op.
    /// </summary>
    public void RetrySchoolQteUnitVisualsFromState(int unitId)
    {
        if (unitId == 0)
        {
            return;
        }

        foreach (var gauge in _schoolQteState.GetGenericGauges())
        {
            if (gauge.Unit == unitId)
            {
                RenderGenericGauge(gauge);
            }
        }

        if (_schoolQteState.TryGetHuanMoState(unitId, out var huanmo))
        {
            SyncHuanMoVisual(huanmo);
        }

        SyncSchoolQtePersistenceFlag();
    }

    /// <summary>
    /// Per-frame driver; skips all work when no school gauge / QTE state is active, and clears the
    /// pending QTE start tick so a stale tick is never used later.
    /// </summary>
    public void TickSchoolQte(double realDeltaSec)
    {
        // The early exit requires all six checks to be idle. A leftover pin or overlay sprite
        // alone keeps the tick running so that it can be cleaned up.
        if (!_schoolQteHasPersistent && !_schoolQteState.HasAnyActiveTimer && !_schoolQteState.HasAnyActiveVisual &&
            _genericGauges.Count == 0 && _qtePin == null && _huanMoFxVisuals.Count == 0)
        {
            _qteStartedOpTick = null;
            return;
        }

        // A NaN, infinite, zero or negative delta becomes 0, so state timers never run backwards.
        var elapsed = double.IsFinite(realDeltaSec) && realDeltaSec > 0 ? realDeltaSec : 0;
        var advanceElapsed = elapsed;
        // When a QTE began during this frame, the state advances only by the time since the
        // starting op, capped by the real delta. It also stays 1 ms short of the prompt's
        // remaining time, so a prompt cannot expire in the same frame it appeared. Example: delta
        // 0.05, intra-frame 0.02, remaining 0.015 gives min(0.05, 0.02) = 0.02, which is at least
        // 0.015, so 0.014 is used.
        if (_qteStartedOpTick is { } startedTick)
        {
            _qteStartedOpTick = null;
            var intraFrameElapsed = ComputeWave8BIntraFrameElapsedSec(startedTick);
            advanceElapsed = Math.Min(elapsed, Math.Max(0, intraFrameElapsed));
            var qte = _schoolQteState.ActiveQte;
            if (qte != null && advanceElapsed >= qte.RemainingSeconds)
            {
                advanceElapsed = Math.Max(0, qte.RemainingSeconds - 0.001);
            }
        }

        var result = _schoolQteState.Advance(advanceElapsed, elapsed);
        if (result.ExpiredQte != null)
        {
            HideAndFreeQteVisual();
            GameLog.I($"[Timeline.PAN11_QTE_EXPIRED] prompt_id='{result.ExpiredQte.PromptId}' unit={result.ExpiredQte.Unit}");
        }
        else if (_schoolQteState.ActiveQte != null)
        {
            RenderQteVisual(_schoolQteState.ActiveQte);
        }
        else if (_qtePin != null)
        {
            HideAndFreeQteVisual();
        }

        for (var i = 0; i < result.ExpiredHuanMoEntries.Count; i++)
        {
            ClearHuanMoVisual(result.ExpiredHuanMoEntries[i].Unit);
        }

        // Overlay frames only advance when real time passed; expired overlays were already removed
        // above.
        if (elapsed > 0 && _huanMoFxVisuals.Count > 0)
        {
            TickHuanMoFxVisuals(elapsed);
        }

        if (_genericGauges.Count > 0)
        {
            RelayoutGenericGauges();
        }

        SyncSchoolQtePersistenceFlag();
    }

    public void ClearSchoolQteUnitState(int unit)
    {
        if (unit == 0)
        {
            return;
        }

        var result = _schoolQteState.ClearUnit(unit);
        // Keys are copied before removal because RemoveGenericGaugePin changes the
        // dictionary.
        foreach (var key in _genericGauges.Keys.Where(k => k.Unit == unit).ToArray())
        {
            RemoveGenericGaugePin(key);
        }

        if (result.ShouldHideJiuLiCombo)
        {
            JiuLiComboDisplay.HideNow();
        }

        if (result.ShouldHideJiuLiActionCount)
        {
            JiuLiActionCountDisplay.Hide();
        }

        if (result.RemovedQte != null)
        {
            _qteStartedOpTick = null;
            HideAndFreeQteVisual();
        }

        // This is called even without a transformation, since `ClearHuanMoVisual` only removes the
        // sprite and metadata that exist.
        ClearHuanMoVisual(unit);
        SyncSchoolQtePersistenceFlag();
    }

    public void ClearAllSchoolQteStates()
    {
        _qteStartedOpTick = null;
        _schoolQteState.ClearAll();
        JiuLiComboDisplay.HideNow();
        // The action-count display is hidden through its battle-exit path, unlike the per-unit
        // clear, which uses `Hide`.
        JiuLiActionCountDisplay.HideOnBattleExit();

        // Only pins whose nodes are still live are freed, but the dictionary is emptied in full
        // afterwards, dead pins included.
        foreach (var pin in _genericGauges.Values.Where(IsNodeLive))
        {
            pin.QueueFree();
        }
        _genericGauges.Clear();
        HideAndFreeQteVisual();
        foreach (var unitId in _huanMoFxVisuals.Keys.ToArray())
        {
            ClearHuanMoVisual(unitId);
        }

        _huanMoFxVisuals.Clear();
        // The flag is reset directly instead of through `SyncSchoolQtePersistenceFlag`, because
        // every tracked visual has just been dropped.
        _schoolQteHasPersistent = false;
    }

    private void RenderSchoolGauge(SchoolGaugeEntry entry, bool useImmediate, bool playAnimatedCue)
    {
        switch (entry.Mode)
        {
            case SchoolGaugeMode.SchoolJiuLi:
                // The immediate path sets the value and shows the combo only when the entry is
                // visible and above 0. Otherwise `Show` plays the animated cue, and an invisible
                // entry hides at once.
                if (useImmediate || !playAnimatedCue)
                {
                    JiuLiComboDisplay.SetValueImmediate(this, entry.Value, entry.Visible && entry.Value > 0);
                }
                else if (!entry.Visible)
                {
                    JiuLiComboDisplay.HideNow();
                }
                else
                {
                    JiuLiComboDisplay.Show(this, entry.Value);
                }
                break;

            case SchoolGaugeMode.SchoolJiuLiActionCount:
                var total = ResolveActionCountTotal(entry);
                // A counter is hidden when the entry is invisible, its value is 0 or less, or the
                // resolved total is 1 or less. For example, value 1 with total 1 shows nothing.
                if (!entry.Visible || entry.Value <= 0 || total <= 1)
                {
                    JiuLiActionCountDisplay.Hide();
                }
                else if (useImmediate)
                {
                    JiuLiActionCountDisplay.SetValueImmediate(this, entry.Value, total, visible: true);
                }
                else
                {
                    JiuLiActionCountDisplay.Show(this, entry.Value, total);
                }
                break;

            default:
                RenderGenericGauge(entry);
                break;
        }
    }

    /// <summary>
    /// Gauges are keyed by unit, mode, school key and resource id, so one unit can carry several
    /// pins at the same time.
    /// </summary>
    private void RenderGenericGauge(SchoolGaugeEntry entry)
    {
        var key = SchoolQteSpeedupState.BuildGaugeKey(entry.Unit, entry.Mode, entry.SchoolKey, entry.ResourceId);
        if (!entry.Visible)
        {
            RemoveGenericGaugePin(key);
            return;
        }

        var unit = ResolveSchoolQteLiveEntity(entry.Unit);
        // Without a live unit the pin is hosted on this player, if it is valid and in the tree.
        // `RelayoutGenericGauges` then places it in the floating column.
        Node hostNode = unit ?? (IsInstanceValid(this) && IsInsideTree() ? (Node)this : null);
        if (hostNode == null)
        {
            return;
        }

        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(hostNode);
        if (layer == null)
        {
            return;
        }

        // A pin whose node was freed elsewhere is rebuilt and replaces the stale dictionary entry.
        if (!_genericGauges.TryGetValue(key, out var pin) || !IsNodeLive(pin))
        {
            // The resource suffix is added only when a resource id exists. For example, unit 5
            // with school key `a` and resource `r` gets the name `Pan11SchoolGauge_5_a_r`.
            var tag = string.IsNullOrEmpty(key.ResourceId) ? string.Empty : "_" + key.ResourceId;
            pin = OfficialSkinPresets.InstantiateKit<OfficialBattleIntentPin>(
                "res://client/scripts/ui/official_kit/OfficialBattleIntentPin.tscn",
                $"Pan11SchoolGauge_{entry.Unit}_{key.SchoolKey}{tag}");
            if (pin == null)
            {
                return;
            }

            pin.MouseFilter = Control.MouseFilterEnum.Ignore;
            pin.ZAsRelative = false;
            // An absolute z index of 1007 keeps gauge pins under the QTE prompt pin at 1023.
            pin.ZIndex = 1007;
            layer.AddChild(pin, false, Node.InternalMode.Disabled);
            _genericGauges[key] = pin;
        }

        var gaugeTag = ResolveGaugeTag(entry);
        var caption = FormatGenericGaugeCaption(entry);
        pin.PinWidth = EstimatePinWidth(caption, hasWarningIcon: false);
        pin.Configure(BattleIntentPinMode.SupportMark, caption, gaugeTag);
        // A floating pin is always visible; a pin tied to a unit follows that unit's visibility.
        pin.Visible = unit == null || unit.Visible;
        pin.SetMeta("pan11_kind", "school_gauge_generic");
        pin.SetMeta("pan11_unit", entry.Unit);
        pin.SetMeta("pan11_school_key", entry.SchoolKey);
        pin.SetMeta("pan11_resource_id", key.ResourceId);
        pin.SetMeta("pan11_value", entry.Value);
        pin.SetMeta("pan11_max_value", entry.MaxValue);
        RelayoutGenericGauges();
    }

    /// <summary>
    /// Ordinal sorting by unit, school key and resource id keeps each pin's stack slot stable from
    /// frame to frame. The sorted copy allows dead pins to be removed during the loop.
    /// </summary>
    private void RelayoutGenericGauges()
    {
        if (_genericGauges.Count == 0)
        {
            return;
        }

        var viewportWidth = ResolveViewportWidth();
        var floatingCount = 0;
        var unitStackIndex = new Dictionary<int, int>();
        foreach (var pair in _genericGauges
                     .OrderBy(p => p.Key.Unit)
                     .ThenBy(p => p.Key.SchoolKey, StringComparer.Ordinal)
                     .ThenBy(p => p.Key.ResourceId, StringComparer.Ordinal).ToArray())
        {
            var pin = pair.Value;
            if (!IsNodeLive(pin))
            {
                _genericGauges.Remove(pair.Key);
                continue;
            }

            // Before Godot lays out a new pin, its size can still be unset. Then `PinWidth` and a
            // height of 32 px are used instead.
            var width = pin.Size.X > 1 ? pin.Size.X : pin.PinWidth;
            var height = pin.Size.Y > 1 ? pin.Size.Y : 32f;
            var unit = ResolveSchoolQteLiveEntity(pair.Key.Unit);
            if (unit != null)
            {
                pin.Visible = unit.Visible;
                if (!pin.Visible)
                {
                    continue;
                }

                // Hidden units take no stack slot. Each further visible pin on the same unit sits
                // one height plus 4 px higher: with a height of 32, the third pin is lifted 72 px.
                unitStackIndex.TryGetValue(pair.Key.Unit, out var stackIndex);
                unitStackIndex[pair.Key.Unit] = stackIndex + 1;
                var stackYOffset = stackIndex * (height + 4f);
                var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(unit);
                pin.Position = OfficialSkinPresets.Vec(
                    MathF.Round(anchor.X - width * 0.5f),
                    MathF.Round(anchor.Y - GenericGaugeLiftPx - height - stackYOffset));
            }
            else
            {
                // Pins without a unit are right-aligned with a 24 px margin, never left of x = 24,
                // and stack down from y = 64. With a viewport width of 1280 and a pin width of
                // 200, x = 1056; the second such pin sits at y = 100.
                var x = MathF.Round(MathF.Max(24f, viewportWidth - width - 24f));
                var y = MathF.Round(64f + floatingCount * (height + 4f));
                pin.Position = OfficialSkinPresets.Vec(x, y);
                floatingCount++;
            }
        }
    }

    private void RemoveGenericGaugePin(SchoolGaugeKey key)
    {
        // The key is removed even when its node is already dead; only a live node is freed.
        if (_genericGauges.Remove(key, out var pin) && IsNodeLive(pin))
        {
            pin.QueueFree();
        }
    }

    private void RenderQteVisual(QtePromptEntry entry)
    {
        // The host only decides which float layer owns the pin. Its position is always the
        // viewport center horizontally, at 68% of the viewport height.
        var promptNode = entry.Unit == 0 ? null : ResolveSchoolQteLiveEntity(entry.Unit);
        Node promptHostNode = promptNode ?? (IsInstanceValid(this) && IsInsideTree() ? (Node)this : null);
        if (promptHostNode == null)
        {
            return;
        }

        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(promptHostNode);
        if (layer == null)
        {
            return;
        }

        if (!IsNodeLive(_qtePin))
        {
            _qtePin = OfficialSkinPresets.InstantiateKit<OfficialBattleIntentPin>(
                "res://client/scripts/ui/official_kit/OfficialBattleIntentPin.tscn",
                "Pan11QtePromptPin");
            if (_qtePin == null)
            {
                return;
            }

            _qtePin.MouseFilter = Control.MouseFilterEnum.Ignore;
            _qtePin.ZAsRelative = false;
            _qtePin.ZIndex = 1023;
            layer.AddChild(_qtePin, false, Node.InternalMode.Disabled);
            // Clearing the cached caption forces the new pin to be configured below.
            _lastQteCaption = string.Empty;
        }

        var caption = FormatQteCaption(entry);
        var keyHint = string.IsNullOrWhiteSpace(entry.KeyHint) ? "QTE" : entry.KeyHint;
        // This runs every frame, so the pin is only reconfigured when the caption text changes. A
        // change to the key hint alone does not trigger it.
        if (!string.Equals(_lastQteCaption, caption, StringComparison.Ordinal))
        {
            _qtePin.PinWidth = EstimatePinWidth(caption, hasWarningIcon: true);
            _qtePin.Configure(BattleIntentPinMode.WarningTelegraph, caption, keyHint);
            _lastQteCaption = caption;
        }

        _qtePin.Visible = true;
        _qtePin.SetMeta("pan11_kind", "qte_prompt");
        _qtePin.SetMeta("pan11_prompt_id", entry.PromptId);
        _qtePin.SetMeta("pan11_unit", entry.Unit);
        _qtePin.SetMeta("pan11_generation", entry.Generation);

        var viewportWidth = ResolveViewportWidth();
        var viewportHeight = ResolveViewportHeight();
        var width = _qtePin.Size.X > 1 ? _qtePin.Size.X : _qtePin.PinWidth;
        // With a viewport of 1280 × 720 and a pin width of 300, x = 490 and y rounds from 489.6 to
        // 490.
        var x = MathF.Round(MathF.Max(24f, (viewportWidth - width) * 0.5f));
        var y = MathF.Round(viewportHeight * 0.68f);
        _qtePin.Position = OfficialSkinPresets.Vec(x, y);
    }

    private void HideAndFreeQteVisual()
    {
        // The field and cached caption are reset even when the node was already gone, so the next
        // render creates a fresh pin.
        if (IsNodeLive(_qtePin))
        {
            _qtePin.QueueFree();
        }

        _qtePin = null;
        _lastQteCaption = string.Empty;
    }

    private void SyncHuanMoVisual(HuanMoEntry entry)
    {
        var unit = ResolveSchoolQteLiveEntity(entry.Unit);
        if (unit == null)
        {
            return;
        }

        // The form, action, stage and sequence are written as metadata on the unit node;
        // ClearHuanMoVisual removes the same four keys.
        unit.SetMeta("pan11_huanmo_form", entry.FormKey);
        unit.SetMeta("pan11_huanmo_action", entry.Action);
        unit.SetMeta("pan11_huanmo_stage", entry.Stage);
        unit.SetMeta("pan11_huanmo_seq", entry.Sequence);

        // Without an asset id, the transformation keeps its metadata but has no overlay sprite.
        if (string.IsNullOrWhiteSpace(entry.AssetId))
        {
            RemoveHuanMoFxNodeOnly(entry.Unit);
            return;
        }

        // The same asset on a live sprite is kept as is, so its animation time is not restarted.
        if (_huanMoFxVisuals.TryGetValue(entry.Unit, out var visual)
            && IsNodeLive(visual.Sprite)
            && string.Equals(visual.AssetId, entry.AssetId, StringComparison.Ordinal))
        {
            return;
        }

        RemoveHuanMoFxNodeOnly(entry.Unit);
        try
        {
            var images = Images(entry.AssetId, true, 0, false);
            if (!images.IsValid || images.Frames.Length == 0 || images.Textures.Length == 0)
            {
                return;
            }

            // The sprite is not centered; each frame's offset is the negated frame origin, so the
            // frame's anchor point lands on the unit's origin.
            var sprite = new Sprite2D
            {
                Name = $"Pan11HuanMoFx_{entry.Unit}",
                Centered = false,
            };
            var first = images.Frames[0];
            sprite.Texture = images.Textures[0];
            sprite.Offset = OfficialSkinPresets.Vec(-first.X, -first.Y);
            unit.AddChild(sprite, false, Node.InternalMode.Disabled);
            _huanMoFxVisuals[entry.Unit] = new HuanMoFxVisual(sprite, images, entry.AssetId);
        }
        catch (Exception e)
        {
            // If loading fails, the metadata set above stays on the unit, and no overlay is
            // tracked for it.
            GameLog.W($"[Timeline.PAN11_HUANMO_DEGRADE] unit={entry.Unit} asset='{entry.AssetId}' 降级跳过: {e.Message}");
        }
    }

    private void TickHuanMoFxVisuals(double realDeltaSec)
    {
        // A copy is iterated because entries with dead sprites or invalid images are removed in
        // the loop.
        foreach (var pair in _huanMoFxVisuals.ToArray())
        {
            var fx = pair.Value;
            if (!IsNodeLive(fx.Sprite) || !fx.Images.IsValid || fx.Images.Textures.Length == 0)
            {
                _huanMoFxVisuals.Remove(pair.Key);
                continue;
            }

            var speed = GetUnitFxSpeedMultiplier(pair.Key);
            fx.ElapsedSeconds += realDeltaSec * speed;
            // Playback runs at 12 frames per second of scaled time and wraps around. Example: 1.0
            // s at speed 1 with 8 textures gives frame 12 % 8 = 4.
            var index = (int)(fx.ElapsedSeconds * 12) % fx.Images.Textures.Length;
            var frame = fx.Images.Frames[index];
            fx.Sprite.Texture = fx.Images.Textures[index];
            fx.Sprite.Offset = OfficialSkinPresets.Vec(-frame.X, -frame.Y);
        }
    }

    private void ClearHuanMoVisual(int unitId)
    {
        RemoveHuanMoFxNodeOnly(unitId);
        // This uses the raw resolver rather than ResolveSchoolQteLiveEntity, so metadata is still
        // removed from hidden or not-yet-live units that are valid.
        var unit = _resolve?.Invoke(unitId);
        // Metadata is only touched on a node that is still valid and not queued for deletion. Each
        // key is checked before it is removed.
        if (unit != null && IsInstanceValid(unit) && !unit.IsQueuedForDeletion())
        {
            if (unit.HasMeta("pan11_huanmo_form"))
            {
                unit.RemoveMeta("pan11_huanmo_form");
            }
            if (unit.HasMeta("pan11_huanmo_action"))
            {
                unit.RemoveMeta("pan11_huanmo_action");
            }
            if (unit.HasMeta("pan11_huanmo_stage"))
            {
                unit.RemoveMeta("pan11_huanmo_stage");
            }
            if (unit.HasMeta("pan11_huanmo_seq"))
            {
                unit.RemoveMeta("pan11_huanmo_seq");
            }
        }
    }

    private void RemoveHuanMoFxNodeOnly(int unitId)
    {
        // The entry is removed even when the sprite is already gone; only a live sprite is freed.
        if (_huanMoFxVisuals.Remove(unitId, out var visual) && IsNodeLive(visual.Sprite))
        {
            visual.Sprite.QueueFree();
        }
    }
}
