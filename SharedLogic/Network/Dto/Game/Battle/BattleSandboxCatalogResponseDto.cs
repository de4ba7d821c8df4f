/*
 * Catalog reply: a Success flag with an optional Reason, the session snapshot, and nullable lists
 * of skills, statuses and resources. UnitResources holds, per int key, a map from string to int.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxCatalogResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? SessionId { get; set; }
    public BattleSessionSnapshotDto? Snapshot { get; set; }
    public List<BattleSandboxSkillEntryDto>? Skills { get; set; }
    public List<BattleSandboxStatusEntryDto>? Statuses { get; set; }
    public List<BattleSandboxResourceEntryDto>? ResourceEntries { get; set; }
    public List<string>? Resources { get; set; }
    public Dictionary<int, Dictionary<string, int>>? UnitResources { get; set; }
}
