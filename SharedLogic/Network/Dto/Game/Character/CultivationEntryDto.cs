/*
 * One cultivation entry keyed by Key. It has unlock, current and learnable flags, Level against
 * Cap, Exp against ExpToNext, and next-level costs in silver, exp and contribution.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>一项修炼（人物修炼或召唤兽控制力）的当前状态与下一级花费。</summary>
public class CultivationEntryDto
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Unlocked { get; set; }
    public bool IsCurrent { get; set; }
    public bool CanLearn { get; set; }
    public int Level { get; set; }
    public int Cap { get; set; }
    public long Exp { get; set; }
    public long ExpToNext { get; set; }
    public long NextCostSilver { get; set; }
    public long NextCostExp { get; set; }
    public int NextCostContribution { get; set; }
}
