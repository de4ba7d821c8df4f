/*
 * Looks up status definitions by integer id in one static dictionary that all callers share.
 */
namespace Lordemex.SharedLogic.OverworldStatus;

/// <summary>按状态 id 查跑图状态定义；未登记的状态返回 null（界面跳过）。</summary>
public static class OverworldStatusRegistry
{
    private static readonly Dictionary<int, IOverworldStatusDef> Defs = new();

    public static IOverworldStatusDef? Get(int statusId) => Defs.TryGetValue(statusId, out var def) ? def : null;
}
