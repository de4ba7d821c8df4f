/*
 * Scans a snapshot of queued teleport probes from the second entry on and reports the first entry
 * that may supersede the head. The head supplies only its sequence number; its generation, reload
 * flag and target are never checked.
 */
namespace Lordemex.SharedLogic.Network.Dto.Dialogue;

/// <summary>传送队列的判定规则。</summary>
public static class TeleportQueueResolution
{
    /// <summary>
    /// 队首是进不了的免重载传送时，找它之后同代次、顺序号更大的第一条自洽传送（重载，或目标即已提交的场景与实例）；
    /// 找到则返回其顺序号，调用方据此作废它之前的同代次请求。
    /// </summary>
    public static bool TryFindBlockingSupersedingReloadSeq(
        IReadOnlyList<QueuedTeleportProbe> queue,
        long liveConnGen,
        bool sceneFullyCommitted,
        int currentSceneId,
        long currentInstanceOwnerId,
        out long supersedingSeq)
    {
        supersedingSeq = 0;
        // With fewer than two entries nothing follows the head, so a null or single-entry queue
        // returns false with supersedingSeq 0.
        if (queue == null || queue.Count < 2) return false;
        long headSeq = queue[0].AuthorityOrderSeq;
        for (int i = 1; i < queue.Count; i++)
        {
            var p = queue[i];
            // A non-positive generation on either side counts as a match; for example, liveConnGen
            // 0 accepts a probe of generation 7.
            bool sameGen = liveConnGen <= 0 || p.ConnectionGen <= 0 || p.ConnectionGen == liveConnGen;
            if (!sameGen || p.AuthorityOrderSeq <= headSeq) continue;
            bool selfContained = p.ReloadScene
                || (sceneFullyCommitted && p.SceneId == currentSceneId && p.InstanceOwnerId == currentInstanceOwnerId);
            if (!selfContained) continue;
            supersedingSeq = p.AuthorityOrderSeq;
            return true;
        }
        return false;
    }
}
