/*
 * Keeps a scene's party members walking in single file behind the controlled leader. Each frame
 * StepParty appends the PartyLeader's position to a bounded history and pins chain slot 0 to the
 * leader. Every later slot i moves toward the point found by walking i*80 pixels back along that
 * history, and its sub-pixel position is tracked apart from the rounded one written when it
 * settles. Reordering methods (store sync, rotation, direct selection, swaps) change the chain,
 * drop the tracked positions so the next step reseeds them from where the entities stand, and then
 * refresh per-slot prewarm flags and follower visibility. Platform offsets shift the history, and
 * teleports clear it, so followers are not pulled back along a stale path.
 */
using System.Collections.Generic;
using Godot;
using DORSAREN.Autoload;

/// <summary>
/// 跟队系统管理器：
/// 管理 Chain[0]（Leader）+ Chain[1..N]（跟队角色）。
/// Leader 移动时记录位置历史，各跟队角色从历史中取相隔 GAP 像素的位置。
/// Leader 永不停下。跟队角色根据距离目标的远近自动 walk/run/idle。
/// 队列顺序支持运行时交换切换当前操作角色（C/F 键）。
/// </summary>
public partial class PartyManager : Node
{
    public static PartyManager Instance { get; private set; }

    // ── 跟队间距（像素） ───────────────────────────────
    private const float FOLLOW_SPACING = 80;
    /// <summary>
    /// One sample is stored per StepParty call, including frames where the leader stands still, so
    /// this cap limits both memory and how far back a follower can look.
    /// </summary>
    private const int MAX_HISTORY = 500;

    // ── Leader 位置历史 ────────────────────────────────
    private readonly Queue<Vector2> _leaderHistory = new();

    // ── 角色序列 ───────────────────────────────────────
    private readonly List<CharacterEntity> _chain = new();

    // ── 跟队角色的真实（亚像素）位置 ─────────────────────
    private readonly List<Vector2> _followerExactPos = new();

    public bool ShowFollowers { get; private set; } = true;

    // ── 叙事/动画命令隔离模式 ──────────────────────────
    // 运镜、背景过渡等叙事效果期间隐藏跟队角色，
    // 防止玩家趁 UI 遮罩切换时移动角色导致位置被外力覆盖（穿模）。
    private bool _narrativeIsolated = false;

    /// <summary>当前 Leader（队列首位）</summary>
    public CharacterEntity Leader => _chain.Count > 0 ? _chain[0] : null;

    /// <summary>跟队角色总数</summary>
    public int EntityCount => _chain.Count;

    public override void _Ready()
    {
        // The last instance to become ready wins, and _ExitTree clears the reference only when it
        // still points at this node.
        Instance = this;
        // 队形在 SceneManager 安置 Leader（默认注释链）之后更新，避免补位先以未校正起点跑坐标。
        ProcessPriority = -10;
        // StepParty 由 Leader 的 _Process 驱动。根节点物理帧会过早读取 Leader，
        // 导致门口入场位移没写完就补队形（动作跳变）。
        SetPhysicsProcess(false);

        if (ClientStore.Instance != null)
        {
            // Order changes and membership changes run the same resync, which rebuilds the whole
            // chain order from the store.
            ClientStore.Instance.PartyOrderChanged += SyncOrderFromStore;
            ClientStore.Instance.PartyMembershipChanged += SyncOrderFromStore;
        }
    }

    public override void _ExitTree()
    {
        if (ClientStore.Instance != null)
        {
            // Unsubscribing mirrors _Ready so the store stops calling into this node once it
            // leaves the tree.
            ClientStore.Instance.PartyOrderChanged -= SyncOrderFromStore;
            ClientStore.Instance.PartyMembershipChanged -= SyncOrderFromStore;
        }
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    // ── 初始化 ─────────────────────────────────────────

    public void InitParty(List<CharacterEntity> entities)
    {
        // All three lists are reset together so history, chain and tracked positions never mix
        // data from the old party with the new one.
        _chain.Clear();
        _leaderHistory.Clear();
        _followerExactPos.Clear();

        _chain.AddRange(entities);

        // 队列成员仅由 PartyManager 每帧求解，禁止 NPC 小脑自行跟 Leader。
        foreach (var e in _chain)
        {
            e.ExternallyDriven = true;
        }

        SyncChainPrewarmPolicy();

        RefreshVisibility();
        // This runs after RefreshVisibility and applies the stored preference. Without a store,
        // followers default to visible.
        SetShowFollowers(ClientStore.Instance?.FollowTeammates ?? true);
        NotifyLeaderChanged();
    }

    /// <summary>由 ClientStore 队形变化后同步场景内的活体队链顺序。</summary>
    public void SyncOrderFromStore()
    {
        var store = ClientStore.Instance;
        if (store?.Characters == null || store.Characters.Count == 0) return;
        // Only the first ActivePartyCount store characters count as on the field. The count is
        // clamped so a value larger than the list cannot index past its end.
        int activeCount = System.Math.Min(store.ActivePartyCount, store.Characters.Count);
        var ids = new long[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            ids[i] = store.Characters[i].Id;
        }
        SyncOrderFromCharacterIds(ids);
    }

    /// <summary>
    /// 按上场角色 ID 顺序重排队链首位；未列出的场景内角色保留在队尾。
    /// 用于自动战斗恢复前快照队列。
    /// </summary>
    public void SyncOrderFromCharacterIds(System.Collections.Generic.IReadOnlyList<long> orderedIds)
    {
        // The reorder is skipped, though tracked positions are still reset, when the chain has one
        // member, the id list is empty, or any member is null, has a non-positive id, or shares
        // its id with another member.
        if (_chain.Count == 0) return;

        if (orderedIds != null && orderedIds.Count > 0 && _chain.Count > 1)
        {
            var lookup = new System.Collections.Generic.Dictionary<long, CharacterEntity>(_chain.Count);
            bool ok = true;
            foreach (var e in _chain)
            {
                if (e == null || e.CharacterId <= 0 || !lookup.TryAdd(e.CharacterId, e))
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                // Example: chain A(1), B(2), C(3) with ids [3, 1, 9] gives C, A, then B. Id 9
                // matches nothing and is ignored. A repeated id is ignored too, because its entry
                // is removed after its first use.
                var newOrder = new System.Collections.Generic.List<CharacterEntity>(_chain.Count);
                foreach (long id in orderedIds)
                {
                    if (lookup.TryGetValue(id, out var entity))
                    {
                        newOrder.Add(entity);
                        lookup.Remove(id);
                    }
                }
                // Members not named in the id list keep their current relative order at the tail.
                foreach (var e in _chain)
                {
                    if (lookup.ContainsKey(e.CharacterId))
                        newOrder.Add(e);
                }

                if (newOrder.Count == _chain.Count)
                {
                    bool changed = false;
                    for (int i = 0; i < _chain.Count; i++)
                    {
                        if (!ReferenceEquals(_chain[i], newOrder[i]))
                        {
                            changed = true;
                            break;
                        }
                    }
                    // The chain is replaced only when some slot actually differs, compared by
                    // reference.
                    if (changed)
                    {
                        _chain.Clear();
                        _chain.AddRange(newOrder);
                    }
                }
            }
        }

        // This runs even when the order did not change, so every call reseeds follower tracking
        // and reapplies prewarm flags and visibility.
        _followerExactPos.Clear();
        NotifyLeaderChanged();
    }

    // ── 切换明星角色 ────────────────────────────────────

    /// <summary>交换到下一个队员（循环）</summary>
    public void SwitchToNextLeader()
    {
        if (_chain.Count <= 1) return;
        // 旋转：Leader 移到队尾
        var old = _chain[0];
        // Example: A, B, C becomes B, C, A, so the old leader moves to the last follower slot.
        _chain.RemoveAt(0);
        _chain.Add(old);
        _followerExactPos.Clear(); // 清空真实轨迹，等待下一帧重新锚定
        NotifyLeaderChanged();
    }

    /// <summary>指定队列位置成为 Leader（0-based）</summary>
    public void SwitchLeaderTo(int index)
    {
        // Index 0 is already the leader, and out-of-range indices are ignored. Example: index 2 on
        // A, B, C gives C, A, B, with the rest keeping their order.
        if (index <= 0 || index >= _chain.Count) return;
        var target = _chain[index];
        _chain.RemoveAt(index);
        _chain.Insert(0, target);
        _followerExactPos.Clear(); // 清空真实轨迹，等待下一帧重新锚定
        NotifyLeaderChanged();
    }

    // ── 每帧更新 ────────────────────────────────────────

    public override void _Process(double delta)
    {
        StepParty(delta);
    }

    // PhysicsProcess 顺序晚于 StepParty；避免门口位移门禁的残留速度把 Leader 甩穿墙。
    public override void _PhysicsProcess(double delta)
    {
        // Physics processing is turned off in _Ready, so this override runs only if physics
        // processing is switched back on.
        StepParty(delta);
    }

    /// <summary>
    /// Returns without touching any position during battle or when no PartyLeader exists.
    /// </summary>
    private void StepParty(double delta)
    {
        // 战斗中 BattleStage 负责驱动位置动画，PartyManager 不干预
        if (SceneManager.Instance?.IsInBattle == true) return;

        var leader = PartyLeader.Instance;
        if (leader == null || _chain.Count == 0) return;

        // 记录 Leader 当前位置到历史
        _leaderHistory.Enqueue(leader.GlobalPosition);
        while (_leaderHistory.Count > MAX_HISTORY)
            _leaderHistory.Dequeue();

        // The snapshot copies the queue so it can be indexed from newest to oldest.
        var hist = _leaderHistory.ToArray(); // 转成数组方便索引

        // 维护独立的真实位置列表（RPG追随轨迹）
        while (_followerExactPos.Count < _chain.Count)
            _followerExactPos.Add(_chain[_followerExactPos.Count].GlobalPosition);
        // Missing entries are seeded from the entities' current positions, so after a clear the
        // followers start from where they stand. Extra entries left by a shrunk chain are trimmed.
        if (_followerExactPos.Count > _chain.Count)
            _followerExactPos.RemoveRange(_chain.Count, _followerExactPos.Count - _chain.Count);

        // ── 每个角色按队列位置 ──────────────────────────
        for (int i = 0; i < _chain.Count; i++)
        {
            var entity = _chain[i];

            if (i == 0)
            {
                // Leader 永远直接对齐
                _followerExactPos[0] = leader.GlobalPosition;
                // The leader keeps its exact position while moving and is rounded to whole pixels
                // only when it stops.
                entity.GlobalPosition = leader.IsMoving
                    ? leader.GlobalPosition
                    : leader.GlobalPosition.Round();
                entity.SetMoving(leader.IsMoving);
                entity.SetFacingDir(leader.FacingDir);
            }
            else
            {
                // Slot i trails by i*80 pixels of path length: 80 for the first follower, 160 for
                // the second.
                float targetDist = i * FOLLOW_SPACING;
                Vector2 currentExact = _followerExactPos[i];

                // 防止异常极大跳跃
                if (currentExact.DistanceTo(entity.GlobalPosition) > 4f)
                {
                    // A gap of more than 4 pixels means something else moved the entity, so
                    // tracking restarts from where it actually is.
                    currentExact = entity.GlobalPosition;
                }

                Vector2 targetPos = GetHistoryPos(hist, targetDist, currentExact);

                // Within 2 pixels the follower counts as arrived; beyond that it keeps moving.
                if (currentExact.DistanceTo(targetPos) > 2f)
                {
                    // The step length is the leader's current speed times delta, and MoveToward
                    // never overshoots the target. At 200 px/s and 0.016 s that is 3.2 pixels.
                    float tickMove = PartyLeader.Instance.CurrentSpeed * (float)delta;
                    Vector2 moveDir = (targetPos - currentExact).Normalized();
                    
                    Vector2 nextExact = currentExact.MoveToward(targetPos, tickMove);
                    _followerExactPos[i] = nextExact;
                    entity.GlobalPosition = nextExact; // 保持亚像素丝滑

                    entity.SetMoving(true);
                    // Facing updates only when the direction vector is non-trivial.
                    if (moveDir.LengthSquared() > 0.01f)
                        entity.SetFacingDir(CharacterEntity.VectorToDir(moveDir));
                }
                else
                {
                    // 靠近目标像素，吸附对齐
                    _followerExactPos[i] = currentExact;
                    // An arrived follower snaps to whole pixels on screen, while its tracked
                    // position stays unrounded.
                    entity.GlobalPosition = currentExact.Round();
                    entity.SetMoving(false);
                }
            }
        }
    }

    /// <summary>
    /// 从历史中最新的点开始，沿历史往回走 targetDist 像素，
    /// 返回到达处的历史点（而不是遍历整段历史求总路程，性能更稳定）。
    /// 这样 i 号跟队永远站在 Leader 身后 i*GAP 的某条历史轨迹上。
    /// </summary>
    private static Vector2 GetHistoryPos(Vector2[] hist, float targetDist, Vector2 fallback)
    {
        // An empty history falls back to the follower's own position, so it stays put.
        if (hist.Length == 0) return fallback;

        float accumulated = 0f;
        // 从最新到最旧沿历史走，累积距离直到达到 targetDist
        for (int i = hist.Length - 1; i > 0; i--)
        {
            // Example: with samples 5 pixels apart and targetDist 80, the sum reaches 80 after 16
            // segments and returns the sample 16 steps older than the newest. Frames where the
            // leader did not move add zero length.
            accumulated += hist[i].DistanceTo(hist[i - 1]);
            if (accumulated >= targetDist)
                return hist[i - 1]; // 走够了，返回该段起点（最近邻）
        }

        // 累积不够说明历史较少（刚起步），让最旧位置作为目标
        return hist[0];
    }

    // ── 朝向广播 ────────────────────────────────────────

    /// <summary>广播朝向给所有跟队角色（NPC 寻路 API 中转用）</summary>
    public void SetAllFacing(int dir)
    {
        foreach (var e in _chain)
            e.SetFacingDir(dir);
    }

    // ── 手动交换队队位置 ────────────────────────────────
    public void SwapMembers(int a, int b)
    {
        // Out-of-range or identical indices are ignored. Swapping slot 0 changes the leader, which
        // is why prewarm and visibility are refreshed.
        if (a < 0 || b < 0 || a >= _chain.Count || b >= _chain.Count || a == b) return;
        (_chain[a], _chain[b]) = (_chain[b], _chain[a]);
        _followerExactPos.Clear();
        NotifyLeaderChanged();
    }

    // ── 显示域收口 ──────────────────────────────────────

    /// <summary>根据叙事隔离与跟队开关统一设置可见性。Leader 始终可见。</summary>
    private void RefreshVisibility()
    {
        // Followers are shown only when narrative isolation is off and the player preference is
        // on. Slot 0 is always set visible.
        bool showFollowers = !_narrativeIsolated && ShowFollowers;
        for (int i = 0; i < _chain.Count; i++)
            _chain[i].SetVisible(i == 0 || showFollowers);
    }

    /// <summary>传递 AStarGrid2D 给 Leader 玩家，暂未使用</summary>
    public void SetAStarGrid(AStarGrid2D grid, Rect2I region)
    {
        PartyLeader.Instance?.SetAStarGrid(grid, region);
    }

    // ── 平台偏移传递 ────────────────────────────────────
    /// <summary>
    /// 偏移队伍中所有角色及其位置历史，解决地图平台动态平移后的轨迹偏差。
    /// 由 OverheadBattlefield._Process 每帧驱动。
    /// </summary>
    public void ApplyPlatformOffset(Vector2 offset, int orderBand)
    {
        // 1. 同步偏移 Leader 的位置轨迹历史
        if (offset != Vector2.Zero)
        {
            // A Queue has no in-place update, so the samples are copied, cleared and re-enqueued
            // shifted, which keeps oldest-first order.
            var hist = _leaderHistory.ToArray();
            _leaderHistory.Clear();
            foreach (var p in hist)
                _leaderHistory.Enqueue(p + offset);

            // 2. 同步偏移跟队角色的真实世界坐标
            for (int i = 0; i < _followerExactPos.Count; i++)
                _followerExactPos[i] += offset;
        }

        // 3. 修正深度排序层级 (ZIndex)
        foreach (var entity in _chain)
        {
            // Entities are shifted and given the ZIndex on every call, even with a zero offset, so
            // the depth band still updates while the platform is stationary.
            entity.GlobalPosition += offset;
            entity.ZIndex = orderBand;
        }
    }

    /// <summary>
    /// 平台切换时把 Leader、队链和当前操作角色的世界位置一起落到目标地图出生点。
    /// 不能只设置当前操作对象，否则队友残留轨迹会把队伍拉回旧地图。
    /// </summary>
    public void TeleportAll(Vector2 worldPos)
    {
        PartyLeader.Instance?.TeleportTo(worldPos);
        // With history and tracked positions cleared, the next step has only the new leader
        // sample, so followers target the spawn point they were teleported onto.
        _leaderHistory.Clear();
        _followerExactPos.Clear();
        foreach (var entity in _chain)
            entity.TeleportTo(worldPos);
        GameLog.D($"[PartyManager.TeleportAll] position={worldPos} stopped={_chain.Count}");
    }

    /// <summary>按当前队链位置同步小脑预热策略，并让跟队可见性模型失效。</summary>
    private void NotifyLeaderChanged()
    {
        SyncChainPrewarmPolicy();
        // Visibility is reapplied only when some follower is hidden. In that case a reorder can
        // move a hidden follower into slot 0 or the old leader into a hidden slot. When all
        // members are shown, the new order needs no visibility change.
        if (_narrativeIsolated || !ShowFollowers) ApplyFollowerVisibility();
    }

    /// <summary>Leader 走容器位移速度脚本；跟队必须保持探测过的 Idle/Move 动画状态机。</summary>
    private void SyncChainPrewarmPolicy()
    {
        // Slot 0 gets false and every follower slot gets true, so this must rerun after any
        // reorder.
        for (int i = 0; i < _chain.Count; i++)
            _chain[i].LazyDirectionPrewarm = i > 0;
    }

    /// <summary>获取指定队列位置的角色（对 NPC 寻路系统暴露）</summary>
    public CharacterEntity GetEntity(int index)
    {
        if (index < 0 || index >= _chain.Count) return null;
        return _chain[index];
    }

    /// <summary>叙事/动画命令隔离模式：true 时隐藏跟队角色（保留 Leader），防止玩家操作导致穿模</summary>
    public void SetNarrativeIsolated(bool isolated)
    {
        // Repeated calls with the same value do nothing.
        if (_narrativeIsolated == isolated) return;
        _narrativeIsolated = isolated;
        ApplyFollowerVisibility();
    }

    public void SetShowFollowers(bool show)
    {
        // Unlike SetNarrativeIsolated, this always reapplies visibility, even when the value is
        // unchanged.
        ShowFollowers = show;
        ApplyFollowerVisibility();
    }

    /// <summary>统一刷新跟队可见性：叙事隔离为硬覆盖，否则遵循玩家偏好。</summary>
    private void ApplyFollowerVisibility()
    {
        bool showFollowers = !_narrativeIsolated && ShowFollowers;
        for (int i = 0; i < _chain.Count; i++)
            _chain[i].SetVisible(i == 0 || showFollowers);
    }
}
