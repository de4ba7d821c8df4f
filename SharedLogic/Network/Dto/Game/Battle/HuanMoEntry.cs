/*
 * Holds one unit's current HuanMo form as stored by SchoolQteSpeedupState. Sequence rises on every
 * stored change, and Action is "snapshot" when the form came from a stance snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>单位幻魔形态状态。</summary>
public sealed class HuanMoEntry
{
    public int Unit { get; set; }
    public string FormKey { get; set; } = "";
    public string Action { get; set; } = "";
    public int Stage { get; set; }
    public long Sequence { get; set; }
    public string AssetId { get; set; } = "";
    /// <summary>剩余秒数；为空表示持续到被清除。</summary>
    public double? RemainingSeconds { get; set; }
}
