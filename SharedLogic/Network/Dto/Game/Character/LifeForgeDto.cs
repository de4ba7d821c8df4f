/*
 * Life skill snapshot with a SnapshotVersion, the account's Contribution, and per-skill maps for
 * levels, caps, proficiency and next costs, any of which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>辅助（生活）技能快照，各字典以技能名为键。</summary>
public class LifeForgeDto
{
    public long SnapshotVersion { get; set; }
    /// <summary>账号已解锁的辅助技能；null 表示尚未下发。</summary>
    public List<string>? UnlockedSkills { get; set; }
    /// <summary>
    /// A skill missing from a map has no entry there, and Dictionary's indexer throws on a missing
    /// key, so look skills up with TryGetValue.
    /// </summary>
    public Dictionary<string, int>? SkillLevels { get; set; }
    public Dictionary<string, int>? MaxLevels { get; set; }
    public Dictionary<string, int>? Proficiency { get; set; }
    public Dictionary<string, int>? ProficiencyCap { get; set; }
    public Dictionary<string, int>? NextCostSilver { get; set; }
    public Dictionary<string, int>? NextCostContribution { get; set; }
    public int Contribution { get; set; }
}
