/*
 * Keeps one boss HP bar node per unit id in step with a shared HP feedback state, mounting each
 * node under the float layer of the unit or of a fallback host and stacking all mounted bars
 * vertically. Style payloads, phase steps, snapshots and per-frame HP syncs first update the
 * state; SyncMountedBar then creates or reconfigures the node, and RelayoutMountedBars restacks
 * the bars. Tick runs each frame and compares the dictionary with the state's tracked units. It
 * drops freed nodes and bars the state no longer wants, mounts missing ones, and restacks when the
 * set, the battle width or the action bar position changed. The state itself is never cleared
 * here; ClearUnit and ClearAll only destroy nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// Live 内挂载 / 实时上报“首领血条”的控制器。
///
/// HP_BAR_STYLE 把 <see cref="BossBarState"/> 转为 <see cref="OfficialBossHpBar"/>，
/// 挂到战场飘字层。
///
/// RawHp 首领单位创建后在 Tick 中自动挂载；RawHp 随 HP 刷新；PHASE_STEP 覆盖内容阶段；
/// 权威快照恢复首领阶段状态。多首领纵向 stacking。
/// </summary>
public sealed class BattleBossHpBarMount {
    /// <summary>
    /// Any entity it returns still passes through ResolveLiveEntity, so freed or out-of-tree units
    /// count as missing.
    /// </summary>
    private readonly Func<int, BattleUnitEntity?> _resolveUnit;
    /// <summary>
    /// Fallback parent used when the unit entity cannot be resolved, so a bar can mount before or
    /// without its unit.
    /// </summary>
    private readonly Func<Node?> _resolveHostNode;
    private readonly HpFeedbackState _state;
    /// <summary>
    /// Entries can outlive their node, so every read checks IsLive before using the bar.
    /// </summary>
    private readonly Dictionary<int, OfficialBossHpBar> _mountedBars = new();
    private bool _subscribed;
    /// <summary>
    /// -1 makes the first width check in Tick differ by more than 0.5, because resolved widths are
    /// always positive, so a relayout always runs; ClearAll resets it for the same reason.
    /// </summary>
    private float _lastLayoutWidth = -1f;
    /// <summary>
    /// Compared in Tick as well as via the event, so a position change made while unsubscribed
    /// after ClearAll is still picked up.
    /// </summary>
    private BattleActionBarPosition _lastBarPosition = BattleBarSettings.ActionBarPosition;

    public BattleBossHpBarMount(
        Func<int, BattleUnitEntity?> resolveUnit,
        Func<Node?> resolveHostNode,
        HpFeedbackState state)
    {
        _resolveUnit = resolveUnit ?? throw new ArgumentNullException(nameof(resolveUnit));
        _resolveHostNode = resolveHostNode ?? throw new ArgumentNullException(nameof(resolveHostNode));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        EnsureSubscribed();
    }

    public int MountedCount => _mountedBars.Count;
    /// <summary>
    /// True when the HP feedback state still wants a bar even if none is mounted yet, so Tick keeps running
    /// until the node can be created.
    /// </summary>
    public bool HasMountedBars => _mountedBars.Count > 0 || _state.HasAnyMountedBossBar;

    /// <summary>取当前已挂载的首领血条节点（仅供 smoke / replay 验证使用）。</summary>
    public OfficialBossHpBar? GetMountedBar(int unitId) =>
        _mountedBars.TryGetValue(unitId, out var bar) && IsLive(bar) ? bar : null;

    /// <summary>处理一帧 BDA HP_BAR_STYLE 载荷：更新 HP 反馈状态 + 必要时挂载/更新战场条。</summary>
    public BossBarState? ApplyHpBarStyle(HpBarStyleOpPayload payload, int tick = 0)
    {
        // Unit id 0 is treated as no unit, and the state is left untouched.
        if (payload == null || payload.Unit == 0) return null;

        var entity = ResolveLiveEntity(payload.Unit);
        var unitName = entity?.UnitName;
        // Max HP is clamped at 0 and is 0 when the entity is not live; the state decides how to
        // use it.
        var maxHp = entity != null ? Math.Max(0, entity.最大气血) : 0;
        var state = _state.ApplyHpBarStyle(payload, tick, unitName, maxHp);
        if (state == null) return null;

        // Sync comes before relayout so a newly created bar is included in the stacking.
        SyncMountedBar(payload.Unit, state, entity);
        RelayoutMountedBars();
        return state;
    }

    /// <summary>处理一帧 BDA PHASE_STEP 载荷：进入内容阶段并刷新已挂载条。</summary>
    public (BossBarState? State, CueRecord? Cue) ApplyPhaseStep(PhaseStepOpPayload payload, int tick = 0)
    {
        if (payload == null || payload.Unit == 0)
            return (null, null);

        var entity = ResolveLiveEntity(payload.Unit);
        var result = _state.ApplyPhaseStep(payload, tick, entity?.UnitName);
        // The cue is returned even when no state came back, but the bars are only touched when
        // there is a state.
        if (result.State != null)
        {
            SyncMountedBar(payload.Unit, result.State, entity);
            RelayoutMountedBars();
        }
        return result;
    }

    /// <summary>
    /// 从权威 VisualSnapshot 恢复首领阶段状态与血条。
    /// 用于 PHASE_RESET、跳段、首屏锚点恢复。
    /// </summary>
    public void ApplyVisualSnapshot(BattleVisualSnapshotDto? snapshot, int tick = 0)
    {
        var phaseUnits = _state.ApplyBossPhaseSnapshots(snapshot?.BossPhases, tick);
        // Keys are copied because RemoveMountedBar edits the dictionary; this pass drops bars the
        // restored state no longer wants, and the loop below rebuilds the units the snapshot
        // reported.
        foreach (var mountedUnit in _mountedBars.Keys.ToArray())
        {
            var state = _state.GetBossBar(mountedUnit);
            if (state == null || !state.ShouldMountBossBar)
                RemoveMountedBar(mountedUnit);
        }

        for (var i = 0; i < phaseUnits.Count; i++)
        {
            var unitId = phaseUnits[i];
            var state = _state.GetBossBar(unitId);
            if (state == null)
            {
                RemoveMountedBar(unitId);
                continue;
            }

            SyncMountedBar(unitId, state, ResolveLiveEntity(unitId));
        }

        RelayoutMountedBars();
    }

    /// <summary>Live 每帧按真实 HP 同步 RawHp 首领血条。</summary>
    public void SyncUnitHp(int unitId, int newHp, int maxHp, int tick = 0)
    {
        var state = _state.SyncBossBarFromUnitHp(unitId, newHp, maxHp, tick);
        // An unmounted state returns without removing an existing bar; the next Tick removes it.
        if (state == null || !state.ShouldMountBossBar)
            return;

        // Relayout runs only when this call added a new bar, so plain HP updates do not restack
        // every frame.
        var hadBar = _mountedBars.TryGetValue(unitId, out var existing) && IsLive(existing);
        SyncMountedBar(unitId, state, ResolveLiveEntity(unitId));
        if (!hadBar && _mountedBars.ContainsKey(unitId))
            RelayoutMountedBars();
    }

    /// <summary>隐藏顶部条但保留 HP 反馈状态中的 frozen HP%，供 ANM_WITH 延后重挂。</summary>
    public void HideUnitBarKeepState(int unitId)
    {
        // Tick will mount the bar again on a later frame if the state still reports
        // ShouldMountBossBar and a host resolves.
        if (RemoveMountedBar(unitId))
            RelayoutMountedBars();
    }

    /// <summary>从 HP 反馈状态重建单首领条并刷新 stacking（渐现尾帧）。</summary>
    public void SyncUnitFromState(int unitId)
    {
        var state = _state.GetBossBar(unitId);
        if (state == null || !state.ShouldMountBossBar)
        {
            if (RemoveMountedBar(unitId))
                RelayoutMountedBars();
            return;
        }

        SyncMountedBar(unitId, state, ResolveLiveEntity(unitId));
        RelayoutMountedBars();
    }

    /// <summary>
    /// 每帧同步：为尚未挂载的首领挂条 / 显隐跟随单位 / 移除失效或不应挂载的条，必要时重新布局。
    /// 不清空 HP 反馈状态；单独销毁由 ClearUnit 显式驱动。
    /// </summary>
    public void Tick()
    {
        // HasAnyMountedBossBar can be true with no nodes yet, which keeps Tick retrying until a
        // host exists.
        if (_mountedBars.Count == 0 && !_state.HasAnyMountedBossBar)
            return;

        var layoutChanged = false;

        foreach (var unitId in _state.TrackedBossUnits.ToArray())
        {
            var bossState = _state.GetBossBar(unitId);
            if (bossState == null || !bossState.ShouldMountBossBar)
            {
                if (RemoveMountedBar(unitId)) layoutChanged = true;
                continue;
            }

            var entity = ResolveLiveEntity(unitId);
            if (_mountedBars.TryGetValue(unitId, out var bar))
            {
                // The node was freed outside this class; the stale entry is dropped, and the bar
                // is mounted again on a later frame.
                if (!IsLive(bar))
                {
                    _mountedBars.Remove(unitId);
                    layoutChanged = true;
                    continue;
                }

                // Visibility only follows a live entity; without one the bar keeps its current
                // visibility.
                if (entity != null && !entity.Visible && bar.Visible) bar.Visible = false;
                else if (entity != null && entity.Visible && !bar.Visible) bar.Visible = true;
            }
            else if (entity != null || ResolveAnchorHost() != null)
            {
                // Reached only when some host resolves; otherwise the unit is retried next frame.
                SyncMountedBar(unitId, bossState, entity);
                layoutChanged = true;
            }
        }

        // Second pass catches bars for units that are no longer in TrackedBossUnits, which the
        // loop above never visits.
        foreach (var key in _mountedBars.Keys.ToArray())
        {
            if (IsLive(_mountedBars[key]))
            {
                var state = _state.GetBossBar(key);
                if (state != null && state.ShouldMountBossBar)
                    continue;
            }

            RemoveMountedBar(key);
            layoutChanged = true;
        }

        var width = ResolveBattleAreaWidth();
        var barPosition = BattleBarSettings.ActionBarPosition;
        // A 0.5px tolerance ignores float jitter, e.g. a last width of 1080 and a new one of
        // 1080.3 do not restack.
        if (layoutChanged || Mathf.Abs(width - _lastLayoutWidth) > 0.5f || barPosition != _lastBarPosition)
            RelayoutMountedBars();
    }

    /// <summary>单位死亡 / 地图切换清理时调用：销毁对应首领条。</summary>
    public void ClearUnit(int unitId)
    {
        if (RemoveMountedBar(unitId))
            RelayoutMountedBars();
    }

    /// <summary>全量清空（地图切换预清理）。</summary>
    public void ClearAll()
    {
        // Unsubscribing here is undone by the next SyncMountedBar through EnsureSubscribed.
        Unsubscribe();
        foreach (var bar in _mountedBars.Values)
            if (IsLive(bar)) bar.QueueFree();
        _mountedBars.Clear();
        // Forces a relayout on the first Tick after bars are mounted again.
        _lastLayoutWidth = -1f;
    }

    // ── 内部 ──

    private void SyncMountedBar(int unitId, BossBarState bossState, BattleUnitEntity? entity)
    {
        EnsureSubscribed();

        if (!bossState.ShouldMountBossBar)
        {
            RemoveMountedBar(unitId);
            return;
        }

        // The entity is preferred as host so the bar sits in the unit's float layer; the anchor
        // host is the fallback.
        var host = (Node?)entity ?? ResolveAnchorHost();
        if (host == null) return;

        var floatLayer = DamageFloatDisplay.GetOrCreateFloatLayer(host);
        if (floatLayer == null) return;

        if (!_mountedBars.TryGetValue(unitId, out var bar) || !IsLive(bar))
        {
            bar = OfficialSkinPresets.InstantiateKit<OfficialBossHpBar>(
                "res://client/scripts/ui/official_kit/OfficialBossHpBar.tscn",
                $"BattleBossHpBar_{unitId}");
            if (bar == null) return;

            // Ignore stops the bar from taking mouse input meant for the battlefield; with
            // ZAsRelative off the ZIndex is absolute rather than added to the parent's.
            bar.MouseFilter = Control.MouseFilterEnum.Ignore;
            bar.ZAsRelative = false;
            bar.ZIndex = 1020;

            floatLayer.AddChild(bar);
            _mountedBars[unitId] = bar;
        }

        // Name fallback order: the boss name in the HP feedback state, then unit name, then a generated label with the
        // unit id.
        var name = !string.IsNullOrWhiteSpace(bossState.BossName)
            ? bossState.BossName
            : (entity != null && !string.IsNullOrWhiteSpace(entity.UnitName) ? entity.UnitName : $"首领#{unitId}");
        var phaseTitle = bossState.FormatPhaseTitle();
        bar.Configure(name, bossState.TotalBars, bossState.CurrentBar, bossState.CurrentBarRatio, phaseTitle);
        // Hidden while its entity is hidden; shown when there is no entity and the bar hangs on
        // the anchor host.
        bar.Visible = entity == null || entity.Visible;
        // The configured values are mirrored as node metadata so they can be read back from the
        // node itself.
        bar.SetMeta("pan06_unit", unitId);
        bar.SetMeta("pan06_style", bossState.Style.ToString());
        bar.SetMeta("pan06_total_bars", bossState.TotalBars);
        bar.SetMeta("pan06_current_bar", bossState.CurrentBar);
        bar.SetMeta("pan06_current_ratio", bossState.CurrentBarRatio);
        bar.SetMeta("pan06_phase_index", bossState.PhaseIndex);
        bar.SetMeta("pan06_phase_count", bossState.PhaseCount);
        bar.SetMeta("pan06_phase_name", phaseTitle);
    }

    /// <summary>
    /// 当前已挂载条的垂直 stacking 与可用宽度绑定：
    /// 1) 顶部条底边 + 4px gap = 下一条顶边；
    /// 2) 横向始终按当前 HpBar 实际尺寸居中（不依赖创建时 OfficialSkinPresets 尺寸）；
    /// 3) 按 BarPosition 自动避让 BDA 动作条（<see cref="BattleBarSettings.ActionBarPosition"/>）。
    /// </summary>
    private void RelayoutMountedBars()
    {
        if (_mountedBars.Count == 0) return;

        var width = ResolveBattleAreaWidth();
        _lastLayoutWidth = width;
        _lastBarPosition = BattleBarSettings.ActionBarPosition;

        const float gap = 4f;
        // Top：战场上方避开动作条；其他位置：Boss 条贴近战场顶部。
        var y = _lastBarPosition == BattleActionBarPosition.Top ? 86f : 6f;

        // Bars are ordered by unit id so the stack is stable, e.g. ids 3 and 7 put bar 3 at y=6
        // and bar 7 at 6 plus bar 3's height plus 4.
        foreach (var unitId in _mountedBars.Keys.OrderBy(id => id).ToArray())
        {
            if (!_mountedBars.TryGetValue(unitId, out var bar) || !IsLive(bar))
                continue;

            // A size of 1 or less means the control has not been laid out yet, so the bar's
            // declared dimensions are used.
            var barWidth = bar.Size.X > 1f ? bar.Size.X : bar.BarWidth;
            var barHeight = bar.Size.Y > 1f ? bar.Size.Y : bar.BarHeight;
            // Centred but never left of 24px, e.g. width 1080 and bar 600 gives x=240, while a
            // 1100 bar would give -10 and is clamped to 24.
            var x = Mathf.Round(Mathf.Max(24f, (width - barWidth) * 0.5f));
            bar.Position = OfficialSkinPresets.Vec(x, Mathf.Round(y));
            y += barHeight + gap;
        }
    }

    private float ResolveBattleAreaWidth()
    {
        // The order is GAME_W, then the visible viewport width if it is over 120, then 1080.
        if (UIManager.GAME_W > 0)
            return UIManager.GAME_W;

        var host = ResolveAnchorHost();
        if (host != null && host.GetViewport() is { } viewport)
        {
            var rect = viewport.GetVisibleRect();
            if (rect.Size.X > 120f)
                return rect.Size.X;
        }

        return 1080f;
    }

    private bool RemoveMountedBar(int unitId)
    {
        // False means nothing was mounted, which lets callers skip a relayout.
        if (!_mountedBars.Remove(unitId, out var bar))
            return false;

        if (IsLive(bar))
            bar.QueueFree();
        return true;
    }

    private BattleUnitEntity? ResolveLiveEntity(int unitId)
    {
        var entity = _resolveUnit(unitId);
        if (entity == null || !GodotObject.IsInstanceValid(entity) || !entity.IsInsideTree())
            return null;
        return entity;
    }

    private Node? ResolveAnchorHost()
    {
        var host = _resolveHostNode();
        if (host == null || !GodotObject.IsInstanceValid(host) || !host.IsInsideTree())
            return null;
        return host;
    }

    private void EnsureSubscribed()
    {
        // The guard stops a double subscription, which would run the relayout twice per event.
        if (_subscribed) return;
        _subscribed = true;
        BattleBarSettings.ActionBarPositionChanged += OnActionBarPositionChanged;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        BattleBarSettings.ActionBarPositionChanged -= OnActionBarPositionChanged;
    }

    private void OnActionBarPositionChanged(BattleActionBarPosition _) => RelayoutMountedBars();

    /// <summary>
    /// Nodes queued for deletion count as dead, because they are freed at the end of the frame.
    /// </summary>
    private static bool IsLive(Node? node) =>
        node != null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();
}
