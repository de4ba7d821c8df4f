/*
 * Data carrier for one obtained-item notice; InstanceData holds optional raw JSON left unparsed,
 * and Uid may be absent.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>获得物品提示（随背包快照下发）。</summary>
public class RewardItemNotice
{
    public int ItemId { get; set; }
    public int Count { get; set; }
    public long? Uid { get; set; }
    public JsonElement? InstanceData { get; set; }
    public bool Log { get; set; }
    public bool Tip { get; set; }
}
