/*
 * Drives the battle timeline's per-unit presentation layer: dash afterimage trails, the per-frame
 * camera and afterimage tick, HUD indicator and link renderer setup, attach pulse sprites, role
 * badge stacking and shader tint materials. Dash ops and movement samples feed the afterimage
 * controller and record unit ids in shared sets. The tick consumes those controllers and clears
 * the sets when playback stops. Per-unit and full clear methods must remove a unit from every
 * cache together. Several persistence flags are recomputed after each change; some of them also
 * call SetProcess(true), so per-frame processing stays on while visuals remain active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lordemex.Client.Battle.Visual;
using System.Linq;
using System.Runtime.InteropServices;
using Lordemex.Client.Battle;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using DORSAREN.UI.OfficialKit;
using Godot;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>
    /// Each known op reads its own payload, skips unit 0, sums its phase ticks and turns them into
    /// seconds at 60 ticks per second. Example: OutTicks 10, HoldTicks 20, BackTicks 30 gives 60 /
    /// 60.0 = 1.0 s. Math.Max puts a floor of one tick, about 0.0167 s, on the duration when every
    /// phase is zero or negative. Any other op string does nothing.
    /// </summary>
    private void OnDashOp(TimelineOp op)
    {
        switch (op.Op)
        {
            case "jump_attack":
                {
                    var p = op.ReadPayload<JumpAttackOpPayload>();
                    if (p.Unit == 0)
                        return;
                    var total = Math.Max(1, p.OutTicks + p.HoldTicks + p.BackTicks) / 60.0;
                    EnsureAfterimageController().BeginDashTrail(
                        p.Unit,
                        total,
                        BattleAfterimageStyle.JumpAttack,
                        true);
                    // The unit is remembered as a recent dasher until the timeline stops or the
                    // unit is cleared, and the persistence flag is then resynced.
                    _recentDashUnits.Add(p.Unit);
                    SyncCameraAfterimagePersistenceFlag();
                    break;
                }

            case "flash_move":
                {
                    var p = op.ReadPayload<FlashMoveOpPayload>();
                    if (p.Unit == 0)
                        return;
                    var total = Math.Max(1, p.HideTicks + p.StrikeTicks + p.BackHideTicks) / 60.0;
                    EnsureAfterimageController().BeginDashTrail(
                        p.Unit,
                        total,
                        BattleAfterimageStyle.FlashMove,
                        true);
                    _recentDashUnits.Add(p.Unit);
                    SyncCameraAfterimagePersistenceFlag();
                    break;
                }

            case "force_move":
                {
                    var p = op.ReadPayload<ForceMoveOpPayload>();
                    if (p.Unit == 0)
                        return;
                    // force_move reuses the JumpAttack trail style but passes false as the last
                    // argument, where the other two ops pass true.
                    var total = Math.Max(1, p.MoveTicks + p.ReturnTicks) / 60.0;
                    EnsureAfterimageController().BeginDashTrail(
                        p.Unit,
                        total,
                        BattleAfterimageStyle.JumpAttack,
                        false);
                    _recentDashUnits.Add(p.Unit);
                    SyncCameraAfterimagePersistenceFlag();
                    break;
                }
        }
    }

    /// <summary>
    /// The interpolated position is stored for every non-zero unit, even when it is not dashing.
    /// Example: from (0,0) to (100,0) at progress 0.25 stores (25,0).
    /// </summary>
    private void OnMovementSampled(int unitId, Vector2 from, Vector2 to, float progress)
    {
        if (unitId == 0)
            return;
        _lastKnownPositions[unitId] = from.Lerp(to, progress);
        // Only units registered as linear dashers are forwarded, using the style stored for them.
        if (!_activeLinearDashUnits.TryGetValue(unitId, out var style))
            return;
        EnsureAfterimageController().OnLinearMovementSampled(unitId, from, to, progress, style);
        // The sample that reaches the end is still forwarded before the unit is removed. The 0.999
        // threshold allows for float progress that never lands exactly on 1.
        if (progress >= 0.999f)
            _activeLinearDashUnits.Remove(unitId);
        SyncCameraAfterimagePersistenceFlag();
    }

    /// <summary>
    /// Runs every frame. It reacts to the playing-to-stopped edge, then ticks the camera and
    /// afterimage controllers only while either one still has active work.
    /// </summary>
    private void TickCameraAndAfterimage(int tick, double deltaSeconds)
    {
        var isPlaying = IsPlaying;
        // Fires once per stop, because _wasTimelinePlaying is updated right after. Only the dash
        // bookkeeping and the camera session are ended; afterimage visuals keep fading on later
        // frames.
        if (_wasTimelinePlaying && !isPlaying)
        {
            // 时间轴结束时清掉冲刺状态，但不强行抹掉正在播放的视觉拖影。
            _cameraCueStartedOpTick = null;
            _activeLinearDashUnits.Clear();
            _recentDashUnits.Clear();
            _cameraController?.OnTimelinePlaybackEnded();
        }
        _wasTimelinePlaying = isPlaying;

        var cameraBusy = _cameraController != null && _cameraController.HasActiveCameraCue;
        var afterimageBusy = _afterimageController != null && _afterimageController.HasActiveVisuals;
        // When both controllers are idle, the pending cue-start tick is dropped and the persistent
        // flag is cleared, so a stale start tick cannot skew a later cue.
        if (!cameraBusy && !afterimageBusy)
        {
            _cameraCueStartedOpTick = null;
            _cameraAfterimageHasPersistent = false;
            return;
        }

        var baseTickDelta = BattleCameraCueState.ResolveEffectiveTickDeltaSec(
            deltaSeconds,
            SpeedMultiplier);
        if (cameraBusy)
        {
            var cameraDelta = baseTickDelta;
            // A pending cue-start tick is used once. The first camera tick after a cue begins gets
            // a delta that accounts for the time already elapsed inside the frame, and later
            // frames use the plain scaled delta.
            if (_cameraCueStartedOpTick is { } startedOp)
            {
                _cameraCueStartedOpTick = null;
                var waveIntra = ComputeWave8BIntraFrameElapsedSec(startedOp);
                cameraDelta = BattleCameraCueState.ResolveEffectiveTickDeltaSec(
                    deltaSeconds,
                    SpeedMultiplier,
                    waveIntra);
            }
            // A zero or negative delta is not passed to the camera.
            if (cameraDelta > 0)
            {
                _cameraController.Tick(cameraDelta);
            }
        }
        else
        {
            _cameraCueStartedOpTick = null;
        }

        // Afterimages always advance by the base delta and never use the intra-frame adjustment.
        if (afterimageBusy)
            _afterimageController.Tick(baseTickDelta);
        // The flag is recomputed after ticking because a tick may finish the last cue or visual.
        _cameraAfterimageHasPersistent = (_cameraController?.HasActiveCameraCue ?? false)
            || (_afterimageController?.HasActiveVisuals ?? false);
    }

    /// <summary>
    /// Does the same cleanup as the stop edge in the tick, for callers that end a session directly.
    /// Because it sets _wasTimelinePlaying to false, the next tick will not run that cleanup a
    /// second time. Last known positions and running visuals are left in place.
    /// </summary>
    private void EndCameraAfterimageTimelineSession()
    {
        _wasTimelinePlaying = false;
        _cameraCueStartedOpTick = null;
        _activeLinearDashUnits.Clear();
        _recentDashUnits.Clear();
        _cameraController?.OnTimelinePlaybackEnded();
        SyncCameraAfterimagePersistenceFlag();
    }

    /// <summary>
    /// Removes one unit from every dash set, from the camera and from the afterimage controller.
    /// The pending cue-start tick survives only while some camera cue is still running.
    /// </summary>
    private void ClearCameraAfterimageUnitState(int unit)
    {
        _activeLinearDashUnits.Remove(unit);
        _lastKnownPositions.Remove(unit);
        _recentDashUnits.Remove(unit);
        _cameraController?.OnUnitCleared(unit);

        if (_cameraController == null || !_cameraController.HasActiveCameraCue)
            _cameraCueStartedOpTick = null;
        _afterimageController?.ClearUnit(unit);
        _cameraAfterimageHasPersistent = (_cameraController?.HasActiveCameraCue ?? false)
            || (_afterimageController?.HasActiveVisuals ?? false);
    }

    /// <summary>
    /// Full reset. Unlike a session end, it also wipes last known positions and every camera and
    /// afterimage visual.
    /// </summary>
    private void ClearAllCameraAfterimageStates()
    {
        _activeLinearDashUnits.Clear();
        _lastKnownPositions.Clear();
        _recentDashUnits.Clear();
        _wasTimelinePlaying = false;
        _cameraCueStartedOpTick = null;
        _cameraController?.ClearAll();
        _afterimageController?.ClearAll();
        _cameraAfterimageHasPersistent = false;
    }
    /// <summary>HUD 状态指示层控制器。</summary>
    public Lordemex.Client.Battle.Visual.BattleHudIndicatorsController HudIndicators
    {
        // Reading this property creates the controller on first use.
        get
        {
            return EnsureHudIndicators();
        }
    }

    /// <summary>外部（战局同步层）可直接调用的视觉快照同步入口，接受网络 DTO 并驱动 HUD 指示层。</summary>
    public void ApplyHudIndicatorVisualSnapshot(BattleVisualSnapshotDto snapshot, int tick = 0)
    {
        // Ensures the controller exists, applies the snapshot, then re-evaluates whether
        // processing must stay on.
        var controller = EnsureHudIndicators();
        controller.ApplyVisualSnapshot(snapshot, tick);
        SyncHudIndicatorPersistenceFlag();
    }

    /// <summary>设置 HUD 指示层的可见阶段。</summary>
    public void SetVisibilityPhase(BattleHudVisibilityPhase phase)
    {
        var controller = EnsureHudIndicators();
        controller.SetVisibilityPhase(phase);
        SyncHudIndicatorPersistenceFlag();
    }

    /// <summary>
    /// Created once and cached. The resolver lambda reads _resolve at call time, so a resolver
    /// assigned later is still used, and a null resolver yields null. Head lift is delegated to
    /// GetHeadOverlayLiftPx so that indicators clear the badge stack.
    /// </summary>
    private Lordemex.Client.Battle.Visual.BattleHudIndicatorsController EnsureHudIndicators()
    {
        return _hudIndicators ??= new Lordemex.Client.Battle.Visual.BattleHudIndicatorsController(
            resolveUnit: id => _resolve?.Invoke(id),
            footExclusionPolicy: BattleFootExclusionPolicy.HudIndicatorStaysFoot,
            resolveExtraHeadLiftPx: GetHeadOverlayLiftPx);
    }

    /// <summary>
    /// Only turns processing on; nothing here turns it off when the indicators go idle.
    /// </summary>
    private void SyncHudIndicatorPersistenceFlag()
    {
        _hudIndicatorHasPersistent = _hudIndicators != null && _hudIndicators.HasActiveVisuals;
        // 必须接管Process
        if (_hudIndicatorHasPersistent)
        {
            SetProcess(true);
        }
    }

    // ====================================================================
    // 连线 + 附着 + 身份条 实现
    // ====================================================================

    private Lordemex.Client.Battle.Visual.BattleUnitLinkRenderer? EnsureLinkRenderer()
    {
        // Reuses the cached renderer while it is still a live node. Otherwise a new one is added
        // as a sibling under this node's parent. Returns null, creating nothing, when there is no
        // valid parent.
        if (_linkRenderer != null && GodotObject.IsInstanceValid(_linkRenderer) && !_linkRenderer.IsQueuedForDeletion())
            return _linkRenderer;
        var parent = GetParent();
        if (parent == null || !GodotObject.IsInstanceValid(parent))
            return null;
        var renderer = new Lordemex.Client.Battle.Visual.BattleUnitLinkRenderer
        {
            Name = "Pan03BattleUnitLinkRenderer"
        };
        parent.AddChild(renderer, false, Node.InternalMode.Disabled);
        _linkRenderer = renderer;
        return renderer;
    }

    /// <summary>
    /// Builds a one-shot pulse sprite for an attach or event. Frames come from the asset id when it
    /// loads. Otherwise a single static fallback texture is used, with a different one for event
    /// pulses and attach pulses. If neither is available, no sprite is created.
    /// </summary>
    private void SpawnAttachPulseSprite(AttachVisual visual, BattleUnitEntity host, string assetId)
    {
        var parent = GetParent();
        if (parent == null || !GodotObject.IsInstanceValid(parent))
            return;

        var frames = !string.IsNullOrWhiteSpace(assetId)
            ? BattleUnitLinkRenderer.TryLoadOfficialAssetFrames(assetId.Trim())
            : Array.Empty<ImageTexture>();
        if (frames.Length == 0)
        {
            var fallbackUi = OfficialSkinPresets.ResolveStaticUiSpec(visual.State.IsEventPulse
                ? OfficialStaticUiAssets.UiTex.Pan03EventPulseFallback
                : OfficialStaticUiAssets.UiTex.Pan03AttachPulseFallback);
            var fallback = string.IsNullOrEmpty(fallbackUi) ? null : OfficialKitAssets.GetTexture(fallbackUi);
            if (fallback != null)
                frames = new[] { fallback };
        }
        if (frames.Length == 0)
            return;

        // The sprite uses an additive material and an absolute Z, so UpdateAttachPulseSprite can
        // set depth from the host's Y directly.
        var sprite = new Sprite2D
        {
            Name = $"Pan03AttachPulse_{visual.State.HostUnit}",
            Centered = true,
            Texture = frames[0],
            Material = OfficialKitAssets.GetAdditiveMaterial(),
            Modulate = OfficialKitAssets.Rgb(visual.State.IsEventPulse ? 0xFFD966 : 0x5DADE2, 230),
            ZAsRelative = false,
        };
        parent.AddChild(sprite, false, Node.InternalMode.Disabled);
        visual.PulseSprite = sprite;
        visual.PulseFrames = frames;
        // Positions and scales the sprite right away at elapsed 0, so it never shows for a frame
        // at the origin.
        UpdateAttachPulseSprite(visual, host, 0);
    }

    /// <summary>每帧按 host 位置刷新脉冲 Sprite；事件脉冲抬升更高。</summary>
    private static void UpdateAttachPulseSprite(AttachVisual visual, BattleUnitEntity host, double elapsedSec)
    {
        // Returns early once the sprite has been freed or nulled, so calling it again after expiry
        // is harmless.
        var sprite = visual.PulseSprite;
        if (sprite == null || !GodotObject.IsInstanceValid(sprite) || sprite.IsQueuedForDeletion())
            return;
        // The duration has a floor of 0.15 s so that progress never divides by zero or a tiny
        // value.
        var duration = Math.Max(0.15, visual.PulseDurationSec);
        var progress = (float)Math.Clamp(elapsedSec / duration, 0.0, 1.0);
        if (progress >= 1f)
        {
            // At full progress the sprite is freed and the reference cleared, which ends the
            // pulse.
            sprite.QueueFree();
            visual.PulseSprite = null;
            return;
        }
        if (visual.PulseFrames.Length > 1)
        {
            // 按 12 fps 循环播放帧。
            var frameIdx = (int)(Math.Floor(elapsedSec * 12.0)) % visual.PulseFrames.Length;
            sprite.Texture = visual.PulseFrames[frameIdx];
        }
        var (offsetX, offsetY) = BattleUnitAttachTracker.ComputeAnchorOffset(
            visual.State.Anchor, visual.State.OffsetX, visual.State.OffsetY);
        // Negative Y moves up on screen, so event pulses sit 42 px above the host's anchor and
        // attach pulses sit 24 px above it.
        var lift = visual.State.IsEventPulse ? -42f : -24f;
        sprite.Position = OfficialSkinPresets.Vec(
            host.Position.X + offsetX,
            host.Position.Y + lift + offsetY);
        // 按贴图尺寸归一化缩放，并随进度放大。
        if (sprite.Texture != null)
        {
            var textureSize = MathF.Max(1f, MathF.Max(sprite.Texture.GetWidth(), sprite.Texture.GetHeight()));
            // Ease-out curve. At progress 0.5, eased is 0.75, so the longest texture side shows as
            // PulseSpriteBasePx + 27 px.
            var eased = 1f - (1f - progress) * (1f - progress);
            var pulseSize = (PulseSpriteBasePx + 36f * eased) / textureSize;
            sprite.Scale = OfficialSkinPresets.Vec(pulseSize, pulseSize);
        }
        // alpha 衰减：alpha = 1 - progress²
        var alpha = 1f - progress * progress;
        var modulate = sprite.Modulate;
        modulate.A = Math.Clamp(alpha, 0f, 1f);
        sprite.Modulate = modulate;
        // ZIndex 跟随 host Y
        var baseZ = Math.Clamp((int)host.Position.Y + 18, -4096, 4096);
        sprite.ZIndex = baseZ;
    }

    /// <summary>把 child 拉到 host 附近（按 anchor + offset），zbump +1（比 host 高 1 层）。</summary>
    private void PositionAttachedChild(BattleUnitEntity host, BattleUnitEntity child, BattleUnitAttachState state)
    {
        // The child follows the host at the anchor offset. Its Z comes from its own new Y plus its
        // boost plus one, and attached effects are then resynced to that depth.
        var (offsetX, offsetY) = BattleUnitAttachTracker.ComputeAnchorOffset(state.Anchor, state.OffsetX, state.OffsetY);
        child.Position = OfficialSkinPresets.Vec(host.Position.X + offsetX, host.Position.Y + offsetY);
        // zbump：child 浮在 host 之上一层
        child.ZIndex = (int)child.Position.Y + child.ZBoost + 1;
        SyncAttachedFxDepth(child);
    }

    /// <summary>detach / 时间轴重置时：移除脉冲精灵 + （可选）还原 child 位置。</summary>
    private void ReleaseAttachVisual(string attachId, bool restoreChildPos)
    {
        // Unknown ids are ignored, so releasing twice does nothing.
        if (!_attachVisuals.Remove(attachId, out var visual))
            return;
        if (visual.PulseSprite != null && GodotObject.IsInstanceValid(visual.PulseSprite) && !visual.PulseSprite.IsQueuedForDeletion())
            visual.PulseSprite.QueueFree();
        // A position is restored only when asked for, only for a real child of a non-event attach,
        // and only if an original position was saved. Removing the saved entry makes the restore
        // happen at most once.
        if (restoreChildPos
            && !visual.State.IsEventPulse
            && visual.State.ChildUnit != 0
            && _attachedChildOriginalPos.Remove(visual.State.ChildUnit, out var savedPos))
        {
            var child = _resolve(visual.State.ChildUnit);
            if (IsUnitAliveAndValid(child, visual.State.ChildUnit))
            {
                child.Position = savedPos;
                // Z is recomputed without the +1 added by PositionAttachedChild.
                child.ZIndex = (int)child.Position.Y + child.ZBoost;
                SyncAttachedFxDepth(child);
            }
        }
    }

    /// <summary>
    /// The key pairs a unit id with a role, so each role on a unit is freed on its own.
    /// </summary>
    private void FreeRoleBadgeVisual((int UnitId, string Role) key)
    {
        if (!_roleBadges.Remove(key, out var visual))
            return;
        if (GodotObject.IsInstanceValid(visual.Node) && !visual.Node.IsQueuedForDeletion())
            visual.Node.QueueFree();
    }

    /// <summary>
    /// Stacks a unit's role badges above its buff badges. Roles are sorted ordinally so that the
    /// row order stays stable from frame to frame.
    /// </summary>
    private void LayoutRoleBadgesForUnit(int unitId, ulong nowUsec)
    {
        var roleButtons = _roleBadges
            .Where(pair => pair.Key.Unit == unitId
                && GodotObject.IsInstanceValid(pair.Value.Node)
                && GodotObject.IsInstanceValid(pair.Value.Unit))
            .OrderBy(pair => pair.Key.Role, StringComparer.Ordinal)
            .Select(pair => pair.Value)
            .ToArray();
        if (roleButtons.Length == 0)
            return;
        var statusBadgeCount = _buffBadges.Count(pair =>
            pair.Key.Unit == unitId
            && GodotObject.IsInstanceValid(pair.Value.Node));
        var visualSpeedMultiplier = MathF.Max(0.01f, SpeedMultiplier);
        for (var i = 0; i < roleButtons.Length; i++)
        {
            var visual = roleButtons[i];
            var scale = RoleBadgeBaseScale;
            if (visual.PulseDurationSec > 0.001)
            {
                // If the clock reads earlier than the pulse start, elapsed is treated as zero.
                // Elapsed scales with playback speed, which has a floor of 0.01.
                var pulseElapsed = (nowUsec >= visual.PulseStartedUsec
                    ? (nowUsec - visual.PulseStartedUsec) / 1_000_000.0
                    : 0.0) * visualSpeedMultiplier;
                if (pulseElapsed < visual.PulseDurationSec)
                {
                    var progress = (float)(pulseElapsed / visual.PulseDurationSec);
                    // A sine bump. Scale is at base at both ends and at base times (1 + boost) at
                    // the midpoint.
                    scale = RoleBadgeBaseScale * (1f + RoleBadgePulseBoost * MathF.Sin(MathF.PI * progress));
                }
            }
            visual.Node.Scale = OfficialSkinPresets.Vec(scale, scale);

            var anchor = DamageFloatDisplay.ResolveUnitScreenAnchor(visual.Unit);
            var scaledWidth = visual.Node.Size.X * scale;
            var scaledHeight = visual.Node.Size.Y * scale;
            // Fraction of the scaled width placed left of the anchor. Unknown slots are centred.
            var slotX = visual.Slot switch
            {
                "top_left" => -scaledWidth * 0.85f,
                "top_right" => -scaledWidth * 0.15f,
                _ => -scaledWidth * 0.5f
            };
            // Role rows begin after the buff rows. Example: height 20, one buff badge and i = 0
            // give row 1, so Y is anchor.Y - 20 - 12 - 24 = anchor.Y - 56.
            var rowIndex = statusBadgeCount + i;
            visual.Node.Position = OfficialSkinPresets.Vec(
                MathF.Round(anchor.X + slotX),
                MathF.Round(anchor.Y - scaledHeight - 12f - rowIndex * (scaledHeight + 4f)));
        }
    }

    /// <summary>
    /// Computes how far head HUD indicators must rise to clear the visible buff and role badges of
    /// a unit. Unit 0, or a unit with no visible badges, gets 0.
    /// </summary>
    private float GetHeadOverlayLiftPx(int unitId)
    {
        if (unitId == 0)
            return 0f;

        BattleUnitEntity? anchorUnit = null;
        var occupiedRows = 0;
        var stackTop = float.PositiveInfinity;
        foreach (var pair in _buffBadges)
        {
            if (pair.Key.Unit != unitId)
                continue;
            var node = pair.Value.Node;
            if (!GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion() || !node.Visible)
                continue;
            occupiedRows++;
            anchorUnit ??= GodotObject.IsInstanceValid(pair.Value.Unit) ? pair.Value.Unit : null;
            // Only badges with a real height, taller than 0.5 px, count toward the measured top of
            // the stack.
            if (node.Size.Y > 0.5f)
                stackTop = MathF.Min(stackTop, node.Position.Y);
        }
        foreach (var pair in _roleBadges)
        {
            if (pair.Key.Unit != unitId)
                continue;
            var node = pair.Value.Node;
            if (!GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion() || !node.Visible)
                continue;
            occupiedRows++;
            anchorUnit ??= GodotObject.IsInstanceValid(pair.Value.Unit) ? pair.Value.Unit : null;
            if (node.Size.Y > 0.5f)
                stackTop = MathF.Min(stackTop, node.Position.Y);
        }
        if (occupiedRows <= 0)
            return 0f;

        // This lift is estimated from the row count alone. It is used when no anchor unit or
        // measured top is available.
        var sockStackLift = BattleHudIndicatorState.ComputeHeadStackExtraLiftPx(
            occupiedRows,
            rowStridePx: 42.12f,
            overlayBaseGapPx: 4f,
            sockGapPx: 4f);
        if (anchorUnit == null)
            anchorUnit = _resolve(unitId);
        if (anchorUnit == null || !GodotObject.IsInstanceValid(anchorUnit) || float.IsPositiveInfinity(stackTop))
            return sockStackLift;

        var sockTop = DamageFloatDisplay.ResolveUnitScreenAnchor(anchorUnit).Y - 12f;
        // Example: sockTop 100 and stackTop 60 give 40 + 4 = 44 px, unless the row-based estimate
        // is larger.
        return MathF.Max(MathF.Max(0f, sockTop - stackTop) + 4f, sockStackLift);
    }

    private bool IsUnitAliveAndValid(BattleUnitEntity? unit, int unitId)
    {
        // Unit 0 and terminal units count as not alive, whatever the state of their node.
        if (unitId == 0 || IsUnitTerminal(unitId))
            return false;
        return unit != null && GodotObject.IsInstanceValid(unit) && unit.IsInsideTree() && !unit.IsHidden;
    }

    private void RefreshLinkBadgeHasPersistent()
    {
        // Any live link, tracked attach, attach visual or role badge keeps this flag set. Buff
        // badges are not counted here.
        _linkBadgeHasPersistent = (_linkRenderer != null
                               && GodotObject.IsInstanceValid(_linkRenderer)
                               && _linkRenderer.HasActiveLinks)
                              || _attachTracker.Count > 0
                              || _attachVisuals.Count > 0
                              || _roleBadges.Count > 0;
    }

    /// <summary>
    /// Returns null when the field is missing, is not a number, or does not fit in an int, such as
    /// 1.5 or a value beyond the Int32 range.
    /// </summary>
    private static int? TryReadLinkBadgeInt(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var value))
            return null;
        if (value.ValueKind != System.Text.Json.JsonValueKind.Number)
            return null;
        if (!value.TryGetInt32(out var parsed))
            return null;
        return parsed;
    }

    private static bool TryReadLinkBadgeBool(TimelineOp op, string key)
    {
        // Only the JSON literal true counts; a string "true" or the number 1 gives false.
        return op.Fields.TryGetValue(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Keeps a material clock that runs at playback speed, with a floor of 0.01. The first call
    /// only records the baseline. Example: 16,667 µs at speed 2 adds about 0.0333 s. A clock that
    /// does not move forward adds nothing, so the value never decreases.
    /// </summary>
    private double AdvanceMaterialClockSeconds()
    {
        var now = Time.GetTicksUsec();
        if (_materialLastClockUsec == 0)
        {
            _materialLastClockUsec = now;
            return _materialClockSeconds;
        }
        if (now > _materialLastClockUsec)
        {
            var deltaSec = (now - _materialLastClockUsec) / 1_000_000.0;
            _materialClockSeconds += deltaSec * Math.Max(0.01, SpeedMultiplier);
            _materialLastClockUsec = now;
        }
        return _materialClockSeconds;
    }

    /// <summary>
    /// The shader is cached statically and shared by all instances. A failed load is retried on
    /// each call, but the warning is logged only once.
    /// </summary>
    private static Shader? LoadMaterialShader()
    {
        if (_materialShader != null && GodotObject.IsInstanceValid(_materialShader))
            return _materialShader;
        _materialShader = GD.Load<Shader>(MaterialShaderPath);
        if (_materialShader == null && !_materialShaderWarned)
        {
            _materialShaderWarned = true;
            GameLog.W($"[Timeline.PAN02] 未能加载材质着色器: {MaterialShaderPath}");
        }
        return _materialShader;
    }

    private void RefreshMaterialPersistentFlag()
    {
        _materialHasPersistent = _materialState.HasAnyActiveState;
        // 有活跃状态时唤醒 _Process，以便后续帧清理过期的 _materialState 项。
        if (_materialHasPersistent)
            SetProcess(true);
    }

    /// <summary>清掉指定 unit 的材质与状态缓存，避免继承幽灵材质或状态缓存。</summary>
    private void PurgeMaterialUnitCaches(int unitId)
    {
        // Only cache entries are dropped; materials already set on live nodes are not restored
        // here.
        _modelMaterials.Remove(unitId);
        _savedModelMaterials.Remove(unitId);
        _actorMaterials.Remove(unitId);
        _savedActorMaterials.Remove(unitId);
        _appliedPoses.Remove(unitId);
        _savedForceLoops.Remove(unitId);
        _hiddenIdleActors.Remove(unitId);
        _scaledUnits.Remove(unitId);
        _savedModelBases.Remove(unitId);
        // 清该 unit 名下所有影子基线，避免删单位后基线残留
        if (_unitShadowKeys.Remove(unitId, out var set))
        {
            foreach (var k in set)
                _savedShadowBases.Remove(k);
        }
    }

    /// <summary>
    /// Applies the unit's active tint through a shared shader material on the model and on the
    /// animated actor sprite. When no tint is active, the unit's original materials are restored
    /// instead. When the shader cannot load, nothing changes.
    /// </summary>
    private void SyncTintForUnit(int unitId, BattleUnitEntity entity, double nowSec)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
            return;
        var tint = _materialState.GetActiveTint(unitId);
        if (tint is null)
        {
            // 染色自然过期：仅还原 tint。
            RestoreTintForUnit(unitId, entity);
            return;
        }

        var shader = LoadMaterialShader();
        if (shader == null)
            return;

        // 模型材质
        if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            if (!_modelMaterials.TryGetValue(unitId, out var mat))
            {
                mat = new ShaderMaterial { Shader = shader };
                _modelMaterials[unitId] = mat;
            }
            // The original material is saved only when it is being swapped out. Because of this,
            // later frames never overwrite the saved entry with the tint material.
            if (entity.Model.Material != mat)
            {
                _savedModelMaterials[unitId] = entity.Model.Material;
                entity.Model.Material = mat;
            }
            // Premultiplied handling depends on the model's original material, not on the tint
            // material.
            var modelPremult = IsPremultipliedMaterial(_savedModelMaterials.GetValueOrDefault(unitId));
            ApplyTintUniforms(mat, tint, nowSec, modelPremult,
                ResolveEffectiveLightGold(unitId, entity), entity.Model.ActorMaskAlpha, entity.Model.StealthAlpha, entity.Model.染色色, entity.Model.染色强度);
        }

        // 动画角色精灵
        if (_animations.TryGetValue(unitId, out var anim) && anim.Sprite != null
            && GodotObject.IsInstanceValid(anim.Sprite) && !anim.Sprite.IsQueuedForDeletion())
        {
            if (!_actorMaterials.TryGetValue(unitId, out var actorMat))
            {
                actorMat = new ShaderMaterial { Shader = shader };
                _actorMaterials[unitId] = actorMat;
            }
            var actorIsMesh = anim.Components != null;
            // The saved entry is tied to a specific sprite. If the animation's sprite is replaced,
            // the new sprite's material is saved. If that sprite already carries the tint
            // material, null is saved.
            if (!_savedActorMaterials.TryGetValue(unitId, out var savedEntry)
                || !ReferenceEquals(savedEntry.sprite, anim.Sprite))
            {
                Material? savedActorMat = ReferenceEquals(anim.Sprite.Material, actorMat) ? null : anim.Sprite.Material;
                _savedActorMaterials[unitId] = (anim.Sprite, savedActorMat);
            }
            if (anim.Sprite.Material != actorMat)
                anim.Sprite.Material = actorMat;
            if (actorIsMesh)
            {
                // 部件化角色：把同一材质同步到所有前置部件节点（跳过 ShowBehindParent 的部件）。
                foreach (var part in anim.Sprite.GetChildren(false).OfType<Sprite2D>())
                {
                    if (!GodotObject.IsInstanceValid(part) || part.IsQueuedForDeletion()
                        || part.ShowBehindParent || ReferenceEquals(part.Material, actorMat))
                        continue;
                    part.Material = actorMat;
                }
            }
            // The actor sprite gets fixed values for mask, stealth, colour and strength, where the
            // model gets values read from its own node.
            ApplyTintUniforms(actorMat, tint, nowSec, actorIsMesh, ResolveEffectiveLightGold(unitId, entity), 0f, 1f, Colors.White, 0f);
        }
    }
}
