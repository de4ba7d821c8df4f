/*
 * Orders authoritative moves such as teleports, reconnect placement and battle landings.
 * AllocateSeq hands out rising order numbers through Interlocked without taking the lock.
 * RecordApplied keeps a high-water mark of the newest applied move for each connection generation,
 * and the check methods compare an incoming move against that mark or against one reserved
 * reconnect target. Every field except _seq is touched only under _gate.
 */
using System.Threading;

namespace DORSAREN.Network;

/// <summary>
/// 权威移动（传送/重连对位/战斗落点）顺序协调：全局递增序号 + 每连接代次的已应用水位，
/// 以及重连快照预留的目标场景。
/// </summary>
public sealed class AuthorityMoveOrderCoordinator
{
    private readonly object _gate = new object();
    private long _seq;
    /// <summary>
    /// _appliedSeq only has meaning for the generation held in _appliedConnGen, and both start at
    /// 0.
    /// </summary>
    private long _appliedConnGen;
    private long _appliedSeq;

    private bool _hasPendingTarget;
    private long _pendingConnGen;
    private long _pendingSeq;
    private int _pendingSceneId;
    private long _pendingInstanceOwnerId;

    /// <summary>
    /// _seq starts at 0, so the first number is 1 and 0 never names a real move, which matches the
    /// guards that ignore non-positive values.
    /// </summary>
    public long AllocateSeq() => Interlocked.Increment(ref _seq);

    public long PeekCurrentSeq() => Interlocked.Read(ref _seq);

    /// <summary>记录同代次已应用的最新序号；旧代次或更小序号不回退水位。</summary>
    public void RecordApplied(long connGen, long orderSeq)
    {
        // Non-positive generations or sequence numbers never move the mark.
        if (connGen <= 0L || orderSeq <= 0L)
            return;
        lock (_gate)
        {
            // A newer generation replaces the mark even when its seq is smaller. Starting from (3,
            // 10), RecordApplied(4, 2) gives (4, 2), and a later RecordApplied(3, 12) then changes
            // nothing.
            if (connGen > _appliedConnGen)
            {
                _appliedConnGen = connGen;
                _appliedSeq = orderSeq;
            }
            else if (connGen == _appliedConnGen && orderSeq > _appliedSeq)
            {
                _appliedSeq = orderSeq;
            }
        }
    }

    /// <summary>同一连接代次里是否已应用了比 orderSeq 更晚的移动。</summary>
    public bool IsSupersededByAppliedSameGen(long connGen, long orderSeq)
    {
        if (connGen <= 0L)
            return false;
        // With the mark at (4, 7), a move (4, 5) is superseded, while (4, 7) and any generation-3
        // move are not.
        lock (_gate)
            return _appliedConnGen == connGen && _appliedSeq > orderSeq;
    }

    /// <summary>重连快照已被同代次已应用移动或更新的待执行传送取代时跳过。</summary>
    public bool ShouldSkipStaleReconnectSnapshot(long connGen, long orderSeq, bool hasNewerPendingTeleport)
        => hasNewerPendingTeleport || IsSupersededByAppliedSameGen(connGen, orderSeq);

    /// <summary>排队传送属于其它代次，或序号不晚于 minExclusiveOrderSeq（&gt;0 时）即为过期。</summary>
    public static bool IsPendingTeleportStale(long itemConnGen, long itemOrderSeq, long expectedConnGen, long minExclusiveOrderSeq)
        => itemConnGen != expectedConnGen || (minExclusiveOrderSeq > 0L && itemOrderSeq <= minExclusiveOrderSeq);

    public void SetPendingReconnectTarget(long connGen, long orderSeq, int sceneId, long instanceOwnerId)
    {
        lock (_gate)
        {
            // Overwrites any earlier reservation without comparing sequence numbers, so only the
            // latest call's target is held.
            _hasPendingTarget = true;
            _pendingConnGen = connGen;
            _pendingSeq = orderSeq;
            _pendingSceneId = sceneId;
            _pendingInstanceOwnerId = instanceOwnerId;
        }
    }

    /// <summary>同代次、更晚序号且目标相同的移动应等待重连对位先落地。</summary>
    public bool MatchesPendingReconnectTarget(long connGen, long orderSeq, int sceneId, long instanceOwnerId)
    {
        lock (_gate)
        {
            // The incoming seq must be strictly larger. With (gen 2, seq 5, scene 7, owner 0)
            // reserved, (2, 6, 7, 0) matches but (2, 5, 7, 0) does not.
            return _hasPendingTarget
                && _pendingConnGen == connGen
                && orderSeq > _pendingSeq
                && _pendingSceneId == sceneId
                && _pendingInstanceOwnerId == instanceOwnerId;
        }
    }

    /// <summary>清除预留目标；给出的代次/序号须与预留一致，null 表示不限。</summary>
    public void ClearPendingReconnectTarget(long? connGen = null, long? orderSeq = null)
    {
        lock (_gate)
        {
            if (!_hasPendingTarget)
                return;
            // A given generation or seq that differs from the reservation leaves it in place, so
            // clearing with an older move's numbers cannot drop a newer reservation.
            if (connGen.HasValue && connGen.Value != _pendingConnGen)
                return;
            if (orderSeq.HasValue && orderSeq.Value != _pendingSeq)
                return;
            _hasPendingTarget = false;
            _pendingConnGen = 0L;
            _pendingSeq = 0L;
            _pendingSceneId = 0;
            _pendingInstanceOwnerId = 0L;
        }
    }

    /// <summary>清空已应用水位与预留目标；序号计数保持递增。</summary>
    public void Reset()
    {
        // Leaves _seq alone, so numbers issued after a reset stay larger than any issued before
        // it.
        lock (_gate)
        {
            _appliedConnGen = 0L;
            _appliedSeq = 0L;
            _hasPendingTarget = false;
            _pendingConnGen = 0L;
            _pendingSeq = 0L;
            _pendingSceneId = 0;
            _pendingInstanceOwnerId = 0L;
        }
    }
}
