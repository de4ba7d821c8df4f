/*
 * Tracks one effect attached to a battle unit: its ids, slot, loop flag, and elapsed and total
 * seconds.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>单位身上挂载的一个战斗形象特效。</summary>
public sealed class AvatarEffectEntry
{
    public int Unit { get; set; }
    public string EffectId { get; set; } = "";
    public string EffectKey { get; set; } = "";
    public string? AssetId { get; set; }
    public string Slot { get; set; } = "";
    public bool Loop { get; set; }
    /// <summary>生效秒数；0 表示持续到被清除。</summary>
    public double DurationSeconds { get; set; }
    public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Any non-positive duration counts, so -1 is as indefinite as 0.
    /// </summary>
    public bool IsIndefinite => DurationSeconds <= 0;
}
