/*
 * Applies timeline ops for role badges and for planar movement tracks (lingbao stage, jump attack,
 * flash move, force move, action fail), and keeps link, attach and badge visuals in step each
 * tick. Badge ops go through _roleBadgeTracker, which returns a mutation; the node stored in
 * _roleBadges is then created, updated or freed to match, and the unit's badge layout and HUD are
 * refreshed. The track ops all check the payload, whether the op is accepted and its start tick,
 * skip terminal units or units without a home, submit to _arbitrator and then call
 * AdvanceTracksAndSync. TickLinksAndBadges prunes attaches and badges whose units are gone, and
 * the Clear methods drop state for one unit or for all units.
 */
using System;
using DORSAREN.UI.OfficialKit;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using System.Text.Json;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
	/// <summary>
	/// Merges the op into the badge tracker, then makes the visual node mirror the tracker's
	/// aggregated summary rather than the raw op values.
	/// </summary>
	private void ApplyRoleBadgeOp(TimelineOp op)
	{
		var role = op.ReadPayload<RoleBadgeOpPayload>();
		// Ops with unit 0 or a blank badge key are ignored before any tracker or visual change.
		if (role.Unit == 0 || string.IsNullOrWhiteSpace(role.BadgeKey)) return;

		// Uses the cursor's tick when a cursor exists, otherwise the op's own T.
		var tick = _cursor?.Tick ?? op.T;
		var sourceUnit = TryReadLinkBadgeInt(op, "source_unit");
		var stacks = TryReadLinkBadgeInt(op, "stacks");
		var remaining = TryReadLinkBadgeInt(op, "remaining_turns");
		// An explicit JSON boolean wins; otherwise the badge counts as permanent only when neither
		// stacks nor remaining_turns is given. Example: stacks=3 with no permanent field gives
		// false, and an op with neither field gives true.
		var permanent = op.Fields.TryGetValue("permanent", out var permanentEl)
			&& (permanentEl.ValueKind == JsonValueKind.True || permanentEl.ValueKind == JsonValueKind.False)
				? permanentEl.GetBoolean()
				: !stacks.HasValue && !remaining.HasValue;
		var showRedDot = TryReadLinkBadgeBool(op, "show_red_dot");
		// Either a clear or a remove flag asks the tracker to clear the badge.
		var clear = TryReadLinkBadgeBool(op, "clear") || TryReadLinkBadgeBool(op, "remove");
		// The default of 18 ticks becomes a pulse of 0.3 s, because the duration below is ticks
		// divided by 60.
		var pulseTicks = TryReadLinkBadgeInt(op, "pulse_ticks") ?? 18;
		var iconSpec = TryReadOptionalString(op, "icon_spec");
		// Missing stacks default to 1 and missing remaining turns default to 0.
		var mutation = _roleBadgeTracker.Apply(
			role,
			tick,
			sourceUnit,
			stacks ?? 1,
			remaining ?? 0,
			permanent,
			showRedDot,
			pulseTicks,
			clear);
		// Visuals are keyed by unit plus trimmed key, so keys that differ only in surrounding
		// whitespace share one node.
		var badgeKey = role.BadgeKey.Trim();
		var visualKey = (role.Unit, badgeKey);

		// With no active badge left, the visual is freed only when the tracker asks for an unload;
		// in either case the method returns after refreshing the persistent flag.
		if (mutation.ShouldUnloadVisual || mutation.ActiveBadge == null)
		{
			if (mutation.ShouldUnloadVisual)
			{
				FreeRoleBadgeVisual(visualKey);
				// Re-lays out the unit's remaining badges after one is freed.
				LayoutRoleBadgesForUnit(role.Unit, Time.GetTicksUsec());
				_hudIndicators?.RefreshUnitLayout(role.Unit);
				GameLog.I($"[Timeline.PAN03_ROLE_BADGE] op=unload unit={role.Unit} key='{badgeKey}' source={(sourceUnit?.ToString() ?? "default")}");
			}
			RefreshLinkBadgeHasPersistent();
			return;
		}

		var unit = _resolve(role.Unit);
		// When the unit is gone, all of its tracker state is dropped but only this key's visual is
		// freed here; the other keys are freed when TickLinksAndBadges finds the same dead unit.
		if (!IsUnitAliveAndValid(unit, role.Unit))
		{
			_roleBadgeTracker.RemoveUnit(role.Unit);
			FreeRoleBadgeVisual(visualKey);
			RefreshLinkBadgeHasPersistent();
			return;
		}

		var layer = DamageFloatDisplay.GetOrCreateFloatLayer(unit);
		// With no float layer the method returns with the tracker already updated and no node
		// created.
		if (layer == null) return;

		var now = Time.GetTicksUsec();
		// An existing node is reused unless it is missing, no longer valid or already queued for
		// deletion.
		if (!_roleBadges.TryGetValue(visualKey, out var visual)
			|| !GodotObject.IsInstanceValid(visual.Node)
			|| visual.Node.IsQueuedForDeletion())
		{
			var scene = "res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.tscn";
			var node = OfficialSkinPresets.InstantiateKit<OfficialBattleBuffBadge>(scene, $"RoleBadge_{role.Unit}_{badgeKey}");
			node.ZIndex = 1006;
			// With ZAsRelative false, the z-index of 1006 is absolute and does not add to the
			// parent's.
			node.ZAsRelative = false;
			node.Scale = OfficialSkinPresets.Vec(RoleBadgeBaseScale, RoleBadgeBaseScale);
			layer.AddChild(node);
			visual = new RoleBadgeVisual
			{
				Node = node,
				Unit = unit,
				Slot = mutation.ActiveBadge.Slot,
				PulseStartedUsec = now,
				PulseDurationSec = Math.Max(0, pulseTicks) / 60.0,
			};
			_roleBadges[visualKey] = visual;
		}
		else
		{
			visual.Unit = unit;
			visual.Slot = mutation.ActiveBadge.Slot;
			// A reused node restarts its pulse, so every upsert pulses again.
			visual.PulseStartedUsec = now;
			visual.PulseDurationSec = Math.Max(0, pulseTicks) / 60.0;
		}

		var summary = mutation.ActiveBadge.Summary;
		visual.Node.Configure(
			summary.Label,
			summary.AggregatedStacks,
			summary.MaxRemainingTurns,
			summary.IsPermanent,
			summary.ShowRedDot,
			string.IsNullOrWhiteSpace(iconSpec) ? null : iconSpec);
		LayoutRoleBadgesForUnit(role.Unit, now);
		_hudIndicators?.RefreshUnitLayout(role.Unit);

		RefreshLinkBadgeHasPersistent();
		// Per-frame processing is switched on while any link or badge state is persistent.
		if (_linkBadgeHasPersistent) SetProcess(true);
		GameLog.I(
			$"[Timeline.PAN03_ROLE_BADGE] op=upsert unit={role.Unit} key='{badgeKey}' " +
			$"label='{summary.Label}' slot='{mutation.ActiveBadge.Slot}' sources={summary.ActiveSourceCount} " +
			$"refs={summary.TotalRefCount} stacks={summary.AggregatedStacks}");
	}

	/// <summary>
	/// Runs each tick in this order: link refresh, attach expiry and positioning, badge pruning and
	/// relayout, and finally the persistent flag.
	/// </summary>
	private void TickLinksAndBadges(int tick)
	{
		var now = Time.GetTicksUsec();
		// Speed is floored at 0.01, so elapsed attach time keeps growing at some rate even at zero
		// or negative speed.
		var speed = Math.Max(0.01f, SpeedMultiplier);
		if (_linkRenderer != null && GodotObject.IsInstanceValid(_linkRenderer))
		{
			_linkRenderer.RefreshAll(tick, _resolve, IsUnitTerminal, now, speed);
		}

		if (_attachTracker.Count > 0 || _attachVisuals.Count > 0)
		{
			var toRemove = new List<string>();
			// Loops over a snapshot; expired ids are collected in toRemove and released after the
			// loop.
			foreach (var attach in _attachTracker.ActiveAttaches.ToArray())
			{
				var host = _resolve(attach.HostUnit);
				if (!IsUnitAliveAndValid(host, attach.HostUnit))
				{
					toRemove.Add(attach.AttachId);
					continue;
				}
				if (!_attachVisuals.TryGetValue(attach.AttachId, out var visual))
				{
					toRemove.Add(attach.AttachId);
					continue;
				}
				// Seconds since the visual started, clamped to 0 if the clock reads earlier, then
				// scaled by speed. Example: 2,000,000 usec at speed 1.5 gives 3.0 s, and
				// DurationTicks 120 gives 2.0 s, so the attach expires.
				var startedSec = now >= visual.StartedUsec ? (now - visual.StartedUsec) / 1_000_000.0 : 0.0;
				var elapsed = startedSec * speed;
				var totalSec = attach.DurationTicks / 60.0;
				// A DurationTicks of zero or less means no timed expiry.
				if (attach.DurationTicks > 0 && elapsed >= totalSec)
				{
					toRemove.Add(attach.AttachId);
					continue;
				}

				// Event pulses and attaches without a child unit only update the pulse sprite.
				if (!attach.IsEventPulse && attach.ChildUnit != 0)
				{
					var child = _resolve(attach.ChildUnit);
					if (!IsUnitAliveAndValid(child, attach.ChildUnit))
					{
						toRemove.Add(attach.AttachId);
						continue;
					}
					PositionAttachedChild(host, child, attach);
				}

				UpdateAttachPulseSprite(visual, host, elapsed);
			}
			foreach (var id in toRemove)
			{
				_attachTracker.RemoveAttach(id);
				// Expired attaches put the child back here. The unit and full clears below
				// release with restoreChildPos false instead.
				ReleaseAttachVisual(id, restoreChildPos: true);
			}
		}

		if (_roleBadges.Count > 0)
		{
			// Collects the units whose badges survive, so each unit is laid out once and not once
			// per badge.
			var badgeTrim = new HashSet<int>();
			foreach (var (visualKey, visual) in _roleBadges.ToArray())
			{
				var unit = _resolve(visualKey.Unit);
				if (!IsUnitAliveAndValid(unit, visualKey.Unit)
					|| !GodotObject.IsInstanceValid(visual.Node)
					|| visual.Node.IsQueuedForDeletion())
				{
					// A dead unit or a freed node drops all of that unit's tracker state and frees
					// this key's visual.
					_roleBadgeTracker.RemoveUnit(visualKey.Unit);
					FreeRoleBadgeVisual(visualKey);
					continue;
				}
				visual.Unit = unit;
				badgeTrim.Add(visualKey.Unit);
			}
			foreach (var uid in badgeTrim)
			{
				LayoutRoleBadgesForUnit(uid, now);
			}
		}

		RefreshLinkBadgeHasPersistent();
	}

	private void ClearLinkBadgeUnitState(int unit)
	{
		// Unit 0 is ignored.
		if (unit == 0) return;
		if (_linkRenderer != null && GodotObject.IsInstanceValid(_linkRenderer))
		{
			_linkRenderer.RemoveLinksForUnit(unit);
		}
		// Attach visuals are released without restoring the child, unlike expiry during ticking.
		var attachIds = _attachTracker.RemoveUnit(unit);
		foreach (var id in attachIds)
		{
			ReleaseAttachVisual(id, restoreChildPos: false);
		}
		_attachedChildOriginalPos.Remove(unit);
		// The tracker returns the keys it removed; the sweep below also frees any _roleBadges
		// entries for the unit that the tracker did not report.
		var badgeKeys = _roleBadgeTracker.RemoveUnit(unit);
		foreach (var key in badgeKeys)
		{
			FreeRoleBadgeVisual(key);
		}
		foreach (var key in _roleBadges.Keys.Where(k => k.Unit == unit).ToArray())
		{
			FreeRoleBadgeVisual(key);
		}
		_hudIndicators?.RefreshUnitLayout(unit);
		RefreshLinkBadgeHasPersistent();
	}

	/// <summary>
	/// Full reset: the link renderer is queued for freeing and set to null, then every attach and
	/// badge is released and the persistent flag is cleared.
	/// </summary>
	private void ClearAllLinkBadgeStates()
	{
		if (_linkRenderer != null)
		{
			if (GodotObject.IsInstanceValid(_linkRenderer))
			{
				_linkRenderer.ClearAll();
				if (!_linkRenderer.IsQueuedForDeletion())
					_linkRenderer.QueueFree();
			}
			_linkRenderer = null;
		}
		_attachTracker.ClearAll();
		foreach (var id in _attachVisuals.Keys.ToArray())
		{
			ReleaseAttachVisual(id, restoreChildPos: false);
		}
		_attachVisuals.Clear();
		_attachedChildOriginalPos.Clear();
		// Affected units are captured before the badges are cleared, so their HUD layouts can
		// still be refreshed afterwards.
		var affectedUnits = _roleBadges.Keys.Select(k => k.Unit).Distinct().ToArray();
		_roleBadgeTracker.ClearAll();
		foreach (var key in _roleBadges.Keys.ToArray())
		{
			FreeRoleBadgeVisual(key);
		}
		_roleBadges.Clear();
		foreach (var uid in affectedUnits)
		{
			_hudIndicators?.RefreshUnitLayout(uid);
		}
		_linkBadgeHasPersistent = false;
	}

	/// <summary>
	/// Checks a track op ahead of time and tries to decode its optional asset; it only logs and
	/// never applies the op.
	/// </summary>
	private void PrecheckTrackOp(TimelineOp op)
	{
		if (!TimelineMath.TryValidateTrackOp(op, out var validationError))
		{
			GameLog.W($"[Timeline.PAN04_PRECHECK_REJECT] t={op.T} op={op.Op} err={validationError}");
			return;
		}
		// Only lingbao_stage and flash_move read an asset field; every other op gets an empty
		// string, so no asset is decoded.
		var assetField = op.Op switch
		{
			"lingbao_stage" => TryReadOptionalString(op, "asset_id"),
			"flash_move" => TryReadOptionalString(op, "afterimage_asset_id"),
			_ => string.Empty,
		};
		// Pre-warm the glow frames used on action_fail.
		if (op.Op == "action_fail") OfficialBattleSkillTip.LoadOfficialGlowFrames();
		var hasAsset = !string.IsNullOrEmpty(assetField);
		var packed = false;
		if (hasAsset)
		{
			// An asset counts as packed when it has the handle: prefix or the library knows the
			// reference; a failed decode only logs and marks it not packed.
			packed = assetField.StartsWith("handle:", StringComparison.Ordinal)
				|| OfficialAssetLibrary.ContainsReference(assetField);
			if (packed)
			{
				try { Images(assetField, true, 0, false); }
				catch (Exception ex)
				{
					packed = false;
					GameLog.W($"[Timeline.PAN04_PRECHECK] optional asset decode skipped op={op.Op} asset='{assetField}' err={ex.Message}");
				}
			}
		}
		GameLog.D($"[Timeline.PAN04_PRECHECK] t={op.T} op={op.Op} unit={TryReadOptionalUnit(op)} has_asset={hasAsset} packed={packed}");
	}

	/// <summary>
	/// Unlike the other track ops, it does not sync the live ground position, does not preempt
	/// external movement and does not add the unit to _activePlanarUnits.
	/// </summary>
	private void ApplyLingBaoStageOp(TimelineOp op)
	{
		if (!TimelineMath.TryReadLingBaoStagePayload(op, out var payload, out var validationError)
			|| payload == null
			|| !CanAcceptTrackTimelineOp(op, out validationError)
			|| !TryResolveSubmitStartTick(op, out var startTick, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=lingbao_stage t={op.T} err={validationError}");
			return;
		}
		// Terminal units and units without a home are dropped silently, with no log.
		if (IsUnitTerminal(payload.Unit) || !TryResolveHome(payload.Unit, out _, out var home))
		{
			return;
		}
		if (!_arbitrator.TrySubmitLingBaoStage(startTick, payload, home, out var track, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=lingbao_stage unit={payload.Unit} stage='{payload.Stage}' err={validationError}");
			return;
		}
		_touchedUnits.Add(payload.Unit);
		AdvanceTracksAndSync(ResolveCurrentTickForSubmit(startTick));
		GameLog.I($"[Timeline.PAN04_LINGBAO] submit unit={payload.Unit} track={track} stage='{payload.Stage}' outcome='{payload.Outcome ?? "triggered"}' dur={payload.DurationTicks} delta={payload.LingYuanDelta}");
	}

	private void ApplyJumpAttackOp(TimelineOp op)
	{
		if (!TimelineMath.TryReadJumpAttackPayload(op, out var payload, out var validationError)
			|| payload == null
			|| !CanAcceptTrackTimelineOp(op, out validationError)
			|| !TryResolveSubmitStartTick(op, out var startTick, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=jump_attack t={op.T} err={validationError}");
			return;
		}
		if (IsUnitTerminal(payload.Unit) || !TryResolveHome(payload.Unit, out var unit, out var home))
		{
			return;
		}
		// Passes the node's current X/Y so the arbitrator can use it as the ground position if the
		// unit is idle, before the jump is submitted.
		_arbitrator.SyncLiveGroundPosIfIdle(payload.Unit, home, new PlanarPoint(unit.Position.X, unit.Position.Y));
		// The tick is resolved once and shared by the submit and the following
		// AdvanceTracksAndSync.
		var now = ResolveCurrentTickForSubmit(startTick);
		if (!_arbitrator.TrySubmitJumpAttack(startTick, payload, home, now, out var track, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=jump_attack unit={payload.Unit} err={validationError}");
			return;
		}
		// Runs only after a successful submit, so a rejected op leaves external movement and the
		// unit sets untouched.
		PreemptExternalMovementForTrack(payload.Unit);
		_activePlanarUnits.Add(payload.Unit);
		_touchedUnits.Add(payload.Unit);
		AdvanceTracksAndSync(now);
		GameLog.I($"[Timeline.PAN04_JUMP] submit unit={payload.Unit} track={track} to=({payload.ToX:F1},{payload.ToY:F1}) out={payload.OutTicks} hold={payload.HoldTicks} back={payload.BackTicks} h={payload.CurveHeight:F1}");
	}

	private void ApplyFlashMoveOp(TimelineOp op)
	{
		if (!TimelineMath.TryReadFlashMovePayload(op, out var payload, out var validationError)
			|| payload == null
			|| !CanAcceptTrackTimelineOp(op, out validationError)
			|| !TryResolveSubmitStartTick(op, out var startTick, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=flash_move t={op.T} err={validationError}");
			return;
		}
		if (IsUnitTerminal(payload.Unit) || !TryResolveHome(payload.Unit, out var unit, out var home))
		{
			return;
		}
		// The position is taken before the submit and the advance, so the afterimage spawns where
		// the unit stood before the flash.
		var sourcePos = unit.Position;
		_arbitrator.SyncLiveGroundPosIfIdle(payload.Unit, home, new PlanarPoint(sourcePos.X, sourcePos.Y));
		var now = ResolveCurrentTickForSubmit(startTick);
		if (!_arbitrator.TrySubmitFlashMove(startTick, payload, home, now, out var track, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=flash_move unit={payload.Unit} err={validationError}");
			return;
		}
		PreemptExternalMovementForTrack(payload.Unit);
		_activePlanarUnits.Add(payload.Unit);
		_touchedUnits.Add(payload.Unit);
		if (!string.IsNullOrWhiteSpace(payload.AfterimageAssetId))
		{
			// The afterimage lives from the submit tick for FlashAfterimageDurationTicks.
			SpawnOptionalFx(
				payload.Unit,
				payload.AfterimageAssetId,
				sourcePos,
				now,
				now + FlashAfterimageDurationTicks,
				"flash_afterimage");
		}
		AdvanceTracksAndSync(now);
		GameLog.I($"[Timeline.PAN04_FLASH] submit unit={payload.Unit} track={track} to=({payload.ToX:F1},{payload.ToY:F1}) hide={payload.HideTicks} strike={payload.StrikeTicks} back_hide={payload.BackHideTicks}");
	}

	private void ApplyForceMoveOp(TimelineOp op)
	{
		if (!TimelineMath.TryReadForceMovePayload(op, out var payload, out var validationError)
			|| payload == null
			|| !CanAcceptTrackTimelineOp(op, out validationError)
			|| !TryResolveSubmitStartTick(op, out var startTick, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=force_move t={op.T} err={validationError}");
			return;
		}
		if (IsUnitTerminal(payload.Unit) || !TryResolveHome(payload.Unit, out var unit, out var home))
		{
			return;
		}
		_arbitrator.SyncLiveGroundPosIfIdle(payload.Unit, home, new PlanarPoint(unit.Position.X, unit.Position.Y));
		var now = ResolveCurrentTickForSubmit(startTick);
		if (!_arbitrator.TrySubmitForceMove(startTick, payload, home, now, out var track, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=force_move unit={payload.Unit} err={validationError}");
			return;
		}
		PreemptExternalMovementForTrack(payload.Unit);
		_activePlanarUnits.Add(payload.Unit);
		_touchedUnits.Add(payload.Unit);
		AdvanceTracksAndSync(now);
		GameLog.I($"[Timeline.PAN04_FORCE_MOVE] submit unit={payload.Unit} track={track} to=({payload.ToX:F1},{payload.ToY:F1}) move={payload.MoveTicks} finish='{TimelineMath.NormalizeForceMoveFinish(payload.Finish)}' ret={payload.ReturnTicks}");
	}

	private void ApplyActionFailOp(TimelineOp op)
	{
		if (!TimelineMath.TryReadActionFailPayload(op, out var payload, out var validationError)
			|| payload == null
			|| !CanAcceptTrackTimelineOp(op, out validationError)
			|| !TryResolveSubmitStartTick(op, out var startTick, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=action_fail t={op.T} err={validationError}");
			return;
		}
		if (IsUnitTerminal(payload.Unit) || !TryResolveHome(payload.Unit, out var unit, out var home))
		{
			return;
		}
		_arbitrator.SyncLiveGroundPosIfIdle(payload.Unit, home, new PlanarPoint(unit.Position.X, unit.Position.Y));
		var now = ResolveCurrentTickForSubmit(startTick);
		if (!_arbitrator.TrySubmitActionFail(startTick, payload, home, now, out var track, out validationError))
		{
			GameLog.W($"[Timeline.PAN04_REJECT] op=action_fail unit={payload.Unit} err={validationError}");
			return;
		}
		// Action fail preempts movement but does not add the unit to _activePlanarUnits.
		PreemptExternalMovementForTrack(payload.Unit);
		_touchedUnits.Add(payload.Unit);
		AdvanceTracksAndSync(now);
		GameLog.I($"[Timeline.PAN04_ACTION_FAIL] submit unit={payload.Unit} track={track} dur={payload.DurationTicks} tip='{TimelineMath.ResolveActionFailTipText(payload.TipText)}'");
	}

	private void TickTrackPrimitives(double elapsedTicks, bool isTimelineTick, double deltaSeconds = 0.0)
	{
		// Frame calls are skipped when nothing persistent or transient needs advancing.
		if (!isTimelineTick && !_trackHasPersistent && _transientFx.Count == 0)
		{
			return;
		}
		double targetTick;
		if (isTimelineTick)
		{
			// Timeline ticks aim at the base tick plus elapsed ticks, never below _monotonicTick.
			targetTick = Math.Max(_monotonicTick, _timelineBaseTick + Math.Max(0.0, elapsedTicks));
		}
		else
		{
			// Frame calls advance by seconds times 60 times speed. Example: 0.5 s at speed 2 gives
			// 60 ticks.
			var delta = Math.Max(0.0, deltaSeconds) * 60.0 * Math.Max(0.0, SpeedMultiplier);
			targetTick = _monotonicTick + delta;
		}
		AdvanceTracksAndSync(targetTick);
	}

	/// <summary>
	/// Clears one unit's track state and restores its visuals only when the resolved node is valid
	/// and is the same instance that was bound.
	/// </summary>
	private void ClearTrackUnitState(int unit)
	{
		var currentUnit = _resolve != null ? _resolve(unit) : null;
		var hasCurrentUnit = currentUnit != null
			&& GodotObject.IsInstanceValid(currentUnit)
			&& !currentUnit.IsQueuedForDeletion();
		var hadStaleBoundEntity = false;
		if (_boundEntityInstanceIds.TryGetValue(unit, out var boundInstanceId))
		{
			// The bound entity is stale when the current node's instance id differs from the one
			// recorded.
			hadStaleBoundEntity = hasCurrentUnit && currentUnit!.GetInstanceId() != boundInstanceId;
		}
		// Remove reports whether the flag was set; this result, taken before the clearing below,
		// decides whether visibility needs syncing.
		var hadExternalOpHidden = _hiddenByExternalOp.Remove(unit);
		var hadPlanarHidden = _hiddenByPlanar.Remove(unit);
		var hadNativeVisibility = _nativeModelVisible.ContainsKey(unit)
			|| _nativeShadowVisible.ContainsKey(unit)
			|| _animSpriteDesiredVisible.ContainsKey(unit)
			|| _timelineShadowDesiredVisible.ContainsKey(unit)
			|| _animHiddenNativeShadowUnits.Contains(unit);
		_boundEntityInstanceIds.Remove(unit);
		_activePlanarUnits.Remove(unit);
		_suppressedPositionTailUnits.Remove(unit);
		_animHiddenNativeShadowUnits.Remove(unit);
		_arbitrator.ClearUnit(unit);
		_immutableHomes.Remove(unit);
		_settledStandingPos.Remove(unit);
		_touchedUnits.Remove(unit);
		ReleaseTransientFxByUnit(unit);
		ClearLingYuanBadge(unit);
		if (hasCurrentUnit && !hadStaleBoundEntity)
		{
			if (hadExternalOpHidden || hadPlanarHidden || hadNativeVisibility)
			{
				SyncTrackUnitVisibility(unit, currentUnit!);
			}
			ApplyTrackOffsetsToUnitVisual(unit, currentUnit!);
			ApplyEffectiveActorOpacity(unit);
		}
		else
		{
			// Without a matching node, only the offset bookkeeping is dropped, and no node is
			// touched.
			_modelOffsetUnits.Remove(unit);
			_modelBasePositions.Remove(unit);
		}
		// These maps are cleared only after the visibility sync above has run while they still
		// held this unit's entries.
		_nativeModelVisible.Remove(unit);
		_nativeShadowVisible.Remove(unit);
		_animSpriteDesiredVisible.Remove(unit);
		_timelineShadowDesiredVisible.Remove(unit);
		// The base alpha is kept only when the matching node still exists and actor opacity is
		// still tracked for the unit.
		if (!hasCurrentUnit || hadStaleBoundEntity || !_actorOpacity.ContainsKey(unit))
		{
			_baseModelAlpha.Remove(unit);
		}
		RefreshTrackPersistentFlag();
	}
}
